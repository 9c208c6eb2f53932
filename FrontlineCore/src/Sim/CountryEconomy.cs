using System.Collections.Generic;
using Frontline.Core.Save;

namespace Frontline.Core.Sim
{
    /// <summary>
    /// Per-country money, manpower, production and stocks (Design §7.1, §13.6, §22.4).
    /// </summary>
    public sealed class CountryEconomy
    {
        public double Money { get; set; }
        public double Manpower { get; set; }

        /// <summary>Daily revenue and expense lines.</summary>
        [field: SaveSince(4)] public double TaxIncome { get; internal set; }
        [field: SaveSince(4)] public double FactoryIncome { get; internal set; }
        [field: SaveSince(4)] public double ArmyUpkeep { get; internal set; }
        /// <summary>Outstanding debt.</summary>
        [field: SaveSince(4)] public double Debt { get; internal set; }
        [field: SaveSince(4)] public double DebtInterest { get; internal set; }
        /// <summary>Daily upkeep of intrigue.</summary>
        [field: SaveSince(7)] public double IntrigueUpkeep { get; internal set; }
        /// <summary>Daily tribute.</summary>
        [field: SaveSince(7)] public double Tribute { get; internal set; }
        public double MoneyPerDay { get; internal set; }
        public double ManpowerPerDay { get; internal set; }
        /// <summary>
        /// Production output per day.
        /// </summary>
        public double ProductionPerDay { get; internal set; }

        /// <summary>Oil stock (Design §16.6).</summary>
        public double Crude { get; internal set; }
        public double Fuel { get; internal set; }
        /// <summary>Crude extracted per day.</summary>
        public double CrudePerDay { get; internal set; }
        /// <summary>Fuel produced per day.</summary>
        public double FuelProducedPerDay { get; internal set; }
        /// <summary>Fuel consumed per day.</summary>
        public double FuelConsumedPerDay { get; internal set; }

        /// <summary>Stock of the fourteen equipment types (Design §7.7.6).</summary>
        public double[] Stock { get; } = new double[ArmyRules.EquipmentCount];
        /// <summary>Production split in percents (Design §7.7.7).</summary>
        public double[] Share { get; } = (double[])ArmyRules.DefaultShares.Clone();
        /// <summary>Progress of production lines, 0..1 (Design §7.7.8).</summary>
        public double[] LineProgress { get; } = new double[ArmyRules.EquipmentCount];
        /// <summary>Divisions merged but not yet at the front (Design §7.7.2).</summary>
        public List<DivisionTraining> Training { get; } = new List<DivisionTraining>();
        /// <summary>Sequence for default names of new divisions.</summary>
        public int NextDivisionNumber { get; internal set; } = 9;
        /// <summary>
        /// Counts only divisions still in training; it is not saved on its own.
        /// </summary>
        public int QueuedDivisions => Training.Count;

        /// <summary>
        /// Tax level index (Design §22.5).
        /// </summary>
        [field: SaveSince(4)] public int TaxLevel { get; internal set; }
        /// <summary>
        /// Army funding level index (Design §22.5).
        /// </summary>
        [field: SaveSince(4)] public int ArmyFunding { get; internal set; }
    }
}
