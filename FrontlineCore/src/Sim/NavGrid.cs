using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Save;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

/// <summary>
/// The movement grid: cells of <see cref="SimRules.NavCellKm"/> over the map bounds. Sea is closed,
/// and so is every cell a river runs through unless an intact bridge stands in it; terrain sets
/// what a step costs. Routes are RoadGenerator's A* over the cells a country may enter.
/// </summary>
public sealed class NavGrid
{
    const int Unknown = int.MinValue;

    readonly World.World _world;
    // Land is the land mask; Cost is the terrain cost, raised on river cells by the crossing cost.
    readonly RoadGenerator.Grid _grid;
    readonly bool[] _river;
    readonly int[] _bridgeCell;
    readonly bool[] _bridgeDown;
    readonly int[] _openBridges;   // intact bridges per cell
    bool[][] _restricted;          // per country; null when no country is under a zone

    // Railway vertices and the legs between them; a leg along a line keeps the railway and
    // segment a bridge names, under which the rail bridges are listed.
    readonly List<Point64> _railNodes = new();
    readonly List<int>[] _railLegs;
    readonly Dictionary<long, long> _legSegment = new();
    readonly Dictionary<long, List<int>> _railBridges = new();

    // Control owner per cell, read on demand and forgotten when its chunk changes.
    [Transient] int[] _owner;
    [Transient] RoadGenerator.Grid _open;
    [Transient] RoadGenerator.AStarState _search;

    public int Cols => _grid.Cols;
    public int Rows => _grid.Rows;

    public NavGrid(World.World world)
    {
        _world = world;
        var map = world.Map;
        var b = map.Bounds;
        double cell = SimRules.NavCellKm * Units.CmPerKm;
        _grid = new RoadGenerator.Grid
        {
            CellCm = cell,
            OriginX = b.left,
            OriginY = b.top,
            Cols = (int)Math.Ceiling((b.right - b.left) / cell),
            Rows = (int)Math.Ceiling((b.bottom - b.top) / cell),
        };
        int cols = _grid.Cols, count = cols * _grid.Rows;
        _grid.Land = Raster.Mask(map.Land, _grid.OriginX, _grid.OriginY, cell, cols, _grid.Rows);
        _grid.Used = new bool[count];

        // A step costs the inverse of the ground's speed factor, the one Movement applies off the
        // road, so the cheapest route is the quickest. Zones are laid last to first, so the
        // earlier zone wins as in TerrainAt.
        var terrain = new TerrainType[count];
        for (int zi = map.Terrain.Count - 1; zi >= 0; zi--)
        {
            var type = map.Terrain[zi].Type;
            Raster.Fill(map.Terrain[zi].Area, _grid.OriginX, _grid.OriginY, cell, cols, _grid.Rows,
                (r, c0, c1) => { for (int c = c0; c <= c1; c++) terrain[r * cols + c] = type; });
        }
        _grid.Cost = new float[count];
        for (int i = 0; i < count; i++) _grid.Cost[i] = (float)(1.0 / TerrainRules.Get(terrain[i]).settlement);

        // Rivers are walked in quarter-cell steps. Where two samples sit in diagonal cells, the
        // side cell the line passes through is marked too, so each river is a chain of cells
        // joined edge to edge that no diagonal step can slip through.
        _river = new bool[count];
        long step = (long)(cell / 4);
        foreach (var river in map.RiverLines)
        {
            int last = -1;
            var prev = river.Count > 0 ? river[0] : default;
            for (int k = 1; k < river.Count; k++)
            {
                var p0 = river[k - 1];
                var p1 = river[k];
                int n = Math.Max(1, (int)(Geo.Distance(p0, p1) / step));
                for (int s = k == 1 ? 0 : 1; s <= n; s++)
                {
                    double t = (double)s / n;
                    var p = new Point64(p0.X + (long)((p1.X - p0.X) * t), p0.Y + (long)((p1.Y - p0.Y) * t));
                    int ci = _grid.CellOf(p);
                    if (ci >= 0)
                    {
                        _river[ci] = true;
                        int lc = last % cols, lr = last / cols, cc = ci % cols, cr = ci / cols;
                        if (last >= 0 && lc != cc && lr != cr)
                        {
                            // The line meets the shared corner's column line before its row line
                            // when it changes column first.
                            double xc = _grid.OriginX + Math.Max(lc, cc) * cell, yc = _grid.OriginY + Math.Max(lr, cr) * cell;
                            double tx = (xc - prev.X) / (p.X - prev.X), ty = (yc - prev.Y) / (p.Y - prev.Y);
                            _river[tx < ty ? lr * cols + cc : cr * cols + lc] = true;
                        }
                    }
                    last = ci;
                    prev = p;
                }
            }
        }
        for (int i = 0; i < count; i++)
            if (_river[i]) _grid.Cost[i] += (float)SimRules.RiverCrossingCost;

        var bridges = map.Bridges;
        _bridgeCell = new int[bridges.Count];
        _bridgeDown = new bool[bridges.Count];
        _openBridges = new int[count];
        for (int i = 0; i < bridges.Count; i++)
        {
            int c = _bridgeCell[i] = _grid.CellOf(bridges[i].Position);
            if (c >= 0) _openBridges[c]++;
            if (bridges[i].Kind != BridgeKind.Rail) continue;
            long key = ((long)bridges[i].LineId << 32) | (uint)bridges[i].SegmentIndex;
            if (!_railBridges.TryGetValue(key, out var list)) _railBridges[key] = list = new List<int>();
            list.Add(i);
        }

        // Each railway's vertices are nodes joined in line order; railways meet at their cities,
        // where every end at the same city is joined to the first one seen.
        var legs = new List<List<int>>();
        var stations = new Dictionary<int, int>();
        foreach (var rail in map.Railways)
        {
            int first = _railNodes.Count;
            for (int i = 0; i < rail.Line.Count; i++)
            {
                _railNodes.Add(rail.Line[i]);
                legs.Add(new List<int>());
                if (i > 0) Join(legs, first + i - 1, first + i, ((long)rail.Id << 32) | (uint)(i - 1));
            }
            if (rail.Line.Count == 0) continue;
            Station(legs, stations, rail.A.Value, first);
            Station(legs, stations, rail.B.Value, _railNodes.Count - 1);
        }
        _railLegs = legs.ToArray();

        world.Control.ChunkChanged += ForgetOwners;
    }

    static long Pair(int a, int b) => ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);

    void Join(List<List<int>> legs, int a, int b, long segment)
    {
        legs[a].Add(b);
        legs[b].Add(a);
        if (segment >= 0) _legSegment[Pair(a, b)] = segment;
    }

    void Station(List<List<int>> legs, Dictionary<int, int> stations, int city, int node)
    {
        if (!stations.TryGetValue(city, out int at)) stations[city] = node;
        else if (at != node) Join(legs, at, node, -1);
    }

    public int CellOf(Point64 p) => _grid.CellOf(p);

    public Point64 CellCentre(int cell) => _grid.Centre(cell);

    bool PassableCell(int cell) => _grid.Land[cell] && (!_river[cell] || _openBridges[cell] > 0);

    /// <summary>The point is on land, in an open cell: neither sea nor a river without a bridge.</summary>
    public bool IsPassable(Point64 p)
    {
        int i = CellOf(p);
        return i >= 0 && PassableCell(i) && RoadGenerator.OnLand(_world.Map, _grid, p);
    }

    /// <summary>Who controls the cell, read at its centre.</summary>
    public CountryId OwnerOfCell(int cell)
    {
        if (_owner == null)
        {
            _owner = new int[_grid.Cols * _grid.Rows];
            Array.Fill(_owner, Unknown);
        }
        if (_owner[cell] == Unknown) _owner[cell] = _world.Control.OwnerAt(CellCentre(cell)).Value;
        return new CountryId(_owner[cell]);
    }

    public CountryId OwnerAt(Point64 p)
    {
        int i = CellOf(p);
        return i < 0 ? CountryId.None : OwnerOfCell(i);
    }

    void ForgetOwners(ChunkKey key)
    {
        if (_owner == null) return;
        var r = _world.Control.GetChunkRect(key);
        int c0 = Math.Max(0, (int)Math.Floor((r.left - _grid.OriginX) / _grid.CellCm));
        int c1 = Math.Min(_grid.Cols - 1, (int)Math.Floor((r.right - _grid.OriginX) / _grid.CellCm));
        int r0 = Math.Max(0, (int)Math.Floor((r.top - _grid.OriginY) / _grid.CellCm));
        int r1 = Math.Min(_grid.Rows - 1, (int)Math.Floor((r.bottom - _grid.OriginY) / _grid.CellCm));
        for (int row = r0; row <= r1; row++)
            for (int col = c0; col <= c1; col++) _owner[row * _grid.Cols + col] = Unknown;
    }

    public void SetBridgeDestroyed(int bridgeId, bool destroyed)
    {
        if (_bridgeDown[bridgeId] == destroyed) return;
        _bridgeDown[bridgeId] = destroyed;
        int c = _bridgeCell[bridgeId];
        if (c >= 0) _openBridges[c] += destroyed ? -1 : 1;
    }

    /// <summary>
    /// Demilitarized zones per country; null, or a null entry, for none. A zone closes every cell
    /// whose centre lies within half a cell of it, so a route never grazes the strip.
    /// </summary>
    public void SetRestrictions(Paths64[] perCountry)
    {
        _restricted = null;
        if (perCountry == null) return;
        _restricted = new bool[perCountry.Length][];
        for (int c = 0; c < perCountry.Length; c++)
        {
            if (perCountry[c] == null || perCountry[c].Count == 0) continue;
            var wide = Clipper.InflatePaths(perCountry[c], _grid.CellCm / 2, JoinType.Round, EndType.Polygon);
            _restricted[c] = Raster.Mask(wide, _grid.OriginX, _grid.OriginY, _grid.CellCm, _grid.Cols, _grid.Rows);
        }
    }

    public bool IsRestrictedCell(CountryId country, int cell)
        => _restricted != null && country.Value >= 0 && country.Value < _restricted.Length
           && _restricted[country.Value] != null && _restricted[country.Value][cell];

    // The ground Movement lets a unit walk on: its own, no one's, or an enemy's at war.
    static bool MayEnter(CountryId country, CountryId owner, Diplomacy diplomacy)
        => owner == CountryId.None || owner == country || diplomacy.AtWar(country, owner);

    /// <summary>
    /// The waypoints from <paramref name="from"/> to <paramref name="to"/>, ending on
    /// <paramref name="to"/>; null when the target is closed ground or ground the country may not
    /// enter, or no open cells lead there.
    /// </summary>
    public List<Point64> FindPath(CountryId country, Point64 from, Point64 to, Diplomacy diplomacy)
    {
        int start = CellOf(from), goal = CellOf(to);
        if (start < 0 || !IsPassable(to) || !MayEnter(country, _world.Control.OwnerAt(to), diplomacy)) return null;

        int count = _grid.Cols * _grid.Rows;
        _search ??= new RoadGenerator.AStarState(count);
        _open ??= new RoadGenerator.Grid
        {
            CellCm = _grid.CellCm, OriginX = _grid.OriginX, OriginY = _grid.OriginY,
            Cols = _grid.Cols, Rows = _grid.Rows, Cost = _grid.Cost, Used = _grid.Used,
            Land = new bool[count]
        };
        // Route walks only the cells marked as land, so the mask is this country's open ground.
        var open = _open.Land;
        for (int i = 0; i < count; i++)
            open[i] = PassableCell(i) && MayEnter(country, OwnerOfCell(i), diplomacy) && !IsRestrictedCell(country, i);
        if (!open[goal]) return null;
        var cells = RoadGenerator.Route(_open, _search, start, goal);
        if (cells == null) return null;

        // Straightened as roads are: from each point on to the farthest one a single leg reaches
        // over open cells no dearer than its ends. The unit's own position is not a waypoint.
        var pts = new List<Point64> { from };
        for (int i = 1; i < cells.Count - 1; i++) pts.Add(_grid.Centre(cells[i]));
        pts.Add(to);
        var route = new List<Point64>();
        for (int c = 0, n = pts.Count - 1; c < n;)
        {
            int t = n;
            while (t > c + 1 && !RoadGenerator.SegmentOk(_open, pts[c], pts[t])) t--;
            route.Add(pts[t]);
            c = t;
        }
        return route;
    }

    /// <summary>
    /// The railway nodes <paramref name="country"/> reaches by rail from those within
    /// <paramref name="seedKm"/> of <paramref name="from"/>: only over nodes it holds, and never
    /// across a destroyed rail bridge.
    /// </summary>
    public List<Point64> ConnectedRailNodes(CountryId country, Point64 from, double seedKm)
    {
        var reached = new List<Point64>();
        var seen = new bool[_railNodes.Count];
        var queue = new Queue<int>();
        double seed2 = Units.KmToCm(seedKm) * (double)Units.KmToCm(seedKm);
        for (int i = 0; i < _railNodes.Count; i++)
            if (Geo.Dist2(_railNodes[i], from) <= seed2 && OwnerAt(_railNodes[i]) == country)
            {
                seen[i] = true;
                queue.Enqueue(i);
            }
        while (queue.Count > 0)
        {
            int a = queue.Dequeue();
            reached.Add(_railNodes[a]);
            foreach (int b in _railLegs[a])
            {
                if (seen[b] || OwnerAt(_railNodes[b]) != country || Cut(a, b)) continue;
                seen[b] = true;
                queue.Enqueue(b);
            }
        }
        return reached;
    }

    bool Cut(int a, int b)
    {
        if (!_legSegment.TryGetValue(Pair(a, b), out long segment)
            || !_railBridges.TryGetValue(segment, out var ids)) return false;
        foreach (int id in ids)
            if (_bridgeDown[id]) return true;
        return false;
    }
}
