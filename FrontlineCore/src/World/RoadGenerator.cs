/*
 * Builds road polylines between cities and a grid index that answers how far a point is from the
 * nearest road. Generate takes candidate city pairs from BuildEdges and a cost grid from
 * BuildGrid. It then routes the pairs one by one with A* (Route), reusing one AStarState. After
 * each route it marks the path's cells in Grid.Used, which makes them cheaper for later routes, so
 * the routing order changes the result. Smooth turns each cell path into a polyline. RoadIndex
 * then splits finished lines into segments and buckets them by 10 km cells, which its distance
 * queries scan in rings.
 */
using Clipper2Lib;
using Frontline.Core.Geometry;
using System;
using System.Collections.Generic;

namespace Frontline.Core.World
{

    /// <summary>
    /// Генератор дорог (archery.md §6.1). Рёбра — граф относительного соседства городов;
    /// класс — М (столица либо оба города уровня 2+) либо Р. A* идёт по сетке 2,5 км, маршрут
    /// спрямляется, сглаживается (Chaikin, 2 прохода) и смещается до 3 км. Клетки уже проложенных
    /// дорог дешевле (фактор 0,6), поэтому новые дороги сходятся на общие трассы.
    /// </summary>
    public static class RoadGenerator
    {
        internal const double CellKm = 2.5;
        private const double UsedFactor = 0.6;

        /// <summary>Генерация дорог попытки. <paramref name="attemptSeed"/> — seed попытки, поток 6.</summary>
        public static List<Road> Generate(WorldMap map, IReadOnlyList<City> cities, ulong attemptSeed)
        {
            // One rng serves every road in build order, because it is passed to Smooth for each
            // routed edge in turn. Changing the order, or dropping an edge, therefore changes the
            // random draws of every road built after it.
            var rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 6, 0));
            var edges = BuildEdges(cities);
            var g = BuildGrid(map);

            // приоритет: М до Р, короткие первыми; тай-брейка по id хватает для детерминизма (F15)
            var ordered = new List<Edge>(edges);
            // The comparer ranks by class (enum order), then by length, then by Id. Id is unique,
            // so the order is total, and List.Sort being unstable cannot reorder equal items
            // between runs.
            ordered.Sort((x, y) =>
            {
                int c = x.Class.CompareTo(y.Class);
                if (c != 0) return c;
                c = x.LengthCm.CompareTo(y.LengthCm);
                return c != 0 ? c : x.Id.CompareTo(y.Id);
            });

            var built = new Dictionary<int, Road>();
            // One state, sized to the whole grid, is reused by every Route call; the stamps in
            // AStarState keep results of earlier searches from leaking into later ones.
            var search = new AStarState(g.Cols * g.Rows);
            foreach (var e in ordered)
            {
                var pa = cities[e.A].Position;
                var pb = cities[e.B].Position;
                // CellOf gives -1 for a city outside the grid, and Route then returns null.
                var cells = Route(g, search, g.CellOf(pa), g.CellOf(pb));
                // An edge with no land path is skipped and gets no Road, for example two cities on
                // separate landmasses, since A* only steps onto Land cells.
                if (cells == null) continue;
                // Cells are marked before smoothing, so each later edge pays the 0.6 factor on
                // them even where the smoothed line drifts off these cells.
                foreach (int c in cells) g.Used[c] = true;
                var line = Smooth(map, g, cells, pa, pb, rng);
                built[e.Id] = new Road { Id = e.Id, Name = e.Name, Class = e.Class, Line = line };
            }

            var result = new List<Road>();
            // The output keeps edge (Id) order rather than build order; ids of skipped edges are
            // simply absent.
            foreach (var e in edges)
                if (built.TryGetValue(e.Id, out var r)) result.Add(r);
            return result;
        }

        private sealed class Edge
        {
            public int A, B;
            public RoadClass Class;
            public int Id;
            public string Name;
            public double LengthCm;
        }

        /// <summary>Кандидаты на дороги: Relative Neighborhood Graph. Пара (A,B) — ребро, если
        /// среди остальных точек нет L с max(dist(A,L),dist(B,L)) &lt; dist(A,B).</summary>
        private static List<Edge> BuildEdges(IReadOnlyList<City> cities)
        {
            var edges = new List<Edge>();
            int n = cities.Count;
            for (int ai = 0; ai < n; ai++)
                for (int bi = ai + 1; bi < n; bi++)
                {
                    // Dist2 is the squared distance, as the Sqrt below shows. Comparing squared
                    // values keeps the order, so no root is needed inside the O(n³) loop.
                    double dab = Geo.Dist2(cities[ai].Position, cities[bi].Position);
                    bool blocked = false;
                    for (int k = 0; k < n && !blocked; k++)
                    {
                        if (k == ai || k == bi) continue;
                        // The comparison is strict, so a third city exactly as far away as the
                        // pair's own distance does not block the edge.
                        if (Math.Max(Geo.Dist2(cities[ai].Position, cities[k].Position),
                                     Geo.Dist2(cities[bi].Position, cities[k].Position)) < dab)
                            blocked = true;
                    }
                    if (blocked) continue;
                    // Highway needs a capital at either end, or both ends at level 2 or above. A
                    // level-3 city paired with a level-1 city gives Regional.
                    bool major = cities[ai].IsCapital || cities[bi].IsCapital
                        || (cities[ai].Level >= 2 && cities[bi].Level >= 2);
                    edges.Add(new Edge
                    {
                        A = ai,
                        B = bi,
                        Class = major ? RoadClass.Highway : RoadClass.Regional,
                        LengthCm = Math.Sqrt(dab)
                    });
                }
            // Ids follow generation order, that is, pairs sorted by (ai, bi). Names are numbered
            // separately per class: classes Highway, Regional, Highway give М-1, Р-1, М-2.
            int mi = 0, ri = 0;
            for (int i = 0; i < edges.Count; i++)
            {
                edges[i].Id = i;
                edges[i].Name = edges[i].Class == RoadClass.Highway ? "М-" + (++mi) : "Р-" + (++ri);
            }
            return edges;
        }

        /// <summary>Сетка маршрутизации по тому же boundingbox'у, что и остальные растры мира.</summary>
        internal static Grid BuildGrid(WorldMap map, float forest = 1.6f, float marsh = 3f,
                                       float mountains = 5f, float riverCost = 4f)
        {
            var b = map.Bounds;
            // The cell size in cm. Cols and Rows round up, so a 1001 km wide map gives ceil(400.4)
            // = 401 columns, and the last column reaches past the bounds.
            double cell = CellKm * Units.CmPerKm;
            var g = new Grid
            {
                CellCm = cell,
                OriginX = b.left,
                OriginY = b.top,
                Cols = (int)Math.Ceiling((b.right - b.left) / cell),
                Rows = (int)Math.Ceiling((b.bottom - b.top) / cell),
            };
            int count = g.Cols * g.Rows;
            g.Land = Raster.Mask(map.Land, g.OriginX, g.OriginY, cell, g.Cols, g.Rows);
            g.Cost = new float[count];
            g.Used = new bool[count];
            // Plain cells, and any cell not covered below, cost 1; Route's heuristic depends on
            // costs staying at or above 1.
            for (int i = 0; i < count; i++) g.Cost[i] = 1f;

            // Стоимость клеток по типу зоны; зоны прочих типов стоимость не меняют.
            foreach (var z in map.Terrain)
            {
                // Factors replace the cost rather than multiply it. With default parameters Hills
                // cost 1.6 × 1.25 = 2.0.
                float? factor = z.Type switch
                {
                    TerrainType.Forest => forest,
                    TerrainType.Marsh => marsh,
                    TerrainType.Mountains => mountains,
                    TerrainType.Taiga => forest,
                    TerrainType.Hills => forest * 1.25f,
                    TerrainType.Tundra => 1.4f,
                    TerrainType.Desert => 1.3f,
                    _ => (float?)null,
                };
                if (factor == null) continue;
                float captured = factor.Value;
                // Each fill overwrites, so where zones overlap the cell keeps the cost of the zone
                // that comes later in map.Terrain.
                Raster.Fill(z.Area, g.OriginX, g.OriginY, cell, g.Cols, g.Rows,
                    (r, c0, c1) =>
                    {
                        for (int c = c0; c <= c1; c++) g.Cost[r * g.Cols + c] = captured;
                    });
            }

            // Реки: клетки суши, через которые проходит русло, дороже на riverCost.
            var onRiver = new bool[count];
            // Rivers are sampled about every 1 km. A 3.4 km segment gives n = 3, with samples at t
            // = 0, 1/3, 2/3 and 1; a segment under 1 km is sampled only at its two ends.
            long step = Units.KmToCm(1);
            foreach (var river in map.RiverLines)
                for (int k = 1; k < river.Count; k++)
                {
                    var p0 = river[k - 1];
                    var p1 = river[k];
                    double seg = Geo.Distance(p0, p1);
                    int n = Math.Max(1, (int)(seg / step));
                    for (int s = 0; s <= n; s++)
                    {
                        double t = (double)s / n;
                        int ci = g.CellOf(new Point64(p0.X + (long)((p1.X - p0.X) * t),
                                                      p0.Y + (long)((p1.Y - p0.Y) * t)));
                        if (ci >= 0) onRiver[ci] = true;
                    }
                }
            // The onRiver flag is set once per cell, so two rivers through one cell add riverCost
            // only once. The addition comes after the zone factor: forest 1.6 + 4 = 5.6. Water
            // cells are left unchanged.
            for (int i = 0; i < count; i++)
                if (onRiver[i] && g.Land[i]) g.Cost[i] += riverCost;
            return g;
        }

        /// <summary>Состояние A* между запусками: оверлеи посетитель/закрыт по штампу поколения —
        /// тысячи маршрутов за попытку без аллокации O(N) в каждом.</summary>
        internal sealed class AStarState
        {
            /// <summary>
            /// The values in G and Parent for a cell count only while Open for that cell equals
            /// Stamp. Closed marks expanded cells in the same way. Arrays start at zero and Stamp
            /// is raised before each search, so no cell looks visited at the start.
            /// </summary>
            public readonly double[] G;
            public readonly int[] Parent;
            public readonly int[] Open, Closed;
            public int Stamp;
            public readonly List<long> Heap = new List<long>();
            public AStarState(int n) { G = new double[n]; Parent = new int[n]; Open = new int[n]; Closed = new int[n]; }
        }

        /// <summary>A* по 8 соседям; шаг по диагонали дороже в 1,41, занятая клетка — дешевле в 0,6.
        /// Эвристика Octile умножена на 0,6 и потому допустима и на занятых клетках.</summary>
        internal static List<int> Route(Grid g, AStarState s, int start, int goal)
        {
            // If start equals goal the result is that single cell. A goal cell that is not Land is
            // never pushed, so Route returns null for it.
            if (start < 0 || goal < 0) return null;
            s.Stamp++;
            s.Heap.Clear();
            int gc = goal % g.Cols, gr = goal / g.Cols;
            s.G[start] = 0;
            s.Parent[start] = -1;
            s.Open[start] = s.Stamp;
            // Every step costs at least 0.6 per orthogonal cell when costs are at least 1, so the
            // Octile estimate times 0.6 never exceeds the true remaining cost.
            Push(s.Heap, Octile(start % g.Cols, start / g.Cols, gc, gr) * UsedFactor, start);
            while (s.Heap.Count > 0)
            {
                int cur = Pop(s.Heap);
                // Cells can sit in the heap more than once, because an improved G pushes a new
                // entry. Entries left behind for cells already closed are dropped here.
                if (s.Closed[cur] == s.Stamp) continue;
                s.Closed[cur] = s.Stamp;
                if (cur == goal) break;
                int x = cur % g.Cols, y = cur / g.Cols;
                for (int d = 0; d < 8; d++)
                {
                    int nx = x + Dx[d], ny = y + Dy[d];
                    if (nx < 0 || ny < 0 || nx >= g.Cols || ny >= g.Rows) continue;
                    int ni = ny * g.Cols + nx;
                    if (!g.Land[ni] || s.Closed[ni] == s.Stamp) continue;
                    // The cost is the average of the two cell costs, times 1.41421356 for a
                    // diagonal, times 0.6 when entering a Used cell. Plain (1) to forest (1.6) on
                    // a diagonal: 1.41421356 × 1.3 ≈ 1.838, or ≈ 1.103 when the forest cell is
                    // Used.
                    double step = (d >= 4 ? 1.41421356 : 1d) * (g.Cost[cur] + g.Cost[ni]) * 0.5
                                * (g.Used[ni] ? UsedFactor : 1d);
                    double ng = s.G[cur] + step;
                    // Only a strictly better G updates the cell and pushes a new entry.
                    if (s.Open[ni] == s.Stamp && ng >= s.G[ni]) continue;
                    s.Open[ni] = s.Stamp;
                    s.G[ni] = ng;
                    s.Parent[ni] = cur;
                    Push(s.Heap, ng + Octile(nx, ny, gc, gr) * UsedFactor, ni);
                }
            }
            if (s.Closed[goal] != s.Stamp) return null;
            var path = new List<int>();
            // The walk stops at the start cell, whose Parent is -1.
            for (int c = goal; c >= 0; c = s.Parent[c]) path.Add(c);
            path.Reverse();
            return path;
        }

        private static double Octile(int ax, int ay, int bx, int by)
        {
            int dx = Math.Abs(ax - bx), dy = Math.Abs(ay - by);
            // Gives the cell-count distance with diagonal steps of √2: dx = 3, dy = 1 gives 3 +
            // 0.414 = 3.414.
            return Math.Max(dx, dy) + (Math.Sqrt(2) - 1) * Math.Min(dx, dy);
        }

        // Минимальная двоичная пирамида с ключами f*1000 << 24 | узел: целые ключи вместо
        // обёртки на каждый вброс в очередь.
        private static void Push(List<long> heap, double f, int node)
        {
            // The priority is truncated to 0.001 and placed above bit 24. The node sits in the low
            // 24 bits, so indices must stay below 2^24 for Pop to recover them. Equal priorities
            // then order by node index.
            heap.Add(((long)(f * 1000) << 24) | (uint)node);
            int i = heap.Count - 1;
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (heap[p] <= heap[i]) break;
                long t = heap[p]; heap[p] = heap[i]; heap[i] = t;
                i = p;
            }
        }

        /// <summary>
        /// The caller must check that the heap is not empty. The last entry moves to the root and
        /// sinks until both children are larger.
        /// </summary>
        private static int Pop(List<long> heap)
        {
            long top = heap[0];
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            int i = 0, cnt = heap.Count;
            while (true)
            {
                int l = 2 * i + 1, r = l + 1, m = i;
                if (l < cnt && heap[l] < heap[m]) m = l;
                if (r < cnt && heap[r] < heap[m]) m = r;
                if (m == i) break;
                long t = heap[m]; heap[m] = heap[i]; heap[i] = t;
                i = m;
            }
            // The mask drops the priority bits and keeps the node index.
            return (int)(top & 0xffffff);
        }

        /// <summary>Отрезок годен, если каждая точка через полклетки стоит на суше и не дороже
        /// более дорогого из концов.</summary>
        internal static bool SegmentOk(Grid g, Point64 a, Point64 b)
        {
            int ai = g.CellOf(a), bi = g.CellOf(b);
            if (ai < 0 || bi < 0) return false;
            // The 0.01 allows for float rounding, so a segment through cells of the same cost as
            // its ends is not refused.
            float limit = Math.Max(g.Cost[ai], g.Cost[bi]) + 0.01f;
            double len = Geo.Distance(a, b);
            long step = (long)(g.CellCm * 0.5);
            // Samples are taken every half cell (1.25 km) from a. For len = 4 km, n = 3, with
            // checks at 1.25, 2.5 and 3.75 km. For len below 1.25 km, n = 0 and only the two end
            // cells are checked, which also avoids dividing by zero for a zero-length segment.
            int n = (int)(len / step);
            for (int t = 1; t <= n; t++)
            {
                double f = (double)t * step / len;
                var p = new Point64(a.X + (long)((b.X - a.X) * f), a.Y + (long)((b.Y - a.Y) * f));
                int c = g.CellOf(p);
                if (c < 0 || !g.Land[c] || g.Cost[c] > limit) return false;
            }
            return true;
        }

        internal static Path64 Smooth(WorldMap map, Grid g, List<int> cells, Point64 pa, Point64 pb, DeterministicRandom rng)
        {
            // The city positions replace the first and last cell centres. A one-cell path
            // therefore gives just [pa, pb].
            var pts = new List<Point64> { pa };
            for (int i = 1; i < cells.Count - 1; i++) pts.Add(g.Centre(cells[i]));
            pts.Add(pb);
            // Жадное спрямление: из текущей точки — к самой дальней, до которой годен один
            // отрезок; затем два прохода Chaikin.
            var pruned = new Path64 { pa };
            // If no longer segment passes, the loop stops at t = c + 1, so the neighbouring point
            // is taken without a check and the loop always moves on.
            for (int c = 0, n = pts.Count - 1; c < n;)
            {
                int t = n;
                while (t > c + 1 && !SegmentOk(g, pts[c], pts[t])) t--;
                pruned.Add(pts[t]);
                c = t;
            }
            var line = pruned;
            // Each Chaikin pass turns k points into 2k, so 4 pruned points become 8 and then 16.
            // The end points are kept, so the road still ends at both cities.
            for (int pass = 0; pass < 2; pass++) line = Chaikin(line);
            // Смещение до 3 км.
            line = Geo.Displace(line, 0.02, Units.KmToCm(3), rng);
            // Смещённая точка вне суши возвращается на ближайшее место спрямлённой линии.
            for (int i = 1; i < line.Count - 1; i++)
                if (!OnLand(map, g, line[i])) line[i] = NearestOnPolyline(pruned, line[i]);
            return line;
        }

        internal static bool OnLand(WorldMap map, Grid g, Point64 p)
        {
            // Points outside the grid count as water.
            int i = g.CellOf(p);
            if (i < 0) return false;
            if (g.Land[i])
            {
                bool solid = true;
                int x = i % g.Cols, y = i / g.Cols;
                for (int d = 0; d < 8 && solid; d++)
                {
                    int nx = x + Dx[d], ny = y + Dy[d];
                    if (nx < 0 || ny < 0 || nx >= g.Cols || ny >= g.Rows || !g.Land[ny * g.Cols + nx])
                        solid = false;
                }
                // A land cell whose eight neighbours are also land is accepted without the polygon
                // test. Cells near a coast or the grid edge, and non-land cells, fall through to
                // the exact map.IsLand check.
                if (solid) return true;
            }
            return map.IsLand(p);
        }

        /// <summary>Chaikin: каждый отрезок делится на 1/4 и 3/4.</summary>
        internal static Path64 Chaikin(Path64 line)
        {
            // Paths with fewer than three points come back as the same instance, unchanged.
            if (line.Count < 3) return line;
            var res = new Path64 { line[0] };
            for (int i = 1; i < line.Count; i++)
            {
                var p0 = line[i - 1];
                var p1 = line[i];
                // Coordinates round to the nearest integer: a segment from (0,0) to (100,0) gives
                // (25,0) and (75,0).
                res.Add(new Point64((long)Math.Round(0.75 * p0.X + 0.25 * p1.X),
                                    (long)Math.Round(0.75 * p0.Y + 0.25 * p1.Y)));
                res.Add(new Point64((long)Math.Round(0.25 * p0.X + 0.75 * p1.X),
                                    (long)Math.Round(0.25 * p0.Y + 0.75 * p1.Y)));
            }
            res.Add(line[line.Count - 1]);
            return res;
        }

        internal static Point64 NearestOnPolyline(Path64 line, Point64 p)
        {
            Point64 best = line[0];
            double bestD = double.MaxValue;
            for (int i = 1; i < line.Count; i++)
            {
                var a = line[i - 1];
                var b = line[i];
                double vx = b.X - a.X, vy = b.Y - a.Y;
                double lenSq = vx * vx + vy * vy;
                // A zero-length segment (lenSq < 1) projects onto its start. Clamping t to [0, 1]
                // keeps q on the segment.
                double t = lenSq < 1 ? 0 : ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lenSq;
                t = Math.Max(0, Math.Min(1, t));
                var q = new Point64(a.X + (long)Math.Round(vx * t), a.Y + (long)Math.Round(vy * t));
                double d = Geo.Dist2(p, q);
                // Because the comparison is strict, on equal distances the earliest segment wins.
                // A one-point line returns that point.
                if (d < bestD) { bestD = d; best = q; }
            }
            return best;
        }

        /// <summary>
        /// The first four entries are orthogonal and the last four diagonal. Route relies on this
        /// order when it treats d &gt;= 4 as a diagonal step.
        /// </summary>
        private static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Dy = { 0, 1, 0, -1, 1, 1, -1, -1 };

        internal sealed class Grid
        {
            public int Cols, Rows;
            public long OriginX, OriginY;
            public double CellCm;
            public bool[] Land;
            public float[] Cost;
            public bool[] Used;

            public int CellOf(Point64 p)
            {
                // Floor makes points left of or above the origin negative, so they map to -1
                // instead of to cell 0.
                int i = (int)Math.Floor((p.X - OriginX) / CellCm);
                int j = (int)Math.Floor((p.Y - OriginY) / CellCm);
                return i < 0 || j < 0 || i >= Cols || j >= Rows ? -1 : j * Cols + i;
            }

            public Point64 Centre(int i)
            {
                int row = i / Cols, col = i % Cols;
                // Gives the cell centre, truncated to whole cm.
                return new Point64(OriginX + (long)((col + 0.5) * CellCm),
                                   OriginY + (long)((row + 0.5) * CellCm));
            }
        }
    }

    /// <summary>Дорога: номер, имя, класс и полилиния.</summary>
    public sealed class Road
    {
        public int Id;
        public string Name;
        public RoadClass Class;
        public Path64 Line;
    }

    /// <summary>Пространственный индекс дорог: сетка ячеек → сегменты полилиний, расстояние
    /// «точка–дорога».</summary>
    public sealed class RoadIndex
    {
        private const double CellCm = 1_000_000; // 10 км
        /// <summary>
        /// Each entry holds one segment of one input line.
        /// </summary>
        private readonly List<long[]> _segments = new List<long[]>(); // x1,y1,x2,y2
        /// <summary>
        /// A segment is listed in every cell of its bounding box, so a diagonal segment also
        /// appears in cells it does not cross; this only costs extra distance checks.
        /// </summary>
        private readonly Dictionary<long, List<int>> _cells = new Dictionary<long, List<int>>();

        public int SegmentCount => _segments.Count;

        public RoadIndex(IReadOnlyList<Road> roads) : this(RoadLines(roads)) { }

        private static IEnumerable<Path64> RoadLines(IReadOnlyList<Road> roads)
        {
            foreach (var r in roads) yield return r.Line;
        }

        public RoadIndex(IEnumerable<Path64> lines)
        {
            foreach (var line in lines)
                for (int i = 1; i < line.Count; i++)
                {
                    var a = line[i - 1];
                    var b = line[i];
                    int idx = _segments.Count;
                    _segments.Add(new[] { a.X, a.Y, b.X, b.Y });
                    int cx0 = CellOf(Math.Min(a.X, b.X));
                    int cx1 = CellOf(Math.Max(a.X, b.X));
                    int cy0 = CellOf(Math.Min(a.Y, b.Y));
                    int cy1 = CellOf(Math.Max(a.Y, b.Y));
                    for (int cy = cy0; cy <= cy1; cy++)
                        for (int cx = cx0; cx <= cx1; cx++)
                        {
                            long k = Key(cx, cy);
                            if (!_cells.TryGetValue(k, out var list))
                                _cells[k] = list = new List<int>();
                            list.Add(idx);
                        }
                }
        }

        private static int CellOf(long v) => (int)Math.Floor(v / CellCm);
        /// <summary>
        /// cx fills the high 32 bits. cy is cast to uint, so a negative cy cannot sign-extend into
        /// cx's bits, and each (cx, cy) pair gets its own key.
        /// </summary>
        private static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

        private static double DistCm(long[] s, Point64 p)
        {
            double ax = s[2] - s[0], ay = s[3] - s[1];
            double lenSq = ax * ax + ay * ay;
            // Projects onto the segment with t clamped to [0, 1], as NearestOnPolyline does. A
            // zero-length segment measures to its first point.
            double t = lenSq < 1 ? 0 : ((p.X - s[0]) * ax + (p.Y - s[1]) * ay) / lenSq;
            t = Math.Max(0, Math.Min(1, t));
            double dx = s[0] + ax * t - p.X;
            double dy = s[1] + ay * t - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>Расстояние до ближайшей дороги в км; поиск ограничен тремя кольцами ячеек вокруг точки.</summary>
        public double DistanceToRoadKm(Point64 p)
        {
            if (_segments.Count == 0) return double.PositiveInfinity;
            int cx = CellOf(p.X), cy = CellOf(p.Y);
            double best = double.PositiveInfinity;
            // Ring r is the set of cells at Chebyshev distance r from the point's cell.
            for (int ring = 0; ring <= 3; ring++)
            {
                for (int dy = -ring; dy <= ring; dy++)
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
                        if (_cells.TryGetValue(Key(cx + dx, cy + dy), out var list))
                            foreach (int i in list)
                                best = Math.Min(best, DistCm(_segments[i], p));
                    }
                // Unscanned cells in ring r + 1 or beyond are at least r × 10 km from the point,
                // so a best at or under that cannot be beaten. If best is 12 km after ring 1, the
                // search goes on, since 12 > 10; after ring 2 it stops, since 12 ≤ 20. If nothing
                // is found by ring 3, the result is infinity even when farther roads exist.
                if (best <= ring * CellCm) break;
            }
            return best / Units.CmPerKm;
        }

        /// <summary>Точка лежит не дальше <paramref name="tolKm"/> от какой-либо дороги.</summary>
        public bool IsOnRoad(Point64 p, double tolKm)
        {
            if (_segments.Count == 0) return false;
            double tol = tolKm * Units.CmPerKm;
            int cx = CellOf(p.X), cy = CellOf(p.Y);
            // For tol = 3 km, rings = 1, which scans a 3×3 block of cells; tol = 0 scans only the
            // point's own cell. The method returns at the first segment within tol.
            int rings = (int)Math.Ceiling(tol / CellCm);
            for (int dy = -rings; dy <= rings; dy++)
                for (int dx = -rings; dx <= rings; dx++)
                {
                    if (!_cells.TryGetValue(Key(cx + dx, cy + dy), out var list)) continue;
                    foreach (int i in list)
                        if (DistCm(_segments[i], p) <= tol) return true;
                }
            return false;
        }
    }
}
