/*
 * Holds the state of one air wing: owner, type, aircraft count as a double, home airfield id,
 * current mission with its center point and target, and the tick of its next sortie. Setters are
 * internal, so only this assembly can change them.
 */
using Clipper2Lib;
using Frontline.Core.World;
namespace Frontline.Core.Sim {
    public sealed class AirWing {
        public int Id { get; internal set; }
        public CountryId Owner { get; internal set; }
        public WingType Type { get; internal set; }
        public double Aircraft { get; internal set; }
        public int AirfieldId { get; internal set; }
        public AirMission Mission { get; internal set; }
        public Point64 MissionCenter { get; internal set; }
        public StrikeTarget MissionTarget { get; internal set; }
        public long NextSortieTick { get; internal set; }
    }
}
