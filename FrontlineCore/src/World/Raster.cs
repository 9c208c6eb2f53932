using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Frontline.Core.World;

/// <summary>Scanline rasterisation of integer polygons onto the relief grid.</summary>
/// <remarks>
/// Cell centres are sampled at <c>(col + 0.5, row + 0.5)</c>, and each row's edge crossings
/// are paired under the even-odd rule. Works for any mix of clockwise and counter-clockwise
/// rings, which is how <see cref="Paths64"/> hands zones and the map boundary over.
/// </remarks>
public static class Raster
{
    /// <summary>
    /// Visit every cell the even-odd fill of <paramref name="paths"/> covers, one
    /// (row, first, last) span per crossing pair, rows ascending.
    /// </summary>
    public static void Fill(Paths64 paths,
        long originX, long originY, double cellCm, int cols, int rows,
        Action<int, int, int> span)
    {
        // One list of x-crossings per grid row, allocated only for rows some edge reaches.
        var x = new List<double>[rows];
        foreach (Path64 p in paths)
        {
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                // The modulo closes each ring, joining the last vertex back to the first.
                Point64 a = p[i], b = p[(i + 1) % n];
                if (a.Y == b.Y) continue; // contributes nothing to a scanline
                double lo = Math.Min(a.Y, b.Y), hi = Math.Max(a.Y, b.Y);
                // First row whose centre lies at or above lo: with 100 cm cells and lo 230 cm past
                // originY, 2.3 - 0.5 = 1.8 rounds up to row 2, centre 250.
                int r0 = Math.Max(0, (int)Math.Ceiling((lo - originY) / cellCm - 0.5));
                // Last row whose centre is strictly below hi, so a centre exactly on a vertex
                // height is counted by one edge only and the crossings stay paired.
                int r1 = Math.Min(rows - 1, (int)Math.Ceiling((hi - originY) / cellCm - 0.5) - 1);
                for (int r = r0; r <= r1; r++)
                {
                    double y = originY + (r + 0.5) * cellCm;
                    double cross = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    (x[r] ??= []).Add(cross);
                }
            }
        }

        for (int r = 0; r < rows; r++)
        {
            List<double>? xs = x[r];
            if (xs == null) continue;
            xs.Sort();
            // Sorted crossings pair up as enter/leave under even-odd; an odd leftover from a row
            // is dropped.
            for (int k = 0; k + 1 < xs.Count; k += 2)
            {
                // Columns whose centres fall in [xs[k], xs[k+1]), clamped to the grid; a span
                // lying wholly off the grid yields c1 < c0 and is skipped.
                int c0 = Math.Max(0, (int)Math.Ceiling((xs[k] - originX) / cellCm - 0.5));
                int c1 = Math.Min(cols - 1, (int)Math.Ceiling((xs[k + 1] - originX) / cellCm - 0.5) - 1);
                if (c1 >= c0) span(r, c0, c1);
            }
        }
    }

    /// <summary>One coverage flag per cell.</summary>
    public static bool[] Mask(Paths64 paths,
        long originX, long originY, double cellCm, int cols, int rows)
    {
        var mask = new bool[cols * rows];
        Fill(paths, originX, originY, cellCm, cols, rows,
            (r, c0, c1) =>
            {
                for (int c = c0; c <= c1; c++) mask[r * cols + c] = true;
            });
        return mask;
    }
}
