/*
 * Runs the world generator on small maps and checks what the rest of the core relies on. Each
 * world must have the requested number of countries, each with a capital it founded, owns and
 * links by rail; roads and railways must start and end at cities; oil fields must lie on land with
 * positive capacity; and bridges must lie both on their line's segment and on a river. It also
 * checks that one seed gives one world and that a map too small for its countries throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Core.Tests;

public class WorldTests
{
    // Small maps keep each world well under a second.
    private static WorldGenSettings Small(ulong seed, bool rich, int countries = 4,
        MapShape shape = MapShape.Continent, MapClimate climate = MapClimate.Contrast) =>
        new WorldGenSettings
        {
            Seed = seed, WidthKm = 600, HeightKm = 450, Rich = rich, Countries = countries,
            Shape = shape, Climate = climate
        };

    [Fact]
    public void EveryShapeAndClimate_GivesAskedCountriesWithCapitals_JoinedByRoadsAndRails_OilOnLand_BridgesOnRivers()
    {
        var cases = new List<(WorldGenSettings Settings, int Countries)>();
        int k = 0;
        foreach (MapShape shape in Enum.GetValues<MapShape>())
            foreach (MapClimate climate in Enum.GetValues<MapClimate>())
            {
                // Country counts cycle 2, 3, 4 over the shape and climate pairs in enum order: k =
                // 0, 1, 2 ask for 2, 3 and 4 countries, and k = 3 starts again at 2.
                int n = 2 + k++ % 3;
                cases.Add((Small(3, true, n, shape, climate), n));
            }
        // The classic path always makes four countries.
        cases.Add((Small(3, false, 2), 4));

        int railBridges = 0;
        foreach (var (settings, n) in cases)
        {
            var world = WorldGenerator.Generate(settings);
            var map = world.Map;
            string label = settings.Rich + " " + settings.Shape + " " + settings.Climate;
            Assert.True(n == world.Countries.Count, label);

            // Keyed by exact position so road ends can be matched to cities; ToDictionary also
            // fails the test if two cities share a position.
            var cityAt = world.Cities.ToDictionary(c => c.Position);
            foreach (var country in world.Countries)
            {
                City capital = world.Cities[country.Capital.Value];
                Assert.True(capital.IsCapital && capital.Founder == country.Id, label);
                // The capital's own position must lie in its country's sovereign territory.
                Assert.Equal(country.Id, world.Sovereignty.OwnerAt(capital.Position));
                Assert.True(map.Railways.Any(r => r.A == capital.Id || r.B == capital.Id), label + ": capital without rail");
            }

            Assert.NotEmpty(map.Roads);
            foreach (var road in map.Roads)
            {
                // Both ends of each road must be city positions exactly.
                Assert.True(cityAt.ContainsKey(road.Line[0]) && cityAt.ContainsKey(road.Line[road.Line.Count - 1]), label);
            }
            Assert.NotEmpty(map.Railways);
            foreach (var rail in map.Railways)
            {
                Assert.NotEqual(rail.A, rail.B);
                // A railway's first and last points must equal the positions of its cities A and
                // B.
                Assert.Equal(world.Cities[rail.A.Value].Position, rail.Line[0]);
                Assert.Equal(world.Cities[rail.B.Value].Position, rail.Line[rail.Line.Count - 1]);
            }

            Assert.NotEmpty(map.OilFields);
            Assert.All(map.OilFields, f => Assert.True(map.IsLand(f.Position) && f.CapacityTonsPerDay > 0, label));

            // RoadIndex over the river lines serves as a point-on-line test, with 0.0001 as its
            // tolerance.
            var rivers = new RoadIndex(map.RiverLines);
            foreach (var bridge in map.Bridges)
            {
                Path64 line = bridge.Kind == BridgeKind.Road
                    ? map.Roads.Single(r => r.Id == bridge.LineId).Line
                    : map.Railways.Single(r => r.Id == bridge.LineId).Line;
                // The bridge's segment runs from point SegmentIndex to SegmentIndex + 1 of its
                // road or railway; the bridge point must lie both on it and on a river.
                var segment = new Path64 { line[bridge.SegmentIndex], line[bridge.SegmentIndex + 1] };
                Assert.True(new RoadIndex(new[] { segment }).IsOnRoad(bridge.Position, 0.0001), label);
                Assert.True(rivers.IsOnRoad(bridge.Position, 0.0001), label + ": bridge off river");
                if (bridge.Kind == BridgeKind.Rail) railBridges++;
            }
        }
        // Rail bridges are counted over all cases together, so at least one world must carry a
        // railway across a river.
        Assert.True(railBridges > 0);
    }

    [Fact]
    public void SameSeed_GivesSameWorld_OtherSeedAnother()
    {
        // Joins city, road, railway, oil and bridge details, in generation order, into one string,
        // so any change in names, positions or order shows.
        string Fingerprint(World.World w) => string.Join(";",
            w.Cities.Select(c => c.Name + c.Position + c.Kind)
                .Concat(w.Map.Roads.Select(r => r.Name + string.Join(",", r.Line)))
                .Concat(w.Map.Railways.Select(r => r.Name + r.A + r.B + string.Join(",", r.Line)))
                .Concat(w.Map.OilFields.Select(f => f.Position + " " + f.CapacityTonsPerDay))
                .Concat(w.Map.Bridges.Select(b => b.Kind + " " + b.Position)));

        var settings = Small(11, true, 3, MapShape.Bays, MapClimate.Cold);
        string first = Fingerprint(WorldGenerator.Generate(settings));
        Assert.Equal(first, Fingerprint(WorldGenerator.Generate(settings)));
        // Only the seed changes between the second and third worlds.
        settings.Seed = 12;
        Assert.NotEqual(first, Fingerprint(WorldGenerator.Generate(settings)));
    }

    [Fact]
    public void MapTooSmallForCountries_ThrowsInvalidOperationException()
    {
        // 100 km squares leave no room for four countries of four cities 61 km apart.
        foreach (bool rich in new[] { true, false })
        {
            var settings = new WorldGenSettings { Seed = 5, WidthKm = 100, HeightKm = 100, Rich = rich };
            Assert.Throws<InvalidOperationException>(() => WorldGenerator.Generate(settings));
        }
    }
}
