/*
 * Groups fixed tuning values for power generation and demand, refineries, power lines, repair
 * rate, starting fuel and sampling distance. All are constants or a static table, so they hold no
 * per-game state and every simulation shares them.
 */
namespace Frontline.Core.Sim {
    public static class InfraRules {
        public const double PlantMegawatts = 600d;
        public const double CityMegawattsPerLevel = 50d;
        public const double FactoryMegawatts = 100d;
        public const double RefineryMegawatts = 150d;
        public const double RadarMegawatts = 20d;
        public const double AirfieldMegawatts = 50d;
        public const double RefineryCityRadiusKm = 50d;
        public const double RefineryTonsPerDay = 1500d;
        public const double RefineryYield = 0.9;
        public const double LineCostPerKm = 0.3;
        public const double LineReachKm = 150d;
        public const double ConsumerCityKm = 100d;
        public const double WellFieldKm = 5d;
        public const double RepairPerDay = 0.05;
        public const double StartFuel = 20000d;
        public const double SampleKm = 5d;
        /// <summary>
        /// Seven rates read by position, so valid indexes are 0 to 6; an index outside that range
        /// throws.
        /// </summary>
        public static readonly double[] FuelPerHour = new double[] { 0.1, 2d, 3d, 0.5, 0.5, 0.5, 0.3 };
    }
}
