using System;
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    public static class EconomySetup
    {
        // §11/§13 — the start: initial stock, a little money and people, a base and two factories.
        public static void CreateInitialEconomy(Simulation sim)
        {
            foreach (Country country in sim.World.Countries)
            {
                CountryEconomy e = sim.Economy(country.Id);
                e.Money = EconomyRules.StartMoney;
                e.Manpower = EconomyRules.StartManpower;
                // Fixed at 14 entries; ArmyRules.StartStock must have at least that many.
                for (int i = 0; i < 14; i++) e.Stock[i] = ArmyRules.StartStock[i];

                // The base in the capital, then two factories: at the largest of the other cities, else at the capital.
                City capital = null;
                var others = new List<City>();
                foreach (City c in sim.World.Cities)
                {
                    // Cities are assigned by their founder, not by their current owner.
                    if (c.Founder != country.Id) continue;
                    if (c.Id == country.Capital) capital = c;
                    else others.Add(c);
                }
                // A country whose capital is not among the cities it founded gets no base and no
                // factories.
                if (capital != null)
                {
                    // Largest level first, then lowest id, so the choice of factory cities is
                    // deterministic.
                    others.Sort((a, b) => { int cmp = b.Level.CompareTo(a.Level); return cmp != 0 ? cmp : a.Id.Value.CompareTo(b.Id.Value); });
                    Place(sim, country.Id, BuildingType.Base, capital.Position, 15);
                    for (int k = 0; k < 2; k++)
                    {
                        // With fewer than two other cities, the remaining factories go around the
                        // capital.
                        City spot = k < others.Count ? others[k] : capital;
                        Place(sim, country.Id, BuildingType.Factory, spot.Position, 25);
                    }
                }
            }
            // Rates are recomputed once, after all countries are stocked.
            sim.RefreshEconomyRates();
        }

        // A building on the first free spot in rings around the centre.
        private static void Place(Simulation sim, CountryId country, BuildingType type, Point64 centre, double maxKm)
        {
            // Rings from 6 km outward in 3 km steps, with 16 spots each. With a maxKm of 15 that
            // is 6, 9, 12 and 15 km, or 64 tries. The building is silently skipped if all of them
            // fail.
            for (double km = 6.0; km <= maxKm; km += 3.0)
                for (int k = 0; k < 16; k++)
                {
                    double ang = (k * Math.PI * 2.0) / 16;
                    double r = km * 100_000;
                    var p = new Point64(centre.X + (long)Math.Round(Math.Cos(ang) * r),
                                        centre.Y + (long)Math.Round(Math.Sin(ang) * r));
                    if (sim.PlaceFreeBuilding(country, type, p) != null) return;
                }
        }
    }
}
