/*
 * Shows the latest game events as up to six clickable cards under the top bar, and keeps a
 * scrolling log window of the full event list. Start waits two frames, then finds GameController
 * and GameHud, builds the canvas, a fixed pool of row cards and the log window. Each frame, Update
 * fills the pooled rows from the end of GameController.EventLog and hides any row whose event has
 * outlived its lifetime. When the newest event changes, it plays a sound and animates the rows.
 * The log is rebuilt only while open and only when its recorded count is stale; toggling the log
 * or a filter resets that count to -1.
 */
using System;
using System.Collections.Generic;
using Frontline.Core.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Колонка событий: до 6 карточек, стопкой под TopBar (§2.2 UI_VISUAL_DESIGN).
    /// Живое — сверху, старые уезжают вниз. Полный лог открывается кнопкой «Журнал»
    /// рядом с заголовком. Лог — окно с фильтром по категориям (§2.6): по кнопке
    /// с иконкой на категорию.
    /// </summary>
    public sealed class NotificationsColumn : MonoBehaviour
    {
        /// <summary>
        /// Create assigns this and destroys the previous instance's GameObject first, so repeated
        /// Create calls leave a single column.
        /// </summary>
        public static NotificationsColumn Instance;
        /// <summary>
        /// Every row array is sized by this, and Update never fills more slots than this.
        /// </summary>
        private const int Rows = 6;
        /// <summary>
        /// Measured in seconds against Time.unscaledTime minus the event's Born; the last 0.6 s of
        /// it is a fade-out.
        /// </summary>
        private const float Lifetime = 20f;

        private GameController _game;
        private GameHud _hud;
        private Canvas _canvas;
        private RectTransform _column;
        private readonly Graphic[] _rowBg = new Graphic[Rows];
        private readonly Image[] _rowIcon = new Image[Rows];
        private readonly UiShape[] _rowBar = new UiShape[Rows];
        private readonly CanvasGroup[] _rowGroup = new CanvasGroup[Rows];
        private readonly TextMeshProUGUI[] _rowTime = new TextMeshProUGUI[Rows];
        private readonly TextMeshProUGUI[] _rowText = new TextMeshProUGUI[Rows];
        /// <summary>
        /// Records which event each slot shows so that ClickRow can find its position; slots past
        /// the shown count keep old events, but their rows are hidden.
        /// </summary>
        private readonly GameEvent[] _rowEvent = new GameEvent[Rows];
        /// <summary>
        /// Holds the newest event from the previous frame and stays null until the first one
        /// arrives, so the very first card appears without sound or animation.
        /// </summary>
        private GameEvent _lastTop;

        // лог
        private readonly bool[] _filter = Array.ConvertAll((GameEventCategory[])Enum.GetValues(typeof(GameEventCategory)), _ => true);
        private RectTransform _logWindow, _logContent;
        private UiWindow _logWin;
        /// <summary>
        /// Holds the log count at the last rebuild; -1 marks the list as stale so the next Update
        /// with the log open rebuilds it.
        /// </summary>
        private int _lastLogCount = -1;

        public static void Create()
        {
            if (Instance != null) Destroy(Instance.gameObject);
            Instance = new GameObject("NotificationsColumn").AddComponent<NotificationsColumn>();
        }

        /// <summary>
        /// Any category without its own case falls back to the dimmed text colour.
        /// </summary>
        public static Color CategoryColor(GameEventCategory c)
        {
            switch (c)
            {
                case GameEventCategory.War: return UiTheme.War;
                case GameEventCategory.Diplomacy: return UiTheme.Accent;
                case GameEventCategory.Economy: return UiTheme.Good;
                case GameEventCategory.Air: return UiTheme.Warn;
                case GameEventCategory.Construction: return new Color32(242, 181, 68, 255);
                default: return UiTheme.TextDim;
            }
        }

        /// <summary>
        /// Any category without its own case falls back to the unit icon.
        /// </summary>
        public static IconAtlas.Icon CategoryIcon(GameEventCategory c)
        {
            switch (c)
            {
                case GameEventCategory.War: return IconAtlas.Icon.War;
                case GameEventCategory.Diplomacy: return IconAtlas.Icon.Handshake;
                case GameEventCategory.Economy: return IconAtlas.Icon.Economy;
                case GameEventCategory.Air: return IconAtlas.Icon.Siren;
                case GameEventCategory.Construction: return IconAtlas.Icon.Construction;
                default: return IconAtlas.Icon.Unit;
            }
        }

        /// <summary>
        /// The lookups and building run two frames after start; until building finishes, _column is
        /// null and Update returns at once.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            yield return null;
            yield return null;
            _game = FindFirstObjectByType<GameController>();
            _hud = FindFirstObjectByType<GameHud>();
            _canvas = UiFactory.Canvas("NotificationsCanvas", 35, true);
            _canvas.transform.SetParent(transform, false);

            // Transparent container, 360 by 306, anchored top-left; Update rewrites its position
            // every frame.
            _column = UiFactory.Panel(_canvas.transform, "Column",
                new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(8f, -60f), new Vector2(360f, 306f),
                new Color(0, 0, 0, 0), false);
            UiFactory.Place(UiFactory.SectionHeader(_column, "События").rectTransform, 0f, 2f, 328f, 18f);
            var logBtn = UiFactory.IconButton(_column, IconAtlas.Icon.Journal, 24f, ToggleLog, () => "Журнал событий");
            UiFactory.Place(logBtn.Background.rectTransform, 336f, 0f, 24f, 24f);

            for (int i = 0; i < Rows; i++)
            {
                // Copies the loop index so each click listener keeps its own row number instead of
                // sharing the loop variable.
                int idx = i;
                var row = UiFactory.Frame(_column, "Row" + i, FrameStyle.Control,
                    new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                    Vector2.zero, new Vector2(360f, 40f));
                row.ChamferTL = row.ChamferBR = 6f;
                row.color = UiTheme.Card;
                // Row i sits 30 + i * 46 below the top, so row 5 starts at 260 and ends at 300,
                // inside the 306-high column; Update's slide animation uses the same formula.
                UiFactory.Place(row.rectTransform, 0f, 30f + i * 46f, 360f, 40f);
                _rowBg[i] = row;
                _rowGroup[i] = row.gameObject.AddComponent<CanvasGroup>();

                // The button has no transition of its own; hover and press colours come from
                // UiInteractive.
                var rowBtn = row.gameObject.AddComponent<Button>();
                rowBtn.transition = Selectable.Transition.None;
                rowBtn.onClick.AddListener(() => ClickRow(idx));
                var rowUi = row.gameObject.AddComponent<UiInteractive>();
                rowUi.Fill = row;
                rowUi.Normal = UiTheme.Card;
                rowUi.Hover = UiTheme.ControlHover;
                rowUi.Press = UiTheme.ControlPress;
                rowUi.BorderNormal = UiTheme.Line;
                rowUi.BorderHover = UiTheme.LineBright;
                rowUi.Button = rowBtn;

                _rowBar[i] = UiFactory.NewShape(row.transform, "Bar");
                _rowBar[i].raycastTarget = false;
                UiFactory.Place(_rowBar[i].rectTransform, 0f, 6f, 3f, 28f);
                _rowIcon[i] = UiFactory.Icon(row.transform, IconAtlas.Icon.Unit, 18f, UiTheme.TextDim);
                _rowIcon[i].rectTransform.anchorMin = _rowIcon[i].rectTransform.anchorMax = new Vector2(0f, 0.5f);
                _rowIcon[i].rectTransform.anchoredPosition = new Vector2(22f, 0f);
                _rowText[i] = UiFactory.Label(row.transform, "", 13f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, false, false);
                _rowText[i].rectTransform.offsetMin = new Vector2(40f, 2f);
                _rowText[i].rectTransform.offsetMax = new Vector2(-46f, -2f);
                _rowText[i].textWrappingMode = TextWrappingModes.Normal;
                _rowText[i].overflowMode = TextOverflowModes.Ellipsis;
                _rowTime[i] = UiFactory.Number(row.transform, 11f, UiTheme.TextMute, TextAlignmentOptions.TopRight);
                UiFactory.Place(_rowTime[i].rectTransform, 300f, 3f, 54f, 14f);
                // Rows start hidden, and Update shows them as events fill the slots.
                row.gameObject.SetActive(false);
            }

            BuildLogWindow();
        }

        /// <summary>
        /// Centres the camera on the clicked event and caps the view height at 300 km: from 800 it
        /// drops to 300, while at 120 it stays at 120. Events without a position do nothing.
        /// </summary>
        private void ClickRow(int i)
        {
            var ev = _rowEvent[i];
            if (ev != null && ev.HasPosition)
                FindFirstObjectByType<CameraController>().SetView(ev.Position,
                    Mathf.Min(300f, FindFirstObjectByType<CameraController>().ViewHeightKm));
        }

        private void BuildLogWindow()
        {
            // The window's close action is ToggleLog, so closing it this way also marks the list
            // stale.
            _logWin = UiWindow.Create(_canvas.transform, "LogWindow",
                IconAtlas.Icon.Menu, "Журнал событий", new Vector2(680f, 520f), ToggleLog, "Esc");
            _logWindow = _logWin.Root;
            // Фильтр категорий — ряд кнопок под заголовком.
            var cats = (GameEventCategory[])Enum.GetValues(typeof(GameEventCategory));
            // Adds one filter button per enum value, in enum order, spaced 34 px apart; the button
            // index matches the filter index used by RefreshLog.
            for (int i = 0; i < cats.Length; i++)
            {
                int idx = i;
                var b = UiFactory.IconButton(_logWin.Body, CategoryIcon(cats[i]), 28f,
                    null, () => cats[idx].ToString());
                UiFactory.Place(b.Background.rectTransform, i * 34f, 0f, 28f, 28f);
                UiFactory.SetActive(b, true);
                b.Button.onClick.AddListener(() =>
                {
                    // Flips the category's filter, mirrors that in the button state and forces the
                    // list to rebuild.
                    _filter[idx] = !_filter[idx];
                    UiFactory.SetActive(b, _filter[idx]);
                    _lastLogCount = -1;
                });
            }
            // Список событий — ScrollRect с маской во всё тело окна, ниже ряда фильтра.
            var view = UiFactory.Panel(_logWin.Body, "View", Vector2.zero, Vector2.one,
                new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.25f), false);
            view.offsetMin = new Vector2(0f, 0f);
            // Leaves 38 px at the top for the 28 px filter buttons.
            view.offsetMax = new Vector2(0f, -38f); // под ряд кнопок фильтра
            view.gameObject.AddComponent<RectMask2D>();
            var content = new GameObject("Content");
            content.transform.SetParent(view, false);
            _logContent = content.AddComponent<RectTransform>();
            _logContent.anchorMin = new Vector2(0f, 1f);
            _logContent.anchorMax = new Vector2(1f, 1f);
            _logContent.pivot = new Vector2(0.5f, 1f);
            _logContent.sizeDelta = Vector2.zero;
            // The layout group and size fitter make the content grow with its lines, which gives
            // the ScrollRect something to scroll.
            var cl = content.AddComponent<VerticalLayoutGroup>();
            cl.childForceExpandHeight = false;
            cl.childControlHeight = true;
            cl.spacing = 2f;
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = _logContent;
            scroll.horizontal = false;
            scroll.scrollSensitivity = 30f;
            scroll.viewport = view;
        }

        /// <summary>
        /// Resetting the count makes the next Update with the log open rebuild the list.
        /// </summary>
        public void ToggleLog()
        {
            if (_logWin.IsOpen) { _logWin.Hide(); }
            else { _logWin.Show(); }
            _lastLogCount = -1;
        }

        /// <summary>
        /// Stays false until BuildLogWindow has run.
        /// </summary>
        public bool LogOpen => _logWin != null && _logWin.IsOpen;

        /// <summary>
        /// Destroys every line and rebuilds the list newest first, stopping after 120 events that
        /// pass the filter; filtered-out events do not count toward the 120.
        /// </summary>
        private void RefreshLog()
        {
            foreach (Transform c in _logContent)
                Destroy(c.gameObject);
            var log = _game.EventLog;
            int shown = 0;
            for (int i = log.Count - 1; i >= 0 && shown < 120; i--)
            {
                var ev = log[i];
                // Indexes the filter by the enum's integer value: one entry per category.
                if (!_filter[(int)ev.Category]) continue;
                var go = new GameObject("Line");
                go.transform.SetParent(_logContent, false);
                var t = go.AddComponent<TextMeshProUGUI>();
                t.font = UiTheme.Body;
                t.fontSize = 14f;
                t.color = CategoryColor(ev.Category);
                // The day number is the integer Tick / TicksPerDay, shown grey ahead of the text.
                t.text = "<color=#93A1B5>д." + (ev.Tick / RealmRules.TicksPerDay) + "</color>  " + ev.Text;
                t.textWrappingMode = TextWrappingModes.Normal;
                t.raycastTarget = false;
                shown++;
            }
            _lastLogCount = log.Count;
        }

        private void Update()
        {
            // Does nothing until Start has built the column and a simulation exists.
            if (_game == null || _game.Sim == null || _column == null) return;
            bool menuOpen = MenuSystem.Instance != null && MenuSystem.Instance.MainOpen;
            // Hides all the cards and the log while the main menu is open.
            _canvas.gameObject.SetActive(!menuOpen);

            // Each tray proposal card takes 104 px, so two of them push the column 208 px further
            // down.
            float trayH = _hud != null ? _hud.TrayProposals.Count * 104f : 0f;
            // Колонка сидит под TopBar, ниже карточек-предложений GameHud.
            float top = UiScale.TopBar + 8f;
            _column.anchoredPosition = new Vector2(8f, -top - trayH);
            if (_hud != null) _hud.SetTrayTop(top);

            var log = _game.EventLog;
            int shown = 0;
            GameEvent newest = null;
            // Walks back from the newest event. It breaks at the first expired one, treating
            // everything earlier in the log as expired too.
            for (int i = log.Count - 1; i >= 0 && shown < Rows; i--)
            {
                var ev = log[i];
                float age = Time.unscaledTime - ev.Born;
                if (age > Lifetime) break;
                if (shown == 0) newest = ev;
                _rowEvent[shown] = ev;
                var col = CategoryColor(ev.Category);
                _rowIcon[shown].sprite = IconAtlas.Get(CategoryIcon(ev.Category));
                _rowIcon[shown].color = col;
                _rowBar[shown].color = col;
                if (_rowText[shown].text != ev.Text) _rowText[shown].text = ev.Text;
                // Hours come from the tick's offset within the day, and minutes from its offset
                // within the hour times the minutes per tick.
                int hh = (int)(ev.Tick % RealmRules.TicksPerDay / SimRules.TicksPerHour);
                int mm = (int)(ev.Tick % SimRules.TicksPerHour) * SimRules.TickMinutes;
                _rowTime[shown].text = hh.ToString("00") + ":" + mm.ToString("00");
                // Alpha is reset every frame outside the fade window, because a row that faded and
                // was hidden, or a slot a faded card left, would otherwise stay transparent.
                if (!_rowBg[shown].gameObject.activeSelf) _rowBg[shown].gameObject.SetActive(true);
                // Alpha falls linearly in the last 0.6 s: at age 19.7, it is (20 − 19.7) / 0.6 =
                // 0.5.
                _rowGroup[shown].alpha = age > Lifetime - 0.6f ? Mathf.Clamp01((Lifetime - age) / 0.6f) : 1f;
                shown++;
            }
            // Runs only when the top event changed and an earlier top existed.
            if (newest != null && newest != _lastTop && _lastTop != null)
            {
                UiSound.Play(UiSfx.Notify);
                // Живое — сверху, остальное съезжает на одну строку вниз,
                // новая карточка въезжает (§2.2 UI_VISUAL_DESIGN).
                for (int i = 0; i < shown; i++)
                {
                    var rt = _rowBg[i].rectTransform;
                    // Must match the placement formula in Start, or the rows would settle in the
                    // wrong spots.
                    var home = new Vector2(0f, -(30f + i * 46f));
                    if (i == 0)
                    {
                        rt.anchoredPosition = home;
                        UiAnim.SlideIn(rt, new Vector2(-24f, 0f), 0.25f);
                    }
                    else
                    {
                        // Older rows start one slot (46 px) higher, where they were, and ease down
                        // into place.
                        rt.anchoredPosition = home + new Vector2(0f, 46f);
                        UiAnim.Move(rt, home, 0.2f, Ease.OutCubic);
                    }
                }
            }
            // Keeps the old top while no card is live, so the next new event still triggers the
            // sound and slide.
            if (newest != null) _lastTop = newest;
            // Hides the unused slots below the last live card.
            for (int i = shown; i < Rows; i++) _rowBg[i].gameObject.SetActive(false);

            // Rebuilds only while the log is open and its count has changed or been reset.
            if (LogOpen && _lastLogCount != log.Count) RefreshLog();
        }
    }
}
