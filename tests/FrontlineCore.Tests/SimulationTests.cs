/*
 * These tests check the simulation core through its public API on one small generated world.
 * SmallWorld is an xUnit class fixture: it generates the world once from seed 7, and Fresh hands
 * each game its own copy. Every test starts from NewGame, which builds a Simulation on such a copy
 * with country 0 as the human player. The tests then give orders, advance ticks with Run and check
 * state and drained events. Neighbour, the country whose capital is closest to the player's,
 * serves as enemy, trade partner, rival or ally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Xunit;

namespace Frontline.Core.Tests;

/// One small generated world for the whole class; every test plays on its own copy.
public sealed class SmallWorld
{
    /// <summary>
    /// The same seed drives world generation and GameSetup.Create in NewGame, so every game in the
    /// class starts from identical state.
    /// </summary>
    public const ulong Seed = 7;
    /// <summary>
    /// This world is built once per fixture and never handed to a game; tests only ever get copies
    /// made by Fresh.
    /// </summary>
    readonly World.World _world = WorldGenerator.Generate(new WorldGenSettings { Seed = Seed, WidthKm = 600, HeightKm = 400 });

    /// A copy of the world that a game may change (territory, cities, names) without touching the others.
    public World.World Fresh()
    {
        // Countries and cities are rebuilt field by field as new objects, so one game's renames,
        // capital changes or population losses stay out of the shared world. Sovereignty is
        // cloned, and the map is passed without copying here.
        var countries = new List<Country>();
        foreach (var c in _world.Countries)
            countries.Add(new Country { Id = c.Id, Name = c.Name, R = c.R, G = c.G, B = c.B, Capital = c.Capital });
        var cities = new List<City>();
        foreach (var c in _world.Cities)
            cities.Add(new City { Id = c.Id, Name = c.Name, Founder = c.Founder, Position = c.Position, IsCapital = c.IsCapital,
                Level = c.Level, Kind = c.Kind, PopulationLoss = c.PopulationLoss });
        return new World.World(_world.Map, countries, cities, _world.Sovereignty.Clone());
    }
}

/// <summary>
/// xUnit creates one SmallWorld and passes it to the constructor for every test in this class.
/// </summary>
public class SimulationTests : IClassFixture<SmallWorld>
{
    static readonly CountryId Player = new(0);
    readonly SmallWorld _worlds;

    public SimulationTests(SmallWorld worlds) => _worlds = worlds;

    /// <summary>
    /// Each call gives an independent game with the same seed, so two calls with the same orders
    /// can be compared. PlayerCountry 0 matches the Player field.
    /// </summary>
    Simulation NewGame() => GameSetup.Create(_worlds.Fresh(), SmallWorld.Seed, new NewGameOptions { PlayerCountry = 0 });

    /// <summary>
    /// Steps the simulation the given number of ticks. When a list is given, events are drained
    /// after every step and appended in order. Without a list, nothing is drained.
    /// </summary>
    static void Run(Simulation sim, long ticks, List<SimEvent> events = null)
    {
        for (long i = 0; i < ticks; i++)
        {
            sim.Step();
            if (events != null) events.AddRange(sim.DrainEvents());
        }
    }

    /// <summary>
    /// Resolves the country's capital city id through GetCity and returns its position, in the
    /// map's centimetre units.
    /// </summary>
    static Point64 Capital(Simulation sim, CountryId c) => sim.GetCity(sim.World.Countries[c.Value].Capital).Position;

    /// The country whose capital lies nearest to the player's.
    static CountryId Neighbour(Simulation sim)
    {
        var best = CountryId.None;
        double bestD = double.MaxValue;
        for (int i = 1; i < sim.World.Countries.Count; i++)
        {
            double d = Geo.Distance(Capital(sim, Player), Capital(sim, new CountryId(i)));
            if (d < bestD) { bestD = d; best = new CountryId(i); }
        }
        return best;
    }

    /// <summary>
    /// Keeps the order of sim.Units, so index 0 is the player's first listed unit.
    /// </summary>
    static List<Unit> UnitsOf(Simulation sim, CountryId c)
    {
        var list = new List<Unit>();
        foreach (var u in sim.Units) if (u.Owner == c) list.Add(u);
        return list;
    }

    [Fact]
    public void NewGame_GivesEveryCountryArmiesEconomyAndRuler()
    {
        var sim = NewGame();
        // The seed-7, 600×400 km world is expected to yield exactly four countries.
        Assert.Equal(4, sim.World.Countries.Count);
        for (int i = 0; i < sim.World.Countries.Count; i++)
        {
            var c = new CountryId(i);
            Assert.True(sim.UnitCount(c) > 0);
            Assert.True(sim.Economy(c).Money > 0);
            Assert.True(sim.Economy(c).MoneyPerDay > 0);
            var ruler = sim.Person(sim.RealmOf(c).Ruler);
            Assert.NotNull(ruler);
            Assert.True(ruler.Alive);
            // Only the player's country 0 is human; the others must be computer-run.
            Assert.Equal(i == 0, sim.IsHuman(c));
        }
    }

    [Fact]
    public void Steps_AdvanceTheDateAndRunTheDailyEconomy()
    {
        var sim = NewGame();
        double money = sim.Economy(Player).Money;
        // One day's worth of ticks; the next assertion requires this to be 240 steps.
        Run(sim, RealmRules.TicksPerDay);
        Assert.Equal(240, sim.Tick);
        Assert.Equal(new DateTime(2030, 1, 2), SimRules.StartDate.AddMinutes(sim.Tick * SimRules.TickMinutes));
        // Only a change in money is checked, in either direction, as proof the daily economy ran.
        Assert.NotEqual(money, sim.Economy(Player).Money);
    }

    [Fact]
    public void MoveOrder_TakesUnitAlongItsPath_AndRefusesBlockedTargets()
    {
        var sim = NewGame();
        var unit = UnitsOf(sim, Player)[0];
        var target = Capital(sim, Player);
        double before = Geo.Distance(unit.Position, target);
        Assert.True(sim.OrderMove(unit.Id, target, false));
        Assert.NotEmpty(unit.Path);
        Run(sim, 100);
        // After 100 ticks the unit must be more than 10 km nearer its target; CmPerKm converts
        // because positions are in centimetres.
        Assert.True(Geo.Distance(unit.Position, target) < before - 10 * Units.CmPerKm);

        var b = sim.World.Map.Bounds;
        // A point 1000 units in from the top-left corner of the map bounds, confirmed as sea by
        // the next assertion.
        var sea = new Point64(b.left + 1000, b.top + 1000);
        Assert.False(sim.World.Map.IsLand(sea));
        Assert.False(sim.OrderMove(unit.Id, sea, false));
        // A country at peace may not march into a neighbour's land.
        Assert.False(sim.OrderMove(unit.Id, Capital(sim, Neighbour(sim)), false));
    }

    [Fact]
    public void DeclaredWar_LeadsToFightingAndFrontChanges()
    {
        var sim = NewGame();
        var enemy = Neighbour(sim);
        Assert.Equal(DeclareWarResult.Ok, sim.DeclareWar(Player, enemy));
        Assert.True(sim.Diplomacy.AtWar(Player, enemy));
        double area = sim.World.Control.Area(Player);
        var ids = new List<UnitId>();
        foreach (var u in UnitsOf(sim, Player)) ids.Add(u.Id);
        // The whole army is sent at the enemy capital, which the declared war now allows them to
        // enter.
        sim.OrderMoveGroup(ids, Capital(sim, enemy), false);
        var events = new List<SimEvent>();
        Run(sim, 5 * RealmRules.TicksPerDay, events);
        Assert.Contains(events, e => e.Type == SimEventType.WarDeclared);
        Assert.Contains(events, e => e.Type == SimEventType.BattleStarted);
        // Only a change in the player's controlled area is required, not gain or loss.
        Assert.NotEqual(area, sim.World.Control.Area(Player));
    }

    [Fact]
    public void PeaceTreaty_EndsTheWar()
    {
        var sim = NewGame();
        var enemy = Neighbour(sim);
        // The enemy declares, and its peace offer goes to the human player, so it waits as
        // Pending.
        sim.DeclareWar(enemy, Player);
        Run(sim, RealmRules.TicksPerDay);
        var treaty = sim.NewTreaty(enemy, Player, TreatyPreset.StatusQuo);
        Assert.Equal(ProposeResult.Pending, sim.ProposePeace(treaty));
        var offer = Assert.Single(sim.Proposals, p => p.Kind == ProposalKind.Peace && p.To == Player);
        // Accepting the pending offer must put the pair back at peace.
        Assert.True(sim.AnswerProposal(offer.Id, true));
        Assert.Equal(PairStatus.Peace, sim.Diplomacy.Status(Player, enemy));
    }

    [Fact]
    public void DiplomaticProposal_IsAnsweredByAiAndByThePlayer()
    {
        var sim = NewGame();
        var other = Neighbour(sim);
        // The computer answers at once: the country that likes the player least refuses.
        var cold = other;
        // Among the computer countries, picks the one with the lowest relation to the player.
        // Strict < keeps the neighbour on ties.
        for (int i = 1; i < sim.World.Countries.Count; i++)
            if (sim.Diplomacy.Relation(Player, new CountryId(i)) < sim.Diplomacy.Relation(Player, cold)) cold = new CountryId(i);
        Assert.Equal(AllianceAnswer.LowRelations, sim.ProposeAlliance(Player, cold));
        Assert.False(sim.Diplomacy.Allied(Player, cold));
        // An offer to the player waits for the player's answer.
        Assert.Equal(AllianceAnswer.Pending, sim.ProposeAlliance(other, Player));
        var offer = Assert.Single(sim.Proposals, p => p.Kind == ProposalKind.Alliance);
        Assert.True(sim.AnswerProposal(offer.Id, true));
        Assert.True(sim.Diplomacy.Allied(Player, other));
        // Answering removes the proposal from the list.
        Assert.Empty(sim.Proposals);
    }

    [Fact]
    public void Trade_MovesGoodsAndMoney()
    {
        var sim = NewGame();
        var seller = Neighbour(sim);
        var buyer = sim.Economy(Player);
        var sell = sim.Economy(seller);
        double money = buyer.Money, sellerMoney = sell.Money, fuel = buyer.Fuel, sellerFuel = sell.Fuel;
        // Two lots, so each side's fuel moves by exactly 2 × LotTons.
        Assert.Equal(TradeResult.Ok, sim.Trade(Player, seller, TradeGood.Fuel, 2));
        Assert.Equal(fuel + 2 * TradeRules.LotTons, buyer.Fuel);
        Assert.Equal(sellerFuel - 2 * TradeRules.LotTons, sell.Fuel);
        Assert.True(buyer.Money < money);
        // The buyer pays what the seller receives, compared to six decimals.
        Assert.Equal(money - buyer.Money, sell.Money - sellerMoney, 6);
        // The computer keeps a reserve back from sale.
        Assert.Equal(TradeResult.NoStock, sim.Trade(Player, seller, TradeGood.Fuel, 100));
    }

    [Fact]
    public void Building_IsPlacedAndBuilt_AndRefusedWithItsReason()
    {
        var sim = NewGame();
        var capital = Capital(sim, Player);
        Building placed = null;
        // Searches outward from the capital along the four axes at 8, 10, … 40 km and takes the
        // first spot CanPlace allows. The break leaves the direction loop, and the outer loop
        // stops because placed is set.
        for (int k = 8; placed == null && k <= 40; k += 2)
            foreach (var (dx, dy) in new[] { (1, 0), (0, 1), (-1, 0), (0, -1) })
            {
                var p = new Point64(capital.X + dx * k * Units.CmPerKm, capital.Y + dy * k * Units.CmPerKm);
                if (sim.CanPlace(Player, BuildingType.Radar, p) != PlacementResult.Ok) continue;
                double money = sim.Economy(Player).Money;
                placed = sim.PlaceBuilding(Player, BuildingType.Radar, p);
                Assert.True(sim.Economy(Player).Money < money);
                break;
            }
        Assert.NotNull(placed);
        Assert.False(placed.Completed);
        // The unfinished radar itself makes its own position too close for another one.
        Assert.Equal(PlacementResult.TooClose, sim.CanPlace(Player, BuildingType.Radar, placed.Position));
        Assert.Null(sim.PlaceBuilding(Player, BuildingType.Radar, placed.Position));
        Assert.Equal(PlacementResult.NotOwnTerritory, sim.CanPlace(Player, BuildingType.Radar, Capital(sim, Neighbour(sim))));
        var events = new List<SimEvent>();
        // Thirty days of ticks must be enough to finish the radar and emit its completion event.
        Run(sim, 30 * RealmRules.TicksPerDay, events);
        Assert.True(placed.Completed);
        Assert.Contains(events, e => e.Type == SimEventType.BuildingCompleted && e.Building == placed.Id);
    }

    [Fact]
    public void QueuedDivision_ComesOutAfterTraining()
    {
        var sim = NewGame();
        int units = sim.UnitCount(Player);
        double manpower = sim.Economy(Player).Manpower;
        var template = sim.Templates(Player)[0];
        Assert.Equal(QueueResult.Ok, sim.QueueDivision(Player, template.Id));
        Assert.Equal(1, sim.Economy(Player).QueuedDivisions);
        // Manpower must fall by at least the template's men, with up to one day's manpower gain
        // allowed.
        Assert.True(sim.Economy(Player).Manpower <= manpower - template.Stats.Men + sim.Economy(Player).ManpowerPerDay);
        var events = new List<SimEvent>();
        // Runs exactly the training time; exactly one DivisionProduced event is then expected for
        // the player.
        Run(sim, ArmyRules.DivisionTrainingDays * RealmRules.TicksPerDay, events);
        var produced = Assert.Single(events, e => e.Type == SimEventType.DivisionProduced && e.A == Player);
        Assert.Equal(units + 1, sim.UnitCount(Player));
        Assert.Same(template, sim.GetUnit(produced.U).Template);
        Assert.Equal(0, sim.Economy(Player).QueuedDivisions);
    }

    [Fact]
    public void BomberWing_FromNewProduction_StrikesItsTarget()
    {
        var sim = NewGame();
        var enemy = Neighbour(sim);
        var econ = sim.Economy(Player);
        // All production shares are cleared first, so the full 100 goes to bombers.
        for (int i = 0; i < ArmyRules.EquipmentCount; i++) sim.SetProductionShare(Player, (EquipmentType)i, 0);
        sim.SetProductionShare(Player, EquipmentType.Bomber, 100);
        int bomberStock = (int)AviationRules.Equipment(WingType.Bomber);
        // Advances day by day, up to 20 days, until bomber stock holds a full wing.
        for (int day = 0; day < 20 && econ.Stock[bomberStock] < AviationRules.WingSize; day++) Run(sim, RealmRules.TicksPerDay);
        Assert.True(econ.Stock[bomberStock] >= AviationRules.WingSize);

        Building airfield = null, target = null;
        // Keeps the last player airfield and the last enemy refinery in building order.
        foreach (var b in sim.Buildings)
        {
            if (b.Owner == Player && b.Type == BuildingType.Airfield) airfield = b;
            if (b.Owner == enemy && b.Type == BuildingType.Refinery) target = b;
        }
        Assert.Equal(AviationResult.Ok, sim.CreateAirWing(Player, WingType.Bomber, airfield.Id.Value, out var wing));
        var strike = new StrikeTarget(StrikeTargetKind.Building, target.Id.Value);
        // A strike mission on the enemy is refused while the two countries are at peace.
        Assert.Equal(AviationResult.NotAtWar, sim.SetAirMission(Player, wing.Id, strike));
        sim.DeclareWar(Player, enemy);
        Assert.Equal(AviationResult.Ok, sim.SetAirMission(Player, wing.Id, strike));
        var events = new List<SimEvent>();
        Run(sim, 2 * SimRules.TicksPerHour, events);
        // Expects a player StrikeHit event with Count 3 within two hours, and damage to the
        // refinery.
        Assert.Contains(events, e => e.Type == SimEventType.StrikeHit && e.A == Player && e.Count == 3);
        Assert.True(target.Health < 1);
    }

    [Fact]
    public void AirDefence_FiresAtItsHourlyRate_HoweverManySalvosComeAtOnce()
    {
        var sim = NewGame();
        var enemy = Neighbour(sim);
        // A short-range SAM site (6 shots an hour) 2 km from a division with an anti-air battalion
        // (2 an hour), under a fighter wing's patrol (4 an hour).
        var division = UnitsOf(sim, Player).Find(u => u.Template.Stats.Count[(int)BattalionType.AirDefense] == 1);
        var at = new Point64(division.Position.X + 2 * Units.CmPerKm, division.Position.Y);
        Assert.Equal(PlacementResult.Ok, sim.CanPlace(Player, BuildingType.SamShort, at));
        var site = sim.PlaceBuilding(Player, BuildingType.SamShort, at);
        // Fighter stock is set straight to one wing size instead of being produced.
        sim.Economy(Player).Stock[(int)AviationRules.Equipment(WingType.Fighter)] = AviationRules.WingSize;
        var airfield = sim.Buildings.First(b => b.Owner == Player && b.Type == BuildingType.Airfield);
        Assert.Equal(AviationResult.Ok, sim.CreateAirWing(Player, WingType.Fighter, airfield.Id.Value, out var wing));
        var patrol = new Point64(division.Position.X, division.Position.Y + 5 * Units.CmPerKm);
        Assert.Equal(AviationResult.Ok, sim.SetAirMission(Player, wing.Id, AirMission.Patrol, patrol));
        while (!site.Completed) Run(sim, RealmRules.TicksPerDay);

        // Forty one-drone salvos, every other one at the site and the rest at the division.
        sim.DeclareWar(enemy, Player);
        // Forty drones in stock, one for each of the forty launches below.
        sim.Economy(enemy).Stock[(int)EquipmentType.StrikeDrone] = 40;
        for (int i = 0; i < 40; i++)
            Assert.Equal(LaunchResult.Ok, sim.LaunchStrike(enemy, StrikeWeapon.Drone, 1, i % 2 == 0
                ? new StrikeTarget(StrikeTargetKind.Building, site.Id.Value) : new StrikeTarget(StrikeTargetKind.Unit, division.Id.Value)));
        long start = sim.Tick;
        int siteShots = 0, divisionShots = 0, wingShots = 0;
        // Steps until every salvo has finished.
        while (sim.Salvos.Any(s => !s.Finished))
        {
            // Only shots stamped with the tick just stepped are counted; Interceptions may still
            // hold earlier ones. The shooter is told apart by its From position: the site, the
            // division, or the wing's patrol point.
            long tick = sim.Tick;
            sim.Step();
            foreach (var shot in sim.Interceptions)
            {
                if (shot.Tick != tick) continue;
                if (shot.From == site.Position) siteShots++;
                else if (shot.From == division.Position) divisionShots++;
                else if (shot.From == patrol) wingShots++;
            }
        }
        // Each fires at most a full bank and then its hourly rate, not once more for every salvo.
        double hours = (sim.Tick - start) / (double)SimRules.TicksPerHour;
        // Each shooter must fire at least once, and at most its hourly rate times one hour plus
        // elapsed hours. For example, salvos lasting 1.5 hours allow the site up to 6 × 2.5 = 15
        // shots.
        Assert.InRange(siteShots, 1, 6 * (1 + hours));
        Assert.InRange(divisionShots, 1, 2 * (1 + hours));
        Assert.InRange(wingShots, 1, 4 * (1 + hours));
    }

    [Fact]
    public void Scheme_RunsItsCourse()
    {
        var sim = NewGame();
        var rival = Neighbour(sim);
        // With no spy network built, the scheme is refused as WeakNetwork.
        Assert.Equal(SchemeStart.WeakNetwork, sim.CanStartScheme(Player, rival, SchemeKind.StealFunds));
        sim.SetSpyFunding(Player, rival, 2);
        double need = IntrigueRules.RequiredNetwork[(int)SchemeKind.StealFunds];
        // Funding level 2 grows the network; this waits up to 60 days for the level the scheme
        // requires.
        for (int day = 0; day < 60 && sim.NetworkLevel(Player, rival) < need; day++) Run(sim, RealmRules.TicksPerDay);
        Assert.Equal(SchemeStart.Ok, sim.StartScheme(Player, rival, SchemeKind.StealFunds));
        Assert.NotNull(sim.SchemeAgainst(Player, rival));
        // A second scheme against the same rival is Busy while the first runs.
        Assert.Equal(SchemeStart.Busy, sim.CanStartScheme(Player, rival, SchemeKind.StealFunds));
        var events = new List<SimEvent>();
        // One day beyond the scheme's length lets it resolve and clear.
        Run(sim, (IntrigueRules.Days[(int)SchemeKind.StealFunds] + 1) * RealmRules.TicksPerDay, events);
        Assert.Null(sim.SchemeAgainst(Player, rival));
        // The event's Count carries the scheme kind; success, failure or exposure all count as its
        // end.
        Assert.Contains(events, e => e.Count == (int)SchemeKind.StealFunds
            && (e.Type == SimEventType.SchemeSucceeded || e.Type == SimEventType.SchemeFailed || e.Type == SimEventType.SpyExposed));
    }

    [Fact]
    public void RealmActions_ReformHeirAndAppointment_TakeEffect()
    {
        var sim = NewGame();
        var realm = sim.RealmOf(Player);
        // The player's realm starts as a monarchy.
        Assert.Equal(Government.Monarchy, realm.Government);

        // Appoint any adult courtier who is not the ruler.
        int courtier = realm.Court.Find(id => id != realm.Ruler && sim.IsAdult(sim.Person(id)));
        Assert.True(sim.Appoint(Player, CouncilPost.Marshal, courtier));
        Assert.Equal(courtier, realm.Council[(int)CouncilPost.Marshal]);

        // In a monarchy the heir must be of the ruler's blood.
        int kin = realm.Court.Find(id => id != realm.Ruler && sim.CanDesignateHeir(Player, id) == HeirResult.Ok);
        Assert.Equal(HeirResult.Ok, sim.DesignateHeir(Player, kin));
        Assert.Equal(kin, realm.DesignatedHeir);
        Assert.Equal(kin, sim.HeirOf(Player));

        double legitimacy = realm.Legitimacy;
        // Reforming to a republic lowers legitimacy, clears the heir to -1, starts a cooldown on
        // further reform and bars designating an heir.
        Assert.Equal(ReformResult.Ok, sim.ReformGovernment(Player, Government.Republic));
        Assert.Equal(Government.Republic, realm.Government);
        Assert.True(realm.Legitimacy < legitimacy);
        Assert.Equal(-1, realm.DesignatedHeir);
        Assert.Equal(ReformResult.Cooldown, sim.ReformGovernment(Player, Government.Monarchy));
        Assert.Equal(HeirResult.NotAllowed, sim.DesignateHeir(Player, kin));
    }

    [Fact]
    public void SameSeedAndOrders_GiveTheSameStateHash()
    {
        // Plays a fixed opening: one move order, a war on the neighbour, then one day.
        ulong Play()
        {
            var sim = NewGame();
            var unit = UnitsOf(sim, Player)[0];
            sim.OrderMove(unit.Id, Capital(sim, Player), false);
            sim.DeclareWar(Player, Neighbour(sim));
            Run(sim, RealmRules.TicksPerDay);
            return sim.StateHash();
        }
        ulong first = Play();
        // Same seed and orders must give the same hash, and an untouched new game a different one.
        Assert.Equal(first, Play());
        Assert.NotEqual(first, NewGame().StateHash());
    }
}
