/*
 * Holds world-generation parameters as mutable public fields with defaults, such as seed 1 and a
 * 1500 by 1000 km map.
 */
namespace Frontline.Core.World {
public sealed class WorldGenSettings {
    public ulong Seed = 1;
    public long WidthKm = 1500;
    public long HeightKm = 1000;
    public long ChunkSizeKm = 25;
    public int Countries = 4;
    public int Lakes = 1;
    public int Mountains = 1;
    public bool Rich;
    public MapShape Shape;
    public MapClimate Climate;
}
}
