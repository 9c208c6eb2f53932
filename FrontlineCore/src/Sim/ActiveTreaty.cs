/*
 * Holds a signed treaty's live clauses between two countries: demilitarised zones kept as
 * sim-space paths with per-chunk dictionaries, a reparations payer and amounts, and expiry ticks
 * for the DMZ, non-aggression and army limit. Setters are internal. The Has properties read each
 * clause from its own sentinel, either a positive tick or a country other than None.
 */
namespace Frontline.Core.Sim;

using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.World;

/// Zones stored as full Paths64, never re-derived from the signing map.
public sealed class ActiveTreaty
{
    public int Id { get; internal set; }
    public CountryId A { get; internal set; }
    public CountryId B { get; internal set; }
    public long SignedTick { get; internal set; }

    // DMZ — paths in sim space
    public Paths64 DmzA { get; internal set; } = new();   // on A's land, applies to A-side units
    public Paths64 DmzB { get; internal set; } = new();
    internal Dictionary<ChunkKey, Paths64> DmzAChunks = new();
    internal Dictionary<ChunkKey, Paths64> DmzBChunks = new();
    public long DmzUntilTick { get; internal set; }

    // Reparations
    public CountryId ReparationsPayer { get; internal set; } = CountryId.None;
    public double ReparationsPerHour { get; internal set; }
    public double ReparationsLeft { get; internal set; }
    public double ReparationsTotal { get; internal set; }

    // Non-aggression
    public long NonAggressionUntilTick { get; internal set; }

    // Army limit
    public CountryId ArmyLimited { get; internal set; } = CountryId.None;
    public int ArmyLimitDivisions { get; internal set; }
    public long ArmyLimitUntilTick { get; internal set; }

    public CountryId Guarantor { get; internal set; } = CountryId.None;

    /// <summary>
    /// A DMZ is active only with an expiry tick above zero and at least one non-empty zone list, so
    /// zone paths with DmzUntilTick of zero still read false.
    /// </summary>
    public bool HasDmz => DmzUntilTick > 0 && (DmzA.Count > 0 || DmzB.Count > 0);
    public bool HasNonAggression => NonAggressionUntilTick > 0;
    /// <summary>
    /// Army limits and reparations count as active whenever a country is set, even if
    /// ArmyLimitDivisions or the amounts are zero.
    /// </summary>
    public bool HasArmyLimit => ArmyLimited != CountryId.None;
    public bool HasReparations => ReparationsPayer != CountryId.None;
}
