/*
 * Holds tuning constants for computer-controlled countries as const fields. Their values are built
 * into each calling site when it is compiled, so a change takes effect only where callers are
 * rebuilt.
 */
namespace Frontline.Core.Sim
{
    /// <summary>Tuning constants for computer-controlled countries.</summary>
    public static class AiRules
    {
        public const double MoneyReserve = 50.0;
        public const int MaxBuildsPerDay = 2;
        public const int GraceDays = 90;
        public const double WarRelation = -40.0;
        public const double WarPowerRatio = 1.25;
        public const double WarChancePerDay = 0.03;
        public const double HostileRelation = -30.0;
        public const double AllyRelation = 40.0;
        /// <summary>
        /// These distances are in kilometres, while core state is in centimetres: Units.KmToCm
        /// turns 40.0 into 4,000,000.
        /// </summary>
        public const double SectorSpacingKm = 40.0;
        public const double SectorRadiusKm = 40.0;
        public const double LocalRadiusKm = 30.0;
        public const double OffenceRatio = 1.8;
        public const double CancelRatio = 1.0;
        public const double HoldBackKm = 12.0;
        public const int MaxOrdersPerPass = 20;
        public const int MilitaryPassHours = 6;
        public const double PowerTarget = 1.2;
    }
}
