/*
 * Holds the air war, the unit-versus-unit combat helpers and the start of wars for the simulation.
 * Players or the computer give a wing a mission through the SetAirMission overloads.
 * AviationHourly then runs the missions in a fixed order: rebasing, air-to-air losses, SAM fire,
 * close support and bomber sorties, refit, and removal of empty wings. Recon, fuel demand and
 * fighter interception of salvos read the same wing list and airfield state. The diplomacy part
 * sets up per-country arrays in InitDiplomacy, which must run before the human flags are set.
 * DeclareWar then applies relation, legitimacy and treaty effects and pulls allies and guarantors
 * into the war.
 */
namespace Frontline.Core.Sim;

using System;
using System.Collections.Generic;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;
using Clipper2Lib;

public sealed partial class Simulation
{
    /// <summary>Attack value of <paramref name="att"/> against <paramref name="vic"/>: soft/hard
    /// attack split by the victim's hardness, armor penalised by terrain and cities, and
    /// reduced when the attacker's piercing doesn't beat the victim's armor.</summary>
    internal double AttackVs(Unit att, Unit vic)
    {
        // Terrain and city scaling only touch the breakthrough terms (CurSoftB, CurHardB), so a
        // unit with no breakthrough values keeps a factor of 1.
        double terrain = 1;
        if (att.CurSoftB > 0 || att.CurHardB > 0)
        {
            terrain = ArmyRules.ArmorTerrainFactor(vic.Terrain);
            // The city factor multiplies the terrain factor, so armor fighting into a city on
            // rough ground takes both factors.
            if (CityDefenseFactor(vic.Position) > 1)
                terrain *= ArmyRules.CityArmorFactor;
        }
        double hardness = vic.Template.Stats.Hardness;
        // Hardness blends soft and hard attack. With hardness 0.25, three quarters of the soft
        // attack and a quarter of the hard attack count, and the sum is scaled by
        // RefMen/RefAttack.
        double attack = ((att.CurSoftA + att.CurSoftB * terrain) * (1 - hardness) +
                         (att.CurHardA + att.CurHardB * terrain) * hardness) / ArmyRules.RefAttack * ArmyRules.RefMen;
        double piercing = att.Template.Stats.Piercing;
        double armor = vic.Template.Stats.Armor;
        // Full attack when piercing at least matches armor, otherwise linear from 0.5. For
        // example, piercing 30 against armor 60 gives 0.5 + 0.5*0.5 = 0.75.
        double pierce = piercing >= armor ? 1 : 0.5 + 0.5 * piercing / armor;
        return attack * pierce;
    }

    /// <summary>
    /// Defense (stationary) or breakthrough per man relative to the reference value, clamped to
    /// [0.5, 2]. A ratio of 3 becomes 2 and 0.2 becomes 0.5. Max(Strength, 1) avoids dividing by
    /// zero for units with no strength.
    /// </summary>
    internal static double Quality(Unit v, bool stationary)
    {
        double ratio = stationary
            ? v.CurDefense / ArmyRules.RefDefPerMan / Math.Max(v.Strength, 1)
            : v.CurBreakthrough / ArmyRules.RefBrkPerMan / Math.Max(v.Strength, 1);
        return Math.Max(0.5, Math.Min(2, ratio));
    }

    /// <summary>Removes strength and the matching share of the unit's equipment.</summary>
    void LoseStrength(Unit u, double amount)
    {
        double strength = u.Strength;
        // Loss is capped at the current strength, so strength never goes negative. A zero-strength
        // unit returns here before the division below.
        double lost = Math.Min(amount, strength);
        if (lost <= 0)
            return;
        u.Strength = strength - lost;
        // Equipment shrinks in proportion to strength. Losing 25 of 100 keeps 0.75 of every
        // equipment entry.
        double keep = 1 - lost / strength;
        for (int i = 0; i < u.EquipmentHave.Length; i++)
            u.EquipmentHave[i] *= keep;
    }

    // --- Aviation ---

    public bool AiAir { get; set; }

    public IReadOnlyList<AirWing> AirWings => _wings;

    /// <summary>
    /// Linear search by id; returns null when no wing has that id.
    /// </summary>
    public AirWing? GetWing(int id)
    {
        foreach (var w in _wings)
            if (w.Id == id)
                return w;
        return null;
    }

    public int WingsAt(int airfieldId)
    {
        int count = 0;
        foreach (var w in _wings)
            if (w.AirfieldId == airfieldId)
                count++;
        return count;
    }

    /// <summary>
    /// True only for an in-range index that is an airfield owned by owner and counted as active for
    /// the given core components.
    /// </summary>
    bool AirfieldActive(int id, CountryId owner, TerritoryComponent[] cores)
    {
        if (id < 0 || id >= _buildings.Count)
            return false;
        var b = _buildings[id];
        return b.Type == BuildingType.Airfield && b.Owner == owner && IsActiveWith(b, cores);
    }

    /// <summary>
    /// Convenience overload that drops the created wing.
    /// </summary>
    public AviationResult CreateAirWing(CountryId c, WingType type, int airfieldId) =>
        CreateAirWing(c, type, airfieldId, out _);

    /// <summary>Raises a wing of 12 aircraft at an active airfield (at most 4 wings per field),
    /// paying 10 money and 12 aircraft from stock.</summary>
    public AviationResult CreateAirWing(CountryId c, WingType type, int airfieldId, out AirWing? wing)
    {
        wing = null;
        // Checks run cheapest first, and every failure returns before any money or stock is taken,
        // so payment happens only on Ok.
        if (airfieldId < 0 || airfieldId >= _buildings.Count ||
            _buildings[airfieldId].Type != BuildingType.Airfield ||
            _buildings[airfieldId].Owner != c || _buildings[airfieldId].Destroyed)
            return AviationResult.NoAirfield;
        if (!AirfieldActive(airfieldId, c, ComputeCores()))
            return AviationResult.AirfieldInactive;
        // WingsAt counts every wing based at the field, whatever its mission, so the cap of four
        // covers idle wings too.
        if (WingsAt(airfieldId) >= 4)
            return AviationResult.AirfieldFull;
        var economy = Economy(c);
        if (economy.Money < 10)
            return AviationResult.NotEnoughMoney;
        // The wing type maps to one equipment slot in the country's stock, and this slot is
        // charged 12 aircraft.
        int equipment = (int)AviationRules.Equipment(type);
        if (economy.Stock[equipment] < 12)
            return AviationResult.NotEnoughAircraft;
        economy.Money -= 10;
        economy.Stock[equipment] -= 12;
        wing = AddWing(c, type, airfieldId);
        return AviationResult.Ok;
    }

    /// <summary>
    /// Appends a full 12-aircraft wing with a fresh id and no mission, without checking airfield,
    /// money or stock. CreateAirWing does those checks before calling it.
    /// </summary>
    internal AirWing AddWing(CountryId c, WingType type, int airfieldId)
    {
        var wing = new AirWing
        {
            Id = _nextWingId++,
            Owner = c,
            Type = type,
            Aircraft = 12,
            AirfieldId = airfieldId,
        };
        _wings.Add(wing);
        return wing;
    }

    /// <summary>Distance in km from the wing's airfield.</summary>
    double DistanceFromAirfield(AirWing w, Point64 p) =>
        Geo.Distance(_buildings[w.AirfieldId].Position, p) / 100000;

    public AviationResult SetAirMission(CountryId c, int wingId, AirMission mission, Point64 center)
    {
        var wing = GetWing(wingId);
        if (wing is null || wing.Owner != c)
            return AviationResult.NoWing;
        // Strike is excluded because it needs a target and goes through the other overload. A wing
        // type accepts only its own mission from AviationRules.MissionFor.
        if (mission == AirMission.None || mission == AirMission.Strike ||
            AviationRules.MissionFor(wing.Type) != mission)
            return AviationResult.InvalidMission;
        if (DistanceFromAirfield(wing, center) > AviationRules.RangeKm(wing.Type))
            return AviationResult.OutOfRange;
        // Only mission and center change. NextSortieTick and MissionTarget keep their old values.
        wing.Mission = mission;
        wing.MissionCenter = center;
        return AviationResult.Ok;
    }

    /// <summary>Sends a bomber wing against a building, bridge or power line of a country at war.</summary>
    public AviationResult SetAirMission(CountryId c, int wingId, StrikeTarget target)
    {
        var wing = GetWing(wingId);
        if (wing is null || wing.Owner != c)
            return AviationResult.NoWing;
        // Only bombers strike, and unit targets are refused, which is why BomberSortie handles
        // only buildings, bridges and power lines.
        if (wing.Type != WingType.Bomber || target.Kind == StrikeTargetKind.Unit)
            return AviationResult.InvalidMission;
        if (!TargetPosition(target, out var position))
            return AviationResult.InvalidTarget;
        // Targets with no owner, or owned by the wing's own country, are rejected before the war
        // check.
        var victim = TargetOwner(target);
        if (victim == CountryId.None || victim == c)
            return AviationResult.InvalidTarget;
        if (!Diplomacy.AtWar(c, victim))
            return AviationResult.NotAtWar;
        if (DistanceFromAirfield(wing, position) > AviationRules.RangeKm(wing.Type))
            return AviationResult.OutOfRange;
        wing.Mission = AirMission.Strike;
        wing.MissionTarget = target;
        wing.MissionCenter = position;
        // Setting NextSortieTick to the current tick makes the first sortie fly on the next hourly
        // pass, because that pass compares against Tick + 1.
        wing.NextSortieTick = Tick;
        return AviationResult.Ok;
    }

    /// <summary>
    /// Only resets the mission. An idle wing stops flying and becomes eligible for the hourly
    /// refit.
    /// </summary>
    public bool ClearAirMission(CountryId c, int wingId)
    {
        var wing = GetWing(wingId);
        if (wing is null || wing.Owner != c)
            return false;
        wing.Mission = AirMission.None;
        return true;
    }

    /// <summary>Disbands a wing; its remaining aircraft go back to stock.</summary>
    public bool DisbandAirWing(CountryId c, int wingId)
    {
        var wing = GetWing(wingId);
        if (wing is null || wing.Owner != c)
            return false;
        // All remaining aircraft return to the type's equipment slot, including any fractional
        // remainder left by losses.
        Economy(c).Stock[(int)AviationRules.Equipment(wing.Type)] += wing.Aircraft;
        _wings.Remove(wing);
        return true;
    }

    /// <summary>
    /// Adds one vision circle (center, radius in cm) per recon wing of the viewer that still has
    /// aircraft and an active airfield.
    /// </summary>
    void AddReconVision(CountryId viewer, List<KeyValuePair<Point64, long>> list, TerritoryComponent[] cores)
    {
        foreach (var w in _wings)
            if (w.Owner == viewer && w.Mission == AirMission.Recon && w.Aircraft > 0 &&
                AirfieldActive(w.AirfieldId, viewer, cores))
                list.Add(new KeyValuePair<Point64, long>(w.MissionCenter,
                    Frontline.Core.Geometry.Units.KmToCm(AviationRules.RadiusKm(AirMission.Recon))));
    }

    /// <summary>
    /// Any wing with a mission draws fuel scaled by its fill level. A wing at 6 of 12 aircraft
    /// draws half the type's hourly rate.
    /// </summary>
    double WingFuelDemand(CountryId c)
    {
        double demand = 0;
        foreach (var w in _wings)
            if (w.Owner == c && w.Mission != AirMission.None)
                demand += AviationRules.FuelPerHour(w.Type) * w.Aircraft / 12;
        return demand;
    }

    /// <summary>
    /// Airfield health times the owner's fuel ratio when infrastructure is on. A field at 0.8
    /// health with fuel at 0.5 yields 0.4.
    /// </summary>
    double WingEffectiveness(AirWing w)
    {
        double eff = _buildings[w.AirfieldId].Health;
        if (InfrastructureEnabled)
            eff *= _fuelRatio[w.Owner.Value];
        return eff;
    }

    /// <summary>
    /// Only tests mission and distance (radius km converted to cm). Callers check aircraft count
    /// and airfield status themselves.
    /// </summary>
    bool PatrolCovers(AirWing p, Point64 point) =>
        p.Mission == AirMission.Patrol &&
        Geo.Distance(p.MissionCenter, point) <= AviationRules.RadiusKm(AirMission.Patrol) * 100000;

    /// <summary>Patrolling fighters of the defender (or its allies at war with the shooter)
    /// try to shoot down projectiles of a salvo whose path passes their patrol area.
    /// Returns the number of kills.</summary>
    int EngageFighters(Salvo s, List<Projectile> live, Point64[] from, Point64[] to, TerritoryComponent[] cores)
    {
        // Only drones (60%) and cruise missiles (40%) can be shot down by fighters. Other weapons
        // return 0 at once.
        double chance = s.Weapon == StrikeWeapon.Drone ? 0.6 : s.Weapon == StrikeWeapon.Cruise ? 0.4 : 0;
        if (chance <= 0)
            return 0;
        int kills = 0;
        foreach (var w in _wings)
        {
            // A wing takes part if it belongs to the defender, or is allied to the defender and at
            // war with the shooter. It must also be on patrol with aircraft and an active field.
            if (!(w.Owner == s.Defender ||
                  Diplomacy.Allied(w.Owner, s.Defender) && Diplomacy.AtWar(w.Owner, s.Owner)) ||
                w.Mission != AirMission.Patrol || w.Aircraft <= 0 ||
                !AirfieldActive(w.AirfieldId, w.Owner, cores))
                continue;
            // Shot rate is 4 per full wing scaled by fill and effectiveness. 12 aircraft at
            // effectiveness 1 gives 4, and 6 aircraft at 0.5 gives 1.
            double shots = 4 * w.Aircraft / 12 * WingEffectiveness(w);
            // The offset keeps fighter shot banks in the shared key space apart from other keyed
            // banks and rolls.
            int key = 3000000 + w.Id;
            double bank = _shotBank.TryGetValue(key, out var stored) ? stored : 1;
            // A new wing starts with one shot banked. The bank refills by 10% of the shot rate once
            // per tick and is capped at max(1, shots), so even a weak wing can always hold one shot.
            if (_refilledBanks.Add(key)) bank = Math.Min(Math.Max(1, shots), bank + shots * 0.1);
            double radius = AviationRules.RadiusKm(AirMission.Patrol) * 100000;
            for (int i = 0; i < live.Count; i++)
            {
                // Each live projectile whose from-to segment passes within the patrol radius of
                // the wing's center costs one banked shot, whether or not it is killed.
                if (!live[i].Alive || bank < 1 || DistToSegmentCm(w.MissionCenter, from[i], to[i]) > radius)
                    continue;
                bank--;
                bool kill = RollKill(live[i].Id, key, Tick, chance);
                // Every attempt is recorded as an interception, including misses.
                _interceptions.Add(new Interception { Tick = Tick, From = w.MissionCenter, At = to[i], Kill = kill });
                if (kill)
                {
                    // A killed projectile ends at the fighter's patrol center, and the salvo's
                    // intercepted and fighter-kill counters both rise.
                    EndProjectile(live[i], from[i], to[i], w.MissionCenter, w.AirfieldId, -1, false);
                    s.Intercepted++;
                    s.FighterKills++;
                    kills++;
                }
            }
            // The remaining bank, possibly fractional, carries over to the wing's next engagement.
            _shotBank[key] = bank;
        }
        return kills;
    }

    void AviationHourly()
    {
        if (_wings.Count == 0)
            return;
        // Cores are computed once and shared by every airfield and SAM activity test in this pass.
        var cores = ComputeCores();
        long nextTick = Tick + 1;

        // Wings whose airfield was destroyed or captured rebase to the owner's nearest
        // active airfield with room; with none available the wing is lost.
        for (int i = _wings.Count - 1; i >= 0; i--)
        {
            var wing = _wings[i];
            var field = _buildings[wing.AirfieldId];
            // A wing stays put while its field is standing and still held by its owner. Otherwise
            // it looks for a new field.
            if (!field.Destroyed && field.Owner == wing.Owner)
                continue;
            Building? best = null;
            double bestDist = double.MaxValue;
            foreach (var b in _buildings)
            {
                // Candidate fields must be the owner's active airfields with fewer than four
                // wings. The nearest one to the lost field wins.
                if (b.Type != BuildingType.Airfield || b.Owner != wing.Owner || !IsActiveWith(b, cores) ||
                    WingsAt(b.Id.Value) >= 4)
                    continue;
                double dist = Geo.Distance(b.Position, field.Position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = b;
                }
            }
            if (best is not null)
            {
                wing.AirfieldId = best.Id.Value;
                // A rebased wing drops its mission, since the old mission center may now be out of
                // range.
                wing.Mission = AirMission.None;
                EmitD(SimEventType.AirWingRelocated, wing.Owner, CountryId.None, (int)wing.Type);
            }
            else
            {
                _wings.RemoveAt(i);
                EmitD(SimEventType.AirWingLost, wing.Owner, CountryId.None, (int)wing.Type);
            }
        }

        // Air superiority: enemy patrols over a mission area shoot down part of the wing.
        int count = _wings.Count;
        var losses = new double[count];
        var sortie = new bool[count];
        int countries = World.Countries.Count;
        var battles = new double[countries, countries];
        for (int i = 0; i < count; i++)
        {
            var wing = _wings[i];
            if (wing.Mission == AirMission.None || !AirfieldActive(wing.AirfieldId, wing.Owner, cores))
                continue;
            if (wing.Mission == AirMission.Strike)
            {
                // A strike whose target no longer resolves to a position cancels the mission.
                // Otherwise the center follows the target.
                if (!TargetPosition(wing.MissionTarget, out var target))
                {
                    wing.Mission = AirMission.None;
                    continue;
                }
                wing.MissionCenter = target;
                // Strike wings waiting for their next sortie skip air combat this hour and take no
                // losses.
                if (nextTick < wing.NextSortieTick)
                    continue;
                sortie[i] = true;
            }
            double enemy = 0, friendly = 0;
            var enemyOwner = CountryId.None;
            foreach (var other in _wings)
            {
                // Patrols over the mission center are totalled by side. A patrolling wing counts
                // itself as friendly when its own center is covered.
                if (!PatrolCovers(other, wing.MissionCenter) || other.Aircraft <= 0 ||
                    !AirfieldActive(other.AirfieldId, other.Owner, cores))
                    continue;
                if (other.Owner == wing.Owner)
                    friendly += other.Aircraft;
                else if (Diplomacy.AtWar(other.Owner, wing.Owner))
                {
                    enemy += other.Aircraft;
                    // Only the last enemy country found gets the battle credit, even when several
                    // enemies patrol the area.
                    enemyOwner = other.Owner;
                }
            }
            // Up to 4% of the wing per hour, scaled by enemy share. For example, 12 aircraft
            // against 24 enemy and 11 friendly lose 12*0.04*24/36 = 0.32.
            double loss = wing.Aircraft * 0.04 * enemy / (enemy + friendly + 1);
            losses[i] = loss;
            if (loss > 0 && enemyOwner != CountryId.None)
                battles[wing.Owner.Value, enemyOwner.Value] += loss;
        }
        // One AirBattle event per attacker-victim country pair, with the summed losses rounded.
        for (int a = 0; a < battles.GetLength(0); a++)
            for (int b = 0; b < battles.GetLength(1); b++)
                if (battles[a, b] > 0)
                    EmitD(SimEventType.AirBattle, new CountryId(a), new CountryId(b), (int)Math.Round(battles[a, b]));

        // Losses are applied only after all wings were scored, so each wing's losses were worked
        // out from pre-loss aircraft counts.
        for (int i = 0; i < count; i++)
        {
            var wing = _wings[i];
            if (wing.Mission == AirMission.None || !AirfieldActive(wing.AirfieldId, wing.Owner, cores))
                continue;
            // Strike wings take losses and SAM fire only in hours they actually fly. Other
            // missions are exposed every hour.
            if (wing.Mission != AirMission.Strike || sortie[i])
            {
                wing.Aircraft -= losses[i];
                SamVersusWing(wing, cores);
            }
        }

        for (int i = 0; i < count; i++)
        {
            var wing = _wings[i];
            // Only close support and flying strikes do damage here. Patrol and recon effects come
            // from the interception and vision code.
            if (wing.Aircraft <= 0 || wing.Mission == AirMission.None ||
                !AirfieldActive(wing.AirfieldId, wing.Owner, cores))
                continue;
            double eff = WingEffectiveness(wing);
            if (wing.Mission == AirMission.CloseSupport)
                CloseSupport(wing, eff, cores);
            else if (wing.Mission == AirMission.Strike && sortie[i])
                BomberSortie(wing, eff);
        }

        // Idle wings refit one aircraft an hour from stock.
        foreach (var wing in _wings)
        {
            // Only idle wings on an active field refit, one aircraft per hour per wing, while the
            // type's stock has at least one.
            if (wing.Mission != AirMission.None || wing.Aircraft >= 12 ||
                !AirfieldActive(wing.AirfieldId, wing.Owner, cores))
                continue;
            var economy = Economy(wing.Owner);
            int equipment = (int)AviationRules.Equipment(wing.Type);
            if (economy.Stock[equipment] >= 1)
            {
                economy.Stock[equipment]--;
                wing.Aircraft = Math.Min(12, wing.Aircraft + 1);
            }
        }

        // Wings at or below 0.01 aircraft are disbanded. Looping backwards keeps indices valid
        // while removing.
        for (int i = _wings.Count - 1; i >= 0; i--)
        {
            if (_wings[i].Aircraft <= 0.01)
            {
                EmitD(SimEventType.AirWingDisbanded, _wings[i].Owner, CountryId.None, (int)_wings[i].Type);
                _wings.RemoveAt(i);
            }
        }
    }

    /// <summary>Enemy SAM sites covering the wing's mission area fire at it, each shot
    /// spending one missile from the site owner's stock.</summary>
    void SamVersusWing(AirWing w, TerritoryComponent[] cores)
    {
        foreach (var b in _buildings)
        {
            if (b.Type != BuildingType.SamShort && b.Type != BuildingType.SamLong)
                continue;
            // Only active sites at war with the wing's owner and within the site radius of the
            // mission center fire.
            if (!Diplomacy.AtWar(b.Owner, w.Owner) || !IsActiveWith(b, cores) ||
                Geo.Distance(b.Position, w.MissionCenter) > SamRadiusKm(b) * 100000)
                continue;
            // The site's shot rate is halved against aircraft, and fractional shots accumulate in
            // a per-site bank.
            double rate = 0.5 * SamShotsPerHour(b);
            int key = 4000000 + b.Id.Value;
            double bank = (_wingBank.TryGetValue(key, out var stored) ? stored : 0) + rate;
            var economy = Economy(b.Owner);
            double chance = b.Type == BuildingType.SamShort ? 0.3 : 0.5;
            // Each shot spends one unit of stock slot 9 from the site owner. Firing stops when the
            // bank, the wing or that stock runs out.
            while (bank >= 1 && w.Aircraft > 0 && economy.Stock[9] >= 1)
            {
                bank--;
                economy.Stock[9]--;
                // Adding bank*1000 to the seed gives each shot in the loop a different roll.
                if (RollKill(w.Id, key, Tick + (long)(bank * 1000), chance))
                    w.Aircraft -= 1;
            }
            // Carry-over is capped at max(1, rate). Rate 1.5 with 0.4 stored gives 1.9, one shot,
            // and keeps 0.9.
            _wingBank[key] = Math.Min(bank, Math.Max(1, rate));
        }
    }

    /// <summary>Share of patrolling aircraft over <paramref name="point"/> that belong to
    /// countries at war with the wing's owner.</summary>
    double EnemyAirShare(AirWing w, Point64 point, TerritoryComponent[] cores)
    {
        double enemy = 0, friendly = 0;
        foreach (var other in _wings)
        {
            if (!PatrolCovers(other, point) || other.Aircraft <= 0 ||
                !AirfieldActive(other.AirfieldId, other.Owner, cores))
                continue;
            if (other.Owner == w.Owner)
                friendly += other.Aircraft;
            else if (Diplomacy.AtWar(other.Owner, w.Owner))
                enemy += other.Aircraft;
        }
        // No enemy patrols means zero share. 6 enemy against 18 friendly gives 0.25.
        return enemy > 0 ? enemy / (enemy + friendly) : 0;
    }

    void CloseSupport(AirWing w, double eff, TerritoryComponent[] cores)
    {
        double radius = AviationRules.RadiusKm(AirMission.CloseSupport) * 100000;
        var targets = new List<Unit>();
        // Only engaged enemy units within the radius can be hit.
        foreach (var u in _units)
            if (!u.Destroyed && u.State == UnitState.Engaged && Diplomacy.AtWar(w.Owner, u.Owner) &&
                Geo.Distance(u.Position, w.MissionCenter) <= radius)
                targets.Add(u);

        // Enemy anti-air in the area fires back.
        foreach (var u in _units)
        {
            // Any enemy unit in the radius with anti-air count slot 4 positive fires, engaged or
            // not. Each whole point gives one 30% roll to down an aircraft.
            double antiAir = u.Template.Stats.Count[4];
            if (antiAir <= 0 || u.Destroyed || !Diplomacy.AtWar(w.Owner, u.Owner) ||
                Geo.Distance(u.Position, w.MissionCenter) > radius)
                continue;
            int key = 5000000 + u.Id.Value;
            // The 7919 step gives each of a unit's shots its own roll key.
            for (int k = 0; k < (int)Math.Floor(antiAir) && w.Aircraft > 0; k++)
                if (RollKill(w.Id, key + k * 7919, Tick, 0.3))
                    w.Aircraft -= 1;
        }

        if (targets.Count == 0 || w.Aircraft <= 0)
            return;
        // Enemy air share and wing effectiveness both scale the attack. Half enemy air at
        // effectiveness 1 gives factor 0.5.
        double factor = (1 - EnemyAirShare(w, w.MissionCenter, cores)) * eff;
        // Damage is split evenly across targets. 12 aircraft at factor 0.75 against 3 targets deal
        // 6 strength each, and shock is 0.02*1*0.75 = 0.015 organization.
        double damage = 2 * w.Aircraft * factor / targets.Count;
        double shock = 0.02 * (w.Aircraft / 12) * factor;
        foreach (var u in targets)
        {
            LoseStrength(u, damage);
            u.Organization = Math.Max(0, u.Organization - shock);
        }
    }

    void BomberSortie(AirWing w, double eff)
    {
        // The next sortie is set before any early return, so a failed sortie still waits the full
        // interval.
        w.NextSortieTick = Tick + 1 + 120;
        if (w.Aircraft <= 0 || !TargetPosition(w.MissionTarget, out _))
            return;
        // Damage per sortie is 0.04 health per aircraft. A full wing at effectiveness 1 removes
        // 0.48 building health.
        double damage = 0.04 * w.Aircraft * eff;
        var victim = TargetOwner(w.MissionTarget);
        switch (w.MissionTarget.Kind)
        {
            case StrikeTargetKind.Building:
            {
                var b = _buildings[w.MissionTarget.Id];
                b.Health -= damage;
                // Buildings at or below 0.05 health count as destroyed, and health is floored at
                // 0.
                if (b.Health <= 0.05)
                {
                    b.Health = Math.Max(0, b.Health);
                    b.Destroyed = true;
                    EmitAir(SimEventType.BuildingDestroyedByStrike, w.Owner, victim, 3, 0, b.Id.Value,
                        CityId.None, UnitId.None);
                    return;
                }
                EmitAir(SimEventType.StrikeHit, w.Owner, victim, 3, b.Health, b.Id.Value, CityId.None, UnitId.None);
                return;
            }
            case StrikeTargetKind.Bridge:
                // A bridge breaks only when one sortie deals at least 0.3, which needs aircraft
                // times effectiveness of at least 7.5. Weaker raids emit a hit with value 0.
                if (damage >= 0.3)
                {
                    SetBridge(w.MissionTarget.Id, true);
                    EmitD(SimEventType.BridgeDestroyed, victim, CountryId.None, w.MissionTarget.Id);
                }
                EmitAir(SimEventType.StrikeHit, w.Owner, victim, 3, damage >= 0.3 ? 1 : 0, -1,
                    CityId.None, UnitId.None);
                return;
            case StrikeTargetKind.PowerLine:
                // Any sortie reaching a power line destroys it, whatever the damage.
                _powerLines[w.MissionTarget.Id].Destroyed = true;
                EmitAir(SimEventType.StrikeHit, w.Owner, victim, 3, 1, -1, CityId.None, UnitId.None);
                return;
        }
    }

    /// <summary>Computer-run countries: fighters patrol over the engaged front (or the
    /// capital in peace), attack wings support the front while at war.</summary>
    internal void AiAirPass()
    {
        if (!AiAir)
            return;
        for (int i = 0; i < World.Countries.Count; i++)
        {
            var self = new CountryId(i);
            if (IsHuman(self))
                continue;
            bool atWar = false;
            // A country counts as at war if it is at war with any other country.
            for (int j = 0; j < World.Countries.Count; j++)
                if (j != i && Diplomacy.AtWar(self, new CountryId(j)))
                    atWar = true;
            double sumX = 0, sumY = 0;
            int engaged = 0;
            foreach (var u in _units)
            {
                if (u.Owner == self && !u.Destroyed && u.State == UnitState.Engaged)
                {
                    sumX += u.Position.X;
                    sumY += u.Position.Y;
                    engaged++;
                }
            }
            var capital = GetCity(World.Countries[i].Capital);
            // The front is the centroid of the country's engaged units, or null when none are
            // engaged.
            Point64? front = engaged > 0
                ? new Point64((long)(sumX / engaged), (long)(sumY / engaged))
                : null;
            foreach (var w in _wings)
            {
                if (w.Owner != self)
                    continue;
                if (w.Type == WingType.Fighter)
                {
                    // Fighters patrol the front in war and the capital otherwise. A refused
                    // SetAirMission, such as out of range, leaves the old mission in place.
                    Point64? center = atWar && front.HasValue ? front : capital?.Position;
                    if (center.HasValue)
                        SetAirMission(self, w.Id, AirMission.Patrol, center.Value);
                }
                else if (w.Type == WingType.Attack)
                {
                    // Attack wings are set to support the front in war, and leftover close support
                    // is cleared otherwise. Bomber wings are not touched.
                    if (atWar && front.HasValue)
                        SetAirMission(self, w.Id, AirMission.CloseSupport, front.Value);
                    else if (w.Mission == AirMission.CloseSupport)
                        w.Mission = AirMission.None;
                }
            }
        }
    }

    // --- Diplomacy ---

    public IReadOnlyList<Proposal> Proposals => _proposals;
    public IReadOnlyList<ActiveTreaty> Treaties => _treaties;
    public TreatyEvaluation LastEvaluation { get; private set; }
    public bool AiDiplomacy { get; set; }

    /// <summary>
    /// Allocates the per-country and per-pair arrays sized to the current country count and marks
    /// every pair as never proposed.
    /// </summary>
    void InitDiplomacy()
    {
        int n = World.Countries.Count;
        _human = new bool[n];
        _occupiedKm2 = new double[n, n];
        _sovereignKm2 = new double[n];
        _cityHeld = new double[n, n];
        _sovereignCity = new double[n];
        _lastProposal = new long[n, n];
        for (int a = 0; a < n; a++)
            for (int b = 0; b < n; b++)
                _lastProposal[a, b] = NeverProposed;
        // Any control or sovereignty chunk change marks the cached territory statistics dirty.
        World.Control.ChunkChanged += _ => _statsDirty = true;
        World.Sovereignty.ChunkChanged += _ => _statsDirty = true;
    }

    /// <summary>Which countries the local player runs.</summary>
    public void SetHuman(CountryId c, bool human)
    {
        // Out-of-range ids are ignored.
        if (c.Value >= 0 && c.Value < _human.Length)
            _human[c.Value] = human;
    }

    /// <summary>
    /// Unknown ids read as not human.
    /// </summary>
    public bool IsHuman(CountryId c) =>
        c.Value >= 0 && c.Value < _human.Length && _human[c.Value];

    bool ValidCountry(CountryId c) => c.Value >= 0 && c.Value < World.Countries.Count;

    /// <summary>
    /// Diplomacy and air events carry no unit or city, only the country pair, a count and an
    /// amount.
    /// </summary>
    void EmitD(SimEventType type, CountryId a, CountryId b, int count = 0, double amount = 0,
        BuildingId? building = null) =>
        _events.Add(new SimEvent
        {
            Tick = Tick,
            Type = type,
            A = a,
            B = b,
            U = UnitId.None,
            V = UnitId.None,
            Building = building ?? BuildingId.None,
            City = CityId.None,
            Count = count,
            Amount = amount,
        });

    public int UnitCount(CountryId c)
    {
        int count = 0;
        foreach (var u in _units)
            if (u.Owner == c && !u.Destroyed)
                count++;
        return count;
    }

    double UnitStrengthSum(CountryId c)
    {
        double sum = 0;
        foreach (var u in _units)
            if (u.Owner == c && !u.Destroyed)
                sum += u.Strength;
        return sum;
    }

    /// <summary>
    /// The loss is booked against the war with the owner of the unit's first contact. Without such
    /// a war, nothing is recorded.
    /// </summary>
    void RecordUnitLoss(Unit u)
    {
        if (u.Contacts.Count == 0)
            return;
        Diplomacy.War(u.Owner, u.Contacts[0].Owner)?.AddLoss(u.Owner, u.Strength);
    }

    void StartWar(CountryId a, CountryId b)
    {
        // The record stores the pair lowest id first, while Initiator keeps the declaring country.
        var low = a.Value < b.Value ? a : b;
        var high = a.Value < b.Value ? b : a;
        var record = new WarRecord
        {
            A = low,
            B = high,
            Initiator = a,
            StartTick = Tick,
            StartStrengthA = UnitStrengthSum(low),
            StartStrengthB = UnitStrengthSum(high),
        };
        Diplomacy.DeclareWar(a, b, record);
    }

    public DeclareWarResult DeclareWar(CountryId a, CountryId b, bool breakTreaty = false)
    {
        // Invalid country ids also report Self.
        if (a == b || !ValidCountry(a) || !ValidCountry(b))
            return DeclareWarResult.Self;
        var status = Diplomacy.Status(a, b);
        if (status == PairStatus.War)
            return DeclareWarResult.AlreadyAtWar;
        if (Diplomacy.Allied(a, b))
            return DeclareWarResult.Allied;
        // Resuming from a truce reuses the existing war state without a new record and costs only
        // 10 relation.
        if (status == PairStatus.Truce)
        {
            Diplomacy.DeclareWar(a, b, null);
            EmitD(SimEventType.WarResumed, a, b);
            Diplomacy.AddRelation(a, b, -10);
            return DeclareWarResult.ResumedFromTruce;
        }
        // A non-aggression pact blocks the war unless breakTreaty is set.
        bool pact = Tick < Diplomacy.NonAggressionUntil(a, b);
        if (pact && !breakTreaty)
            return DeclareWarResult.NonAggressionPact;

        StartWar(a, b);
        EmitD(SimEventType.WarDeclared, a, b);
        Diplomacy.AddRelation(a, b, -50);
        // A war over a standing claim costs no standing with third parties.
        bool claimed = ConsumeClaim(a, b);
        if (!claimed)
            for (int i = 0; i < World.Countries.Count; i++)
                if (i != a.Value && i != b.Value)
                    Diplomacy.AddRelation(new CountryId(i), a, -10);
        var realm = RealmOf(a);
        if (realm is not null && !claimed)
            realm.Legitimacy = Math.Max(0, realm.Legitimacy - 8);

        var avenger = CountryId.None;
        if (pact)
        {
            EmitD(SimEventType.TreatyViolated, a, b);
            // Breaking a pact sets the pair's relation to -100, overriding the -50 above. Third
            // countries lose a further 30 with a, so 40 in total when unclaimed.
            Diplomacy.SetRelation(a, b, -100);
            for (int i = 0; i < World.Countries.Count; i++)
                if (i != a.Value && i != b.Value)
                    Diplomacy.AddRelation(new CountryId(i), a, -30);
            // VoidTreatiesBetween returns a country that then joins against a, unless it is one of
            // the pair, already at war with a, or allied to a.
            avenger = VoidTreatiesBetween(a, b);
        }
        else
        {
            EndTreatiesByWar(a, b);
        }
        // Allies and guarantors are called after the treaty changes above.
        CallToArms(a, b);
        CallGuarantors(a, b);
        if (avenger != CountryId.None && avenger != a && avenger != b &&
            !Diplomacy.AtWar(avenger, a) && !Diplomacy.Allied(avenger, a))
            JoinWar(avenger, a);
        return DeclareWarResult.Ok;
    }

    /// <summary>
    /// Joining from a truce resumes the war without a new record and keeps treaties. A fresh war
    /// gets a record and ends treaties between the two.
    /// </summary>
    void JoinWar(CountryId c, CountryId enemy)
    {
        var status = Diplomacy.Status(c, enemy);
        if (status == PairStatus.War)
            return;
        if (status == PairStatus.Truce)
        {
            Diplomacy.DeclareWar(c, enemy, null);
        }
        else
        {
            StartWar(c, enemy);
            EndTreatiesByWar(c, enemy);
        }
        EmitD(SimEventType.AllyJoinedWar, c, enemy);
    }

    /// <summary>
    /// Declining a call to arms ends the alliance and costs 30 relation with the attacked country.
    /// </summary>
    void DeclineCall(CountryId c, CountryId attacked)
    {
        Diplomacy.SetAllied(c, attacked, false);
        Diplomacy.AddRelation(c, attacked, -30);
        EmitD(SimEventType.AllyDeclined, c, attacked);
    }
}
