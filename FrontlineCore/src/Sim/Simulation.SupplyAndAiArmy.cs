/*
 * Runs the per-tick supply check, hands cut-off territory that holds no units to whoever surrounds
 * it, and drives the computer-controlled armies. UpdateSupply tests each unit against its
 * country's core component, nearby active bases and rail nodes, then moves its Supply a fixed step
 * up or down. CollapsePockets uses HasUnitInside and SurroundingOwner to decide which non-core
 * components change hands. AiHook schedules the AI from the tick counter: a military pass for one
 * sixth of the countries every 10 ticks, plus war, treaty and economy passes once per day.
 * AiMilitaryFor keeps state between passes (_aiUnsupplied, _aiAttack, _aiLastSectorPower), places
 * units on front sectors from AiSectorPoints, and sends every move through AiOrder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Save;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Returns the straight-line distance in km from a point to an axis-aligned rectangle, or 0
        /// when the point is inside it. Coordinates use 100,000 units per km, so a point 300,000
        /// units left of the rectangle is 3 km away.
        /// </summary>
        private static double DistToRectKm(Point64 p, Rect64 r)
        {
            // Each axis clamps to zero when the point lies between the edges, so only the gap
            // outside the rectangle counts.
            double dx = Math.Max(Math.Max(r.left - p.X, 0L), p.X - r.right);
            double dy = Math.Max(Math.Max(r.top - p.Y, 0L), p.Y - r.bottom);
            return Math.Sqrt(dx * dx + dy * dy) / 100000.0;
        }

        /// <summary>
        /// A unit counts as supplied by the first test it passes: its core component, then an
        /// active base within 150 km, then a rail node. Supply then moves 0.05 toward 1 or 0, so a
        /// unit slides from full to the encirclement threshold over about ten unsupplied calls.
        /// </summary>
        private void UpdateSupply()
        {
            // --- Country-level supply: each country's core component, computed once per pass ---
            TerritoryComponent[] mine = new TerritoryComponent[World.Countries.Count];
            // Each core component is looked up once per pass and not once per unit. An entry can
            // be null, and units of that country then skip straight to the base and rail
            // fallbacks.
            for (int i = 0; i < mine.Length; i++) mine[i] = CoreComponent(new CountryId(i));
            // When this is null, the rail fallback is skipped for every unit.
            List<Point64>[]? railSup = ComputeRailSupply();

            foreach (Unit u in _units)
            {
                // The owner's Value indexes the array directly, so country ids must run from 0 to
                // the country count minus one.
                TerritoryComponent? m = mine[u.Owner.Value];
                bool hexSupplied = false;
                if (m != null)
                {
                    // On ground its own country controls, a unit is supplied only inside the core
                    // component, so a unit in a cut-off pocket fails here. On foreign ground,
                    // being within 100 km of the bounding rectangle of any core part is enough.
                    if (Control.OwnerAt(u.Position) == u.Owner) hexSupplied = m.Contains(u.Position);
                    else for (int p = 0; p < m.PartBounds.Count && !hexSupplied; p++)
                            hexSupplied = DistToRectKm(u.Position, m.PartBounds[p]) <= 100.0;
                }
                // Fallback: an active base within 150 km also supplies the unit.
                if (!hexSupplied) hexSupplied = ActiveBaseWithin(u.Owner, u.Position, 150.0, mine);
                // Otherwise a nearby node of the country's rail network supplies it.
                if (!hexSupplied && railSup != null) hexSupplied = NearRailNode(railSup[u.Owner.Value], u.Position);
                // The old value is kept so the encirclement event fires only on the call that
                // crosses 0.5 downward, not on every call while Supply stays below it.
                double before = u.Supply;
                const double supplyStep = 0.05;
                u.Supply = hexSupplied ? Math.Min(1.0, u.Supply + supplyStep) : Math.Max(0.0, u.Supply - supplyStep);

                // --- notable transitions ---
                if (before >= 0.5 && u.Supply < 0.5)
                    Emit(SimEventType.UnitEncircled, u.Owner, CountryId.None, u.Id, UnitId.None, 0);
                // This runs on every call while Supply stays below 0.2, so the loss repeats each
                // pass until supply recovers.
                if (u.Supply < 0.2) LoseStrength(u, 50);
            }
        }

        // Cut-off parts of a country that hold none of its units go to whoever surrounds them.
        private void CollapsePockets()
        {
            // Countries with one component or none are skipped. For each other country, every
            // non-core component without a living unit of that country is offered to its
            // surrounding owner.
            for (int ci = 0; ci < World.Countries.Count; ci++)
            {
                CountryId c = new CountryId(ci);
                IReadOnlyList<TerritoryComponent> comps = Control.GetComponents(c);
                if (comps.Count < 2) continue;
                TerritoryComponent core = CoreComponent(c);
                foreach (TerritoryComponent comp in comps)
                {
                    // The core component never changes hands, and any component holding even one
                    // non-destroyed unit is kept.
                    if (comp == core || HasUnitInside(c, comp)) continue;
                    // Tiny pockets (under 1 km²) go to the surrounding owner regardless of war;
                    // bigger pockets only change hands when the two are at war.
                    bool islet = comp.AreaM2 < 1_000_000;
                    CountryId surr = SurroundingOwner(c, comp);
                    // A component with no neighbouring land overlap at all stays with its owner.
                    if (surr == CountryId.None) continue;
                    if (!islet && !Diplomacy.AtWar(c, surr)) continue;
                    for (int p = 0; p < comp.Parts.Count; p++)
                    {
                        // Tiny pockets are grown slightly before being handed over.
                        Paths64 slice = islet ? Clipper.InflatePaths(comp.Parts[p], 100.0, JoinType.Round, EndType.Polygon, 2.0, 25.0) : comp.Parts[p];
                        // The filter passed is true only for the pocket's current owner c.
                        Control.Assign(slice, surr, o => o == c);
                    }
                    // Islets change hands silently. Only larger pockets raise an event, with their
                    // area as the value.
                    if (!islet) Emit(SimEventType.PocketCollapsed, c, surr, UnitId.None, UnitId.None, comp.AreaM2);
                }
            }
        }

        /// <summary>
        /// Only living units owned by x count. Units of other countries standing in the component
        /// do not keep it.
        /// </summary>
        private bool HasUnitInside(CountryId x, TerritoryComponent c)
        {
            foreach (Unit u in _units)
                if (u.Owner == x && !u.Destroyed && c.Contains(u.Position)) return true;
            return false;
        }

        // Who surrounds this component mostly: the country whose land overlaps its slightly grown outline the most.
        private CountryId SurroundingOwner(CountryId x, TerritoryComponent c)
        {
            // Scores are indexed by country Value and accumulate over all parts. A country
            // touching several parts adds up its overlap from each.
            double[] score = new double[World.Countries.Count];
            // Each part is grown a little and intersected with every other country's pieces in the 3x3 chunks around it.
            for (int p = 0; p < c.Parts.Count; p++)
            {
                // The growth is 20,000 units, about 200 m, so the probe reaches just past the
                // component's edge into the neighbouring land.
                Paths64 probe = Clipper.InflatePaths(c.Parts[p], 20_000.0, JoinType.Round, EndType.Polygon, 2.0, 100.0);
                ChunkKey ch = c.PartChunks[p];
                // Only pieces in the part's own chunk and its eight neighbours are tested, so land
                // further away never scores.
                for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                        foreach (KeyValuePair<CountryId, Paths64> piece in Control.GetPieces(new ChunkKey(ch.X + dx, ch.Y + dy)))
                            if (piece.Key != x) score[piece.Key.Value] += Math.Abs(Clipper.Area(Clipper.Intersect(probe, piece.Value, FillRule.NonZero)));
            }
            CountryId best = CountryId.None; double max = 0;
            // The strict comparison gives ties to the lower country index. None is returned when
            // no country scored above zero.
            for (int i = 0; i < score.Length; i++) if (score[i] > max) { max = score[i]; best = new CountryId(i); }
            return best;
        }

        // --- AI: decides, the simulation acts.
        public static double DifficultyProduction(int d)
        {
            // Difficulty 2 gives 1.2 and 0 gives 0.8. Every other value, including out-of-range
            // ones, gives 1.0.
            switch (d)
            {
                case 2: return 1.2;
                case 0: return 0.8;
            }
            return 1.0;
        }

        public static double DifficultyWarOffset(int d)
        {
            // Difficulty 2 gives -0.1 and 0 gives 0.15. Any other value gives no offset.
            switch (d)
            {
                case 2: return -0.1;
                case 0: return 0.15;
            }
            return 0.0;
        }

        /// <summary>
        /// Human countries always produce at the base rate, whatever the difficulty.
        /// </summary>
        public double ProductionFactor(CountryId c) => IsHuman(c) ? 1.0 : DifficultyProduction(Difficulty);

        /// <summary>
        /// Each of the three switches enables one group of AI passes in AiHook. With all three off,
        /// the hook does nothing.
        /// </summary>
        public bool AiEconomy { get; set; }
        public bool AiMilitary { get; set; }
        public bool AiWarDecisions { get; set; }
        /// <summary>
        /// Counts buildings actually placed by AiTryPlace, not placement attempts.
        /// </summary>
        public int AiBuildsMade { get; private set; }

        [field: Transient]
        public double AiMs { get; private set; }

        private void AiHook()
        {
            if (!AiEconomy && !AiMilitary && !AiWarDecisions) return;
            // _aiLastStruck is filled with -1 once, on the first call that has any AI switch
            // enabled.
            if (!_aiStruckInit)
            {
                for (int i = 0; i < _aiLastStruck.Length; i++) _aiLastStruck[i] = -1;
                _aiStruckInit = true;
            }
            // Scheduling uses the tick about to run, not the current one.
            long next = Tick + 1;
            Stopwatch watch = Stopwatch.StartNew();
            // Military runs every 10 ticks, each time for a sixth of the countries.
            if (AiMilitary && next % 10 == 0) AiMilitaryPass((int)(next / 10 % 6));
            if (next % TicksPerDay == 0)
            {
                if (AiWarDecisions)
                {
                    // The war pass runs before the goal-treaty pass, and both run before the
                    // economy pass on the same day.
                    AiWarPass();
                    AiGoalTreatyPass();
                }
                if (AiEconomy) AiEconomyPass();
            }
            AiMs += watch.Elapsed.TotalMilliseconds;
        }

        private static double UnitStrengthPower(Unit u)
        {
            TemplateStats s = u.Template.Stats;
            // (Soft + Hard) / 180 is scaled by the share of strength left, times 100. For example,
            // Soft 60 and Hard 30 at half strength gives 0.5 × 0.5 × 100 = 25. Max with 1 keeps a
            // zero MaxStrength from dividing by zero.
            return (s.Soft + s.Hard) / 180.0 * (u.Strength / Math.Max(1.0, u.MaxStrength)) * 100.0;
        }

        /// <summary>
        /// Adds UnitStrengthPower over all living units of the country.
        /// </summary>
        public double CountryPower(CountryId c)
        {
            double sum = 0;
            foreach (Unit u in _units)
                if (u.Owner == c && !u.Destroyed) sum += UnitStrengthPower(u);
            return sum;
        }

        private double PowerNear(Point64 p, double km, Func<Unit, bool> filter)
        {
            // Converts km to map units. The range test is inclusive, and destroyed units are never
            // counted.
            double range = km * 100000.0;
            double sum = 0;
            foreach (Unit u in _units)
                if (!u.Destroyed && filter(u) && Geo.Distance(u.Position, p) <= range) sum += UnitStrengthPower(u);
            return sum;
        }

        // Tries rings every 4 km around the anchor, 12 spots per ring, each ring turned a little.
        private bool AiTryPlace(CountryId c, BuildingType type, Point64 anchor, double maxKm)
        {
            CountryEconomy eco = Economy(c);
            for (double km = 6; km <= maxKm; km += 4)
            {
                for (int i = 0; i < 12; i++)
                {
                    // Spots sit 30 degrees apart. The km × 0.37 radian offset rotates each ring,
                    // so the 10 km ring starts at 3.7 radians instead of on the same spoke as the
                    // 6 km ring.
                    double angle = i * Math.PI / 6 + km * 0.37;
                    double radius = km * 100000.0;
                    Point64 spot = new Point64(anchor.X + (long)Math.Round(Math.Cos(angle) * radius), anchor.Y + (long)Math.Round(Math.Sin(angle) * radius));
                    if (CanPlace(c, type, spot) != PlacementResult.Ok) continue;
                    // Keep a cash reserve of 50.
                    if (eco.Money - PlacementCost(c, type, spot) < 50.0) return false;
                    // A failed placement, returned as null, just moves on to the next spot.
                    if (PlaceBuilding(c, type, spot) != null)
                    {
                        AiBuildsMade++;
                        return true;
                    }
                }
            }
            return false;
        }

        private List<City> AiOwnCities(CountryId c)
        {
            List<City> own = new();
            foreach (City city in World.Cities)
                if (Control.OwnerAt(city.Position) == c) own.Add(city);
            // Sorting by X then Y gives the callers a fixed city order, independent of the order
            // of World.Cities.
            own.Sort((x, y) => x.Position.X != y.Position.X ? x.Position.X.CompareTo(y.Position.X) : x.Position.Y.CompareTo(y.Position.Y));
            return own;
        }

        // All war fronts, cached for the current tick; chunks are visited in a fixed order.
        private List<FrontLine> AiFrontLines()
        {
            // The cache is keyed only on Tick, so later calls in the same tick get this list even
            // if war states have changed since. Callers share the same list instance.
            if (_aiFronts != null && _aiFrontsTick == Tick) return _aiFronts;
            // AllChunks is copied before sorting so the control map's own collection is not
            // reordered.
            List<ChunkKey> chunks = new(Control.AllChunks);
            chunks.Sort((x, y) => x.X != y.X ? x.X.CompareTo(y.X) : x.Y.CompareTo(y.Y));
            List<FrontLine> fronts = new();
            foreach (ChunkKey ch in chunks)
                fronts.AddRange(Control.GetFrontLines(ch, (x, y) => Diplomacy.AtWar(x, y)));
            _aiFronts = fronts;
            _aiFrontsTick = Tick;
            return fronts;
        }

        // Points every 40 km along the fronts between the two countries, the first half a step in.
        private List<Point64> AiSectorPoints(CountryId me, CountryId enemy)
        {
            // The step of 4e6 units is 40 km. Only front lines owned by me facing enemy are
            // walked, and each line restarts its spacing.
            List<Point64> points = new();
            const double step = 4e6;
            foreach (FrontLine f in AiFrontLines())
            {
                if (f.Owner != me || f.Other != enemy) continue;
                // Starting at half a step puts the first point 20 km in. For a single straight 100
                // km line, the points fall at 20, 60 and 100 km, and a line shorter than 20 km
                // yields none.
                double sinceLast = step * 0.5;
                for (int i = 1; i < f.Line.Count; i++)
                {
                    Point64 from = f.Line[i - 1];
                    Point64 to = f.Line[i];
                    double len = Geo.Distance(from, to);
                    double along = 0;
                    // Places a point each time the distance since the last point plus what is left
                    // of this segment reaches a full step. Any remainder carries over into the
                    // next segment.
                    while (sinceLast + (len - along) >= step)
                    {
                        along += step - sinceLast;
                        sinceLast = 0;
                        double t = len > 0 ? along / len : 0;
                        points.Add(new Point64(from.X + (long)Math.Round((to.X - from.X) * t), from.Y + (long)Math.Round((to.Y - from.Y) * t)));
                    }
                    sinceLast += len - along;
                }
            }
            // Sorting by X then Y fixes the sector order for the passes that index sectors.
            points.Sort((x, y) => x.X != y.X ? x.X.CompareTo(y.X) : x.Y.CompareTo(y.Y));
            return points;
        }

        /// <summary>
        /// Steps km along the direction from `from` to `to`, without stopping at `to`. From 10 km
        /// away, asking for 15 km lands 5 km past the target. Coincident points return `from`
        /// unchanged.
        /// </summary>
        private static Point64 Toward(Point64 from, Point64 to, double km)
        {
            double dx = to.X - from.X;
            double dy = to.Y - from.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return from;
            double scale = km * 100000.0 / len;
            return new Point64(from.X + (long)Math.Round(dx * scale), from.Y + (long)Math.Round(dy * scale));
        }

        // At most 20 orders per pass; orders that barely change where a unit is headed are skipped.
        private bool AiOrder(Unit u, Point64 target, ref int orders)
        {
            // The counter is shared by every AiOrder call in one AiMilitaryFor run, so orders
            // issued earlier in the pass use up the cap for later ones.
            if (orders >= 20) return false;
            // 400,000 units is 4 km for a moving unit's final waypoint. An idle unit needs the
            // target at least 8 km from where it stands.
            if (u.Path.Count > 0 && Geo.Distance(u.Path[u.Path.Count - 1], target) < 400000.0) return false;
            if (u.Path.Count == 0 && Geo.Distance(u.Position, target) < 800000.0) return false;
            // A move rejected by OrderMove does not count against the cap.
            if (!OrderMove(u.Id, target, false)) return false;
            orders++;
            return true;
        }

        private void AiMilitaryPass(int phase)
        {
            for (int i = 0; i < World.Countries.Count; i++)
            {
                CountryId c = new CountryId(i);
                if (!IsHuman(c) && i % 6 == phase) AiMilitaryFor(c);
            }
        }

        private void AiMilitaryFor(CountryId c)
        {
            List<Unit> mine = new();
            foreach (Unit u in _units)
                if (u.Owner == c && !u.Destroyed) mine.Add(u);
            if (mine.Count == 0) return;
            // Units are sorted by id so the later passes go through them in a fixed order.
            mine.Sort((x, y) => x.Id.Value.CompareTo(y.Id.Value));

            City? capital = GetCity(World.Countries[c.Value].Capital);
            // Without a capital city, the first unit's position stands in as home for garrisons,
            // staging and holding posts.
            Point64 capPos = capital != null ? capital.Position : mine[0].Position;
            int orders = 0;
            List<City> ownCities = AiOwnCities(c);
            CoreComponent(c);

            // Count the passes each unit has spent out of supply.
            foreach (Unit u in mine)
            {
                int id = u.Id.Value;
                _aiUnsupplied.TryGetValue(id, out int passes);
                // The counter holds consecutive passes below 0.5 supply and resets to 0 on any
                // supplied pass.
                _aiUnsupplied[id] = u.Supply < 0.5 ? passes + 1 : 0;
            }

            // Units cut off for two passes fall back to the nearest own city that still has a component.
            HashSet<int> retreating = new();
            foreach (Unit u in mine)
            {
                // A unit below 0.5 supply on two passes in a row retreats. It is marked as
                // retreating even when AiOrder skips its move because of the cap or distance.
                if (_aiUnsupplied[u.Id.Value] < 2) continue;
                City? nearest = null;
                double best = double.MaxValue;
                foreach (City city in ownCities)
                {
                    // Cities where the country has no territory component are not retreat targets.
                    // A unit with no such city is left free.
                    if (Control.ComponentAt(c, city.Position) == null) continue;
                    double d = Geo.Distance(u.Position, city.Position);
                    if (d < best)
                    {
                        best = d;
                        nearest = city;
                    }
                }
                if (nearest != null)
                {
                    AiOrder(u, nearest.Position, ref orders);
                    retreating.Add(u.Id.Value);
                }
            }

            List<CountryId> enemies = new();
            for (int i = 0; i < World.Countries.Count; i++)
                if (i != c.Value && Diplomacy.AtWar(c, new CountryId(i))) enemies.Add(new CountryId(i));

            List<Unit> free = new();
            foreach (Unit u in mine)
                if (!retreating.Contains(u.Id.Value)) free.Add(u);

            // Without a war, all attack targets are cleared and the free units are posted along
            // the borders instead.
            if (enemies.Count == 0)
            {
                _aiAttack.Clear();
                AiPeacePosting(c, free, capPos, ownCities, ref orders);
                return;
            }

            List<Unit> field = new(free);
            // The garrison rule needs at least six units in total, counting retreating ones. The
            // two free units nearest the capital are ordered home and dropped from the field army,
            // and the rest go back into id order.
            if (mine.Count >= 6)
            {
                // The two units closest to the capital stay home as its garrison.
                field.Sort((x, y) => Geo.Distance(x.Position, capPos).CompareTo(Geo.Distance(y.Position, capPos)));
                for (int i = 0; i < 2 && field.Count > 0; i++)
                {
                    AiOrder(field[0], capPos, ref orders);
                    field.RemoveAt(0);
                }
                field.Sort((x, y) => x.Id.Value.CompareTo(y.Id.Value));
            }

            // sectors and sectorEnemy are parallel lists, so index s gives both a front point and
            // the enemy it faces.
            List<Point64> sectors = new();
            List<CountryId> sectorEnemy = new();
            foreach (CountryId enemy in enemies)
            {
                foreach (Point64 pt in AiSectorPoints(c, enemy))
                {
                    sectors.Add(pt);
                    sectorEnemy.Add(enemy);
                }
            }

            // Every enemy shares no front line with this country.
            if (sectors.Count == 0)
            {
                // No shared front: every unit heads toward the first enemy capital that exists.
                foreach (Unit u in field)
                {
                    foreach (CountryId enemy in enemies)
                    {
                        City? target = GetCity(World.Countries[enemy.Value].Capital);
                        if (target == null) continue;
                        // Each unit aims 60 km past its own position toward the capital, so the
                        // target moves forward with the unit on every pass.
                        AiOrder(u, Toward(u.Position, target.Position, 60.0), ref orders);
                        break;
                    }
                }
                return;
            }

            double[] weight = new double[sectors.Count];
            for (int s = 0; s < sectors.Count; s++)
            {
                CountryId enemy = sectorEnemy[s];
                // Enemy power within 40 km raises a sector's weight. For example, power 100 gives
                // 1 + 100 / 50 = 3.
                weight[s] = 1.0 + PowerNear(sectors[s], 40.0, o => o.Owner == enemy) / 50.0;
            }

            int[] load = new int[sectors.Count];
            Dictionary<int, int> sectorOf = new();
            List<Unit> unassigned = new(field);
            List<int> order = new();
            for (int s = 0; s < sectors.Count; s++) order.Add(s);
            // Sector indices are sorted by weight, highest first.
            order.Sort((x, y) => weight[y].CompareTo(weight[x]));
            // Each sector first gets its nearest free unit, most threatened sectors first.
            foreach (int s in order)
            {
                // With fewer field units than sectors, the lowest-weighted sectors get no unit in
                // this round.
                if (unassigned.Count == 0) break;
                int pick = 0;
                double best = double.MaxValue;
                for (int i = 0; i < unassigned.Count; i++)
                {
                    double d = Geo.Distance(unassigned[i].Position, sectors[s]);
                    if (d < best)
                    {
                        best = d;
                        pick = i;
                    }
                }
                sectorOf[unassigned[pick].Id.Value] = s;
                load[s]++;
                unassigned.RemoveAt(pick);
            }
            // The rest spread by load per threat, with a slight pull toward nearby sectors.
            foreach (Unit u in unassigned)
            {
                int pick = 0;
                double best = double.MaxValue;
                for (int s = 0; s < sectors.Count; s++)
                {
                    // Cost is load per threat plus distance in km / 2000, so 2,000 km weighs as
                    // much as one unit of load per weight. Example: a sector with weight 3 and
                    // load 1 costs 2/3, which beats an empty sector of weight 1 at 1.0; 200 km of
                    // distance adds only 0.1.
                    double cost = (load[s] + 1) / weight[s] + Geo.Distance(u.Position, sectors[s]) / 100000.0 / 2000.0;
                    if (cost < best)
                    {
                        best = cost;
                        pick = s;
                    }
                }
                sectorOf[u.Id.Value] = pick;
                load[pick]++;
            }

            // Hold instead of pushing when overextended or a war goal is already reached.
            HashSet<int> strike = new();
            // Overextended means control of more than 125 % of the home sovereignty area. With a
            // home area of 100, control above 125 triggers a hold.
            double home = World.Sovereignty.Area(c);
            bool overextended = Control.Area(c) - home > 0.25 * home;
            bool goalMet = false;
            foreach (CountryId enemy in enemies)
                if (_warGoals.TryGetValue(c.Value * 1000L + enemy.Value, out WarGoal? goal) && goal.Cities.Count > 0 && GoalReached(c, enemy, goal))
                    goalMet = true;
            bool hold = overextended || goalMet;
            // A hold clears every stored local attack target.
            if (hold) _aiAttack.Clear();

            // While holding, no goal city is chosen, so no strike group forms.
            Point64? goalCity = hold ? null : AiGoalCity(c, enemies);
            if (goalCity.HasValue)
            {
                Point64 goalPos = goalCity.Value;
                // Spearhead: the sector with the least enemy power, favouring those close to the goal city.
                int spear = 0;
                double best = double.MaxValue;
                for (int s = 0; s < sectors.Count; s++)
                {
                    CountryId enemy = sectorEnemy[s];
                    // Enemy power counts in full, and distance to the goal city adds one point per
                    // 5 km. A sector 100 km from the goal starts 20 points behind a sector on top
                    // of it.
                    double score = PowerNear(sectors[s], 40.0, o => o.Owner == enemy) + Geo.Distance(sectors[s], goalPos) / 100000.0 / 5.0;
                    if (score < best)
                    {
                        best = score;
                        spear = s;
                    }
                }
                // The strongest units, up to 40 % of the field army, form the strike group.
                List<Unit> strongest = new(field);
                strongest.Sort((x, y) => UnitStrengthPower(y).CompareTo(UnitStrengthPower(x)));
                // Ceiling of 40 %: a field of 7 units gives a strike group of 3.
                int strikeSize = (int)Math.Ceiling(0.4 * field.Count);
                foreach (Unit u in strongest)
                {
                    if (strike.Count >= strikeSize) break;
                    int s = sectorOf[u.Id.Value];
                    // A unit from another sector joins only if that sector keeps at least one unit
                    // after it leaves, and it is reassigned to the spearhead.
                    if (s != spear && load[s] <= 1) continue;
                    strike.Add(u.Id.Value);
                    if (s != spear)
                    {
                        load[s]--;
                        load[spear]++;
                        sectorOf[u.Id.Value] = spear;
                    }
                }
                // Gather behind the front until the local odds reach 1.4 : 1, then push toward the goal city.
                Point64 staging = Toward(sectors[spear], capPos, 17.5);
                CountryId spearEnemy = sectorEnemy[spear];
                double ownPower = PowerNear(staging, 30.0, o => o.Owner == c);
                double enemyPower = PowerNear(sectors[spear], 30.0, o => o.Owner == spearEnemy);
                // Own power counts around the staging point and enemy power around the front
                // point, each within 30 km. With no enemy power near the front, any own power at
                // all is enough to attack.
                bool attack = enemyPower <= 0 ? ownPower > 0 : ownPower / enemyPower >= 1.4;
                AiLastPlan = attack ? "attack" : "gather";
                // The attack target lies 40 km from the spearhead point toward the goal city, and
                // it can overshoot a goal that is closer than that.
                Point64 strikeTarget = attack ? Toward(sectors[spear], goalPos, 40.0) : staging;
                foreach (Unit u in field)
                    if (strike.Contains(u.Id.Value)) AiOrder(u, strikeTarget, ref orders);
            }

            // Reserves: up to three units move to the sector whose enemy power grew the most since the last pass.
            double[] power = new double[sectors.Count];
            if (!_aiLastSectorPower.TryGetValue(c.Value, out Dictionary<long, double>? lastPower))
                _aiLastSectorPower[c.Value] = lastPower = new Dictionary<long, double>();
            int surge = -1;
            double surgeGain = 0;
            for (int s = 0; s < sectors.Count; s++)
            {
                CountryId enemy = sectorEnemy[s];
                power[s] = PowerNear(sectors[s], 40.0, o => o.Owner == enemy);
                // Power is remembered per 40 km grid cell of the sector point, so it can be
                // compared across passes even though the sector list is rebuilt each time.
                long key = sectors[s].X / 4_000_000L * 100003L + sectors[s].Y / 4_000_000L;
                // A surge needs a previous reading above zero, growth of more than 30 %, and the
                // largest absolute gain so far. For example, 50 rising to 70 qualifies, since 70 >
                // 65, with a gain of 20.
                if (lastPower.TryGetValue(key, out double before) && before > 0 && power[s] > 1.3 * before && power[s] - before > surgeGain)
                {
                    surgeGain = power[s] - before;
                    surge = s;
                }
                // Every sector's reading is stored, surge or not, as the baseline for this
                // country's next pass.
                lastPower[key] = power[s];
            }
            if (surge >= 0)
            {
                int moved = 0;
                foreach (Unit u in field)
                {
                    if (moved >= 3) break;
                    int s = sectorOf[u.Id.Value];
                    // A sector is never emptied to feed the surge, and units already in the surge
                    // sector stay where they are.
                    if (s == surge || load[s] <= 1) continue;
                    sectorOf[u.Id.Value] = surge;
                    load[s]--;
                    load[surge]++;
                    moved++;
                    AiReserveShifts++;
                }
            }

            // Local attacks: where we hold 1.8 : 1 the sector targets the nearest enemy city; below 1 : 1 attacks are called off.
            Dictionary<int, Point64> targets = new();
            if (!hold)
            {
                for (int s = 0; s < sectors.Count; s++)
                {
                    CountryId enemy = sectorEnemy[s];
                    double ours = PowerNear(sectors[s], 30.0, o => o.Owner == c);
                    double theirs = PowerNear(sectors[s], 30.0, o => o.Owner == enemy);
                    // With no enemy nearby, any own power counts as a ratio of 99. With neither
                    // side present, the ratio is 0, so the sector neither attacks nor calls off
                    // attacks.
                    double ratio = theirs > 0 ? ours / theirs : ours > 0 ? 99 : 0;
                    if (ratio < 1.0)
                    {
                        // Attack entries are removed only for units assigned to this sector.
                        foreach (Unit u in field)
                            if (sectorOf.TryGetValue(u.Id.Value, out int us) && us == s) _aiAttack.Remove(u.Id.Value);
                    }
                    else if (ratio >= 1.8)
                    {
                        // By default, the target is 40 km beyond the sector on the line from the
                        // capital through it.
                        Point64 target = Toward(capPos, sectors[s], Geo.Distance(capPos, sectors[s]) / 100000.0 + 40.0);
                        // Only enemy cities within 1e7 units, about 100 km, of the sector can
                        // replace the default target. The nearest one wins.
                        double best = 1e7;
                        foreach (City city in World.Cities)
                        {
                            if (Control.OwnerAt(city.Position) != enemy) continue;
                            double d = Geo.Distance(city.Position, sectors[s]);
                            if (d < best)
                            {
                                best = d;
                                target = city.Position;
                            }
                        }
                        targets[s] = target;
                    }
                }
            }

            // The three strongest units of each attacking sector get its target.
            foreach (KeyValuePair<int, Point64> t in targets)
            {
                List<Unit> group = new();
                foreach (Unit u in field)
                    if (sectorOf.TryGetValue(u.Id.Value, out int us) && us == t.Key) group.Add(u);
                group.Sort((x, y) => UnitStrengthPower(y).CompareTo(UnitStrengthPower(x)));
                // Only the three strongest units of the sector are given the target. Other units
                // in the sector are not given one.
                for (int i = 0; i < group.Count && i < 3; i++) _aiAttack[group[i].Id.Value] = t.Value;
            }

            foreach (Unit u in field)
            {
                int id = u.Id.Value;
                if (strike.Contains(id)) continue;
                // A stored attack target is followed only if the unit's sector got a target this
                // pass. Otherwise the entry is dropped below, and the unit goes to its holding
                // post.
                if (_aiAttack.TryGetValue(id, out Point64 attackAt) && sectorOf.TryGetValue(id, out int attackSector) && targets.ContainsKey(attackSector))
                {
                    AiOrder(u, attackAt, ref orders);
                    continue;
                }
                _aiAttack.Remove(id);
                if (sectorOf.TryGetValue(id, out int sector))
                {
                    // Hold a little behind the front, on own ground if possible.
                    Point64 post = Toward(sectors[sector], capPos, 12.0);
                    if (Control.OwnerAt(post) != c) post = sectors[sector];
                    AiOrder(u, post, ref orders);
                }
            }
        }

        // In peace, units are spread toward the other countries by distrust (60 minus relation, at least 1),
        // each posted a little out from the own city closest to that country's capital.
        private void AiPeacePosting(CountryId c, List<Unit> free, Point64 capPos, List<City> own, ref int orders)
        {
            if (own.Count == 0 || free.Count == 0) return;
            List<CountryId> others = new();
            List<double> distrust = new();
            double total = 0;
            for (int i = 0; i < World.Countries.Count; i++)
            {
                if (i == c.Value) continue;
                // Relations of 59 or higher all floor at a weight of 1, so every other country
                // draws at least some units.
                double w = Math.Max(1.0, 60.0 - Diplomacy.Relation(c, new CountryId(i)));
                others.Add(new CountryId(i));
                distrust.Add(w);
                total += w;
            }
            // This is reached when the country is the only one in the world.
            if (others.Count == 0) return;

            for (int n = 0; n < free.Count; n++)
            {
                // Units are shared out by cumulative distrust at evenly spaced sample points. With
                // weights 30 and 10 and four units, the samples are 5, 15, 25 and 35, so three
                // units face the first country and one faces the second.
                double pick = (n + 0.5) / free.Count * total;
                int k = 0;
                for (; k < others.Count - 1; k++)
                {
                    pick -= distrust[k];
                    if (pick <= 0) break;
                }
                City? theirCapital = GetCity(World.Countries[others[k].Value].Capital);
                // A unit whose drawn country has no capital city gets no order this pass.
                if (theirCapital == null) continue;
                City? closest = null;
                double best = double.MaxValue;
                foreach (City city in own)
                {
                    double d = Geo.Distance(city.Position, theirCapital.Position);
                    if (d < best)
                    {
                        best = d;
                        closest = city;
                    }
                }
                if (closest == null) continue;
                // Alternate units are posted 15 km and 20 km out from the city, toward the other
                // country's capital.
                Point64 post = Toward(closest.Position, theirCapital.Position, 15.0 + 5.0 * (n % 2));
                if (Control.OwnerAt(post) != c) post = closest.Position;
                AiOrder(free[n], post, ref orders);
            }
        }
    }
}
