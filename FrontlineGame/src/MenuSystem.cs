/*
 * Runs the game's menus from one object that is created after the first scene loads and kept
 * across scene loads. On each scene load it finds the game controller and HUD again, applies
 * settings, and uses static flags to decide whether to show the main menu, the new-game page, or
 * nothing. Pages (main, new game, pause, saves, settings) are built in code under one canvas.
 * Building a page destroys the previous one, and while a page is open the game is paused again
 * every frame. The main menu hides the other root canvases and map markers, lays a dark backdrop
 * over the map and slowly drifts the camera. New worlds, new games, loads and exits all reload the
 * scene, so flags set before the reload tell the next boot what to show. Rotating autosaves are
 * also written from here.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Frontline.Core;
using Frontline.Core.Sim;
using Frontline.Core.Save;
using Frontline.Core.World;
using Frontline.Game.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Frontline.Game
{
    /// <summary>
    /// Игровые меню в стиле окон: пауза, сохранения, настройки, главное меню.
    /// Открытое меню останавливает игру.
    /// </summary>
    public sealed class MenuSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it points at the object Bootstrap created.
        /// </summary>
        public static MenuSystem Instance;

        /// <summary>
        /// Looked up again on every Boot, because each scene load brings a new controller and HUD.
        /// </summary>
        GameController _game;
        GameHud _hud;
        Canvas _canvas;
        /// <summary>
        /// Root of the current page. Null means no page is open, and Open is derived from it.
        /// </summary>
        GameObject _page;
        /// <summary>
        /// GoBack chooses its target from this value, and Close resumes the game only when it is
        /// Pause.
        /// </summary>
        PageKind _kind;
        /// <summary>
        /// Holds "pause", "main" or "". On the Saves and Settings pages, GoBack returns to pause
        /// only for "pause"; any other value returns to the main menu.
        /// </summary>
        string _backTo = "";
        /// <summary>
        /// Index into the world's country list. ShowNewGame clamps it to the current world's size
        /// before using it.
        /// </summary>
        int _country;
        /// <summary>
        /// Index picked on the difficulty segment (0 easy, 1 normal, 2 hard). It is passed to
        /// NewGameOptions and GameSession.
        /// </summary>
        int _difficulty = 1;
        /// <summary>
        /// Raw text from the seed field. ChosenWorld turns anything that is not a positive number
        /// into seed 1.
        /// </summary>
        string _seedText = "1";
        string _slotName = "save";
        /// <summary>
        /// Full path of the highlighted save row. RefreshSaveSelection compares it with each row's
        /// key.
        /// </summary>
        string _selectedSave = "";
        /// <summary>
        /// Simulation tick of the last autosave. -1 means "not set yet": Update then takes the
        /// current tick, so the first autosave comes a full interval after boot rather than at
        /// once.
        /// </summary>
        float _autosaveTickMark = -1f;
        /// <summary>
        /// Cycles 1, 2, 3, 1: the update 'i % 3 + 1' turns 0 into 1, 1 into 2, 2 into 3 and 3 into
        /// 1.
        /// </summary>
        int _autosaveIndex;
        /// <summary>
        /// Only objects and canvases that were actually switched off for the main menu go here, so
        /// restoring them never turns on something that was already off.
        /// </summary>
        readonly List<GameObject> _hiddenObjects = new List<GameObject>();
        readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
        /// <summary>
        /// True when the command line has either scripted-run flag. It keeps the main menu from
        /// opening at boot and stops the camera drift.
        /// </summary>
        bool _scripted;
        /// <summary>
        /// Set before a scene reload and read by the next Boot, which then clears it. True means
        /// skip the main menu, as after a load or a new game.
        /// </summary>
        static bool _skipMenuNext;
        /// <summary>
        /// Makes the next Boot show the main menu even in a scripted run. Set by GenerateWorld and
        /// ExitToMenu.
        /// </summary>
        static bool _forceMenuNext;
        /// <summary>
        /// Makes the next Boot open the new-game page on the country step, provided the main menu
        /// opened.
        /// </summary>
        static bool _newGameNext;
        /// <summary>
        /// When not null, SaveDir returns it unchanged and ignores the scripted setting.
        /// </summary>
        public static string SaveDirOverride;

        public bool Open => _page != null;
        /// <summary>
        /// Stays true from ShowMain until Close. New-game, saves and settings pages opened from the
        /// main menu keep it true, so the hidden HUD, the backdrop and the drift remain in place
        /// under them.
        /// </summary>
        public bool MainOpen { get; private set; }

        /// <summary>
        /// Public handles to the main-menu buttons and the last built save row, for code outside
        /// this class.
        /// </summary>
        public MenuButtonRef ContinueButton { get; private set; }
        public MenuButtonRef[] MenuButtons { get; private set; }
        public UiHover SavesHover { get; private set; }
        public GameObject SavesFirstRow { get; private set; }

        /// <summary>
        /// Save folder in this order: an override if one is set, a temporary cache folder in
        /// scripted runs, otherwise "saves" under the persistent data path.
        /// </summary>
        public static string SaveDir
        {
            get
            {
                if (SaveDirOverride != null) return SaveDirOverride;
                return GameSettings.Scripted
                    ? System.IO.Path.Combine(Application.temporaryCachePath, "scripted-saves")
                    : System.IO.Path.Combine(Application.persistentDataPath, "saves");
            }
        }

        // Новая игра проходит в два окна на весь экран: мир, затем страна и правитель
        int _ngStep = 1;
        /// <summary>
        /// Index 0..3 into the size tables below.
        /// </summary>
        int _mapSize = 1;
        /// <summary>
        /// Lakes and mountains are segment indices 0..2, passed to the world generator unchanged.
        /// </summary>
        int _mapLakes = 1;
        int _mapMountains = 1;
        /// <summary>
        /// Requested country count. Every use clamps it to 2..MapMaxCountries for the current size.
        /// </summary>
        int _mapCountries = 4;
        /// <summary>
        /// Cast to MapShape and MapClimate; the segment label order must match the enum values.
        /// </summary>
        int _mapShape;
        int _mapClimate;
        /// <summary>
        /// Empty strings mean default names, as the hint on the country step says.
        /// </summary>
        string _countryName = "";
        string _rulerName = "";
        string _dynastyName = "";
        bool _rulerFemale;
        int _government = -1; // -1: у страны в этом мире свой государственный строй
        int _startResources = 1; // 0 скудные, 1 обычные, 2 богатые
        // Объекты карты, которые прячутся за главным меню
        static readonly string[] MarkerObjects =
            {"UnitMesh", "AirMesh", "BuildingMesh", "PowerMesh", "BridgeMesh"};
        /// <summary>
        /// The next five arrays run in parallel, indexed by _mapSize. For example, size 2 gives a
        /// 2100 × 1400 km map with up to 8 countries and 6 by default.
        /// </summary>
        static readonly string[] MapSizeNames = {"Малая", "Средняя", "Большая", "Огромная"};
        static readonly long[] MapWidths = {1050L, 1500L, 2100L, 2700L};
        static readonly long[] MapHeights = {700L, 1000L, 1400L, 1800L};
        static readonly int[] MapMaxCountries = {4, 6, 8, 8};
        static readonly int[] MapDefaultCountries = {3, 4, 6, 8};
        /// <summary>
        /// Found lazily. Boot clears it so the camera of the freshly loaded scene is picked up.
        /// </summary>
        CameraController _cam;
        FogView _fog;
        /// <summary>
        /// Fog state from before the main menu hid it. Fog is turned back on only if it was on.
        /// </summary>
        bool _fogWas;
        GameObject _backdrop;
        /// <summary>
        /// Unscaled seconds of drift since the main menu was first shown. It does not advance while
        /// drift is paused.
        /// </summary>
        float _driftT;
        /// <summary>
        /// Glide state: progress 0..1 plus start and end view (centre and height) for a 0.8-second
        /// camera move.
        /// </summary>
        bool _gliding;
        bool _driftPaused;
        bool _resumeAfterGlide;
        float _glideT;
        float _gFromH, _gToH;
        Vector2 _gFromC, _gToC;
        /// <summary>
        /// Static, so the backdrop texture is built once and reused by every scene.
        /// </summary>
        static Texture2D _bgTex;

        /// <summary>
        /// Runs once, after the first scene loads. Later scenes are handled by the sceneLoaded
        /// handler added in Awake.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            // Runs before the menu object exists, so the first save list already sees any copied
            // files.
            MigrateSaves();
            new GameObject("MenuSystem").AddComponent<MenuSystem>();
        }

        /// <summary>
        /// Одноразово переносит сохранения из папки, в которой их хранили
        /// сборки с прежним названием компании. Прежняя папка не трогается.
        /// </summary>
        static void MigrateSaves()
        {
            // Scripted runs keep their saves in the temporary folder, so there is nothing to move.
            if (GameSettings.Scripted) return;
            // Any IO error is logged as a warning and the game goes on. Files copied before the
            // error stay in the new folder.
            try
            {
                string newDir = System.IO.Path.Combine(Application.persistentDataPath, "saves");
                // The old path comes from swapping one folder-name fragment in the persistent data
                // path.
                string oldDir = System.IO.Path.Combine(
                    Application.persistentDataPath.Replace("NorneVio Studio", "DefaultCompany"), "saves");
                // Equal paths mean the fragment was not found. An existing new folder ends the
                // copy for good, so after the first successful run this always returns here.
                if (oldDir == newDir || System.IO.Directory.Exists(newDir)) return;
                if (!System.IO.Directory.Exists(oldDir)) return;
                System.IO.Directory.CreateDirectory(newDir);
                // Copies only top-level .fls files, and never overwrites a file that is already
                // there.
                foreach (string file in System.IO.Directory.GetFiles(oldDir, "*.fls"))
                    System.IO.File.Copy(file, System.IO.Path.Combine(newDir, System.IO.Path.GetFileName(file)), false);
            }
            catch (System.Exception e) { Debug.LogWarning("Frontline: could not copy the old saves: " + e.Message); }
        }

        /// <summary>
        /// Matches whole arguments only; a flag that is part of a longer argument is not found.
        /// </summary>
        static bool HasArg(string a) => System.Array.IndexOf(System.Environment.GetCommandLineArgs(), a) >= 0;

        /// <summary>
        /// Started from Awake and again after every scene load. It rebinds scene objects and
        /// decides which menu the new scene opens with.
        /// </summary>
        IEnumerator Boot()
        {
            // Two frames pass before the search, so scene objects created in their own start-up
            // code exist by then.
            yield return null; // дать появиться объектам сцены
            yield return null;
            _game = FindFirstObjectByType<GameController>();
            _hud = FindFirstObjectByType<GameHud>();
            // The old camera belongs to the previous scene. UpdateCamera looks the new one up.
            _cam = null;
            // Новый мир пересоздаёт объекты сцены: закрытые скрытием объекты
            // старого мира уходят вместе со сценой, их надо только забыть
            if (MainOpen || _page != null)
                Close();
            // Close re-enables stored objects only when the main menu was open; clearing both
            // lists here also drops entries that point into the unloaded scene.
            _hiddenObjects.Clear();
            _hiddenCanvases.Clear();
            _fog = null;
            GameSettings.Apply();
            // Autosave timing restarts for the newly loaded game.
            _autosaveTickMark = -1f;
            _scripted = HasArg("-frontline-shots") || HasArg("-frontline-soak");
            // The && binds first. An unscripted run after loading a save (skip set, force clear)
            // gets no menu, while force shows the menu even in a scripted run.
            if (!_scripted && !_skipMenuNext || _forceMenuNext) ShowMain();
            // After GenerateWorld the reloaded scene opens straight on step 1 (country and ruler)
            // of the new-game page.
            if (_newGameNext && MainOpen) { _ngStep = 1; ShowNewGame(); }
            // All three flags apply to one Boot only.
            _newGameNext = false;
            _skipMenuNext = false;
            _forceMenuNext = false;
            // The top bar, notification column and panels are created after the menu decision on
            // every boot.
            TopBar.Create();
            NotificationsColumn.Create();
            Panels.Create();
        }

        /// <summary>
        /// Runs once, for the object Bootstrap creates.
        /// </summary>
        void Awake()
        {
            Instance = this;
            // The menu canvas is a child of this object, so it persists across scene loads too.
            DontDestroyOnLoad(gameObject);
            // Each later scene load starts a new Boot.
            SceneManager.sceneLoaded += (_, _) => StartCoroutine(Boot());
            // Sort order 200 matters: HideHud hides only root canvases sorted below 200, so this
            // canvas stays visible.
            _canvas = UiFactory.Canvas("MenuCanvas", 200, true);
            _canvas.transform.SetParent(transform, false);
            // Starts the first Boot directly for the scene that is already present.
            StartCoroutine(Boot());
        }

        /// <summary>
        /// Set in LateUpdate and read by the next Update's Escape handling.
        /// </summary>
        bool _selectionWasActive, _placementWasActive;
        UnitSelection _sel;
        BuildPlacement _plc;

        /// <summary>
        /// Captures selection and placement state after every script's Update has run.
        /// </summary>
        void LateUpdate()
        {
            // Состояние запоминается после Update: Escape, снявший выделение или
            // отменивший постройку, в следующем кадре не должен открыть паузу
            if (_sel == null) _sel = FindFirstObjectByType<UnitSelection>();
            if (_plc == null) _plc = FindFirstObjectByType<BuildPlacement>();
            // Any selected unit, building, city or bridge counts as an active selection.
            _selectionWasActive = _sel != null && (_sel.Selected.Count > 0 || _sel.SelectedBuilding != null
                || _sel.SelectedCity != null || _sel.SelectedBridge != null);
            _placementWasActive = _plc != null && _plc.Active;
        }

        /// <summary>
        /// Handles Escape, keeps the game paused under open pages, moves the camera and writes
        /// autosaves.
        /// </summary>
        void Update()
        {
            // Until the simulation exists, Escape, camera motion and autosave all do nothing.
            if (_game == null || _game.Sim == null) return;
            var kb = Keyboard.current;
            // Escape goes to the first of these that applies: cancel an open dialog; go back from
            // an open page; if nothing was selected or being placed last frame and the HUD is not
            // picking, close the top stacked UI element; only if none was closed, open the pause
            // menu.
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                if (ConfirmDialog.IsOpen) ConfirmDialog.Cancel();
                else if (Open) GoBack();
                else if (!_selectionWasActive && !_placementWasActive)
                {
                    if (_hud == null || !_hud.PickingActive)
                        if (!UiStack.CloseTop())
                            ShowPause();
                }
            }
            // Repeated every frame, so nothing else can unpause the game while a page is open.
            if (Open) _game.Paused = true;
            // Runs even with no page open, so a glide that was already started finishes.
            UpdateCamera();
            if (_autosaveTickMark < 0) _autosaveTickMark = _game.Sim.Tick;
            // An autosave is written once the simulation has moved AutosaveDays days' worth of
            // ticks past the mark. A setting of 0 turns autosave off.
            if (GameSettings.AutosaveDays > 0 && _game.Sim.Tick - _autosaveTickMark >= GameSettings.AutosaveDays * RealmRules.TicksPerDay)
            { _autosaveTickMark = _game.Sim.Tick; _autosaveIndex = _autosaveIndex % 3 + 1;
              // Writes autosave-1.fls to autosave-3.fls in turn, overwriting the oldest of the
              // three. BuildSaveRow marks these rows by their name prefix.
              _game.SaveGame(System.IO.Path.Combine(SaveDir, "autosave-" + _autosaveIndex + ".fls")); }
        }

        /// <summary>
        /// Main and None have no case, so Escape on the main page itself does nothing.
        /// </summary>
        void GoBack()
        {
            switch (_kind)
            {
                // Pause closes and resumes play; the new-game page always goes back to the main
                // menu.
                case PageKind.Pause: Close(); break;
                case PageKind.NewGame: ShowMain(); break;
                case PageKind.Saves:
                case PageKind.Settings: if (_backTo == "pause") ShowPause(); else ShowMain(); break;
            }
        }

        /// <summary>
        /// Hides the map's marker meshes and fog while the main menu is open. Called with false, it
        /// restores what it hid.
        /// </summary>
        void HideBackdropMarkers(bool hide)
        {
            if (hide)
            {
                foreach (string n in MarkerObjects)
                {
                    // GameObject.Find returns only an active object, the first one with that name.
                    var m = GameObject.Find(n);
                    // Only objects that this call switched off are recorded for restoring.
                    if (m != null && m.activeSelf) { m.SetActive(false); _hiddenObjects.Add(m); }
                }
                if (_fog == null) _fog = FindFirstObjectByType<FogView>();
                // The previous fog state is saved before turning it off, so that restoring does
                // not turn on fog that was off.
                if (_fog != null) { _fogWas = _fog.Enabled; _fog.Enabled = false; }
            }
            else
            {
                // Skips entries whose objects were destroyed in the meantime.
                foreach (var m in _hiddenObjects) if (m != null) m.SetActive(true);
                _hiddenObjects.Clear();
                if (_fog != null && _fogWas) _fog.Enabled = true;
            }
        }

        /// <summary>
        /// Camera centre for the idle drift: it moves along sine waves around the map centre, up to
        /// 18% of the map width sideways and 5% of its height vertically. At t = 0 the x offset is
        /// 0 and the y offset is about 0.042 × height (0.05 × sin 1).
        /// </summary>
        Vector2 DriftCenter(float t)
        {
            Rect b = _game.map.Bounds;
            Vector2 c = b.center;
            c.x += 0.18f * b.width * Mathf.Sin(0.0556f * t);
            c.y += 0.05f * b.height * Mathf.Sin(0.03892f * t + 1f);
            return c;
        }

        /// <summary>
        /// View height is 1.24 × FitSize, swinging ±4%, that is, between about 1.19 and 1.29 ×
        /// FitSize.
        /// </summary>
        float DriftHeight(float t) =>
            _cam.FitSize * 2f * 0.62f * (1f + 0.04f * Mathf.Sin(0.02224f * t));

        /// <summary>
        /// Starts a 0.8-second move from the camera's current view to the given one. It does
        /// nothing if there is no camera.
        /// </summary>
        void GlideTo(Vector2 center, float height)
        {
            if (_cam == null) _cam = FindFirstObjectByType<CameraController>();
            if (_cam == null) return;
            _gFromC = _cam.Center;
            _gFromH = _cam.ViewHeightKm;
            _gToC = center;
            _gToH = height;
            _glideT = 0f;
            _gliding = true;
        }

        /// <summary>
        /// Advances a glide when one is running, otherwise the main-menu drift. The two never run
        /// in the same frame.
        /// </summary>
        void UpdateCamera()
        {
            if (_cam == null) _cam = FindFirstObjectByType<CameraController>();
            if (_cam == null) return;
            // Unscaled time keeps the motion independent of Time.timeScale.
            float dt = Time.unscaledDeltaTime;
            if (_gliding)
            {
                // Dividing by 0.8 makes a glide last 0.8 seconds.
                _glideT += dt / 0.8f;
                // Ease in and out. For example, _glideT 0.25 gives k = 3·0.0625 − 2·0.015625 =
                // 0.15625, and 0.5 gives 0.5.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_glideT));
                _cam.SetView(Vector2.Lerp(_gFromC, _gToC, k), Mathf.Lerp(_gFromH, _gToH, k));
                if (_glideT >= 1f)
                {
                    _gliding = false;
                    // A glide started by ResumeDrift hands control back to the drift when it ends.
                    if (_resumeAfterGlide) { _resumeAfterGlide = false; _driftPaused = false; }
                }
                // A glide also runs outside the main menu, as in GlideToCountry, and holds its end
                // view afterwards.
                return;
            }
            // No drift while the main menu is closed, while drift is paused, or in scripted runs.
            if (!MainOpen || _driftPaused || _scripted) return;
            _driftT += dt;
            _cam.SetView(DriftCenter(_driftT), DriftHeight(_driftT));
        }

        /// <summary>
        /// Freezes the drift and cancels any pending resume, so a glide to a country stays where it
        /// ends.
        /// </summary>
        void PauseDrift()
        {
            _driftPaused = true;
            _resumeAfterGlide = false;
        }

        /// <summary>
        /// Glides back to where the drift stands at the frozen _driftT, then resumes it from there,
        /// so the drift continues without a jump.
        /// </summary>
        void ResumeDrift()
        {
            if (!_driftPaused || _cam == null) return;
            _resumeAfterGlide = true;
            GlideTo(DriftCenter(_driftT), DriftHeight(_driftT));
        }

        // Затемнение за главным меню: плотное слева, под кнопками, и прозрачнее справа
        static Texture2D BackdropTexture()
        {
            // Built on first use only.
            if (_bgTex != null) return _bgTex;
            // 128 × 72 keeps a 16:9 shape. Bilinear filtering smooths it when it is stretched over
            // the screen.
            _bgTex = new Texture2D(128, 72, TextureFormat.RGBA32, false);
            _bgTex.wrapMode = TextureWrapMode.Clamp;
            _bgTex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 72; y++)
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;
                    // Horizontal ramp: alpha 0.95 across the left 30%, then falling linearly to
                    // 0.2 at 60%, then 0.2 to the right edge. At u = 0.45 the alpha is 0.575.
                    float a = u < 0.3f ? 0.95f : u < 0.6f ? Mathf.Lerp(0.95f, 0.2f, (u - 0.3f) / 0.3f) : 0.2f;
                    float nx = (x + 0.5f) / 128f * 2f - 1f;
                    float ny = (y + 0.5f) / 72f * 2f - 1f;
                    // Vignette: the distance from the centre in −1..1 coordinates, divided by 1.3
                    // and clamped. A corner (√2 ≈ 1.41) clamps to 1 and adds 0.3 to the alpha.
                    float v = Mathf.Clamp01(Mathf.Sqrt(nx * nx + ny * ny) / 1.3f);
                    // Pixels are white so that the RawImage colour sets the tint and the texture
                    // supplies only the alpha.
                    _bgTex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(a + 0.3f * v * v)));
                }
            // Uploads the pixels and makes the texture no longer readable on the CPU side.
            _bgTex.Apply(false, true);
            return _bgTex;
        }

        /// <summary>
        /// Called with true, it turns off every other enabled root canvas sorted below 200 and
        /// records them. Called with false, it re-enables the recorded ones.
        /// </summary>
        void HideHud(bool hide)
        {
            if (hide)
            {
                foreach (var cv in FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                    if (cv.isRootCanvas && cv != _canvas && cv.sortingOrder < 200 && cv.enabled) { cv.enabled = false; _hiddenCanvases.Add(cv); }
                return;
            }
            foreach (var cv in _hiddenCanvases) if (cv != null) cv.enabled = true;
            _hiddenCanvases.Clear();
        }

        /// <summary>
        /// Destroys the previous page, so only one page exists at a time. The new page is stretched
        /// over the menu canvas.
        /// </summary>
        Transform NewPage(PageKind kind)
        {
            if (_page != null) Destroy(_page);
            _kind = kind;
            _page = UiFactory.Stretched(_canvas.transform, "Page " + kind).gameObject;
            return _page.transform;
        }

        /// <summary>
        /// Removes the current page and, if the main menu was open, restores the HUD, the markers
        /// and the backdrop.
        /// </summary>
        public void Close()
        {
            // Only the pause menu resumes the game; other pages leave its pause as it is.
            bool resume = _kind == PageKind.Pause;
            // Destroy takes effect at the end of the frame, but _page is cleared at once, so Open
            // becomes false immediately.
            if (_page != null) Destroy(_page);
            _page = null;
            _kind = PageKind.None;
            if (MainOpen)
            {
                HideHud(false);
                HideBackdropMarkers(false);
                if (_backdrop != null) Destroy(_backdrop);
                _backdrop = null;
            }
            // Drift and glide state reset here so the next ShowMain starts fresh.
            MainOpen = false;
            _driftPaused = false;
            _gliding = false;
            _backTo = "";
            if (resume && _game != null) _game.Paused = false;
        }

        /// <summary>
        /// Colour of the country with that index on the current map, fully opaque.
        /// </summary>
        static Color32 CountryColor(GameController g, int country) =>
            g.map.CountryColor(new CountryId(country), 255);

        /// <summary>
        /// Shows the main menu. On first entry it hides the HUD and markers, builds the backdrop
        /// and restarts the drift. When returning from a sub-page it only resumes the drift, with a
        /// glide if the drift was paused.
        /// </summary>
        public void ShowMain()
        {
            // "First" means the main menu was not already open. Coming back from new game, saves
            // or settings keeps MainOpen true.
            bool first = !MainOpen;
            _backTo = "";
            if (first)
            {
                HideHud(true);
                HideBackdropMarkers(true);
                _driftPaused = false;
                _gliding = false;
                _driftT = 0f;
                // Removes a leftover backdrop before a new one is made.
                if (_backdrop != null) Destroy(_backdrop);
                var bd = new GameObject("MainBackdrop", typeof(RectTransform), typeof(CanvasGroup), typeof(RawImage));
                bd.transform.SetParent(_canvas.transform, false);
                // First sibling, so the backdrop is drawn under every page.
                bd.transform.SetAsFirstSibling();
                var br = (RectTransform)bd.transform;
                br.anchorMin = Vector2.zero;
                br.anchorMax = Vector2.one;
                br.offsetMax = br.offsetMin = Vector2.zero;
                var img = bd.GetComponent<RawImage>();
                img.texture = BackdropTexture();
                // The dark tint colour. The texture's alpha shapes where the tint is dense.
                img.color = new Color32(7, 11, 16, 255);
                // As a raycast target, it stops UI raycasts from reaching anything drawn below it.
                img.raycastTarget = true;
                var group = bd.GetComponent<CanvasGroup>();
                // Fades in over 0.6 s from fully transparent.
                group.alpha = 0f;
                UiAnim.Alpha(group, 1f, 0.6f, Ease.OutCubic, null);
                _backdrop = bd;
            }
            else ResumeDrift();
            MainOpen = true;
            Transform page = NewPage(PageKind.Main);
            // Pauses the game behind the menu. Close leaves it paused, because only the pause page
            // resumes play.
            if (_game != null) _game.Paused = true;

            var column = new GameObject("Column", typeof(RectTransform)).GetComponent<RectTransform>();
            column.SetParent(page, false);
            // Anchored to the left edge at mid-height, 120 px in.
            column.anchorMin = column.anchorMax = new Vector2(0f, 0.5f);
            column.pivot = new Vector2(0f, 0.5f);
            column.sizeDelta = new Vector2(760f, 470f);
            column.anchoredPosition = new Vector2(120f, 0f);

            var title = UiFactory.Label(column, "FRONTLINE", 72f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, false);
            title.characterSpacing = 14f;
            UiFactory.Place(title.rectTransform, 0f, 0f, 760f, 92f);
            var accent = UiFactory.Panel(column, "AccentBar", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, UiTheme.Accent, false);
            UiFactory.Place(accent, 4f, 98f, 120f, 3f);
            var subtitle = UiFactory.Label(column, "СТРАТЕГИЯ РЕАЛЬНОГО ВРЕМЕНИ", 15f, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft, true, false);
            subtitle.characterSpacing = 4f;
            UiFactory.Place(subtitle.rectTransform, 4f, 114f, 500f, 22f);

            // Save files come newest first, so the first entry is the latest save.
            List<string> saves = SaveFiles();
            string latest = null;
            if (saves.Count > 0)
            {
                SaveMeta meta = ReadMeta(saves[0]);
                // If the newest file cannot be read, latest stays null and Continue is disabled,
                // even when older saves are readable. The detail reads "country · day N · date",
                // where N is the integer quotient tick / TicksPerDay.
                if (meta != null)
                    latest = meta.CountryName + " · день " + (meta.Tick / RealmRules.TicksPerDay) + " · "
                        + new System.DateTime(meta.SavedAtUtcTicks, System.DateTimeKind.Utc).ToLocalTime()
                            .ToString("dd.MM.yy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Button order matters: index 1 is Continue, which is used below. A blank detail keeps
            // Continue's layout when there is no save.
            MenuButtonRef[] buttons =
            {
                UiFactory.MenuButton(column, "Новая игра", IconAtlas.Icon.Play, ShowNewGame, null),
                UiFactory.MenuButton(column, "Продолжить", IconAtlas.Icon.Fast, ContinueLatest, latest ?? " "),
                UiFactory.MenuButton(column, "Загрузить", IconAtlas.Icon.Load, () => ShowSaveLoad("main", false), null),
                UiFactory.MenuButton(column, "Настройки", IconAtlas.Icon.Settings, () => ShowSettings("main", 0), null),
                UiFactory.MenuButton(column, "Выход", IconAtlas.Icon.Exit, QuitGame, null),
            };
            for (int i = 0; i < buttons.Length; i++)
                UiFactory.Place(buttons[i].Root, 0f, 164f + i * 60f, 360f, 54f);
            if (latest == null) buttons[1].SetEnabled(false);
            ContinueButton = buttons[1];
            MenuButtons = buttons;

            // Version label in the bottom-left corner of the page.
            var version = UiFactory.Number(page, 11f, UiTheme.TextMute, TextAlignmentOptions.BottomLeft);
            version.text = "v" + Application.version;
            var vr = version.rectTransform;
            vr.anchorMin = vr.anchorMax = Vector2.zero;
            vr.pivot = Vector2.zero;
            vr.sizeDelta = new Vector2(200f, 18f);
            vr.anchoredPosition = new Vector2(24f, 16f);

            // Entrance animations play only on first entry. Buttons start at 0.2 s and each is
            // 0.06 s later than the one before, so the fifth starts at 0.44 s.
            if (first)
            {
                UiFactory.EnterAnim(title.rectTransform, new Vector2(0f, -12f), 0f, 0.4f);
                UiFactory.EnterAnim(accent, new Vector2(0f, -12f), 0.05f, 0.4f);
                UiFactory.EnterAnim(subtitle.rectTransform, new Vector2(0f, -12f), 0.1f, 0.4f);
                for (int i = 0; i < buttons.Length; i++)
                    UiFactory.EnterAnim(buttons[i].Root, new Vector2(-16f, 0f), 0.2f + i * 0.06f, 0.25f);
            }
        }

        /// <summary>
        /// Describes a difficulty from the simulation's production factor and war offset. A factor
        /// of 0.8 with a positive offset gives "20 % less production" joined with "declares war
        /// less often". When the rounded percent is 0, only the war part is shown.
        /// </summary>
        static string DifficultyText(int d)
        {
            double production = Simulation.DifficultyProduction(d);
            double war = Simulation.DifficultyWarOffset(d);
            // Both values are treated as neutral within 1e-9.
            if (System.Math.Abs(production - 1d) < 1e-9 && System.Math.Abs(war) < 1e-9)
                return "ИИ играет без бонусов и штрафов";
            int percent = (int)System.Math.Round(System.Math.Abs(production - 1d) * 100d);
            string prod = percent == 0 ? "" : "ИИ производит на " + percent + " % " + (production < 1d ? "меньше" : "больше");
            string wars = war > 0d ? "реже объявляет войну" : war < 0d ? "чаще объявляет войну" : "";
            // The two parts are joined with a connecting word only when both are non-empty.
            if (prod.Length <= 0 || wars.Length <= 0) return prod + wars;
            return prod + " и " + wars;
        }

        // Камера летит к столице выбранной страны, сдвинутой вправо от боковой панели
        void GlideToCountry(int index)
        {
            // Needs a running simulation to find the capital.
            if (_game == null || _game.Sim == null) return;
            Country country = _game.Sim.World.Countries[index];
            Vector2 target = MapCoords.ToUnity(_game.Sim.GetCity(country.Capital).Position);
            float aspect = (float)Screen.width / Screen.height;
            float panelShare = 560f * UiScale.Current / Screen.width;
            // Shifts the target left by half the panel's width in world units, so the capital
            // lands in the middle of the part not covered by the panel. At 1920×1080 and scale 1:
            // 500 × 1.778 × (560/1920) × 0.5 ≈ 130.
            target.x -= 500f * aspect * panelShare * 0.5f;
            PauseDrift();
            // Pausing the drift first keeps the camera at the capital once the glide ends.
            GlideTo(target, 500f);
        }

        /// <summary>
        /// Builds generator settings from the page's choices. The country count is clamped per
        /// size: 8 countries on the smallest map become 4.
        /// </summary>
        WorldGenSettings ChosenWorld() => new WorldGenSettings
        {
            Seed = ulong.TryParse(_seedText, out ulong seed) && seed > 0UL ? seed : 1UL,
            Rich = true,
            WidthKm = MapWidths[_mapSize],
            HeightKm = MapHeights[_mapSize],
            Countries = Mathf.Clamp(_mapCountries, 2, MapMaxCountries[_mapSize]),
            Shape = (MapShape)_mapShape,
            Climate = (MapClimate)_mapClimate,
            Lakes = _mapLakes,
            Mountains = _mapMountains,
        };

        /// <summary>
        /// Any index above 1 falls to the last text; the climate texts do the same above 2.
        /// </summary>
        static string ShapeText(int shape)
        {
            switch (shape)
            {
                case 0: return "Один материк с неровным побережьем, море со всех сторон";
                case 1: return "Берег изрезан заливами и полуостровами";
                default: return "Суша занимает почти всю карту, моря мало";
            }
        }

        static string ClimateText(int climate)
        {
            switch (climate)
            {
                case 0: return "От тундры и тайги на севере до степей и пустынь на юге";
                case 1: return "Леса и равнины, тайга на севере, степи на юге";
                case 2: return "Тундра, тайга и болота; леса только на юге";
                default: return "Степи и пустыни; леса только на севере";
            }
        }

        /// <summary>
        /// Flags make the next Boot open the main menu on the country step of the new world. The
        /// country choice and custom names are reset because the world changes. Passing null
        /// options makes this a world preview rather than a started game.
        /// </summary>
        void GenerateWorld()
        {
            _newGameNext = true;
            _forceMenuNext = true;
            _skipMenuNext = false;
            _country = 0;
            _government = -1;
            _countryName = _rulerName = _dynastyName = "";
            GameController.NewGame(ChosenWorld(), null);
        }

        /// <summary>
        /// Stores world choices without redrawing the page. CreateChosenWorld then generates the
        /// world from them.
        /// </summary>
        public void ChooseWorld(int size, int countries, int shape, int climate, int lakes, int mountains, string seed)
        {
            _mapSize = size;
            _mapCountries = countries;
            _mapShape = shape;
            _mapClimate = climate;
            _mapLakes = lakes;
            _mapMountains = mountains;
            _seedText = seed;
        }

        public void CreateChosenWorld() => GenerateWorld();

        /// <summary>
        /// A government of −1 keeps the chosen country's own form of government.
        /// </summary>
        public void ChooseRuler(string country, string ruler, string dynasty, int government)
        {
            _countryName = country;
            _rulerName = ruler;
            _dynastyName = dynasty;
            _government = government;
        }

        /// <summary>
        /// Switches between the world step (0) and the country step (1) and rebuilds the page.
        /// </summary>
        public void ShowNewGameStep(int step)
        {
            _ngStep = step;
            ShowNewGame();
        }

        /// <summary>
        /// The whole page is rebuilt on each change: step switch, country pick, or a return from
        /// elsewhere. The panel slides in only when arriving from another page.
        /// </summary>
        public void ShowNewGame()
        {
            _backTo = "main";
            bool slideIn = _kind != PageKind.NewGame;
            Transform page = NewPage(PageKind.NewGame);
            Simulation sim = _game.Sim;
            // Requires a running simulation. It also guards against an index from a larger world.
            _country = Mathf.Clamp(_country, 0, sim.World.Countries.Count - 1);

            var side = UiFactory.NewShape(page, "SidePanel");
            side.color = UiTheme.WinTop;
            side.Gradient = 0.4f;
            RectTransform panel = side.rectTransform;
            panel.anchorMin = new Vector2(0f, 0f);
            panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = new Vector2(0f, 0.5f);
            panel.sizeDelta = new Vector2(560f, 0f);
            panel.anchoredPosition = slideIn ? new Vector2(-560f, 0f) : Vector2.zero;
            if (slideIn) UiAnim.Move(panel, Vector2.zero, 0.22f, Ease.OutCubic);
            UiFactory.Panel(panel, "Edge", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), Vector2.zero, new Vector2(1f, 0f), UiTheme.Line, false);

            // Local helpers that place a section header or a wrapping hint on the side panel at
            // fixed x positions.
            void Header(string text, float x, float y, float w) =>
                UiFactory.Place(UiFactory.SectionHeader(panel, text).rectTransform, x, y, w, 18f);

            TextMeshProUGUI Hint(string text, float y, float h = 18f)
            {
                var label = UiFactory.Label(panel, text, 12f, UiTheme.TextDim, TextAlignmentOptions.TopLeft, false, false);
                label.textWrappingMode = TextWrappingModes.Normal;
                UiFactory.Place(label.rectTransform, 20f, y, 520f, h);
                return label;
            }

            var heading = UiFactory.Label(panel, "Новая игра", 26f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, true);
            heading.characterSpacing = 3f;
            UiFactory.Place(heading.rectTransform, 20f, 62f, 520f, 36f);
            // The step segment stores the index and rebuilds the page.
            UiFactory.Place(UiFactory.Segmented(panel, new[] {"1 · Мир", "2 · Страна и правитель"},
                () => _ngStep, i => { _ngStep = i; ShowNewGame(); }, 520f).Root, 20f, 112f, 520f, 34f);

            if (_ngStep == 0)
            {
                Header("Размер карты", 20f, 166f, 520f);
                // Example hint for size 3: "2700 × 1800 km · up to 8 countries", plus a warning
                // about long loading.
                TextMeshProUGUI sizeHint = Hint("", 228f, 18f);
                // Declared before the size segment so that its callback can refresh the stepper.
                // Callbacks only run on clicks, which happen after the assignment below.
                StepperRef countries = null;
                void SizeText() => sizeHint.text = MapWidths[_mapSize] + " × " + MapHeights[_mapSize] + " км · до "
                    + MapMaxCountries[_mapSize] + " стран" + (_mapSize == 3 ? " · долгая загрузка, нужен мощный компьютер" : "");
                UiFactory.Place(UiFactory.Segmented(panel, MapSizeNames, () => _mapSize, i =>
                {
                    _mapSize = i;
                    // Changing the size resets the country count to that size's default, which is
                    // then shown on the stepper.
                    _mapCountries = MapDefaultCountries[i];
                    SizeText();
                    countries.Refresh(false);
                }, 520f).Root, 20f, 190f, 520f, 34f);
                SizeText();

                Header("Число стран", 20f, 256f, 520f);
                // Each step first clamps the stored value to 2..max. With size 1 (max 6), a value
                // of 4 becomes 5 on +.
                countries = UiFactory.Stepper(panel, 200f,
                    () => Mathf.Clamp(_mapCountries, 2, MapMaxCountries[_mapSize]).ToString(),
                    () => _mapCountries = Mathf.Clamp(_mapCountries, 2, MapMaxCountries[_mapSize]) - 1,
                    () => _mapCountries = Mathf.Clamp(_mapCountries, 2, MapMaxCountries[_mapSize]) + 1,
                    () => _mapCountries > 2,
                    () => _mapCountries < MapMaxCountries[_mapSize]);
                UiFactory.Place(countries.Root, 20f, 280f, 200f, 34f);
                countries.Refresh(false);

                Header("Очертания суши", 20f, 326f, 520f);
                TextMeshProUGUI shapeHint = Hint(ShapeText(_mapShape), 388f, 18f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Материк", "Заливы", "Сплошная суша"}, () => _mapShape,
                    i => { _mapShape = i; shapeHint.text = ShapeText(i); }, 520f).Root, 20f, 350f, 520f, 34f);

                Header("Климат", 20f, 416f, 520f);
                TextMeshProUGUI climateHint = Hint(ClimateText(_mapClimate), 478f, 18f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Все пояса", "Умеренный", "Холодный", "Жаркий"}, () => _mapClimate,
                    i => { _mapClimate = i; climateHint.text = ClimateText(i); }, 520f).Root, 20f, 440f, 520f, 34f);

                Header("Озёра", 20f, 506f, 254f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Нет", "Немного", "Много"}, () => _mapLakes,
                    i => _mapLakes = i, 254f).Root, 20f, 530f, 254f, 34f);
                Header("Горы и холмы", 286f, 506f, 254f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Мало", "Средне", "Много"}, () => _mapMountains,
                    i => _mapMountains = i, 254f).Root, 286f, 530f, 254f, 34f);

                Header("Зерно мира", 20f, 582f, 520f);
                TMP_InputField seed = UiFactory.InputField(panel, 340f, "Зерно мира", () => _seedText, v => _seedText = v, true, true, 9);
                UiFactory.Place(seed.GetComponent<RectTransform>(), 20f, 606f, 340f, 36f);
                UiFactory.Place(UiFactory.TextButton(panel, "Случайное", ButtonStyle.Neutral, () =>
                {
                    // Random.Range with int arguments excludes the upper bound, so seeds run from
                    // 1 to 99998. The field is updated by hand to show the new value.
                    _seedText = UnityEngine.Random.Range(1, 99999).ToString();
                    seed.text = _seedText;
                }, null, null).Background.rectTransform, 368f, 606f, 172f, 36f);

                TextButtonRef create = UiFactory.TextButton(panel, "Создать мир", ButtonStyle.Primary, GenerateWorld,
                    () => "Мир с этими настройками появится на карте за меню. Одно и то же зерно всегда даёт один и тот же мир.",
                    IconAtlas.Icon.Diplomacy);
                create.Label.fontSize = 16f;
                UiFactory.Place(create.Background.rectTransform, 20f, 662f, 520f, 46f);
                // Names the world now behind the menu: the seed of GameSession.NewWorld if one was
                // generated, otherwise the source world.
                Hint("После создания мира выберите страну и правителя на втором шаге. Сейчас за меню — "
                    + (GameSession.NewWorld != null ? "мир с зерном " + GameSession.NewWorld.Seed : "исходный мир") + ".", 716f, 36f);
            }
            else
            {
                // At most 8 country cards, in two columns.
                Header("Страна", 20f, 166f, 520f);
                int shown = System.Math.Min(8, sim.World.Countries.Count);
                for (int n = 0; n < shown; n++)
                {
                    int idx = n;
                    Country country = sim.World.Countries[n];
                    UiShape card = UiFactory.Frame(panel, "Country " + n, FrameStyle.Control, new Vector2(0f, 1f), new Vector2(0f, 1f),
                        new Vector2(0f, 1f), Vector2.zero, new Vector2(256f, 46f));
                    card.ChamferTL = card.ChamferBR = 6f;
                    // Card n goes to column n % 2 and row n / 2. For example, n = 3 is placed at x
                    // 284, y 242.
                    UiFactory.Place(card.rectTransform, 20f + n % 2 * 264f, 190f + n / 2 * 52f, 256f, 46f);
                    var inter = card.gameObject.AddComponent<UiInteractive>();
                    inter.Fill = card;
                    inter.Normal = UiTheme.Control;
                    inter.Hover = UiTheme.ControlHover;
                    inter.Press = UiTheme.ControlPress;
                    inter.SelectedFill = UiTheme.ControlHover;
                    inter.HasSelected = true;
                    inter.BorderNormal = UiTheme.Line;
                    inter.BorderHover = UiTheme.LineBright;
                    inter.BorderSelected = UiTheme.Accent;
                    inter.Selected = n == _country;
                    card.BorderWidth = n == _country ? 1.5f : 1f;
                    var btn = card.gameObject.AddComponent<Button>();
                    btn.transition = Selectable.Transition.None;
                    btn.targetGraphic = card;
                    btn.onClick.AddListener(() =>
                    {
                        // Picking a different country clears custom names and government, so they
                        // don't carry over. The camera then glides to its capital and the page is
                        // rebuilt.
                        if (_country != idx)
                        {
                            _government = -1;
                            _countryName = _rulerName = _dynastyName = "";
                        }
                        _country = idx;
                        GlideToCountry(idx);
                        ShowNewGame();
                    });
                    inter.Button = btn;

                    var strip = UiFactory.NewShape(card.transform, "Strip");
                    strip.color = CountryColor(_game, n);
                    strip.raycastTarget = false;
                    UiFactory.Place(strip.rectTransform, 0f, 0f, 6f, 46f);
                    var name = UiFactory.Label(card.transform, country.Name, 14f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, true);
                    name.overflowMode = TextOverflowModes.Ellipsis;
                    UiFactory.Place(name.rectTransform, 18f, 3f, 210f, 22f);

                    int cities = 0;
                    // Counts cities whose founder value equals n, the card's index in the list.
                    foreach (City city in sim.World.Cities)
                        if (city.Founder.Value == n) cities++;
                    Realm realm = sim.RealmOf(country.Id);
                    var info = UiFactory.Label(card.transform,
                        (realm != null ? RealmText.GovernmentShort(realm.Government).ToLowerInvariant() + " · " : "")
                        + "городов: " + cities + " · " + sim.GetCity(country.Capital).Name,
                        11f, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft, false, false);
                    info.overflowMode = TextOverflowModes.Ellipsis;
                    UiFactory.Place(info.rectTransform, 18f, 24f, 230f, 18f);

                    if (n == _country)
                    {
                        RectTransform check = UiFactory.Icon(card.transform, IconAtlas.Icon.Check, 14f, UiTheme.Accent).rectTransform;
                        check.anchorMin = check.anchorMax = new Vector2(1f, 1f);
                        check.pivot = new Vector2(1f, 1f);
                        check.anchoredPosition = new Vector2(-8f, -8f);
                    }
                }

                // Places the fields below the card grid. With 5 cards, (5+1)/2 = 3 rows give 190 +
                // 156 + 8 = 354.
                float top = 190f + (shown + 1) / 2 * 52f + 8f;
                Country chosen = sim.World.Countries[_country];
                Realm chosenRealm = sim.RealmOf(chosen.Id);
                Character ruler = sim.RulerOf(chosen.Id);
                // With no choice made, the government starts as the country's own, or as 0 when it
                // has no realm.
                if (_government < 0 && chosenRealm != null) _government = (int)chosenRealm.Government;
                if (_government < 0) _government = 0;

                Header("Название страны", 20f, top, 520f);
                // Placeholders show the current names, which are used when a field is left empty.
                UiFactory.Place(UiFactory.InputField(panel, 520f, chosen.Name, () => _countryName, v => _countryName = v, false, false, 28)
                    .GetComponent<RectTransform>(), 20f, top + 24f, 520f, 36f);
                Header("Правитель", 20f, top + 72f, 520f);
                UiFactory.Place(UiFactory.InputField(panel, 254f, ruler != null ? ruler.Name : "Имя", () => _rulerName, v => _rulerName = v, false, false, 18)
                    .GetComponent<RectTransform>(), 20f, top + 96f, 254f, 36f);
                UiFactory.Place(UiFactory.InputField(panel, 254f, ruler != null ? ruler.Dynasty : "Династия", () => _dynastyName, v => _dynastyName = v, false, false, 18)
                    .GetComponent<RectTransform>(), 286f, top + 96f, 254f, 36f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Правитель", "Правительница"}, () => _rulerFemale ? 1 : 0,
                    i => _rulerFemale = i == 1, 254f).Root, 20f, top + 138f, 254f, 32f);
                var nameNote = UiFactory.Label(panel, "Пустые поля — имена по умолчанию; фамилию пишите в мужском роде", 11f, UiTheme.TextMute,
                    TextAlignmentOptions.MidlineLeft, false, false);
                nameNote.textWrappingMode = TextWrappingModes.Normal;
                UiFactory.Place(nameNote.rectTransform, 286f, top + 138f, 254f, 32f);

                Header("Форма правления", 20f, top + 184f, 520f);
                // The hint under the government segment follows the selected form of government.
                TextMeshProUGUI govHint = Hint(RealmText.GovernmentTip((Government)_government), top + 246f, 50f);
                UiFactory.Place(UiFactory.Segmented(panel, new[] {"Монархия", "Республика", "Диктатура", "Олигархия"}, () => _government, i =>
                {
                    _government = i;
                    govHint.text = RealmText.GovernmentTip((Government)i);
                }, 520f).Root, 20f, top + 208f, 520f, 34f);

                Header("Ресурсы на старте", 20f, top + 304f, 254f);
                SegmentedRef resources = UiFactory.Segmented(panel, new[] {"Скудные", "Обычные", "Богатые"}, () => _startResources,
                    i => _startResources = i, 254f);
                UiFactory.Place(resources.Root, 20f, top + 328f, 254f, 34f);
                // Tooltip text is produced when shown, so the difficulty tooltip below always
                // matches the current selection.
                Tooltip.Attach(resources.Root.gameObject,
                    () => "Деньги, резервы и техника вашей страны в начале: половина, обычный запас или вдвое больше денег и в полтора раза больше остального", null);

                Header("Сложность", 286f, top + 304f, 254f);
                SegmentedRef difficulty = UiFactory.Segmented(panel, new[] {"Лёгкая", "Обычная", "Тяжёлая"}, () => _difficulty,
                    i => _difficulty = i, 254f);
                UiFactory.Place(difficulty.Root, 286f, top + 328f, 254f, 34f);
                Tooltip.Attach(difficulty.Root.gameObject, () => DifficultyText(_difficulty), null);
            }

            // "Back" always returns to the main menu, on both steps.
            RectTransform back = UiFactory.TextButton(panel, "Назад", ButtonStyle.Neutral, ShowMain, null, IconAtlas.Icon.ChevronLeft).Background.rectTransform;
            back.anchorMin = back.anchorMax = Vector2.zero;
            back.pivot = Vector2.zero;
            back.anchoredPosition = new Vector2(20f, 28f);
            back.sizeDelta = new Vector2(160f, 52f);

            // The country step starts the game. The world step only moves on to the country step.
            TextButtonRef next = _ngStep != 0
                ? UiFactory.TextButton(panel, "Начать", ButtonStyle.Primary, StartNew, null, IconAtlas.Icon.Play)
                : UiFactory.TextButton(panel, "Дальше: страна", ButtonStyle.Neutral, () => { _ngStep = 1; ShowNewGame(); },
                    () => "Перейти к выбору страны в мире, который сейчас за меню", IconAtlas.Icon.ChevronRight);
            next.Label.fontSize = 17f;
            RectTransform nr = next.Background.rectTransform;
            nr.anchorMin = nr.anchorMax = Vector2.zero;
            nr.pivot = Vector2.zero;
            nr.anchoredPosition = new Vector2(188f, 28f);
            nr.sizeDelta = new Vector2(352f, 52f);

            // Skipped while a glide runs, so a glide just started by a card click is not
            // restarted.
            if (!_gliding && _ngStep == 1) GlideToCountry(_country);
        }

        public void StartNewGame() => StartNew();

        /// <summary>
        /// Collects the page's choices into NewGameOptions and starts the game. The next Boot will
        /// skip the main menu.
        /// </summary>
        void StartNew()
        {
            var options = new NewGameOptions
            {
                PlayerCountry = _country,
                Difficulty = _difficulty,
                CountryName = _countryName,
                RulerName = _rulerName,
                Dynasty = _dynastyName,
                RulerFemale = _rulerFemale,
            };
            // −1 becomes null, so the game keeps the country's own form of government.
            options.Government = _government < 0 ? (Government?)null : (Government)_government;
            options.StartResources = _startResources;
            GameSession.Difficulty = _difficulty;
            _skipMenuNext = true;
            // A world generated on this page is started with the options passed directly.
            if (GameSession.NewWorld != null)
            {
                GameController.NewGame(GameSession.NewWorld, options);
                return;
            }
            // Without a generated world, the game starts from GameSession.NewSeed if set,
            // otherwise from the current map's seed. The options then go through
            // GameSession.NewOptions.
            GameController.NewGame(GameSession.NewSeed > 0UL ? GameSession.NewSeed : _game.map.seed, _country);
            GameSession.NewOptions = options;
        }

        /// <summary>
        /// Returns .fls files sorted by last write time, newest first. A missing folder gives an
        /// empty list.
        /// </summary>
        static List<string> SaveFiles()
        {
            if (!System.IO.Directory.Exists(SaveDir)) return new List<string>();
            return System.IO.Directory.GetFiles(SaveDir, "*.fls")
                .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f)).ToList();
        }

        /// <summary>
        /// Reads only the save's header. Any error yields null, which callers show as a damaged
        /// save.
        /// </summary>
        static SaveMeta ReadMeta(string path)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(path))
                    return SaveGame.ReadMetaOnly(stream);
            }
            catch (System.Exception) { return null; }
        }

        /// <summary>
        /// Loads the newest save file, whether or not its header is readable.
        /// </summary>
        void ContinueLatest()
        {
            List<string> saves = SaveFiles();
            if (saves.Count == 0) return;
            LoadFile(saves[0]);
        }

        /// <summary>
        /// The skip flag is set before loading, because a load reloads the scene. On a format error
        /// it is reset and a dialog is shown; other exceptions are not caught here.
        /// </summary>
        void LoadFile(string path)
        {
            try
            {
                _skipMenuNext = true;
                if (_game != null) _game.LoadGame(path);
            }
            catch (SaveFormatException e)
            {
                _skipMenuNext = false;
                ConfirmDialog.Show("Ошибка загрузки", "Не удалось загрузить: " + e.Message, "Понятно", ButtonStyle.Primary, null, false, IconAtlas.Icon.Alert);
            }
        }

        /// <summary>
        /// From the pause menu, a load first asks for confirmation because the current game would
        /// be lost. From the main menu it loads at once.
        /// </summary>
        void RequestLoad(string path, string back)
        {
            if (back == "pause")
            {
                ConfirmDialog.Show("Загрузить сохранение", "Несохранённый прогресс текущей игры будет потерян.", "Загрузить",
                    ButtonStyle.Primary, () => LoadFile(path), true, IconAtlas.Icon.Load);
                return;
            }
            LoadFile(path);
        }

        /// <summary>
        /// Builds the modal pause window. It needs the simulation for the date line and the
        /// player's name.
        /// </summary>
        public void ShowPause()
        {
            _backTo = "";
            Transform page = NewPage(PageKind.Pause);
            if (_game != null) _game.Paused = true;
            UiFactory.Modal(page);
            float height = 414f;
            UiWindow win = UiWindow.Create(page, "PauseWindow", IconAtlas.Icon.Pause, "Пауза", new Vector2(380f, height), Close, "Esc");
            System.DateTime date = _game.Sim.Date;
            var dateLabel = UiFactory.Number(win.Body, 12f, UiTheme.TextDim, TextAlignmentOptions.MidlineLeft);
            // Months are indexed from 0, so month 1 maps to entry 0.
            dateLabel.text = date.Day + " " + TopBar.Months[date.Month - 1] + " " + date.Year + " · " + _game.Player.Name.ToUpperInvariant();
            UiFactory.Place(dateLabel.rectTransform, 0f, 0f, 352f, 18f);
            var items = new (string text, IconAtlas.Icon icon, ButtonStyle style, System.Action action)[]
            {
                ("Продолжить", IconAtlas.Icon.Play, ButtonStyle.Primary, Close),
                ("Сохранить", IconAtlas.Icon.Save, ButtonStyle.Neutral, () => ShowSaveLoad("pause", true)),
                ("Загрузить", IconAtlas.Icon.Load, ButtonStyle.Neutral, () => ShowSaveLoad("pause", false)),
                ("Настройки", IconAtlas.Icon.Settings, ButtonStyle.Neutral, () => ShowSettings("pause", 0)),
                ("Выйти в меню", IconAtlas.Icon.Exit, ButtonStyle.Neutral, AskExitToMenu),
                ("Выйти из игры", IconAtlas.Icon.Close, ButtonStyle.Danger, () =>
                    ConfirmDialog.Show("Выйти из игры", "Несохранённый прогресс будет потерян.", "Выйти", ButtonStyle.Danger, QuitGame, true, IconAtlas.Icon.Close)),
            };
            // Six buttons 54 px apart from y 30; the last ends at 300 + 46 = 346.
            for (int i = 0; i < items.Length; i++)
            {
                TextButtonRef b = UiFactory.TextButton(win.Body, items[i].text, items[i].style, items[i].action, null, items[i].icon);
                b.Label.fontSize = 15f;
                UiFactory.Place(b.Background.rectTransform, 0f, 30f + i * 54f, 352f, 46f);
            }
            win.Show();
        }

        public void AskExitToMenu()
        {
            ConfirmDialog.Show("Выйти в меню", "Несохранённый прогресс будет потерян.", "Выйти", ButtonStyle.Danger,
                () => ExitToMenu(), true, IconAtlas.Icon.Exit);
        }

        /// <summary>
        /// Sets the country index and rebuilds the new-game page.
        /// </summary>
        public void SelectCountry(int index)
        {
            _country = index;
            ShowNewGame();
        }

        /// <summary>
        /// Asks to delete the newest save. After deletion it rebuilds the load list, returning to
        /// wherever _backTo points at that moment.
        /// </summary>
        public void ShotAskDeleteNewest()
        {
            List<string> saves = SaveFiles();
            if (saves.Count == 0) return;
            string path = saves[0];
            string slot = System.IO.Path.GetFileNameWithoutExtension(path);
            ConfirmDialog.Show("Удалить сохранение", "Сохранение «" + slot + "» будет удалено без возможности восстановления.", "Удалить",
                ButtonStyle.Danger, () =>
                {
                    System.IO.File.Delete(path);
                    ShowSaveLoad(_backTo, false);
                }, true, IconAtlas.Icon.Trash);
        }

        /// <summary>
        /// Reloads the scene with the menu world, or with seed 1 and country 0 in scripted runs.
        /// The force flag makes the next Boot show the main menu.
        /// </summary>
        public AsyncOperation ExitToMenu()
        {
            _skipMenuNext = false;
            _forceMenuNext = true;
            if (!GameSettings.Scripted) return GameController.NewGame(GameSession.MenuWorld, null);
            return GameController.NewGame(1UL, 0);
        }

        /// <summary>
        /// Coming from the pause menu opens the save mode; from anywhere else, the load mode.
        /// </summary>
        public void ShowSaveLoad(string back) => ShowSaveLoad(back, back == "pause");

        /// <summary>
        /// Builds the saves window: a name field and Save button in save mode, then a scrolling
        /// list of files, or an empty-state message.
        /// </summary>
        public void ShowSaveLoad(string back, bool saveMode)
        {
            _backTo = back;
            Transform page = NewPage(PageKind.Saves);
            UiFactory.Modal(page);
            UiWindow win = UiWindow.Create(page, "SavesWindow", saveMode ? IconAtlas.Icon.Save : IconAtlas.Icon.Load,
                saveMode ? "Сохранения" : "Загрузка", new Vector2(780f, 580f), GoBack, "Esc");
            float top = 0f;
            if (saveMode)
            {
                UiFactory.Place(UiFactory.InputField(win.Body, 590f, "Название сохранения", () => _slotName, v => _slotName = v, false, false, 40)
                    .GetComponent<RectTransform>(), 0f, 0f, 590f, 36f);
                UiFactory.Place(UiFactory.TextButton(win.Body, "Сохранить", ButtonStyle.Primary, () => TrySave(_slotName), null, IconAtlas.Icon.Save)
                    .Background.rectTransform, 598f, 0f, 154f, 36f);
                top = 48f;
            }
            // The list fills what remains above the Back button: 412 px in save mode, 460 px
            // otherwise.
            float listHeight = 512f - top - 52f;
            List<string> saves = SaveFiles();
            if (saves.Count == 0)
            {
                RectTransform icon = UiFactory.Icon(win.Body, IconAtlas.Icon.Save, 48f, UiTheme.TextMute).rectTransform;
                icon.anchorMin = icon.anchorMax = new Vector2(0f, 1f);
                icon.pivot = new Vector2(0.5f, 0.5f);
                // Centres the empty-state icon near the middle of the 752 px body and of the list
                // area.
                icon.anchoredPosition = new Vector2(376f, -(top + listHeight * 0.5f - 24f));
                UiFactory.Place(UiFactory.Label(win.Body, "Сохранений пока нет", 15f, UiTheme.TextMute, TextAlignmentOptions.Center, false, false)
                    .rectTransform, 0f, top + listHeight * 0.5f + 12f, 752f, 24f);
            }
            else
            {
                RectTransform content = UiFactory.ScrollList(win.Body, new Vector2(752f, listHeight));
                UiFactory.Place(UiFactory.ScrollRoot(content), 0f, top, 752f, listHeight);
                // One list shared by every row's click handler, so a click can update the
                // highlight on all rows.
                var rows = new List<KeyValuePair<string, UiInteractive>>();
                foreach (string path in saves)
                    BuildSaveRow(content, path, back, saveMode, rows);
                RefreshSaveSelection(rows);
            }
            UiFactory.Place(UiFactory.TextButton(win.Body, "Назад", ButtonStyle.Neutral, GoBack, null, IconAtlas.Icon.ChevronLeft)
                .Background.rectTransform, 0f, 472f, 150f, 40f);
            win.Show();
        }

        /// <summary>
        /// Highlights the row whose path matches _selectedSave and gives it a thicker border.
        /// </summary>
        void RefreshSaveSelection(List<KeyValuePair<string, UiInteractive>> rows)
        {
            foreach (var row in rows)
            {
                row.Value.Selected = row.Key == _selectedSave;
                row.Value.Fill.BorderWidth = row.Key == _selectedSave ? 1.5f : 1f;
            }
        }

        /// <summary>
        /// Builds one row for a save file: country strip, name, details or a damaged mark, an
        /// autosave tag, the save date, and hover actions.
        /// </summary>
        void BuildSaveRow(RectTransform content, string path, string back, bool saveMode, List<KeyValuePair<string, UiInteractive>> rows)
        {
            SaveMeta meta = ReadMeta(path);
            string slot = System.IO.Path.GetFileNameWithoutExtension(path);
            UiShape row = UiFactory.Frame(content, "Slot " + slot, FrameStyle.Control, new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, 1f), Vector2.zero, new Vector2(0f, 64f));
            row.ChamferTL = row.ChamferBR = 6f;
            row.color = UiTheme.Card;
            var layout = row.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = 64f;
            layout.minHeight = 64f;
            var inter = row.gameObject.AddComponent<UiInteractive>();
            inter.Fill = row;
            inter.Normal = UiTheme.Card;
            inter.Hover = UiTheme.ControlHover;
            inter.Press = UiTheme.ControlPress;
            inter.SelectedFill = UiTheme.ControlHover;
            inter.HasSelected = true;
            inter.BorderNormal = UiTheme.Line;
            inter.BorderHover = UiTheme.LineBright;
            inter.BorderSelected = UiTheme.Accent;
            inter.NoScale = true;
            rows.Add(new KeyValuePair<string, UiInteractive>(path, inter));

            // The country index is clamped to the current world, since the save may come from a
            // larger one. Index 7 in a 4-country world uses colour 3. Unreadable saves get a muted
            // strip.
            Color stripColor = meta != null
                ? (Color)CountryColor(_game, Mathf.Clamp(meta.PlayerCountry, 0, _game.Sim.World.Countries.Count - 1))
                : UiTheme.TextMute;
            var strip = UiFactory.NewShape(row.transform, "Strip");
            strip.color = stripColor;
            strip.raycastTarget = false;
            UiFactory.Place(strip.rectTransform, 0f, 0f, 4f, 64f);
            // Re-anchors the strip so it stretches over the row's full height.
            strip.rectTransform.anchorMin = new Vector2(0f, 0f);
            strip.rectTransform.anchorMax = new Vector2(0f, 1f);
            strip.rectTransform.sizeDelta = new Vector2(4f, 0f);
            strip.rectTransform.anchoredPosition = Vector2.zero;

            var name = UiFactory.Label(row.transform, slot, 15f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, false);
            name.characterSpacing = 1f;
            name.overflowMode = TextOverflowModes.Ellipsis;
            UiFactory.Place(name.rectTransform, 18f, 8f, 330f, 24f);

            string info;
            if (meta != null)
            {
                // Play time is written as hours:minutes. For example, 2.5 hours becomes "2:30" and
                // 26.25 hours becomes "26:15".
                System.TimeSpan played = System.TimeSpan.FromHours(meta.PlayHours);
                info = meta.CountryName + " · день " + (meta.Tick / RealmRules.TicksPerDay) + " · в игре "
                    + (int)played.TotalHours + ":" + played.Minutes.ToString("00");
            }
            else info = "повреждено";
            UiFactory.Place(UiFactory.Label(row.transform, info, 12f, meta == null ? UiTheme.Danger : UiTheme.TextDim,
                TextAlignmentOptions.MidlineLeft, false, false).rectTransform, 18f, 34f, 420f, 20f);

            if (slot.StartsWith("autosave-", System.StringComparison.Ordinal))
            {
                RectTransform pill = UiFactory.Pill(row.transform, out TextMeshProUGUI pillText);
                UiFactory.SetPill(pill, pillText, "авто", UiTheme.Accent);
                // The tag follows an estimated name width of 8.6 px per character, capped at 330.
                // "autosave-1" (10 characters) puts it at x 114.
                float nameWidth = Mathf.Min(330f, slot.Length * 8.6f);
                UiFactory.Place(pill, 18f + nameWidth + 10f, 11f, 54f, 20f);
            }

            if (meta != null)
            {
                var saved = UiFactory.Number(row.transform, 12f, UiTheme.TextMute, TextAlignmentOptions.MidlineRight);
                saved.text = new System.DateTime(meta.SavedAtUtcTicks, System.DateTimeKind.Utc).ToLocalTime()
                    .ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                RectTransform sr = saved.rectTransform;
                sr.anchorMin = sr.anchorMax = new Vector2(1f, 0.5f);
                sr.pivot = new Vector2(1f, 0.5f);
                sr.sizeDelta = new Vector2(150f, 18f);
                sr.anchoredPosition = new Vector2(-84f, 0f);
            }

            // Кнопки загрузки и удаления видны только под курсором
            var actions = new GameObject("Actions", typeof(RectTransform), typeof(CanvasGroup));
            // The actions start fully transparent and are shown by the hover handler below.
            actions.transform.SetParent(row.transform, false);
            var ar = (RectTransform)actions.transform;
            ar.anchorMin = ar.anchorMax = new Vector2(1f, 0.5f);
            ar.pivot = new Vector2(1f, 0.5f);
            ar.sizeDelta = new Vector2(64f, 26f);
            ar.anchoredPosition = new Vector2(-12f, 0f);
            CanvasGroup actionsGroup = actions.GetComponent<CanvasGroup>();
            actionsGroup.alpha = 0f;

            // Only readable saves get a load button; a delete button is always added.
            if (meta != null)
            {
                UiFactory.IconButtonRef load = UiFactory.IconButton(ar, IconAtlas.Icon.Load, 26f, () => RequestLoad(path, back), () => "Загрузить", null);
                UiFactory.Place(load.Background.rectTransform, 0f, 0f, 26f, 26f);
                load.IconImage.color = UiTheme.Accent;
                load.Interactive.IconNormal = UiTheme.Accent;
                load.Interactive.IconHover = Color.Lerp(UiTheme.Accent, Color.white, 0.4f);
            }
            UiFactory.IconButtonRef delete = UiFactory.IconButton(ar, IconAtlas.Icon.Trash, 26f, () =>
                ConfirmDialog.Show("Удалить сохранение", "Сохранение «" + slot + "» будет удалено без возможности восстановления.", "Удалить",
                    ButtonStyle.Danger, () =>
                    {
                        System.IO.File.Delete(path);
                        // After deletion the list is rebuilt in the same mode and with the same
                        // return target.
                        ShowSaveLoad(back, saveMode);
                    }, true, IconAtlas.Icon.Trash),
                () => "Удалить", null);
            UiFactory.Place(delete.Background.rectTransform, 38f, 0f, 26f, 26f);
            delete.Interactive.IconHover = UiTheme.Danger;
            delete.Interactive.BorderHover = UiTheme.Danger;

            var hover = row.gameObject.AddComponent<UiHover>();
            // Fades the action buttons in or out over 0.12 s.
            hover.Changed = on => UiAnim.Alpha(actionsGroup, on ? 1f : 0f, 0.12f, Ease.OutCubic, null);
            // Один щелчок выбирает строку, двойной загружает сохранение
            row.gameObject.AddComponent<SaveRowClick>().Clicked = count =>
            {
                _selectedSave = path;
                RefreshSaveSelection(rows);
                // Any click selects the row. A second click of the same sequence also loads it, if
                // its header is readable.
                if (count >= 2 && meta != null) RequestLoad(path, back);
            };
            // SavesHover ends up as the last row's handler. SavesFirstRow is reset when the first
            // row of a new list is built.
            SavesHover = hover;
            SavesFirstRow = SavesFirstRow == null || rows.Count == 1 ? row.gameObject : SavesFirstRow;
        }

        /// <summary>
        /// Shows the first row as hovered, with its action buttons visible.
        /// </summary>
        public void HoverFirstSaveRow()
        {
            if (SavesFirstRow == null) return;
            var hover = SavesFirstRow.GetComponent<UiHover>();
            var inter = SavesFirstRow.GetComponent<UiInteractive>();
            hover.Changed?.Invoke(true);
            inter.SetForceHover(true);
        }

        void TrySave(string name)
        {
            // Removes characters not allowed in file names on this platform, then trims. For
            // example, on Windows "  my save? " becomes "my save". A name left empty does nothing.
            string clean = string.Join("", name.Split(System.IO.Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(clean) || _game == null) return;
            string path = System.IO.Path.Combine(SaveDir, clean + ".fls");
            // An existing file is overwritten only after confirmation.
            if (System.IO.File.Exists(path))
            {
                ConfirmDialog.Show("Перезаписать сохранение", "Сохранение «" + clean + "» уже существует. Перезаписать его?", "Перезаписать",
                    ButtonStyle.Warn, () => DoSave(path, clean), true, IconAtlas.Icon.Alert);
                return;
            }
            DoSave(path, clean);
        }

        /// <summary>
        /// Writes the save, selects its row, and rebuilds the list in save mode.
        /// </summary>
        void DoSave(string path, string clean)
        {
            _game.SaveGame(path);
            _selectedSave = path;
            ShowSaveLoad(_backTo, true);
        }

        /// <summary>
        /// Builds four tab panels with setting rows. Each row registers a refresh action, and all
        /// of them run once after the window is built so the controls show the stored values.
        /// </summary>
        public void ShowSettings(string back, int tab = 0)
        {
            _backTo = back;
            Transform page = NewPage(PageKind.Settings);
            UiFactory.Modal(page);
            UiWindow win = UiWindow.Create(page, "SettingsWindow", IconAtlas.Icon.Settings, "Настройки", new Vector2(780f, 440f), GoBack, "Esc");
            var refresh = new List<System.Action>();
            var panels = new RectTransform[4];
            for (int i = 0; i < 4; i++)
            {
                panels[i] = UiFactory.Panel(win.Body, "Tab " + i, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0f), false);
                // All tabs share the same rectangle; showTab keeps only one of them active.
                UiFactory.Place(panels[i], 0f, 46f, 752f, 300f);
                panels[i].GetComponent<UiShape>().raycastTarget = false;
            }
            System.Action<int> showTab = k =>
            {
                for (int i = 0; i < 4; i++) panels[i].gameObject.SetActive(i == k);
            };
            TabsRef tabs = UiFactory.Tabs(win.Body, new[] {"Экран", "Графика", "Интерфейс", "Игра"}, 0f, 0f, 752f, 36f, showTab);

            // The resolution index defaults to the last entry. Clamping to at least one entry
            // avoids a modulo by zero when the list is empty.
            Resolution[] res = Screen.resolutions;
            int resCount = System.Math.Max(1, res.Length);
            System.Func<int> resIndex = () => Mathf.Clamp(GameSettings.Get("res", res.Length - 1), 0, resCount - 1);
            // Both buttons wrap around. With 5 resolutions, stepping down from 0 gives (0+5−1) % 5
            // = 4.
            SettingStepper(panels[0], 0, "Разрешение", "Размер окна или экрана в пикселях", refresh,
                () => res.Length == 0 ? "—" : res[resIndex()].width + "×" + res[resIndex()].height,
                () => { GameSettings.Set("res", (resIndex() + resCount - 1) % resCount); GameSettings.ApplyResolution(); },
                () => { GameSettings.Set("res", (resIndex() + 1) % resCount); GameSettings.ApplyResolution(); },
                null, null);
            // Toggle defaults: full screen off, vertical sync on. Changing full screen re-applies
            // the resolution.
            SettingToggle(panels[0], 1, "Полный экран", "Окно без рамки на весь экран", refresh, "full", 0, GameSettings.ApplyResolution);
            SettingToggle(panels[0], 2, "Вертикальная синхронизация", "Совмещает кадры с частотой монитора и убирает разрывы изображения", refresh, "vsync", 1, null);
            // Unclamped, so the frame limit wraps from 144 back to "no limit".
            SettingValues(panels[0], 3, "Лимит кадров", "Ограничивает частоту кадров и снижает нагрузку на видеокарту", refresh, "fpscap",
                new[] {0, 30, 60, 120, 144}, 0, v => v == 0 ? "без лимита" : v + " к/с", false);

            SettingValues(panels[1], 0, "Пикселизация 3D", "Размер пикселя в 3D-виде: крупнее — легче для видеокарты", refresh, "pixel",
                new[] {2, 3, 4}, 3, v => "×" + v, false);
            SettingToggle(panels[1], 1, "Тени", "Тени от зданий и техники в 3D-виде", refresh, "shadows", 1, null);
            SettingToggle(panels[1], 2, "3D-вид вблизи", "Переход в трёхмерный вид при сильном приближении карты", refresh, "3d", 1, null);

            SettingValues(panels[2], 0, "Масштаб интерфейса", "Размер панелей и текста; применяется сразу", refresh, "ui",
                new[] {80, 90, 100, 110, 120, 140}, 100, v => v + " %", true);
            SettingToggle(panels[2], 1, "Прокрутка у края экрана", "Камера двигается, когда курсор прижат к краю окна", refresh, "edge", 1, null);

            // Rows are placed by their row number, not by call order: autosave, added last, is
            // drawn in the top row.
            SettingValues(panels[3], 1, "Громкость интерфейса", "Звуки кнопок, окон, событий и воздушной тревоги", refresh, "sound",
                new[] {0, 20, 40, 60, 80, 100}, 60, v => v == 0 ? "выкл." : v + " %", true);
            SettingValues(panels[3], 2, "Громкость боя и окружения", "Выстрелы, взрывы, ПВО, авиация, ветер и гул далёкого боя", refresh, "world",
                new[] {0, 20, 40, 60, 80, 100}, 60, v => v == 0 ? "выкл." : v + " %", true);
            SettingValues(panels[3], 3, "Музыка", "Фоновая музыка: спокойная в мирное время, тревожная во время войны", refresh, "music",
                new[] {0, 20, 40, 60, 80, 100}, 40, v => v == 0 ? "выкл." : v + " %", true);
            // A value of 0 turns autosave off, which Update checks before counting days.
            SettingValues(panels[3], 0, "Автосохранение", "Как часто игра сама сохраняется в три сменяемых слота", refresh, "autosave",
                new[] {0, 10, 30, 60}, 30, v => v == 0 ? "выкл." : "каждые " + v + " дн.", false);

            // An out-of-range tab number opens the first or the last tab.
            tab = Mathf.Clamp(tab, 0, 3);
            showTab(tab);
            UiFactory.SelectTab(tabs, tab, true);
            UiFactory.Place(UiFactory.TextButton(win.Body, "Готово", ButtonStyle.Primary, GoBack, null, IconAtlas.Icon.Check)
                .Background.rectTransform, 582f, 328f, 170f, 44f);
            foreach (var r in refresh) r();
            win.Show();
        }

        /// <summary>
        /// Places a labelled stepper on a settings row, with rows 56 px apart, and registers its
        /// refresh action.
        /// </summary>
        static void SettingStepper(RectTransform panel, int row, string label, string hint, List<System.Action> refresh,
            System.Func<string> text, System.Action dec, System.Action inc, System.Func<bool> canDec, System.Func<bool> canInc)
        {
            UiFactory.SettingRow(panel, row * 56f, label, hint, out RectTransform control);
            StepperRef stepper = UiFactory.Stepper(control, 220f, text, dec, inc, canDec, canInc);
            UiFactory.Place(stepper.Root, 0f, 1f, 220f, 32f);
            refresh.Add(() => stepper.Refresh(false));
        }

        // Значение, которого нет в списке, показывается как ближайшее из списка
        static void SettingValues(RectTransform panel, int row, string label, string hint, List<System.Action> refresh,
            string key, int[] values, int def, System.Func<int, string> fmt, bool clamp)
        {
            // Maps the stored value to the nearest list entry; on a tie the earlier entry wins.
            // For example, 100 in {0,30,60,120,144} maps to 120 (off by 20, against 40 for 60).
            System.Func<int> index = () =>
            {
                int current = GameSettings.Get(key, def);
                int found = System.Array.IndexOf(values, current);
                if (found >= 0) return found;
                int best = 0;
                for (int i = 1; i < values.Length; i++)
                    if (System.Math.Abs(values[i] - current) < System.Math.Abs(values[best] - current)) best = i;
                return best;
            };
            // The modulo wraps out-of-range indices: −1 becomes the last entry, and Length becomes
            // 0.
            System.Action<int> set = i => GameSettings.Set(key, values[(i + values.Length) % values.Length]);
            // With clamp, the steps stop at the ends and the buttons disable there. Without clamp,
            // the null conditions leave both buttons always usable, and the steps wrap around.
            SettingStepper(panel, row, label, hint, refresh,
                () => fmt(values[index()]),
                () => set(clamp ? System.Math.Max(0, index() - 1) : index() - 1),
                () => set(clamp ? System.Math.Min(values.Length - 1, index() + 1) : index() + 1),
                clamp ? () => index() > 0 : (System.Func<bool>)null,
                clamp ? () => index() < values.Length - 1 : (System.Func<bool>)null);
        }

        /// <summary>
        /// Stores 1 for on and 0 for off. Any stored value other than 1 reads as off. Clicking
        /// anywhere on the row flips the toggle, and the extra action runs after each change.
        /// </summary>
        static void SettingToggle(RectTransform panel, int row, string label, string hint, List<System.Action> refresh,
            string key, int def, System.Action extra)
        {
            RectTransform rowRect = UiFactory.SettingRow(panel, row * 56f, label, hint, out RectTransform control);
            ToggleRef toggle = UiFactory.Toggle(control, () => GameSettings.Get(key, def) == 1, v =>
            {
                GameSettings.Set(key, v ? 1 : 0);
                extra?.Invoke();
            });
            RectTransform track = toggle.Track.rectTransform;
            track.anchorMin = track.anchorMax = new Vector2(1f, 0.5f);
            track.pivot = new Vector2(1f, 0.5f);
            track.anchoredPosition = Vector2.zero;
            UiFactory.RowClick(rowRect, toggle.Flip);
            refresh.Add(() => toggle.Refresh(false));
        }

        static void QuitGame() => Application.Quit();

        /// <summary>
        /// Passes the pointer's click count, which the row uses to tell a single click from a
        /// double click.
        /// </summary>
        sealed class SaveRowClick : MonoBehaviour, IPointerClickHandler
        {
            public System.Action<int> Clicked;

            public void OnPointerClick(PointerEventData e) => Clicked?.Invoke(e.clickCount);
        }

        /// <summary>
        /// Page currently shown. None means no page, the value Close leaves behind.
        /// </summary>
        enum PageKind
        {
            None,
            Main,
            NewGame,
            Pause,
            Saves,
            Settings,
        }
    }
}
