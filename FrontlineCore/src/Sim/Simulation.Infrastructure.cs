/*
 * Runs the per-country power grid and fuel economy, plus the court-intrigue layer of the
 * simulation. Power plants and the cities a country holds are nodes, which lines join into grid
 * components. RecomputeInfrastructure rates each component by generation against demand and stores
 * per-building and per-city ratios. OilAndFuelPass then reads those ratios to throttle refineries
 * before settling each country's fuel stock and fuel ratio, which EffectiveSpeed turns into unit
 * speed; InfrastructurePass runs repair, grid and fuel in that order. The remaining members read
 * and update the shared Court lists of opinions, pacts, hooks and claims, with SetOpinion and
 * RemoveOpinion keeping Diplomacy's bonus in step and gating gifts, denouncements and guarantees.
 */
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

using System.Collections.Generic;
using System;

namespace Frontline.Core.Sim
{
    public sealed partial class Simulation
    {
        /// <summary>
        /// Sizes the per-country arrays to the current country count and starts every fuel and
        /// worst-power ratio at 1.0, so nothing reads as short before the first recompute. City
        /// ratios are indexed directly by city id and sized to the largest id plus one; with no
        /// cities the array still has one slot.
        /// </summary>
        private void InitInfrastructure()
        {
            int n = World.Countries.Count;
            _fuelRatio = new double[n];
            _powerGen = new double[n];
            _powerDemand = new double[n];
            _worstRatio = new double[n];
            _powerShort = new bool[n];
            _fuelShort = new bool[n];
            _components = new List<PowerComponentInfo>[n];
            for (int i = 0; i < n; i++)
            {
                _fuelRatio[i] = 1.0;
                _worstRatio[i] = 1.0;
                _components[i] = new List<PowerComponentInfo>();
            }
            int maxCity = 0;
            foreach (var c in World.Cities)
            {
                maxCity = Math.Max(maxCity, c.Id.Value);
            }
            _cityRatio = new double[maxCity + 1];
            for (int i = 0; i < _cityRatio.Length; i++)
            {
                _cityRatio[i] = 1.0;
            }
        }

        /// <summary>
        /// These accessors index straight into the per-country arrays, so they return whatever the
        /// last RecomputeInfrastructure or OilAndFuelPass stored.
        /// </summary>
        public double PowerGeneration(CountryId c) => _powerGen[c.Value];
        public double PowerDemand(CountryId c) => _powerDemand[c.Value];
        public double WorstPowerRatio(CountryId c) => _worstRatio[c.Value];
        public IReadOnlyList<PowerComponentInfo> PowerComponents(CountryId c) => _components[c.Value];
        public double FuelRatio(CountryId c) => _fuelRatio[c.Value];

        /// <summary>Power ratio a building currently runs at, 0..1.</summary>
        public double PowerRatioOf(Building b)
        {
            // A building absent from _buildingRatio falls back to full power; that covers types
            // that draw no power and buildings no country rated in the last recompute.
            if (!InfrastructureEnabled)
            {
                return 1.0;
            }
            double v;
            return _buildingRatio.TryGetValue(b.Id.Value, out v) ? v : 1.0;
        }

        public double CityPowerRatio(City city)
        {
            // Ids past the end of the array read as fully powered. A city held by no country keeps
            // the ratio it last got, since RecomputeInfrastructure only writes cities that some
            // country holds.
            if (!InfrastructureEnabled || city.Id.Value >= _cityRatio.Length)
            {
                return 1.0;
            }
            return _cityRatio[city.Id.Value];
        }

        internal double EffectiveSpeed(Unit u)
        {
            double nominal = u.Template.Stats.Speed;
            if (!InfrastructureEnabled)
            {
                return nominal;
            }
            // Fuel scales only the part of speed above 1.0: with nominal speed 5 and fuel ratio
            // 0.5 the result is 1 + 4 × 0.5 = 3, and an empty tank leaves speed 1.
            return 1.0 + (nominal - 1.0) * _fuelRatio[u.Owner.Value];
        }

        /// <summary>
        /// Decodes a grid node code: zero or more is a city id, and a negative code is a plant made
        /// by PlantNode, so -5 maps back to building id 4. It indexes _buildings by that id, so it
        /// relies on a building's Id matching its position in the list.
        /// </summary>
        private Point64 NodePosition(int code)
        {
            return code >= 0 ? GetCity(new CityId(code)).Position : _buildings[-code - 1].Position;
        }

        /// <summary>
        /// Maps building id k to -(k + 1), so plant codes never collide with city ids; id 0 becomes
        /// -1.
        /// </summary>
        private static int PlantNode(Building b)
        {
            return -(b.Id.Value + 1);
        }

        private static bool IsPowerBuilding(BuildingType t)
        {
            return t == BuildingType.PowerPlant || t == BuildingType.OilWell || t == BuildingType.Refinery;
        }

        /// <summary>
        /// Creates a straight line between two node codes and gives it an Id equal to its list
        /// index. Its samples, at most 500,000 units (5 km by FindGridNode's conversion) apart, are
        /// what RecomputeInfrastructure tests for territory ownership.
        /// </summary>
        internal PowerLine AddPowerLine(int a, int b)
        {
            Point64 pa = NodePosition(a), pb = NodePosition(b);
            var line = new PowerLine { Id = _powerLines.Count, NodeA = a, NodeB = b, Line = new Path64 { pa, pb } };
            double dist = Geo.Distance(pa, pb);
            // There is at least one segment even for zero length. For example, 1,200,000 units
            // gives ceil(2.4) = 3 segments and four samples, at t = 0, 1/3, 2/3 and 1.
            int segs = Math.Max(1, (int)Math.Ceiling(dist / 500_000.0));
            line.Samples = new Point64[segs + 1];
            for (int i = 0; i <= segs; i++)
            {
                double t = (double)i / segs;
                line.Samples[i] = new Point64(pa.X + (long)Math.Round((pb.X - pa.X) * t), pa.Y + (long)Math.Round((pb.Y - pa.Y) * t));
            }
            _powerLines.Add(line);
            return line;
        }

        /// <summary>
        /// Previews where a plant at p would hook into the grid and how many km the line would be,
        /// without creating the line.
        /// </summary>
        public bool TryPlanPowerLine(CountryId c, Point64 p, out Point64 to, out double km)
        {
            return FindGridNode(c, p, out _, out to, out km);
        }

        /// <summary>
        /// Picks the closest grid node for country c within 15,000,000 units (150 km): cities whose
        /// position c controls, or intact power plants c owns. exclude is skipped so a new plant
        /// does not link to itself, and distance is divided by 100,000 to give km. On failure code
        /// is 0, which is also a valid city id, so callers must check the return value.
        /// </summary>
        private bool FindGridNode(CountryId c, Point64 p, out int code, out Point64 pos, out double km, Building exclude = null)
        {
            code = 0;
            pos = p;
            km = 0;
            double best = 15_000_000.0;
            bool found = false;
            foreach (var city in World.Cities)
            {
                if (Control.OwnerAt(city.Position) != c)
                {
                    continue;
                }
                double d = Geo.Distance(city.Position, p);
                // Using <= lets a later city at equal distance replace an earlier one, and lets a
                // city exactly at the 150 km limit qualify.
                if (d <= best)
                {
                    best = d;
                    code = city.Id.Value;
                    pos = city.Position;
                    found = true;
                }
            }
            foreach (var b in _buildings)
            {
                if (b.Type != BuildingType.PowerPlant || b.Owner != c || b.Destroyed || b == exclude)
                {
                    continue;
                }
                double d = Geo.Distance(b.Position, p);
                // A plant must be strictly closer to displace a node already found, so cities win
                // ties against plants; the !found clause still admits a plant at exactly the limit
                // when nothing else was found.
                if (d < best || (d <= best && !found))
                {
                    best = d;
                    code = PlantNode(b);
                    pos = b.Position;
                    found = true;
                }
            }
            km = found ? best / 100_000.0 : 0;
            return found;
        }

        /// <summary>Build cost including the grid hook-up charge.</summary>
        public double PlacementCost(CountryId c, BuildingType t, Point64 p)
        {
            // Only power plants pay the hook-up charge, 0.3 per km to the nearest grid node, so a
            // plant 40 km from a city costs 12 more than its base. With no node in range the base
            // cost alone is returned, while CheckInfrastructurePlacement refuses that placement.
            double cost = EconomyRules.BuildingCost(t);
            if (t == BuildingType.PowerPlant && FindGridNode(c, p, out _, out _, out double km))
            {
                cost += km * 0.3;
            }
            return cost;
        }

        /// <summary>
        /// Returns the nearest oil field within 500,000 units that no intact well occupies. taken
        /// ends true only when no free field was found but at least one field in range was
        /// occupied, which lets placement report OilFieldTaken instead of NoOilField.
        /// </summary>
        private OilField OilFieldNear(Point64 p, out bool taken)
        {
            taken = false;
            OilField best = null;
            double bestD = 500_000.0;
            foreach (var o in World.Map.OilFields)
            {
                double d = Geo.Distance(o.Position, p);
                // bestD shrinks as free fields are found, so each later field must beat the
                // closest free one so far.
                if (d > bestD)
                {
                    continue;
                }
                bool free = true;
                foreach (var w in _buildings)
                {
                    if (w.Type == BuildingType.OilWell && !w.Destroyed && w.OilFieldId == OilFieldIndex(o))
                    {
                        free = false;
                        break;
                    }
                }
                if (!free)
                {
                    taken = true;
                }
                else
                {
                    best = o;
                    bestD = d;
                }
            }
            if (best != null)
            {
                // Finding a free field anywhere overrides any earlier taken flag.
                taken = false;
            }
            return best;
        }

        // A well's OilFieldId is the field's index in World.Map.OilFields.
        private int OilFieldIndex(OilField f)
        {
            // Matches by reference and returns -1 for a field not in the list.
            for (int i = 0; i < World.Map.OilFields.Count; i++)
            {
                if (World.Map.OilFields[i] == f)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// A well is snapped onto the nearest free field and tagged with its index; with no field
        /// in range its OilFieldId is left as it was. A plant gets an automatic line to its nearest
        /// grid node only when infrastructure is on and SuppressAutoLine is off.
        /// </summary>
        private void OnBuildingAdded(Building b)
        {
            if (b.Type == BuildingType.OilWell)
            {
                OilField f = OilFieldNear(b.Position, out _);
                if (f != null)
                {
                    b.Position = f.Position;
                    b.OilFieldId = OilFieldIndex(f);
                }
            }
            else if (b.Type == BuildingType.PowerPlant && InfrastructureEnabled && !SuppressAutoLine && FindGridNode(b.Owner, b.Position, out int code, out _, out _, b))
            {
                AddPowerLine(PlantNode(b), code);
            }
        }

        /// <summary>
        /// A well needs a free oil field within 5 km. A refinery needs a city controlled by c
        /// within 5,000,000 units (50 km), and a plant needs a grid node within 150 km. Other types
        /// pass here.
        /// </summary>
        private PlacementResult CheckInfrastructurePlacement(CountryId c, BuildingType t, Point64 p)
        {
            switch (t)
            {
                case BuildingType.OilWell:
                {
                    OilField f = OilFieldNear(p, out bool taken);
                    return f == null ? (taken ? PlacementResult.OilFieldTaken : PlacementResult.NoOilField) : PlacementResult.Ok;
                }
                case BuildingType.Refinery:
                {
                    const double r = 5_000_000.0;
                    bool near = false;
                    foreach (var city in World.Cities)
                    {
                        if (Control.OwnerAt(city.Position) == c && Geo.Distance(city.Position, p) <= r)
                        {
                            near = true;
                            break;
                        }
                    }
                    return near ? PlacementResult.Ok : PlacementResult.NoCityNearby;
                }
                case BuildingType.PowerPlant:
                    return FindGridNode(c, p, out _, out _, out _) ? PlacementResult.Ok : PlacementResult.NoGridNode;
                default:
                    return PlacementResult.Ok;
            }
        }

        /// <summary>
        /// Repair adds 1/480 of full health per step to each intact damaged building whose owner's
        /// money is not negative, so a full repair from zero takes 480 steps. The grid is
        /// recomputed before the fuel pass because refinery throughput reads PowerRatioOf, which
        /// comes from the fresh _buildingRatio.
        /// </summary>
        private void InfrastructurePass()
        {
            if (!InfrastructureEnabled)
            {
                return;
            }
            foreach (var b in _buildings)
            {
                if (!b.Destroyed && b.Health < 1.0 && Economy(b.Owner).Money >= 0.0)
                {
                    b.Health = Math.Min(1.0, b.Health + 1.0 / 480.0);
                }
            }
            RecomputeInfrastructure();
            OilAndFuelPass();
        }

        /// <summary>
        /// Rebuilds every country's grid from scratch. Each country's nodes are the cities it
        /// controls and its active plants, and union-find joins nodes along intact lines lying
        /// wholly in its territory. Each resulting component gets a supply ratio, which is copied
        /// to its cities and to the consumer buildings attached to it.
        /// </summary>
        public void RecomputeInfrastructure()
        {
            TerritoryComponent[] cores = ComputeCores();
            int nC = World.Countries.Count;
            var lineRegion = new CountryId[_powerLines.Count];
            for (int i = 0; i < lineRegion.Length; i++)
            {
                PowerLine ln = _powerLines[i];
                // A line belongs to a country only if every sample lies in its territory. One
                // sample elsewhere sets None and ends the loop, so a line crossing a front carries
                // no power.
                CountryId r = Control.OwnerAt(ln.Samples[0]);
                for (int k = 1; k < ln.Samples.Length && r != CountryId.None; k++)
                {
                    if (Control.OwnerAt(ln.Samples[k]) != r)
                    {
                        r = CountryId.None;
                    }
                }
                lineRegion[i] = r;
            }
            // Cleared so that a building no country rates this time drops back to the PowerRatioOf
            // default of 1.0 instead of keeping an old value.
            _buildingRatio.Clear();
            for (int ci = 0; ci < nC; ci++)
            {
                var c = new CountryId(ci);
                var nodes = new List<int>();
                // idx maps a node code to a dense index into nodes. City ids are non-negative
                // codes and plant codes are negative, so both share this one dictionary.
                var idx = new Dictionary<int, int>();
                foreach (var city in World.Cities)
                {
                    if (Control.OwnerAt(city.Position) != c)
                    {
                        continue;
                    }
                    idx[city.Id.Value] = nodes.Count;
                    nodes.Add(city.Id.Value);
                }
                var plants = new List<Building>();
                foreach (var b in _buildings)
                {
                    if (b.Type != BuildingType.PowerPlant || b.Owner != c || !IsActiveWith(b, cores))
                    {
                        continue;
                    }
                    idx[PlantNode(b)] = nodes.Count;
                    nodes.Add(PlantNode(b));
                    plants.Add(b);
                }
                var parent = new int[nodes.Count];
                for (int i = 0; i < parent.Length; i++)
                {
                    parent[i] = i;
                }
                // Declared null first so the lambda can call itself; each lookup also compresses
                // the path to the root.
                Func<int, int> find = null;
                find = x =>
                {
                    if (parent[x] != x)
                    {
                        parent[x] = find(parent[x]);
                    }
                    return parent[x];
                };
                for (int li = 0; li < _powerLines.Count; li++)
                {
                    PowerLine ln = _powerLines[li];
                    // Lines with an endpoint outside this country's nodes, such as an inactive
                    // plant or a lost city, are skipped, so a component can split when one node
                    // drops out.
                    if (ln.Destroyed || lineRegion[li] != c
                        || !idx.TryGetValue(ln.NodeA, out int a) || !idx.TryGetValue(ln.NodeB, out int b))
                    {
                        continue;
                    }
                    parent[find(a)] = find(b);
                }
                var gen = new double[nodes.Count];
                var dem = new double[nodes.Count];
                var nCity = new int[nodes.Count];
                var nPlant = new int[nodes.Count];
                foreach (var b in plants)
                {
                    int r = find(idx[PlantNode(b)]);
                    // Each plant adds 600 scaled by its health to its component's generation, and
                    // each city below adds 50 per level to demand.
                    gen[r] += 600.0 * b.Health;
                    nPlant[r]++;
                }
                foreach (var city in World.Cities)
                {
                    if (!idx.TryGetValue(city.Id.Value, out int i))
                    {
                        continue;
                    }
                    int r = find(i);
                    dem[r] += city.Level * 50.0;
                    nCity[r]++;
                }
                // Consumers are collected with their target city and rated only after all demand
                // is summed, since a later building can still raise its component's demand.
                var deferred = new List<KeyValuePair<Building, int>>();
                foreach (var b in _buildings)
                {
                    if (b.Owner != c || !IsActiveWith(b, cores))
                    {
                        continue;
                    }
                    double mw;
                    int tgt = -1;
                    // Only the listed types draw power; any other type is skipped and so reads 1.0
                    // from PowerRatioOf.
                    switch (b.Type)
                    {
                        case BuildingType.Factory:
                            mw = 100.0;
                            // A factory draws 100, but only from its own city's component, and only
                            // if that city is held. Otherwise it has no target and is rated 0.
                            if (b.City != CityId.None && idx.ContainsKey(b.City.Value))
                            {
                                tgt = b.City.Value;
                            }
                            break;
                        case BuildingType.Refinery: case BuildingType.Radar:
                        case BuildingType.SamShort: case BuildingType.SamLong: case BuildingType.Airfield:
                            // Refineries draw 150, airfields 50, and radars and both Sam types 20,
                            // each from the nearest held city within 10,000,000 units (100 km).
                            // The <= makes the later of two equally near cities the target, and
                            // with none in range tgt stays -1.
                            mw = b.Type == BuildingType.Refinery ? 150.0
                                : b.Type == BuildingType.Airfield ? 50.0 : 20.0;
                            double best = 10_000_000.0;
                            foreach (var city in World.Cities)
                            {
                                if (!idx.ContainsKey(city.Id.Value))
                                {
                                    continue;
                                }
                                double d = Geo.Distance(city.Position, b.Position);
                                if (d <= best)
                                {
                                    best = d;
                                    tgt = city.Id.Value;
                                }
                            }
                            break;
                        default:
                            continue;
                    }
                    if (tgt >= 0)
                    {
                        dem[find(idx[tgt])] += mw;
                    }
                    deferred.Add(new KeyValuePair<Building, int>(b, tgt));
                }
                var regRatio = new double[nodes.Count];
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (find(i) != i)
                    {
                        continue;
                    }
                    // A component with no generation gets 0, one with generation but no demand
                    // gets 1, and otherwise the ratio is min(1, gen/dem). For example, one full
                    // plant (600) against cities of level 4 and 6 (500) and a factory (100) gives
                    // exactly 1.0; adding a refinery (150) gives 600/750 = 0.8.
                    regRatio[i] = gen[i] <= 0 ? 0.0 : dem[i] <= 0 ? 1.0 : Math.Min(1.0, gen[i] / dem[i]);
                }
                foreach (var kv in deferred)
                {
                    // Consumers with no target city are rated 0.
                    _buildingRatio[kv.Key.Id.Value] = kv.Value < 0 ? 0.0 : regRatio[find(idx[kv.Value])];
                }
                foreach (var city in World.Cities)
                {
                    if (idx.TryGetValue(city.Id.Value, out int i))
                    {
                        _cityRatio[city.Id.Value] = regRatio[find(i)];
                    }
                }
                var comps = new List<PowerComponentInfo>();
                double totGen = 0, totDem = 0;
                double worst = 1.0;
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (find(i) != i)
                    {
                        continue;
                    }
                    totGen += gen[i];
                    totDem += dem[i];
                    // Empty components, with neither generation nor demand, are still listed but
                    // do not lower the worst ratio.
                    if (dem[i] > 0 || gen[i] > 0)
                    {
                        worst = Math.Min(worst, regRatio[i]);
                    }
                    comps.Add(new PowerComponentInfo { Generation = gen[i], Demand = dem[i], Ratio = regRatio[i], Cities = nCity[i], Plants = nPlant[i] });
                }
                _components[ci] = comps;
                _powerGen[ci] = totGen;
                _powerDemand[ci] = totDem;
                // The 1e-9 tolerance keeps rounding from flagging a balanced grid as short. The
                // event fires only on the change from supplied to short, not on every recompute.
                bool isShort = worst < 1.0 - 1e-9;
                if (isShort && !_powerShort[ci])
                {
                    EmitD(SimEventType.PowerShortage, c, CountryId.None, 0, worst);
                }
                _powerShort[ci] = isShort;
                _worstRatio[ci] = worst;
            }
        }

        /// <summary>
        /// Hourly fuel need is the template's seven per-slot counts times their per-hour rates,
        /// scaled by activity: 0.6 when engaged, 0.1 when idle and 1.0 in any other state. For
        /// example, ten of a slot burning 2 per hour while idle need 10 × 2 × 0.1 = 2.
        /// </summary>
        private double FuelDemandPerHour(Unit u)
        {
            double activity = u.State == UnitState.Engaged ? 0.6 : u.State == UnitState.Idle ? 0.1 : 1.0;
            double d = 0;
            for (int i = 0; i < 7; i++)
            {
                d += u.Template.Stats.Count[i] * InfraRules.FuelPerHour[i];
            }
            return d * activity;
        }

        /// <summary>
        /// Treats each call as one hour: daily well capacity and refinery rates are divided by 24,
        /// and the reported daily figures are multiplied back by 24. Crude flows from wells to
        /// refineries to fuel, and fuel then covers units and wings, which sets the country's fuel
        /// ratio.
        /// </summary>
        private void OilAndFuelPass()
        {
            TerritoryComponent[] cores = ComputeCores();
            for (int ci = 0; ci < _economies.Length; ci++)
            {
                var c = new CountryId(ci);
                CountryEconomy e = _economies[ci];
                double producedPerDay = 0;
                double producedFuelPerHour = 0;
                foreach (var b in _buildings)
                {
                    if (b.Owner != c || b.Type != BuildingType.OilWell || !b.Completed || b.Destroyed
                        || b.OilFieldId < 0 || !IsActiveWith(b, cores))
                    {
                        continue;
                    }
                    // Output scales with well health; wells without a field index were skipped
                    // above.
                    double cap = World.Map.OilFields[b.OilFieldId].CapacityTonsPerDay * b.Health;
                    producedPerDay += cap;
                    e.Crude += cap / 24.0;
                }
                foreach (var b in _buildings)
                {
                    if (b.Owner != c || b.Type != BuildingType.Refinery || !b.Completed || b.Destroyed || !IsActiveWith(b, cores))
                    {
                        continue;
                    }
                    // A refinery handles up to 1500 per day scaled by health and power ratio, at a
                    // 90% yield. Refineries draw in list order, so with 10 crude left and two full
                    // refineries each wanting 62.5, the first takes all 10 and yields 9 while the
                    // second gets nothing.
                    double want = 1500.0 * b.Health * PowerRatioOf(b) / 24.0;
                    double used = Math.Min(e.Crude, want);
                    e.Crude -= used;
                    e.Fuel += 0.9 * used;
                    producedFuelPerHour += 0.9 * used;
                }
                double demand = 0;
                foreach (var u in _units)
                {
                    if (u.Owner == c && !u.Destroyed)
                    {
                        demand += FuelDemandPerHour(u);
                    }
                }
                demand += WingFuelDemand(c);
                // The ratio compares the stock, including this hour's output, with demand: 30 fuel
                // against 40 demand gives 0.75 and leaves the stock at 0.
                double ratio = demand <= 0 ? 1.0 : Math.Min(1.0, e.Fuel / demand);
                e.Fuel -= Math.Min(e.Fuel, demand);
                e.CrudePerDay = producedPerDay;
                e.FuelProducedPerDay = producedFuelPerHour * 24.0;
                e.FuelConsumedPerDay = demand * 24.0;
                // Events fire only when the shortage state flips, in either direction.
                bool s = ratio < 1.0 - 1e-9;
                if (s && !_fuelShort[ci])
                {
                    EmitD(SimEventType.FuelShortage, c, CountryId.None, 0, ratio);
                }
                if (!s && _fuelShort[ci])
                {
                    EmitD(SimEventType.FuelRestored, c, CountryId.None, 0, ratio);
                }
                _fuelShort[ci] = s;
                _fuelRatio[ci] = ratio;
            }
        }
        public bool AiIntrigue { get; set; }
        public IReadOnlyList<OpinionMod> Opinions => Court.Opinions;
        public IReadOnlyList<Pact> Pacts => Court.Pacts;
        public IReadOnlyList<SpyNetwork> Networks => Court.Networks;
        public IReadOnlyList<Scheme> Schemes => Court.Schemes;
        public IReadOnlyList<Secret> Secrets => Court.Secrets;
        public IReadOnlyList<Hook> Hooks => Court.Hooks;
        public IReadOnlyList<Claim> Claims => Court.Claims;

        /// <summary>
        /// True when {a, b} and {x, y} are the same unordered pair.
        /// </summary>
        private static bool SamePair(CountryId a, CountryId b, CountryId x, CountryId y)
        {
            return (a == x && b == y) || (a == y && b == x);
        }

        /// <summary>
        /// Opinion modifiers are unordered, so one stored as (B, A) is found for (A, B). This
        /// returns the first match; SetOpinion removes before adding, so through it there is at
        /// most one per pair and kind.
        /// </summary>
        private OpinionMod FindOpinion(CountryId a, CountryId b, OpinionKind kind)
        {
            foreach (var m in Court.Opinions)
            {
                if (m.Kind == kind && SamePair(a, b, m.A, m.B))
                {
                    return m;
                }
            }
            return null;
        }

        public double OpinionOf(CountryId a, CountryId b, OpinionKind kind)
        {
            OpinionMod m = FindOpinion(a, b, kind);
            // A missing modifier counts as 0.
            return m == null ? 0 : m.Value;
        }

        /// <summary>
        /// Also takes the value back out of the Diplomacy bonus, so the bonus stays the sum of the
        /// modifiers added through SetOpinion and not yet removed.
        /// </summary>
        internal void RemoveOpinion(CountryId a, CountryId b, OpinionKind kind)
        {
            OpinionMod m = FindOpinion(a, b, kind);
            if (m == null)
            {
                return;
            }
            Court.Opinions.Remove(m);
            Diplomacy.AddBonus(a, b, -m.Value);
        }

        /// <summary>
        /// Replaces any modifier of this kind for the pair. Invalid or self pairs are ignored, and
        /// a value within 1e-9 of zero only clears the old one. A positive day count sets
        /// ExpiresTick that many days ahead; otherwise it is 0.
        /// </summary>
        internal void SetOpinion(CountryId a, CountryId b, OpinionKind kind, double value, int days)
        {
            if (!ValidCountry(a) || !ValidCountry(b) || a == b)
            {
                return;
            }
            RemoveOpinion(a, b, kind);
            if (Math.Abs(value) < 1e-9)
            {
                return;
            }
            Court.Opinions.Add(new OpinionMod
            {
                A = a,
                B = b,
                Kind = kind,
                Value = value,
                ExpiresTick = days > 0 ? Tick + days * TicksPerDay : 0,
            });
            Diplomacy.AddBonus(a, b, value);
        }

        /// <summary>
        /// Recomputes the permanent ruler-character opinion once per unordered pair. Each ruler's
        /// diplomacy above or below 12 counts 0.75, each matching trait pair +4 and each opposed
        /// pair -4, a shared government +5 and republic against dictatorship -8. The sum is clamped
        /// to ±25 and rounded: skills 16 and 10 give 3 - 1.5 = 1.5, one shared trait makes 5.5, a
        /// shared government 10.5, and Math.Round takes that to 10.
        /// </summary>
        internal void RefreshRulerOpinions()
        {
            if (!HasRealms)
            {
                return;
            }
            int n = World.Countries.Count;
            for (int a = 0; a < n; a++)
            {
                for (int b = a + 1; b < n; b++)
                {
                    var ca = new CountryId(a);
                    var cb = new CountryId(b);
                    Character ra = RulerOf(ca);
                    Character rb = RulerOf(cb);
                    double opinion = 0;
                    // Without both rulers the opinion stays 0, and SetOpinion then just clears the
                    // old modifier.
                    if (ra != null && rb != null)
                    {
                        opinion += 0.75 * (RealmSkill(ca, Skill.Diplomacy) - 12)
                            + 0.75 * (RealmSkill(cb, Skill.Diplomacy) - 12);
                        foreach (Trait ta in ra.Traits)
                        {
                            foreach (Trait tb in rb.Traits)
                            {
                                if (ta == tb)
                                {
                                    opinion += 4;
                                }
                                else if (RealmRules.Opposite(ta, tb))
                                {
                                    opinion -= 4;
                                }
                            }
                        }
                        Government ga = RealmOf(ca).Government;
                        Government gb = RealmOf(cb).Government;
                        if (ga == gb)
                        {
                            opinion += 5;
                        }
                        else if ((ga == Government.Republic && gb == Government.Dictatorship)
                            || (ga == Government.Dictatorship && gb == Government.Republic))
                        {
                            opinion -= 8;
                        }
                    }
                    SetOpinion(ca, cb, OpinionKind.RulerCharacter,
                        Math.Round(Math.Max(-25, Math.Min(25, opinion))), 0);
                }
            }
        }

        /// <summary>
        /// A new ruler voids secrets and hooks held against the country and pending blackmail
        /// proposals aimed at it; after that, all ruler opinions are recomputed.
        /// </summary>
        private void OnRulerChanged(CountryId c, int old)
        {
            Court.Secrets.RemoveAll(s => s.Target == c);
            Court.Hooks.RemoveAll(h => h.Target == c);
            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = _proposals.Count - 1; i >= 0; i--)
            {
                if (_proposals[i].Kind == ProposalKind.Blackmail && _proposals[i].To == c)
                {
                    _proposals.RemoveAt(i);
                }
            }
            RefreshRulerOpinions();
        }

        /// <summary>
        /// Pacts are directional, A toward B, except trade agreements, which match in either order.
        /// </summary>
        private Pact FindPact(PactKind kind, CountryId a, CountryId b)
        {
            foreach (Pact p in Court.Pacts)
            {
                if (p.Kind == kind && ((p.A == a && p.B == b)
                    || (kind == PactKind.TradeAgreement && p.A == b && p.B == a)))
                {
                    return p;
                }
            }
            return null;
        }

        public bool HasTradeAgreement(CountryId a, CountryId b)
        {
            return FindPact(PactKind.TradeAgreement, a, b) != null;
        }

        public bool HasEmbargo(CountryId a, CountryId b)
        {
            return FindPact(PactKind.Embargo, a, b) != null;
        }

        public bool EmbargoBetween(CountryId a, CountryId b)
        {
            // True for an embargo in either direction.
            return HasEmbargo(a, b) || HasEmbargo(b, a);
        }

        public bool Guarantees(CountryId a, CountryId b)
        {
            return FindPact(PactKind.Guarantee, a, b) != null;
        }

        public Pact TributeTo(CountryId a, CountryId b)
        {
            return FindPact(PactKind.Tribute, a, b);
        }

        /// <summary>
        /// Counts trade agreements with c on either side.
        /// </summary>
        public int TradeAgreementCount(CountryId c)
        {
            int n = 0;
            foreach (Pact p in Court.Pacts)
            {
                if (p.Kind == PactKind.TradeAgreement && (p.A == c || p.B == c))
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Counts only embargo pacts that name c as the B side.
        /// </summary>
        public int EmbargoesAgainst(CountryId c)
        {
            int n = 0;
            foreach (Pact p in Court.Pacts)
            {
                if (p.Kind == PactKind.Embargo && p.B == c)
                {
                    n++;
                }
            }
            return n;
        }

        private bool Peaceful(CountryId a, CountryId b)
        {
            return ValidCountry(a) && ValidCountry(b) && a != b && Diplomacy.Status(a, b) == PairStatus.Peace;
        }

        public bool HasHook(CountryId holder, CountryId target)
        {
            foreach (Hook h in Court.Hooks)
            {
                if (h.Holder == holder && h.Target == target)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes one hook held by holder over target only when use is true, and returns whether
        /// one was spent, so callers can pass an opt-in flag straight through.
        /// </summary>
        private bool SpendHook(bool use, CountryId holder, CountryId target)
        {
            if (!use)
            {
                return false;
            }
            for (int i = 0; i < Court.Hooks.Count; i++)
            {
                if (Court.Hooks[i].Holder == holder && Court.Hooks[i].Target == target)
                {
                    Court.Hooks.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public bool HasClaim(CountryId holder, CountryId target)
        {
            foreach (Claim c in Court.Claims)
            {
                // Only unexpired claims count.
                if (c.Holder == holder && c.Target == target && Tick < c.UntilTick)
                {
                    return true;
                }
            }
            return false;
        }

        private void GrantClaim(CountryId holder, CountryId target)
        {
            // Replaces any claim for the pair with a fresh one lasting two years of ticks.
            Court.Claims.RemoveAll(c => c.Holder == holder && c.Target == target);
            Court.Claims.Add(new Claim
            {
                Holder = holder,
                Target = target,
                UntilTick = Tick + 2 * 365 * TicksPerDay,
            });
        }

        private bool ConsumeClaim(CountryId holder, CountryId target)
        {
            // Fails without a live claim; on success it removes every claim for the pair, expired
            // ones included.
            if (!HasClaim(holder, target))
            {
                return false;
            }
            Court.Claims.RemoveAll(c => c.Holder == holder && c.Target == target);
            return true;
        }

        private double DiplomacyEdge(CountryId c)
        {
            // Realm diplomacy skill above 12 lowers acceptance thresholds and skill below 12
            // raises them; without realms the edge is 0.
            return HasRealms ? RealmSkill(c, Skill.Diplomacy) - 12.0 : 0;
        }

        public double AllianceThreshold(CountryId from, CountryId to)
        {
            // Skill 18 gives an edge of 6 and a threshold of 19, and a dynastic tie lowers that to
            // 4.
            return 25.0
                - DiplomacyEdge(from)
                - (DynasticTie(from, to) ? 15 : 0);
        }

        private double StrengthWithAllies(CountryId c, CountryId against)
        {
            // Own unit strength plus that of every third country allied with c or guaranteeing it,
            // leaving out `against` itself.
            double s = UnitStrengthSum(c);
            int n = World.Countries.Count;
            for (int i = 0; i < n; i++)
            {
                var o = new CountryId(i);
                if (o == c || o == against)
                {
                    continue;
                }
                if (Diplomacy.Allied(o, c) || Guarantees(o, c))
                {
                    s += UnitStrengthSum(o);
                }
            }
            return s;
        }

        public bool WouldAccept(ProposalKind kind, CountryId from, CountryId to)
        {
            // Each kind compares Diplomacy.Relation(from, to) with a threshold lowered by from's
            // diplomacy edge, except tribute. Tribute needs from's strength to be at least 2.5
            // times to's strength with allies, floored at 1, so a target at 40 with a 20-strength
            // ally needs 150. Other kinds are refused.
            double r = Diplomacy.Relation(from, to);
            switch (kind)
            {
                case ProposalKind.Alliance:
                    return r >= AllianceThreshold(from, to);
                case ProposalKind.TradeAgreement:
                    return r >= 10.0 - DiplomacyEdge(from);
                case ProposalKind.NonAggression:
                    return r >= -10.0 - DiplomacyEdge(from);
                case ProposalKind.Marriage:
                    return r >= 0.0 - DiplomacyEdge(from);
                case ProposalKind.Tribute:
                    return UnitStrengthSum(from) >= 2.5 * System.Math.Max(1.0, StrengthWithAllies(to, from));
                default:
                    return false;
            }
        }

        public ActionResult CanGift(CountryId from, CountryId to, int tier)
        {
            // Checks run in a fixed order, and the first failing one is the result reported: bad
            // input, war, cooldown, then funds.
            if (tier < 0 || tier >= IntrigueRules.GiftAmounts.Length || !ValidCountry(from) || !ValidCountry(to) || from == to)
            {
                return ActionResult.NotPossible;
            }
            if (Diplomacy.AtWar(from, to))
            {
                return ActionResult.AtWar;
            }
            OpinionMod m = FindOpinion(from, to, OpinionKind.Gift);
            // Gift opinions last 730 days, so this blocks a new gift for the first 90 days after
            // the last one.
            if (m != null && Tick < m.ExpiresTick - 640 * TicksPerDay)
            {
                return ActionResult.Cooldown;
            }
            if (Economy(from).Money < IntrigueRules.GiftAmounts[tier])
            {
                return ActionResult.NoMoney;
            }
            return ActionResult.Ok;
        }

        public ActionResult SendGift(CountryId from, CountryId to, int tier)
        {
            // Moves the tier's amount between treasuries. It then sets the gift opinion to the
            // larger of the old value and the tier's value, plus 5 if one was already running,
            // capped at 35, with a fresh 730-day expiry; an old 20 against a tier value of 15
            // becomes 25.
            ActionResult r = CanGift(from, to, tier);
            if (r != ActionResult.Ok)
            {
                return r;
            }
            double a = IntrigueRules.GiftAmounts[tier];
            Economy(from).Money -= a;
            Economy(to).Money += a;
            double prev = OpinionOf(from, to, OpinionKind.Gift);
            SetOpinion(
                from,
                to,
                OpinionKind.Gift,
                Math.Min(35.0, Math.Max(prev, IntrigueRules.GiftOpinion[tier]) + (prev > 0 ? 5.0 : 0.0)),
                730);
            EmitD(SimEventType.GiftSent, from, to, tier, a);
            return ActionResult.Ok;
        }

        // The place of `to` among all countries by treasury, 1 being the richest; `from` is the
        // asking court and is ranked like any other.
        public int TradeRank(CountryId from, CountryId to)
        {
            // Rank is 1 plus the number of strictly richer countries, so ties share a rank: with
            // treasuries of 150, 100, 100 and 80, each 100 ranks 2.
            int rank = 1;
            double money = Economy(to).Money;
            for (int i = 0; i < World.Countries.Count; i++)
                if (Economy(new CountryId(i)).Money > money) rank++;
            return rank;
        }

        public ActionResult CanDenounce(CountryId from, CountryId to)
        {
            // Allies cannot be denounced, and a live Denounced opinion blocks a repeat.
            if (!ValidCountry(from) || !ValidCountry(to) || from == to || Diplomacy.Allied(from, to))
            {
                return ActionResult.NotPossible;
            }
            return FindOpinion(from, to, OpinionKind.Denounced) == null ? ActionResult.Ok : ActionResult.Cooldown;
        }

        public ActionResult Denounce(CountryId from, CountryId to)
        {
            ActionResult r = CanDenounce(from, to);
            if (r != ActionResult.Ok)
            {
                return r;
            }
            // Sets a -20 opinion for a year. It also adds 5 relation between from and every third
            // country at war with to or holding a relation toward it below -30.
            SetOpinion(from, to, OpinionKind.Denounced, -20.0, 365);
            int n = World.Countries.Count;
            for (int i = 0; i < n; i++)
            {
                var o = new CountryId(i);
                if (o == from || o == to)
                {
                    continue;
                }
                if (Diplomacy.AtWar(o, to) || Diplomacy.Relation(o, to) < -30.0)
                {
                    Diplomacy.AddRelation(from, o, 5.0);
                }
            }
            EmitD(SimEventType.Denounced, from, to, 0, 0);
            return ActionResult.Ok;
        }

        public ActionResult CanGuarantee(CountryId from, CountryId to)
        {
            // Needs peace, no guarantee already in this direction, no alliance, and a relation of
            // at least 0.
            if (!Peaceful(from, to) || Guarantees(from, to) || Diplomacy.Allied(from, to))
            {
                return ActionResult.NotPossible;
            }
            return Diplomacy.Relation(from, to) >= 0.0 ? ActionResult.Ok : ActionResult.NotPossible;
        }
    }
}
