/*
 * Summarizes one connected power component: generation, demand, a ratio value, and counts of
 * cities and plants.
 */
namespace Frontline.Core.Sim {
    public sealed class PowerComponentInfo {
        public double Generation { get; internal set; }
        public double Demand { get; internal set; }
        public double Ratio { get; internal set; }
        public int Cities { get; internal set; }
        public int Plants { get; internal set; }
    }
}
