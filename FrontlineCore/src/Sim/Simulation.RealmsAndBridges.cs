using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Save;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    public sealed partial class Simulation
    {
        // ── ai intrigue: embargoes follow war, spies are funded against the rival, schemes and blackmail,
        //    then treaties, gifts, guarantees, tribute, denunciations and royal marriages. ──
        private void AiIntriguePass()
        {
            // The day counts from the next tick, matching the tick RealmRoll seeds from, so a pass
            // landing on a day boundary already belongs to the new day.
            long day = (Tick + 1) / TicksPerDay;
            int n = World.Countries.Count;
            for (int c = 0; c < n; c++)
            {
                CountryId id = new CountryId(c);
                if (IsHuman(id)) continue;
                var eco = Economy(id);
                var realm = RealmOf(id);
                var ch = RulerOf(id);
                // The second number names this draw. Another pass that also uses 81 with the same
                // country index and tick gets the very same sequence.
                var rng = RealmRoll(c, 81);
                CountryId rival = AiRival(id);
                // trade policy: war brings sanctions; peace and a mended relation lift them
                for (int o = 0; o < n; o++)
                {
                    CountryId other = new CountryId(o);
                    if (other == id) continue;
                    // Sanctions are imposed only once per pair. An embargo is lifted only at Peace
                    // with a relation above -20, so a truce or any other status keeps it even when
                    // relations are good.
                    if (Diplomacy.AtWar(id, other) && !HasEmbargo(id, other)) Embargo(id, other);
                    else if (HasEmbargo(id, other) && Diplomacy.Status(id, other) == PairStatus.Peace && Diplomacy.Relation(id, other) > -20)
                        LiftEmbargo(id, other);
                }
                // spies: networks against anyone but the rival go unfunded; the rival's gets what the purse allows
                foreach (var net in new List<SpyNetwork>(Court.Networks))
                    if (net.Owner == id && net.Target != rival) net.Funding = 0;
                // Funding tiers: 0 below 30 money, 2 at war with more than 150, 1 otherwise. For
                // example, 100 money at war gives 1, and 200 at war gives 2.
                if (rival != CountryId.None)
                    SetSpyFunding(id, rival, eco.Money < 30 ? 0 : Diplomacy.AtWar(id, rival) && eco.Money > 150 ? 2 : 1);
                realm.CounterIntel = rival != CountryId.None && eco.Money > 80 ? 1 : 0;

                // Each country acts on its own day of a five-day cycle, e.g. country 7 on days 2,
                // 7, 12 and so on, which spreads the work across ticks.
                if (day % 5 == c % 5)
                {
                    if (rival != CountryId.None && SchemeAgainst(id, rival) == null && eco.Money > 60)
                    {
                        double roll = rng.NextDouble();
                        bool evil = ch != null && (ch.Traits.Contains(Trait.Deceitful) || ch.Traits.Contains(Trait.Cruel) || ch.Traits.Contains(Trait.Ambitious));
                        // At war the scheme is always Sabotage. In peace the roll gives 40%
                        // Assassinate, 30% InciteUnrest, 15% FabricateClaim, 10% DigSecret and 5%
                        // SupportCoup. That last 5% goes only to a ruler who is deceitful, cruel
                        // or ambitious; any other ruler, or no ruler, gets DigSecret there.
                        SchemeKind kind = Diplomacy.AtWar(id, rival)
                            ? SchemeKind.Sabotage
                            : roll < 0.4 ? SchemeKind.Assassinate
                            : roll < 0.7 ? SchemeKind.InciteUnrest
                            : roll < 0.85 ? SchemeKind.FabricateClaim
                            : roll < 0.95 || !evil ? SchemeKind.DigSecret
                            : SchemeKind.SupportCoup;
                        // The purse must cover the scheme's cost plus 50 as a reserve,
                        // on top of the 60 already checked above.
                        if (CanStartScheme(id, rival, kind) == SchemeStart.Ok && SchemeChance(id, rival, kind) >= 45 && eco.Money > IntrigueRules.Cost[(int)kind] + 50)
                            StartScheme(id, rival, kind);
                    }
                    // secrets: a human target gets a money demand; with anyone else, a refused demand
                    // may turn into a hook instead.
                    foreach (var s in new List<Secret>(Court.Secrets))
                    {
                        if (s.Holder != id || s.Demanded) continue;
                        // Each secret held by this country gets one demand per visit. The list is
                        // copied first because blackmail or taking a hook may change
                        // Court.Secrets.
                        if (IsHuman(s.Target)) BlackmailForMoney(id, s.Id);
                        else if (BlackmailForMoney(id, s.Id) != ActionResult.Ok && rng.NextDouble() < 0.5)
                            TakeHook(id, s.Id);
                    }
                }

                // The heavier diplomacy runs on a thirty-day cycle, with each country on its own
                // day.
                if (day % 30 == c % 30)
                {
                    for (int o = 0; o < n; o++)                 // treaties and money to good neighbours
                    {
                        CountryId oid = new CountryId(o);
                        // A human counterpart is considered only every 120 days, on the pass day where
                        // day % 120 equals (c + c * 30) % 120. For country 5 that is 155 % 120 = 35, so
                        // days 35, 155, 275 and so on.
                        if (oid == id || !Peaceful(id, oid) || (IsHuman(oid) && day % 120 != (c + c * 30) % 120)) continue;
                        double rel = Diplomacy.Relation(id, oid);
                        if (rel >= 15 && CanOfferTradeAgreement(id, oid)
                            && TradeAgreementCount(id) < 3 && FindProposal(ProposalKind.TradeAgreement, id, oid) == null)
                        {
                            // Human targets are always asked and decide for themselves. AI targets
                            // are asked only when WouldAccept already says yes.
                            if (IsHuman(oid) || WouldAccept(ProposalKind.TradeAgreement, id, oid))
                                ProposeTradeAgreement(id, oid, false);
                        }
                        else if (rel >= 5 && rel < AllianceThreshold(id, oid) && !Diplomacy.Allied(id, oid) && eco.Money > 250 && Attitude(id, oid) > 0 && CanGift(id, oid, 0) == ActionResult.Ok)
                            SendGift(id, oid, 0);
                        else if (rel >= 30 && eco.Money > 100 && UnitStrengthSum(id) > 1.5 * UnitStrengthSum(oid) && CanGuarantee(id, oid) == ActionResult.Ok && rng.NextDouble() < 0.3)
                            Guarantee(id, oid);
                        else if (rel < 0 && Personality(id) == 2 && CanDemandTribute(id, oid) && WouldAccept(ProposalKind.Tribute, id, oid) && rng.NextDouble() < 0.4)
                            DemandTribute(id, oid, false);
                        else if (rel < -30 && CanDenounce(id, oid) == ActionResult.Ok && rng.NextDouble() < 0.3) Denounce(id, oid);
                    }
                    if (realm.Government == Government.Monarchy)
                    {
                        // Only a monarchy's heir is married off. HeirOf returns -1 when there is
                        // no heir, and Person then gives null.
                        int heir = HeirOf(id); var h = Person(heir);                  // marriage into the neighbours: a royal family proposes
                        if (h != null && h.Spouse < 0 && IsAdult(h))
                        {
                            bool asked = false;
                            // Only one proposal leaves per pass. A rejection breaks only the inner
                            // loop, so the search goes on to the next country.
                            for (int o = 0; o < n && !asked; o++)
                            {
                                CountryId oid = new CountryId(o);
                                if (oid == id || !Peaceful(id, oid) || Diplomacy.Relation(id, oid) < 10 || FindProposal(ProposalKind.Marriage, id, oid) != null) continue;
                                if (IsHuman(oid) && day % 120 != (c + c * 30) % 120) continue;   // the human gets a marriage offer every four months
                                foreach (int w in RealmOf(oid).Court)
                                {
                                    if (!CanOfferMarriage(id, heir, oid, w)) continue;
                                    // Candidates more than twelve years apart in age from the heir
                                    // are skipped.
                                    if (System.Math.Abs(AgeOf(Person(w)) - AgeOf(h)) > 12) continue;   // not a pairing anyone'd propose
                                    if (ProposeMarriage(id, heir, oid, w, false) == PactAnswer.Rejected) break;   // declined — move on to the next country
                                    asked = true; break;
                                }
                            }
                            // After 22, an heir still unmatched abroad marries inside his own
                            // realm.
                            if (!asked && AgeOf(h) > 22) MarryLocal(id, heir);   // and failing that, at home
                        }
                    }
                }
            }
        }
        // ── bridges: each one is up or down; a down bridge is closed to movement until it is repaired. ──

        /// <summary>A person by id; null when the id is out of range.</summary>
        public Character Person(int id) { return id < 0 || id >= Court.Characters.Count ? null : Court.Characters[id]; }

        public IReadOnlyList<BridgeRepair> BridgeRepairs => _repairs;

        /// <summary>
        /// A bridge counts as intact until the down-array exists, and out-of-range ids also count
        /// as intact, so an id outside the map is never reported as down.
        /// </summary>
        public bool BridgeIntact(int id) => _bridgeDown == null || id < 0 || id >= _bridgeDown.Length || !_bridgeDown[id];
        public Bridge GetBridge(int id) => id < 0 || id >= World.Map.Bridges.Count ? null : World.Map.Bridges[id];
        public BridgeRepair RepairOf(int id)
        {
            foreach (var r in _repairs) if (r.BridgeId == id) return r;
            return null;
        }

        private void SetBridge(int id, bool down)
        {
            // The array is built on first use and sized at least 1, so an empty bridge list still
            // gives a valid array. The id itself is not checked here; callers pass ids checked
            // through GetBridge.
            if (_bridgeDown == null) _bridgeDown = new bool[System.Math.Max(1, World.Map.Bridges.Count)];
            _bridgeDown[id] = down;
            // _downBridges mirrors the array without duplicates, so NearDestroyedBridge walks only
            // the down bridges.
            if (down) { if (!_downBridges.Contains(id)) _downBridges.Add(id); }
            else _downBridges.Remove(id);
            Nav.SetBridgeDestroyed(id, down);   // both systems read the same facts
        }

        // Orders: only the country holding the bridge's ground may blow it up or mend it.
        public bool DemolishBridge(CountryId c, int id)
        {
            var b = GetBridge(id);
            // Demolition is free, but it needs an intact bridge whose site the caller controls.
            if (b == null || !BridgeIntact(id) || World.Control.OwnerAt(b.Position) != c) return false;
            SetBridge(id, true);
            EmitD(SimEventType.BridgeDestroyed, c, CountryId.None, id, 0, null);
            return true;
        }

        public bool RepairBridge(CountryId c, int id)
        {
            var b = GetBridge(id);
            // Only one repair can be running per bridge. The 20 money is paid up front and is not
            // returned if the repair is later cancelled.
            if (b == null || BridgeIntact(id) || RepairOf(id) != null || World.Control.OwnerAt(b.Position) != c) return false;
            var e = Economy(c);
            if (e.Money < 20) return false;
            e.Money -= 20;
            _repairs.Add(new BridgeRepair { BridgeId = id, Owner = c });
            return true;
        }

        private void BridgePass()
        {
            // The loop runs backwards because entries are removed while iterating.
            for (int i = _repairs.Count - 1; i >= 0; i--)
            {
                var r = _repairs[i];
                var b = World.Map.Bridges[r.BridgeId];
                if (World.Control.OwnerAt(b.Position) != r.Owner)   // the far bank went over: you can't mend what isn't yours
                {
                    _repairs.RemoveAt(i);
                    EmitD(SimEventType.BridgeRepairCancelled, r.Owner, CountryId.None, r.BridgeId, 0, null);
                    continue;
                }
                r.Progress += 1.0 / 120.0;          // 120 ticks of work: half a day
                // The epsilon absorbs floating-point drift: 120 additions of 1/120 may fall just
                // short of 1.0.
                if (r.Progress >= 1 - 1e-9)
                {
                    _repairs.RemoveAt(i);
                    // The bridge is reopened only after it leaves the list, so RepairOf no longer
                    // finds it.
                    SetBridge(r.BridgeId, false);
                    EmitD(SimEventType.BridgeRepaired, r.Owner, CountryId.None, r.BridgeId, 0, null);
                }
            }
        }

        // ── rail: a movement bonus on friendly rail, and supply from the capital along it. ──

        private bool NearDestroyedBridge(Point64 p, BridgeKind kind)
        {
            if (_downBridges.Count == 0) return false;
            // The radius is in map units, the same units Geo.Distance uses on Point64.
            double r = 100000.0;
            foreach (int id in _downBridges)
            {
                var b = World.Map.Bridges[id];
                if (b.Kind == kind && Geo.Distance(b.Position, p) <= r) return true;
            }
            return false;
        }

        internal bool RailBonus(Unit u)
        {
            // Retreating units and units in contact never get the bonus.
            if (u.State == UnitState.Retreating || u.Contacts.Count > 0 || World.Map.Railways.Count == 0) return false;
            if (!World.Map.RailIndex.IsOnRail(u.Position, 0.5)) return false;
            if (World.Control.OwnerAt(u.Position) != u.Owner) return false;
            // A destroyed rail bridge within range cancels the bonus for the whole area around it,
            // not just the crossing.
            return !NearDestroyedBridge(u.Position, BridgeKind.Rail);
        }

        // The rail nodes each country reaches from its own capital, while it still holds it.
        private System.Collections.Generic.List<Point64>[] ComputeRailSupply()
        {
            if (World.Map.Railways.Count == 0) return null;
            // Entries stay null for countries with no capital or that lost it; NearRailNode treats
            // null as no supply. Without railways the whole result is null.
            var supplied = new System.Collections.Generic.List<Point64>[World.Countries.Count];
            for (int c = 0; c < supplied.Length; c++)
            {
                var cap = GetCity(World.Countries[c].Capital);
                if (cap == null || World.Control.OwnerAt(cap.Position) != new CountryId(c)) continue;
                supplied[c] = Nav.ConnectedRailNodes(new CountryId(c), cap.Position, 10.0);
            }
            return supplied;
        }

        private static bool NearRailNode(System.Collections.Generic.List<Point64> nodes, Point64 p)
        {
            if (nodes == null) return false;
            // The distance is compared squared, so no square root is needed: 5e6 units squared is
            // 2.5e13.
            double r2 = 5e6 * 5e6;
            foreach (var q in nodes) if (Geo.Dist2(q, p) <= r2) return true;
            return false;
        }

        // ── the realms — people, accession, election. (The court is created lazily, so an old save reads fine.)
        public CourtState Court => _court ?? (_court = new CourtState());
        /// <summary>
        /// Realms count as present only when there is one per country. A save whose country count
        /// has changed fails this test and gets regenerated.
        /// </summary>
        public bool HasRealms => _court != null && _court.Realms.Count == World.Countries.Count && World.Countries.Count > 0;

        // A roll seeded by the next tick and two numbers naming the draw, so every draw is reproducible.
        private DeterministicRandom RealmRoll(long a, long b)
            => new DeterministicRandom(DeterministicRandom.Combine((ulong)(Tick + 1), (ulong)a, (ulong)b));

        public Realm RealmOf(CountryId c) => HasRealms && ValidCountry(c) ? _court.Realms[c.Value] : null;
        public Character RulerOf(CountryId c) { var r = RealmOf(c); return r != null ? Person(r.Ruler) : null; }
        /// <summary>
        /// 87600 ticks make a year, which is 240 ticks a day over 365 days. A dead character's age
        /// stops at DeathTick.
        /// </summary>
        public double AgeOf(Character ch) => ((ch.Alive ? Tick : ch.DeathTick) - ch.BirthTick) / 87600.0;
        public bool IsAdult(Character ch) => ch != null && AgeOf(ch) >= 16;

        // Effective skill: base + traits, scaled down for children, clamped.
        public int SkillOf(Character ch, Skill s)
        {
            if (ch == null) return 0;
            int v = ch.Skills[(int)s];
            foreach (var tr in ch.Traits) v += RealmRules.TraitSkill(tr, s);
            double age = AgeOf(ch);
            // Children's skills are scaled linearly by age, e.g. base 10 at age 8 gives 5, before
            // the 0..30 clamp.
            if (age < 16) v = (int)System.Math.Round(v * System.Math.Max(0.0, age) / 16.0);
            return System.Math.Max(0, System.Math.Min(30, v));
        }

        public static CouncilPost? PostFor(Skill s)
        {
            switch (s)
            {
                case Skill.Diplomacy: return CouncilPost.Chancellor;
                case Skill.Martial: return CouncilPost.Marshal;
                case Skill.Stewardship: return CouncilPost.Steward;
                case Skill.Intrigue: return CouncilPost.Spymaster;
                default: return null;
            }
        }

        // Ruler's skill plus half the councillor's in that skill's post, or a flat 4 when the skill has no post.
        public double RealmSkill(CountryId c, Skill s)
        {
            var r = RealmOf(c);
            // Without a realm the value is 12, the neutral point, which gives SkillFactor exactly
            // 1.
            if (r == null) return 12;
            double v = SkillOf(Person(r.Ruler), s);
            var post = PostFor(s);
            if (post.HasValue) v += 0.5 * SkillOf(Person(r.Council[(int)post.Value]), s);
            else v += 4;
            return v;
        }
        // A skill as a multiplier around 1: one per cent per point above or below 12; without realms, 1.
        public double SkillFactor(CountryId c, Skill s)
            => HasRealms ? 1 + 0.01 * (RealmSkill(c, s) - 12) : 1;

        public bool InCourt(CountryId c, int id) { var r = RealmOf(c); var ch = Person(id); return r != null && ch != null && ch.Alive && r.Court.Contains(id); }
        public bool IsChildOf(Character child, int parent) => child != null && parent >= 0 && (child.Father == parent || child.Mother == parent);
        public List<Character> ChildrenOf(int parent)
        {
            var l = new List<Character>();
            foreach (var ch in Court.Characters) if (ch.Alive && IsChildOf(ch, parent)) l.Add(ch);
            // Ordered eldest first, with the lower id winning ties, so the result is
            // deterministic.
            l.Sort((a, b) => a.BirthTick == b.BirthTick ? a.Id.CompareTo(b.Id) : a.BirthTick.CompareTo(b.BirthTick));
            return l;
        }
        // The heir by government: a monarchy takes the designated heir, else the eldest living child, else the
        // eldest of the ruler's dynasty (not the spouse), else the best steward; a republic the likeliest winner
        // of the election; a dictatorship an adult designated heir or the best marshal; any other the best steward.
        public int HeirOf(CountryId c)
        {
            var r = RealmOf(c); if (r == null) return -1;
            var ruler = Person(r.Ruler);
            var g = r.Government;
            switch (g)
            {
                case Government.Monarchy:
                    // A designated heir counts only while alive and in court. If not, the blood
                    // order below applies.
                    if (InCourt(c, r.DesignatedHeir) && r.DesignatedHeir != r.Ruler) return r.DesignatedHeir;
                    var kids = ChildrenOf(r.Ruler); if (kids.Count > 0) return kids[0].Id;
                    int best = -1;
                    foreach (int id in r.Court)
                    {
                        var ch = Person(id); if (ch == null || !ch.Alive || id == r.Ruler) continue;
                        if (ruler == null || ch.Dynasty != ruler.Dynasty || id == ruler.Spouse) continue;
                        if (best < 0 || ch.BirthTick < Person(best).BirthTick) best = id;
                    }
                    return best < 0 ? BestCourtier(r, (x) => SkillOf(x, Skill.Stewardship)) : best;
                case Government.Republic:
                {
                    int winner = -1; double v = double.MinValue;
                    // Candidates exclude the ruler here, even an incumbent who could run again.
                    foreach (int id in ElectionCandidates(c)) if (id != r.Ruler) { double f = ElectionForecast(c, id); if (f > v) { v = f; winner = id; } }
                    return winner;
                }
                case Government.Dictatorship:
                    if (InCourt(c, r.DesignatedHeir) && r.DesignatedHeir != r.Ruler && IsAdult(Person(r.DesignatedHeir))) return r.DesignatedHeir;
                    return BestCourtier(r, (x) => SkillOf(x, Skill.Martial));
                default:
                    return BestCourtier(r, (x) => SkillOf(x, Skill.Stewardship));
            }
        }
        private int BestCourtier(Realm r, System.Func<Character, double> score, int except = -1)
        {
            int best = -1; double b = double.MinValue;
            foreach (int id in r.Court)
            {
                var ch = Person(id); if (ch == null || !ch.Alive || id == r.Ruler || id == except || !IsAdult(ch)) continue;
                double v = score(ch); if (v > b) { b = v; best = id; }
            }
            return best;
        }
        // a candidate's appeal: diplomacy, stewardship and learning
        private double ElectionAppeal(Character ch)
            => SkillOf(ch, Skill.Diplomacy) + SkillOf(ch, Skill.Stewardship) + SkillOf(ch, Skill.Learning);
        public List<int> ElectionCandidates(CountryId c)
        {
            var list = new List<int>(); var r = RealmOf(c); if (r == null) return list;
            var ruler = Person(r.Ruler);
            // An incumbent may stand again only while Terms is below 2. At most three names are
            // returned in all.
            if (ruler != null && ruler.Alive && r.Terms < 2) list.Add(r.Ruler);   // the incumbent
            var pool = new List<int>();
            foreach (int id in r.Court) { var ch = Person(id); if (ch != null && ch.Alive && id != r.Ruler && IsAdult(ch)) pool.Add(id); }
            // Candidates are sorted by appeal, highest first, with the lower id winning ties so
            // elections stay reproducible.
            pool.Sort((a, b) => { int x = ElectionAppeal(Person(b)).CompareTo(ElectionAppeal(Person(a))); return x != 0 ? x : a.CompareTo(b); });
            for (int i = 0; i < pool.Count && list.Count < 3; i++) list.Add(pool[i]);
            return list;
        }
        public double ElectionForecast(CountryId c, int id)
        {
            var r = RealmOf(c); var ch = Person(id); if (r == null || ch == null) return 0;
            double v = ElectionAppeal(ch);
            // Legitimacy 60 with one term gives 60/5 - 6 = +6, so each further term wears the
            // incumbent down.
            if (id == r.Ruler) v += r.Legitimacy / 5 - 6.0 * r.Terms;   // an incumbent's record
            if (id == r.Endorsed && id != r.Ruler) v += 6;            // a sitting ruler's pick
            return v;
        }
        // ── generation: a founded realm gets its dynasty, ruler, family, and council. Old saves get them
        //    lazily — so every save that has realms has people in them. ──
        public void EnsureRealms(ulong seed)
        {
            if (HasRealms) return;
            var cs = Court;
            // Regeneration wipes every character, so any ids held elsewhere become invalid.
            cs.Realms.Clear(); cs.Characters.Clear();
            for (int i = 0; i < World.Countries.Count; i++)
            {
                // Each country's draws come from its own seed, so the order of generation does not
                // change the results.
                var rng = new DeterministicRandom(DeterministicRandom.Combine(seed, 91, (ulong)i));
                var name = World.Countries[i].Name ?? "";
                // A country named a republic or a kingdom keeps that government; the rest draw theirs.
                double r = rng.NextDouble();
                // The draws map to 0-2 as 30%, 35%, 20%, and 15% to 3. The enum values are cast
                // straight from these integers.
                var gov = (Government)(name.Contains("Республика") ? 1 : name.Contains("Королевство") ? 0 : r < 0.30 ? 0 : r < 0.65 ? 1 : r < 0.85 ? 2 : 3);
                cs.Realms.Add(new Realm());
                FoundRealm(new CountryId(i), gov, rng, null, null, false);
            }
            RefreshRulerOpinions();
        }

        private string FreeDynasty(DeterministicRandom rng)
        {
            // Up to 200 tries for an unused dynasty. After that a used one is accepted.
            for (int guard = 0; guard < 200; guard++)
            {
                string d = RealmRules.Dynasties[rng.Range(0, RealmRules.Dynasties.Length)];
                bool used = false;
                foreach (var ch in Court.Characters) if (ch.Dynasty == d) { used = true; break; }
                if (!used) return d;
            }
            return RealmRules.Dynasties[rng.Range(0, RealmRules.Dynasties.Length)];
        }
        private Character NewCharacter(CountryId country, bool female, double ageYears, string dynasty, DeterministicRandom rng, int focus = -1)
        {
            var ch = new Character
            {
                Id = Court.Characters.Count, Female = female, Dynasty = dynasty, Country = country,
                Origin = country, BirthTick = Tick - (long)(ageYears * 87600) - rng.Range(0, 87600),
                Name = female ? RealmRules.FemaleNames[rng.Range(0, RealmRules.FemaleNames.Length)] : RealmRules.MaleNames[rng.Range(0, RealmRules.MaleNames.Length)],
            };
            for (int i = 0; i < 5; i++) ch.Skills[i] = (int)rng.Range(3, 12);
            if (focus >= 0) ch.Skills[focus] += 5; else ch.Skills[(int)rng.Range(0, 5)] += 3;
            var want = rng.Range(2, 4);
            // The guard caps attempts at 40, so a character may end up with fewer traits than the
            // target. Genius and Dull are rerolled 70% of the time, which makes them rare.
            for (int guard = 0; ch.Traits.Count < want && guard < 40; guard++)
            {
                var t = (Trait)(int)rng.Range(0, 18);
                if ((t == Trait.Genius || t == Trait.Dull) && rng.NextDouble() < 0.7) continue;
                bool clash = false; foreach (var have in ch.Traits) if (have == t || RealmRules.Opposite(have, t)) { clash = true; break; }
                if (!clash) ch.Traits.Add(t);
            }
            Court.Characters.Add(ch);
            return ch;
        }
        private void FoundRealm(CountryId c, Government g, DeterministicRandom rng, string rulerName, string dynastyName, bool rulerFemale)
        {
            var r = Court.Realms[c.Value];
            r.Government = g; r.Court.Clear();
            // A council seat of -1 means it is empty. FillCouncil at the end fills them.
            for (int i = 0; i < r.Council.Length; i++) r.Council[i] = -1;
            string dyn = string.IsNullOrEmpty(dynastyName) ? FreeDynasty(rng) : dynastyName;
            bool female = rulerName != null ? rulerFemale : rng.NextDouble() < (g == Government.Monarchy ? 0.2 : 0.3);
            var ruler = NewCharacter(c, female, rng.Range(32, 62), dyn, rng);
            if (!string.IsNullOrEmpty(rulerName)) ruler.Name = rulerName;
            for (int i = 0; i < 5; i++) ruler.Skills[i] += 2;   // a founder has made his mark
            r.Ruler = ruler.Id; r.Court.Add(ruler.Id);
            double rulerAge = AgeOf(ruler);
            if (rng.NextDouble() < 0.85)
            {
                // The spouse is at least 22, and from 9 years younger to 3 older than the ruler.
                var spouse = NewCharacter(c, !female, System.Math.Max(22, rulerAge + rng.Range(-9, 4)), FreeDynasty(rng), rng);
                spouse.Spouse = ruler.Id; ruler.Spouse = spouse.Id; r.Court.Add(spouse.Id);
                double maxChildAge = System.Math.Min(rulerAge, AgeOf(spouse));
                int kids = (int)rng.Range(g == Government.Monarchy ? 1 : 0, g == Government.Monarchy ? 5 : 4);   // a royal house always has at least one child
                for (int i = 0; i < kids; i++)
                {
                    // Parents must be at least 20 years older than any child. The loop stops if
                    // the younger parent is not old enough for that.
                    if (maxChildAge - 19 <= 1) break;
                    var kid = NewCharacter(c, rng.NextDouble() < 0.5, rng.Range(0, maxChildAge - 19), dyn, rng);
                    kid.Father = female ? spouse.Id : ruler.Id; kid.Mother = female ? ruler.Id : spouse.Id;
                    r.Court.Add(kid.Id);
                }
            }
            int extras = g == Government.Monarchy ? 5 : 5;
            for (int i = 0; i < extras; i++)
            {
                var x = NewCharacter(c, rng.NextDouble() < 0.3, rng.Range(28, 60), FreeDynasty(rng), rng, i < 4 ? i : (int)rng.Range(0, 5));
                r.Court.Add(x.Id);
            }
            r.Legitimacy = System.Math.Round(rng.Range(55.0, 75.0));
            r.Stability = System.Math.Round(rng.Range(55.0, 70.0));
            r.RulerSince = Tick - rng.Range(1, 12) * 87600;
            r.NextElection = Tick + rng.Range(1, 5) * 87600L;
            r.Terms = g == Government.Republic ? (int)rng.Range(0, 2) : 0;
            r.DesignatedHeir = -1; r.Endorsed = -1; r.RulersSoFar = 1;
            FillCouncil(c);
        }

        /// <summary>Found a country's realm just as you say: government, ruler's name, dynasty.</summary>
        public void CustomizeRealm(CountryId c, Government g, string rulerName, string dynasty, bool female, ulong seed)
        {
            if (!HasRealms) EnsureRealms(seed);
            var r = RealmOf(c);
            if (r == null) return;
            // The old court is killed off, not deleted, so character ids stay stable. Clearing the
            // dynasty frees the name for FreeDynasty.
            foreach (int id in r.Court) { var x = Person(id); if (x != null) { x.Alive = false; x.DeathTick = Tick; x.Dynasty = ""; } }
            FoundRealm(c, g, new DeterministicRandom(DeterministicRandom.Combine(seed, 92, (ulong)c.Value)),
                string.IsNullOrWhiteSpace(rulerName) ? null : rulerName.Trim(), string.IsNullOrWhiteSpace(dynasty) ? null : dynasty.Trim(), female);
            RefreshRulerOpinions();
        }
        // ── empty or lapsed council seats go to the most skilled adult courtier not already seated ──
        public void FillCouncil(CountryId c)
        {
            // The fallback reaches realms during founding, before HasRealms holds.
            var r = RealmOf(c) ?? (ValidCountry(c) && c.Value < Court.Realms.Count ? Court.Realms[c.Value] : null);
            if (r == null) return;
            for (int i = 0; i < r.Council.Length; i++)
            {
                var ch = Person(r.Council[i]);
                if (ch == null || !ch.Alive || !r.Court.Contains(ch.Id) || ch.Id == r.Ruler)
                {
                    var pick = RealmRules.PostSkill((CouncilPost)i);
                    int best = -1, bestV = -1;
                    foreach (int id in r.Court)
                    {
                        var x = Person(id);
                        // IndexOf excludes anyone already seated, so one person never fills two
                        // chairs.
                        if (x == null || !x.Alive || id == r.Ruler || AgeOf(x) < 16 || System.Array.IndexOf(r.Council, id) >= 0) continue;
                        int v = SkillOf(x, pick);
                        if (v > bestV) { bestV = v; best = id; }
                    }
                    r.Council[i] = best;
                }
            }
        }
        public bool Appoint(CountryId c, CouncilPost post, int id)
        {
            var r = RealmOf(c); if (r == null) return false;
            if (id < 0) { r.Council[(int)post] = -1; return true; }
            if (!InCourt(c, id) || id == r.Ruler || !IsAdult(Person(id))) return false;
            for (int i = 0; i < r.Council.Length; i++) if (r.Council[i] == id) r.Council[i] = -1;   // one chair each
            r.Council[(int)post] = id;
            return true;
        }

        // ── the heir ──
        public HeirResult CanDesignateHeir(CountryId c, int id)
        {
            var r = RealmOf(c); if (r == null) return HeirResult.NoRealm;
            if (r.Government == Government.Republic || r.Government == Government.Oligarchy) return HeirResult.NotAllowed;
            if (id < 0) return HeirResult.Ok;                     // clearing the choice is always allowed
            if (!InCourt(c, id) || id == r.Ruler) return HeirResult.NotInCourt;
            var ch = Person(id); var ruler = Person(r.Ruler);
            if (r.Government == Government.Monarchy)
            {
                // Only in a monarchy is a child allowed as designated heir; the other governments
                // require an adult.
                if (ruler == null || ch.Dynasty != ruler.Dynasty || id == ruler.Spouse) return HeirResult.NotAllowed;   // heir must be in blood (not the spouse)
            }
            else if (!IsAdult(ch)) return HeirResult.TooYoung;
            return HeirResult.Ok;
        }
        /// <summary>Names the heir. A monarch passing over the blood heir loses legitimacy; clearing the choice costs nothing.</summary>
        public HeirResult DesignateHeir(CountryId c, int id)
        {
            var res = CanDesignateHeir(c, id); if (res != HeirResult.Ok) return res;
            var r = RealmOf(c);
            if (r.DesignatedHeir == id) return HeirResult.Ok;                // no change, no shift
            // a monarch naming someone other than the blood heir (and other than the one already named) unsettles the realm;
            // naming who the blood law already picks is accepted in silence
            int prev = r.DesignatedHeir; r.DesignatedHeir = -1; int blood = HeirOf(c); r.DesignatedHeir = id;
            if (r.Government == Government.Monarchy && id >= 0 && id != blood && id != prev)
                r.Legitimacy = System.Math.Max(0, r.Legitimacy - 10);
            return HeirResult.Ok;
        }
        /// <summary>A republic's ruler backs one of the election candidates; a negative id withdraws the backing.</summary>
        public bool Endorse(CountryId c, int id)
        {
            var r = RealmOf(c); if (r == null || r.Government != Government.Republic) return false;
            if (id >= 0 && !ElectionCandidates(c).Contains(id)) return false;
            r.Endorsed = id; return true;
        }
        // ── addressing the nation: money for legitimacy and stability, on a cooldown. ──
        public bool CanAddressNation(CountryId c)
        {
            var r = RealmOf(c);
            return r != null && Tick >= r.AddressCooldownUntil && Economy(c).Money >= RealmRules.AddressCost;
        }
        public bool AddressNation(CountryId c)
        {
            if (!CanAddressNation(c)) return false;
            var r = RealmOf(c); Economy(c).Money -= RealmRules.AddressCost;
            r.Legitimacy = System.Math.Min(RealmRules.LegitimacyCap(r.Government), r.Legitimacy + RealmRules.AddressLegitimacy);
            r.Stability = System.Math.Min(100, r.Stability + 3);
            // 43200 ticks is 180 days at 240 ticks a day.
            r.AddressCooldownUntil = Tick + 43200;
            return true;
        }

        // ── the Reform decree: a hard lever with a hard cooldown ──
        public ReformResult CanReform(CountryId c, Government g)
        {
            var r = RealmOf(c); if (r == null) return ReformResult.NoRealm;
            if (r.Government == g) return ReformResult.Same;
            if (Tick < r.ReformCooldownUntil) return ReformResult.Cooldown;
            // Reform is refused while at war with anyone.
            for (int i = 0; i < World.Countries.Count; i++) if (Diplomacy.AtWar(c, new CountryId(i))) return ReformResult.AtWar;
            return ReformResult.Ok;
        }
    }
}
