/*
 * Builds a one-country world by hand, a rectangle of land cut by one river with one road bridging
 * it, and checks that demolishing the bridge takes away the only crossing from move orders while
 * moves on the unit's own bank still succeed.
 */
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Core.Territory;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Core.Tests;

public class NavGridTests
{
    static readonly CountryId Home = new(0);

    // 100 × 60 km of one country's land. A river runs its full height at x = 30 km, and the one
    // road crosses it on bridge 0.
    static Simulation RiverCountry()
    {
        // Bounds are in centimetres through Units.KmToCm; the land is the whole rectangle.
        var bounds = new Rect64(0, 0, Units.KmToCm(100), Units.KmToCm(60));
        var land = new Paths64 { bounds.AsPath() };
        // The river runs from y = −5 to 65 km, past both map edges, so there is no way around its
        // ends.
        var river = new Path64 { Units.PointKm(30, -5), Units.PointKm(30, 65) };
        var road = new Road { Id = 0, Name = "М-1", Class = RoadClass.Highway,
            Line = new Path64 { Units.PointKm(15, 30), Units.PointKm(85, 30) } };
        var map = new WorldMap(bounds, land, new List<TerrainZone>(), new List<Path64> { river },
            new List<Road> { road });
        var cities = new List<City>
        {
            new() { Id = new CityId(0), Name = "A", Founder = Home, Position = Units.PointKm(15, 30), IsCapital = true },
        };
        var countries = new List<Country> { new() { Id = Home, Name = "Home", Capital = new CityId(0) } };
        var layer = new TerritoryLayer(bounds, Units.KmToCm(25), land);
        layer.SetOwner(Home, land);
        return new Simulation(new World.World(map, countries, cities, layer));
    }

    [Fact]
    public void DemolishedBridge_ClosesTheRiverToMoves()
    {
        var sim = RiverCountry();
        var u = sim.SpawnUnit(Home, Units.PointKm(20, 40), "1");
        // Before demolition the order to x = 45 km, across the river, is accepted.
        Assert.True(sim.OrderMove(u.Id, Units.PointKm(45, 40), false));
        Assert.True(sim.DemolishBridge(Home, 0));
        // The same order is refused once the bridge is down.
        Assert.False(sim.OrderMove(u.Id, Units.PointKm(45, 40), false));
        Assert.True(sim.OrderMove(u.Id, Units.PointKm(20, 10), false));   // this bank stays open
    }
}
