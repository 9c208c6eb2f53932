/*
 * Builds the Russian display text for rulers and their realms. Fixed labels live in readonly
 * arrays whose order matches the enum or seat index used to look them up. Trait tooltips and the
 * trait good or bad test are worked out from RealmRules.TraitSkill modifiers. Methods that take a
 * Simulation look up the country's realm, ruler or person on each call. When a lookup comes back
 * null they return "" or "—" instead of throwing.
 */
using System;
using Frontline.Core.Sim;
using Frontline.Core.World;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Тексты про правителей и их государства: титулы, характеры, совет,
    /// места при дворе, интриги.
    /// </summary>
    public static class RealmText
    {
        /// <summary>
        /// These three arrays run in parallel and are indexed by the Skill value cast to int.
        /// TraitTip walks SkillName with a counter up to RealmRules.SkillCount, so every array
        /// needs at least that many entries, in Skill order.
        /// </summary>
        public static readonly string[] SkillShort = { "ДИП", "ВОЕН", "УПР", "ИНТР", "ЗНАН" };
        public static readonly string[] SkillName = { "Дипломатия", "Военное дело", "Управление", "Интрига", "Учёность" };
        public static readonly string[] SkillTip =
        {
            "Дипломатия: отношения с другими правителями, согласие на союзы и договоры",
            "Военное дело: сила дивизий в бою, +1 % за пункт выше 12",
            "Управление: налоги с городов, +1 % за пункт выше 12",
            "Интрига: рост шпионских сетей, успех операций и защита от чужих",
            "Учёность: производство заводов, +1 % за пункт выше 12",
        };
        /// <summary>
        /// Role finds a character's seat with Array.IndexOf on realm.Council and uses that index
        /// here, so the entries follow council seat order.
        /// </summary>
        public static readonly string[] PostName = { "Канцлер", "Маршал", "Казначей", "Глава разведки" };

        // Названия характеров.
        static readonly string[] TraitNames =
        {
            "Храбрый", "Трусливый", "Справедливый", "Жестокий",
            "Щедрый", "Алчный", "Честный", "Лживый", "Усердный", "Ленивый",
            "Честолюбивый", "Довольный", "Гневливый", "Терпеливый",
            "Гений", "Недалёкий", "Обаятельный", "Подозрительный",
        };

        // Женские формы.
        static readonly string[] TraitNamesF =
        {
            "Храбрая", "Трусливая", "Справедливая", "Жестокая", "Щедрая", "Алчная", "Честная", "Лживая", "Усердная", "Ленивая",
            "Честолюбивая", "Довольная", "Гневливая", "Терпеливая", "Гений", "Недалёкая", "Обаятельная", "Подозрительная",
        };

        /// <summary>
        /// The Trait value cast to int indexes one of two 18-entry arrays, so both must follow the
        /// Trait declaration order. The female flag picks the feminine forms; "Гений" is the same
        /// in both.
        /// </summary>
        public static string TraitName(Trait t, bool female) => (female ? TraitNamesF : TraitNames)[(int)t];

        public static string TraitTip(Trait t)
        {
            // The tooltip header always uses the masculine name, and then lists only the skills
            // whose modifier is nonzero.
            var sb = new System.Text.StringBuilder();
            for (int s = 0; s < RealmRules.SkillCount; s++)
            {
                int v = RealmRules.TraitSkill(t, (Skill)s);
                if (v == 0) continue;
                if (sb.Length > 0) sb.Append(", ");
                // The sign is written separately from Math.Abs, so negatives get a typographic
                // minus. For example, diplomacy −2 and military +3 give "дипломатия −2, военное
                // дело +3".
                sb.Append(SkillName[s].ToLowerInvariant()).Append(v > 0 ? " +" : " −").Append(Math.Abs(v));
            }
            // Only Just and Charismatic add the higher-stability note, and only Cruel adds the
            // lower one. Every other trait adds nothing.
            string extra = t == Trait.Just || t == Trait.Charismatic ? "; стабильность выше"
                          : t == Trait.Cruel ? "; стабильность ниже" : "";
            return TraitNames[(int)t] + ": " + sb + extra;
        }

        /// <summary>
        /// A trait counts as good only when its skill modifiers sum to more than zero. For example,
        /// +2 and −2 sum to 0, so the trait is not good.
        /// </summary>
        public static bool TraitGood(Trait t)
        {
            int sum = 0;
            for (int s = 0; s < RealmRules.SkillCount; s++) sum += RealmRules.TraitSkill(t, (Skill)s);
            return sum > 0;
        }

        public static string GovernmentTip(Government g)
        {
            // The republic's election interval and term limit come from RealmRules, while the
            // other figures are fixed text. The default arm covers every Government value not
            // listed, and GovernmentShort names that case "Олигархия".
            return g switch
            {
                Government.Monarchy => "Власть переходит к старшему ребёнку или названному наследнику из династии. "
                    + "Легитимность растёт в полтора раза быстрее, стабильность +5, браки с чужими дворами облегчают союзы.",
                Government.Republic => "Выборы раз в " + RealmRules.ElectionYears + " года, не больше "
                    + RealmRules.MaxTerms + " сроков подряд. Налоги +10"
                    + " %, стабильность +5, но война сильнее её подтачивает.",
                Government.Dictatorship => "Преемника называет правитель. Содержание армии −15"
                    + " %, резервы +15"
                    + " %, но стабильность −5 и выше риск переворота.",
                _ => "Правителя выбирает совет из самых умелых управленцев. Доход заводов +25"
                    + " %, выгоднее цены в торговле, но легитимность не выше 80"
                    + ".",
            };
        }

        public static string GovernmentShort(Government g)
        {
            return g switch
            {
                Government.Monarchy => "Монархия",
                Government.Republic => "Республика",
                Government.Dictatorship => "Диктатура",
                _ => "Олигархия",
            };
        }

        // Названия оснований для отношений.
        public static string OpinionName(OpinionKind k)
        {
            // Any OpinionKind not listed, including ones added later, falls through to the
            // rejected-demand label.
            return k switch
            {
                OpinionKind.RulerCharacter => "Правители и их нравы",
                OpinionKind.Gift => "Подарок",
                OpinionKind.Denounced => "Публичное осуждение",
                OpinionKind.Marriage => "Династический брак",
                OpinionKind.TradeAgreement => "Торговое соглашение",
                OpinionKind.Embargo => "Эмбарго",
                OpinionKind.Guarantee => "Гарантии независимости",
                OpinionKind.Tribute => "Дань",
                OpinionKind.SpyExposed => "Разоблачённые шпионы",
                OpinionKind.PlotTraced => "Раскрытая операция",
                OpinionKind.Blackmail => "Шантаж",
                OpinionKind.SecretExposed => "Обнародованный компромат",
                OpinionKind.CoupBacked => "Помощь в приходе к власти",
                _ => "Отвергнутое требование",
            };
        }

        /// <summary>Как их двор относится к нам при отношениях −100…100.</summary>
        public static string OpinionState(double opinion) =>
            opinion >= 60 ? "Их двор считает нас другом" : opinion >= 20 ? "Их двор к нам расположен"
            : opinion > -20 ? "Их двор держится с нами ровно" : opinion > -50 ? "Их двор к нам холоден" : "Их двор видит в нас врага";

        /// <summary>«34 года», «71 год» — согласование с числительным.</summary>
        public static string Years(double age)
        {
            // Floor drops the fraction before the noun form is chosen. For example, 34.9 becomes
            // 34, which takes "года", and 71 takes "год".
            int years = (int)Math.Floor(age);
            return years + " " + GameController.Plural(years, "год", "года", "лет");
        }

        /// <summary>Титул правителя страны по форме правления и полу.</summary>
        public static string Title(Simulation sim, CountryId c)
        {
            // The result is empty if either the realm or the ruler is missing. Otherwise the title
            // depends on the form of government and the ruler's sex.
            var realm = sim.RealmOf(c);
            var ruler = sim.RulerOf(c);
            return realm == null || ruler == null ? "" : RealmRules.RulerTitle(realm.Government, ruler.Female);
        }

        public static string RulerLine(Simulation sim, CountryId c)
        {
            var ruler = sim.RulerOf(c);
            // With a ruler but no realm, Title returns "", so the line is a space followed by the
            // full name.
            return ruler == null ? "—" : Title(sim, c) + " " + ruler.FullName;
        }

        public static string PersonName(Simulation sim, int id)
        {
            // An id that Simulation.Person cannot resolve shows as a dash.
            var ch = sim.Person(id);
            return ch == null ? "—" : ch.FullName;
        }

        /// <summary>Место при дворе: «маршал, из правящей семьи».</summary>
        public static string Role(Simulation sim, CountryId c, Character ch)
        {
            // The checks run in priority order and the first match wins: ruler, then spouse,
            // child, same dynasty, foreign origin, and finally plain courtier. So a ruler's son
            // who is also in the dynasty reads "сын правителя". A missing ruler record skips the
            // spouse and dynasty checks.
            var realm = sim.RealmOf(c);
            if (realm == null || ch == null) return "";
            var ruler = sim.Person(realm.Ruler);
            string place;
            // The ruler returns the bare title here, before the council lookup, so a ruler's line
            // never gets a post prefix.
            if (ch.Id == realm.Ruler) return RealmRules.RulerTitle(realm.Government, ch.Female);
            else if (ruler != null && ruler.Spouse == ch.Id) place = ch.Female ? "супруга правителя" : "супруг правителя";
            else if (sim.IsChildOf(ch, realm.Ruler)) place = ch.Female ? "дочь правителя" : "сын правителя";
            else if (ruler != null && ch.Dynasty == ruler.Dynasty) place = "из правящей семьи";
            else if (ch.Origin != c) place = "из страны " + sim.World.Countries[ch.Origin.Value].Name;
            else place = ch.Female ? "придворная" : "придворный";
            // IndexOf gives -1 for someone not on the council, and the place is left as it is. For
            // seat 1 the result is, for example, "маршал, из правящей семьи".
            int post = Array.IndexOf(realm.Council, ch.Id);
            if (post >= 0) place = PostName[post].ToLowerInvariant() + ", " + place;
            return place;
        }

        /// <summary>
        /// Only a coup and an assassination get their own wording. Every other cause reads as
        /// "умер".
        /// </summary>
        public static string DeathCauseText(DeathCause c)
        {
            return c switch
            {
                DeathCause.Coup => "свергнут",
                DeathCause.Assassinated => "убит заговорщиками",
                _ => "умер",
            };
        }

        // Интриги.

        public static readonly string[] SchemeName =
        {
            "Кража из казны", "Диверсия", "Поиск компромата", "Разжигание волнений",
            "Повод для войны", "Покушение на правителя", "Поддержка переворота",
        };

        // Пункты из описания: что случится для противника и в чём польза.
        public static readonly string[] SchemeTip =
        {
            "Агенты выводят до 12 % казны противника (не больше 80 млн) в вашу.",
            "Взрыв на важном объекте: НПЗ, электростанции, заводе, аэродроме или позиции ПВО.",
            "Сведения, порочащие правителя. Ими можно шантажировать: взять деньги, получить рычаг или обнародовать.",
            "Стабильность противника −20, легитимность его правителя −5.",
            "Сфабрикованные доказательства: объявление войны не испортит отношения с остальными странами и не ударит по легитимности. Действует два года.",
            "Правитель погибает, власть переходит к наследнику, стабильность падает на 25. Если вас раскроют, у них появится повод для войны.",
            "Только при стабильности ниже " + IntrigueRules.CoupMaxStability + ". Власть берёт военный, благодарный вам: отношения +40 на два года.",
        };

        /// <summary>
        /// The scheme tips above splice in IntrigueRules.CoupMaxStability once, when the static
        /// arrays are built. These four secret labels are fixed text, looked up by position.
        /// </summary>
        public static readonly string[] SecretName =
        {
            "Казнокрадство", "Тайная связь", "Тайный сговор с врагами страны", "Участие в заговоре",
        };
    }
}
