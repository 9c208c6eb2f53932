namespace Frontline.Core.World;

using Clipper2Lib;

/// An oil field on land.
public sealed class OilField
{
    public Point64 Position;
    public double CapacityTonsPerDay;
}
