/*
 * Seeds the opening diplomatic state in stages, each drawing from its own deterministic generator
 * derived from the seed, so one stage's draws don't depend on how many the others took. It first
 * gives every pair a random base relation. Then, if the world has cities, it sets a
 * geography-weighted attitude for each pair and forces at least one deep enmity. Last, it deals
 * personalities and marks one realm as the warlord.
 */
using System;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    public static class DiplomacySetup
    {
        // Computes the starting relations and distributes
        // personalities (one country is a 'warlord').
        public static void CreateInitialRelations(Simulation sim, ulong seed)
        {
            var rnd = new DeterministicRandom(DeterministicRandom.Combine(seed, 8, 0));
            int n = sim.World.Countries.Count;

            // First — everyone in all directions, without accounting for geography.
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    double t = rnd.NextDouble();
                    // Math.Round(-20 + 50t) gives whole numbers from -20 to 30.
                    sim.Diplomacy.SetRelation(new CountryId(i), new CountryId(j), Math.Round(-20 + 50 * t));
                }

            // Then from proximity: close neighbours are wary of each other.
            if (sim.World.Cities.Count == 0) return;
            var rnd2 = new DeterministicRandom(DeterministicRandom.Combine(seed, 9, 0));
            double minDist = double.MaxValue;
            int ai = 0, aj = 1;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    City ci = sim.GetCity(sim.World.Countries[i].Capital);
                    City cj = sim.GetCity(sim.World.Countries[j].Capital);
                    // Dividing by 100000 gives kilometres; a missing capital counts as 1000 km,
                    // beyond any proximity penalty.
                    double d = (ci != null && cj != null) ? Geo.Distance(ci.Position, cj.Position) / 100000.0 : 1000;
                    double t = rnd2.NextDouble();
                    // Pairs closer than 600 km lose up to 25 points: t = 0.5 at 300 km gives -70 +
                    // 55 - 12.5 = -27.5, which rounds to -28 and is then clamped to -70..40.
                    double rel = Math.Round(-70 + 110 * t - Math.Max(0, 600 - d) / 600.0 * 25);
                    sim.SetAttitude(new CountryId(i), new CountryId(j), Math.Max(-70, Math.Min(40, rel)));
                    if (d < minDist) { minDist = d; ai = i; aj = j; }
                }

            // When there are no hostiles at all — guarantee at least one enmity.
            bool any = false;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    if (sim.Attitude(new CountryId(i), new CountryId(j)) <= -50) any = true;
            // When no pair reached -50, the closest capital pair found above is made hostile
            // instead.
            if (!any && n > 1)
                sim.SetAttitude(new CountryId(ai), new CountryId(aj), -60);

            // And personalities.
            var rnd3 = new DeterministicRandom(DeterministicRandom.Combine(seed, 10, 0));
            int warlord = 0;
            double minAttitude = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                sim.SetPersonality(new CountryId(i), rnd3.NextDouble() < 0.5 ? 1 : 0);
                for (int j = 0; j < n; j++)
                    if (i != j && sim.Attitude(new CountryId(i), new CountryId(j)) < minAttitude)
                    {
                        minAttitude = sim.Attitude(new CountryId(i), new CountryId(j));
                        // The realm with the lowest attitude towards any other becomes the
                        // warlord; the strict < keeps the first such realm on ties, and its 0/1
                        // personality is then overwritten by 2.
                        warlord = i;
                    }
            }
            sim.SetPersonality(new CountryId(warlord), 2);
        }
    }
}
