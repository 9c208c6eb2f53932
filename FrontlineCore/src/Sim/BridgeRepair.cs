/*
 * Tracks repair of one bridge by id: the country doing the work and a progress value.
 */
using Frontline.Core.World;
namespace Frontline.Core.Sim {
    public sealed class BridgeRepair {
        public int BridgeId { get; internal set; }
        public CountryId Owner { get; internal set; }
        public double Progress { get; internal set; }
    }
}
