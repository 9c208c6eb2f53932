/*
 * Builds the peace-treaty editor window and binds each control to the current `_treaty`, so each
 * control reads the treaty through a getter and writes it back through a setter. Most setters
 * first check `TreatyEditable`, then change one clause, then call `RefreshEditor(true)` to
 * re-evaluate. District selection and hover call `RefreshEditor(false)` or redraw the overlay
 * without recomputing. The widgets are stored in fields, so `BuildEditor` has to run before any of
 * the step, mode or district handlers touch them. The labels treat side A as "us" and side B as
 * "them" throughout.
 */
using System;
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Icon = Frontline.Game.Ui.IconAtlas.Icon;

namespace Frontline.Game
{
    public sealed partial class GameHud
    {
        /// <summary>True while the treaty editor window is open.</summary>
        public bool EditorOpen => _treatyWin != null && _treatyWin.IsOpen;
        /// <summary>
        /// Incoming proposals are shown read only; every setter below checks this before changing
        /// the treaty.
        /// </summary>
        private bool TreatyEditable => _treaty != null && !_incoming;

        /// <summary>
        /// Creates every editor widget once, against the body of a window docked to the right. Most
        /// controls are placed at fixed offsets. The party chips, names and pills are created at
        /// the origin, and this method fixes only their sizes.
        /// </summary>
        private void BuildEditor(Transform canvas)
        {
            // Closing the window with its close button or Esc calls `CloseTreatyEditor(true)`, the
            // same call the Cancel button makes.
            _treatyWin = UiWindow.Create(_windowsCanvas.transform, "TreatyEditor", Icon.Treaty,
                "Мирный договор", new Vector2(EditorWidth, 600f), () => CloseTreatyEditor(true), "Esc");
            _treatyWin.DockRight(EditorWidth, 60f, 8f);

            Transform body = _treatyWin.Body;
            _trChipA = TreatyStrip(body);
            _trNameA = Txt(body, "", 14f, UiTheme.Text, 0f, 0f, 260f, 24f, TextAlignmentOptions.Left);
            _trDash = Txt(body, "—", 14f, UiTheme.TextMute, 0f, 0f, 16f, 24f, TextAlignmentOptions.Center);
            _trChipB = TreatyStrip(body);
            _trNameB = Txt(body, "", 14f, UiTheme.Text, 0f, 0f, 260f, 24f, TextAlignmentOptions.Left);
            _trIncomingPill = UiFactory.Pill(body, out _trIncomingText);
            // The getter checks for null because the toggle can be drawn before a treaty is
            // loaded. Any change goes through `EditorSetCoalition`.
            _coalToggle = UiFactory.Toggle(body, () => _treaty != null && _treaty.IsCoalition,
                v => EditorSetCoalition(v));
            UiFactory.Place(_coalToggle.Track.rectTransform, 0f, 29f, 44f, 22f);
            Tooltip.Attach(_coalToggle.Track.gameObject,
                () => "Коалиционный мир: союзники обеих сторон тоже заключают мир.\nУсловия (ДМЗ, репарации, ограничения) касаются только двух главных стран");
            _coalText = Txt(body, "", 13f, UiTheme.TextDim, 52f, 28f, 700f, 24f, TextAlignmentOptions.Left);

            // `names`, `tips` and `presets` are parallel arrays read with the same index, so their
            // orders must match.
            string[] names = { "Статус-кво", "Признать линию фронта", "Оставить наше, вернуть их" };
            string[] tips =
            {
                "Все занятые районы возвращаются владельцам",
                "Каждая сторона оставляет себе всё, что заняла",
                "Мы оставляем занятое нами, они возвращают занятое ими",
            };
            TreatyPreset[] presets = { TreatyPreset.StatusQuo, TreatyPreset.RecognizeLine, TreatyPreset.KeepMineReturnTheirs };
            // Three preset buttons share 736 units with an 8 gap after each, giving about 245
            // units per button.
            float presetWidth = 736f / 3f;
            for (int i = 0; i < 3; i++)
            {
                // The preset and tip are copied into locals inside the loop so that each closure
                // captures its own value. Capturing the shared loop counter `i` would leave every
                // button reading 3 and indexing past the arrays.
                TreatyPreset preset = presets[i];
                string tip = tips[i];
                _trPresets[i] = UiFactory.TextButton(body, names[i], ButtonStyle.Neutral,
                    () => OnPreset(preset), () => tip);
                _trPresets[i].Label.fontSize = 13f;
                // Each button starts at `i` times (width + 8). For example, the third button
                // starts at 2 × 253.33 ≈ 506.7 and ends near 752.
                UiFactory.Place(_trPresets[i].Background.rectTransform, i * (presetWidth + 8f), 58f, presetWidth, 34f);
            }

            TMP_Text districtsHeader = UiFactory.SectionHeader(body, "Районы");
            UiFactory.Place(districtsHeader.rectTransform, 0f, 104f, 696f, 18f);
            _trCountPill = UiFactory.Pill(body, out _trCountText);
            _trList = UiFactory.ScrollList(body, new Vector2(EditorInner, 300f));
            _trEmpty = Txt(body, "Спорных районов нет — граница останется прежней", 14f, UiTheme.TextMute,
                0f, 0f, EditorInner, 24f, TextAlignmentOptions.Center);

            // The clause block is 206 high. Its rows start at y = 26 and advance 36 each, so the
            // fifth row sits at 170 and its 34-high controls end at 204.
            _trClauses = Transparent(body, "Clauses", 0f, 0f, EditorInner, 206f);
            Transform cl = _trClauses;
            TMP_Text clausesHeader = UiFactory.SectionHeader(cl, "Условия");
            UiFactory.Place(clausesHeader.rectTransform, 0f, 0f, EditorInner, 18f);

            float y = 26f;
            // Reparations.
            ClauseLabel(cl, "Репарации", y, "Одна из сторон выплачивает другой сумму равными долями за указанный срок");
            // The segment index is 0 when there is no payer, 1 when B pays ("Они нам") and 2
            // otherwise. `SetRepMode` reverses this mapping.
            _repSeg = UiFactory.Segmented(cl, new[] { "Нет", "Они нам", "Мы им" },
                () => _treaty == null || _treaty.ReparationsPayer == CountryId.None ? 0
                    : _treaty.ReparationsPayer == _treaty.B ? 1 : 2,
                SetRepMode, 240f);
            UiFactory.Place(_repSeg.Root, 110f, y + 1f, 240f, 34f);
            // Each press moves the total by 25 within 0 to 1000; for example, 990 + 25 gives 1000.
            // The handlers themselves do not test `TreatyEditable`, so editing is gated by the two
            // enable predicates.
            _repAmount = UiFactory.Stepper(cl, 190f,
                () => _treaty == null ? "" : Plain(_treaty.ReparationsTotal) + " млн",
                () => { _treaty.ReparationsTotal = Math.Max(0, Math.Min(1000, _treaty.ReparationsTotal - 25)); RefreshEditor(true); },
                () => { _treaty.ReparationsTotal = Math.Max(0, Math.Min(1000, _treaty.ReparationsTotal + 25)); RefreshEditor(true); },
                () => TreatyEditable && _treaty.ReparationsTotal > 0,
                () => TreatyEditable && _treaty.ReparationsTotal < 1000);
            UiFactory.Place(_repAmount.Root, 358f, y + 2f, 190f, 32f);
            // The payment term can only take the values in `ReparationDays`.
            _repDays = ArrayStepper(cl, ReparationDays, () => _treaty.ReparationsDays, v => _treaty.ReparationsDays = v,
                v => "за " + v + " дн.", 190f);
            UiFactory.Place(_repDays.Root, 556f, y + 2f, 190f, 32f);
            y += 36f;

            // DMZ.
            ClauseLabel(cl, "ДМЗ", y, "Демилитаризованная зона вдоль новой границы: войскам этой стороны вход запрещён");
            // `DmzOnA` is the "у нас" toggle and `DmzOnB` is "у них". Each setter ignores the
            // click when the treaty is read-only.
            _dmzUs = UiFactory.Toggle(cl, () => _treaty != null && _treaty.DmzOnA,
                v => { if (TreatyEditable) { _treaty.DmzOnA = v; RefreshEditor(true); } });
            UiFactory.Place(_dmzUs.Track.rectTransform, 110f, y + 7f, 44f, 22f);
            Txt(cl, "у нас", 13f, UiTheme.TextDim, 162f, y, 60f, 36f, TextAlignmentOptions.Left);
            _dmzThem = UiFactory.Toggle(cl, () => _treaty != null && _treaty.DmzOnB,
                v => { if (TreatyEditable) { _treaty.DmzOnB = v; RefreshEditor(true); } });
            UiFactory.Place(_dmzThem.Track.rectTransform, 234f, y + 7f, 44f, 22f);
            Txt(cl, "у них", 13f, UiTheme.TextDim, 286f, y, 60f, 36f, TextAlignmentOptions.Left);
            // The width is cast to `int` so that `Array.IndexOf` can match it against the `int`
            // entries of `DmzWidths`.
            _dmzWidth = ArrayStepper(cl, DmzWidths, () => (int)_treaty.DmzWidthKm, v => _treaty.DmzWidthKm = v,
                v => v + " км", 190f);
            UiFactory.Place(_dmzWidth.Root, 358f, y + 2f, 190f, 32f);
            _dmzTerm = ArrayStepper(cl, DmzTerms, () => _treaty.DmzMonths, v => _treaty.DmzMonths = v,
                v => v + " мес.", 190f);
            UiFactory.Place(_dmzTerm.Root, 556f, y + 2f, 190f, 32f);
            y += 36f;

            // Non-aggression pact.
            ClauseLabel(cl, "Пакт", y, "Пакт о ненападении: объявить войну можно, только нарушив договор");
            // Year counts are pluralised as follows: 0 shows "нет", 1 shows "год", 2 to 4 show
            // "года" (so 3 gives "3 года"), and 5 or more show "лет".
            _napStep = ArrayStepper(cl, NapYearsCycle,
                () => _treaty.NonAggressionYears, v => _treaty.NonAggressionYears = v,
                v => v == 0 ? "нет" : v + (v == 1 ? " год" : v < 5 ? " года" : " лет"), 240f);
            UiFactory.Place(_napStep.Root, 110f, y + 2f, 240f, 32f);
            y += 36f;

            // Army cap.
            ClauseLabel(cl, "Армия", y, "Ограничение числа дивизий одной из сторон на указанный срок");
            // Mirrors the reparations segment. Index 1 ("Для них") limits B, and index 2 limits A.
            _armySeg = UiFactory.Segmented(cl, new[] { "Нет", "Для них", "Для нас" },
                () => _treaty == null || _treaty.ArmyLimited == CountryId.None ? 0
                    : _treaty.ArmyLimited == _treaty.B ? 1 : 2,
                SetArmyMode, 240f);
            UiFactory.Place(_armySeg.Root, 110f, y + 1f, 240f, 34f);
            // Minus is enabled above zero. Plus needs a limited side and stays disabled once the
            // cap reaches that side's current unit count.
            _armyCount = UiFactory.Stepper(cl, 190f,
                () => _treaty == null ? "" : "≤ " + _treaty.ArmyLimitDivisions + " див.",
                () => StepArmyCount(-1), () => StepArmyCount(+1),
                () => TreatyEditable && _treaty.ArmyLimitDivisions > 0,
                () => TreatyEditable && _treaty.ArmyLimited != CountryId.None
                    && _treaty.ArmyLimitDivisions < game.Sim.UnitCount(_treaty.ArmyLimited));
            UiFactory.Place(_armyCount.Root, 358f, y + 2f, 190f, 32f);
            _armyTerm = ArrayStepper(cl, ArmyTerms, () => _treaty.ArmyLimitMonths, v => _treaty.ArmyLimitMonths = v,
                v => v + " мес.", 190f);
            UiFactory.Place(_armyTerm.Root, 556f, y + 2f, 190f, 32f);
            y += 36f;

            // Guarantor.
            ClauseLabel(cl, "Гарант", y, "Третья страна, которая вступит в войну против нарушителя договора");
            // The label shows "нет" for no guarantor, otherwise the country's name. The buttons
            // are enabled by the guarantor's position in `GuarantorOptions`.
            _guarStep = UiFactory.Stepper(cl, 320f,
                () => _treaty == null || _treaty.Guarantor == CountryId.None ? "нет" : CountryName(_treaty.Guarantor),
                () => StepGuarantor(-1), () => StepGuarantor(+1),
                () => TreatyEditable && GuarantorIndex() > 0,
                () => TreatyEditable && GuarantorIndex() < GuarantorOptions().Count - 1);
            UiFactory.Place(_guarStep.Root, 110f, y + 2f, 320f, 32f);

            // Evaluation panel.
            _trEval = UiFactory.Frame(body, "Evaluation", FrameStyle.Inset,
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(EditorInner, 130f));
            Transform eval = _trEval.transform;
            _trVerdict = UiFactory.Label(eval, "", 18f, UiTheme.Text,
                TextAlignmentOptions.Left, true, true);
            _trVerdict.characterSpacing = 1.5f;
            _trVerdict.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(_trVerdict.rectTransform, 12f, 8f, 502f, 26f);

            // The total bar runs from x = 530 to 680. The bold total text follows at 688 and ends
            // at 740, inside the 752-wide panel.
            const float TotalW = 150f;
            _trTotal = UiFactory.BipolarBar(eval, TotalW, 8f);
            UiFactory.Place(_trTotal.Root, 530f, 17f, TotalW, 8f);
            _trTotalText = Txt(eval, "", 14f, UiTheme.Text, 688f, 8f, 52f, 26f,
                TextAlignmentOptions.Right, bold: true);

            float col = 728f / 3f;
            for (int i = 0; i < MaxEvalTerms; i++)
            {
                // Evaluation terms are laid out in three columns of about 243 units; term 4 lands
                // in column 1, row 2 (y = 64).
                float x = 12f + (i % 3) * col;
                float row = 44f + (i / 3) * 20f;
                // Within each column, the name takes 112 units, the bar starts 116 in and the
                // value ends at x + 226, which fits the 243-unit column.
                _termName[i] = Txt(eval, "", 12f, UiTheme.TextDim, x, row, 112f, 20f, TextAlignmentOptions.Left);
                _termBar[i] = UiFactory.BipolarBar(eval, 60f, 5f);
                UiFactory.Place(_termBar[i].Root, x + 116f, row + 8f, 60f, 5f);
                _termValue[i] = Txt(eval, "", 12f, UiTheme.Text, x + 180f, row, 46f, 20f, TextAlignmentOptions.Right, bold: true);
            }

            _trMessage = Txt(body, "", 13f, UiTheme.Warn, 0f, 0f, EditorInner, 20f, TextAlignmentOptions.Left);

            // Only the "ask their terms" button carries a tooltip among the proposal buttons. This
            // method creates both the outgoing set (ask, propose, cancel) and the incoming set
            // (accept, decline, counter) without placing them.
            _trAsk = UiFactory.TextButton(body, "Спросить их условия", ButtonStyle.Neutral, OnAskTerms,
                () => "Подобрать самые мягкие для нас условия, на которые согласится другая сторона", Icon.Search);
            _trPropose = UiFactory.TextButton(body, "Предложить", ButtonStyle.Primary, OnPropose, null, Icon.Treaty);
            _trCancel = UiFactory.TextButton(body, "Отмена", ButtonStyle.Neutral, () => CloseTreatyEditor(true), null, Icon.Close);
            _trAccept = UiFactory.TextButton(body, "Принять", ButtonStyle.Primary, OnIncomingAccept, null, Icon.Check);
            _trDecline = UiFactory.TextButton(body, "Отклонить", ButtonStyle.Danger, OnIncomingDecline, null, Icon.Close);
            _trCounter = UiFactory.TextButton(body, "Встречное предложение", ButtonStyle.Neutral, OnIncomingCounter,
                () => "Отклонить и изменить условия самому", Icon.Treaty);
        }

        /// <summary>
        /// Raycasting is switched off so that the colour chip never takes clicks meant for controls
        /// under it.
        /// </summary>
        private static UiShape TreatyStrip(Transform parent)
        {
            UiShape swatch = UiFactory.NewShape(parent, "Chip");
            swatch.raycastTarget = false;
            return swatch;
        }

        /// <summary>
        /// Raycasting is turned on so that the label receives the pointer and its tooltip can
        /// appear.
        /// </summary>
        private static void ClauseLabel(Transform parent, string label, float y, string tip)
        {
            TextMeshProUGUI text = Txt(parent, label, 14f, UiTheme.Text, 0f, y, 104f, 36f,
                TextAlignmentOptions.Left);
            text.raycastTarget = true;
            Tooltip.Attach(text.gameObject, () => tip);
        }

        /// <summary>
        /// Worked example of the index handling: if the current value is missing from the array,
        /// `IndexOf` gives -1. Minus is then disabled, and pressing plus sets `values[0]`.
        /// </summary>
        private StepperRef ArrayStepper(Transform parent, int[] values, Func<int> get, Action<int> set, Func<int, string> text, float width = 190f)
        {
            // Values are taken from a fixed array; a current value missing from the array is
            // treated through IndexOf, and the result is clamped to the first or last entry.
            return UiFactory.Stepper(parent, width, () => text(get()),
                () => set(values[Math.Max(0, Array.IndexOf(values, get()) - 1)]),
                () => set(values[Math.Min(values.Length - 1, Array.IndexOf(values, get()) + 1)]),
                () => TreatyEditable && Array.IndexOf(values, get()) > 0,
                () => TreatyEditable && Array.IndexOf(values, get()) < values.Length - 1);
        }

        /// <summary>
        /// Example: picking "Они нам" while the total is 0 makes B the payer and sets the total to
        /// 50. Switching back to "Нет" clears both the payer and the total.
        /// </summary>
        private void SetRepMode(int mode)
        {
            if (!TreatyEditable) return;
            // Mode 1 makes B pay and mode 2 makes A pay, matching the segment getter above.
            _treaty.ReparationsPayer = mode == 1 ? _treaty.B : mode == 0 ? CountryId.None : _treaty.A;
            // With no payer the total is zeroed; picking a payer while the total is zero starts it
            // at 50.
            if (_treaty.ReparationsPayer == CountryId.None) _treaty.ReparationsTotal = 0;
            else if (_treaty.ReparationsTotal <= 0) _treaty.ReparationsTotal = 50;
            RefreshEditor(true);
        }

        private void SetArmyMode(int mode)
        {
            if (!TreatyEditable) return;
            // This uses the same index-to-side mapping as `SetRepMode` and the army segment
            // getter.
            _treaty.ArmyLimited = mode == 1 ? _treaty.B : mode == 0 ? CountryId.None : _treaty.A;
            if (_treaty.ArmyLimited == CountryId.None) _treaty.ArmyLimitDivisions = 0;
            else
            {
                // Edge cases of the default cap formula: 1 unit gives a cap of 1, and 0 units
                // still gives 1 because of the outer floor.
                int cur = game.Sim.UnitCount(_treaty.ArmyLimited);
                // The default cap is half the current units, but at least 2 and never above the
                // current count, with a floor of 1. For example, 9 units gives 4 and 3 units gives
                // 2.
                _treaty.ArmyLimitDivisions = Math.Max(1, Math.Min(cur, Math.Max(2, cur / 2)));
                // A term shorter than 12 months is reset to 24.
                if (_treaty.ArmyLimitMonths < 12) _treaty.ArmyLimitMonths = 24;
            }
            RefreshEditor(true);
        }

        private void StepArmyCount(int delta)
        {
            if (!TreatyEditable || _treaty.ArmyLimited == CountryId.None) return;
            // The upper bound is read fresh from the simulation on each step, not from the cap
            // chosen when the mode was set.
            int max = game.Sim.UnitCount(_treaty.ArmyLimited);
            // The count is clamped between zero and the side's current unit count, which may have
            // changed since the cap was set.
            _treaty.ArmyLimitDivisions = Math.Max(0, Math.Min(max, _treaty.ArmyLimitDivisions + delta));
            RefreshEditor(true);
        }

        /// <summary>
        /// A new list is built on every call, in the world's country order, so the indices stay
        /// consistent only while the set of countries stays the same.
        /// </summary>
        private List<CountryId> GuarantorOptions()
        {
            // "None" is always the first option, and the two treaty parties are never offered as
            // their own guarantor.
            var options = new List<CountryId> { CountryId.None };
            if (_treaty == null) return options;
            foreach (var country in game.Sim.World.Countries)
                if (country.Id != _treaty.A && country.Id != _treaty.B) options.Add(country.Id);
            return options;
        }

        private int GuarantorIndex()
        {
            List<CountryId> options = GuarantorOptions();
            // A guarantor that is no longer in the list maps to index 0, the same as none.
            return _treaty == null ? 0 : Math.Max(0, options.IndexOf(_treaty.Guarantor));
        }

        private void StepGuarantor(int delta)
        {
            if (!TreatyEditable) return;
            List<CountryId> options = GuarantorOptions();
            // The step is clamped to the list. With the example above, stepping +1 from D stays on
            // D, and stepping -1 from None stays on None.
            _treaty.Guarantor = options[Math.Max(0, Math.Min(options.Count - 1, GuarantorIndex() + delta))];
            RefreshEditor(true);
        }

        private void OnDistrictRow(int index)
        {
            // Selecting a district is allowed on read-only treaties too; it only centres the map,
            // so the district list is left as it is.
            if (_treaty == null || index >= _treaty.Districts.Count) return;
            _selectedDistrict = index;
            CentreOnDistrict(_treaty.Districts[index]);
            // Passes `recompute: false` because selecting a district changes only the view, not
            // the terms.
            RefreshEditor(recompute: false);
        }

        private void SetDistrictAction(int index, int action)
        {
            // Unlike selection, changing a district's action requires an editable treaty and
            // triggers a full recompute.
            if (!TreatyEditable || index >= _treaty.Districts.Count) return;
            // Any action value other than 1 counts as Return.
            _treaty.Districts[index].Action = action == 1 ? DistrictAction.Transfer : DistrictAction.Return;
            RefreshEditor(recompute: true);
        }

        private void HoverDistrict(int index)
        {
            // Skips the redraw when the hovered index hasn't changed; a negative index falls back
            // to highlighting the selected district.
            if (_hoverDistrict == index) return;
            _hoverDistrict = index;
            // The overlay is redrawn only when both a treaty and an overlay exist. A negative
            // hover index passes `_selectedDistrict` instead.
            if (_treaty != null && treatyOverlay != null)
                treatyOverlay.ShowDistricts(_treaty, index >= 0 ? index : _selectedDistrict);
        }
    }
}
