using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

// Peace treaties: evaluating, searching for, proposing and signing them, and the
// standing terms (demilitarized zones, army limits) they leave behind.
//
// Weights used by the evaluation:
//   districts 200 × sovereign area share + 150 × city share;
//   DMZ: 15 base + 150 × land share; army limits: 20 base + 100 × (1 − limit share);
//   non-aggression −5 per year for the side with the larger army, 10 per year (up to 3) for the other;
//   war score −1.5, exhaustion 0.8, relations 0.1, −15 per winning ally of the other side;
//   a side accepts at a total of at least 0.
public sealed partial class Simulation
{
    /// <summary>
    /// Whether <paramref name="g"/> agrees to back <paramref name="a"/> and
    /// <paramref name="b"/> (their guarantee treaty): only a computer-run country at
    /// peace with both, with relations to both not negative, and never one of the two.
    /// </summary>
    private bool GuarantorConsents(CountryId g, CountryId a, CountryId b)
    {
        if (!ValidCountry(g) || IsHuman(g) || g == a || g == b) return false;
        if (Diplomacy.Status(g, a) != PairStatus.Peace || Diplomacy.Status(g, b) != PairStatus.Peace) return false;
        return Diplomacy.Relation(g, a) >= 0 && Diplomacy.Relation(g, b) >= 0;
    }

    /// <summary>
    /// The evaluation of a peace <paramref name="t"/> from <paramref name="evaluator"/>'s point of
    /// view: the value of the districts and the other terms, and the pull of the two wars.
    /// </summary>
    public TreatyEvaluation Evaluate(Treaty t, CountryId evaluator)
    {
        var res = new TreatyEvaluation { Evaluator = evaluator };
        if (t == null || !ValidCountry(t.A) || !ValidCountry(t.B) || t.A == t.B || !t.IsMember(evaluator))
        {
            res.Refusal = TreatyRefusal.InvalidParties;
            return res;
        }
        EnsureStats();
        var other = t.OnSideA(evaluator) ? t.B : t.A;
        bool evaluatorIsParty = evaluator == t.A || evaluator == t.B;
        // One slot per EvalTerm; the loop below relies on the desire terms following Guarantee in
        // the enum, since only indices up to Guarantee count toward Value.
        double[] vt = new double[Enum.GetValues(typeof(EvalTerm)).Length];
        foreach (var d in t.Districts)
        {
            bool onSov = evaluator == d.Sovereign, onOcc = evaluator == d.Occupier;
            // Allies on either side only weigh districts where they are sovereign or occupier.
            if (!onSov && !onOcc) continue;
            // Clamped to 1 so a side with no sovereign land or cities gives finite shares instead
            // of dividing by zero.
            double sovArea = Math.Max(1, _sovereignKm2[evaluator.Value]);
            double sovCity = Math.Max(1, _sovereignCity[evaluator.Value]);
            // Example: a 500 km² district of a side holding 10,000 km² gives 200 × 500 / 10,000 =
            // 10 before the weight.
            double cpAreaK = 200.0 * d.AreaKm2 / sovArea;
            double cpCityK = 150.0 * d.CityValue / sovCity;
            double w;
            // An unoccupied district still counts for the side that is its sovereign or occupier;
            // only handing it over changes anything.
            if (d.Unoccupied)
            {
                if (d.Action != DistrictAction.Transfer) continue;       // no change: no value
                // Losing land nobody held weighs -1.5 against the sovereign, more than the -1.0
                // for land already occupied.
                w = onSov ? -1.5 : 0.8;
            }
            else if (d.Action == DistrictAction.Transfer)                // handed to the occupier
                w = onSov ? -1.0 : 0.8;
            else                                                             // returned to the sovereign
                w = onSov ? 0.6 : -0.4;
            vt[(int)EvalTerm.Territory] += w * cpAreaK;
            vt[(int)EvalTerm.Cities] += w * cpCityK;
        }
        // Only the two main parties weigh reparations, and only when one of them pays.
        if (evaluatorIsParty && t.ReparationsTotal > 0)
        {
            var payerIsParty = t.ReparationsPayer == t.A || t.ReparationsPayer == t.B;
            if (payerIsParty)
            {
                var payee = t.ReparationsPayer == t.A ? t.B : t.A;
                // The payer weighs the total against its own income, the payee
                // against the payer's.
                if (evaluator == t.ReparationsPayer)
                    vt[(int)EvalTerm.Reparations] -= 100.0 * t.ReparationsTotal / (60.0 * Income(evaluator));
                else
                    vt[(int)EvalTerm.Reparations] += 80.0 * t.ReparationsTotal / (60.0 * Income(payee));
            }
        }
        // A demilitarized side pays 15 + 150 × its own land share touched; the other
        // side gains half of that.
        for (int side = 0; side < 2; side++)
        {
            if (side == 0 ? t.DmzOnA : t.DmzOnB)
            {
                if (evaluatorIsParty)
                {
                    var dz = side == 0 ? t.A : t.B;
                    double dmzLand = t.DmzWidthKm * BorderLengthKm(t.A, t.B, dz);
                    // Example: a 20 km strip along 100 km of border is 2,000 km²; on 40,000 km² of
                    // land that is 15 + 150 × 0.05 = 22.5, scaled by the duration factor.
                    double dV = (15.0 + 150.0 * dmzLand / Math.Max(1, _sovereignKm2[dz.Value])) * MonthFactor(t.DmzMonths);
                    // The other party gains half of what the demilitarized side loses.
                    vt[(int)EvalTerm.Dmz] += evaluator == dz ? -dV : 0.5 * dV;
                }
            }
        }
        // Non-aggression costs the side with the larger army and rewards the other.
        double sA = UnitStrengthSum(t.A), sB = UnitStrengthSum(t.B);
        // Equal strength falls back to the lower country id so the choice is always the same for
        // both evaluations.
        var weaker = sA > sB ? t.A : sA < sB ? t.B : (t.A.Value < t.B.Value ? t.A : t.B);
        if (evaluatorIsParty && t.NonAggressionYears > 0)
        {
            double nY = t.NonAggressionYears;
            // The weaker side's gain is capped at three years while the cost to the stronger keeps
            // growing with length.
            vt[(int)EvalTerm.NonAggression] += evaluator == weaker ? -5.0 * nY : 10.0 * Math.Min(nY, 3);
        }
        // The limit costs the limited side and is worth half as much to the other.
        if (evaluatorIsParty)
        {
            if (t.ArmyLimited == t.A || t.ArmyLimited == t.B)
            {
                double nU = Math.Max(1, UnitCount(t.ArmyLimited));
                // The cost shrinks as the cap approaches the present unit count; a cap at or above
                // it leaves only the base cost.
                double L = (20.0 + 100.0 * Math.Max(0.0, 1.0 - t.ArmyLimitDivisions / nU)) * MonthFactor(t.ArmyLimitMonths);
                vt[(int)EvalTerm.ArmyLimit] += evaluator == t.ArmyLimited ? -L : 0.5 * L;
            }
        }
        // A guarantee likewise costs the side with the larger army and reassures the other.
        if (t.Guarantor != CountryId.None)
        {
            if (evaluatorIsParty)
                vt[(int)EvalTerm.Guarantor] += evaluator == weaker ? -10.0 : 15.0;
            // A guarantor that does not consent blocks the treaty.
            if (!GuarantorConsents(t.Guarantor, t.A, t.B)) res.Refusal = TreatyRefusal.GuarantorRefused;
        }
        double vSum = 0;
        // Value sums the terms of the text itself; the war-state terms written below are kept
        // apart as Desire.
        for (int i = 0; i <= (int)EvalTerm.Guarantor; i++) vSum += vt[i];
        vt[(int)EvalTerm.WarScore] = -1.5 * WarScore(evaluator, other);
        vt[(int)EvalTerm.Exhaustion] = 0.8 * Exhaustion(evaluator, other);
        vt[(int)EvalTerm.Relations] = 0.1 * Diplomacy.Relation(evaluator, other);
        vt[(int)EvalTerm.Allies] = -15.0 * WinningAllies(evaluator, other, t);
        double dSum = vt[(int)EvalTerm.WarScore] + vt[(int)EvalTerm.Exhaustion]
                    + vt[(int)EvalTerm.Relations] + vt[(int)EvalTerm.Allies];
        res.Value = vSum;
        res.Desire = dSum;
        res.Total = vSum + dSum;
        for (int i = 0; i < vt.Length; i++)
            if (vt[i] != 0) res.Terms.Add(new KeyValuePair<EvalTerm, double>((EvalTerm)i, vt[i]));
        // A refusal set above overrides a positive total.
        res.Accepts = res.Total >= 0 && res.Refusal == TreatyRefusal.None;
        // A reason is always given for a declined treaty; an existing refusal is kept.
        if (!res.Accepts && res.Refusal == TreatyRefusal.None) res.Refusal = TreatyRefusal.NotWorthIt;
        return res;
    }
    private double EvalTotal(Treaty t, CountryId c) => Evaluate(t, c).Total;

    // Applies a legal refinement (index < districtCount: toggle that
    // district; otherwise one of eight terms).
    // False if the term is already at its limit.
    private bool ApplyAiMove(Treaty t, int move, int districtCount, CountryId x, CountryId y)
    {
        if (move < districtCount)
        {
            var d = t.Districts[move];
            d.Action = d.Action == DistrictAction.Transfer ? DistrictAction.Return : DistrictAction.Transfer;
            return true;
        }
        int k = move - districtCount;
        switch (k)
        {
            case 0:
            case 1:
                // Reparations are signed from x's side: positive means y pays, negative means x
                // pays, so one pair of moves covers both directions.
                double amt = t.ReparationsPayer == y ? t.ReparationsTotal : t.ReparationsPayer == x ? -t.ReparationsTotal : 0;
                amt += k == 0 ? 25 : -25;
                // Beyond ±1000 the move is refused, so the search cannot step further in that
                // direction.
                if (amt > 1000 || amt < -1000) return false;
                t.ReparationsTotal = Math.Abs(amt);
                // Landing on exactly 0 clears the payer.
                t.ReparationsPayer = amt > 0 ? y : amt < 0 ? x : CountryId.None;
                return true;
            case 2: t.DmzOnB = !t.DmzOnB; return true;
            case 3: t.DmzOnA = !t.DmzOnA; return true;
            case 4:
            case 5:
                int ni = Array.IndexOf(NapYears, t.NonAggressionYears);
                // A length not found in NapYears is treated as index 0 before stepping.
                if (ni < 0) ni = 0;
                ni += k == 4 ? 1 : -1;
                if (ni < 0 || ni >= NapYears.Length) return false;
                t.NonAggressionYears = NapYears[ni];
                return true;
            default:
                var army = k == 6 ? y : x;
                if (t.ArmyLimited == army) { t.ArmyLimited = CountryId.None; t.ArmyLimitDivisions = 0; }
                else { t.ArmyLimited = army; t.ArmyLimitDivisions = Math.Max(2, UnitCount(army) / 2); t.ArmyLimitMonths = 24; }
                return true;
        }
    }

    /// <summary>
    /// The peace offer <paramref name="ai"/> makes <paramref name="other"/>: a coalition offer,
    /// unless one of the named allies would refuse it, then an offer without allies.
    /// </summary>
    public Treaty AiProposal(CountryId ai, CountryId other)
    {
        var t = SearchTerms(ai, other, protectProposer: true, coalition: true);
        if (!t.IsCoalition) return t;
        // A coalition text goes out only if every named ally would accept it; otherwise the offer
        // drops the allies.
        if (FirstRefusingAlly(t) == CountryId.None) return t;
        return SearchTerms(ai, other, protectProposer: true, coalition: false);
    }

    /// <summary>The peace <paramref name="other"/> would accept from <paramref name="asker"/>.</summary>
    public Treaty AcceptableTerms(CountryId asker, CountryId other, bool coalition = false)
        => SearchTerms(asker, other, protectProposer: false, coalition);

    // Exchange search: start from the status quo peace, then repeatedly apply the
    // refinement with the best gain for the target per unit of cost to the proposer
    // until the target's total reaches 5; when the proposer is protected, a step that
    // drops its own total below 0 is undone and the search stops. Afterwards, apply
    // refinements that raise the proposer's total as long as the target stays at 5 or
    // more. Each phase runs at most 200 rounds.
    private Treaty SearchTerms(CountryId ai, CountryId other, bool protectProposer, bool coalition)
    {
        EnsureStats();
        var a = ai; var b = other;
        var t = NewTreaty(a, b, TreatyPreset.StatusQuo, coalition);
        int dc = t.Districts.Count; int n = dc + 8;
        for (int round = 0; round < 200; round++)
        {
            double vT = EvalTotal(t, b);
            // Phase one stops once the target's total reaches 5, a margin above its acceptance
            // threshold of 0.
            if (vT >= 5) break;
            double vA = EvalTotal(t, a);
            int move = -1; double bestRatio = double.NegativeInfinity;
            for (int c = 0; c < n; c++)
            {
                var t2 = t.Clone();
                if (!ApplyAiMove(t2, c, dc, a, b)) continue;
                double dT = EvalTotal(t2, b) - vT, dA = EvalTotal(t2, a) - vA;
                // Only moves that strictly help the target are candidates.
                if (dT <= 1e-9) continue;
                // A move that costs the proposer nothing or helps it gets divisor 0.01, so it
                // ranks far above any costly move.
                double ratio = dT / Math.Max(0.01, -dA);
                if (ratio > bestRatio) { bestRatio = ratio; move = c; }
            }
            if (move < 0) break;
            var keep = t.Clone();
            ApplyAiMove(t, move, dc, a, b);
            // The last step is undone so the result never leaves a protected proposer below 0.
            if (protectProposer && EvalTotal(t, a) < 0) { t = keep; break; }
        }
        for (int round = 0; round < 200; round++)
        {
            double vA = EvalTotal(t, a);
            int move = -1; double bestB = 1e-9;
            for (int c = 0; c < n; c++)
            {
                var t2 = t.Clone();
                if (!ApplyAiMove(t2, c, dc, a, b)) continue;
                double dA = EvalTotal(t2, a) - vA;
                if (dA <= bestB) continue;
                // Phase two never takes back more than keeps the target at 5 or above.
                if (EvalTotal(t2, b) < 5) continue;
                bestB = dA; move = c;
            }
            if (move < 0) break;
            ApplyAiMove(t, move, dc, a, b);
        }
        return t;
    }

    // Proposing a peace and signing.

    /// <summary>Offers a peace, which may be signed at once, queued for an answer, or refused.</summary>
    public ProposeResult ProposePeace(Treaty t)
    {
        if (t == null || !ValidCountry(t.A) || !ValidCountry(t.B) || t.A == t.B)
        { LastEvaluation = new TreatyEvaluation { Refusal = TreatyRefusal.InvalidParties }; return ProposeResult.Rejected; }
        // Both parties must still be at war; a peace between countries already at peace is
        // refused.
        if (Diplomacy.Status(t.A, t.B) == PairStatus.Peace)
        { LastEvaluation = new TreatyEvaluation { Evaluator = t.B, Refusal = TreatyRefusal.InvalidParties }; return ProposeResult.Rejected; }   // already at peace
        if (t.IsCoalition)
        {
            var refuser = FirstRefusingAlly(t);            // a side's named
            if (refuser != CountryId.None)                 // allies must all agree to the text
            { LastEvaluation = new TreatyEvaluation { Evaluator = refuser, Refusal = TreatyRefusal.AllyRefused }; return ProposeResult.Rejected; }
        }
        if (IsHuman(t.B))
        {
            if (FindProposal(ProposalKind.Peace, t.A, t.B) == null)
                AddProposal(ProposalKind.Peace, t.A, t.B, t.Clone(), CountryId.None, ProposalLifeDays);
            return ProposeResult.Pending;
        }
        var ev = Evaluate(t, t.B);
        LastEvaluation = ev;
        if (!ev.Accepts) return ProposeResult.Rejected;
        SignTreaty(t);
        return ProposeResult.Signed;
    }

    /// <summary>Signs a peace treaty at once: executes its district actions, ends the war (and any agreeing allied wars), records reparations, limits, guarantee and DMZ.</summary>
    public void SignTreaty(Treaty t)
    {
        var a = t.A; var b = t.B;
        // A decisive peace (a war score of at least 10 either way) raises the winner's
        // legitimacy and lowers the loser's.
        if (HasRealms)
        {
            double ws = WarScore(a, b);
            // Legitimacy changes only for a war score of at least 10 in either direction.
            if (Math.Abs(ws) >= 10)
            {
                var win = RealmOf(ws > 0 ? a : b); var los = RealmOf(ws > 0 ? b : a);
                win.Legitimacy = Math.Min(RealmRules.LegitimacyCap(win.Government), win.Legitimacy + 10);
                los.Legitimacy = Math.Max(0, los.Legitimacy - 10);
            }
        }
        // Rebuild the districts from the current map and carry the chosen actions over.
        var districts = BuildDistricts(a, b, t.AlliesA, t.AlliesB, true);
        // Districts are rebuilt because the map may have changed since the text was drafted;
        // actions are carried over to the fresh ones.
        CopyActions(t.Districts, districts);
        t.Districts = districts;
        foreach (var d in districts)
        {
            if (d.Action == DistrictAction.Transfer)
            {
                var sov = d.Sovereign; // the occupier takes over the sovereign's land in the district
                // The filter transfers only the sovereign's own land within the district area.
                World.Sovereignty.Assign(d.Area, d.Occupier, o => o == sov);
                if (d.Unoccupied) World.Control.Assign(d.Area, d.Occupier, o => o == sov); // nobody held it yet: control passes with sovereignty
            }
            else if (!d.Unoccupied)
            {
                var occ = d.Occupier; // the occupier withdraws; control returns to the sovereign
                World.Control.Assign(d.Area, d.Sovereign, o => o == occ);
            }
        }
        Diplomacy.MakePeace(a, b);
        Diplomacy.AddRelation(a, b, 10.0);
        // Every ally on either side still at war with the other side makes peace too.
        var ga = new List<CountryId>(t.AlliesA); ga.Add(a);
        var gb = new List<CountryId>(t.AlliesB); gb.Add(b);
        foreach (var x in ga)
            foreach (var y in gb)
            {
                // The main pair already made peace above.
                if (x == a && y == b) continue;
                if (Diplomacy.Status(x, y) == PairStatus.Peace) continue;
                Diplomacy.MakePeace(x, y);
                Diplomacy.AddRelation(x, y, 10.0);
                EmitD(SimEventType.TreatySigned, x, y);
            }
        for (int i = 0; i < World.Countries.Count; i++)
        {
            var third = new CountryId(i);
            if (t.IsMember(third)) continue;
            // A non-member allied to one party and at war with the other loses 25 relations with
            // that party for the separate peace.
            if (Diplomacy.Allied(third, a) && Diplomacy.AtWar(third, b)) Diplomacy.AddRelation(third, a, -25.0);
            if (Diplomacy.Allied(third, b) && Diplomacy.AtWar(third, a)) Diplomacy.AddRelation(third, b, -25.0);
        }
        for (int i = _proposals.Count - 1; i >= 0; i--)
        {
            var p = _proposals[i];
            // Open armistice and peace offers between any members of opposite sides are dropped;
            // iterating backwards keeps the removal indices valid.
            if ((t.OnSideA(p.From) && t.OnSideB(p.To)) || (t.OnSideB(p.From) && t.OnSideA(p.To)))
                if (p.Kind == ProposalKind.Ceasefire || p.Kind == ProposalKind.Peace) _proposals.RemoveAt(i);
        }
        // War-end agreements (reparations, DMZ, army limit, non-aggression) last a set number of months from now.
        var at = new ActiveTreaty { Id = _nextTreatyId++, A = a, B = b, SignedTick = Tick };
        // Monthly terms use 7200 ticks per month, while non-aggression is counted in days through
        // TicksPerDay.
        long TICKS_PER_MONTH = 7200;
        if (t.DmzOnA || t.DmzOnB)
        {
            // Each demilitarized side gives up a strip of its own land along its border with the other.
            if (t.DmzOnA) at.DmzA = ComputeDmz(a, b, t.DmzWidthKm, at.DmzAChunks);
            if (t.DmzOnB)
                at.DmzB = ComputeDmz(b, a, t.DmzWidthKm, at.DmzBChunks);
            at.DmzUntilTick = Tick + t.DmzMonths * TICKS_PER_MONTH;
        }
        if (t.ReparationsTotal > 0 && (t.ReparationsPayer == a || t.ReparationsPayer == b))
        {
            at.ReparationsPayer = t.ReparationsPayer;
            at.ReparationsTotal = t.ReparationsTotal;
            at.ReparationsLeft = t.ReparationsTotal;
            // Example: 1200 over 10 days pays 5 per hour; a day count below 1 is treated as 1.
            at.ReparationsPerHour = t.ReparationsTotal / (Math.Max(1, t.ReparationsDays) * 24.0);
        }
        if (t.NonAggressionYears > 0)
        {
            at.NonAggressionUntilTick = Tick + t.NonAggressionYears * 365L * TicksPerDay;
            // The stored pact takes the later of the new end and the one already set.
            long naU = Math.Max(at.NonAggressionUntilTick, Diplomacy.NonAggressionUntil(a, b));
            Diplomacy.SetNonAggression(a, b, naU);   // a longer pact already in force stays in force
        }
        if ((t.ArmyLimited == a || t.ArmyLimited == b) && t.ArmyLimitDivisions >= 0)
        {
            at.ArmyLimited = t.ArmyLimited;
            at.ArmyLimitDivisions = t.ArmyLimitDivisions;
            at.ArmyLimitUntilTick = Tick + t.ArmyLimitMonths * TICKS_PER_MONTH;
        }
        at.Guarantor = t.Guarantor;
        // A treaty with none of these standing terms is not kept, even if it names a guarantor.
        if (at.HasDmz || at.HasReparations || at.HasNonAggression || at.HasArmyLimit) _treaties.Add(at);
        // Restrictions must be refreshed before the withdrawal below, which checks DMZ cells and
        // membership.
        RefreshRestrictions();
        // Units standing where they may no longer be go home at once; buildings in a
        // DMZ are dismantled and army limits enforced at once too.
        WithdrawUnits(a, b);
        foreach (var x in t.AlliesA) WithdrawUnits(x, b);
        foreach (var x in t.AlliesB) WithdrawUnits(x, a);
        if (at.HasDmz) DismantleInDmz(at);
        if (at.HasArmyLimit) EnforceArmyLimit(at.ArmyLimited, at.ArmyLimitDivisions);
        EmitD(SimEventType.TreatySigned, a, b);
        Diplomacy.Touch();
    }

    // Length of the border between a and b, measured along the edge of side's own land.
    private double BorderLengthKm(CountryId a, CountryId b, CountryId side)
    {
        var other = side == a ? b : a;
        double cm = 0;
        foreach (var key in SortedChunks())
            foreach (var fl in World.Sovereignty.GetFrontLines(key, (pp, qq) => pp == side && qq == other))
                for (int i = 1; i < fl.Line.Count; i++) cm += Geo.Distance(fl.Line[i - 1], fl.Line[i]);
        return cm / Frontline.Core.Geometry.Units.CmPerKm;
    }

    // The demilitarized strip of one side: its own land within the given width of its
    // border with the other side, stored per chunk so that a point is tested only
    // against the strip of its own chunk.
    /// <summary>Computes the demilitarized strip of <paramref name="z"/>'s side against <paramref name="other"/>, chunk by chunk.</summary>
    private Paths64 ComputeDmz(CountryId z, CountryId other, double widthKm, Dictionary<ChunkKey, Paths64> perChunk)
    {
        var ribbon = new Paths64();
        // The border lines between the two sides.
        foreach (var key in SortedChunks())
            foreach (var fl in World.Sovereignty.GetFrontLines(key, (pp, qq) => pp == z && qq == other))
                ribbon.Add(fl.Line);
        var result = new Paths64();
        // With no shared border the strip is empty, and the chunk map is left untouched.
        if (ribbon.Count == 0) return result;         // the two share no border
        // Widen the simplified border lines into a band, then keep z's part of it chunk by chunk.
        ribbon = Geo.SimplifyOpenForDisplay(ribbon, 10000.0);
        long widthCm = Frontline.Core.Geometry.Units.KmToCm(widthKm);
        // The band extends the full width on both sides of the line; intersecting with z's own
        // land below keeps only its side.
        var ribbonWide = Clipper.InflatePaths(ribbon, widthCm, JoinType.Round, EndType.Round, 2.0, Math.Max(2000, widthCm / 400.0));
        ribbonWide = Clipper.Union(ribbonWide, FillRule.NonZero);
        if (ribbonWide.Count == 0) return result;
        var ribbonBounds = Clipper.GetBounds(ribbonWide);
        foreach (var key in SortedChunks())
        {
            var cr = World.Sovereignty.GetChunkRect(key);
            // Chunks wholly outside the band's bounds are skipped before any clipping.
            if (cr.right < ribbonBounds.left || cr.left > ribbonBounds.right ||
                cr.bottom < ribbonBounds.top || cr.top > ribbonBounds.bottom) continue;
            var mine = PieceOf(World.Sovereignty, key, z);   // the owner's territory piece in this chunk
            if (mine == null) continue;
            var band = Clipper.RectClip(cr, ribbonWide);       // the ribbon inside this chunk
            if (band.Count == 0) continue;
            var piece = Clipper.Intersect(band, mine, FillRule.NonZero);
            // Slivers under 1 unit of area are dropped so they do not restrict movement.
            if (piece.Count == 0 || Math.Abs(Clipper.Area(piece)) < 1.0) continue;
            perChunk[key] = piece;
            result.AddRange(piece);
        }
        return result;
    }

    /// <summary>Recomputes the whole border restriction field from the set of active treaties.</summary>
    private void RefreshRestrictions()
    {
        var zones = new Paths64[World.Countries.Count];
        _hasDmz = false;
        foreach (var t in _treaties)
        {
            if (!t.HasDmz) continue;
            // Zones are gathered per restricted country; a country covered by several treaties
            // gets the union of all its strips.
            if (t.DmzA.Count > 0 && zones[t.A.Value] == null) zones[t.A.Value] = new Paths64();
            if (t.DmzA.Count > 0) { zones[t.A.Value].AddRange(t.DmzA); _hasDmz = true; }
            if (t.DmzB.Count > 0 && zones[t.B.Value] == null) zones[t.B.Value] = new Paths64();
            if (t.DmzB.Count > 0) { zones[t.B.Value].AddRange(t.DmzB); _hasDmz = true; }
        }
        // Null tells navigation there are no restrictions at all.
        Nav.SetRestrictions(_hasDmz ? zones : null);
    }

    /// <summary>Whether <paramref name="c"/> is barred from the given ground by a demilitarized zone.</summary>
    public bool InDemilitarizedZone(CountryId c, Point64 p)
    {
        if (!_hasDmz) return false;                    // the common case: no DMZ anywhere
        var ck = World.Control.ChunkAt(p);
        foreach (var t in _treaties)
        {
            if (!t.HasDmz) continue;
            // Only the strip of the point's own chunk is tested, matching how ComputeDmz stored
            // it.
            if (t.A == c && t.DmzAChunks.TryGetValue(ck, out var zA) && Geo.Contains(zA, p)) return true;
            if (t.B == c && t.DmzBChunks.TryGetValue(ck, out var zB) && Geo.Contains(zB, p)) return true;
        }
        return false;
    }

    /// <summary>The strictest army cap <paramref name="c"/> is currently under, or -1 if it is not capped.</summary>
    public int ArmyLimitFor(CountryId c)
    {
        // With several caps the lowest one applies.
        int lim = -1;
        foreach (var t in _treaties)
        {
            if (!t.HasArmyLimit || t.ArmyLimited != c) continue;
            if (lim < 0 || t.ArmyLimitDivisions < lim) lim = t.ArmyLimitDivisions;
        }
        return lim;
    }

    // A war between two sides voids every treaty standing between them.
    private void EndTreatiesByWar(CountryId a, CountryId b)
    {
        bool any = false;
        // Nothing happens, and no event is raised, unless a treaty exists between the pair in
        // either order.
        foreach (var t in _treaties) if ((t.A == a && t.B == b) || (t.A == b && t.B == a)) { any = true; }
        if (!any) return;
        VoidTreatiesBetween(a, b);
        EmitD(SimEventType.TreatyVoided, a, b);
    }

    /// <summary>Removes the treaties standing between two sides and ends their non-aggression; returns the guarantor of a non-aggression treaty between them, if any.</summary>
    private CountryId VoidTreatiesBetween(CountryId a, CountryId b)
    {
        CountryId guarantor = CountryId.None;
        bool had = false;
        for (int i = _treaties.Count - 1; i >= 0; i--)
        {
            var t = _treaties[i];
            if ((t.A == a && t.B == b) || (t.A == b && t.B == a))
            {
                if (t.HasNonAggression && t.Guarantor != CountryId.None && guarantor == CountryId.None) guarantor = t.Guarantor;
                if (t.HasDmz) had = true;
                _treaties.RemoveAt(i);
            }
        }
        // Non-aggression is cleared even when no treaty record is found.
        Diplomacy.SetNonAggression(a, b, 0);
        if (had) RefreshRestrictions();
        return guarantor;
    }

    // Finds the nearest passable, unrestricted cell of the owner's core territory,
    // searching rings of up to 60 cells around the starting point.
    private bool FindHomeCell(CountryId owner, Point64 from, TerritoryComponent? core, out Point64 target)
    {
        target = from;
        int seed = Nav.CellOf(from);
        if (seed < 0 || core == null) return false;
        int cols = Nav.Cols, rows = Nav.Rows;
        int scol = seed % cols, srow = seed / cols;
        const double radiusCells = 60.0;
        long maxR = (long)Math.Ceiling(radiusCells);
        double best = double.MaxValue;
        int bestCell = -1, bestR = -1;
        for (long r = 0; r <= maxR; r++)
        {
            // Search continues one ring past the first hit, since a cell in the next ring can lie
            // closer in straight-line distance than a corner of the first.
            if (bestR >= 0 && r > bestR + 1) break;
            for (long dr = -r; dr <= r; dr++)
                for (long dc = -r; dc <= r; dc++)
                {
                    if (Math.Max(Math.Abs(dc), Math.Abs(dr)) != r) continue;
                    int col = scol + (int)dc, row = srow + (int)dr;
                    if (col < 0 || row < 0 || col >= cols || row >= rows) continue;
                    int cell = row * cols + col;
                    if (Nav.OwnerOfCell(cell) != owner) continue;
                    if (Nav.IsRestrictedCell(owner, cell)) continue;
                    var c = Nav.CellCentre(cell);
                    if (!Nav.IsPassable(c)) continue;
                    if (!core.Contains(c)) continue;
                    double d = Geo.Dist2(c, from);
                    // Ties go to the lower cell index so the choice is deterministic.
                    if (d < best || (d == best && cell < bestCell)) { best = d; bestCell = cell; if (bestR < 0) bestR = (int)r; }
                }
        }
        if (bestCell < 0) return false;
        target = Nav.CellCentre(bestCell);
        return true;
    }

    // Sends home every unit of either side that stands on ground of a country it is not
    // at war with, or in its own side's demilitarized zone; a unit that cannot get home
    // is disbanded.
    private void WithdrawUnits(CountryId a, CountryId b)
    {
        foreach (var z in new[] { a, b })
        {
            var core = CoreComponent(z);
            int withdrawn = 0, disbanded = 0;
            foreach (var u in _units)
            {
                if (u.Owner != z || u.Destroyed) continue;
                var ctrl = World.Control.OwnerAt(u.Position);
                // Neutral or friendly ground must be left, while enemy ground at war may be held;
                // && binds tighter than ||.
                bool mustLeave = ctrl != z && !Diplomacy.AtWar(z, ctrl) || (_hasDmz && InDemilitarizedZone(z, u.Position));
                if (!mustLeave) continue;
                if (FindHomeCell(z, u.Position, core, out var home))
                {
                    u.Position = home; u.PathList.Clear(); u.TargetList.Clear();
                    u.State = UnitState.Idle; u.LastCapturePoint = home; u.TerrainValid = false;
                    withdrawn++;
                }
                else
                {
                    u.Destroyed = true;        // cannot get back: lost
                    disbanded++;
                }
            }
            if (withdrawn > 0) EmitD(SimEventType.UnitsWithdrawn, z, z == a ? b : a, withdrawn);
            if (disbanded > 0) EmitD(SimEventType.UnitsDisbanded, z, z == a ? b : a, disbanded);
        }
        // Destroyed units are removed after the loop so the list is not changed while enumerating
        // it.
        _units.RemoveAll(u => u.Destroyed);
    }

    // Dismantles every building other than a city that stands in its owner's demilitarized zone.
    private void DismantleInDmz(ActiveTreaty at)
    {
        foreach (var b in _buildings)
        {
            if (b.Destroyed) continue;
            if (!InDemilitarizedZone(b.Owner, b.Position)) continue;
            b.Destroyed = true;
            EmitD(SimEventType.BuildingDismantled, b.Owner, CountryId.None, 0, 0, b.Id);
        }
    }

    // Disbands the units over the limit, in ID order.
    private void EnforceArmyLimit(CountryId z, int limit)
    {
        var mine = new List<Unit>();
        foreach (var u in _units) if (u.Owner == z && !u.Destroyed) mine.Add(u);
        int excess = mine.Count - limit;
        if (excess <= 0) return;
        // The lowest ids are disbanded first.
        mine.Sort((p, q) => p.Id.Value.CompareTo(q.Id.Value));
        for (int i = 0; i < excess; i++)
        {
            mine[i].Destroyed = true;
            // Half the troops return as manpower; the equipment goes back to stock.
            Economy(z).Manpower += 0.5 * mine[i].Strength;
            // All 14 equipment kinds are returned to the owner's stock.
            for (int g = 0; g < 14; g++) Economy(z).Stock[g] += mine[i].EquipmentHave[g];
        }
        EmitD(SimEventType.UnitsDisbanded, z, CountryId.None, excess);
        _units.RemoveAll(u => u.Destroyed);
    }
}
