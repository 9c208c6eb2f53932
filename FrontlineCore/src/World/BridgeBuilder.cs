using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Frontline.Core.World;

/// <summary>Crossings between transport lines and rivers, recorded as bridge sites.</summary>
/// <remarks>
/// <para>Rivers are indexed coarsely by 10 km grid cell. Each road and railway segment is
/// tested only against the river segments listed in the cells its bounding box covers.</para>
/// </remarks>
public static class BridgeBuilder
{
    /// <summary>
    /// Segment bounding boxes are floored to cells of this size, so a segment spanning k cells per
    /// axis is listed in every cell of that rectangle; a river segment 25 km long along x lands in
    /// three cells.
    /// </summary>
    const double CellCm = 1_000_000; // 10 km index cells, in centimetres

    /// <summary>
    /// Packs a cell coordinate pair into one dictionary key; casting cy through uint keeps negative
    /// rows from smearing sign bits over cx.
    /// </summary>
    static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;

    public static List<Bridge> Build(
        IReadOnlyList<Road> roads, IReadOnlyList<Railway> railways, IReadOnlyList<Path64> rivers)
    {
        List<Bridge> bridges = [];
        // With no rivers, or neither roads nor railways, there is nothing to cross, so the empty
        // list is returned before the index is built.
        if (rivers.Count == 0 || roads.Count == 0 && railways.Count == 0)
            return bridges;

        // river segments keyed by the cells their bounding boxes cover
        Dictionary<long, List<long>> cells = [];
        for (int ri = 0; ri < rivers.Count; ri++)
        {
            Path64 p = rivers[ri];
            for (int i = 1; i < p.Count; i++)
            {
                // River index in the high 32 bits, end-vertex index of the segment in the low 32;
                // Scan unpacks both to reach river[j - 1] and river[j].
                long pack = ((long)ri << 32) | (uint)i;
                int x0 = (int)Math.Floor(Math.Min(p[i - 1].X, p[i].X) / CellCm);
                int x1 = (int)Math.Floor(Math.Max(p[i - 1].X, p[i].X) / CellCm);
                int y0 = (int)Math.Floor(Math.Min(p[i - 1].Y, p[i].Y) / CellCm);
                int y1 = (int)Math.Floor(Math.Max(p[i - 1].Y, p[i].Y) / CellCm);
                for (int cy = y0; cy <= y1; cy++)
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        long k = Key(cx, cy);
                        if (!cells.TryGetValue(k, out List<long>? list)) cells[k] = list = [];
                        list.Add(pack);
                    }
            }
        }

        // Roads are scanned before railways, so road bridges always take the lower Ids.
        foreach (Road r in roads) Scan(bridges, r.Line, BridgeKind.Road, r.Id, rivers, cells);
        foreach (Railway r in railways) Scan(bridges, r.Line, BridgeKind.Rail, r.Id, rivers, cells);
        return bridges;
    }

    static void Scan(
        List<Bridge> bridges, Path64 line, BridgeKind kind, int lineId,
        IReadOnlyList<Path64> rivers, Dictionary<long, List<long>> cells)
    {
        for (int i = 1; i < line.Count; i++)
        {
            Point64 a = line[i - 1], b = line[i];
            int x0 = (int)Math.Floor(Math.Min(a.X, b.X) / CellCm);
            int x1 = (int)Math.Floor(Math.Max(a.X, b.X) / CellCm);
            int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y) / CellCm);
            int y1 = (int)Math.Floor(Math.Max(a.Y, b.Y) / CellCm);

            // A river segment listed in several of this segment's cells must be tested only once,
            // or one crossing would yield duplicate bridges.
            HashSet<long> tested = [];
            List<KeyValuePair<double, Point64>> hits = [];
            for (int cy = y0; cy <= y1; cy++)
                for (int cx = x0; cx <= x1; cx++)
                {
                    if (!cells.TryGetValue(Key(cx, cy), out List<long>? list)) continue;
                    foreach (long pack in list)
                    {
                        if (!tested.Add(pack)) continue; // shared by two of our cells
                        Path64 river = rivers[(int)(pack >> 32)];
                        int j = (int)(pack & 0xFFFFFFFF);
                        if (Cross(a, b, river[j - 1], river[j], out double t, out Point64 at))
                            hits.Add(new KeyValuePair<double, Point64>(t, at));
                    }
                }

            // crossings can come out of the cells in any order — the bridge list must not
            hits.Sort((x, y) => x.Key.CompareTo(y.Key));
            // Ids are the running list position, so they stay dense and match the index in the
            // returned list.
            foreach (KeyValuePair<double, Point64> h in hits)
                bridges.Add(new Bridge
                {
                    Id = bridges.Count,
                    Position = h.Value,
                    Kind = kind,
                    LineId = lineId,
                    SegmentIndex = i - 1
                });
        }
    }

    /// <summary>Segment–segment crossing; <paramref name="t"/> is the fraction along ab.</summary>
    static bool Cross(Point64 a, Point64 b, Point64 c, Point64 d, out double t, out Point64 at)
    {
        t = 0;
        at = a;
        double rx = b.X - a.X, ry = b.Y - a.Y;
        double sx = d.X - c.X, sy = d.Y - c.Y;
        double den = rx * sy - ry * sx;
        // Parallel or degenerate segments (either of zero length) give a near-zero cross product
        // and are treated as not crossing, even when collinear and overlapping.
        if (Math.Abs(den) < 1e-9) return false; // parallel

        double qx = c.X - a.X, qy = c.Y - a.Y;
        t = (qx * sy - qy * sx) / den;
        double u = (qx * ry - qy * rx) / den;
        // Half-open on both segments: a crossing exactly at a shared vertex counts only on the
        // segment that starts there, so it is not reported twice along a polyline.
        if (t < 0 || t >= 1 || u < 0 || u >= 1) return false;

        // The crossing point is rounded to whole centimetres along ab.
        at = new Point64(a.X + (long)Math.Round(rx * t), a.Y + (long)Math.Round(ry * t));
        return true;
    }
}
