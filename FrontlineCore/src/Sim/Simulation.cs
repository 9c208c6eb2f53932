/*
 * Runs the turn-by-turn war simulation over a world map, with its units, diplomacy state and
 * pathfinding grid. Step advances one tick in a fixed order: it refreshes terrain, finds enemy
 * contacts through a spatial hash, resolves combat, then retreats and destructions, movement, the
 * air pass and territory capture. Every tenth tick it also runs the hourly passes. Units, contact
 * pairs and events live in shared lists that each stage reads and rewrites, so moving a stage
 * changes what the later stages see. Orders only edit a unit's path and target lists, which
 * movement then consumes tick by tick.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Save;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

public sealed partial class Simulation
{
    public World.World World { get; }
    public Diplomacy Diplomacy { get; }
    public NavGrid Nav { get; }
    public long Tick { get; private set; }
    /// Game date: a tick is six minutes from SimRules.StartDate, 240 ticks a day.
    public DateTime Date => SimRules.StartDate.AddMinutes(Tick * 6);
    /// <summary>
    /// When false, Step skips Combat, but retreat, destruction and capture still run.
    /// </summary>
    public bool CombatEnabled { get; set; } = true;
    public IReadOnlyList<Unit> Units => _units;
    /// <summary>
    /// Rebuilt near the end of each Step from this tick's contact pairs, leaving out any pair with
    /// a destroyed unit.
    /// </summary>
    public IReadOnlyList<KeyValuePair<UnitId, UnitId>> Engagements => _engagements;

    public ulong StateHash() => SaveGame.Hash(this);

    readonly List<Unit> _units = new();
    readonly List<SimEvent> _events = new();
    /// <summary>
    /// Spatial buckets of units keyed by HashKey. Lists are emptied and reused rather than removed,
    /// and _hashKeys records which buckets are non-empty, so the next BuildContacts clears only
    /// those.
    /// </summary>
    readonly Dictionary<long, List<Unit>> _hash = new();
    readonly List<long> _hashKeys = new();
    readonly List<KeyValuePair<UnitId, UnitId>> _engagements = new();
    /// <summary>
    /// Each entry is an at-war pair within contact range, with the lower unit id first.
    /// </summary>
    readonly List<Unit[]> _pairs = new();
    /// <summary>
    /// Pair keys from the previous and current tick. BuildContacts swaps the two sets each tick and
    /// reports a battle start only for keys missing from the previous set.
    /// </summary>
    HashSet<long> _previousPairs = new();
    HashSet<long> _currentPairs = new();
    /// <summary>
    /// Hash cell side, 2.5e6 cm = 25 km. This is larger than the 15.5 km contact distance, so
    /// scanning the 3×3 block of cells around a unit finds every unit in range.
    /// </summary>
    const double ContactCellCm = 2.5e6;

    readonly long[] _aiLastStruck = new long[256];
    readonly Dictionary<int, Point64> _aiAttack = new();
    readonly Dictionary<int, int> _aiUnsupplied = new();
    readonly Dictionary<long, long> _aiAllianceTried = new();
    long _aiFrontsTick = -1;
    public int Difficulty = 1;
    public string AiLastPlan = "";

    readonly Dictionary<long, WarGoal> _warGoals = new();
    readonly Dictionary<int, Dictionary<long, double>> _aiLastSectorPower = new();
    readonly Dictionary<long, long> _aiGoalTreatyLast = new();
    readonly Dictionary<long, int> _aiGoalTreatyTries = new();
    readonly Dictionary<long, long> _aiRefusalStart = new();
    readonly HashSet<long> _aiGoalExtended = new();
    public int AiReserveShifts;
    List<Territory.FrontLine> _aiFronts;
    bool _aiStruckInit;
    double[,] _attitude;
    int[] _personality;
    bool[] _alertOn;

    readonly List<Salvo> _salvos = new();
    readonly List<Projectile> _projectiles = new();
    readonly List<Interception> _interceptions = new();
    readonly List<Projectile> _ended = new();
    int _nextSalvoId, _nextProjectileId;
    readonly Dictionary<int, double> _shotBank = new();
    // Shot banks already refilled in this tick's air pass: a bank refills once a tick, however
    // many salvos it engages.
    [Transient] HashSet<int> _refilledBanks;
    readonly List<PowerLineRepair> _lineRepairs = new();

    readonly List<AirWing> _wings = new();
    readonly Dictionary<int, double> _wingBank = new();

    readonly List<Proposal> _proposals = new();
    readonly List<ActiveTreaty> _treaties = new();
    int _nextProposalId = 1, _nextTreatyId = 1;
    const long ProposalLifeDays = 7, CallToArmsLifeDays = 3;
    /// Lifetime of an ordinary proposal, the full span of its expiry bar.
    public const long ProposalExpiryTicks = ProposalLifeDays * TicksPerDay;
    /// <summary>
    /// Lies far below any real tick. Using a quarter of long.MinValue leaves headroom, so
    /// subtracting it from a tick count does not overflow a long.
    /// </summary>
    const long NeverProposed = long.MinValue / 4;

    List<DivisionTemplate>[] _templates;
    int _nextTemplateId, _nextWingId;

    bool _statsDirty = true;
    bool[] _human;
    bool _hasDmz;
    bool _statsValid;
    long _statsTick;
    double[,] _occupiedKm2;
    double[] _sovereignKm2;
    double[,] _cityHeld;
    double[] _sovereignCity;
    long[,] _lastProposal;
    List<ChunkKey> _sortedChunks;
    const double MinDistrictAreaKm2 = 25, DistrictCutoffM2 = 100;
    /// <summary>
    /// 240 ticks of six minutes make 24 hours. EarlyWarTicks is 14 days, which is 3360 ticks.
    /// </summary>
    const long TicksPerDay = 240L, EarlyWarTicks = 14 * TicksPerDay;
    const double EarlyWarDesire = 50;

    CountryEconomy[] _economies;
    readonly Dictionary<long, double[]> _borderLength = new();
    readonly List<Building> _buildings = new();
    readonly List<CityUpgrade> _upgrades = new();
    readonly List<PowerLine> _powerLines = new();
    int _nextBuildingId;
    readonly Dictionary<int, double> _buildingRatio = new();
    double[] _cityRatio, _fuelRatio, _powerGen, _powerDemand, _worstRatio;
    bool[] _powerShort, _fuelShort;
    List<PowerComponentInfo>[] _components;
    internal bool SuppressAutoLine;

    readonly List<int> _downBridges = new();
    bool[] _bridgeDown;
    readonly List<BridgeRepair> _repairs = new();
    /// <summary>
    /// Tried in this order: straight away from the enemy first, then deviations alternating on each
    /// side that widen by 30°, and finally 180°, which points back toward the enemy.
    /// </summary>
    static readonly double[] RetreatAnglesDeg = { 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150, 180 };

    [SaveSince(7)]
    CourtState _court = new();

    /// <summary>
    /// Order matters here, because the Init calls run after World, Diplomacy and Nav are set. The
    /// war filters are built last, once Diplomacy exists.
    /// </summary>
    public Simulation(World.World world)
    {
        World = world;
        Diplomacy = new Diplomacy(world.Countries.Count);
        Nav = new NavGrid(world);
        InitEconomy();
        InitArmy();
        InitInfrastructure();
        InitDiplomacy();
        _warFilters = new Func<CountryId, bool>[world.Countries.Count];
        for (var a = 0; a < _warFilters.Length; a++)
        {
            // C# shares a for-loop variable across iterations, so each lambda captures its own
            // copy of the country id. The filter reads Diplomacy live and so follows wars declared
            // or ended later.
            var me = new CountryId(a);
            _warFilters[a] = o => Diplomacy.AtWar(me, o);
        }
    }

    /// <summary>
    /// One predicate per country index, passed to Control.Assign during capture.
    /// </summary>
    readonly Func<CountryId, bool>[] _warFilters;
    /// <summary>
    /// Ids only ever increase here. BuildContacts and PairKey depend on id order to give each pair
    /// a unique key.
    /// </summary>
    int _nextUnitId;

    /// <summary>
    /// Uses the first template in the owner's list.
    /// </summary>
    public Unit SpawnUnit(CountryId owner, Point64 position, string name)
        => SpawnUnit(owner, position, name, _templates[owner.Value][0]);

    public Unit SpawnUnit(CountryId owner, Point64 position, string name, DivisionTemplate template)
    {
        // A new unit starts at full men, organization and supply. Its capture point is its spawn
        // position, so its first capture sweep does not start from the origin.
        var u = new Unit
        {
            Id = new UnitId(_nextUnitId++),
            Owner = owner,
            Name = name,
            Position = position,
            Template = template,
            MaxStrength = template.Stats.Men,
            Strength = template.Stats.Men,
            Organization = 1.0,
            Supply = 1.0,
            State = UnitState.Idle,
            LastCapturePoint = position
        };
        // Copies the first 14 needed equipment counts, so the unit starts fully equipped.
        for (var i = 0; i < 14; i++)
            u.EquipmentHave[i] = template.Stats.Need[i];
        _units.Add(u);
        return u;
    }

    /// <summary>
    /// Linear scan. Destroyed units stay in the list until the end of Step, so this can return a
    /// unit marked Destroyed.
    /// </summary>
    public Unit? GetUnit(UnitId id)
    {
        foreach (var u in _units)
            if (u.Id == id) return u;
        return null;
    }

    /// <summary>
    /// Returns false for missing, destroyed or retreating units. With append, the new route starts
    /// from the last queued waypoint. Orders are cleared only after the pathfinder succeeds, so a
    /// failed order leaves the old orders in place.
    /// </summary>
    public bool OrderMove(UnitId id, Point64 target, bool append)
    {
        var u = GetUnit(id);
        if (u is null || u.Destroyed || u.State == UnitState.Retreating) return false;
        var from = append && u.PathList.Count > 0 ? u.PathList[^1] : u.Position;
        var route = Nav.FindPath(u.Owner, from, target, Diplomacy);
        if (route is null) return false;
        if (!append)
        {
            u.PathList.Clear();
            u.TargetList.Clear();
        }
        u.PathList.AddRange(route);
        u.TargetList.Add(target);
        return true;
    }

    // Spread a group across the target, perpendicular to the approach.
    public void OrderMoveGroup(IReadOnlyList<UnitId> ids, Point64 target, bool append)
    {
        var us = new List<Unit>();
        foreach (var id in ids)
            if (GetUnit(id) is Unit u && !u.Destroyed) us.Add(u);
        if (us.Count == 0) return;
        // Sorts by X descending, then Y ascending, so each unit gets the same slot regardless of
        // the order of the ids passed in.
        us.Sort((a, b) =>
            (b.Position.X != a.Position.X ? b.Position.X.CompareTo(a.Position.X) : a.Position.Y.CompareTo(b.Position.Y)));
        double cx = 0, cy = 0;
        foreach (var u in us) { cx += u.Position.X; cy += u.Position.Y; }
        cx /= us.Count;
        cy /= us.Count;
        double dx = target.X - cx, dy = target.Y - cy;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Unit vector perpendicular to the centroid-to-target direction. If the target is within 1
        // cm of the centroid, the group is spread along +Y instead.
        double px = len > 1 ? -dy / len : 0, py = len > 1 ? dx / len : 1;
        const double spacing = 1.5e6;
        for (var i = 0; i < us.Count; i++)
        {
            // Slots are centred on the target 15 km apart. For three units the offsets are −15, 0
            // and +15 km; for four they are −22.5, −7.5, 7.5 and 22.5 km.
            double off = (i - (us.Count - 1) * 0.5) * spacing;
            var goal = new Point64(target.X + (long)(px * off), target.Y + (long)(py * off));
            if (!OrderMove(us[i].Id, goal, append))
                OrderMove(us[i].Id, target, append); // spacing landed somewhere unpathable; fall back to the target
        }
    }

    /// <summary>
    /// Does not touch State. A retreating unit keeps moving, because retreat follows RetreatTarget
    /// and not the path list.
    /// </summary>
    public void Stop(UnitId id)
    {
        var u = GetUnit(id);
        if (u is null) return;
        u.PathList.Clear();
        u.TargetList.Clear();
    }

    /// <summary>
    /// Returns a copy, so the caller owns the list and later events go into the now empty internal
    /// list.
    /// </summary>
    public List<SimEvent> DrainEvents()
    {
        var list = new List<SimEvent>(_events);
        _events.Clear();
        return list;
    }

    /// <summary>
    /// Positions are in centimetres, and there are 100000 cm in a km.
    /// </summary>
    static double DistKm(Point64 a, Point64 b)  => Geo.Distance(a, b) / 100000.0;

    /// <summary>
    /// Rechecks terrain only after the unit has moved from where terrain was last sampled. 25e8 is
    /// the square of 5e4 cm, so the threshold is 0.5 km.
    /// </summary>
    void EnsureTerrain(Unit u)
    {
        if (u.TerrainValid && Geo.Dist2(u.Position, u.TerrainPosition) < 25e8)
            return;
        u.Terrain = World.Map.TerrainAt(u.Position);
        u.TerrainPosition = u.Position;
        u.TerrainValid = true;
    }

    /// <summary>
    /// Base radius of 10 km scaled by the terrain rule's third value; a value of 0.5 gives 5 km.
    /// </summary>
    long ZocRadiusCm(Unit u)
        => Geometry.Units.KmToCm(10 * TerrainRules.Get(u.Terrain).Item3);

    // Contactable and ZoC-capable: owned by someone we are not at war with.
    bool IsNeutral(CountryId owner, CountryId self)
        => owner != CountryId.None && owner != self && !Diplomacy.AtWar(self, owner);

    /// <summary>
    /// Stamps the event with the current tick and leaves no building or city attached.
    /// </summary>
    void Emit(SimEventType type, CountryId a, CountryId b, UnitId u, UnitId v, double area)
    {
        _events.Add(new SimEvent
        {
            Tick = Tick, Type = type, A = a, B = b, U = u, V = v, AreaM2 = area,
            Building = BuildingId.None, City = CityId.None
        });
    }

    /// <summary>
    /// Puts a's id in the high 32 bits and b's id in the low 32. The uint cast stops sign
    /// extension. For ids 3 and 7 the key is (3 &lt;&lt; 32) | 7. Argument order matters, and
    /// callers pass the lower id first.
    /// </summary>
    static long PairKey(Unit a, Unit b)
        => ((long)a.Id.Value << 32) | (uint)b.Id.Value;

    // Distance from point to segment, km.
    static double DistToSegmentKm(Point64 p, Point64 a, Point64 b)
    {
        double vx = b.X - a.X, vy = b.Y - a.Y;
        double l2 = vx * vx + vy * vy;
        // A segment shorter than 1 cm is treated as the single point a.
        double t = l2 < 1 ? 0 : ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / l2;
        // Clamping projects onto the segment rather than the infinite line, so ends beyond a or b
        // measure distance to the nearest endpoint.
        t = Math.Max(0, Math.Min(1, t));
        double dx = a.X + vx * t - p.X, dy = a.Y + vy * t - p.Y;
        return Math.Sqrt(dx * dx + dy * dy) / 100000.0;
    }

    /// <summary>
    /// Contacts must come before combat. Retreat checks must see this tick's damage, and movement
    /// must follow them so new retreaters move at once. Capture comes last because it reads this
    /// tick's MovedThisTick.
    /// </summary>
    public void Step()
    {
        foreach (var u in _units)
        {
            EnsureTerrain(u);
            u.MovedThisTick = false;
            u.Contacts.Clear();
        }

        BuildContacts();
        if (CombatEnabled)
            Combat(0.1);
        RetreatAndDestroy();
        Movement(0.1);
        AirTick();
        Capture();

        foreach (var u in _units)
        {
            // With dt of 0.1 hour, entrenchment grows by 0.1 × EntrenchFactor per still tick up to
            // 24. At factor 1 it reaches full in 240 ticks, one day.
            if (u.MovedThisTick)
                u.EntrenchHours = 0;
            else
                u.EntrenchHours = Math.Min(24, u.EntrenchHours + 0.1 * u.Template.Stats.EntrenchFactor);
            // Out of contact and at least half supplied, organization regains 0.004 per tick, so
            // going from 0 to 1 takes 250 ticks.
            if (u.Contacts.Count == 0 && u.Supply >= 0.5)
                u.Organization = Math.Min(1, u.Organization + 0.004);
        }

        // Fires on ticks 9, 19, 29 and so on: every tenth tick, once per game hour.
        if ((Tick + 1) % 10 == 0) HourlyPass();

        _engagements.Clear();
        foreach (var p in _pairs)
            if (!p[0].Destroyed && !p[1].Destroyed)
                _engagements.Add(new KeyValuePair<UnitId, UnitId>(p[0].Id, p[1].Id));

        // Comes after the engagement list is built, since _pairs still holds references to units
        // removed here.
        _units.RemoveAll(u => u.Destroyed);
        // Capture reads MovedLastTick next tick to spot a unit that has just stopped.
        foreach (var u in _units) u.MovedLastTick = u.MovedThisTick;
        Tick++;
    }

    void BuildContacts()
    {
        _pairs.Clear();
        // Swapping reuses both sets without allocation. With no war anywhere, the method returns
        // with an empty current set and no contacts. The previous set is then empty next tick, so
        // surviving contacts report a battle start again once fighting resumes.
        var swap = _previousPairs;
        _previousPairs = _currentPairs;
        _currentPairs = swap;
        _currentPairs.Clear();
        if (!Diplomacy.AnyWar) return;
        foreach (var k in _hashKeys) _hash[k].Clear();
        _hashKeys.Clear();
        foreach (var u in _units)
        {
            long k = HashKey(u.Position.X, u.Position.Y);
            if (!_hash.TryGetValue(k, out var bucket))
            {
                bucket = new List<Unit>();
                _hash[k] = bucket;
            }
            // An empty bucket means this is its first unit this tick, so the key is recorded for
            // clearing.
            if (bucket.Count == 0) _hashKeys.Add(k);
            bucket.Add(u);
        }

        // 1.55e6 cm, i.e. 15.5 km.
        double maxDist = 1.55e6;
        foreach (var a in _units)
        {
            // Same cell formula as HashKey. Math.Floor keeps negative coordinates in the correct
            // cell, where a plain cast would truncate toward zero.
            long cx = (long)Math.Floor(a.Position.X / ContactCellCm);
            long cy = (long)Math.Floor(a.Position.Y / ContactCellCm);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    long k = ((cx + dx) << 32) ^ ((cy + dy) & 0xFFFFFFFFL);
                    if (!_hash.TryGetValue(k, out var bucket)) continue;
                    foreach (var b in bucket)
                    {
                        // Requiring a higher id visits each pair once with the lower id first, and
                        // also excludes a unit pairing with itself.
                        if (b.Id.Value <= a.Id.Value || !Diplomacy.AtWar(a.Owner, b.Owner)) continue;
                        // A pair with one retreating unit still counts as contact, which blocks
                        // that unit's organization recovery. Combat skips such pairs.
                        if (a.State == UnitState.Retreating && b.State == UnitState.Retreating) continue;
                        if (Geo.Distance(a.Position, b.Position) > maxDist) continue;
                        _pairs.Add(new[] { a, b });
                    }
                }
        }

        // Sorting by id pair fixes the order of combat and of BattleStarted events, independent of
        // the grid layout and the unit list order.
        _pairs.Sort((x, y) => x[0].Id.Value != y[0].Id.Value
            ? x[0].Id.Value.CompareTo(y[0].Id.Value)
            : x[1].Id.Value.CompareTo(y[1].Id.Value));

        foreach (var p in _pairs)
        {
            p[0].Contacts.Add(p[1]);
            p[1].Contacts.Add(p[0]);
            long k = PairKey(p[0], p[1]);
            _currentPairs.Add(k);
            if (!_previousPairs.Contains(k))
                Emit(SimEventType.BattleStarted, p[0].Owner, p[1].Owner, p[0].Id, p[1].Id, 0);
        }
    }

    /// <summary>
    /// Cell x goes in the high 32 bits and is XORed with cell y masked to 32 bits, so a negative y
    /// cannot overwrite x. For position (6e6, −1e6), cx = 2 and cy = −1, giving the key (2 &lt;&lt;
    /// 32) ^ 0xFFFFFFFF.
    /// </summary>
    static long HashKey(long x, long y)
    {
        long cx = (long)Math.Floor(x / ContactCellCm);
        long cy = (long)Math.Floor(y / ContactCellCm);
        return (cx << 32) ^ (cy & 0xFFFFFFFFL);
    }

    /// <summary>
    /// Power must be computed for every unit before any Strike, since Strike divides by the
    /// victim's power. Damage is gathered first and applied only after all strikes, so the order of
    /// pairs within a tick does not change the result.
    /// </summary>
    void Combat(double dt)
    {
        if (_pairs.Count == 0) return;
        foreach (var u in _units)
        {
            UpdateCombatData(u);
            // Organization scales power from 0.3 to 1, and supply from 0.5 to 1. At 0.5
            // organization and 0.5 supply the multiplier is 0.65 × 0.75 = 0.4875.
            u.Power = u.State == UnitState.Retreating ? 0
                : ReferenceAttack(u) * (0.3 + 0.7 * u.Organization) * (0.5 + 0.5 * u.Supply)
                  * SkillFactor(u.Owner, Skill.Martial);
            u.FightingContacts = 0;
            u.DamageStrength = 0;
            u.DamageOrg = 0;
        }

        // Only pairs where neither side is retreating are counted, so an attacker's output is
        // split evenly across the fights it actually strikes in.
        foreach (var p in _pairs)
            if (p[0].State != UnitState.Retreating && p[1].State != UnitState.Retreating)
            { p[0].FightingContacts++; p[1].FightingContacts++; }

        foreach (var p in _pairs)
        {
            var a = p[0]; var b = p[1];
            if (a.State == UnitState.Retreating || b.State == UnitState.Retreating) continue;
            Strike(a, b, dt);
            Strike(b, a, dt);
        }

        foreach (var u in _units)
        {
            if (u.DamageStrength == 0 && u.DamageOrg == 0) continue;
            LoseStrength(u, u.DamageStrength);
            u.Organization = Math.Max(0, u.Organization - u.DamageOrg);
        }
    }

    /// <summary>
    /// A victim with no movement intent defends. It gets the terrain's second value, up to +50%
    /// from a full 24 hours of entrenchment, and the city factor. A moving victim starts from 1.
    /// For a = 1000, dt = 0.1 and d = 2, the strength damage is 0.004 × 1000 × 0.1 / 2 = 0.2.
    /// Organization damage scales with attack over the victim's own power, floored at 1 so that
    /// zero power cannot divide by zero.
    /// </summary>
    void Strike(Unit attacker, Unit victim, double dt)
    {
        double a = AttackVs(attacker, victim) * (0.3 + 0.7 * attacker.Organization)
                   * (0.5 + 0.5 * attacker.Supply) * SkillFactor(attacker.Owner, Skill.Martial) / attacker.FightingContacts;
        bool inAttack = !victim.HasMovementIntent;
        double d = inAttack
            ? TerrainRules.Get(victim.Terrain).Item2
              * (1 + 0.5 * victim.EntrenchHours / 24) * CityDefenseFactor(victim.Position)
            : 1;
        d *= Quality(victim, inAttack);
        double dStr = 0.004 * a * dt / d;
        victim.DamageStrength += dStr;
        Diplomacy.War(attacker.Owner, victim.Owner)?.AddLoss(victim.Owner, dStr);
        victim.DamageOrg += 0.08 * (a / Math.Max(victim.Power, 1)) * dt / d;
    }

    /// <summary>
    /// Below 500 strength a unit is destroyed. Otherwise a disorganized unit in contact, under 0.25
    /// organization, retreats if a retreat point exists and surrenders if not. Either way it stays
    /// in the list until Step removes it.
    /// </summary>
    void RetreatAndDestroy()
    {
        foreach (var u in _units)
        {
            if (u.Strength < 500)
            {
                u.Destroyed = true;
                RecordUnitLoss(u);
                Emit(SimEventType.UnitDestroyed, u.Owner, CountryId.None, u.Id, UnitId.None, 0);
            }
            else if (u.Organization < 0.25 && u.State != UnitState.Retreating && u.Contacts.Count > 0)
            {
                if (TryFindRetreat(u, out var target))
                {
                    u.State = UnitState.Retreating;
                    u.RetreatTarget = target;
                    // Orders are dropped because retreat steers only toward RetreatTarget.
                    u.PathList.Clear();
                    u.TargetList.Clear();
                    Emit(SimEventType.UnitRetreating, u.Owner, CountryId.None, u.Id, UnitId.None, 0);
                }
                else
                {
                    u.Destroyed = true;
                    RecordUnitLoss(u);
                    Emit(SimEventType.UnitSurrendered, u.Owner, CountryId.None, u.Id, UnitId.None, 0);
                }
            }
        }
    }

    /// <summary>
    /// Needs at least one contact, which the caller checks, since the enemy centroid divides by the
    /// contact count. Candidate points are 30 km away, along the direction from the enemy centroid
    /// rotated by each angle. The first pass accepts only the unit's own territory. The second pass
    /// accepts any passable point not held by a country it is at peace with.
    /// </summary>
    bool TryFindRetreat(Unit u, out Point64 target)
    {
        double ex = 0, ey = 0;
        foreach (var e in u.Contacts) { ex += e.Position.X; ey += e.Position.Y; }
        ex /= u.Contacts.Count; ey /= u.Contacts.Count;
        double dx = u.Position.X - ex, dy = u.Position.Y - ey;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // When the unit sits on the enemy centroid the direction is undefined, so it defaults to
        // +X.
        if (len < 1) { dx = 1; dy = 0; len = 1; }
        dx /= len; dy /= len;
        const double stepCm = 3e6; // 30 km

        for (var pass = 0; pass < 2; pass++)
        foreach (var deg in RetreatAnglesDeg)
        {
            double rad = deg * Math.PI / 180.0;
            // Standard 2D rotation of the escape direction by the candidate angle.
            double rx = dx * Math.Cos(rad) - dy * Math.Sin(rad);
            double ry = dx * Math.Sin(rad) + dy * Math.Cos(rad);
            var cand = new Point64(u.Position.X + (long)(rx * stepCm), u.Position.Y + (long)(ry * stepCm));
            if (!Nav.IsPassable(cand)) continue;
            var owner = Nav.OwnerAt(cand);
            if (pass == 0 ? owner != u.Owner : IsNeutral(owner, u.Owner)) continue;
            target = cand;
            return true;
        }

        // No candidate found. The caller then surrenders the unit.
        target = u.Position;
        return false;
    }

    void Movement(double dt)
    {
        foreach (var u in _units)
        {
            if (u.Destroyed) continue;
            // Retreat takes priority over queued orders, which are cleared when retreat begins.
            if (u.State == UnitState.Retreating)
                MoveRetreating(u, dt);
            else if (u.PathList.Count > 0)
                MovePath(u, dt);
            if (!u.MovedThisTick)
                u.RailTransport = false;

            // A retreat that ended this tick has already set Idle, so the unit is given Engaged,
            // Moving or Idle in the same tick. Contact outranks movement.
            if (u.State != UnitState.Retreating)
            {
                if (u.Contacts.Count > 0)
                    u.State = UnitState.Engaged;
                else if (u.MovedThisTick)
                    u.State = UnitState.Moving;
                else
                    u.State = UnitState.Idle;
            }
        }
    }

    /// <summary>
    /// Rail moves 16 km/h. Otherwise the step is 2 × bonus × EffectiveSpeed km/h, where the bonus
    /// is 1.5 on a road with no destroyed bridge nearby and the terrain's first value elsewhere.
    /// With dt = 0.1 and speed 4 on a road, that is 2 × 1.5 × 4 × 0.1 = 1.2 km. An enemy checkpoint
    /// nearby halves the step.
    /// </summary>
    double StepCm(Unit u, double dt)
    {
        double stepCm;
        if (RailBonus(u))
        {
            u.RailTransport = true;
            stepCm = 16 * dt * 100000.0;
        }
        else
        {
            bool onRoad = World.Map.RoadIndex.IsOnRoad(u.Position, 0.5)
                          && !NearDestroyedBridge(u.Position, BridgeKind.Road);
            double roadBonus = onRoad ? 1.5 : TerrainRules.Get(u.Terrain).Item1;
            stepCm = 2 * roadBonus * EffectiveSpeed(u) * dt * 100000.0;
        }
        if (NearEnemyCheckpoint(u))
            stepCm *= 0.5;
        return stepCm;
    }

    /// <summary>
    /// Snaps exactly onto the target when it is within one step. Otherwise it moves a rounded step
    /// along the straight line toward it.
    /// </summary>
    static Point64 Advance(Point64 from, Point64 to, double stepCm, out bool arrived)
    {
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double rem = Math.Sqrt(dx * dx + dy * dy);
        if (rem <= stepCm) { arrived = true; return to; }
        arrived = false;
        return new Point64(
            from.X + (long)Math.Round(dx / rem * stepCm),
            from.Y + (long)Math.Round(dy / rem * stepCm));
    }

    void MoveRetreating(Unit u, double dt)
    {
        var p = Advance(u.Position, u.RetreatTarget, StepCm(u, dt), out bool arrived);
        // If the next point is not land the retreat simply ends there, and the unit does not move
        // this tick.
        if (!World.Map.IsLand(p)) { u.State = UnitState.Idle; return; }
        u.Position = p;
        u.MovedThisTick = true;
        if (arrived)
            u.State = UnitState.Idle;
    }

    /// <summary>
    /// Needs a non-empty path. Whole waypoints are consumed while step length remains, but the
    /// final waypoint is always reached through Advance. The move is then vetoed if it enters enemy
    /// contact range, enemy-held neutral land or a demilitarized zone.
    /// </summary>
    void MovePath(Unit u, double dt)
    {
        var p = u.Position;
        double stepCm = StepCm(u, dt);
        var idx = 0;
        bool reachedWp;
        while (true)
        {
            var wp = u.PathList[idx];
            double d = Geo.Distance(p, wp);
            if (d <= stepCm && idx + 1 < u.PathList.Count)
            {
                stepCm -= d;
                p = wp;
                idx++;
                continue;
            }
            p = Advance(p, wp, stepCm, out reachedWp);
            break;
        }

        const double enemyZocCm = 1.5e6; // 15 km
        foreach (var e in _units)
        {
            if (e.State == UnitState.Retreating || e.Destroyed || !Diplomacy.AtWar(u.Owner, e.Owner)) continue;
            double before = Geo.Distance(u.Position, e.Position);
            double after = Geo.Distance(p, e.Position);
            // A move that ends within 15 km of an active enemy and closer than before is dropped
            // entirely. The unit stays put and keeps its path.
            if (after < enemyZocCm && after < before) return;
        }

        var owner = Control.OwnerAt(p);
        // Entering a neutral country's land or a demilitarized zone cancels all orders instead of
        // moving.
        if (IsNeutral(owner, u.Owner) || (_hasDmz && InDemilitarizedZone(u.Owner, p)))
        {
            u.PathList.Clear();
            u.TargetList.Clear();
            return;
        }

        u.Position = p;
        u.MovedThisTick = true;
        // Pops the nodes crossed this tick, plus the last waypoint if it was reached.
        int popped = idx + (reachedWp ? 1 : 0);
        if (popped > 0) u.PathList.RemoveRange(0, popped);
        if (u.PathList.Count == 0)
            u.TargetList.Clear();
    }

    TerritoryLayer Control => World.Control;

    /// <summary>
    /// Territory is taken along the stretch a unit covered since its last capture point, widened by
    /// its ZoC radius and minus enemy ZoC.
    /// </summary>
    void Capture()
    {
        if (!Diplomacy.AnyWar)
        {
            // In peacetime the capture points follow the units, so moves made before a war cannot
            // sweep territory once it starts.
            foreach (var u in _units) u.LastCapturePoint = u.Position;
            return;
        }

        const double thresholdCm = 50000; // 0.5 km
        foreach (var u in _units)
        {
            if (u.Destroyed) continue;
            if (u.State == UnitState.Retreating)
            {
                u.LastCapturePoint = u.Position;
                continue;
            }

            double dist = Geo.Distance(u.LastCapturePoint, u.Position);
            bool stopped = u.MovedLastTick && !u.MovedThisTick;
            // A moving unit captures each time it has covered 0.5 km. A unit that stopped this
            // tick captures the leftover stretch of any length. Below the threshold while moving,
            // the point is kept and the distance keeps accumulating.
            if (u.MovedThisTick ? dist >= thresholdCm : (stopped && dist > 0))
            {
                long radiusCm = ZocRadiusCm(u);
                var corridor = Geo.Corridor(u.LastCapturePoint, u.Position, radiusCm);
                corridor = SubtractEnemyZoc(u, corridor, u.LastCapturePoint, u.Position, radiusCm);
                if (corridor.Count > 0)
                    Control.Assign(corridor, u.Owner, _warFilters[u.Owner.Value]);
                u.LastCapturePoint = u.Position;
            }
            else if (!u.MovedThisTick)
            {
                // A unit that was already still has nothing to sweep.
                u.LastCapturePoint = u.Position;
            }
        }
    }

    Paths64 SubtractEnemyZoc(Unit u, Paths64 area, Point64 a, Point64 b, long radiusCm)
    {
        Paths64? blockers = null;
        // Own radius plus the base ZoC radius plus a small pad.
        double rangeKm = radiusCm / 100000.0 + 10 + 0.5;
        foreach (var e in _units)
        {
            if (e.State == UnitState.Retreating || e.Destroyed || !Diplomacy.AtWar(u.Owner, e.Owner)) continue;
            if (DistToSegmentKm(e.Position, a, b) > rangeKm) continue;
            blockers ??= new Paths64();
            blockers.AddRange(Geo.Corridor(e.Position, e.Position, ZocRadiusCm(e)));
        }

        if (blockers is null) return area;
        // Only the piece containing the unit's current position is kept, so ground cut off by
        // enemy ZoC is not captured.
        return KeepContaining(Clipper.Difference(area, Clipper.Union(blockers, FillRule.NonZero), FillRule.NonZero), b);
    }

    // Keeps only the parts of the area around the given point.
    static Paths64 KeepContaining(Paths64 area, Point64 p)
    {
        if (area.Count == 0) return area;
        // If the point lies outside the remaining area, for example when the unit stands inside
        // enemy ZoC, nothing is captured.
        if (!Geo.Contains(area, p)) return new Paths64();
        Paths64? keep = null;
        foreach (var path in area)
        {
            // Skips negatively oriented rings, which Clipper's output uses for holes.
            if (!Clipper.IsPositive(path)) continue;
            if (Clipper.PointInPolygon(p, path) == PointInPolygonResult.IsOutside) continue;
            keep ??= new Paths64();
            keep.Add(path);
        }
        // Intersecting with the kept outer rings removes the other pieces while restoring the
        // holes that lie inside the kept ones.
        return keep is null ? area : Clipper.Intersect(area, keep, FillRule.NonZero);
    }

    /// <summary>
    /// Runs the hourly stages in a fixed order, with held territory updated before supply is
    /// recalculated.
    /// </summary>
    void HourlyPass()
    {
        HoldCapture();
        UpdateSupply();
        CollapsePockets();
        EconomyPass();
        DiplomacyPass();
        RealmPass();
        IntriguePass();
        BridgePass();
        InfrastructurePass();
        AirHourly();
    }

    /// <summary>
    /// Each hour, a unit standing on ground held by another country claims a disk of its ZoC radius
    /// around itself, minus enemy ZoC. Unowned ground is not claimed this way.
    /// </summary>
    void HoldCapture()
    {
        if (!Diplomacy.AnyWar) return;
        foreach (var u in _units)
        {
            if (u.State == UnitState.Retreating || u.Destroyed) continue;
            var occ = Control.OwnerAt(u.Position);
            if (occ == CountryId.None || occ == u.Owner) continue;
            long radiusCm = ZocRadiusCm(u);
            var area = Geo.Corridor(u.Position, u.Position, radiusCm);
            area = SubtractEnemyZoc(u, area, u.Position, u.Position, radiusCm);
            if (area.Count > 0)
                Control.Assign(area, u.Owner, _warFilters[u.Owner.Value]);
        }
    }

    // The component holding the capital, else the largest one.
    TerritoryComponent? CoreComponent(CountryId c)
    {
        // The capital is found by scanning all cities. If it lies in none of the country's
        // components, the result falls back to the largest area, and ties keep the first
        // component.
        var comps = Control.GetComponents(c);
        if (comps.Count == 0) return null;
        var cap = World.Countries[c.Value].Capital;
        foreach (var city in World.Cities)
            if (city.Id == cap && Control.ComponentAt(c, city.Position) is { } atCap)
                return atCap;
        var best = comps[0];
        foreach (var comp in comps)
            if (comp.AreaM2 > best.AreaM2) best = comp;
        return best;
    }
}
