/*
 * Builds and refreshes the four tabs of the army window: templates, stock, training and aviation.
 * Opening the window selects a tab, and RefreshArmyWindow redraws only the active tab. While the
 * window is open, UpdateArmyUi toggles it on F2 and refreshes it every half second. The template
 * and training lists are rebuilt only when a string key made from their contents changes;
 * otherwise only highlights, bars and text are updated in place. Shared draft state such as
 * _draftCounts, _draftTemplateId, _selectedWing and _armyResult links the button handlers to the
 * refresh methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Game.Ui;
using Clipper2Lib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game;

/// <summary>
/// Единая экранная панель игры: правая колонка (управление), нижняя строка (ресурсы и объект),
/// тосты, диалоги. Панели «Выбор» и «Лента» — в своих файлах.
/// </summary>
public sealed partial class GameHud : MonoBehaviour
{
    #region Вкладка «Обучение» — очередь обучения

    private void BuildTrainingTab(RectTransform page)
    {
        // The queue list fills the whole tab at 1092×546 and scrolls, so any number of queued
        // divisions fits.
        _trainContent = UiFactory.ScrollList(page, new Vector2(1092, 546));
        UiFactory.Place(UiFactory.ScrollRoot(_trainContent), 0, 0, 1092, 546);  // список — обязательно скроллимый
        // The placeholder is kept in _trainEmpty, and RefreshTrainingTab shows it only while the
        // training queue is empty.
        EmptyState(page, IconAtlas.Icon.Calendar, "Нет дивизий в обучении", "Сформируйте дивизию на вкладке «Шаблоны»", 0, 190, 1092, out _trainEmpty);
    }

    #endregion

    #region Вкладка «Авиация» — авиаполки

    /// <summary>
    /// Left side: a 740-wide scroll list of wings with its own empty state. Right side: a 320-wide
    /// card, placed at x = 772 so a 32-pixel gap separates the two.
    /// </summary>
    private void BuildAviationTab(RectTransform page)
    {
        _avContent = UiFactory.ScrollList(page, new Vector2(740, 546));
        UiFactory.Place(UiFactory.ScrollRoot(_avContent), 0, 0, 740, 546);
        EmptyState(page, IconAtlas.Icon.Airfield, "Постройте аэродром, чтобы создавать авиаполки", null, 0, 190, 740, out _avEmpty);

        // Справа — создание авиаполка и действия над выбранным полком.
        var card = UiFactory.Frame(page, "WingCard", FrameStyle.Card, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(320, 546));
        UiFactory.Place(UiFactory.Outer(card), 772, 0, 320, 546);
        Transform cp = card.transform;
        UiFactory.Place(UiFactory.SectionHeader(cp, "Новый авиаполк").rectTransform, 14, 14, 292, 18);
        // The chosen segment index is cast directly to WingType, so the order of these labels is
        // tied to the order of that enum.
        _avTypeSeg = UiFactory.Segmented(cp, ["Истр.", "Штурм.", "Бомб.", "Разв."], () => (int)_newWingType, i =>
        {
            _newWingType = (WingType)i;
            RefreshAviationTab();
        }, 292);
        UiFactory.Place(_avTypeSeg.Root, 14, 40, 292, 34);
        // The arrows only move _newWingField up or down without bounds. FieldText turns it into a
        // valid list index, and both arrows are enabled only when the player owns more than one
        // airfield.
        _avFieldStep = UiFactory.Stepper(cp, 292, () => FieldText(), () =>
        {
            _newWingField--;
            RefreshAviationTab();
        }, () =>
        {
            _newWingField++;
            RefreshAviationTab();
        }, () => OwnAirfields().Count > 1, () => OwnAirfields().Count > 1);
        UiFactory.Place(_avFieldStep.Root, 14, 84, 292, 32);
        // This text and the following result texts wrap and overflow their boxes rather than being
        // cut off, so long messages stay readable.
        _avStock = Txt(cp, "", 13, UiTheme.TextDim, 14, 124, 292, 40, TextAlignmentOptions.MidlineLeft);
        _avStock.textWrappingMode = TextWrappingModes.Normal; _avStock.overflowMode = TextOverflowModes.Overflow;
        _avCreate = UiFactory.TextButton(cp, "Создать авиаполк", ButtonStyle.Primary, OnCreateWing, null, IconAtlas.Icon.Plus);
        UiFactory.Place(_avCreate.Background.rectTransform, 14, 168, 292, 40);
        // Danger-coloured line, placed directly under the create button.
        _avReason = Txt(cp, "", 12, UiTheme.Danger, 14, 212, 292, 34, TextAlignmentOptions.MidlineLeft);
        _avReason.textWrappingMode = TextWrappingModes.Normal; _avReason.overflowMode = TextOverflowModes.Overflow;
        _avSelHeader = UiFactory.SectionHeader(cp, "Выбранный полк");
        UiFactory.Place(_avSelHeader.rectTransform, 14, 256, 292, 18);
        _avDetails = Txt(cp, "", 13, UiTheme.Text, 14, 280, 292, 84, TextAlignmentOptions.MidlineLeft);
        _avDetails.textWrappingMode = TextWrappingModes.Normal; _avDetails.overflowMode = TextOverflowModes.Overflow;
        _avDetails.alignment = TextAlignmentOptions.TopLeft;
        _avTask = UiFactory.TextButton(cp, "Задача…", ButtonStyle.Primary, OnWingTask, null, IconAtlas.Icon.Strike);
        UiFactory.Place(_avTask.Background.rectTransform, 14, 368, 292, 36);
        // A mission is cleared only if a wing is selected, but the tab is refreshed in either
        // case.
        _avCancel = UiFactory.TextButton(cp, "Отменить задачу", ButtonStyle.Neutral, () =>
        {
            if (_selectedWing >= 0) game.Sim.ClearAirMission(Me, _selectedWing);
            RefreshAviationTab();
        });
        UiFactory.Place(_avCancel.Background.rectTransform, 14, 410, 292, 36);
        // Disbanding does not act at once; it goes through the confirmation dialog in
        // AskDisbandWing.
        _avDisband = UiFactory.TextButton(cp, "Расформировать", ButtonStyle.Danger, AskDisbandWing, null, IconAtlas.Icon.Trash);
        UiFactory.Place(_avDisband.Background.rectTransform, 14, 452, 292, 36);
        _avResult = Txt(cp, "", 12, UiTheme.Warn, 14, 496, 292, 40, TextAlignmentOptions.MidlineLeft);
        _avResult.textWrappingMode = TextWrappingModes.Normal; _avResult.overflowMode = TextOverflowModes.Overflow;
        _avResult.alignment = TextAlignmentOptions.TopLeft;
    }

    /// <summary>Название и свободное место выбранного поля базирования.</summary>
    private string FieldText()
    {
        var list = OwnAirfields();
        if (list.Count == 0) return "нет аэродромов";
        // A double modulo keeps the index in range for negative values too. Example: _newWingField
        // = -1 and 3 airfields gives ((-1 % 3) + 3) % 3 = 2, the last airfield.
        var f = list[((_newWingField % list.Count) + list.Count) % list.Count];
        // The airfield number is shown as Id + 1, followed by the wings based there out of
        // AirfieldCapacity.
        return "АЭР №" + (f.Id.Value + 1) + " · " + game.Sim.WingsAt(f.Id.Value) + "/" + AviationRules.AirfieldCapacity;
    }

    private void AskDisbandWing()
    {
        // Without a selected wing the button does nothing and no dialog opens.
        if (_selectedWing < 0) return;
        ConfirmDialog.Show("Расформировать авиаполк", "Самолёты вернутся на склад, задача будет отменена.",
            "Расформировать", ButtonStyle.Danger, () =>
            {
                // The selection is checked again inside the callback, because it can change while
                // the dialog is open. Selection and message change only when DisbandAirWing
                // reports success.
                if (_selectedWing >= 0 && game.Sim.DisbandAirWing(Me, _selectedWing))
                {
                    _selectedWing = -1;
                    _aviationMessage = "Авиаполк расформирован, самолёты на складе";
                }
                RefreshAviationTab();
            }, true, IconAtlas.Icon.Trash);
    }

    /// <summary>
    /// Reopens on the last tab used, since _armyTab keeps its value after the window is closed.
    /// </summary>
    public void ToggleArmyWindow()
    {
        if (ArmyWindowOpen) CloseArmyWindow();
        else OpenArmyWindow(_armyTab);
    }
    public void OpenArmyWindow(int tab)
    {
        // The call is ignored until the window has been built.
        if (_armyWin == null) return;
        // With no template being edited and an empty draft name, the first existing template is
        // loaded so the form is not blank. A draft the player has started is left alone.
        if (_draftTemplateId < 0)
        {
            var templates = game.Sim.Templates(Me);
            if (templates.Count > 0 && _draftName.Length == 0) SelectTemplate(templates[0].Id);
        }
        // SetArmyTab runs even when the window is already open, so this call can also switch tabs.
        if (!ArmyWindowOpen) _armyWin.Show();
        SetArmyTab(tab);
    }
    public void CloseArmyWindow() { if (_armyWin != null) _armyWin.Hide(); }

    public void SetArmyTab(int tab)
    {
        // The tab is clamped to 0..3; for example, 7 becomes 3 and -2 becomes 0.
        _armyTab = Math.Max(0, Math.Min(3, tab));
        // Exactly one of the four pages stays active.
        for (int i = 0; i < 4; i++) _armyPages[i].gameObject.SetActive(i == _armyTab);
        UiFactory.SelectTab(_armyTabsRef, _armyTab, false);
        RefreshArmyWindow();
    }

    /// <summary>F2, обновление армии раз в полсекунды.</summary>
    private void UpdateArmyUi()
    {
        // The keyboard reference can be null, so it is checked before reading F2.
        var kb = UiInput.Kb;
        if (kb != null && kb.f2Key.wasPressedThisFrame) ToggleArmyWindow();
        if (!ArmyWindowOpen) return;
        // Once the save confirmation has expired it is disarmed, and the refresh puts the save
        // button label back to normal.
        if (_saveArmed && Time.unscaledTime > _saveArmedUntil) { _saveArmed = false; RefreshArmyWindow(); }
        // Unscaled time is unaffected by Time.timeScale, so the half-second refresh continues
        // while the simulation is paused.
        if (Time.unscaledTime - _armyTimer >= 0.5f) { _armyTimer = Time.unscaledTime; RefreshArmyWindow(); }
    }

    public void RefreshArmyWindow()
    {
        if (!ArmyWindowOpen) return;
        switch (_armyTab)
        {
            case 0: RefreshTemplatesTab(); break;
            case 1: RefreshStockTab(); break;
            case 2: RefreshTrainingTab(); break;
            // The default branch is the aviation tab, index 3.
            default: RefreshAviationTab(); break;
        }
    }

    private void RefreshTemplatesTab()
    {
        var sim = game.Sim;
        var templates = sim.Templates(Me);
        // Список перестраивается лишь при изменении содержимого.
        var key = new StringBuilder();
        // The key joins id, name and unit count for each template. A rename, a deletion or a
        // change in usage rebuilds the list, while the selection alone does not.
        foreach (var t in templates) key.Append(t.Id).Append(':').Append(t.Name).Append(':').Append(sim.UnitsUsingTemplate(t)).Append('|');
        if (key.ToString() != _tplKey)
        {
            _tplKey = key.ToString();
            ClearChildren(_tplContent);
            _tplRows.Clear();
            foreach (var t in templates)
            {
                // The id is copied to a local so that each row's click lambda captures its own
                // template.
                int id = t.Id;
                var shape = ListRow(_tplContent, "Template " + id, 44);
                var interact = MakeRow(shape, true);
                // Клик по строке — выбор шаблона.
                var btn = shape.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.targetGraphic = shape;
                btn.onClick.AddListener(() => SelectTemplate(id));
                interact.Button = btn;
                var icon = UiFactory.Icon(shape.transform, UnitIcons.ForCounts(t.Battalions), 22, UiTheme.TextDim);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(24, 0);
                Txt(shape.transform, t.Name, 14, UiTheme.Text, 44, 0, 150, 44);
                // The unit count is read again here for the row label, separate from the key.
                int used = sim.UnitsUsingTemplate(t);
                var counter = UiFactory.Number(shape.transform, 12, UiTheme.TextDim, TextAlignmentOptions.MidlineRight);
                counter.text = used + " див.";
                var cc = counter.rectTransform;
                // The counter is anchored to the right edge of the row, 8 pixels in, and stretches
                // to the row's full height.
                cc.anchorMin = new Vector2(1, 0); cc.anchorMax = new Vector2(1, 1); cc.pivot = new Vector2(1, 0.5f);
                cc.sizeDelta = new Vector2(54, 0); cc.anchoredPosition = new Vector2(-8, 0);
                _tplRows.Add(new KeyValuePair<int, UiInteractive>(id, interact));
            }
        }
        // Подсветка выбранного шаблона — лучше обновлять без перестройки списка.
        foreach (var row in _tplRows)
        {
            // Highlight and border width are updated on every refresh, so changing the selection
            // does not rebuild the rows.
            bool sel = row.Key == _draftTemplateId;
            row.Value.Selected = sel;
            row.Value.Fill.BorderWidth = sel ? 1.5f : 1;
        }
        // Delete is enabled only when an existing template is being edited.
        _deleteBtn.Button.interactable = _draftTemplateId >= 0;

        // Поля формы шаблона.
        if (_nameField != null && !_nameField.isFocused && _nameField.text != _draftName) _nameField.SetTextWithoutNotify(_draftName);
        var stats = ArmyRules.Compute(_draftCounts);
        int total = DraftTotal();
        // The pill turns Warn once the draft reaches the battalion limit.
        UiFactory.SetPill(_capPill, _capText, total + " / " + ArmyRules.MaxBattalions, total >= ArmyRules.MaxBattalions ? UiTheme.Warn : UiTheme.TextDim);
        UiFactory.Place(_capPill, 666, 46, 80, 22);
        for (int i = 0; i < 7; i++) _batSteppers[i].Refresh();
        // Сегменты состава — пропорционально числу батальонов.
        float segX = 1;
        for (int i = 0; i < 7; i++)
        {
            // Each battalion type takes a share of the 468-pixel bar. Example: 3 of 6 battalions
            // gives 468 × 3 / 6 = 234 pixels.
            float w = total > 0 ? 468f * _draftCounts[i] / total : 0f;
            var seg = _compSegs[i];
            seg.gameObject.SetActive(w > 0.5f);
            var r = seg.rectTransform;
            r.anchorMax = r.anchorMin = new Vector2(0, 0.5f);
            r.pivot = new Vector2(0, 0.5f);
            r.anchoredPosition = new Vector2(segX, 0);
            // Segments are drawn 1 pixel shorter than their share to leave a gap, and shares below
            // half a pixel are hidden.
            r.sizeDelta = new Vector2(Mathf.Max(0, w - 1), 8);
            segX += w;
        }
        _saveBtn.Label.text = _saveArmed ? "Точно? Нажмите ещё раз" : "Сохранить шаблон";

        // Характеристики и лучшие значения по шаблонам игрока — для шкалы сравнения.
        double[] vals = [stats.Soft, stats.Hard, stats.Defense, stats.Breakthrough, stats.Armor, stats.Piercing, stats.Hardness, 2 * stats.Speed];
        // The best values start as a copy of the draft's values, so the draft's bars never exceed
        // full. Cloning keeps best from sharing the same array as vals.
        var best = (double[])vals.Clone();
        foreach (var t in templates)
        {
            var s = t.Stats;
            double[] tvals = [s.Soft, s.Hard, s.Defense, s.Breakthrough, s.Armor, s.Piercing, s.Hardness, 2 * s.Speed];
            // For each statistic, the largest value among the player's saved templates is kept.
            for (int i = 0; i < 8; i++) best[i] = Math.Max(best[i], tvals[i]);
        }
        for (int i = 0; i < 8; i++)
        {
            // Index 7 (speed) is shown with one decimal and km/h, index 6 (hardness) as a whole
            // percentage of a fraction, and the rest as spaced numbers.
            string text = i == 7 ? vals[i].ToString("0.0", RuC) + " км/ч"
                : i == 6 ? Math.Round(vals[i] * 100) + " %"
                : Spaced(vals[i]);
            SetT(_statVal[i], text);
            // Each bar is the draft's value divided by the best value. Example: 30 against a best
            // of 60 fills half the bar, and a best of zero leaves the bar empty.
            UiFactory.SetBar(_statBar[i], best[i] > 0 ? (float)(vals[i] / best[i]) : 0f, UiTheme.Accent);
        }

        // Нужное снаряжение.
        var own = sim.Economy(Me);
        // Rows start at y = 252 and move down 22 pixels only for equipment the draft needs, so
        // hidden types leave no gaps.
        float needY = 252;
        for (int t = 0; t < 14; t++)
        {
            bool need = stats.Need[t] > 0;
            _needIcon[t].gameObject.SetActive(need);
            _needName[t].gameObject.SetActive(need);
            _needVal[t].gameObject.SetActive(need);
            if (!need) continue;
            // A type is marked as lacking when current stock is below the amount the draft needs.
            bool lacking = own.Stock[t] < stats.Need[t];
            // The icon is placed by its centre, 11 pixels (half a row) below the row's top.
            _needIcon[t].rectTransform.anchoredPosition = new Vector2(762, -(needY + 11));
            UiFactory.Place(_needName[t].rectTransform, 786, needY, 190, 22);
            UiFactory.Place(_needVal[t].rectTransform, 976, needY, 116, 22);
            SetT(_needVal[t], "нужно " + Spaced(stats.Need[t]));
            _needVal[t].color = lacking ? UiTheme.Danger : UiTheme.Text;
            _needName[t].color = lacking ? UiTheme.Danger : UiTheme.Text;
            needY += 22;
        }

        // Цена дивизии.
        SetT(_costVal[0], stats.ProductionCost.ToString("0.#", RuC) + " ед.");
        SetT(_costVal[1], stats.MoneyCost.ToString("0.#", RuC) + " млн");
        SetT(_costVal[2], Spaced(stats.Men) + " чел.");
        SetT(_costVal[3], ArmyRules.DivisionTrainingDays + " дн.");

        // Сообщение о результате 4 с с мягким исчезанием.
        if (_armyResult != _statusShown)
        {
            _statusShown = _armyResult;
            _statusAt = Time.unscaledTime;
            _statusText.text = _armyResult;
            // The colour is chosen by matching the start of the message: listed success prefixes
            // are Good, listed warning prefixes are Warn, and any other message is Danger.
            bool warn = _armyResult.StartsWith("Изменения", StringComparison.Ordinal) || _armyResult.StartsWith("Изменит", StringComparison.Ordinal) || _armyResult.StartsWith("Копия", StringComparison.Ordinal);
            bool ok = _armyResult.StartsWith("Шаблон сохранён", StringComparison.Ordinal) || _armyResult.StartsWith("Шаблон обновлён", StringComparison.Ordinal) || _armyResult.StartsWith("Шаблон удалён", StringComparison.Ordinal) || _armyResult.StartsWith("Дивизия поставлена", StringComparison.Ordinal);
            _statusText.color = ok ? UiTheme.Good : warn ? UiTheme.Warn : UiTheme.Danger;
        }
        float age = Time.unscaledTime - _statusAt;
        // The message is fully visible for 4 seconds and then fades out over 0.6 seconds. Example:
        // at age 4.3 the alpha is 1 − 0.3 / 0.6 = 0.5. An empty message is hidden.
        _statusGroup.alpha = _armyResult.Length == 0 ? 0f : age < 4f ? 1f : Mathf.Clamp01(1f - (age - 4f) / 0.6f);
    }

    private void RefreshStockTab()
    {
        var sim = game.Sim;
        var own = sim.Economy(Me);
        // The shares are weights. Percentages and per-type output are found by dividing by their
        // sum, so they need not add up to 100.
        double total = 0;
        for (int t = 0; t < 14; t++) total += own.Share[t];
        // With no share assigned, spending is shown as zero even when production exists.
        double spend = total > 0 ? own.ProductionPerDay * ArmyRules.MoneyPerProductionPoint : 0;
        SetT(_tileProd, Spaced(own.ProductionPerDay) + " ед./день");
        SetT(_tileSpend, spend.ToString("0.0", RuC) + " млн/день");
        int produced = 0;
        for (int t = 0; t < 14; t++) if (own.Share[t] > 0) produced++;
        SetT(_tileShare, produced + " из " + ArmyRules.EquipmentCount);
        _tileShare.color = produced == 0 ? UiTheme.Warn : UiTheme.Text;

        // Нехватка: сколько снаряжения не хватает дивизиям в формации.
        var deficit = new double[14];
        // Only the player's own units count. Each unit's shortfall is clamped at zero, so a
        // surplus in one division does not cancel another's deficit.
        foreach (var u in sim.Units)
        {
            if (u.Owner != Me) continue;
            for (int t = 0; t < 14; t++)
                deficit[t] += Math.Max(0, u.Template.Stats.Need[t] - u.Equipment[t]);
        }
        for (int t = 0; t < 14; t++)
        {
            double cost = ArmyRules.CostOf((EquipmentType)t);
            // Daily output is production times the type's share fraction, divided by the unit
            // cost. Example: 100 per day, share 2 of 4 and cost 5 gives 100 × 0.5 / 5 = 10 per
            // day.
            double capacity = total > 0 ? own.ProductionPerDay * own.Share[t] / total / cost : 0;
            SetT(_stStock[t], Spaced(own.Stock[t]));
            // Deficits up to 0.5 are shown as a dash rather than a number.
            bool lack = deficit[t] > 0.5;
            SetT(_stMissing[t], lack ? Spaced(deficit[t]) : "—");
            _stMissing[t].color = lack ? UiTheme.Danger : UiTheme.TextMute;
            // Output of 100 or more uses spaced digits; smaller values keep one decimal.
            SetT(_stOutput[t], capacity >= 100 ? Spaced(capacity) : capacity.ToString("0.0", RuC));
            _stShare[t].Refresh();
            double pct = total > 0 ? own.Share[t] / total * 100 : 0;
            // The bar is 150 pixels at 100% and never narrower than 1 pixel.
            _stShareBar[t].rectTransform.sizeDelta = new Vector2(Mathf.Max(1f, 150f * (float)pct / 100f), 3);
            SetT(_stSharePct[t], own.Share[t] > 0 ? Math.Round(pct) + " %" : "—");
            _stSharePct[t].color = own.Share[t] > 0 ? UiTheme.Text : UiTheme.TextMute;
            SetT(_stCost[t], cost.ToString("0.##", RuC) + " ед. · " + (cost * ArmyRules.MoneyPerProductionPoint).ToString("0.###", RuC) + " млн");
        }
    }

    private void RefreshTrainingTab()
    {
        var sim = game.Sim;
        var own = sim.Economy(Me);
        var key = new StringBuilder();
        // The key uses template id and ready tick, so the rows are rebuilt only when the queue
        // gains or loses an entry or an entry's ready tick changes.
        foreach (var t in own.Training) key.Append(t.TemplateId).Append(':').Append(t.ReadyTick).Append('|');
        if (key.ToString() != _trainKey)
        {
            _trainKey = key.ToString();
            ClearChildren(_trainContent);
            _trainRows.Clear();
            foreach (var t in own.Training)
            {
                // The template may be missing; in that case the row shows "?", a generic division
                // icon and no composition.
                var tpl = sim.GetTemplate(Me, t.TemplateId);
                var r = ListRow(_trainContent, "Training", 56);
                var icon = UiFactory.Icon(r.transform, tpl != null ? UnitIcons.ForCounts(tpl.Battalions) : IconAtlas.Icon.Division, 28, UiTheme.TextDim);
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 0.5f);
                icon.rectTransform.anchoredPosition = new Vector2(30, 0);
                var name = Txt(r.transform, tpl != null ? tpl.Name : "?", 14, UiTheme.Text, 58, 8, 420, 22, TextAlignmentOptions.MidlineLeft);
                name.font = UiTheme.Header; name.characterSpacing = 1;
                Txt(r.transform, tpl != null ? Composition(tpl) : "", 12, UiTheme.TextDim, 58, 30, 420, 18, TextAlignmentOptions.MidlineLeft);
                var bar = UiFactory.Bar(r.transform, 300, 8);
                UiFactory.Place(bar.Root, 520, 24, 300, 8);
                var pct = Txt(r.transform, "", 12, UiTheme.TextDim, 836, 0, 220, 56, TextAlignmentOptions.MidlineLeft, true);
                // Each row stores its training entry with its bar and text, so the loop below
                // updates progress without rebuilding.
                _trainRows.Add(new KeyValuePair<DivisionTraining, KeyValuePair<UiFactory.BarRef, TextMeshProUGUI>>(t, new KeyValuePair<UiFactory.BarRef, TextMeshProUGUI>(bar, pct)));
            }
        }

        _trainEmpty.SetActive(own.Training.Count == 0);
        foreach (var row in _trainRows)
        {
            // Remaining ticks are clamped at zero and divided by 240 to get days. Example: 360
            // ticks gives 1.5 days, which is shown rounded up as 2.
            double days = Math.Max(0, row.Key.ReadyTick - sim.Tick) / 240.0;
            // Progress is 1 minus the remaining fraction of the training period, clamped so the
            // bar never goes below empty.
            UiFactory.SetBar(row.Value.Key, (float)(1 - Math.Min(1, days / ArmyRules.DivisionTrainingDays)), UiTheme.Accent);
            SetT(row.Value.Value, "осталось " + Math.Ceiling(days).ToString("F0", CultureInfo.InvariantCulture) + " дн.");
        }
    }

    // --- Вкладка «Авиация» --------------------------------------------------

    private static Color MissionColor(AirMission m) =>
        m == AirMission.Strike ? UiTheme.Accent :
        m == AirMission.CloseSupport ? UiTheme.Good :
        m == AirMission.Patrol ? UiTheme.Danger :
        m == AirMission.Recon ? UiTheme.TextDim : UiTheme.TextMute;

    /// <summary>
    /// Any wing type not listed falls back to the recon-plane icon.
    /// </summary>
    private static IconAtlas.Icon WingIcon(WingType t) =>
        t == WingType.Bomber ? IconAtlas.Icon.Bomber :
        t == WingType.Attack ? IconAtlas.Icon.Attack :
        t == WingType.Fighter ? IconAtlas.Icon.Fighter : IconAtlas.Icon.ReconPlane;

    /// <summary>
    /// Strike missions show the target's name only if the target still has a position. With no
    /// mission the result is empty. Other missions show the distance from the wing's airfield to
    /// the mission centre, divided by 100 000 and rounded, labelled in km.
    /// </summary>
    private string WingDetail(AirWing w)
    {
        var sim = game.Sim;
        if (w.Mission == AirMission.Strike)
        {
            return sim.TargetPosition(w.MissionTarget, out _)
                ? TargetName(sim, w.MissionTarget) : "";
        }
        if (w.Mission == AirMission.None) return "";
        double dist = Geo.Distance(sim.Buildings[w.AirfieldId].Position, w.MissionCenter) / 100_000.0;
        return "центр в " + Math.Round(dist) + " км";
    }
    #endregion
}
