/*
 * Runs the peace-treaty editor window and the per-frame HUD refresh. Update checks the simulation
 * each frame, closes the country window when the player's country changes, then updates the toast,
 * each sub-window and the action offered for the current selection. RefreshEditor redraws the
 * whole treaty window. It rebuilds district rows only when a composition key changes, shows or
 * hides the term controls, and re-evaluates the treaty through game.Sim. Row and toggle callbacks
 * change the treaty through the simulation and then call RefreshEditor again. LayoutEditor places
 * controls downward from the window body's height, and UpdateTreatyUi runs it again whenever the
 * UI scale or the body height changes.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game
{
    public sealed partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// Destroys the old rows and builds one per treaty district, so _treaty must be non-null.
        /// Each row gets a click button, a hover watcher, two colour strips, a name line, a details
        /// line and a two-choice segmented control in which choice 1 means transfer.
        /// </summary>
        private void RebuildDistrictRows()
        {
            ClearChildren(_trList);
            _trRows.Clear();
            for (int i = 0; i < _treaty!.Districts.Count; i++)
            {
                // Copies the loop variable so each lambda captures its own index instead of the
                // single shared loop counter, which would end at Districts.Count.
                int index = i;
                TreatyDistrict district = _treaty.Districts[i];
                UiShape row = ListRow(_trList, "District " + i, 54f);
                DistrictRow entry = new DistrictRow { Ui = MakeRow(row, true) };
                Button button = row.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
                button.targetGraphic = row;
                button.onClick.AddListener(() => OnDistrictRow(index));
                entry.Ui.Button = button;
                // Leaving a row clears the hover only if that row is still the hovered one, so a
                // late exit event from an earlier row cannot wipe a newer hover.
                // RefreshEditor(false) redraws the overlay without re-evaluating the treaty.
                row.gameObject.AddComponent<UiHover>().Changed = on =>
                {
                    if (on) _hoverDistrict = index;
                    else if (_hoverDistrict == index) _hoverDistrict = -1;
                    RefreshEditor(false);
                };

                // полоски цветов: сверху — занявший, снизу — владелец
                Graphic occupierStrip = TreatyStrip(row.transform);
                occupierStrip.color = game.map.CountryColor(district.Occupier, 255);
                UiFactory.Place(occupierStrip.rectTransform, 1f, 6f, 4f, 21f);
                Graphic sovereignStrip = TreatyStrip(row.transform);
                sovereignStrip.color = game.map.CountryColor(district.Sovereign, 255);
                UiFactory.Place(sovereignStrip.rectTransform, 1f, 27f, 4f, 21f);

                Txt(row.transform, DistrictName(district) + (district.Unoccupied ? " — уступка" : ""), 14f, UiTheme.Text,
                    14f, 6f, 500f, 22f, TextAlignmentOptions.MidlineLeft, false);
                string details = Plain(district.AreaKm2) + " км² · городов: " + CitiesIn(district) + (district.Unoccupied
                    ? " · владелец: " + CountryName(district.Sovereign) + " · не занят · может отойти: " + CountryName(district.Occupier)
                    : " · занят: " + CountryName(district.Occupier) + " · владелец: " + CountryName(district.Sovereign));
                Txt(row.transform, details, 12f, UiTheme.TextDim, 14f, 28f, 500f, 18f, TextAlignmentOptions.MidlineLeft, false);

                // The getter reads the live treaty rather than the captured district, so the
                // control shows changes made after the row was built. The setter does nothing when
                // the treaty is not editable; otherwise it sets the transfer flag, selects this
                // row and re-evaluates.
                entry.Action = UiFactory.Segmented(row.transform,
                    district.Unoccupied ? new[] { "Оставить", "Уступить" } : new[] { "Вернуть", "Передать" },
                    () => _treaty!.Districts[index].Action == DistrictAction.Transfer ? 1 : 0,
                    choice =>
                    {
                        if (!TreatyEditable) return;
                        game.Sim.SetDistrictTransfer(_treaty!, index, choice == 1);
                        _selectedDistrict = index;
                        RefreshEditor(true);
                    },
                    196f);
                // Anchors the segmented control to the row's right-middle, 8 px in from the right
                // edge.
                RectTransform root = entry.Action.Root;
                root.anchorMin = root.anchorMax = new Vector2(1f, 0.5f);
                root.pivot = new Vector2(1f, 0.5f);
                root.anchoredPosition = new Vector2(-8f, 0f);
                // The tooltip text is built once per row; the names in it track occupier and
                // sovereign because a change to either changes the list key and rebuilds the rows.
                string tip = district.Unoccupied
                    ? "Оставить — район остаётся у владельца: " + CountryName(district.Sovereign) + "\nУступить — район без боя отходит стране: " + CountryName(district.Occupier)
                    : "Вернуть — район остаётся за владельцем: " + CountryName(district.Sovereign) + "\nПередать — район отходит занявшему: " + CountryName(district.Occupier);
                Tooltip.Attach(root.gameObject, () => tip, null);
                _trRows.Add(entry);
            }
        }

        /// <summary>
        /// Clears any hover left from earlier. Scale and dock insets are captured only when the
        /// window first opens, but the layout runs on every call.
        /// </summary>
        private void ShowTreatyWindow()
        {
            _hoverDistrict = -1;
            if (!_treatyWin.IsOpen)
            {
                _trScale = UiScale.Current;
                _treatyWin.SetDockInsets(UiScale.TopBar + 8f, 8f);
                _treatyWin.Show();
            }
            LayoutEditor();
        }

        public void EditorAskTerms() => OnAskTerms();

        public void EditorSetCoalition(bool on)
        {
            // Incoming proposals are read-only. Turning the coalition on or off clears the
            // district selection, because the district list may change.
            if (!TreatyEditable) return;
            game.Sim.SetCoalition(_treaty!, on);
            _selectedDistrict = -1;
            RefreshEditor(true);
        }

        /// <summary>
        /// Joins country names with ", "; an empty list gives an empty string.
        /// </summary>
        private string Names(List<Core.World.CountryId> list)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Core.World.CountryId id in list)
                sb.Append(sb.Length > 0 ? ", " : "").Append(CountryName(id));
            return sb.ToString();
        }

        public void CloseTreatyEditorForShots()
        {
            // Hides the editor window and the map's district overlay, checking each for null
            // first.
            if (_treatyWin != null) _treatyWin.Hide();
            if (treatyOverlay != null) treatyOverlay.HideDistricts();
        }

        private void UpdateTreatyUi()
        {
            // Does nothing while the editor is closed. A scale change larger than 0.001 re-docks
            // the window and lays it out again, then returns. Otherwise a body-height change of
            // more than 0.5 px from the last layout triggers a new layout.
            if (!EditorOpen) return;
            if (Mathf.Abs(UiScale.Current - _trScale) > 0.001f)
            {
                _trScale = UiScale.Current;
                _treatyWin.SetDockInsets(UiScale.TopBar + 8f, 8f);
                LayoutEditor();
                return;
            }
            if (Mathf.Abs(_treatyWin.Body.rect.height - _trLayoutHeight) > 0.5f)
                LayoutEditor();
        }

        private void LayoutEditor()
        {
            // Forces a canvas update so Body.rect reflects the current window size before it is
            // read.
            Canvas.ForceUpdateCanvases();
            float height = _treatyWin.Body.rect.height;
            // Returns without recording the height, so the height check in UpdateTreatyUi keeps
            // retrying until the body is at least 200 px tall.
            if (height < 200f) return;
            _trLayoutHeight = height;
            // Three equal buttons separated by two 8 px gaps fill the inner width.
            const float buttonW = (EditorInner - 16f) / 3f;
            // y counts down from the body's top: the button row sits at height−40, the message 26
            // below it, the evaluation block 138 lower, and the clauses 214 lower still.
            float y = height - 40f;
            TextButtonRef[] own = { _trAsk, _trPropose, _trCancel };
            TextButtonRef[] reply = { _trAccept, _trDecline, _trCounter };
            // The own and reply button sets share the same slots; RefreshEditor activates only one
            // set at a time.
            for (int i = 0; i < 3; i++)
            {
                UiFactory.Place(own[i].Background.rectTransform, i * (buttonW + 8f), y, buttonW, 40f);
                UiFactory.Place(reply[i].Background.rectTransform, i * (buttonW + 8f), y, buttonW, 40f);
            }
            y -= 26f;
            UiFactory.Place(_trMessage.rectTransform, 0f, y, EditorInner, 20f);
            y -= 138f;
            UiFactory.Place(_trEval.rectTransform, 0f, y, EditorInner, 130f);
            y -= 214f;
            UiFactory.Place(_trClauses, 0f, y, EditorInner, 206f);
            // The district list fills the gap between the clauses and a fixed 130 px bottom band,
            // with a minimum of 60. Example: height 700 gives y = 700−40−26−138−214 = 282, so
            // listH = 282−8−130 = 144.
            float listH = Mathf.Max(60f, y - 8f - 130f);
            UiFactory.Place(UiFactory.ScrollRoot(_trList), 0f, 130f, EditorInner, listH);
            // The empty-list label is lifted by min(40, listH/2 − 12); with listH 144 that is
            // min(40, 60) = 40.
            UiFactory.Place(_trEmpty.rectTransform, 0f, 130f + Mathf.Min(40f, listH * 0.5f - 12f), EditorInner, 24f);
        }

        private static string TermShort(EvalTerm term)
        {
            // Shortens two long term names for the narrow evaluation column; every other term uses
            // TermName.
            switch (term)
            {
                case EvalTerm.NonAggression: return "Пакт";
                case EvalTerm.ArmyLimit: return "Лимит армии";
                default: return TermName(term);
            }
        }

        /// <summary>
        /// With recompute false the cached evaluation is reused unless none exists yet. Only
        /// outgoing drafts are editable.
        /// </summary>
        public void RefreshEditor(bool recompute = true)
        {
            if (_treaty == null || _treatyWin == null) return;
            Simulation sim = game.Sim;
            Treaty treaty = _treaty;
            Core.World.CountryId other = _treatyOther;
            bool editable = !_incoming;

            SetT(_treatyWin.Title, _incoming ? "Предложение мира" : "Мирный договор");
            _trChipA.color = game.map.CountryColor(Me, 255);
            _trChipB.color = game.map.CountryColor(other, 255);
            SetT(_trNameA, CountryName(Me));
            SetT(_trNameB, CountryName(other));
            // Each name's width is measured from its text, plus 2 px, and capped at 240. The
            // header is then laid out left to right as chip, name, dash, chip, name with fixed
            // gaps after the first name.
            float widthA = Mathf.Min(240f, _trNameA.GetPreferredValues(_trNameA.text, 2000f, 24f).x + 2f);
            float widthB = Mathf.Min(240f, _trNameB.GetPreferredValues(_trNameB.text, 2000f, 24f).x + 2f);
            UiFactory.Place(_trChipA.rectTransform, 0f, 3f, 4f, 18f);
            UiFactory.Place(_trNameA.rectTransform, 10f, 0f, widthA, 24f);
            UiFactory.Place(_trDash.rectTransform, 14f + widthA, 0f, 16f, 24f);
            UiFactory.Place(_trChipB.rectTransform, 36f + widthA, 3f, 4f, 18f);
            UiFactory.Place(_trNameB.rectTransform, 46f + widthA, 0f, widthB, 24f);
            _trIncomingPill.gameObject.SetActive(_incoming);
            if (_incoming)
            {
                UiFactory.SetPill(_trIncomingPill, _trIncomingText, "Входящее предложение", UiTheme.Warn);
                // Right-aligns the incoming pill using its own width, which SetPill has just set.
                UiFactory.Place(_trIncomingPill, EditorInner - _trIncomingPill.sizeDelta.x, 1f, _trIncomingPill.sizeDelta.x, 22f);
            }

            foreach (TextButtonRef preset in _trPresets)
                preset.Button.interactable = editable;

            // союзники войны
            sim.CoalitionCandidates(treaty.A, treaty.B, _candA, _candB);
            // The coalition toggle is shown if a coalition is already on or if either side has a
            // candidate.
            bool hasAllies = treaty.IsCoalition || _candA.Count > 0 || _candB.Count > 0;
            _coalToggle.Track.gameObject.SetActive(hasAllies);
            _coalToggle.Refresh(false);
            // An active coalition lists its actual allies; otherwise the lists show who would join
            // if the toggle were switched on.
            List<Core.World.CountryId> ours = treaty.IsCoalition ? treaty.AlliesA : _candA;
            List<Core.World.CountryId> theirs = treaty.IsCoalition ? treaty.AlliesB : _candB;
            string coalition = !hasAllies
                ? "Союзников в этой войне нет — договор только между двумя странами"
                : (treaty.IsCoalition ? "Коалиционный мир" : "Включить союзников в договор")
                  + (ours.Count > 0 ? " · с нами: " + Names(ours) : "")
                  + (theirs.Count > 0 ? " · с ними: " + Names(theirs) : "");
            SetT(_coalText, coalition);
            _coalText.color = treaty.IsCoalition ? UiTheme.Text : hasAllies ? UiTheme.TextDim : UiTheme.TextMute;
            UiFactory.Place(_coalText.rectTransform, hasAllies ? 52f : 0f, 28f, 700f, 24f);

            // районы: строки перестраиваются только при смене состава
            int count = treaty.Districts.Count;
            // The key records occupier, sovereign, city, the aggregated and unoccupied flags and
            // the rounded area of each district. A district's chosen action is not part of the
            // key, so changing it keeps the rows and only the Refresh calls below update them.
            StringBuilder key = new StringBuilder();
            foreach (TreatyDistrict district in treaty.Districts)
            {
                key.Append(district.Occupier.Value).Append('>').Append(district.Sovereign.Value).Append(':').Append(district.City.Value)
                    .Append(district.Aggregated ? 'a' : 'd').Append(district.Unoccupied ? 'u' : 'o')
                    .Append(Math.Round(district.AreaKm2)).Append('|');
            }
            if (key.ToString() != _trListKey)
            {
                _trListKey = key.ToString();
                // Row indices may now point to different districts, so the hover is reset.
                // _selectedDistrict is left unchanged.
                _hoverDistrict = -1;
                RebuildDistrictRows();
            }
            UiFactory.SetPill(_trCountPill, _trCountText, count.ToString(), count > 0 ? UiTheme.Accent : UiTheme.TextMute);
            UiFactory.Place(_trCountPill, EditorInner - _trCountPill.sizeDelta.x, 102f, _trCountPill.sizeDelta.x, 22f);
            _trEmpty.gameObject.SetActive(count == 0);
            for (int i = 0; i < _trRows.Count; i++)
            {
                // The selected row is marked by its Selected flag and a border width of 1.5
                // instead of 1.
                bool selected = i == _selectedDistrict;
                _trRows[i].Ui.Selected = selected;
                _trRows[i].Ui.Fill.BorderWidth = selected ? 1.5f : 1f;
                _trRows[i].Action.Refresh(false);
            }

            // условия
            bool reparations = treaty.ReparationsPayer != Core.World.CountryId.None;
            _repAmount.Root.gameObject.SetActive(reparations);
            _repDays.Root.gameObject.SetActive(reparations);
            bool armyLimit = treaty.ArmyLimited != Core.World.CountryId.None;
            _armyCount.Root.gameObject.SetActive(armyLimit);
            _armyTerm.Root.gameObject.SetActive(armyLimit);
            _repSeg.Refresh(false);
            _armySeg.Refresh(false);
            _dmzUs.Refresh(false);
            _dmzThem.Refresh(false);
            foreach (StepperRef stepper in new[] { _repAmount, _repDays, _dmzWidth, _dmzTerm, _napStep, _armyCount, _armyTerm, _guarStep })
                stepper.Refresh(false);

            // An editable draft shows ask, propose and cancel; an incoming proposal shows accept,
            // decline and counter.
            _trAsk.Background.gameObject.SetActive(editable);
            _trPropose.Background.gameObject.SetActive(editable);
            _trCancel.Background.gameObject.SetActive(editable);
            _trAccept.Background.gameObject.SetActive(!editable);
            _trDecline.Background.gameObject.SetActive(!editable);
            _trCounter.Background.gameObject.SetActive(!editable);

            // оценка
            if (recompute || _eval == null)
                _eval = sim.Evaluate(treaty, _incoming ? Me : other);
            // Incoming proposals are always re-evaluated for the player, even when recompute is
            // false.
            if (_incoming)
                _eval = sim.Evaluate(treaty, Me);
            TreatyEvaluation evaluation = _eval!;
            bool accepts = evaluation.Accepts;
            string verdict = (_incoming ? "Наша оценка" : CountryName(other)) + " · "
                + (_incoming ? (accepts ? "выгодно" : "невыгодно") : (accepts ? "согласится" : "откажется"));
            if (evaluation.Refusal == TreatyRefusal.GuarantorRefused)
                verdict += " · гарант не согласен";
            // In an outgoing coalition treaty, one refusing ally turns the verdict into a
            // rejection even when the main evaluation accepts.
            Core.World.CountryId refusingAlly = !_incoming && treaty.IsCoalition ? sim.FirstRefusingAlly(treaty) : Core.World.CountryId.None;
            if (refusingAlly != Core.World.CountryId.None)
            {
                verdict = verdict + " · союзник против: " + CountryName(refusingAlly);
                accepts = false;
            }
            SetT(_trVerdict, verdict);
            _trVerdict.color = accepts ? UiTheme.Good : UiTheme.Danger;
            SetT(_trTotalText, Signed(evaluation.Total));
            _trTotalText.color = accepts ? UiTheme.Good : UiTheme.Danger;
            // The total is drawn on a bipolar bar with ±100 as full scale: 35 maps to 0.35 and
            // −250 is clamped to −1.
            UiFactory.SetBipolar(_trTotal, Mathf.Clamp((float)(evaluation.Total / 100d), -1f, 1f));

            // Term bars are scaled to the largest absolute term, with a floor of 10 so small
            // values are not stretched. Terms of 4 and −25 give a scale of 25 and bars of 0.16 and
            // −1.
            double scale = 10d;
            foreach (KeyValuePair<EvalTerm, double> term in evaluation.Terms)
                scale = Math.Max(scale, Math.Abs(term.Value));
            // Slots past the number of terms are hidden; any terms beyond MaxEvalTerms are not
            // drawn.
            for (int i = 0; i < MaxEvalTerms; i++)
            {
                bool shown = i < evaluation.Terms.Count;
                _termName[i].gameObject.SetActive(shown);
                _termValue[i].gameObject.SetActive(shown);
                _termBar[i].Root.gameObject.SetActive(shown);
                if (!shown) continue;
                double value = evaluation.Terms[i].Value;
                SetT(_termName[i], TermShort(evaluation.Terms[i].Key));
                SetT(_termValue[i], Signed(value));
                // Values within ±0.5 get the neutral dim colour.
                _termValue[i].color = value > 0.5 ? UiTheme.Good : value < -0.5 ? UiTheme.Danger : UiTheme.TextDim;
                UiFactory.SetBipolar(_termBar[i], (float)(value / scale));
            }

            SetT(_trMessage, _editorMessage);
            if (treatyOverlay != null)
                treatyOverlay.ShowDistricts(treaty, _hoverDistrict >= 0 ? _hoverDistrict : _selectedDistrict);
        }

        /// <summary>
        /// UpdateInfoAction recomputes these every frame, clearing them first.
        /// </summary>
        public InfoActionKind InfoActionKind { get; private set; } = InfoActionKind.None;
        public bool ActionVisible { get; private set; }
        public bool ActionInteractable { get; private set; }

        private void Start()
        {
            // Draws below the country and course windows, as the trailing comment notes.
            Canvas canvas = UiFactory.Canvas("GameHudCanvas", 30); // ниже окон страны/курса
            canvas.transform.SetParent(transform, false);
            BuildDiplomacyUi(canvas.transform);
            BuildArmyWindow(canvas.transform);
            BuildAirUi(canvas.transform);
            BuildBudgetWindow();
            BuildTradeWindow();
            BuildCourtWindow();
        }

        /// <summary>
        /// The action is visible only when the player controls the bridge's tile and the bridge is
        /// either intact or not already under repair. Demolishing is always allowed; repair needs
        /// at least BridgeRepairMoney.
        /// </summary>
        private void BridgeAction(Bridge bridge)
        {
            Simulation sim = game.Sim;
            Core.World.CountryId player = new(game.PlayerCountry);
            bool intact = sim.BridgeIntact(bridge.Id);
            BridgeRepair? repair = sim.RepairOf(bridge.Id);
            bool owns = sim.World.Control.OwnerAt(bridge.Position) == player;
            ActionVisible = owns && (intact || repair == null);
            ActionInteractable = intact || sim.Economy(player).Money >= SimRules.BridgeRepairMoney;
            InfoActionKind = intact ? InfoActionKind.Demolish : InfoActionKind.Repair;
            InfoActionLabel = intact
                ? "Взорвать мост"
                : $"Восстановить — {Spaced(SimRules.BridgeRepairMoney)} млн, {Spaced(SimRules.BridgeRepairDays)} дн.";
        }

        private void CityAction(City city)
        {
            Simulation sim = game.Sim;
            Core.World.CountryId player = new(game.PlayerCountry);
            // Nothing is offered for a city the player does not control or one whose upgrade is
            // already in progress.
            if (sim.ControllerOf(city) != player || sim.UpgradeOf(city.Id) != null) return;
            sim.CanUpgradeCity(player, city.Id, out string? reason);
            if (reason != null && reason != "NotEnoughMoney") return; // выключатель только для денег
            // The label shows the cost and duration of the next level; for a level-2 city it uses
            // level 3.
            int toLevel = city.Level + 1;
            ActionVisible = true;
            ActionInteractable = reason == null;
            InfoActionKind = InfoActionKind.Upgrade;
            InfoActionLabel = $"Улучшить до ур. {toLevel} — {Spaced(EconomyRules.CityUpgradeCost(toLevel))} млн, {Spaced(EconomyRules.CityUpgradeDays(toLevel))} дн.";
        }

        private void OnUpgradeClicked()
        {
            // A selected bridge takes priority over a city. It is demolished when intact and
            // repaired otherwise, and events are pumped only after a bridge action.
            if (selection.SelectedBridge != null)
            {
                Bridge bridge = selection.SelectedBridge;
                Core.World.CountryId player = new(game.PlayerCountry);
                bool done = game.Sim.BridgeIntact(bridge.Id) ? game.Sim.DemolishBridge(player, bridge.Id) : game.Sim.RepairBridge(player, bridge.Id);
                if (!done) game.Flash("Действие недоступно");
                UiSound.Play(done ? UiSfx.Confirm : UiSfx.Error);
                game.PumpEvents();
                return;
            }
            City? city = selection.SelectedCity;
            if (city == null) return;
            Core.World.CountryId player2 = new(game.PlayerCountry);
            bool ok = game.Sim.UpgradeCity(player2, city.Id);
            if (!ok) game.Flash("Улучшение недоступно");
            UiSound.Play(ok ? UiSfx.Confirm : UiSfx.Error);
        }

        /// <summary>
        /// Rounds, then groups thousands with spaces, so 1234567.4 becomes "1 234 567". Math.Round
        /// rounds halves to even, so 2.5 becomes 2.
        /// </summary>
        private static string Spaced(double value)
        {
            NumberFormatInfo format = new NumberFormatInfo { NumberGroupSeparator = " " };
            return Math.Round(value).ToString("N0", format);
        }

        /// <summary>
        /// Uses the Unicode minus sign. Small negatives round to zero but keep the sign, so −0.4
        /// becomes "−0".
        /// </summary>
        private static string Signed(double value) => (value >= 0 ? "+" : "−") + Spaced(Math.Abs(value));

        /// <summary>
        /// A negative id shows as a dash instead of indexing the country list.
        /// </summary>
        private string CountryName(Core.World.CountryId id) => id.Value < 0 ? "—" : game.Sim.World.Countries[id.Value].Name;

        private void Update()
        {
            // Does nothing until the simulation exists.
            if (game.Sim == null) return;
            if (_lastPlayer != game.PlayerCountry)
            {
                _lastPlayer = game.PlayerCountry;
                CloseCountryWindow(); // «моя страна» всегда своя — смена профиля закрывает чужое окно
            }
            UpdateToast();
            UpdateDiplomacyUi();
            UpdateArmyUi();
            UpdateAirUi();
            UpdateBudgetUi();
            UpdateTradeUi();
            UpdateCourtUi();
            UpdateInfoAction();
        }

        private void UpdateToast()
        {
            // The toast text stays non-empty only until FlashUntil, measured in unscaled time, so
            // it still expires while the game is paused.
            string target = Time.unscaledTime < game.FlashUntil ? game.FlashText ?? "" : "";
            // The toast is built on first use on its own canvas at sort order 60. It does not
            // block raycasts and starts fully transparent.
            if (_toast == null)
            {
                Canvas c = UiFactory.Canvas("ToastCanvas", 60);
                c.transform.SetParent(transform, false);
                _toast = UiFactory.Frame(c.transform, "Toast", FrameStyle.Tooltip,
                    new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                    new Vector2(0f, -136f), new Vector2(400f, 36f));
                _toastText = UiFactory.Label(_toast.transform, "", 14f, UiTheme.Text, TextAlignmentOptions.Center, false);
                _toastGroup = UiFactory.Outer(_toast).gameObject.AddComponent<CanvasGroup>();
                _toastGroup.blocksRaycasts = false;
                _toastGroup.alpha = 0f;
            }
            // Animations start only when the text changes, so a toast that stays the same is not
            // re-faded every frame.
            if (target == _toastShown) return;
            _toastShown = target;
            // Fades out over 0.3 s; the old text stays visible until the fade finishes.
            if (target.Length == 0)
            {
                UiAnim.Alpha(_toastGroup, 0f, 0.3f, e: Ease.OutCubic);
                return;
            }
            _toastText.text = target;
            RectTransform rt = UiFactory.Outer(_toast);
            // The width fits the measured text plus 44 px of padding, and the toast sits 84 px
            // below the top bar.
            rt.sizeDelta = new Vector2(_toastText.GetPreferredValues(target, 2000f, 36f).x + 44f, 36f);
            rt.anchoredPosition = new Vector2(0f, -(UiScale.TopBar + 84f));
            UiAnim.Alpha(_toastGroup, 1f, 0.15f, e: Ease.OutCubic);
        }

        private void UpdateInfoAction()
        {
            // Every frame starts from no action, so a stale button cannot outlive its selection.
            InfoActionKind = InfoActionKind.None;
            ActionVisible = false;
            ActionInteractable = false;
            InfoActionLabel = "";
            if (selection.SelectedBuilding != null && selection.SelectedBuilding.Destroyed)
                selection.Clear(); // разрушенное здание пропадает с клетки и из панели
            if (EditorOpen) return; // открыта страна/курс/торговля — игровая инфо-панель скрыта
            if (selection.SelectedBridge != null)
                BridgeAction(selection.SelectedBridge);
            else if (selection.SelectedCity != null)
                CityAction(selection.SelectedCity);
        }
    }
}
