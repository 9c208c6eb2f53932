/*
 * Runs the building placement mode. Begin switches it on for a type. Each Update turns the cursor,
 * or a fixed override point, into a core map position and asks Simulation.CanPlace about it; a
 * left click outside the UI that passes the check calls PlaceBuilding. Draw then rebuilds a ghost
 * mesh with type-specific range rings and a colour-coded square, and places a screen-space label
 * showing the name, rounded cost and reason. The mode ends on Escape, on right click, or after a
 * successful placement unless Shift is held. Begin relies on the ghost object that Start creates.
 */
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Frontline.Game {
    // Режим размещения постройки: призрак под курсором привязан к карте, правила проверяются
    // каждый кадр (Simulation.CanPlace), ЛКМ ставит через сим.
    public sealed class BuildPlacement : MonoBehaviour {
        public GameController game;
        public CameraController cameraController;
        public MapView map;
        public Material pixelMaterial;

        public bool Active { get; private set; }
        public BuildingType Type { get; private set; }
        public PlacementResult LastResult { get; private set; }

        /// <summary>
        /// Any type not listed by name gets the radar label.
        /// </summary>
        public static string BuildingName(BuildingType t) => t switch {
            BuildingType.Factory => "Завод", BuildingType.Base => "База", BuildingType.Checkpoint => "Блокпост",
            BuildingType.PowerPlant => "ТЭС", BuildingType.OilWell => "Нефтепромысел",
            BuildingType.SamShort => "ЗРК МД", BuildingType.SamLong => "ЗРК БД",
            BuildingType.Airfield => "Аэродром", BuildingType.Refinery => "НПЗ",
            _ => "Радар",
        };

        /// <summary>
        /// Any result not listed maps to the not-enough-money text.
        /// </summary>
        public static string ReasonText(PlacementResult r) => r switch {
            PlacementResult.Ok => "Можно строить",
            PlacementResult.NotLand => "Только на суше",
            PlacementResult.NotOwnTerritory => "Только на своей территории",
            PlacementResult.InPocket => "Территория в окружении",
            PlacementResult.TooClose => "Слишком близко к другой постройке (5 км)",
            PlacementResult.NoCityNearby => "Нет своего города в радиусе 50 км",
            PlacementResult.NoFactorySlots => "Нет свободных мест для заводов у ближайших городов",
            PlacementResult.NotNearBorder => "Блокпост — только у границы (10 км)",
            PlacementResult.InDemilitarizedZone => "Нельзя в демилитаризованной зоне",
            PlacementResult.NoOilField => "Нет месторождения нефти в радиусе 5 км",
            PlacementResult.OilFieldTaken => "На месторождении уже есть скважина",
            PlacementResult.NoGridNode => "Нет своего города или ТЭС в радиусе 150 км для линии",
            _ => "Недостаточно денег",
        };

        readonly PixelBatch _batch = new PixelBatch();
        Mesh _mesh;
        GameObject _meshGo;
        Text _reason;
        /// <summary>
        /// When set, the ghost stays at this point instead of following the cursor, and left clicks
        /// place nothing.
        /// </summary>
        Point64? _override;
        /// <summary>
        /// Set by the right-click event and consumed at the start of the next Update, which cancels
        /// and draws nothing that frame.
        /// </summary>
        bool _cancelPending;

        void Start() {
            _meshGo = new GameObject("PlacementGhost");
            _meshGo.transform.SetParent(transform, false);
            var mf = _meshGo.AddComponent<MeshFilter>();
            _meshGo.AddComponent<MeshRenderer>().sharedMaterial = pixelMaterial;
            _mesh = new Mesh { name = "Ghost" };
            mf.sharedMesh = _mesh;
            // The ghost starts hidden; Begin shows it and Cancel hides it again.
            _meshGo.SetActive(false);

            var cgo = new GameObject("PlacementCanvas");
            cgo.transform.SetParent(transform, false);
            var canvas = cgo.AddComponent<Canvas>();
            UiScale.AddScaler(cgo);
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 25;
            var tgo = new GameObject("Reason");
            tgo.transform.SetParent(cgo.transform, false);
            var rt = tgo.AddComponent<RectTransform>();
            // The label is anchored to the bottom-left corner with a left-middle pivot, so the
            // position set in Draw is its left edge and the text runs to the right.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(520, 26);
            _reason = tgo.AddComponent<Text>();
            _reason.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _reason.fontSize = 17; _reason.fontStyle = FontStyle.Bold;
            _reason.alignment = TextAnchor.MiddleLeft;
            _reason.horizontalOverflow = HorizontalWrapMode.Overflow;
            _reason.raycastTarget = false;
            var rOut = tgo.AddComponent<Outline>(); // чёрная обводка — видно на любом фоне
            rOut.effectColor = new Color(0f, 0f, 0f, 0.95f);
            rOut.effectDistance = new Vector2(1.5f, -1.5f);
            _reason.enabled = false;

            // Right clicks arrive through the camera controller's event; OnDestroy unsubscribes so
            // the controller stops calling this component once it is destroyed.
            cameraController.RightClicked += OnRightClick;
        }

        void OnDestroy() {
            if (cameraController != null) cameraController.RightClicked -= OnRightClick;
        }

        public void Begin(BuildingType type) {
            Type = type;
            // Begin does not show the label; the first Update while Active draws both the ghost
            // and the label.
            Active = true;
            _meshGo.SetActive(true);
        }

        public void SetGhostOverride(Point64? p) => _override = p;

        public void Cancel() {
            Active = false;
            _override = null;
            // The null checks let Cancel run before Start has built the objects or after they are
            // gone.
            if (_meshGo != null) _meshGo.SetActive(false);
            if (_reason != null) _reason.enabled = false;
        }

        void OnRightClick(Vector2 screen, bool shift) {
            if (Active) _cancelPending = true; // призрак под курсором — отменяем, не сдвигая карту
        }

        void Update() {
            // A pending right-click cancel is applied before anything else, and that frame draws
            // nothing.
            if (_cancelPending) { _cancelPending = false; Cancel(); return; }
            if (!Active || game.Sim == null) return;
            Keyboard kb = UiInput.Kb;
            Mouse mouse = Mouse.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            // Without a mouse the cursor is taken as the screen origin, and no click can place a
            // building or play a sound.
            Vector2 cursor = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
            // The override point takes precedence; otherwise the cursor is converted from screen
            // to world to core coordinates.
            Point64 pos = _override ?? MapCoords.ToCore(cameraController.ScreenToWorld(cursor));
            var who = new CountryId(game.PlayerCountry);
            LastResult = game.Sim.CanPlace(who, Type, pos);
            bool ok = LastResult == PlacementResult.Ok;
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            // Placement needs no override, a fresh left press, a pointer not over UI, an Ok check
            // this frame and a non-null result from PlaceBuilding; a click that fails the check
            // plays only the error sound.
            if (_override == null && mouse != null && mouse.leftButton.wasPressedThisFrame && !overUi && ok &&
                game.Sim.PlaceBuilding(who, Type, pos) != null) {
                UiSound.Play(UiSfx.Confirm);
                game.PumpEvents(); // призрак под курсором сразу получает актуальную причину отказа
                // Holding either Shift key keeps the mode on for another building of the same
                // type; otherwise the mode ends and this frame draws nothing.
                if (kb == null || (!kb.leftShiftKey.isPressed && !kb.rightShiftKey.isPressed)) { Cancel(); return; }
            } else if (_override == null && mouse != null && mouse.leftButton.wasPressedThisFrame && !overUi && !ok) {
                UiSound.Play(UiSfx.Error);
            }
            Draw(pos, ok, cursor);
        }

        void Draw(Point64 p, bool ok, Vector2 cursor) {
            Vector2 c = MapCoords.ToUnity(p);
            var stroke = ok ? new Color32(60, 220, 90, 200) : new Color32(230, 60, 50, 200);
            _batch.Clear();
            if (Type == BuildingType.PowerPlant) _batch.Ring(c, 150f, 0.75f, new Color32(255, 255, 255, 190));
            else if (Type == BuildingType.Checkpoint) _batch.Ring(c, 40f, 0.75f, new Color32(255, 255, 255, 190));
            else if (Type == BuildingType.Base) {
                _batch.Ring(c, 150f, 0.75f, new Color32(255, 255, 255, 190)); // источник снабжения
                _batch.Ring(c, 100f, 0.75f, new Color32(255, 230, 120, 190)); // под базой линии связи к городам
            } else if (Type == BuildingType.SamShort) _batch.Ring(c, 40f, 0.75f, new Color32(255, 255, 255, 190));
            else if (Type == BuildingType.SamLong) { // дальний ЗРК: внешняя дуга = рабочая зона
                _batch.Ring(c, 60f, 0.75f, new Color32(255, 255, 255, 190));
                _batch.Ring(c, 150f, 0.75f, new Color32(255, 230, 120, 150));
            } else _batch.Ring(c, 50f, 0.75f, new Color32(255, 255, 255, 140));
            // ТЭС: превью линии к ближайшему источнику (город/ТЭС в 150 км)
            if (Type == BuildingType.PowerPlant &&
                game.Sim.TryPlanPowerLine(new CountryId(game.PlayerCountry), p, out var src, out _))
                _batch.Segment(c, MapCoords.ToUnity(src), 0.8f, new Color32(240, 225, 140, 220));
            // An 18×18 dark square under a 16×16 stroke square gives a one-unit outline; the
            // stroke is green when this frame's CanPlace returned Ok and red otherwise.
            _batch.Quad(c, -9, -9, 9, 9, new Color32(15, 15, 15, 230)); // чёрный квадрат-призрак
            _batch.Quad(c, -8, -8, 8, 8, stroke);
            _batch.Upload(_mesh, new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2f, map.Bounds.height * 2f, 2f)));
            _reason.enabled = true;
            // The cost uses Math.Round's default round-half-to-even rule, so 12.5 shows as 12 and
            // 13.5 as 14.
            var cost = System.Math.Round(game.Sim.PlacementCost(new CountryId(game.PlayerCountry), Type, p));
            _reason.text = BuildingName(Type) + " (" + cost + " млн): " + ReasonText(LastResult);
            _reason.color = ok ? new Color(0.6f, 1f, 0.65f) : new Color(1f, 0.55f, 0.5f);
            var sp = cameraController.WorldToScreen(new Vector3(c.x, c.y, 0f));
            // The label sits 20 to the right of and 18 above the ghost's screen point, passed
            // through UiScale.Pos before it is applied.
            _reason.rectTransform.anchoredPosition = UiScale.Pos(new Vector2(sp.x + 20f, sp.y + 18f));
        }
    }
}
