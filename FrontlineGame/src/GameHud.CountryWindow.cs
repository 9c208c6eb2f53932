/*
 * Builds and drives the diplomacy window for one other country, plus the peace-treaty editor it
 * opens. RefreshCountryWindow picks up to three actions from the pair's peace, war or truce
 * status. It then either rebuilds the window's rows or, when a summary key is unchanged, only
 * reruns the update closures stored in _countryLive. OnCountryAction runs the chosen action
 * against the simulation, stores a message and refreshes, so the message shows in the next
 * rebuild. The editor methods share _treaty, _treatyOther, _incoming and _incomingProposal, and
 * save the pause state on opening so that CloseTreatyEditor can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.Geometry;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace Frontline.Game
{
    public sealed partial class GameHud : MonoBehaviour
    {
        void RefreshCountryWindow()
        {
            // A negative id means no country is selected, so there is nothing to draw.
            if (_countryOther.Value < 0) return;
            Simulation sim = game.Sim;
            CountryId them = _countryOther;
            PairStatus status = sim.Diplomacy.Status(Me, them);
            bool allied = sim.Diplomacy.Allied(Me, them);
            WarRecord war = sim.Diplomacy.War(Me, them);
            // The non-aggression pact is still in force while the current tick is before its end
            // tick; that turns a plain declaration of war into the two-click pact-breaking
            // variant.
            bool locked = sim.Tick < sim.Diplomacy.NonAggressionUntil(Me, them);
            // Every slot is reset first so that no action from the previous status stays behind;
            // this method fills only slots 0 and 1, and slot 2 stays None.
            for (int i = 0; i < _countryActions.Length; i++) _countryActions[i] = CountryAction.None;
            if (status == PairStatus.Peace)
            {
                if (allied) _countryActions[0] = CountryAction.BreakAlliance;
                else
                {
                    _countryActions[0] = locked ? CountryAction.BreakPactAndDeclare : CountryAction.DeclareWar;
                    _countryActions[1] = CountryAction.ProposeAlliance;
                }
            }
            else if (status == PairStatus.War)
            {
                _countryActions[0] = CountryAction.ProposeCeasefire;
                _countryActions[1] = CountryAction.PeaceTreaty;
            }
            else
            {
                _countryActions[0] = CountryAction.ResumeWar;
                _countryActions[1] = CountryAction.PeaceTreaty;
            }
            UiWindow win = _countryWin;
            win.Title.text = CountryName(them).ToUpperInvariant();
            win.TitleIcon.color = game.map.CountryColor(them);
            string clauses = ClausesText(them).TrimEnd('\n');
            // The key sums up everything that changes the window's layout, and digits and spaces
            // are stripped from the clause text. A clause whose only change is a number, such as
            // 12 becoming 11, keeps the same key, so the live clause closure updates it in place
            // without a rebuild. The action labels are in the key because the pact button's label
            // changes when it is armed.
            string key = Me.Value + "|" + them.Value + "|" + status + "|" + allied + "|" + (war != null) + "|" + Regex.Replace(clauses, "[0-9 ]", "") + "|" + _countryMessage + "|" + ActionLabel(_countryActions[0]) + "|" + ActionLabel(_countryActions[1]) + "|" + ActionLabel(_countryActions[2]) + "|" +
                (sim.HasRealms ? sim.RealmOf(them).Ruler + "/" + sim.RealmOf(them).Government : "");
            // The child-count check makes the first opening, with an empty body, build even when
            // the key happens to match.
            if (key == _countryKey && win.Body.childCount > 0)
            {
                foreach (Action a in _countryLive) a();
                return;
            }
            _countryKey = key;
            CountryWindowRebuilds++;
            _countryLive.Clear();
            // The children are copied into a list before destroying them, so the loop does not
            // walk a collection that changes while it runs.
            foreach (Transform c in new List<Transform>(GetChildren(win.Body))) Destroy(c.gameObject);
            Transform b = win.Body;
            float y = 0f;
            // Шапка: плашка статуса и (в мир) значок союза.
            TextMeshProUGUI pillText;
            RectTransform pill = UiFactory.Pill(b, out pillText);
            UiFactory.Place(pill, 0f, y, 80f, 22f);
            string pillShown = null;
            // The pill closure keeps the status from build time, which is safe because a status
            // change alters the key and forces a rebuild; pillShown skips SetPill when the text is
            // unchanged.
            Action refreshPill = () =>
            {
                WarRecord w = game.Sim.Diplomacy.War(Me, them);
                string days = w != null ? Days(game.Sim.Tick - w.StartTick) + " дн." : "";
                string text = status == PairStatus.War ? "Война" + (w != null ? " · " + days : "")
                    : status == PairStatus.Truce ? "Перемирие" + (w != null ? " · война шла " + days : "")
                    : "Мир";
                if (text == pillShown) return;
                pillShown = text;
                UiFactory.SetPill(pill, pillText, text, status == PairStatus.War ? UiTheme.War : status == PairStatus.Truce ? UiTheme.Warn : UiTheme.Good);
            };
            refreshPill();
            _countryLive.Add(refreshPill);
            if (allied)
            {
                TextMeshProUGUI at;
                RectTransform ap = UiFactory.Pill(b, out at);
                UiFactory.Place(ap, pill.sizeDelta.x + 8f, y, 80f, 22f);
                UiFactory.SetPill(ap, at, "Союз", UiTheme.Accent);
            }
            y += 32f;
            if (sim.HasRealms)
            {
                Realm realm = sim.RealmOf(them);
                // The row's text is recomputed on each live refresh, but the government comes from
                // the realm captured at build time; a change of ruler or government changes the
                // key and rebuilds the window.
                y = CountryTextRow(b, y, "Правитель", () =>
                {
                    return Ui.RealmText.RulerLine(game.Sim, them) + " · " + Ui.RealmText.GovernmentShort(realm.Government).ToLowerInvariant();
                });
            }
            y = CountryBarRow(b, y, "Отношения", () =>
            {
                double r = game.Sim.Diplomacy.Relation(Me, them);
                // Relation is mapped from −100..100 to a 0..1 fill: r = 50 gives 0.75 and Good (at
                // least 25), r = 0 gives 0.5 and Warn, and r = −30 gives 0.35 and War.
                return ((float)((r + 100) / 200), r >= 25 ? UiTheme.Good : r > -25 ? UiTheme.Warn : UiTheme.War, Signed(r));
            }, "Отношения от −100 до +100");
            if (clauses.Length > 0)
            {
                y += 6f;
                UiFactory.Place(UiFactory.SectionHeader(b, "Договоры").rectTransform, 0f, y, 612f, 16f);
                y += 20f;
                y = CountryText(b, y, clauses, 14f, UiTheme.Text, 612f);
                // CountryText has just added the clause label as the body's last child, and that
                // label is fetched here so the live closure can rewrite its text.
                TextMeshProUGUI clauseLabel = b.GetChild(b.childCount - 1).GetComponent<TextMeshProUGUI>();
                _countryLive.Add(() => { string cs = ClausesText(them).TrimEnd('\n'); if (clauseLabel.text != cs) clauseLabel.text = cs; });
            }
            if (war != null)
            {
                y += 6f;
                UiFactory.Place(UiFactory.SectionHeader(b, "Война").rectTransform, 0f, y, 612f, 16f);
                y += 20f;
                y = CountryBarRow(b, y, "Счёт войны", () =>
                {
                    double s = game.Sim.WarScore(Me, them);
                    // Scores within ±5 count as neutral: s = 3 gives a fill of 0.515 drawn in dim
                    // text colour, and s = 12 gives 0.56 in Good.
                    return ((float)((s + 100) / 200), s > 5 ? UiTheme.Good : s < -5 ? UiTheme.War : UiTheme.TextDim, Signed(s));
                }, "Территория, захваченное и потери; от −100 до +100");
                y = CountryBarRow(b, y, "Истощение — мы", () =>
                {
                    double e = game.Sim.Exhaustion(Me, them);
                    // The fill is capped at 1 only from above; e = 45 gives 0.45 and Warn, because
                    // the colour bands are below 30, below 60, and from 60 up.
                    return ((float)Math.Min(1, e / 100), ExhaustionColor(e), Plain(e));
                }, "Истощение от 0 до 100");
                y = CountryBarRow(b, y, "Истощение — они", () =>
                {
                    double e = game.Sim.Exhaustion(them, Me);
                    return ((float)Math.Min(1, e / 100), ExhaustionColor(e), Plain(e));
                }, "Истощение от 0 до 100");
                y = CountryTextRow(b, y, "Занято", () =>
                    "нами " + Plain(game.Sim.OccupiedKm2(Me, them)) + " км² · ими " + Plain(game.Sim.OccupiedKm2(them, Me)) + " км²");
                y = CountryTextRow(b, y, "Потери", () =>
                {
                    WarRecord w = game.Sim.Diplomacy.War(Me, them);
                    return w != null ? "наши " + Plain(w.LossesOf(Me)) + " · их " + Plain(w.LossesOf(them)) : "—";
                });
                y = CountryBarRow(b, y, "Готовность к миру", () =>
                {
                    double d = game.Sim.Desire(them, Me);
                    // Unlike the other bars, the fill here is clamped on both sides, so desire
                    // outside −100..100 still gives a fill between 0 and 1.
                    return ((float)Math.Max(0, Math.Min(1, (d + 100) / 200)), d >= 0 ? UiTheme.Good : UiTheme.War, Signed(d));
                }, "Насколько противник готов к миру: чем выше, тем легче договориться");
            }
            if (!string.IsNullOrEmpty(_countryMessage))
            {
                y += 6f;
                y = CountryText(b, y, _countryMessage, 14f, UiTheme.Warn, 612f);
            }
            y += 10f;
            // Кнопки действий — общая ширина 612, в ряд по числу кнопок.
            int actionCount = 0;
            for (int i = 0; i < 3; i++) if (_countryActions[i] != CountryAction.None) actionCount++;
            // The 612-unit width is split between the buttons with 8-unit gaps: two buttons are
            // (612 − 8) / 2 = 302 wide, three are (612 − 16) / 3 ≈ 198.7, and the second button
            // starts at 302 + 8 = 310.
            float pw = actionCount > 0 ? (612f - 8f * (actionCount - 1)) / actionCount : 612f;
            int slot = 0;
            for (int i = 0; i < 3; i++)
            {
                CountryAction action = _countryActions[i];
                if (action == CountryAction.None) continue;
                // A C# for loop shares one variable across its iterations, so the click closure
                // captures this copy; capturing i itself would give 3 for every button.
                int index = i;
                ButtonStyle style = ButtonStyle.Neutral; IconAtlas.Icon icon = IconAtlas.Icon.Handshake;
                switch (action)
                {
                    case CountryAction.DeclareWar: case CountryAction.BreakPactAndDeclare: style = ButtonStyle.Danger; icon = IconAtlas.Icon.War; break;
                    case CountryAction.ResumeWar: style = ButtonStyle.Danger; icon = IconAtlas.Icon.War; break;
                    case CountryAction.BreakAlliance: style = ButtonStyle.Warn; icon = IconAtlas.Icon.Shield; break;
                    case CountryAction.PeaceTreaty: style = ButtonStyle.Primary; break;
                }
                var bt = UiFactory.TextButton(b, ActionLabel(action), style, () => OnCountryAction(index), null, icon);
                // Buttons are placed by slot, not by array index, so a None entry in the middle
                // leaves no gap in the row.
                UiFactory.Place((RectTransform)bt.Background.transform, slot * (pw + 8f), y, pw, 36f);
                slot++;
            }
            if (actionCount > 0) y += 36f;
            if (sim.HasRealms)
            {
                y += 8f;
                float pw2 = (612f - 8f) / 2f;
                // The two court buttons open the court window at tab 1 or tab 2 for this country;
                // each takes half of 612 less one 8-unit gap, which is 302.
                var dip = UiFactory.TextButton(b, "Дипломатия и договоры", ButtonStyle.Neutral, () => OpenCourtWindow(1, them), null, IconAtlas.Icon.Diplomacy);
                UiFactory.Place((RectTransform)dip.Background.transform, 0f, y, pw2, 32f);
                var intrigues = UiFactory.TextButton(b, "Разведка и интриги", ButtonStyle.Neutral, () => OpenCourtWindow(2, them), null, IconAtlas.Icon.Spy);
                UiFactory.Place((RectTransform)intrigues.Background.transform, pw2 + 8f, y, pw2, 32f);
                y += 32f;
            }
            // The window height is the content's bottom plus a fixed 68 units.
            win.SetHeight(y + 40f + 28f);
        }
        static Color ExhaustionColor(double v) => v < 30 ? UiTheme.Good : v < 60 ? UiTheme.Warn : UiTheme.War;
        /// <summary>
        /// Builds one label-bar-value row 24 units high at y and returns y plus 26, which leaves a
        /// 2-unit gap. The getter returns fill, colour and text; it runs once now and again on each
        /// live refresh, and the value text is assigned only when it differs.
        /// </summary>
        float CountryBarRow(Transform body, float y, string label, Func<(float f, Color c, string text)> get, string tip)
        {
            RectTransform row = UiFactory.Panel(body, "Row", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(612f, 24f), new Color(0f, 0f, 0f, 0f));
            UiFactory.Place(row, 0f, y, 612f, 24f);
            UiFactory.Place(UiFactory.Label(row, label, 14f, UiTheme.TextDim, TextAlignmentOptions.Left).rectTransform, 0f, 0f, 170f, 24f);
            UiFactory.BarRef bar = UiFactory.Bar(row, 300f, 8f);
            UiFactory.Place(bar.Root, 180f, 8f, 300f, 8f);
            TextMeshProUGUI value = UiFactory.Label(row, "", 14f, UiTheme.Text, TextAlignmentOptions.Left);
            UiFactory.Place(value.rectTransform, 492f, 0f, 120f, 24f);
            Action refresh = () =>
            {
                (float f, Color c, string text) data = get();
                UiFactory.SetBar(bar, data.f, data.c);
                if (value.text != data.text) value.text = data.text;
            };
            refresh();
            _countryLive.Add(refresh);
            if (!string.IsNullOrEmpty(tip))
            {
                // The row panel is fully transparent, so it is made a raycast target only so that
                // pointer events reach it and the tooltip can show.
                row.GetComponent<Graphic>().raycastTarget = true;
                Tooltip.Attach(row.gameObject, () => tip);
            }
            return y + 26f;
        }
        /// <summary>
        /// Same layout as the bar row, but the value is a single text spanning from x 180 to the
        /// full 612 width; the getter runs once for the initial text and is then registered as a
        /// live update.
        /// </summary>
        float CountryTextRow(Transform body, float y, string label, Func<string> value)
        {
            RectTransform row = UiFactory.Panel(body, "Row", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(612f, 24f), new Color(0f, 0f, 0f, 0f));
            UiFactory.Place(row, 0f, y, 612f, 24f);
            UiFactory.Place(UiFactory.Label(row, label, 14f, UiTheme.TextDim, TextAlignmentOptions.Left).rectTransform, 0f, 0f, 170f, 24f);
            TextMeshProUGUI v = UiFactory.Label(row, value(), 14f, UiTheme.Text, TextAlignmentOptions.Left);
            UiFactory.Place(v.rectTransform, 180f, 0f, 432f, 24f);
            _countryLive.Add(() => { string s = value(); if (v.text != s) v.text = s; });
            return y + 26f;
        }
        /// <summary>
        /// Places a wrapped text block whose height is measured at the given width, and returns the
        /// next y with a 4-unit gap. The block is static, and callers that need updates keep a
        /// reference to the label.
        /// </summary>
        float CountryText(Transform body, float y, string text, float size, Color color, float width)
        {
            TextMeshProUGUI label = UiFactory.Label(body, text, size, color, TextAlignmentOptions.TopLeft);
            label.textWrappingMode = TextWrappingModes.Normal;
            float height = label.GetPreferredValues(text, width, 0).y;
            UiFactory.Place(label.rectTransform, 0f, y, width, height);
            return y + height + 4f;
        }
        /// <summary>
        /// The pact-breaking label depends on _pactArmed, and because labels are part of the layout
        /// key, arming the button causes a rebuild that shows the confirmation text.
        /// </summary>
        string ActionLabel(CountryAction a) => a switch
        {
            CountryAction.DeclareWar => "Объявить войну",
            CountryAction.BreakPactAndDeclare => _pactArmed ? "Точно? Нажмите ещё раз" : "Нарушить пакт и объявить войну",
            CountryAction.ProposeAlliance => "Предложить союз",
            CountryAction.BreakAlliance => "Разорвать союз",
            CountryAction.ProposeCeasefire => "Предложить перемирие",
            CountryAction.PeaceTreaty => "Мирный договор…",
            CountryAction.ResumeWar => "Возобновить войну",
            _ => "",
        };
        static string WarResultText(DeclareWarResult r) => r switch
        {
            DeclareWarResult.Ok => "Война объявлена",
            DeclareWarResult.Allied => "Нельзя: вы союзники",
            DeclareWarResult.NonAggressionPact => "Нельзя: действует пакт о ненападении",
            DeclareWarResult.AlreadyAtWar => "Вы уже воюете",
            DeclareWarResult.ResumedFromTruce => "Война возобновлена",
            _ => "Нельзя",
        };
        /// <summary>
        /// The slot indexes the actions chosen in the last refresh, so the action that runs is the
        /// one the player saw on the button.
        /// </summary>
        void OnCountryAction(int slot)
        {
            Simulation sim = game.Sim;
            CountryId other = _countryOther;
            switch (_countryActions[slot])
            {
                case CountryAction.DeclareWar:
                    _countryMessage = WarResultText(sim.DeclareWar(Me, other, false));
                    break;
                case CountryAction.BreakPactAndDeclare:
                    // Arming uses unscaled time, so the 3-second window still runs out while the
                    // game is paused or slowed; a second click after it runs out arms again
                    // instead of declaring war.
                    if (!_pactArmed || Time.unscaledTime > _pactArmedUntil)
                    {
                        // Первый клик — взвод с тревожной надписью: опасный, дорогой
                        // шаг, его нужно подтвердить вторым нажатием.
                        _pactArmed = true;
                        _pactArmedUntil = Time.unscaledTime + 3f;
                        _countryMessage = "Пакт о ненападении будет нарушен: отношения со всеми упадут";
                        // Refreshes right away and returns, so the armed label and warning show,
                        // and no simulation call or event pump happens on the first click.
                        RefreshCountryWindow();
                        return;
                    }
                    _pactArmed = false;
                    // The true flag goes only with the confirmed pact-breaking path; the plain
                    // declaration passes false.
                    _countryMessage = WarResultText(sim.DeclareWar(Me, other, true));
                    break;
                case CountryAction.ProposeAlliance:
                    switch (sim.ProposeAlliance(Me, other, false))
                    {
                        case AllianceAnswer.Accepted: _countryMessage = "Союз заключён"; break;
                        case AllianceAnswer.Pending: _countryMessage = "Предложение отправлено"; break;
                        case AllianceAnswer.LowRelations: _countryMessage = "Отказ: отношения ниже 25"; break;
                        case AllianceAnswer.AtWar: _countryMessage = "Нельзя: идёт война или перемирие"; break;
                        // Every answer not listed above falls through to the already-allied
                        // message.
                        default: _countryMessage = "Вы уже союзники"; break;
                    }
                    break;
                case CountryAction.BreakAlliance:
                    sim.BreakAlliance(Me, other);
                    _countryMessage = "Союз расторгнут";
                    break;
                case CountryAction.ProposeCeasefire:
                    switch (sim.ProposeCeasefire(Me, other))
                    {
                        case CeasefireAnswer.Accepted: _countryMessage = "Перемирие заключено"; break;
                        case CeasefireAnswer.Rejected: _countryMessage = "Отказ: они хотят продолжать войну"; break;
                        case CeasefireAnswer.Pending: _countryMessage = "Предложение отправлено"; break;
                        default: _countryMessage = "Вы не воюете"; break;
                    }
                    break;
                case CountryAction.PeaceTreaty:
                    // The country window is closed and the method returns before the refresh at
                    // the end, because the treaty editor replaces this window.
                    CloseCountryWindow();
                    OpenTreatyEditor(other);
                    return;
                case CountryAction.ResumeWar:
                    sim.ResumeWar(Me, other);
                    _countryMessage = "Война возобновлена";
                    break;
            }
            // Events are pumped before the refresh, so the window is rebuilt after them.
            game.PumpEvents();
            RefreshCountryWindow();
        }
        static string TermName(EvalTerm t) => t switch
        {
            EvalTerm.Territory => "Территория",
            EvalTerm.Cities => "Города",
            EvalTerm.Reparations => "Репарации",
            EvalTerm.Dmz => "ДМЗ",
            EvalTerm.NonAggression => "Пакт о ненападении",
            EvalTerm.ArmyLimit => "Ограничение армии",
            EvalTerm.Guarantor => "Гарант",
            EvalTerm.WarScore => "Ход войны",
            EvalTerm.Exhaustion => "Истощение",
            EvalTerm.Relations => "Отношения",
            _ => "Союзники",
        };
        /// <summary>Открывает редактор мира с таким противником.</summary>
        public void OpenTreatyEditor(CountryId other, Treaty initial = null)
        {
            Simulation sim = game.Sim;
            CloseCountryWindow();
            // The pause state is saved only when the editor is not already open, so opening it
            // again keeps the state saved first for CloseTreatyEditor to restore.
            if (!EditorOpen) { _pausedBeforeEditor = game.Paused; game.Paused = true; }
            sim.RefreshDiplomacyStats();
            _incoming = false;
            _incomingProposal = null;
            _treatyOther = other;
            // With no starting treaty given, the editor begins from the status-quo preset between
            // us and the other country.
            _treaty = initial ?? sim.NewTreaty(Me, other, TreatyPreset.StatusQuo);
            _selectedDistrict = -1;
            _editorMessage = "";
            // The city-count cache is keyed by district area, so it is cleared for each new
            // treaty.
            _districtCities.Clear();
            ShowTreatyWindow();
            RefreshEditor(true);
        }
        /// <summary>Открывает входящее предложение мира в редакторе.</summary>
        public void OpenIncomingProposal(Proposal p)
        {
            Simulation sim = game.Sim;
            // A proposal without a treaty is ignored, and nothing is closed or paused.
            if (p.Treaty == null) return;
            CloseCountryWindow();
            if (!EditorOpen) { _pausedBeforeEditor = game.Paused; game.Paused = true; }
            sim.RefreshDiplomacyStats();
            _incoming = true;
            _incomingProposal = p;
            _treatyOther = p.From;
            // The treaty is turned so that we are always party A in the editor: it is used as is
            // when A is already us, and reversed otherwise.
            _treaty = p.Treaty.A == Me ? p.Treaty.Clone() : p.Treaty.Reversed();
            _selectedDistrict = -1;
            _editorMessage = "";
            _districtCities.Clear();
            ShowTreatyWindow();
            RefreshEditor(true);
        }
        public void CloseTreatyEditor(bool restorePause = true)
        {
            // Closing when the editor is not open does nothing, so the saved pause state is never
            // applied twice.
            if (!EditorOpen) return;
            _treatyWin.Hide();
            if (treatyOverlay != null) treatyOverlay.HideDistricts();
            _treaty = null;
            _incomingProposal = null;
            if (restorePause) game.Paused = _pausedBeforeEditor;
        }
        public string DistrictName(TreatyDistrict d)
        {
            // Districts are named in three ways: by city when they have one, as the sovereign's
            // lands, or as the sovereign's remaining lands when aggregated.
            if (d.City != CityId.None) { City c = game.Sim.GetCity(d.City); return "Район " + (c != null ? c.Name : "?"); }
            if (!d.Aggregated) return "Земли: " + CountryName(d.Sovereign);
            return "Прочие земли (" + CountryName(d.Sovereign) + ")";
        }
        /// <summary>Сколько городов суверена района лежит внутри него (с запоминанием).</summary>
        int CitiesIn(TreatyDistrict d)
        {
            // A district counts cities that both lie inside its area and belong to the district's
            // sovereign at their position; the result is stored under the area until the cache is
            // cleared.
            if (_districtCities.TryGetValue(d.Area, out int v)) return v;
            foreach (City c in game.Sim.World.Cities)
                if (game.Sim.World.Sovereignty.OwnerAt(c.Position) == d.Sovereign && Geo.Contains(d.Area, c.Position)) v++;
            _districtCities[d.Area] = v;
            return v;
        }
        public void SelectDistrict(int index)
        {
            // Out-of-range indices and the no-treaty case are ignored, so the selection is always
            // a valid district or −1.
            if (_treaty == null || index < 0 || index >= _treaty.Districts.Count) return;
            _selectedDistrict = index;
            RefreshEditor(false);
        }
        void OnPreset(TreatyPreset preset)
        {
            // Presets do not apply while an incoming proposal is shown, so its terms are not
            // overwritten.
            if (_incoming) return;
            _treaty.ApplyPreset(preset);
            RefreshEditor(true);
        }
        /// <summary>Наводит камеру на район так, чтобы он был виден в просвете слева от доски договора.</summary>
        public void CentreOnDistrict(TreatyDistrict d)
        {
            Rect64 b = Clipper.GetBounds(d.Area);
            Vector2 min = MapCoords.ToUnity(new Point64(b.left, b.bottom)), max = MapCoords.ToUnity(new Point64(b.right, b.top));
            Vector2 centre = (min + max) * 0.5f;
            // Absolute values are used because converting the bottom and top corners into Unity
            // space can swap their order.
            float w = Mathf.Abs(max.x - min.x), h = Mathf.Abs(max.y - min.y);
            float boardW = 796f * UiScale.Current;
            float left = Mathf.Max(200f, Screen.width - boardW);
            // The district must fit into the gap left of the board with a 1.4 margin. At scale 1
            // on a 1920×1080 screen the gap is 1124 wide, and a district 100 wide and 50 tall
            // needs max(70, 140·1080/1124 ≈ 134.5) ≈ 134.5 km of view height.
            float size = Mathf.Max(h * 1.4f, w * 1.4f * Screen.height / left);
            float view = Mathf.Max(30f, Mathf.Max(cameraController.ViewHeightKm, size));
            // The current zoom is kept unless it is more than three times what the district needs,
            // in which case it zooms in to the needed size; both paths keep at least 30 km.
            if (cameraController.ViewHeightKm > size * 3f) view = Mathf.Max(30f, size);
            float kmPerPixel = view / Mathf.Max(1, Screen.height);
            // Район видим в просвете слева от доски, поэтому точка взгляда сдвинута вправо — так же,
            // как если бы район показывали по центру.
            centre.x += boardW * 0.5f * kmPerPixel;
            cameraController.SetView(centre, view);
        }
        void OnAskTerms()
        {
            if (_incoming) return;
            // The coalition flag of the current treaty is carried into the new terms, which
            // replace any edits the player had made.
            _treaty = game.Sim.AcceptableTerms(Me, _treatyOther, _treaty != null && _treaty.IsCoalition);
            bool ok = game.Sim.Evaluate(_treaty, _treatyOther).Accepts;
            _editorMessage = ok ? "Загружены самые мягкие условия, на которые согласится " + CountryName(_treatyOther) : CountryName(_treatyOther) + " сейчас не согласится ни на какие условия — показано ближайшее";
            RefreshEditor(true);
        }
        static string RefusalText(TreatyRefusal r) => r switch
        {
            TreatyRefusal.NotWorthIt => "Условия невыгодны",
            TreatyRefusal.InvalidParties => "Некорректные стороны",
            TreatyRefusal.GuarantorRefused => "Гарант не согласен",
            TreatyRefusal.AllyRefused => "Союзник не согласен",
            _ => "",
        };
        void OnPropose()
        {
            if (_incoming) return;
            Simulation sim = game.Sim;
            // Peace is checked first, so proposing is refused with a message and the simulation is
            // not called.
            if (sim.Diplomacy.Status(Me, _treatyOther) == PairStatus.Peace) { _editorMessage = "Вы не воюете с этой страной"; RefreshEditor(false); return; }
            // A clone is sent, so what the simulation receives is separate from the treaty object
            // still open in the editor.
            ProposeResult r = sim.ProposePeace(_treaty.Clone());
            switch (r)
            {
                case ProposeResult.Signed:
                    CloseTreatyEditor(); game.PumpEvents(); game.Flash("Мирный договор подписан");
                    break;
                case ProposeResult.Pending:
                    CloseTreatyEditor(); game.PumpEvents(); game.Flash("Предложение отправлено");
                    break;
                default:
                    TreatyEvaluation ev = sim.LastEvaluation;
                    string reason = ev != null ? RefusalText(ev.Refusal) : "";
                    // For an ally's refusal, the name of the evaluating country is added so the
                    // player knows which ally refused.
                    if (ev != null && ev.Refusal == TreatyRefusal.AllyRefused) reason += " (" + CountryName(ev.Evaluator) + ")";
                    _editorMessage = "Отказ" + (reason.Length > 0 ? ": " + reason : "");
                    RefreshEditor(false);
                    break;
            }
        }
        void OnIncomingAccept()
        {
            if (_incomingProposal == null) return;
            game.Sim.AnswerProposal(_incomingProposal.Id, true);
            CloseTreatyEditor(); game.PumpEvents();
        }
        void OnIncomingDecline()
        {
            if (_incomingProposal == null) return;
            game.Sim.AnswerProposal(_incomingProposal.Id, false);
            CloseTreatyEditor(); game.PumpEvents();
        }
        void OnIncomingCounter()
        {
            if (_incomingProposal == null) return;
            // A counter-offer first declines the incoming proposal, then leaves the same treaty
            // open as the player's own draft; clearing _incoming unlocks presets, asking for terms
            // and proposing.
            game.Sim.AnswerProposal(_incomingProposal.Id, false);
            _incoming = false; _incomingProposal = null;
            _editorMessage = "Встречное предложение: измените условия";
            game.PumpEvents();
            RefreshEditor(true);
        }
    }
}
