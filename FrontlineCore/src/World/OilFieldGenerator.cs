using Clipper2Lib;
using Frontline.Core.Geometry;
using System.Collections.Generic;

namespace Frontline.Core.World
{
    /// <summary>
    /// Нефтяные месторождения: случайные точки суши вне рек, не ближе 50 км друг к другу.
    /// Мощность 300–1500 т/сутки: НПЗ перерабатывает до 1500, так что одно богатое
    /// месторождение кормит целый завод.
    /// </summary>
    public static class OilFieldGenerator
    {
        private const double MinSpacingKm = 50.0;

        /// <summary>До <paramref name="count"/> месторождений; поток 8 seed'а попытки.</summary>
        public static List<OilField> Generate(WorldMap map, ulong attemptSeed, int count)
        {
            var rng = new DeterministicRandom(DeterministicRandom.Combine(attemptSeed, 8, 0));
            Rect64 lb = Clipper.GetBounds(map.Land);
            double minCm = Units.KmToCm(MinSpacingKm);
            var fields = new List<OilField>();
            // Tries are bounded, so a small landmass may hold fewer fields than asked.
            for (int attempt = 0; attempt < count * 200 && fields.Count < count; attempt++)
            {
                var p = new Point64(rng.Range(lb.left, lb.right), rng.Range(lb.top, lb.bottom));
                // Drawn before any test, so every try takes the same share of the stream.
                double capacity = 10 * rng.Range(30, 151);
                if (!map.IsLand(p) || map.TerrainAt(p) == TerrainType.River) continue;
                bool far = true;
                foreach (var f in fields)
                    if (Geo.Dist2(f.Position, p) < minCm * minCm) { far = false; break; }
                if (!far) continue;
                fields.Add(new OilField { Id = fields.Count, Position = p, CapacityTonsPerDay = capacity });
            }
            return fields;
        }
    }
}
