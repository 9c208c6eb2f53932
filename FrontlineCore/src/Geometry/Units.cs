using System;
using Clipper2Lib;

namespace Frontline.Core.Geometry
{
    /// <summary>
    /// The canonical unit system. All core state is integer centimetres; conversions
    /// to metres and kilometres happen only at the presentation and network
    /// boundaries.
    /// </summary>
    public static class Units
    {
        public const long CmPerMeter = 100L;
        public const long CmPerKm = 100_000L;

        // Conversions into centimetres round to the nearest centimetre. Sub-centimetre
        // rounding error at the boundary (e.g. a scenario authored in metres) is intended.
        public static long MetersToCm(double meters) => (long)Math.Round(meters * CmPerMeter);

        /// <summary>
        /// For example, 1.234567 km gives 123,456.7 cm, which rounds to 123,457 cm.
        /// </summary>
        public static long KmToCm(double km) => (long)Math.Round(km * CmPerKm);

        public static double CmToMeters(double cm) => cm / CmPerMeter;

        public static double CmToKm(double cm) => cm / CmPerKm;

        /// <summary>Areas: cm^2 / 10,000 = m^2.</summary>
        public static double SqCmToSqM(double sqCm) => sqCm / 10_000.0;

        /// <summary>Point in centimetres from kilometre coordinates (world scenarios).</summary>
        public static Point64 PointKm(double xKm, double yKm) => new(KmToCm(xKm), KmToCm(yKm));
    }
}
