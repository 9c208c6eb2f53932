/*
 * Creating the initial rulers hands the seed to Simulation.EnsureRealms and does nothing else.
 */
namespace Frontline.Core.Sim {
    public static class RulerSetup {
        public static void CreateInitialRulers(Simulation sim, ulong seed) {
            sim.EnsureRealms(seed);
        }
    }
}
