/*
 * Runs the simulation's periodic diplomacy and economy steps, and answers the placement, upgrade,
 * vision, loan and population queries the rest of the game asks. DiplomacyPass pays reparations
 * and expires treaty clauses and proposals. Every 240 ticks it also decays peace relations and
 * lets AI countries propose peace or resume wars. EconomyPass computes core territory once,
 * resolves buildings standing on ground their owner no longer controls, and refreshes rates
 * through ComputeRates. It then credits money and manpower, advances construction and city
 * upgrades, produces equipment and refits idle units. All rates live in the per-country
 * CountryEconomy array built by InitEconomy, which must run before any Economy call; the tax,
 * funding and loan methods refresh those rates at once.
 */
using System;
using Clipper2Lib;
using Frontline.Core.Geometry;
using System.Collections.Generic;
using Frontline.Core.Territory;
using Frontline.Core.World;
using GeoUnits = Frontline.Core.Geometry.Units;

namespace Frontline.Core.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Treaties are walked backwards so that RemoveAt(i) at the end of an iteration never skips the
    /// next treaty. Each clause is tested against Tick + 1, so a clause ending at tick T is cleared
    /// on the pass that runs while Tick is T - 1.
    /// </summary>
    private void DiplomacyPass()
    {
        // Counts completed blocks of 10 ticks. For example, Tick 239 gives 24, which passes the
        // day % 24 check below, so the relation and AI steps run once every 240 ticks.
        long day = (Tick + 1) / 10;
        for (int i = _treaties.Count - 1; i >= 0; i--)
        {
            var t = _treaties[i];
            if (t.HasReparations)
            {
                // Pays at most the hourly rate and never more than what is left. For example, 100
                // per call with 250 left pays 100, then 100, then 50.
                double pay = Math.Min(t.ReparationsPerHour, t.ReparationsLeft);
                // When the remainder after this payment would fall below a billionth of the total,
                // the whole remainder is paid, so floating-point dust cannot keep the clause open
                // for another pass.
                if (t.ReparationsLeft - pay < t.ReparationsTotal * 1e-9) pay = t.ReparationsLeft; // last instalment is exact
                var recv = t.ReparationsPayer == t.A ? t.B : t.A;
                Economy(t.ReparationsPayer).Money -= pay;
                Economy(recv).Money += pay;
                t.ReparationsLeft -= pay;
                // Uses the same billionth-of-total threshold as above, so completion is detected
                // on the instalment that drained the balance, and the event reports the full
                // total.
                if (t.ReparationsLeft <= t.ReparationsTotal * 1e-9)
                {
                    EmitD(SimEventType.ReparationsCompleted, t.ReparationsPayer, recv, 0, t.ReparationsTotal, null);
                    t.ReparationsPayer = CountryId.None;
                    t.ReparationsLeft = 0.0;
                }
            }
            // Fires only while at least one DMZ list is non-empty, so a zone already cleared does
            // not emit a second event. RefreshRestrictions runs after the lists are emptied, so
            // restrictions are rebuilt without them.
            if (t.DmzUntilTick > 0 && (t.DmzA.Count > 0 || t.DmzB.Count > 0) && Tick + 1 >= t.DmzUntilTick)
            {
                t.DmzA = []; t.DmzB = []; t.DmzAChunks.Clear(); t.DmzBChunks.Clear(); t.DmzUntilTick = 0; RefreshRestrictions();
                EmitD(SimEventType.DmzExpired, t.A, t.B, 0, 0.0, null);
            }
            if (t.NonAggressionUntilTick > 0 && Tick + 1 >= t.NonAggressionUntilTick)
            {
                // The pair's non-aggression is cleared only if its recorded end is no later than
                // this treaty's, so a longer pact stored in Diplomacy survives this treaty's
                // expiry.
                if (Diplomacy.NonAggressionUntil(t.A, t.B) <= t.NonAggressionUntilTick) Diplomacy.SetNonAggression(t.A, t.B, 0);
                t.NonAggressionUntilTick = 0;
                EmitD(SimEventType.NonAggressionExpired, t.A, t.B, 0, 0.0, null);
            }
            if (t.HasArmyLimit && Tick + 1 >= t.ArmyLimitUntilTick)
            {
                // The limited country is read before the reset so the expiry event can still name
                // it and the other party.
                var lim = t.ArmyLimited;
                t.ArmyLimited = CountryId.None;
                t.ArmyLimitDivisions = 0;
                EmitD(SimEventType.ArmyLimitExpired, lim, lim == t.A ? t.B : t.A, 0, 0.0, null);
            }
            // The treaty is dropped once none of its four clauses remains active.
            if (!t.HasDmz && !t.HasReparations && !t.HasNonAggression && !t.HasArmyLimit) _treaties.RemoveAt(i);
        }
        ExpireProposals();
        if (day % 24 != 0) return;
        // The j > i loop visits each unordered pair once. Relations between countries at peace
        // drift 0.2 toward zero and are clamped so they never cross it: 0.5 becomes 0.3 and 0.1
        // becomes 0. The drift is skipped entirely while HasAttitude is set.
        int n = World.Countries.Count;
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                var a = new CountryId(i);
                var b = new CountryId(j);
                if (Diplomacy.Status(a, b) == PairStatus.Peace && !HasAttitude)
                {
                    double r = Diplomacy.Relation(a, b);
                    if (r > 0) Diplomacy.SetRelation(a, b, Math.Max(0.0, r - 0.2));
                    else if (r < 0) Diplomacy.SetRelation(a, b, Math.Min(0.0, r + 0.2));
                }
            }
        AiAttitudeDrift();
        if (!AiDiplomacy) return;
        // Each AI country looks at every country it is not at peace with. A pair of two AIs is
        // handled once, from the higher index, while an AI facing a human is handled from the AI
        // side.
        for (int x = 0; x < n; x++)
        {
            var owner = new CountryId(x);
            if (IsHuman(owner)) continue;
            for (int r = 0; r < n; r++)
            {
                var target = new CountryId(r);
                if (r == x || Diplomacy.Status(owner, target) == PairStatus.Peace) continue;
                bool humanTarget = IsHuman(target);
                if (!humanTarget && r < x) continue;
                // A truce older than 30 game-days may turn back into war.
                if (Diplomacy.InTruce(owner, target) && Tick - Diplomacy.TruceSince(owner, target) >= 24 * 30 * 10)
                {
                    // A side with a war score of 20 or more restarts the war itself. The reverse
                    // check is made only for AI targets, so no war is declared on a human's behalf
                    // here, and continue skips the peace step for the pair.
                    if (WarScore(owner, target) >= 20)
                    {
                        DeclareWar(owner, target, breakTreaty: false);
                        continue;
                    }
                    if (!humanTarget && WarScore(target, owner) >= 20)
                    {
                        DeclareWar(target, owner, breakTreaty: false);
                        continue;
                    }
                }
                if (humanTarget) AiToHuman(owner, target);
                else AiToAi(owner, target);
            }
        }
    }

    // A war still too young for the no-peace guards.
    private bool EarlyWar(CountryId x, CountryId y)
    {
        var w = Diplomacy.War(x, y);
        return w != null && Tick - w.StartTick < EarlyWarTicks;
    }
    /// <summary>
    /// An AI proposes to a human at most once per 24 * 7 * 10 ticks and never while an offer from
    /// it is still pending. During a war, a desire of 30 or more sends a ceasefire. Otherwise, a
    /// desire of at least zero or a war score of at least 30 drafts terms, which are proposed only
    /// if the AI's own evaluation totals zero or more. The timestamp is stored only when something
    /// is actually sent.
    /// </summary>
    private void AiToHuman(CountryId x, CountryId y)
    {
        if (AiPeaceBlocked(x, y)) return;
        if (HasPendingFrom(x, y) || Tick - _lastProposal[x.Value, y.Value] < 24 * 7 * 10) return;
        double d = Desire(x, y);
        if (EarlyWar(x, y) && d < EarlyWarDesire) return;
        if (Diplomacy.AtWar(x, y) && d >= 30.0)
        {
            _lastProposal[x.Value, y.Value] = Tick;
            ProposeCeasefire(x, y);
            return;
        }
        if (d >= 0 || WarScore(x, y) >= 30.0)
        {
            var t = AiProposal(x, y);
            if (Evaluate(t, x).Total >= 0)
            {
                _lastProposal[x.Value, y.Value] = Tick;
                ProposePeace(t);
            }
        }
    }
    /// <summary>
    /// Between two AIs nothing is queued. The more eager side drafts terms, with ties going to x,
    /// and the treaty is signed at once if both evaluations accept. Failing that, a war becomes a
    /// truce when one side's desire is at least 30 and the other's is not negative. A war flagged
    /// by AiYoungWar needs a desire of 60 from one side before either step.
    /// </summary>
    private void AiToAi(CountryId x, CountryId y)
    {
        if (AiPeaceBlocked(x, y)) return;
        double dx = Desire(x, y), dy = Desire(y, x);
        if (EarlyWar(x, y) && Math.Max(dx, dy) < EarlyWarDesire) return;
        if (AiYoungWar(x, y) && Math.Max(dx, dy) < 60.0) return;
        var proposer = dx >= dy ? x : y;
        var target = proposer == x ? y : x;
        var t = AiProposal(proposer, target);
        if (Evaluate(t, proposer).Accepts && Evaluate(t, target).Accepts) SignTreaty(t);
        else if (Diplomacy.AtWar(x, y) && ((dx >= 30.0 && dy >= 0) || (dy >= 30.0 && dx >= 0))) MakeTruce(x, y);
    }

    // ---------- economy ----------

    public IReadOnlyList<Building> Buildings => _buildings;
    public IReadOnlyList<CityUpgrade> CityUpgrades => _upgrades;

    /// <summary>
    /// Indexed by the country's value, so it is valid only after InitEconomy has sized the array to
    /// World.Countries.
    /// </summary>
    public CountryEconomy Economy(CountryId country) => _economies[country.Value];

    private void InitEconomy()
    {
        _economies = new CountryEconomy[World.Countries.Count];
        for (int i = 0; i < _economies.Length; i++) _economies[i] = new CountryEconomy();
    }

    /// <summary>
    /// Computed once per pass and handed to IsActiveWith and ComputeRates, so a whole pass works
    /// from one territory snapshot instead of calling CoreComponent for every building.
    /// </summary>
    private TerritoryComponent?[] ComputeCores()
    {
        var a = new TerritoryComponent?[World.Countries.Count];
        for (int i = 0; i < a.Length; i++) a[i] = CoreComponent(new CountryId(i));
        return a;
    }
    /// <summary>
    /// A building counts as active only when it is finished, not destroyed, and inside its owner's
    /// core component, so one in a cut-off pocket gives nothing. IsActive applies the same test
    /// with a fresh CoreComponent lookup.
    /// </summary>
    private static bool IsActiveWith(Building b, TerritoryComponent?[] cores)
    {
        if (!b.Completed || b.Destroyed) return false;
        var core = cores[b.Owner.Value];
        return core is not null && core.Contains(b.Position);
    }
    public bool IsActive(Building b)
    {
        if (!b.Completed || b.Destroyed) return false;
        var core = CoreComponent(b.Owner);
        return core is not null && core.Contains(b.Position);
    }
    private bool ActiveBaseWithin(CountryId owner, Point64 p, double km, TerritoryComponent?[] cores)
    {
        // Kilometres become centimetres, the unit Geo.Distance is compared in throughout this
        // file; for example, 100 km becomes 1e7.
        double cm = km * 1e5;
        foreach (var b in _buildings)
            if (b.Type == BuildingType.Base && b.Owner == owner && b.Completed && !b.Destroyed
                && Geo.Distance(b.Position, p) <= cm && IsActiveWith(b, cores)) return true;
        return false;
    }

    /// <summary>
    /// Looks for a finished, standing checkpoint of a country at war with the unit's owner within
    /// 15 km. The cheap filters run first, and IsActive, which computes a core component, runs
    /// last.
    /// </summary>
    private bool NearEnemyCheckpoint(Unit u)
    {
        if (_buildings.Count == 0) return false;   // no checkpoints → none can be near
        const double radiusCm = 15e5;
        foreach (var b in _buildings)
        {
            if (b.Type != BuildingType.Checkpoint || !b.Completed || b.Destroyed
                || !Diplomacy.AtWar(b.Owner, u.Owner) || Geo.Distance(b.Position, u.Position) > radiusCm) continue;
            if (IsActive(b)) return true;
        }
        return false;
    }

    /// <summary>
    /// Takes the strongest city within 10 km, where a fortress counts double its level, and returns
    /// 1 + 0.1 times that value. A level-3 fortress gives 1.6, and no city in range gives 1.0.
    /// </summary>
    private double CityDefenseFactor(Point64 p)
    {
        const double r = 10.0 * 1e5;
        double best = 0.0;
        foreach (var c in World.Cities)
        {
            double v = c.Level * (c.Kind == CityKind.Fortress ? 2.0 : 1.0);
            if (v > best && Geo.Distance(c.Position, p) <= r) best = v;
        }
        return 1.0 + 0.1 * best;
    }

    public CountryId ControllerOf(City city) => Control.OwnerAt(city.Position);
    /// <summary>
    /// A city is occupied when the controller at its position differs from its sovereign.
    /// </summary>
    public bool IsOccupied(City city) => Control.OwnerAt(city.Position) != World.Sovereignty.OwnerAt(city.Position);

    public City? GetCity(CityId id)
    {
        foreach (var c in World.Cities) if (c.Id == id) return c;
        return null;
    }

    public int UsedFactorySlots(CityId city)
    {
        int used = 0;
        foreach (var b in _buildings)
            if (b.Type == BuildingType.Factory && !b.Destroyed && b.City == city) used++;
        return used;
    }
    public CityUpgrade? UpgradeOf(CityId city)
    {
        foreach (var u in _upgrades) if (u.City == city) return u;
        return null;
    }

    /// <summary>
    /// Picks the closest city within 50 km that the country controls and that still has a free
    /// factory slot. anyCity reports whether any controlled city was in range at all, which lets
    /// CanPlace tell NoCityNearby apart from NoFactorySlots.
    /// </summary>
    private City? FactoryCity(CountryId c, Point64 p, out bool anyCity)
    {
        double maxCm = 50.0 * 1e5;
        City? target = null;
        double bestDist = double.MaxValue;
        anyCity = false;
        foreach (var city in World.Cities)
        {
            double d = Geo.Distance(city.Position, p);
            if (d > maxCm) continue;
            if (Control.OwnerAt(city.Position) != c) continue;
            anyCity = true;
            if (UsedFactorySlots(city.Id) < EconomyRules.FactorySlots(city) && d < bestDist)
            {
                bestDist = d;
                target = city;
            }
        }
        return target;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: land, own control, inside the
    /// core, DMZ for military types, a 5 km gap to any standing building, type-specific rules,
    /// infrastructure rules, and cost last. A caller therefore sees NotEnoughMoney only when
    /// everything else would pass.
    /// </summary>
    public PlacementResult CanPlace(CountryId c, BuildingType t, Point64 p)
    {
        if (!World.Map.IsLand(p)) return PlacementResult.NotLand;
        if (Control.OwnerAt(p) != c) return PlacementResult.NotOwnTerritory;
        var core = CoreComponent(c);
        if (core is null || !core.Contains(p)) return PlacementResult.InPocket;
        if (t == BuildingType.Base || t == BuildingType.Checkpoint || t == BuildingType.Radar
            || t == BuildingType.SamShort || t == BuildingType.SamLong || t == BuildingType.Airfield)
        {
            if (InDemilitarizedZone(c, p)) return PlacementResult.InDemilitarizedZone;
        }
        double minGap = 5.0 * 1e5;
        foreach (var b in _buildings)
            if (!b.Destroyed && Geo.Distance(b.Position, p) < minGap) return PlacementResult.TooClose;
        if (t == BuildingType.Factory)
        {
            var city = FactoryCity(c, p, out bool anyCity);
            if (!anyCity) return PlacementResult.NoCityNearby;
            if (city == null) return PlacementResult.NoFactorySlots;
        }
        else if (t == BuildingType.Checkpoint)
        {
            // must lie on a border: within 10 km of another country's territory (16-sample probe)
            bool nearBorder = false;
            const double borderSampleCm = 1e6; // 10 km in cm
            // Probes sixteen points at 22.5-degree steps on a 10 km circle. Only a probe owned by
            // another country counts, so unowned ground never satisfies the border rule.
            for (int i = 0; i < 16 && !nearBorder; i++)
            {
                double a = i * Math.PI / 8.0;
                var s = new Point64(p.X + (long)Math.Round(Math.Cos(a) * borderSampleCm),
                                    p.Y + (long)Math.Round(Math.Sin(a) * borderSampleCm));
                var owner = Control.OwnerAt(s);
                if (owner != CountryId.None && owner != c) nearBorder = true;
            }
            if (!nearBorder) return PlacementResult.NotNearBorder;
        }
        var infra = CheckInfrastructurePlacement(c, t, p);
        if (infra != PlacementResult.Ok) return infra;
        if (Economy(c).Money < PlacementCost(c, t, p)) return PlacementResult.NotEnoughMoney;
        return PlacementResult.Ok;
    }

    private Building AddBuilding(CountryId owner, BuildingType type, Point64 p, double progress)
    {
        var b = new Building
        {
            Id = new BuildingId(_nextBuildingId++),
            Owner = owner, Type = type, Position = p, Progress = progress,
        };
        // A factory is bound to the nearest controlled city with a free slot; if none qualifies,
        // its City stays unset. OnBuildingAdded runs only after the building is in the list.
        if (type == BuildingType.Factory && FactoryCity(owner, p, out _) is { } host) b.City = host.Id;
        _buildings.Add(b);
        OnBuildingAdded(b);
        return b;
    }

    public Building? PlaceBuilding(CountryId c, BuildingType t, Point64 p)
    {
        if (CanPlace(c, t, p) != PlacementResult.Ok) return null;
        // Charges the same cost that CanPlace checked. The new building starts at zero progress,
        // and EconomyPass advances it.
        Economy(c).Money -= PlacementCost(c, t, p);
        return AddBuilding(c, t, p, 0.0);
    }

    /// <summary>Places a pre-built game-start structure: no cost; bypasses
    /// the money check without mutating Money.
    /// Same CanPlace gate otherwise.</summary>
    internal Building? PlaceFreeBuilding(CountryId c, BuildingType t, Point64 p)
    {
        double saved = Economy(c).Money;
        // Money is raised just above the cost so that only the money check is neutralised, then
        // restored to the saved value whatever the outcome. The structure starts complete with
        // progress 1.0.
        Economy(c).Money = Math.Max(saved, PlacementCost(c, t, p) + 1.0);
        var r = CanPlace(c, t, p);
        Economy(c).Money = saved;
        return r != PlacementResult.Ok ? null : AddBuilding(c, t, p, 1.0);
    }

    public bool CanUpgradeCity(CountryId c, CityId cityId, out string? reasonCode)
    {
        var city = GetCity(cityId);
        reasonCode = null;
        if (city is null || Control.OwnerAt(city.Position) != c) { reasonCode = "NotControlled"; return false; }
        if (IsOccupied(city)) { reasonCode = "Occupied"; return false; }
        // Level 5 is the cap, and the cost checked is the one for the next level, Level + 1.
        if (city.Level >= 5) { reasonCode = "MaxLevel"; return false; }
        if (UpgradeOf(cityId) is not null) { reasonCode = "InProgress"; return false; }
        if (Economy(c).Money < EconomyRules.CityUpgradeCost(city.Level + 1))
        {
            reasonCode = "NotEnoughMoney"; return false;
        }
        return true;
    }

    public bool UpgradeCity(CountryId c, CityId cityId)
    {
        if (!CanUpgradeCity(c, cityId, out _)) return false;
        var city = GetCity(cityId)!;
        int target = city.Level + 1;
        Economy(c).Money -= EconomyRules.CityUpgradeCost(target);
        // The upgrade records the level it will reach. EconomyPass advances it and applies that
        // level on completion.
        _upgrades.Add(new CityUpgrade { City = cityId, TargetLevel = target, Progress = 0.0 });
        return true;
    }
    /// <summary>
    /// Builds a new list of circles, each a centre and a radius in centimetres, on every call.
    /// Units see 30 km plus their template's bonus and controlled cities see 30 km, and recon adds
    /// its own circles. Active buildings add a radius by type, and a radar whose power ratio is
    /// below 0.5 sees 75 km instead of 150.
    /// </summary>
    public IReadOnlyList<KeyValuePair<Point64, long>> VisionSources(CountryId viewer)
    {
        var sources = new List<KeyValuePair<Point64, long>>();
        foreach (var u in _units)
            if (u.Owner == viewer && !u.Destroyed)
                sources.Add(new KeyValuePair<Point64, long>(
                    u.Position, GeoUnits.KmToCm(30.0 + u.Template.Stats.VisionBonusKm)));
        foreach (var c in World.Cities)
            if (Control.OwnerAt(c.Position) == viewer)
                sources.Add(new KeyValuePair<Point64, long>(c.Position, GeoUnits.KmToCm(30.0)));

        var cores = ComputeCores();
        AddReconVision(viewer, sources, cores);

        foreach (var b in _buildings)
        {
            if (b.Owner != viewer || !IsActiveWith(b, cores)) continue;
            double km = b.Type switch
            {
                BuildingType.Base => 30.0,
                BuildingType.Checkpoint => 40.0,
                BuildingType.Radar => 150.0 * (PowerRatioOf(b) < 0.5 ? 0.5 : 1.0),
                _ => 0.0
            };
            if (km > 0.0) sources.Add(new KeyValuePair<Point64, long>(b.Position, GeoUnits.KmToCm(km)));
        }
        return sources;
    }

    /// <summary>
    /// Rebuilds every vision source, core components included, on each call. A point is visible if
    /// it lies within any circle, with the boundary counting as inside.
    /// </summary>
    public bool IsVisible(CountryId viewer, Point64 p)
    {
        foreach (var src in VisionSources(viewer))
            if (Geo.Distance(src.Key, p) <= src.Value) return true;
        return false;
    }

    public void SetTaxLevel(CountryId c, int level)
    {
        // Levels are clamped to -1, 0 or 1; for example, 5 becomes 1.
        Economy(c).TaxLevel = Math.Max(-1, Math.Min(1, level));
        RefreshEconomyRates();
    }
    public void SetArmyFunding(CountryId c, int level)
    {
        Economy(c).ArmyFunding = Math.Max(-1, Math.Min(1, level));
        RefreshEconomyRates();
    }
    public double CreditLimit(CountryId c)
    {
        var e = Economy(c);
        // The limit is 30 times current tax plus factory income and is never negative; upkeep is
        // not subtracted.
        return Math.Max(0.0, 30.0 * (e.TaxIncome + e.FactoryIncome));
    }
    public bool TakeLoan(CountryId c, double amount)
    {
        // Rates are refreshed first so the limit reflects current income. A loan that would push
        // debt past the limit, with 1e-9 tolerance, is refused whole rather than granted in part.
        RefreshEconomyRates();
        var e = Economy(c);
        if (amount <= 0.0 || e.Debt + amount > CreditLimit(c) + 1e-9) return false;
        e.Debt += amount;
        e.Money += amount;
        RefreshEconomyRates();
        return true;
    }
    public double RepayLoan(CountryId c, double amount)
    {
        var e = Economy(c);
        // Pays the smallest of the request, the debt and the cash on hand, never below zero.
        // Asking for 500 with debt 300 and money 200 pays 200.
        double pay = Math.Max(0.0, Math.Min(amount, Math.Min(e.Debt, e.Money)));
        e.Debt -= pay;
        e.Money -= pay;
        RefreshEconomyRates();
        return pay;
    }

    /// <summary>
    /// Population is 100,000 per level, scaled by the share not lost; level 3 with a loss of 0.2
    /// gives 240,000.
    /// </summary>
    public static double PopulationOf(City city) => city.Level * 100000.0 * (1.0 - city.PopulationLoss);
    public int PopulationTrend(City city)
    {
        // Returns -1 while the city is occupied or a fight is near, unless loss has reached its
        // 0.6 cap. It returns +1 while the city is recovering.
        if (IsOccupied(city) || BattleNear(city)) return city.PopulationLoss >= 0.6 ? 0 : -1;
        return city.PopulationLoss > 0.0 ? 1 : 0;
    }
    private bool BattleNear(City city)
    {
        const double radius = 10.0 * 1e5;
        foreach (var u in _units)
            if (!u.Destroyed && u.Contacts.Count > 0 && Geo.Distance(u.Position, city.Position) <= radius) return true;
        return false;
    }
    private void UpdatePopulation()
    {
        foreach (var city in World.Cities)
        {
            // Occupation adds 0.01 and a nearby battle 0.02. Without either, loss recovers by
            // 0.005. Each call applies a twenty-fourth of that and clamps the result to 0..0.6;
            // occupied with a battle gives 0.03 / 24 = 0.00125 per call.
            double target = 0.0;
            if (IsOccupied(city)) target += 0.01;
            if (BattleNear(city)) target += 0.02;
            if (target <= 0.0) target = -0.005;
            city.PopulationLoss = Math.Max(0.0, Math.Min(0.6,
                city.PopulationLoss + target / 24.0));
        }
    }
    internal void StrikeNearCity(Point64 p)
    {
        const double radius = 15.0 * 1e5;
        City? best = null;
        // Only the single closest city within 15 km takes the hit, and <= lets a city exactly at
        // the radius qualify.
        double bestDist = radius;
        foreach (var city in World.Cities)
        {
            double d = Geo.Distance(city.Position, p);
            if (d <= bestDist) { bestDist = d; best = city; }
        }
        if (best != null)
            best.PopulationLoss = Math.Min(0.6,
                best.PopulationLoss + 0.02);
    }

    public void RefreshEconomyRates() => ComputeRates(ComputeCores());

    /// <summary>
    /// Every per-country rate field is zeroed first because each later loop only adds to it.
    /// </summary>
    private void ComputeRates(TerritoryComponent?[] cores)
    {
        foreach (var e in _economies)
        {
            e.MoneyPerDay = 0.0;
            e.ManpowerPerDay = 0.0;
            e.ProductionPerDay = 0.0;
            e.TaxIncome = 0.0;
            e.FactoryIncome = 0.0;
            e.ArmyUpkeep = 0.0;
        }

        foreach (var city in World.Cities)
        {
            var controller = Control.OwnerAt(city.Position);
            if (controller == CountryId.None) continue;
            bool occupied = controller != World.Sovereignty.OwnerAt(city.Position);
            var eco = _economies[controller.Value];
            // Tax per city is the tax factor times 1.3 for ports, times level times 2, halved if
            // occupied, and scaled from 0.75 to 1.0 by power when infrastructure is on. It is then
            // scaled by the remaining population. A full-power level-2 port at factor 1 with no
            // loss and no occupation gives 5.2.
            eco.TaxIncome += EconomyRules.TaxIncomeFactor(eco.TaxLevel)
                * (city.Kind == CityKind.Port ? 1.3 : 1.0) * city.Level * 2.0 * (occupied ? 0.5 : 1.0)
                * (InfrastructureEnabled ? 0.75 + 0.25 * CityPowerRatio(city) : 1.0)
                * (1.0 - city.PopulationLoss);
            if (city.Kind == CityKind.Mining && !occupied)
                eco.ProductionPerDay += 5.0;
            if (!occupied)
                eco.ManpowerPerDay += EconomyRules.TaxManpowerFactor(eco.TaxLevel)
                    * (city.Kind == CityKind.Agrarian ? 1.5 : 1.0) * city.Level * 300.0 * (1.0 - city.PopulationLoss);
        }

        // Completed factory inside its owner's core: +2 money, up to +10 production/day by power.
        foreach (var b in _buildings)
        {
            if (b.Type != BuildingType.Factory) continue;
            if (!IsActiveWith(b, cores)) continue;
            var e = _economies[b.Owner.Value];
            e.FactoryIncome += 2.0;
            e.ProductionPerDay += 10.0 * PowerRatioOf(b);
        }

        // Capital bonus: a country whose capital city it completely controls.
        foreach (var c in World.Countries)
        {
            var capital = GetCity(c.Capital);
            // The capital bonus needs only control of the capital's position, not sovereignty.
            if (capital != null && Control.OwnerAt(capital.Position) == c.Id)
                _economies[c.Id.Value].ProductionPerDay += 10.0;
        }

        foreach (var u in _units)
        {
            if (u.Destroyed) continue;
            var e = _economies[u.Owner.Value];
            // Each living unit costs 0.5 per day, scaled by its owner's funding level.
            e.ArmyUpkeep += 0.5 * EconomyRules.FundingUpkeepFactor(e.ArmyFunding);
        }

        // ApplyRealmRates runs before the final sum, so anything it adds to the fields summed
        // below is included.
        ApplyRealmRates();
        foreach (var e in _economies)
        {
            // Interest is 0.1% of debt per day; debt of 1,000 costs 1.
            e.DebtInterest = e.Debt * 0.001;
            e.MoneyPerDay = e.TaxIncome + e.FactoryIncome - e.ArmyUpkeep - e.DebtInterest - e.IntrigueUpkeep + e.Tribute;
        }
    }

    private void EconomyPass()
    {
        // Cores are computed once before the cleanup, and the same snapshot serves activity
        // checks, rates, training and refits for the rest of the pass.
        var cores = ComputeCores();
        // (1) Ownership-change cleanup: a building no longer on its owner's ground is
        // captured (power buildings, with infrastructure on) or destroyed.
        foreach (var b in _buildings)
        {
            if (b.Destroyed) continue;
            var controller = Control.OwnerAt(b.Position);
            if (controller == b.Owner) continue;
            if (InfrastructureEnabled && controller != CountryId.None && IsPowerBuilding(b.Type))
            {
                var prev = b.Owner;
                b.Owner = controller;
                // A captured building keeps its progress but loses half its health.
                b.Health *= 0.5;
                EmitD(SimEventType.BuildingCaptured, prev, controller, 0, 0.0, b.Id);
            }
            else
            {
                b.Destroyed = true;
                _events.Add(new SimEvent
                {
                    Tick = Tick, Type = SimEventType.BuildingLost, A = b.Owner,
                    B = controller, U = UnitId.None, V = UnitId.None,
                    Building = b.Id, City = CityId.None,
                });
            }
        }

        // Population is updated before rates so that this call's income already reflects the new
        // loss.
        UpdatePopulation();
        ComputeRates(cores);

        foreach (var e in _economies)
        {
            // Each call credits a twenty-fourth of the daily rate, so a negative rate drains
            // money.
            e.Money += e.MoneyPerDay / 24.0;
            e.Manpower += e.ManpowerPerDay / 24.0;
        }

        foreach (var b in _buildings)
        {
            if (b.Destroyed || b.Completed) continue;
            // Progress grows by 1 / (days * 24) per call, so a 5-day building needs 120 calls. The
            // 1e-9 slack absorbs rounding from the repeated additions.
            b.Progress += 1.0 / (EconomyRules.BuildingDays(b.Type) * 24.0);
            if (b.Progress >= 1.0 - 1e-9)
            {
                b.Progress = 1.0;
                _events.Add(new SimEvent
                {
                    Tick = Tick, Type = SimEventType.BuildingCompleted, A = b.Owner,
                    B = CountryId.None, U = UnitId.None, V = UnitId.None,
                    Building = b.Id, City = CityId.None,
                });
            }
        }

        // City upgrades: cancelled when the owner no longer controls the city.
        for (int i = _upgrades.Count - 1; i >= 0; i--)
        {
            var up = _upgrades[i];
            var city = GetCity(up.City)!;
            var controller = Control.OwnerAt(city.Position);
            var sovereign = World.Sovereignty.OwnerAt(city.Position);
            // The upgrade stops as soon as control and sovereignty differ, even though
            // CanUpgradeCity only checked the controller at start.
            if (controller != sovereign)
            {
                _upgrades.RemoveAt(i);
                _events.Add(new SimEvent
                {
                    Tick = Tick, Type = SimEventType.CityUpgradeCancelled, A = sovereign,
                    B = controller, U = UnitId.None, V = UnitId.None,
                    Building = BuildingId.None, City = city.Id,
                });
                continue;
            }
            up.Progress += 1.0 / (EconomyRules.CityUpgradeDays(up.TargetLevel) * 24.0);
            if (up.Progress >= 1.0 - 1e-9)
            {
                var target = GetCity(up.City)!;
                target.Level = up.TargetLevel;
                _upgrades.RemoveAt(i);
                _events.Add(new SimEvent
                {
                    Tick = Tick, Type = SimEventType.CityUpgraded, A = World.Sovereignty.OwnerAt(target.Position),
                    B = CountryId.None, U = UnitId.None, V = UnitId.None,
                    Building = BuildingId.None, City = target.Id,
                });
            }
        }

        // Equipment production then in-strength training.
        for (int i = 0; i < _economies.Length; i++)
        {
            var e = _economies[i];
            var country = new CountryId(i);
            // Equipment is produced only while money is non-negative, but training completes
            // either way.
            if (e.Money >= 0.0) ProduceEquipment(e, ProductionFactor(country));
            CompleteTraining(country, e, cores);
        }

        // Reinforce / re-equip every idle own unit.
        foreach (var u in _units)
        {
            if (u.Destroyed) continue;
            var e = _economies[u.Owner.Value];
            // Units are skipped if their country has negative money, if they are in contact, or if
            // their supply is under 0.5. Being within 100 km of an active own base quadruples both
            // reinforcement and re-equip rates.
            if (e.Money < 0.0) continue;
            if (u.Contacts.Count > 0) continue;
            if (u.Supply < 0.5) continue;
            bool nearBase = ActiveBaseWithin(u.Owner, u.Position, 100, cores);

            if (u.Strength < u.MaxStrength)
            {
                // With a funding factor of 1, a unit near a base gains up to 200 strength, limited
                // by its missing strength and the country's manpower.
                double amount = Math.Min(50.0 * (nearBase ? 4.0 : 1.0) * EconomyRules.FundingReinforceFactor(e.ArmyFunding),
                    Math.Min(u.MaxStrength - u.Strength, e.Manpower));
                if (amount > 0.0)
                {
                    u.Strength += amount;
                    e.Manpower -= amount;
                }
            }
            double reequipRate = 0.02 * (nearBase ? 4.0 : 1.0) * EconomyRules.FundingReinforceFactor(e.ArmyFunding);
            var need = u.Template.Stats.Need;
            // Covers 14 equipment slots. Each call moves at most rate times need per slot, limited
            // by stock and the missing amount. A need of 100 at a rate of 0.02 moves 2, or 8 near
            // a base.
            for (int eq = 0; eq < 14; eq++)
            {
                if (need[eq] <= 0.0) continue;
                if (u.EquipmentHave[eq] >= need[eq]) continue;
                double take = Math.Min(e.Stock[eq], Math.Min(need[eq] - u.EquipmentHave[eq], need[eq] * reequipRate));
                if (take <= 0.0) continue;
                u.EquipmentHave[eq] += take;
                e.Stock[eq] -= take;
            }
        }
    }

    /// <summary>
    /// Tries three fallbacks in order: the active base closest to the capital, then the capital if
    /// it is still controlled, then the highest-level city the country both owns and controls
    /// inside its core. Among equal levels, the first city found wins. Bases are considered only
    /// when the capital city exists, since distance is measured to it. Returns false with a default
    /// point when all three fail.
    /// </summary>
    private bool TryDeployPoint(CountryId country, TerritoryComponent?[] cores, out Point64 point)
    {
        var capital = GetCity(World.Countries[country.Value].Capital);

        // 1. Nearest completed Base inside their own core, by distance to capital.
        var nearestBase = default(Building);
        double bestDist = double.MaxValue;
        if (capital != null)
            foreach (var b in _buildings)
            {
                if (b.Type != BuildingType.Base) continue;
                if (b.Owner != country) continue;
                if (!IsActiveWith(b, cores)) continue;
                double d = Geo.Distance(b.Position, capital.Position);
                if (d < bestDist)
                {
                    bestDist = d;
                    nearestBase = b;
                }
            }
        if (nearestBase != null)
        {
            point = nearestBase.Position;
            return true;
        }

        // 2. The capital, if still controlled.
        if (capital != null && Control.OwnerAt(capital.Position) == country)
        {
            point = capital.Position;
            return true;
        }

        // 3. Largest own city inside the core.
        City? biggest = null;
        var core = cores[country.Value];
        if (core != null)
            foreach (var city in World.Cities)
            {
                if (World.Sovereignty.OwnerAt(city.Position) != country) continue;
                if (Control.OwnerAt(city.Position) != country) continue;
                if (!core.Contains(city.Position)) continue;
                if (biggest == null || city.Level > biggest.Level) biggest = city;
            }
        if (biggest != null)
        {
            point = biggest.Position;
            return true;
        }

        point = default;
        return false;
    }

    // ---------- infrastructure ----------

    public bool InfrastructureEnabled { get; set; }

    public IReadOnlyList<PowerLine> PowerLines => _powerLines;
}
