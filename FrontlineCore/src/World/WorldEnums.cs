/*
 * Declares world-map value sets: bridge and city kinds, road classes, terrain types, and map
 * climate and shape settings.
 */
namespace Frontline.Core.World
{
    public enum BridgeKind
    {
        Road,
        Rail
    }

    public enum CityKind
    {
        Town,
        Port,
        Industrial,
        Agrarian,
        Mining,
        Fortress
    }

    public enum MapClimate
    {
        Contrast,
        Temperate,
        Cold,
        Arid
    }

    public enum MapShape
    {
        Continent,
        Bays,
        Pangaea
    }

    public enum RoadClass
    {
        Highway,
        Regional
    }

    public enum TerrainType
    {
        Plains,
        Forest,
        Marsh,
        Mountains,
        /// <summary>
        /// River is a terrain type here, alongside nine other terrain types.
        /// </summary>
        River,
        Hills,
        Taiga,
        Tundra,
        Steppe,
        Desert
    }
}
