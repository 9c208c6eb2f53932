/*
 * Builds and refreshes the top strip of the game screen for the player's country. Create replaces
 * any earlier instance. Start waits one frame, finds the GameController and GameHud, hides a scene
 * object named "TopBar" and calls Build. Build creates the canvas, the country plate, six resource
 * cells, the clock with speed controls, right-anchored window buttons and an alert line. Update
 * then runs every frame, reading the simulation's economy, diplomacy, date and speed and the hud's
 * window flags into text, colours and active states. It skips writes whose value has not changed,
 * and cell tooltips are rebuilt by ChipTip each time they are shown.
 */
using System;
using System.Globalization;
using Frontline.Core.Sim;
using Frontline.Core.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui;

/// <summary>Верхняя панель: плита страны, шесть ресурсов, дата/время, управление временем,
/// индикаторы окон и главное меню.</summary>
public sealed class TopBar : MonoBehaviour
{
    /// <summary>
    /// Set only by Create; other UI reaches the bar through it.
    /// </summary>
    public static TopBar Instance;

    public static void Create()
    {
        // Destroying the previous bar's object first keeps Create from leaving two bars behind
        // after repeated calls.
        if (Instance != null) Destroy(Instance.gameObject);
        Instance = new GameObject("TopBarUi").AddComponent<TopBar>();
    }

    /// <summary>
    /// Indexed as Month - 1 in Update, so the date's month must be 1–12.
    /// </summary>
    public static readonly string[] Months = { "ЯНВ", "ФЕВ", "МАР", "АПР", "МАЯ", "ИЮН",
                                               "ИЮЛ", "АВГ", "СЕН", "ОКТ", "НОЯ", "ДЕК" };
    /// <summary>
    /// Russian culture gives the number formats below Russian digit grouping and a decimal comma.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = new("ru-RU");

    public Tooltip MoneyTip;
    public Canvas BarCanvas;
    private GameController _game;
    private GameHud _hud;

    /// <summary>
    /// Slots 0–5 follow the cell order built in Build: money, manpower, production, energy, oil,
    /// fuel.
    /// </summary>
    private readonly TextMeshProUGUI[] _value = new TextMeshProUGUI[6];
    private readonly TextMeshProUGUI[] _delta = new TextMeshProUGUI[6];
    private readonly Image[] _cellIcon = new Image[6];
    private Graphic _countryChip;
    private TextMeshProUGUI _countryName, _status, _date, _time;
    private UiFactory.BarRef _energyBar;

    /// <summary>
    /// One pip per speed 1–5; Update colours the first N of them for speed N.
    /// </summary>
    private readonly UiShape[] _pips = new UiShape[5];
    private UiFactory.IconButtonRef _pause, _realTime;
    private UiFactory.IconButtonRef _diplomacy, _army, _aviation, _strike, _shield, _journal,
                                    _court, _spy;
    private UiShape _alertLine;
    private AirView _airView;
    /// <summary>
    /// -2 matches neither pause (-1) nor any speed, and -1 matches no tray count, so the first
    /// Update repaints the pips and badge.
    /// </summary>
    private int _pipState = -2, _lastBadge = -1;

    private System.Collections.IEnumerator Start()
    {
        // Waiting one frame lets the controller and hud exist before lookup; until Build fills
        // _value, Update returns early.
        yield return null;
        _game = FindFirstObjectByType<GameController>();
        _hud = FindFirstObjectByType<GameHud>();
        // Deactivates a scene bar named "TopBar" so it does not show alongside this one.
        var old = GameObject.Find("TopBar"); if (old != null) old.SetActive(false);
        Build();
    }

    /// <summary>
    /// Whole number with group separators, e.g. 1234567 becomes "1 234 567" in Russian grouping.
    /// </summary>
    private static string N(double v) => v.ToString("N0", Ru);
    /// <summary>
    /// Zero counts as positive and gets "+"; negatives use the typographic minus, e.g. -1500 gives
    /// "−1 500".
    /// </summary>
    private static string Sign(double v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("N0", Ru);
    /// <summary>
    /// Shortens large values: 2345678 gives "2,3 млн", 15600 rounds 15.6 to 16 and gives "16 тыс.",
    /// while anything under 10000 is shown in full.
    /// </summary>
    private static string Compact(double v)
    {
        double a = Math.Abs(v);
        string sg = v < 0 ? "−" : "";
        if (a >= 1e9) return sg + (a / 1e9).ToString("0.#", Ru) + " млрд";
        if (a >= 1e6) return sg + (a / 1e6).ToString("0.#", Ru) + " млн";
        if (a >= 10000) return sg + Math.Round(a / 1000).ToString("0", Ru) + " тыс.";
        return sg + a.ToString("N0", Ru);
    }

    private void Build()
    {
        BarCanvas = UiFactory.Canvas("TopBarCanvas", 40);
        BarCanvas.transform.SetParent(transform, false);
        // Anchored to the top edge, stretched across the full width and 52 units high.
        var bar = UiFactory.Frame(BarCanvas.transform, "Bar", FrameStyle.TopBar,
                                  new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1),
                                  Vector2.zero, new Vector2(0, 52));
        var barRt = bar.rectTransform;

        // === блок страны (236) ===
        var country = UiFactory.Panel(barRt, "Plate", new Vector2(0, 0), new Vector2(0, 1),
                                      new Vector2(0, 0.5f), Vector2.zero, new Vector2(236, 0), new Color(0, 0, 0, 0), false);
        // Pins the plate to the left 236 units at full bar height, which is where the first
        // resource cell begins.
        country.offsetMin = Vector2.zero; country.offsetMax = new Vector2(236, 0);
        _countryChip = UiFactory.Panel(country, "Strip", new Vector2(0, 0), new Vector2(0, 1),
                                       new Vector2(0, 0.5f), Vector2.zero, new Vector2(5, 0), Color.white, false).GetComponent<Graphic>();
        _countryName = UiFactory.Label(country, "", 16, UiTheme.Text, TextAlignmentOptions.TopLeft, true, true);
        _countryName.characterSpacing = 2; _countryName.overflowMode = TextOverflowModes.Ellipsis;
        UiFactory.Place(_countryName.rectTransform, 16, 8, 210, 22);
        _status = UiFactory.Label(country, "", 12, UiTheme.Good, TextAlignmentOptions.TopLeft, false, false);
        UiFactory.Place(_status.rectTransform, 16, 30, 210, 16);
        // The lambda reads the player's name when hovered, so renames show without rebuilding.
        Tooltip.Attach(country.gameObject, () => _game.Player.Name);
        // The plate is transparent, so it must be made a raycast target explicitly to receive the
        // hover for its tooltip.
        country.GetComponent<Graphic>().raycastTarget = true;
        Divider(barRt, 236);

        // === ресурсы ===
        var icons = new[] { IconAtlas.Icon.Money, IconAtlas.Icon.Manpower, IconAtlas.Icon.Production,
                            IconAtlas.Icon.Energy, IconAtlas.Icon.Oil, IconAtlas.Icon.Fuel };
        var colors = new[] { new Color32(242, 181,  68, 255), new Color32(168, 199, 232, 255),
                             new Color32(185, 196, 208, 255), new Color32(255, 213,  74, 255),
                             new Color32(200, 162, 122, 255), new Color32(232, 150,  74, 255) };
        // The energy cell is wider to hold "generation/demand" plus its bar. Starting at 236,
        // cells begin at 236, 354, 472, 590, 740 and 858, and end at 976.
        var widths = new[] { 118f, 118f, 118f, 150f, 118f, 118f };
        float x = 236;
        for (int i = 0; i < 6; i++)
        {
            // The loop variable is shared by all iterations, so each tooltip closure needs its own
            // copy or every cell would read 6.
            int idx = i;
            var cell = UiFactory.NewShape(barRt, "Cell" + i);
            cell.color = new Color(0, 0, 0, 0);
            UiFactory.Place(cell.rectTransform, x, 0, widths[i], 52);
            // The anchors and offsets set here override Place so the cell spans the bar's full
            // height from x to x + width.
            cell.rectTransform.anchorMin = new Vector2(0, 0);
            cell.rectTransform.anchorMax = new Vector2(0, 1);
            cell.rectTransform.offsetMin = new Vector2(x, 0);
            cell.rectTransform.offsetMax = new Vector2(x + widths[i], 0);
            var inter = cell.gameObject.AddComponent<UiInteractive>();
            inter.Fill = cell;
            // Invisible at rest; on hover and press the cell shows the hover colour at 60% alpha,
            // and it has no border.
            inter.Normal = new Color(0, 0, 0, 0);
            inter.Hover = new Color(UiTheme.ControlHover.r, UiTheme.ControlHover.g, UiTheme.ControlHover.b, 0.6f);
            inter.Press = inter.Hover;
            inter.BorderNormal = inter.BorderHover = new Color(0, 0, 0, 0);

            var ic = UiFactory.Icon(cell.transform, icons[i], 20, colors[i]);
            ic.rectTransform.anchorMin = ic.rectTransform.anchorMax = new Vector2(0, 1);
            ic.rectTransform.pivot = new Vector2(0, 1);
            ic.rectTransform.anchoredPosition = new Vector2(14, -8);
            _cellIcon[i] = ic;
            _value[i] = UiFactory.Number(cell.transform, 15, UiTheme.Text, TextAlignmentOptions.TopLeft);
            UiFactory.Place(_value[i].rectTransform, 42, 7, widths[i] - 46, 20);
            _delta[i] = UiFactory.Number(cell.transform, 11, UiTheme.Good, TextAlignmentOptions.TopLeft);
            UiFactory.Place(_delta[i].rectTransform, 42, 28, widths[i] - 46, 16);

            // The energy cell swaps its delta line for a thin generation/demand bar.
            if (i == 3)
            {
                // элемент-шкала энергии
                _energyBar = UiFactory.Bar(cell.transform, widths[i] - 56, 3);
                UiFactory.Place(_energyBar.Root, 42, 31, widths[i] - 56, 3);
                _delta[i].gameObject.SetActive(false);
            }
            Tooltip.Attach(cell.gameObject, () => ChipTip(idx));
            // The money cell exposes its tooltip through MoneyTip and opens the budget window on
            // click.
            if (i == 0) { MoneyTip = cell.GetComponent<Tooltip>();
                          var bt = cell.gameObject.AddComponent<Button>();
                          bt.transition = Selectable.Transition.None; bt.targetGraphic = cell;
                          bt.onClick.AddListener(() => _hud.ToggleBudgetWindow());
                          inter.Button = bt; }
            // Both the oil and fuel cells open the trade window.
            if (i >= 4)
            {
                var bt = cell.gameObject.AddComponent<Button>();
                bt.transition = Selectable.Transition.None; bt.targetGraphic = cell;
                bt.onClick.AddListener(() => _hud.ToggleTradeWindow());
                inter.Button = bt;
            }
            x += widths[i];
            Divider(barRt, x);
        }

        // === время ===
        var clock = UiFactory.Frame(barRt, "Clock", FrameStyle.Control, new Vector2(0, 0.5f), new Vector2(0, 0.5f),
                                    new Vector2(0, 0.5f), new Vector2(x + 16, 0), new Vector2(350, 40)).rectTransform;
        _date = UiFactory.Label(clock, "", 16, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, true);
        UiFactory.Place(_date.rectTransform, 12, 0, 120, 40);
        _time = UiFactory.Number(clock, 14, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft);
        UiFactory.Place(_time.rectTransform, 128, 0, 48, 40);
        // Toggles pause on the controller; Update highlights this button from _game.Paused.
        _pause = UiFactory.IconButton(clock, IconAtlas.Icon.Pause, 32, () => _game.Paused = !_game.Paused, () => "Пауза", "Пробел");
        UiFactory.Place(_pause.Background.rectTransform, 182, 4, 32, 32);
        for (int i = 0; i < 5; i++)
        {
            // Captured per iteration so each pip sets its own speed 1–5; pips sit at x 222, 239,
            // …, 290.
            int speed = i + 1;
            var pip = UiFactory.NewShape(clock, "Pip" + speed);
            pip.ChamferTL = pip.ChamferBR = 3;
            pip.color = UiTheme.LineBright;
            UiFactory.Place(pip.rectTransform, 222 + i * 17, 10, 12, 20);
            var bt = pip.gameObject.AddComponent<Button>();
            bt.transition = Selectable.Transition.None; bt.targetGraphic = pip;
            bt.onClick.AddListener(() => _game.SetSpeed(speed));
            Tooltip.Attach(pip.gameObject, () => "Скорость ×" + speed, speed.ToString());
            _pips[i] = pip;
        }
        // Speed 0 is real time; Update highlights this button only while unpaused at speed 0.
        _realTime = UiFactory.IconButton(clock, IconAtlas.Icon.RealTime, 32, () => _game.SetSpeed(0), () => "Реальное время", "0");
        UiFactory.Place(_realTime.Background.rectTransform, 312, 4, 32, 32);

        // === управляющие кнопки ===
        UiFactory.IconButtonRef IB(IconAtlas.Icon icon, int slot, string name, string key, Action action)
        {
            var b = UiFactory.IconButton(barRt, icon, 40, action, () => name, key);
            var rt = b.Background.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1, 0.5f); rt.pivot = new Vector2(1, 0.5f);
            rt.anchoredPosition = new Vector2(-10 - slot * 44, 0);
            return b;
        }
        _court = IB(IconAtlas.Icon.Crown, 8, "Правитель и двор", "F7",
              () => _hud.ToggleCourtWindow(0));
        _spy = IB(IconAtlas.Icon.Spy, 7, "Разведка и интриги", "F8",
              () => _hud.ToggleCourtWindow(2));
        _diplomacy = IB(IconAtlas.Icon.Diplomacy, 6, "Дипломатия", null,
              () => OpenDiplomacy());
        _army = IB(IconAtlas.Icon.Army, 5, "Армия", "F2", () => _hud.ToggleArmyWindow());
        _aviation = IB(IconAtlas.Icon.Fighter, 4, "Авиация", null, () => _hud.OpenArmyWindow(3));
        _strike = IB(IconAtlas.Icon.Strike, 3, "Удар", "F5", () => _hud.ToggleStrikePanel());
        _shield = IB(IconAtlas.Icon.ShieldRadar, 2, "ПВО", "F6",
              () => { var av = FindFirstObjectByType<AirView>(); if (av != null) av.OverlayVisible = !av.OverlayVisible; });
        _journal = IB(IconAtlas.Icon.Journal, 1, "Журнал событий", null,
              () => NotificationsColumn.Instance.ToggleLog());
        // The menu button is not stored because Update gives it no active state.
        IB(IconAtlas.Icon.Menu, 0, "Меню", "Esc", () => MenuSystem.Instance.ShowPause());

        // === тревожная линия по нижнему краю панели ===
        _alertLine = UiFactory.NewShape(BarCanvas.transform, "AlertLine");
        _alertLine.raycastTarget = false;
        var al = _alertLine.rectTransform;
        al.anchorMin = new Vector2(0, 1); al.anchorMax = new Vector2(1, 1);
        al.pivot = new Vector2(0.5f, 1); al.sizeDelta = new Vector2(0, 2);
        // With a top pivot at -53, the 2-unit line lies just below the 52-unit bar.
        al.anchoredPosition = new Vector2(0, -53);
        // Starts transparent; UiPulse is given a faint and a full Danger colour to animate
        // between.
        _alertLine.color = new Color(UiTheme.Danger.r, UiTheme.Danger.g, UiTheme.Danger.b, 0);
        UiPulse.Start(_alertLine, new Color(UiTheme.Danger.r, UiTheme.Danger.g, UiTheme.Danger.b, 0.3f),
                      UiTheme.Danger, 1.2f);
        // Stays hidden until Update shows it while the hud reports an alert.
        _alertLine.gameObject.SetActive(false);
    }

    private static void Divider(RectTransform parent, float x)
    {
        // One unit wide, with height -16 relative to the parent, so it stops 8 units short of the
        // top and bottom edges. It is centred on x.
        var d = UiFactory.Panel(parent, "Divider", new Vector2(0, 0), new Vector2(0, 1),
                                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1, -16), UiTheme.LineSoft, false);
        d.anchoredPosition = new Vector2(x, 0);
    }

    private void OpenDiplomacy()
    {
        for (int i = 0; i < _game.Sim.World.Countries.Count; i++)
            if (i != _game.PlayerCountry) { _hud.OpenCountryWindow(new CountryId(i)); break; }
    }

    // ================= подсказки =================

    private int Count(CountryId me, BuildingType t)
    {
        // Counts only the player's completed, undestroyed buildings of one type, scanning every
        // building per call.
        int n = 0;
        foreach (var b in _game.Sim.Buildings)
            if (b.Owner == me && b.Type == t && !b.Destroyed && b.Completed) n++;
        return n;
    }

    private string ChipTip(int i)
    {
        // Recomputed on each request. A city is counted when the control map gives the player the
        // tile at its position; lvl sums those cities' levels.
        var sim = _game.Sim; var me = new CountryId(_game.PlayerCountry);
        var e = sim.Economy(me);
        int cities = 0, lvl = 0, units = 0;
        foreach (var c in sim.World.Cities)
            if (sim.World.Control.OwnerAt(c.Position) == me) { cities++; lvl += c.Level; }
        foreach (var u in sim.Units) if (u.Owner == me && !u.Destroyed) units++;
        int blds = 0;
        foreach (var b in sim.Buildings) if (b.Owner == me && !b.Destroyed) blds++;
        switch (i)
        {
            // Money figures here are in millions, matching the money cell's display.
            case 0:
                return "<b>Деньги</b>: " + N(e.Money) + " млн, " + Sign(e.MoneyPerDay) + " млн/день"
                    + "\nГорода: " + cities + " (налоги по уровням, сумма " + lvl + ")"
                    + "\nЗаводы: " + Count(me, BuildingType.Factory) + "\nСодержание: дивизий " + units
                    + ", зданий " + blds
                    + "\nРасходы на производство и строительство вычитаются сразу"
                    + "\n<color=#94A3B8>Щелчок — бюджет: налоги, расходы, долг</color>";
            case 1:
                return "<b>Резервы</b>: " + N(e.Manpower) + ", " + Sign(e.ManpowerPerDay) + "/день"
                    + "\nГорода: " + cities + " (сумма уровней " + lvl + ")"
                    + "\nОбучение дивизий тратит резервы";
            case 2:
                return "<b>Производство</b>: " + N(e.ProductionPerDay) + " ед./день"
                    + "\nЗаводы: " + Count(me, BuildingType.Factory) + " × мощность по электричеству"
                    + "\nПлюс столица";
            case 3:
                return "<b>Энергия</b>: " + N(sim.PowerGeneration(me)) + " / " + N(sim.PowerDemand(me)) + " МВт"
                    + "\nЭлектростанций: " + Count(me, BuildingType.PowerPlant)
                    + "\nПотребители: города, заводы " + Count(me, BuildingType.Factory)
                    + ", НПЗ " + Count(me, BuildingType.Refinery) + ", РЛС " + Count(me, BuildingType.Radar)
                    + ", аэродромы " + Count(me, BuildingType.Airfield);
            case 4:
                return "<b>Нефть</b>: " + N(e.Crude) + " т, " + Sign(e.CrudePerDay) + "/день"
                    + "\nНефтепромыслов: " + Count(me, BuildingType.OilWell)
                    + "\nНПЗ: " + Count(me, BuildingType.Refinery) + " перерабатывают нефть в топливо";
            default:
                // The net shown is produced minus consumed, the same value as the fuel cell's
                // delta.
                return "<b>Топливо</b>: " + N(e.Fuel) + " т, " + Sign(e.FuelProducedPerDay - e.FuelConsumedPerDay) + "/день"
                    + "\nПроизводство НПЗ: " + N(e.FuelProducedPerDay) + " т/день"
                    + "\nРасход: " + N(e.FuelConsumedPerDay) + " т/день (дивизии " + units + ", авиаполки)";
        }
    }

    // ================= обновление =================

    private void Update()
    {
        // Guards the frames before Build has run and any frame without a simulation.
        if (_game == null || _game.Sim == null || _value[0] == null) return;
        bool mainClosed = MenuSystem.Instance == null || !MenuSystem.Instance.MainOpen;
        // The whole bar hides while the main menu is open; a missing MenuSystem counts as closed.
        // Update keeps running because this component is not on the canvas.
        BarCanvas.gameObject.SetActive(mainClosed);
        var sim = _game.Sim; var me = new CountryId(_game.PlayerCountry);
        var e = sim.Economy(me);

        _countryChip.color = _game.map.CountryColor(me);
        _countryName.text = _game.Player.Name;
        int wars = 0; bool truce = false;
        for (int i = 0; i < sim.World.Countries.Count; i++)
        {
            if (i == _game.PlayerCountry) continue;
            var st = sim.Diplomacy.Status(me, new CountryId(i));
            if (st == PairStatus.War) wars++; else if (st == PairStatus.Truce) truce = true;
        }
        // Wars take precedence over truces: one war plus one truce gives "Война · 1" in the danger
        // colour.
        _status.text = wars > 0 ? "Война · " + wars : truce ? "Перемирие" : "Мир";
        _status.color = wars > 0 ? UiTheme.Danger : truce ? UiTheme.Warn : UiTheme.Good;

        // Money is held in millions: 999 shows "999 млн" and 2345 shows "2,35 млрд".
        UiCounter.Set(_value[0], e.Money, v =>
        {
            double a = Math.Abs(v);
            return a >= 1000 ? (v / 1000).ToString("0.##", Ru) + " млрд" : N(v) + " млн";
        });
        UiCounter.Set(_value[1], e.Manpower, Compact);
        UiCounter.Set(_value[2], e.ProductionPerDay, Compact);
        {
            double gen = sim.PowerGeneration(me), dem = sim.PowerDemand(me);
            // A deficit needs infrastructure enabled and a worst power ratio below 1, with a tiny
            // tolerance for floating-point error.
            bool def = sim.InfrastructureEnabled && sim.WorstPowerRatio(me) < 0.999999999;
            string s = Compact(gen) + "/" + Compact(dem);
            // Assigns only on change, so the text is not set anew every frame.
            if (_value[3].text != s) _value[3].text = s;
            _cellIcon[3].color = def ? UiTheme.Danger : new Color32(255, 213, 74, 255);
            // Fill is generation over demand; zero demand counts as full (1) rather than dividing
            // by zero.
            UiFactory.SetBar(_energyBar, dem > 0 ? (float)(gen / dem) : 1, def ? UiTheme.Danger : UiTheme.Good);
        }
        UiCounter.Set(_value[4], e.Crude, Compact);
        UiCounter.Set(_value[5], e.Fuel, Compact);

        SetDelta(_delta[0], e.MoneyPerDay, "/д");
        SetDelta(_delta[1], e.ManpowerPerDay, "/д");
        // Production is already a daily rate, so its second line is a fixed label.
        _delta[2].text = "в день";
        _delta[2].color = UiTheme.TextMute;
        SetDelta(_delta[4], e.CrudePerDay, "/д");
        SetDelta(_delta[5], e.FuelProducedPerDay - e.FuelConsumedPerDay, "/д");

        var d = sim.Date;
        _date.text = d.Day + " " + Months[d.Month - 1] + " " + d.Year;
        // The invariant culture keeps the time format "HH:mm" fixed regardless of the system
        // locale.
        _time.text = d.ToString("HH:mm", CultureInfo.InvariantCulture);

        UiFactory.SetActive(_pause, _game.Paused);
        UiFactory.SetActive(_realTime, !_game.Paused && _game.Speed == 0);
        // -1 while paused, otherwise the speed; speed 3 lights pips 0–2 and speed 0 lights none.
        int state = _game.Paused ? -1 : _game.Speed;
        if (state != _pipState)
        {
            _pipState = state;
            for (int i = 0; i < 5; i++)
                _pips[i].color = (state >= 1 && i + 1 <= state) ? UiTheme.Accent : UiTheme.LineBright;
        }

        UiFactory.SetActive(_diplomacy, _hud.CountryWindowOpen);
        UiFactory.SetActive(_army, _hud.ArmyWindowOpen);
        // Tabs below 2 belong to the court button, tab 2 to the intrigue button.
        UiFactory.SetActive(_court, _hud.CourtWindowOpen && _hud.CourtTab < 2);
        UiFactory.SetActive(_spy, _hud.CourtWindowOpen && _hud.CourtTab == 2);
        // F7/F8 act only when a keyboard exists and neither the pause nor the main menu is open.
        if (UiInput.Kb != null && MenuSystem.Instance != null && !MenuSystem.Instance.Open
            && !MenuSystem.Instance.MainOpen)
        {
            if (UiInput.Kb.f7Key.wasPressedThisFrame) _hud.ToggleCourtWindow(0);
            if (UiInput.Kb.f8Key.wasPressedThisFrame) _hud.ToggleCourtWindow(2);
        }
        UiFactory.SetActive(_strike, _hud.StrikePanelOpen);
        UiFactory.SetActive(_journal, NotificationsColumn.Instance != null && NotificationsColumn.Instance.LogOpen);
        var av = FindAirView();
        UiFactory.SetActive(_shield, av != null && av.OverlayVisible);
        // бейдж кнопки дипломатии — число предложений в лотке
        int tray = _hud.TrayProposals.Count;
        // The badge is redrawn only when the tray count changes.
        if (tray != _lastBadge) { _lastBadge = tray; UiFactory.SetBadge(_diplomacy, tray); }

        _alertLine.gameObject.SetActive(_hud.AlertVisible);
    }

    private AirView FindAirView()
    {
        // The lookup is cached; Unity's null check on a destroyed AirView triggers a new search.
        if (_airView == null) _airView = FindFirstObjectByType<AirView>();
        return _airView;
    }

    /// <summary>
    /// Zero counts as a gain: it shows "+0" plus the suffix in the Good colour.
    /// </summary>
    private static void SetDelta(TextMeshProUGUI t, double v, string suffix)
    {
        string s = Sign(v) + suffix;
        if (t.text != s) t.text = s;
        t.color = v >= 0 ? UiTheme.Good : UiTheme.Danger;
    }
}
