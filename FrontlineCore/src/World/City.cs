namespace Frontline.Core.World;

using Clipper2Lib;

/// A city. Founder is the country that built it; who holds it now is read off the territory layers.
public sealed class City
{
    public CityId Id;
    public string Name;
    public CountryId Founder = CountryId.None;
    public Point64 Position;
    public bool IsCapital;
    /// <summary>1..3.</summary>
    public int Level = 1;
    public CityKind Kind;
    /// <summary>Share of the people lost to war, 0..0.6.</summary>
    public double PopulationLoss;
}
