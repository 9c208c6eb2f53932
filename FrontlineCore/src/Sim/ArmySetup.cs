/*
 * Places each country's eight starting divisions. Each country gets its own seeded random stream,
 * and two spots are first picked around the capital. Its land borders are then sampled every 4 km,
 * the six remaining units are split among neighbours by their share of those samples, and each
 * unit is put up to 20 km inside the border at evenly spaced samples. Any unit that finds no
 * border spot is placed near the capital instead, so every country ends with exactly eight.
 */
using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    /// <summary>
    /// Starting divisions on the map (Design §22.4): 2 near the capital + 6 spread along the
    /// borders with the neighbours.
    /// </summary>
    public static class ArmySetup
    {
        private const int UnitsPerCountry = 8;
        private const int CapitalUnits = 2;
        // A border path sample every 4 km.
        private const double SampleSpacingKm = 4;
        private const double InsetKm = 20;

        public static void CreateInitialArmies(Simulation sim, ulong seed)
        {
            World.World world = sim.World;
            for (int c = 0; c < world.Countries.Count; c++)
            {
                Country country = world.Countries[c];
                // Seeding from the run seed, a constant and the country index keeps each country's
                // draws the same whatever the other countries draw.
                var rng = new DeterministicRandom(DeterministicRandom.Combine(seed, 77, (ulong)c));
                Point64 capital = world.Cities[0].Position;
                foreach (City city in world.Cities)
                    if (city.Id == country.Capital) capital = city.Position;

                var placed = new List<Point64>();
                // Two near the capital.
                for (int i = 0; i < CapitalUnits; i++)
                    placed.Add(FindNearCapital(sim, country.Id, capital, rng, placed));

                // Six along the borders.
                var samples = CollectBorderSamples(sim, country.Id, capital);
                int perCountry = UnitsPerCountry - CapitalUnits;
                // The units divide among the neighbours in proportion to each one's share of
                // the border.
                var share = new SortedDictionary<int, List<BorderSample>>();
                foreach (BorderSample s in samples)
                {
                    // SortedDictionary orders neighbours by id, so the split and the placement
                    // order are deterministic.
                    if (!share.TryGetValue(s.Neighbour, out List<BorderSample>? list)) share[s.Neighbour] = list = new List<BorderSample>();
                    list.Add(s);
                }
                var neighbours = new List<int>(share.Keys);
                var perNeighbour = new int[neighbours.Count];
                if (neighbours.Count > 0)
                {
                    var fraction = new double[neighbours.Count];
                    int given = 0;
                    for (int n = 0; n < neighbours.Count; n++)
                    {
                        // Largest-remainder split: with 6 units and 10 samples, 7 on neighbour A
                        // and 3 on B give exact 4.2 and 1.8, floors 4 and 1, and the one left over
                        // goes to B's larger remainder, ending at 4 and 2.
                        double exact = (double)perCountry * share[neighbours[n]].Count / samples.Count;
                        perNeighbour[n] = (int)Math.Floor(exact);
                        fraction[n] = exact - perNeighbour[n];
                        given += perNeighbour[n];
                    }
                    // Hands out the units lost to flooring one at a time to the largest fraction;
                    // decrementing it drops that neighbour below the others, and ties go to the
                    // lowest neighbour id.
                    while (given < perCountry)
                    {
                        int best = 0;
                        for (int n = 1; n < fraction.Length; n++) if (fraction[n] > fraction[best]) best = n;
                        perNeighbour[best]++; fraction[best]--; given++;
                    }
                }
                for (int n = 0; n < neighbours.Count; n++)
                {
                    List<BorderSample> list = share[neighbours[n]];
                    // Sorting by bearing from the capital lets evenly spaced indices spread the
                    // units along the shared border.
                    list.Sort((a, b) => a.Angle.CompareTo(b.Angle));
                    for (int k = 0; k < perNeighbour[n]; k++)
                    {
                        // Takes the middle of each of perNeighbour equal slices: for 2 units on 10
                        // samples, indices 2 and 7.
                        int pick = (int)((k + 0.5) / perNeighbour[n] * list.Count);
                        Point64? placedAt = TryPlaceFromSample(sim, country.Id, list, Math.Min(pick, list.Count - 1));
                        if (placedAt != null) placed.Add(placedAt.Value);
                    }
                }
                // Tops up to eight with near-capital spots; placed can't exceed eight since the
                // neighbour quotas add up to six.
                while (placed.Count < UnitsPerCountry)
                    placed.Add(FindNearCapital(sim, country.Id, capital, rng, placed));

                IReadOnlyList<DivisionTemplate> templates = sim.Templates(country.Id);
                for (int i = 0; i < placed.Count; i++)
                {
                    // The first CapitalUnits placements, the near-capital ones, get template 2;
                    // all border units get template 0.
                    DivisionTemplate tpl = i < CapitalUnits ? templates[2] : templates[0];
                    sim.SpawnUnit(country.Id, placed[i], (i + 1) + "-я " + ArmyRules.NatoWord(tpl.Stats.Nato) + " дивизия", tpl);
                }
            }
        }

        /// <summary>A passable land cell of the country.</summary>
        private static bool ValidSpot(Simulation sim, CountryId country, Point64 p)
        {
            var map = sim.World.Map;
            // A spot must be land, owned by this country at that point and passable according to
            // sim.Nav.
            return map.IsLand(p) && sim.World.Sovereignty.OwnerAt(p) == country && sim.Nav.IsPassable(p);
        }

        private static Point64 FindNearCapital(Simulation sim, CountryId country, Point64 capital,
            DeterministicRandom rng, List<Point64> taken)
        {
            // Up to 200 random tries in a ring around the capital: the first 100 span 6–20 km,
            // later ones 6–10 km; from try 150 on the spacing check is skipped, and if every try
            // fails the capital itself is returned.
            for (int i = 0; i < 200; i++)
            {
                double angle = rng.Range(0, 2 * Math.PI);
                double km = Units.KmToCm(rng.Range(6, i < 100 ? 20.0 : 10));
                var p = new Point64(capital.X + (long)(Math.Cos(angle) * km), capital.Y + (long)(Math.Sin(angle) * km));
                if (!ValidSpot(sim, country, p)) continue;
                if (i < 150 && TooClose(p, taken)) continue; // eased only at the last resort
                return p;
            }
            return capital;
        }

        /// <summary>No new unit may be within 8 km of any already placed one.</summary>
        private static bool TooClose(Point64 p, List<Point64> taken)
        {
            double min = Units.KmToCm(8);
            foreach (Point64 other in taken)
                if (Geo.Distance(p, other) < min) return true;
            return false;
        }

        /// <summary>
        /// A land cell near a border sample, stepped out alternately left/right along its neighbours
        /// if the exact place is water, foreign or impassable.
        /// </summary>
        private static Point64? TryPlaceFromSample(Simulation sim, CountryId country, List<BorderSample> list, int index)
        {
            // Search order is index, index+1, index−1, index+2, index−2 and so on, skipping
            // indices off either end of the list.
            for (int step = 0; step < list.Count; step++)
            {
                foreach (int direction in new[] { 1, -1 })
                {
                    int j = index + direction * step;
                    if (j < 0 || j >= list.Count) continue;
                    BorderSample s = list[j];
                    // Direction from the border point toward the in-country test point, which
                    // CollectBorderSamples set 1 km away.
                    double vx = s.Inward.X - s.Position.X, vy = s.Inward.Y - s.Position.Y;
                    foreach (double inset in new[] { InsetKm, 15, 10, 5 })
                    {
                        // Scales that direction to the inset length; Math.Max guards the divide
                        // when the two points coincide. With a 1 km vector and a 20 km inset, k is
                        // 20.
                        double k = Units.KmToCm(inset) / Math.Max(1, Math.Sqrt(vx * vx + vy * vy));
                        var p = new Point64(s.Position.X + (long)(vx * k), s.Position.Y + (long)(vy * k));
                        if (ValidSpot(sim, country, p)) return p;
                    }
                    if (step == 0) break; // the same sample on the other side is the same inward step
                }
            }
            return null;
        }

        /// <summary>
        /// Points at a fixed spacing along the country's land borders with its neighbours, each with
        /// the point just inside the country and the neighbour outside.
        /// </summary>
        private static List<BorderSample> CollectBorderSamples(Simulation sim, CountryId country, Point64 capital)
        {
            TerritoryLayer sov = sim.World.Sovereignty;
            var chunks = new List<ChunkKey>(sov.AllChunks);
            // Sorting chunk keys by Y then X fixes the sample order regardless of how AllChunks
            // enumerates them.
            chunks.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            double spacing = Units.KmToCm(SampleSpacingKm);
            long outsideDist = Units.KmToCm(1);
            var list = new List<BorderSample>();
            foreach (ChunkKey chunk in chunks)
            {
                var lines = sov.GetBorderLines(chunk);
                foreach (KeyValuePair<CountryId, Paths64> pair in lines)
                {
                    if (pair.Key != country) continue;
                    foreach (Path64 path in pair.Value)
                    {
                        double offset = spacing * 0.5; // the middle of a run, not its end
                        for (int i = 1; i < path.Count; i++)
                        {
                            Point64 a = path[i - 1], b = path[i];
                            double segment = Geo.Distance(a, b);
                            if (segment < 1) continue; // a collapsed span of the simplified outline
                            double d = offset;
                            for (; d <= segment; d += spacing)
                            {
                                double s = d / segment;
                                var p = new Point64(a.X + (long)((b.X - a.X) * s), a.Y + (long)((b.Y - a.Y) * s));
                                // (nx, ny) is the unit normal to the left of a→b; which side
                                // belongs to the country is decided below by ownership, not by the
                                // path's winding.
                                double nx = -(b.Y - a.Y) / segment, ny = (b.X - a.X) / segment;
                                var outside = new Point64(p.X + (long)(nx * outsideDist), p.Y + (long)(ny * outsideDist));
                                var inside = new Point64(p.X - (long)(nx * outsideDist), p.Y - (long)(ny * outsideDist));
                                CountryId outOwner = sov.OwnerAt(outside), inOwner = sov.OwnerAt(inside);
                                // Kept only where exactly one side is this country and the other a
                                // foreign owner; coasts and unowned land yield no sample. Inward
                                // is always the point on the country's side.
                                if (outOwner == country && inOwner != country && inOwner != CountryId.None)
                                    list.Add(Make(p, outside, inOwner, capital));
                                else if (inOwner == country && outOwner != country && outOwner != CountryId.None)
                                    list.Add(Make(p, inside, outOwner, capital));
                            }
                            // Carries the leftover so spacing continues across vertices: with 4 km
                            // spacing, a 5 km span with offset 2 samples at 2 km, stops at d = 6,
                            // and the next span starts at 1 km.
                            offset = d - segment;
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>One spawn point of the initial army: on the shared path, with the way into the country and the neighbour behind.</summary>
        private struct BorderSample { public Point64 Position, Inward; public int Neighbour; public double Angle; }

        private static BorderSample Make(Point64 p, Point64 inward, CountryId neighbour, Point64 capital)
        {
            return new BorderSample
            {
                Position = p,
                Inward = inward,
                Neighbour = neighbour.Value,
                Angle = Math.Atan2(p.Y - capital.Y, p.X - capital.X),
            };
        }
    }
}
