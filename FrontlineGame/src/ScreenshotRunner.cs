using System.Collections;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Core.Territory;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>Debug: captures the scripted series of screenshots with -frontline-shots &lt;dir&gt;.</summary>
    public sealed class ScreenshotRunner : MonoBehaviour
    {
        /// <summary>
        /// Scene references that the scenarios drive. Rebind refills all eight with
        /// FindFirstObjectByType after each scene change, so values set before a load or new game
        /// are replaced rather than kept.
        /// </summary>
        public MapView map;
        public CameraController cameraController;
        public GameController game;
        public UnitSelection selection;
        public BuildPlacement placement;
        public FogView fog;
        public GameHud hud;
        public TreatyOverlay treatyOverlay;

        /// <summary>
        /// Single report buffer. Every Line call and every warning, error, exception and assert
        /// captured by OnLog lands here, and Run writes it to shots.log only at the very end, so
        /// nothing reaches disk if the run stops early.
        /// </summary>
        StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Per-step durations of Simulation.Step in milliseconds, recorded by RunTicks while
        /// _warPhase is false. Steps taken in the manual Step loops of the air, aviation and 3D
        /// scenarios are not timed.
        /// </summary>
        List<double> _tickMs = new List<double>();
        // Tick samples of the war phase only.
        List<double> _warTickMs = new List<double>();
        /// <summary>
        /// One entry per RunTicks batch: the time game.AfterTicks took after up to 40 steps.
        /// </summary>
        List<double> _rebuildMs = new List<double>();
        /// <summary>
        /// Output directory from -frontline-shots. The PNGs, shots.log and the sounds subfolder are
        /// written under it.
        /// </summary>
        string _dir;
        /// <summary>
        /// Set by OnLog on any error, exception or assert, and turned into the process exit code at
        /// the end of Run.
        /// </summary>
        bool _failed;
        /// <summary>
        /// Decides which list RunTicks records step times into. WarScenario turns it on for its own
        /// duration, and AirScenario clears it again before its long run.
        /// </summary>
        bool _warPhase;
        /// <summary>
        /// Assigned the same value as _frontCenter at the end of WarScenario's advance. The treaty
        /// and army shots read this spelling, while the UI, dock and menu shots read the other, so
        /// both must be set together.
        /// </summary>
        Vector2 _frontCentre;
        Vector2 _frontCenter;
        // Keeps UI animations running for the shot of an animation frame; all other shots complete them first.
        bool _keepAnim;

        /// <summary>
        /// Returns the argument after the first exact match of name, or null. The loop stops one
        /// short of the end so args[i + 1] always exists; a flag given as the last argument, with
        /// no value, therefore yields null.
        /// </summary>
        static string ArgValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == name)
                    return args[i + 1];
            return null;
        }

        /// <summary>
        /// Without a non-empty -frontline-shots value the component disables itself and does
        /// nothing more. Otherwise it creates the output directory (no error if it already exists)
        /// and starts listening to the Unity log before any scenario runs.
        /// </summary>
        void Awake()
        {
            _dir = ArgValue("-frontline-shots");
            if (string.IsNullOrEmpty(_dir))
            {
                enabled = false;
                return;
            }
            Directory.CreateDirectory(_dir);
            Application.logMessageReceived += OnLog;
        }

        /// <summary>
        /// Undoes the subscription made in Awake; Rebind subscribes again after scene changes.
        /// </summary>
        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        /// <summary>
        /// Errors, exceptions and asserts mark the run as failed and are copied into the report,
        /// exceptions together with their stack trace. Warnings are recorded without affecting the
        /// exit code, and plain log messages are ignored.
        /// </summary>
        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
            {
                _failed = true;
                Line("[" + type + "] " + condition);
                if (type == LogType.Exception)
                    Line(stackTrace);
            }
            else if (type == LogType.Warning)
            {
                Line("[Warning] " + condition);
            }
        }

        void Line(string s)
        {
            _log.AppendLine(s);
        }

        /// <summary>
        /// Only a runner that finds no CoroutineHost starts Run. A runner created later while a
        /// host exists, for example in a reloaded scene, disables itself. Run is started on the
        /// host rather than on this component, and the fields it reads are refreshed by Rebind
        /// after each scene change.
        /// </summary>
        void Start()
        {
            if (CoroutineHost.Instance != null)
            {
                enabled = false;
                return;
            }
            if (enabled)
                CoroutineHost.Create().StartCoroutine(Run());
        }

        /// <summary>
        /// Formats with the invariant culture so the log always uses '.' as the decimal point,
        /// whatever the machine locale; e.g. F(3.14159) gives "3.14" and F(1500, "F0") gives
        /// "1500".
        /// </summary>
        static string F(double v, string fmt = "F2")
        {
            return v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// First logs the infrastructure lines for every country, then the economy of country 0
        /// only, whichever country the player controls. Stock indexes 0 and 2 are printed under the
        /// labels smallarms and tanks.
        /// </summary>
        void LogEconomy(string label)
        {
            LogInfra(label);
            CountryEconomy eco = game.Sim.Economy(new CountryId(0));
            Line("economy " + label + ": money " + F(eco.Money, "F1") + " manpower " + F(eco.Manpower, "F0") + " production/day " + F(eco.ProductionPerDay, "F0")
                + " (money/day " + F(eco.MoneyPerDay, "F1") + ", manpower/day " + F(eco.ManpowerPerDay, "F0") + ", queued " + eco.QueuedDivisions
                + ", smallarms stock " + F(eco.Stock[0], "F0") + ", tanks " + F(eco.Stock[2], "F0") + ")");
        }

        /// <summary>
        /// Finds each scene object again by type, because a scene load replaces them. Removing
        /// OnLog before adding it keeps the handler from being registered twice, whether or not
        /// OnDestroy already removed it.
        /// </summary>
        void Rebind()
        {
            map = FindFirstObjectByType<MapView>();
            cameraController = FindFirstObjectByType<CameraController>();
            game = FindFirstObjectByType<GameController>();
            selection = FindFirstObjectByType<UnitSelection>();
            placement = FindFirstObjectByType<BuildPlacement>();
            fog = FindFirstObjectByType<FogView>();
            hud = FindFirstObjectByType<GameHud>();
            treatyOverlay = FindFirstObjectByType<TreatyOverlay>();
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;
        }

        /// <summary>
        /// Waits for the load operation, then polls for up to 600 frames until a MapView reports
        /// IsBuilt and a GameController has a Simulation. If that never happens it still rebinds
        /// after the 600 frames and carries on. The 30 extra frames let the new scene draw before
        /// the next shot.
        /// </summary>
        IEnumerator WaitForScene(AsyncOperation op)
        {
            yield return op;
            for (int i = 0; i < 600; i++)
            {
                yield return null;
                MapView mapView = FindFirstObjectByType<MapView>();
                GameController controller = FindFirstObjectByType<GameController>();
                if (mapView != null && mapView.IsBuilt && controller != null && controller.Sim != null)
                    break;
            }
            Rebind();
            for (int i = 0; i < 30; i++)
                yield return null;
        }

        /// <summary>
        /// Menu and settings tour on the current game. It writes three saves so the save/load pages
        /// have rows, then captures the main menu mid-animation and settled, hover and UI-scale
        /// variants, the pause, confirm, save, load, delete and settings pages, and HUD extras. It
        /// ends by exiting to the main menu and starting a new game, rebinding after each scene
        /// change.
        /// </summary>
        IEnumerator MenuShots()
        {
            // The report records where saves go and the value of GameSettings.Scripted for this
            // run.
            Line("scripted run: saves in " + MenuSystem.SaveDir + ", settings in memory " + GameSettings.Scripted);
            Directory.CreateDirectory(MenuSystem.SaveDir);
            game.SaveGame(Path.Combine(MenuSystem.SaveDir, "demo-front.fls"));
            game.SaveGame(Path.Combine(MenuSystem.SaveDir, "autosave-1.fls"));
            // The third save name uses Cyrillic characters, so the save list also has a non-ASCII
            // file name to render.
            game.SaveGame(Path.Combine(MenuSystem.SaveDir, "ранний-старт.fls"));
            MenuSystem menu = MenuSystem.Instance;
            Vector2 center = map.Bounds.center;

            menu.ShowMain();
            // Slowing UiAnim to 0.15 and setting _keepAnim stops Shot from completing animations,
            // so after 8 frames the menu is caught part way in. Both are restored and all
            // animations completed before the settled shot.
            UiAnim.TimeScale = 0.15f;
            for (int i = 0; i < 8; i++) yield return null;
            _keepAnim = true;
            yield return Shot("m-main-menu-anim", center, 1030f);
            _keepAnim = false;
            UiAnim.TimeScale = 1f;
            UiAnim.CompleteAll();
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("m-main-menu", center, 1030f);

            // The first main-menu button is forced into hover for one shot and released right
            // after.
            menu.MenuButtons[0].Fx.SetHover(true);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("m-main-menu-hover", center, 1030f);
            menu.MenuButtons[0].Fx.SetHover(false);

            // The "ui" setting is switched to 80 and then 140 for two variants and reset to 100.
            // The four-frame waits give the layout time to apply the new value before capture.
            GameSettings.Set("ui", 80);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("m-main-menu-s80", center, 1030f);
            GameSettings.Set("ui", 140);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("m-main-menu-s140", center, 1030f);
            GameSettings.Set("ui", 100);

            menu.SelectCountry(2);
            // Waits here use Time.unscaledTime, which does not depend on Time.timeScale, to give
            // page transitions a fixed real-time span: 1.2 s here and mostly 0.4 s below.
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.2f) yield return null;
            yield return Shot("m-new-game", cameraController.Center, cameraController.ViewHeightKm);

            menu.ShowPause();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-pause-menu", center, 1030f);

            menu.AskExitToMenu();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-confirm-exit", center, 1030f);
            // Cancel dismisses the exit confirmation, and the following 0.3 s passes before the
            // save page opens.
            ConfirmDialog.Cancel();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.3f) yield return null;

            // The boolean picks the save (true) or load (false) variant of the page, as the shot
            // names after each call show.
            menu.ShowSaveLoad("pause", true);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            // HoverFirstSaveRow gives the first row a hover state for the save shot.
            menu.HoverFirstSaveRow();
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("m-save", center, 1030f);

            menu.ShowSaveLoad("pause", false);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-load", center, 1030f);

            // Opens the delete confirmation for the newest save for its shot; it is cancelled
            // right afterwards.
            menu.ShotAskDeleteNewest();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-confirm-delete", center, 1030f);
            ConfirmDialog.Cancel();

            // Points the save directory at an empty folder under the temporary cache to capture
            // the empty-list state, then sets the override back to null.
            string emptyDir = Path.Combine(Application.temporaryCachePath, "empty-saves");
            Directory.CreateDirectory(emptyDir);
            MenuSystem.SaveDirOverride = emptyDir;
            menu.ShowSaveLoad("pause", true);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-save-empty", center, 1030f);
            MenuSystem.SaveDirOverride = null;

            // Tabs 0 to 3 map to these four shot names in order. Tab 2 is then reopened with "ui"
            // at 140 for the scaled settings shot.
            string[] tabNames = { "m-settings-screen", "m-settings-graphics", "m-settings-ui", "m-settings-game" };
            for (int tab = 0; tab < 4; tab++)
            {
                menu.ShowSettings("pause", tab);
                t0 = Time.unscaledTime;
                while (Time.unscaledTime - t0 < 0.4f) yield return null;
                yield return Shot(tabNames[tab], center, 1030f);
            }
            menu.ShowSettings("pause", 2);
            GameSettings.Set("ui", 140);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("m-settings-s140", center, 1030f);
            GameSettings.Set("ui", 100);

            // After the menu closes, one frame is allowed before the time-controls and top-bar
            // shots, which are both taken from the same view.
            menu.Close();
            yield return null;
            yield return Shot("m-time-controls", center, 1030f);
            yield return Shot("ui-a-topbar", center, 1030f);

            // Puts the tooltip cursor at 15 % of the screen width and 40 px below the top edge,
            // forces the money tooltip open and waits 6 frames. After the shot the override is set
            // to (-1, -1).
            Tooltip.OverrideCursor = new Vector2(Screen.width * 0.15f, Screen.height - 40f);
            TopBar.Instance.MoneyTip.ForceShow();
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-c-tooltip", center, 1030f);
            Tooltip.OverrideCursor = new Vector2(-1f, -1f);

            menu.ShowMain();
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-h-main-menu", center, 1030f);
            menu.Close();

            // Scaled HUD shots over the front at 400 km use _frontCenter, which WarScenario set
            // earlier in the run.
            GameSettings.Set("ui", 125);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-j-scale-125", _frontCenter, 400f);
            GameSettings.Set("ui", 80);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-m-scale-80", _frontCenter, 400f);
            GameSettings.Set("ui", 100);

            // The exit to the main menu goes through the real confirm path. The 2 s wait plus up
            // to 600 polled frames mirrors WaitForScene, and Rebind then points the fields at the
            // menu scene's map and controller.
            menu.ShowPause();
            menu.AskExitToMenu();
            for (int i = 0; i < 4; i++) yield return null;
            ConfirmDialog.Confirm();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 2f) yield return null;
            for (int i = 0; i < 600; i++)
            {
                yield return null;
                MapView mapView = FindFirstObjectByType<MapView>();
                GameController controller = FindFirstObjectByType<GameController>();
                if (mapView != null && mapView.IsBuilt && controller != null && controller.Sim != null)
                    break;
            }
            Rebind();
            for (int i = 0; i < 40; i++) yield return null;
            // The report records whether the main menu is open after the exit.
            Line("exit to menu: main open " + menu.MainOpen);
            yield return Shot("m-exit-to-menu", map.Bounds.center, 1030f);

            // Starts a new game from the menu. The report line expects both MainOpen and Open to
            // be False once the game scene is up.
            menu.ShowNewGame();
            for (int i = 0; i < 4; i++) yield return null;
            menu.StartNewGame();
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 2f) yield return null;
            for (int i = 0; i < 600; i++)
            {
                yield return null;
                MapView mapView = FindFirstObjectByType<MapView>();
                GameController controller = FindFirstObjectByType<GameController>();
                if (mapView != null && mapView.IsBuilt && controller != null && controller.Sim != null)
                    break;
            }
            Rebind();
            for (int i = 0; i < 40; i++) yield return null;
            Line("new game from menu: main open " + menu.MainOpen + " page open " + menu.Open + " (both must be False)");
            yield return Shot("m-new-game-started", map.Bounds.center, 1030f);
        }

        /// <summary>
        /// Like WaitForScene but without an AsyncOperation. It first waits 2 s of unscaled time,
        /// then polls up to 1200 frames for a built map and a simulation. It rebinds whether or not
        /// they appeared and gives 40 frames to settle.
        /// </summary>
        IEnumerator WaitForWorld()
        {
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 2f)
                yield return null;
            for (int i = 0; i < 1200; i++)
            {
                yield return null;
                MapView mapView = FindFirstObjectByType<MapView>();
                GameController controller = FindFirstObjectByType<GameController>();
                if (mapView != null && mapView.IsBuilt && controller != null && controller.Sim != null)
                    break;
            }
            Rebind();
            for (int i = 0; i < 40; i++)
                yield return null;
        }

        /// <summary>
        /// Picks random points inside the map bounds, up to 40000 tries, and accepts the first land
        /// point of the wanted terrain whose eight neighbours at 45° steps are also land of that
        /// terrain. The neighbours lie 600000 units away, which is 6 km at the 100000 units per km
        /// used by FindSpot. The generator seed is 4242 plus the terrain value, so each terrain
        /// type draws its own sequence. On success the point is returned in Unity coordinates;
        /// otherwise at is default and the result is false.
        /// </summary>
        bool FindTerrain(TerrainType type, out Vector2 at)
        {
            WorldMap worldMap = map.World.Map;
            DeterministicRandom rng = new DeterministicRandom(4242ul + (ulong)type);
            for (int attempt = 0; attempt < 40000; attempt++)
            {
                Point64 p = new Point64(rng.Range(worldMap.Bounds.left, worldMap.Bounds.right), rng.Range(worldMap.Bounds.top, worldMap.Bounds.bottom));
                if (!worldMap.IsLand(p) || worldMap.TerrainAt(p) != type)
                    continue;
                bool open = true;
                for (int dir = 0; dir < 8 && open; dir++)
                {
                    double angle = dir * Math.PI / 4d;
                    // E.g. dir 2 gives angle π/2, so q = (p.X, p.Y + 600000); the long casts
                    // truncate toward zero.
                    Point64 q = new Point64(p.X + (long)(Math.Cos(angle) * 600000d), p.Y + (long)(Math.Sin(angle) * 600000d));
                    if (!worldMap.IsLand(q) || worldMap.TerrainAt(q) != type)
                        open = false;
                }
                if (open)
                {
                    at = MapCoords.ToUnity(p);
                    return true;
                }
            }
            at = default;
            return false;
        }

        /// <summary>
        /// Court windows first, then a freshly generated world. On the current game it funds spying
        /// on the other of countries 0 and 1, runs 16 days, opens the court window tabs and checks
        /// that 3 days pass without a court rebuild. It then leaves to the menu, creates a new
        /// world from fixed choices, starts a game with country index 3 and a named ruler, and
        /// photographs the map, the capital, biomes, a lake and a port city.
        /// </summary>
        IEnumerator CourtAndRichWorldShots()
        {
            MenuSystem menu = MenuSystem.Instance;
            Simulation s = game.Sim;
            CountryId me = new CountryId(game.PlayerCountry);
            // other is country 1 when the player is 0 and country 0 otherwise, so it never equals
            // me.
            CountryId other = new CountryId(me.Value == 0 ? 1 : 0);
            Line("realms: " + s.HasRealms + ", ruler " + RealmText.RulerLine(s, me) + ", government " + s.RealmOf(me).Government
                + ", court " + s.RealmOf(me).Court.Count + ", heir " + s.HeirOf(me));
            s.SetSpyFunding(me, other, 2);
            s.Economy(me).Money += 400d;
            // 3840 ticks is 16 days at 240 ticks per day; Run advances 5 days with 1200 ticks.
            yield return RunTicks(3840);

            hud.OpenCourtWindow(0, default);
            for (int i = 0; i < 10; i++) yield return null;
            UiAnim.CompleteAll();
            yield return Shot("court-a-ruler", map.Bounds.center, 1030f);
            // The rebuild counter is sampled after the first shot. After 720 ticks (3 days) plus
            // 1.2 s of frames it must be unchanged, as the report line states.
            int rebuilds = hud.CourtRebuilds;
            yield return RunTicks(720);
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.2f) yield return null;
            Line("regression: court window rebuilds in 3 days " + (hud.CourtRebuilds - rebuilds) + " (must be 0)");

            hud.OpenCourtWindow(1, other);
            for (int i = 0; i < 10; i++) yield return null;
            yield return Shot("court-b-diplomacy", map.Bounds.center, 1030f);
            // SendGift runs while the string is being built, and its result is only logged;
            // StartScheme below works the same way.
            Line("gift " + s.SendGift(me, other, 1) + ", guarantee " + s.CanGuarantee(me, other) + ", trade agreement would accept "
                + s.WouldAccept(ProposalKind.TradeAgreement, me, other) + ", relation " + F(s.Diplomacy.Relation(me, other), "F0"));

            hud.OpenCourtWindow(2, other);
            for (int i = 0; i < 10; i++) yield return null;
            yield return Shot("court-c-intrigue", map.Bounds.center, 1030f);
            Line("network " + F(s.NetworkLevel(me, other), "F1") + ", start scheme " + s.StartScheme(me, other, SchemeKind.Sabotage)
                + ", upkeep " + F(s.Economy(me).IntrigueUpkeep, "F2"));
            for (int i = 0; i < 40; i++) yield return null;
            yield return Shot("court-d-intrigue-active", map.Bounds.center, 1030f);
            hud.CloseCourtWindow();

            hud.OpenCountryWindow(other);
            for (int i = 0; i < 10; i++) yield return null;
            yield return Shot("court-e-country-window", map.Bounds.center, 1030f);
            hud.CloseCountryWindow();

            // Leaves for the menu scene. ChooseWorld receives fixed arguments, and
            // ShowNewGameStep(0) opens the first step of the new-game page for its shot.
            menu.ExitToMenu();
            yield return WaitForWorld();
            menu.ChooseWorld(2, 6, 1, 0, 2, 1, "3");
            menu.ShowNewGameStep(0);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.8f) yield return null;
            yield return Shot("new-a-world-step", cameraController.Center, cameraController.ViewHeightKm);

            // The stopwatch spans world creation and the scene wait; the generation time itself
            // comes from map.WorldGenMs.
            Stopwatch sw = Stopwatch.StartNew();
            menu.CreateChosenWorld();
            yield return WaitForWorld();
            // Every Land entry after the first is counted as a lake, in line with Land[1] being
            // used as the lake spot below.
            Line("rich world: " + map.World.Countries.Count + " countries, " + map.World.Cities.Count + " cities, lakes " + (map.World.Map.Land.Count - 1)
                + ", zones " + map.World.Map.Terrain.Count + ", generation ms " + F(map.WorldGenMs, "F0") + ", scene ready in s " + F(sw.Elapsed.TotalSeconds, "F1")
                + ", failed polygons " + map.FailedPolygons + ", new game page open " + menu.Open);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.5f) yield return null;
            yield return Shot("new-b-country-step", cameraController.Center, cameraController.ViewHeightKm);

            menu.SelectCountry(3);
            menu.ChooseRuler("Северная держава", "Владислав", "Тёмный", 0);
            menu.ShowNewGameStep(1);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 1.2f) yield return null;
            yield return Shot("new-c-country-filled", cameraController.Center, cameraController.ViewHeightKm);

            menu.StartNewGame();
            yield return WaitForWorld();
            s = game.Sim;
            me = new CountryId(game.PlayerCountry);
            Line("rich game: player " + game.PlayerCountry + " " + s.World.Countries[me.Value].Name + ", " + RealmText.RulerLine(s, me) + ", "
                + s.RealmOf(me).Government + ", money " + F(s.Economy(me).Money, "F0") + ", units " + s.Units.Count + ", buildings " + s.Buildings.Count
                + ", menu open " + menu.MainOpen + "/" + menu.Open);
            // 2.06 × FitSize equals the 2 × 1.03 whole-map height used in Run.
            yield return Shot("rich-a-map", map.Bounds.center, cameraController.FitSize * 2.06f);

            Stopwatch tick = Stopwatch.StartNew();
            // 480 ticks is two days; the real time taken and the new tick are logged.
            yield return RunTicks(480);
            Line("rich game: 2 days in " + F(tick.Elapsed.TotalSeconds, "F1") + " s, tick " + s.Tick);

            City capital = s.GetCity(s.World.Countries[me.Value].Capital);
            yield return Shot("rich-b-capital-300km", MapCoords.ToUnity(capital.Position), 300f);

            // A biome with no open spot is logged and skipped. 3D shots are taken only when a
            // View3D exists.
            TerrainType[] biomes = { TerrainType.Forest, TerrainType.Tundra, TerrainType.Steppe, TerrainType.Marsh, TerrainType.Desert };
            foreach (TerrainType biome in biomes)
            {
                Vector2 at;
                if (!FindTerrain(biome, out at))
                {
                    Line("biome " + biome + ": no open spot found");
                    continue;
                }
                yield return Shot("rich-c-" + biome.ToString().ToLowerInvariant() + "-120km", at, 120f);
                if (View3D.Instance != null)
                    yield return Shot3D("rich-d-" + biome.ToString().ToLowerInvariant() + "-3d", at, 5f, 20f, 10);
            }

            // Land[1][0] is the first point of the second land polygon; with only one entry the
            // lake shots are skipped.
            if (map.World.Map.Land.Count > 1)
            {
                Vector2 lake = MapCoords.ToUnity(map.World.Map.Land[1][0]);
                yield return Shot("rich-e-lake-90km", lake, 90f);
                if (View3D.Instance != null)
                    yield return Shot3D("rich-f-lake-3d", lake, 6f, 30f, 10);
            }

            // The first city of kind Port is selected for the panel shot; with none there is no
            // port shot.
            City port = null;
            foreach (City c in s.World.Cities)
            {
                if (c.Kind == CityKind.Port)
                {
                    port = c;
                    break;
                }
            }
            if (port != null)
            {
                selection.SelectCity(port);
                for (int i = 0; i < 8; i++) yield return null;
                yield return Shot("rich-g-port-city", MapCoords.ToUnity(port.Position), 60f);
            }
        }

        /// <summary>
        /// HUD shots during the war: notifications, the log window, a unit selection at three UI
        /// scales, building, city and country panels, a multi-selection, help and an alliance
        /// proposal card. It relies on the front centre from WarScenario and, if present, on the
        /// front-tank unit spawned in ThreeDScenario.
        /// </summary>
        IEnumerator UiShotsInWar()
        {
            // Re-stamps the newest six events (fewer if the log is shorter) with the current time,
            // so they appear as just created when the notification column is shot.
            List<GameEvent> events = game.EventLog;
            for (int e = Mathf.Max(0, events.Count - 6); e < events.Count; e++)
                events[e].Born = Time.unscaledTime;
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-k-notifications", _frontCenter, 400f);

            NotificationsColumn.Instance.ToggleLog();
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-g-log-window", _frontCenter, 400f);
            NotificationsColumn.Instance.ToggleLog();

            Simulation sim = game.Sim;
            Unit tank = null;
            List<Unit> mine = new List<Unit>();
            // The tank is matched by name regardless of owner or state. mine collects only the
            // player's live units and is reused for the multi-selection.
            foreach (Unit u in sim.Units)
            {
                if (u.Name == "front-tank")
                    tank = u;
                if (u.Owner.Value == game.PlayerCountry && !u.Destroyed)
                    mine.Add(u);
            }
            // Falls back to the first live player unit when no front-tank exists.
            if (tank == null && mine.Count > 0)
                tank = mine[0];
            selection.SelectOnly(tank);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-a-overview", _frontCenter, 400f);

            // The same view is shot with "ui" at 80 and 125, then set back to 100 with six frames
            // to relayout before the panel shots.
            GameSettings.Set("ui", 80);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-a-overview-s80", _frontCenter, 400f);
            GameSettings.Set("ui", 125);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-a-overview-s125", _frontCenter, 400f);
            GameSettings.Set("ui", 100);
            for (int i = 0; i < 6; i++) yield return null;

            // First live power plant of the player; the building panel shot is skipped if there is
            // none.
            Building plant = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner.Value == game.PlayerCountry && b.Type == BuildingType.PowerPlant && !b.Destroyed)
                {
                    plant = b;
                    break;
                }
            }
            if (plant != null)
            {
                selection.SelectBuilding(plant);
                for (int i = 0; i < 6; i++) yield return null;
                yield return Shot("ui-d-building-panel", MapCoords.ToUnity(plant.Position), 120f);
            }

            City capital = sim.GetCity(sim.World.Countries[game.PlayerCountry].Capital);
            selection.SelectCity(capital);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-e-city-panel", MapCoords.ToUnity(capital.Position), 120f);

            selection.Clear();
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-f-country-list", _frontCenter, 400f);

            // Selects at most six of the player's units; e.g. with four units GetRange(0, 4) takes
            // all of them.
            selection.SelectMany(mine.GetRange(0, Mathf.Min(6, mine.Count)));
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-n-multi-select", _frontCenter, 400f);
            selection.Clear();

            Panels.ToggleHelp();
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-i-help", _frontCenter, 400f);
            Panels.ToggleHelp();

            // Country 3 proposes an alliance to the player, and PumpEvents is called before the
            // card shot. UiWindowShots later accepts this proposal.
            sim.ProposeAlliance(new CountryId(3), new CountryId(game.PlayerCountry), false);
            game.PumpEvents();
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-o-proposal-card", _frontCenter, 400f);
        }

        /// <summary>
        /// Window tour in the current war game: diplomacy windows for countries 2 and 1, hover and
        /// opening-animation frames, and the treaty editor with clauses, evaluation and a coalition
        /// variant. It goes on to the army, aviation, budget, trade and strike panels, the pause
        /// pages, and building, city and bridge panels. Several steps change game state along the
        /// way: an alliance is accepted, an ally declares war, a division is queued, and a loan is
        /// taken and repaid.
        /// </summary>
        IEnumerator UiWindowShots()
        {
            Simulation sim = game.Sim;
            selection.Clear();
            CountryId other = new CountryId(2);
            hud.OpenCountryWindow(other);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-p-diplomacy", _frontCenter, 400f);

            // The last UiInteractive found under the windows canvas gets a forced hover for one
            // shot; with none the hover shot is skipped.
            UiInteractive[] interactives = hud.WindowsCanvas.GetComponentsInChildren<UiInteractive>();
            if (interactives.Length != 0)
            {
                interactives[interactives.Length - 1].SetForceHover(true);
                yield return Shot("ui-c2-hover", _frontCenter, 400f);
                interactives[interactives.Length - 1].SetForceHover(false);
            }
            // Closing the window and completing its animations leaves it fully shut, so the reopen
            // plays its opening animation from the start. Shot captures it part way through, 0.07
            // s in, because _keepAnim is set.
            hud.CloseCountryWindow();
            UiAnim.CompleteAll();

            hud.OpenCountryWindow(other);
            float openStart = Time.unscaledTime;
            while (Time.unscaledTime - openStart < 0.07f) yield return null;
            _keepAnim = true;
            yield return Shot("ui-anim-window-open", _frontCenter, 400f);
            _keepAnim = false;
            UiAnim.CompleteAll();

            hud.OpenCountryWindow(new CountryId(1));
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-p2-diplomacy-peace", _frontCenter, 400f);

            GameSettings.Set("ui", 125);
            hud.OpenCountryWindow(other);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-p3-diplomacy-s125", _frontCenter, 400f);
            GameSettings.Set("ui", 100);

            // The treaty editor is opened from an open country window after four frames, with null
            // as its second argument.
            hud.OpenCountryWindow(other);
            for (int i = 0; i < 4; i++) yield return null;
            hud.OpenTreatyEditor(other, null);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-q-treaty-editor", _frontCenter, 400f);

            // Clauses are filled only when the draft has districts: a DMZ on side B, 100 in
            // reparations paid by B, and B limited to 4 divisions. District 0 is then selected and
            // the editor refreshed.
            if (hud.EditorTreaty != null && hud.EditorTreaty.Districts.Count > 0)
            {
                hud.EditorTreaty.DmzOnB = true;
                hud.EditorTreaty.ReparationsPayer = hud.EditorTreaty.B;
                hud.EditorTreaty.ReparationsTotal = 100d;
                hud.EditorTreaty.ArmyLimited = hud.EditorTreaty.B;
                hud.EditorTreaty.ArmyLimitDivisions = 4;
                hud.SelectDistrict(0);
                hud.RefreshEditor(true);
                for (int i = 0; i < 6; i++) yield return null;
                yield return Shot("ui-q3-treaty-clauses", _frontCenter, 400f);
            }

            // Asks for the counterpart's evaluation; the report prints False when no evaluation
            // exists.
            hud.EditorAskTerms();
            for (int i = 0; i < 6; i++) yield return null;
            Line("treaty ask terms: accepts " + (hud.EditorEvaluation != null && hud.EditorEvaluation.Accepts));
            yield return Shot("ui-q2-treaty-evaluation-accept", _frontCenter, 400f);

            GameSettings.Set("ui", 125);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-treaty-s125", _frontCenter, 400f);
            GameSettings.Set("ui", 140);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-treaty-s140", _frontCenter, 400f);
            GameSettings.Set("ui", 100);
            for (int i = 0; i < 4; i++) yield return null;
            // The editor is closed with true after the scale shots, as elsewhere after a treaty
            // shot.
            hud.CloseTreatyEditor(true);
            for (int i = 0; i < 4; i++) yield return null;

            CountryId me = new CountryId(game.PlayerCountry);
            // Accepts every alliance proposal addressed to the player, including the one from
            // UiShotsInWar. The loop runs over a copy, so answering a proposal cannot disturb the
            // enumeration of sim.Proposals.
            foreach (Proposal p in new List<Proposal>(sim.Proposals))
                if (p.Kind == ProposalKind.Alliance && p.To == me)
                    sim.AnswerProposal(p.Id, true);

            // If the alliance with country 3 now holds, 3 declares war on country 2, which puts an
            // ally at war with 2 before the editor is reopened with coalition on. The sides,
            // districts and first refusing ally are then logged.
            CountryId ally = new CountryId(3);
            if (sim.Diplomacy.Allied(me, ally))
            {
                sim.DeclareWar(ally, other, false);
                game.PumpEvents();
                hud.OpenTreatyEditor(other, null);
                hud.EditorSetCoalition(true);
                for (int i = 0; i < 8; i++) yield return null;
                Line("coalition: allies with us " + hud.EditorTreaty.AlliesA.Count + ", with them " + hud.EditorTreaty.AlliesB.Count
                    + ", districts " + hud.EditorTreaty.Districts.Count + ", refusing ally " + sim.FirstRefusingAlly(hud.EditorTreaty).Value);
                yield return Shot("ui-q4-treaty-coalition", _frontCenter, 400f);
                hud.CloseTreatyEditor(true);
                for (int i = 0; i < 4; i++) yield return null;
            }

            // Army window tabs 0 to 3 are shot as templates, stock, training and aviation, as the
            // shot names show. ChangeDraftBattalion is called with (2, 1) and (3, 1) for the edit
            // shot.
            hud.OpenArmyWindow(0);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-r-army-templates", _frontCenter, 400f);
            hud.ChangeDraftBattalion(2, 1);
            hud.ChangeDraftBattalion(3, 1);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-r2-army-templates-edit", _frontCenter, 400f);

            hud.SelectTemplate(sim.Templates(me)[0].Id);
            hud.OpenArmyWindow(1);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-s-army-stock", _frontCenter, 400f);

            // A division of the first template is queued so the training tab has an entry, and the
            // queue result is logged.
            Line("ui shots: queue division for the training tab: " + sim.QueueDivision(me, sim.Templates(me)[0].Id));
            hud.OpenArmyWindow(2);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-r3-army-training", _frontCenter, 400f);

            hud.OpenArmyWindow(3);
            // Selects the player's first air wing, if any, for the aviation tab.
            foreach (AirWing wing in sim.AirWings)
            {
                if (wing.Owner == me)
                {
                    hud.SelectWing(wing.Id);
                    break;
                }
            }
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-t-aviation", _frontCenter, 400f);

            GameSettings.Set("ui", 140);
            hud.OpenArmyWindow(0);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-army-s140", _frontCenter, 400f);
            GameSettings.Set("ui", 100);
            for (int i = 0; i < 4; i++) yield return null;
            hud.CloseArmyWindow();

            // The loan is taken only for the budget shot and repaid with the same amount right
            // after it.
            sim.TakeLoan(me, 50d);
            hud.ToggleBudgetWindow();
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-budget", _frontCenter, 400f);
            sim.RepayLoan(me, 50d);
            hud.CloseBudgetWindow();
            for (int i = 0; i < 4; i++) yield return null;

            hud.ToggleTradeWindow();
            // For each other country, logs CanTrade for one unit of fuel in both directions
            // (labelled buy and sell) and that country's money.
            for (int c = 0; c < sim.World.Countries.Count; c++)
            {
                CountryId them = new CountryId(c);
                if (them != me)
                    Line("trade with " + c + ": buy " + sim.CanTrade(me, them, TradeGood.Fuel, 1) + ", sell " + sim.CanTrade(them, me, TradeGood.Fuel, 1)
                        + ", their money " + F(sim.Economy(them).Money, "F0"));
            }
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-trade", _frontCenter, 400f);
            hud.CloseTradeWindow();
            for (int i = 0; i < 4; i++) yield return null;

            // Strike panel sequence: open the panel, enter target picking with a flashed hint,
            // then set a cruise target with count 6 on the first intact building of any country at
            // war with the player. If no such building exists, the target shot is taken without a
            // target being set.
            hud.ToggleStrikePanel();
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-u-strike-panel", _frontCenter, 400f);
            hud.BeginStrikePick();
            game.Flash("Щёлкните по цели врага");
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-u2-strike-picking", _frontCenter, 400f);
            foreach (Building b in sim.Buildings)
            {
                if (!b.Destroyed && sim.Diplomacy.AtWar(me, b.Owner))
                {
                    hud.SetStrikeTarget(new StrikeTarget(StrikeTargetKind.Building, b.Id.Value), StrikeWeapon.Cruise, 6);
                    break;
                }
            }
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-u3-strike-target", _frontCenter, 400f);
            hud.CloseStrikePanel();

            // The pause-menu settings tab 0 and the save/load page are shot over the running game;
            // Close then dismisses the menu.
            MenuSystem.Instance.ShowSettings("pause", 0);
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-v-settings", _frontCenter, 400f);
            MenuSystem.Instance.ShowSaveLoad("pause");
            for (int i = 0; i < 4; i++) yield return null;
            yield return Shot("ui-w-save-load", _frontCenter, 400f);
            MenuSystem.Instance.Close();

            // First live SamLong building of the player; its panel shot is skipped when there is
            // none.
            Building sam = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner.Value == game.PlayerCountry && b.Type == BuildingType.SamLong && !b.Destroyed)
                {
                    sam = b;
                    break;
                }
            }
            if (sam != null)
            {
                selection.SelectBuilding(sam);
                for (int i = 0; i < 6; i++) yield return null;
                yield return Shot("ui-x-building-panel", MapCoords.ToUnity(sam.Position), 120f);
            }

            City city = sim.GetCity(sim.World.Countries[game.PlayerCountry].Capital);
            selection.SelectCity(city);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-y-city-panel", MapCoords.ToUnity(city.Position), 120f);

            // The map's first bridge is selected for its panel and reused as the centre of the
            // help overlay shot below.
            if (sim.World.Map.Bridges.Count > 0)
            {
                Bridge bridge = sim.World.Map.Bridges[0];
                selection.SelectBridge(bridge);
                for (int i = 0; i < 6; i++) yield return null;
                yield return Shot("ui-z-bridge-panel", MapCoords.ToUnity(bridge.Position), 120f);
            }
            selection.Clear();

            if (sim.World.Map.Bridges.Count > 0)
            {
                Panels.ToggleHelp();
                for (int i = 0; i < 4; i++) yield return null;
                yield return Shot("ui-halo-proof", MapCoords.ToUnity(sim.World.Map.Bridges[0].Position), 120f);
                Panels.ToggleHelp();
                for (int i = 0; i < 4; i++) yield return null;
            }
        }

        /// <summary>
        /// Checks HUD behaviour rather than appearance: a drag box and unit hover drawn together
        /// with the top bar, 3D counters disappearing after zooming back out, and no rebuilds of
        /// the country window or unit panel over 3 game days. Returns at once when the player has
        /// no unit.
        /// </summary>
        IEnumerator UiRegression()
        {
            Simulation sim = game.Sim;
            CountryId me = new CountryId(game.PlayerCountry);
            selection.Clear();
            hud.CloseCountryWindow();
            UnitView unitView = FindFirstObjectByType<UnitView>();
            // Takes the player's first unit in list order, destroyed or not.
            Unit mine = null;
            foreach (Unit u in sim.Units)
            {
                if (u.Owner == me)
                {
                    mine = u;
                    break;
                }
            }
            if (mine == null)
                yield break;

            Vector2 unitPos = MapCoords.ToUnity(mine.Position);
            // The camera is moved and given four frames before WorldToScreen, so the hover cursor
            // lands on the unit in the same view that Shot captures with this centre and height.
            cameraController.SetView(unitPos, 200f);
            for (int i = 0; i < 4; i++) yield return null;
            Vector3 unitScreen = cameraController.WorldToScreen(MapCoords.ToUnity3(mine.Position));
            // Box corners are whole pixels from 25 %/30 % to 45 %/60 % of the screen; e.g. at
            // 1920×1080 the box spans 480,324 to 864,648.
            Vector2 boxFrom = new Vector2(Mathf.Round(Screen.width * 0.25f), Mathf.Round(Screen.height * 0.3f));
            Vector2 boxTo = new Vector2(Mathf.Round(Screen.width * 0.45f), Mathf.Round(Screen.height * 0.6f));
            selection.PreviewBox(boxFrom, boxTo);
            unitView.HoverPreview = mine;
            unitView.HoverPreviewCursor = unitScreen;
            Line("regression: screen " + Screen.width + "x" + Screen.height + " box " + boxFrom.x + "," + boxFrom.y + " .. " + boxTo.x + "," + boxTo.y
                + " hover unit at " + F(unitScreen.x, "F0") + "," + F(unitScreen.y, "F0") + " topbar_px " + F(UiScale.TopBar * UiScale.Current, "F1"));
            yield return Shot("reg-a-box-hover-topbar", unitPos, 200f);
            // Passing null as the start ends the box preview; the hover preview is cleared as
            // well.
            selection.PreviewBox(null, boxTo);
            unitView.HoverPreview = null;

            View3D v3 = View3D.Instance;
            // Runs only with a View3D present and 3D enabled. Counters shown at 3 km after 40
            // frames must be above 0, and at 400 km after 6 frames they must be 0.
            if (v3 != null && GameSettings.Enabled3D)
            {
                cameraController.SetView(unitPos, 3f);
                for (int i = 0; i < 40; i++) yield return null;
                int countersNear = v3.CountersShown;
                cameraController.SetView(unitPos, 400f);
                for (int i = 0; i < 6; i++) yield return null;
                Line("regression: 3d counters near " + countersNear + " (must be > 0), back on the 2D map " + v3.CountersShown + " (must be 0)");
                yield return Shot("reg-b-after-3d-zoom-out", unitPos, 400f);
            }

            // Finds the first country at war with the player. An id found by the loop is always >=
            // 0, so the rebuild check runs only when one was found.
            CountryId enemy = CountryId.None;
            for (int c = 0; c < sim.World.Countries.Count; c++)
            {
                if (c != me.Value && sim.Diplomacy.AtWar(me, new CountryId(c)))
                {
                    enemy = new CountryId(c);
                    break;
                }
            }
            if (enemy.Value >= 0)
            {
                hud.OpenCountryWindow(enemy);
                selection.SelectOnly(mine);
                for (int i = 0; i < 6; i++) yield return null;
                Panels panels = Panels.Instance;
                // Both rebuild counters are sampled after the window and selection settle. 720
                // ticks (3 days) and 1.2 s of frames later, both differences must be 0.
                int countryRebuilds = hud.CountryWindowRebuilds;
                int selectionRebuilds = panels.SelectionRebuilds;
                long tick0 = sim.Tick;
                yield return RunTicks(720);
                float t0 = Time.unscaledTime;
                while (Time.unscaledTime - t0 < 1.2f) yield return null;
                Line("regression: after " + (sim.Tick - tick0) + " ticks country window rebuilds " + (hud.CountryWindowRebuilds - countryRebuilds)
                    + ", unit panel rebuilds " + (panels.SelectionRebuilds - selectionRebuilds) + " (both must be 0)");
                yield return Shot("reg-c-windows-after-3-days", _frontCenter, 400f);
                hud.CloseCountryWindow();
                selection.Clear();
            }
        }

        /// <summary>
        /// Construction dock shots: expanded tabs, a factory flyout with normal and very low money,
        /// placement mode, the collapsed dock and three UI scales. A SamShort is then placed near
        /// the capital for marker shots, followed by the thumbnail sheet and the bake comparison.
        /// </summary>
        IEnumerator DockShots()
        {
            Simulation sim = game.Sim;
            selection.Clear();
            placement.Cancel();
            hud.CloseCountryWindow();
            ConstructionDock dock = Panels.Instance.Dock;
            CountryId me = new CountryId(game.PlayerCountry);
            dock.Preview(null);
            dock.SetCollapsed(false, true);
            dock.SelectTab(0, false);
            // Twenty frames pass before the first dock shot. The report logs BuildingThumbs.Ready
            // and its render path.
            for (int i = 0; i < 20; i++) yield return null;
            Line("thumbs: baked " + BuildingThumbs.Ready + " path " + BuildingThumbs.RenderPath);
            yield return Shot("ui-b-dock", _frontCenter, 400f);

            dock.SelectTab(2, false);
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("ui-b-dock-air", _frontCenter, 400f);

            dock.SelectTab(0, false);
            dock.Preview(BuildingType.Factory);
            for (int i = 0; i < 12; i++) yield return null;
            yield return Shot("ui-b-dock-flyout", _frontCenter, 400f);

            // Money is dropped to 20 for the poor-flyout shot and restored to the saved value
            // afterwards. The 0.5 s waits give the HUD time between each change and the next shot.
            CountryEconomy eco = sim.Economy(me);
            double savedMoney = eco.Money;
            eco.Money = 20d;
            float t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.5f) yield return null;
            dock.Preview(BuildingType.Factory);
            for (int i = 0; i < 12; i++) yield return null;
            yield return Shot("ui-b-dock-flyout-poor", _frontCenter, 400f);
            dock.Preview(null);
            eco.Money = savedMoney;
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.5f) yield return null;

            // Placement mode for a factory is entered for one shot and cancelled after it.
            placement.Begin(BuildingType.Factory);
            for (int i = 0; i < 10; i++) yield return null;
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.5f) yield return null;
            yield return Shot("ui-b-dock-selected", _frontCenter, 400f);
            placement.Cancel();

            dock.SetCollapsed(true, false);
            t0 = Time.unscaledTime;
            while (Time.unscaledTime - t0 < 0.4f) yield return null;
            yield return Shot("ui-b-dock-collapsed", _frontCenter, 400f);

            dock.SetCollapsed(false, true);
            dock.SelectTab(2, false);
            GameSettings.Set("ui", 80);
            for (int i = 0; i < 8; i++) yield return null;
            yield return Shot("ui-b-dock-s80", _frontCenter, 400f);
            GameSettings.Set("ui", 125);
            dock.Preview(BuildingType.SamLong);
            for (int i = 0; i < 10; i++) yield return null;
            yield return Shot("ui-b-dock-s125", _frontCenter, 400f);
            GameSettings.Set("ui", 140);
            for (int i = 0; i < 10; i++) yield return null;
            yield return Shot("ui-b-dock-s140", _frontCenter, 400f);
            GameSettings.Set("ui", 100);
            dock.Preview(null);
            dock.SelectTab(0, false);

            // FindSpot tests placement for country 0 between 15 and 70 km from the player's
            // capital, while the building itself is placed for the player.
            City cap = sim.GetCity(sim.World.Countries[game.PlayerCountry].Capital);
            Point64? spot = FindSpot(BuildingType.SamShort, cap.Position, 15d, 70d);
            if (spot.HasValue)
            {
                Building sam = sim.PlaceBuilding(me, BuildingType.SamShort, spot.Value);
                Line("markers: placed SamShort " + (sam == null ? "FAILED" : "id " + sam.Id.Value));
            }
            for (int i = 0; i < 10; i++) yield return null;
            Vector2 capPos = MapCoords.ToUnity(cap.Position);
            yield return Shot("ui-m-markers-150km", capPos, 150f);
            yield return Shot("ui-m-markers-40km", capPos, 40f);
            // ThumbsSheet and ThumbProof run last, and each destroys the canvas it adds.
            yield return ThumbsSheet();
            yield return ThumbProof();
        }

        /// <summary>
        /// Compares the 3D view of the player's first live factory with a thumbnail baked for the
        /// same building type and yaw, shown full screen on a temporary overlay canvas. Does
        /// nothing when the player has no live factory.
        /// </summary>
        IEnumerator ThumbProof()
        {
            Simulation sim = game.Sim;
            Building factory = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner.Value == game.PlayerCountry && b.Type == BuildingType.Factory && !b.Destroyed)
                {
                    factory = b;
                    break;
                }
            }
            if (factory == null)
                yield break;

            // % binds before *, so the yaw is (id mod 4) × 30 degrees: id 7 gives 3 × 30 = 90.
            float yaw = factory.Id.Value % 4 * 30f;
            Vector2 at = MapCoords.ToUnity(factory.Position);
            // Fog is switched off here and not switched back on in this method.
            fog.Enabled = false;
            yield return Shot3D("thumb-proof-3d", at, 0.5f, 0f, 10);

            // The bake is made at the current screen width and height.
            Sprite baked = BuildingThumbs.ProofBake(BuildingType.Factory, yaw, 0.25f / Mathf.Tan(0.30543262f), Screen.width, Screen.height);
            Canvas canvas = UiFactory.Canvas("ThumbProof", 200, false);
            // The background panel and the image are both stretched over the whole canvas by
            // zeroing their offsets, and preserveAspect keeps the sprite undistorted inside it.
            RectTransform bg = UiFactory.Panel(canvas.transform, "Bg", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color32(26, 39, 54, 255), false);
            bg.offsetMin = bg.offsetMax = Vector2.zero;
            GameObject go = new GameObject("Baked");
            go.transform.SetParent(bg, false);
            UnityEngine.UI.Image image = go.AddComponent<UnityEngine.UI.Image>();
            image.sprite = baked;
            image.preserveAspect = true;
            RectTransform rt = image.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("thumb-proof-bake", _frontCenter, 400f);
            Destroy(canvas.gameObject);
            Line("thumb proof: factory id " + factory.Id.Value + " yaw " + yaw);
        }

        /// <summary>
        /// Lays out one cell per BuildingType value on a temporary canvas, five per row, each
        /// holding the cached thumbnail and the building's name. It takes one shot and then
        /// destroys the canvas.
        /// </summary>
        IEnumerator ThumbsSheet()
        {
            Canvas canvas = UiFactory.Canvas("ThumbsSheet", 200, false);
            RectTransform bg = UiFactory.Panel(canvas.transform, "Bg", Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, new Color32(19, 28, 39, 255), false);
            bg.offsetMin = bg.offsetMax = Vector2.zero;
            BuildingType[] types = (BuildingType[])Enum.GetValues(typeof(BuildingType));
            for (int t = 0; t < types.Length; t++)
            {
                // Column t % 5 and row t / 5 give the offset from the top-left: t = 7 is column 2,
                // row 1, so the cell sits at (30 + 740, -40 - 400) = (770, -440), with size 350 ×
                // 380.
                RectTransform cell = UiFactory.Panel(bg, "Cell", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(30f + t % 5 * 370f, -40f - t / 5 * 400f), new Vector2(350f, 380f), new Color32(26, 39, 54, 255), true);
                GameObject go = new GameObject("Thumb");
                go.transform.SetParent(cell, false);
                UnityEngine.UI.Image image = go.AddComponent<UnityEngine.UI.Image>();
                image.sprite = BuildingThumbs.Get(types[t]);
                image.preserveAspect = true;
                RectTransform rt = image.rectTransform;
                // The thumbnail hangs from the top centre of its cell, 20 down, at 320 × 220; the
                // label below it is placed at 290 with a height of 40.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(320f, 220f);
                rt.anchoredPosition = new Vector2(0f, -20f);
                UiFactory.Place(UiFactory.Label(cell, BuildingFacts.Name(types[t]), 22f, UiTheme.Text, TextAlignmentOptions.Center, false, false).rectTransform, 0f, 290f, 350f, 40f);
            }
            for (int i = 0; i < 6; i++) yield return null;
            yield return Shot("thumbs-sheet", _frontCenter, 400f);
            Destroy(canvas.gameObject);
        }

        /// <summary>
        /// Saves the current game to the temporary cache, reloads it, and compares the simulation
        /// hash and view counts with the values from before the save. A mismatch prints DIFFERENT
        /// in the report but does not set the failure flag. It then starts a new game with seed 2
        /// and photographs the whole map.
        /// </summary>
        IEnumerator SaveLoadRoundTrip()
        {
            string path = Path.Combine(Application.temporaryCachePath, "roundtrip.fls");
            ulong before = game.Sim.StateHash();
            string countsBefore = game.ViewCounts();
            game.SaveGame(path);
            Line("save: " + new FileInfo(path).Length / 1024L + " KB, hash " + before + ", " + countsBefore);
            yield return WaitForScene(game.LoadGame(path));
            ulong after = game.Sim.StateHash();
            Line("load: hash " + after + " (" + (after == before ? "equal" : "DIFFERENT") + "), " + game.ViewCounts());
            Line("load: counts " + (game.ViewCounts() == countsBefore ? "equal" : "DIFFERENT"));
            yield return Shot("m-after-load-400km", _frontCenter, 400f);
            // NewGame's AsyncOperation is awaited through WaitForScene, which also rebinds, so
            // map.seed is read from the new scene.
            yield return WaitForScene(GameController.NewGame(2ul, 1));
            Line("newgame seed 2: " + game.ViewCounts() + ", map seed " + map.seed);
            yield return Shot("m-seed2-whole-map", map.Bounds.center, 1030f);
        }

        /// <summary>
        /// Advances the simulation in batches of at most 40 steps, calling AfterTicks once per
        /// batch and yielding one frame after each batch: 120 ticks take 3 frames and 130 take 4
        /// (40, 40, 40, 10). Each step's time goes to the war or normal list according to
        /// _warPhase. Zero or negative input does nothing and yields no frame.
        /// </summary>
        IEnumerator RunTicks(int ticks)
        {
            int remaining = ticks;
            while (remaining > 0)
            {
                int batch = Math.Min(remaining, 40);
                for (int i = 0; i < batch; i++)
                {
                    // Each Step is timed alone, so the lists hold per-tick costs, while the
                    // AfterTicks time below is per batch.
                    Stopwatch tick = Stopwatch.StartNew();
                    game.Sim.Step();
                    (_warPhase ? _warTickMs : _tickMs).Add(tick.Elapsed.TotalMilliseconds);
                }
                Stopwatch rebuild = Stopwatch.StartNew();
                game.AfterTicks();
                _rebuildMs.Add(rebuild.Elapsed.TotalMilliseconds);
                remaining -= batch;
                yield return null;
            }
        }

        /// <summary>
        /// Searches rings from minKm to maxKm in 10 km steps, with 24 directions 15° apart on each
        /// ring, and returns the first point where country 0 may place the type, or null.
        /// Coordinates use 100000 units per km. E.g. 15 to 70 km tests radii 15, 25 and so on up to
        /// 65, which is 144 points in all.
        /// </summary>
        Point64? FindSpot(BuildingType type, Point64 centre, double minKm, double maxKm)
        {
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0);
            for (double km = minKm; km <= maxKm; km += 10d)
            {
                for (int step = 0; step < 24; step++)
                {
                    double angle = step * Math.PI / 12d;
                    // Example: km 15 at step 6 (angle π/2) gives (centre.X, centre.Y + 1500000).
                    Point64 p = new Point64(centre.X + (long)(Math.Cos(angle) * km * 100000d), centre.Y + (long)(Math.Sin(angle) * km * 100000d));
                    if (sim.CanPlace(me, type, p) == PlacementResult.Ok)
                        return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans the map bounds row by row from the top-left on a 1000000-unit grid (10 km).
        /// Returns the first point controlled by country 0 where a checkpoint may be placed, or
        /// null.
        /// </summary>
        Point64? FindCheckpointSpot()
        {
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0);
            Rect64 bounds = map.World.Map.Bounds;
            const long step = 1000000L;
            for (long y = bounds.top; y < bounds.bottom; y += step)
            {
                for (long x = bounds.left; x < bounds.right; x += step)
                {
                    Point64 p = new Point64(x, y);
                    if (sim.World.Control.OwnerAt(p) == me && sim.CanPlace(me, BuildingType.Checkpoint, p) == PlacementResult.Ok)
                        return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Places for country 0 and logs the spot in km (X and Y divided by 100000). A missing
        /// spot, or a null result from PlaceBuilding logged as FAILED, ends the call with nothing
        /// else done.
        /// </summary>
        void PlaceLogged(BuildingType type, Point64? p)
        {
            if (!p.HasValue)
            {
                Line("no valid spot found for " + type);
                return;
            }
            Building b = game.Sim.PlaceBuilding(new CountryId(0), type, p.Value);
            Line("placed " + type + " at km " + F(p.Value.X / 100000d, "F0") + "," + F(p.Value.Y / 100000d, "F0") + " -> " + (b == null ? "FAILED" : "id " + b.Id.Value));
        }

        /// <summary>
        /// Main script. Once the world exists it locks the camera, switches off the AI flags listed
        /// here, logs map build statistics and spends 25 days building up country 0's economy. It
        /// then runs the scenarios in a fixed order, where later steps use state left by earlier
        /// ones, and ends by writing the report and quitting.
        /// </summary>
        IEnumerator Run()
        {
            while (!map.IsBuilt || game.Sim == null)
                yield return null;
            cameraController.Locked = true;
            Simulation sim = game.Sim;
            sim.AiDiplomacy = false;
            sim.AiEconomy = false;
            sim.AiMilitary = false;
            sim.AiWarDecisions = false;
            sim.AiStrikes = false;
            sim.AiAir = false;
            CountryId me = new CountryId(0);
            Line("resolution " + Screen.width + "x" + Screen.height);
            Line("worldgen_ms " + F(map.WorldGenMs, "F0") + " initial_build_ms " + F(map.InitialBuildMs, "F0") + " chunks " + map.ChunkCount);
            Line("total_vertices_after_initial_build " + map.TotalVertices + " failed_polygons " + map.FailedPolygons);

            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            Vector2 capitalView = MapCoords.ToUnity(capital.Position);
            Vector2 whole = map.Bounds.center;
            // Height for whole-map views: the camera's fit size doubled and made 3 % larger.
            float wholeHeight = cameraController.FitSize * 2f * 1.03f;
            LogEconomy("day 0");
            fog.ForceRebuild();
            yield return Shot("a-whole-map-fog-0h", whole, wholeHeight);

            // As the logged note says, start money of 200 cannot pay for all the orders below, so
            // it is raised to 1000.
            sim.Economy(me).Money = 1000d;
            Line("money set to 1000 for the scenario (start money 200 cannot pay for all orders)");
            // Factory, radar and airfield spots are searched outward from the capital over the
            // given km ranges, while the checkpoint uses the grid search. Each result is logged,
            // failures included.
            PlaceLogged(BuildingType.Factory, FindSpot(BuildingType.Factory, capital.Position, 15d, 150d));
            PlaceLogged(BuildingType.Radar, FindSpot(BuildingType.Radar, capital.Position, 80d, 200d));
            PlaceLogged(BuildingType.Checkpoint, FindCheckpointSpot());
            PlaceLogged(BuildingType.Airfield, FindSpot(BuildingType.Airfield, capital.Position, 60d, 200d));
            // Both QueueDivision calls run while the string is built, left to right.
            Line("queue division 1: " + sim.QueueDivision(me) + ", division 2: " + sim.QueueDivision(me));
            Line("upgrade capital: " + sim.UpgradeCity(me, capital.Id));
            // PumpEvents and RefreshEconomyRates are called before the second economy log, which
            // is taken after all the orders.
            game.PumpEvents();
            sim.RefreshEconomyRates();
            LogEconomy("after orders");

            // When a radar spot 100–250 km out is found, it is forced as the placement ghost for
            // the shot. Placement is cancelled after the shot.
            Point64? ghost = FindSpot(BuildingType.Radar, capital.Position, 100d, 250d);
            if (ghost.HasValue)
                placement.SetGhostOverride(ghost);
            placement.Begin(BuildingType.Radar);
            fog.ForceRebuild();
            yield return Shot("b-placement-radar-300km", capitalView, 300f);
            placement.Cancel();

            // Five batches of 1200 ticks, 5 days each at 240 ticks a day, with an economy log at
            // days 5, 10, 15, 20 and 25.
            for (int day = 5; day <= 25; day += 5)
            {
                yield return RunTicks(1200);
                LogEconomy("day " + day);
            }
            selection.SelectCity(capital);
            fog.ForceRebuild();
            yield return Shot("c-buildings-city-panel-300km", capitalView, 300f);
            selection.Clear();
            fog.ForceRebuild();
            yield return Shot("d-whole-map-fog-25d", whole, wholeHeight);

            // WarScenario must come first, because it starts the war and sets both front-centre
            // fields. ThreeDScenario runs before UiShotsInWar, which looks for its front-tank
            // unit. SaveLoadRoundTrip, MenuShots and CourtAndRichWorldShots replace the scene, so
            // they come last.
            yield return WarScenario();
            yield return TreatyScenario();
            yield return ArmyScenario();
            yield return RailScenario();
            yield return InfraScenario();
            yield return AirScenario();
            yield return AviationScenario();
            yield return ThreeDScenario();
            yield return UiShotsInWar();
            yield return UiWindowShots();
            yield return UiRegression();
            yield return DockShots();
            yield return SaveLoadRoundTrip();
            yield return MenuShots();
            yield return CourtAndRichWorldShots();

            // WAV dumps go to a sounds subfolder of the output directory, and the play counters
            // are printed per enum value by index.
            UiSound.DumpWavs(Path.Combine(_dir, "sounds"));
            StringBuilder uiSounds = new StringBuilder("ui sounds played:");
            for (int i = 0; i < UiSound.Played.Length; i++)
                uiSounds.Append(' ').Append((UiSfx)i).Append('=').Append(UiSound.Played[i]);
            Line(uiSounds.ToString());

            WorldSound.DumpWavs(Path.Combine(_dir, "sounds"));
            // The self-test result is printed next to the expected value of 7.
            Line("world sound self-test: voices playing " + WorldSound.SelfTest() + " (must be 7)");
            StringBuilder worldSounds = new StringBuilder("world sounds requested/played:");
            for (int i = 0; i < WorldSound.Played.Length; i++)
                worldSounds.Append(' ').Append((WorldSfx)i).Append('=').Append(WorldSound.Requested[i]).Append('/').Append(WorldSound.Played[i]);
            worldSounds.Append("; loop max:");
            for (int i = 0; i < WorldSound.MaxLoop.Length; i++)
                worldSounds.Append(' ').Append((WorldLoop)i).Append('=').Append(F(WorldSound.MaxLoop[i], "F2"));
            Line(worldSounds.ToString());

            // Timing summaries; an empty list prints 0 for both average and max.
            Line("tick_ms avg " + F(Average(_tickMs), "F3") + " max " + F(Max(_tickMs), "F3") + " count " + _tickMs.Count);
            Line("war_tick_ms avg " + F(Average(_warTickMs), "F3") + " max " + F(Max(_warTickMs), "F3") + " count " + _warTickMs.Count);
            Line("relief_ms " + F(map.ReliefMs, "F0") + " roads " + map.World.Map.Roads.Count);
            Line("chunk_rebuild_ms_per_frame avg " + F(Average(map.RebuildFrameMs), "F3") + " max " + F(Max(map.RebuildFrameMs), "F3") + " frames " + map.RebuildFrameMs.Count);
            Line("rebuild_ms_per_batch avg " + F(Average(_rebuildMs), "F3") + " max " + F(Max(_rebuildMs), "F3") + " count " + _rebuildMs.Count);
            Line("fog_rebuild_ms avg " + F(Average(fog.RebuildMs), "F2") + " max " + F(Max(fog.RebuildMs), "F2") + " count " + fog.RebuildMs.Count);
            // Read again because the scenes loaded above replaced the game, and the earlier sim
            // belongs to the first game.
            sim = game.Sim;
            Line("final_tick " + sim.Tick + " date " + sim.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

            // One count per SimEventType value, 0 when that type never occurred.
            StringBuilder counts = new StringBuilder("event_counts:");
            foreach (SimEventType type in Enum.GetValues(typeof(SimEventType)))
                counts.Append(" " + type + "=" + Count(type));
            Line(counts.ToString());
            Line("total_vertices_now " + map.TotalVertices + " failed_polygons " + map.FailedPolygons);
            foreach (Building b in sim.Buildings)
                Line("building " + b.Id.Value + " " + b.Type + " owner " + b.Owner.Value + " completed " + b.Completed + " destroyed " + b.Destroyed);
            foreach (string entry in game.History)
                Line("event: " + entry);

            // The report is written only here, as UTF-8. The exit code is 1 if any error,
            // exception or assert was logged, otherwise 0.
            File.WriteAllText(Path.Combine(_dir, "shots.log"), _log.ToString(), Encoding.UTF8);
            Application.Quit(_failed ? 1 : 0);
        }

        /// <summary>
        /// Mean of the units' current positions, truncated to whole units. Group members keep
        /// moving, so repeated calls follow the group; e.g. (0,0), (300,0) and (0,300) give
        /// (100,100).
        /// </summary>
        Point64 Centroid(List<Unit> units)
        {
            double x = 0d;
            double y = 0d;
            foreach (Unit u in units)
            {
                x += u.Position.X;
                y += u.Position.Y;
            }
            return new Point64((long)(x / units.Count), (long)(y / units.Count));
        }

        /// <summary>
        /// Returns, in Unity coordinates, the front-line point closest to around, or fallback when
        /// none qualifies. Only fronts owned by country 0 are searched, in chunks whose centre lies
        /// within 1.2e7 units (120 km). Front lines are gathered with a predicate that treats two
        /// countries as opposed when they are at war.
        /// </summary>
        Vector2 NearestFrontPoint(Point64 around, Vector2 fallback, bool seamEndsOnly)
        {
            Simulation sim = game.Sim;
            double best = double.MaxValue;
            Vector2 result = fallback;
            foreach (ChunkKey chunk in sim.World.Control.AllChunks)
            {
                Rect64 rect = sim.World.Control.GetChunkRect(chunk);
                if (Geo.Distance(new Point64((rect.left + rect.right) / 2L, (rect.top + rect.bottom) / 2L), around) > 1.2e7)
                    continue;
                foreach (FrontLine front in sim.World.Control.GetFrontLines(chunk, (x, y) => sim.Diplomacy.AtWar(x, y)))
                {
                    if (front.Owner.Value != 0)
                        continue;
                    IEnumerable<Point64> points;
                    // In seam mode only the two ends of each line are tried, and only those lying
                    // within 200 units of an edge of their chunk rectangle.
                    if (seamEndsOnly)
                        points = new Point64[] { front.Line[0], front.Line[front.Line.Count - 1] };
                    else
                        points = front.Line;
                    foreach (Point64 p in points)
                    {
                        if (seamEndsOnly && !(Math.Abs(p.X - rect.left) <= 200L || Math.Abs(p.X - rect.right) <= 200L
                                              || Math.Abs(p.Y - rect.top) <= 200L || Math.Abs(p.Y - rect.bottom) <= 200L))
                            continue;
                        // Squared distances are enough to find the minimum.
                        double d2 = Geo.Dist2(p, around);
                        if (d2 < best)
                        {
                            best = d2;
                            result = MapCoords.ToUnity(p);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Starts the war between countries 0 and 1 and photographs it as it develops. It picks the
        /// country-1-founded city nearest country 0's capital and sends the three country-0 units
        /// closest to it there. Whole-map, 400 km and 150 km shots are taken over 120 and then 360
        /// more ticks, followed by close-ups of the front line, a chunk seam with grid, the capital
        /// and a mountain zone. Step times in this phase go to the war list.
        /// </summary>
        IEnumerator WarScenario()
        {
            Simulation sim = game.Sim;
            fog.Enabled = false;
            _warPhase = true;
            Point64 aCap = sim.GetCity(sim.World.Countries[0].Capital).Position;
            City target = null;
            foreach (City c in sim.World.Cities)
            {
                if (c.Founder.Value == 1 && (target == null || Geo.Distance(c.Position, aCap) < Geo.Distance(target.Position, aCap)))
                    target = c;
            }
            List<Unit> own = new List<Unit>();
            foreach (Unit u in sim.Units)
                if (u.Owner.Value == 0)
                    own.Add(u);
            // Sorting by distance to the target puts the nearest units first; fewer than three are
            // used if country 0 has fewer units.
            own.Sort((x, y) => Geo.Distance(x.Position, target.Position).CompareTo(Geo.Distance(y.Position, target.Position)));
            List<Unit> group = own.GetRange(0, Math.Min(3, own.Count));
            List<UnitId> ids = new List<UnitId>();
            foreach (Unit u in group)
                ids.Add(u.Id);

            sim.DeclareWar(new CountryId(0), new CountryId(1), false);
            sim.OrderMoveGroup(ids, target.Position, false);
            game.PumpEvents();
            Line("war: Alvaria -> Borea, " + group.Count + " divisions ordered to " + target.Name);
            // FlushAll is called before each shot in this phase.
            map.FlushAll();
            yield return Shot("e-war-whole-map", map.Bounds.center, cameraController.FitSize * 2f * 1.03f);

            yield return RunTicks(120);
            Vector2 groupView = MapCoords.ToUnity(Centroid(group));
            map.FlushAll();
            yield return Shot("f-front-400km", groupView, 400f);
            // Three 150 km shots taken 10 ticks apart, which is one hour at the 10 ticks per hour
            // RailTripHours counts; no ticks run after the last one.
            for (int k = 1; k <= 3; k++)
            {
                groupView = MapCoords.ToUnity(Centroid(group));
                map.FlushAll();
                yield return Shot("g" + k + "-front-150km", groupView, 150f);
                if (k < 3)
                    yield return RunTicks(10);
            }

            yield return RunTicks(360);
            Point64 groupCentre = Centroid(group);
            groupView = MapCoords.ToUnity(groupCentre);
            map.FlushAll();
            // Both fields receive the group centroid after the 360 further ticks, and later
            // scenarios centre their shots on it.
            _frontCentre = groupView;
            _frontCenter = groupView;
            yield return Shot("h-front-400km", groupView, 400f);
            yield return Shot("i-front-60km", groupView, 60f);
            // The nearest point on any front is used for the 1.5 km view; the seam variant below
            // only uses line ends at chunk borders.
            Vector2 frontPoint = NearestFrontPoint(groupCentre, groupView, false);
            yield return Shot("j-front-1500m", frontPoint, 1.5f);
            Vector2 seamPoint = NearestFrontPoint(groupCentre, groupView, true);
            map.SetGridVisible(true);
            yield return Shot("n-front-seam-20km-grid", seamPoint, 20f);
            yield return Shot("n2-front-seam-6km-grid", seamPoint, 6f);
            map.SetGridVisible(false);
            yield return Shot("k-city-8km", MapCoords.ToUnity(aCap), 8f);

            TerrainZone mountains = null;
            // The loop keeps overwriting, so the last Mountains zone in the list is used, centred
            // on its bounding box.
            foreach (TerrainZone zone in sim.World.Map.Terrain)
                if (zone.Type == TerrainType.Mountains)
                    mountains = zone;
            if (mountains != null)
            {
                Point64 mid = new Point64((mountains.Bounds.left + mountains.Bounds.right) / 2L, (mountains.Bounds.top + mountains.Bounds.bottom) / 2L);
                yield return Shot("l-mountains-120km", MapCoords.ToUnity(mid), 120f);
            }
            // Fog comes back on for the final shot, and the phase flag is cleared so later timings
            // go to the normal list.
            fog.Enabled = true;
            fog.ForceRebuild();
            yield return Shot("m-front-400km-fog-on", groupView, 400f);
            _warPhase = false;
        }

        /// <summary>
        /// Paused and without fog, this logs every template's stats and equipment needs and country
        /// 0's stock, and shows the army window tabs. It queues an infantry division (template 0)
        /// and a tank division (template 2) with their HUD descriptions, then selects the first
        /// country-0 unit whose template is Armor.
        /// </summary>
        IEnumerator ArmyScenario()
        {
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0);
            fog.Enabled = false;
            game.Paused = true;
            foreach (DivisionTemplate template in sim.Templates(me))
            {
                TemplateStats stats = template.Stats;
                StringBuilder need = new StringBuilder();
                // Equipment types 0 to 13 are printed by enum name.
                for (int e = 0; e < 14; e++)
                    need.Append(((EquipmentType)e).ToString()).Append('=').Append(F(stats.Need[e], "F0")).Append(' ');
                Line("template '" + template.Name + "' men " + F(stats.Men, "F0") + " speed " + F(stats.Speed, "F2") + " soft " + F(stats.Soft, "F0")
                    + " hard " + F(stats.Hard, "F0") + " def " + F(stats.Defense, "F0") + " brk " + F(stats.Breakthrough, "F0") + " hardness " + F(stats.Hardness, "F2")
                    + " armor " + F(stats.Armor, "F1") + " piercing " + F(stats.Piercing, "F1") + " prodCost " + F(stats.ProductionCost, "F1")
                    + " moneyCost " + F(stats.MoneyCost, "F1") + " nato " + stats.Nato + " need " + need);
            }
            CountryEconomy eco = sim.Economy(me);
            Line("stock: smallarms " + F(eco.Stock[0], "F0") + " ifv " + F(eco.Stock[1], "F0") + " tank " + F(eco.Stock[2], "F0") + " art " + F(eco.Stock[3], "F0")
                + " ad " + F(eco.Stock[4], "F0") + " recon " + F(eco.Stock[5], "F0") + " production/day " + F(eco.ProductionPerDay, "F0"));

            hud.OpenArmyWindow(0);
            hud.SelectTemplate(sim.Templates(me)[2].Id);
            yield return Shot("s-army-templates", _frontCentre, 400f);
            hud.SetArmyTab(1);
            yield return Shot("t-army-stockpile", _frontCentre, 400f);

            DivisionTemplate infantry = sim.Templates(me)[0];
            DivisionTemplate tanks = sim.Templates(me)[2];
            QueueResult infantryResult = sim.QueueDivision(me, infantry.Id);
            Line("queue infantry division: " + infantryResult + " -> " + hud.DescribeQueue(infantryResult, infantry.Id));
            QueueResult tankResult = sim.QueueDivision(me, tanks.Id);
            Line("queue tank division: " + tankResult + " -> " + hud.DescribeQueue(tankResult, tanks.Id));
            Line("queued " + eco.QueuedDivisions + " stock tank after " + F(eco.Stock[2], "F0"));
            hud.CloseArmyWindow();

            Unit tank = null;
            foreach (Unit u in sim.Units)
            {
                if (u.Owner == me && u.Template.Stats.Nato == NatoType.Armor)
                {
                    tank = u;
                    break;
                }
            }
            if (tank != null)
            {
                selection.SelectOnly(tank);
                Line("selected tank division " + tank.Name + " men " + F(tank.Strength, "F0") + "/" + F(tank.MaxStrength, "F0"));
                yield return Shot("u-unit-panel-tank", MapCoords.ToUnity(tank.Position), 60f);
            }
        }

        /// <summary>
        /// Measures travel time on a separate Simulation built from the given world, so the live
        /// game is not stepped. A unit spawned at from is ordered to to, and the sim steps until
        /// its path is empty or 20000 ticks pass. Hours are ticks / 10, e.g. 37 ticks gives 3.7 h.
        /// Returns -1 when the move order is refused.
        /// </summary>
        double RailTripHours(Frontline.Core.World.World world, Point64 from, Point64 to, out int ticks)
        {
            Simulation trip = new Simulation(world);
            Unit unit = trip.SpawnUnit(new CountryId(0), from, "trip");
            ticks = 0;
            if (!trip.OrderMove(unit.Id, to, false))
                return -1d;
            while (unit.Path.Count > 0 && ticks < 20000)
            {
                trip.Step();
                ticks++;
            }
            return ticks / 10d;
        }

        /// <summary>
        /// Logs railway length and bridge counts and times a trip from the capital along one of its
        /// railways, with and without rails. It then demolishes a chosen bridge and shows it.
        /// </summary>
        IEnumerator RailScenario()
        {
            Simulation sim = game.Sim;
            CountryId me = new CountryId(0);
            WorldMap worldMap = sim.World.Map;
            fog.Enabled = false;
            game.Paused = true;

            double totalKm = 0d;
            foreach (Railway rail in worldMap.Railways)
                for (int i = 1; i < rail.Line.Count; i++)
                    totalKm += Geo.Distance(rail.Line[i - 1], rail.Line[i]) / 100000d;
            int roadBridges = 0;
            int railBridges = 0;
            foreach (Bridge b in worldMap.Bridges)
            {
                if (b.Kind == BridgeKind.Road)
                    roadBridges++;
                else
                    railBridges++;
            }
            Line("railways " + worldMap.Railways.Count + " total_km " + F(totalKm, "F0") + " bridges road " + roadBridges + " rail " + railBridges);

            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            Railway line = null;
            foreach (Railway rail in worldMap.Railways)
            {
                if (rail.A == capital.Id || rail.B == capital.Id)
                {
                    line = rail;
                    break;
                }
            }
            if (line != null)
            {
                Path64 path = line.Line;
                // The line is reversed when it does not start at the capital's position, so the
                // walk below begins at the capital.
                if (path[0] != capital.Position)
                {
                    Path64 reversed = new Path64(path);
                    reversed.Reverse();
                    path = reversed;
                }
                // Walks along the line while each next point is controlled by country 0, stopping
                // once 150 km is reached. end is the last point that passed the control test; km
                // also counts the segment to the first foreign point, but that point is not used.
                double km = 0d;
                Point64 end = path[0];
                for (int i = 1; i < path.Count; i++)
                {
                    km += Geo.Distance(path[i - 1], path[i]) / 100000d;
                    if (sim.World.Control.OwnerAt(path[i]) != me)
                        break;
                    end = path[i];
                    if (km >= 150d)
                        break;
                }
                double straightKm = Geo.Distance(capital.Position, end) / 100000d;
                // The comparison world passes null for railways and oil fields and reuses the
                // other map parts; each world gets its own Sovereignty.Clone().
                Frontline.Core.World.World withRails = new Frontline.Core.World.World(worldMap, sim.World.Countries, sim.World.Cities, sim.World.Sovereignty.Clone());
                Frontline.Core.World.World withoutRails = new Frontline.Core.World.World(
                    new WorldMap(worldMap.Bounds, worldMap.Land, worldMap.Terrain, worldMap.RiverLines, worldMap.Roads, (IReadOnlyList<Railway>)null, (IReadOnlyList<OilField>)null, false),
                    sim.World.Countries, sim.World.Cities, sim.World.Sovereignty.Clone());
                double railHours = RailTripHours(withRails, capital.Position, end, out _);
                double roadHours = RailTripHours(withoutRails, capital.Position, end, out _);
                Line("rail trip " + line.Name + " " + F(straightKm, "F0") + " km: by rail " + F(railHours, "F1") + " h, without rails " + F(roadHours, "F1") + " h");
            }
            selection.Clear();
            yield return Shot("v-rail-400km", MapCoords.ToUnity(capital.Position), 400f);

            // Bridge choice skips bridges with no controller (Value < 0) and starts with the first
            // one found. It switches to a bridge controlled by country 0 when the current pick is
            // not, or to a rail bridge when the current pick is a road bridge that country 0 does
            // not control.
            Bridge bridge = null;
            foreach (Bridge b in worldMap.Bridges)
            {
                CountryId owner = sim.World.Control.OwnerAt(b.Position);
                if (owner.Value < 0)
                    continue;
                bool railOverRoad = bridge != null && b.Kind == BridgeKind.Rail && bridge.Kind != BridgeKind.Rail;
                bool ownOverForeign = bridge != null && owner == me && sim.World.Control.OwnerAt(bridge.Position) != me;
                if (bridge == null || ownOverForeign || (railOverRoad && sim.World.Control.OwnerAt(bridge.Position) != me))
                    bridge = b;
            }
            if (bridge != null)
            {
                // The bridge is demolished on behalf of whichever country controls its position,
                // and the result and whether it is still intact are logged.
                bool demolished = sim.DemolishBridge(sim.World.Control.OwnerAt(bridge.Position), bridge.Id);
                game.PumpEvents();
                selection.SelectBridge(bridge);
                Line("bridge " + bridge.Id + " " + bridge.Kind + " demolished " + demolished + " intact " + sim.BridgeIntact(bridge.Id));
                yield return Shot("w-bridge-30km", MapCoords.ToUnity(bridge.Position), 30f);
                selection.Clear();
            }
            else
            {
                Line("no bridge in Alvaria's land");
            }
        }

        /// <summary>
        /// For each country, counts its live power plants, oil wells and refineries and logs them
        /// with its power and fuel figures. sim.PowerLines.Count is the length of the whole list,
        /// so every country's line shows the same number.
        /// </summary>
        void LogInfra(string label)
        {
            Simulation sim = game.Sim;
            foreach (Country c in sim.World.Countries)
            {
                CountryEconomy eco = sim.Economy(c.Id);
                int plants = 0;
                int wells = 0;
                int refineries = 0;
                foreach (Building b in sim.Buildings)
                {
                    if (b.Owner != c.Id || b.Destroyed)
                        continue;
                    if (b.Type == BuildingType.PowerPlant)
                        plants++;
                    else if (b.Type == BuildingType.OilWell)
                        wells++;
                    else if (b.Type == BuildingType.Refinery)
                        refineries++;
                }
                Line("infra " + label + " " + c.Name + ": plants " + plants + " lines " + sim.PowerLines.Count + " gen " + F(sim.PowerGeneration(c.Id), "F0")
                    + " demand " + F(sim.PowerDemand(c.Id), "F0") + " worst " + F(sim.WorstPowerRatio(c.Id), "F2") + " wells " + wells + " refineries " + refineries
                    + " crude " + F(eco.Crude, "F0") + " fuel " + F(eco.Fuel, "F0") + " fuel/day +" + F(eco.FuelProducedPerDay, "F0") + " -" + F(eco.FuelConsumedPerDay, "F0")
                    + " fuelRatio " + F(sim.FuelRatio(c.Id), "F2"));
            }
        }

        /// <summary>
        /// Paused and without fog, this logs the infrastructure and shows the power grid around
        /// country 0's capital. It then shows the panel of country 0's first live refinery, if
        /// there is one.
        /// </summary>
        IEnumerator InfraScenario()
        {
            Simulation sim = game.Sim;
            fog.Enabled = false;
            game.Paused = true;
            selection.Clear();
            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            LogInfra("final");
            yield return Shot("x-power-grid-400km", MapCoords.ToUnity(capital.Position), 400f);
            Building refinery = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner.Value == 0 && b.Type == BuildingType.Refinery && !b.Destroyed)
                {
                    refinery = b;
                    break;
                }
            }
            if (refinery != null)
            {
                selection.SelectBuilding(refinery);
                yield return Shot("y-refinery-60km", MapCoords.ToUnity(refinery.Position), 60f);
                selection.Clear();
            }
            else
            {
                Line("no refinery for Alvaria");
            }
        }

        /// <summary>
        /// Builds air defence around country 0's power plant nearest its capital and lets 22 days
        /// pass (5280 ticks). Country 2 then resumes war and fires drone, cruise and ballistic
        /// salvos at the plant. The alert banner and the first interception are captured as they
        /// happen, and each salvo's outcome is logged.
        /// </summary>
        IEnumerator AirScenario()
        {
            Simulation sim = game.Sim;
            CountryId alvaria = new CountryId(0);
            CountryId kass = new CountryId(2);
            fog.Enabled = false;
            game.Paused = true;
            selection.Clear();
            Building plant = null;
            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner == alvaria && b.Type == BuildingType.PowerPlant && !b.Destroyed
                    && (plant == null || Geo.Distance(b.Position, capital.Position) < Geo.Distance(plant.Position, capital.Position)))
                    plant = b;
            }
            if (plant == null)
            {
                Line("air: no Alvarian power plant");
                yield break;
            }
            // The extra 1000 money pays for the SamLong, SamShort and Radar placed 8–40 km from
            // the plant; each placement result is logged.
            sim.Economy(alvaria).Money += 1000d;
            foreach (BuildingType type in new[] { BuildingType.SamLong, BuildingType.SamShort, BuildingType.Radar })
            {
                Point64? spot = FindSpot(type, plant.Position, 8d, 40d);
                Building placed = spot.HasValue ? sim.PlaceBuilding(alvaria, type, spot.Value) : null;
                Line("air: placed " + type + " -> " + (placed == null ? "FAILED" : "id " + placed.Id.Value));
            }
            // Steps in this long run are timed into the normal list.
            _warPhase = false;
            yield return RunTicks(5280);

            // Stock index 9, which the air log prints as sam stock, is set to 120 before the
            // attack.
            sim.Economy(alvaria).Stock[9] = 120d;
            sim.ResumeWar(kass, alvaria);
            game.PumpEvents();
            Line("air: status(2,0) " + sim.Diplomacy.Status(kass, alvaria) + " plant health " + F(plant.Health, "F2") + " sam stock " + F(sim.Economy(alvaria).Stock[9], "F0"));
            StrikeTarget target = new StrikeTarget(StrikeTargetKind.Building, plant.Id.Value);
            Line("air: launch drones " + sim.LaunchStrike(kass, StrikeWeapon.Drone, 12, target));
            Line("air: launch cruise " + sim.LaunchStrike(kass, StrikeWeapon.Cruise, 4, target));
            Line("air: launch ballistic " + sim.LaunchStrike(kass, StrikeWeapon.Ballistic, 2, target));

            bool alertShot = false;
            bool interceptShot = false;
            // Manual stepping at one tick per frame, for at most 400 ticks. live is true while any
            // salvo is unfinished, and the loop stops after the first tick where none is, once
            // that tick's shots are taken. Each of the two shots is taken at most once.
            for (int tick = 0; tick < 400; tick++)
            {
                sim.Step();
                game.AfterTicks();
                yield return null;
                bool live = false;
                foreach (Salvo salvo in sim.Salvos)
                    if (!salvo.Finished)
                        live = true;
                if (!alertShot && hud.AlertVisible)
                {
                    alertShot = true;
                    // The alert view is centred halfway between the plant and the first
                    // projectile, or on the plant when there is no projectile.
                    Vector2 mid = (MapCoords.ToUnity(plant.Position) + MapCoords.ToUnity(sim.Projectiles.Count > 0 ? sim.Projectiles[0].Position : plant.Position)) * 0.5f;
                    Line("air: alert at tick " + sim.Tick + ": " + hud.AlertTextValue);
                    yield return Shot("z1-air-raid-alert", mid, 400f);
                    yield return Shot("ui-l-alert", mid, 400f);
                }
                if (!interceptShot && sim.Interceptions.Count > 0)
                {
                    interceptShot = true;
                    Line("air: first interception at tick " + sim.Tick);
                    yield return Shot("z2-interception", MapCoords.ToUnity(plant.Position), 100f);
                }
                if (!live)
                    break;
            }
            foreach (Salvo salvo in sim.Salvos)
                Line("air: salvo " + salvo.Weapon + " launched " + salvo.Count + " intercepted " + salvo.Intercepted + " hits " + salvo.Hits
                    + " wasted " + salvo.Wasted + " samMissiles " + F(salvo.MissilesSpent, "F0"));
            Line("air: plant health " + F(plant.Health, "F2") + " destroyed " + plant.Destroyed + " sam stock " + F(sim.Economy(alvaria).Stock[9], "F0"));
            if (!alertShot)
                Line("air: alert banner never shown");
            selection.SelectBuilding(plant);
            yield return Shot("z3-strike-result", MapCoords.ToUnity(plant.Position), 60f);
            selection.Clear();
        }

        /// <summary>
        /// Country 0's fighter wings patrol over its capital while country 2 sends 12 drones at the
        /// nearest completed non-checkpoint country-0 building, and the first interception is
        /// captured. Country 0's first attack wing then flies close support over the centroid of
        /// engaged country-0 units, or the capital, for 120 ticks. Enemy strength within 100 km is
        /// compared before and after.
        /// </summary>
        IEnumerator AviationScenario()
        {
            Simulation sim = game.Sim;
            CountryId alvaria = new CountryId(0);
            CountryId kass = new CountryId(2);
            fog.Enabled = false;
            game.Paused = true;
            selection.Clear();
            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            List<AirWing> fighters = new List<AirWing>();
            AirWing attack = null;
            foreach (AirWing wing in sim.AirWings)
            {
                if (wing.Owner != alvaria)
                    continue;
                if (wing.Type == WingType.Fighter)
                    fighters.Add(wing);
                else if (wing.Type == WingType.Attack && attack == null)
                    attack = wing;
            }
            foreach (AirWing wing in fighters)
                Line("aviation: fighter wing " + wing.Id + " patrol " + sim.SetAirMission(alvaria, wing.Id, AirMission.Patrol, capital.Position));

            Building target = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner == alvaria && !b.Destroyed && b.Completed && b.Type != BuildingType.Checkpoint
                    && (target == null || Geo.Distance(b.Position, capital.Position) < Geo.Distance(target.Position, capital.Position)))
                    target = b;
            }
            // Stock index 6 of country 2 gets 30 more and index 9 of country 0 is set to 120
            // before launch. Without a target, the launch is reported as InvalidTarget.
            sim.Economy(kass).Stock[6] += 30d;
            sim.Economy(alvaria).Stock[9] = 120d;
            LaunchResult launch = target != null
                ? sim.LaunchStrike(kass, StrikeWeapon.Drone, 12, new StrikeTarget(StrikeTargetKind.Building, target.Id.Value))
                : LaunchResult.InvalidTarget;
            Line("aviation: drones at " + (target == null ? "none" : target.Type.ToString()) + " -> " + launch);

            bool interceptShot = false;
            for (int tick = 0; tick < 500; tick++)
            {
                sim.Step();
                game.AfterTicks();
                yield return null;
                bool live = false;
                foreach (Salvo salvo in sim.Salvos)
                    if (!salvo.Finished)
                        live = true;
                if (!interceptShot && sim.Interceptions.Count > 0)
                {
                    interceptShot = true;
                    yield return Shot("z4-fighters-intercept", MapCoords.ToUnity(capital.Position), 200f);
                }
                if (!live)
                    break;
            }
            foreach (Salvo salvo in sim.Salvos)
            {
                // SAM and point-defence kills are derived as Intercepted minus FighterKills.
                if (salvo.Weapon == StrikeWeapon.Drone)
                    Line("aviation: drone salvo launched " + salvo.Count + " intercepted " + salvo.Intercepted + " by fighters " + salvo.FighterKills
                        + " by SAM/point defence " + (salvo.Intercepted - salvo.FighterKills) + " hits " + salvo.Hits + " wasted " + salvo.Wasted
                        + " samMissiles " + F(salvo.MissilesSpent, "F0"));
            }
            if (!interceptShot)
                Line("aviation: no interception captured");

            double sumX = 0d;
            double sumY = 0d;
            int engaged = 0;
            double before = 0d;
            List<Unit> enemies = new List<Unit>();
            foreach (Unit u in sim.Units)
            {
                if (u.Owner == alvaria && u.State == UnitState.Engaged)
                {
                    sumX += u.Position.X;
                    sumY += u.Position.Y;
                    engaged++;
                }
            }
            // Centroid of engaged country-0 units, falling back to the capital. enemies are units
            // of countries at war with country 0 within 1e7 units (100 km) of it.
            Point64 centre = engaged > 0 ? new Point64((long)(sumX / engaged), (long)(sumY / engaged)) : capital.Position;
            foreach (Unit u in sim.Units)
            {
                if (sim.Diplomacy.AtWar(alvaria, u.Owner) && Geo.Distance(u.Position, centre) <= 1e7)
                {
                    enemies.Add(u);
                    before += u.Strength;
                }
            }
            if (attack != null)
                Line("aviation: attack wing CAS over " + (engaged > 0 ? "engaged units" : "capital") + " -> "
                    + sim.SetAirMission(alvaria, attack.Id, AirMission.CloseSupport, centre));
            double aircraftBefore = attack != null ? attack.Aircraft : 0d;
            yield return RunTicks(120);
            // after sums the same units as before, whether or not they have since been destroyed.
            double after = 0d;
            foreach (Unit u in enemies)
                after += u.Strength;
            Line("aviation: CAS 12h enemy units in circle " + enemies.Count + " strength " + F(before, "F0") + " -> " + F(after, "F0")
                + " wing aircraft " + F(aircraftBefore, "F1") + " -> " + F(attack != null ? attack.Aircraft : 0d, "F1"));
            game.PumpEvents();
            yield return Shot("z5-air-missions", MapCoords.ToUnity(centre), 400f);
            hud.OpenArmyWindow(3);
            if (attack != null)
                hud.SelectWing(attack.Id);
            yield return Shot("z6-air-window", MapCoords.ToUnity(centre), 400f);
            hud.CloseArmyWindow();
        }

        /// <summary>
        /// Moves the camera, sets the yaw, then waits up to 900 frames until the 3D view has
        /// settled on the centre. For views of 8 km or less it must also have blended in to at
        /// least 0.99, while views above 8 km only need to settle. After extraFrames more frames it
        /// takes the shot and logs the 3D renderer's statistics.
        /// </summary>
        IEnumerator Shot3D(string name, Vector2 center, float viewKm, float yawDeg, int extraFrames = 10)
        {
            View3D view = View3D.Instance;
            cameraController.SetView(center, viewKm);
            view.Yaw = yawDeg;
            for (int i = 0; i < 900; i++)
            {
                yield return null;
                if ((view.Blend >= 0.99f || viewKm > 8f) && view.SettledAt(center))
                    break;
            }
            for (int i = 0; i < extraFrames; i++)
                yield return null;
            yield return Shot(name, center, viewKm);
            Line("3d " + name + ": fps " + F(view.Fps, "F0") + " drawCalls " + view.DrawCalls + " tris " + view.Triangles + " tiles " + view.LoadedTiles
                + " tileBuildMs " + F(view.TileBuildMs, "F0") + " blend " + F(view.Blend, "F2") + " yaw " + F(view.Yaw, "F0") + " fx " + view.FxCount
                + " wingsDrawn " + view.WingsDrawn + " projectilesDrawn " + view.ProjectilesDrawn + " wing0 viewport " + view.CameraViewport(view.DebugWingPos).ToString("F2"));
        }

        /// <summary>
        /// 3D views: a crossfade and close-up of the capital and a screen-centre pick check. Then a
        /// spawned tank-against-infantry engagement, terrain views, a rotated view, and an
        /// interception and a hit captured at chosen sub-tick moments. It ends with air wings, a
        /// damage demo and a gallery, then resets yaw to 0 and puts the camera back at 400 km over
        /// the capital.
        /// </summary>
        IEnumerator ThreeDScenario()
        {
            Simulation sim = game.Sim;
            fog.Enabled = false;
            game.Paused = true;
            selection.Clear();
            City capital = sim.GetCity(sim.World.Countries[0].Capital);
            Vector2 cap = MapCoords.ToUnity(capital.Position);
            yield return Shot3D("3d-a-crossfade-10km", cap, 10f, 0f, 10);
            yield return Shot3D("3d-b-city-3km", cap, 3f, 0f, 10);
            Line("3d pick: target " + F(cap.x, "F2") + "," + F(cap.y, "F2"));
            // The world point under the screen centre is compared with the camera centre, and the
            // report gives the distance between them.
            Vector2 picked = cameraController.ScreenToWorld(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f));
            Line("3d pick: centre of screen -> " + F(picked.x, "F3") + "," + F(picked.y, "F3") + " distance to camera target "
                + F((picked - cameraController.Center).magnitude, "F3") + " km");

            CountryId alvaria = new CountryId(0);
            CountryId kass = new CountryId(2);
            Unit enemy = null;
            foreach (Unit u in sim.Units)
            {
                if (u.Owner == kass && !u.Destroyed)
                {
                    enemy = u;
                    break;
                }
            }
            Unit frontTank = null;
            Vector2 front = cap;
            if (enemy != null)
            {
                Point64 enemyPos = enemy.Position;
                Point64 start = enemyPos;
                // Start offsets are tried in order: +1.8 km in X (180000 units), then -4 km in X,
                // +4 km in Y and -4 km in Y. The first one on land is used, otherwise the tank
                // starts on the enemy unit itself.
                foreach (Point64 offset in new[] { new Point64(180000L, 0L), new Point64(-400000L, 0L), new Point64(0L, 400000L), new Point64(0L, -400000L) })
                {
                    Point64 p = new Point64(enemyPos.X + offset.X, enemyPos.Y + offset.Y);
                    if (sim.World.Map.IsLand(p))
                    {
                        start = p;
                        break;
                    }
                }
                // A country-2 infantry division (template 0) is spawned on the enemy unit and a
                // country-0 tank division (template 2) at the start point, and the tank is ordered
                // onto the enemy. Single ticks run, up to 900, until the two are within 1.65e6
                // units (16.5 km).
                Unit infantry = sim.SpawnUnit(kass, enemyPos, "front-inf", sim.Templates(kass)[0]);
                Unit tank = sim.SpawnUnit(alvaria, start, "front-tank", sim.Templates(alvaria)[2]);
                frontTank = tank;
                sim.OrderMove(tank.Id, enemyPos, false);
                for (int i = 0; i < 900 && Geo.Distance(tank.Position, infantry.Position) > 1.65e6; i++)
                    yield return RunTicks(1);
                double gapKm = Geo.Distance(tank.Position, infantry.Position) / 100000d;
                front = (MapCoords.ToUnity(tank.Position) + MapCoords.ToUnity(infantry.Position)) * 0.5f;
                Line("3d front: spawned tank vs infantry division, gap now " + F(gapKm, "F1") + " km");
                // Three more ticks run after the gap closes, before the front shot.
                yield return RunTicks(3);
            }
            else
            {
                Line("3d front: no Kassandria unit, using the capital");
            }
            yield return Shot3D("3d-c-front-3km", front, 3f, 0f, 10);

            // The infantry is looked up again by name for the battle shot, which follows 40 more
            // ticks and waits 150 extra frames.
            Unit frontInf = null;
            foreach (Unit u in sim.Units)
                if (u.Name == "front-inf")
                    frontInf = u;
            if (frontTank != null && frontInf != null)
            {
                yield return RunTicks(40);
                Vector2 battle = (MapCoords.ToUnity(frontTank.Position) + MapCoords.ToUnity(frontInf.Position)) * 0.5f;
                Line("3d battle: tank strength " + F(frontTank.Strength, "F0") + " infantry strength " + F(frontInf.Strength, "F0")
                    + " destroyed " + frontTank.Destroyed + "/" + frontInf.Destroyed);
                yield return Shot3D("3d-h-battle-2km", battle, 2f, 0f, 150);
            }

            Vector2 mountains = cap;
            // Unlike WarScenario, this takes the first Mountains zone.
            foreach (TerrainZone zone in sim.World.Map.Terrain)
            {
                if (zone.Type == TerrainType.Mountains)
                {
                    Rect64 bounds = zone.Bounds;
                    mountains = MapCoords.ToUnity(new Point64((bounds.left + bounds.right) / 2L, (bounds.top + bounds.bottom) / 2L));
                    break;
                }
            }
            yield return Shot3D("3d-d-forest-mountains-4km", mountains, 4f, 0f, 10);

            Vector2 forest = cap;
            foreach (TerrainZone zone in sim.World.Map.Terrain)
            {
                if (zone.Type == TerrainType.Forest && zone.Area.Count != 0 && zone.Area[0].Count != 0)
                {
                    forest = MapCoords.ToUnity(zone.Area[0][0]);
                    break;
                }
            }
            yield return Shot3D("3d-f-forest-2km", forest, 2f, 0f, 10);

            Vector2 rotated = frontTank != null ? MapCoords.ToUnity(frontTank.Position) : cap;
            yield return Shot3D("3d-e-rotated-2km", rotated, 2f, 120f, 10);

            // Tries eight directions 45° apart at 14 units from the capital (0.017453292 converts
            // degrees to radians). It takes the first spot where the 3D height exceeds 0.002 and
            // no city lies within 9 units, otherwise the capital itself.
            Vector2 open = cap;
            foreach (float angle in new[] { 0f, 45f, 90f, 135f, 180f, 225f, 270f, 315f })
            {
                Vector2 at = cap + new Vector2(Mathf.Cos(angle * 0.017453292f), Mathf.Sin(angle * 0.017453292f)) * 14f;
                bool free = View3D.Instance.HeightKm(at.x, at.y) > 0.002f;
                foreach (City c in sim.World.Cities)
                    if ((MapCoords.ToUnity(c.Position) - at).magnitude < 9f)
                        free = false;
                if (free)
                {
                    open = at;
                    break;
                }
            }
            Line("3d open land spot " + F(open.x, "F1") + "," + F(open.y, "F1") + " (capital " + F(cap.x, "F1") + "," + F(cap.y, "F1") + ")");

            // Nearest completed, live, non-checkpoint building of country 0 to its capital.
            Building victim = null;
            foreach (Building b in sim.Buildings)
            {
                if (b.Owner == alvaria && !b.Destroyed && b.Type != BuildingType.Checkpoint && b.Completed
                    && (victim == null || Geo.Distance(b.Position, capital.Position) < Geo.Distance(victim.Position, capital.Position)))
                    victim = b;
            }
            if (victim != null)
            {
                Vector2 victimView = MapCoords.ToUnity(victim.Position);
                cameraController.SetView(victimView, 2f);
                // Waits up to 600 frames for the 3D view to settle on the building before
                // launching.
                for (int i = 0; i < 600 && !View3D.Instance.SettledAt(victimView); i++)
                    yield return null;
                // Stocks 6 and 7 of country 2 and stock 9 of country 0 are set up before 12 drones
                // and 4 cruise missiles are launched.
                sim.Economy(kass).Stock[6] += 30d;
                sim.Economy(kass).Stock[7] += 6d;
                sim.Economy(alvaria).Stock[9] = 120d;
                StrikeTarget target = new StrikeTarget(StrikeTargetKind.Building, victim.Id.Value);
                Line("3d strike: drones " + sim.LaunchStrike(kass, StrikeWeapon.Drone, 12, target) + " cruise " + sim.LaunchStrike(kass, StrikeWeapon.Cruise, 4, target)
                    + " at " + victim.Type);

                bool shot = false;
                bool shotL = false;
                // Runs up to 700 ticks, until both an interception burst and a hit are captured.
                // Each tick only projectiles with EndedTick equal to Tick − 1 are considered. One
                // shot down by a building or unit is preferred over one that arrived, and each
                // kind is captured once.
                for (int i = 0; i < 700 && !(shot && shotL); i++)
                {
                    sim.Step();
                    game.AfterTicks();
                    Projectile killed = null;
                    Projectile arrived = null;
                    foreach (Projectile p in sim.EndedProjectiles)
                    {
                        if (p.EndedTick != sim.Tick - 1L)
                            continue;
                        if ((p.KillerBuilding >= 0 || p.KillerUnit >= 0) && !shotL && killed == null)
                        {
                            killed = p;
                            continue;
                        }
                        if (p.Arrived && !shot && arrived == null)
                            arrived = p;
                    }
                    if (killed != null)
                    {
                        Vector2 end = MapCoords.ToUnity(killed.EndPoint);
                        Vector2 source = end;
                        if (killed.KillerBuilding >= 0 && killed.KillerBuilding < sim.Buildings.Count)
                        {
                            source = MapCoords.ToUnity(sim.Buildings[killed.KillerBuilding].Position);
                        }
                        else if (killed.KillerUnit >= 0)
                        {
                            Unit killer = sim.GetUnit(new UnitId(killed.KillerUnit));
                            if (killer != null)
                                source = MapCoords.ToUnity(killer.Position);
                        }
                        // The view sits 97 % of the way from the shooter to the end point. The
                        // tick fraction is set just before the kill (endFraction − 0.03) and just
                        // after it (+ 0.02), clamped to 0..1; e.g. 0.50 gives 0.47 and 0.52.
                        Vector2 mid = Vector2.Lerp(source, end, 0.97f);
                        float endFraction = (float)killed.EndFraction;
                        game.OverrideTickFraction = Mathf.Max(0f, endFraction - 0.03f);
                        cameraController.SetView(mid, 2f);
                        for (int w = 0; w < 600 && !View3D.Instance.SettledAt(mid); w++)
                            yield return null;
                        for (int w = 0; w < 6; w++)
                            yield return null;
                        yield return Shot("3d-l-intercept-2km", mid, 2f);
                        game.OverrideTickFraction = Mathf.Min(1f, endFraction + 0.02f);
                        yield return null;
                        yield return null;
                        yield return Shot("3d-l2-burst-2km", mid, 2f);
                        Line("3d intercept shots: killer " + killed.KillerBuilding + "/" + killed.KillerUnit + " endFraction " + F(endFraction, "F2"));
                        shotL = true;
                        game.OverrideTickFraction = null;
                    }
                    else if (arrived != null)
                    {
                        Vector2 mid = MapCoords.ToUnity(arrived.EndPoint);
                        // An arrival is framed at tick fraction 0.92 and then at 1.0, both centred
                        // on the end point.
                        game.OverrideTickFraction = 0.92f;
                        cameraController.SetView(mid, 2f);
                        for (int w = 0; w < 600 && !View3D.Instance.SettledAt(mid); w++)
                            yield return null;
                        for (int w = 0; w < 6; w++)
                            yield return null;
                        yield return Shot("3d-i-strike-2km", mid, 2f);
                        game.OverrideTickFraction = 1f;
                        yield return null;
                        yield return null;
                        yield return Shot("3d-i2-hit-2km", mid, 2f);
                        Line("3d hit shots at " + F(mid.x, "F1") + "," + F(mid.y, "F1"));
                        shot = true;
                        game.OverrideTickFraction = null;
                    }
                }
                if (!shot)
                    Line("3d strike: no projectile in frame captured");
                if (!shotL)
                    Line("3d strike: no interception burst captured");
                // The override is cleared and 200 more ticks are stepped without yielding frames.
                game.OverrideTickFraction = null;
                for (int i = 0; i < 200; i++)
                {
                    sim.Step();
                    game.AfterTicks();
                }
            }

            // The damage demo and the gallery are switched on only for their shots at the open
            // spot found above; yaw and camera are reset at the end.
            yield return Shot3D("3d-j-air-wings-4km", cap, 4f, 0f, 60);
            View3D.Instance.DamageDemoCenter = open;
            View3D.Instance.DamageDemoOn = true;
            yield return Shot3D("3d-k-damaged-2km", open, 2f, 0f, 150);
            View3D.Instance.DamageDemoOn = false;
            View3D.Instance.GalleryCenter = open;
            View3D.Instance.GalleryOn = true;
            View3D.Instance.GalleryPass = 0;
            yield return Shot3D("3d-g-gallery", open, 1.5f, 0f, 10);
            View3D.Instance.GalleryPass = 1;
            yield return Shot3D("3d-g2-gallery-buildings", open, 1.5f, 0f, 10);
            View3D.Instance.GalleryOn = false;
            View3D.Instance.Yaw = 0f;
            cameraController.SetView(cap, 400f);
        }

        /// <summary>
        /// Sums the DMZ areas of all active treaties, both sides, dividing by 1e6, the scale the
        /// sovereignty log also uses for km2. Abs drops any sign the area carries.
        /// </summary>
        double DmzKm2()
        {
            double total = 0d;
            foreach (ActiveTreaty t in game.Sim.Treaties)
                total += Math.Abs(Geo.Area(t.DmzA)) / 1e6 + Math.Abs(Geo.Area(t.DmzB)) / 1e6;
            return total;
        }

        /// <summary>
        /// Counts the units of owner standing on positions controlled by landOwner.
        /// </summary>
        int UnitsOnForeignControlledLand(CountryId owner, CountryId landOwner)
        {
            int count = 0;
            foreach (Unit u in game.Sim.Units)
                if (u.Owner == owner && game.Sim.World.Control.OwnerAt(u.Position) == landOwner)
                    count++;
            return count;
        }

        /// <summary>
        /// Peace between countries 0 and 1. It logs war scores, exhaustion and desire, then opens
        /// the treaty editor with the RecognizeLine preset, a DMZ on side B and 2 years of
        /// non-aggression. After logging the evaluation and districts it proposes the treaty, signs
        /// it anyway if it is not signed, and logs sovereignty, DMZ and withdrawal results. Finally
        /// country 2 declares war on 0, proposals are raised and the ceasefire is accepted through
        /// the HUD.
        /// </summary>
        IEnumerator TreatyScenario()
        {
            Simulation sim = game.Sim;
            CountryId alvaria = new CountryId(0);
            CountryId borea = new CountryId(1);
            fog.Enabled = false;
            game.Paused = true;
            // The stats are refreshed before they are read for the log.
            sim.RefreshDiplomacyStats();
            Line("diplomacy: WarScore(0,1) " + F(sim.WarScore(alvaria, borea), "F2") + " WarScore(1,0) " + F(sim.WarScore(borea, alvaria), "F2")
                + " Exhaustion(0,1) " + F(sim.Exhaustion(alvaria, borea), "F2") + " Exhaustion(1,0) " + F(sim.Exhaustion(borea, alvaria), "F2")
                + " Desire(0,1) " + F(sim.Desire(alvaria, borea), "F2") + " Desire(1,0) " + F(sim.Desire(borea, alvaria), "F2"));
            Line("diplomacy: occupied_km2 0->1 " + F(sim.OccupiedKm2(alvaria, borea), "F0") + " 1->0 " + F(sim.OccupiedKm2(borea, alvaria), "F0")
                + " relation(0,1) " + F(sim.Diplomacy.Relation(alvaria, borea), "F0"));
            hud.OpenCountryWindow(borea);
            map.FlushAll();
            yield return Shot("o-diplomacy-window", _frontCentre, 400f);
            hud.CloseCountryWindow();

            Stopwatch sw = Stopwatch.StartNew();
            hud.OpenTreatyEditor(borea, null);
            Treaty draft = hud.EditorTreaty;
            draft.ApplyPreset(TreatyPreset.RecognizeLine);
            draft.DmzOnB = true;
            draft.NonAggressionYears = 2;
            hud.SelectDistrict(0);
            hud.RefreshEditor(true);
            Line("editor_open_ms " + F(sw.Elapsed.TotalMilliseconds, "F1") + " districts " + draft.Districts.Count);
            // Shifts the view 388 screen pixels to the right, converted to km. At 1080 px high,
            // 400 / 1080 ≈ 0.370 km per px, so the shift is about 143.7 km; Max(1, …) guards
            // against a zero height.
            float kmPerPixel = 400f / Mathf.Max(1, Screen.height);
            Vector2 editorView = _frontCentre + new Vector2(388f * kmPerPixel, 0f);
            yield return Shot("p-treaty-editor", editorView, 400f);

            TreatyEvaluation eval = hud.EditorEvaluation;
            StringBuilder terms = new StringBuilder();
            foreach (KeyValuePair<EvalTerm, double> term in eval.Terms)
                terms.Append(term.Key).Append('=').Append(F(term.Value, "F1")).Append(' ');
            Line("treaty evaluation (Borea): total " + F(eval.Total, "F1") + " value " + F(eval.Value, "F1") + " desire " + F(eval.Desire, "F1")
                + " accepts " + eval.Accepts + " refusal " + eval.Refusal + " terms " + terms);
            foreach (TreatyDistrict d in draft.Districts)
                Line("district " + d.Index + " '" + hud.DistrictName(d) + "' " + F(d.AreaKm2, "F0") + " km2 occupier " + d.Occupier.Value
                    + " sovereign " + d.Sovereign.Value + " cityValue " + F(d.CityValue, "F0") + " action " + d.Action);

            double alvariaBefore = sim.World.Sovereignty.Area(alvaria) / 1e6;
            double boreaBefore = sim.World.Sovereignty.Area(borea) / 1e6;
            // A clone is proposed, so the editor's draft itself is not handed to the simulation; a
            // non-Signed result leads to SignTreaty on the same clone.
            Treaty proposal = draft.Clone();
            ProposeResult result = sim.ProposePeace(proposal);
            Line("ProposePeace result " + result + " (Borea total " + (sim.LastEvaluation != null ? F(sim.LastEvaluation.Total, "F1") : "-") + ")");
            if (result != ProposeResult.Signed)
            {
                sim.SignTreaty(proposal);
                Line("treaty forced for the screenshot");
            }
            hud.CloseTreatyEditor(true);
            game.PumpEvents();
            map.FlushAll();
            Line("sovereignty_km2 Alvaria " + F(alvariaBefore, "F0") + " -> " + F(sim.World.Sovereignty.Area(alvaria) / 1e6, "F0")
                + ", Borea " + F(boreaBefore, "F0") + " -> " + F(sim.World.Sovereignty.Area(borea) / 1e6, "F0"));
            Line("dmz_km2 " + F(DmzKm2(), "F0") + " treaties " + sim.Treaties.Count + " status(0,1) " + sim.Diplomacy.Status(alvaria, borea)
                + " nap_until_tick " + sim.Diplomacy.NonAggressionUntil(alvaria, borea));
            Line("borea_units_on_alvaria_controlled_land " + UnitsOnForeignControlledLand(borea, alvaria)
                + " alvaria_units_on_borea_controlled_land " + UnitsOnForeignControlledLand(alvaria, borea));
            int inDmz = 0;
            foreach (Unit u in sim.Units)
                if (sim.InDemilitarizedZone(u.Owner, u.Position))
                    inDmz++;
            Line("units_inside_own_dmz " + inDmz);
            Line("event_counts: UnitsWithdrawn=" + Count(SimEventType.UnitsWithdrawn) + " TreatySigned=" + Count(SimEventType.TreatySigned)
                + " BuildingDismantled=" + Count(SimEventType.BuildingDismantled) + " UnitsDisbanded=" + Count(SimEventType.UnitsDisbanded));
            // One frame passes before the overlay's DMZ vertex count is read.
            yield return null;
            Line("dmz_overlay_vertices " + treatyOverlay.DmzVertices);
            yield return Shot("q-after-treaty-400km", _frontCentre, 400f);
            yield return Shot("q2-after-treaty-60km", _frontCentre, 60f);

            CountryId kass = new CountryId(2);
            sim.DeclareWar(kass, alvaria, false);
            Line("DeclareWar(2,0) -> status " + sim.Diplomacy.Status(kass, alvaria));
            Line("ProposeCeasefire(2,0) -> " + sim.ProposeCeasefire(kass, alvaria));
            Line("ProposeAlliance(3,0) -> " + sim.ProposeAlliance(new CountryId(3), alvaria, false));
            game.PumpEvents();
            yield return Shot("r-proposals", _frontCentre, 400f);
            Line("tray cards " + hud.TrayProposals.Count + " paused " + game.Paused);
            // Iterates over a copy of the proposals; every ceasefire found is accepted through the
            // HUD handler and the new status is logged.
            foreach (Proposal p in new List<Proposal>(sim.Proposals))
            {
                if (p.Kind == ProposalKind.Ceasefire)
                {
                    hud.HudAnswerProposal(p.Id, true);
                    Line("ceasefire accepted via HUD handler -> status(2,0) " + sim.Diplomacy.Status(kass, alvaria));
                }
            }
            Line("treaty phase done, events: " + string.Join(" | ", game.Messages));
        }

        /// <summary>
        /// TryGetValue leaves n at 0 when the type has no entry.
        /// </summary>
        int Count(SimEventType type)
        {
            int n;
            game.EventCounts.TryGetValue(type, out n);
            return n;
        }

        static double Average(List<double> values)
        {
            if (values.Count == 0)
                return 0d;
            double sum = 0d;
            foreach (double v in values)
                sum += v;
            return sum / values.Count;
        }

        /// <summary>
        /// Starts at 0, so an empty list gives 0 and the result is never below 0.
        /// </summary>
        static double Max(List<double> values)
        {
            double max = 0d;
            foreach (double v in values)
                max = Math.Max(max, v);
            return max;
        }

        /// <summary>
        /// Completes pending UI animations unless _keepAnim is set, moves the camera, and waits
        /// three frames while summing their unscaled durations. It then waits for the end of the
        /// frame so the whole frame is rendered before capture. The texture is written as name.png
        /// under _dir and destroyed, and the log gives the average frame time, e.g. 16, 17 and 18
        /// ms give 17.0.
        /// </summary>
        IEnumerator Shot(string name, Vector2 center, float viewHeightKm)
        {
            if (!_keepAnim)
                UiAnim.CompleteAll();
            Stopwatch sw = Stopwatch.StartNew();
            cameraController.SetView(center, viewHeightKm);
            float frameSum = 0f;
            for (int i = 0; i < 3; i++)
            {
                yield return null;
                frameSum += Time.unscaledDeltaTime;
            }
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            string path = Path.Combine(_dir, name + ".png");
            File.WriteAllBytes(path, ImageConversion.EncodeToPNG(tex));
            Destroy(tex);
            Line("shot " + name + " tick " + game.Sim.Tick + " view_height_km " + F(cameraController.ViewHeightKm, "F2") + " frame_ms " + F(frameSum / 3f * 1000f, "F1")
                + " total_ms " + F(sw.Elapsed.TotalMilliseconds, "F0") + " -> " + path);
        }
    }
}
