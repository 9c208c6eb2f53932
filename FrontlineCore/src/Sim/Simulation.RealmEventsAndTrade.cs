/*
 * Runs a country's court and government and handles trade in crude and fuel between countries.
 * Rulers change through four routes that all end in Succeed: death, abdication, coup and election.
 * Succeed chooses the successor, sets legitimacy and stability and refills the council. RealmPass
 * is the periodic driver. On each qualifying tick it handles births, natural deaths, republic
 * elections, legitimacy and stability drift, and coup rolls, and it fills the council and arranges
 * marriages for countries not run by a human. Trading always calls CanTrade first, then moves
 * money and goods between the two economies.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.Save;
using Frontline.Core.World;
namespace Frontline.Core.Sim {
    public sealed partial class Simulation {
        /// <summary>
        /// Any result other than the zero value from CanReform is returned unchanged, and the realm
        /// stays untouched.
        /// </summary>
        public ReformResult ReformGovernment(CountryId c, Government g) {
            ReformResult reformResult = CanReform(c, g);
            if (reformResult != 0) return reformResult;
            Realm realm = RealmOf(c);
            realm.Government = g;
            // The reform cost is taken first, then legitimacy is clamped to the new government's
            // cap and to 0, so a drop in the cap can cut legitimacy further.
            realm.Legitimacy = Math.Max(0d, Math.Min(RealmRules.LegitimacyCap(g), realm.Legitimacy - RealmRules.ReformLegitimacyCost));
            realm.Stability = Math.Max(0d, realm.Stability - RealmRules.ReformStabilityCost);
            realm.ReformCooldownUntil = Tick + RealmRules.ReformCooldownDays * TicksPerDay;
            // The old heir choice, endorsement and term count do not carry over into the new
            // government.
            realm.DesignatedHeir = -1;
            realm.Endorsed = -1;
            realm.Terms = 0;
            // The next election is set one year out whatever the new government is; RealmPass acts
            // on it only for republics.
            realm.NextElection = Tick + 365L * TicksPerDay;
            EmitD(SimEventType.GovernmentChanged, c, CountryId.None, (int)g);
            RefreshRulerOpinions();
            return ReformResult.Ok;
        }
        /// <summary>
        /// Fails when there is no realm or HeirOf returns a negative id. Otherwise it hands over
        /// with DeathCause.None, which Succeed treats as a non-natural, non-violent change and
        /// which costs 5 stability.
        /// </summary>
        public bool Abdicate(CountryId c) {
            Realm realm = RealmOf(c);
            if (realm == null || HeirOf(c) < 0) return false;
            realm.Legitimacy = Math.Max(0d, realm.Legitimacy - 5d);
            Succeed(c, DeathCause.None);
            return true;
        }
        /// <summary>
        /// Both people must be alive, unmarried adults of opposite sex, and neither may be the
        /// other's child.
        /// </summary>
        public bool CanMarry(Character a, Character b) {
            if (a == null || b == null || a == b || !a.Alive || !b.Alive || a.Female == b.Female) return false;
            if (a.Spouse >= 0 || b.Spouse >= 0 || !IsAdult(a) || !IsAdult(b)) return false;
            if (IsChildOf(a, b.Id) || IsChildOf(b, a.Id)) return false;
            // A parent id of -1 counts as unknown, so two people who both lack a recorded father
            // are not treated as siblings.
            return (a.Father < 0 || a.Father != b.Father) && (a.Mother < 0 || a.Mother != b.Mother);
        }
        /// <summary>
        /// Creates a new partner of the opposite sex for a courtier who is an unmarried adult, adds
        /// the partner to the court and returns the partner's id. Returns -1 when any check fails.
        /// </summary>
        public int MarryLocal(CountryId c, int id) {
            Character person = Person(id);
            Realm realm = RealmOf(c);
            if (realm == null || !InCourt(c, id) || person.Spouse >= 0 || !IsAdult(person)) return -1;
            DeterministicRandom rng = RealmRoll(id, 31L);
            double age = AgeOf(person);
            // The partner's age is the person's age plus a roll from -8 to 3, with a floor of 18;
            // for example, age 20 with a roll of -8 gives 12, which is raised to 18.
            Character partner = NewCharacter(c, !person.Female, Math.Max(18d, age + rng.Range(-8L, 3L)), FreeDynasty(rng), rng);
            partner.Spouse = id;
            person.Spouse = partner.Id;
            realm.Court.Add(partner.Id);
            return partner.Id;
        }
        /// <summary>
        /// Marries two characters and moves each one not already in the home country into the home
        /// court.
        /// </summary>
        private void Wed(Character a, Character b, CountryId home) {
            a.Spouse = b.Id;
            b.Spouse = a.Id;
            Character[] array = new Character[2] { a, b };
            foreach (Character person in array) {
                // A character who moves loses their old court membership, any council seat and any
                // designated heir slot in the old realm. Endorsed is not cleared here.
                if (!(person.Country == home)) {
                    Realm oldRealm = RealmOf(person.Country);
                    if (oldRealm != null) {
                        oldRealm.Court.Remove(person.Id);
                        for (int j = 0; j < oldRealm.Council.Length; j++) {
                            if (oldRealm.Council[j] == person.Id) oldRealm.Council[j] = -1;
                        }
                        if (oldRealm.DesignatedHeir == person.Id) oldRealm.DesignatedHeir = -1;
                    }
                    person.Country = home;
                    Realm newRealm = RealmOf(home);
                    if (newRealm != null && !newRealm.Court.Contains(person.Id)) newRealm.Court.Add(person.Id);
                }
            }
        }
        /// <summary>
        /// Scans every character for a living married couple that joins the two countries. The test
        /// checks both directions, so swapping a and b gives the same answer.
        /// </summary>
        public bool DynasticTie(CountryId a, CountryId b) {
            if (!HasRealms) return false;
            foreach (Character person in Court.Characters) {
                if (!person.Alive || person.Spouse < 0) continue;
                Character spouse = Person(person.Spouse);
                if (spouse != null && spouse.Alive) {
                    // A match needs one spouse living in one country but born in the other, with
                    // the other spouse born in the first country.
                    if ((person.Country == a && person.Origin == b && spouse.Origin == a) || (person.Country == b && person.Origin == a && spouse.Origin == b)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Clears every council seat, the designated heir slot and the endorsement slot that hold
        /// this id. The realm's ruler is left unchanged.
        /// </summary>
        private void RemoveFromOffice(Realm r, int id) {
            for (int i = 0; i < r.Council.Length; i++) {
                if (r.Council[i] == id) r.Council[i] = -1;
            }
            if (r.DesignatedHeir == id) r.DesignatedHeir = -1;
            if (r.Endorsed == id) r.Endorsed = -1;
        }
        /// <summary>
        /// Does nothing for unknown or already dead characters. Otherwise it marks the death, frees
        /// the spouse and strips the character from court and office.
        /// </summary>
        internal void KillCharacter(int id, DeathCause cause) {
            Character person = Person(id);
            if (person == null || !person.Alive) return;
            person.Alive = false;
            person.DeathTick = Tick;
            person.Cause = cause;
            Character spouse = Person(person.Spouse);
            if (spouse != null) spouse.Spouse = -1;
            Realm realm = RealmOf(person.Country);
            if (realm == null) return;
            // Succeed then reads realm.Ruler, which still holds the dead ruler's id, and treats it
            // as the previous ruler.
            bool wasRuler = realm.Ruler == id;
            realm.Court.Remove(id);
            RemoveFromOffice(realm, id);
            if (wasRuler) {
                EmitD(SimEventType.RulerDied, person.Country, CountryId.None, id, (int)cause);
                Succeed(person.Country, cause);
            }
        }
        /// <summary>
        /// Returns the candidate with the highest score, or -1 when there are no candidates. An
        /// emergency election skips the sitting ruler. Ties go to the candidate met first, because
        /// the comparison uses a strict greater-than.
        /// </summary>
        private int HoldElection(CountryId c, bool emergency) {
            Realm realm = RealmOf(c);
            List<int> candidates = ElectionCandidates(c);
            int best = -1;
            double bestScore = double.MinValue;
            foreach (int candidate in candidates) {
                if (emergency && candidate == realm.Ruler) continue;
                // Each candidate's forecast gets a random bonus between 0 and 8, so a candidate
                // who trails by less than 8 can still win.
                double score = ElectionForecast(c, candidate) + RealmRoll(candidate, 41L).Range(0d, 8d);
                if (score > bestScore) {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }
        /// <summary>
        /// Republics pick the successor by emergency election; every other government uses HeirOf.
        /// </summary>
        private void Succeed(CountryId c, DeathCause cause) {
            Realm realm = RealmOf(c);
            int id = realm.Ruler;
            Character previous = Person(id);
            int successor = ((realm.Government != Government.Republic) ? HeirOf(c) : HoldElection(c, emergency: true));
            double legitimacy;
            // When nobody qualifies, a new character aged 35 to 55 (female with chance 0.25) joins
            // the court and rules with legitimacy 30.
            if (successor < 0) {
                DeterministicRandom rng = RealmRoll(c.Value, 51L);
                Character newcomer = NewCharacter(c, rng.NextDouble() < 0.25, rng.Range(35L, 55L), FreeDynasty(rng), rng);
                realm.Court.Add(newcomer.Id);
                successor = newcomer.Id;
                legitimacy = 30d;
            }
            else {
                Character heir = Person(successor);
                switch (realm.Government) {
                    case Government.Monarchy:
                        // A monarchy heir from the previous ruler's dynasty starts at 70 if they
                        // are the ruler's child and 55 otherwise; an heir from another dynasty
                        // starts at 35.
                        legitimacy = ((previous != null && heir.Dynasty == previous.Dynasty) ? (IsChildOf(heir, id) ? 70 : 55) : 35);
                        break;
                    case Government.Republic:
                        legitimacy = 65d;
                        break;
                    case Government.Dictatorship:
                        legitimacy = 45d;
                        break;
                    default:
                        legitimacy = 55d;
                        break;
                }
            }
            // A coup overrides every case above with legitimacy 35, including the newcomer's 30.
            if (cause == DeathCause.Coup) legitimacy = 35d;
            realm.Ruler = successor;
            realm.RulerSince = Tick;
            realm.RulersSoFar++;
            realm.Terms = 0;
            realm.Legitimacy = Math.Min(RealmRules.LegitimacyCap(realm.Government), legitimacy);
            // Stability loss depends on the cause: 25 for an assassination or coup, 10 for a
            // natural death, and 5 for any other cause, including abdication.
            realm.Stability = Math.Max(0d, realm.Stability - ((cause == DeathCause.Assassinated || cause == DeathCause.Coup) ? 25 : ((cause != DeathCause.Natural) ? 5 : 10)));
            if (realm.Government == Government.Republic) realm.NextElection = Tick + 4L * TicksPerDay * 365;
            // The successor is taken out of any council seat or heir slot before FillCouncil runs,
            // so they do not keep two roles.
            RemoveFromOffice(realm, successor);
            FillCouncil(c);
            EmitD(SimEventType.RulerSucceeded, c, CountryId.None, successor, id);
            OnRulerChanged(c, id);
        }
        /// <summary>
        /// Installs a dictatorship and makes the plotter the designated heir. The plotter is
        /// council seat 1 if that person is still at court; otherwise it is the courtier with the
        /// best martial skill.
        /// </summary>
        internal void Coup(CountryId c, CountryId backer) {
            Realm realm = RealmOf(c);
            if (realm == null) return;
            int plotter = realm.Council[1];
            if (!InCourt(c, plotter)) plotter = BestCourtier(realm, (Character ch) => SkillOf(ch, Skill.Martial));
            int ruler = realm.Ruler;
            realm.Government = Government.Dictatorship;
            realm.DesignatedHeir = plotter;
            Character deposed = Person(ruler);
            // The ruler's death is handled here rather than through KillCharacter. That method
            // would emit RulerDied and call Succeed itself, and Succeed is called once below with
            // the coup cause.
            if (deposed != null) {
                deposed.Alive = false;
                deposed.DeathTick = Tick;
                deposed.Cause = DeathCause.Coup;
                Character spouse = Person(deposed.Spouse);
                if (spouse != null) spouse.Spouse = -1;
                realm.Court.Remove(ruler);
                RemoveFromOffice(realm, ruler);
                realm.DesignatedHeir = plotter;
            }
            EmitD(SimEventType.CoupSucceeded, c, backer, ruler);
            Succeed(c, DeathCause.Coup);
            // After Succeed takes its 25 stability, stability is raised back to at least 40.
            realm.Stability = Math.Max(realm.Stability, 40d);
        }
        /// <summary>
        /// Returns the highest exhaustion against any country whose diplomatic status with c is not
        /// zero. CanTrade treats the zero status as being at peace. With no such country the result
        /// is 0.
        /// </summary>
        private double MaxExhaustion(CountryId c) {
            double worst = 0d;
            for (int i = 0; i < World.Countries.Count; i++) {
                CountryId other = new CountryId(i);
                if (i != c.Value && Diplomacy.Status(c, other) != 0) worst = Math.Max(worst, Exhaustion(c, other));
            }
            return worst;
        }
        /// <summary>
        /// Counts cities that c founded and still holds by sovereignty but does not control.
        /// </summary>
        private int OccupiedOwnCities(CountryId c) {
            int count = 0;
            foreach (City city in World.Cities) {
                if (city.Founder == c && World.Sovereignty.OwnerAt(city.Position) == c && Control.OwnerAt(city.Position) != c) {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Returns 60 when there is no realm. Otherwise it returns a weighted sum clamped to the
        /// range 0 to 100.
        /// </summary>
        public double StabilityTarget(CountryId c) {
            Realm realm = RealmOf(c);
            if (realm == null) return 60d;
            Character ruler = Person(realm.Ruler);
            // Example: legitimacy 70 adds 12; exhaustion 50 with a weight of 20 subtracts 10; a
            // tax level of 1 subtracts 8. With no government bonus this gives 44, then plus or
            // minus 5 for each ruler trait.
            double target = 50d + (realm.Legitimacy - 50d) * 0.6 + RealmRules.StabilityBonus(realm.Government) - MaxExhaustion(c) / 100d * RealmRules.WarWearinessWeight(realm.Government) - Economy(c).TaxLevel * 8d;
            if (ruler != null) {
                if (ruler.Traits.Contains(Trait.Just)) target += 5d;
                if (ruler.Traits.Contains(Trait.Charismatic)) target += 5d;
                if (ruler.Traits.Contains(Trait.Cruel)) target -= 5d;
            }
            return Math.Max(0d, Math.Min(100d, target));
        }
        private void RealmPass() {
            // Runs only when (Tick + 1) / 10 is a multiple of 24; for example, Tick 239 gives 24
            // and runs, while Tick 249 gives 25 and skips. It assumes one realm per country
            // whenever HasRealms is true.
            if (!HasRealms || (Tick + 1) / 10 % 24L != 0) return;
            long day = (Tick + 1) / TicksPerDay;
            for (int i = 0; i < World.Countries.Count; i++) {
                CountryId country = new CountryId(i);
                Realm realm = _court.Realms[i];
                Character ruler = Person(realm.Ruler);
                List<Character> parents = new List<Character>();
                if (ruler != null) parents.Add(ruler);
                // In a monarchy, the ruler's first listed child can also have children, alongside
                // the ruler.
                if (ruler != null && realm.Government == Government.Monarchy) {
                    List<Character> children = ChildrenOf(realm.Ruler);
                    if (children.Count > 0) parents.Add(children[0]);
                }
                foreach (Character member in parents) {
                    Character spouse = Person(member.Spouse);
                    if (spouse == null || !spouse.Alive || !member.Alive) continue;
                    Character mother = (member.Female ? member : spouse);
                    Character father = (member.Female ? spouse : member);
                    double motherAge = AgeOf(mother);
                    // Births need a mother aged 18 to 44 with fewer than 4 children, and then a
                    // small fixed chance per pass.
                    if (motherAge < 18d || motherAge > 44d || ChildrenOf(mother.Id).Count >= 4) continue;
                    DeterministicRandom rng = RealmRoll(mother.Id, 61L);
                    if (!(rng.NextDouble() >= 0.0006027397260273973)) {
                        Character child = NewCharacter(country, rng.NextDouble() < 0.5, 0d, member.Dynasty, rng);
                        child.BirthTick = Tick;
                        // Each skill is a quarter of the parents' sum plus a roll from 2 to 9; for
                        // example, father 10 and mother 6 give 4 plus the roll.
                        for (int j = 0; j < 5; j++) child.Skills[j] = (int)Math.Round((father.Skills[j] + mother.Skills[j]) * 0.25 + rng.Range(2L, 9L));
                        child.Father = father.Id;
                        child.Mother = mother.Id;
                        realm.Court.Add(child.Id);
                        EmitD(SimEventType.HeirBorn, country, CountryId.None, child.Id);
                    }
                }
                // The loop runs over a copy, because KillCharacter removes from realm.Court and a
                // succession can add to it during the loop.
                foreach (int courtier in new List<int>(realm.Court)) {
                    Character person = Person(courtier);
                    if (person != null && person.Alive && RealmRoll(courtier, 62L).NextDouble() < RealmRules.DeathChancePerYear(AgeOf(person)) / 365d) KillCharacter(courtier, DeathCause.Natural);
                }
                // If the election produces no winner and the ruler is not re-elected, nothing
                // changes except that the next election is set four years out.
                if (realm.Government == Government.Republic && Tick >= realm.NextElection) {
                    int winner = HoldElection(country, emergency: false);
                    bool reelected = winner == realm.Ruler;
                    realm.NextElection = Tick + 4L * TicksPerDay * 365;
                    realm.Endorsed = -1;
                    if (reelected) {
                        realm.Terms++;
                        // This allows up to 100; the legitimacy drift step below then clamps it
                        // back to the government's cap.
                        realm.Legitimacy = Math.Min(100d, realm.Legitimacy + 8d);
                        EmitD(SimEventType.ElectionHeld, country, CountryId.None, winner, 1d);
                    }
                    else if (winner >= 0) {
                        int previousRuler = realm.Ruler;
                        realm.DesignatedHeir = -1;
                        realm.Ruler = winner;
                        realm.RulerSince = Tick;
                        realm.RulersSoFar++;
                        realm.Terms = 1;
                        realm.Legitimacy = 65d;
                        RemoveFromOffice(realm, winner);
                        FillCouncil(country);
                        EmitD(SimEventType.ElectionHeld, country, CountryId.None, winner, 0d);
                        OnRulerChanged(country, previousRuler);
                    }
                }
                CountryEconomy economy = Economy(country);
                // Example: growth 1, tax 1, two occupied cities and debt above half the credit
                // limit give 0.02 - 0.02 - 0.06 - 0.02 = -0.08 per pass.
                double legitimacyDrift = 0.02 * RealmRules.LegitimacyGrowth(realm.Government) - 0.02 * economy.TaxLevel - 0.03 * OccupiedOwnCities(country) - (((economy.Debt > 0.5 * CreditLimit(country) && economy.Debt > 0d) ? 0.02 : 0d));
                realm.Legitimacy = Math.Max(0d, Math.Min(RealmRules.LegitimacyCap(realm.Government), realm.Legitimacy + legitimacyDrift));
                double stabilityTarget = StabilityTarget(country);
                // Stability moves at most 0.5 toward the target per pass; for example, stability
                // 40 with a target of 60 becomes 40.5.
                realm.Stability += Math.Max(-0.5, Math.Min(0.5, stabilityTarget - realm.Stability));
                // The coup roll happens only below CoupStability, and the government scales its
                // chance.
                if (realm.Stability < RealmRules.CoupStability && RealmRoll(i, 63L).NextDouble() < RealmRules.CoupChancePerDay * RealmRules.CoupRisk(realm.Government)) Coup(country, CountryId.None);
                if (!IsHuman(country)) {
                    FillCouncil(country);
                    Character current = Person(realm.Ruler);
                    // Spreads marriage attempts over a 30-day cycle by country index; for example,
                    // country 7 tries on days 7, 37, 67 and so on.
                    if (current != null && current.Spouse < 0 && AgeOf(current) < 50d && day % 30 == i % 30) MarryLocal(country, current.Id);
                }
            }
        }
        /// <summary>
        /// The zero value of TradeGood reads crude; any other value reads fuel.
        /// </summary>
        private static double StockOf(CountryEconomy e, TradeGood g) {
            return (g != 0) ? e.Fuel : e.Crude;
        }
        /// <summary>
        /// Returns the price of one lot. Relations scale the base price by 1.25 - relation/400; for
        /// example, relation 100 gives 1.0 and relation -25 gives 1.3125. A trade agreement takes
        /// 10% off. The buyer's government lowers the price and the seller's government raises it.
        /// </summary>
        public double TradePrice(CountryId buyer, CountryId seller, TradeGood good) {
            double price = TradeRules.BasePrice(good) * (1.25 - Diplomacy.Relation(buyer, seller) / 400d);
            if (HasTradeAgreement(buyer, seller)) price *= 0.9;
            Realm buyerRealm = RealmOf(buyer);
            Realm sellerRealm = RealmOf(seller);
            if (buyerRealm != null) price *= 1d - RealmRules.TradePriceBonus(buyerRealm.Government);
            if (sellerRealm != null) price *= 1d + RealmRules.TradePriceBonus(sellerRealm.Government);
            return price;
        }
        /// <summary>
        /// Sellers not run by a human keep a reserve back: 2000 tons of crude or 10000 of fuel. The
        /// result never drops below 0.
        /// </summary>
        public double TradeAvailable(CountryId seller, TradeGood good) {
            double stock = StockOf(Economy(seller), good);
            return Math.Max(0d, IsHuman(seller) ? stock : (stock - TradeRules.Reserve(good)));
        }
        /// <summary>
        /// Checks run in order and the first failure is returned. Each lot is 1000 tons, and -25 is
        /// the lowest relation allowed, the same value as TradeRules.MinRelation.
        /// </summary>
        public TradeResult CanTrade(CountryId buyer, CountryId seller, TradeGood good, int lots) {
            if (lots <= 0 || buyer == seller || !ValidCountry(buyer) || !ValidCountry(seller)) return TradeResult.Invalid;
            if (this.Diplomacy.Status(buyer, seller) != 0) return TradeResult.NotAtPeace;
            if (EmbargoBetween(buyer, seller)) return TradeResult.Embargo;
            if (Diplomacy.Relation(buyer, seller) < -25d) return TradeResult.PoorRelations;
            if (TradeAvailable(seller, good) < lots * 1000d) return TradeResult.NoStock;
            double cost = lots * TradePrice(buyer, seller, good);
            // Buyers not run by a human must keep 50 money after paying; for example, 3 lots at
            // 1.1 cost 3.3, so such a buyer needs at least 53.3.
            return (Economy(buyer).Money - (IsHuman(buyer) ? 0d : 50d) >= cost) ? TradeResult.Ok : TradeResult.NoMoney;
        }
        /// <summary>
        /// The cost is worked out again with the same inputs as CanTrade, so it matches the amount
        /// that was checked. Money and tons of the chosen good then move between the two economies.
        /// </summary>
        public TradeResult Trade(CountryId buyer, CountryId seller, TradeGood good, int lots) {
            TradeResult tradeResult = CanTrade(buyer, seller, good, lots);
            if (tradeResult != 0) return tradeResult;
            double tons = lots * 1000d;
            double cost = lots * TradePrice(buyer, seller, good);
            CountryEconomy buyerEconomy = Economy(buyer);
            CountryEconomy sellerEconomy = Economy(seller);
            buyerEconomy.Money -= cost;
            sellerEconomy.Money += cost;
            if (good == TradeGood.Crude) {
                sellerEconomy.Crude -= tons;
                buyerEconomy.Crude += tons;
            }
            else {
                sellerEconomy.Fuel -= tons;
                buyerEconomy.Fuel += tons;
            }
            return TradeResult.Ok;
        }

        private static readonly int[] NapYears = new int[] { 0, 1, 2, 5 };

        /// <summary>
        /// Holds a long start value and a list of city ids.
        /// </summary>
        private sealed class WarGoal {
            public long Start;

            public List<int> Cities = new List<int>();
        }
    }
}
