/*
 * Builds the court's intrigue page and the shell of the diplomacy interface for the player's
 * country. The intrigue page stacks rows down a left column by passing a running y from one helper
 * to the next. That column holds the network strength, the spy funding and counter-intelligence
 * selectors, and the secrets, hooks and claims we hold. A right column lists the active and
 * startable schemes. Values that change while the page is open are wrapped in closures added to
 * _courtLive, and button handlers change the simulation and then report through CourtDone. The
 * diplomacy part creates the country window, the proposal tray and the editor, refreshes them on a
 * timer, and formats treaty clauses, dates and amounts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;

namespace Frontline.Game
{
    public sealed partial class GameHud
    {
        /// <summary>Active schemes against the target, with a live bar and chance.</summary>
        void BuildIntriguePage(Simulation sim, RectTransform page)
        {
            // Every closure below captures this local, so they all keep showing the country the
            // page was built for.
            var target = _courtTarget;
            string tname = sim.World.Countries[target.Value].Name;
            // Each layout helper returns the y just below what it drew, and that value is the top
            // of the next row.
            float y = CountryChips(sim, page);
            y = CourtHeader(page, "Наша сеть: " + tname, 0, y, CourtColW);
            // The network is on a 0–100 scale, so a level of 37.6 fills the bar to 0.376 and reads
            // "38 из 100".
            y = CourtBar(page, 0, y, CourtColW, "Агентурная сеть",
                () => { double v = sim.NetworkLevel(Me, target);
                        return ((float)(v / 100), UiTheme.Accent, Math.Round(v) + " из 100"); },
                "Чем сильнее сеть, тем больше операций доступно и тем выше шанс " +
                "успеха. Провалы и разоблачения её ослабляют.");
            // This label is created empty and filled by the live closure below.
            var growth = Txt(page, "", 12, UiTheme.TextDim, 0, y, CourtColW, 18);
            _courtLive.Add(() => {
                // Growth is computed at the current funding level, and its sign picks the wording:
                // −1.24 shows as "слабеет на 1.2" in the RuC format.
                double g = sim.NetworkGrowth(Me, target, sim.SpyFunding(Me, target));
                SetT(growth, (g >= 0 ? "растёт на " : "слабеет на ")
                    + Math.Abs(g).ToString("0.0", RuC) + " в день · наша интрига "
                    + Math.Round(sim.RealmSkill(Me, Skill.Intrigue))
                    + " против их " + Math.Round(sim.RealmSkill(target, Skill.Intrigue)));
            });
            // Moves past the 18-pixel growth line.
            y += 22;
            // The selected segment index is cast straight to and from the SpyFunding enum, so the
            // order of the labels must match the enum order.
            Txt(page, "Финансирование", 13, UiTheme.Text, 0, y, 150, 32);
            // Labels fit the wide left column, so every amount and its cost stay visible.
            UiFactory.Place(UiFactory.Segmented(page,
                new[] { "Нет",
                        "Скромное · " + IntrigueRules.FundingPerDay[(int)SpyFunding.Modest].ToString("0.0", RuC),
                        "Щедрое · " + IntrigueRules.FundingPerDay[(int)SpyFunding.Lavish].ToString("0.0", RuC) },
                () => (int)sim.SpyFunding(Me, target),
                i => { sim.SetSpyFunding(Me, target, i); sim.RefreshEconomyRates();
                       // Economy rates are refreshed before CourtDone so the upkeep line below
                       // already includes the new cost.
                       CourtDone(true); }, 320).Root, 154, y, 320, 32);
            y += 44;
            y = CourtHeader(page, "Контрразведка", 0, y, CourtColW);
            Txt(page, "Защита страны", 13, UiTheme.Text, 0, y, 150, 32);
            // Uses the same index-to-enum mapping as funding, here with the CounterIntel values
            // for our own country.
            UiFactory.Place(UiFactory.Segmented(page,
                new[] { "Нет",
                        "Обычная · " + IntrigueRules.CounterIntelPerDay[(int)CounterIntel.Basic].ToString("0.00", RuC),
                        "Усиленная · " + IntrigueRules.CounterIntelPerDay[(int)CounterIntel.Strong].ToString("0.0", RuC) },
                () => (int)sim.CounterIntel(Me),
                i => { sim.SetCounterIntel(Me, i); sim.RefreshEconomyRates();
                       CourtDone(true); }, 320).Root, 154, y, 320, 32);
            y += 36;
            // Shows total intelligence upkeep from our economy, which covers funding for every
            // target plus counter-intelligence.
            var cost = Txt(page, "", 12, UiTheme.TextDim, 0, y, CourtColW, 18);
            _courtLive.Add(() => SetT(cost,
                "Чужим сетям труднее расти, операции против нас чаще срываются и "
                + "раскрываются · всего на разведку: "
                + Money1(sim.Economy(Me).IntrigueUpkeep) + " млн в день"));
            y += 28;
            y = CourtHeader(page, "Компромат, рычаги и поводы для войны", 0, y, CourtColW);
            // Set by any of the three lists below, and used to decide whether to show the
            // empty-state hint.
            bool any = false;
            foreach (var s in sim.Secrets)
            {
                // Uses continue rather than break, so once y passes 488 the remaining secrets are
                // skipped. Each secret takes 58 pixels, so the last one still ends above the
                // message line at 562.
                if (s.Holder != Me || y > 488) continue;
                any = true;
                // Hooks are offered only against targets the simulation does not report as human.
                bool human = sim.IsHuman(s.Target);
                Txt(page, RealmText.SecretName[(int)s.Kind] + " — "
                    + RealmText.RulerLine(sim, s.Target)
                    + " (" + sim.World.Countries[s.Target.Value].Name + ")",
                    13, UiTheme.Text, 0, y, CourtColW, 20);
                y += 22;
                // Player-facing results of the secret dealings.
                double demand = sim.BlackmailDemand(s.Id);
                var money = UiFactory.TextButton(page,
                    "Деньги: " + Math.Round(demand) + " млн", ButtonStyle.Primary, () => {
                        var r = sim.BlackmailForMoney(Me, s.Id);
                        // Success and a shortage of money get their own messages, and any other
                        // result gets the generic one.
                        CourtDone(r == ActionResult.Ok,
                            r == ActionResult.Ok ? "Они заплатили за молчание"
                            : r == ActionResult.NoMoney
                                ? "Платить отказались: казна не позволяет. Компромат остаётся у нас"
                                : "Сейчас это невозможно");
                    }, () => "Потребовать плату за молчание. Платят, если в казне хотя бы в "
                             + "полтора раза больше. Отношения −25.");
                // After a demand has been made on this secret, both the money and the hook buttons
                // are disabled. Only exposing it is still possible.
                money.Button.interactable = !s.Demanded;
                UiFactory.Place(money.Background.rectTransform, 0, y, 152, 28);
                // Trading the secret for a hook: their ruler accepts one proposal of our choosing.
                var hook = UiFactory.TextButton(page, "Рычаг", ButtonStyle.Neutral, () =>
                    CourtDone(sim.TakeHook(Me, s.Id) == ActionResult.Ok,
                        "Теперь их правитель у нас в руках: одно соглашение он примет без спора"),
                    () => "Обменять компромат на рычаг: правитель согласится на одно предложение по нашему "
                          + "выбору (вкладка «Дипломатия»). Отношения −15.");
                // The hook also needs a non-human target.
                hook.Button.interactable = !s.Demanded && !human;
                UiFactory.Place(hook.Background.rectTransform, 160, y, 152, 28);
                UiFactory.Place(UiFactory.TextButton(page, "Обнародовать", ButtonStyle.Danger, () =>
                    CourtDone(sim.ExposeSecret(Me, s.Id) == ActionResult.Ok, "Компромат обнародован"),
                    () => "Их правитель теряет 20 легитимности, страна — 10 стабильности. Отношения −40.")
                    .Background.rectTransform, 320, y, 154, 28);
                y += 36;
            }
            foreach (var h in sim.Hooks)
            {
                // Hooks may go a little lower than secrets (down to 540), since each takes only
                // one 20-pixel line.
                if (h.Holder != Me || y > 540) continue;
                any = true;
                Txt(page, "· Рычаг: " + RealmText.RulerLine(sim, h.Target)
                    + " (" + sim.World.Countries[h.Target.Value].Name + ")",
                    13, UiTheme.Accent, 0, y, CourtColW, 20);
                y += 20;
            }
            foreach (var cl in sim.Claims)
            {
                // Claims are listed in both directions: ones we hold and ones held against us.
                if (cl.Holder != Me && cl.Target != Me) continue;
                if (y > 540) continue;
                any = true;
                // Our claims are drawn in the Good colour and claims against us in Danger.
                bool mine = cl.Holder == Me;
                Txt(page, "· " + (mine ? "Наш повод для войны: " + sim.World.Countries[cl.Target.Value].Name
                                       : "Повод для войны против нас: " + sim.World.Countries[cl.Holder.Value].Name)
                    + " — до " + DateText(cl.UntilTick), 13,
                    mine ? UiTheme.Good : UiTheme.Danger, 0, y, CourtColW, 20);
                y += 20;
            }
            // Shown only when no secret, hook or claim was listed.
            if (!any)
                Txt(page, "Пока ничего. Компромат добывают операцией «" +
                    RealmText.SchemeName[(int)SchemeKind.DigSecret] + "».",
                    13, UiTheme.TextMute, 0, y, CourtColW, 20);
            // The last message sits at a fixed y of 562 across the full court width, whatever the
            // left column used.
            if (_courtMsg.Length > 0)
                Txt(page, _courtMsg, 13, UiTheme.Warn, 0, 562, CourtW, 20);

            // Right column: schemes.
            float rx = CourtRightX, rw = CourtColW;
            // The right column starts at its own y of 44, independent of how far the left column
            // grew.
            float sy = CourtHeader(page, "Операции: " + tname, rx, 44, rw);
            // A null result means no scheme of ours is running against this target, and the
            // progress frame is skipped.
            var active = sim.SchemeAgainst(Me, target);
            if (active != null)
            {
                var frame = UiFactory.Frame(page, "Active", FrameStyle.Inset,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(rw, 52));
                UiFactory.Place(frame.rectTransform, rx, sy, rw, 52);
                Txt(frame.transform, "Идёт операция: " + RealmText.SchemeName[(int)active.Kind].ToLowerInvariant(),
                    13, UiTheme.Accent, 12, 4, 330, 20);
                var bar = UiFactory.Bar(frame.transform, 330, 6);
                UiFactory.Place(bar.Root, 12, 28, 330, 6);
                var sub = Txt(frame.transform, "", 11, UiTheme.TextDim, 12, 34, 330, 16);
                _courtLive.Add(() => {
                    // Progress is the elapsed share of the scheme's span, clamped to 0–1.
                    // Math.Max(1, …) avoids dividing by zero for a zero-length span. For example,
                    // start 100, end 300 and tick 250 give 0.75.
                    float p = Mathf.Clamp01((float)(sim.Tick - active.StartTick)
                                            / Math.Max(1, active.EndTick - active.StartTick));
                    UiFactory.SetBar(bar, p, UiTheme.Accent);
                    // Remaining days use ceiling division, so with 24 ticks a day, 25 ticks left
                    // show as 2 days. The Max clamps an overdue scheme to 0.
                    SetT(sub, "осталось " + Math.Max(0, (active.EndTick - sim.Tick + RealmRules.TicksPerDay - 1) / RealmRules.TicksPerDay)
                        + " дн. · шанс успеха " + Math.Round(sim.SchemeChance(Me, target, active.Kind)) + " %");
                });
                // CancelScheme returns a bool, which is passed straight to CourtDone as the
                // success flag.
                UiFactory.Place(UiFactory.TextButton(frame.transform, "Отменить", ButtonStyle.Neutral,
                    () => CourtDone(sim.CancelScheme(active.Id), "Операция свёрнута"),
                    () => "Потраченные деньги не вернутся").Background.rectTransform, rw - 122, 11, 112, 30);
                sy += 58;
            }
            // Rows follow the SchemeKind values 0..SchemeKinds−1, so every IntrigueRules and
            // RealmText array indexed by k must use the same order.
            for (int k = 0; k < IntrigueRules.SchemeKinds; k++)
            {
                var kind = (SchemeKind)k;
                var start = sim.CanStartScheme(Me, target, kind);
                var row = UiFactory.Frame(page, "Scheme", FrameStyle.Control,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(rw, 50));
                row.color = UiTheme.Card;
                UiFactory.Place(row.rectTransform, rx, sy, rw, 50);
                // A for loop's variable is shared across iterations, so without this copy every
                // closure would read k after the loop ends and index past the arrays.
                int index = k;                   // plain text for this scheme
                Tooltip.Attach(row.gameObject, () => RealmText.SchemeTip[index]);
                // These two kinds get the alert icon, the Danger icon tint and a Danger-styled
                // start button.
                bool bad = kind == SchemeKind.SupportCoup || kind == SchemeKind.InciteUnrest;
                // A warning icon for the dangerous schemes — colour alone is not a signal.
                var icon = UiFactory.Icon(row.transform,
                    bad ? IconAtlas.Icon.Alert
                        : kind == SchemeKind.Sabotage ? IconAtlas.Icon.Economy
                        : kind == SchemeKind.StealFunds ? IconAtlas.Icon.Spy : IconAtlas.Icon.Diplomacy,
                    18, bad ? UiTheme.Danger : UiTheme.TextDim);
                // Anchors the icon to the row's left edge at mid height, 10 pixels in.
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 0.5f);
                icon.rectTransform.pivot = new Vector2(0, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(10, 0);
                Txt(row.transform, RealmText.SchemeName[k], 13, UiTheme.Text, 38, 5, 230, 20);
                // The requirement line turns to the Warn colour only when the network is what
                // blocks the start.
                Txt(row.transform, "сеть от " + IntrigueRules.RequiredNetwork[k]
                    + " · " + IntrigueRules.Days[k] + " дн. · " + IntrigueRules.Cost[k] + " млн",
                    11, start == SchemeStart.WeakNetwork ? UiTheme.Warn : UiTheme.TextDim, 38, 25, 230, 18);
                var chance = Txt(row.transform, "", 15, UiTheme.Text, 262, 10, 76, 30,
                    TextAlignmentOptions.MidlineRight, bold: true);
                _courtLive.Add(() => {
                    double c = sim.SchemeChance(Me, target, kind);
                    // Below the required network the chance reads "—". The colour is still set
                    // from the chance: 72 is Good, 40 is Warn and 20 is Danger.
                    SetT(chance, sim.NetworkLevel(Me, target) < IntrigueRules.RequiredNetwork[index]
                        ? "—" : Math.Round(c) + " %");
                    chance.color = c >= 60 ? UiTheme.Good : c >= 35 ? UiTheme.Warn : UiTheme.Danger;
                });
                // The tooltip reason is chosen from the start check made when the page was built.
                // Ok and any unlisted result fall through to the general explanation of chance.
                string why = start == SchemeStart.WeakNetwork
                    ? "Сеть слишком слаба" : start == SchemeStart.NoMoney ? "Не хватает денег"
                    : start == SchemeStart.AtLimit ? "Одновременно можно вести не больше " + IntrigueRules.MaxSchemes + " операций"
                    : start == SchemeStart.Busy ? "Против этой страны уже идёт операция"
                    : start == SchemeStart.NotPossible
                        ? (kind == SchemeKind.SupportCoup ? "Их стабильность слишком высока для переворота"
                           : kind == SchemeKind.FabricateClaim ? "Повод уже есть или мы не в мире"
                           : "Подходящей цели нет")
                    : "Шанс зависит от силы сети, интриги обеих сторон и их контрразведки";
                var btn = UiFactory.TextButton(row.transform, "Начать",
                    bad ? ButtonStyle.Danger : ButtonStyle.Primary, () => {
                        var r = sim.StartScheme(Me, target, kind);
                        CourtDone(r == SchemeStart.Ok, r == SchemeStart.Ok
                            ? "Операция началась: " + RealmText.SchemeName[index].ToLowerInvariant() : "Начать не удалось");
                    }, () => why);
                // Start is clickable only if the check at build time returned Ok. StartScheme
                // still returns its own result, which decides the message.
                btn.Button.interactable = start == SchemeStart.Ok;
                UiFactory.Place(btn.Background.rectTransform, rw - 122, 10, 112, 30);
                sy += 54;
            }
            int others = 0;
            // Counts our schemes against every other country so the page can show they exist.
            foreach (var s in sim.Schemes) if (s.Owner == Me && s.Target != target) others++;
            // Drawn only if there is still room above the bottom of the page.
            if (others > 0 && sy < 564)
                Txt(page, "Операций против других стран: " + others, 12, UiTheme.TextDim, rx, sy, rw, 18);
        }

        public Canvas WindowsCanvas => _windowsCanvas;

        /// <summary>
        /// Delegates to the same handler as the upgrade button.
        /// </summary>
        public void DoAction() => OnUpgradeClicked();

        public void SetTrayTop(float top)
        {
            // Keeps the tray's x of 8 from BuildTray and moves only its top. Before the tray
            // exists the call does nothing.
            if (_trayRoot != null) ((RectTransform)_trayRoot).anchoredPosition = new Vector2(8, -top);
        }

        /// <summary>How many times the country window has been rebuilt (test support).</summary>
        public int CountryWindowRebuilds { get; private set; }

        public bool CountryWindowOpen => _countryWin != null && _countryWin.IsOpen;

        /// <summary>The treaty being edited and its live verdict (test support).</summary>
        public Treaty EditorTreaty => _treaty;
        public TreatyEvaluation EditorEvaluation => _eval;
        /// <summary>
        /// Builds a new list of the card keys on each read, in the enumeration order of _trayCards.
        /// </summary>
        public IReadOnlyList<Proposal> TrayProposals
        { get { var r = new List<Proposal>(); foreach (var p in _trayCards) r.Add(p.Key); return r; } }

        /// <summary>
        /// Rounds, then groups digits with a space: 1234567.6 gives "1 234 568".
        /// </summary>
        static string Plain(double v) => Math.Round(v).ToString("N0", new NumberFormatInfo { NumberGroupSeparator = " " });

        static string DateText(long tick)
        {
            // A tick is TickMinutes long, so the date is StartDate plus tick × TickMinutes
            // minutes. Months is indexed from zero, hence Month − 1.
            var d = SimRules.StartDate.AddMinutes(tick * SimRules.TickMinutes);
            return $"{d.Day} {Months[d.Month - 1]} {d.Year}";
        }

        /// <summary>
        /// Whole days, truncated, with negative tick counts clamped to 0.
        /// </summary>
        static int Days(long ticks) => (int)Math.Max(0, ticks / RealmRules.TicksPerDay);

        /// <summary>
        /// Built anew on each read from the controller's player country.
        /// </summary>
        CountryId Me => new CountryId(game.PlayerCountry);

        /// <summary>
        /// Creates the country window, the proposal tray and the treaty editor, in that order.
        /// </summary>
        void BuildDiplomacyUi(Transform canvas)
        {
            BuildCountryWindow(canvas);
            BuildTray(canvas);
            BuildEditor(canvas);
        }

        void BuildCountryWindow(Transform canvas)
        {
            // Its own canvas ABOVE the prompt and notification cards, so the window
            // draws in front of them and they stay clickable through its shadow.
            if (_windowsCanvas == null)
            {
                // The canvas is created only once, so later rebuilds reuse it. It is parented to
                // the HUD without keeping world position.
                _windowsCanvas = UiFactory.Canvas("WindowsCanvas", 45);
                _windowsCanvas.transform.SetParent(transform, false);
            }
            // The window's close button and Esc both route to CloseCountryWindow, which also
            // disarms a pending pact.
            _countryWin = UiWindow.Create(_windowsCanvas.transform, "CountryWindow",
                                           IconAtlas.Icon.Diplomacy, "", new Vector2(640, 420),
                                           CloseCountryWindow, "Esc");
            _countryWindow = _countryWin.Root.gameObject;
        }

        void BuildTray(Transform canvas)
        {
            var go = new GameObject("ProposalTray");
            go.transform.SetParent(canvas, false);
            var r = go.AddComponent<RectTransform>();
            r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(0, 1);
            // Anchored to the top-left corner, 8 pixels in and 60 down, growing downward from its
            // top edge.
            r.pivot = new Vector2(0, 1); r.anchoredPosition = new Vector2(8, -60);
            r.sizeDelta = new Vector2(360, 420);
            _trayRoot = go.transform;
        }

        void UpdateDiplomacyUi()
        {
            // The armed pact expires on unscaled time, so pausing the game does not stop the
            // countdown. The open window is redrawn to drop the armed state.
            if (_pactArmed && Time.unscaledTime > _pactArmedUntil)
            {
                _pactArmed = false;
                if (CountryWindowOpen) RefreshCountryWindow();
            }
            // While the treaty editor is open, any active placement is cancelled on every frame.
            if (EditorOpen && placement != null && placement.Active) placement.Cancel();
            UpdateTreatyUi();
            // The window and tray get a full update at most once per DiplomacyRefreshSeconds. On
            // other frames UpdateTray is called with true.
            if (Time.unscaledTime - _diplomacyTimer >= DiplomacyRefreshSeconds)
            {
                _diplomacyTimer = Time.unscaledTime;
                if (CountryWindowOpen) RefreshCountryWindow();
                UpdateTray(false);
            }
            else UpdateTray(true);
        }

        public void OpenCountryWindow(CountryId other)
        {
            // Only one of the editor and the country window is open at a time, so the editor is
            // closed first.
            if (EditorOpen) CloseTreatyEditor(true);
            _countryOther = other;
            _countryMessage = "";
            _pactArmed = false;
            // Diplomacy stats are refreshed before the contents are built, so the window opens
            // with current figures.
            game.Sim.RefreshDiplomacyStats();
            RefreshCountryWindow();
            _countryWin.Show();
        }

        public void CloseCountryWindow()
        {
            _countryWin.Hide();
            _pactArmed = false;
        }

        string ClausesText(CountryId other)
        {
            var sim = game.Sim;
            var sb = new StringBuilder();
            // The non-aggression line appears only while its end tick is still in the future.
            long until = sim.Diplomacy.NonAggressionUntil(Me, other);
            if (until > sim.Tick) sb.Append("Пакт о ненападении до ").Append(DateText(until)).Append('\n');
            foreach (var q in sim.Treaties)
            {
                // A treaty can store the two countries in either order, so both orders are
                // checked.
                bool mine = (q.A == Me && q.B == other) || (q.A == other && q.B == Me);
                if (!mine) continue;
                if (q.HasDmz)
                {
                    // The DMZ lists are stored per side A and B and swapped when we are B, so "у
                    // нас" always means our own territory.
                    var ourSide = q.A == Me ? q.DmzA : q.DmzB;
                    var theirSide = q.A == Me ? q.DmzB : q.DmzA;
                    if (ourSide.Count > 0) sb.Append("ДМЗ у нас до ").Append(DateText(q.DmzUntilTick)).Append('\n');
                    if (theirSide.Count > 0) sb.Append("ДМЗ у них до ").Append(DateText(q.DmzUntilTick)).Append('\n');
                }
                if (q.HasReparations)
                    sb.Append("Репарации: ").Append(q.ReparationsPayer == Me ? "мы → они" : "они → мы")
                      .Append(", осталось ").Append(Plain(q.ReparationsLeft))
                      .Append(" из ").Append(Plain(q.ReparationsTotal)).Append(" млн\n");
                if (q.HasArmyLimit)
                    sb.Append("Ограничение армии: ").Append(q.ArmyLimited == Me ? "у нас" : "у них")
                      .Append(" ≤ ").Append(GameController.Divisions(q.ArmyLimitDivisions))
                      .Append(" до ").Append(DateText(q.ArmyLimitUntilTick)).Append('\n');
                // The guarantor is listed only for treaties that also include non-aggression.
                if (q.Guarantor != CountryId.None && q.HasNonAggression)
                    sb.Append("Гарант: ").Append(CountryName(q.Guarantor)).Append('\n');
            }
            return sb.ToString();
        }
    }
}
