using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // A new game's infrastructure (§15): two power stations and the power grid;
    // at the capital, a refinery and an airfield with its wings; oil wells on the realm's own oilfields.
    public static class InfrastructureSetup
    {
        public static void CreateInitialInfrastructure(Simulation sim)
        {
            sim.InfrastructureEnabled = true;
            foreach (Country country in sim.World.Countries)
            {
                // Set before the capital check, so even a country without a capital gets the fuel.
                sim.Economy(country.Id).Fuel = 20000;            // a modest reserve at the start
                City capital = sim.GetCity(country.Capital);
                if (capital == null) continue;

                var own = new List<City>();
                foreach (City city in sim.World.Cities)
                    if (city.Founder == country.Id) own.Add(city);
                var others = new List<City>(own);
                others.Remove(capital);
                // The same ordering as in EconomySetup, so the second plant goes at the largest
                // non-capital city.
                others.Sort((a, b) => { int cmp = b.Level.CompareTo(a.Level); return cmp != 0 ? cmp : a.Id.Value.CompareTo(b.Id.Value); });

                // Auto-connection is off while the plants are put up: the grid is built afterwards.
                sim.SuppressAutoLine = true;
                var plants = new List<Building>();
                Building plant1 = Place(sim, country.Id, BuildingType.PowerPlant, capital.Position, 30);
                if (plant1 != null) plants.Add(plant1);
                Building plant2 = Place(sim, country.Id, BuildingType.PowerPlant,
                    others.Count > 0 ? others[0].Position : capital.Position, 40);
                if (plant2 != null) plants.Add(plant2);
                sim.SuppressAutoLine = false;

                Place(sim, country.Id, BuildingType.Refinery, capital.Position, 40);
                Building field = Place(sim, country.Id, BuildingType.Airfield, capital.Position, 45);
                if (field != null)
                {
                    sim.AddWing(country.Id, WingType.Fighter, field.Id.Value);
                    sim.AddWing(country.Id, WingType.Fighter, field.Id.Value);
                    sim.AddWing(country.Id, WingType.Attack, field.Id.Value);
                }
                // Oil wells only on the realm's own oilfields.
                foreach (OilField oil in sim.World.Map.OilFields)
                    if (sim.World.Sovereignty.OwnerAt(oil.Position) == country.Id)
                        sim.PlaceFreeBuilding(country.Id, BuildingType.OilWell, oil.Position);

                BuildGrid(sim, country.Id, own, plants);
            }
            sim.RecomputeInfrastructure();
            sim.RefreshEconomyRates();
        }

        // First free spot in a ring from the centre.
        private static Building Place(Simulation sim, CountryId country, BuildingType type, Point64 centre, double maxKm)
        {
            for (double km = 6; km <= maxKm; km += 3)
                for (int k = 0; k < 16; k++)
                {
                    // Adding km (radians) rotates each ring. Ring 6 starts about 6 rad away from
                    // ring 9's start.
                    double ang = (k * Math.PI / 8) + km;          // offset per ring so the rings' spots don't line up
                    double r = km * 100_000;
                    var p = new Point64(centre.X + (long)Math.Round(Math.Cos(ang) * r),
                                        centre.Y + (long)Math.Round(Math.Sin(ang) * r));
                    Building b = sim.PlaceFreeBuilding(country, type, p);
                    if (b != null) return b;
                }
            return null;
        }

        // The power lines (§15.2): a minimum spanning tree of the nodes — the cities and the plants.
        // First the edges entirely inside the realm's sovereignty, then the rest: the grid always connects the realm.
        private sealed class Edge { public int A; public int B; public double Length; public bool Inside; }

        private static void BuildGrid(Simulation sim, CountryId country, List<City> cities, List<Building> plants)
        {
            var ids = new List<int>();
            var nodes = new List<Point64>();
            foreach (City c in cities) { ids.Add(c.Id.Value); nodes.Add(c.Position); }
            // Plant ids are stored as -(id + 1) so they can't collide with city ids; plant 0
            // becomes -1.
            foreach (Building b in plants) { ids.Add(-(b.Id.Value + 1)); nodes.Add(b.Position); }
            int n = ids.Count;
            // A single node needs no line.
            if (n < 2) return;

            var edges = new List<Edge>();
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    edges.Add(new Edge { A = i, B = j, Length = Geo.Distance(nodes[i], nodes[j]), Inside = InsideSovereignty(sim, country, nodes[i], nodes[j]) });
            // Ties in length are broken by the node indices, so the same input gives the same
            // tree.
            edges.Sort((x, y) => { int c = x.Length.CompareTo(y.Length); return c != 0 ? c : (x.A == y.A ? x.B.CompareTo(y.B) : x.A.CompareTo(y.A)); });

            var parent = new int[n];
            Func<int, int> find = null;
            // Path halving keeps the finds short.
            find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };
            for (int i = 0; i < n; i++) parent[i] = i;

            // Kruskal's algorithm in two passes. The first pass uses only edges inside the realm,
            // and the second links any components that are still apart with cross-border edges, so
            // the result is always one tree of n - 1 lines.
            foreach (bool insideOnly in new[] { true, false })
                foreach (Edge e in edges)
                {
                    if (insideOnly && !e.Inside) continue;
                    int ra = find(e.A), rb = find(e.B);
                    if (ra == rb) continue;
                    // Union without rank; this is enough for the small node count of a single
                    // realm.
                    parent[ra] = rb;
                    sim.AddPowerLine(ids[e.A], ids[e.B]);
                }
        }

        // The line lies wholly within the realm's sovereignty (sampling along it).
        private static bool InsideSovereignty(Simulation sim, CountryId country, Point64 a, Point64 b)
        {
            // One sample every 5 km (500 000 units), and at least the two endpoints. A 12 km line
            // takes 3 steps and 4 samples.
            int steps = Math.Max(1, (int)Math.Ceiling(Geo.Distance(a, b) / 500_000));
            for (int s = 0; s <= steps; s++)
            {
                double t = (double)s / steps;
                var p = new Point64(a.X + (long)Math.Round((b.X - a.X) * t), a.Y + (long)Math.Round((b.Y - a.Y) * t));
                // Any sample outside the realm marks the edge as outside, and the first pass skips
                // it.
                if (sim.World.Sovereignty.OwnerAt(p) != country) return false;
            }
            return true;
        }
    }
}
