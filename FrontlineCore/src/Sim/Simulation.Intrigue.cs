/*
 * Diplomacy and intrigue for the simulation, kept mostly in the shared Court lists (pacts,
 * opinions, claims, spy networks, schemes, secrets, hooks) and in Diplomacy. Offers from one
 * country to another go through Offer, which answers at once for an AI target or queues a proposal
 * for a human one; AnswerExtended later settles those queued proposals. Each Sign method re-checks
 * its preconditions before writing a pact, so the immediate and the queued paths end in the same
 * place. IntriguePass runs periodically: it expires opinions, pacts and claims, dissolves pacts
 * broken by war, grows or decays networks and resolves due schemes. ApplyRealmRates scales economy
 * fields in place, so each call compounds on whatever values those fields already hold.
 */
using System;
using System.Collections.Generic;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // Diplomacy and intrigue: pacts, tribute, marriage, spy networks, plots and secrets.
    public sealed partial class Simulation
    {
        // ----- defensive guarantees -----------------------------------------

        public ActionResult Guarantee(CountryId from, CountryId to)
        {
            // Validation is left to CanGuarantee. On success the pact records the guarantor as A
            // and the protected country as B, and CallGuarantors relies on that orientation.
            var state = CanGuarantee(from, to);
            if (state != ActionResult.Ok) return state;
            Court.Pacts.Add(new Pact { Kind = PactKind.Guarantee, A = from, B = to, SinceTick = Tick });
            SetOpinion(from, to, OpinionKind.Guarantee, 15d, 0);
            EmitD(SimEventType.GuaranteeGiven, from, to);
            return ActionResult.Ok;
        }

        public bool RevokeGuarantee(CountryId from, CountryId to, bool broken = false)
        {
            var p = FindPact(PactKind.Guarantee, from, to);
            if (p == null) return false;
            Court.Pacts.Remove(p);
            // The Guarantee opinion is kept while a guarantee still runs the other way, so when
            // one side of a mutual guarantee revokes, the shared opinion survives.
            if (!Guarantees(to, from)) RemoveOpinion(from, to, OpinionKind.Guarantee);
            // A broken guarantee doubles the relation penalty, -20 instead of -10, and the event's
            // extra argument carries 1 or 0 to mark which it was.
            Diplomacy.AddRelation(from, to, broken ? -20d : -10d);
            EmitD(SimEventType.GuaranteeBroken, from, to, broken ? 1 : 0);
            return true;
        }

        void CallGuarantors(CountryId attacker, CountryId victim)
        {
            // Iterates over a copy because RevokeGuarantee removes pacts from Court.Pacts, and a
            // List throws if it is modified during enumeration.
            foreach (var p in new List<Pact>(Court.Pacts))
            {
                if (p.Kind != PactKind.Guarantee || p.B != victim) continue;
                var c = p.A;
                // Guarantors who are the attacker, are already at war with it, or are allied to
                // the victim are skipped.
                if (c == attacker || Diplomacy.AtWar(c, attacker) || Diplomacy.Allied(c, victim)) continue;
                // A guarantor bound to the attacker by alliance or an active non-aggression pact
                // cannot honour the guarantee, so it is revoked as broken. Humans receive a
                // CallToArms proposal naming the attacker, an AI joins the war when its relation
                // with the victim is at least 0, and otherwise it also breaks the guarantee.
                if (Diplomacy.Allied(c, attacker) || Tick < Diplomacy.NonAggressionUntil(c, attacker))
                    RevokeGuarantee(c, victim, true);
                else if (IsHuman(c))
                    AddProposal(ProposalKind.CallToArms, victim, c, null, attacker, CallToArmsLifeDays);
                else if (Diplomacy.Relation(c, victim) >= 0)
                    JoinWar(c, attacker);
                else
                    RevokeGuarantee(c, victim, true);
            }
        }

        // ----- embargoes -----------------------------------------------------

        public ActionResult CanEmbargo(CountryId from, CountryId to)
        {
            // An embargo is refused against oneself, against an ally, or when the same embargo
            // from the same side already exists.
            if (!ValidCountry(from) || !ValidCountry(to) || from == to) return ActionResult.NotPossible;
            if (HasEmbargo(from, to) || Diplomacy.Allied(from, to)) return ActionResult.NotPossible;
            return ActionResult.Ok;
        }

        public ActionResult Embargo(CountryId from, CountryId to)
        {
            var state = CanEmbargo(from, to);
            if (state != ActionResult.Ok) return state;
            // An existing trade agreement is cancelled first, which also costs -10 relation and
            // raises its own cancellation event before the embargo event.
            if (HasTradeAgreement(from, to)) CancelTradeAgreement(from, to);
            Court.Pacts.Add(new Pact { Kind = PactKind.Embargo, A = from, B = to, SinceTick = Tick });
            SetOpinion(from, to, OpinionKind.Embargo, -25d, 0);
            EmitD(SimEventType.EmbargoStarted, from, to);
            return ActionResult.Ok;
        }

        public bool LiftEmbargo(CountryId from, CountryId to)
        {
            var p = FindPact(PactKind.Embargo, from, to);
            if (p == null) return false;
            Court.Pacts.Remove(p);
            // As with guarantees, the opinion stays while an embargo runs in the opposite
            // direction.
            if (!HasEmbargo(to, from)) RemoveOpinion(from, to, OpinionKind.Embargo);
            EmitD(SimEventType.EmbargoLifted, from, to);
            return true;
        }

        // Shared shape of the questions the offering side can ask: the AI answers at once, a
        // player goes to an inbox, and a hook can buy an answer.
        PactAnswer Offer(ProposalKind kind, CountryId from, CountryId to, bool useHook, int arg1, int arg2,
            Action sign, Action refused = null)
        {
            // For a human target, a proposal is created only when none of the same kind from the
            // same sender is open, so repeated offers do not stack. Pending is returned either
            // way. Arg1 and Arg2 travel with the proposal; marriage uses them for the two persons.
            if (IsHuman(to))
            {
                if (FindProposal(kind, from, to) == null)
                {
                    var proposal = AddProposal(kind, from, to, null, CountryId.None, ProposalLifeDays);
                    proposal.Arg1 = arg1; proposal.Arg2 = arg2;
                }
                return PactAnswer.Pending;
            }
            // Because of short-circuiting, SpendHook is only reached when WouldAccept says no.
            if (WouldAccept(kind, from, to) || SpendHook(useHook, from, to))
            {
                sign();
                return PactAnswer.Accepted;
            }
            // The refusal callback runs only for an AI rejection. A human refusal reaches
            // RefuseTribute through AnswerExtended instead.
            refused?.Invoke();
            return PactAnswer.Rejected;
        }

        // ----- pacts ---------------------------------------------------------

        public bool CanOfferTradeAgreement(CountryId from, CountryId to)
            => Peaceful(from, to) && !HasTradeAgreement(from, to) && !EmbargoBetween(from, to);

        /// <summary>
        /// Requires peace, no existing agreement, and no embargo between the two in either
        /// direction, as EmbargoBetween decides.
        /// </summary>
        public PactAnswer ProposeTradeAgreement(CountryId from, CountryId to, bool useHook = false)
        {
            if (!CanOfferTradeAgreement(from, to)) return PactAnswer.NotPossible;
            return Offer(ProposalKind.TradeAgreement, from, to, useHook, 0, 0,
                () => SignTradeAgreement(from, to));
        }

        void SignTradeAgreement(CountryId a, CountryId b)
        {
            // Re-checked so that signing never duplicates an agreement or crosses an embargo,
            // whether it is reached directly or from an accepted proposal.
            if (!CanOfferTradeAgreement(a, b)) return;
            Court.Pacts.Add(new Pact { Kind = PactKind.TradeAgreement, A = a, B = b, SinceTick = Tick });
            SetOpinion(a, b, OpinionKind.TradeAgreement, 10d, 0);
            EmitD(SimEventType.TradeAgreementSigned, a, b);
        }

        public bool CancelTradeAgreement(CountryId a, CountryId b)
        {
            var p = FindPact(PactKind.TradeAgreement, a, b);
            if (p == null) return false;
            Court.Pacts.Remove(p);
            RemoveOpinion(a, b, OpinionKind.TradeAgreement);
            Diplomacy.AddRelation(a, b, -10);
            EmitD(SimEventType.TradeAgreementCancelled, a, b);
            return true;
        }

        public bool CanOfferNonAggression(CountryId from, CountryId to)
            => Peaceful(from, to) && Tick >= Diplomacy.NonAggressionUntil(from, to);

        public PactAnswer ProposeNonAggression(CountryId from, CountryId to, bool useHook = false)
        {
            if (!CanOfferNonAggression(from, to)) return PactAnswer.NotPossible;
            return Offer(ProposalKind.NonAggression, from, to, useHook, 0, 0,
                () => SignNonAggression(from, to));
        }

        void SignNonAggression(CountryId a, CountryId b)
        {
            if (!CanOfferNonAggression(a, b)) return;
            // The pact lasts 730 days, counted in ticks. CanOfferNonAggression blocks a new offer
            // until that tick has passed, so renewal is only possible after expiry.
            Diplomacy.SetNonAggression(a, b, Tick + TicksPerDay * 730);
            Diplomacy.AddRelation(a, b, 5d);
            EmitD(SimEventType.NonAggressionSigned, a, b);
        }

        public bool CanDemandTribute(CountryId from, CountryId to)
        {
            // Tribute may not be demanded between allies, or while a tribute already flows either
            // way between the pair.
            if (!Peaceful(from, to) || Diplomacy.Allied(from, to)
                || TributeTo(from, to) != null || TributeTo(to, from) != null) return false;
            // A RefusedDemand opinion held by this demander blocks another demand until it
            // expires. The A check keeps a refusal recorded in the other direction from blocking
            // this one.
            var refused = FindOpinion(from, to, OpinionKind.RefusedDemand);
            return refused == null || refused.A != from;
        }

        public PactAnswer DemandTribute(CountryId from, CountryId to, bool useHook = false)
        {
            if (!CanDemandTribute(from, to)) return PactAnswer.NotPossible;
            return Offer(ProposalKind.Tribute, from, to, useHook, 0, 0,
                () => SignTribute(from, to), () => RefuseTribute(from, to));
        }

        void SignTribute(CountryId receiver, CountryId payer)
        {
            if (TributeTo(receiver, payer) != null) return;
            var eco = Economy(payer);
            // The payer owes 15% of its tax plus factory income per day, at least 1. For example,
            // 40 tax and 20 factory income give 0.15 × 60 = 9 per day, fixed for the whole pact.
            double amount = Math.Max(1, 0.15 * (eco.TaxIncome + eco.FactoryIncome));
            Court.Pacts.Add(new Pact
            {
                Kind = PactKind.Tribute, A = receiver, B = payer,
                SinceTick = Tick, UntilTick = Tick + TicksPerDay * 365, AmountPerDay = amount
            });
            // The -30 opinion runs 365 days, the same span as the tribute pact it accompanies.
            SetOpinion(receiver, payer, OpinionKind.Tribute, -30d, 365);
            EmitD(SimEventType.TributeAgreed, receiver, payer, 0, amount);
        }

        void RefuseTribute(CountryId demander, CountryId refuser)
        {
            SetOpinion(demander, refuser, OpinionKind.RefusedDemand, -15d, 365);
            // Refusing hands the demander a claim on the refuser, on top of the year-long
            // RefusedDemand opinion.
            GrantClaim(demander, refuser);
            EmitD(SimEventType.TributeRefused, demander, refuser);
        }

        public bool CanOfferMarriage(CountryId from, int own, CountryId to, int theirs)
        {
            var realm = RealmOf(from);
            var other = RealmOf(to);
            if (realm == null || other == null || !Peaceful(from, to)) return false;
            // Both persons must belong to their own country's court. The other side's ruler cannot
            // be offered, while the proposer's own ruler can.
            if (!InCourt(from, own) || !InCourt(to, theirs) || theirs == other.Ruler) return false;
            return CanMarry(Person(own), Person(theirs));
        }

        public PactAnswer ProposeMarriage(CountryId from, int own, CountryId to, int theirs, bool useHook = false)
        {
            if (!CanOfferMarriage(from, own, to, theirs)) return PactAnswer.NotPossible;
            return Offer(ProposalKind.Marriage, from, to, useHook, own, theirs,
                () => SignMarriage(from, own, to, theirs));
        }

        void SignMarriage(CountryId from, int own, CountryId to, int theirs)
        {
            // Re-checked because an accepted proposal may arrive after the persons or the peace
            // have changed.
            if (!CanOfferMarriage(from, own, to, theirs)) return;
            Wed(Person(own), Person(theirs), from);
            SetOpinion(from, to, OpinionKind.Marriage, 20d, 0);
            EmitD(SimEventType.MarriageArranged, from, to, own, theirs);
        }

        // Answers a proposal that includes an attached one. Returns true if handled there.
        bool AnswerExtended(Proposal p, bool accept, out bool result)
        {
            // Returns true when the proposal kind is settled here. result is true only when a pact
            // was signed or the blackmail was paid.
            result = false;
            switch (p.Kind)
            {
                case ProposalKind.TradeAgreement:
                    if (accept && CanOfferTradeAgreement(p.From, p.To)) { SignTradeAgreement(p.From, p.To); result = true; }
                    return true;
                case ProposalKind.NonAggression:
                    if (accept && CanOfferNonAggression(p.From, p.To)) { SignNonAggression(p.From, p.To); result = true; }
                    return true;
                case ProposalKind.Marriage:
                    if (accept && CanOfferMarriage(p.From, p.Arg1, p.To, p.Arg2)) { SignMarriage(p.From, p.Arg1, p.To, p.Arg2); result = true; }
                    return true;
                case ProposalKind.Tribute:
                    // An accepted tribute is signed only while the two are still at peace; a
                    // decline, or an acceptance during war, is treated as a refusal and grants the
                    // demander a claim.
                    if (accept && Peaceful(p.From, p.To)) { SignTribute(p.From, p.To); result = true; }
                    else RefuseTribute(p.From, p.To);
                    return true;
                case ProposalKind.Blackmail:
                    // A secret that is already gone leaves nothing to settle. Demanded is cleared
                    // before either outcome is applied.
                    var secret = FindSecret(p.Arg1);
                    if (secret == null) return true;
                    secret.Demanded = false;
                    // The amount was fixed when the demand was made. A target that accepts but
                    // lacks that much money ends up with the secret exposed, as if it had refused.
                    if (accept && Economy(p.To).Money >= p.Amount) { PayBlackmail(secret, p.Amount); result = true; }
                    else ExposeSecret(secret.Holder, secret.Id);
                    return true;
            }
            return false;
        }

        // ----- the shadow game ----------------------------------------------

        public SpyNetwork NetworkOf(CountryId owner, CountryId target)
        {
            // Linear scan. SetSpyFunding only creates a network when none is found, so each owner
            // and target pair has at most one.
            foreach (var n in Court.Networks)
                if (n.Owner == owner && n.Target == target) return n;
            return null;
        }

        public double NetworkLevel(CountryId owner, CountryId target)
            => NetworkOf(owner, target)?.Level ?? 0;

        public int SpyFunding(CountryId owner, CountryId target)
            => NetworkOf(owner, target)?.Funding ?? 0;

        public void SetSpyFunding(CountryId owner, CountryId target, int level)
        {
            if (!ValidCountry(owner) || !ValidCountry(target) || owner == target) return;
            var net = NetworkOf(owner, target);
            if (net == null)
            {
                // Zero or negative funding never creates a network.
                if (level <= 0) return;
                net = new SpyNetwork { Owner = owner, Target = target };
                Court.Networks.Add(net);
            }
            // Funding is clamped to 0 to 2 because it indexes IntrigueRules.FundingPerDay. A
            // network left at 0 stays until IntriguePass sees its level reach 0.
            net.Funding = Math.Max(0, Math.Min(2, level));
        }

        public int CounterIntel(CountryId c)
        {
            var r = RealmOf(c);
            return r?.CounterIntel ?? 0;
        }

        public void SetCounterIntel(CountryId c, int level)
        {
            var r = RealmOf(c);
            // Clamped to 0 to 2 because the level indexes IntrigueRules.CounterIntelPerDay in
            // IntrigueUpkeep.
            if (r != null) r.CounterIntel = Math.Max(0, Math.Min(2, level));
        }

        // Everything the court is spending, already reflected in the ledger.
        public double IntrigueUpkeep(CountryId c)
        {
            // Counter-intelligence cost plus the funding cost of every network this country owns,
            // including networks funded at level 0.
            double total = IntrigueRules.CounterIntelPerDay[CounterIntel(c)];
            foreach (var n in Court.Networks)
                if (n.Owner == c) total += IntrigueRules.FundingPerDay[n.Funding];
            return total;
        }

        public double NetworkGrowth(CountryId owner, CountryId target, int funding)
        {
            // An unfunded network loses 0.3 per pass.
            if (funding <= 0) return -0.3;
            // Owner intrigue skill above 12 adds 10% per point, each target counter-intel level
            // subtracts 0.4, and each point of target skill above 12 subtracts 0.05. Funding 2,
            // owner skill 15, counter 1 and target skill 14 give 2.6 - 0.4 - 0.1 = 2.1.
            double g = funding * (1 + 0.1 * (RealmSkill(owner, Skill.Intrigue) - 12))
                - 0.4 * CounterIntel(target)
                - 0.05 * (RealmSkill(target, Skill.Intrigue) - 12);
            // A funded network always grows by at least 0.2 and by at most 4 per pass.
            return Math.Max(0.2, Math.Min(4, g));
        }

        public double SchemeChance(CountryId owner, CountryId target, SchemeKind kind)
        {
            // Base 40, plus 0.6 per network point above the kind's requirement, plus 2.5 per skill
            // point of lead, minus 10 per counter-intel level. Network 70 against a requirement of
            // 40, skills 14 against 10, and counter 2 give 40 + 18 + 10 - 20 = 48, then clamped to
            // 5 to 95.
            double c = 40
                + (NetworkLevel(owner, target) - IntrigueRules.RequiredNetwork[(int)kind]) * 0.6
                + (RealmSkill(owner, Skill.Intrigue) - RealmSkill(target, Skill.Intrigue)) * 2.5
                - 10 * CounterIntel(target);
            return Math.Max(5, Math.Min(95, c));
        }

        public Scheme SchemeAgainst(CountryId owner, CountryId target)
        {
            // CanStartScheme refuses a second scheme against the same target, so at most one is
            // found.
            foreach (var s in Court.Schemes)
                if (s.Owner == owner && s.Target == target) return s;
            return null;
        }

        // A structure that would hurt if it were burned: refineries and power first.
        Building SabotageTarget(CountryId target)
        {
            // Types are tried in this order; within a type, the first completed and intact
            // building in _buildings wins.
            var prefer = new[] { BuildingType.Refinery, BuildingType.PowerPlant, BuildingType.Factory,
                                 BuildingType.Airfield, BuildingType.SamLong, BuildingType.Radar,
                                 BuildingType.Base };
            foreach (var type in prefer)
                foreach (var b in _buildings)
                    if (b.Owner == target && b.Type == type && b.Completed && !b.Destroyed) return b;
            return null;
        }

        // Why a scheme cannot be started right now.
        public SchemeStart CanStartScheme(CountryId owner, CountryId target, SchemeKind kind)
        {
            // The order of the checks decides which reason is reported when several apply; the
            // money check comes last.
            if (!HasRealms) return SchemeStart.NoRealm;
            if (owner == target || !ValidCountry(owner) || !ValidCountry(target)) return SchemeStart.Self;
            if (SchemeAgainst(owner, target) != null) return SchemeStart.Busy;

            int running = 0;
            foreach (var s in Court.Schemes) if (s.Owner == owner) running++;
            // An owner may run at most three schemes at once across all targets.
            if (running >= 3) return SchemeStart.AtLimit;

            if (NetworkLevel(owner, target) < IntrigueRules.RequiredNetwork[(int)kind])
                return SchemeStart.WeakNetwork;
            // A coup can only be supported while the target's stability is below 45.
            if (kind == SchemeKind.SupportCoup && RealmOf(target).Stability >= 45)
                return SchemeStart.NotPossible;
            if (kind == SchemeKind.Sabotage && SabotageTarget(target) == null)
                return SchemeStart.NotPossible;
            // Fabricating needs peace status and no claim already held on the target.
            if (kind == SchemeKind.FabricateClaim && (HasClaim(owner, target)
                || Diplomacy.Status(owner, target) != PairStatus.Peace))
                return SchemeStart.NotPossible;
            if (kind == SchemeKind.Assassinate && RulerOf(target) == null) return SchemeStart.NotPossible;

            return Economy(owner).Money >= IntrigueRules.Cost[(int)kind] ? SchemeStart.Ok : SchemeStart.NoMoney;
        }

        public SchemeStart StartScheme(CountryId owner, CountryId target, SchemeKind kind)
        {
            var reason = CanStartScheme(owner, target, kind);
            if (reason != SchemeStart.Ok) return reason;
            // The cost is paid at the start. CancelScheme returns nothing, so a cancelled scheme's
            // cost is lost.
            Economy(owner).Money -= IntrigueRules.Cost[(int)kind];
            Court.Schemes.Add(new Scheme
            {
                Id = Court.NextId++, Owner = owner, Target = target, Kind = kind,
                StartTick = Tick, EndTick = Tick + IntrigueRules.Days[(int)kind] * TicksPerDay
            });
            return SchemeStart.Ok;
        }

        /// <summary>
        /// Returns false when no scheme has that id.
        /// </summary>
        public bool CancelScheme(int id) => Court.Schemes.RemoveAll(s => s.Id == id) > 0;

        void ResolveScheme(Scheme s)
        {
            var owner = s.Owner;
            var target = s.Target;
            var net = NetworkOf(owner, target);
            // Every random draw for this resolution comes from a RealmRoll built from the scheme
            // id.
            var roll = RealmRoll(s.Id, 71);
            // The chance is computed at resolution time, so changes in network level, skills and
            // counter-intel while the scheme runs all count.
            double chance = SchemeChance(owner, target, s.Kind);
            int counter = CounterIntel(target);
            bool grave = s.Kind == SchemeKind.Assassinate || s.Kind == SchemeKind.SupportCoup;

            if (roll.NextDouble() * 100 >= chance)
            {
                // On failure, the chance of being caught is 40% plus 15 points per counter-intel
                // level. A caught plot costs the network 40 level, an uncaught one 10, never going
                // below 0.
                bool caught = roll.NextDouble() * 100 < 40 + 15 * counter;
                if (net != null) net.Level = Math.Max(0, net.Level - (caught ? 40 : 10));
                if (caught)
                {
                    // Assassination and coup plots multiply the exposure penalty by 1.7, giving
                    // -51, and the target always gains a claim on the owner.
                    SetOpinion(owner, target, OpinionKind.SpyExposed, -30d * (grave ? 1.7 : 1), 730);
                    GrantClaim(target, owner);
                    EmitD(SimEventType.SpyExposed, target, owner, (int)s.Kind);
                }
                else EmitD(SimEventType.SchemeFailed, owner, target, (int)s.Kind);
                return;
            }

            double amount = 0;
            var building = BuildingId.None;
            var realm = RealmOf(target);
            switch (s.Kind)
            {
                case SchemeKind.StealFunds:
                    // Takes 12% of the target's money, capped at 80 and never negative: 500 yields
                    // 60, while 1000 yields 80.
                    amount = Math.Max(0, Math.Min(80, Economy(target).Money * 0.12));
                    Economy(target).Money -= amount;
                    Economy(owner).Money += amount;
                    break;
                case SchemeKind.Sabotage:
                    var b = SabotageTarget(target);
                    // Health drops by 0.6, and a building left at 0.05 or less is marked
                    // destroyed; a building at 0.65 or lower is therefore destroyed outright.
                    if (b != null) { b.Health = Math.Max(0, b.Health - 0.6); if (b.Health <= 0.05) b.Destroyed = true; building = b.Id; }
                    break;
                case SchemeKind.DigSecret:
                    // The secret concerns the target's ruler, and its id travels to the event in
                    // amount.
                    var secret = new Secret { Id = Court.NextId++, Holder = owner, Target = target, Character = realm.Ruler,
                        Kind = (SecretKind)(int)roll.Range(0, 4), FoundTick = Tick };
                    Court.Secrets.Add(secret);
                    amount = secret.Id;
                    break;
                case SchemeKind.InciteUnrest:
                    realm.Stability = Math.Max(0, realm.Stability - 20);
                    realm.Legitimacy = Math.Max(0, realm.Legitimacy - 5);
                    break;
                case SchemeKind.FabricateClaim:
                    GrantClaim(owner, target);
                    break;
                case SchemeKind.Assassinate:
                    // The event's amount carries the killed ruler's character id.
                    amount = realm.Ruler;
                    KillCharacter(realm.Ruler, DeathCause.Assassinated);
                    break;
                default:
                    // Every kind not listed above, SupportCoup included, ends in Coup with the
                    // owner as the backer.
                    Coup(target, owner);
                    break;
            }
            EmitD(SimEventType.SchemeSucceeded, owner, target, (int)s.Kind, amount, building);

            // Dug secrets and fabricated claims are never traced back to their owner.
            if (s.Kind == SchemeKind.DigSecret || s.Kind == SchemeKind.FabricateClaim) return;

            // Tracing chance is 25% plus 15 points per counter-intel level, minus 2 per point of
            // the owner's skill lead. Counter 1 and a lead of 5 give 25 + 15 - 10 = 30%.
            bool traced = roll.NextDouble() * 100 < 25 + 15 * counter
                - 2d * (RealmSkill(owner, Skill.Intrigue) - RealmSkill(target, Skill.Intrigue));
            // An untraced coup leaves the owner with a +40 CoupBacked opinion toward the target,
            // whereas a traced one falls through to the penalty.
            if (s.Kind == SchemeKind.SupportCoup && !traced)
            {
                SetOpinion(owner, target, OpinionKind.CoupBacked, 40d, 730);
                return;
            }
            if (!traced) return;
            // Grave plots multiply the traced penalty by 2.5, giving -50, and hand the target a
            // claim.
            SetOpinion(owner, target, OpinionKind.PlotTraced, -20d * (grave ? 2.5 : 1), 730);
            if (grave) GrantClaim(target, owner);
            EmitD(SimEventType.PlotTraced, target, owner, (int)s.Kind);
        }

        Secret FindSecret(int id)
        {
            foreach (var s in Court.Secrets) if (s.Id == id) return s;
            return null;
        }

        public double BlackmailDemand(int secretId)
        {
            var s = FindSecret(secretId);
            // The demand is 25% of the target's money, rounded and clamped to 20 to 80. For
            // example, 200 gives 50 and 40 gives 20; a missing secret gives 0.
            return s == null ? 0 : Math.Max(20,
                Math.Min(80, Math.Round(Economy(s.Target).Money * 0.25)));
        }

        void PayBlackmail(Secret s, double amount)
        {
            // No funds check is made here, so callers must compare the target's money first.
            Economy(s.Target).Money -= amount;
            Economy(s.Holder).Money += amount;
            SetOpinion(s.Holder, s.Target, OpinionKind.Blackmail, -25d, 730);
            EmitD(SimEventType.Blackmailed, s.Holder, s.Target, (int)s.Kind, amount);
            Court.Secrets.Remove(s);
        }

        public ActionResult BlackmailForMoney(CountryId holder, int secretId)
        {
            var s = FindSecret(secretId);
            // A secret with an open demand cannot be used again until AnswerExtended clears the
            // flag.
            if (s == null || s.Holder != holder || s.Demanded) return ActionResult.NotPossible;
            double amount = BlackmailDemand(secretId);
            if (IsHuman(s.Target))
            {
                var p = AddProposal(ProposalKind.Blackmail, holder, s.Target, null, CountryId.None, ProposalLifeDays);
                p.Arg1 = secretId; p.Amount = amount;
                s.Demanded = true;
                return ActionResult.Ok;
            }
            // An AI pays only with 1.5 times the demand on hand, so a demand of 50 needs 75. On
            // refusal the secret is kept for another try or for exposure.
            if (Economy(s.Target).Money >= amount * 1.5)
            {
                PayBlackmail(s, amount);
                return ActionResult.Ok;
            }
            EmitD(SimEventType.BlackmailRefused, holder, s.Target, (int)s.Kind);
            return ActionResult.NoMoney;
        }

        // Turns a secret into a hook on the target's court; the secret itself is used up.
        public ActionResult TakeHook(CountryId holder, int secretId)
        {
            var s = FindSecret(secretId);
            // Hooks can only be taken on AI targets, and they point at the secret's character.
            if (s == null || s.Holder != holder || s.Demanded || IsHuman(s.Target)) return ActionResult.NotPossible;
            Court.Hooks.Add(new Hook { Holder = holder, Target = s.Target, Character = s.Character });
            SetOpinion(holder, s.Target, OpinionKind.Blackmail, -15d, 730);
            Court.Secrets.Remove(s);
            return ActionResult.Ok;
        }

        public ActionResult ExposeSecret(CountryId holder, int secretId)
        {
            var s = FindSecret(secretId);
            if (s == null || s.Holder != holder) return ActionResult.NotPossible;
            // Exposure does not look at Demanded, which lets AnswerExtended expose a refused
            // secret. Legitimacy falls by 20 and stability by 10, neither going below 0.
            var realm = RealmOf(s.Target);
            if (realm != null)
            {
                realm.Legitimacy = Math.Max(0, realm.Legitimacy - 20);
                realm.Stability = Math.Max(0, realm.Stability - 10);
            }
            SetOpinion(holder, s.Target, OpinionKind.SecretExposed, -40d, 730);
            EmitD(SimEventType.SecretExposed, holder, s.Target, (int)s.Kind);
            Court.Secrets.Remove(s);
            return ActionResult.Ok;
        }

        // ----- daily and periodic passes ------------------------------------

        // Folds trade, government, stewardship, stability, intrigue upkeep and tribute into
        // the daily rates.
        void ApplyRealmRates()
        {
            bool realms = HasRealms;
            // Without realms, a court with pacts still needs the trade, embargo and tribute
            // adjustments.
            if (!realms && (_court == null || _court.Pacts.Count == 0)) return;

            int n = World.Countries.Count;
            for (int i = 0; i < n; i++)
            {
                var c = new CountryId(i);
                // eco is changed in place. The trade factor gains 0.04 per agreement and loses
                // 0.03 per embargo against the country, each count capped at 3: two agreements and
                // one embargo give 1 + 0.08 - 0.03 = 1.05.
                var eco = _economies[i];

                // Trade agreements and embargoes, capped at three each way.
                double trade = 1 + 0.04 * Math.Min(3, TradeAgreementCount(c))
                                 - 0.03 * Math.Min(3, EmbargoesAgainst(c));

                if (realms)
                {
                    var r = _court.Realms[i];
                    double stability = RealmRules.StabilityFactor(r.Stability);

                    // Government and stewardship shape the books; stability weighs on taxes and manpower.
                    trade              *= RealmRules.TaxFactor(r.Government) * SkillFactor(c, Skill.Stewardship) * stability;
                    // Government, stewardship and stability all end up folded into trade, which
                    // then scales only TaxIncome; the factors on these lines scale their own
                    // fields directly.
                    eco.FactoryIncome  *= RealmRules.FactoryIncomeFactor(r.Government);
                    eco.ArmyUpkeep     *= RealmRules.UpkeepFactor(r.Government);
                    eco.ManpowerPerDay *= RealmRules.ManpowerFactor(r.Government) * stability;
                    eco.ProductionPerDay *= SkillFactor(c, Skill.Learning);

                    // The court is part of the budget like anything else on the ledger.
                    eco.IntrigueUpkeep = IntrigueUpkeep(c);
                }

                // Applied to every country, whether or not realms are in play.
                eco.TaxIncome *= trade;
                // Tribute is rebuilt from scratch each call. Each tribute pact then adds its daily
                // amount to the receiver, A, and subtracts it from the payer, B.
                eco.Tribute = 0;
            }

            foreach (var p in _court.Pacts)
            {
                if (p.Kind != PactKind.Tribute) continue;
                _economies[p.A.Value].Tribute += p.AmountPerDay;
                _economies[p.B.Value].Tribute -= p.AmountPerDay;
            }
        }

        // Things expire, wars break pacts, networks tick, plots resolve.
        void IntriguePass()
        {
            // In integer arithmetic the gate passes whenever (Tick + 1) / 10 is a multiple of 24;
            // for example, every tick from 239 to 248 passes.
            if (_court == null || (Tick + 1) / 10 % 24 != 0) return;

            var court = _court;
            // Walks backwards so RemoveAt does not skip entries. Removing an opinion also takes
            // its value back out of the Diplomacy bonus, and a marriage opinion ends once
            // DynasticTie no longer holds.
            for (int i = court.Opinions.Count - 1; i >= 0; i--)
            {
                var o = court.Opinions[i];
                bool expired = o.ExpiresTick > 0 && Tick >= o.ExpiresTick;
                if (!expired && o.Kind == OpinionKind.Marriage && !DynasticTie(o.A, o.B)) expired = true;
                if (expired) { court.Opinions.RemoveAt(i); Diplomacy.AddBonus(o.A, o.B, -o.Value); }
            }
            // Only pacts with a nonzero UntilTick, such as tribute, expire by time. Claims expire
            // by UntilTick unconditionally.
            court.Pacts.RemoveAll(p => p.UntilTick > 0 && Tick >= p.UntilTick);
            court.Claims.RemoveAll(c => Tick >= c.UntilTick);

            for (int i = court.Pacts.Count - 1; i >= 0; i--)
            {
                var p = court.Pacts[i];
                // War between the two parties dissolves every pact except embargoes, tribute
                // included; trade and guarantee pacts also drop their opinions.
                if (p.Kind != PactKind.Embargo && Diplomacy.AtWar(p.A, p.B))
                {
                    court.Pacts.RemoveAt(i);
                    if (p.Kind == PactKind.TradeAgreement) RemoveOpinion(p.A, p.B, OpinionKind.TradeAgreement);
                    if (p.Kind == PactKind.Guarantee) RemoveOpinion(p.A, p.B, OpinionKind.Guarantee);
                }
            }

            // Networks, schemes and AI intrigue only run when realms are in play.
            if (!HasRealms) return;

            for (int i = court.Networks.Count - 1; i >= 0; i--)
            {
                var n = court.Networks[i];
                // A negative treasury cuts funding to 0, so the network decays from then on. The
                // level stays within 0 to 100, and an unfunded network is removed once it reaches
                // 0.
                if (n.Funding > 0 && Economy(n.Owner).Money < 0) n.Funding = 0;
                n.Level = Math.Max(0, Math.Min(100, n.Level + NetworkGrowth(n.Owner, n.Target, n.Funding)));
                if (n.Level <= 0 && n.Funding == 0) court.Networks.RemoveAt(i);
            }

            // Due schemes are gathered first because they are removed from court.Schemes, and
            // removing while enumerating a List throws. Each is removed before it resolves.
            var due = new List<Scheme>();
            foreach (var s in court.Schemes) if (Tick >= s.EndTick) due.Add(s);
            foreach (var s in due) { court.Schemes.Remove(s); ResolveScheme(s); }

            if (AiIntrigue) AiIntriguePass();
        }

        // The worst standing among non-allied countries: that is who the AI works against.
        CountryId AiRival(CountryId x)
        {
            // Only relations below -20 qualify, and the lowest one wins, with ties going to the
            // lower index. Any non-allied country already at war with x is returned at once; if
            // nothing qualifies, the result is CountryId.None.
            var best = CountryId.None;
            double worst = -20;
            int n = World.Countries.Count;
            for (int i = 0; i < n; i++)
            {
                var c = new CountryId(i);
                if (c == x || Diplomacy.Allied(x, c)) continue;
                if (Diplomacy.AtWar(x, c)) return c;
                double r = Diplomacy.Relation(x, c);
                if (r < worst) { worst = r; best = c; }
            }
            return best;
        }
    }
}
