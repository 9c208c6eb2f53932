/*
 * AI logic for countries not controlled by a human, plus the missile-strike and air-defence rules
 * they rely on. Each AI turn, AiWarPass may declare war and record a goal of up to two enemy
 * cities. AiGoalTreatyPass later offers peace against that goal, and InitiatorBlocksPeace and
 * AiPeaceBlocked keep a goaled war running until its deadline. Per-pair state (goals, treaty
 * attempts, refusals, alliance attempts) lives in dictionaries keyed by an ordered country pair.
 * AiEconomyFor handles money, up to two constructions, production shares and division training for
 * each country. Strikes check the target, stock and launch site before deducting weapons and
 * spawning one projectile per missile.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

public sealed partial class Simulation
{
    /// <summary>Decisions (targets, launches) are made by the server's AI. The
    /// client keeps it false and views the same simulation without deciding.</summary>
    public bool AiStrikes { get; set; }

    /// <summary>Personality of a country (0 pacifist | 1 adaptive | 2 expansionist);
    /// 1 for everyone when none has been set.</summary>
    public int Personality(CountryId c) =>
        _personality == null ? 1 : _personality[c.Value];

    /// <summary>
    /// Creates the personality table on first use, filled with 1 (adaptive) for every country, so
    /// countries never set keep the same value the getter reports while the table is null.
    /// </summary>
    internal void SetPersonality(CountryId c, int value)
    {
        if (_personality == null)
        {
            _personality = new int[World.Countries.Count];
            for (int i = 0; i < _personality.Length; i++) _personality[i] = 1;
        }
        _personality[c.Value] = value;
    }

    /// <summary>Air force share between two countries: own aircraft over the sum
    /// (0.5 if neither has any).</summary>
    double AirShare(CountryId x, CountryId y)
    {
        // Only fighter wings count, and only those of the two countries. Example: x has 30
        // fighters and y has 10, so the share is 30 / 40 = 0.75. Wings of third countries are
        // ignored.
        double own = 0, other = 0;
        foreach (var w in _wings)
        {
            if (w.Type != WingType.Fighter) continue;
            if (w.Owner == x) own += w.Aircraft; else if (w.Owner == y) other += w.Aircraft;
        }
        double sum = own + other;
        return sum > 0 ? own / sum : 0.5;
    }

    /// <summary>AI goal peace: when an AI war reaches its goal (or may stop),
    /// push a treaty with goal-pegged districts; refusal means the war
    /// continues. One proposal per pair per 7 days.</summary>
    void AiGoalTreatyPass()
    {
        // Runs over every ordered pair, so an AI country offers terms to each enemy it holds a
        // goal against. The pair key is a*1000 + b: countries 3 and 7 give 3007, and the reverse
        // pair gives 7003, so each direction keeps its own goal and counters.
        int n = World.Countries.Count;
        for (int ai = 0; ai < n; ai++)
        {
            var a = new CountryId(ai);
            if (IsHuman(a)) continue;
            for (int bi = 0; bi < n; bi++)
            {
                var b = new CountryId(bi);
                long key = ai * 1000L + bi;
                if (ai == bi || !Diplomacy.AtWar(a, b) || !_warGoals.TryGetValue(key, out var g))
                    continue;
                long last = _aiGoalTreatyLast.TryGetValue(key, out var l) ? l : -1;
                if (last >= 0 && Tick - last < 1680) continue;       // one attempt per week
                // GoalReached returns true for an empty goal, so the count check stops a goal with
                // no cities from counting as reached.
                bool reached = g.Cities.Count > 0 && GoalReached(a, b, g);
                // When the initiator is no longer bound (deadline passed, exhausted or losing), a
                // status-quo treaty is offered even though the goal is unmet.
                bool mayStop = !InitiatorBlocksPeace(a, b);
                if (!reached && !mayStop) continue;                  // keep fighting toward the goal

                // The attempt time is stored before the outcome is known, so accepted, refused and
                // human-bound proposals all start the 1680-tick wait.
                _aiGoalTreatyLast[key] = Tick;
                int tries = _aiGoalTreatyTries.TryGetValue(key, out var t) ? t : 0;
                // A reached goal uses RecognizeLine and then adjusts each district. An unreached
                // goal sends the StatusQuo preset unchanged.
                var treaty = NewTreaty(a, b, reached ? TreatyPreset.RecognizeLine : TreatyPreset.StatusQuo, false);
                if (reached)
                {
                    foreach (var d in treaty.Districts)
                    {
                        // Only districts the AI occupies are changed. Goal cities are always kept.
                        // On the first attempt, aggregated districts are kept too. From the second
                        // attempt on, everything else goes back, so repeated refusals soften the
                        // terms.
                        bool mine = d.City != CityId.None && g.Cities.Contains(d.City.Value);
                        if (d.Occupier == a)
                            d.Action = mine || (tries == 0 && d.Aggregated)
                                ? DistrictAction.Transfer : DistrictAction.Return;
                    }
                    // The first two attempts ask for two years of non-aggression. From the third
                    // attempt (tries >= 2) the clause is dropped.
                    treaty.NonAggressionYears = tries >= 2 ? 0 : 2;
                }

                // The AI side treats the other country as accepting if the evaluation says so, if
                // that country is losing badly (its war score below -20), or, when only a
                // status-quo peace is offered, if its score is above -30. The result is ignored
                // when that country is human.
                bool accept = Evaluate(treaty, b).Accepts || WarScore(b, a) < -20
                              || (!reached && WarScore(b, a) > -30);
                if (IsHuman(b))
                {
                    ProposePeace(treaty);                               // leaders decide this
                }
                else if (accept)
                {
                    SignTreaty(treaty);
                }
                else
                {
                    // The refusal start is set only once per pair, so the extension below measures
                    // time since the first refusal, not the latest.
                    _aiGoalTreatyTries[key] = tries + 1;             // refused: keep fighting,
                    if (!_aiRefusalStart.ContainsKey(key)) _aiRefusalStart[key] = Tick;
                    if (reached && !_aiGoalExtended.Contains(key) &&
                        Tick - _aiRefusalStart[key] >= 14400)        // 2 months → extend
                    {
                        // The goal is extended once per pair. The city added is the first one in
                        // World.Cities order that the enemy controls and is not already a goal.
                        // The goal then grows to that city, and the next proposal will ask for it.
                        _aiGoalExtended.Add(key);
                        foreach (var c in World.Cities)
                            if (Control.OwnerAt(c.Position) == b && !g.Cities.Contains(c.Id.Value))
                            { g.Cities.Add(c.Id.Value); break; }
                    }
                }
            }
        }
    }

    #region Missiles, targeting and SAM

    public IReadOnlyList<Salvo> Salvos => _salvos;
    public IReadOnlyList<Projectile> Projectiles => _projectiles;
    public IReadOnlyList<Interception> Interceptions => _interceptions;
    public IReadOnlyList<Projectile> EndedProjectiles => _ended;
    public IReadOnlyList<PowerLineRepair> PowerLineRepairs => _lineRepairs;

    /// <summary>
    /// Returns false for out-of-range ids and for targets already destroyed (or bridges not
    /// intact). Callers use that as the "target no longer valid" check.
    /// </summary>
    public bool TargetPosition(StrikeTarget t, out Point64 pos)
    {
        pos = default;
        switch (t.Kind)
        {
            case StrikeTargetKind.Building:
                if (t.Id < 0 || t.Id >= _buildings.Count || _buildings[t.Id].Destroyed) return false;
                pos = _buildings[t.Id].Position;
                return true;
            case StrikeTargetKind.Bridge:
                if (t.Id < 0 || t.Id >= World.Map.Bridges.Count || !BridgeIntact(t.Id)) return false;
                pos = World.Map.Bridges[t.Id].Position;
                return true;
            case StrikeTargetKind.PowerLine:
                if (t.Id < 0 || t.Id >= _powerLines.Count || _powerLines[t.Id].Destroyed) return false;
                // A power line is aimed at its middle sample. With 7 samples the index is 7 / 2 =
                // 3.
                pos = _powerLines[t.Id].Samples[_powerLines[t.Id].Samples.Length / 2];
                return true;
            default:
                // Every kind other than building, bridge and power line is treated as a unit id.
                var u = GetUnit(new UnitId(t.Id));
                if (u == null || u.Destroyed) return false;
                pos = u.Position;
                return true;
        }
    }

    /// <summary>
    /// Buildings and units report their own owner. Bridges and power lines belong to whoever
    /// controls the map at their position. GetUnit cannot be null here because TargetPosition
    /// already succeeded for the same target.
    /// </summary>
    public CountryId TargetOwner(StrikeTarget t)
    {
        if (!TargetPosition(t, out var pos)) return CountryId.None;
        if (t.Kind == StrikeTargetKind.Building) return _buildings[t.Id].Owner;
        if (t.Kind == StrikeTargetKind.Unit) return GetUnit(new UnitId(t.Id)).Owner;
        return World.Control.OwnerAt(pos);
    }

    /// <summary>Nearest usable launch site in range: an own, active base or
    /// airfield.</summary>
    public bool FindLaunchSite(CountryId c, Point64 target, StrikeWeapon weapon,
                               out Building site, out double distKm, out bool anyBase)
    {
        site = null;
        distKm = 0;
        anyBase = false;
        // Distances are in map units of 1/100000 km. A 500 km weapon range becomes 50,000,000
        // units, and the result is divided back into km.
        var cores = ComputeCores();
        double maxDist = AirRules.RangeKm(weapon) * 100000;
        double best = double.MaxValue;
        foreach (var b in _buildings)
        {
            if (b.Type != BuildingType.Base && b.Type != BuildingType.Airfield) continue;
            if (b.Owner != c || !IsActiveWith(b, cores)) continue;
            // Set for any own active base or airfield, even one out of range. LaunchStrike uses it
            // to tell OutOfRange apart from NoLaunchSite.
            anyBase = true;
            double d = Geo.Distance(b.Position, target);
            if (d <= maxDist && d < best) { best = d; site = b; }
        }
        if (site != null) distKm = best / 100000;
        return site != null;
    }

    /// <summary>Flight time in hours.</summary>
    public double FlightHours(StrikeWeapon weapon, double distKm) =>
        distKm / AirRules.SpeedKmH(weapon);

    public LaunchResult LaunchStrike(CountryId c, StrikeWeapon weapon, int count, StrikeTarget target)
    {
        // The order of checks decides which result is reported. Target validity comes first, then
        // war status, then stock, then launch site.
        if (count <= 0 || !TargetPosition(target, out var pos)) return LaunchResult.InvalidTarget;
        var defender = TargetOwner(target);
        if (defender == CountryId.None || defender == c) return LaunchResult.InvalidTarget;
        if (!Diplomacy.AtWar(c, defender)) return LaunchResult.NotAtWar;

        var e = Economy(c);
        int equipment = (int)AirRules.Equipment(weapon);
        if (e.Stock[equipment] < count) return LaunchResult.NotEnoughWeapons;
        if (!FindLaunchSite(c, pos, weapon, out var site, out _, out bool anyBase))
            return anyBase ? LaunchResult.OutOfRange : LaunchResult.NoLaunchSite;

        // Stock is deducted only after every check has passed, so a failed launch costs nothing.
        e.Stock[equipment] -= count;
        var salvo = new Salvo
        {
            Id = _nextSalvoId++, Owner = c, Defender = defender, Weapon = weapon,
            Count = count, Launched = Tick, Target = target, LaunchSite = site.Id.Value,
        };
        _salvos.Add(salvo);
        // One projectile per missile in the salvo, each starting at the launch site and linked to
        // the salvo by id.
        for (int i = 0; i < count; i++)
            _projectiles.Add(new Projectile
            {
                Id = _nextProjectileId++, Salvo = salvo.Id, Position = site.Position,
                Start = site.Position, Alive = true,
            });
        return LaunchResult.Ok;
    }

    /// <summary>Effective SAM radius: 150 km with an active own radar within
    /// 150 km; 60 km otherwise; 40 km for short-range SAM.</summary>
    public double SamRadiusKm(Building b)
    {
        // Short-range SAM has a fixed 40 km radius and never benefits from radar.
        if (b.Type == BuildingType.SamShort) return 40;
        var cores = ComputeCores();
        // The radar search radius is 150 km in map units (150 * 100000). The first active own
        // radar inside it returns 150.
        double range = 150 * 100000.0;
        foreach (var r in _buildings)
        {
            if (r.Type != BuildingType.Radar || r.Owner != b.Owner) continue;
            if (!IsActiveWith(r, cores)) continue;
            if (Geo.Distance(r.Position, b.Position) <= range) return 150;
        }
        return 60;
    }

    /// <summary>Shots per hour at this site. With infrastructure enabled, air
    /// defence in heavy power shortage operates at half rate.</summary>
    public double SamShotsPerHour(Building b)
    {
        // Example: a long-range site at health 0.8 with infrastructure on and a power ratio of 0.4
        // fires 4 * 0.8 * 0.5 = 1.6 shots per hour.
        double baseRate = b.Type == BuildingType.SamShort ? 6 : 4;
        double power = InfrastructureEnabled && PowerRatioOf(b) < 0.5 ? 0.5 : 1.0;
        return baseRate * b.Health * power;
    }

    /// <summary>Deterministic kill roll per (projectile, site, tick).</summary>
    internal static bool RollKill(long projectile, long site, long tick, double p)
    {
        // A zero or negative probability never kills and skips creating the generator.
        if (p <= 0) return false;
        // Seeding from projectile, site and tick makes the same engagement roll the same outcome
        // on every run.
        var rng = new DeterministicRandom(
            DeterministicRandom.Combine((ulong)projectile, (ulong)site, (ulong)tick));
        return rng.NextDouble() < p;
    }

    #endregion

    #region AI

    /// <summary>Reciprocal attitude between two countries; 0 when none has been
    /// set.</summary>
    public double Attitude(CountryId a, CountryId b) =>
        _attitude == null ? 0 : _attitude[a.Value, b.Value];

    /// <summary>
    /// Creates the matrix on first use with all zeros and writes both directions, so the attitude
    /// stays symmetric.
    /// </summary>
    internal void SetAttitude(CountryId a, CountryId b, double v)
    {
        if (_attitude == null)
            _attitude = new double[World.Countries.Count, World.Countries.Count];
        _attitude[a.Value, b.Value] = v;
        _attitude[b.Value, a.Value] = v;
    }

    internal bool HasAttitude => _attitude != null;

    /// <summary>Remember a war's goal: the enemy's cities closest to us.</summary>
    internal void AiRecordGoal(CountryId x, CountryId y)
    {
        // The enemy's cities, meaning those whose position the enemy controls, are sorted by their
        // distance to the nearest of our own cities.
        var mine = AiOwnCities(x);
        var goal = new WarGoal { Start = Tick };
        var targets = new List<City>();
        foreach (var c in World.Cities)
            if (Control.OwnerAt(c.Position) == y) targets.Add(c);
        targets.Sort((u, v) =>
        {
            // When x owns no cities, every distance stays at MaxValue and all targets tie.
            double du = double.MaxValue, dv = double.MaxValue;
            foreach (var m in mine)
            {
                du = Math.Min(du, Geo.Distance(u.Position, m.Position));
                dv = Math.Min(dv, Geo.Distance(v.Position, m.Position));
            }
            return du.CompareTo(dv);
        });
        // Takes at most two cities, so a goal can hold 0, 1 or 2 cities. Any earlier goal for the
        // same ordered pair is overwritten, and the start time resets.
        for (int i = 0; i < targets.Count && i < 2; i++)
            goal.Cities.Add(targets[i].Id.Value);
        _warGoals[x.Value * 1000L + y.Value] = goal;
    }

    /// <summary>
    /// Returns the position of the first goal city still held by its enemy, checking enemies in
    /// list order and then goal order. Returns null when none remains.
    /// </summary>
    Point64? AiGoalCity(CountryId c, List<CountryId> enemies)
    {
        foreach (var e in enemies)
        {
            if (!_warGoals.TryGetValue(c.Value * 1000L + e.Value, out var g)) continue;
            foreach (int cid in g.Cities)
            {
                var city = GetCity(new CityId(cid));
                if (city != null && Control.OwnerAt(city.Position) == e) return city.Position;
            }
        }
        return null;
    }

    /// <summary>Goal reached: every remembered goal city is now ours.</summary>
    bool GoalReached(CountryId x, CountryId y, WarGoal g)
    {
        // Cities that no longer resolve are skipped. An empty goal therefore counts as reached.
        foreach (int cid in g.Cities)
        {
            var city = GetCity(new CityId(cid));
            if (city == null) continue;
            if (Control.OwnerAt(city.Position) != x) return false;
        }
        return true;
    }

    /// <summary>Whether the country that opened a goaled war must keep fighting
    /// <paramref name="other"/>: for the first 180 days, while its goal is not
    /// reached — unless it is exhausted (>60) or losing badly (score < -20).</summary>
    bool InitiatorBlocksPeace(CountryId initiator, CountryId other)
    {
        // Without a recorded goal for this direction, the country is never bound to keep fighting.
        if (!_warGoals.TryGetValue(initiator.Value * 1000L + other.Value, out var g))
            return false;                               // no goal recorded
        if (Tick - g.Start >= 180 * TicksPerDay) return false;   // 180-day deadline
        if (Exhaustion(initiator, other) > 60) return false;
        if (WarScore(initiator, other) < -20) return false;
        return !GoalReached(initiator, other, g);
    }

    /// <summary>True if either AI side is the goal-initiator of this war and must
    /// not be offered peace yet. Only when AI war decisions are enabled.</summary>
    internal bool AiPeaceBlocked(CountryId x, CountryId y)
    {
        // With AI war decisions off, nothing blocks peace. Human countries are never bound by
        // their own goals.
        if (!AiWarDecisions) return false;
        if (!IsHuman(x) && InitiatorBlocksPeace(x, y)) return true;
        if (!IsHuman(y) && InitiatorBlocksPeace(y, x)) return true;
        return false;
    }

    /// <summary>True if a goal was recorded for this war less than 45 days ago.</summary>
    internal bool AiYoungWar(CountryId x, CountryId y)
    {
        if (!AiWarDecisions) return false;
        // The goal in the x→y direction is checked first. The y→x goal is used only when the first
        // is missing.
        long start = -1;
        if (_warGoals.TryGetValue(x.Value * 1000L + y.Value, out var g1)) start = g1.Start;
        else if (_warGoals.TryGetValue(y.Value * 1000L + x.Value, out var g2)) start = g2.Start;
        return start >= 0 && Tick - start < 45 * TicksPerDay;
    }

    /// <summary>Attitude drift for pairs at peace: relation moves toward attitude
    /// by at most 0.2, and 0.1 further down while attitude is below -20 and
    /// their units stand close to each other.</summary>
    internal void AiAttitudeDrift()
    {
        // Does nothing until an attitude has been set. Only unordered pairs (i < j) are visited,
        // which is enough because both the matrix and the relation are treated as symmetric.
        if (_attitude == null) return;
        int n = World.Countries.Count;
        for (int i = 0; i < n; i++)
        for (int j = i + 1; j < n; j++)
        {
            var a = new CountryId(i); var b = new CountryId(j);
            if (Diplomacy.Status(a, b) != PairStatus.Peace) continue; // at war: ignore
            double rel = Diplomacy.Relation(a, b);
            double att = _attitude[i, j];
            // Example: relation 10 and attitude -30 give a step of max(-0.2, -40) = -0.2. If units
            // stand close, relation falls to 10 - 0.2 - 0.1 = 9.7. Only the lower bound of -100 is
            // enforced here.
            double step = Math.Max(-0.2, Math.Min(0.2, att - rel));
            bool hot = att < -20 && FrictionBetween(a, b);
            Diplomacy.SetRelation(a, b, Math.Max(-100, rel + step - (hot ? 0.1 : 0)));
        }
    }

    /// <summary>Do units of a and b stand within 30 km of each other?</summary>
    bool FrictionBetween(CountryId a, CountryId b)
    {
        // 3e5 * 10 = 3,000,000 map units, which is 30 km at the 100000 units per km used
        // elsewhere.
        const double radius = 3e5 * 10;   // 30 km
        // Compares every unit of a against every unit of b, and stops at the first close pair.
        foreach (var u in _units)
        {
            if (u.Destroyed || u.Owner != a) continue;
            foreach (var v in _units)
                if (!v.Destroyed && v.Owner == b && Geo.Distance(u.Position, v.Position) < radius)
                    return true;
        }
        return false;
    }

    /// <summary>One AI diplomacy turn: AI countries at peace may declare war on
    /// a hated, weaker neighbour, and propose defensive alliances to friends
    /// facing a common enemy.</summary>
    void AiWarPass()
    {
        int n = World.Countries.Count;
        // The day is taken from the coming tick (Tick + 1).
        long day = (Tick + 1) / TicksPerDay;
        for (int ai = 0; ai < n; ai++)
        {
            var a = new CountryId(ai);
            if (IsHuman(a)) continue;
            // An AI country already at war with anyone does not start a new war this turn. The
            // alliance part below still runs.
            bool atWar = false;
            for (int bi = 0; bi < n; bi++)
                if (bi != ai && Diplomacy.AtWar(a, new CountryId(bi))) { atWar = true; break; }

            // New wars (only from day 90).
            if (!atWar && day >= 90)
            {
                // Indexed by personality: pacifists need a 1.4 power ratio, adaptive countries 1.2
                // and expansionists 1.05.
                double requiredRatio = new[] { 1.4, 1.2, 1.05 }[Personality(a)];
                for (int bi = 0; bi < n; bi++)
                {
                    if (bi == ai) continue;
                    var b = new CountryId(bi);
                    if (Diplomacy.Status(a, b) != PairStatus.Peace) continue;
                    if (Diplomacy.Allied(a, b)) continue;
                    if (Diplomacy.Relation(a, b) >= -40) continue;     // not enough hatred yet
                    if (Diplomacy.NonAggressionUntil(a, b) > Tick) continue; // non-aggression still running
                    // Air superiority scales each side by up to 25%. Example: an air share of 0.6
                    // multiplies own power by 1.15 and the foe's by 1.10. The foe's allies then
                    // add their full power.
                    double airSelf = AirShare(a, b);
                    double own = CountryPower(a) * (1 + 0.25 * airSelf);
                    double foe = CountryPower(b) * (1 + 0.25 * (1 - airSelf));
                    bool foeAtWar = false;
                    for (int ci = 0; ci < n; ci++)
                    {
                        if (ci == ai || ci == bi) continue;
                        var c = new CountryId(ci);
                        if (Diplomacy.Allied(b, c)) foe += CountryPower(c);
                        if (Diplomacy.AtWar(b, c)) foeAtWar = true;
                    }
                    // The ratio needed drops by 0.15 when the target is already fighting someone
                    // else, and the difficulty setting shifts it further.
                    double need = requiredRatio - (foeAtWar ? 0.15 : 0) + DifficultyWarOffset(Difficulty);
                    if (own < need * foe) continue;
                    // The seed uses tick and pair, so the 3% roll is reproducible and differs per
                    // candidate and tick. Roughly one passing candidate in 33 per tick declares
                    // war.
                    var rng = new DeterministicRandom(DeterministicRandom.Combine(
                        (ulong)(Tick + 1), (ulong)(ai * 31 + bi), 77));
                    if (rng.NextDouble() >= 0.03) continue;           // spread over attempts
                    // After the first candidate that passes the roll, the loop stops whether or
                    // not the declaration succeeds. A goal is recorded only on success.
                    if (DeclareWar(a, b, false) != DeclareWarResult.Ok) break;
                    AiRecordGoal(a, b);                               // goal = its nearest cities
                    break;
                }
            }

            // Defensive alliances between friendly countries under threat.
            for (int bi = 0; bi < n; bi++)
            {
                if (bi == ai) continue;
                var b = new CountryId(bi);
                if (Diplomacy.Allied(a, b) || Diplomacy.AtWar(a, b)) continue;
                if (Diplomacy.Relation(a, b) < 40) continue;
                long key = ai * 1000L + bi;
                // A 30-day cooldown per ordered pair. The timestamp is written only when a
                // proposal is actually sent.
                if (_aiAllianceTried.TryGetValue(key, out var tried) && Tick - tried < 30 * TicksPerDay)
                    continue;
                bool threatened = false;
                for (int ci = 0; ci < n && !threatened; ci++)
                {
                    if (ci == ai || ci == bi) continue;
                    var c = new CountryId(ci);
                    // The threat is a third country that both a and b regard with a relation below
                    // -30. The loop stops at the first such country.
                    threatened = Diplomacy.Relation(a, c) < -30 && Diplomacy.Relation(b, c) < -30;
                }
                if (!threatened) continue;
                _aiAllianceTried[key] = Tick;
                ProposeAlliance(a, b, false);
            }
        }
    }

    /// <summary>One AI economy turn for every AI country.</summary>
    void AiEconomyPass()
    {
        for (int i = 0; i < World.Countries.Count; i++)
        {
            var c = new CountryId(i);
            if (!IsHuman(c)) AiEconomyFor(c);
        }
    }

    /// <summary>Number of intact buildings of a type owned by a country.</summary>
    int AiCount(CountryId c, BuildingType t)
    {
        int n = 0;
        foreach (var b in _buildings)
            if (b.Owner == c && b.Type == t && !b.Destroyed) n++;
        return n;
    }

    /// <summary>Does the country own an intact building of this type within
    /// <paramref name="km"/> of the point?</summary>
    bool AiHasWithin(CountryId c, BuildingType t, Point64 p, double km)
    {
        double range = km * 100000;
        foreach (var b in _buildings)
            if (b.Owner == c && b.Type == t && !b.Destroyed && Geo.Distance(b.Position, p) <= range)
                return true;
        return false;
    }

    /// <summary>Finances, at most two constructions per turn, production shares
    /// and division training for one AI country.</summary>
    void AiEconomyFor(CountryId c)
    {
        var e = Economy(c);
        var capital = GetCity(World.Countries[c.Value].Capital);
        // AI countries without a capital city or any own city skip the whole economy turn.
        var cities = AiOwnCities(c);
        if (capital == null || cities.Count == 0) return;

        // Money: borrow out of the red, raise taxes; repay or lower taxes when rich.
        if (e.Money < 0)
        {
            // Borrows in steps of 50 until money reaches 20 or no loan is granted. Example: -60
            // becomes -10 and then 40 after two loans.
            while (e.Money < 20 && TakeLoan(c, 50)) { }
            if (e.Money < 0 && e.TaxLevel < 1) SetTaxLevel(c, 1);
        }
        else if (e.Money > 200)
        {
            // When rich, a country with debt repays 50 per turn. A debt-free one lowers taxes back
            // to 0 instead.
            if (e.Debt > 0) RepayLoan(c, 50);
            else if (e.TaxLevel > 0) SetTaxLevel(c, 0);
        }

        // Buys fuel from the first country in index order that accepts the trade, at most one
        // trade per turn.
        if (InfrastructureEnabled && e.Fuel < 5000)
            for (int i = 0; i < World.Countries.Count; i++)
                if (Trade(c, new CountryId(i), TradeGood.Fuel, 2) == TradeResult.Ok) break;

        // At most two constructions per turn. Each block below checks the counter, so earlier
        // priorities (power, oil, refinery, factory) crowd out later ones.
        int built = 0;
        bool atWar = false;
        var hostile = new List<CountryId>();
        // Hostile covers countries at war with c and those whose relation is below -30.
        for (int i = 0; i < World.Countries.Count; i++)
        {
            if (i == c.Value) continue;
            var o = new CountryId(i);
            if (Diplomacy.AtWar(c, o)) { atWar = true; hostile.Add(o); }
            else if (Diplomacy.Relation(c, o) < -30) hostile.Add(o);
        }

        int plantsUnderway = 0;
        foreach (var b in _buildings)
            if (b.Owner == c && b.Type == BuildingType.PowerPlant && !b.Destroyed && !b.Completed)
                plantsUnderway++;
        double generation = InfrastructureEnabled ? PowerGeneration(c) : 0;
        double demand = InfrastructureEnabled ? PowerDemand(c) : 0;
        // Each plant under construction is counted as 600 of future generation. Example: demand
        // 1000, generation 800 and one plant underway give 1400, which is not below 1100, so no
        // new plant is placed.
        bool needPower = WorstPowerRatio(c) < 0.999999999
                         && generation + plantsUnderway * 600 < demand * 1.1
                         && generation < 1.5 * demand;
        if (built < 2 && InfrastructureEnabled && needPower)
            foreach (var city in cities)
                if (AiTryPlace(c, BuildingType.PowerPlant, city.Position, 30)) { built++; break; }

        if (built < 2 && InfrastructureEnabled)
            foreach (var field in World.Map.OilFields)
            {
                if (Control.OwnerAt(field.Position) != c) continue;
                // A field is skipped when no field is found near it or when that field is already
                // taken.
                if (OilFieldNear(field.Position, out bool taken) == null || taken) continue;
                if (CanPlace(c, BuildingType.OilWell, field.Position) != PlacementResult.Ok) continue;
                // Keeps at least 50 money after paying for the well.
                if (e.Money - EconomyRules.BuildingCost(BuildingType.OilWell) < 50) continue;
                if (PlaceBuilding(c, BuildingType.OilWell, field.Position) != null)
                {
                    built++;
                    AiBuildsMade++;
                }
                // Only the first field that passes every check is attempted each turn, whether or
                // not placement succeeds.
                break;
            }

        // Each refinery is assumed to handle 1500 crude per day. Example: 3000 crude with one
        // refinery leaves 1500 > 1000, so another is placed.
        if (built < 2 && InfrastructureEnabled
            && e.CrudePerDay - AiCount(c, BuildingType.Refinery) * 1500 > 1000
            && AiTryPlace(c, BuildingType.Refinery, capital.Position, 45))
            built++;

        if (built < 2)
            foreach (var city in cities)
                if (AiTryPlace(c, BuildingType.Factory, city.Position, 25)) { built++; break; }

        // Bases and radars facing hostile countries.
        if (built < 2)
            foreach (var h in hostile)
                foreach (var p in AiHostileAnchors(c, h))
                {
                    if (built >= 2) break;
                    // A base comes first for each anchor when none stands within 150 km. A radar
                    // is placed only when a base is already near or placing one fails.
                    if (!AiHasWithin(c, BuildingType.Base, p, 150) && AiTryPlace(c, BuildingType.Base, p, 40))
                        built++;
                    else if (!AiHasWithin(c, BuildingType.Radar, p, 150) && AiTryPlace(c, BuildingType.Radar, p, 40))
                        built++;
                }

        // Air defence for the capital and for power and fuel plants.
        if (built < 2 && (atWar || hostile.Count > 0))
        {
            if (!AiHasWithin(c, BuildingType.SamLong, capital.Position, 60)
                && AiTryPlace(c, BuildingType.SamLong, capital.Position, 25))
                built++;
            // Iterates over a copy, because placing a SAM adds to the building list during the
            // loop.
            foreach (var b in new List<Building>(_buildings))
            {
                if (built >= 2) break;
                if (b.Owner != c || b.Destroyed) continue;
                if (b.Type != BuildingType.PowerPlant && b.Type != BuildingType.Refinery) continue;
                if (!AiHasWithin(c, BuildingType.SamShort, b.Position, 30)
                    && AiTryPlace(c, BuildingType.SamShort, b.Position, 20))
                    built++;
            }
        }

        if (built < 2 && AiCount(c, BuildingType.Airfield) == 0
            && AiTryPlace(c, BuildingType.Airfield, capital.Position, 45))
            built++;

        if (built < 2 && e.Money > 400)
            foreach (var city in cities)
                if (CanUpgradeCity(c, city.Id, out _) && UpgradeCity(c, city.Id)) { built++; break; }

        // Production shares and training run every turn, even when the building limit was reached.
        AiShares(c, e, atWar);
        AiDivisions(c, e, atWar, hostile);
    }

    /// <summary>Points to build forward bases at: at war, every third point of
    /// the front sector pulled 40 km toward our capital; otherwise our city
    /// nearest to their capital, pulled 30 km toward it.</summary>
    List<Point64> AiHostileAnchors(CountryId c, CountryId h)
    {
        // Returns an empty list when either capital cannot be resolved. Callers then simply place
        // nothing for that country.
        var anchors = new List<Point64>();
        var theirCapital = GetCity(World.Countries[h.Value].Capital);
        var ownCapital = GetCity(World.Countries[c.Value].Capital);
        if (theirCapital == null || ownCapital == null) return anchors;

        if (Diplomacy.AtWar(c, h))
        {
            var sector = AiSectorPoints(c, h);
            // Takes sector points 0, 3, 6 and so on. If the sector is empty, the code falls
            // through to the peacetime anchor.
            for (int i = 0; i < sector.Count; i += 3)
                anchors.Add(Toward(sector[i], ownCapital.Position, 40));
            if (anchors.Count > 0) return anchors;
        }

        City nearest = null;
        double best = double.MaxValue;
        foreach (var city in AiOwnCities(c))
        {
            double d = Geo.Distance(city.Position, theirCapital.Position);
            if (d < best) { best = d; nearest = city; }
        }
        if (nearest != null) anchors.Add(Toward(nearest.Position, theirCapital.Position, 30));
        return anchors;
    }

    /// <summary>Production shares: ground equipment by what the divisions lack,
    /// missiles and aircraft by war, bases and weak wings.</summary>
    void AiShares(CountryId c, CountryEconomy e, bool atWar)
    {
        // Only the first six equipment types are set from division needs. The rest are set
        // explicitly below.
        var need = new double[14];
        var missing = new double[14];
        foreach (var u in _units)
        {
            if (u.Owner != c || u.Destroyed) continue;
            for (int k = 0; k < 6; k++)
            {
                double want = u.Template.Stats.Need[k];
                need[k] += want;
                missing[k] += Math.Max(0, want - u.Equipment[k]);
            }
        }
        for (int k = 0; k < 6; k++)
        {
            // Example: divisions need 100 of an item and lack 25, so the gap is 0.25 and the share
            // is 5 + 15 = 20. The gap is capped at 1, so the share ranges from 5 to 65.
            double gap = need[k] > 0 ? Math.Min(1, missing[k] / need[k]) : 0;
            SetProductionShare(c, (EquipmentType)k, 5 + 60 * gap);
        }

        // Counts as struck when a recorded strike on this country (negative means none) happened
        // within the last 2400 ticks.
        bool struck = _aiLastStruck[c.Value] >= 0 && Tick - _aiLastStruck[c.Value] < 2400;
        bool hasBase = AiCount(c, BuildingType.Base) + AiCount(c, BuildingType.Airfield) > 0;
        SetProductionShare(c, EquipmentType.SamMissile, atWar ? (struck ? 35 : 20) : 5);
        SetProductionShare(c, EquipmentType.StrikeDrone, atWar && hasBase ? 15 : 5);
        SetProductionShare(c, EquipmentType.CruiseMissile, atWar && hasBase ? 5 : 0);

        bool weakWing = false;
        // A single own wing with fewer than 12 aircraft is enough to order both fighters and
        // attack aircraft.
        foreach (var w in _wings)
            if (w.Owner == c && w.Aircraft < 12) weakWing = true;
        SetProductionShare(c, EquipmentType.Fighter, weakWing ? 10 : 0);
        SetProductionShare(c, EquipmentType.AttackAircraft, weakWing ? 10 : 0);
    }

    /// <summary>Queue up to two divisions while we are weaker than the strongest
    /// hostile country or below the wanted count, and money allows.</summary>
    void AiDivisions(CountryId c, CountryEconomy e, bool atWar, List<CountryId> hostile)
    {
        // The threat is the strongest hostile country, counting its power plus its divisions in
        // training. It is scaled up by 35% when the relation is below -40, and by 20% otherwise.
        double threat = 0;
        foreach (var h in hostile)
        {
            double p = CountryPower(h);
            foreach (var training in Economy(h).Training)
            {
                var tpl = GetTemplate(h, training.TemplateId);
                // A template's worth is (Soft + Hard) / 180 * 100. Soft 120 and Hard 60 give 100.
                if (tpl != null) p += (tpl.Stats.Soft + tpl.Stats.Hard) / 180.0 * 100;
            }
            threat = Math.Max(threat, p * (Diplomacy.Relation(c, h) < -40 ? 1.35 : 1.2));
        }

        double power = CountryPower(c);
        var templates = Templates(c);
        int divisions = 0, levels = 0;
        foreach (var u in _units)
            if (u.Owner == c && !u.Destroyed) divisions++;
        foreach (var city in World.Cities)
            if (city.Founder == c) levels += city.Level;
        // The wanted count grows with the levels of cities this country founded. Twelve levels
        // give 8 + 3 = 11 divisions.
        double wanted = 8 + levels / 4.0;
        foreach (var training in e.Training)
        {
            var tpl = GetTemplate(c, training.TemplateId);
            if (tpl != null) power += (tpl.Stats.Soft + tpl.Stats.Hard) / 180.0 * 100;
            divisions++;
        }

        int queued = 0;
        // Training is allowed while weaker than the threat or below the wanted count. It also
        // needs at least 60 money, a cap of 1.6× wanted (2× for personality 2), and daily income
        // of at least 5 plus 0.5 per queued division.
        while (queued < 2
               && (power < threat || divisions < wanted)
               && e.Money - 10 >= 50
               && divisions < (Personality(c) == 2 ? 2 : 1.6) * wanted
               && e.MoneyPerDay - 0.5 * (queued + 1) >= 5)
        {
            bool ok = false;
            // At war or when outmatched, the third template is tried first, falling back to the
            // second and then the first. Otherwise only the first template is used. Missing
            // indices are skipped.
            foreach (int idx in atWar || power < threat ? new[] { 2, 1, 0 } : new[] { 0 })
            {
                if (idx < templates.Count && QueueDivision(c, templates[idx].Id) == QueueResult.Ok)
                {
                    power += (templates[idx].Stats.Soft + templates[idx].Stats.Hard) / 180.0 * 100;
                    divisions++;
                    ok = true;
                    break;
                }
            }
            // Stops as soon as no template can be queued, so a failed turn never loops.
            if (!ok) break;
            queued++;
        }
    }

    #endregion
}
