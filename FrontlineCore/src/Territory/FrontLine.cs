using Clipper2Lib;
using Frontline.Core.World;

namespace Frontline.Core.Territory
{
    /// <summary>A front-line polyline between the territory of two countries.</summary>
    public struct FrontLine
    {
        public CountryId Owner;
        public CountryId Other;
        /// <summary>
        /// The line is kept in integer centimetres, like all other Core geometry.
        /// </summary>
        public Path64 Line;
    }
}
