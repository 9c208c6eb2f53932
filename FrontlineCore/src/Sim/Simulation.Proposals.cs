/*
 * Runs diplomacy between countries: it creates, answers and expires proposals for ceasefires,
 * alliances, peace treaties and calls to arms, and applies the accepted ones to Diplomacy.
 * Acceptance by computer-run countries rests on relations and on Desire, which combines war score,
 * exhaustion and winning allies. Those scores read per-pair area and city tables that
 * RefreshDiplomacyStats builds by intersecting control and sovereignty geometry chunk by chunk;
 * EnsureStats rebuilds the tables lazily. Peace treaties are split into districts, which are the
 * land one side holds of the other's, cut up by Voronoi cells around the sovereign's cities and
 * put in a stable order so edits to a treaty can be carried over when it is rebuilt.
 */
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Builds the chunk list on the first call and reuses it while the field stays non-null; every
    /// geometry pass below walks chunks in this order.
    /// </summary>
    private List<ChunkKey> SortedChunks()
    {
        if (_sortedChunks == null)
        {
            _sortedChunks = new List<ChunkKey>(World.Control.AllChunks);
            // Sorting by X, then Y, gives a fixed walk order that does not depend on how AllChunks
            // yields its keys, so summed areas and district path order repeat from run to run.
            _sortedChunks.Sort((p, q) => p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
        }
        return _sortedChunks;
    }

    /// <summary>
    /// Scans the pieces of one chunk in a layer for country c; returns null when c owns nothing
    /// there, and callers skip that chunk.
    /// </summary>
    private static Paths64 PieceOf(Territory.TerritoryLayer layer, ChunkKey key, CountryId c)
    {
        foreach (var kv in layer.GetPieces(key)) if (kv.Key == c) return kv.Value;
        return null;
    }

    /// <summary>
    /// A city is worth its level, tripled if some country has it as capital; a level 2 capital is
    /// worth 6.
    /// </summary>
    private double CityValueOf(City city)
    {
        double v = city.Level;
        foreach (var c in World.Countries)
            if (c.Capital == city.Id) return v * 3;
        return v;
    }

    // ---- Diplomacy proposals -------------------------------------------------

    /// <summary>Allies of the victim are asked to join the war against the attacker.</summary>
    private void CallToArms(CountryId attacker, CountryId victim)
    {
        // Each third country gets a chance to answer. It qualifies only if it is allied to the
        // victim, not already at war with the attacker and not allied to it.
        for (int c = 0; c < World.Countries.Count; c++)
        {
            var ally = new CountryId(c);
            if (ally == attacker || ally == victim) continue;
            if (!Diplomacy.Allied(ally, victim) || Diplomacy.AtWar(ally, attacker)
                || Diplomacy.Allied(ally, attacker)) continue;
            // A running non-aggression pact with the attacker makes the ally decline at once,
            // before any human or relation check.
            if (Tick < Diplomacy.NonAggressionUntil(ally, attacker))
                EmitD(SimEventType.AllyDeclined, ally, victim);
            else if (IsHuman(ally))
                AddProposal(ProposalKind.CallToArms, victim, ally, null, attacker, CallToArmsLifeDays);
            else
            {
                // A computer ally joins only if its relation to the victim is at least 10 and
                // above its relation to the attacker; victim 25 and attacker 30 means a decline.
                double rel = Diplomacy.Relation(ally, victim);
                if (rel >= 10 && rel > Diplomacy.Relation(ally, attacker)) JoinWar(ally, attacker);
                else DeclineCall(ally, victim);
            }
        }
    }

    public void ResumeWar(CountryId a, CountryId b)
    {
        // Only a pair in truce can resume; at peace or already at war nothing happens.
        if (Diplomacy.InTruce(a, b)) DeclareWar(a, b, false);
    }

    public void Ceasefire(CountryId a, CountryId b)
    {
        // Forces a truce with no proposal or consent step; it does nothing unless the pair is at
        // war.
        if (!Diplomacy.AtWar(a, b)) return;
        MakeTruce(a, b);
    }

    /// <summary>`from` asks `to` for a ceasefire.</summary>
    public CeasefireAnswer ProposeCeasefire(CountryId from, CountryId to)
    {
        // Invalid ids, asking oneself, or a pair not at war all give NotAtWar.
        if (!ValidCountry(from) || !ValidCountry(to) || from == to || !Diplomacy.AtWar(from, to))
            return CeasefireAnswer.NotAtWar;
        if (IsHuman(to))
        {
            // A second request to the same human while one is open is not queued again, but the
            // caller still gets Pending.
            if (FindProposal(ProposalKind.Ceasefire, from, to) == null)
                AddProposal(ProposalKind.Ceasefire, from, to, null, CountryId.None, ProposalLifeDays);
            return CeasefireAnswer.Pending;
        }
        // A computer recipient accepts when its own Desire to end the war with the asker is zero
        // or more.
        if (Desire(to, from) >= 0) { MakeTruce(from, to); return CeasefireAnswer.Accepted; }
        return CeasefireAnswer.Rejected;
    }

    private void MakeTruce(CountryId from, CountryId to)
    {
        // Diplomacy records the truce with the current tick, and relations rise by 5.
        Diplomacy.Ceasefire(from, to, Tick);
        Diplomacy.AddRelation(from, to, 5);
        EmitD(SimEventType.Ceasefire, from, to);
    }

    /// <summary>`from` asks `to` to ally with it.</summary>
    public AllianceAnswer ProposeAlliance(CountryId from, CountryId to, bool useHook = false)
    {
        // Validity of the ids is not checked here, unlike ProposeCeasefire; the pair must be at
        // peace, not just out of war.
        if (Diplomacy.Allied(from, to)) return AllianceAnswer.AlreadyAllied;
        if (Diplomacy.Status(from, to) != PairStatus.Peace) return AllianceAnswer.AtWar;
        if (IsHuman(to))
        {
            if (FindProposal(ProposalKind.Alliance, from, to) == null)
                AddProposal(ProposalKind.Alliance, from, to, null, CountryId.None, ProposalLifeDays);
            return AllianceAnswer.Pending;
        }
        // Because of the short-circuit, SpendHook is only reached when relation is below the
        // threshold, so a hook is only spent where it tips the answer.
        if (Diplomacy.Relation(from, to) >= AllianceThreshold(from, to) || SpendHook(useHook, from, to))
        {
            FormAlliance(from, to);
            return AllianceAnswer.Accepted;
        }
        return AllianceAnswer.LowRelations;
    }

    private void FormAlliance(CountryId a, CountryId b)
    {
        Diplomacy.SetAllied(a, b, true);
        // Forming an alliance raises relations by 20; breaking one below costs 30, so a
        // form-then-break cycle nets −10.
        Diplomacy.AddRelation(a, b, 20);
        EmitD(SimEventType.AllianceFormed, a, b);
    }

    public void BreakAlliance(CountryId a, CountryId b)
    {
        // Breaking a non-existent alliance is a no-op and emits nothing.
        if (!Diplomacy.Allied(a, b)) return;
        Diplomacy.SetAllied(a, b, false);
        Diplomacy.AddRelation(a, b, -30);
        EmitD(SimEventType.AllianceBroken, a, b);
    }

    private Proposal FindProposal(ProposalKind kind, CountryId from, CountryId to)
    {
        // Returns the first proposal matching kind, sender and recipient; AddProposal callers use
        // it to avoid duplicates.
        foreach (var p in _proposals) if (p.Kind == kind && p.From == from && p.To == to) return p;
        return null;
    }

    private bool HasPendingFrom(CountryId from, CountryId to)
    {
        // Matches any kind, so one open proposal of any sort counts as pending between the pair.
        foreach (var p in _proposals) if (p.From == from && p.To == to) return true;
        return false;
    }

    private Proposal AddProposal(ProposalKind kind, CountryId from, CountryId to, Treaty treaty,
        CountryId enemy, long lifeDays)
    {
        // Ids come from a running counter. Expiry is lifeDays whole days after creation, in ticks,
        // and ExpireProposals compares it against Tick.
        var p = new Proposal { Id = _nextProposalId++, Kind = kind, From = from, To = to, Treaty = treaty,
            Enemy = enemy, CreatedTick = Tick, ExpiresTick = Tick + lifeDays * TicksPerDay };
        _proposals.Add(p);
        // Only human recipients get a ProposalReceived event; computer recipients answer directly
        // in the calling methods.
        if (IsHuman(to)) EmitD(SimEventType.ProposalReceived, from, to, p.Id);
        return p;
    }

    /// <summary>The recipient answers a pending proposal.</summary>
    public bool AnswerProposal(int id, bool accept)
    {
        Proposal p = null;
        // Unknown ids return false with no side effects.
        foreach (var x in _proposals) if (x.Id == id) { p = x; break; }
        if (p == null) return false;
        // The proposal is removed before it is acted on, so it is gone whether the answer
        // succeeds, fails its checks or is a refusal.
        _proposals.Remove(p);
        // AnswerExtended gets first claim on the proposal; if it takes it, its handled flag is the
        // result and the switch is skipped.
        if (AnswerExtended(p, accept, out bool handled)) return handled;
        switch (p.Kind)
        {
            case ProposalKind.Ceasefire:
                // The war may have ended while the proposal waited, so the state is checked again
                // before the truce.
                if (!accept || !Diplomacy.AtWar(p.From, p.To)) return false;
                MakeTruce(p.From, p.To);
                return true;
            case ProposalKind.Peace:
                if (!accept) return false;
                // A pair already at peace cannot sign; a named guarantor must also consent before
                // SignTreaty runs.
                if (Diplomacy.Status(p.Treaty.A, p.Treaty.B) == PairStatus.Peace) return false;
                if (p.Treaty.Guarantor != CountryId.None
                    && !GuarantorConsents(p.Treaty.Guarantor, p.Treaty.A, p.Treaty.B)) return false;
                SignTreaty(p.Treaty);
                return true;
            case ProposalKind.Alliance:
                // Alliance or war may have changed since the offer, so both conditions from
                // ProposeAlliance are checked again.
                if (!accept || Diplomacy.Allied(p.From, p.To)
                    || Diplomacy.Status(p.From, p.To) != PairStatus.Peace) return false;
                FormAlliance(p.From, p.To);
                return true;
            default: // call to arms: To is asked to join From against Enemy
                // An accepting country joins only if it is still allied to, or guaranteeing, the
                // caller and is neither at war with nor allied to the enemy.
                if (accept && (Diplomacy.Allied(p.To, p.From) || Guarantees(p.To, p.From))
                    && !Diplomacy.AtWar(p.To, p.Enemy) && !Diplomacy.Allied(p.To, p.Enemy))
                { JoinWar(p.To, p.Enemy); return true; }
                // A refusal by an ally counts as declining the call; a refusal by a guarantor
                // revokes the guarantee. A refusal returns false either way.
                if (!accept && Diplomacy.Allied(p.To, p.From)) DeclineCall(p.To, p.From);
                else if (!accept && Guarantees(p.To, p.From)) RevokeGuarantee(p.To, p.From, true);
                return false;
        }
    }

    private void ExpireProposals()
    {
        // Index loop because entries are removed while walking; the i-- after RemoveAt keeps the
        // next entry from being skipped.
        for (int i = 0; i < _proposals.Count; i++)
        {
            var p = _proposals[i];
            // Proposals with ExpiresTick greater than Tick survive; a proposal expires on the tick
            // equal to ExpiresTick.
            if (Tick < p.ExpiresTick) continue;
            _proposals.RemoveAt(i);
            i--;
            EmitD(SimEventType.ProposalExpired, p.From, p.To, p.Id);
            // An expired call to arms counts as refused, with the same consequences as in
            // AnswerProposal.
            if (p.Kind == ProposalKind.CallToArms && Diplomacy.Allied(p.To, p.From))
                DeclineCall(p.To, p.From);
            else if (p.Kind == ProposalKind.CallToArms && Guarantees(p.To, p.From))
                RevokeGuarantee(p.To, p.From, true);
            else if (p.Kind == ProposalKind.Blackmail || p.Kind == ProposalKind.Tribute)
                AnswerExtended(p, false, out _);
        }
    }

    public void RefreshDiplomacyStats()
    {
        int n = World.Countries.Count;
        // The accumulated tables are zeroed; _sovereignKm2 needs no clearing because every entry
        // up to n is overwritten just below.
        System.Array.Clear(_occupiedKm2, 0, _occupiedKm2.Length);
        System.Array.Clear(_cityHeld, 0, _cityHeld.Length);
        System.Array.Clear(_sovereignCity, 0, _sovereignCity.Length);
        // Dividing by 1e6 turns square metres into km², the unit the other tables use.
        for (int c = 0; c < n; c++) _sovereignKm2[c] = World.Sovereignty.Area(new CountryId(c)) / 1e6;

        foreach (var key in SortedChunks())
        {
            var ctrl = new List<KeyValuePair<CountryId, Paths64>>(World.Control.GetPieces(key));
            var sov = new List<KeyValuePair<CountryId, Paths64>>(World.Sovereignty.GetPieces(key));
            // A chunk with no control or no sovereignty gives nothing to compare.
            if (ctrl.Count == 0 || sov.Count == 0) continue;
            // A chunk wholly controlled by its own sovereign can hold no occupation and is skipped
            // without clipping.
            if (ctrl.Count == 1 && sov.Count == 1 && ctrl[0].Key == sov[0].Key) continue; // nothing held
            foreach (var a in ctrl)
                foreach (var b in sov)
                {
                    // Every controller piece is intersected with every sovereign piece of another
                    // country; the overlap is land a held from b, added to row a, column b.
                    if (a.Key == b.Key) continue;
                    var held = Clipper2Lib.Clipper.Intersect(a.Value, b.Value, FillRule.NonZero);
                    if (held.Count == 0) continue;
                    _occupiedKm2[a.Key.Value, b.Key.Value] +=
                        System.Math.Abs(Geo.Area(held)) / 1e6;
                }
        }

        // City value by owner of the city's point.
        foreach (var c in World.Cities)
        {
            var owner = World.Sovereignty.OwnerAt(c.Position);
            // A negative owner means the city point lies in no country's land, so it counts for
            // nobody.
            if (owner.Value < 0) continue;
            double v = CityValueOf(c);
            _sovereignCity[owner.Value] += v;
            var occ = World.Control.OwnerAt(c.Position);
            // A city controlled by someone other than its sovereign adds its value to the held
            // table for that occupier against that sovereign.
            if (occ.Value >= 0 && occ != owner) _cityHeld[occ.Value, owner.Value] += v;
        }
        _borderLength.Clear();
        // The tables are marked fresh as of this tick, and the border-length cache is cleared with
        // them.
        _statsDirty = false;
        _statsValid = true;
        _statsTick = Tick;
    }

    private void EnsureStats()
    {
        // Stats are rebuilt when never built, or when dirty and at least 10 ticks old, so dirty
        // tables can serve up to 9 ticks stale.
        if (!_statsValid || (_statsDirty && Tick - _statsTick >= 10)) RefreshDiplomacyStats();
    }
    public double OccupiedKm2(CountryId occupier, CountryId sovereign)
    { EnsureStats(); return _occupiedKm2[occupier.Value, sovereign.Value]; }
    public double SovereignAreaKm2(CountryId c) { EnsureStats(); return _sovereignKm2[c.Value]; }
    public double CityValueHeld(CountryId occupier, CountryId sovereign)
    { EnsureStats(); return _cityHeld[occupier.Value, sovereign.Value]; }
    public double SovereignCityValue(CountryId c) { EnsureStats(); return _sovereignCity[c.Value]; }

    // ---- War score, exhaustion, desire --------------------------------------

    private static double Clamp100(double v) => System.Math.Max(-100, System.Math.Min(100, v));

    /// <summary>War score for x against y (-100..+100); positive means x is winning.</summary>
    public double WarScore(CountryId x, CountryId y)
    {
        // With no war between the pair the score is 0 and no stats are refreshed.
        var w = Diplomacy.War(x, y);
        if (w == null) return 0;
        EnsureStats();
        // Totals are floored at 1 so a country with no land or cities does not cause division by
        // zero.
        double ax = System.Math.Max(1, _sovereignKm2[x.Value]);
        double ay = System.Math.Max(1, _sovereignKm2[y.Value]);
        double cx = System.Math.Max(1, _sovereignCity[x.Value]);
        double cy = System.Math.Max(1, _sovereignCity[y.Value]);
        // Percent of y's land x holds minus percent of x's land y holds: x holding 200 of 1000 km²
        // and losing 50 of 500 gives 20 − 10 = 10.
        double fronts = 100 * (_occupiedKm2[x.Value, y.Value] / ay - _occupiedKm2[y.Value, x.Value] / ax);
        double cities = 100 * (_cityHeld[x.Value, y.Value] / cy - _cityHeld[y.Value, x.Value] / cx);
        double loss = w.LossesOf(x), lossTheir = w.LossesOf(y);
        // A denominator of at least 20000 damps small wars: losses of 1000 against 3000 give 100 ×
        // 2000 / 20000 = 10, not 50.
        double bodies = 100 * (lossTheir - loss) / System.Math.Max(loss + lossTheir, 20000);
        // Weights 0.4, 0.35 and 0.25 sum to 1, each part clamped after scaling; fronts of 10
        // become 20 and contribute 8.
        return Clamp100(0.4 * Clamp100(2 * fronts) + 0.35 * Clamp100(1.5 * cities) + 0.25 * Clamp100(bodies));
    }

    /// <summary>Exhaustion of x in its war with y, 0..100: losses, occupation, debt, age.</summary>
    public double Exhaustion(CountryId x, CountryId y)
    {
        EnsureStats();
        var w = Diplomacy.War(x, y);
        double ax = System.Math.Max(1, _sovereignKm2[x.Value]);
        double occupied = 0;
        // Land of x held by any other country counts, not only by y, so exhaustion tracks all
        // occupation of x.
        for (int c = 0; c < World.Countries.Count; c++) if (c != x.Value) occupied += _occupiedKm2[c, x.Value];
        occupied /= ax;
        double losses = 0, age = 0;
        if (w != null)
        {
            // Losing all starting strength gives 60 from losses; without a war, losses and age
            // stay 0 and only occupation and debt count.
            losses = 60 * w.LossesOf(x) / System.Math.Max(1, w.StartStrengthOf(x));
            age = (Tick - w.StartTick) / (double)TicksPerDay;
        }
        // Example: 30% losses = 18, a quarter of the land occupied = 15, debt = 15, 50 days at war
        // = 5; total 53. The age term reaches its cap of 15 at 150 days.
        double e = losses + 60 * occupied + (Economy(x).Money < 0 ? 15 : 0) + System.Math.Min(15, age * 0.1);
        return System.Math.Max(0, System.Math.Min(100, e));
    }

    private int WinningAllies(CountryId x, CountryId y, Treaty included = null)
    {
        int n = 0;
        for (int c = 0; c < World.Countries.Count; c++)
        {
            var a = new CountryId(c);
            if (a == x || a == y) continue;
            // Counts allies of x at war with y that are themselves winning against y; treaty
            // members are left out so a coalition is not counted twice.
            if (!Diplomacy.Allied(x, a) || !Diplomacy.AtWar(a, y)) continue;
            if (included != null && included.IsMember(a)) continue;
            if (WarScore(a, y) > 0) n++;
        }
        return n;
    }

    /// <summary>How much x wants an end to its war with y.</summary>
    public double Desire(CountryId x, CountryId y)
        => -1.5 * WarScore(x, y) + 0.8 * Exhaustion(x, y) + 0.1 * Diplomacy.Relation(x, y)
           - 15 * WinningAllies(x, y);

    /// <summary>Convex cell of center `c` among `others`, clipped to `bounds`.</summary>
    private static Path64 VoronoiCell(Point64 c, List<Point64> others, Rect64 bounds)
    {
        // Work is done relative to c, starting from the bounds rectangle, which is then cut by one
        // half-plane per other city.
        var cell = new List<double[]>
        {
            new double[] { bounds.left - c.X, bounds.top - c.Y },
            new double[] { bounds.right - c.X, bounds.top - c.Y },
            new double[] { bounds.right - c.X, bounds.bottom - c.Y },
            new double[] { bounds.left - c.X, bounds.bottom - c.Y },
        };
        foreach (var o in others)
        {
            double nx = o.X - c.X;
            double ny = o.Y - c.Y;
            // The bisector between c (origin) and o keeps points p with n·p ≤ |n|²/2; for o =
            // (10,0) that is x ≤ 5.
            double t = (nx * nx + ny * ny) / 2;
            // A city on the same spot as c gives no bisector and is skipped.
            if (nx == 0 && ny == 0) continue;
            var next = new List<double[]>();
            for (int i = 0; i < cell.Count; i++)
            {
                var p = cell[i];
                var q = cell[(i + 1) % cell.Count];
                double dp = nx * p[0] + ny * p[1] - t; // <= 0 on c's side
                double dq = nx * q[0] + ny * q[1] - t;
                // Clips each edge against the half-plane: kept corners are added, and where an
                // edge crosses the bisector the crossing point is added at fraction f = dp/(dp −
                // dq), which lies between 0 and 1.
                if (dp <= 0) next.Add(p);
                if ((dp < 0 && dq > 0) || (dp > 0 && dq < 0))
                {
                    double f = dp / (dp - dq);
                    next.Add(new[] { p[0] + (q[0] - p[0]) * f, p[1] + (q[1] - p[1]) * f });
                }
            }
            cell = next;
            // Fewer than 3 vertices leave no area, so clipping stops and a degenerate path is
            // returned.
            if (cell.Count < 3) break;
        }
        var path = new Path64();
        // Vertices are rounded back to absolute integer coordinates for Clipper.
        foreach (var q in cell) path.Add(new Point64((long)System.Math.Round(q[0] + c.X),
            (long)System.Math.Round(q[1] + c.Y)));
        return path;
    }

    private void AddDistricts(List<TreatyDistrict> list, CountryId sovereign, CountryId occupier,
        bool unoccupied = false)
    {
        var mine = new List<City>();
        // Only cities whose point lies in the sovereign's land take part, sorted by id so cells
        // and districts come out in the same order each time.
        foreach (var ci in World.Cities) if (World.Sovereignty.OwnerAt(ci.Position) == sovereign) mine.Add(ci);
        mine.Sort((p, q) => p.Id.Value.CompareTo(q.Id.Value));

        // Unoccupied territory: one district per city Voronoi cell; the capital is exempt.
        CityId exemptCity = CityId.None;
        if (unoccupied)
        {
            // In cession mode, a country with fewer than 2 cities cedes nothing.
            if (mine.Count < 2) return; // a lone city is exempt
            City capital = null;
            var capitalId = World.Countries[sovereign.Value].Capital;
            foreach (var c in mine)
            {
                if (c.Id == capitalId) { capital = c; break; }
                // The exempt city is the actual capital if it is among the sovereign's cities,
                // else the highest-level city seen before it.
                if (capital == null || c.Level > capital.Level) capital = c;
            }
            exemptCity = capital.Id;
        }

        var cells = new Paths64[mine.Count];
        var boxes = new Rect64[mine.Count];
        var b = World.Map.Bounds;
        // The clip box reaches 100000 units past the map on every side so the cells cover the
        // whole map.
        var box = new Rect64(b.left - 100000, b.top - 100000, b.right + 100000, b.bottom + 100000);
        for (int i = 0; i < mine.Count; i++)
        {
            var others = new List<Point64>();
            for (int j = 0; j < mine.Count; j++) if (j != i) others.Add(mine[j].Position);
            var cell = VoronoiCell(mine[i].Position, others, box);
            cells[i] = new Paths64 { cell };
            // Each cell's bounding box allows a quick reject before exact intersection.
            boxes[i] = Clipper2Lib.Clipper.GetBounds(cells[i]);
        }

        var cityAreas = new Paths64[mine.Count];
        for (int i = 0; i < cityAreas.Length; i++) cityAreas[i] = new Paths64();
        var unclaimed = new Paths64();
        foreach (var key in SortedChunks())
        {
            // In cession mode the sovereign's own controlled land is split; otherwise only the
            // part the occupier controls.
            var held = PieceOf(World.Control, key, unoccupied ? sovereign : occupier);
            if (held == null) continue;
            var sov = PieceOf(World.Sovereignty, key, sovereign);
            if (sov == null) continue;
            var frontier = Clipper2Lib.Clipper.Intersect(held, sov, FillRule.NonZero);
            // Slivers under 1 square unit are dropped as clipping noise.
            if (frontier.Count == 0 || System.Math.Abs(Clipper2Lib.Clipper.Area(frontier)) < 1) continue;
            // With no cities, every held piece is pooled into one district without a city.
            if (mine.Count == 0) { unclaimed.AddRange(frontier); continue; }
            var fb = Clipper2Lib.Clipper.GetBounds(frontier);
            for (int i = 0; i < mine.Count; i++)
            {
                var bi = boxes[i];
                if (bi.right < fb.left || bi.left > fb.right || bi.bottom < fb.top || bi.top > fb.bottom)
                    continue;
                // A single city owns its whole cell, so the frontier is used without clipping.
                var part = mine.Count == 1 ? frontier : Clipper2Lib.Clipper.Intersect(frontier, cells[i],
                    FillRule.NonZero);
                if (part.Count > 0) cityAreas[i].AddRange(part);
            }
        }

        var aggregate = new Paths64();
        if (mine.Count == 0)
        {
            AddDistrictIfBig(list, unclaimed, sovereign, occupier, CityId.None, false, mine);
            return;
        }
        for (int i = 0; i < mine.Count; i++)
        {
            if (cityAreas[i].Count == 0) continue;
            double km2 = System.Math.Abs(Geo.Area(cityAreas[i])) / 1e6;
            // In cession mode, small cells and the exempt city's cell are dropped; in occupation
            // mode, small cells are merged into one aggregated district.
            if (unoccupied)
            {
                if (mine[i].Id != exemptCity && km2 >= MinDistrictAreaKm2)
                    AddDistrictIfBig(list, cityAreas[i], sovereign, occupier, mine[i].Id, false, mine, true);
            }
            else if (km2 < MinDistrictAreaKm2) aggregate.AddRange(cityAreas[i]);
            else AddDistrictIfBig(list, cityAreas[i], sovereign, occupier, mine[i].Id, false, mine);
        }
        // The aggregate stays empty in cession mode, and AddDistrictIfBig returns on an empty
        // area.
        AddDistrictIfBig(list, aggregate, sovereign, occupier, CityId.None, true, mine);
    }

    private void AddDistrictIfBig(List<TreatyDistrict> list, Paths64 area, CountryId sovereign,
        CountryId occupier, CityId city, bool aggregated, List<City> sovereignCities, bool unoccupied = false)
    {
        if (area.Count == 0) return;
        double m2 = System.Math.Abs(Geo.Area(area));
        // Areas under DistrictCutoffM2, in square metres, are discarded.
        if (m2 < DistrictCutoffM2) return;
        var d = new TreatyDistrict { Occupier = occupier, Sovereign = sovereign, City = city,
            Aggregated = aggregated, AreaKm2 = m2 / 1e6, Area = area, Unoccupied = unoccupied };
        foreach (var c in sovereignCities)
            if (Geo.Contains(area, c.Position))
            {
                // City value sums every sovereign city whose point lies in the area, not just the
                // district's own city.
                d.CityValue += CityValueOf(c);
                if (c.Id == city) d.ContainsCity = true;
            }
        // An aggregated district has no city of its own, so any city value inside marks it as
        // containing one.
        if (aggregated && d.CityValue > 0) d.ContainsCity = true;
        list.Add(d);
    }

    /// <summary>Districts of a pair, in a stable order.</summary>
    public List<TreatyDistrict> BuildDistricts(CountryId a, CountryId b)
        => BuildDistricts(a, b, null, null, false);

    private List<TreatyDistrict> BuildDistricts(CountryId a, CountryId b, List<CountryId> alliesA,
        List<CountryId> alliesB, bool cessions)
    {
        var list = new List<TreatyDistrict>();
        var side1 = new List<CountryId> { a };
        var side2 = new List<CountryId> { b };
        if (alliesA != null) side1.AddRange(alliesA);
        if (alliesB != null) side2.AddRange(alliesB);
        // Every country on one side is paired with every country on the other, in both directions,
        // so occupation each way becomes districts.
        foreach (var x in side1)
            foreach (var y in side2)
            {
                AddDistricts(list, x, y);
                AddDistricts(list, y, x);
            }
        // Cessions of unheld land apply only between the two main powers, not their allies.
        if (cessions)
        {
            AddDistricts(list, a, b, unoccupied: true);
            AddDistricts(list, b, a, unoccupied: true);
        }
        // Order: occupied before unoccupied, then sovereign, occupier, single before aggregated,
        // then city id. Index records this position, which is what SetDistrictTransfer's index
        // refers to.
        list.Sort((p, q) =>
        {
            int c = p.Unoccupied.CompareTo(q.Unoccupied); if (c != 0) return c;
            c = p.Sovereign.Value.CompareTo(q.Sovereign.Value); if (c != 0) return c;
            c = p.Occupier.Value.CompareTo(q.Occupier.Value); if (c != 0) return c;
            c = p.Aggregated.CompareTo(q.Aggregated); if (c != 0) return c;
            return p.City.Value.CompareTo(q.City.Value);
        });
        for (int i = 0; i < list.Count; i++) list[i].Index = i;
        return list;
    }

    public Treaty NewTreaty(CountryId a, CountryId b, TreatyPreset preset, bool coalition = false)
    {
        var t = new Treaty { A = a, B = b };
        // Allies are found first because BuildDistricts reads the ally lists; the preset is
        // applied once districts exist.
        if (coalition) CoalitionCandidates(a, b, t.AlliesA, t.AlliesB);
        t.Districts = BuildDistricts(a, b, t.AlliesA, t.AlliesB, true);
        t.ApplyPreset(preset);
        return t;
    }

    /// <summary>Hands a district to its occupier (transfer) or back to its sovereign.</summary>
    public void SetDistrictTransfer(Treaty t, int index, bool transfer)
        => t.Districts[index].Action = transfer ? DistrictAction.Transfer : DistrictAction.Return;

    /// <summary>Allies of either main power who are not at peace with the other one; NPCs only.</summary>
    public void CoalitionCandidates(CountryId a, CountryId b, List<CountryId> alliesA, List<CountryId> alliesB)
    {
        // Both lists are cleared first; a country allied to both main powers only lands in alliesA
        // because of the else-if.
        alliesA.Clear();
        alliesB.Clear();
        for (int c = 0; c < World.Countries.Count; c++)
        {
            var x = new CountryId(c);
            if (x == a || x == b || IsHuman(x)) continue;
            if (Diplomacy.Allied(x, a) && Diplomacy.Status(x, b) != PairStatus.Peace) alliesA.Add(x);
            else if (Diplomacy.Allied(x, b) && Diplomacy.Status(x, a) != PairStatus.Peace) alliesB.Add(x);
        }
    }

    /// <summary>Rebuilds the derived districts; actions kept by key, new ones return.</summary>
    public void SetCoalition(Treaty t, bool on)
    {
        // Turning the coalition off empties the ally lists, so rebuilding drops their districts.
        if (on) CoalitionCandidates(t.A, t.B, t.AlliesA, t.AlliesB);
        else { t.AlliesA.Clear(); t.AlliesB.Clear(); }
        var rebuilt = BuildDistricts(t.A, t.B, t.AlliesA, t.AlliesB, true);
        // Choices made on the old districts are carried over by key before the list is replaced.
        CopyActions(t.Districts, rebuilt);
        t.Districts = rebuilt;
    }

    private static void CopyActions(List<TreatyDistrict> from, List<TreatyDistrict> to)
    {
        foreach (var d in to)
        {
            // The key is occupier, sovereign, city and both flags; districts without a match start
            // as Return, and the first match wins.
            d.Action = DistrictAction.Return;
            foreach (var e in from)
                if (e.Occupier == d.Occupier && e.Sovereign == d.Sovereign && e.City == d.City
                    && e.Aggregated == d.Aggregated && e.Unoccupied == d.Unoccupied)
                { d.Action = e.Action; break; }
        }
    }

    /// <summary>First coalition ally that will not accept the evaluated proposal, or None.</summary>
    public CountryId FirstRefusingAlly(Treaty t)
    {
        var all = new List<CountryId>(t.AlliesA);
        all.AddRange(t.AlliesB);
        // Sorting by id makes the reported ally the same each time; humans count as refusing,
        // computer allies refuse below a total of −20.
        all.Sort((x, y) => x.Value.CompareTo(y.Value));
        foreach (var x in all)
            if (IsHuman(x) || Evaluate(t, x).Total < -20) return x;
        return CountryId.None;
    }

    /// <summary>
    /// Zero months gives 0.25, 12 gives 0.75, 18 or more gives 1.
    /// </summary>
    private static double MonthFactor(int months) => System.Math.Min(1.0, 0.25 + months / 24.0);

    /// <summary>
    /// Daily income is floored at 5, even for a country earning nothing or losing money.
    /// </summary>
    private double Income(CountryId c) => System.Math.Max(5, Economy(c).MoneyPerDay);
}
