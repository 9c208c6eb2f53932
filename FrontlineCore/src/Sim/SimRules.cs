using System;

namespace Frontline.Core.Sim
{
    /// All simulation constants in one place — balance by edit.
    public static class SimRules
    {
        public const int TickMinutes = 6;
        /// <summary>
        /// 60 / 6 = 10 ticks an hour, which gives 240 a day. This has to agree with
        /// RealmRules.TicksPerDay.
        /// </summary>
        public const int TicksPerHour = 10; // 240 ticks per day
        /// <summary>
        /// 6 / 60 = 0.1 hours per tick; the per-hour rates below are scaled by this value.
        /// </summary>
        public const double HoursPerTick = TickMinutes / 60.0;
        public static readonly DateTime StartDate = new DateTime(2030, 1, 1);
        public const double MaxStrength = 10000;
        /// <summary>
        /// A division holds at most 10000 strength. It counts as destroyed once it falls under 500,
        /// which is 5% of full strength.
        /// </summary>
        public const double DestroyedBelowStrength = 500;

        public const double BaseSpeedKmH = 2.0;
        public const double ZocRadiusKm = 10;     // a division's grip on enemy territory
        public const double ContactDistanceKm = 15;
        /// <summary>
        /// Lets two divisions count as in contact at up to 15.5 km apart.
        /// </summary>
        public const double ContactToleranceKm = 0.5; // float rounding in accumulated paths
        public const double CaptureStepKm = 0.5;  // walk-in capture resolution along a move
        public const double RoadSpeedFactor = 1.5;
        public const double RoadSnapKm = 0.5;     // what counts as "on the road"
        /// <summary>
        /// Rail moves 8 × 2 = 16 km/h and road moves 3 km/h, but only within 0.5 km of the line.
        /// </summary>
        public const double RailSpeedFactor = 8.0;
        public const double RailSnapKm = 0.5;
        public const double RailSupplyKm = 50;
        public const double RailSupplySeedKm = 10;
        public const double BridgeRepairMoney = 20;
        public const double BridgeRepairDays = 5;
        public const double BridgeBlockKm = 1;
        /// <summary>
        /// A fraction of organisation: a division below 25% falls back 30 km.
        /// </summary>
        public const double RetreatBelowOrg = 0.25;
        public const double RetreatDistanceKm = 30;
        public const double OrgRecoveryPerHour = 0.04;
        public const double EntrenchMaxHours = 24;

        public const double DamageK = 0.004;
        public const double OrgLossK = 0.08;

        public const double SupplyRangeKm = 100;
        public const double SupplyChangePerHour = 0.05;
        /// <summary>
        /// At 0.1 h per tick this is 5 strength points per tick. A full 10000-strength division
        /// drops below 500 after 190 hours.
        /// </summary>
        public const double AttritionPerHour = 50;  // strength points per hour at supply zero

        /// <summary>
        /// One square kilometre.
        /// </summary>
        public const double SliverAreaM2 = 1e6;

        public const double NavCellKm = 5;
        public const double RiverCrossingCost = 2;

        public const double FormationSpacingKm = 15;
    }
}
