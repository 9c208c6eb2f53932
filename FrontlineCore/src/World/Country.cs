namespace Frontline.Core.World;

/// A country of the generated world, with its map colour.
public sealed class Country
{
    public CountryId Id;
    public string Name;
    public byte R, G, B;
    public CityId Capital = CityId.None;
}
