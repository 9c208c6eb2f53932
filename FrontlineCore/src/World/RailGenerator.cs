using Clipper2Lib;
using Frontline.Core.Geometry;
using System;
using System.Collections.Generic;

namespace Frontline.Core.World
{
    /// <summary>
    /// Генератор железных дорог поверх готовой дорожной сети. Кандидаты — магистрали (М); из них
    /// берётся остовный лес (короткие первыми), поэтому рельсы связывают те же города реже дорог.
    /// Маршрут — A* <see cref="RoadGenerator"/> по его сетке: клетки дорог заняты и дешевле, так что
    /// рельсы идут вдоль трасс, а горы, болота и реки для них дороже, чем для дорог.
    /// </summary>
    public static class RailGenerator
    {
        /// <summary>Генерация рельсов попытки. <paramref name="attemptSeed"/> — seed попытки, поток 7.</summary>
        public static List<Railway> Generate(WorldMap map, List<City> cities, List<Road> roads, ulong attemptSeed)
        {
            var rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 7, 0));
            // Road lines start and end exactly on city positions, which gives back each road's
            // pair of cities.
            var cityAt = new Dictionary<Point64, int>();
            for (int i = 0; i < cities.Count; i++) cityAt[cities[i].Position] = i;

            var g = RoadGenerator.BuildGrid(map, forest: 1.4f, marsh: 4f, mountains: 10f, riverCost: 8f);
            // Road cells are sampled every half cell, so a road marks every cell it crosses.
            long step = (long)(g.CellCm * 0.5);
            foreach (var road in roads)
                for (int k = 1; k < road.Line.Count; k++)
                {
                    var p0 = road.Line[k - 1];
                    var p1 = road.Line[k];
                    int n = Math.Max(1, (int)(Geo.Distance(p0, p1) / step));
                    for (int s = 0; s <= n; s++)
                    {
                        double t = (double)s / n;
                        int ci = g.CellOf(new Point64(p0.X + (long)((p1.X - p0.X) * t),
                                                      p0.Y + (long)((p1.Y - p0.Y) * t)));
                        if (ci >= 0) g.Used[ci] = true;
                    }
                }

            var candidates = new List<(Road Road, int A, int B, double Length)>();
            foreach (var road in roads)
            {
                if (road.Class != RoadClass.Highway) continue;
                if (!cityAt.TryGetValue(road.Line[0], out int a) || !cityAt.TryGetValue(road.Line[road.Line.Count - 1], out int b)) continue;
                double len = 0;
                for (int k = 1; k < road.Line.Count; k++) len += Geo.Distance(road.Line[k - 1], road.Line[k]);
                candidates.Add((road, a, b, len));
            }
            // Kruskal: shortest road first, road id breaks ties.
            candidates.Sort((x, y) =>
            {
                int c = x.Length.CompareTo(y.Length);
                return c != 0 ? c : x.Road.Id.CompareTo(y.Road.Id);
            });

            var parent = new int[cities.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            var search = new RoadGenerator.AStarState(g.Cols * g.Rows);
            var result = new List<Railway>();
            foreach (var e in candidates)
            {
                int ra = Find(parent, e.A), rb = Find(parent, e.B);
                if (ra == rb) continue;
                var pa = cities[e.A].Position;
                var pb = cities[e.B].Position;
                var cells = RoadGenerator.Route(g, search, g.CellOf(pa), g.CellOf(pb));
                // An unreachable pair stays unjoined, and its road is not taken again.
                if (cells == null) continue;
                parent[ra] = rb;
                result.Add(new Railway
                {
                    Id = result.Count,
                    Name = "Ж-" + (result.Count + 1),
                    A = cities[e.A].Id,
                    B = cities[e.B].Id,
                    Line = RoadGenerator.Smooth(map, g, cells, pa, pb, rng)
                });
            }
            return result;
        }

        private static int Find(int[] parent, int i)
        {
            while (parent[i] != i) i = parent[i] = parent[parent[i]];
            return i;
        }
    }
}
