/*
 * Declares the game interface's state and implements three of its jobs: the inbound-air alert
 * banner, picking and launching strikes, and editing division templates. The per-frame UpdateAirUi
 * reads the F5 and Escape keys, shows or hides the banner from AlertSummary, and sends map clicks
 * to PickTarget while a pick is active. PickTarget either fills the strike target or hands its
 * result to the wing pick. The _picking and _wingPicking flags also stop unit selection from
 * taking those clicks. The template editor works on a draft (id, name, battalion counts) that
 * reaches the simulation only on save, and a draft id of -1 means the template is not saved yet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Mouse = UnityEngine.InputSystem.Mouse;

namespace Frontline.Game
{
    /// <summary>
    /// The in-game interface. It draws over the 3D map with the Frontline.Game.Ui kit (tokens, themed
    /// windows and components). This part holds the inbound-air alert banner, strike target picking
    /// and the division template editor.
    /// </summary>
    public sealed partial class GameHud : MonoBehaviour
    {
        /// <summary>
        /// The map views are public so they can be set on the component; the HUD only keeps the
        /// references.
        /// </summary>
        public AirView airView;
        public BridgeView bridgeViewRef;
        public BuildingView buildingViewRef;
        private GameObject _alertBanner;
        private TextMeshProUGUI _alertText;
        private RectTransform _capPill;
        private TextMeshProUGUI _capText;
        private TextMeshProUGUI _statusText;
        private CanvasGroup _statusGroup;
        /// <summary>
        /// Time of the last status message.
        /// </summary>
        private float _statusAt;

        // Inbound-air alert. Only salvos the core marks as detected are counted.
        public bool AlertVisible => _alertBanner != null && _alertBanner.activeSelf;
        public string AlertTextValue => _alertText != null ? _alertText.text : "";

        // The strike panel: what, at what, how many.
        private StrikeWeapon _strikeWeapon;
        /// <summary>
        /// True while a map click should pick the strike target; Escape or a successful pick clears
        /// it.
        /// </summary>
        private bool _picking;
        /// <summary>
        /// _strikeTarget is valid only while this is true, and OnLaunch refuses to fire without it.
        /// </summary>
        private bool _hasTarget;
        private StrikeTarget _strikeTarget;
        public bool Picking { get { return _picking; } }
        /// <summary>
        /// Counts both the strike pick and the air-wing pick, so callers see any map pick that is
        /// in progress.
        /// </summary>
        public bool PickingActive { get { return _picking || _wingPicking; } }

        // The strike window: who shoots what, count, read-only stocks.
        private UiWindow _strikeWin;
        private StepperRef _countStep;
        private TextMeshProUGUI _targetName, _targetSub, _targetTag, _strikeStatus;
        private GameObject _pickPill;
        private TextButtonRef _launchBtn;
        /// <summary>
        /// Unscaled time of the last strike panel refresh; UpdateAirUi refreshes at most every 0.5
        /// s.
        /// </summary>
        private float _airTimer;

        // The army window and its tabs.
        private int _armyTab;
        private float _armyTimer;
        /// <summary>
        /// Two-step save confirmation for a template that serving divisions use: armed by the first
        /// press, good until _saveArmedUntil (4 s later).
        /// </summary>
        private bool _saveArmed;
        private float _saveArmedUntil;
        private UiWindow _armyWin;
        private TabsRef _armyTabsRef;
        private TMP_InputField _nameField;
        private RectTransform _tplContent;
        private TextButtonRef _deleteBtn, _saveBtn, _formBtn;
        private TextMeshProUGUI _tileProd, _tileSpend, _tileShare;
        private RectTransform _trainContent;
        private GameObject _trainEmpty;
        public int ArmyTab { get { return _armyTab; } }

        // The budget window: the country's money and what to do about it.
        private UiWindow _budgetWin;
        private TextMeshProUGUI _bdMoney, _bdNet, _bdTax, _bdFactory, _bdUpkeep, _bdInterest;
        private TextMeshProUGUI _bdTaxHint, _bdFundHint, _bdDebt, _bdStatus;
        private SegmentedRef _bdTaxSeg, _bdFundSeg;
        private TextButtonRef _bdBorrow, _bdRepay;
        private UiFactory.BarRef _bdDebtBar;
        private float _budgetTimer;

        private UiWindow _countryWin;
        private const float CourtW = 972f;
        private const float CourtPageH = 584f;
        private const float CourtColW = 474f;
        /// <summary>
        /// 12 + 474 + 12 = 498.
        /// </summary>
        private const float CourtRightX = 498f;   // page padding 12 + left column + gutter 12
        private UiWindow _courtWin;
        private TabsRef _courtTabs;
        private int _courtTab;
        private float _courtTimer;
        private bool _courtUseHook;
        public TreatyOverlay treatyOverlay;

        private float _diplomacyTimer;
        private const float DiplomacyRefreshSeconds = 0.5f;
        public GameController game;
        public UnitSelection selection;
        public CameraController cameraController; // screen→ground for the pick cursor
        public BuildPlacement placement;

        private GameObject _countryWindow;
        private Canvas _windowsCanvas;
        private const float EditorWidth = 780f;
        private UiShape _toast;
        private TextMeshProUGUI _toastText;
        private CanvasGroup _toastGroup;
        private Transform _trayRoot;
        private bool _pausedBeforeEditor;

        // Proposal editor.
        private UiWindow _treatyWin;
        private SegmentedRef _repSeg, _armySeg;
        private StepperRef _repAmount, _repDays;
        private StepperRef _dmzWidth, _dmzTerm, _napStep;
        private StepperRef _armyCount, _armyTerm, _guarStep;
        private ToggleRef _dmzUs, _dmzThem;
        private UiShape _trChipA, _trChipB, _trEval;
        private TextMeshProUGUI _trNameA, _trNameB, _trDash, _trIncomingText, _trCountText;
        private TextMeshProUGUI _trEmpty, _trVerdict, _trTotalText, _trMessage;
        private RectTransform _trIncomingPill, _trCountPill, _trList, _trClauses;
        private UiFactory.BipolarRef _trTotal;
        private TextButtonRef _trAsk, _trPropose, _trCancel, _trAccept, _trDecline, _trCounter;
        private float _trScale;

        private ToggleRef _coalToggle;
        private TextMeshProUGUI _coalText;
        private bool _pactArmed;
        private float _pactArmedUntil;

        // The treaty being edited, and the offer the other country put to it.
        private Treaty _treaty;
        private TreatyEvaluation _eval;
        private bool _incoming;
        private Proposal _incomingProposal;

        // The trade window.
        private UiWindow _tradeWin;
        private SegmentedRef _tradeSeg;
        private TextMeshProUGUI _tradeOwn, _tradeStatus;
        private const float TradeWidth = 640f;
        private float _tradeTimer;

        private const float EditorInner = 752f;
        private const int MaxEvalTerms = 12;

        // Air wings.
        private RectTransform _avContent;
        private GameObject _avEmpty;
        private SegmentedRef _avTypeSeg;
        private StepperRef _avFieldStep;
        private TextMeshProUGUI _avStock, _avReason, _avDetails, _avResult, _avSelHeader;
        private TextButtonRef _avCreate, _avTask, _avCancel, _avDisband;
        /// <summary>
        /// Set while a map click should give a target or point to an air wing instead of a strike.
        /// </summary>
        private bool _wingPicking;
        private WingType _newWingType;    // WingType for BUILD
        private int _newWingField;

        /// <summary>
        /// Builds the banner hidden. It is a 640×64 card centred below the top edge, with the siren
        /// at x 30, the heading and summary lines from x 58, and two 124-wide buttons at x 372 and
        /// 504, which leaves a 12 px right margin (504 + 124 = 628). After the banner it builds the
        /// strike window.
        /// </summary>
        private void BuildAirUi(Transform canvas)
        {
            // The alert is a banner over the top edge.
            UiShape bannerFrame = UiFactory.Frame(canvas, "AirAlert", FrameStyle.Card, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -64f), new Vector2(640f, 64f));
            // The danger colour at 0.92 alpha, so the map still shows faintly through the banner.
            bannerFrame.color = new Color(UiTheme.DangerDeep.r, UiTheme.DangerDeep.g, UiTheme.DangerDeep.b, 0.92f);
            bannerFrame.BorderColor = UiTheme.Danger;
            bannerFrame.BorderWidth = 1.5f;
            // The outer object of the frame is the one toggled, so the border and the content
            // appear and vanish together.
            _alertBanner = UiFactory.Outer(bannerFrame).gameObject;
            Image siren = UiFactory.Icon(bannerFrame.transform, IconAtlas.Icon.Siren, 28f, UiTheme.Danger);
            siren.rectTransform.anchorMin = siren.rectTransform.anchorMax = new Vector2(0f, .5f);
            siren.rectTransform.anchoredPosition = new Vector2(30f, 0f);
            UiPulse.Start(siren, UiTheme.Danger, Color.white, 0.8f);   // the alert draws the eye
            TextMeshProUGUI alertHead = UiFactory.Label(bannerFrame.transform, "Воздушная тревога", 18f, UiTheme.Text, TextAlignmentOptions.Left, true, true);
            alertHead.characterSpacing = 2f;
            UiFactory.Place(alertHead.rectTransform, 58f, 6f, 300f, 24f);
            _alertText = UiFactory.Label(bannerFrame.transform, "", 13f, UiTheme.TextDim, TextAlignmentOptions.Left, false, false);
            // The summary line is one line cut with an ellipsis, and the tooltip below gives the
            // full text.
            _alertText.overflowMode = TextOverflowModes.Ellipsis;
            _alertText.textWrappingMode = TextWrappingModes.NoWrap;
            UiFactory.Place(_alertText.rectTransform, 58f, 32f, 300f, 22f);
            Tooltip.Attach(bannerFrame.gameObject, () => _alertText.text, null);   // the full text where the banner cuts it off
            UiFactory.Place(UiFactory.TextButton(bannerFrame.transform, "Показать", ButtonStyle.Neutral, ShowInbound, null, IconAtlas.Icon.Eye).Background.rectTransform, 372f, 16f, 124f, 32f);
            UiFactory.Place(UiFactory.TextButton(bannerFrame.transform, "Смотреть", ButtonStyle.Primary, WatchInbound, null, IconAtlas.Icon.Strike).Background.rectTransform, 504f, 16f, 124f, 32f);
            // The banner stays hidden until UpdateAirUi finds a detected salvo.
            _alertBanner.SetActive(false);
            BuildStrikeWindow();
        }

        /// <summary>A building, a vehicle — the player names what it points at.</summary>
        public static string TargetName(Simulation sim, StrikeTarget t)
        {
            // Turns a target into a display name by kind. A building gives its type name and the
            // owner's country, a bridge reads rail or road from the map, and a power line gets one
            // fixed name. Any other kind takes the id as a unit id.
            switch (t.Kind)
            {
                case StrikeTargetKind.Building:
                {
                    Building b = sim.Buildings[t.Id];
                    return BuildPlacement.BuildingName(b.Type) + " (" + sim.World.Countries[b.Owner.Value].Name + ")";
                }
                case StrikeTargetKind.Bridge:
                    return sim.World.Map.Bridges[t.Id].Kind == BridgeKind.Rail ? "железнодорожный мост" : "автомобильный мост";
                case StrikeTargetKind.PowerLine:
                    return "ЛЭП";
                default:
                    {
                        Unit u = sim.GetUnit(new UnitId(t.Id));
                        // The unit may be gone by the time the name is asked for, so a missing
                        // unit shows "?" and does not throw.
                        return u == null ? "?" : u.Name + " (" + sim.World.Countries[u.Owner.Value].Name + ")";
                    }
            }
        }

        /// <summary>
        /// Maps a launch result to its status line. The default branch takes every result not
        /// listed, so any new result would also read as out of range.
        /// </summary>
        public string LaunchText(LaunchResult r)
        {
            switch (r)
            {
                case LaunchResult.Ok: return "Залп запущен";
                case LaunchResult.InvalidTarget: return "Недопустимая цель";
                case LaunchResult.NotAtWar: return "Нельзя: вы не воюете с владельцем цели";
                case LaunchResult.NotEnoughWeapons: return "Недостаточно боеприпасов на складе";
                case LaunchResult.NoLaunchSite: return "Нет действующей базы для запуска";
                default: return "Цель вне радиуса действия";
            }
        }

        private void OnLaunch()
        {
            // Without a picked target the simulation is not called; the panel only shows the
            // prompt.
            if (!_hasTarget) { _strikeResult = "Сначала выберите цель"; RefreshStrikePanel(); return; }
            // The current weapon, count and target go to the simulation for the player's country.
            LaunchResult r = game.Sim.LaunchStrike(Me, _strikeWeapon, _strikeCount, _strikeTarget);
            _strikeResult = LaunchText(r);
            UiSound.Play(r == LaunchResult.Ok ? UiSfx.Confirm : UiSfx.Error);   // launch confirms or rejects
            // Events are pumped before the panel refreshes, so the refresh comes after the
            // launch's events are handled.
            game.PumpEvents();
            RefreshStrikePanel();
        }

        public void WatchInbound()
        {
            // СМОТРЕТЬ zooms in on the projectiles in flight and returns the simulation to real time.
            ShowInbound(3f);
            // Zooms to a 3 km view of the projectiles before the simulation goes to real time.
            game.SetRealtime();
        }

        /// <summary>
        /// Without a view height the camera keeps its height but goes no lower than 120 km.
        /// </summary>
        public void ShowInbound() { ShowInbound(-1f); }

        /// <summary>
        /// Centres the camera on the mean position of the live projectiles; with none alive it does
        /// nothing. A positive viewKm sets the height; otherwise Math.Max(120, current) is used, so
        /// a camera at 40 km zooms out to 120 and one at 300 km stays at 300.
        /// </summary>
        public void ShowInbound(float viewKm)
        {
            Simulation sim = game.Sim;
            // mean position of the live projectiles.
            double sx = 0, sy = 0; int n = 0;
            foreach (Projectile pr in sim.Projectiles)
            {
                if (!pr.Alive) continue;
                sx += pr.Position.X; sy += pr.Position.Y; n++;
            }
            if (n == 0) return;
            // The sums are doubles to avoid overflow while adding many 64-bit map coordinates; the
            // mean is truncated back to integer map units.
            Vector3 centroid = MapCoords.ToUnity(new Point64((long)(sx / n), (long)(sy / n)));
            cameraController.SetView(centroid, viewKm > 0f ? viewKm : Math.Max(120f, cameraController.ViewHeightKm));
        }

        /// <summary>"ВОЗДУШНАЯ ТРЕВОГА: ударные дроны ×9, крылатые ракеты ×4 → 2 цели" while something is detected.</summary>
        private string AlertSummary()
        {
            Simulation sim = game.Sim;
            // One counter per weapon kind, indexed by (int)Weapon; the name array below must keep
            // the same order.
            int[] count = new int[3];
            Salvo first = null;
            // Targets are keyed by kind and id, so several salvos at one target count it once.
            HashSet<long> hitTargets = new HashSet<long>();
            Dictionary<int, Salvo> inFlight = new Dictionary<int, Salvo>();
            foreach (Salvo s in sim.Salvos)
            {
                // Only unfinished salvos that are detected and aimed at the player count.
                if (s.Finished || !s.Detected || s.Defender != Me) continue;
                inFlight[s.Id] = s;
                // Key: target kind in the high 32 bits, id in the low 32. For kind 1, id 5 that is
                // 0x1_00000005. The id goes through uint so that a negative id cannot sign-extend
                // into the kind bits.
                hitTargets.Add(((long)(int)s.Target.Kind << 32) | (uint)s.Target.Id);
                if (first == null) first = s;
            }
            // With no matching salvo there is no alert, and UpdateAirUi hides the banner.
            if (first == null) return null;
            foreach (Projectile pr in sim.Projectiles)
            {
                Salvo owner;
                // Projectiles count only when alive and owned by one of the salvos kept above.
                if (!pr.Alive || !inFlight.TryGetValue(pr.Salvo, out owner)) continue;
                count[(int)owner.Weapon]++;
            }
            List<string> parts = new List<string>();
            string[] name = { "ударные дроны", "крылатые ракеты", "баллистические ракеты" };
            for (int w = 0; w < 3; w++)
                if (count[w] > 0) parts.Add(name[w] + " ×" + count[w]);
            // Detected salvos whose projectiles are all gone also give no alert.
            if (parts.Count == 0) return null;
            Point64 p = default(Point64);
            // More than one distinct target gives a count with the Russian plural form. Exactly
            // one gives the first salvo's target name, or "?" when the simulation cannot place
            // that target.
            string where = hitTargets.Count > 1 ? (hitTargets.Count + " " + GameController.Plural(hitTargets.Count, "цель", "цели", "целей")) : (sim.TargetPosition(first.Target, out p) ? TargetName(sim, first.Target) : "?");
            return "ВОЗДУШНАЯ ТРЕВОГА: " + String.Join(", ", parts) + " → " + where;
        }

        // The alert banner, the F5 strike panel hotkey and the map pick while targeting.
        private void UpdateAirUi()
        {
            // Runs each frame. It handles the keys, syncs the banner with AlertSummary, routes
            // pick clicks and refreshes the open strike panel every 0.5 s of unscaled time, so the
            // refresh keeps going while the game is paused.
            UnityEngine.InputSystem.Keyboard kb = UiInput.Kb;
            bool nameFocused = _nameField != null && _nameField.isFocused;   // the name field owns the keys while it is focused
            if (kb != null) { if (kb.f5Key.wasPressedThisFrame && !nameFocused) ToggleStrikePanel(); }

            // Escape cancels a pick only when no editor, country window or army window is open, so
            // that Escape goes to those first.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && !EditorOpen && !CountryWindowOpen && !ArmyWindowOpen)
            {
                if (_picking) _picking = false;
                else if (_wingPicking) { _wingPicking = false; OpenArmyWindow(3); }   // Escape re-opens the window
                // the wing pick came from
            }
            // Set every frame, so unit selection ignores map clicks for exactly as long as a pick
            // is active.
            selection.InputCaptured = _picking || _wingPicking;

            string alert = AlertSummary();
            if (alert != null)
            {
                // Sound, position and slide-in happen only when the banner turns on. Each time it
                // is placed 12 px below the top bar and slides in from a 20 px offset.
                if (!_alertBanner.activeSelf) { _alertBanner.SetActive(true); UiSound.Play(UiSfx.Alert); _alertBanner.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -(UiScale.TopBar + 12f)); UiAnim.SlideIn(_alertBanner.transform.GetComponent<RectTransform>(), new Vector2(0f, 20f), 0.25f); }
                // The banner's own heading already reads "air alert", so the 19-character prefix
                // that AlertSummary adds is cut off here.
                string txt = alert.StartsWith("ВОЗДУШНАЯ ТРЕВОГА: ", StringComparison.Ordinal) ? alert.Substring(19) : alert;
                // Identical text is not assigned again, so the label is not rebuilt every frame.
                if (_alertText.text != txt) _alertText.text = txt;
            }
            else if (_alertBanner.activeSelf) _alertBanner.SetActive(false);

            Mouse mouse = Mouse.current;
            if (_picking || _wingPicking)
            {
                // A click over any UI element is left to the UI and does not pick.
                if (mouse != null && mouse.leftButton.wasPressedThisFrame && !UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
                    PickTarget(mouse.position.ReadValue());
            }
            if (StrikePanelOpen && Time.unscaledTime - _airTimer >= 0.5f)
            { _airTimer = Time.unscaledTime; RefreshStrikePanel(); }
        }

        // Nearest enemy object under the cursor, within a screen-space pick radius.
        private void PickTarget(Vector2 cursor)
        {
            Simulation sim = game.Sim;
            Camera cam = cameraController.Cam;
            bool found = false;
            StrikeTarget best = new StrikeTarget();
            // Start radius in pixels; anything farther is never picked.
            float bestD = 12f;
            foreach (Building b in sim.Buildings)
            {
                if (b.Destroyed || !sim.Diplomacy.AtWar(Me, b.Owner)) continue;
                float d = ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(b.Position)) - cursor).magnitude;
                if (d < bestD) { bestD = d; best = new StrikeTarget(StrikeTargetKind.Building, b.Id.Value); found = true; }
            }
            foreach (Unit u in sim.Units)
            {
                if (!sim.Diplomacy.AtWar(Me, u.Owner) || !game.CanSee(u)) continue;
                float d = ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(u.Position)) - cursor).magnitude;
                if (d < bestD) { bestD = d; best = new StrikeTarget(StrikeTargetKind.Unit, u.Id.Value); found = true; }
            }
            foreach (Frontline.Core.World.Bridge g in sim.World.Map.Bridges)
            {
                if (!sim.BridgeIntact(g.Id) || !sim.Diplomacy.AtWar(Me, sim.World.Control.OwnerAt(g.Position))) continue;
                float d = ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(g.Position)) - cursor).magnitude;
                if (d < bestD) { bestD = d; best = new StrikeTarget(StrikeTargetKind.Bridge, g.Id); found = true; }
            }
            float wireRadius = 8f;
            foreach (PowerLine pl in sim.PowerLines)
            {
                // Only Line[0] and Line[1] are tested, so a line is hit along its first segment
                // only.
                if (pl.Destroyed || !sim.Diplomacy.AtWar(Me, sim.World.Control.OwnerAt(pl.Line[0]))) continue;
                Vector2 a = cameraController.WorldToScreen(MapCoords.ToUnity3(pl.Line[0]));
                Vector2 seg = (Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(pl.Line[1])) - a;
                // Projection of the cursor onto the segment, clamped to its ends. With a = (0,0),
                // seg = (10,0) and the cursor at (5,3): t = 0.5, closest point (5,0), distance 3,
                // a hit under 8. A segment that collapses on screen uses t = 0, its start point.
                float t = seg.sqrMagnitude < 0.001f ? 0 : Mathf.Clamp01(Vector2.Dot(cursor - a, seg) / seg.sqrMagnitude);
                float pick = (a + seg * t - cursor).magnitude;
                if (pick < wireRadius && pick < bestD) { bestD = pick; best = new StrikeTarget(StrikeTargetKind.PowerLine, pl.Id); found = true; }
            }
            // Wing picks take over here. Wings other than bombers get no target, only the cursor,
            // and a bomber gets the best target if there was one.
            if (_wingPicking)
            {
                AirWing w = game.Sim.GetWing(_selectedWing);
                if (w != null && w.Type != WingType.Bomber) { ApplyWingPick(cursor, false, new StrikeTarget()); return; }
                ApplyWingPick(cursor, found, best);
                return;
            }
            // A miss keeps the pick active and only shows a message, so the player can click
            // again.
            if (!found) { _strikeResult = "Здесь нет цели врага"; RefreshStrikePanel(); return; }
            _strikeTarget = best;
            _hasTarget = true;
            // A successful pick ends pick mode and clears the old launch message.
            _picking = false;
            _strikeResult = "";
            RefreshStrikePanel();
        }
        public int DraftTemplateId { get { return _draftTemplateId; } }
        public string ArmyResult { get { return _armyResult; } }
        int PlayerIndex { get { return game.PlayerCountry; } }


        // ----------------------------------------------------------------- army
        // "4 ПД · 1 ТД".
        public static string Composition(DivisionTemplate t)
        {
            System.Text.StringBuilder line = new System.Text.StringBuilder();
            for (int b = 0; b < 7; b++)
                if (t.Battalions[b] > 0)
                {
                    if (line.Length > 0) line.Append(" · ");
                    line.Append(t.Battalions[b]).Append(' ').Append(BattalionShort[b]);
                }
            return line.ToString();
        }

        public void SelectTemplate(int id)
        {
            // An id the simulation does not know for the player leaves the draft unchanged.
            DivisionTemplate t = game.Sim.GetTemplate(Me, id);
            if (t == null) return;
            _draftTemplateId = id;
            _draftName = t.Name;
            // The counts are copied into the draft, so edits stay off the stored template until
            // save.
            Array.Copy(t.Battalions, _draftCounts, 7);
            _nameField.SetTextWithoutNotify(_draftName);
            // Changing template disarms any pending confirmed save.
            _saveArmed = false;
            _armyResult = "";
            RefreshArmyWindow();
        }

        private void OnNewTemplate()
        {
            // A new template is an unsaved plan with a name to be replaced.
            _draftTemplateId = -1;
            _draftName = "Новый шаблон";
            Array.Clear(_draftCounts, 0, _draftCounts.Length);
            // A new draft starts with four battalions of type 0 and so is not empty.
            _draftCounts[0] = 4;  // four battalions of the first type
            _nameField.SetTextWithoutNotify(_draftName);
            _armyResult = "";
            RefreshArmyWindow();
        }

        /// <summary>
        /// Keeps the current counts and name; only the id goes to -1 and the name gets a suffix, so
        /// the next save takes the create path.
        /// </summary>
        private void OnCopyTemplate()
        {
            // The copy becomes new: the source stays exactly as it is, and the copy saves under a
            // fresh id.
            _draftTemplateId = -1;
            _draftName += " (копия)";
            _nameField.SetTextWithoutNotify(_draftName);
            _armyResult = "Копия: нажмите «Сохранить шаблон»";
            RefreshArmyWindow();
        }

        // The simulation refuses a template a division still wears and the player's last.
        private void OnDeleteTemplate()
        {
            if (_draftTemplateId < 0) return;  // an unsaved draft has nothing to delete
            // On refusal the draft and its id stay as they were.
            if (!game.Sim.DeleteTemplate(Me, _draftTemplateId)) { _armyResult = "Нельзя удалить: шаблон используется или он последний"; RefreshArmyWindow(); return; }
            _armyResult = "Шаблон удалён";
            _draftTemplateId = -1;
            // The first remaining template becomes the draft. SelectTemplate clears _armyResult,
            // which is why the message is set again after it.
            SelectTemplate(game.Sim.Templates(Me)[0].Id);
            _armyResult = "Шаблон удалён";
            RefreshArmyWindow();
        }

        /// <summary>
        /// Changes one battalion count by delta. Increases stop once the total reaches
        /// ArmyRules.MaxBattalions; decreases always go through but are clamped at zero. Any change
        /// disarms the save confirmation and marks the draft as unsaved.
        /// </summary>
        private void OnBattalion(int type, int delta)
        {
            int total = 0;
            foreach (int c in _draftCounts) total += c;
            if (delta > 0 && total >= ArmyRules.MaxBattalions) return;
            _draftCounts[type] = Math.Max(0, _draftCounts[type] + delta);
            _saveArmed = false;
            _armyResult = "Изменения не сохранены";
            RefreshArmyWindow();
        }

        private void OnSaveTemplate()
        {
            Simulation sim = game.Sim;
            // A blank or whitespace name is saved as a default name; any other name is trimmed.
            string name = String.IsNullOrWhiteSpace(_draftName) ? "Шаблон" : _draftName.Trim();
            if (_draftTemplateId < 0)
            {
                // A cloned array goes to the simulation, so later draft edits cannot change the
                // stored template.
                DivisionTemplate fresh = sim.CreateTemplate(Me, name, (int[])_draftCounts.Clone());
                // A null return means the template was refused (empty or over the limit); the
                // draft stays unsaved.
                if (fresh == null) _armyResult = "Нельзя сохранить: пустой шаблон или больше " + ArmyRules.MaxBattalions + " батальонов";
                else { _draftTemplateId = fresh.Id; _armyResult = "Шаблон сохранён"; }
                RefreshArmyWindow();
                return;
            }
            // An edit that covers a serving division asks once more before saving.
            DivisionTemplate current = sim.GetTemplate(Me, _draftTemplateId);
            // A template the simulation no longer has counts as serving no divisions, so it is
            // saved without the extra press.
            int serving = current != null ? sim.UnitsUsingTemplate(current) : 0;
            if (serving > 0 && (!_saveArmed || Time.unscaledTime > _saveArmedUntil))
            {
                _saveArmed = true;
                _saveArmedUntil = Time.unscaledTime + 4f;
                _armyResult = "Изменит " + serving + " дивизий — нажмите «Сохранить» ещё раз";
                RefreshArmyWindow();
                return;
            }
            _saveArmed = false;
            _armyResult = sim.UpdateTemplate(Me, _draftTemplateId, name, (int[])_draftCounts.Clone()) ? "Шаблон обновлён" : "Нельзя сохранить: пустой шаблон или больше " + ArmyRules.MaxBattalions + " батальонов";
            RefreshArmyWindow();
        }

        /// <summary>
        /// Turns a queue result into the result line. Every result not listed falls to the
        /// equipment branch, which lists each category with a positive shortfall as name and
        /// amount.
        /// </summary>
        public string DescribeQueue(QueueResult r, int templateId)
        {
            switch (r)
            {
                case QueueResult.Ok: return "Дивизия поставлена на обучение (" + ArmyRules.DivisionTrainingDays + " дн.)";
                case QueueResult.NoTemplate: return "Шаблон не сохранён";
                case QueueResult.ArmyLimit: return "Лимит армии по договору";
                case QueueResult.NotEnoughMoney: return "Недостаточно денег (" + ArmyRules.DivisionFormationMoney + " млн)";
                case QueueResult.NotEnoughManpower: return "Недостаточно резервов";
                default:
                    {
                        // The result line names each equipment category that falls short.
                        double[] missing = game.Sim.MissingEquipment(Me, templateId);
                        System.Text.StringBuilder line = new System.Text.StringBuilder("Не хватает техники:");
                        // missing and EquipmentNames are read by the same index, so their
                        // categories must line up.
                        for (int i = 0; i < missing.Length; i++)
                            if (missing[i] > 0d) line.Append(' ').Append(EquipmentNames[i]).Append(' ').Append(Spaced(missing[i])).Append(';');
                        return line.ToString();
                    }
            }
        }

        private void OnFormDivision()
        {
            // Only a saved template can be queued; an unsaved draft would have no id for the
            // simulation.
            if (_draftTemplateId < 0) { _armyResult = "Сначала сохраните шаблон"; RefreshArmyWindow(); return; }
            QueueResult r = game.Sim.QueueDivision(Me, _draftTemplateId);
            _armyResult = DescribeQueue(r, _draftTemplateId);
            RefreshArmyWindow();
        }

        private void OnShare(int type, double delta)
        {
            // Adds delta to the current production share of one equipment type and passes the sum
            // to the simulation, then refreshes the window.
            CountryEconomy e = game.Sim.Economy(Me);
            game.Sim.SetProductionShare(Me, (EquipmentType)type, e.Share[type] + delta);
            RefreshArmyWindow();
        }

        /// <summary>
        /// False before the window is built as well as when it is closed.
        /// </summary>
        public bool ArmyWindowOpen { get { return _armyWin != null && _armyWin.IsOpen; } }
    }
}
