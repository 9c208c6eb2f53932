namespace Frontline.Core.World;

using System;

/// <summary>
/// Ids compare and hash by Value alone, so every negative value sits outside the real range but
/// only -1 equals None.
/// </summary>
public readonly struct CountryId : IEquatable<CountryId>
{
    public readonly int Value;
    public CountryId(int value) => Value = value;
    /// <summary>-1 marks no country, since real ids start at 0.</summary>
    public static readonly CountryId None = new(-1);
    public bool Equals(CountryId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is CountryId c && Equals(c);
    public override int GetHashCode() => Value;
    public static bool operator ==(CountryId a, CountryId b) => a.Value == b.Value;
    public static bool operator !=(CountryId a, CountryId b) => a.Value != b.Value;
    /// <summary>
    /// Any negative value prints as None, not just -1.
    /// </summary>
    public override string ToString() => Value >= 0 ? $"Country({Value})" : "Country(None)";
}

public readonly struct CityId : IEquatable<CityId>
{
    public readonly int Value;
    public CityId(int value) => Value = value;
    /// <summary>-1 marks no city, since real ids start at 0.</summary>
    public static readonly CityId None = new(-1);
    public bool Equals(CityId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is CityId c && Equals(c);
    public override int GetHashCode() => Value;
    public static bool operator ==(CityId a, CityId b) => a.Value == b.Value;
    public static bool operator !=(CityId a, CityId b) => a.Value != b.Value;
    public override string ToString() => Value >= 0 ? $"City({Value})" : "City(None)";
}

/// A cell of the territory layers' chunk grid.
public readonly struct ChunkKey : IEquatable<ChunkKey>
{
    public readonly int X, Y;
    public ChunkKey(int x, int y) { X = x; Y = y; }
    public bool Equals(ChunkKey other) => X == other.X && Y == other.Y;
    public override bool Equals(object obj) => obj is ChunkKey k && Equals(k);
    /// <summary>
    /// HashCode.Combine is seeded per process, so this hash can differ between runs and must not be
    /// saved or used for ordering.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static bool operator ==(ChunkKey a, ChunkKey b) => a.Equals(b);
    public static bool operator !=(ChunkKey a, ChunkKey b) => !a.Equals(b);
    public override string ToString() => $"Chunk({X},{Y})";
}
