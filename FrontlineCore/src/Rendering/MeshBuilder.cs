using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace Frontline.Core.Rendering
{
    /// <summary>
    /// Converts Core geometry (integer centimetres) into float meshes for the Godot
    /// layer, centred on a given origin.
    ///
    /// Core's y axis points north; Godot's points down, so vertical coordinates
    /// are negated. Centring happens in integer centimetres first and only the
    /// small residual is converted to floats, so zooming far into a country does
    /// not lose precision the way absolute world coordinates would.
    /// </summary>
    public static class MeshBuilder
    {
        /// <summary>
        /// One render unit is 100,000 cm, one kilometre, so a point 2.5 km east of the origin lands
        /// at x = 2.5.
        /// </summary>
        private const float CmPerUnit = 100000f;
        // A miter spike at a sharp corner is clamped to this many line widths so a
        // degenerate vertex cannot stretch into a needle across the whole map.
        private const float MaxMiter = 4f;

        /// <summary>Render x position of a Core x coordinate, centred on the origin.</summary>
        public static float RenderX(long xCm, Point64 origin) => (xCm - origin.X) / CmPerUnit;

        /// <summary>Render y position of a Core y coordinate: centred and negated.</summary>
        public static float RenderY(long yCm, Point64 origin) => -(yCm - origin.Y) / CmPerUnit;

        /// <summary>Triangulates filled geometry and appends it with one colour and no extrusion.</summary>
        public static void AppendFill(MeshData m, Paths64 polygons, Point64 origin,
            byte r, byte g, byte b, byte a) =>
            AppendFill(m, polygons, origin, r, g, b, a, 0f, 0f);

        /// <summary>
        /// Triangulates filled geometry and appends it with one colour. Polygons that
        /// refuse to triangulate are split into components and re-triangulated one
        /// component at a time (falling back to Delaunay triangulation), so a single
        /// bad region cannot blank the overlay.
        /// </summary>
        public static void AppendFill(MeshData m, Paths64 polygons, Point64 origin,
            byte r, byte g, byte b, byte a, float ex, float ey)
        {
            // Null or empty input appends nothing and leaves FailedPolygons unchanged.
            if (polygons is null || polygons.Count == 0)
            {
                return;
            }
            // The common path triangulates the whole set in one call, sharing vertices across all
            // of its polygons.
            if (TryTriangulate(polygons, delaunay: false, out var tris))
            {
                EmitTriangles(m, tris, origin, r, g, b, a, ex, ey);
                return;
            }

            // Each component gets the plain sweep first and then Delaunay, so one failure costs
            // only that component.
            foreach (var part in SplitComponents(polygons))
            {
                if (TryTriangulate(part, delaunay: false, out tris)
                    || TryTriangulate(part, delaunay: true, out tris))
                {
                    EmitTriangles(m, tris, origin, r, g, b, a, ex, ey);
                }
                else
                {
                    // A component that fails both ways is counted, not thrown, so callers can
                    // report it and still draw the rest.
                    m.FailedPolygons++;
                }
            }
        }

        private static bool TryTriangulate(Paths64 polygons, bool delaunay, out Paths64 triangles)
        {
            var result = Clipper.Triangulate(polygons, out triangles, delaunay);
            // A success with no triangles counts as failure, which sends the caller on to the
            // per-component fallback.
            return result == TriangulateResult.success && triangles is not null && triangles.Count > 0;
        }

        /// <summary>
        /// Splits an arbitrary polygon set into independent components, each carrying
        /// its own holes, using a non-zero union.
        /// </summary>
        private static List<Paths64> SplitComponents(Paths64 polygons)
        {
            var result = new List<Paths64>();
            var clipper = new Clipper64();
            clipper.AddSubject(polygons);
            var tree = new PolyTree64();
            // Union under NonZero merges overlapping inputs, and the PolyTree nesting then keeps
            // outers apart from holes.
            clipper.Execute(ClipType.Union, FillRule.NonZero, tree);
            for (var i = 0; i < tree.Count; i++)
            {
                CollectComponents(tree[i], result);
            }
            return result;
        }

        /// <summary>
        /// Each outer goes out with its direct holes as one component; islands nested deeper are
        /// recursed into.
        /// </summary>
        private static void CollectComponents(PolyPath64 outer, List<Paths64> result)
        {
            var component = new Paths64 { outer.Polygon };
            for (var i = 0; i < outer.Count; i++)
            {
                component.Add(outer[i].Polygon);
            }
            result.Add(component);

            // Islands inside a hole become components of their own.
            for (var i = 0; i < outer.Count; i++)
            {
                var hole = outer[i];
                for (var j = 0; j < hole.Count; j++)
                {
                    CollectComponents(hole[j], result);
                }
            }
        }

        private static void EmitTriangles(MeshData m, Paths64 tris, Point64 origin,
            byte r, byte g, byte b, byte a, float ex, float ey)
        {
            // Triangles that share a corner reuse one vertex, but only within this call, since the
            // index is not kept between calls.
            var index = new Dictionary<Point64, int>();
            foreach (var t in tris)
            {
                // Anything other than a triangle is skipped rather than fanned out.
                if (t.Count != 3)
                {
                    continue;
                }
                var i0 = VertexFor(m, index, t[0], origin, r, g, b, a, ex, ey);
                var i1 = VertexFor(m, index, t[1], origin, r, g, b, a, ex, ey);
                var i2 = VertexFor(m, index, t[2], origin, r, g, b, a, ex, ey);
                m.AddTriangle(i0, i1, i2);
            }
        }

        private static int VertexFor(MeshData m, Dictionary<Point64, int> index, Point64 p,
            Point64 origin, byte r, byte g, byte b, byte a, float ex, float ey)
        {
            if (index.TryGetValue(p, out var existing))
            {
                return existing;
            }
            var i = m.AddVertex(RenderX(p.X, origin), RenderY(p.Y, origin), ex, ey, r, g, b, a);
            index[p] = i;
            return i;
        }

        /// <summary>
        /// Appends polylines as screen-space ribbons: every vertex is extruded along
        /// its mitred normal, clamped at sharp corners.
        /// </summary>
        public static void AppendLines(MeshData m, Paths64 lines, bool closed, Point64 origin,
            byte r, byte g, byte b, byte a)
        {
            if (lines is null)
            {
                return;
            }
            foreach (var line in lines)
            {
                AppendLine(m, line, closed, origin, r, g, b, a);
            }
        }

        private static void AppendLine(MeshData m, Path64 line, bool closed, Point64 origin,
            byte r, byte g, byte b, byte a)
        {
            // Collapse consecutive duplicate points first: zero-length segments
            // produce NaN normals that corrupt the whole mesh.
            var pts = new List<Point64>(line.Count);
            // The compare is exact on integer points, so nearly equal points stay as separate
            // vertices.
            foreach (Point64 p in line)
            {
                if (pts.Count == 0 || pts[pts.Count - 1] != p)
                {
                    pts.Add(p);
                }
            }
            // A closed ring that repeats its first point would otherwise add a zero-length closing
            // segment.
            if (closed && pts.Count > 1 && pts[0] == pts[pts.Count - 1])
            {
                pts.RemoveAt(pts.Count - 1);
            }
            var n = pts.Count;
            // An open line needs two distinct points and a closed one needs three, or no segment
            // has a direction.
            if (n < 2 || (closed && n < 3))
            {
                return;
            }

            var x = new float[n];
            var y = new float[n];
            for (var i = 0; i < n; i++)
            {
                x[i] = RenderX(pts[i].X, origin);
                y[i] = RenderY(pts[i].Y, origin);
            }

            // A closed ring has one segment per point, the last one wrapping from point n-1 back
            // to 0.
            var segCount = closed ? n : n - 1;
            var nxs = new float[segCount];
            var nys = new float[segCount];
            for (var s = 0; s < segCount; s++)
            {
                var p = pts[s];
                var q = pts[(s + 1) % n];
                var dx = q.X - (double)p.X;
                // Negate: normals are computed in screen space (y down).
                var dy = -(q.Y - (double)p.Y);
                var len = Math.Sqrt(dx * dx + dy * dy);
                // The left normal of the screen-space direction; len is above zero because
                // duplicates were removed.
                nxs[s] = (float)(-dy / len);
                nys[s] = (float)(dx / len);
            }

            var baseIndex = m.VertexCount;
            for (var i = 0; i < n; i++)
            {
                bool hasPrev = closed || i > 0;
                bool hasNext = closed || i < n - 1;
                float ex, ey;
                if (hasPrev && hasNext)
                {
                    // For a closed ring at i = 0 this wraps to the last segment, and segment i
                    // starts at point i.
                    Miter(nxs, nys, (i - 1 + segCount) % segCount, i % segCount, MaxMiter, out ex, out ey);
                }
                else
                {
                    // Endpoints just lie flat along their single segment.
                    var s = hasNext ? i : i - 1;
                    ex = nxs[s];
                    ey = nys[s];
                }

                // Vertex 2i is pushed to the +normal side and 2i+1 to the -normal side, in the
                // order the triangle loop expects.
                m.AddVertex(x[i], y[i], ex, ey, r, g, b, a);
                m.AddVertex(x[i], y[i], -ex, -ey, r, g, b, a);
            }

            for (var s = 0; s < segCount; s++)
            {
                // Using % n closes a ring's last quad back onto vertex pair 0; for open lines s +
                // 1 never reaches n.
                var s1 = (s + 1) % n;
                var a0 = baseIndex + 2 * s;
                var a1 = a0 + 1;
                var b0 = baseIndex + 2 * s1;
                var b1 = b0 + 1;
                m.AddTriangle(a0, a1, b0);
                m.AddTriangle(a1, b1, b0);
            }
        }

        /// <summary>
        /// The mitred normal at the point where segment s0 ends and segment s1 begins, from their
        /// left normals; the miter is clamped at maxMiter.
        /// </summary>
        internal static void Miter(float[] nxs, float[] nys, int s0, int s1, float maxMiter, out float ex, out float ey)
        {
            var mix = nxs[s0] + nxs[s1];
            var miy = nys[s0] + nys[s1];
            var mlen = (float)Math.Sqrt(mix * mix + miy * miy);
            if (mlen < 1e-4f)
            {
                // Exactly reversed spike: fall back to one normal.
                ex = nxs[s1];
                ey = nys[s1];
            }
            else
            {
                mix /= mlen;
                miy /= mlen;
                // This is the cosine of half the turn angle, and 1/cos stretches the miter
                // so the edges keep a constant width.
                var denom = mix * nxs[s1] + miy * nys[s1];
                // At a 90-degree turn denom is about 0.707 and miter about 1.41; below
                // 1/maxMiter the miter is clamped to maxMiter.
                var miter = denom > 1f / maxMiter ? 1f / denom : maxMiter;
                ex = mix * miter;
                ey = miy * miter;
            }
        }

        /// <summary>
        /// Appends one per-vertex coloured ribbon built from a table of width rows;
        /// see MeshBand.Append.
        /// </summary>
        public static void AppendBand(MeshData m, Path64 line, Point64 origin,
            BandRow[] rows, float maxMiter = 2f, Point64? before = null, Point64? after = null) =>
            MeshBand.Append(m, line, origin, rows, maxMiter, before, after);

        /// <summary>Appends a filled square marker centred on a point, sized in screen pixels.</summary>
        public static void AppendMarker(MeshData m, Point64 p, Point64 origin, float sizePx,
            byte r, byte g, byte b, byte a)
        {
            var x = RenderX(p.X, origin);
            var y = RenderY(p.Y, origin);
            // Corners sit at ±half the size in extrusion space, so a size of 10 px gives a 10 px
            // square centred on the point.
            var h = sizePx * 0.5f;
            var i0 = m.AddVertex(x, y, -h, -h, r, g, b, a);
            var i1 = m.AddVertex(x, y, h, -h, r, g, b, a);
            var i2 = m.AddVertex(x, y, h, h, r, g, b, a);
            var i3 = m.AddVertex(x, y, -h, h, r, g, b, a);
            m.AddTriangle(i0, i1, i2);
            m.AddTriangle(i0, i2, i3);
        }
    }

    /// <summary>
    /// One row of a per-vertex coloured band: a perpendicular displacement in
    /// screen pixels and the colour drawn with it.
    /// </summary>
    public struct BandRow
    {
        public float OffsetPx;
        public byte R;
        public byte G;
        public byte B;
        public byte A;
    }
}
