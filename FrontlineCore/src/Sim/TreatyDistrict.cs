/*
 * Holds one district in a treaty: occupier, sovereign, area, city value, the city it contains and
 * the action to take on it. The default action is Return.
 */
using Clipper2Lib;
using Frontline.Core.Save;
using Frontline.Core.World;
namespace Frontline.Core.Sim {
    public sealed class TreatyDistrict {
        public int Index;
        public CountryId Occupier;
        public CountryId Sovereign;
        public bool Aggregated;
        public bool ContainsCity;
        public double AreaKm2;
        public double CityValue;
        public Paths64 Area;
        [SaveSince(3)]
        public bool Unoccupied;
        public TreatyDistrict Clone() {
            // MemberwiseClone makes a shallow copy, so the clone and the original share the same
            // Area paths object.
            return (TreatyDistrict)MemberwiseClone();
        }
        public CityId City = CityId.None;
        public DistrictAction Action = DistrictAction.Return;
    }
}
