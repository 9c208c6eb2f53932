/*
 * Checks, on a fresh game built from a world the shared SmallWorld fixture hands out through
 * Fresh, the simulation members the game layer reads: the tick-driven calendar, expiry of pending
 * proposals, treaty district actions, wealth ranking and the intrigue funding and
 * counter-intelligence levels. Each test builds its own Simulation through NewGame and moves time
 * only through Run, which calls Step once per tick.
 */
using System.Linq;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Core.Tests;

/// The core members the game layer reads: the calendar, proposal expiry, treaty districts,
/// wealth rank and the intrigue levels.
public class CoreForGameTests : IClassFixture<SmallWorld>
{
    /// <summary>
    /// Country 0 is the player's, because NewGame passes PlayerCountry = 0; Other is country 1.
    /// </summary>
    static readonly CountryId Player = new(0), Other = new(1);
    readonly SmallWorld _worlds;

    public CoreForGameTests(SmallWorld worlds) => _worlds = worlds;

    Simulation NewGame() => GameSetup.Create(_worlds.Fresh(), SmallWorld.Seed, new NewGameOptions { PlayerCountry = 0 });

    static void Run(Simulation sim, long ticks)
    {
        for (long i = 0; i < ticks; i++) sim.Step();
    }

    [Fact]
    public void Date_StartsOnTheStartDateAndAdvancesADayEvery240Ticks()
    {
        var sim = NewGame();
        // The date is the start date plus six minutes per tick, so 240 ticks make one day (240 × 6
        // = 1440 minutes), whatever tick a new game begins on.
        Assert.Equal(SimRules.StartDate.AddMinutes(sim.Tick * 6), sim.Date);
        var before = sim.Date;
        Run(sim, 240);
        Assert.Equal(before.AddDays(1), sim.Date);
    }

    [Fact]
    public void ProposalToThePlayer_ExpiresAfterProposalExpiryTicks()
    {
        var sim = NewGame();
        // Other's offer to the player is left pending rather than answered at once, so it stays in
        // the proposal list for the expiry checks.
        Assert.Equal(PactAnswer.Pending, sim.ProposeNonAggression(Other, Player));
        var offer = Assert.Single(sim.Proposals, p => p.Kind == ProposalKind.NonAggression && p.To == Player);
        // The expiry tick is the tick the offer was made on plus ProposalExpiryTicks.
        Assert.Equal(sim.Tick + Simulation.ProposalExpiryTicks, offer.ExpiresTick);
        // One tick short of expiry the offer must still be listed.
        Run(sim, Simulation.ProposalExpiryTicks - 1);
        Assert.Contains(sim.Proposals, p => p.Id == offer.Id);
        // Expiry is checked on the hourly pass (10 ticks), so the offer is gone within the next hour.
        Run(sim, 11);
        Assert.DoesNotContain(sim.Proposals, p => p.Id == offer.Id);
    }

    [Fact]
    public void SetDistrictTransfer_HandsTheDistrictOverAndBack()
    {
        var sim = NewGame();
        sim.DeclareWar(Other, Player);
        Run(sim, 240);
        // After a day of war a StatusQuo treaty is drafted; it must list at least one district for
        // the toggles below.
        var treaty = sim.NewTreaty(Other, Player, TreatyPreset.StatusQuo);
        Assert.NotEmpty(treaty.Districts);
        // Toggling district 0 off gives Return, not some neutral action.
        sim.SetDistrictTransfer(treaty, 0, true);
        Assert.Equal(DistrictAction.Transfer, treaty.Districts[0].Action);
        sim.SetDistrictTransfer(treaty, 0, false);
        Assert.Equal(DistrictAction.Return, treaty.Districts[0].Action);
    }

    [Fact]
    public void TradeRank_PutsTheRichestFirst()
    {
        var sim = NewGame();
        // Other gets 1000 more than the richest country, so its rank, counted from 1, is first;
        // then Player is made richer still and Other drops to 2.
        sim.Economy(Other).Money = sim.World.Countries.Max(c => sim.Economy(c.Id).Money) + 1000;
        Assert.Equal(1, sim.TradeRank(Player, Other));
        sim.Economy(Player).Money = sim.Economy(Other).Money + 1;
        Assert.Equal(2, sim.TradeRank(Player, Other));
    }

    [Fact]
    public void SpyFundingAndCounterIntel_ChangeGrowthOddsAndUpkeep()
    {
        var sim = NewGame();
        // The funding levels are passed as their int values; Lavish must grow the network faster
        // than Modest.
        Assert.True(sim.NetworkGrowth(Player, Other, (int)SpyFunding.Lavish) > sim.NetworkGrowth(Player, Other, (int)SpyFunding.Modest));

        double odds = sim.SchemeChance(Player, Other, SchemeKind.StealFunds);
        // Strong counter-intelligence in the target must lower the odds of stealing funds from it.
        sim.SetCounterIntel(Other, (int)CounterIntel.Strong);
        Assert.Equal((int)CounterIntel.Strong, sim.CounterIntel(Other));
        Assert.True(sim.SchemeChance(Player, Other, SchemeKind.StealFunds) < odds);

        double upkeep = sim.IntrigueUpkeep(Player);
        sim.SetSpyFunding(Player, Other, (int)SpyFunding.Lavish);
        // Upkeep must rise by exactly the Lavish entry of FundingPerDay, compared to six decimal
        // places to absorb floating-point error.
        Assert.Equal(upkeep + IntrigueRules.FundingPerDay[(int)SpyFunding.Lavish], sim.IntrigueUpkeep(Player), 6);
    }
}
