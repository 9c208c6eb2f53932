/*
 * Bundles a map with its countries, cities and two territory layers. The constructor stores the
 * given lists and sovereignty layer as they are passed, and builds the control layer from that
 * sovereignty layer.
 */
using System.Collections.Generic;
using Frontline.Core.Territory;

namespace Frontline.Core.World {
public sealed class World {
    public WorldMap Map { get; }
    public IReadOnlyList<Country> Countries { get; }
    public IReadOnlyList<City> Cities { get; }
    public TerritoryLayer Sovereignty { get; }
    public TerritoryLayer Control { get; }

    public World(WorldMap map, IReadOnlyList<Country> countries, IReadOnlyList<City> cities, TerritoryLayer sovereignty) {
        Map = map;
        Countries = countries;
        Cities = cities;
        Sovereignty = sovereignty;
        // Control starts as a copy of sovereignty.
        Control = sovereignty.Clone();
    }
}
}
