/*
 * Runs air strikes tick by tick. Each unfinished salvo moves its live projectiles toward the
 * target. Defender coverage can detect them and raise an alert, and SAM sites, air-defense units
 * and fighters then get a chance to shoot them down. Arrivals apply damage to buildings, bridges,
 * power lines or units. An hourly pass advances power-line repairs and, once a day, lets AI
 * countries pick strike targets. The rest of the class manages division templates, queues and
 * completes division training, turns production shares into equipment stock, and recomputes unit
 * attack and defense from manpower, equipment and fuel.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim;

public sealed partial class Simulation
{
    /// <summary>
    /// Distance from p to the closest point of segment a–b. The projection parameter t is clamped
    /// to 0..1, and a degenerate segment (squared length under 1) measures from a. Example:
    /// p=(5,5), a=(0,0), b=(10,0) gives t=0.5, closest point (5,0), distance 5.
    /// </summary>
    static double DistToSegmentCm(Point64 p, Point64 a, Point64 b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        double t = len2 < 1 ? 0 : ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        double px = a.X + dx * t - p.X, py = a.Y + dy * t - p.Y;
        return Math.Sqrt(px * px + py * py);
    }

    /// <summary>
    /// Returns true as soon as any defender asset covers the segment a–b. Assets are active radars,
    /// active SAM sites (using their SAM radius), live units within 30 km plus their vision bonus,
    /// and cities the defender controls within 30 km.
    /// </summary>
    bool DetectedBy(CountryId defender, Point64 a, Point64 b, TerritoryComponent[] cores)
    {
        foreach (var bb in _buildings)
        {
            if (bb.Owner != defender || !IsActiveWith(bb, cores)) continue;
            double r;
            // Radar range is 150 km, dropping to 75 km when the building's power ratio is below
            // 0.5.
            if (bb.Type == BuildingType.Radar) r = 150 * (PowerRatioOf(bb) < 0.5 ? 0.5 : 1);
            else if (bb.Type == BuildingType.SamShort || bb.Type == BuildingType.SamLong) r = SamRadiusKm(bb);
            else continue;
            // Ranges are in km and must be converted to cm, because the segment distance is in map
            // centimetres.
            if (DistToSegmentCm(bb.Position, a, b) <= r * Frontline.Core.Geometry.Units.CmPerKm) return true;
        }
        foreach (var u in _units)
            if (u.Owner == defender && !u.Destroyed
                && DistToSegmentCm(u.Position, a, b) <= (30 + u.Template.Stats.VisionBonusKm) * Frontline.Core.Geometry.Units.CmPerKm)
                return true;
        foreach (var city in World.Cities)
            if (Control.OwnerAt(city.Position) == defender && DistToSegmentCm(city.Position, a, b) <= 30 * Frontline.Core.Geometry.Units.CmPerKm)
                return true;
        return false;
    }

    /// <summary>
    /// Appends an air event for the current tick. A negative building index becomes
    /// BuildingId.None.
    /// </summary>
    void EmitAir(SimEventType type, CountryId a, CountryId b, int count, double amount,
        int building, CityId city, UnitId unit)
    {
        // Hits on a country record the tick it was last struck. The bounds check skips victims
        // such as CountryId.None whose value is outside the array.
        if (type == SimEventType.StrikeHit || type == SimEventType.BuildingDestroyedByStrike)
            if (b.Value >= 0 && b.Value < _aiLastStruck.Length) _aiLastStruck[b.Value] = Tick;
        _events.Add(new SimEvent
        {
            Tick = Tick, Type = type, A = a, B = b, U = unit, V = UnitId.None,
            Building = building >= 0 ? new BuildingId(building) : BuildingId.None,
            City = city, Count = count, Amount = amount,
        });
    }

    /// <summary>
    /// Picks the city closest to p among cities whose position the owner controls. Returns
    /// CityId.None when the owner holds none.
    /// </summary>
    CityId NearestCityTo(Point64 p, CountryId owner)
    {
        CityId best = CityId.None; double bd = double.MaxValue;
        foreach (var city in World.Cities)
        {
            if (Control.OwnerAt(city.Position) != owner) continue;
            double d = Geo.Distance(city.Position, p);
            if (d < bd) { bd = d; best = city.Id; }
        }
        return best;
    }

    void AirTick()
    {
        // Nothing in flight and no salvo to finish, so the per-tick work is skipped.
        if (_projectiles.Count == 0 && _salvos.Count == 0) return;
        _alertOn ??= new bool[World.Countries.Count];
        // Territory cores are computed lazily, only once an unfinished salvo needs them.
        TerritoryComponent[]? cores = null;
        _interceptions.RemoveAll(i => Tick - i.Tick > 30);
        (_refilledBanks ??= new()).Clear();

        foreach (var s in _salvos)
        {
            if (s.Finished) continue;
            cores ??= ComputeCores();
            var live = new List<Projectile>();
            foreach (var p in _projectiles) if (p.Salvo == s.Id && p.Alive) live.Add(p);

            // Target may be gone.
            if (!TargetPosition(s.Target, out var target))
            {
                // Target vanished: every live projectile ends where it is and counts as wasted.
                // The zero-length segment keeps Arrived false.
                foreach (var p in live) { EndProjectile(p, p.Position, p.Position, p.Position, -1, -1, true); s.Wasted++; }
                live.Clear();
            }

            // Distance flown per tick is the weapon speed times 0.1 hours, converted to cm.
            // Example: 600 km/h gives 60 km per tick.
            double stepCm = AirRules.SpeedKmH(s.Weapon) * 0.1 * Frontline.Core.Geometry.Units.CmPerKm;
            var from = new Point64[live.Count];
            var to = new Point64[live.Count];
            var arrived = new bool[live.Count];
            for (int k = 0; k < live.Count; k++)
            {
                from[k] = live[k].Position;
                double dist = Geo.Distance(from[k], target);
                // A projectile within one step snaps exactly onto the target and is marked as
                // arriving this tick.
                if (dist <= stepCm)
                {
                    to[k] = target;
                    arrived[k] = true;
                }
                else
                {
                    // Moves stepCm along the straight line to the target. Example: from (0,0) to
                    // (300,400), distance 500, step 100 gives (60,80).
                    to[k] = new Point64(from[k].X + (long)Math.Round((target.X - from[k].X) * stepCm / dist),
                                        from[k].Y + (long)Math.Round((target.Y - from[k].Y) * stepCm / dist));
                }
            }
            // The segment is stored before engagement so interceptions and EndProjectile use the
            // same from/to pair as detection.
            for (int k = 0; k < live.Count; k++) { live[k].PrevPosition = from[k]; live[k].SegmentEnd = to[k]; }

            // Detection is sticky: once a salvo is detected it stays so, and the alert is raised
            // only on the first detection.
            if (!s.Detected && live.Count > 0)
            {
                // Detection: any segment of any projectile crossing detector coverage.
                for (int k = 0; k < live.Count && !s.Detected; k++)
                    if (DetectedBy(s.Defender, from[k], to[k], cores))
                        s.Detected = true;
                if (s.Detected) RaiseAlert(s, live, target, from);
            }

            // Intercepts (only if detected).
            int shot = 0;
            // Engage may kill projectiles in live, so the movement loop below must check Alive
            // again.
            if (s.Detected) shot = Engage(s, live, from, to, cores);
            if (shot > 0) EmitAir(SimEventType.ProjectilesIntercepted, s.Defender, s.Owner, shot, 0, -1, CityId.None, UnitId.None);

            // Movement and arrivals.
            for (int k = 0; k < live.Count; k++)
            {
                var p = live[k];
                if (!p.Alive) continue;
                p.Position = to[k];
                if (arrived[k])
                {
                    // An undetected salvo still triggers the alert on impact, so the defender
                    // always gets an alert for an arrival.
                    if (!s.Detected)
                    {
                        s.Detected = true;
                        RaiseAlert(s, live, target, from);
                    }
                    EndProjectile(p, from[k], to[k], to[k], -1, -1, true);
                    // Damage is applied per arriving projectile, so a salvo of N can hit the
                    // target N times.
                    ApplyHit(s, p);
                }
            }

            bool anyLive = false;
            // Rescans all projectiles, because both interceptions and arrivals this tick may have
            // ended the last one.
            foreach (var p in _projectiles) if (p.Salvo == s.Id && p.Alive) { anyLive = true; break; }
            if (!anyLive)
            {
                s.Finished = true;
                // Reports hits as the count and interceptions as the amount.
                EmitAir(SimEventType.StrikeFinished, s.Owner, s.Defender, s.Hits, s.Intercepted, -1, CityId.None, UnitId.None);
            }
        }

        // All clear per defender with no detected live salvo.
        for (int c = 0; c < _alertOn.Length; c++)
        {
            // A defender's alert clears only when none of its unfinished salvos is detected any
            // longer.
            if (!_alertOn[c]) continue;
            bool any = false;
            foreach (var s in _salvos) if (!s.Finished && s.Detected && s.Defender.Value == c) { any = true; break; }
            if (!any)
            {
                _alertOn[c] = false;
                EmitAir(SimEventType.AllClear, new CountryId(c), CountryId.None, 0, 0, -1, CityId.None, UnitId.None);
            }
        }

        // Ended projectiles are copied to _ended before removal and kept there for 60 ticks after
        // ending.
        foreach (var p in _projectiles) if (!p.Alive && p.Ended) _ended.Add(p);
        _ended.RemoveAll(p => Tick - p.EndedTick > 60);
        _projectiles.RemoveAll(p => !p.Alive);
        // Finished salvos linger until 2000 ticks after launch.
        _salvos.RemoveAll(s => s.Finished && Tick - s.Launched > 2000);
    }

    /// <summary>
    /// Counts still-alive projectiles and takes the shortest start-of-tick distance to the target.
    /// The ETA in hours is that distance in km over the weapon speed. Example: 300 km at 600 km/h
    /// gives 0.5, and it is 0 when nothing is alive.
    /// </summary>
    void RaiseAlert(Salvo s, List<Projectile> live, Point64 target, Point64[] from)
    {
        int count = 0;
        double nearest = double.MaxValue;
        for (int k = 0; k < live.Count; k++)
        {
            if (!live[k].Alive) continue;
            count++;
            nearest = Math.Min(nearest, Geo.Distance(from[k], target));
        }
        double eta = count > 0 ? nearest / Frontline.Core.Geometry.Units.CmPerKm / AirRules.SpeedKmH(s.Weapon) : 0;
        _alertOn[s.Defender.Value] = true;
        // The alert carries the building index only for building targets, otherwise -1.
        int b = s.Target.Kind == StrikeTargetKind.Building ? s.Target.Id : -1;
        EmitAir(SimEventType.AirRaidAlert, s.Defender, s.Owner, count, eta, b,
            NearestCityTo(target, s.Defender),
            s.Target.Kind == StrikeTargetKind.Unit ? new UnitId(s.Target.Id) : UnitId.None);
    }

    /// <summary>
    /// Runs SAM sites first, then point defense on units, then fighters. Each later stage sees
    /// projectiles already killed by earlier ones and skips them. A shooter takes part if the
    /// defender owns it, or if its owner is allied to the defender and at war with the attacker.
    /// Returns the total killed this tick.
    /// </summary>
    int Engage(Salvo s, List<Projectile> live, Point64[] from, Point64[] to, TerritoryComponent[] cores)
    {
        int intercepted = 0;
        // SAM sites first.
        foreach (var b in _buildings)
        {
            if (b.Type != BuildingType.SamShort && b.Type != BuildingType.SamLong) continue;
            if (b.Owner != s.Defender && !(Diplomacy.Allied(b.Owner, s.Defender) && Diplomacy.AtWar(b.Owner, s.Owner))) continue;
            if (!IsActiveWith(b, cores)) continue;
            double shotsPerHour = SamShotsPerHour(b);
            _shotBank.TryGetValue(b.Id.Value, out double bank);
            // A site with no stored bank starts with one ready shot.
            if (!_shotBank.ContainsKey(b.Id.Value)) bank = 1.0; // SAM may engage immediately
            // The first time a bank is used in a tick it gains a tenth of its hourly rate, capped
            // at max(1, shotsPerHour). Example: 6 shots/h and bank 0.2 gives 0.8, so the site
            // cannot fire this tick.
            if (_refilledBanks.Add(b.Id.Value)) bank = Math.Min(Math.Max(1, shotsPerHour), bank + shotsPerHour * 0.1);
            double rangeCm = SamRadiusKm(b) * Frontline.Core.Geometry.Units.CmPerKm;
            var econ = Economy(b.Owner);
            // Each shot at a ballistic projectile costs two SAM missiles from the owner's stock,
            // other weapons one.
            int missilesPerShot = s.Weapon == StrikeWeapon.Ballistic ? 2 : 1;
            for (int k = 0; k < live.Count; k++)
            {
                if (!live[k].Alive) continue;
                // The site engages only projectiles whose path this tick passes within its radius.
                if (DistToSegmentCm(b.Position, from[k], to[k]) > rangeCm) continue;
                // Running out of shots or missiles stops this site for the remaining projectiles.
                // Later shooters can still engage them.
                if (bank < 1 || econ.Stock[(int)EquipmentType.SamMissile] < missilesPerShot) break;
                bank -= 1;
                econ.Stock[(int)EquipmentType.SamMissile] -= missilesPerShot;
                s.MissilesSpent += missilesPerShot;
                bool kill = RollKill(live[k].Id, b.Id.Value, Tick, AirRules.SiteKill(b.Type, s.Weapon));
                // Every shot is recorded, hit or miss, for the 30-tick interception list.
                _interceptions.Add(new Interception { Tick = Tick, From = b.Position, At = to[k], Kill = kill });
                if (kill)
                {
                    // The kill point is where the site projects onto the projectile's segment,
                    // computed in EndProjectile.
                    EndProjectile(live[k], from[k], to[k], b.Position, b.Id.Value, -1, false);
                    s.Intercepted++; intercepted++;
                }
            }
            // Leftover fractional shots carry over to the next tick.
            _shotBank[b.Id.Value] = bank;
        }
        // Point defense on supporting units in range.
        foreach (var u in _units)
        {
            // Only units that include air-defense battalions provide point defense.
            if (u.Template.Stats.Count[(int)BattalionType.AirDefense] <= 0) continue;
            if (u.Destroyed) continue;
            if (u.Owner != s.Defender && !(Diplomacy.Allied(u.Owner, s.Defender) && Diplomacy.AtWar(u.Owner, s.Owner))) continue;
            double pk = AirRules.PointKill(s.Weapon); if (pk <= 0) continue;
            // Effectiveness is the lower of the strength ratio and the air-defense equipment
            // ratio. Example: 80% strength and half the equipment with 3 battalions gives eff 0.5
            // and 3 shots per hour.
            double eff = Math.Min(1, u.Strength / u.MaxStrength);
            double need = u.Template.Stats.Need[(int)EquipmentType.AirDefense];
            if (need > 0) eff = Math.Min(eff, u.EquipmentHave[(int)EquipmentType.AirDefense] / need);
            double shotsPerHour = 2 * u.Template.Stats.Count[(int)BattalionType.AirDefense] * eff;
            // Unit banks share _shotBank with SAM sites. The 1,000,000 offset keeps unit keys
            // apart from building ids as long as those stay below it.
            int pkey = 1_000_000 + u.Id.Value;
            double bank = _shotBank.ContainsKey(pkey) ? _shotBank[pkey] : 1.0;
            if (_refilledBanks.Add(pkey)) bank = Math.Min(Math.Max(1, shotsPerHour), bank + shotsPerHour * 0.1);
            // Point defense reaches 10 km and spends no missiles.
            double pRange = 10 * Frontline.Core.Geometry.Units.CmPerKm;
            for (int k = 0; k < live.Count; k++)
            {
                if (!live[k].Alive) continue;
                if (DistToSegmentCm(u.Position, from[k], to[k]) > pRange) continue;
                if (bank < 1) break;
                bank -= 1;
                bool kill = RollKill(live[k].Id, pkey, Tick, pk);
                _interceptions.Add(new Interception { Tick = Tick, From = u.Position, At = to[k], Kill = kill });
                if (kill)
                {
                    EndProjectile(live[k], from[k], to[k], u.Position, -1, u.Id.Value, false);
                    s.Intercepted++; intercepted++;
                }
            }
            _shotBank[pkey] = bank;
        }
        intercepted += EngageFighters(s, live, from, to, cores);
        return intercepted;
    }

    /// <summary>
    /// For an interception, the end point is the killer position projected onto segment a–b,
    /// clamped to the segment. Example: a=(0,0), b=(100,0), killer at (30,50) gives fraction 0.3
    /// and end (30,0). Arrivals and segments of 1 cm or less end at b with fraction 1. Arrived is
    /// set only for real arrivals over a segment longer than 1 cm.
    /// </summary>
    void EndProjectile(Projectile p, Point64 a, Point64 b, Point64 killerPos, int killerBuilding, int killerUnit, bool arrived)
    {
        double len = Geo.Distance(a, b);
        double frac = 1;
        Point64 at = b;
        if (!arrived && len > 1)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            frac = ((killerPos.X - a.X) * dx + (killerPos.Y - a.Y) * dy) / (len * len);
            frac = Math.Max(0, Math.Min(1, frac));
            at = new Point64(a.X + (long)Math.Round(dx * frac), a.Y + (long)Math.Round(dy * frac));
        }
        p.Alive = false; p.Ended = true; p.Arrived = arrived && len > 1;
        p.EndedTick = Tick; p.PrevPosition = a; p.SegmentEnd = b;
        p.EndPoint = at; p.EndFraction = frac; p.Position = at;
        p.KillerBuilding = killerBuilding; p.KillerUnit = killerUnit;
    }

    void ApplyHit(Salvo s, Projectile p)
    {
        var tgt = s.Target;
        switch (tgt.Kind)
        {
            case StrikeTargetKind.Building:
            {
                var b = _buildings[tgt.Id];
                // A destroyed building, or one whose owner is no longer at war with the attacker,
                // absorbs the hit as wasted.
                if (b.Destroyed || !Diplomacy.AtWar(s.Owner, b.Owner)) { s.Wasted++; break; }
                b.Health -= AirRules.BuildingDamage(s.Weapon);
                StrikeNearCity(b.Position);
                s.Hits++;
                // Health at or below 0.05 destroys the building and clamps it to zero. Otherwise
                // the event reports the remaining health.
                if (b.Health <= 0.05) { b.Health = Math.Max(0, b.Health); b.Destroyed = true; EmitAir(SimEventType.BuildingDestroyedByStrike, s.Owner, b.Owner, (int)s.Weapon, 0, b.Id.Value, CityId.None, UnitId.None); }
                else EmitAir(SimEventType.StrikeHit, s.Owner, b.Owner, (int)s.Weapon, b.Health, b.Id.Value, CityId.None, UnitId.None);
                break;
            }
            case StrikeTargetKind.Bridge:
            {
                if (!BridgeIntact(tgt.Id)) { s.Wasted++; break; }
                s.Hits++;
                // Non-drone weapons always destroy an intact bridge, while a drone does so only if
                // the 0.5 kill roll succeeds. The hit counts either way.
                bool destroyed = s.Weapon != StrikeWeapon.Drone || RollKill(p.Id, 77, Tick, 0.5);
                if (destroyed)
                {
                    var loc = World.Map.Bridges[tgt.Id].Position;
                    SetBridge(tgt.Id, true);
                    // The destruction event goes to whoever controls the bridge location, not to
                    // the salvo's defender.
                    EmitD(SimEventType.BridgeDestroyed, World.Control.OwnerAt(loc), CountryId.None, tgt.Id, 0, null);
                }
                EmitAir(SimEventType.StrikeHit, s.Owner, s.Defender, (int)s.Weapon, destroyed ? 1 : 0, -1, CityId.None, UnitId.None);
                break;
            }
            case StrikeTargetKind.PowerLine:
            {
                if (_powerLines[tgt.Id].Destroyed) { s.Wasted++; break; }
                _powerLines[tgt.Id].Destroyed = true;
                s.Hits++;
                EmitAir(SimEventType.StrikeHit, s.Owner, s.Defender, (int)s.Weapon, 1, -1, CityId.None, UnitId.None);
                break;
            }
            default:
            {
                var u = GetUnit(new UnitId(tgt.Id));
                // A missing or destroyed unit, or one not at war with the attacker, makes the hit
                // wasted. Organization loss is floored at zero.
                if (u == null || u.Destroyed || !Diplomacy.AtWar(s.Owner, u.Owner)) { s.Wasted++; break; }
                LoseStrength(u, AirRules.UnitMen(s.Weapon));
                u.Organization = Math.Max(0, u.Organization - AirRules.UnitOrg(s.Weapon));
                s.Hits++;
                EmitAir(SimEventType.StrikeHit, s.Owner, u.Owner, (int)s.Weapon, 0, -1, CityId.None, u.Id);
                break;
            }
        }
    }

    /// <summary>
    /// Starts a repair only if all of these hold: the id is valid, the line is destroyed, c
    /// controls its middle sample, no repair of that line is queued, and c can pay 10 money. Any
    /// failed check returns false before charging.
    /// </summary>
    public bool RepairPowerLine(CountryId c, int id)
    {
        if (id < 0 || id >= _powerLines.Count) return false;
        var line = _powerLines[id];
        if (!line.Destroyed) return false;
        var mid = line.Samples[line.Samples.Length / 2];
        if (World.Control.OwnerAt(mid) != c) return false;
        foreach (var r in _lineRepairs) if (r.LineId == id) return false;
        var econ = Economy(c);
        if (econ.Money < 10) return false;
        econ.Money -= 10;
        _lineRepairs.Add(new PowerLineRepair { LineId = id, Owner = c });
        return true;
    }

    void AirHourly()
    {
        // Iterates backwards so RemoveAt does not skip the next repair.
        for (int i = _lineRepairs.Count - 1; i >= 0; i--)
        {
            var r = _lineRepairs[i];
            var line = _powerLines[r.LineId];
            var mid = line.Samples[line.Samples.Length / 2];
            // Losing control of the line's middle sample cancels the repair.
            if (World.Control.OwnerAt(mid) != r.Owner)
            {
                _lineRepairs.RemoveAt(i);
                EmitD(SimEventType.PowerLineRepairCancelled, r.Owner, CountryId.None, r.LineId, 0, null);
                continue;
            }
            // Each call adds 1/72, so a repair needs 72 calls. The epsilon absorbs floating-point
            // shortfall in the sum.
            r.Progress += 1.0 / 72.0;
            if (r.Progress >= 1 - 1e-9)
            {
                _lineRepairs.RemoveAt(i);
                line.Destroyed = false;
                EmitD(SimEventType.PowerLineRepaired, r.Owner, CountryId.None, r.LineId, 0, null);
            }
        }
        AviationHourly();
        AiHook();
        // The AI passes run only on the call where the next tick starts a new day. Strikes also
        // require AiStrikes.
        if ((Tick + 1) % TicksPerDay == 0) AiAirPass();
        if (AiStrikes && (Tick + 1) % TicksPerDay == 0) AiStrikePass();
    }

    /// <summary>
    /// Priority of building types as AI strike targets. A score of 0 excludes a type.
    /// </summary>
    static int TargetScore(BuildingType t) => t switch
    {
        BuildingType.PowerPlant => 7,
        BuildingType.Refinery => 6,
        BuildingType.Factory => 5,
        BuildingType.SamLong => 4,
        BuildingType.Base => 3,
        _ => 0,
    };

    /// <summary>
    /// For each non-human country and each enemy at war with it, caps the strike at 10 drones and 2
    /// cruise missiles from stock. It picks the highest-scoring completed enemy building that a
    /// drone can reach from some launch site, breaking ties by shorter distance. Only when no such
    /// building exists does it fall back to the nearest intact rail bridge the enemy controls. Both
    /// weapon types are then launched at the same target.
    /// </summary>
    void AiStrikePass()
    {
        for (int i = 0; i < World.Countries.Count; i++)
        {
            var c = new CountryId(i);
            if (IsHuman(c)) continue;
            for (int j = 0; j < World.Countries.Count; j++)
            {
                if (j == i) continue;
                var d = new CountryId(j);
                if (!Diplomacy.AtWar(c, d)) continue;
                var econ = Economy(c);
                int drones = (int)Math.Min(10, econ.Stock[(int)EquipmentType.StrikeDrone]);
                int cruise = (int)Math.Min(2, econ.Stock[(int)EquipmentType.CruiseMissile]);
                if (drones <= 0 && cruise <= 0) continue;
                StrikeTarget best = default;
                int bestScore = 0; double bestD = double.MaxValue;
                foreach (var b in _buildings)
                {
                    if (b.Owner != d || b.Destroyed || !b.Completed) continue;
                    int score = TargetScore(b.Type);
                    if (score == 0) continue;
                    if (!FindLaunchSite(c, b.Position, StrikeWeapon.Drone, out _, out double km, out _)) continue;
                    if (score > bestScore || (score == bestScore && km < bestD))
                    { bestScore = score; bestD = km; best = new StrikeTarget(StrikeTargetKind.Building, b.Id.Value); }
                }
                if (bestScore == 0)
                {
                    foreach (var br in World.Map.Bridges)
                    {
                        if (br.Kind != BridgeKind.Rail || !BridgeIntact(br.Id)) continue;
                        if (World.Control.OwnerAt(br.Position) != d) continue;
                        if (!FindLaunchSite(c, br.Position, StrikeWeapon.Drone, out _, out double km, out _)) continue;
                        // bestScore 2 only marks that a bridge was found, so the later bestScore
                        // == 0 check lets the strike go ahead.
                        if (bestScore == 0 || km < bestD) { bestScore = 2; bestD = km; best = new StrikeTarget(StrikeTargetKind.Bridge, br.Id); }
                    }
                }
                if (bestScore == 0) continue;
                if (drones > 0) LaunchStrike(c, StrikeWeapon.Drone, drones, best);
                if (cruise > 0) LaunchStrike(c, StrikeWeapon.Cruise, cruise, best);
            }
        }
    }

    /// <summary>
    /// Gives every country its own copy of each preset template, each with a fresh id.
    /// </summary>
    void InitArmy()
    {
        _templates = new List<DivisionTemplate>[World.Countries.Count];
        for (int c = 0; c < _templates.Length; c++)
        {
            _templates[c] = new List<DivisionTemplate>();
            for (int j = 0; j < ArmyRules.PresetCounts.Length; j++)
                _templates[c].Add(MakeTemplate(new CountryId(c), ArmyRules.PresetNames[j], ArmyRules.PresetCounts[j]));
        }
    }

    /// <summary>
    /// Copies counts into an array of the fixed battalion length. Extra entries are dropped,
    /// missing ones stay zero and negatives become zero. Ids come from one counter shared by all
    /// countries.
    /// </summary>
    DivisionTemplate MakeTemplate(CountryId owner, string name, int[] counts)
    {
        var b = new int[ArmyRules.BattalionCount];
        for (int i = 0; i < b.Length && i < counts.Length; i++) b[i] = Math.Max(0, counts[i]);
        return new DivisionTemplate { Id = _nextTemplateId++, Owner = owner, Name = name, Battalions = b, Stats = ArmyRules.Compute(b) };
    }

    public IReadOnlyList<DivisionTemplate> Templates(CountryId c) => _templates[c.Value];

    public DivisionTemplate GetTemplate(CountryId c, int id)
    {
        foreach (var t in _templates[c.Value]) if (t.Id == id) return t;
        return null;
    }

    public TemplateStats TemplateStatsOf(DivisionTemplate template) => template.Stats;

    /// <summary>
    /// Rejects designs whose computed total is zero or above 24. Returns null in that case.
    /// </summary>
    public DivisionTemplate CreateTemplate(CountryId c, string name, int[] battalions)
    {
        var st = ArmyRules.Compute(battalions);
        if (st.Total <= 0 || st.Total > 24) return null;
        var t = MakeTemplate(c, name, battalions);
        _templates[c.Value].Add(t);
        return t;
    }

    public int UnitsUsingTemplate(DivisionTemplate t)
    {
        int n = 0;
        foreach (var u in _units) if (u.Template == t && !u.Destroyed) n++;
        return n;
    }

    /// <summary>
    /// Edits the template in place. Every live unit using it has its maximum strength reset. Men
    /// above the new size go back to manpower, and equipment above the new need goes back to stock.
    /// Example: 10000 men with a new size of 8000 returns 2000 manpower.
    /// </summary>
    public bool UpdateTemplate(CountryId c, int id, string name, int[] battalions)
    {
        var t = GetTemplate(c, id);
        if (t == null) return false;
        var st = ArmyRules.Compute(battalions);
        if (st.Total <= 0 || st.Total > 24) return false;
        var nb = new int[ArmyRules.BattalionCount];
        for (int i = 0; i < nb.Length && i < battalions.Length; i++) nb[i] = Math.Max(0, battalions[i]);
        t.Name = name; t.Battalions = nb; t.Stats = st;
        var econ = Economy(c);
        foreach (var u in _units)
        {
            if (u.Template != t || u.Destroyed) continue;
            u.MaxStrength = st.Men;
            if (u.Strength > st.Men) { econ.Manpower += u.Strength - st.Men; u.Strength = st.Men; }
            for (int e = 0; e < ArmyRules.EquipmentCount; e++)
                if (u.EquipmentHave[e] > st.Need[e]) { econ.Stock[e] += u.EquipmentHave[e] - st.Need[e]; u.EquipmentHave[e] = st.Need[e]; }
        }
        return true;
    }

    public bool DeleteTemplate(CountryId c, int id)
    {
        var list = _templates[c.Value];
        var t = GetTemplate(c, id);
        // A country always keeps at least one template. Templates used by live units or by queued
        // training cannot be deleted.
        if (t == null || list.Count <= 1 || UnitsUsingTemplate(t) > 0) return false;
        foreach (var tr in Economy(c).Training) if (tr.TemplateId == id) return false;
        list.Remove(t);
        return true;
    }

    public void SetProductionShare(CountryId c, EquipmentType type, double share)
    {
        // Shares are clamped to 0..100.
        Economy(c).Share[(int)type] = Math.Max(0, Math.Min(100, share));
    }

    /// <summary>
    /// Per equipment type, how much stock falls short of the template's need. All zeros if the
    /// template is unknown.
    /// </summary>
    public double[] MissingEquipment(CountryId c, int templateId)
    {
        var miss = new double[ArmyRules.EquipmentCount];
        var t = GetTemplate(c, templateId);
        if (t == null) return miss;
        var econ = Economy(c);
        for (int e = 0; e < miss.Length; e++)
            miss[e] = Math.Max(0, t.Stats.Need[e] - econ.Stock[e]);
        return miss;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure is the result. The army limit counts
    /// fielded units plus divisions in training, and a negative limit means none. On success it
    /// takes 10 money, the men and the equipment up front. The division becomes ready 2400 ticks
    /// later.
    /// </summary>
    public QueueResult QueueDivision(CountryId c, int templateId)
    {
        var t = GetTemplate(c, templateId);
        if (t == null) return QueueResult.NoTemplate;
        var econ = Economy(c);
        int limit = ArmyLimitFor(c);
        if (limit >= 0 && UnitCount(c) + econ.Training.Count >= limit) return QueueResult.ArmyLimit;
        if (econ.Money < 10) return QueueResult.NotEnoughMoney;
        if (econ.Manpower < t.Stats.Men) return QueueResult.NotEnoughManpower;
        for (int e = 0; e < ArmyRules.EquipmentCount; e++)
            if (t.Stats.Need[e] > econ.Stock[e] + 1e-9) return QueueResult.NotEnoughEquipment;
        econ.Money -= 10;
        econ.Manpower -= t.Stats.Men;
        for (int e = 0; e < ArmyRules.EquipmentCount; e++)
            econ.Stock[e] = Math.Max(0, econ.Stock[e] - t.Stats.Need[e]);
        econ.Training.Add(new DivisionTraining { TemplateId = templateId, ReadyTick = Tick + 2400 });
        return QueueResult.Ok;
    }

    public bool QueueDivision(CountryId c)
    {
        var list = Templates(c);
        // Queues the country's first template. Any non-Ok result becomes false.
        return list.Count > 0 && QueueDivision(c, list[0].Id) == QueueResult.Ok;
    }

    /// <summary>
    /// Splits daily production over 24 calls and over the lines in proportion to share,
    /// accumulating progress per line. Whole units are added to stock, the remainder carries over,
    /// and 10% of their cost is charged. Example: 240 per day, two equal shares and cost 20: each
    /// line gains 5 per call and yields one unit every 4 calls, costing 2 money each.
    /// </summary>
    void ProduceEquipment(CountryEconomy e, double factor = 1)
    {
        double openSum = 0;
        for (int i = 0; i < ArmyRules.EquipmentCount; i++) openSum += e.Share[i];
        if (openSum <= 0) return;
        double effPerTick = e.ProductionPerDay / 24.0 * factor;
        for (int i = 0; i < ArmyRules.EquipmentCount; i++)
        {
            if (e.Share[i] <= 0) continue;
            double cost = ArmyRules.CostOf((EquipmentType)i);
            e.LineProgress[i] += effPerTick * e.Share[i] / openSum;
            double units = Math.Floor(e.LineProgress[i] / cost + 1e-9);
            if (units <= 0) continue;
            e.Stock[i] += units;
            e.LineProgress[i] = Math.Max(0, e.LineProgress[i] - units * cost);
            e.Money -= units * cost * 0.10;
        }
    }

    /// <summary>
    /// Finishes training entries whose ready tick is reached by the next tick. Hitting the army
    /// limit or finding no deploy point stops the pass and leaves the rest queued. Entries whose
    /// template no longer exists are dropped. The i-- after each removal keeps the index on the
    /// next entry.
    /// </summary>
    void CompleteTraining(CountryId country, CountryEconomy e, TerritoryComponent[] cores)
    {
        int limit = ArmyLimitFor(country);
        for (int i = 0; i < e.Training.Count; i++)
        {
            var tr = e.Training[i];
            if (Tick + 1 < tr.ReadyTick) continue;
            if (limit >= 0 && UnitCount(country) >= limit) break;
            var tmpl = GetTemplate(country, tr.TemplateId);
            if (tmpl == null) { e.Training.RemoveAt(i--); continue; }
            if (!TryDeployPoint(country, cores, out var pos)) break;
            // The division name uses the country's running division number and the NATO word for
            // the template's type.
            var name = e.NextDivisionNumber + "-я " + ArmyRules.NatoWord(tmpl.Stats.Nato) + " дивизия";
            var u = SpawnUnit(country, pos, name, tmpl);
            e.NextDivisionNumber++;
            e.Training.RemoveAt(i--);
            _events.Add(new SimEvent { Tick = Tick, Type = SimEventType.DivisionProduced, A = u.Owner, B = CountryId.None, U = u.Id, V = UnitId.None, Building = BuildingId.None, City = CityId.None });
        }
    }

    /// <summary>
    /// Each battalion type contributes count times its spec values, scaled by f. f is the strength
    /// ratio, lowered to the worst have/need ratio among the equipment that battalion uses. Recon
    /// feeds the B attack values, all others the A values.
    /// </summary>
    internal void UpdateCombatData(Unit u)
    {
        var st = u.Template.Stats;
        double manpowerFactor = Math.Min(1, u.Strength / u.MaxStrength);
        double softA = 0, softB = 0, hardA = 0, hardB = 0, defense = 0, breakthrough = 0;
        for (int t = 0; t < ArmyRules.BattalionCount; t++)
        {
            double n = st.Count[t];
            if (n <= 0) continue;
            var spec = ArmyRules.Battalion((BattalionType)t);
            double f = manpowerFactor;
            for (int e = 0; e < ArmyRules.EquipmentCount; e++)
                if (spec.Equip[e] > 0) f = Math.Min(f, u.EquipmentHave[e] / st.Need[e]);
            if (t == (int)BattalionType.Recon)
            {
                softB += n * spec.Soft * f;
                hardB += n * spec.Hard * f;
            }
            else
            {
                softA += n * spec.Soft * f;
                hardA += n * spec.Hard * f;
            }
            defense += n * spec.Defense * f;
            breakthrough += n * spec.Breakthrough * f;
        }
        // With infrastructure enabled, the B attacks scale with fuel as 0.5 + 0.5 × ratio.
        // Example: fuel ratio 0.4 gives 0.7, and an empty supply halves them.
        double fuelF = InfrastructureEnabled ? 0.5 + 0.5 * _fuelRatio[u.Owner.Value] : 1.0;
        u.CurSoftA = softA; u.CurSoftB = softB * fuelF;
        u.CurHardA = hardA; u.CurHardB = hardB * fuelF;
        u.CurDefense = defense; u.CurBreakthrough = breakthrough;
    }

    /// <summary>
    /// Blends total soft and hard attack by the reference hardness, then rescales by the reference
    /// attack and men. Example: H=0.2 with soft 10 and hard 5 gives 9 before rescaling.
    /// </summary>
    static double ReferenceAttack(Unit u)
    {
        double H = ArmyRules.Reference.Hardness; // reference hardness
        return ((u.CurSoftA + u.CurSoftB) * (1 - H) + (u.CurHardA + u.CurHardB) * H)
               / ArmyRules.RefAttack * ArmyRules.RefMen;
    }
}
