using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Frontline.Core.Rendering
{
    /// <summary>
    /// A ribbon whose cross-section is a table of rows: every row is a copy of the
    /// path pushed OffsetPx screen pixels along the mitred normal, with its own
    /// colour, and neighbouring rows are joined by quads so colour and alpha blend
    /// across the band.
    /// </summary>
    public static class MeshBand
    {
        /// <summary>
        /// Appends the band. <paramref name="before"/> and <paramref name="after"/> are the
        /// points beyond the path's ends (across a chunk seam); when given, the end vertices are
        /// mitred against them, so two bands meeting at a seam share their end normals.
        /// </summary>
        public static void Append(MeshData m, Path64 line, Point64 origin, BandRow[] rows,
            float maxMiter, Point64? before, Point64? after)
        {
            // A band needs two rows to have any width.
            if (line is null || rows is null || rows.Length < 2)
            {
                return;
            }
            // Zero-length segments produce NaN normals, so consecutive duplicates go first.
            var pts = new List<Point64>(line.Count + 2);
            foreach (Point64 p in line)
            {
                if (pts.Count == 0 || pts[pts.Count - 1] != p)
                {
                    pts.Add(p);
                }
            }
            if (pts.Count < 2)
            {
                return;
            }
            // The neighbours across the ends join the list only for the normals; no vertices are
            // emitted for them.
            var first = 0;
            if (before.HasValue && before.Value != pts[0])
            {
                pts.Insert(0, before.Value);
                first = 1;
            }
            var last = pts.Count - 1;
            if (after.HasValue && after.Value != pts[last])
            {
                pts.Add(after.Value);
            }

            // Segment s runs from point s to s+1; its left normal is taken in screen space (y down).
            var segCount = pts.Count - 1;
            var nxs = new float[segCount];
            var nys = new float[segCount];
            for (var s = 0; s < segCount; s++)
            {
                var dx = pts[s + 1].X - (double)pts[s].X;
                var dy = -(pts[s + 1].Y - (double)pts[s].Y);
                var len = Math.Sqrt(dx * dx + dy * dy);
                nxs[s] = (float)(-dy / len);
                nys[s] = (float)(dx / len);
            }

            var baseIndex = m.VertexCount;
            for (var i = first; i <= last; i++)
            {
                float ex, ey;
                if (i > 0 && i < segCount)
                {
                    MeshBuilder.Miter(nxs, nys, i - 1, i, maxMiter, out ex, out ey);
                }
                else
                {
                    // A free end lies flat along its single segment.
                    var s = i < segCount ? i : i - 1;
                    ex = nxs[s];
                    ey = nys[s];
                }

                var x = MeshBuilder.RenderX(pts[i].X, origin);
                var y = MeshBuilder.RenderY(pts[i].Y, origin);
                foreach (var row in rows)
                {
                    m.AddVertex(x, y, ex * row.OffsetPx, ey * row.OffsetPx, row.R, row.G, row.B, row.A);
                }
            }

            // Point k of the band owns vertices k*rows .. k*rows+rows-1, row order as given.
            var stride = rows.Length;
            for (var k = 0; k < last - first; k++)
            {
                for (var r = 0; r < stride - 1; r++)
                {
                    var a0 = baseIndex + k * stride + r;
                    var a1 = a0 + 1;
                    var b0 = a0 + stride;
                    var b1 = b0 + 1;
                    m.AddTriangle(a0, a1, b0);
                    m.AddTriangle(a1, b1, b0);
                }
            }
        }
    }
}
