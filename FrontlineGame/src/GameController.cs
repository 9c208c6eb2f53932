using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Clipper2Lib;
using Frontline.Core.Save;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Frontline.Game
{
    /// <summary>
    /// Runs the match: makes the simulation from what GameSession carries, steps it by the chosen
    /// speed, turns its events into the feed, and saves and loads.
    /// </summary>
    public sealed class GameController : MonoBehaviour
    {
        public MapView map;

        /// <summary>
        /// Ticks per second of real time by speed: 0 is real time (a tick is six game minutes),
        /// ×1 is one game hour a second, and each step up adds as much again.
        /// </summary>
        static readonly float[] TicksPerSecond = { 1f / 360f, 10f, 20f, 30f, 40f, 50f };
        // More than this many ticks owed in one frame are dropped, so a slow frame cannot snowball.
        const int MaxStepsPerFrame = 8;
        /// <summary>
        /// Each collection keeps only its newest entries up to its limit. The oldest are dropped
        /// first.
        /// </summary>
        const int LogLimit = 1000, HistoryLimit = 2000, MessageLimit = 12;

        public struct HitMark
        {
            public Point64 Position;
            public float Time;
        }

        public Simulation Sim { get; private set; }
        public int PlayerCountry { get; private set; }
        /// <summary>
        /// Indexes by PlayerCountry, which Awake clamps into the country list.
        /// </summary>
        public Country Player => Sim.World.Countries[PlayerCountry];
        public bool Paused { get; set; }
        public int Speed { get; private set; } = 1;
        public float? OverrideTickFraction { get; set; }
        /// <summary>How far the views are between the last tick and the next one, 0..1.</summary>
        public float TickFraction => OverrideTickFraction ?? _owed;

        public readonly List<GameEvent> EventLog = new List<GameEvent>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> History = new List<string>();
        public readonly Dictionary<SimEventType, int> EventCounts = new Dictionary<SimEventType, int>();
        public readonly List<HitMark> HitMarks = new List<HitMark>();
        public string FlashText { get; private set; }
        public float FlashUntil { get; private set; }

        float _owed;
        double _hoursBefore;
        float _startTime;
        SaveMeta _loadedMeta;
        FogView _fog;
        // Names of the units as they stood before the frame's steps: a unit destroyed in a step is gone before its line.
        readonly Dictionary<UnitId, string> _unitNames = new Dictionary<UnitId, string>();

        // MapView's Awake has made the world by now: the scene wakes the map first.
        void Awake()
        {
            _startTime = Time.unscaledTime;
            if (GameSession.PendingSim != null)
            {
                Sim = GameSession.PendingSim;
                _loadedMeta = GameSession.PendingMeta;
                // The clamp keeps a saved index from pointing past the country list.
                PlayerCountry = Mathf.Clamp(_loadedMeta.PlayerCountry, 0, Sim.World.Countries.Count - 1);
                _hoursBefore = _loadedMeta.PlayHours;
                // Cleared so a later scene load without new pending data takes the new-game branch
                // instead of reusing this simulation.
                GameSession.PendingSim = null;
                GameSession.PendingMeta = null;
                // A loaded game waits for the player, so it resumes exactly as it was saved.
                Paused = true;
            }
            else
            {
                // Explicit options win. Otherwise they are built from NewCountry, with a negative
                // country taken as 0.
                NewGameOptions options = GameSession.NewOptions ?? new NewGameOptions
                {
                    PlayerCountry = Math.Max(0, GameSession.NewCountry),
                    Difficulty = GameSession.Difficulty,
                };
                // The simulation is built on the map's own world, so both share one set of
                // countries.
                Sim = GameSetup.Create(map.World, map.seed, options);
                PlayerCountry = Mathf.Clamp(options.PlayerCountry, 0, Sim.World.Countries.Count - 1);
            }
            // The map was built before the simulation existed, so without the front bands.
            if (Sim.Diplomacy.AnyConflict)
            {
                map.MarkAllPending();
                map.FlushAll();
            }
        }

        IEnumerator Start()
        {
            // A new game keeps the camera's own fit. Only a loaded game restores the saved view.
            if (_loadedMeta == null) yield break;
            // The camera fits the map in its own Start; the saved view goes on top a frame later.
            yield return null;
            CameraController cam = FindFirstObjectByType<CameraController>();
            if (cam != null) cam.SetView(new Vector2(_loadedMeta.CameraX, _loadedMeta.CameraY), _loadedMeta.CameraHeight);
            if (View3D.Instance != null) View3D.Instance.Yaw = _loadedMeta.Yaw;
        }

        void Update()
        {
            // The keys the help page and the clock's tooltips name: Space pauses, 1–5 set the speed, 0 is real time.
            var kb = Ui.UiInput.Kb;
            if (kb != null && Sim != null)
            {
                // The keys are read before the pause check below, so Space can also resume.
                if (kb.spaceKey.wasPressedThisFrame) Paused = !Paused;
                var speeds = new[] { kb.digit0Key, kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key };
                // The key index is the speed, and SetSpeed also unpauses.
                for (int i = 0; i < speeds.Length; i++) if (speeds[i].wasPressedThisFrame) SetSpeed(i);
            }
            if (Sim == null || Paused) return;
            // Unscaled time keeps the simulation's pace independent of Time.timeScale.
            _owed += Time.unscaledDeltaTime * TicksPerSecond[Speed];
            // For example, at speed 5 and 30 frames a second about 1.67 ticks are owed each frame.
            // One step runs and about 0.67 carries over.
            int steps = Math.Min((int)_owed, MaxStepsPerFrame);
            // Names are taken only on frames that step. Entries are overwritten but never removed.
            if (steps > 0) foreach (Unit u in Sim.Units) _unitNames[u.Id] = u.Name;
            for (int i = 0; i < steps; i++) Sim.Step();
            // Owed ticks past MaxStepsPerFrame are dropped, and the cap keeps TickFraction below
            // 1. For example, 12.3 owed runs 8 steps, leaves 4.3 and is capped to 0.999.
            _owed = Mathf.Min(_owed - steps, 0.999f);
            if (steps > 0) AfterTicks();
        }

        public void SetSpeed(int speed)
        {
            Speed = Mathf.Clamp(speed, 0, TicksPerSecond.Length - 1);
            Paused = false;
        }

        public void SetRealtime() => SetSpeed(0);

        /// <summary>Brings the views up to date after ticks: the feed, then the territory meshes.</summary>
        public void AfterTicks()
        {
            // Events go first because Refresh may mark the whole map pending. The rebuild then
            // follows in the same call.
            PumpEvents();
            map.RebuildDirty();
        }

        public void Flash(string text)
        {
            FlashText = text;
            // The flash lasts three seconds of unscaled time, so it fades even while paused.
            FlashUntil = Time.unscaledTime + 3f;
        }

        public Unit FindUnit(UnitId id) => Sim.GetUnit(id);

        /// <summary>
        /// The player's own units are always visible regardless of fog.
        /// </summary>
        public bool CanSee(Unit u) => u.Owner.Value == PlayerCountry || Visible(u.Position);

        public bool CanSee(Building b) => b.Owner.Value == PlayerCountry || Visible(b.Position);

        bool Visible(Point64 p)
        {
            // A failed lookup is retried on every call. With no FogView in the scene, everything
            // counts as visible.
            if (_fog == null) _fog = FindFirstObjectByType<FogView>();
            return _fog == null || _fog.IsVisible(p);
        }

        public Color32 BandColor(CountryId country) => map.CountryColor(country, 255);

        public string ViewCounts()
        {
            int units = 0, buildings = 0;
            foreach (Unit u in Sim.Units) if (!u.Destroyed) units++;
            foreach (Building b in Sim.Buildings) if (!b.Destroyed) buildings++;
            return "chunks " + map.ChunkCount + ", vertices " + map.TotalVertices + ", units " + units
                + ", buildings " + buildings;
        }

        /// <summary>Russian plural: 1 цель, 3 цели, 5 целей, 11 целей, 21 цель.</summary>
        public static string Plural(int n, string one, string few, string many)
        {
            // For example, 112 gives a = 12, which is in 11..14, so "many". 21 gives b = 1, so
            // "one". Negative n uses the absolute value.
            int a = Math.Abs(n) % 100, b = a % 10;
            if (a >= 11 && a <= 14) return many;
            if (b == 1) return one;
            return b >= 2 && b <= 4 ? few : many;
        }

        public static string Divisions(int n) => n + " " + Plural(n, "дивизия", "дивизии", "дивизий");

        // ---- saves and new games ----

        public void SaveGame(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so no directory is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            CameraController cam = FindFirstObjectByType<CameraController>();
            var meta = new SaveMeta
            {
                Name = Path.GetFileNameWithoutExtension(path),
                CountryName = Player.Name,
                PlayerCountry = PlayerCountry,
                GameDate = Sim.Date.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Tick = Sim.Tick,
                PlayHours = _hoursBefore + (Time.unscaledTime - _startTime) / 3600.0,
                Difficulty = Sim.Difficulty,
                Seed = map.seed,
                SavedAtUtcTicks = DateTime.UtcNow.Ticks,
            };
            if (cam != null)
            {
                meta.CameraX = cam.Center.x;
                meta.CameraY = cam.Center.y;
                meta.CameraHeight = cam.ViewHeightKm;
            }
            if (View3D.Instance != null) meta.Yaw = View3D.Instance.Yaw;
            // File.Create overwrites an existing save of the same name.
            using (FileStream stream = File.Create(path))
                Core.Save.SaveGame.Write(stream, Sim, meta);
        }

        /// <summary>Reads a save and reloads the scene with it; a bad file throws SaveFormatException.</summary>
        public AsyncOperation LoadGame(string path)
        {
            SaveMeta meta;
            Simulation sim;
            // The read finishes before GameSession is touched, so a throwing read leaves the
            // pending state as it was.
            using (FileStream stream = File.OpenRead(path))
                sim = Core.Save.SaveGame.Read(stream, out meta);
            GameSession.PendingSim = sim;
            GameSession.PendingMeta = meta;
            // Reloading the scene runs Awake again, which takes the pending simulation.
            return SceneManager.LoadSceneAsync(0);
        }

        public static AsyncOperation NewGame(WorldGenSettings world, NewGameOptions options)
        {
            // Clearing the pending simulation makes Awake take the new-game branch.
            GameSession.PendingSim = null;
            GameSession.NewWorld = world;
            GameSession.NewSeed = 0UL;
            GameSession.NewOptions = options;
            return SceneManager.LoadSceneAsync(0);
        }

        public static AsyncOperation NewGame(ulong seed, int country)
        {
            GameSession.PendingSim = null;
            GameSession.NewWorld = null;
            GameSession.NewSeed = seed;
            GameSession.NewCountry = country;
            // With no options, Awake builds them from NewCountry.
            GameSession.NewOptions = null;
            return SceneManager.LoadSceneAsync(0);
        }

        // ---- events ----

        /// <summary>Moves the simulation's new events into the counts, the history and, for the player's concern, the feed.</summary>
        public void PumpEvents()
        {
            if (Sim == null) return;
            // Hit marks live three seconds of real time. They are pruned only when events are
            // pumped.
            HitMarks.RemoveAll(h => Time.unscaledTime - h.Time > 3f);
            foreach (SimEvent e in Sim.DrainEvents())
            {
                // TryGetValue leaves n at 0 for a type's first event.
                EventCounts.TryGetValue(e.Type, out int n);
                EventCounts[e.Type] = n + 1;
                Refresh(e);
                string text = Describe(e);
                // Every event goes to the history, but only those that concern the player reach
                // the feed below. Integer division gives the day number.
                Add(History, "д." + (e.Tick / RealmRules.TicksPerDay) + " " + text, HistoryLimit);
                // Events the player has no part in are skipped here, after being counted and added
                // to the history.
                if (!Concerns(e)) continue;
                var ev = new GameEvent { Text = text, Category = CategoryOf(e.Type), Born = Time.unscaledTime, Tick = e.Tick };
                if (PlaceOf(e, out Point64 p))
                {
                    ev.Position = MapCoords.ToUnity(p);
                    ev.HasPosition = true;
                    if (e.Type == SimEventType.StrikeHit || e.Type == SimEventType.BuildingDestroyedByStrike)
                        HitMarks.Add(new HitMark { Position = p, Time = Time.unscaledTime });
                }
                EventLog.Add(ev);
                // The oldest entries are dropped so that only the newest LogLimit remain.
                if (EventLog.Count > LogLimit) EventLog.RemoveRange(0, EventLog.Count - LogLimit);
                Add(Messages, text, MessageLimit);
            }
        }

        static void Add(List<string> list, string text, int limit)
        {
            list.Add(text);
            if (list.Count > limit) list.RemoveRange(0, list.Count - limit);
        }

        // Views that events change without marking territory dirty.
        void Refresh(SimEvent e)
        {
            switch (e.Type)
            {
                case SimEventType.WarDeclared: case SimEventType.WarResumed: case SimEventType.Ceasefire:
                case SimEventType.TreatySigned: case SimEventType.AllyJoinedWar:
                    map.MarkAllPending(); // front bands follow who is at war
                    break;
                case SimEventType.CityUpgraded:
                    City city = Sim.GetCity(e.City);
                    if (city != null) map.RebuildUrban(city);
                    break;
            }
        }

        bool Concerns(SimEvent e)
        {
            // Any event naming the player as either side concerns them. The list below adds world
            // news shown to everyone.
            if (e.A.Value == PlayerCountry || e.B.Value == PlayerCountry) return true;
            switch (e.Type)
            {
                case SimEventType.WarDeclared: case SimEventType.WarResumed: case SimEventType.Ceasefire:
                case SimEventType.TreatySigned: case SimEventType.AllianceFormed: case SimEventType.AllianceBroken:
                case SimEventType.RulerDied: case SimEventType.CoupSucceeded: case SimEventType.GovernmentChanged:
                    return true;
                default:
                    return false;
            }
        }

        bool PlaceOf(SimEvent e, out Point64 p)
        {
            p = default;
            // The place is taken from the unit first, then the building, then the city.
            Unit u = e.U != UnitId.None ? Sim.GetUnit(e.U) : null;
            if (u != null) { p = u.Position; return true; }
            // Building ids index Sim.Buildings directly, so the bounds check guards an id past the
            // list.
            if (e.Building != BuildingId.None && e.Building.Value < Sim.Buildings.Count) { p = Sim.Buildings[e.Building.Value].Position; return true; }
            City city = e.City != CityId.None ? Sim.GetCity(e.City) : null;
            if (city != null) { p = city.Position; return true; }
            return false;
        }

        static GameEventCategory CategoryOf(SimEventType t)
        {
            switch (t)
            {
                case SimEventType.WarDeclared: case SimEventType.WarResumed: case SimEventType.BattleStarted:
                case SimEventType.UnitRetreating: case SimEventType.UnitEncircled: case SimEventType.PocketCollapsed:
                case SimEventType.AllyJoinedWar:
                    return GameEventCategory.War;
                case SimEventType.UnitDestroyed: case SimEventType.UnitSurrendered: case SimEventType.AirWingLost:
                    return GameEventCategory.Casualty;
                case SimEventType.BuildingCaptured:
                    return GameEventCategory.Capture;
                case SimEventType.DivisionProduced: case SimEventType.CityUpgraded: case SimEventType.CityUpgradeCancelled:
                case SimEventType.PowerShortage: case SimEventType.FuelShortage: case SimEventType.FuelRestored:
                case SimEventType.TradeAgreementSigned: case SimEventType.TradeAgreementCancelled:
                case SimEventType.EmbargoStarted: case SimEventType.EmbargoLifted:
                    return GameEventCategory.Economy;
                case SimEventType.BuildingCompleted: case SimEventType.BuildingDismantled: case SimEventType.BridgeRepaired:
                case SimEventType.BridgeRepairCancelled: case SimEventType.PowerLineRepaired: case SimEventType.PowerLineRepairCancelled:
                    return GameEventCategory.Construction;
                case SimEventType.AirRaidAlert: case SimEventType.ProjectilesIntercepted: case SimEventType.StrikeFinished:
                case SimEventType.AllClear: case SimEventType.AirBattle: case SimEventType.AirWingDisbanded:
                case SimEventType.AirWingRelocated:
                    return GameEventCategory.Air;
                case SimEventType.StrikeHit: case SimEventType.BuildingDestroyedByStrike: case SimEventType.BridgeDestroyed:
                case SimEventType.BuildingLost: case SimEventType.SchemeSucceeded: case SimEventType.Blackmailed:
                case SimEventType.SecretExposed:
                    return GameEventCategory.Attack;
                case SimEventType.SchemeFailed: case SimEventType.SpyExposed: case SimEventType.PlotTraced:
                case SimEventType.BlackmailRefused:
                    return GameEventCategory.AttackFoiled;
                case SimEventType.RulerDied: case SimEventType.RulerSucceeded: case SimEventType.HeirBorn:
                case SimEventType.ElectionHeld: case SimEventType.CoupSucceeded: case SimEventType.GovernmentChanged:
                    return GameEventCategory.Broadcast;
                default:
                    // Any type not listed here is shown as diplomacy.
                    return GameEventCategory.Diplomacy;
            }
        }

        /// <summary>
        /// None and out-of-range ids show as "?".
        /// </summary>
        string Name(CountryId c) => c.Value >= 0 && c.Value < Sim.World.Countries.Count ? Sim.World.Countries[c.Value].Name : "?";

        string Describe(SimEvent e)
        {
            string a = Name(e.A), b = Name(e.B);
            Unit u = e.U != UnitId.None ? Sim.GetUnit(e.U) : null;
            // The name falls back from the live unit to the name taken before this frame's steps,
            // then to a generic word.
            string unit = u != null ? u.Name : _unitNames.TryGetValue(e.U, out string name) ? name : "дивизия";
            // A building takes precedence over a city. With neither, the place is an empty string,
            // which AirRaidAlert and StrikeHit test for.
            string place = e.Building != BuildingId.None && e.Building.Value < Sim.Buildings.Count
                ? BuildPlacement.BuildingName(Sim.Buildings[e.Building.Value].Type)
                : e.City != CityId.None && Sim.GetCity(e.City) != null ? Sim.GetCity(e.City).Name : "";
            // The roles of A and B differ by type. For example, captures, strikes, tribute and
            // spies put B first or name B as the owner.
            switch (e.Type)
            {
                case SimEventType.WarDeclared: return a + " объявляет войну: " + b;
                case SimEventType.WarResumed: return "Война возобновлена: " + a + " — " + b;
                case SimEventType.Ceasefire: return "Перемирие: " + a + " — " + b;
                case SimEventType.BattleStarted: return "Бой: " + unit + " (" + a + ") против " + b;
                case SimEventType.UnitRetreating: return unit + " (" + a + ") отступает";
                case SimEventType.UnitDestroyed: return unit + " (" + a + ") уничтожена";
                case SimEventType.UnitSurrendered: return unit + " (" + a + ") сдалась";
                case SimEventType.UnitEncircled: return unit + " (" + a + ") в окружении";
                case SimEventType.PocketCollapsed: return "Котёл ликвидирован: " + a;
                case SimEventType.BuildingCompleted: return "Построено: " + place + " (" + a + ")";
                case SimEventType.BuildingLost: return "Потеряно: " + place + " (" + a + ")";
                case SimEventType.CityUpgraded: return "Город вырос: " + place;
                case SimEventType.DivisionProduced: return "Сформирована " + unit + " (" + a + ")";
                case SimEventType.CityUpgradeCancelled: return "Развитие города отменено: " + place;
                case SimEventType.TreatySigned: return "Мирный договор: " + a + " — " + b;
                case SimEventType.TreatyViolated: return a + " нарушает договор с " + b;
                case SimEventType.AllianceFormed: return "Союз: " + a + " — " + b;
                case SimEventType.AllianceBroken: return "Союз расторгнут: " + a + " — " + b;
                case SimEventType.AllyJoinedWar: return a + " вступает в войну против " + b;
                case SimEventType.AllyDeclined: return a + " отказывается воевать за союзника: " + b;
                case SimEventType.ProposalReceived: return "Предложение: " + a + " → " + b;
                case SimEventType.ProposalExpired: return "Предложение истекло: " + a + " → " + b;
                case SimEventType.UnitsWithdrawn: return a + " отводит войска (" + Divisions(e.Count) + ")";
                case SimEventType.BuildingDismantled: return "Разобрано: " + place + " (" + a + ")";
                case SimEventType.UnitsDisbanded: return a + " распускает " + Divisions(e.Count);
                case SimEventType.DmzExpired: return "Срок демилитаризованной зоны истёк: " + a + " — " + b;
                case SimEventType.ReparationsCompleted: return "Репарации выплачены: " + a + " → " + b;
                case SimEventType.NonAggressionExpired: return "Пакт о ненападении истёк: " + a + " — " + b;
                case SimEventType.ArmyLimitExpired: return "Ограничение армии истекло: " + a;
                case SimEventType.BridgeDestroyed: return "Мост разрушен (" + a + ")";
                case SimEventType.BridgeRepaired: return "Мост восстановлен (" + a + ")";
                case SimEventType.BridgeRepairCancelled: return "Ремонт моста отменён (" + a + ")";
                case SimEventType.BuildingCaptured: return b + " захватывает: " + place + " (" + a + ")";
                case SimEventType.PowerShortage: return "Нехватка электроэнергии: " + a;
                case SimEventType.FuelShortage: return "Нехватка топлива: " + a;
                case SimEventType.FuelRestored: return "Снабжение топливом восстановлено: " + a;
                case SimEventType.AirRaidAlert: return "Воздушная тревога: " + a + (place != "" ? ", " + place : "");
                case SimEventType.ProjectilesIntercepted: return a + ": сбито " + e.Count;
                case SimEventType.StrikeHit: return "Попадание: " + (place != "" ? place : "цель") + " (" + b + ")";
                case SimEventType.BuildingDestroyedByStrike: return "Уничтожено ударом: " + place + " (" + b + ")";
                case SimEventType.StrikeFinished: return "Удар завершён: " + a + " → " + b;
                case SimEventType.AllClear: return "Отбой воздушной тревоги: " + a;
                case SimEventType.PowerLineRepaired: return "ЛЭП восстановлена (" + a + ")";
                case SimEventType.PowerLineRepairCancelled: return "Ремонт ЛЭП отменён (" + a + ")";
                case SimEventType.AirBattle: return "Воздушный бой: " + a + " — " + b;
                case SimEventType.AirWingDisbanded: return "Авиакрыло расформировано: " + a;
                case SimEventType.AirWingLost: return "Авиакрыло потеряно: " + a;
                case SimEventType.AirWingRelocated: return "Авиакрыло перебазировано: " + a;
                case SimEventType.TreatyVoided: return "Договор утратил силу: " + a + " — " + b;
                case SimEventType.RulerDied: return "Умер правитель: " + a;
                case SimEventType.RulerSucceeded: return "Новый правитель: " + a;
                case SimEventType.HeirBorn: return "Родился наследник: " + a;
                case SimEventType.ElectionHeld: return "Выборы: " + a;
                case SimEventType.CoupSucceeded: return "Переворот: " + a;
                case SimEventType.GovernmentChanged: return "Смена строя: " + a;
                case SimEventType.MarriageArranged: return "Династический брак: " + a + " — " + b;
                case SimEventType.GiftSent: return "Дар: " + a + " → " + b;
                case SimEventType.Denounced: return a + " осуждает: " + b;
                case SimEventType.GuaranteeGiven: return a + " гарантирует независимость: " + b;
                case SimEventType.GuaranteeBroken: return a + " отзывает гарантии: " + b;
                case SimEventType.EmbargoStarted: return "Эмбарго: " + a + " → " + b;
                case SimEventType.EmbargoLifted: return "Эмбарго снято: " + a + " → " + b;
                case SimEventType.TradeAgreementSigned: return "Торговое соглашение: " + a + " — " + b;
                case SimEventType.TradeAgreementCancelled: return "Торговое соглашение расторгнуто: " + a + " — " + b;
                case SimEventType.NonAggressionSigned: return "Пакт о ненападении: " + a + " — " + b;
                case SimEventType.TributeAgreed: return "Дань: " + b + " → " + a;
                case SimEventType.TributeRefused: return b + " отказывается платить дань: " + a;
                case SimEventType.SchemeSucceeded: return "Тайная операция удалась: " + a + " → " + b;
                case SimEventType.SchemeFailed: return "Тайная операция провалилась: " + a + " → " + b;
                case SimEventType.SpyExposed: return "Разоблачён шпион: " + b + " в " + a;
                case SimEventType.PlotTraced: return "Заговор раскрыт: " + b + " → " + a;
                case SimEventType.Blackmailed: return a + " шантажирует: " + b;
                case SimEventType.BlackmailRefused: return b + " отвергает шантаж: " + a;
                case SimEventType.SecretExposed: return "Тайна раскрыта: " + b;
                // Types without a line show their enum name.
                default: return e.Type + ": " + a;
            }
        }
    }
}
