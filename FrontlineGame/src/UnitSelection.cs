using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Frontline.Game;

/// <summary>
/// Mouse selection on the map. A left click picks the player's unit under the cursor, or else the
/// nearest own building, bridge or city; a left drag box-selects the player's units; Shift adds to
/// the selection. A right click (from the camera, which keeps right drags for panning) orders the
/// selected units to move; Escape clears.
/// </summary>
public sealed class UnitSelection : MonoBehaviour
{
    public GameController game;
    public CameraController cameraController;
    public BuildingView buildingView;
    public BridgeView bridgeView;
    public BuildPlacement placement;

    private const float PickRadiusPx = 12f;  // same pick radius as the building hover and strike picking
    private const float DragThresholdPx = 6f; // below this a press and release is a click, not a box

    private readonly List<Unit> _selected = new();
    private bool _pressed;
    private Vector2 _pressAt;
    private RectTransform _box;

    public IReadOnlyList<Unit> Selected => _selected;
    public Building SelectedBuilding { get; private set; }
    public City SelectedCity { get; private set; }
    public Bridge SelectedBridge { get; private set; }
    /// <summary>The visible unit under the cursor, of any owner; null over the UI.</summary>
    public Unit Hover { get; private set; }
    /// <summary>Set while another mode (target picking) takes the map clicks.</summary>
    public bool InputCaptured { get; set; }

    private void Start()
    {
        EnsureBox();
        cameraController.RightClicked += OnRightClick;
    }

    private void OnDestroy()
    {
        if (cameraController != null) cameraController.RightClicked -= OnRightClick;
    }

    public bool IsSelected(Unit u) => _selected.Contains(u);

    public void Clear()
    {
        _selected.Clear();
        SelectedBuilding = null;
        SelectedCity = null;
        SelectedBridge = null;
    }

    public void SelectOnly(Unit u)
    {
        Clear();
        if (u != null) _selected.Add(u);
    }

    public void SelectMany(IEnumerable<Unit> units)
    {
        Clear();
        _selected.AddRange(units);
    }

    public void SelectBuilding(Building b)
    {
        Clear();
        SelectedBuilding = b;
    }

    public void SelectCity(City c)
    {
        Clear();
        SelectedCity = c;
    }

    public void SelectBridge(Bridge b)
    {
        Clear();
        SelectedBridge = b;
    }

    /// <summary>Shows the drag box between two screen points; a null start hides it.</summary>
    public void PreviewBox(Vector2? from, Vector2 to)
    {
        EnsureBox();
        _box.gameObject.SetActive(from != null);
        if (from == null) return;
        var min = new Vector2(Mathf.Min(from.Value.x, to.x), Mathf.Min(from.Value.y, to.y));
        _box.anchoredPosition = UiScale.Pos(min);
        _box.sizeDelta = UiScale.Pos(new Vector2(Mathf.Abs(to.x - from.Value.x), Mathf.Abs(to.y - from.Value.y)));
    }

    private void EnsureBox()
    {
        if (_box != null) return;
        var canvas = UiFactory.Canvas("SelectionCanvas", 9);
        canvas.transform.SetParent(transform, false);
        var shape = UiFactory.NewShape(canvas.transform, "SelectionBox");
        shape.color = new Color(1f, 0.86f, 0.16f, 0.12f);
        shape.BorderWidth = 1f;
        shape.BorderColor = new Color(1f, 0.86f, 0.16f, 0.9f);
        shape.raycastTarget = false; // the box must not count as UI under the pointer
        _box = shape.rectTransform;
        _box.anchorMin = _box.anchorMax = Vector2.zero;
        _box.pivot = Vector2.zero;
        _box.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (game.Sim == null) return;
        _selected.RemoveAll(u => u.Destroyed);
        var mouse = Mouse.current;
        var kb = UiInput.Kb;
        if (kb != null && kb.escapeKey.wasPressedThisFrame && !InputCaptured) Clear();
        if (mouse == null) { Hover = null; return; }

        var cursor = mouse.position.ReadValue();
        bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        Hover = overUi ? null : UnitAt(cursor, false);

        // Picking modes, building placement and the capture brush (Ctrl) own the left button.
        bool ctrl = kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
        bool busy = InputCaptured || (placement != null && placement.Active) || ctrl;
        if (mouse.leftButton.wasPressedThisFrame && !overUi && !busy)
        {
            _pressed = true;
            _pressAt = cursor;
        }
        if (!_pressed) return;
        bool box = (cursor - _pressAt).magnitude >= DragThresholdPx;
        if (mouse.leftButton.isPressed)
        {
            PreviewBox(box ? _pressAt : null, cursor);
            return;
        }
        // Released: a box once it is dragged far enough (it may end over the UI), else a click.
        _pressed = false;
        PreviewBox(null, cursor);
        bool add = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
        if (box) SelectBox(_pressAt, cursor, add);
        else Click(cursor, add);
    }

    private void Click(Vector2 cursor, bool add)
    {
        var unit = UnitAt(cursor, true);
        if (unit != null)
        {
            if (!add) SelectOnly(unit);
            else if (!_selected.Contains(unit))
            {
                SelectedBuilding = null; SelectedCity = null; SelectedBridge = null;
                _selected.Add(unit);
            }
            return;
        }
        // Without a unit the nearest object in reach wins: own building, bridge or city.
        var building = buildingView != null ? buildingView.Nearest(cursor, PickRadiusPx, true) : null;
        var bridge = bridgeView != null ? bridgeView.Nearest(cursor, PickRadiusPx) : null;
        var city = CityAt(cursor);
        float db = building != null ? ScreenDistance(building.Position, cursor) : float.MaxValue;
        float dr = bridge != null ? ScreenDistance(bridge.Position, cursor) : float.MaxValue;
        float dc = city != null ? ScreenDistance(city.Position, cursor) : float.MaxValue;
        if (building != null && db <= dr && db <= dc) SelectBuilding(building);
        else if (bridge != null && dr <= dc) SelectBridge(bridge);
        else if (city != null) SelectCity(city);
        else if (!add) Clear();
    }

    private void SelectBox(Vector2 a, Vector2 b, bool add)
    {
        var found = new List<Unit>();
        foreach (var u in game.Sim.Units)
        {
            if (u.Destroyed || u.Owner.Value != game.PlayerCountry) continue;
            var s = cameraController.WorldToScreen(MapCoords.ToUnity3(u.Position));
            if (s.x >= Mathf.Min(a.x, b.x) && s.x <= Mathf.Max(a.x, b.x) && s.y >= Mathf.Min(a.y, b.y) && s.y <= Mathf.Max(a.y, b.y))
                found.Add(u);
        }
        if (!add)
        {
            SelectMany(found);
            return;
        }
        if (found.Count == 0) return;
        SelectedBuilding = null; SelectedCity = null; SelectedBridge = null;
        foreach (var u in found)
            if (!_selected.Contains(u)) _selected.Add(u);
    }

    /// <summary>Nearest unit within the pick radius: the player's own, or any the player can see.</summary>
    private Unit UnitAt(Vector2 cursor, bool ownOnly)
    {
        Unit best = null;
        float bd = PickRadiusPx;
        foreach (var u in game.Sim.Units)
        {
            if (u.Destroyed) continue;
            if (ownOnly ? u.Owner.Value != game.PlayerCountry : !game.CanSee(u)) continue;
            float d = ScreenDistance(u.Position, cursor);
            if (d <= bd) { bd = d; best = u; }
        }
        return best;
    }

    private City CityAt(Vector2 cursor)
    {
        City best = null;
        float bd = PickRadiusPx;
        foreach (var c in game.Sim.World.Cities)
        {
            float d = ScreenDistance(c.Position, cursor);
            if (d <= bd) { bd = d; best = c; }
        }
        return best;
    }

    private float ScreenDistance(Clipper2Lib.Point64 p, Vector2 cursor) =>
        ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(p)) - cursor).magnitude;

    /// <summary>Moves the selection to the clicked point; Shift appends the leg to the current paths.</summary>
    private void OnRightClick(Vector2 screen, bool append)
    {
        if (game.Sim == null || _selected.Count == 0 || InputCaptured || (placement != null && placement.Active)) return;
        var target = MapCoords.ToCore(cameraController.ScreenToWorld(screen));
        if (_selected.Count == 1)
        {
            if (game.Sim.OrderMove(_selected[0].Id, target, append)) return;
            game.Flash("Маршрут не найден");
            UiSound.Play(UiSfx.Error);
            return;
        }
        var ids = new List<UnitId>(_selected.Count);
        foreach (var u in _selected) ids.Add(u.Id);
        game.Sim.OrderMoveGroup(ids, target, append);
    }
}
