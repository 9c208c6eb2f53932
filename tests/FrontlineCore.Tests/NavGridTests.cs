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
    static readonly CountryId West = new(0), East = new(1);

    // 100 × 50 km of land under 10 km of sea: West holds x < 60 km, East the rest. A river runs
    // the full height at x = 30 km, and the one road between the capitals crosses it on bridge 0.
    static Simulation TwoCountries()
    {
        var bounds = new Rect64(0, 0, Units.KmToCm(100), Units.KmToCm(60));
        var land = new Paths64 { new Rect64(0, 0, Units.KmToCm(100), Units.KmToCm(50)).AsPath() };
        var river = new Path64 { Units.PointKm(30, -5), Units.PointKm(30, 55) };
        var road = new Road { Id = 0, Name = "М-1", Class = RoadClass.Highway,
            Line = new Path64 { Units.PointKm(15, 25), Units.PointKm(85, 25) } };
        var map = new WorldMap(bounds, land, new List<TerrainZone>(), new List<Path64> { river },
            new List<Road> { road });
        var cities = new List<City>
        {
            new() { Id = new CityId(0), Name = "A", Founder = West, Position = Units.PointKm(15, 25), IsCapital = true },
            new() { Id = new CityId(1), Name = "B", Founder = East, Position = Units.PointKm(85, 25), IsCapital = true },
        };
        var countries = new List<Country>
        {
            new() { Id = West, Name = "West", Capital = new CityId(0) },
            new() { Id = East, Name = "East", Capital = new CityId(1) },
        };
        var layer = new TerritoryLayer(bounds, Units.KmToCm(25), land);
        layer.SetOwner(West, new Paths64 { new Rect64(0, 0, Units.KmToCm(60), Units.KmToCm(60)).AsPath() });
        layer.SetOwner(East, new Paths64 { new Rect64(Units.KmToCm(60), 0, Units.KmToCm(100), Units.KmToCm(60)).AsPath() });
        return new Simulation(new World.World(map, countries, cities, layer));
    }

    [Fact]
    public void DemolishedBridge_ClosesTheRiverToMoves()
    {
        var sim = TwoCountries();
        var u = sim.SpawnUnit(West, Units.PointKm(20, 40), "1");
        Assert.True(sim.OrderMove(u.Id, Units.PointKm(45, 40), false));
        Assert.True(sim.DemolishBridge(West, 0));
        Assert.False(sim.OrderMove(u.Id, Units.PointKm(45, 40), false));
        Assert.True(sim.OrderMove(u.Id, Units.PointKm(20, 10), false));   // this bank stays open
    }

    [Fact]
    public void Moves_EnterForeignGroundOnlyAtWar_AndNeverWater()
    {
        var sim = TwoCountries();
        var u = sim.SpawnUnit(West, Units.PointKm(40, 30), "1");
        Assert.False(sim.OrderMove(u.Id, Units.PointKm(80, 20), false));
        Assert.False(sim.OrderMove(u.Id, Units.PointKm(50, 55), false));   // the sea
        sim.DeclareWar(West, East);
        Assert.True(sim.OrderMove(u.Id, Units.PointKm(80, 20), false));
        Assert.Equal(Units.PointKm(80, 20), u.Path[^1]);
    }
}
