/*
 * Tracks repair of one power line by id: the repairing country and a progress value.
 */
using Frontline.Core.World;
namespace Frontline.Core.Sim {
    public sealed class PowerLineRepair {
        public int LineId { get; internal set; }
        public CountryId Owner { get; internal set; }
        public double Progress { get; internal set; }
    }
}
