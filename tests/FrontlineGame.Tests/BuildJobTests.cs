/*
 * Drives construction and the economy through the player's input, on a fixed seed with the player
 * as country 2. The tests place a factory from the dock and let it finish, try a placement the
 * rules refuse, upgrade a city and demolish and repair a bridge from the info panel, and set
 * taxes, army funding and a loan in the budget window. Spot searches for a point where CanPlace
 * gives the wanted result, and Show centres the camera on it and turns it into the pixel string
 * the commands take. Each test then compares the simulation's money and objects, and the screen
 * text, before and after.
 */
using System;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>Construction, the info panel's actions and the budget, driven by the player's input.</summary>
    public class BuildJobTests
    {
        const ulong Seed = 177;
        const int Country = 2;

        /// <summary>Centres the camera on a map point 100 km high and gives the point's screen pixel, as the player's commands write it.</summary>
        static string Show(Point64 p)
        {
            CameraController cam = UnityEngine.Object.FindFirstObjectByType<CameraController>();
            cam.SetView(MapCoords.ToUnity(p), 100f);
            // Two frames pass so WorldToScreen uses the new view.
            Session.Run("frames 2");
            Vector3 at = cam.WorldToScreen(MapCoords.ToUnity3(p));
            // Rounded to whole pixels with invariant formatting.
            return FormattableString.Invariant($"{at.x:0} {at.y:0}");
        }

        /// <summary>A point within 30 km of one of the player's cities where placing the type gives the wanted result.</summary>
        static Point64 Spot(Simulation sim, CountryId me, BuildingType type, PlacementResult wanted)
        {
            // Scans a 31 × 31 grid in 2 km steps, from −30 to +30 km on each axis, around each
            // city the player controls, and returns the first match; at 100,000 units per km, dx =
            // −30 gives an offset of −3,000,000.
            foreach (City c in sim.World.Cities.Where(c => sim.ControllerOf(c) == me))
                for (int dx = -30; dx <= 30; dx += 2)
                    for (int dy = -30; dy <= 30; dy += 2)
                    {
                        var p = new Point64(c.Position.X + dx * 100_000L, c.Position.Y + dy * 100_000L);
                        if (sim.CanPlace(me, type, p) == wanted) return p;
                    }
            // Fails the test when no point near any controlled city gives the wanted result.
            throw new InvalidOperationException("no spot");
        }

        [Fact]
        public void AFactoryPickedFromTheDockIsPlacedByMouseAndBuilt()
        {
            GameController game = Session.NewGame(Seed, Country);
            Simulation sim = game.Sim;
            var me = new CountryId(game.PlayerCountry);
            Point64 spot = Spot(sim, me, BuildingType.Factory, PlacementResult.Ok);
            string at = Show(spot);
            // The cost is read at the same spot before placing, so the drop in money can be
            // checked exactly.
            double money = sim.Economy(me).Money, cost = sim.PlacementCost(me, BuildingType.Factory, spot);

            Session.Run("click Завод", "mouse " + at, "frames 2");
            Assert.Contains("Завод (60 млн): Можно строить", Session.Screen());
            Session.Run("lclick " + at, "frames 20");
            // Exactly one unfinished building of the player's must exist after the click: the new
            // factory.
            Building built = sim.Buildings.Single(b => b.Owner == me && !b.Completed);
            Assert.Equal(BuildingType.Factory, built.Type);
            // The factory must stand within 1 km (100,000 units) of the chosen point.
            Assert.InRange(Geo.Distance(built.Position, spot), 0, 100_000);
            // Money must fall by exactly the quoted cost, to six decimal places.
            Assert.Equal(money - cost, sim.Economy(me).Money, 6);
            string screen = Session.Screen();
            Assert.Contains("<color=#FFB547>+1</color>", screen);
            Assert.Contains("Строится 0 %", screen);
            Assert.DoesNotContain("Можно строить", screen);

            // Steps at most ten days of ticks (10 × 240 = 2400), stopping early once the factory
            // completes.
            for (int i = 0; i < 10 * 240 && !built.Completed; i++) sim.Step();
            Session.Run("frames 20");
            Assert.True(built.Completed);
            Assert.Contains("Работает", Session.Screen());

            // B folds the dock down to its tabs: the cards are no longer shown.
            Session.Run("key b", "frames 30");
            Assert.DoesNotContain("10 д", Session.Screen());
        }

        [Fact]
        public void ABuildingWhereTheRulesRefuseShowsTheReasonAndIsNotPlaced()
        {
            GameController game = Session.NewGame(Seed, Country);
            Simulation sim = game.Sim;
            var me = new CountryId(game.PlayerCountry);
            // Here Spot looks for a point the rules refuse as too close.
            Point64 spot = Spot(sim, me, BuildingType.Factory, PlacementResult.TooClose);
            string at = Show(spot);
            int count = sim.Buildings.Count;
            double money = sim.Economy(me).Money;

            Session.Run("click Завод", "mouse " + at, "frames 2", "lclick " + at, "frames 2");
            // Neither a building is added nor money taken.
            Assert.Equal(count, sim.Buildings.Count);
            Assert.Equal(money, sim.Economy(me).Money);
            Assert.Contains("Завод (60 млн): Слишком близко к другой постройке (5 км)", Session.Screen());
            // A right-click cancels the placement, and its refusal text goes with it.
            Session.Run("rclick " + at, "frames 2");
            Assert.DoesNotContain("Слишком близко", Session.Screen());
        }

        [Fact]
        public void TheInfoPanelUpgradesACityAndDemolishesAndRepairsABridge()
        {
            GameController game = Session.NewGame(Seed, Country);
            Simulation sim = game.Sim;
            var me = new CountryId(game.PlayerCountry);
            // A level-1 city of the player's with no unit within 3 km (300,000 units), keeping
            // units away from the click point.
            City city = sim.World.Cities.First(c => sim.ControllerOf(c) == me && c.Level == 1
                && sim.Units.All(u => Geo.Distance(u.Position, c.Position) > 300_000));
            double money = sim.Economy(me).Money;

            Session.Run("lclick " + Show(city.Position));
            Assert.Contains("Улучшить до ур. 2 — 100 млн, 20 дн.", Session.Screen());
            Session.Run("click Улучшить до ур. 2", "frames 20");
            Assert.Equal(2, sim.UpgradeOf(city.Id).TargetLevel);
            // Money falls by exactly CityUpgradeCost(2).
            Assert.Equal(money - EconomyRules.CityUpgradeCost(2), sim.Economy(me).Money, 6);
            Assert.Contains("Улучшение до ур. 2", Session.Screen());

            // The first bridge on ground the player controls.
            Bridge bridge = sim.World.Map.Bridges.First(b => sim.World.Control.OwnerAt(b.Position) == me);
            Session.Run("lclick " + Show(bridge.Position), "click Взорвать мост", "frames 20");
            Assert.False(sim.BridgeIntact(bridge.Id));
            Assert.Contains("Восстановить — 20 млн, 5 дн.", Session.Screen());
            money = sim.Economy(me).Money;
            Session.Run("click Восстановить", "frames 20");
            Assert.NotNull(sim.RepairOf(bridge.Id));
            // The repair takes exactly 20 from the treasury, the 20 million the panel quoted.
            Assert.Equal(money - 20, sim.Economy(me).Money, 6);
            Assert.Contains("Ремонт 0 %", Session.Screen());
        }

        [Fact]
        public void TheBudgetWindowSetsTaxesAndFundingAndBorrowsAndRepays()
        {
            GameController game = Session.NewGame(Seed, Country);
            CountryEconomy eco = game.Sim.Economy(new CountryId(game.PlayerCountry));
            Session.Run("frames 2");
            string[] screen = Session.Screen().Split('\n');
            // The treasury cell's text is the first line after TopBarCanvas that ends in " млн";
            // clicking that text opens the budget window.
            string treasury = screen.SkipWhile(l => l != "TopBarCanvas").First(l => l.EndsWith(" млн")).Trim();
            double money = eco.Money;

            // These clicks set tax level 1, army funding 1 and a 50 loan, as the asserts below
            // read them back.
            Session.Run("click " + treasury, "click Высокие", "click Усиленное", "click Взять 50 млн");
            Assert.Equal(1, eco.TaxLevel);
            Assert.Equal(1, eco.ArmyFunding);
            Assert.Equal(50, eco.Debt);
            // The borrowed 50 is added to the treasury.
            Assert.Equal(money + 50, eco.Money, 6);
            string shown = Session.Screen();
            Assert.Contains("доход с городов +30 % · прирост резервов −20 %", shown);
            Assert.Contains("содержание +50 % · скорость пополнения +50 %", shown);
            Assert.Contains("50 млн из ", shown);

            Session.Run("click Вернуть 50 млн");
            Assert.Equal(0, eco.Debt);
            // Repaying brings money back exactly to where it started.
            Assert.Equal(money, eco.Money, 6);
            Assert.Contains("0 млн из ", Session.Screen());

            Session.Run("click Низкие", "click Урезанное");
            // The low settings are stored as −1.
            Assert.Equal(-1, eco.TaxLevel);
            Assert.Equal(-1, eco.ArmyFunding);
            shown = Session.Screen();
            Assert.Contains("доход с городов −25 % · прирост резервов +15 %", shown);
            Assert.Contains("содержание −40 % · скорость пополнения −50 %", shown);
        }
    }
}
