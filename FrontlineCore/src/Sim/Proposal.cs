namespace Frontline.Core.Sim;

using Frontline.Core.World;
using Frontline.Core.Save;

/// An offer that may or may not be accepted.
public sealed class Proposal
{
    public int Id { get; internal set; }
    public ProposalKind Kind { get; internal set; }
    public CountryId From { get; internal set; }
    public CountryId To { get; internal set; }

    public Treaty Treaty { get; internal set; }                            // P_Peace
    public CountryId Enemy { get; internal set; } = CountryId.None;        // P_Ally — the joint target
    /// <summary>
    /// Arg1 and Arg2 are ints so one Proposal shape covers several kinds; a save before version 7
    /// reads them as 0.
    /// </summary>
    [field: SaveSince(7)] public int Arg1 { get; internal set; }           // P_Embargo / P_NAP — target id
    [field: SaveSince(7)] public int Arg2 { get; internal set; }           // P_Embargo — Embargoed or its inverse
    /// <summary>
    /// Amount is meaningful only for P_Annex; other kinds leave it at 0.
    /// </summary>
    [field: SaveSince(7)] public double Amount { get; internal set; }      // P_Annex — bill, or a quiet_soft request

    public long CreatedTick { get; internal set; }
    public long ExpiresTick { get; internal set; }
}
