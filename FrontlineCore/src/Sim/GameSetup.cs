using System;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // Options of a new game. Absent → a random ruler and a `normal` level.
    public sealed class NewGameOptions
    {
        public int PlayerCountry;
        public string CountryName;
        public string RulerName;
        public string Dynasty;
        public bool RulerFemale;
        public Government? Government;
        public int Difficulty = 1;
        public int StartResources = 1; // 0 small, 1 ordinary, 2 large
    }

    // The setup of §13: the world is built elsewhere, and the rest goes here.
    public static class GameSetup
    {
        public static readonly double[] StartMoneyFactor = { 0.5, 1.0, 2.0 };
        public static readonly double[] StartStockFactor = { 0.6, 1.0, 1.5 };

        // A new game from the world, the options and the seed: the armies, the economies (§12),
        // the start infrastructure (§15), the diplomacy and the rulers.
        // Same seed and options → the same game. The chosen realm is made the human player's,
        // and the AI is turned on for the rest.
        public static Simulation Create(World.World world, ulong seed, NewGameOptions options)
        {
            if (options == null) options = new NewGameOptions();
            // Out-of-range player indices are clamped to the first or last country.
            int index = Math.Max(0, Math.Min(world.Countries.Count - 1, options.PlayerCountry));
            var player = new CountryId(index);
            // The name is set on the world before the Simulation is built from it.
            if (!string.IsNullOrWhiteSpace(options.CountryName))
                world.Countries[index].Name = options.CountryName.Trim();
            var sim = new Simulation(world);
            sim.Difficulty = options.Difficulty;
            // The order matters: the economy needs the armies' setup, infrastructure spends on top
            // of the economy, and diplomacy needs the capitals and cities.
            ArmySetup.CreateInitialArmies(sim, seed);
            EconomySetup.CreateInitialEconomy(sim);
            InfrastructureSetup.CreateInitialInfrastructure(sim);
            DiplomacySetup.CreateInitialRelations(sim, seed);
            RulerSetup.CreateInitialRulers(sim, seed);
            // The player's own choice of the form of government and of the ruler.
            if (options.Government != null || !string.IsNullOrWhiteSpace(options.RulerName)
                || !string.IsNullOrWhiteSpace(options.Dynasty))
            {
                Realm r = sim.RealmOf(player);
                // When no government is given, the one chosen by RulerSetup is kept.
                sim.CustomizeRealm(player, options.Government ?? r.Government,
                    options.RulerName, options.Dynasty, options.RulerFemale, seed);
            }
            // The provisions — money and stock — by what the player chose.
            int resource = Math.Max(0, Math.Min(2, options.StartResources));
            CountryEconomy state = sim.Economy(player);
            // This overwrites the player's defaults from CreateInitialEconomy. For example,
            // StartResources 0 gives 100 money and 18 000 manpower.
            state.Money = EconomyRules.StartMoney * StartMoneyFactor[resource];
            // Manpower scales with the stock factor, not the money factor.
            state.Manpower = EconomyRules.StartManpower * StartStockFactor[resource];
            for (int i = 0; i < 14; i++)
                state.Stock[i] = Math.Round(ArmyRules.StartStock[i] * StartStockFactor[resource]);
            sim.SetHuman(player, true);
            sim.AiStrikes = true;
            sim.AiAir = true;
            sim.AiDiplomacy = true;
            sim.AiEconomy = true;
            sim.AiMilitary = true;
            sim.AiWarDecisions = true;
            sim.AiIntrigue = true;
            // Needed again because the player's money and stock changed after the first refresh.
            sim.RefreshEconomyRates();
            return sim;
        }
    }
}
