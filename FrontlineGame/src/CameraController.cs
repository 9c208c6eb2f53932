/*
 * Drives an orthographic map camera whose whole state is a centre (_position) and a half-height
 * (_size). Edge scroll, wheel zoom, mouse drags and keys each adjust that state in Update, which
 * then clamps the centre into the map bounds and pushes the result to the transform,
 * orthographicSize and a global shader value. While View3D is active, screen/world conversion is
 * handed to View3D. A right click counts as an order only if the cursor stayed within 6 pixels; a
 * longer drag pans instead. Awake must fetch the camera before Start's FitAll uses it.
 */
using System;
using Frontline.Core.Geometry;
using UnityEngine;

namespace Frontline.Game;

[RequireComponent(typeof(Camera))]
public sealed class CameraController : MonoBehaviour
{
    public MapView map;
    public View3D view3D;
    public bool Locked { get; set; }
    public event Action<Vector2, bool> RightClicked;
    public Camera Cam => _camera;
    /// <summary>
    /// _size is the half-height, so with _size 500 on a 1000-pixel-tall screen one pixel spans one
    /// world unit.
    /// </summary>
    public float UnitsPerPixel => _size * 2f / Mathf.Max(1, Screen.height);
    public Vector3 WorldToScreen(Vector3 mapPoint) =>
        View3D.Active ? View3D.Instance.WorldToScreen(mapPoint) : _camera.WorldToScreenPoint(mapPoint);
    Vector2 Grab(Vector2 cursor) =>
        !View3D.Active ? ScreenToWorld(cursor, _position, _size) : View3D.Instance.Pick(cursor);
    /// <summary>
    /// Full visible height (twice the half-height); BuildingView switches markers off above 350.
    /// </summary>
    public float ViewHeightKm => _size * 2f;
    public Vector2 Center => _position;
    private const float ZoomStep = 1.15f;
    public const float MinSize = 0.5f;
    private Camera _camera;
    private Vector2 _position;
    /// <summary>
    /// Placeholder half-height; Start replaces it through FitAll.
    /// </summary>
    private float _size = 500f;
    private bool _dragging;
    private Vector2 _grab;
    private bool _rmbDown, _rmbPanning;
    private Vector2 _rmbStart;
    private const float PanThresholdPx = 6f;
    private void Awake()
    {
        _camera = GetComponent<Camera>();
        _camera.orthographic = true;
        _camera.nearClipPlane = 0.1f;
        _camera.farClipPlane = 100f;
    }

    private void Start()
    {
        FitAll();
    }

    /// <summary>
    /// Falls back to 16:9 when the screen height is zero.
    /// </summary>
    float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;

    /// <summary>
    /// Smallest half-height that shows the whole map. For a 2000x1000 map at 16:9, max(500,
    /// 1000/1.78) ≈ 562.5, so the width is what limits it.
    /// </summary>
    public float FitSize
    {
        get
        {
            var b = map.Bounds;
            return Mathf.Max(b.height * 0.5f, b.width * 0.5f / Aspect);
        }
    }

    /// <summary>
    /// 3% margin; SetView's cap of 110% of FitSize still allows it.
    /// </summary>
    public void FitAll() => SetView(map.Bounds.center, FitSize * 2f * 1.03f);

    public void SetView(Vector2 center, float viewHeightKm)
    {
        // Zoom is kept between MinSize and 110% of the fitting half-height.
        _size = Mathf.Clamp(viewHeightKm * 0.5f, MinSize, FitSize * 1.1f);
        _position = center;
        ClampPosition();
        Apply();
    }

    public Vector2 ScreenToWorld(Vector2 screen) =>
        View3D.Active ? View3D.Instance.Pick(screen) : ScreenToWorld(screen, _position, _size);
    /// <summary>
    /// Both axes are scaled by the screen height, so pixels are square in world units. At height
    /// 1000 and size 500, a cursor 100 pixels right of centre lands 100 units right of position.
    /// </summary>
    static Vector2 ScreenToWorld(Vector2 screen, Vector2 position, float size)
    {
        float height = Mathf.Max(1, Screen.height);
        float width = Screen.width;
        return position + new Vector2((screen.x - width * 0.5f) / height * 2f * size,
            (screen.y - height * 0.5f) / height * 2f * size);
    }

    /// <summary>
    /// Only the view centre is clamped, so at full zoom-out the view can still show space past the
    /// map edge.
    /// </summary>
    private void ClampPosition()
    {
        var b = map.Bounds;
        _position.x = Mathf.Clamp(_position.x, b.xMin, b.xMax);
        _position.y = Mathf.Clamp(_position.y, b.yMin, b.yMax);
    }

    private void Apply()
    {
        // z = -10 keeps the map plane inside the 0.1..100 clip range.
        transform.position = new Vector3(_position.x, _position.y, -10f);
        transform.rotation = Quaternion.identity;
        _camera.orthographicSize = _size;
        Shader.SetGlobalFloat("_FrontlineUnitsPerPixel", _size * 2f / Mathf.Max(1, Screen.height));
    }

    private void Update()
    {
        if (Locked || map == null || !map.IsBuilt) return;
        var mouse = UnityEngine.InputSystem.Mouse.current;
        var k = Ui.UiInput.Kb;
        if (mouse != null && GameSettings.EdgeScroll && !View3D.Active && Application.isFocused && Cursor.lockState != CursorLockMode.Locked)
        {
            Vector2 cur = mouse.position.ReadValue();
            Vector2 d = Vector2.zero;
            // The cursor must be within 4 pixels of an edge; speed is 1.2 half-heights per second
            // of unscaled time, so scrolling still works when time is paused.
            if (cur.x >= 0f && cur.x < 4f) d.x = -1f;
            else if (cur.x <= Screen.width && cur.x > Screen.width - 4f) d.x = 1f;
            if (cur.y >= 0f && cur.y < 4f) d.y = -1f;
            else if (cur.y <= Screen.height && cur.y > Screen.height - 4f) d.y = 1f;
            if (d != Vector2.zero) _position += d * (_size * 1.2f * Time.unscaledDeltaTime);
        }

        if (mouse != null)
        {
            var cursor = mouse.position.ReadValue();
            float scroll = mouse.scroll.ReadValue().y;
            bool ui = UnityEngine.EventSystems.EventSystem.current != null
                      && UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
            if (Mathf.Abs(scroll) > 0.01f && !ui)
            {
                // Readings of 10 or more are treated as raw wheel units of 120 per notch (120
                // gives 1 step); smaller readings are used as step counts. Each step changes the
                // size by a factor of 1.15, and scrolling up zooms in.
                float steps = Mathf.Abs(scroll) >= 10f ? scroll / 120f : scroll;
                float newSize = Mathf.Clamp(_size * Mathf.Pow(ZoomStep, -steps), MinSize, FitSize * 1.1f);
                var before = ScreenToWorld(cursor, _position, _size);
                var after = ScreenToWorld(cursor, _position, newSize);
                _size = newSize;
                // In 2D the world point under the cursor is compared before and after the zoom,
                // and the difference is added so that point stays put.
                if (!View3D.Active) _position += before - after; // keep the world point under the cursor
            }

            if (mouse.rightButton.wasPressedThisFrame && !ui)
            {
                // The grab point is taken at press time, so a right-drag that passes the threshold
                // pans relative to where the button went down.
                _rmbDown = true; _rmbPanning = false; _rmbStart = cursor; _grab = Grab(cursor);
            }
            // RMB: any real drag pans, a release without panning issues an order.
            if (_rmbDown && mouse.rightButton.isPressed && !_rmbPanning)
                if ((cursor - _rmbStart).magnitude >= PanThresholdPx) _rmbPanning = true;
            if (_rmbDown && !mouse.rightButton.isPressed)
            {
                if (!_rmbPanning && RightClicked != null)
                {
                    var kb = Ui.UiInput.Kb;
                    bool add = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
                    RightClicked(cursor, add);
                }
                _rmbDown = false; _rmbPanning = false;
            }
            bool mid = mouse.middleButton.isPressed && !ui;
            bool panning = _rmbPanning || mid;
            if (panning)
            {
                // Adding grab minus the current pick keeps the grabbed world point under the
                // cursor. A middle drag only records its grab point on its first frame, since
                // _dragging is still false then.
                if (_rmbPanning || _dragging) _position += _grab - Grab(cursor);
                else _grab = Grab(cursor);
                _dragging = true;
            }
            else _dragging = false;
        }

        if (k != null)
        {
            Vector2 dir = Vector2.zero;
            if (k.wKey.isPressed || k.upArrowKey.isPressed) dir.y += 1f;
            if (k.sKey.isPressed || k.downArrowKey.isPressed) dir.y -= 1f;
            if (k.dKey.isPressed || k.rightArrowKey.isPressed) dir.x += 1f;
            if (k.aKey.isPressed || k.leftArrowKey.isPressed) dir.x -= 1f;
            // In 3D, Q and E turn the yaw at 90 degrees per second, and the WASD vector is rotated
            // by that yaw so movement follows the view.
            if (View3D.Active)
            {
                float yaw = View3D.Instance.Yaw;
                if (k.qKey.isPressed) yaw -= 90f * Time.unscaledDeltaTime;
                if (k.eKey.isPressed) yaw += 90f * Time.unscaledDeltaTime;
                View3D.Instance.Yaw = yaw;
                float r = yaw * Mathf.Deg2Rad;
                dir = new Vector2(dir.x * Mathf.Cos(r) + dir.y * Mathf.Sin(r),
                    -dir.x * Mathf.Sin(r) + dir.y * Mathf.Cos(r));
            }
            // Normalising keeps diagonal movement at the same speed: two half-heights per second.
            if (dir != Vector2.zero) _position += dir.normalized * (_size * 2f * Time.unscaledDeltaTime);
            if (k.homeKey.wasPressedThisFrame) FitAll();
        }

        ClampPosition();
        Apply();
    }

    /// <summary>
    /// Runs even when Update returned early (locked or map not built), so shaders always see the
    /// current pixel scale.
    /// </summary>
    void LateUpdate()
    {
        Shader.SetGlobalFloat("_FrontlineUnitsPerPixel", _size * 2f / Mathf.Max(1, Screen.height));
    }
}
