namespace Frontline.Core.World;

using Clipper2Lib;

/// An oil field on land; Id is its index in WorldMap.OilFields.
public sealed class OilField
{
    public int Id;
    public Point64 Position;
    public double CapacityTonsPerDay;
}
