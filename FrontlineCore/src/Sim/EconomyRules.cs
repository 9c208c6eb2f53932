/*
 * Gathers the economy's tuning constants and a few pure lookup functions in one static class with
 * no state of its own. Callers read the constants directly, and the methods map a policy level, a
 * city or a building type to a factor, a slot count, a cost or a build time.
 */
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    // Constants of §11/§12. They live together so the balancing stays in one place.
    public static class EconomyRules
    {
        public const double StartMoney = 200;
        // §11 — interest-bearing debt.
        public const double DebtInterestPerDay = 0.001;
        public const double CreditLimitDays = 30;        // limit = this × income
        public const double LoanStep = 50;               // 'take a loan'
        public const double CityPeoplePerLevel = 100000; // level × 100 000 people
        public const double MaxPopulationLoss = 0.6;     // a realm cannot lose more than 60 %
        public const double OccupationLossPerDay = 0.01;
        public const double BattleLossPerDay = 0.02;
        public const double StrikePopulationLoss = 0.02; // a punitive strike, share of the people
        public const double StrikeCityRadiusKm = 15;     // the people in the struck city's radius
        public const double PopulationRecoveryPerDay = 0.005;
        /// <summary>
        /// Equals the manpower of three divisions at DivisionCostManpower.
        /// </summary>
        public const double StartManpower = 30000;
        public const double CityMoneyPerLevelPerDay = 2;
        public const double OccupiedCityMoneyFactor = 0.5;
        public const double CityManpowerPerLevelPerDay = 300;
        public const double FactoryMoneyPerDay = 2;
        /// <summary>
        /// At this rate one factory yields a division's 300 production in 30 days.
        /// </summary>
        public const double FactoryProductionPerDay = 10;
        public const double CapitalProductionPerDay = 10; // the capital's industry, like a level-1 factory
        public const double DivisionUpkeepPerDay = 0.5;
        public const double DivisionCostMoney = 40;
        public const double DivisionCostManpower = 10000;
        public const double DivisionCostProduction = 300;
        public const double CityUpgradeCostPerLevel = 50;   // next level cost = 50 × target level
        public const double CityUpgradeDaysPerLevel = 10;   // build time = 10 × target level
        /// <summary>
        /// At the top level, 5, an upgrade step costs 250 and takes 50 days.
        /// </summary>
        public const int CityMaxLevel = 5;
        public const double MinBuildingSpacingKm = 5;       // two buildings of one realm not closer than this
        public const double FactoryCityRadiusKm = 50;
        public const double CheckpointBorderKm = 10;        // a checkpoint must be within this of a border
        public const double UnitVisionKm = 30;
        public const double CityVisionKm = 30;
        public const double BaseVisionKm = 30;
        public const double CheckpointVisionKm = 40;        // +10 km over a unit
        public const double RadarVisionKm = 150;            // a radar's reach — no troops needed
        public const double BaseSupplyRadiusKm = 150;
        public const double BaseReinforceRadiusKm = 100;
        public const double ReinforcePerHour = 50;
        public const double BaseReinforceMultiplier = 4;
        public const double CheckpointSlowRadiusKm = 15;
        public const double CheckpointSlowFactor = 0.5;
        public const double CityDefenseRadiusKm = 10;
        public const double CityDefensePerLevel = 0.1;
        public const double PortTaxFactor = 1.3;
        public const double AgrarianManpowerFactor = 1.5;
        public const double MiningProductionPerDay = 5;
        public const double FortressDefenseFactor = 2;
        public const int IndustrialExtraSlots = 1;

        // §12 — the form of rule. Called with a value from −1 up to 1.
        private static readonly double[] TaxIncome = { 0.75, 1.0, 1.3 };
        /// <summary>
        /// Index 0 serves level −1, index 1 level 0 and index 2 level 1; moving from −1 to 1 raises
        /// income from 0.75 to 1.3 and lowers manpower from 1.15 to 0.8.
        /// </summary>
        private static readonly double[] TaxManpower = { 1.15, 1.0, 0.8 };
        private static readonly double[] FundingUpkeep = { 0.6, 1.0, 1.5 };
        private static readonly double[] FundingReinforce = { 0.5, 1.0, 1.5 };

        /// <summary>
        /// Example: TaxIncomeFactor(1) reads TaxIncome[2] = 1.3, and a level of 5 clamps to 1 and
        /// gives the same.
        /// </summary>
        public static double TaxIncomeFactor(int level) { return TaxIncome[Clamp(level) + 1]; }
        public static double TaxManpowerFactor(int level) { return TaxManpower[Clamp(level) + 1]; }
        public static double FundingUpkeepFactor(int level) { return FundingUpkeep[Clamp(level) + 1]; }
        public static double FundingReinforceFactor(int level) { return FundingReinforce[Clamp(level) + 1]; }

        private static int Clamp(int level)
        {
            // Keeps any int within -1..1, so the +1 index always stays inside the three-element
            // arrays.
            return level < -1 ? -1 : (level > 1 ? 1 : level);
        }

        public static int FactorySlots(City city)
        {
            // An Industrial city of level 3 gets 4 slots; a city of any other kind gets exactly
            // its level.
            return city.Level + (city.Kind == CityKind.Industrial ? IndustrialExtraSlots : 0);
        }

        public static double BuildingCost(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.Factory: return 60;
                case BuildingType.Base: return 80;
                case BuildingType.Checkpoint: return 15;
                case BuildingType.PowerPlant: return 100;
                case BuildingType.OilWell: return 40;
                case BuildingType.Refinery: return 120;
                case BuildingType.SamShort: return 50;
                case BuildingType.SamLong: return 150;
                case BuildingType.Airfield: return 120;
                // Any type not listed costs 30 and, below, takes 5 days.
                default: return 30;
            }
        }

        public static double BuildingDays(BuildingType t)
        {
            switch (t)
            {
                case BuildingType.Factory: return 10;
                case BuildingType.Base: return 7;
                case BuildingType.Checkpoint: return 3;
                case BuildingType.PowerPlant: return 20;
                case BuildingType.OilWell: return 10;
                case BuildingType.Refinery: return 25;
                case BuildingType.SamShort: return 7;
                case BuildingType.SamLong: return 20;
                case BuildingType.Airfield: return 20;
                default: return 5;
            }
        }

        public static double CityUpgradeCost(int targetLevel)
        {
            // Cost scales with the level being reached: upgrading to level 3 costs 150.
            return CityUpgradeCostPerLevel * targetLevel;
        }

        public static double CityUpgradeDays(int targetLevel)
        {
            // Example: reaching level 3 takes 30 days.
            return CityUpgradeDaysPerLevel * targetLevel;
        }
    }
}
