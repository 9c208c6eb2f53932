/*
 * Builds a complete World from WorldGenSettings in one of two deterministic pipelines, chosen in
 * Generate by settings.Rich. Each pipeline retries with a fresh attempt seed until it gets a land
 * mass within an area band. That land is split into Voronoi-style countries that pass share and
 * shape checks, and cities are placed that each country can hold. Terrain zones and rivers come
 * next. Roads, rails and oil fields are then generated on a terrain-only WorldMap and folded into
 * the final map. Every random step builds its own DeterministicRandom from the attempt seed plus a
 * distinct tag, so the same settings always yield the same world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Territory;

namespace Frontline.Core.World
{
    /// Сборка World — млада земля, Вороной-страны, города, дороги, рельсы, нефтянка.
    public static class WorldGenerator
    {
        /// <summary>
        /// Sixteen names that the rich pipeline draws country names from without replacement.
        /// PlaceCitiesRich also reserves all of them so no city can take one.
        /// </summary>
        public static readonly string[] CountryNamePool = {
            "Альвария", "Борея", "Кассандрия", "Дорния", "Велмар", "Истрия", "Норланд", "Саравия",
            "Тиренция", "Хальгард", "Меридия", "Орлания", "Эстмарк", "Заречье", "Кальдера", "Ливония"
        };
        /// <summary>
        /// Eight RGB triples indexed by country index in the rich pipeline; GenerateRich clamps the
        /// country count to at most 8, so the index always stays in range.
        /// </summary>
        private static readonly byte[][] RichColors =
        {
            new byte[]{59,111,212}, new byte[]{200,66,59}, new byte[]{62,154,79}, new byte[]{210,161,43},
            new byte[]{146,92,200}, new byte[]{222,122,46}, new byte[]{44,168,170}, new byte[]{190,98,140}
        };

        // Фиксированные имена и цвета.
        private static readonly string[] CountryNames = { "Альвария", "Борейская Республика", "Кассандрия", "Дорнийское Королевство" };
        /// <summary>
        /// Four RGB triples paired by index with CountryNames; the classic pipeline always builds
        /// exactly four countries, matching both array lengths.
        /// </summary>
        private static readonly byte[][] CountryColors =
        {
            new byte[] { 59, 111, 212 }, new byte[] { 200, 66, 59 }, new byte[] { 62, 154, 79 }, new byte[] { 210, 161, 43 }
        };

        /// <summary>
        /// Classic pipeline only: each of the four countries must hold between 18% and 32% of the
        /// land area, or the attempt is retried.
        /// </summary>
        private const double MinCountryShare = 0.18;
        private const double MaxCountryShare = 0.32;
        /// <summary>
        /// Radius of the area around a city site that SiteIsValid requires to lie inside the owning
        /// territory.
        /// </summary>
        private const long CityDiscRadiusCm = 1_520_000;     // 15.2 км
        /// <summary>
        /// Minimum spacing between any two cities in both pipelines; FarFromCities compares it
        /// squared, after conversion to centimetres.
        /// </summary>
        private const double MinCityDistanceKm = 61.0;

        /// <summary>
        /// Rich pipeline. Each attempt shapes land and cuts lakes, then partitions the land and
        /// checks country shares and compactness. It then builds biomes and places cities, which
        /// can also reject the attempt. Roads, rails and oil come next, and city kinds and
        /// territory ownership last. Any failed check moves on to the next attempt seed; after 600
        /// failures it throws.
        /// </summary>
        private static World GenerateRich(WorldGenSettings settings)
        {
            // Country count is clamped to 2..8, so values such as 0 or 20 become 2 or 8, which
            // also keeps RichColors indexing valid.
            int n = Math.Max(2, Math.Min(8, settings.Countries));
            Rect64 bounds = new Rect64(0, 0, Units.KmToCm(settings.WidthKm), Units.KmToCm(settings.HeightKm));
            Paths64 rect = new Paths64(); rect.Add(bounds.AsPath());
            double rectArea = Geo.Area(rect);

            // Allowed land share of the map rectangle depends on shape: Pangaea needs 60–95%, Bays
            // 28–70%, anything else 35–75%.
            double minShare = settings.Shape == MapShape.Pangaea ? 0.6 : settings.Shape == MapShape.Bays ? 0.28 : 0.35;
            double maxShare = settings.Shape == MapShape.Pangaea ? 0.95 : settings.Shape == MapShape.Bays ? 0.7 : 0.75;

            for (ulong attempt = 0; attempt < 600; attempt++)
            {
                // Tag 21 separates the rich attempt-seed stream from the classic one, which uses
                // tag 1.
                ulong attemptSeed = DeterministicRandom.Combine(settings.Seed, 21UL, attempt);
                Paths64 landRaw = GenerateShapedLand(bounds, attemptSeed, settings.Shape);
                if (landRaw.Count == 0) continue;
                double landArea = Geo.Area(landRaw);
                // The raw land area is checked before lakes are cut; the country-share check below
                // uses the area after lakes.
                if (landArea < minShare * rectArea || landArea > maxShare * rectArea) continue;

                Paths64 coastFine = CutLakes(landRaw, attemptSeed, settings.Lakes);
                double landAreaFinal = Geo.Area(coastFine);

                // Returns null when the land has too few interior grid cells, a cluster empties,
                // or no roughness level gives non-overlapping cells.
                var geometry = BuildCountriesRich(bounds, coastFine, attemptSeed, n);
                if (geometry == null) continue;
                bool ok = true;
                foreach (var g in geometry)
                {
                    double share = Geo.Area(g.Territory) / landAreaFinal;
                    // Each country's share must lie in 0.5/n..1.7/n; with n = 4 that is
                    // 12.5%..42.5% of the post-lake land. Each territory must also be at least 97%
                    // one piece.
                    if (share < 0.5 / n || share > 1.7 / n || !MostlyOnePiece(g.Territory)) { ok = false; break; }
                }
                if (!ok) continue;

                // The biome map is built before cities because CitySiteScore reads terrain from it
                // to accept or reject sites.
                WorldMap terrainMap = GenerateBiomes(bounds, coastFine, attemptSeed, settings);

                var countryList = new List<Country>();
                var cityList = new List<City>();
                // Fills countryList and cityList in order; country i here corresponds to
                // geometry[i], which the ownership loop below relies on.
                if (!PlaceCitiesRich(geometry, terrainMap, attemptSeed, countryList, cityList)) continue;

                var roads = RoadGenerator.Generate(terrainMap, cityList, attemptSeed);
                var rails = RailGenerator.Generate(terrainMap, cityList, roads, attemptSeed);
                // The oil field count grows with the country count, but never drops below 8: n = 4
                // gives max(8, 10) = 10.
                var oilFields = OilFieldGenerator.Generate(terrainMap, attemptSeed, Math.Max(8, 2 * n + 2));
                // The terrain-only map has no roads, rails or oil, so a new WorldMap is assembled
                // from its terrain and rivers plus the generated networks.
                WorldMap finalMap = new WorldMap(bounds, coastFine, terrainMap.Terrain, terrainMap.RiverLines, roads, rails, oilFields, true);
                // City kinds are assigned last because they need the final map's land and terrain
                // and each founder's territory.
                AssignCityKinds(finalMap, geometry, cityList, attemptSeed);

                TerritoryLayer layer = new TerritoryLayer(bounds, Units.KmToCm(settings.ChunkSizeKm), coastFine);
                // Country ids were created as CountryId(i), so the i-th geometry becomes owned by
                // the i-th country.
                for (int i = 0; i < geometry.Count; i++) layer.SetOwner(countryList[i].Id, geometry[i].Territory);
                return new World(finalMap, countryList, cityList, layer);
            }
            throw new InvalidOperationException("World generation failed for seed " + settings.Seed);
        }

        /// <summary>
        /// Produces the rich land outline. It starts with 28 jittered points on an ellipse, or on a
        /// squarish super-ellipse for Pangaea, roughens them into a ring, and for Bays adds and
        /// removes blobs along the coast. Only the largest resulting piece is kept.
        /// </summary>
        private static Paths64 GenerateShapedLand(Rect64 bounds, ulong attemptSeed, MapShape shape)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 3UL, 1UL));
            double w = bounds.right - bounds.left, h = bounds.bottom - bounds.top;
            double cx = (bounds.left + bounds.right) * 0.5, cy = (bounds.top + bounds.bottom) * 0.5;
            var pts = new List<Point64>();
            for (int i = 0; i < 28; i++)
            {
                double t = 2 * Math.PI * i / 28;
                double ux = Math.Cos(t), uy = Math.Sin(t);
                double baseX, baseY, rough;
                if (shape == MapShape.Pangaea)
                {
                    // супер-эллипс p=4 по углу — квадратные «горбы» по сторонам, без центрального дефекта
                    double sh = Math.Pow(Math.Pow(Math.Abs(ux), 4) + Math.Pow(Math.Abs(uy), 4), -0.25);
                    // At angle 0 the factor is 1. At 45 degrees both |ux| and |uy| are about
                    // 0.707, the sum of fourth powers is 0.5, and 0.5^-0.25 is about 1.19. The
                    // diagonal radius therefore grows to about 0.553 of the width, which pushes
                    // the outline toward a square.
                    baseX = w * 0.465 * sh; baseY = h * 0.465 * sh; rough = 0.035;
                }
                else
                {
                    // Non-Pangaea shapes use a plain ellipse at 42.5% of each dimension, with
                    // per-point radius jitter of ±10% for Bays and ±12% otherwise.
                    baseX = w * 0.425; baseY = h * 0.425; rough = shape == MapShape.Bays ? 0.10 : 0.12;
                }
                double r = 1 + rng.Range(-rough, rough);
                pts.Add(new Point64((long)Math.Round(cx + ux * baseX * r), (long)Math.Round(cy + uy * baseY * r)));
            }
            // Pangaea uses lower edge roughness (0.10 versus 0.18), so its already square outline
            // stays smoother.
            var ring = DisplaceClosed(pts, shape == MapShape.Pangaea ? 0.10 : 0.18, Units.KmToCm(2), rng);
            Paths64 land = new Paths64(); land.Add(ring);

            if (shape == MapShape.Bays)
            {
                double shortest = Math.Min(w, h);
                Paths64 bites = new Paths64(), buds = new Paths64();
                // Bites are blobs carved out of the land and buds are blobs added to it. Both are
                // centred on randomly chosen vertices of the roughened ring, so they straddle the
                // coastline.
                int bayCount = (int)rng.Range(4, 8), budCount = (int)rng.Range(2, 5);
                for (int i = 0; i < bayCount; i++)
                    bites.AddRange(BlobAt(ring[(int)rng.Range(0, ring.Count)], shortest * rng.Range(0.06, 0.15), rng, rng.Range(1.0, 1.8), rng.Range(0, Math.PI)));
                for (int i = 0; i < budCount; i++)
                    buds.AddRange(BlobAt(ring[(int)rng.Range(0, ring.Count)], shortest * rng.Range(0.05, 0.10), rng, rng.Range(1.0, 2.0), rng.Range(0, Math.PI)));
                // Buds are united before bites are subtracted, so a bite that overlaps a bud still
                // cuts into it.
                land = Clipper.Union(land, buds, FillRule.NonZero);
                land = Clipper.Difference(land, bites, FillRule.NonZero);
                Paths64 insetClip = new Paths64();
                // Clipping to a rectangle inset by 15 km keeps buds from reaching the map border.
                insetClip.Add(Inset(bounds, Units.KmToCm(15)).AsPath());
                land = Clipper.Intersect(land, insetClip, FillRule.NonZero);
            }
            // A bite can split the land into several parts; only the largest is returned.
            return LargestPiece(land);
        }

        /// <summary>
        /// Shrinks a rectangle by d on every side; a d larger than half the width or height yields
        /// an inverted rectangle.
        /// </summary>
        private static Rect64 Inset(Rect64 r, long d) { return new Rect64(r.left + d, r.top + d, r.right - d, r.bottom - d); }

        /// <summary>
        /// Builds an irregular closed blob of 14 points around center. Each radius is jittered by
        /// ±20%, x is stretched by stretch before rotation by angle, and the ring is then
        /// roughened. The largest piece of the result is returned.
        /// </summary>
        private static Paths64 BlobAt(Point64 center, double radiusCm, DeterministicRandom rng, double stretch = 1.0, double angle = 0.0)
        {
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            var pts = new List<Point64>();
            for (int i = 0; i < 14; i++)
            {
                double t = 2 * Math.PI * i / 14;
                double r = radiusCm * (1 + rng.Range(-0.2, 0.2));
                double ux = Math.Cos(t) * r * stretch, uy = Math.Sin(t) * r;
                pts.Add(new Point64(center.X + (long)Math.Round(ux * cos - uy * sin),
                                    center.Y + (long)Math.Round(ux * sin + uy * cos)));
            }
            // The minimum segment length scales with the blob (radius/8) but never drops below 1
            // km.
            var ring = DisplaceClosed(pts, 0.2, Math.Max(Units.KmToCm(1), (long)(radiusCm / 8)), rng);
            Paths64 p = new Paths64(); p.Add(ring);
            return LargestPiece(p);
        }

        /// <summary>
        /// Approximates "the whole circle is inside region" by testing 16 rim points at 22.5-degree
        /// steps plus the centre. A narrow inlet that falls between two rim samples is not
        /// detected.
        /// </summary>
        private static bool CircleInside(Paths64 region, Point64 p, double radiusCm)
        {
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8;
                if (!Geo.Contains(region, new Point64(p.X + (long)(Math.Cos(a) * radiusCm), p.Y + (long)(Math.Sin(a) * radiusCm)))) return false;
            }
            return Geo.Contains(region, p);
        }

        /// <summary>
        /// Carves lakes as holes in the coast polygon. Level 0 or below leaves the land untouched.
        /// Otherwise up to a target number of lake blobs is placed well inside the coast and apart
        /// from each other, and they are subtracted from the land.
        /// </summary>
        private static Paths64 CutLakes(Paths64 coast, ulong attemptSeed, int level)
        {
            if (level <= 0) return coast;
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 22UL, 0UL));
            Rect64 lb = Clipper.GetBounds(coast);
            double landKm2 = Geo.Area(coast) / 1_000_000.0;
            // One lake per 110,000 landKm2 units at level 1, or per 55,000 at higher levels, with
            // at least 1. For example, landKm2 = 600,000 at level 1 gives round(5.45) = 5 lakes.
            int lakeTarget = Math.Max(1, (int)Math.Round(landKm2 / (level == 1 ? 110000.0 : 55000.0)));
            Paths64 lakes = new Paths64();
            List<Point64> centers = new List<Point64>();
            List<double> reaches = new List<double>();
            // Placement stops at the target count or after 80 tries per target lake, so fewer
            // lakes than targeted is possible.
            for (int attempt = 0; attempt < lakeTarget * 80 && centers.Count < lakeTarget; attempt++)
            {
                Point64 c = RandomPointIn(lb, rng);
                // About 15% of lakes get a large core radius of 24–40 km; the rest get 6–24 km.
                double coreCm = Units.KmToCm(rng.NextDouble() < 0.15 ? rng.Range(24, 40) : rng.Range(6, 24));
                double stretch = rng.Range(1.0, 2.2), angle = rng.Range(0, Math.PI);
                // Reach is a conservative outer radius of the stretched blob: core times stretch
                // plus 25% margin for BlobAt's jitter and roughening.
                double reach = coreCm * stretch * 1.25;
                // The lake plus a 25 km buffer must lie inside the coast, so lakes never open onto
                // the sea.
                if (!CircleInside(coast, c, reach + Units.KmToCm(25))) continue;
                bool farEnough = true;
                for (int i = 0; i < centers.Count && farEnough; i++)
                    if (Geo.Distance(centers[i], c) < reaches[i] + reach + Units.KmToCm(30)) farEnough = false;
                if (!farEnough) continue;
                lakes.AddRange(BlobAt(c, coreCm, rng, stretch, angle));
                centers.Add(c); reaches.Add(reach);
            }
            if (lakes.Count == 0) return coast;
            Paths64 carved = Clipper.Difference(coast, lakes, FillRule.NonZero);
            int blobIdx = 0;
            // The result of the difference is scanned for the ring with the greatest signed area,
            // which is the main land outline.
            for (int i = 1; i < carved.Count; i++) if (Clipper.Area(carved[i]) > Clipper.Area(carved[blobIdx])) blobIdx = i;
            Paths64 keep = new Paths64(); keep.Add(carved[blobIdx]);
            for (int i = 0; i < carved.Count; i++)
                if (i != blobIdx && Clipper.Area(carved[i]) < 0) keep.Add(carved[i]);
            return keep;
        }

        /// <summary>
        /// True when the largest outer ring holds at least 97% of the territory's total outer area;
        /// holes (area 0 or below) are ignored. An empty territory returns false.
        /// </summary>
        private static bool MostlyOnePiece(Paths64 territory)
        {
            double total = 0, biggest = 0;
            foreach (var ring in territory)
            {
                double a = Clipper.Area(ring);
                if (a <= 0) continue;
                total += a;
                if (a > biggest) biggest = a;
            }
            return total > 0 && biggest >= 0.97 * total;
        }

        /// <summary>
        /// Partitions the land into n countries. Candidate sites are centres of 20 km grid cells on
        /// land. Seeds are spread out by best-of-60 farthest-point sampling and then relaxed for 10
        /// rounds. Finally the seeds' Voronoi cells are clipped to the land. Returns null on any
        /// failure.
        /// </summary>
        private static List<CountryGeometry> BuildCountriesRich(Rect64 bounds, Paths64 land, ulong attemptSeed, int n)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 23UL, 0UL));
            long cell = Units.KmToCm(20);
            int cols = (int)Math.Ceiling((bounds.right - bounds.left) / (double)cell);
            int rows = (int)Math.Ceiling((bounds.bottom - bounds.top) / (double)cell);
            var inland = Raster.Mask(land, bounds.left, bounds.top, cell, cols, rows);
            var candidates = new List<Point64>();
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    if (inland[row * cols + col])
                        candidates.Add(new Point64(bounds.left + (long)((col + 0.5) * cell), bounds.top + (long)((row + 0.5) * cell)));
            // At least four land cells per country are required; smaller land masses fail the
            // attempt.
            if (candidates.Count < n * 4) return null;

            var seeds = new Point64[n];
            seeds[0] = candidates[(int)rng.Range(0, candidates.Count)];
            // Each new seed is the best of 60 random candidates, scored by squared distance to the
            // nearest existing seed. Seeds therefore spread out without an exhaustive search.
            for (int filled = 1; filled < n; filled++)
            {
                Point64 best = candidates[0];
                double bestDist = -1;
                for (int t = 0; t < 60; t++)
                {
                    Point64 cand = candidates[(int)rng.Range(0, candidates.Count)];
                    double minD = double.MaxValue;
                    for (int i = 0; i < filled; i++) minD = Math.Min(minD, Geo.Dist2(cand, seeds[i]));
                    if (minD > bestDist) { bestDist = minD; best = cand; }
                }
                seeds[filled] = best;
            }
            double[] sx = new double[n], sy = new double[n];
            int[] cnt = new int[n];
            Point64[] best2 = new Point64[n];
            double[] bestD = new double[n];
            // Relaxation round: every candidate joins its nearest seed, each cluster's centroid is
            // computed, and the seed moves to the cluster member nearest that centroid. Seeds
            // therefore stay on land cells even when a centroid falls in water.
            for (int iter = 0; iter < 10; iter++)
            {
                for (int i = 0; i < n; i++) { sx[i] = 0; sy[i] = 0; cnt[i] = 0; }
                int[] assign = new int[candidates.Count];
                for (int i = 0; i < candidates.Count; i++)
                {
                    int bi = 0; double bd = double.MaxValue;
                    for (int k = 0; k < n; k++)
                    {
                        double d = Geo.Dist2(candidates[i], seeds[k]);
                        if (d < bd) { bd = d; bi = k; }
                    }
                    assign[i] = bi; sx[bi] += candidates[i].X; sy[bi] += candidates[i].Y; cnt[bi]++;
                }
                for (int k = 0; k < n; k++) bestD[k] = double.MaxValue;
                for (int i = 0; i < candidates.Count; i++)
                {
                    int k = assign[i];
                    // Only assigned candidates are visited here, so cnt[k] is at least 1 and the
                    // division is safe even if some other cluster is empty.
                    double d = Geo.Dist2(candidates[i], new Point64((long)(sx[k] / cnt[k]), (long)(sy[k] / cnt[k])));
                    if (d < bestD[k]) { bestD[k] = d; best2[k] = candidates[i]; }
                }
                for (int k = 0; k < n; k++)
                {
                    // An empty cluster would leave best2[k] stale, so the whole partition is
                    // abandoned instead.
                    if (cnt[k] == 0) return null;
                    seeds[k] = best2[k];
                }
            }

            // Country borders are tried from roughest to perfectly straight. The first level whose
            // clipped territories do not overlap is used, because displaced shared edges can cross
            // one another.
            double[] roughLevels = { 0.10, 0.05, 0.02, 0.0 };
            foreach (double roughness in roughLevels)
            {
                List<Path64> cells = BuildCellRings(bounds, seeds, roughness, attemptSeed);
                var geometry = new List<CountryGeometry>();
                for (int i = 0; i < cells.Count; i++)
                {
                    Paths64 subject = new Paths64(); subject.Add(cells[i]);
                    Paths64 raw = Clipper.Intersect(subject, land, FillRule.NonZero);
                    geometry.Add(new CountryGeometry { Seed = seeds[i], Territory = raw });
                }
                if (PairwiseDisjoint(geometry)) return geometry;
            }
            return null;
        }

        /// <summary>
        /// Four latitude cut fractions from the top of the map that separate five belts. A cut of 0
        /// or below means the band covers everything, and 1 or above means it is empty. With
        /// Temperate {0, 0.22, 0.8, 1.0}: belt 0 is empty, belt 1 spans 0–22% of the height, belt 2
        /// spans 22–80%, belt 3 spans 80–100%, and belt 4 is empty.
        /// </summary>
        private static double[] ClimateCuts(MapClimate climate)
        {
            switch (climate)
            {
                case MapClimate.Cold: return new[] { 0.24, 0.66, 1.0, 1.0 };
                case MapClimate.Arid: return new[] { 0.0, 0.0, 0.3, 0.6 };
                case MapClimate.Temperate: return new[] { 0.0, 0.22, 0.8, 1.0 };
                default: return new[] { 0.13, 0.35, 0.6, 0.8 };
            }
        }

        /// <summary>
        /// Merges overlapping source shapes and trims them to the land.
        /// </summary>
        private static Paths64 Clip(Paths64 raw, Paths64 land)
        {
            return Clipper.Intersect(Clipper.Union(raw, FillRule.NonZero), land, FillRule.NonZero);
        }

        /// <summary>
        /// Builds the rich terrain map. It draws latitude belts with wavy, blobbed borders,
        /// mountain ridges with surrounding hills, and forest, clearing and marsh blobs chosen by
        /// belt. It adds rivers from the interior and from lakes. All layers are then resolved into
        /// non-overlapping zones by precedence. The returned map has no roads, rails or oil fields.
        /// </summary>
        private static WorldMap GenerateBiomes(Rect64 bounds, Paths64 land, ulong attemptSeed, WorldGenSettings settings)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 24UL, 0UL));
            Rect64 lb = Clipper.GetBounds(land);
            double landKm2 = Geo.Area(land) / 1_000_000.0;
            // The 60 km margin pushes band polygons and cut lines past the map edge, so the land
            // never touches a band border at the edge.
            long clipMargin = Units.KmToCm(60);

            Paths64 full = new Paths64(); full.Add(new Rect64(bounds.left - clipMargin, bounds.top - clipMargin, bounds.right + clipMargin, bounds.bottom + clipMargin).AsPath());

            double[] cuts = ClimateCuts(settings.Climate);
            Paths64[] bands = new Paths64[4];
            for (int b = 0; b < 4; b++)
            {
                // Each band is the region on the larger-Y side of its cut line.
                if (cuts[b] <= 0) bands[b] = full;
                else if (cuts[b] >= 1.0) bands[b] = new Paths64();
                else
                {
                    long cutY = bounds.top + (long)((bounds.bottom - bounds.top) * cuts[b]);
                    Path64 spine = new Path64(); spine.Add(new Point64(bounds.left - clipMargin, cutY)); spine.Add(new Point64(bounds.right + clipMargin, cutY));
                    // The straight cut line is roughened into a wavy border before being closed
                    // into a polygon through the two lower padded corners.
                    Path64 wiggled = Geo.Displace(spine, 0.05, Units.KmToCm(8), rng);
                    Path64 polyRing = new Path64(wiggled);
                    polyRing.Add(new Point64(bounds.right + clipMargin, bounds.bottom + clipMargin));
                    polyRing.Add(new Point64(bounds.left - clipMargin, bounds.bottom + clipMargin));
                    Paths64 bulges = new Paths64(), notches = new Paths64();
                    double walk = 0;
                    // Blobs are spaced along the border by walked distance: the first comes 40–120
                    // km in, and each later one 90–170 km after the previous.
                    double nextBlob = Units.KmToCm(rng.Range(40, 120));
                    for (int i = 1; i < wiggled.Count; i++)
                    {
                        walk += Geo.Distance(wiggled[i - 1], wiggled[i]);
                        if (walk < nextBlob) continue;
                        nextBlob = walk + Units.KmToCm(rng.Range(90, 170));
                        double sizeCm = Units.KmToCm(rng.Range(25, 60));
                        bool bulgeNorth = rng.NextDouble() < 0.5;
                        // The blob is shifted half its size to one side of the border. Unioned
                        // blobs push the band toward smaller Y, and subtracted notches push it
                        // back, so the belt boundary gets lobes in both directions.
                        Point64 center = new Point64(wiggled[i].X, wiggled[i].Y + (long)(bulgeNorth ? -0.5 * sizeCm : 0.5 * sizeCm));
                        (bulgeNorth ? bulges : notches).AddRange(BlobAt(center, sizeCm, rng, rng.Range(1.0, 1.8), rng.Range(0, Math.PI)));
                    }
                    Paths64 polyRings = new Paths64(); polyRings.Add(polyRing);
                    bands[b] = Clipper.Difference(Clipper.Union(polyRings, bulges, FillRule.NonZero), notches, FillRule.NonZero);
                }
                // Each band is intersected with the previous one so the bands are nested. Every
                // later band lies within the earlier one, which keeps the belt differences below
                // from overlapping.
                if (b > 0) bands[b] = Clipper.Intersect(bands[b], bands[b - 1], FillRule.NonZero);
            }

            Paths64[] belt = new Paths64[5];
            // Belt 0 is everything outside band 0, belts 1–3 are the strips between consecutive
            // bands, and belt 4 is the innermost band.
            belt[0] = Clipper.Difference(full, bands[0], FillRule.NonZero);
            for (int i = 1; i < 4; i++) belt[i] = Clipper.Difference(bands[i - 1], bands[i], FillRule.NonZero);
            belt[4] = bands[3];
            // Returns the first belt containing p. A point in no belt, for example on a border,
            // counts as belt 2.
            Func<Point64, int> beltAt = delegate(Point64 p) {
                for (int k = 0; k < 5; k++) if (belt[k].Count > 0 && Geo.Contains(belt[k], p)) return k;
                return 2;
            };

            // Mountains setting 0 or below gives 0.5x, 1 gives 1x, and anything higher gives 1.8x
            // mountain and hill density.
            double mtnMul = settings.Mountains <= 0 ? 0.5 : settings.Mountains == 1 ? 1.0 : 1.8;

            Paths64 ridge = new Paths64(), hills = new Paths64();
            List<Path64> ridgePaths = new List<Path64>();
            // At least one ridge is targeted. For example, landKm2 = 600,000 with mtnMul 1 gives
            // round(2 + [-0.4, 0.9]), which is 2 or 3 ridges.
            int mountainCount = Math.Max(1, (int)Math.Round(landKm2 / 300000.0 * mtnMul + rng.Range(-0.4, 0.9)));
            for (int m = 0; m < mountainCount; m++)
            {
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    Point64 s1 = RandomPointIn(lb, rng);
                    double ang = rng.Range(0, 2 * Math.PI);
                    double reach = Units.KmToCm(rng.Range(150, 400));
                    Point64 s2 = new Point64(s1.X + (long)(Math.Cos(ang) * reach), s1.Y + (long)(Math.Sin(ang) * reach));
                    // Both ends of a ridge must be on land. A ridge with no valid ends after 200
                    // tries is skipped, so fewer ridges than mountainCount can result.
                    if (!Geo.Contains(land, s1) || !Geo.Contains(land, s2)) continue;
                    Path64 poly = new Path64(); poly.Add(s1); poly.Add(s2);
                    Path64 wig = Geo.Displace(poly, 0.12, Units.KmToCm(5), rng);
                    ridgePaths.Add(wig);
                    long halfW = Units.KmToCm(rng.Range(15, 30));
                    ridge.AddRange(Geo.BufferPolyline(wig, halfW));
                    // The hills buffer is 12–26 km wider than the ridge itself, and extra blobs are
                    // added to it below.
                    hills.AddRange(Geo.BufferPolyline(wig, halfW + Units.KmToCm(rng.Range(12, 26))));
                    break;
                }
            }

            // Extra hill blobs scale with land area and the mountain setting; unlike ridges, the
            // count can be zero.
            int hillBlobCount = (int)Math.Round(landKm2 / 150000.0 * mtnMul + rng.Range(0, 2));
            for (int m = 0; m < hillBlobCount; m++)
                hills.AddRange(BlobAt(RandomLandPoint(land, lb, rng), Units.KmToCm(rng.Range(15, 40)), rng, rng.Range(1.0, 2.0), rng.Range(0, Math.PI)));

            Paths64 forest = new Paths64(), marsh = new Paths64(), clearings = new Paths64();
            int blobCount = (int)Math.Round(landKm2 / 14000.0);
            for (int m = 0; m < blobCount; m++)
            {
                Point64 at = RandomLandPoint(land, lb, rng);
                // All random values are drawn before the belt test, so each loop iteration
                // consumes the same number of draws whatever belt it lands in.
                int b = beltAt(at);
                double roll = rng.NextDouble();
                double radius = rng.Range(20, 60), stretch = rng.Range(1.0, 1.7), angle = rng.Range(0, Math.PI);
                // Belt 2 gets full-size forest blobs; belt 3 gets smaller ones (40% radius) in
                // about a quarter of cases; other belts get none.
                if (b == 2) forest.AddRange(BlobAt(at, Units.KmToCm(radius), rng, stretch, angle));
                else if (b == 3 && roll < 0.25) forest.AddRange(BlobAt(at, Units.KmToCm(radius * 0.4), rng, stretch, angle));
            }
            int fCount = (int)Math.Round(landKm2 / 40000.0);
            for (int m = 0; m < fCount; m++)
            {
                Point64 at = RandomLandPoint(land, lb, rng);
                double radius = rng.Range(15, 45), stretch = rng.Range(1.0, 1.8), angle = rng.Range(0, Math.PI);
                // Clearings only form in belt 1 and are later subtracted from that belt's zone.
                if (beltAt(at) == 1) clearings.AddRange(BlobAt(at, Units.KmToCm(radius), rng, stretch, angle));
            }
            int tCount = (int)Math.Round(landKm2 / 90000.0 + rng.Range(1, 3));
            for (int m = 0; m < tCount * 3; m++)
            {
                Point64 at = RandomLandPoint(land, lb, rng);
                double radius = rng.Range(10, 30);
                // Belt 1 always takes a marsh blob; belts 0 and 2 take one only on every third
                // iteration; belts 3 and 4 take none.
                if ((beltAt(at) <= 2 && m % 3 == 0) || beltAt(at) == 1)
                    marsh.AddRange(BlobAt(at, Units.KmToCm(radius), rng, rng.Range(1.0, 1.6), rng.Range(0, Math.PI)));
            }

            Paths64 blockerSource = new Paths64();
            List<Path64> lines = new List<Path64>();
            // At least 3 rivers are targeted. Each source is a ridge vertex 60% of the time when
            // ridges exist, and otherwise a random land point.
            int riverCount = Math.Max(3, (int)Math.Round(landKm2 / 170000.0 + rng.Range(0, 2)));
            for (int m = 0; m < riverCount; m++)
            {
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    Point64 start;
                    if (ridgePaths.Count > 0 && rng.NextDouble() < 0.6)
                    {
                        Path64 sp = ridgePaths[(int)rng.Range(0, ridgePaths.Count)];
                        start = sp[(int)rng.Range(0, sp.Count)];
                    }
                    else start = RandomPointIn(lb, rng);
                    if (!Geo.Contains(land, start)) continue;
                    // NearestShore scans every ring from 0, lake holes included, so a river can
                    // end at a lake as well as at the outer coast.
                    Point64 mouth = NearestShore(land, start, 0);
                    // Sources within 30 km of their nearest shore vertex are rejected, which keeps
                    // rivers from being trivially short.
                    if (Geo.Distance(mouth, start) < Units.KmToCm(30)) continue;
                    AddRiver(start, mouth, rng, lines, blockerSource);
                    break;
                }
            }

            // Rings from index 1 on are the lake holes from CutLakes. With 60% chance, each gets
            // an outflow river from its shore to the outer coast.
            for (int i = 1; i < land.Count; i++)
            {
                if (rng.NextDouble() >= 0.6) continue;
                Paths64 one = new Paths64(); one.Add(land[i]);
                // The lake's outlet is its vertex nearest to the outer-coast vertex closest to the
                // lake's first vertex. The river then runs to the outer-coast vertex nearest that
                // outlet.
                Point64 start = NearestShore(one, NearestCoastPoint(land[0], land[i][0]), 0);
                AddRiver(start, NearestCoastPoint(land[0], start), rng, lines, blockerSource);
            }

            TerrainType[] precedence = TerrainRules.RichPrecedence;
            // raws[i] pairs with TerrainRules.RichPrecedence[i], so the two orders must stay in
            // step. Belt 2 gets no zone of its own here.
            Paths64[] raws = { Clip(blockerSource, land), Clip(ridge, land), Clip(hills, land), Clip(marsh, land),
                               Clip(forest, land),
                               Clip(Clipper.Difference(belt[1], Clipper.Union(clearings, FillRule.NonZero), FillRule.NonZero), land),
                               Clip(belt[0], land), Clip(belt[3], land), Clip(belt[4], land) };
            var zones = new List<TerrainZone>();
            Paths64 claimed = new Paths64();
            for (int i = 0; i < precedence.Length; i++)
            {
                // Each layer keeps only the area not claimed by earlier layers, so earlier entries
                // win wherever shapes overlap. An empty remainder produces no zone.
                Paths64 zoned = claimed.Count == 0 ? raws[i] : Clipper.Difference(raws[i], claimed, FillRule.NonZero);
                if (zoned.Count > 0) zones.Add(new TerrainZone(precedence[i], zoned));
                claimed = Clipper.Union(claimed, raws[i], FillRule.NonZero);
            }
            return new WorldMap(bounds, land, zones, lines, null, null, null, true);
        }

        /// <summary>
        /// Roughens the straight start-to-mouth line into the river's course and records it as a
        /// line. It also adds a buffer of half-width 25,000 around it to the area list that
        /// GenerateBiomes turns into the first terrain zone.
        /// </summary>
        private static void AddRiver(Point64 start, Point64 mouth, DeterministicRandom rng, List<Path64> lines, Paths64 areas)
        {
            Path64 route = new Path64(); route.Add(start); route.Add(mouth);
            Path64 wiggled = Geo.Displace(route, 0.15, Units.KmToCm(2), rng);
            lines.Add(wiggled);
            areas.AddRange(Geo.BufferPolyline(wiggled, 25_000));
        }

        /// <summary>
        /// Rejection sampling: draws points in the bounding box until one lies inside land.
        /// </summary>
        private static Point64 RandomLandPoint(Paths64 land, Rect64 lb, DeterministicRandom rng)
        {
            Point64 p;
            do { p = RandomPointIn(lb, rng); } while (!Geo.Contains(land, p));
            return p;
        }

        /// <summary>
        /// Returns the land vertex nearest to from, scanning rings from firstRing onward. Only
        /// vertices are compared, not points along edges.
        /// </summary>
        private static Point64 NearestShore(Paths64 land, Point64 from, int firstRing)
        {
            Point64 best = land[firstRing][0];
            double bestD = double.MaxValue;
            for (int ring = firstRing; ring < land.Count; ring++)
            {
                foreach (Point64 p in land[ring])
                {
                    double d = Geo.Dist2(p, from);
                    if (d < bestD) { bestD = d; best = p; }
                }
            }
            return best;
        }

        /// <summary>
        /// Rich city placement. Each country first gets a name from the pool and its indexed
        /// colour. Then each country gets a capital near its seed and a terrain-weighted set of
        /// further cities. If any country cannot get a capital or at least three further cities,
        /// the method returns false and the attempt is retried.
        /// </summary>
        private static bool PlaceCitiesRich(List<CountryGeometry> countries, WorldMap map, ulong attemptSeed,
                                            List<Country> countryList, List<City> cityList)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 5UL, 1UL));
            var namePool = new List<string>(CountryNamePool);
            // City names are checked against this set, so no city can reuse any pool name, whether
            // or not a country was given it.
            var used = new HashSet<string>(CountryNamePool);
            for (int i = 0; i < countries.Count; i++)
            {
                int pick = (int)rng.Range(0, namePool.Count);
                countryList.Add(new Country { Id = new CountryId(i), Name = namePool[pick],
                    R = RichColors[i][0], G = RichColors[i][1], B = RichColors[i][2] });
                namePool.RemoveAt(pick);
            }

            for (int i = 0; i < countries.Count; i++)
            {
                Paths64 territory = countries[i].Territory;
                Rect64 tb = Clipper.GetBounds(territory);
                Point64? capitalSite = null;
                // The seed becomes the capital only if its surroundings fit inside the territory
                // and its terrain scores the full 1.0.
                if (SiteIsValid(territory, countries[i].Seed) && CitySiteScore(map, countries[i].Seed) >= 1.0)
                    capitalSite = countries[i].Seed;
                else
                {
                    // Otherwise, of 600 random points in the territory's bounding box, the one
                    // nearest the seed that is fully scored and valid becomes the capital. The
                    // distance test runs first because it is cheaper than the polygon checks.
                    double bestMin = double.MaxValue;
                    for (int attempt = 0; attempt < 600; attempt++)
                    {
                        Point64 cand = RandomPointIn(tb, rng);
                        double d = Geo.Dist2(cand, countries[i].Seed);
                        if (d >= bestMin || CitySiteScore(map, cand) < 1.0) continue;
                        if (!SiteIsValid(territory, cand)) continue;
                        bestMin = d; capitalSite = cand;
                    }
                }
                if (capitalSite == null) return false;
                var capital = new City { Id = new CityId(cityList.Count), Name = UniqueName(rng, used),
                    Founder = countryList[i].Id, Position = capitalSite.Value, IsCapital = true, Level = 3 };
                cityList.Add(capital);
                countryList[i].Capital = capital.Id;

                // Target city count comes from territory area over 45,000 after the 1,000,000
                // division, plus a small random offset, clamped to 3..9. For example, a quotient
                // of 4.44 rounds to 4 before the offset.
                int target = Math.Max(3, Math.Min(9, (int)Math.Round(Geo.Area(territory) / 1_000_000.0 / 45000.0) + (int)rng.Range(-1, 2)));
                int placed = 0;
                for (int attempt = 0; attempt < 6000 && placed < target; attempt++)
                {
                    Point64 cand = RandomPointIn(tb, rng);
                    // Both random values are drawn before any test, so every attempt consumes the
                    // same draws whether it is accepted or not.
                    double accept = rng.NextDouble();
                    double roll = rng.NextDouble();
                    if (!Geo.Contains(territory, cand)) continue;
                    // CitySiteScore works as an acceptance probability. For example, a Hills point
                    // passes only when accept is below 0.6, and a Mountains point never passes.
                    if (accept >= CitySiteScore(map, cand) || FarFromCities(cityList, cand) == false || !SiteIsValid(territory, cand)) continue;
                    cityList.Add(new City { Id = new CityId(cityList.Count), Name = UniqueName(rng, used),
                        Founder = countryList[i].Id, Position = cand, Level = roll < 0.45 ? 1 : roll < 0.85 ? 2 : 3 });
                    placed++;
                }
                // The target is at least 3, so falling short of 3 within 6000 tries rejects the
                // whole attempt.
                if (placed < 3) return false;
            }
            return true;
        }

        /// <summary>
        /// Terrain weight for city sites: mountains rule a site out, harsh terrain lowers its
        /// chance, and any other terrain type scores 1.0.
        /// </summary>
        private static double CitySiteScore(WorldMap map, Point64 p)
        {
            switch (map.TerrainAt(p))
            {
                case TerrainType.Mountains: return 0.0;
                case TerrainType.Tundra: return 0.3;
                case TerrainType.Desert: return 0.35;
                case TerrainType.Marsh: return 0.4;
                case TerrainType.Hills: return 0.6;
                case TerrainType.Taiga: return 0.7;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Gives each city a CityKind from its surroundings: nearness to a shore vertex, and 12
        /// samples at 30-degree steps checked for relief and plains at 22 km and for foreign land
        /// at 50 km.
        /// </summary>
        private static void AssignCityKinds(WorldMap map, List<CountryGeometry> countries, List<City> cities, ulong attemptSeed)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 25UL, 0UL));
            foreach (var city in cities)
            {
                Point64 p = city.Position;
                double roll = rng.NextDouble();
                // Shore vertices of lake holes count too, so a city beside a lake can be coastal.
                bool coastal = Geo.Distance(NearestShore(map.Land, p, 0), p) <= Units.KmToCm(35);
                int mountainCount = 0, plainsCount = 0, foreignCount = 0;
                double sampleCm = Units.KmToCm(22);
                for (int s = 0; s < 12; s++)
                {
                    double a = s * Math.PI / 6;
                    Point64 near = new Point64(p.X + (long)(Math.Cos(a) * sampleCm), p.Y + (long)(Math.Sin(a) * sampleCm));
                    TerrainType t = map.TerrainAt(near);
                    if (t == TerrainType.Mountains || t == TerrainType.Hills) mountainCount++;
                    if (t == TerrainType.Plains || t == TerrainType.Steppe) plainsCount++;
                    Point64 far = new Point64(p.X + (long)(Math.Cos(a) * Units.KmToCm(50)), p.Y + (long)(Math.Sin(a) * Units.KmToCm(50)));
                    // Founder.Value indexes the geometry list; this works because country ids were
                    // created from geometry indexes. Sea points are excluded, so only foreign land
                    // counts.
                    if (map.IsLand(far) && !Geo.Contains(countries[city.Founder.Value].Territory, far)) foreignCount++;
                }
                // One roll serves every rule, in priority order. For example, a coastal city with
                // roll 0.85 misses the port check, and with 3 foreign samples it then misses the
                // fortress check (0.85 ≥ 0.7). Unless it has 3 or more relief samples, it falls
                // through to Industrial if its level is 2 or more, and to Town otherwise.
                if (coastal && roll < 0.8) city.Kind = CityKind.Port;
                else if (mountainCount >= 3) city.Kind = CityKind.Mining;
                else if (foreignCount >= 2 && roll < 0.7) city.Kind = CityKind.Fortress;
                else if (plainsCount >= 9 && roll < 0.6) city.Kind = CityKind.Agrarian;
                else city.Kind = city.Level >= 2 ? CityKind.Industrial : CityKind.Town;
            }
        }

        /// Сборка World.
        public static World Generate(WorldGenSettings settings)
        {
            // A null settings object is replaced by defaults; Rich settings hand off to the rich
            // pipeline.
            if (settings == null) settings = new WorldGenSettings();
            if (settings.Rich) return GenerateRich(settings);
            Rect64 bounds = new Rect64(0, 0, Units.KmToCm(settings.WidthKm), Units.KmToCm(settings.HeightKm));
            Paths64 rect = new Paths64(); rect.Add(bounds.AsPath());
            double rectArea = Geo.Area(rect);

            // Classic pipeline. It makes up to 400 attempts and always builds four countries from
            // fixed quadrant seeds, so settings.Countries is not read on this path.
            for (ulong attempt = 0; attempt < 400; attempt++)
            {
                ulong attemptSeed = DeterministicRandom.Combine(settings.Seed, 1UL, attempt);
                Paths64 land = GenerateLand(bounds, attemptSeed);
                if (land.Count == 0) continue;
                double landArea = Geo.Area(land);
                // Land must cover 35%–75% of the map rectangle.
                if (landArea < 0.35 * rectArea || landArea > 0.75 * rectArea) continue;

                var geometry = BuildCountries(bounds, land, attemptSeed);
                if (geometry == null) continue;
                bool okShares = true;
                foreach (var g in geometry)
                {
                    double share = Geo.Area(g.Territory) / landArea;
                    if (share < MinCountryShare || share > MaxCountryShare) { okShares = false; break; }
                }
                if (!okShares) continue;

                var countryList = new List<Country>();
                var cityList = new List<City>();
                // In this pipeline cities are placed before terrain exists, so terrain does not
                // influence city sites.
                if (!PlaceCities(geometry, attemptSeed, countryList, cityList)) continue;

                // Рельеф рисуется ДО дорог.
                WorldMap terrainMap = GenerateTerrain(bounds, land, attemptSeed);
                var rivers = terrainMap.RiverLines;

                var roads = RoadGenerator.Generate(terrainMap, cityList, attemptSeed);
                var rails = RailGenerator.Generate(terrainMap, cityList, roads, attemptSeed);  // дороги ДО рельсов
                var oilFields = OilFieldGenerator.Generate(terrainMap, attemptSeed, 8);
                WorldMap finalMap = new WorldMap(bounds, land, terrainMap.Terrain, rivers, roads, rails, oilFields, false);

                TerritoryLayer layer = new TerritoryLayer(bounds, Units.KmToCm(settings.ChunkSizeKm), land);
                for (int i = 0; i < geometry.Count; i++) layer.SetOwner(countryList[i].Id, geometry[i].Territory);
                return new World(finalMap, countryList, cityList, layer);
            }
            throw new InvalidOperationException("World generation failed for seed " + settings.Seed);
        }

        // --- land mass: noisy ring around the map centre ---

        private static Paths64 GenerateLand(Rect64 bounds, ulong attemptSeed)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 3UL, 0UL));
            double cx = (bounds.left + bounds.right) * 0.5, cy = (bounds.top + bounds.bottom) * 0.5;
            double rx = (bounds.right - bounds.left) * 0.425, ry = (bounds.bottom - bounds.top) * 0.425;
            var pts = new List<Point64>();
            for (int i = 0; i < 24; i++)
            {
                double t = 2 * Math.PI * i / 24;
                double r = 1 + rng.Range(-0.08, 0.08);
                pts.Add(new Point64((long)Math.Round(cx + Math.Cos(t) * rx * r), (long)Math.Round(cy + Math.Sin(t) * ry * r)));
            }
            Path64 ring = DisplaceClosed(pts, 0.18, Units.KmToCm(2), rng);
            Paths64 land = new Paths64(); land.Add(ring);
            return LargestPiece(land);
        }

        /// <summary>
        /// Joins a closed polygon by roughening each edge from corner i to corner i+1, wrapping
        /// around. Each displaced edge contributes all but its last point, because the next edge
        /// was seeded from that same corner.
        /// </summary>
        private static Path64 DisplaceClosed(List<Point64> corners, double roughness, long minSegmentCm, DeterministicRandom rng)
        {
            Path64 ring = new Path64();
            for (int i = 0; i < corners.Count; i++)
            {
                Path64 seg = new Path64(); seg.Add(corners[i]); seg.Add(corners[(i + 1) % corners.Count]);
                Path64 wiggled = Geo.Displace(seg, roughness, minSegmentCm, rng);
                for (int j = 0; j < wiggled.Count - 1; j++) ring.Add(wiggled[j]);
            }
            return ring;
        }

        // Самый крупный кусок, сшитый из перекрывающихся — детерминированно, если площади равны.
        private static Paths64 LargestPiece(Paths64 raw)
        {
            Paths64 united = Clipper.Union(raw, FillRule.NonZero);
            Path64 best = null; double bestArea = 0;
            foreach (Path64 piece in united)
            {
                double a = Clipper.Area(piece);
                if (a > bestArea) { bestArea = a; best = piece; }
            }
            Paths64 result = new Paths64();
            if (best != null) result.Add(best);
            return result;
        }

        // --- country partition via relaxed Voronoi cells ---

        private sealed class CountryGeometry
        {
            public Point64 Seed;
            public Paths64 Territory;
        }

        /// <summary>
        /// Classic partition: four seeds near the quarter points of the map, each jittered by up to
        /// 6% of the width and height. Their Voronoi cells are clipped to land, with the roughest
        /// border level that still gives non-overlapping territories.
        /// </summary>
        private static List<CountryGeometry> BuildCountries(Rect64 bounds, Paths64 land, ulong attemptSeed)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 2UL, 0UL));
            double w = bounds.right - bounds.left, h = bounds.bottom - bounds.top;
            double[] anchorX = { 0.25, 0.75, 0.25, 0.75 };
            double[] anchorY = { 0.25, 0.25, 0.75, 0.75 };
            Point64[] seeds = new Point64[4];
            for (int i = 0; i < 4; i++)
                seeds[i] = new Point64(
                    (long)Math.Round(bounds.left + w * (anchorX[i] + rng.Range(-0.06, 0.06))),
                    (long)Math.Round(bounds.top + h * (anchorY[i] + rng.Range(-0.06, 0.06))));

            double[] roughLevels = { 0.1, 0.05, 0.02, 0.0 };
            foreach (double roughness in roughLevels)
            {
                List<Path64> cells = BuildCellRings(bounds, seeds, roughness, attemptSeed);
                var geometry = new List<CountryGeometry>();
                for (int i = 0; i < 4; i++)
                {
                    Paths64 subject = new Paths64(); subject.Add(cells[i]);
                    Paths64 clipped = Clipper.Intersect(subject, land, FillRule.NonZero);
                    geometry.Add(new CountryGeometry { Seed = seeds[i], Territory = clipped });
                }
                if (PairwiseDisjoint(geometry)) return geometry;
            }
            return null;
        }

        /// <summary>
        /// Fails if any territory is empty or any two territories overlap by more than 0.5 area,
        /// which allows for tiny rounding slivers along shared borders.
        /// </summary>
        private static bool PairwiseDisjoint(List<CountryGeometry> countries)
        {
            for (int i = 0; i < countries.Count; i++)
            {
                if (countries[i].Territory.Count == 0) return false;
                for (int j = i + 1; j < countries.Count; j++)
                {
                    Paths64 shared = Clipper.Intersect(countries[i].Territory, countries[j].Territory, FillRule.NonZero);
                    if (Geo.Area(shared) > 0.5) return false;
                }
            }
            return true;
        }

        private struct CellVertex
        {
            public double X, Y;
            public int Label; // index of the other cell defining this edge, -1 if clipped to the box
        }

        /// <summary>
        /// Builds one Voronoi cell ring per seed. A padded bounding box is clipped by the bisector
        /// of every other seed; vertices are snapped so neighbouring cells share exact corners; and
        /// at roughness above 0 each edge between two cells is replaced by a single cached wiggly
        /// path.
        /// </summary>
        private static List<Path64> BuildCellRings(Rect64 bounds, Point64[] seeds, double roughness, ulong attemptSeed)
        {
            // Padding of 10% of the larger dimension lets outer cells reach past the map edge, so
            // clipping to land later sees no straight border at the box.
            double pad = 0.1 * Math.Max(bounds.right - bounds.left, bounds.bottom - bounds.top);
            var knownPoints = new List<Point64>();
            var edgeCache = new Dictionary<long, Path64>();
            var rings = new List<Path64>();

            for (int cell = 0; cell < seeds.Length; cell++)
            {
                var poly = new List<CellVertex>
                {
                    new CellVertex { X = bounds.left - pad, Y = bounds.top - pad, Label = -1 },
                    new CellVertex { X = bounds.right + pad, Y = bounds.top - pad, Label = -1 },
                    new CellVertex { X = bounds.right + pad, Y = bounds.bottom + pad, Label = -1 },
                    new CellVertex { X = bounds.left - pad, Y = bounds.bottom + pad, Label = -1 }
                };
                for (int other = 0; other < seeds.Length; other++)
                    if (other != cell) poly = ClipHalfPlane(poly, seeds[cell], seeds[other], other);

                var ringSnapped = new List<Point64>();
                foreach (var v in poly)
                {
                    Point64 p = new Point64((long)Math.Round(v.X), (long)Math.Round(v.Y));
                    // Snapping to a list shared by all cells makes both neighbours use the same
                    // rounded corner points, so their shared edges line up exactly.
                    ringSnapped.Add(Snap(knownPoints, p));
                }

                Path64 ring = new Path64();
                for (int i = 0; i < ringSnapped.Count; i++)
                {
                    Point64 a = ringSnapped[i];
                    Point64 b = ringSnapped[(i + 1) % ringSnapped.Count];
                    // Edges that collapse after snapping are skipped.
                    if (a == b) continue;
                    ring.Add(a);
                    // A vertex's label describes the edge from that vertex to the next one, which
                    // is how ClipHalfPlane assigns labels.
                    int neighbor = poly[i].Label;
                    if (neighbor >= 0 && roughness > 0)
                    {
                        Path64 shared = GetSharedEdge(edgeCache, cell, neighbor, a, b, roughness, attemptSeed);
                        // Only the interior points of the shared path are inserted; its end points
                        // are a and b, which are added by this loop.
                        for (int k = 1; k < shared.Count - 1; k++) ring.Add(shared[k]);
                    }
                }
                rings.Add(ring);
            }
            return rings;
        }

        /// <summary>
        /// Returns an already known point within 50 units (squared distance 2500), or records p as
        /// new. The first point recorded in a cluster wins.
        /// </summary>
        private static Point64 Snap(List<Point64> known, Point64 p)
        {
            foreach (Point64 k in known)
                if (Geo.Dist2(p, k) <= 2500) return k;
            known.Add(p);
            return p;
        }

        /// <summary>
        /// Returns the displaced edge between two cells, oriented from a to b. It is generated once
        /// per unordered cell pair and cached, so both cells get exactly the same border.
        /// </summary>
        private static Path64 GetSharedEdge(Dictionary<long, Path64> cache, int cellA, int cellB, Point64 a, Point64 b, double roughness, ulong attemptSeed)
        {
            int lo = Math.Min(cellA, cellB), hi = Math.Max(cellA, cellB);
            // The key is unique while cell indexes stay below 1000.
            long key = lo * 1000L + hi;
            if (!cache.TryGetValue(key, out Path64 edge))
            {
                // canonical direction: shared edge always wiggles the same way regardless of traversal direction
                bool aLeads = a.X < b.X || (a.X == b.X && a.Y <= b.Y);
                Point64 lead = aLeads ? a : b, tail = aLeads ? b : a;
                // The generator is seeded only from the cell pair, so the border shape does not
                // depend on which cell asks first.
                DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, (ulong)(lo + 100), (ulong)hi));
                Path64 seg = new Path64(); seg.Add(lead); seg.Add(tail);
                edge = Geo.Displace(seg, roughness, Units.KmToCm(1), rng);
                cache[key] = edge;
            }
            // A caller walking the edge in the opposite direction gets a reversed copy, which
            // leaves the cached path unchanged.
            if (edge[0] == a) return edge;
            Path64 reversed = new Path64(edge);
            reversed.Reverse();
            return reversed;
        }

        /// <summary>
        /// Clips a convex polygon to the half-plane of points at least as close to own as to other,
        /// keeping the side where (p − midpoint)·(other − own) ≤ 0. For example, with own (0,0) and
        /// other (10,0), point (8,0) gives (3)(10) = 30 &gt; 0 and is cut away.
        /// </summary>
        private static List<CellVertex> ClipHalfPlane(List<CellVertex> poly, Point64 own, Point64 other, int label)
        {
            double mx = (own.X + other.X) * 0.5, my = (own.Y + other.Y) * 0.5;
            double nx = other.X - own.X, ny = other.Y - own.Y;
            var result = new List<CellVertex>();
            int n = poly.Count;
            for (int i = 0; i < n; i++)
            {
                CellVertex cur = poly[i];
                CellVertex nxt = poly[(i + 1) % n];
                double dCur = (cur.X - mx) * nx + (cur.Y - my) * ny;
                double dNxt = (nxt.X - mx) * nx + (nxt.Y - my) * ny;
                bool curIn = dCur <= 0, nxtIn = dNxt <= 0;
                if (curIn && nxtIn) result.Add(cur);
                else if (curIn)
                {
                    result.Add(cur);
                    // t is where the signed distance crosses zero along cur→nxt. The exit point
                    // starts an edge on the new bisector, so it gets this neighbour's label.
                    double t = dCur / (dCur - dNxt);
                    result.Add(new CellVertex { X = cur.X + t * (nxt.X - cur.X), Y = cur.Y + t * (nxt.Y - cur.Y), Label = label });
                }
                else if (nxtIn)
                {
                    double t = dCur / (dCur - dNxt);
                    // The entry point starts the remaining part of the original edge cur→nxt, so
                    // it inherits cur's label.
                    result.Add(new CellVertex { X = cur.X + t * (nxt.X - cur.X), Y = cur.Y + t * (nxt.Y - cur.Y), Label = cur.Label });
                }
            }
            return result;
        }

        // --- city placement ---

        private static bool PlaceCities(List<CountryGeometry> countries, ulong attemptSeed,
                                        List<Country> countryList, List<City> cityList)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 5UL, 0UL));
            // Fixed country names are reserved so no city can take one; the set is shared by all
            // countries in this attempt.
            HashSet<string> usedNames = new HashSet<string>(CountryNames);

            for (int i = 0; i < countries.Count; i++)
            {
                Country c = new Country
                {
                    Id = new CountryId(i),
                    Name = CountryNames[i],
                    R = CountryColors[i][0], G = CountryColors[i][1], B = CountryColors[i][2]
                };
                countryList.Add(c);
            }

            for (int i = 0; i < countries.Count; i++)
            {
                Paths64 territory = countries[i].Territory;
                Rect64 tb = Clipper.GetBounds(territory);

                Point64? capitalSite = null;
                if (SiteIsValid(territory, countries[i].Seed)) capitalSite = countries[i].Seed;
                else
                {
                    double bestMin = double.MaxValue;
                    // From 400 random points in the bounding box, the valid one nearest the seed
                    // is kept. If none is valid the attempt fails below.
                    for (int attempt = 0; attempt < 400; attempt++)
                    {
                        Point64 cand = RandomPointIn(tb, rng);
                        double d = Geo.Dist2(cand, countries[i].Seed);
                        if (d >= bestMin) continue;
                        if (!SiteIsValid(territory, cand)) continue;
                        bestMin = d; capitalSite = cand;
                    }
                }
                if (capitalSite == null) return false;

                var capital = new City
                {
                    Id = new CityId(cityList.Count),
                    Name = UniqueName(rng, usedNames),
                    Founder = countryList[i].Id,
                    Position = capitalSite.Value,
                    IsCapital = true,
                    Level = 3
                };
                cityList.Add(capital);
                countryList[i].Capital = capital.Id;

                int extraTarget = (int)rng.Range(3, 6);
                int placed = 0;
                for (int attempt = 0; attempt < 4000 && placed < extraTarget; attempt++)
                {
                    Point64 cand = RandomPointIn(tb, rng);
                    // The cheap containment test runs before spacing and the disc check;
                    // SiteIsValid repeats it but also does the polygon difference.
                    if (!Geo.Contains(territory, cand)) continue;
                    if (!FarFromCities(cityList, cand)) continue;
                    if (!SiteIsValid(territory, cand)) continue;
                    cityList.Add(new City
                    {
                        Id = new CityId(cityList.Count),
                        Name = UniqueName(rng, usedNames),
                        Founder = countryList[i].Id,
                        Position = cand,
                        IsCapital = false,
                        Level = (int)rng.Range(1, 3)
                    });
                    placed++;
                }
                if (placed < 3) return false;
            }
            return true;
        }

        /// <summary>
        /// Squared distances are compared with the squared limit, which avoids square roots. The
        /// check runs against every city so far, including those of other countries.
        /// </summary>
        private static bool FarFromCities(List<City> cities, Point64 p)
        {
            double minCm = Units.KmToCm(MinCityDistanceKm);
            foreach (City c in cities)
                if (Geo.Dist2(c.Position, p) < minCm * minCm) return false;
            return true;
        }

        /// <summary>
        /// A site is valid when it lies inside the territory and the shape Geo.Corridor builds from
        /// p to p with CityDiscRadiusCm sticks out of the territory by at most 0.5 area.
        /// </summary>
        private static bool SiteIsValid(Paths64 territory, Point64 p)
        {
            if (!Geo.Contains(territory, p)) return false;
            Paths64 disc = Geo.Corridor(p, p, CityDiscRadiusCm);
            Paths64 outside = Clipper.Difference(disc, territory, FillRule.NonZero);
            return outside.Count == 0 || Geo.Area(outside) <= 0.5;
        }

        /// <summary>
        /// Draws a point uniformly from the rectangle through the generator's Range overloads.
        /// </summary>
        private static Point64 RandomPointIn(Rect64 r, DeterministicRandom rng)
        {
            return new Point64(rng.Range(r.left, r.right), rng.Range(r.top, r.bottom));
        }

        private static readonly string[] NameStems =
{
    "Нов",
    "Верх",
    "Красн",
    "Бел",
    "Зелен",
    "Стар",
    "Горн",
    "Речн",
    "Камен",
    "Лесн",
    "Озёрн",
    "Сосн",
    "Светл",
    "Тих",
    "Волж",
    "Дубр",
    "Берез",
    "Ясн",
    "Золот",
    "Серебр",
    "Мурав",
    "Соколь",
    "Ветр",
    "Рябин"
};

        private static readonly string[] NameSuffixes =
        {
    "оград",
    "ово",
    "ино",
    "ск",
    "горск",
    "поль",
    "бург",
    "еево",
    "ичи",
    "инск",
    "ожск",
    "ань"
        };

        /// <summary>
        /// Joins a random stem and suffix, redrawing until HashSet.Add accepts a name not used
        /// before. There are 24 × 12 = 288 combinations for all names of one attempt.
        /// </summary>
        private static string UniqueName(DeterministicRandom rng, HashSet<string> used)
        {
            string name;
            do
            {
                string stem=NameStems[rng.Range(0, NameStems.Length)];
                string suffix=NameSuffixes[rng.Range(0,NameSuffixes.Length)];
                name=stem+suffix;
            }
            while(!used.Add(name));
            return name;
        }

        // --- terrain / rivers / lakes: independent smooth noisy blobs, zoned ---

        private static WorldMap GenerateTerrain(Rect64 bounds, Paths64 land, ulong attemptSeed)
        {
            DeterministicRandom rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 4UL, 0UL));
            Rect64 lb = Clipper.GetBounds(land);

            Paths64 ridge = new Paths64();
            List<Path64> ridgeLines = new List<Path64>();
            int ridgeCount = (int)rng.Range(2, 4);
            for (int m = 0; m < ridgeCount; m++)
            {
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    Point64 start = RandomPointIn(lb, rng);
                    double angle = rng.Range(0, 2 * Math.PI);
                    double length = Units.KmToCm(rng.Range(150, 400));
                    Point64 end = new Point64(start.X + (long)(Math.Cos(angle) * length), start.Y + (long)(Math.Sin(angle) * length));
                    // A ridge needs both ends on land; after 200 failed tries that ridge is
                    // skipped.
                    if (!Geo.Contains(land, start) || !Geo.Contains(land, end)) continue;
                    Path64 ridgeLine = new Path64(); ridgeLine.Add(start); ridgeLine.Add(end);
                    Path64 wiggled = Geo.Displace(ridgeLine, 0.12, Units.KmToCm(5), rng);
                    ridgeLines.Add(wiggled);
                    ridge.AddRange(Geo.BufferPolyline(wiggled, Units.KmToCm(rng.Range(15, 30))));
                    break;
                }
            }
            Paths64 mountains = Clipper.Intersect(Clipper.Union(ridge, FillRule.NonZero), land, FillRule.NonZero);

            Paths64 forest = new Paths64();
            int forestBlobCount = (int)rng.Range(6, 11);
            for (int m = 0; m < forestBlobCount; m++)
                forest.AddRange(Blob(land, lb, rng, 20, 60));
            forest = Clipper.Intersect(Clipper.Union(forest, FillRule.NonZero), land, FillRule.NonZero);

            Paths64 swamp = new Paths64();
            int swampBlobCount = (int)rng.Range(2, 5);
            for (int m = 0; m < swampBlobCount; m++)
                swamp.AddRange(Blob(land, lb, rng, 10, 30));
            swamp = Clipper.Intersect(Clipper.Union(swamp, FillRule.NonZero), land, FillRule.NonZero);

            Paths64 water = new Paths64();
            List<Path64> lines = new List<Path64>();
            int riverCount = (int)rng.Range(4, 7);
            for (int m = 0; m < riverCount; m++)
            {
                Point64 seed;
                bool found = false;
                for (int attempt = 0; attempt < 200 && !found; attempt++)
                {
                    // 60% of river sources are ridge vertices when ridges exist, so rivers tend to
                    // start in the mountains.
                    if (ridgeLines.Count > 0 && rng.NextDouble() < 0.6)
                    {
                        Path64 spine = ridgeLines[(int)rng.Range(0, ridgeLines.Count)];
                        seed = spine[(int)rng.Range(0, spine.Count)];
                    }
                    else seed = RandomPointIn(lb, rng);
                    if (!Geo.Contains(land, seed)) continue;
                    // Only the outer coast ring land[0] is searched here, so classic rivers always
                    // run to the sea.
                    Point64 coast = NearestCoastPoint(land[0], seed);
                    if (Geo.Distance(coast, seed) < Units.KmToCm(30)) continue;
                    Path64 line = new Path64(); line.Add(seed); line.Add(coast);
                    Path64 wiggled = Geo.Displace(line, 0.15, Units.KmToCm(2), rng);
                    lines.Add(wiggled);
                    water.AddRange(Geo.BufferPolyline(wiggled, 25_000));
                    found = true;
                }
            }
            water = Clipper.Intersect(Clipper.Union(water, FillRule.NonZero), land, FillRule.NonZero);

            List<TerrainZone> zones = new List<TerrainZone>();
            Paths64 claimed = new Paths64();
            TerrainType[] precedence = TerrainRules.Precedence;
            // raws[i] pairs with precedence[i], so water overrides mountains, which override
            // swamp, which overrides forest wherever shapes overlap.
            Paths64[] raws = { water, mountains, swamp, forest };
            for (int i = 0; i < precedence.Length; i++)
            {
                Paths64 raw = claimed.Count == 0 ? raws[i] : Clipper.Difference(raws[i], claimed, FillRule.NonZero);
                if (raw.Count > 0) zones.Add(new TerrainZone(precedence[i], raw));
                claimed = Clipper.Union(claimed, raws[i], FillRule.NonZero);
            }
            return new WorldMap(bounds, land, zones, lines, null, null, null, false);
        }

        // A roughly blob-shaped lobe intersected with land, generated independently from everything else.
        private static Paths64 Blob(Paths64 land, Rect64 landBounds, DeterministicRandom rng, double minRadiusKm, double maxRadiusKm)
        {
            Point64 center;
            do { center = RandomPointIn(landBounds, rng); } while (!Geo.Contains(land, center));
            double radius = Units.KmToCm(rng.Range(minRadiusKm, maxRadiusKm));
            var ovalPts = new List<Point64>();
            for (int i = 0; i < 14; i++)
            {
                double angle = 2 * Math.PI * i / 14;
                double r = radius * (1 + rng.Range(-0.2, 0.2));
                ovalPts.Add(new Point64(center.X + (long)Math.Round(Math.Cos(angle) * r), center.Y + (long)Math.Round(Math.Sin(angle) * r)));
            }
            Path64 oval = DisplaceClosed(ovalPts, 0.2, (long)(radius / 8), rng);
            Paths64 subject = new Paths64(); subject.Add(oval);
            return LargestPiece(subject);
        }

        /// <summary>
        /// Returns the vertex of a single ring nearest to from; points along edges are not
        /// considered.
        /// </summary>
        private static Point64 NearestCoastPoint(Path64 coast, Point64 from)
        {
            Point64 best = coast[0];
            double bestD = double.MaxValue;
            foreach (Point64 p in coast)
            {
                double d = Geo.Dist2(p, from);
                if (d < bestD) { bestD = d; best = p; }
            }
            return best;
        }
    }
}
