using System;
using Clipper2Lib;

namespace Frontline.Core.Geometry
{
    /// <summary>
    /// Geometry operations that do not belong inside Clipper's operation wrappers.
    /// All inputs and outputs are integer centimetres.
    /// </summary>
    public static class Geo
    {
        /// <summary>
        /// Adaptive arc tolerance for buffering: a small fraction of the radius,
        /// floored so tiny radii do not subdivide into hundreds of segments.
        /// </summary>
        public static long ArcToleranceCm(long radiusCm) => Math.Max(radiusCm / 200L, 100L);

        /// <summary>
        /// Buffers an open polyline into a closed region of width 2 * radiusCm,
        /// with rounded caps - the depth of combat along a front line.
        /// </summary>
        public static Paths64 BufferPolyline(Path64 openPolyline, long radiusCm)
        {
            var input = new Paths64 { openPolyline };
            // The 2.0 is a miter limit, which has no effect with round joins.
            return Clipper.InflatePaths(input, radiusCm,
                JoinType.Round, EndType.Round, 2.0, ArcToleranceCm(radiusCm));
        }

        /// <summary>
        /// Corridor of width 2 * radiusCm around the segment between two points:
        /// the simulation's definition of a unit's control radius.
        /// </summary>
        public static Paths64 Corridor(Point64 a, Point64 b, long radiusCm)
        {
            // When a equals b the path has a single point, which buffers into a disc.
            var line = a == b ? new Path64 { a } : new Path64 { a, b };
            return BufferPolyline(line, radiusCm);
        }

        /// <summary>Area in square metres from an integer polygon set (cm^2 / 10,000).</summary>
        public static double Area(Paths64 paths) => Units.SqCmToSqM(Clipper.Area(paths));

        /// <summary>
        /// Ramer-Douglas-Peucker simplification for display. Lossy, so its output is
        /// rendering-only and never feeds back into simulation geometry.
        /// </summary>
        public static Paths64 SimplifyForDisplay(Paths64 paths, double epsilonCm) =>
            Clipper.SimplifyPaths(paths, epsilonCm, true);

        /// <summary>Display simplification for open polylines (front-line centrelines).</summary>
        public static Paths64 SimplifyOpenForDisplay(Paths64 paths, double epsilonCm) =>
            Clipper.SimplifyPaths(paths, epsilonCm, false);

        /// <summary>
        /// Displaces an open polyline with recursive midpoint offsets, for a more
        /// natural hand-drawn look. RENDERING ONLY: the result must never be used to
        /// compute simulation state.
        /// </summary>
        /// <param name="roughness">Offset amplitude as a fraction of segment length.</param>
        /// <param name="minSegmentCm">Segments shorter than this are left straight.</param>
        public static Path64 Displace(Path64 openPolyline, double roughness, long minSegmentCm,
            DeterministicRandom rng)
        {
            var result = new Path64();
            // An empty input gives an empty path, and a one-point input returns that point alone.
            if (openPolyline.Count == 0)
            {
                return result;
            }
            result.Add(openPolyline[0]);
            for (var i = 1; i < openPolyline.Count; i++)
            {
                var a = openPolyline[i - 1];
                var b = openPolyline[i];
                // The amplitude is set per source segment, so longer segments wander further from
                // their straight line.
                var segLen = Math.Sqrt(Dist2(a, b));
                Subdivide(a, b, roughness * segLen, minSegmentCm, rng, result);
            }
            return result;
        }

        private static void Subdivide(Point64 a, Point64 b, double amplitude, long minSegmentCm,
            DeterministicRandom rng, Path64 result)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            // Also stops below 2 cm, where the rounded midpoint could not differ from both ends.
            if (len < minSegmentCm || len < 2)
            {
                result.Add(b);
                return;
            }

            // The offset is uniform in [-amplitude, amplitude], and each level of recursion halves
            // its range.
            var offset = ((rng.NextDouble() * 2.0) - 1.0) * amplitude;
            // Perpendicular displacement of the midpoint.
            var mx = ((a.X + b.X) * 0.5) + (-dy / len * offset);
            var my = ((a.Y + b.Y) * 0.5) + (dx / len * offset);
            var mid = new Point64((long)Math.Round(mx), (long)Math.Round(my));

            // If rounding puts the midpoint on an end, recursion could never shrink, so the
            // segment is left straight.
            if (mid == a || mid == b)
            {
                result.Add(b);
                return;
            }

            // First-half points are emitted before second-half ones, which keeps the output in
            // path order and rng draws in a fixed order.
            Subdivide(a, mid, amplitude * 0.5, minSegmentCm, rng, result);
            Subdivide(mid, b, amplitude * 0.5, minSegmentCm, rng, result);
        }

        /// <summary>Squared distance in centimetres.</summary>
        public static double Dist2(Point64 a, Point64 b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return (dx * dx) + (dy * dy);
        }

        /// <summary>Distance in centimetres.</summary>
        public static double Distance(Point64 a, Point64 b) => Math.Sqrt(Dist2(a, b));

        /// <summary>
        /// Point-in-region test for a multi-polygon region by nesting depth: "inside"
        /// means an odd number of contours enclose the point, so outer land surrounded
        /// by a hole or lake reads as outside. A single outer polygon still reads as
        /// inside.
        /// </summary>
        public static bool Contains(Paths64 region, Point64 p)
        {
            var depth = 0;
            foreach (var path in region)
            {
                // A point on an edge counts as enclosed by that contour.
                if (Clipper.PointInPolygon(p, path) != PointInPolygonResult.IsOutside)
                {
                    depth++;
                }
            }
            // Example: inside an outer contour and one hole gives depth 2, which reads as outside.
            return (depth & 1) == 1;
        }
    }
}
