/*
 * Holds the fixed numbers for divisions: a private table of seven battalion specs built once,
 * per-unit equipment costs, default production shares, starting stock and three preset battalion
 * mixes. Compute folds an array of battalion counts into one TemplateStats. It sums each spec
 * times its count, averages hardness and armour over battalions and takes the slowest speed
 * present. The first preset, computed lazily as Reference, supplies RefMen, RefAttack and the
 * per-man defence and breakthrough figures. Equipment arrays are indexed by EquipmentType and
 * battalion arrays by BattalionType.
 */
using System;
using Clipper2Lib;
using Frontline.Core.World;

namespace Frontline.Core.Sim
{
    /// <summary>One battalion type — a fixed entry (Design §7.7.3).</summary>
    public sealed class BattalionSpec
    {
        public int Men;
        /// <summary>
        /// Indexed by EquipmentType; Spec copies the short per-battalion lists into a full-length
        /// array, so entries past those given are zero.
        /// </summary>
        public double[] Equip = new double[ArmyRules.EquipmentCount];
        public double Soft, Hard, Defense, Breakthrough, Hardness, Armor, Piercing, Speed;
    }

    /// <summary>Template statistics: sums, means, equipment need and cost.</summary>
    public sealed class TemplateStats
    {
        /// <summary>
        /// Number of battalions summed over all types; zero for an empty template, in which case
        /// hardness, armour and piercing stay 0 and Speed is 1.
        /// </summary>
        public int Total;
        public double Men;
        public double[] Need = new double[ArmyRules.EquipmentCount];
        public double Soft, Hard, Defense, Breakthrough, Hardness, Armor, Piercing, Speed;
        /// <summary>
        /// Battalion count per BattalionType, copied from the input; types missing from a short
        /// input array read 0.
        /// </summary>
        public double[] Count = new double[ArmyRules.BattalionCount];
        public double ProductionCost;
        public double MoneyCost;
        public double VisionBonusKm;
        public double EntrenchFactor;
        public NatoType Nato;
    }

    public sealed class DivisionTemplate
    {
        public int Id { get; internal set; }
        public CountryId Owner { get; internal set; }
        public string Name { get; internal set; }
        public int[] Battalions { get; internal set; }
        public TemplateStats Stats { get; internal set; }
    }

    public sealed class DivisionTraining
    {
        public int TemplateId { get; internal set; }
        public long ReadyTick { get; internal set; }
    }

    /// <summary>
    /// Balance constants of the army arc.
    /// </summary>
    public static class ArmyRules
    {
        /// <summary>
        /// Length of the per-equipment arrays here: CostPerUnit, DefaultShares, StartStock, Need
        /// and each battalion's Equip each hold fourteen entries.
        /// </summary>
        public const int EquipmentCount = 14;
        public const int BattalionCount = 7;
        /// <summary>Money per production point.</summary>
        public const double MoneyPerProductionPoint = 0.1;
        /// <summary>Money for merging battalions into one unit.</summary>
        public const double DivisionFormationMoney = 10;
        public const int DivisionTrainingDays = 10;
        /// <summary>Maximum battalions in a template.</summary>
        public const int MaxBattalions = 24;
        /// <summary>Reconnaissance in a template: +10 km of vision.</summary>
        public const double ReconVisionBonusKm = 10;
        /// <summary>Engineers in a template: ×1.5 entrenchment.</summary>
        public const double EngineerEntrenchFactor = 1.5;
        /// <summary>Fraction of missing equipment filled per hour into a supplied unit below its full rank.</summary>
        public const double EquipReinforcePerHour = 0.02;
        /// <summary>Lower bound of quality.</summary>
        public const double QualityMin = 0.5;
        /// <summary>Upper bound of quality.</summary>
        public const double QualityMax = 2.0;
        public const double CityArmorFactor = 0.6;

        /// <summary>Production cost of one unit of each equipment type.</summary>
        private static readonly double[] CostPerUnit =
        {
            0.02,
            4,
            8,
            1.8,
            6,
            1,
            0.5,
            6,
            10,
            1.5,
            12,
            10,
            20,
            6,
        };

        /// <summary>Default production split, percent (Design §7.7.7).</summary>
        public static readonly double[] DefaultShares =
        {
            25, 20, 20, 25, 5, 5, 5, 0, 0, 5, 0, 0, 0, 0,
        };

        /// <summary>Starting equipment stock of every country.</summary>
        public static readonly double[] StartStock =
        {
            10_000, 40, 40, 80, 12, 16, 40, 12, 6, 120, 0, 0, 0, 0,
        };

        /// <summary>
        /// Filled by a static initializer, so the table exists before Battalion, Compute or
        /// Reference can read it.
        /// </summary>
        private static readonly BattalionSpec[] Table = BuildTable();

        /// <summary>Battalion counts of the preset templates (Design §22.4).</summary>
        public static readonly int[][] PresetCounts =
        {
            new[] { 12, 0, 0, 4, 0, 0, 0 },
            new[] { 0, 10, 0, 3, 0, 1, 1 },
            new[] { 0, 4, 6, 2, 1, 1, 0 },
        };

        public static readonly string[] PresetNames = { "Пехотная дивизия", "Механизированная дивизия", "Танковая дивизия" };

        /// <summary>Stats of the seven battalion types.</summary>
        private static BattalionSpec[] BuildTable()
        {
            var t = new BattalionSpec[ArmyRules.BattalionCount];
            // Arguments after the equipment list are soft, hard, defence, breakthrough, hardness,
            // armour, piercing and speed, in that order.
            t[(int)BattalionType.Infantry] =
                Spec(700, new double[] { 700, 0, 0, 0, 0, 0 }, 6, 1, 20, 3, 0, 0, 30, 1.0);
            t[(int)BattalionType.Mechanized] =
                Spec(500, new double[] { 500, 30, 0, 0, 0, 0 }, 8, 4, 18, 10, 0.6, 20, 40, 1.5);
            t[(int)BattalionType.Tank] =
                Spec(300, new double[] { 0, 0, 31, 0, 0, 0 }, 10, 12, 6, 30, 0.9, 60, 70, 1.5);
            t[(int)BattalionType.Artillery] =
                Spec(400, new double[] { 0, 0, 0, 18, 0, 0 }, 20, 4, 4, 4, 0.2, 0, 20, 1.5);
            t[(int)BattalionType.AirDefense] =
                Spec(300, new double[] { 0, 0, 0, 0, 12, 0 }, 2, 3, 4, 1, 0.4, 10, 30, 1.5);
            t[(int)BattalionType.Recon] =
                Spec(200, new double[] { 200, 0, 0, 0, 0, 16 }, 3, 1, 3, 3, 0.4, 10, 20, 1.5);
            t[(int)BattalionType.Engineer] =
                Spec(300, new double[] { 300, 0, 0, 0, 0, 0 }, 2, 1, 6, 2, 0.1, 0, 10, 1.5);
            return t;
        }

        private static BattalionSpec Spec(int men, double[] equip, double soft, double hard, double def,
            double brk, double hardness, double armor, double piercing, double speed)
        {
            var e = new double[ArmyRules.EquipmentCount];
            // Copying keeps the caller's array out of the spec and leaves the remaining equipment
            // slots at zero; a list longer than EquipmentCount would make Array.Copy throw.
            Array.Copy(equip, e, equip.Length);
            return new BattalionSpec
            {
                Men = men, Equip = e, Soft = soft, Hard = hard, Defense = def, Breakthrough = brk,
                Hardness = hardness, Armor = armor, Piercing = piercing, Speed = speed
            };
        }

        /// <summary>
        /// Returns the shared table entry itself, so changing its fields changes every later
        /// Compute.
        /// </summary>
        public static BattalionSpec Battalion(BattalionType type) => Table[(int)type];

        public static double CostOf(EquipmentType type) => CostPerUnit[(int)type];

        /// <summary>
        /// Template statistics (Design §7.7.3): sums by battalion counts, mean hardness/armor by counts,
        /// piercing from maximum and mean, minimum speed, cost, NATO class by composition.
        /// </summary>
        public static TemplateStats Compute(int[] battalions)
        {
            var s = new TemplateStats();
            // minSpeed starts at MaxValue so the first battalion type present sets it; apMax
            // starts at 0, below any piercing in the table.
            double hardWeight = 0, armorWeight = 0, apMax = 0, apSum = 0, minSpeed = double.MaxValue;
            for (int t = 0; t < ArmyRules.BattalionCount; t++)
            {
                // An input shorter than BattalionCount counts the missing types as zero; entries
                // past BattalionCount are ignored.
                int count = t < battalions.Length ? battalions[t] : 0;
                s.Count[t] = count;
                if (count <= 0) continue;
                var spec = Table[t];
                s.Total += count;
                s.Men += count * spec.Men;
                for (int e = 0; e < ArmyRules.EquipmentCount; e++) s.Need[e] += count * spec.Equip[e];
                s.Soft += count * spec.Soft;
                s.Hard += count * spec.Hard;
                s.Defense += count * spec.Defense;
                s.Breakthrough += count * spec.Breakthrough;
                hardWeight += count * spec.Hardness;
                armorWeight += count * spec.Armor;
                apMax = Math.Max(apMax, spec.Piercing);
                apSum += count * spec.Piercing;
                minSpeed = Math.Min(minSpeed, spec.Speed);
            }
            if (s.Total > 0)
            {
                // Hardness and armour are means per battalion, not per man: for the first preset,
                // 12 infantry at 0 and 4 artillery at 0.2 give 0.8 / 16 = 0.05.
                s.Hardness = hardWeight / s.Total;
                s.Armor = armorWeight / s.Total;
                // Blends the best piercing present with the count-weighted mean: the first preset
                // has max 30 and mean (12×30 + 4×20) / 16 = 27.5, so 0.4×30 + 0.6×27.5 = 28.5.
                s.Piercing = 0.4 * apMax + 0.6 * (apSum / s.Total);
                // The slowest battalion type present sets the speed, whatever its count.
                s.Speed = minSpeed;
            }
            else s.Speed = 1;
            for (int e = 0; e < ArmyRules.EquipmentCount; e++) s.ProductionCost += s.Need[e] * CostPerUnit[e];
            // First preset: Need is 8400 of equipment 0 and 72 of equipment 3, so ProductionCost
            // is 8400×0.02 + 72×1.8 = 297.6 and MoneyCost is 29.76 + 10 = 39.76.
            s.MoneyCost = s.ProductionCost * ArmyRules.MoneyPerProductionPoint + DivisionFormationMoney;
            // Any recon or engineer battalion at all gives the full bonus; more of them add
            // nothing.
            s.VisionBonusKm = s.Count[(int)BattalionType.Recon] > 0 ? ReconVisionBonusKm : 0;
            s.EntrenchFactor = s.Count[(int)BattalionType.Engineer] > 0 ? EngineerEntrenchFactor : 1.0;
            double tanks = s.Count[(int)BattalionType.Tank], apcs = s.Count[(int)BattalionType.Mechanized];
            // Tanks at a third or more of all battalions give Armor; failing that, tanks plus
            // mechanized at a third give Mechanized; anything else, including the empty template,
            // is Infantry. Third preset: 6 tanks of 14 exceed 4.67, so Armor; second preset: 10
            // mechanized of 15 reach 5, so Mechanized.
            s.Nato = s.Total > 0 && tanks >= s.Total / 3.0 ? NatoType.Armor
                   : s.Total > 0 && apcs + tanks >= s.Total / 3.0 ? NatoType.Mechanized
                   : NatoType.Infantry;
            return s;
        }

        private static TemplateStats _reference;
        /// <summary>
        /// Computed from the first preset on first access and then cached; the Ref properties below
        /// all read it, e.g. RefMen is 12×700 + 4×400 = 10000.
        /// </summary>
        public static TemplateStats Reference => _reference ?? (_reference = Compute(PresetCounts[0]))!;

        /// <summary>Reference template men.</summary>
        public static double RefMen => Reference.Men;
        /// <summary>Reference template attack.</summary>
        public static double RefAttack => Reference.Soft * (1 - Reference.Hardness) + Reference.Hard * Reference.Hardness;
        /// <summary>Reference template defence per man.</summary>
        public static double RefDefPerMan => Reference.Defense / Reference.Men;
        /// <summary>Reference template breakthrough per man.</summary>
        public static double RefBrkPerMan => Reference.Breakthrough / Reference.Men;

        // ---------- Terrain effects on armour ----------

        /// <summary>Design §8.2: multiplier of Armor for terrain; 1 elsewhere.</summary>
        public static double ArmorTerrainFactor(TerrainType t) => t switch
        {
            TerrainType.Forest => 0.7,
            TerrainType.Marsh => 0.5,
            TerrainType.Mountains => 0.5,
            TerrainType.River => 0.7,
            TerrainType.Hills => 0.8,
            TerrainType.Taiga => 0.65,
            TerrainType.Tundra => 0.9,
            TerrainType.Steppe => 1.15,
            TerrainType.Desert => 1.1,
            _ => 1.0,
        };

        /// <summary>
        /// Adjective for a NATO class; ArmySetup builds starting division names from it.
        /// </summary>
        public static string NatoWord(NatoType t) => t switch
        {
            NatoType.Armor => "танковая",
            NatoType.Mechanized => "механизированная",
            _ => "пехотная",
        };
    }
}
