/*
 * Drives three HUD areas: the aviation tab of the army window, the budget window and the court
 * window. Aviation and court pages keep a key string built from the data they show. They destroy
 * and rebuild their widgets only when that key changes, and otherwise just update selection or run
 * cheap live updaters. Player actions call the simulation, store the result text in a message
 * field, and then refresh so the text appears. Budget and court windows are built once and hidden.
 * While open they refresh at most every half second of unscaled time, and also right after each
 * action.
 */
using System;
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Icon = Frontline.Game.Ui.IconAtlas.Icon;
using Theme = Frontline.Game.Ui.UiTheme;

namespace Frontline.Game
{
    public sealed partial class GameHud
    {
        /// <summary>
        /// Returns at once unless the army window is open on tab 3. Rows are rebuilt only when the
        /// change key differs from _avKey. Selection, the create-button state and the selected-wing
        /// panel are updated on every call.
        /// </summary>
        public void RefreshAviationTab()
        {
            if (!ArmyWindowOpen || _armyTab != 3) return;
            var sim = game.Sim;
            List<AirWing> wings = new();
            foreach (AirWing w in sim.AirWings)
                if (w.Owner == Me) wings.Add(w);

            List<Building> fields = OwnAirfields();
            System.Text.StringBuilder key = new();
            // The key holds each own airfield's id and wing count, then each own wing's id,
            // rounded aircraft, mission number and detail text. Example: field 0 with 2 wings and
            // wing 7 at 11.6 aircraft on mission 2 give "0,2;7:12:2:<detail>|". Any change in
            // these forces a rebuild.
            foreach (Building f in fields) key.Append(f.Id.Value).Append(',').Append(sim.WingsAt(f.Id.Value)).Append(';');
            foreach (AirWing w in wings)
                key.Append(w.Id).Append(':').Append(Math.Round(w.Aircraft)).Append(':').Append((int)w.Mission).Append(':').Append(WingDetail(w)).Append('|');
            string k = key.ToString();
            if (k != _avKey)
            {
                _avKey = k;
                // Children and _wingRows are cleared together so _wingRows only refers to rows
                // that still exist.
                ClearChildren(_avContent);
                _wingRows.Clear();
                foreach (Building field in fields)
                {
                    // Each airfield heads its group of wing rows.
                    RectTransform head = Transparent(_avContent, "Field", 0, 0, 0, 30);
                    head.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
                    // Shown numbers are id + 1, so field id 0 appears as №1.
                    UiFactory.Place(UiFactory.SectionHeader(head, "АЭР №" + (field.Id.Value + 1)).rectTransform, 0, 8, 640, 18);
                    RectTransform hp = UiFactory.Pill(head, out TextMeshProUGUI hc);
                    int wingsThere = sim.WingsAt(field.Id.Value);
                    // Switches to the warning colour once the field holds AirfieldCapacity wings.
                    UiFactory.SetPill(hp, hc, $"{wingsThere}/4", wingsThere >= AviationRules.AirfieldCapacity ? Theme.Warn : Theme.Accent);
                    UiFactory.Place(hp, 656, 6, 60, 20);
                    foreach (AirWing w in wings)
                    {
                        // Wings are grouped under their airfield. A wing whose AirfieldId matches
                        // no listed field gets no row.
                        if (w.AirfieldId != field.Id.Value) continue;
                        // Copied to a local so the click lambda captures this wing's id rather
                        // than the loop variable.
                        int id = w.Id;
                        UiShape row = ListRow(_avContent, "Wing " + id, 52);
                        UiInteractive r = MakeRow(row, true);
                        Button b = row.gameObject.AddComponent<Button>();
                        b.transition = Selectable.Transition.None;
                        b.targetGraphic = row;
                        b.onClick.AddListener(() => SelectWing(id));
                        r.Button = b;
                        Image ic = UiFactory.Icon(row.transform, WingIcon(w.Type), 24, Theme.TextDim);
                        ic.rectTransform.anchorMin = ic.rectTransform.anchorMax = new Vector2(0, 0.5f);
                        ic.rectTransform.anchoredPosition = new Vector2(28, 0);
                        Txt(row.transform, AviationRules.TypeName(w.Type), 14, Theme.Text, 52, 0, 190, 52, TextAlignmentOptions.MidlineLeft, false);
                        Txt(row.transform, Math.Round(w.Aircraft) + "/" + AviationRules.WingSize, 13, Theme.Text, 246, 0, 60, 52, TextAlignmentOptions.MidlineLeft, true);
                        UiFactory.BarRef hp2 = UiFactory.Bar(row.transform, 90, 6);
                        UiFactory.Place(hp2.Root, 312, 23, 90, 6);
                        // Fill is aircraft over WingSize, e.g. 9 of 12 gives 0.75.
                        UiFactory.SetBar(hp2, (float)(w.Aircraft / AviationRules.WingSize), Theme.Accent);
                        RectTransform mp = UiFactory.Pill(row.transform, out TextMeshProUGUI mc);
                        string task = w.Mission == AirMission.None ? "Нет задачи" : AviationRules.MissionName(w.Mission);
                        UiFactory.SetPill(mp, mc, task, MissionColor(w.Mission));
                        // Pill width is 8 px per character plus 24, but at least 100. "Нет задачи"
                        // (10 characters) gives 104.
                        UiFactory.Place(mp, 422, 15, Mathf.Max(100, task.Length * 8 + 24), 22);
                        Txt(row.transform, WingDetail(w), 12, Theme.TextDim, 570, 0, 150, 52, TextAlignmentOptions.MidlineLeft, false);
                        // Kept by wing id for the selection pass below.
                        _wingRows.Add(new(id, r));
                    }
                }
            }

            // Selection is applied on changes too.
            foreach (var kv in _wingRows)
            {
                // Runs on every refresh, so a new selection shows even when no rebuild happened.
                bool on = kv.Key == _selectedWing;
                kv.Value.Selected = on;
                kv.Value.Fill.BorderWidth = on ? 1.5f : 1;
            }
            _avEmpty.SetActive(fields.Count == 0);
            _avTypeSeg.Refresh(false);
            _avFieldStep.Refresh(false);

            var eco = sim.Economy(Me);
            EquipmentType need = AviationRules.Equipment(_newWingType);
            // Stock is indexed by the equipment type's integer value.
            double stock = eco.Stock[(int)need];
            SetT(_avStock, $"На складе: {AviationRules.TypeName(_newWingType).ToLowerInvariant()} {Math.Round(stock)} (на полк нужно 12)");
            string? reason = null;
            if (fields.Count == 0) reason = "Постройте аэродром";
            else
            {
                // Wraps the chosen index into range, negative values included. With 3 fields,
                // _newWingField = -1 gives ((-1 % 3) + 3) % 3 = 2.
                Building field = fields[((_newWingField % fields.Count) + fields.Count) % fields.Count];
                // Checks run in order: inactive field, full field, too few aircraft, too little
                // money. The first failure becomes the reason, and no reason enables the create
                // button.
                if (!sim.IsActive(field)) reason = WingResultText(AviationResult.AirfieldInactive);
                else if (sim.WingsAt(field.Id.Value) >= AviationRules.AirfieldCapacity) reason = WingResultText(AviationResult.AirfieldFull);
                else if (stock < AviationRules.WingSize) reason = $"Не хватает самолётов: нужно 12, на складе {Math.Round(stock)}";
                else if (eco.Money < AviationRules.WingMoney) reason = WingResultText(AviationResult.NotEnoughMoney);
            }
            _avCreate.Button.interactable = reason == null;
            SetT(_avReason, reason ?? "");

            // A negative _selectedWing means no selection. A wing the simulation no longer returns
            // also hides the panel.
            AirWing? sel = _selectedWing >= 0 ? sim.GetWing(_selectedWing) : null;
            _avSelHeader.gameObject.SetActive(sel != null);
            _avDetails.gameObject.SetActive(sel != null);
            _avTask.Background.gameObject.SetActive(sel != null);
            _avCancel.Background.gameObject.SetActive(sel != null);
            _avDisband.Background.gameObject.SetActive(sel != null);
            if (sel != null)
            {
                SetT(_avDetails,
                    $"Тип: {AviationRules.TypeName(sel.Type)}\nАэродром: АЭР №{sel.AirfieldId + 1}\n" +
                    $"Самолётов: {Math.Round(sel.Aircraft)}/12\n" +
                    $"Дальность: {AviationRules.RangeKm(sel.Type)} км\n" +
                    $"Задача: {(sel.Mission == AirMission.None ? "нет" : AviationRules.MissionName(sel.Mission).ToLowerInvariant())}");
                // Cancel is only enabled while the wing has a mission.
                _avCancel.Button.interactable = sel.Mission != AirMission.None;
            }
            // Shows the text of the last aviation action.
            SetT(_avResult, _aviationMessage);
        }

        /// <summary>True while the next map click picks the selected wing's mission target.</summary>
        public bool WingPicking => _wingPicking;

        /// <summary>
        /// Stores the selection and redraws; the click handlers on wing rows call this.
        /// </summary>
        public void SelectWing(int id)
        {
            _selectedWing = id;
            RefreshAviationTab();
        }

        /// <summary>
        /// Maps each listed result to its message. Any other value falls through to the text about
        /// not being at war with the target's owner.
        /// </summary>
        public static string WingResultText(AviationResult r) => r switch
        {
            AviationResult.Ok => "Готово",
            AviationResult.NoAirfield => "Нет такого аэродрома",
            AviationResult.AirfieldInactive => "Аэродром не работает (окружён или не достроен)",
            AviationResult.AirfieldFull => "Аэродром заполнен (4 авиаполка)",
            AviationResult.NotEnoughMoney => "Недостаточно денег (10 млн)",
            AviationResult.NotEnoughAircraft => "На складе нет 12 самолётов этого типа",
            AviationResult.NoWing => "Авиаполк не выбран",
            AviationResult.OutOfRange => "Цель вне радиуса действия",
            AviationResult.InvalidMission => "Эта задача не подходит типу авиаполка",
            AviationResult.InvalidTarget => "Недопустимая цель",
            _ => "Нельзя: вы не воюете с владельцем цели",
        };

        /// <summary>
        /// Lists the player's non-destroyed airfields in Sim.Buildings order, or nothing without a
        /// simulation. Both the refresh and OnCreateWing index this list with _newWingField, so
        /// they must see the same order.
        /// </summary>
        private List<Building> OwnAirfields()
        {
            var list = new List<Building>();
            if (game.Sim == null) return list;
            foreach (Building b in game.Sim.Buildings)
                if (b.Type == BuildingType.Airfield && b.Owner == Me && !b.Destroyed)
                    list.Add(b);
            return list;
        }

        /// <summary>
        /// Uses the same wrapped index as the refresh, so the wing goes to the field the refresh
        /// checked. If the simulation returns a new wing, it becomes the selection.
        /// </summary>
        private void OnCreateWing()
        {
            List<Building> fields = OwnAirfields();
            if (fields.Count == 0) { _aviationMessage = WingResultText(AviationResult.NoAirfield); RefreshAviationTab(); return; }
            Building field = fields[((_newWingField % fields.Count) + fields.Count) % fields.Count];
            AviationResult r = game.Sim.CreateAirWing(Me, _newWingType, field.Id.Value, out AirWing? wing);
            _aviationMessage = WingResultText(r);
            if (wing != null) _selectedWing = wing.Id;
            RefreshAviationTab();
        }

        /// <summary>
        /// With a selected wing, sets the picking flag, closes the army window and prompts for a
        /// map click. The flag stays set until ApplyWingPick clears it.
        /// </summary>
        private void OnWingTask()
        {
            AirWing? wing = _selectedWing >= 0 ? game.Sim.GetWing(_selectedWing) : null;
            if (wing == null) { _aviationMessage = WingResultText(AviationResult.NoWing); RefreshAviationTab(); return; }
            _wingPicking = true;
            CloseArmyWindow();
            game.Flash(wing.Type == WingType.Bomber ? "Щёлкните по цели врага" : "Щёлкните по точке на карте");
        }

        /// <summary>
        /// Clears picking mode first. Bombers need a strike target, and without one the result is
        /// InvalidTarget. Other types get AviationRules.MissionFor their type, aimed at the clicked
        /// screen point converted to world and then core map coordinates. The army window reopens
        /// on tab 3 even if the wing no longer exists.
        /// </summary>
        private void ApplyWingPick(Vector2 cursor, bool hasTarget, StrikeTarget target)
        {
            _wingPicking = false;
            AirWing? wing = game.Sim.GetWing(_selectedWing);
            if (wing != null)
            {
                AviationResult r = wing.Type == WingType.Bomber
                    ? (hasTarget ? game.Sim.SetAirMission(Me, wing.Id, target) : AviationResult.InvalidTarget)
                    : game.Sim.SetAirMission(Me, wing.Id, AviationRules.MissionFor(wing.Type),
                        MapCoords.ToCore(cameraController.ScreenToWorld(cursor)));
                _aviationMessage = WingResultText(r);
            }
            OpenArmyWindow(3);
        }

        // ------------------------------------------------------------------ budget

        /// <summary>True while the budget & taxation window shows.</summary>
        public bool BudgetWindowOpen => _budgetWin != null && _budgetWin.IsOpen;

        /// <summary>
        /// One decimal, formatted with the RuC culture.
        /// </summary>
        private static string Money1(double v) => v.ToString("0.0", RuC);
        /// <summary>
        /// Turns a multiplier into a signed whole percent: 1.15 gives "+15 %", 0.8 gives "−20 %",
        /// and 1.0 gives "+0 %". The minus is the typographic sign, not a hyphen.
        /// </summary>
        private static string Percent(double factor)
        {
            double p = Math.Round((factor - 1) * 100);
            return (p >= 0 ? "+" : "−") + Math.Abs(p).ToString(System.Globalization.CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// Lays out every widget at fixed y positions inside a 532-wide body. Text fields and bars
        /// are stored so RefreshBudgetWindow can fill them. The segmented controls and loan buttons
        /// call the simulation and then refresh right away.
        /// </summary>
        private void BuildBudgetWindow()
        {
            _budgetWin = UiWindow.Create(_windowsCanvas.transform, "BudgetWindow", Icon.Money, "Бюджет",
                new Vector2(560, 560), CloseBudgetWindow, "Esc");
            Transform cx = _budgetWin.Body;
            const float cw = 532;
            UiShape balance = UiFactory.Frame(cx, "Balance", FrameStyle.Inset,
                new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(cw, 60));
            UiFactory.Place(balance.rectTransform, 0, 0, cw, 60);
            Txt(balance.transform, "В казне", 12, Theme.TextDim, 14, 8, 200, 16, TextAlignmentOptions.MidlineLeft, false);
            _bdMoney = Txt(balance.transform, "", 22, Theme.Text, 14, 24, 250, 30, TextAlignmentOptions.MidlineLeft, true);
            Txt(balance.transform, "Баланс в день", 12, Theme.TextDim, 290, 8, 200, 16, TextAlignmentOptions.MidlineLeft, false);
            _bdNet = Txt(balance.transform, "", 22, Theme.Good, 290, 24, 230, 30, TextAlignmentOptions.MidlineLeft, true);

            UiFactory.Place(UiFactory.SectionHeader(cx, "Доходы").rectTransform, 0, 74, cw, 18);
            _bdTax = Income(cx, "Налоги с городов", 98, "Зависят от уровней городов под вашим контролем и ставки налогов; оккупированные города дают половину");
            _bdFactory = Income(cx, "Заводы", 122, "Каждый работающий завод приносит доход");
            UiFactory.Place(UiFactory.SectionHeader(cx, "Расходы").rectTransform, 0, 156, cw, 18);
            _bdUpkeep = Income(cx, "Содержание армии", 180, "Плата за каждую дивизию; зависит от финансирования армии");
            _bdInterest = Income(cx, "Проценты по долгу", 204, "Начисляются каждый день на сумму государственного долга");
            UiFactory.Place(UiFactory.SectionHeader(cx, "Политика").rectTransform, 0, 238, cw, 18);
            Txt(cx, "Налоги", 14, Theme.Text, 0, 264, 170, 34, TextAlignmentOptions.MidlineLeft, false);
            // The segment index is the tax level plus one, so segment 0 is level -1 and segment 2
            // is level 1. The setter subtracts one back.
            _bdTaxSeg = UiFactory.Segmented(cx, new[] { "Низкие", "Обычные", "Высокие" },
                () => game.Sim.Economy(Me).TaxLevel + 1, v => { game.Sim.SetTaxLevel(Me, v - 1); RefreshBudgetWindow(); }, 340);
            UiFactory.Place(_bdTaxSeg.Root, 192, 264, 340, 34);
            _bdTaxHint = Txt(cx, "", 12, Theme.TextDim, 0, 300, cw, 18, TextAlignmentOptions.MidlineRight, false);
            Txt(cx, "Финансирование армии", 14, Theme.Text, 0, 326, 190, 34, TextAlignmentOptions.MidlineLeft, false);
            _bdFundSeg = UiFactory.Segmented(cx, new[] { "Урезанное", "Обычное", "Усиленное" },
                () => game.Sim.Economy(Me).ArmyFunding + 1, v => { game.Sim.SetArmyFunding(Me, v - 1); RefreshBudgetWindow(); }, 340);
            UiFactory.Place(_bdFundSeg.Root, 192, 326, 340, 34);
            _bdFundHint = Txt(cx, "", 12, Theme.TextDim, 0, 362, cw, 18, TextAlignmentOptions.MidlineRight, false);
            UiFactory.Place(UiFactory.SectionHeader(cx, "Государственный долг").rectTransform, 0, 394, cw, 18);
            _bdDebt = Txt(cx, "", 14, Theme.Text, 0, 418, cw, 24, TextAlignmentOptions.MidlineLeft, true);
            _bdDebtBar = UiFactory.Bar(cx, cw, 6);
            UiFactory.Place(_bdDebtBar.Root, 0, 446, cw, 6);
            string kStep = Spaced(BudgetStep);
            // Each press borrows BudgetStep. The tooltip says the debt limit is 30 days of income.
            _bdBorrow = UiFactory.TextButton(cx, "Взять " + kStep + " млн", ButtonStyle.Neutral,
                () => { game.Sim.TakeLoan(Me, BudgetStep); RefreshBudgetWindow(); },
                () => "Заём увеличивает долг и расходы на проценты. Предел долга — доход за 30 дней", Icon.Plus);
            UiFactory.Place(_bdBorrow.Background.rectTransform, 0, 462, 262, 36);
            _bdRepay = UiFactory.TextButton(cx, "Вернуть " + kStep + " млн", ButtonStyle.Primary,
                () => { game.Sim.RepayLoan(Me, BudgetStep); RefreshBudgetWindow(); }, null, Icon.Minus);
            UiFactory.Place(_bdRepay.Background.rectTransform, 270, 462, 262, 36);
            _bdStatus = Txt(cx, "", 12, Theme.Danger, 0, 500, cw, 18, TextAlignmentOptions.MidlineLeft, false);
            _budgetWin.SetHeight(588);
        }

        /// <summary>
        /// Economy rates are recomputed before showing, so the first view has current figures.
        /// </summary>
        public void ToggleBudgetWindow()
        {
            if (BudgetWindowOpen) { CloseBudgetWindow(); return; }
            game.Sim.RefreshEconomyRates();
            _budgetWin.Show();
            RefreshBudgetWindow();
        }

        public void CloseBudgetWindow()
        {
            if (_budgetWin != null) _budgetWin.Hide();
        }

        private void UpdateBudgetUi()
        {
            // Measured in unscaled time, so a paused or slowed game still refreshes twice a
            // second.
            if (!BudgetWindowOpen || Time.unscaledTime - _budgetTimer < 0.5f) return;
            _budgetTimer = Time.unscaledTime;
            RefreshBudgetWindow();
        }

        /// <summary>
        /// Copies the player's CountryEconomy into the labels. Colours switch to danger for
        /// negative money or negative daily balance.
        /// </summary>
        private void RefreshBudgetWindow()
        {
            if (!BudgetWindowOpen) return;
            var sim = game.Sim;
            CountryEconomy eco = sim.Economy(Me);
            SetT(_bdMoney, Spaced(eco.Money) + " млн");
            _bdMoney.color = eco.Money < 0 ? Theme.Danger : Theme.Text;
            // The sign is chosen separately and the absolute value is printed, e.g. -3.4 per day
            // gives "−3.4 млн".
            SetT(_bdNet, (eco.MoneyPerDay >= 0 ? "+" : "−") + Money1(Math.Abs(eco.MoneyPerDay)) + " млн");
            _bdNet.color = eco.MoneyPerDay >= 0 ? Theme.Good : Theme.Danger;
            SetT(_bdTax, "+" + Money1(eco.TaxIncome) + " млн");
            SetT(_bdFactory, "+" + Money1(eco.FactoryIncome) + " млн");
            SetT(_bdUpkeep, "−" + Money1(eco.ArmyUpkeep) + " млн · " + GameController.Divisions(sim.UnitCount(Me)));
            // With no interest a dash is shown in the muted colour.
            SetT(_bdInterest, eco.DebtInterest > 0 ? "−" + Money1(eco.DebtInterest) + " млн" : "—");
            _bdInterest.color = eco.DebtInterest > 0 ? Theme.Text : Theme.TextMute;
            _bdTaxSeg.Refresh(false);
            _bdFundSeg.Refresh(false);
            SetT(_bdTaxHint, "доход с городов " + Percent(EconomyRules.TaxIncomeFactor(eco.TaxLevel)) +
                " · прирост резервов " + Percent(EconomyRules.TaxManpowerFactor(eco.TaxLevel)));
            SetT(_bdFundHint, "содержание " + Percent(EconomyRules.FundingUpkeepFactor(eco.ArmyFunding)) +
                " · скорость пополнения " + Percent(EconomyRules.FundingReinforceFactor(eco.ArmyFunding)));
            double limit = sim.CreditLimit(Me);
            SetT(_bdDebt, Spaced(eco.Debt) + " млн из " + Spaced(limit) + " млн · " + 0.1.ToString("0.##", RuC) + " % в день");
            // Fill is debt over limit, capped at 1, and 0 when the limit is not positive to avoid
            // dividing by it. Above 80 % of the limit it turns to danger colour, e.g. debt 90 of
            // 100.
            UiFactory.SetBar(_bdDebtBar, limit > 0 ? (float)Math.Min(1, eco.Debt / limit) : 0,
                eco.Debt > limit * 0.8 ? Theme.Danger : Theme.Warn);
            // Borrowing is enabled only if one more step stays within the limit. The 1e-9 allows
            // for floating-point rounding when debt sits exactly at the edge.
            _bdBorrow.Button.interactable = eco.Debt + BudgetStep <= limit + 1e-9;
            // Repaying needs both outstanding debt and positive money.
            _bdRepay.Button.interactable = eco.Debt > 0 && eco.Money > 0;
            SetT(_bdStatus, eco.Money < 0 ? "Казна пуста: производство техники и пополнение дивизий остановлены" : "");
        }

        // ------------------------------------------------------------------ court window

        /// <summary>True while the Court window shows.</summary>
        public bool CourtWindowOpen => _courtWin != null && _courtWin.IsOpen;

        /// <summary>The open Court tab.</summary>
        public int CourtTab => _courtTab;

        /// <summary>How many times Court pages were rebuilt.</summary>
        public int CourtRebuilds { get; private set; }

        /// <summary>
        /// Creates three tabs over three transparent page containers placed 46 px down. Switching
        /// tabs clears the message and shows that page. Each tab icon sits left of the label centre
        /// by about 3.6 px per character plus 18. The window starts hidden.
        /// </summary>
        private void BuildCourtWindow()
        {
            _courtWin = UiWindow.Create(_windowsCanvas.transform, "CourtWindow", Icon.Crown, "Двор",
                new Vector2(1000, 698), CloseCourtWindow, "Esc");
            Transform cx = _courtWin.Body;
            string[] names = { "Правитель и двор", "Дипломатия", "Разведка и интриги" };
            Icon[] tabIcons = { Icon.Crown, Icon.Diplomacy, Icon.Spy };
            _courtTabs = UiFactory.Tabs(cx, names, 0, 0, CourtW, 36, i =>
            {
                _courtTab = i; _courtMsg = ""; ShowCourtPage();
            });
            for (int i = 0; i < 3; i++)
            {
                Image ci = UiFactory.Icon(_courtTabs.Tabs[i].Background.transform, tabIcons[i], 16, Theme.TextDim);
                ci.rectTransform.anchorMin = ci.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                ci.rectTransform.anchoredPosition = new Vector2(-(names[i].Length * 3.6f + 18), 0);
                _courtPages[i] = Transparent(cx, "Page " + i, 0, 46, CourtW, CourtPageH);
            }
            _courtWin.Root.gameObject.SetActive(false);
        }

        /// <summary>Opens the Court window on a tab, optionally focused on another country.</summary>
        public void OpenCourtWindow(int tab, CountryId target = default)
        {
            if (game.Sim == null || !game.Sim.HasRealms) return;
            // Tabs outside 0..2 are clamped.
            _courtTab = Mathf.Clamp(tab, 0, 2);
            // The target is only replaced by a valid other country. Otherwise the previous target
            // stays, and RefreshCourt repairs it if needed.
            if (target.Value >= 0 && target != Me && target.Value < game.Sim.World.Countries.Count)
                _courtTarget = target;
            _courtMsg = "";
            // Show only if not already open. Then the tab is selected and its page forced to
            // rebuild.
            if (!CourtWindowOpen) _courtWin.Show();
            UiFactory.SelectTab(_courtTabs, _courtTab, true);
            ShowCourtPage();
        }

        public void ToggleCourtWindow(int tab)
        {
            // Pressing the shortcut for the tab already showing closes the window. Any other case
            // opens or switches tabs.
            if (CourtWindowOpen && _courtTab == tab) { CloseCourtWindow(); return; }
            OpenCourtWindow(tab, CountryId.None);
        }

        public void CloseCourtWindow()
        {
            if (_courtWin != null) _courtWin.Hide();
        }

        /// <summary>
        /// Shows only the current page. Clearing its stored key makes RefreshCourt rebuild it.
        /// </summary>
        private void ShowCourtPage()
        {
            for (int i = 0; i < 3; i++) _courtPages[i].gameObject.SetActive(i == _courtTab);
            _courtKeys[_courtTab] = null;
            RefreshCourt();
        }

        private void UpdateCourtUi()
        {
            // Same half-second throttle as the budget window.
            if (!CourtWindowOpen || Time.unscaledTime - _courtTimer < 0.5f) return;
            _courtTimer = Time.unscaledTime;
            RefreshCourt();
        }

        /// <summary>
        /// Plays a confirm or error sound, keeps the message and pumps game events, so the refresh
        /// sees the action's effects.
        /// </summary>
        private void CourtDone(bool ok, string? message = null)
        {
            UiSound.Play(ok ? UiSfx.Confirm : UiSfx.Error);
            _courtMsg = message ?? "";
            game.PumpEvents();
            RefreshCourt();
        }

        /// <summary>
        /// First fixes an invalid or self target to the first other country. It then builds the
        /// current tab's key. If the key is unchanged and the page has children, only the live
        /// updaters run. Otherwise the page is cleared and rebuilt, and CourtRebuilds is
        /// incremented.
        /// </summary>
        private void RefreshCourt()
        {
            if (!CourtWindowOpen || game.Sim == null || !game.Sim.HasRealms) return;
            var sim = game.Sim;
            if (_courtTarget.Value < 0 || _courtTarget == Me || _courtTarget.Value >= sim.World.Countries.Count)
                for (int i = 0; i < sim.World.Countries.Count; i++)
                    if (i != Me.Value) { _courtTarget = new CountryId(i); break; }

            string key = _courtTab switch { 0 => RulerKey(sim), 1 => DiplomacyKey(sim), _ => IntrigueKey(sim) };
            // The child count check rebuilds a page that is empty even when its key matches.
            if (key == _courtKeys[_courtTab] && _courtPages[_courtTab].childCount > 0)
            { foreach (Action a in _courtLive) a(); return; }
            _courtKeys[_courtTab] = key;
            CourtRebuilds++;
            // Cleared before building so the page builder registers a fresh set of updaters. These
            // run once after the build and on every later cheap refresh.
            _courtLive.Clear();
            ClearChildren(_courtPages[_courtTab]);
            switch (_courtTab)
            {
                case 0: BuildRulerPage(sim, _courtPages[0]); break;
                case 1: BuildDiplomacyPage(sim, _courtPages[1]); break;
                default: BuildIntriguePage(sim, _courtPages[2]); break;
            }
            foreach (Action a in _courtLive) a();
        }

        /// <summary>
        /// Top-left label that wraps and shows an ellipsis when the text exceeds the box.
        /// </summary>
        private static TextMeshProUGUI Wrapped(Transform parent, string text, float size, Color color,
            float x, float y, float w, float h)
        {
            TextMeshProUGUI t = UiFactory.Label(parent, text, size, color, TextAlignmentOptions.TopLeft, false, false);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(t.rectTransform, x, y, w, h);
            return t;
        }

        /// <summary>Section header at <paramref name="y"/>; returns the y under it.</summary>
        private float CourtHeader(Transform parent, string text, float x, float y, float w)
        {
            UiFactory.Place(UiFactory.SectionHeader(parent, text).rectTransform, x, y, w, 18);
            // 18 px header plus a 6 px gap.
            return y + 24;
        }

        /// <summary>
        /// Joins the first five skills into fixed-width columns: the first padded to 2, the rest to
        /// 3. Skills 5, 12, 3 begin " 5 12  3".
        /// </summary>
        private string SkillsLine(Simulation sim, Character ch)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 5; i++)
                sb.Append(sim.SkillOf(ch, (Skill)i).ToString().PadLeft(i == 0 ? 2 : 3));
            return sb.ToString();
        }
    }
}
