namespace Frontline.Core.World;

using System.Collections.Generic;
using Clipper2Lib;

/// Spatial index of the railways: the rail twin of <see cref="RoadIndex"/>, whose segment grid it reuses.
public sealed class RailIndex
{
    private readonly RoadIndex _lines;

    public RailIndex(IReadOnlyList<Railway> railways) => _lines = new RoadIndex(Lines(railways));

    private static IEnumerable<Path64> Lines(IReadOnlyList<Railway> railways)
    {
        foreach (var r in railways) yield return r.Line;
    }

    /// <summary>The point lies no farther than <paramref name="tolKm"/> from a railway.</summary>
    public bool IsOnRail(Point64 p, double tolKm) => _lines.IsOnRoad(p, tolKm);
}
