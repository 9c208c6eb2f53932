using System;

namespace Frontline.Core.Sim
{
    /// All the peace layer's constants and pure rules.
    public static class RealmRules
    {
        public const int SkillCount = 5;
        public const long TicksPerDay = 240;
        /// <summary>
        /// 240 ticks a day × 365 days; this has to agree with SimRules.TicksPerHour × 24.
        /// </summary>
        public const long TicksPerYear = 87600; // 365 days
        public const int AdultAge = 16;
        /// <summary>
        /// A skill at 12 gives no effect; with 0.01 per point, a skill of 20 gives +8%.
        /// </summary>
        public const double NeutralSkill = 12;
        public const double SkillEffectPerPoint = 0.01;
        public const int ElectionYears = 4;
        public const int MaxTerms = 2;
        public const double AddressCost = 30;
        public const double AddressLegitimacy = 10;
        public const int AddressCooldownDays = 180;
        /// <summary>
        /// Two years of 365 days; the address cooldown is half a year.
        /// </summary>
        public const int ReformCooldownDays = 730;
        public const double ReformLegitimacyCost = 25;
        public const double ReformStabilityCost = 20;
        public const double CoupStability = 20;
        /// <summary>
        /// Per day, not per tick; multiply by TicksPerDay before applying it per tick.
        /// </summary>
        public const double CoupChancePerDay = 0.005;

        /// <summary>
        /// Plain string arrays, so UI names come from fixed picks in these lists.
        /// </summary>
        public static readonly string[] MaleNames =
        {
            "Александр", "Борис", "Виктор", "Григорий", "Дмитрий", "Евгений", "Игорь", "Константин",
            "Лев", "Михаил", "Николай", "Олег", "Пётр", "Роман", "Сергей", "Тимофей", "Фёдор",
            "Юрий", "Ярослав", "Владимир", "Андрей", "Станислав", "Всеволод", "Глеб",
        };

        public static readonly string[] FemaleNames =
        {
            "Анна", "Вера", "Галина", "Дарья", "Елена", "Ирина", "Ксения", "Лидия", "Мария", "Наталья",
            "Ольга", "Полина", "Светлана", "Татьяна", "Юлия", "Екатерина", "София", "Александра", "Варвара", "Злата",
        };

        /// <summary>
        /// Masculine forms are stored; DynastyForm derives the feminine one at display time.
        /// </summary>
        public static readonly string[] Dynasties =
        {
            "Воронцов", "Ладогин", "Белозёров", "Тарханов", "Орлов", "Державин", "Морозов", "Снегирёв", "Корсаков", "Велесов",
            "Рюмин", "Строганов", "Лазарев", "Дубровин", "Каменев", "Северин", "Радомский", "Вяземский", "Оболенский", "Заречный",
            "Горчаков", "Шереметев", "Трубецкой", "Апраксин", "Ильинский", "Волконский", "Румянцев", "Бестужев", "Голицын", "Нарышкин",
            "Ордынцев", "Серебряков",
        };

        /// Five int deltas per Trait, indexed by Skill.
        static readonly int[][] TraitSkills =
        {
            new[] { 0, 3, 0, 0, 0 }, new[] { 0, -3, 0, 1, 0 }, new[] { 1, 0, 2, -1, 0 }, new[] { -2, 1, 0, 2, 0 },
            new[] { 2, 0, -1, 0, 0 }, new[] { -1, 0, 3, 0, 0 }, new[] { 3, 0, 0, -3, 0 }, new[] { -1, 0, 0, 4, 0 },
            new[] { 1, 1, 2, 0, 1 }, new[] { -1, -1, -2, 0, -1 }, new[] { 1, 1, 1, 1, 0 }, new[] { 1, 0, 0, -1, 1 },
            new[] { -1, 3, 0, 0, -1 }, new[] { 1, 0, 1, 1, 2 }, new[] { 2, 2, 2, 2, 4 }, new[] { -2, -2, -2, -2, -3 },
            new[] { 4, 1, 0, 0, 0 }, new[] { -1, 0, 0, 3, 0 },
        };

        /// The feminine form of a surname: -ский/-цкий/-ой/-ый become -ая, -ов/-ев/-ёв/-ин/-ын take -а.
        public static string DynastyForm(string dynasty, bool female)
        {
            // Male names and null or empty surnames pass through unchanged.
            if (!female || string.IsNullOrEmpty(dynasty)) return dynasty;
            // Two letters are cut before adding the ending: Вяземский becomes Вяземская. This has
            // to run before the -ой/-ый check.
            if (dynasty.EndsWith("ский") || dynasty.EndsWith("цкий")) return dynasty.Substring(0, dynasty.Length - 2) + "ая";
            // Трубецкой becomes Трубецкая, and Заречный becomes Заречная.
            if (dynasty.EndsWith("ой") || dynasty.EndsWith("ый")) return dynasty.Substring(0, dynasty.Length - 2) + "ая";
            // Орлов becomes Орлова and Снегирёв becomes Снегирёва; the ё ending is checked
            // separately from е.
            if (dynasty.EndsWith("ов") || dynasty.EndsWith("ев") || dynasty.EndsWith("ёв")) return dynasty + "а";
            if (dynasty.EndsWith("ин") || dynasty.EndsWith("ын")) return dynasty + "а";
            // Any surname outside the listed endings keeps its masculine form.
            return dynasty;
        }

        /// <summary>
        /// The trait and skill enum values are used directly as array indexes. A trait past the
        /// table's eighteen rows throws IndexOutOfRangeException.
        /// </summary>
        public static int TraitSkill(Trait t, Skill s) => TraitSkills[(int)t][(int)s];

        /// The first sixteen traits come in opposing pairs: 0/1, 2/3, and so on.
        public static bool Opposite(Trait a, Trait b) => (int)a < 16 && (int)b < 16 && (int)a / 2 == (int)b / 2 && a != b;

        /// The skill a council seat draws on.
        public static Skill PostSkill(CouncilPost post)
        {
            // Any post other than the three named falls back to Intrigue.
            switch (post)
            {
                case CouncilPost.Chancellor: return Skill.Diplomacy;
                case CouncilPost.Marshal: return Skill.Martial;
                case CouncilPost.Steward: return Skill.Stewardship;
                default: return Skill.Intrigue;
            }
        }

        public static string GovernmentName(Government g)
        {
            switch (g)
            {
                case Government.Monarchy: return "Монархия";
                case Government.Republic: return "Республика";
                case Government.Dictatorship: return "Военная диктатура";
                // Any government outside the three named is shown as an oligarchy here and in the
                // title methods.
                default: return "Олигархия";
            }
        }

        /// A woman on a throne is a queen; other titles do not depend on sex.
        public static string RulerTitle(Government g, bool female)
        {
            switch (g)
            {
                case Government.Monarchy: return female ? "Королева" : "Король";
                case Government.Republic: return "Президент";
                case Government.Dictatorship: return "Верховный правитель";
                default: return "Канцлер";
            }
        }

        public static string HeirTitle(Government g)
        {
            switch (g)
            {
                case Government.Monarchy: return "Наследник престола";
                case Government.Republic: return "Фаворит выборов";
                case Government.Dictatorship: return "Преемник";
                default: return "Избранник совета";
            }
        }

        /// 1.1× in a republic.
        public static double TaxFactor(Government g) => g == Government.Republic ? 1.1 : 1.0;
        /// 1.25× under oligarchs, who own most of the factories anyway.
        public static double FactoryIncomeFactor(Government g) => g == Government.Oligarchy ? 1.25 : 1.0;
        /// 0.85× under a dictatorship.
        public static double UpkeepFactor(Government g) => g == Government.Dictatorship ? 0.85 : 1.0;
        /// A dictatorship milks manpower: 1.15×.
        public static double ManpowerFactor(Government g) => g == Government.Dictatorship ? 1.15 : 1.0;
        /// +5 in a monarchy or a republic, −5 in a dictatorship.
        public static double StabilityBonus(Government g)
            => g == Government.Monarchy || g == Government.Republic ? 5
             : g == Government.Dictatorship ? -5 : 0;
        /// A monarch's legitimacy grows faster.
        public static double LegitimacyGrowth(Government g) => g == Government.Monarchy ? 1.5 : 1.0;
        /// An oligarchy never stands above 80.
        public static double LegitimacyCap(Government g) => g == Government.Oligarchy ? 80 : 100;
        /// A republic tires of its wars faster.
        public static double WarWearinessWeight(Government g) => g == Government.Republic ? 30 : 20;
        /// The boss's shadow raises sedition by half.
        public static double CoupRisk(Government g) => g == Government.Dictatorship ? 1.5 : 1.0;
        /// +10% trade price bonus for an oligarchy.
        public static double TradePriceBonus(Government g) => g == Government.Oligarchy ? 0.10 : 0.0;

        /// 0.85× at zero stability up to 1.05× at 100.
        public static double StabilityFactor(double stability)
            => 0.85 + 0.20 * Math.Max(0, Math.Min(100, stability)) / 100;

        /// 0.1% a year until 45, then growing exponentially with age, capped at 60%.
        public static double DeathChancePerYear(double age)
            => age < 45 ? 0.001 : Math.Min(0.6, 0.002 * Math.Exp((age - 45) / 9));
    }
}
