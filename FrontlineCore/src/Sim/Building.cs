using Clipper2Lib;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    /// <summary>Stable identity of a building within one run.</summary>
    public readonly struct BuildingId : System.IEquatable<BuildingId>
    {
        /// <summary>
        /// -1 marks no building; ToString prints it as "Building(None)".
        /// </summary>
        public static readonly BuildingId None = new BuildingId(-1);
        public readonly int Value;
        public BuildingId(int value) { Value = value; }
        public bool Equals(BuildingId other) { return Value == other.Value; }
        public override bool Equals(object? obj) { return obj is BuildingId o && Equals(o); }
        /// <summary>
        /// The raw value as hash, consistent with the Value-based equality.
        /// </summary>
        public override int GetHashCode() { return Value; }
        public static bool operator ==(BuildingId a, BuildingId b) { return a.Value == b.Value; }
        public static bool operator !=(BuildingId a, BuildingId b) { return a.Value != b.Value; }
        public override string ToString() { return Value >= 0 ? "Building(" + Value + ")" : "Building(None)"; }
    }

    /// <summary>
    /// One building under construction or finished (Design §7.3, §22.1).
    /// </summary>
    public sealed class Building
    {
        public BuildingId Id { get; internal set; }
        public CountryId Owner { get; internal set; }
        public CityId City { get; internal set; } = CityId.None;
        public BuildingType Type { get; internal set; }
        public Point64 Position { get; internal set; }
        /// <summary>0..1.</summary>
        public double Progress { get; internal set; }
        /// <summary>
        /// Progress may overshoot 1 and still count as completed.
        /// </summary>
        public bool Completed => Progress >= 1;
        public bool Destroyed { get; internal set; }
        /// <summary>Health, 0..1.</summary>
        public double Health { get; internal set; } = 1;
        /// <summary>Oil well only: the field it is attached to, -1 otherwise.</summary>
        public int OilFieldId { get; internal set; } = -1;
    }

    /// <summary>
    /// One level of a city being raised (Design §12.2, §12.6): progress 0..1.
    /// </summary>
    public sealed class CityUpgrade
    {
        /// <summary>
        /// The raise is tracked per target level, one level at a time.
        /// </summary>
        public CityId City { get; internal set; }
        public int TargetLevel { get; internal set; }
        public double Progress { get; internal set; }
    }
}
