namespace Frontline.Core.Sim;

using System.Collections.Generic;
using Frontline.Core.Save;
using Frontline.Core.World;

/// One settlement artifact.
public sealed class Treaty
{
    /// <summary>
    /// A is always the losing side; OnSideA, ApplyPreset and Reversed all key off this seat, so
    /// swapping A and B changes who pays and who keeps land.
    /// </summary>
    public CountryId A = CountryId.None;                 // losing side
    public CountryId B = CountryId.None;                 // victor
    public List<TreatyDistrict> Districts = new();
    public CountryId ReparationsPayer = CountryId.None;  // losing side only
    public double ReparationsTotal;                      // claimant camp receives this, paced out
    public int ReparationsDays = 180;
    public bool DmzOnA, DmzOnB;
    public double DmzWidthKm = 25;
    public int DmzMonths = 12;
    public int NonAggressionYears;                       // 0 = no clause
    public CountryId ArmyLimited = CountryId.None;
    public int ArmyLimitDivisions;                       // standing-army cap, in divisions
    public int ArmyLimitMonths = 24;
    public CountryId Guarantor = CountryId.None;         // optional third signatory, losing side

    /// Coalition members beyond the two principals. Appended, never inserted, so
    /// they can default empty in an older save. Empty for every ordinary treaty;
    /// it is what lets one header be many countries on a side.
    [SaveSince(3)] public List<CountryId> AlliesA = new();
    [SaveSince(3)] public List<CountryId> AlliesB = new();

    /// <summary>
    /// A treaty counts as a coalition as soon as either side has one ally; two principals alone
    /// never do.
    /// </summary>
    public bool IsCoalition => AlliesA.Count > 0 || AlliesB.Count > 0;

    /// Is `c` on the losing side, as principal or ally.
    public bool OnSideA(CountryId c) => c == A || AlliesA.Contains(c);

    /// Is `c` on the victorious side, as principal or ally.
    public bool OnSideB(CountryId c) => c == B || AlliesB.Contains(c);

    /// Is `c` a signatory at all, on either side.
    public bool IsMember(CountryId c) => OnSideA(c) || OnSideB(c);

    /// Stamps every district's Action from a preset; unoccupied always Return.
    public void ApplyPreset(TreatyPreset preset)
    {
        // Every district is overwritten, so a preset discards any per-district choices made before
        // it.
        foreach (var d in Districts)
        {
            // An unoccupied district has nothing to transfer, so it returns whatever the preset
            // says.
            if (d.Unoccupied) { d.Action = DistrictAction.Return; continue; }
            switch (preset)
            {
                case TreatyPreset.RecognizeLine: d.Action = DistrictAction.Transfer; break;
                case TreatyPreset.KeepMineReturnTheirs:
                    // Only districts held by the losing side or its allies are kept; anything the
                    // victor's camp occupies goes back.
                    d.Action = OnSideA(d.Occupier) ? DistrictAction.Transfer : DistrictAction.Return;
                    break;
                default: d.Action = DistrictAction.Return; break;
            }
        }
    }

    /// The same artifact read from the other seat. Every A/B-reference in
    /// Transfer cost math must go through here so a proposal's price never
    /// depends on who's looking at it.
    public Treaty Reversed()
    {
        // Work on a deep copy so reversing never changes the treaty being priced.
        var t = Clone();
        // Only the seat fields and the DMZ flags swap; ReparationsPayer, ArmyLimited and Guarantor
        // keep naming the same countries.
        t.A = B; t.B = A;
        (t.DmzOnA, t.DmzOnB) = (t.DmzOnB, t.DmzOnA);
        // A coalition swaps whole: principals and allies change seats together.
        (t.AlliesA, t.AlliesB) = (t.AlliesB, t.AlliesA);
        return t;
    }

    public Treaty Clone()
    {
        // MemberwiseClone shares the lists, so Districts and both ally lists are rebuilt below to
        // keep the copy independent.
        var t = (Treaty)MemberwiseClone();
        t.Districts = new List<TreatyDistrict>(Districts.Count);
        // Each district is cloned, so setting Action on the copy leaves the original untouched.
        foreach (var d in Districts) t.Districts.Add(d.Clone());
        t.AlliesA = new List<CountryId>(AlliesA);
        t.AlliesB = new List<CountryId>(AlliesB);
        return t;
    }
}

public sealed class TreatyEvaluation
{
    public CountryId Evaluator = CountryId.None;
    public double Value;
    public double Desire;
    /// <summary>
    /// Accepts and Refusal are set alongside these sums; Terms lists the contributions from each
    /// clause.
    /// </summary>
    public double Total;                                  // Value + Desire
    public bool Accepts;
    public List<KeyValuePair<EvalTerm, double>> Terms = new();
    public TreatyRefusal Refusal = TreatyRefusal.None;
}
