using System;
using System.Globalization;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Game.Tests
{
    /// <summary>The country window, the court's diplomacy page, the proposals tray and the trade window, run from the player.</summary>
    public class DiplomacyJobTests
    {
        static string Name(GameController game, int country) => game.Sim.World.Countries[country].Name;

        [Fact]
        public void CountryWindowCourtAndTrayCarryTheActionsIntoTheSimulation()
        {
            GameController game = Session.NewGame(14711, 0);
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0), friend = new CountryId(1), foe = new CountryId(3);

            // A month on, the neighbour's own offer of a trade agreement waits in the tray and is accepted
            // there. The frames let the panels come up again after the menu that the load brought closed.
            while (sim.Tick < 32 * RealmRules.TicksPerDay) sim.Step();
            Session.Run("frames 10");
            Assert.Contains("Торговое соглашение", Session.Screen());
            Session.Run("click Принять");
            Assert.True(sim.HasTradeAgreement(me, friend));
            Assert.DoesNotContain(sim.Proposals, p => p.To == me);

            // War from the country window.
            Session.Run("click " + Name(game, foe.Value), "click Объявить войну");
            Assert.Equal(PairStatus.War, sim.Diplomacy.Status(me, foe));
            Assert.Contains("Война объявлена", Session.Screen());

            // A pact offered from the court's diplomacy page, reached through the country window.
            Session.Run("click " + Name(game, friend.Value), "click Дипломатия и договоры", "click Предложить");
            Assert.True(sim.Tick < sim.Diplomacy.NonAggressionUntil(me, friend));
            Assert.Contains("Они согласились", Session.Screen());

            // A demand they refuse: the refusal is shown, and the notice names them as the ones who refuse.
            Session.Run("click Потребовать");
            Assert.True(sim.HasClaim(me, friend));
            Assert.Contains("Они отказались", Session.Screen());
            Assert.Contains(Name(game, friend.Value) + " отказывается платить дань: " + Name(game, me.Value), Session.Screen());

            // A guarantee given from the same page stands until it is withdrawn there.
            Session.Run("click Дать");
            Assert.True(sim.Guarantees(me, friend));
            Session.Run("click Отозвать");
            Assert.False(sim.Guarantees(me, friend));
        }

        [Fact]
        public void TradeWindowSellsAndBuysFuel()
        {
            GameController game = Session.NewGame(14711, 0);
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0), partner = new CountryId(1);
            double fuel = sim.Economy(me).Fuel, money = sim.Economy(me).Money;
            double sale = sim.TradePrice(partner, me, TradeGood.Fuel), cost = sim.TradePrice(me, partner, TradeGood.Fuel);

            // The fuel cell of the top bar opens the window; the first row is the partner's.
            Session.Run("frames 10", "lclick 917 1054", "click Топливо", "click Продать");
            Assert.Equal(fuel - 1000, sim.Economy(me).Fuel, 6);
            Assert.Equal(money + sale, sim.Economy(me).Money, 6);
            string shown = Math.Round(fuel - 1000).ToString("N0", new NumberFormatInfo { NumberGroupSeparator = " " });
            Assert.Contains("у нас " + shown + " т", Session.Screen());

            Session.Run("click Купить");
            Assert.Equal(fuel, sim.Economy(me).Fuel, 6);
            Assert.Equal(money + sale - cost, sim.Economy(me).Money, 6);
        }
    }
}
