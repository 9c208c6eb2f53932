/*
 * Tracks which country owns which land, split into a grid of square chunks. The constructor clips
 * the land once per chunk and stores it with an inset border mask. Assign then moves area between
 * owners chunk by chunk, cleans the results with Despike, and records each changed chunk for
 * ConsumeDirtyChunks and the ChunkChanged event. The query methods read the per-chunk pieces to
 * answer ownership, area, front lines and border lines. Connected territory is built lazily:
 * changed chunks are split into parts, and GetComponents joins parts across chunk seams and caches
 * the result per owner until an assignment touches that owner.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Territory
{
    public sealed class TerritoryLayer
    {
        /// <summary>
        /// Chunk boundaries are measured from this origin rather than from zero. RectOf, ChunkAt
        /// and every chunk-range loop use it, so changing it moves every chunk key.
        /// </summary>
        const long GridOriginX = -1234567;
        const long GridOriginY = -765431;
        /// <summary>
        /// Distance by which each chunk's land is shrunk to form its border mask. The shrink works
        /// on land already clipped to the chunk rectangle, so the mask pulls away from coastlines
        /// and from chunk seams alike.
        /// </summary>
        const long BorderInsetCm = 100;
        /// <summary>
        /// At or below this vertex count Assign passes the whole area to every chunk without
        /// clipping it first. The intersections inside AssignInChunk still confine the result to
        /// the chunk.
        /// </summary>
        const int SmallAreaVertexLimit = 2048;
        /// <summary>
        /// Extra margin around the assigned area's bounds that RepairGaps scans for unowned land.
        /// </summary>
        const long GapRepairMarginCm = 200;
        readonly Grid _grid;
        /// <summary>
        /// Chunk key to owner to that owner's polygons inside the chunk. A chunk with no owners is
        /// removed rather than kept empty.
        /// </summary>
        readonly Dictionary<ChunkKey, Dictionary<CountryId, Paths64>> _pieces;
        /// <summary>
        /// Chunks whose ownership changed since the last ConsumeDirtyChunks call.
        /// </summary>
        readonly HashSet<ChunkKey> _dirty;
        /// <summary>
        /// Chunks whose entries in _parts are stale and must be rebuilt by RefreshParts before
        /// components are read.
        /// </summary>
        readonly HashSet<ChunkKey> _topologyDirty = new HashSet<ChunkKey>();
        /// <summary>
        /// Per chunk and owner, the split of that owner's pieces into outer rings with their holes,
        /// plus the seam spans each one touches.
        /// </summary>
        readonly Dictionary<ChunkKey, Dictionary<CountryId, List<Part>>> _parts =
            new Dictionary<ChunkKey, Dictionary<CountryId, List<Part>>>();
        /// <summary>
        /// Components per owner. NotifyChanged removes an owner's entry whenever that owner gains
        /// or loses area.
        /// </summary>
        readonly Dictionary<CountryId, IReadOnlyList<TerritoryComponent>> _componentCache =
            new Dictionary<CountryId, IReadOnlyList<TerritoryComponent>>();

        /// <summary>
        /// Largest gap between a spike's two neighbours for Despike to treat the spike as a
        /// backtrack and remove it.
        /// </summary>
        const double SpikeToleranceCm = 3.0;
        /// <summary>
        /// Largest loop area, in square centimetres (5 square metres), that RemovePinchedSlivers
        /// cuts away at a repeated vertex.
        /// </summary>
        const double PinchedSliverAreaCm2 = 50000.0;
        /// <summary>
        /// Tolerance for treating a vertex as lying on a chunk rectangle side.
        /// </summary>
        const long SeamToleranceCm = 1;
        /// <summary>
        /// Shortest shared seam length that joins two parts in neighbouring chunks.
        /// </summary>
        const long SeamMinOverlapCm = 100;

        /// <summary>
        /// The pair loop runs in both orders, so each country in a front pair can get its own
        /// lines. Sorting by Value keeps the output order the same regardless of dictionary order.
        /// </summary>
        public List<FrontLine> GetFrontLines(ChunkKey key, Func<CountryId, CountryId, bool> isFront)
        {
            var result = new List<FrontLine>();
            if (!_grid.Chunks.TryGetValue(key, out var chunk)) return result;
            if (!_pieces.TryGetValue(key, out var owners) || owners.Count < 2) return result;
            // With an empty mask the chunk has no interior land, and no line could be produced.
            if (chunk.BorderMask.Count == 0) return result;
            var keys = new List<CountryId>(owners.Keys);
            keys.Sort((a, b) => a.Value.CompareTo(b.Value));
            foreach (var a in keys)
            {
                foreach (var b in keys)
                {
                    if (a == b || !isFront(a, b)) continue;
                    // Grows b's pieces by 50 cm so that a's edges lying on the shared boundary
                    // fall inside. Intersecting with the border mask drops coastal and seam edges.
                    var shore = Clipper.Intersect(
                        Clipper.InflatePaths(owners[b], 50, JoinType.Miter, EndType.Polygon),
                        chunk.BorderMask, FillRule.NonZero);
                    if (shore.Count == 0) continue;
                    foreach (var ring in owners[a]) AppendRuns(result, ring, shore, a, b);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits ring into maximal runs of consecutive edges whose midpoints lie inside mask, and
        /// emits each run as a polyline in reverse vertex order. A run of k edges yields k+1
        /// points.
        /// </summary>
        static void AppendRuns(List<FrontLine> result, Path64 ring, Paths64 mask, CountryId owner, CountryId other)
        {
            int n = ring.Count;
            if (n < 3) return;
            var inside = new bool[n];
            int insideCount = 0;
            for (int i = 0; i < n; i++)
            {
                Point64 p = ring[i], q = ring[(i + 1) % n];
                // A zero-length edge stays marked outside, so it can split a run.
                if (p == q) continue;
                var mid = new Point64((p.X + q.X) / 2, (p.Y + q.Y) / 2);
                if (!Geo.Contains(mask, mid)) continue;
                inside[i] = true;
                insideCount++;
            }
            if (insideCount == 0) return;
            if (insideCount == n)
            {
                // The collection initializer appends ring[0] after the copy, which closes the ring
                // as an open line.
                var whole = new Path64(ring) { ring[0] };
                whole.Reverse();
                result.Add(new FrontLine { Owner = owner, Other = other, Line = whole });
                return;
            }
            // Moves to an inside edge whose predecessor is outside, so no run is split at index 0.
            // The loop ends because at this point at least one edge is inside and at least one is
            // outside.
            int start = 0;
            while (!inside[start] || inside[(start + n - 1) % n]) start++;
            int seg = start, done = 0;
            // Each of the n edges is visited exactly once, counted by done, starting from the
            // first run.
            while (done < n)
            {
                if (!inside[seg])
                {
                    seg = (seg + 1) % n;
                    done++;
                    continue;
                }
                var run = new Path64 { ring[seg] };
                while (done < n && inside[seg])
                {
                    run.Add(ring[(seg + 1) % n]);
                    seg = (seg + 1) % n;
                    done++;
                }
                if (run.Count >= 2)
                {
                    run.Reverse();
                    result.Add(new FrontLine { Owner = owner, Other = other, Line = run });
                }
            }
        }

        /// <summary>
        /// Builds the static chunk grid covering worldBounds. Chunks whose clipped land is empty or
        /// has zero area are not stored, so later lookups treat them as absent.
        /// </summary>
        public TerritoryLayer(Rect64 worldBounds, long chunkSizeCm, Paths64 land)
        {
            _grid = new Grid { ChunkSize = chunkSizeCm };
            _pieces = new Dictionary<ChunkKey, Dictionary<CountryId, Paths64>>();
            _dirty = new HashSet<ChunkKey>();
            // The union first merges overlapping land input, so each chunk clip works on a single
            // clean region.
            var global = Clipper.Union(land, FillRule.NonZero);
            // The chunk range includes the chunks holding both the right and bottom edges. An edge
            // lying exactly on a boundary adds a chunk whose clip is empty, and that chunk is then
            // skipped.
            int minCx = FloorDiv(worldBounds.left - GridOriginX, chunkSizeCm);
            int maxCx = FloorDiv(worldBounds.right - GridOriginX, chunkSizeCm);
            int minCy = FloorDiv(worldBounds.top - GridOriginY, chunkSizeCm);
            int maxCy = FloorDiv(worldBounds.bottom - GridOriginY, chunkSizeCm);
            for (int cy = minCy; cy <= maxCy; cy++)
            {
                for (int cx = minCx; cx <= maxCx; cx++)
                {
                    var key = new ChunkKey(cx, cy);
                    var rect = RectOf(key, chunkSizeCm);
                    var localLand = Clipper.RectClip(rect, global);
                    if (localLand.Count == 0 || Clipper.Area(localLand) == 0) continue;
                    // A negative inflate shrinks the land by BorderInsetCm to form the border
                    // mask.
                    var mask = Clipper.InflatePaths(localLand, -BorderInsetCm, JoinType.Miter, EndType.Polygon);
                    _grid.Chunks[key] = new ChunkStatic { Rect = rect, Land = localLand, BorderMask = mask };
                }
            }
        }

        /// <summary>
        /// The copy shares the static grid and copies both dictionary levels of _pieces. The
        /// Paths64 values stay shared, but this class stores new lists rather than editing them.
        /// _parts and the component cache start empty, so every owned chunk is marked for a parts
        /// rebuild.
        /// </summary>
        TerritoryLayer(TerritoryLayer source)
        {
            _grid = source._grid;
            _pieces = new Dictionary<ChunkKey, Dictionary<CountryId, Paths64>>(source._pieces.Count);
            foreach (var kvp in source._pieces)
                _pieces[kvp.Key] = new Dictionary<CountryId, Paths64>(kvp.Value);
            _dirty = new HashSet<ChunkKey>(source._dirty);
            MarkAllTopologyDirty();
        }

        public TerritoryLayer Clone() => new TerritoryLayer(this);

        /// <summary>
        /// Rounds the quotient toward negative infinity so that negative coordinates map to the
        /// correct chunk. Example: a = -5, b = 2 gives q = -2 with remainder -1, and the signs
        /// differ, so the result is -3.
        /// </summary>
        static int FloorDiv(long a, long b)
        {
            long q = a / b;
            return (int)(a % b != 0 && a < 0 != b < 0 ? q - 1 : q);
        }

        /// <summary>
        /// Returns the square of side size whose top-left corner is key steps from the grid origin.
        /// </summary>
        static Rect64 RectOf(ChunkKey key, long size)
        {
            long left = GridOriginX + key.X * size;
            long top = GridOriginY + key.Y * size;
            return new Rect64(left, top, left + size, top + size);
        }

        public Rect64 GetChunkRect(ChunkKey key) => RectOf(key, _grid.ChunkSize);

        /// <summary>
        /// A point on a chunk's left or top edge belongs to that chunk, because FloorDiv rounds
        /// down.
        /// </summary>
        public ChunkKey ChunkAt(Point64 p) => new ChunkKey(
            FloorDiv(p.X - GridOriginX, _grid.ChunkSize),
            FloorDiv(p.Y - GridOriginY, _grid.ChunkSize));

        public IEnumerable<ChunkKey> AllChunks => _grid.Chunks.Keys;

        public Paths64 GetChunkLand(ChunkKey key)
        {
            // Returns the stored land list itself, not a copy.
            return _grid.Chunks.TryGetValue(key, out var c) ? c.Land : new Paths64();
        }

        static int CountVertices(Paths64 paths)
        {
            int n = 0;
            foreach (var p in paths) n += p.Count;
            return n;
        }

        public void SetOwner(CountryId owner, Paths64 area) => Assign(area, owner, null);

        /// <summary>
        /// Gives newOwner the part of area that lies in each chunk covered by area's bounds. With
        /// no loserFilter, any country can lose land, and unowned land inside area is claimed as
        /// well. With a filter, only countries it accepts lose land, unowned land is not taken
        /// directly, and RepairGaps fills nearby holes instead.
        /// </summary>
        public void Assign(Paths64 area, CountryId newOwner, Func<CountryId, bool> loserFilter = null)
        {
            if (area == null || area.Count == 0) return;
            var bounds = Clipper.GetBounds(area);
            bool smallArea = CountVertices(area) <= SmallAreaVertexLimit;
            int minCx = FloorDiv(bounds.left - GridOriginX, _grid.ChunkSize);
            int maxCx = FloorDiv(bounds.right - GridOriginX, _grid.ChunkSize);
            int minCy = FloorDiv(bounds.top - GridOriginY, _grid.ChunkSize);
            int maxCy = FloorDiv(bounds.bottom - GridOriginY, _grid.ChunkSize);
            for (int cy = minCy; cy <= maxCy; cy++)
            {
                for (int cx = minCx; cx <= maxCx; cx++)
                {
                    var key = new ChunkKey(cx, cy);
                    if (!_grid.Chunks.TryGetValue(key, out var chunk)) continue;
                    var local = smallArea ? area : Clipper.RectClip(chunk.Rect, area);
                    if (local.Count == 0) continue;
                    AssignInChunk(key, chunk, local, newOwner, loserFilter);
                }
            }
        }

        /// <summary>
        /// Repeatedly removes vertices that are duplicates, that fold straight back along the
        /// previous edge, or that form a thin spike whose neighbours are at most SpikeToleranceCm
        /// apart. Example: prev (0,0), curr (1000,0), next (0,2) gives dot -1e6 and a neighbour gap
        /// of 2, so curr is removed. Paths left with fewer than 3 points are dropped.
        /// </summary>
        internal static Paths64 Despike(Paths64 paths)
        {
            var result = new Paths64(paths.Count);
            foreach (var path in paths)
            {
                var pts = new List<Point64>(path);
                bool changed = true;
                while (changed && pts.Count > 3)
                {
                    changed = false;
                    // After a removal, i-- re-checks the same index, which now holds the former
                    // next vertex. The neighbour indices wrap using the current count.
                    for (int i = 0; i < pts.Count && pts.Count > 3; i++)
                    {
                        var prev = pts[(i + pts.Count - 1) % pts.Count];
                        var curr = pts[i];
                        var next = pts[(i + 1) % pts.Count];
                        double ax = curr.X - prev.X, ay = curr.Y - prev.Y;
                        double bx = next.X - curr.X, by = next.Y - curr.Y;
                        double cross = ax * by - ay * bx;
                        double dot = ax * bx + ay * by;
                        double cx = next.X - prev.X, cy = next.Y - prev.Y;
                        bool backtrack = dot < 0 && cx * cx + cy * cy <= SpikeToleranceCm * SpikeToleranceCm;
                        // The condition cross 0 with dot <= 0 matches only reversals, because
                        // straight continuations have dot > 0 and stay.
                        if ((ax == 0 && ay == 0) || (cross == 0 && dot <= 0) || backtrack)
                        {
                            pts.RemoveAt(i);
                            changed = true;
                            i--;
                        }
                    }
                }
                RemovePinchedSlivers(pts);
                if (pts.Count >= 3) result.Add(new Path64(pts));
            }
            return result;
        }

        /// <summary>
        /// When a vertex repeats at j and i, the points j..i-1 form a closed loop. If the shoelace
        /// area of that loop is at most PinchedSliverAreaCm2, points j+1..i are removed, and at
        /// least 3 points must remain. Example: A,B,C,A,D,E with a small ABC removes B, C and the
        /// second A. Each removal restarts the scan.
        /// </summary>
        static void RemovePinchedSlivers(List<Point64> pts)
        {
            bool changed = true;
            while (changed && pts.Count > 3)
            {
                changed = false;
                var lastIndex = new Dictionary<Point64, int>();
                for (int i = 0; i < pts.Count && !changed; i++)
                {
                    if (!lastIndex.TryGetValue(pts[i], out int j)) { lastIndex[pts[i]] = i; continue; }
                    double twice = 0;
                    for (int k = j; k < i; k++)
                    {
                        var p = pts[k];
                        var q = pts[k + 1 == i ? j : k + 1];
                        twice += (double)p.X * q.Y - (double)q.X * p.Y;
                    }
                    if (Math.Abs(twice) * 0.5 <= PinchedSliverAreaCm2 && pts.Count - (i - j) >= 3)
                    {
                        pts.RemoveRange(j + 1, i - j);
                        changed = true;
                    }
                    else lastIndex[pts[i]] = i;
                }
            }
        }

        /// <summary>
        /// Moves local from other owners to newOwner within one chunk. Every change is collected
        /// into taken, which is merged into newOwner's pieces by a single union.
        /// </summary>
        void AssignInChunk(ChunkKey key, ChunkStatic chunk, Paths64 local, CountryId newOwner, Func<CountryId, bool> loserFilter)
        {
            if (!_pieces.TryGetValue(key, out var owners))
            {
                owners = new Dictionary<CountryId, Paths64>();
                _pieces[key] = owners;
            }
            var taken = new Paths64();
            bool changedAny = false;
            var losers = new List<CountryId>();
            // Iterates over a copy of the keys because owners is changed inside the loop.
            foreach (var other in new List<CountryId>(owners.Keys))
            {
                if (other == newOwner) continue;
                if (loserFilter != null && !loserFilter(other)) continue;
                var existing = owners[other];
                var overlap = Clipper.Intersect(existing, local, FillRule.NonZero);
                if (overlap.Count == 0 || Clipper.Area(overlap) == 0) continue;
                // What the loser keeps is despiked first, and then what is taken is recomputed as
                // exactly what the loser lost. This leaves no strip between the two shapes that
                // nobody owns.
                var keep = Despike(Clipper.Difference(existing, local, FillRule.NonZero));
                overlap = Despike(Clipper.Difference(existing, keep, FillRule.NonZero));
                if (overlap.Count == 0 || Clipper.Area(overlap) == 0) continue;
                if (keep.Count == 0) owners.Remove(other);
                else owners[other] = keep;
                taken.AddRange(overlap);
                losers.Add(other);
                changedAny = true;
            }
            if (loserFilter == null)
            {
                // At this point allOwned includes the losers' trimmed pieces, so gap is the land
                // inside local that nobody owns.
                var allOwned = new Paths64();
                foreach (var paths in owners.Values) allOwned.AddRange(paths);
                var land = Clipper.Intersect(chunk.Land, local, FillRule.NonZero);
                var gap = allOwned.Count == 0 ? land : Clipper.Difference(land, allOwned, FillRule.NonZero);
                if (gap.Count > 0 && Clipper.Area(gap) != 0)
                {
                    taken.AddRange(gap);
                    changedAny = true;
                }
            }
            if (!changedAny)
            {
                // Removes the owners map created above when the chunk gained nothing.
                if (owners.Count == 0) _pieces.Remove(key);
                return;
            }
            // newOwner's earlier pieces are merged in, because owners[newOwner] is then
            // overwritten.
            if (owners.TryGetValue(newOwner, out var existingMine)) taken.AddRange(existingMine);
            owners[newOwner] = Despike(Clipper.Union(taken, FillRule.NonZero));
            if (loserFilter != null) RepairGaps(chunk, owners, local, newOwner);
            _dirty.Add(key);
            NotifyChanged(key, newOwner, losers);
        }

        /// <summary>
        /// Gives newOwner any unowned land within GapRepairMarginCm of local's bounds, clamped to
        /// the chunk rectangle. AssignInChunk sets owners[newOwner] before calling this, so the
        /// lookup succeeds.
        /// </summary>
        static void RepairGaps(ChunkStatic chunk, Dictionary<CountryId, Paths64> owners, Paths64 local, CountryId newOwner)
        {
            var lb = Clipper.GetBounds(local);
            long left = Math.Max(chunk.Rect.left, lb.left - GapRepairMarginCm);
            long top = Math.Max(chunk.Rect.top, lb.top - GapRepairMarginCm);
            long right = Math.Min(chunk.Rect.right, lb.right + GapRepairMarginCm);
            long bottom = Math.Min(chunk.Rect.bottom, lb.bottom + GapRepairMarginCm);
            if (right <= left || bottom <= top) return;
            var window = new Paths64
            {
                new Path64 { new Point64(left, top), new Point64(right, top), new Point64(right, bottom), new Point64(left, bottom) }
            };
            var land = Clipper.Intersect(chunk.Land, window, FillRule.NonZero);
            if (land.Count == 0) return;
            var allOwned = new Paths64();
            foreach (var paths in owners.Values) allOwned.AddRange(paths);
            var gap = Clipper.Difference(land, allOwned, FillRule.NonZero);
            if (gap.Count == 0 || Math.Abs(Clipper.Area(gap)) == 0) return;
            var repaired = new Paths64(owners[newOwner]);
            repaired.AddRange(gap);
            owners[newOwner] = Despike(Clipper.Union(repaired, FillRule.NonZero));
        }

        /// <summary>
        /// Returns the live owner dictionary for the chunk, or an empty array when the chunk has no
        /// owners.
        /// </summary>
        public IEnumerable<KeyValuePair<CountryId, Paths64>> GetPieces(ChunkKey key)
        {
            return _pieces.TryGetValue(key, out var p) ? p : Array.Empty<KeyValuePair<CountryId, Paths64>>();
        }

        /// <summary>
        /// Returns a snapshot of the dirty chunks and clears the set, so each change is reported
        /// once.
        /// </summary>
        public IReadOnlyCollection<ChunkKey> ConsumeDirtyChunks()
        {
            var result = new HashSet<ChunkKey>(_dirty);
            _dirty.Clear();
            return result;
        }

        Paths64 CollectPieces(CountryId owner)
        {
            var paths = new Paths64();
            foreach (var owners in _pieces.Values)
            {
                if (owners.TryGetValue(owner, out var p)) paths.AddRange(p);
            }
            return paths;
        }

        /// <summary>
        /// The union merges the owner's pieces where they meet across chunk edges.
        /// </summary>
        public Paths64 GetOwnerPolygons(CountryId owner)
        {
            var paths = CollectPieces(owner);
            return paths.Count == 0 ? paths : Clipper.Union(paths, FillRule.NonZero);
        }

        /// <summary>
        /// Sums the signed area of each chunk's pieces. Clipper gives holes the opposite
        /// orientation, so their area is subtracted.
        /// </summary>
        public double Area(CountryId owner)
        {
            double sum = 0;
            foreach (var owners in _pieces.Values)
            {
                if (owners.TryGetValue(owner, out var p)) sum += Clipper.Area(p);
            }
            return Units.SqCmToSqM(sum);
        }

        /// <summary>
        /// Checks only the chunk that contains p and returns the first owner whose pieces contain
        /// it, or None.
        /// </summary>
        public CountryId OwnerAt(Point64 p)
        {
            var key = ChunkAt(p);
            if (!_pieces.TryGetValue(key, out var owners)) return CountryId.None;
            foreach (var kvp in owners)
            {
                if (Geo.Contains(kvp.Value, p)) return kvp.Key;
            }
            return CountryId.None;
        }

        /// <summary>
        /// Unites all of the owner's pieces into a tree, so this works on whole polygons rather
        /// than per chunk as GetComponents does.
        /// </summary>
        public IReadOnlyList<Paths64> GetConnectedComponents(CountryId owner)
        {
            var result = new List<Paths64>();
            var paths = CollectPieces(owner);
            if (paths.Count == 0) return result;
            var clipper = new Clipper64();
            clipper.AddSubject(paths);
            var tree = new PolyTree64();
            clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
            for (int i = 0; i < tree.Count; i++) CollectComponents(tree[i], result);
            return result;
        }

        /// <summary>
        /// Each outer polygon with its direct holes becomes one component. Islands inside those
        /// holes are added as separate components through recursion.
        /// </summary>
        static void CollectComponents(PolyPath64 outer, List<Paths64> result)
        {
            var component = new Paths64 { outer.Polygon };
            for (int i = 0; i < outer.Count; i++) component.Add(outer[i].Polygon);
            result.Add(component);
            for (int i = 0; i < outer.Count; i++)
            {
                var child = outer[i];
                for (int j = 0; j < child.Count; j++) CollectComponents(child[j], result);
            }
        }

        /// <summary>
        /// Treats each owner's rings as open lines, closed by repeating the first point, and clips
        /// them to the border mask. Edges along the coast or along chunk seams fall outside the
        /// mask, so only inland boundaries between owners remain.
        /// </summary>
        public IReadOnlyList<KeyValuePair<CountryId, Paths64>> GetBorderLines(ChunkKey key)
        {
            var result = new List<KeyValuePair<CountryId, Paths64>>();
            if (!_grid.Chunks.TryGetValue(key, out var chunk)) return result;
            if (!_pieces.TryGetValue(key, out var owners)) return result;
            if (chunk.BorderMask.Count == 0) return result;
            foreach (var kvp in owners)
            {
                var lines = new Paths64(kvp.Value.Count);
                foreach (var ring in kvp.Value)
                {
                    if (ring.Count < 2) continue;
                    var open = new Path64(ring) { ring[0] };
                    lines.Add(open);
                }
                var clipper = new Clipper64();
                clipper.AddOpenSubject(lines);
                clipper.AddClip(chunk.BorderMask);
                var solutionClosed = new Paths64();
                var solutionOpen = new Paths64();
                clipper.Execute(ClipType.Intersection, FillRule.NonZero, solutionClosed, solutionOpen);
                if (solutionOpen.Count > 0) result.Add(new KeyValuePair<CountryId, Paths64>(kvp.Key, solutionOpen));
            }
            return result;
        }

        public event Action<ChunkKey> ChunkChanged;

        /// <summary>
        /// Only the gainer and the losers can have different components, so other cache entries
        /// stay valid.
        /// </summary>
        void NotifyChanged(ChunkKey key, CountryId gainer, List<CountryId> losers)
        {
            _topologyDirty.Add(key);
            _componentCache.Remove(gainer);
            foreach (var loser in losers) _componentCache.Remove(loser);
            ChunkChanged?.Invoke(key);
        }

        void MarkAllTopologyDirty()
        {
            foreach (var key in _pieces.Keys) _topologyDirty.Add(key);
        }

        /// <summary>
        /// Rebuilds _parts for every chunk in _topologyDirty. A chunk with no owners keeps no
        /// entry.
        /// </summary>
        void RefreshParts()
        {
            if (_topologyDirty.Count == 0) return;
            foreach (var key in _topologyDirty)
            {
                _parts.Remove(key);
                if (!_pieces.TryGetValue(key, out var owners) || owners.Count == 0) continue;
                var rect = GetChunkRect(key);
                var byOwner = new Dictionary<CountryId, List<Part>>();
                foreach (var kvp in owners)
                {
                    var list = new List<Part>();
                    var clipper = new Clipper64();
                    clipper.AddSubject(kvp.Value);
                    var tree = new PolyTree64();
                    clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
                    for (int i = 0; i < tree.Count; i++) CollectParts(tree[i], key, rect, list);
                    byOwner[kvp.Key] = list;
                }
                _parts[key] = byOwner;
            }
            _topologyDirty.Clear();
        }

        /// <summary>
        /// Creates one Part for each outer ring with its holes. Index is its position in the
        /// owner's list for this chunk, which GetComponents uses for a stable sort. Islands inside
        /// holes become separate parts.
        /// </summary>
        static void CollectParts(PolyPath64 outer, ChunkKey key, Rect64 rect, List<Part> parts)
        {
            var rings = new Paths64 { outer.Polygon };
            for (int i = 0; i < outer.Count; i++) rings.Add(outer[i].Polygon);
            var part = new Part { Key = key, Index = parts.Count, Rings = rings, Bounds = Clipper.GetBounds(rings) };
            foreach (var ring in rings) AddSeamIntervals(part, ring, rect);
            parts.Add(part);
            for (int i = 0; i < outer.Count; i++)
            {
                var child = outer[i];
                for (int j = 0; j < child.Count; j++) CollectParts(child[j], key, rect, parts);
            }
        }

        static bool Near(long a, long b) => Math.Abs(a - b) <= SeamToleranceCm;

        /// <summary>
        /// Records the span of each edge lying on a chunk side, within SeamToleranceCm. Example: an
        /// edge from (left,100) to (left,500) adds [100,500] to Left.
        /// </summary>
        static void AddSeamIntervals(Part part, Path64 ring, Rect64 rect)
        {
            int n = ring.Count;
            for (int i = 0; i < n; i++)
            {
                Point64 a = ring[i], b = ring[(i + 1) % n];
                if (Near(a.X, rect.left) && Near(b.X, rect.left)) part.Left.Add(new[] { Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y) });
                else if (Near(a.X, rect.right) && Near(b.X, rect.right)) part.Right.Add(new[] { Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y) });
                if (Near(a.Y, rect.top) && Near(b.Y, rect.top)) part.Top.Add(new[] { Math.Min(a.X, b.X), Math.Max(a.X, b.X) });
                else if (Near(a.Y, rect.bottom) && Near(b.Y, rect.bottom)) part.Bottom.Add(new[] { Math.Min(a.X, b.X), Math.Max(a.X, b.X) });
            }
        }

        /// <summary>
        /// Returns true when any pair of spans shares at least SeamMinOverlapCm. Example: [0,500]
        /// and [450,900] share 50 and do not count.
        /// </summary>
        static bool IntervalsOverlap(List<long[]> a, List<long[]> b)
        {
            foreach (var i in a)
            {
                foreach (var j in b)
                {
                    if (Math.Min(i[1], j[1]) - Math.Max(i[0], j[0]) >= SeamMinOverlapCm) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Union-find root lookup that halves the path as it goes.
        /// </summary>
        static int Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        /// <summary>
        /// Joins the owner's parts into components across chunk seams. Only the right and lower
        /// neighbours are checked, which reaches every pair of side neighbours once. Parts that
        /// touch only at a corner stay separate. The result is cached until NotifyChanged
        /// invalidates it.
        /// </summary>
        public IReadOnlyList<TerritoryComponent> GetComponents(CountryId owner)
        {
            if (_componentCache.TryGetValue(owner, out var cached)) return cached;
            RefreshParts();
            var parts = new List<Part>();
            foreach (var chunkParts in _parts.Values)
            {
                if (chunkParts.TryGetValue(owner, out var list)) parts.AddRange(list);
            }
            // Sorting by chunk row, column and part index makes group order, and therefore
            // component order, the same on every call.
            parts.Sort((a, b) =>
            {
                int c = a.Key.Y.CompareTo(b.Key.Y);
                if (c != 0) return c;
                c = a.Key.X.CompareTo(b.Key.X);
                return c != 0 ? c : a.Index.CompareTo(b.Index);
            });
            var byChunk = new Dictionary<ChunkKey, List<int>>();
            for (int i = 0; i < parts.Count; i++)
            {
                if (!byChunk.TryGetValue(parts[i].Key, out var list))
                {
                    list = new List<int>();
                    byChunk[parts[i].Key] = list;
                }
                list.Add(i);
            }
            var parent = new int[parts.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (byChunk.TryGetValue(new ChunkKey(part.Key.X + 1, part.Key.Y), out var right))
                {
                    foreach (int j in right)
                    {
                        if (IntervalsOverlap(part.Right, parts[j].Left)) parent[Find(parent, i)] = Find(parent, j);
                    }
                }
                if (byChunk.TryGetValue(new ChunkKey(part.Key.X, part.Key.Y + 1), out var below))
                {
                    foreach (int j in below)
                    {
                        if (IntervalsOverlap(part.Bottom, parts[j].Top)) parent[Find(parent, i)] = Find(parent, j);
                    }
                }
            }
            var result = new List<TerritoryComponent>();
            var groupIndex = new Dictionary<int, int>();
            var groups = new List<List<int>>();
            // Groups are numbered in order of first appearance in the sorted list.
            for (int i = 0; i < parts.Count; i++)
            {
                int root = Find(parent, i);
                if (!groupIndex.TryGetValue(root, out int g))
                {
                    g = groups.Count;
                    groupIndex[root] = g;
                    groups.Add(new List<int>());
                }
                groups[g].Add(i);
            }
            foreach (var group in groups)
            {
                var keys = new List<ChunkKey>(group.Count);
                var rings = new List<Paths64>(group.Count);
                var bounds = new List<Rect64>(group.Count);
                foreach (int i in group)
                {
                    keys.Add(parts[i].Key);
                    rings.Add(parts[i].Rings);
                    bounds.Add(parts[i].Bounds);
                }
                result.Add(new TerritoryComponent(owner, keys, rings, bounds, ChunkAt));
            }
            _componentCache[owner] = result;
            return result;
        }

        /// <summary>
        /// The bounds check is a cheap filter before the full containment test. Returns null when p
        /// lies in none of the owner's components.
        /// </summary>
        public TerritoryComponent ComponentAt(CountryId owner, Point64 p)
        {
            foreach (var component in GetComponents(owner))
            {
                if (p.X < component.Bounds.left || p.X > component.Bounds.right
                    || p.Y < component.Bounds.top || p.Y > component.Bounds.bottom) continue;
                if (component.Contains(p)) return component;
            }
            return null;
        }

        /// <summary>
        /// Land and border mask for one chunk, built once in the constructor.
        /// </summary>
        sealed class ChunkStatic
        {
            public Rect64 Rect;
            public Paths64 Land;
            public Paths64 BorderMask;
        }

        sealed class Grid
        {
            public long ChunkSize;
            public Dictionary<ChunkKey, ChunkStatic> Chunks = new Dictionary<ChunkKey, ChunkStatic>();
        }

        /// <summary>
        /// One outer ring with its holes inside a chunk. Left, Right, Top and Bottom hold [min,
        /// max] spans where its edges lie on each chunk side.
        /// </summary>
        sealed class Part
        {
            public ChunkKey Key;
            public int Index;
            public Paths64 Rings;
            public Rect64 Bounds;
            public List<long[]> Left = new List<long[]>();
            public List<long[]> Right = new List<long[]>();
            public List<long[]> Top = new List<long[]>();
            public List<long[]> Bottom = new List<long[]>();
        }
    }
}
