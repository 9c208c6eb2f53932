/*
 * Builds the Court tab of the HUD. It shows a ruler card, bars for legitimacy and stability, a
 * government selector, either an election or a succession section, buttons to address the nation
 * or abdicate, a council list and a court list, plus helpers that list who can marry. Widgets are
 * created once per build at absolute positions, with a running y coordinate handed from helper to
 * helper. Values that drift over time are written by closures added to _courtLive. Structural
 * facts go into the RulerKey string instead. Player actions report their result through CourtDone,
 * and choosing a country resets the court target state before calling RefreshCourt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game
{
    /// <summary>The Court tab: who rules, how the country is run, who else is at court, and marriages
    /// between rulers.</summary>
    public sealed partial class GameHud
    {
        // ---------------------------------------------------------------- shared pieces

        float RulerCard(Simulation sim, Transform parent, CountryId c, float x, float y, float w)
        {
            // Draws a fixed 128-high card at (x, y) and returns the next free y, which is y + 136,
            // leaving an 8-pixel gap. Passive text is built once, and the subtitle and skill
            // values are refreshed by closures in _courtLive.
            var realm = sim.RealmOf(c);
            var ruler = sim.RulerOf(c);
            var card = UiFactory.Frame(parent, "Ruler", FrameStyle.Inset,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(w, 128));
            var frame = card.rectTransform;
            UiFactory.Place(frame, x, y, w, 128);
            var strip = UiFactory.NewShape(card.transform, "Strip");
            // A 4-pixel strip in the country's map colour sits on the card's left edge. It ignores
            // raycasts so that it never takes pointer events from the card.
            strip.color = game.map.CountryColor(c);
            strip.raycastTarget = false;
            UiFactory.Place(strip.rectTransform, 0, 0, 4, 128);
            // With no ruler, only the frame and strip are drawn, but the same height is still
            // reserved, so callers lay out the same either way.
            if (ruler == null) return y + 128 + 8f;

            Txt(card.transform, RealmRules.RulerTitle(realm.Government, ruler.Female).ToUpperInvariant() + " · " + RealmText.GovernmentShort(realm.Government).ToUpperInvariant(),
                11, UiTheme.TextDim, 16, 8, w - 30, 16).characterSpacing = 2f;
            Txt(card.transform, ruler.FullName, 19, UiTheme.Text, 16, 24, w - 30, 28);
            var sub = Txt(card.transform, "", 12, UiTheme.TextDim, 16, 52, w - 30, 18);
            // The accession year is StartDate plus RulerSince ticks times TickMinutes minutes. For
            // example, RulerSince 1000 with 60-minute ticks lands 60000 minutes (about 41.7 days)
            // after the start. The last part shows the ruler count once there has been more than
            // one ruler, and the dynasty otherwise.
            _courtLive.Add(() => SetT(sub, RealmText.Years(sim.AgeOf(ruler)) + " · у власти с " + SimRules.StartDate.AddMinutes(realm.RulerSince * SimRules.TickMinutes).Year + " года · "
                                         + (realm.RulersSoFar > 1 ? realm.RulersSoFar + "-й правитель за игру" : "династия " + ruler.Dynasty)));

            float tx = 16;
            foreach (var tr in ruler.Traits)
            {
                // The tooltip closure reads this local copy of the trait.
                var trait = tr;
                var pill = UiFactory.Pill(card.transform, out var label);
                UiFactory.SetPill(pill, label, RealmText.TraitName(trait, ruler.Female),
                    RealmText.TraitGood(trait) ? UiTheme.Good : UiTheme.Warn);
                UiFactory.Place(pill, tx, 74, pill.sizeDelta.x, 20);
                pill.GetComponent<UiShape>().raycastTarget = true;
                Tooltip.Attach(pill.gameObject, () => RealmText.TraitTip(trait));
                // Pills run left to right, each advancing by its own width plus a 6-pixel gap.
                tx += pill.sizeDelta.x + 6f;
            }

            // Five equal skill columns fill w − 32. With w = 474, each column is 88.4 wide, the
            // label is 44 wide at the column start, and the value begins 40 pixels in.
            float SkW = (w - 32f) / 5f;
            for (int i = 0; i < 5; i++)
            {
                // The index i doubles as the Skill value, so SkillShort and SkillTip must be
                // ordered like the Skill enum.
                var sk = (Skill)i;
                var name = Txt(card.transform, RealmText.SkillShort[i], 10, UiTheme.TextMute, 16 + i * SkW, 102, 44, 18);
                name.raycastTarget = true;
                // The tooltip calls RulerOf(c) again when it opens, so it shows the current
                // ruler's own skill next to the realm total that includes the advisor.
                Tooltip.Attach(name.gameObject, () => RealmText.SkillTip[(int)sk] + "\nПравитель: " + sim.SkillOf(sim.RulerOf(c), sk)
                    + ", вместе с советником: " + Math.Round(sim.RealmSkill(c, sk)));
                var value = Txt(card.transform, "", 15, UiTheme.Text, 16 + i * SkW + 40, 100, 40, 22, TextAlignmentOptions.MidlineLeft, true);
                _courtLive.Add(() =>
                {
                    var have = sim.RealmSkill(c, sk);
                    SetT(value, Math.Round(have).ToString());
                    // The colour tests the unrounded value. A value of 13.6 displays as "14" but
                    // keeps the normal colour; 14 and above is good, below 10 is a warning.
                    value.color = have >= 14 ? UiTheme.Good : have < 10 ? UiTheme.Warn : UiTheme.Text;
                });
            }
            return y + 128 + 8f;
        }

        float CourtBar(Transform parent, float x, float y, float w, string label, Func<(float v, Color c, string text)> get, string tip)
        {
            // The label takes 150 pixels, the bar starts at x + 154 and is w − 270 wide, and the
            // value is right-aligned in the last 108 pixels. With w = 474, the bar spans x+154 to
            // x+358. The method returns y + 26.
            var l = Txt(parent, label, 13, UiTheme.TextDim, x, y, 150, 22);
            l.raycastTarget = true;
            // A label gets a tooltip only when tip is not null.
            if (tip != null) Tooltip.Attach(l.gameObject, () => tip);
            var bar = UiFactory.Bar(parent, w - 270, 6, 0);
            UiFactory.Place(bar.Root, x + 154, y + 8, w - 270, 6);
            var value = Txt(parent, "", 13, UiTheme.Text, x + w - 108, y, 108, 22, TextAlignmentOptions.MidlineRight, true);
            _courtLive.Add(() =>
            {
                var (v, c, text) = get();
                // get runs on every live update, and its fraction is clamped to 0..1 before it
                // fills the bar.
                UiFactory.SetBar(bar, Mathf.Clamp01(v), c);
                SetT(value, text);
            });
            return y + 26;
        }

        /// <summary>
        /// Thresholds on a 0–100 scale: 60 and above is good, 30 up to 60 is a warning, below 30 is
        /// danger.
        /// </summary>
        static Color LevelColor(double v) => v >= 60 ? UiTheme.Good : v >= 30 ? UiTheme.Warn : UiTheme.Danger;

        /// <summary>One button per other country, each with the country's colour on a strip at its edge.</summary>
        float CountryChips(Simulation sim, Transform page)
        {
            // known counts every country except the player's. The available width, minus 6-pixel
            // gaps, is shared among them, each button is capped at 236, and Max(1, known) avoids
            // dividing by zero in a one-country world.
            int known = sim.World.Countries.Count - 1;
            float w = Mathf.Min(236f, (CourtW - 6f * (known - 1)) / Mathf.Max(1, known));
            int pos = 0;
            for (int j = 0; j < sim.World.Countries.Count; j++)
            {
                // pos counts only the buttons actually placed, so skipping the player's own
                // country leaves no hole.
                if (j == Me.Value) continue;
                var id = new CountryId(j);
                var b = UiFactory.TextButton(page, sim.World.Countries[j].Name, id == _courtTarget ? ButtonStyle.Primary : ButtonStyle.Neutral,
                    () => { _courtTarget = id; _courtMsg = ""; _marryTheirs = -1; _courtUseHook = false; RefreshCourt(); });
                b.Label.overflowMode = TextOverflowModes.Ellipsis;
                UiFactory.Place(b.Background.rectTransform, pos * (w + 6f), 0, w, 32);
                var strip = UiFactory.NewShape(b.Background.transform, "Strip");
                strip.color = game.map.CountryColor(id);
                strip.raycastTarget = false;
                UiFactory.Place(strip.rectTransform, 0, 0, 4, 32);
                pos++;
            }
            // A fixed 44 is returned: the 32-pixel buttons plus a 12-pixel gap.
            return 44f;
        }
        // ---------------------------------------------------------------- own court

        /// <summary>Everything this page depends on: if any of it changes, the page must be rebuilt.</summary>
        string RulerKey(Simulation sim)
        {
            // Fields are separated by '|'. Each courtier adds its id, 'm' or 's' for married or
            // single, and 'a' or 'c' for adult or child, so a wedding or a coming of age changes
            // the key even when the court's membership does not.
            var realm = sim.RealmOf(Me);
            var key = new StringBuilder().Append(Me.Value).Append('|').Append(realm.Government).Append('|').Append(realm.Ruler).Append('|')
                .Append(sim.HeirOf(Me)).Append('|').Append(realm.DesignatedHeir).Append('|').Append(realm.Endorsed).Append('|');
            foreach (var id in realm.Council) key.Append(id).Append(',');
            foreach (var id in realm.Court)
            {
                var c = sim.Person(id);
                key.Append(id).Append(c.Spouse >= 0 ? 'm' : 's').Append(sim.IsAdult(c) ? 'a' : 'c');
            }
            key.Append('|').Append(sim.CanAddressNation(Me)).Append('|');
            // The four Government values 0..3 each add their reform result as an integer, so the
            // key changes when one becomes available or blocked.
            for (int g = 0; g < 4; g++) key.Append((int)sim.CanReform(Me, (Government)g));
            foreach (var id in sim.ElectionCandidates(Me)) key.Append('e').Append(id);
            return key.Append('|').Append(_courtMsg).ToString();
        }

        void BuildRulerPage(Simulation sim, RectTransform page)
        {
            // The left column holds the ruler, bars, government and succession. The right column,
            // starting at CourtRightX, holds the council and the court.
            var realm = sim.RealmOf(Me);
            float y = RulerCard(sim, page, Me, 0f, 0f, CourtColW);
            // Legitimacy and stability are on a 0–100 scale, so dividing by 100 gives the bar
            // fill.
            y = CourtBar(page, 0f, y, CourtColW, "Легитимность", () =>
                ((float)realm.Legitimacy / 100f, LevelColor(realm.Legitimacy), Math.Round(realm.Legitimacy).ToString()),
                "Право правителя на власть. Растёт со временем, от победных войн и обращений к нации; падает от высоких налогов, долгов, оккупации городов, проигранных войн и войн без повода. От неё зависит стабильность.");
            y = CourtBar(page, 0f, y, CourtColW, "Стабильность", () =>
            {
                var target = sim.StabilityTarget(Me);
                // The arrow shows which way stability is drifting, with a 0.5 dead band. At
                // stability 40, a target of 40.4 shows no arrow, while a target of 41 shows ▲.
                var arrow = target > realm.Stability + 0.5 ? " ▲" : target < realm.Stability - 0.5 ? " ▼" : "";
                return ((float)realm.Stability / 100f, LevelColor(realm.Stability), Math.Round(realm.Stability).ToString() + arrow);
            }, "Порядок в стране: налоги и прирост резервов от −15 % (при нуле) до +5 % (при ста). Ниже " + RealmRules.CoupStability + " возможен переворот. Стремится к уровню, который задают легитимность, форма правления, усталость от войны и налоги.");
            var effect = Txt(page, "", 12, UiTheme.TextDim, 0f, y, CourtColW, 18);
            // These three percentages are recomputed on every live update, because stability and
            // skills change without a rebuild.
            _courtLive.Add(() => SetT(effect, "Налоги и резервы от стабильности: " + Percent(RealmRules.StabilityFactor(realm.Stability))
                + " · управление: " + Percent(sim.SkillFactor(Me, Skill.Stewardship)) + " · бой: " + Percent(sim.SkillFactor(Me, Skill.Martial))));
            y += 18f + 8f;

            y = CourtHeader(page, "Форма правления", 0f, y, CourtColW);
            // The option order must match the Government enum, because the clicked index is cast
            // straight to Government.
            var seg = UiFactory.Segmented(page, new[] { "Монархия", "Республика", "Диктатура", "Олигархия" }, () => (int)realm.Government, i =>
            {
                var next = (Government)i;
                var why = sim.CanReform(Me, next);
                // Clicking the current form does nothing. Any result other than Ok or AtWar is
                // reported with the two-year cooldown message.
                if (why == ReformResult.Same) return;
                if (why != ReformResult.Ok) { CourtDone(false, why == ReformResult.AtWar ? "Во время войны форму правления не меняют"
                    : "Со времени прошлой реформы должно пройти два года"); return; }
                // The reform only runs in the confirm callback. RefreshCourt on the line below
                // runs as soon as the dialog opens, before any choice is made.
                ConfirmDialog.Show("Сменить форму правления", "Новая форма: " + RealmRules.GovernmentName(next).ToLowerInvariant() + ". Легитимность −" + RealmRules.ReformLegitimacyCost
                    + ", стабильность −" + RealmRules.ReformStabilityCost + ". Следующая реформа возможна через два года.\n\n" + RealmText.GovernmentTip(next),
                    "Сменить", ButtonStyle.Warn, () => CourtDone(sim.ReformGovernment(Me, next) == ReformResult.Ok, ""), true);
                RefreshCourt();
            }, CourtColW);
            UiFactory.Place(seg.Root, 0, y, CourtColW, 32);
            // On each live update the control is re-synced to realm.Government.
            _courtLive.Add(() => seg.Refresh(false));
            y += 32f + 6f;
            Wrapped(page, RealmText.GovernmentTip(realm.Government), 12, UiTheme.TextDim, 0, y, CourtColW, 52);
            y += 56f + 2f;

            y = CourtHeader(page, realm.Government == Government.Republic ? "Выборы" : "Преемник", 0f, y, CourtColW);
            if (realm.Government == Government.Republic)
            {
                var when = Txt(page, "", 13, UiTheme.Text, 0f, y, CourtColW, 20);
                // Terms counts completed terms, so Terms + 1 is shown as the current term out of
                // MaxTerms.
                _courtLive.Add(() => SetT(when, "Следующие выборы: " + DateText(realm.NextElection)
                    + " · срок правителя: " + (realm.Terms + 1) + " из " + RealmRules.MaxTerms));
                y += 22f + 2f;
                foreach (var cid in sim.ElectionCandidates(Me))
                {
                    int candidate = cid;
                    var person = sim.Person(cid);
                    Txt(page, person.FullName + (cid == realm.Ruler ? " — действующий правитель" : ""), 13, UiTheme.Text, 0f, y, 270f, 26);
                    var support = Txt(page, "", 13, UiTheme.TextDim, 274f, y, 70f, 26, TextAlignmentOptions.MidlineRight, true);
                    // candidate is a per-iteration copy that the forecast closure captures.
                    _courtLive.Add(() => SetT(support, Math.Round(sim.ElectionForecast(Me, candidate)).ToString()));
                    // A new candidate only appears when a new adult joins the court, which rebuilds the page,
                    // so the label cannot go stale.
                    if (cid != realm.Ruler)
                    {
                        // The button toggles: clicking an already endorsed candidate sends -1 to
                        // withdraw the endorsement.
                        bool endorsed = realm.Endorsed == cid;
                        UiFactory.Place(UiFactory.TextButton(page, endorsed ? "Поддержан" : "Поддержать", endorsed ? ButtonStyle.Primary : ButtonStyle.Neutral,
                            () => CourtDone(sim.Endorse(Me, endorsed ? -1 : candidate), ""), () =>
                                "Поддержка правящей партии добавляет кандидату 6 пунктов. Число слева — ожидаемая поддержка без учёта случайностей кампании.",
                            null).Background.rectTransform, 354, y, 120, 26);
                    }
                    y += 26f + 4f;
                }
            }
            else
            {
                // There may be no heir. In that case successor is null, and the line turns red and
                // says that a random person will take power.
                int heir = sim.HeirOf(Me);
                var successor = sim.Person(heir);
                // how is fixed at build time. Both HeirOf and DesignatedHeir are part of RulerKey,
                // so it cannot go stale without a rebuild.
                string how = realm.Government == Government.Monarchy ? (realm.DesignatedHeir == heir ? "назван правителем" : "по праву рождения")
                    : realm.Government == Government.Dictatorship ? (realm.DesignatedHeir == heir ? "назван правителем" : "сильнейший при дворе")
                    : "его выберет совет";
                var line = Txt(page, "", 14, successor == null ? UiTheme.Danger : UiTheme.Text, 0f, y, CourtColW, 22);
                _courtLive.Add(() => SetT(line, successor == null ? "Наследника нет: после правителя власть захватит случайный человек"
                    : RealmRules.HeirTitle(realm.Government) + ": " + successor.FullName + ", " + RealmText.Years(sim.AgeOf(successor)) + " — " + how));
                y += 24f + 2f;
                Wrapped(page, realm.Government == Government.Oligarchy
                    ? "Совет сам выбирает самого умелого управленца и интригана; назначить преемника нельзя."
                    : realm.Government == Government.Monarchy
                        ? "Наследника можно назвать среди членов династии (кнопка с короной в списке двора). Обойти старшего ребёнка стоит 10 легитимности."
                        : "Преемником можно назвать любого взрослого при дворе (кнопка с короной в списке).", 12, UiTheme.TextDim, 0f, y, CourtColW, 36);
                y += 40f;
            }

            // Interactability is set only at build time. CanAddressNation is part of RulerKey, so
            // a change in it rebuilds the page.
            var address = UiFactory.TextButton(page, "Обращение к нации — " + RealmRules.AddressCost + " млн", ButtonStyle.Primary,
                () => CourtDone(sim.AddressNation(Me), ""), () => "Празднества и речь правителя: легитимность +" + RealmRules.AddressLegitimacy
                    + ", стабильность +3. Не чаще раза в " + RealmRules.AddressCooldownDays + " дней.",
                IconAtlas.Icon.Crown);
            address.Button.interactable = sim.CanAddressNation(Me);
            // The bottom buttons sit at a fixed y of 544 whatever the height of the content above
            // them, and the message line goes just above them at 522.
            UiFactory.Place(address.Background.rectTransform, 0f, 544, 290f, 36);
            var abdicate = UiFactory.TextButton(page, "Отречься", ButtonStyle.Warn,
                () => ConfirmDialog.Show("Отречение", "Правитель передаёт власть преемнику и остаётся при дворе. Легитимность −5.",
                    "Отречься", ButtonStyle.Warn, () => CourtDone(sim.Abdicate(Me), ""), true),
                () => "Передать власть преемнику");
            // Abdication is enabled only when HeirOf returns a non-negative id.
            abdicate.Button.interactable = sim.HeirOf(Me) >= 0;
            UiFactory.Place(abdicate.Background.rectTransform, 298, 544, 176f, 36);
            if (_courtMsg.Length > 0) Txt(page, _courtMsg, 12, UiTheme.Warn, 0f, 522, CourtColW, 18);

            float rx = CourtRightX, rw = CourtColW;

            // Council column.
            float ry = CourtHeader(page, "Совет", rx, 0f, rw);
            // Four posts. The index i is used at once as the CouncilPost, the slot in
            // realm.Council and the index into PostName.
            for (int i = 0; i < 4; i++)
            {
                var post = (CouncilPost)i;
                var skill = RealmRules.PostSkill(post);
                var person = sim.Person(realm.Council[i]);
                var role = Txt(page, RealmText.PostName[i], 13, UiTheme.TextDim, rx, ry, 118, 28);
                var who = Txt(page, person == null ? "место свободно" : person.FullName, 13, person == null ? UiTheme.Danger : UiTheme.Text, rx + 120, ry, 196, 28);
                var info = Txt(page, person == null ? "" : RealmText.SkillShort[(int)skill].ToLowerInvariant() + " " + sim.SkillOf(person, skill), 12, UiTheme.TextDim, rx + 318, ry, 80, 28, TextAlignmentOptions.MidlineRight, true);
                UiFactory.Place(UiFactory.IconButton(page, IconAtlas.Icon.ChevronRight, 26, () =>
                {
                    // The chevron cycles the post. Living adult courtiers other than the ruler are
                    // ranked by the post's skill, highest first, with ties going to the lower id.
                    // The next one after the current holder is picked, wrapping around. With a
                    // ranking of [7, 3, 9], holder 3 gives 9 and holder 9 gives 7. A holder
                    // missing from the list gives an IndexOf of -1, which picks ranked[0], the
                    // best.
                    var ranked = new List<int>();
                    foreach (var cid in realm.Court)
                    {
                        var c = sim.Person(cid);
                        if (c.Alive && cid != realm.Ruler && sim.IsAdult(c)) ranked.Add(cid);
                    }
                    ranked.Sort((a, b) =>
                    {
                        int cmp = sim.SkillOf(sim.Person(b), skill).CompareTo(sim.SkillOf(sim.Person(a), skill));
                        return cmp != 0 ? cmp : a.CompareTo(b);
                    });
                    // With nobody eligible, the click does nothing.
                    if (ranked.Count == 0) return;
                    int at = ranked.IndexOf(realm.Council[(int)post]);
                    CourtDone(sim.Appoint(Me, post, ranked[(at + 1) % ranked.Count]), "");
                }, () => "Назначить следующего по способностям. Советник добавляет стране половину своего навыка: " + RealmText.SkillName[(int)skill].ToLowerInvariant() + ".",
                    null).Background.rectTransform, rx + rw - 26, ry + 1, 26, 26);
                ry += 28f + 2f;
            }

            // Court column: everyone at the palace except the ruler.
            ry += 8f;
            ry = CourtHeader(page, "Двор и семья", rx, ry, rw);
            Txt(page, "ИМЯ", 10, UiTheme.TextMute, rx, ry, 170, 14);
            Txt(page, "ВОЗРАСТ", 10, UiTheme.TextMute, rx + 276, ry, 50, 14, TextAlignmentOptions.MidlineRight);
            var skillsHead = Txt(page, " Д  В  У  И  З", 12, UiTheme.TextMute, rx + 332, ry, 96, 14, TextAlignmentOptions.MidlineLeft, true);
            skillsHead.raycastTarget = true;
            Tooltip.Attach(skillsHead.gameObject, () => "Навыки: дипломатия, военное дело, управление, интрига, учёность");
            ry += 16f;
            int shown = 0;
            foreach (var id in realm.Court)
            {
                // The ruler is skipped and at most 13 rows are drawn. Because the loop uses
                // continue, it still walks the rest of the court without drawing it.
                if (id == realm.Ruler || shown >= 13) continue;
                var c = sim.Person(id);
                int person = id;
                // The current heir's name is drawn in the accent colour.
                var name = Txt(page, c.FullName, 13, sim.HeirOf(Me) == id ? UiTheme.Accent : UiTheme.Text, rx, ry, 168, 26);
                name.raycastTarget = true;
                Tooltip.Attach(name.gameObject, () =>
                {
                    // The tooltip text is built when it opens, from the person c captured here,
                    // including traits and spouse.
                    var sb = new StringBuilder(c.FullName + " — " + RealmText.Role(sim, Me, c));
                    foreach (var tr in c.Traits) sb.Append('\n').Append(RealmText.TraitTip(tr));
                    if (c.Spouse >= 0) sb.Append("\nВ браке: ").Append(RealmText.PersonName(sim, c.Spouse));
                    return sb.ToString();
                });
                Txt(page, RealmText.Role(sim, Me, c), 11, UiTheme.TextDim, rx + 170, ry, 116, 26);
                var age = Txt(page, "", 12, UiTheme.TextDim, rx + 286, ry, 40, 26, TextAlignmentOptions.MidlineRight, true);
                _courtLive.Add(() => SetT(age, ((int)sim.AgeOf(c)).ToString()));
                Txt(page, SkillsLine(sim, c), 12, UiTheme.Text, rx + 332, ry, 96, 26, TextAlignmentOptions.MidlineLeft, true);

                // The crown appears only where DesignateHeir is allowed. It toggles, sending -1
                // when the person is already the chosen heir, and SetActive marks the chosen
                // state.
                if (sim.CanDesignateHeir(Me, id) == HeirResult.Ok)
                {
                    bool chosen = realm.DesignatedHeir == id;
                    var crown = UiFactory.IconButton(page, IconAtlas.Icon.Crown, 24, () =>
                        CourtDone(sim.DesignateHeir(Me, chosen ? -1 : person) == HeirResult.Ok, ""),
                        () => chosen ? "Назван преемником. Нажмите, чтобы отменить" : "Назвать преемником");
                    UiFactory.SetActive(crown, chosen);
                    UiFactory.Place(crown.Background.rectTransform, rx + rw - 50, ry + 1, 24, 24);
                }
                // The ring is shown only for unmarried adults, and MarryLocal counts as a success
                // when it returns a non-negative value.
                if (c.Spouse < 0 && sim.IsAdult(c))
                    UiFactory.Place(UiFactory.IconButton(page, IconAtlas.Icon.Ring, 24,
                        () => CourtDone(sim.MarryLocal(Me, person) >= 0, ""),
                        () => "Брак с кем-то из местной знати. Брак с чужим двором, который сближает страны, предлагают на вкладке «Дипломатия».", null).Background.rectTransform, rx + rw - 24, ry + 1, 24, 24);
                ry += 26f + 1f;
                shown++;
            }
        }
        /// <summary>
        /// Lists living, unmarried, adult courtiers of the player's realm in court order. Unlike
        /// the council ranking, this includes the ruler.
        /// </summary>
        List<int> MarriageOwn(Simulation sim)
        {
            var list = new List<int>();
            foreach (var id in sim.RealmOf(Me).Court)
            {
                var c = sim.Person(id);
                if (c.Alive && c.Spouse < 0 && sim.IsAdult(c)) list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// An own value below zero means nobody is chosen yet, so the list is empty. Otherwise it
        /// holds the members of the target's court for whom CanOfferMarriage accepts the pairing.
        /// </summary>
        List<int> MarriageTheirs(Simulation sim, int own)
        {
            var list = new List<int>();
            if (own < 0) return list;
            foreach (var id in sim.RealmOf(_courtTarget).Court)
                if (sim.CanOfferMarriage(Me, own, _courtTarget, id)) list.Add(id);
            return list;
        }
    }
}
