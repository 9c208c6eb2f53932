/*
 * Builds and runs the in-game panels on their own canvas: the bottom construction dock, the
 * selected-division panel, an info panel for a selected bridge, city or building, the list of
 * other countries with relations, and the hotkey help window. Start waits two frames, finds the
 * scene controllers and builds every panel once. Update handles hotkeys, the Esc window stack,
 * panel visibility and the country rows. LateUpdate rebuilds the division panel only when the
 * selection's make-up changes, and otherwise runs stored per-frame updaters. The info panel sits
 * in the same corner and appears only while no division is selected.
 */
using System;
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Frontline.Game.Ui;

/// <summary>
/// Боковые и нижняя панели на собственном Canvas. Под главным меню
/// панели скрыты.
/// </summary>
public sealed class Panels : MonoBehaviour
{
    /// <summary>
    /// Set by Create. The static helpers reach the live panels through it, and ToggleHelp does
    /// nothing while it or its help window is still null.
    /// </summary>
    public static Panels? Instance;
    GameController _game = null!;
    GameHud _hud = null!;
    UnitSelection _selection = null!;
    /// <summary>
    /// Every GameObject made for the current division view. RebuildSelection destroys them all
    /// before it builds the next view.
    /// </summary>
    readonly List<GameObject> _selDynamic = new();
    /// <summary>
    /// Composition key of the view now shown. LateUpdate empties it when the panel hides, so the
    /// next non-empty selection always triggers a rebuild.
    /// </summary>
    string _selKey = "";
    /// <summary>
    /// Player country index the rows were built for. Writing -1, as the collapse chevron does,
    /// forces RefreshCountryRows on the next Update.
    /// </summary>
    int _countryRowsFor = -1;
    readonly List<CountryRow> _countryRows = new();
    /// <summary>
    /// Closures that push fresh unit values into the current view's widgets each LateUpdate. They
    /// are cleared together with _selDynamic, so none of them outlives the widgets it writes to.
    /// </summary>
    readonly List<Action> _selLive = new();
    /// <summary>
    /// One reused model. BuildingFacts.Describe fills it, ApplyInfo lays it out, and UpdateInfo
    /// reads its health and power every frame.
    /// </summary>
    readonly InfoModel _model = new();
    /// <summary>
    /// Key and value labels form parallel pools indexed by row. They only grow, and surplus entries
    /// are deactivated rather than destroyed.
    /// </summary>
    readonly List<TMPro.TextMeshProUGUI> _keyPool = new();
    readonly List<TMPro.TextMeshProUGUI> _valPool = new();
    readonly List<TMPro.TextMeshProUGUI> _notePool = new();
    /// <summary>
    /// Measured height of each pooled value label. It is recomputed only when that label's text
    /// changes.
    /// </summary>
    readonly List<float> _valHeight = new();
    /// <summary>
    /// Status text and colour last applied to the info pill, joined with "|". It lets ApplyInfo
    /// skip re-sizing the pill when nothing changed.
    /// </summary>
    string _pillKey = "";
    string _shownActionLabel = "";
    BuildPlacement _placement = null!;
    ConstructionDock _dock = null!;
    Canvas _canvas = null!;
    RectTransform _buildPanel = null!;
    RectTransform _selPanel = null!;
    RectTransform _countryPanel = null!;
    RectTransform _countryBody = null!;
    RectTransform _help = null!;
    UiWindow _helpWin = null!;
    RectTransform _helpBody = null!;
    TMPro.TextMeshProUGUI _helpLeft = null!, _helpRight = null!;
    bool _buildCollapsed, _countryCollapsed;
    RectTransform _infoPanel = null!;
    UiShape _infoPlate = null!;
    UnityEngine.UI.Image _infoIcon = null!;
    TMPro.TextMeshProUGUI _infoTitle = null!, _infoSub = null!, _healthLabel = null!, _powerLabel = null!, _pillText = null!;
    RectTransform _pill = null!;
    UiFactory.BarRef _healthBar, _powerBar;
    TextButtonRef _action = null!;
    /// <summary>
    /// Subject last described, compared by reference. Null forces a fresh description the next time
    /// the panel shows.
    /// </summary>
    object? _infoSubject;
    /// <summary>
    /// Unscaled time at which the current subject is described again.
    /// </summary>
    float _infoNext;
    InfoActionKind _shownAction;

    /// <summary>
    /// Indexed by battalion slot in Template.Battalions, in step with BattalionNames.
    /// RebuildSelection stops at whichever is shorter, the template array or these seven entries.
    /// </summary>
    static readonly IconAtlas.Icon[] BattalionIcons =
    {
        IconAtlas.Icon.Infantry, IconAtlas.Icon.MechInf, IconAtlas.Icon.Tank, IconAtlas.Icon.Artillery,
        IconAtlas.Icon.SamShort, IconAtlas.Icon.Recon, IconAtlas.Icon.Engineer,
    };
    static readonly string[] BattalionNames =
    {
        "Пехота", "Мотопехота", "Танки", "Артиллерия", "ПВО", "Разведка", "Инженеры",
    };

    /// <summary>
    /// Only the component is created here. The panels are built in its Start coroutine two frames
    /// later. Any earlier instance is destroyed with its GameObject, which also takes its child
    /// canvas.
    /// </summary>
    public static void Create()
    {
        if (Instance != null) Destroy(Instance.gameObject);
        Instance = new GameObject("Panels").AddComponent<Panels>();
    }

    // Единый переключатель справки — реагирует и на кнопку заголовка,
    // и на F1; оба пути сходятся сюда, так что поведение всегда одно.
    public static void ToggleHelp()
    {
        // Before BuildHelp has run, _helpWin is still null, so F1 pressed during the first frames
        // is ignored.
        if (Instance == null || Instance._helpWin == null) return;
        if (Instance._helpWin.IsOpen) Instance._helpWin.Hide();
        else { Instance._helpWin.Show(); Instance.FitHelp(); }
    }
    /// <summary>
    /// True only once the help window exists and is open. The Esc stack polls it.
    /// </summary>
    public bool HelpOpen => _helpWin != null && _helpWin.IsOpen;

    public void SetBuildCollapsed(bool collapsed)
    {
        // The flag is kept here so that the B key can toggle from the last requested state.
        _buildCollapsed = collapsed;
        if (_dock != null) _dock.SetCollapsed(collapsed, false);
    }

    /// <summary>
    /// Runs as a coroutine. The canvas is made before the Build calls that parent to it. BuildHelp
    /// registers closures and method groups on _hud, so the HUD must be found first. Update and
    /// LateUpdate return early until _game and the canvas or panels are set.
    /// </summary>
    System.Collections.IEnumerator Start()
    {
        // Ждём два кадра, пока остальные компоненты создадут свои объекты.
        yield return null;
        yield return null;
        _game = FindFirstObjectByType<GameController>()!;
        _hud = FindFirstObjectByType<GameHud>()!;
        _selection = FindFirstObjectByType<UnitSelection>()!;
        _placement = FindFirstObjectByType<BuildPlacement>()!;
        _canvas = UiFactory.Canvas("PanelsCanvas", 36, true);
        // Parented under this object, so destroying the Panels GameObject in Create removes the
        // canvas as well.
        _canvas.transform.SetParent(transform, false);
        BuildConstruction();
        BuildSelection();
        BuildCountryList();
        BuildHelp();
    }

    /// <summary>Нижняя панель строительства.</summary>
    public ConstructionDock Dock => _dock;

    void BuildConstruction()
    {
        _dock = new ConstructionDock();
        // The dock gets the game and the placement tool. Its Root becomes _buildPanel, which
        // Update hides while the treaty editor is open.
        _dock.Build(_canvas.transform, _game, _placement);
        _buildPanel = _dock.Root;
    }

    static string PlacementName(BuildingType t) => BuildPlacement.BuildingName(t);

    // ---- Выделение ---------------------------------------------------
    void BuildSelection()
    {
        // Anchored and pivoted bottom-right, 8 units in from the corner. The 380×300 size is
        // replaced on every rebuild. BuildInfo puts the info panel in exactly the same spot.
        _selPanel = UiFactory.Outer(UiFactory.Frame(_canvas.transform, "SelectionPanel", FrameStyle.Card,
            new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0),
            new Vector2(-8, 8), new Vector2(380, 300)));
        _selPanel.gameObject.SetActive(false);
        BuildInfo();
    }

    /// <summary>
    /// Any terrain not listed here, plains included, falls through to the default label.
    /// </summary>
    static string TerrainName(Frontline.Core.World.TerrainType t) => t switch
    {
        Frontline.Core.World.TerrainType.Forest => "лес",
        Frontline.Core.World.TerrainType.Marsh => "болото",
        Frontline.Core.World.TerrainType.Mountains => "горы",
        Frontline.Core.World.TerrainType.River => "река",
        Frontline.Core.World.TerrainType.Hills => "холмы",
        Frontline.Core.World.TerrainType.Taiga => "тайга",
        Frontline.Core.World.TerrainType.Tundra => "тундра",
        Frontline.Core.World.TerrainType.Steppe => "степь",
        Frontline.Core.World.TerrainType.Desert => "пустыня",
        _ => "равнина",
    };

    /// <summary>
    /// Any state other than moving, engaged or retreating shows the idle label. StateColor follows
    /// the same split.
    /// </summary>
    static string StateName(UnitState s) => s switch
    {
        UnitState.Moving => "Марш",
        UnitState.Engaged => "Бой",
        UnitState.Retreating => "Отступает",
        _ => "Стоит",
    };
    static Color StateColor(UnitState s) => s switch
    {
        UnitState.Moving => UiTheme.Accent,
        UnitState.Engaged => UiTheme.Danger,
        UnitState.Retreating => UiTheme.Warn,
        _ => UiTheme.TextDim,
    };
    /// <summary>Эмблема дивизии.</summary>
    static IconAtlas.Icon UnitIcon(Unit u) => UnitIcons.ForUnit(u);

    // Участвует ли элемент в перестройке списка: после смены
    // композиции выбора LateUpdate сносит и создаёт заново
    // все элементы одной панели.
    T Dyn<T>(T c) where T : Component { _selDynamic.Add(c.gameObject); return c; }
    /// <summary>
    /// Counts calls to RebuildSelection. It is readable from outside, and a rise shows that the
    /// selection key changed.
    /// </summary>
    public int SelectionRebuilds { get; private set; }

    TMPro.TextMeshProUGUI Line(string text, float x, float y, float w, float size,
        Color color, TMPro.TextAlignmentOptions align = TMPro.TextAlignmentOptions.MidlineLeft, bool mono = false)
    {
        // Number labels are created without text, so in mono mode the text is assigned afterwards.
        var t = mono ? UiFactory.Number(_selPanel, size, color, align)
                     : UiFactory.Label(_selPanel, text, size, color, align);
        if (mono) t.text = text;
        t.richText = true;              // цвет посреди сводки — через тег в строке
        t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        // Row height is the font size plus 8. For example, size 13 gives a 21-unit row at the
        // given x and y.
        UiFactory.Place(t.rectTransform, x, y, w, size + 8);
        return Dyn(t);
    }

    /// <summary>Строка полоски: надпись, полоска, значение. В LateUpdate
    /// обновляются только поставляемые <paramref name="get"/> доли и текст.</summary>
    void BarRow(string label, float y, Func<(float, string, Color)> get)
    {
        // Layout of one row: a label 110 wide at x 14, a 150-wide bar at x 128 shifted down 8, and
        // a right-aligned value 78 wide at x 288.
        Line(label, 14, y, 110, 13, UiTheme.TextDim);
        var bar = UiFactory.Bar(_selPanel, 150, 8, 10);
        UiFactory.Place(bar.Root, 128, y + 8, 150, 8);
        Dyn(bar.Root);
        var value = Line("", 288, y, 78, 13, UiTheme.Text, TMPro.TextAlignmentOptions.MidlineRight, true);
        // The closure keeps the bar and value widgets and calls get each LateUpdate. The bar is
        // set every time, but the text only when it differs.
        _selLive.Add(() =>
        {
            var (ratio, text, color) = get();
            UiFactory.SetBar(bar, ratio, color);
            if (value.text != text) value.text = text;
        });
    }

    /// <summary>Доля снаряжения: сумма min(факт, норма) / сумма норм
    /// по первым шести видам техники.</summary>
    static float EquipmentRatio(Unit u)
    {
        // Example: Need {10, 0, 4} and Equipment {12, 0, 2} give need 14 and ok 10+0+2 = 12, so
        // the ratio is 0.857. A surplus in one kind never makes up for a shortfall in another.
        // With no needs, or all needs zero, the ratio is 1.
        double need = 0, ok = 0;
        for (int i = 0; i < 6 && i < u.Template.Stats.Need.Length; i++)
        {
            var n = u.Template.Stats.Need[i];
            need += n;
            ok += System.Math.Min(n, u.Equipment[i]);
        }
        return need > 0 ? (float)(ok / need) : 1f;
    }

    /// <summary>
    /// Builds the whole division view from scratch: a detailed card for one unit, or a clickable
    /// list of up to eight units. Only the parts that change during play go into _selLive.
    /// </summary>
    void RebuildSelection(IReadOnlyList<Unit> sel)
    {
        // Old widgets and their updaters go first, so closures from the previous view never touch
        // destroyed objects.
        foreach (var go in _selDynamic) Destroy(go);
        _selDynamic.Clear();
        _selLive.Clear();
        SelectionRebuilds++;

        if (sel.Count == 1)
        {
            var u = sel[0];
            // The owner's map colour tints both the left-edge strip and the division emblem.
            var badge = _game.map.CountryColor(u.Owner);
            // Колонка принадлежности — высокий штрих левого края.
            var strip = Dyn(UiFactory.NewShape(_selPanel, "Strip"));
            strip.color = badge; strip.raycastTarget = false;
            UiFactory.Place(strip.rectTransform, 0, 10, 4, 36);
            var icon = Dyn(UiFactory.Icon(_selPanel, UnitIcon(u), 26, badge));
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(0, 1);
            icon.rectTransform.pivot = new Vector2(0, 1);
            icon.rectTransform.anchoredPosition = new Vector2(16, -14);
            // Created directly with UiFactory.Label, so it is registered with Dyn separately on
            // the next lines.
            var title = UiFactory.Label(_selPanel, u.Name, 16, UiTheme.Text, TMPro.TextAlignmentOptions.MidlineLeft, true, true); title.characterSpacing = 2f; title.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            UiFactory.Place(title.rectTransform, 52, 8, 200, 24);
            Dyn(title);
            // The owner's Value is used directly as an index into World.Countries.
            Line($"{_game.Sim.World.Countries[u.Owner.Value].Name}  ·  {u.Template.Name}",
                 52, 30, 310, 12, UiTheme.TextDim);
            // Состояние — пилюля справа; обновляется только при смене состояния.
            var pill = UiFactory.Pill(_selPanel, out var pillText);
            Dyn(pill);
            // Captured by the closure. Starting at -1, which no state cast matches, makes the
            // first run always set the pill.
            int stateShown = -1;
            _selLive.Add(() =>
            {
                if ((int)u.State == stateShown) return;
                stateShown = (int)u.State;
                UiFactory.SetPill(pill, pillText, StateName(u.State), StateColor(u.State));
                // The pill is right-aligned to x 366. A pill 80 wide is placed at x 286, and its
                // width changes with the state text.
                UiFactory.Place(pill, 366 - pill.sizeDelta.x, 12, pill.sizeDelta.x, 22);
            });

            // The divisor is at least 1, so a MaxStrength of 0 gives Strength itself as the ratio.
            // The value uses thousands grouping from the Ru culture.
            BarRow("Численность", 58, () => (
                (float)(u.Strength / Math.Max(1d, u.MaxStrength)), u.Strength.ToString("N0", Ru), UiTheme.Accent));
            BarRow("Организация", 82, () => (
                (float)u.Organization, $"{u.Organization * 100:0}%", UiTheme.Good));
            // Supply below 0.5 draws in the war colour, and anything else in the warning colour.
            BarRow("Снабжение", 106, () => (
                (float)u.Supply, $"{u.Supply * 100:0}%", u.Supply < 0.5 ? UiTheme.War : UiTheme.Warn));
            BarRow("Техника", 130, () =>
            {
                float ratio = EquipmentRatio(u);
                return (ratio, $"{ratio * 100f:0}%", UiTheme.Accent);
            });

            // Состав: иконка × число для каждого вида.
            float cx = 14;
            // Each kind with a positive count gets a 48-wide chip with an icon, the count and a
            // tooltip. Kinds with zero are skipped without leaving a gap.
            for (int i = 0; i < u.Template.Battalions.Length && i < BattalionIcons.Length; i++)
            {
                int n = u.Template.Battalions[i];
                if (n <= 0) continue;
                var chip = Dyn(UiFactory.Frame(_selPanel, "Chip", FrameStyle.Inset,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                    Vector2.zero, new Vector2(48, 24)));
                UiFactory.Place(chip.rectTransform, cx, 162, 48, 24);
                // Built once per chip, so the tooltip text is fixed until the next rebuild.
                string tip = $"{BattalionNames[i]}: {n}";
                Tooltip.Attach(chip.gameObject, () => tip);
                var ico = UiFactory.Icon(chip.transform, BattalionIcons[i], 16, UiTheme.TextDim);
                ico.rectTransform.anchorMin = ico.rectTransform.anchorMax = new Vector2(0, 0.5f);
                ico.rectTransform.anchoredPosition = new Vector2(14, 0);
                var t = UiFactory.Number(chip.transform, 12, UiTheme.Text);
                t.text = "×" + n; UiFactory.Place(t.rectTransform, 25, 0, 22, 24);
                // The next chip starts 4 units after this one. Counts {3, 0, 2} put chips at x 14
                // and x 66.
                cx += 52;
            }

            var terrain = Line("", 14, 194, 350, 13, UiTheme.TextDim);
            _selLive.Add(() =>
            {
                // Rebuilt every frame from terrain and entrenchment hours, rounded to whole hours,
                // but assigned only when it changes.
                string text = $"Местность: {TerrainName(u.Terrain)}  ·  окопался {u.EntrenchHours:0} ч";
                if (terrain.text != text) terrain.text = text;
            });
            float height = 222;
            // RailTransport is part of the selection key for a single unit, so switching it
            // triggers a rebuild that adds or drops this extra line.
            if (u.RailTransport)
            {
                Line("Перевозка по ЖД", 14, 216, 350, 13, UiTheme.Warn);
                height = 246;
            }
            _selPanel.sizeDelta = new Vector2(380, height);
        }
        else
        {
            // Height is 50 plus 30 per listed unit, capped at eight. Three units give 140, and
            // twelve give 290.
            _selPanel.sizeDelta = new Vector2(380, 50 + Mathf.Min(sel.Count, 8) * 30);
            // The header shows the full count even when only eight rows are listed.
            var head = UiFactory.Label(_selPanel, "Выбрано дивизий: " + sel.Count, 16, UiTheme.Text, TMPro.TextAlignmentOptions.MidlineLeft, true, true); head.characterSpacing = 2f;
            UiFactory.Place(head.rectTransform, 14, 8, 350, 26);
            Dyn(head);
            for (int i = 0; i < Mathf.Min(sel.Count, 8); i++)
            {
                var u = sel[i];
                float y = 40 + i * 30;

                var row = Dyn(UiFactory.Frame(_selPanel, "Row", FrameStyle.Inset,
                    new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
                    Vector2.zero, new Vector2(352, 26)));
                UiFactory.Place(row.rectTransform, 14, y, 352, 26);
                // UiInteractive draws hover and press colours. The Button transition is set to
                // None so the Button does not tint the row a second time.
                var rowI = row.gameObject.AddComponent<UiInteractive>();
                rowI.Fill = row;
                rowI.Normal = row.color; rowI.Hover = UiTheme.ControlHover; rowI.Press = UiTheme.ControlPress;
                rowI.BorderNormal = UiTheme.LineSoft; rowI.BorderHover = UiTheme.LineBright;
                var btn = row.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                var target = u;
                // Только выбор — приказ по списку не отдаётся.
                btn.onClick.AddListener(() => _selection.SelectOnly(target));

                var iicon = UiFactory.Icon(row.transform, UnitIcon(u), 18,
                    _game.map.CountryColor(u.Owner));
                iicon.rectTransform.anchorMin = iicon.rectTransform.anchorMax = new Vector2(0, 0.5f);
                iicon.rectTransform.anchoredPosition = new Vector2(16, 0);
                var name = UiFactory.Label(row.transform, u.Name, 13, UiTheme.Text);
                name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
                UiFactory.Place(name.rectTransform, 32, 0, 220, 26);
                var bar = UiFactory.Bar(row.transform, 80, 5, 0);
                UiFactory.Place(bar.Root, 262, 10, 80, 5);
                // Полоска обновляется каждый кадр без пересоздания строки.
                _selLive.Add(() => UiFactory.SetBar(bar,
                    (float)(target.Strength / Math.Max(1d, target.MaxStrength)), UiTheme.Accent));
            }
        }
    }

    // ---- Панель объекта (мост, город или постройка) --------------------
    void BuildInfo()
    {
        // Same corner, offset and width as the selection panel. UpdateInfo therefore never shows
        // both at once.
        _infoPanel = UiFactory.Outer(UiFactory.Frame(_canvas.transform, "InfoPanel2", FrameStyle.Card,
            new Vector2(1, 0), new Vector2(1, 0), new Vector2(1, 0),
            new Vector2(-8, 8), new Vector2(380, 270)));

        // Плашка категории у заголовка: цвет категории — тонкой
        // рамкой и приглушённой заливкой.
        _infoPlate = UiFactory.Frame(_infoPanel, "Plate", FrameStyle.Control,
            new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, 1),
            Vector2.zero, new Vector2(36, 36));
        // Only the top-left and bottom-right corners of the plate are chamfered.
        _infoPlate.ChamferTL = _infoPlate.ChamferBR = 7f;
        UiFactory.Place(_infoPlate.rectTransform, 14, 12, 36, 36);
        _infoIcon = UiFactory.Icon(_infoPlate.transform, IconAtlas.Icon.Factory, 24, UiTheme.Text);
        _infoIcon.rectTransform.anchoredPosition = Vector2.zero;

        _infoTitle = UiFactory.Label(_infoPanel, "", 16, UiTheme.Text, TMPro.TextAlignmentOptions.MidlineLeft, true, true);
        _infoTitle.characterSpacing = 2f;
        _infoTitle.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        UiFactory.Place(_infoTitle.rectTransform, 60, 10, 306, 22);
        _infoSub = UiFactory.Label(_infoPanel, "", 12, UiTheme.TextDim);
        _infoSub.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        UiFactory.Place(_infoSub.rectTransform, 60, 32, 306, 18);
        // The pill is sized and placed later, in ApplyInfo, once status text is known.
        _pill = UiFactory.Pill(_infoPanel, out _pillText);

        // Две полоски с подписями: состояние и питание.
        _healthLabel = BarLine("Состояние", out _healthBar);
        _powerLabel = BarLine("Питание", out _powerBar);

        // Clicking calls the HUD action. ApplyInfo sets the label, style and icon, and UpdateInfo
        // decides whether it can be clicked.
        _action = UiFactory.TextButton(_infoPanel, "", ButtonStyle.Primary, () => _hud.DoAction(), null,
            IconAtlas.Icon.Upgrade);

        // Starts hidden. UpdateInfo switches it on when a bridge, city or building is selected.
        _infoPanel.gameObject.SetActive(false);
    }

    TMPro.TextMeshProUGUI BarLine(string label, out UiFactory.BarRef bar)
    {
        // Label and bar are created unplaced. ApplyInfo positions them only when the model has
        // that value.
        var t = UiFactory.Label(_infoPanel, label, 13, UiTheme.TextDim);
        t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        bar = UiFactory.Bar(_infoPanel, 190, 8, 10);
        return t;
    }

    static void SetText(TMPro.TextMeshProUGUI t, string text)
    {
        // Assigns only on change, so unchanged text is not re-laid out.
        if (t.text != text) t.text = text;
    }

    static void SetActiveIf(GameObject go, bool on)
    {
        if (go.activeSelf != on) go.SetActive(on);
    }

    /// <summary>
    /// Lays the panel out top-down from y 62, with each block advancing y. Pooled widgets are
    /// reused and the extras are hidden. The final height is y plus 14.
    /// </summary>
    void ApplyInfo(InfoModel m, bool action)
    {
        var category = UiTheme.CategoryColor(m.Category);
        SetText(_infoTitle, m.Title);
        SetText(_infoSub, m.Subtitle);
        // The plate shows the category colour as an 18% fill with a full-colour border, and the
        // icon uses the same colour.
        _infoPlate.color = new Color(category.r, category.g, category.b, 0.18f);
        _infoPlate.BorderColor = category;
        _infoIcon.color = category;
        var glyph = IconAtlas.Get(m.Icon);
        if (_infoIcon.sprite != glyph) _infoIcon.sprite = glyph;

        string pillKey = m.StatusText + "|" + m.StatusColor;
        if (pillKey != _pillKey)
        {
            _pillKey = pillKey;
            UiFactory.SetPill(_pill, _pillText, m.StatusText, m.StatusColor);
            UiFactory.Place(_pill, 366 - _pill.sizeDelta.x, 11, _pill.sizeDelta.x, 22);
            // The title narrows as the pill widens. An 80-wide pill leaves the title 220 wide.
            UiFactory.Place(_infoTitle.rectTransform, 60, 10, 300 - _pill.sizeDelta.x, 22);
        }

        float y = 62;
        // Pools grow by one key-value pair whenever the model has more rows than ever before, and
        // never shrink.
        for (int i = 0; i < m.Rows.Count; i++)
        {
            if (i >= _keyPool.Count)
            {
                var k = UiFactory.Label(_infoPanel, "", 13, UiTheme.TextDim, TMPro.TextAlignmentOptions.TopLeft);
                _keyPool.Add(k);
                var v = UiFactory.Number(_infoPanel, 13, UiTheme.Text, TMPro.TextAlignmentOptions.TopLeft);
                v.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _valPool.Add(v);
                _valHeight.Add(18);
            }
            var row = m.Rows[i];
            var key = _keyPool[i]; var val = _valPool[i];
            SetActiveIf(key.gameObject, true); SetActiveIf(val.gameObject, true);
            SetText(key, row.Key);
            if (val.text != row.Value)
            {
                val.text = row.Value;
                // Value labels wrap at width 226 and are at least 18 tall. A two-line value
                // measuring 34 moves the next row 38 down.
                _valHeight[i] = Mathf.Max(18, val.GetPreferredValues(row.Value, 226, 10000).y);
            }
            // A row without its own colour uses the normal text colour.
            val.color = row.Color ?? UiTheme.Text;
            UiFactory.Place(key.rectTransform, 14, y, 124, 18);
            UiFactory.Place(val.rectTransform, 140, y, 226, _valHeight[i]);
            y += _valHeight[i] + 4;
        }
        for (int i = m.Rows.Count; i < _keyPool.Count; i++)
        {
            SetActiveIf(_keyPool[i].gameObject, false); SetActiveIf(_valPool[i].gameObject, false);
        }

        // Notes use a fixed 18-tall slot and a 22-unit step, and are pooled like the rows.
        for (int i = 0; i < m.Notes.Count; i++)
        {
            if (i >= _notePool.Count)
            {
                var n = UiFactory.Label(_infoPanel, "", 13, UiTheme.Warn, TMPro.TextAlignmentOptions.TopLeft);
                n.textWrappingMode = TMPro.TextWrappingModes.Normal;
                _notePool.Add(n);
            }
            var note = _notePool[i];
            SetActiveIf(note.gameObject, true);
            SetText(note, m.Notes[i]);
            UiFactory.Place(note.rectTransform, 14, y, 352, 18);
            y += 22;
        }
        for (int i = m.Notes.Count; i < _notePool.Count; i++) SetActiveIf(_notePool[i].gameObject, false);

        // The health and power blocks each take 24 units when present. Their bars are filled every
        // frame in UpdateInfo, not here.
        SetActiveIf(_healthLabel.gameObject, m.HasHealth);
        SetActiveIf(_healthBar.Root.gameObject, m.HasHealth);
        if (m.HasHealth)
        {
            UiFactory.Place(_healthLabel.rectTransform, 14, y + 2, 110, 18);
            UiFactory.Place(_healthBar.Root, 128, y + 7, 238, 8);
            y += 24;
        }
        SetActiveIf(_powerLabel.gameObject, m.HasPower);
        SetActiveIf(_powerBar.Root.gameObject, m.HasPower);
        if (m.HasPower)
        {
            UiFactory.Place(_powerLabel.rectTransform, 14, y + 2, 110, 18);
            UiFactory.Place(_powerBar.Root, 128, y + 7, 238, 8);
            // The label carries the percentage, so 0.874 reads as 87%.
            SetText(_powerLabel, "Питание " + Mathf.RoundToInt(m.Power * 100) + "%");
            y += 24;
        }

        // The button's style and icon change only when the kind changes. Demolish uses the danger
        // style and trash icon, Repair the repair icon, and any other kind the upgrade icon.
        SetActiveIf(_action.Button.gameObject, action);
        if (action)
        {
            var kind = _hud.InfoActionKind;
            string label = _hud.InfoActionLabel;
            if (kind != _shownAction)
            {
                _shownAction = kind;
                UiFactory.SetStyle(_action, kind == InfoActionKind.Demolish ? ButtonStyle.Danger : ButtonStyle.Primary);
                _action.Icon.sprite = IconAtlas.Get(kind == InfoActionKind.Demolish ? IconAtlas.Icon.Trash
                    : kind == InfoActionKind.Repair ? IconAtlas.Icon.Repair : IconAtlas.Icon.Upgrade);
            }
            if (label != _shownActionLabel)
            {
                _shownActionLabel = label;
                _action.Label.text = label;
            }
            // The button sits 6 below the last block, is 34 tall and moves y by 46.
            UiFactory.Place(_action.Background.rectTransform, 14, y + 6, 352, 34);
            y += 46;
        }
        // Example: three one-line rows, no notes, health only and no action. That gives y = 62 +
        // 3×22 + 24 = 152, so the panel is 166 tall.
        _infoPanel.sizeDelta = new Vector2(380, y + 14);
    }

    /// <summary>
    /// Shows the panel for a selected bridge, city or building when no division is shown. It
    /// re-describes that object at most every 0.25 s, or at once when the object changes. The bars
    /// and button state are set every frame.
    /// </summary>
    void UpdateInfo(bool unitsShown)
    {
        // Не поверх панели дивизий; открытый редактор договора прячет панель.
        bool subject = !unitsShown && (_selection.SelectedBridge != null
            || _selection.SelectedCity != null || _selection.SelectedBuilding != null);
        bool show = subject && (_hud == null || !_hud.EditorOpen);
        _infoPanel.gameObject.SetActive(show);
        // Clearing the subject makes the panel describe the object again the moment it reappears,
        // without waiting for the timer.
        if (!show) { _infoSubject = null; return; }

        var sim = _game.Sim;
        // Priority is bridge, then city, then building, matching the Describe branches below.
        object? subj = _selection.SelectedBridge != null ? _selection.SelectedBridge :
            _selection.SelectedCity != null ? _selection.SelectedCity : _selection.SelectedBuilding;
        // Модель объекта пересчитываем не каждый кадр.
        if (subj != _infoSubject || Time.unscaledTime >= _infoNext)
        {
            // Unscaled time keeps the refresh running while the game is paused or sped up.
            _infoSubject = subj;
            _infoNext = Time.unscaledTime + 0.25f;
            if (_selection.SelectedBridge != null)
                BuildingFacts.Describe(sim, _selection.SelectedBridge, _model);
            else if (_selection.SelectedCity != null)
                BuildingFacts.Describe(sim, _selection.SelectedCity, new CountryId(_game.PlayerCountry), _model);
            else
                BuildingFacts.Describe(sim, _selection.SelectedBuilding!, _model);
            // Layout happens only on refresh, so new rows or notes appear up to a quarter second
            // late.
            ApplyInfo(_model, _hud.ActionVisible);
        }
        if (_model.HasHealth)
        {
            float h = _model.Health;
            // The thresholds are 0.3 and 0.6. Health 0.45 draws in the warning colour, and 0.2 in
            // the war colour.
            UiFactory.SetBar(_healthBar, h, h < 0.3f ? UiTheme.War : h < 0.6f ? UiTheme.Warn : UiTheme.Good);
        }
        if (_model.HasPower)
        {
            // The bar is capped at full, but the colour uses the raw value. Power 1.3 shows a full
            // green bar, while 0.9 shows a war-coloured bar at 90%.
            float p = Mathf.Min(1f, _model.Power);
            UiFactory.SetBar(_powerBar, p, _model.Power < 1f ? UiTheme.War : UiTheme.Good);
        }
        _action.Button.interactable = _hud.ActionInteractable;
    }

    // ---- Список стран ---------------------------------------------------
    void BuildCountryList()
    {
        // Anchored top-right. The initial height of 34 covers the header alone, and
        // RefreshCountryRows sets the real height.
        _countryPanel = UiFactory.Outer(UiFactory.Frame(_canvas.transform, "CountryList", FrameStyle.Card,
            new Vector2(1, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(-8, -60), new Vector2(380, 34)));
        var head = UiFactory.SectionHeader(_countryPanel, "Страны");
        UiFactory.Place(head.rectTransform, 14, 8, 316, 18);

        // Declared before the call so that the click lambda can swap this button's own icon.
        UiFactory.IconButtonRef chevron = null!;
        chevron = UiFactory.IconButton(_countryPanel, IconAtlas.Icon.ChevronUp, 22,
            () =>
            {
                _countryCollapsed = !_countryCollapsed;
                if (_countryBody != null) _countryBody.gameObject.SetActive(!_countryCollapsed);
                chevron.IconImage.sprite = IconAtlas.Get(_countryCollapsed
                    ? IconAtlas.Icon.ChevronDown : IconAtlas.Icon.ChevronUp);
                _countryRowsFor = -1;   // высоту панели пересчитает RefreshCountryRows
            }, () => _countryCollapsed ? "Развернуть" : "Свернуть");
        UiFactory.Place(chevron.Background.rectTransform, 344, 6, 22, 22);

        // Область строк под заголовком; скрывается при сворачивании.
        _countryBody = UiFactory.Panel(_countryPanel, "Body", new Vector2(0, 1), new Vector2(1, 1),
            new Vector2(0.5f, 1), new Vector2(0, -34), new Vector2(0, 10), new Color(0, 0, 0, 0), clip: false);
    }

    /// <summary>
    /// Destroys and recreates one row for every country except the player's. Row n sits at y −34·n,
    /// and each row opens that country's window.
    /// </summary>
    void RefreshCountryRows()
    {
        foreach (Transform c in _countryBody) Destroy(c.gameObject);
        _countryRows.Clear();
        int row = 0;
        for (int i = 0; i < _game.Sim.World.Countries.Count; i++)
        {
            if (i == _game.PlayerCountry) continue;
            // Closures capture this copy, so each row opens its own country's window.
            int country = i;
            var r = new CountryRow { Country = i };
            var rowShape = UiFactory.NewShape(_countryBody, "Row");
            rowShape.color = new Color(0, 0, 0, 0);     // только подсветка слоя
            rowShape.rectTransform.anchorMin = rowShape.rectTransform.anchorMax = new Vector2(0, 1);
            rowShape.rectTransform.pivot = new Vector2(0, 1);
            rowShape.rectTransform.anchoredPosition = new Vector2(6, -row * 34);
            rowShape.rectTransform.sizeDelta = new Vector2(368, 34);
            var rowI = rowShape.gameObject.AddComponent<UiInteractive>();
            rowI.Fill = rowShape;
            // Feedback идёт только подсветкой слоя (из палитры); без границы.
            rowI.Normal = new Color(0, 0, 0, 0);
            // Hover uses the control hover colour at 60% alpha over a transparent row. Press looks
            // the same as hover.
            rowI.Hover = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.6f);
            rowI.Press = rowI.Hover;
            rowI.BorderNormal = rowI.BorderHover = new Color(0, 0, 0, 0);
            var btn = rowShape.gameObject.AddComponent<Button>();
            btn.transition = Selectable.Transition.None;
            // Вся строка открывает окно страны.
            btn.onClick.AddListener(() => _hud.OpenCountryWindow(new CountryId(country)));
            rowI.Button = btn;
            var stripe = UiFactory.NewShape(rowShape.transform, "Strip");
            stripe.color = _game.map.CountryColor(new CountryId(i)); stripe.raycastTarget = false;
            UiFactory.Place(stripe.rectTransform, 2, 6, 4, 22);
            var name = UiFactory.Label(rowShape.transform, _game.Sim.World.Countries[i].Name, 14, UiTheme.Text);
            name.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            UiFactory.Place(name.rectTransform, 14, 0, 150, 34);
            // The tooltip reads the name at hover time rather than the name at build time.
            Tooltip.Attach(rowShape.gameObject, () => _game.Sim.World.Countries[country].Name);

            r.Status = UiFactory.Icon(rowShape.transform, IconAtlas.Icon.Handshake, 16, UiTheme.TextDim);
            r.Status.rectTransform.anchorMin = r.Status.rectTransform.anchorMax = new Vector2(0, 0.5f);
            r.Status.rectTransform.anchoredPosition = new Vector2(180, 0);
            r.Bar = UiFactory.BipolarBar(rowShape.transform, 70, 5);
            r.Bar.Root.anchorMin = r.Bar.Root.anchorMax = new Vector2(0, 0.5f);
            r.Bar.Root.anchoredPosition = new Vector2(236, 0);
            r.Value = UiFactory.Number(rowShape.transform, 12, UiTheme.TextDim);
            UiFactory.Place(r.Value.rectTransform, 276, 0, 42, 34);
            // Кнопка дублирует строку: открывает окно страны.
            var diplo = UiFactory.IconButton(rowShape.transform, IconAtlas.Icon.Diplomacy, 26,
                () => _hud.OpenCountryWindow(new CountryId(country)), () => "Дипломатия");
            UiFactory.Place(diplo.Background.rectTransform, 336, 4, 26, 26);
            _countryRows.Add(r);
            row++;
        }
        // Example: six countries give five rows, a body 176 tall and a panel of 40 + 170 = 210, or
        // 34 when collapsed.
        _countryBody.sizeDelta = new Vector2(0, row * 34 + 6);
        _countryPanel.sizeDelta = new Vector2(380, _countryCollapsed ? 34 : 40 + row * 34);
        // Recording the player index stops Update from rebuilding again until the player or the
        // country count changes.
        _countryRowsFor = _game.PlayerCountry;
    }

    /// <summary>
    /// Refreshes every row each frame from the current diplomacy state. The status icon checks war
    /// first, then alliance, then truce, and shows a minus otherwise.
    /// </summary>
    void UpdateCountryRows()
    {
        // Для каждой страны: значок статуса, полоска и число отношений.
        var playerId = new CountryId(_game.PlayerCountry);
        foreach (var r in _countryRows)
        {
            var oId = new CountryId(r.Country);
            var status = _game.Sim.Diplomacy.Status(playerId, oId);
            bool allied = _game.Sim.Diplomacy.Allied(playerId, oId);
            r.Status.sprite = IconAtlas.Get(status == PairStatus.War ? IconAtlas.Icon.Alert
                : allied ? IconAtlas.Icon.Alliance
                : status == PairStatus.Truce ? IconAtlas.Icon.Handshake
                : IconAtlas.Icon.Minus);
            r.Status.color = status == PairStatus.War ? UiTheme.Danger
                : allied ? UiTheme.Accent
                : status == PairStatus.Truce ? UiTheme.Warn : UiTheme.TextDim;
            // Отношения знаковые (−100…100) — двунаправленная полоска.
            double rel = _game.Sim.Diplomacy.Relation(playerId, oId);
            // Relations from −100 to 100 map to −1 to 1 on the two-sided bar. −37.6 gives −0.376
            // and the text −38.
            UiFactory.SetBipolar(r.Bar, (float)(rel / 100.0));
            string rt = (rel >= 0 ? "+" : "−") + Math.Abs(rel).ToString("0");
            if (r.Value.text != rt) r.Value.text = rt;
        }
    }

    /// <summary>
    /// Culture used for the grouped strength number on the single-unit card.
    /// </summary>
    static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    sealed class CountryRow
    {
        /// <summary>
        /// Index into World.Countries that this row reports on.
        /// </summary>
        public int Country;
        public UnityEngine.UI.Image Status = null!;
        public UiFactory.BipolarRef Bar = null!;
        public TMPro.TextMeshProUGUI Value = null!;
    }

    // ---- Справка -------------------------------------------------------
    void BuildHelp()
    {
        // Справка лежит в общей системе окон и закрывается Esc вместе со
        // всеми остальными (регистрация в UiStack ниже).
        _helpWin = UiWindow.Create(_canvas.transform, "Help", IconAtlas.Icon.Search,
            "Справка — горячие клавиши", new Vector2(900, 560),
            () => ToggleHelp(), "F1");
        // The window above closes through ToggleHelp, so its close button and F1 share one path.
        // Root and Body are taken from it: Body receives the two text columns.
        _help = _helpWin.Root;
        // Колонки лежат в области «Содержимое», ниже шапки.
        _helpBody = _helpWin.Body;
        // Bold headings use rich-text tags, which Column enables on each label.
        string left =
            "<b>Игра</b>\n" +
            "Пробел — пауза\n" +
            "1–5 — скорость ×1…×5;  0 — реальное время\n" +
            "Esc — меню паузы / закрыть окно\n" +
            "F12 — отладочная строка\n" +
            "B — панель строительства\n\n" +
            "<b>Карта и камера</b>\n" +
            "Колесо — масштаб; ПКМ-перетаскивание или СКМ — сдвиг\n" +
            "WASD / стрелки — сдвиг;  Q / E — поворот в 3D\n" +
            "Home — вернуться к общему виду\n" +
            "F3 — сетка;  F4 — туман войны\n\n" +
            "<b>Дивизии</b>\n" +
            "ЛКМ — выбрать;  рамка — несколько;  Shift — добавить\n" +
            "ПКМ — приказ идти;  Shift+ПКМ — добавить точку\n" +
            "Клик по строке списка — выбрать дивизию";
        string right =
            "<b>Окна</b>\n" +
            "F1 — эта справка\n" +
            "F2 — Армия: шаблоны, склад, производство, обучение, Авиация\n" +
            "F5 — панель удара\n" +
            "F6 — зоны ПВО на карте\n\n" +
            "<b>Строительство</b>\n" +
            "Панель снизу или B; ЛКМ — построить;  Shift+ЛКМ — остаться в режиме;  ПКМ / Esc — отмена\n\n" +
            "<b>Дипломатия</b>\n" +
            "Список стран справа: «Дипломатия» — война, перемирие, договоры\n" +
            "Предложения — слева под верхней панелью\n\n" +
            "<b>Прочее</b>\n" +
            "Журнал событий — кнопка в левой колонке;  клик по событию — к месту\n" +
            "События «Смотреть» на тревоге — слежение за ракетами";
        // The two columns are 430 wide. The right one starts at 442, leaving a 12-unit gutter.
        Column(left, 0);
        Column(right, 442);

        // Окна, которые закрывает Esc через общий стек.
        UiStack.Reset();
        // Each entry pairs an is-open query with a close action. Help is registered first, then
        // the event log, then the HUD windows.
        UiStack.Register(() => HelpOpen, () => _helpWin.Hide());
        UiStack.Register(() => NotificationsColumn.Instance != null && NotificationsColumn.Instance.LogOpen,
            () => NotificationsColumn.Instance!.ToggleLog());
        // These method groups bind to the _hud found in Start, which is why Start looks it up
        // before calling BuildHelp.
        UiStack.Register(() => _hud.CountryWindowOpen, _hud.CloseCountryWindow);
        UiStack.Register(() => _hud.EditorOpen, () => _hud.CloseTreatyEditor(true));
        UiStack.Register(() => _hud.ArmyWindowOpen, _hud.CloseArmyWindow);
        UiStack.Register(() => _hud.StrikePanelOpen, _hud.CloseStrikePanel);
        UiStack.Register(() => _hud.BudgetWindowOpen, _hud.CloseBudgetWindow);
        UiStack.Register(() => _hud.TradeWindowOpen, _hud.CloseTradeWindow);
        UiStack.Register(() => _hud.CourtWindowOpen, _hud.CloseCourtWindow);
    }

    /// <summary>Высота окна по тексту колонок: справка длинная, и фиксированная
    /// рамка обрезала нижние строки. Считается при показе.</summary>
    void FitHelp()
    {
        // Forcing a canvas update first makes preferredHeight reflect the current text. The window
        // height is the taller column plus 72, so columns of 380 and 420 give 492.
        Canvas.ForceUpdateCanvases();
        float textH = Mathf.Max(_helpLeft.preferredHeight, _helpRight.preferredHeight);
        _helpWin.SetHeight(textH + 40 + 28 + 4);
    }

    void Column(string text, float x)
    {
        // Column: a wrapping label parented to the help body.
        var t = UiFactory.Label(_helpBody, text, 14, UiTheme.Text, TMPro.TextAlignmentOptions.TopLeft);
        t.richText = true;
        t.textWrappingMode = TMPro.TextWrappingModes.Normal;
        // Anchored to the left edge and stretched vertically. The offsets set afterwards decide
        // the final rect, spanning x to x+430 at the body's full height, so the earlier sizeDelta
        // has no lasting effect.
        t.rectTransform.anchorMin = new Vector2(0, 0); t.rectTransform.anchorMax = new Vector2(0, 1);
        t.rectTransform.pivot = new Vector2(0, 1);
        t.rectTransform.sizeDelta = new Vector2(430, -50);
        t.rectTransform.offsetMin = new Vector2(x, 0);          // положение и ширина — по краям
        t.rectTransform.offsetMax = new Vector2(x + 430, 0);
        // The label at x 0 becomes the left column and any other becomes the right one. FitHelp
        // measures both.
        if (x == 0) _helpLeft = t; else _helpRight = t;
    }

    // ---- Обновление ----------------------------------------------------
    void Update()
    {
        // Nothing runs until Start has found the controller and built the canvas.
        if (_game == null || _game.Sim == null || _canvas == null) return;
        // Под главным меню панели скрыты; при любом открытом меню
        // клавиша B не действует.
        bool overMenu = MenuSystem.Instance != null && (MenuSystem.Instance.MainOpen || MenuSystem.Instance.Open);
        // Only the main menu hides the whole canvas. Other menus just block the B key through
        // overMenu.
        _canvas.gameObject.SetActive(!MenuSystem.Instance.MainOpen);
        var kb = UiInput.Kb;
        // Быстрое переключение без трогания мыши: B — панель строительства.
        if (kb != null && kb.bKey.wasPressedThisFrame && !overMenu) SetBuildCollapsed(!_buildCollapsed);

        // Справка: F1 и кнопка заголовка вызывают одно действие (ToggleHelp).
        if (kb != null && kb.f1Key.wasPressedThisFrame) ToggleHelp();

        // Esc — из общего стека: самое верхнее окно закрывается первым.
        UiStack.Poll();

        // В редакторе договора нижняя панель прячется.
        bool planning = _hud != null && _hud.EditorOpen;
        _buildPanel.gameObject.SetActive(!planning);
        // The dock is ticked every frame, even while hidden in the treaty editor.
        _dock.Tick();

        // Список стран — только вне редактора; прижат под верхнюю панель.
        _countryPanel.gameObject.SetActive(!planning);
        // Kept just below the top bar, so it follows any change in UiScale.TopBar.
        _countryPanel.anchoredPosition = new Vector2(-8, -(UiScale.TopBar + 8));

        // The player's own country has no row, so six countries expect five rows. Either a new
        // player index or a different count triggers a full rebuild.
        if (_countryRowsFor != _game.PlayerCountry
            || _countryRows.Count != _game.Sim.World.Countries.Count - 1)
            RefreshCountryRows();
        UpdateCountryRows();
    }

    /// <summary>
    /// Runs after Update in the same frame. It decides which bottom-right panel shows, rebuilds the
    /// division view only when the selection key changes, and then runs every live updater.
    /// </summary>
    void LateUpdate()
    {
        if (_game == null || _game.Sim == null || _selPanel == null || _selection == null) return;
        var sel = _selection.Selected;
        // The division panel needs at least one selected unit and no open treaty editor. Otherwise
        // the info panel may take the spot.
        bool show = sel.Count > 0 && (_hud == null || !_hud.EditorOpen);
        _selPanel.gameObject.SetActive(show);
        // Панель объекта показывается, только когда панель дивизий скрыта.
        UpdateInfo(show);
        if (!show) { _selKey = ""; return; }

        // Перестроить панель, только если изменился состав выбора.
        string key = sel.Count + ":" + (sel.Count == 1 && sel[0].RailTransport);
        // The key holds the count, the rail flag when one unit is selected, and the id, name,
        // template and battalion counts of up to eight units. One unit with id 12 and battalions
        // {3, 0, 2} gives "1:False,12/…/…/3.0.2". Strength, state and supply are not in the key,
        // so they reach the panel only through the live closures.
        for (int i = 0; i < Mathf.Min(sel.Count, 8); i++)
        {key += "," + sel[i].Id.Value + "/" + sel[i].Name + "/" + sel[i].Template.Name + "/"
                + string.Join(".", sel[i].Template.Battalions);}
        if (key != _selKey)
        {
            _selKey = key;
            RebuildSelection(sel);
        }
        // Полосы и значения обновляются в неизменном списке — позиция
        // полосы после боя меняется без пересоздания её элементов.
        foreach (var live in _selLive) live();
    }
}
