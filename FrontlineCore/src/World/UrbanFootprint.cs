/*
 * Builds a city's built-up outline as the union of irregular polygons: a core blob of radius 2 +
 * 1.5·level km at the city position, plus 2·level smaller blobs around it, clipped to land when
 * land is given. The random numbers come from DeterministicRandom, keyed by seed, city Id + 1000
 * and stream 11, so the same inputs always give the same outline as long as the order of draws
 * stays the same. ShaderParameters keys a separate generator with Id + 2000 and stream 12, so its
 * draws never shift the outline's.
 */
using Clipper2Lib;
using Frontline.Core.Geometry;
using System;

namespace Frontline.Core.World
{
    /// <summary>
    /// Силуэт города из <c>design/archery.md</c> §4: овал ядра и пригородные пятна,
    /// объединённые через Clipper2. Детерминирован по seed + идентификатору города
    /// (поток 11). Точки строятся от <see cref="City.Position"/>.
    /// </summary>
    public static class UrbanFootprint
    {
        public static Paths64 Build(City city, int level, ulong seed)
        {
            return Build(city, level, seed, null);
        }

        /// <summary>С обрезкой по суше, если она задана.</summary>
        public static Paths64 Build(City city, int level, ulong seed, Paths64 land)
        {
            var rng = new DeterministicRandom(
                DeterministicRandom.Combine(seed, (ulong)city.Id.Value + 1000, 11ul));
            // Радиус ядра растёт с уровнем; вокруг — 2·уровень пригородных пятен.
            double major = 2.0 + 1.5 * level;
            var parts = new Paths64();
            parts.AddRange(Blob(city.Position, major, rng));
            for (int i = 0; i < 2 * level; i++)
            {
                // The three draws per satellite come before that satellite's own Blob draws;
                // reordering them changes every shape after them.
                double angle = rng.Range(0, 2 * Math.PI);
                double dist = major * rng.Range(0.9, 1.7);
                double radius = major * rng.Range(0.25, 0.5);
                var centre = new Point64(
                    city.Position.X + (long)(Math.Cos(angle) * dist * Units.CmPerKm),
                    city.Position.Y + (long)(Math.Sin(angle) * dist * Units.CmPerKm));
                parts.AddRange(Blob(centre, radius, rng));
            }
            var union = Clipper.Union(parts, FillRule.NonZero);
            // Intersecting with land can leave a smaller outline, or an empty one for a city off
            // the coast.
            return land != null ? Clipper.Intersect(union, land, FillRule.NonZero) : union;
        }

        /// <summary>Два параметра шейдера (archery.md §7.1), выводятся из seed и id города.</summary>
        public static void ShaderParameters(City city, ulong seed, out float rotation, out float variation)
        {
            var rng = new DeterministicRandom(
                DeterministicRandom.Combine(seed, (ulong)city.Id.Value + 2000, 12ul));
            rotation = (float)rng.Range(0, Math.PI / 2);
            variation = (float)rng.NextDouble();
        }

        private static Paths64 Blob(Point64 centre, double radiusKm, DeterministicRandom rng)
        {
            // The 18 vertices are evenly spaced from a random start angle, and each vertex radius
            // varies by up to 18% either way.
            const int N = 18;
            var pts = new Path64();
            double phase = rng.Range(0, 2 * Math.PI);
            for (int i = 0; i < N; i++)
            {
                double a = phase + 2 * Math.PI * i / N;
                double rKm = radiusKm * rng.Range(0.82, 1.18);
                double r = rKm * Units.CmPerKm;
                pts.Add(new Point64(
                    centre.X + (long)Math.Round(Math.Cos(a) * r),
                    centre.Y + (long)Math.Round(Math.Sin(a) * r)));
            }
            // Кольцо нормализуется объединением.
            var subject = new Paths64 { pts };
            return Clipper.Union(subject, FillRule.NonZero);
        }
    }
}
