/*
 * Declares the enumerations that pick Clipper's boolean operation, fill rule, path role, offset
 * joins and end caps. It also holds internal markers for edges, intersections and vertices.
 */
using System;

namespace Clipper2Lib
{
    public enum ClipType
    {
        NoClip,
        Intersection,
        Union,
        Difference,
        Xor
    }

    public enum FillRule
    {
        EvenOdd,
        NonZero,
        Positive,
        Negative
    }

    public enum PathType
    {
        Subject,
        Clip
    }

    [Flags]
    public enum PointInPolygonResult
    {
        /// <summary>
        /// With implicit values 0, 1 and 2, IsOn is zero. Geo.Contains counts every result other
        /// than IsOutside, so a point on an edge counts as enclosed.
        /// </summary>
        IsOn,
        IsInside,
        IsOutside
    }

    public enum JoinType
    {
        Miter,
        Square,
        Bevel,
        Round
    }

    public enum EndType
    {
        Polygon,
        Joined,
        Butt,
        Square,
        Round
    }

    internal enum EdgeContainsResult
    {
        neither,
        left,
        right
    }

    internal enum EdgeKind
    {
        loose,
        ascend,
        descend
    }

    internal enum IntersectKind
    {
        none,
        collinear,
        intersect
    }

    internal enum JoinWith
    {
        None,
        Left,
        Right
    }

    [Flags]
    internal enum VertexFlags
    {
        /// <summary>
        /// Explicit powers of two let these flags combine, e.g. OpenStart | LocalMin is 9.
        /// </summary>
        None = 0,
        OpenStart = 1,
        OpenEnd = 2,
        LocalMax = 4,
        LocalMin = 8
    }
}
