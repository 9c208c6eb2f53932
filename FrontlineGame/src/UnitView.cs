/*
 * Each LateUpdate after a simulation exists, rebuilds one dynamic mesh and then updates the
 * screen-space labels. The mesh holds red engagement lines, path polylines and spotting rings for
 * selected units, and a counter for every unit the player can see. Quad, Segment and PixelSegment
 * append to four parallel lists that are cleared at the start of each frame; every vertex has a
 * world anchor as its position and its pixel offset from that anchor in UV0. UpdateLabels then
 * keeps one number label per unit alive across frames and moves the hover tooltip. Start must run
 * first, since it creates the mesh, canvas and font.
 */
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Frontline.Game;

/// <summary>
/// Draws unit counters (colored rectangle + NATO symbol + box) plus their
/// paths and engagement lines. All geometry is built procedurally into one
/// Mesh; numbers are Text labels in a screen-space overlay canvas.
/// </summary>
public sealed class UnitView : MonoBehaviour
{
    /// <summary>
    /// These must be assigned before Start and LateUpdate run; the null! initializers only silence
    /// nullable warnings, and nothing here checks them.
    /// </summary>
    public GameController game = null!;
    public UnitSelection selection = null!;
    public CameraController cameraController = null!;
    public MapView map = null!;
    public Material pixelMaterial = null!;

    private const float HalfW = 9f;   // counter half-size in map pixels
    private const float HalfH = 7f;
    private const int RingSegments = 64; // line segments of the spotting-radius circle

    private Mesh _mesh = null!;
    private Canvas _canvas = null!;
    private Font _font = null!;
    private Text _hoverLabel = null!;

    /// <summary>
    /// When set, this unit is shown in the hover tooltip instead of the
    /// selection's hover unit, placed at <see cref="HoverPreviewCursor"/>.
    /// </summary>
    public Unit? HoverPreview;
    /// <summary>
    /// Only read while HoverPreview is non-null; it goes through UiScale.Pos like the mouse
    /// position does.
    /// </summary>
    public Vector2 HoverPreviewCursor;

    private void Start()
    {
        var go = new GameObject("UnitMesh");
        go.transform.SetParent(transform, false);
        var filter = go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = pixelMaterial;
        _mesh = new Mesh { name = "Units" };
        // Geometry is rebuilt every LateUpdate, so the mesh is flagged for frequent updates.
        _mesh.MarkDynamic();
        filter.sharedMesh = _mesh;
        _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        var canvasGo = new GameObject("UnitLabelsCanvas");
        canvasGo.transform.SetParent(transform, false);
        _canvas = canvasGo.AddComponent<Canvas>();
        Ui.UiScale.AddScaler(canvasGo);
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The overlay canvas draws over the scene; sorting order 8 places it above overlay
        // canvases with a lower order.
        _canvas.sortingOrder = 8;
        _hoverLabel = CreateText("Hover", 15, FontStyle.Bold, TextAnchor.MiddleLeft);
        _hoverLabel.color = Color.white;
    }

    private Text CreateText(string objectName, int size, FontStyle style, TextAnchor anchor)
    {
        var go = new GameObject(objectName);
        go.transform.SetParent(_canvas.transform, false);
        var rt = go.AddComponent<RectTransform>();
        // Both anchors are at the bottom-left corner, so anchoredPosition is measured from there,
        // like screen coordinates.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.sizeDelta = new Vector2(260, size + 8);
        // Centered labels pivot at their middle; any other alignment pivots at the left edge, so
        // hover text starts at its position.
        rt.pivot = anchor == TextAnchor.MiddleCenter ? new Vector2(0.5f, 0.5f) : new Vector2(0f, 0.5f);
        var text = go.AddComponent<Text>();
        text.font = _font;
        text.fontSize = size;
        text.fontStyle = style;
        text.alignment = anchor;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        // Labels do not take pointer raycasts, so they never block clicks on the map.
        text.raycastTarget = false;
        var outline = go.AddComponent<Outline>();
        outline.effectColor = new Color(0, 0, 0, 0.95f);
        outline.effectDistance = new Vector2(1f, -1f);
        return text;
    }

    /// <summary>
    /// Index k in each list describes one vertex; _extrusions becomes UV0 and holds the pixel
    /// offset from the anchor in _positions.
    /// </summary>
    private readonly List<Vector3> _positions = new();
    private readonly List<Vector2> _extrusions = new();
    private readonly List<Color32> _colors = new();
    private readonly List<int> _indices = new();

    private void LateUpdate()
    {
        // Until a simulation exists nothing is cleared, so the mesh keeps whatever it last held.
        if (game.Sim == null) return;
        _positions.Clear();
        _extrusions.Clear();
        _colors.Clear();
        _indices.Clear();
        var sim = game.Sim;

        // Engagement lines
        foreach (var kvp in sim.Engagements)
        {
            var a = game.FindUnit(kvp.Key);
            var b = game.FindUnit(kvp.Value);
            // A line is skipped if either end is missing, destroyed or not visible to the player.
            if (a == null || b == null || a.Destroyed || b.Destroyed) continue;
            if (!game.CanSee(a) || !game.CanSee(b)) continue;
            Segment(MapCoords.ToUnity(a.Position), MapCoords.ToUnity(b.Position), 1.0f, new Color32(220, 30, 30, 255));
        }

        // Movement paths for selected
        foreach (var u in selection.Selected)
        {
            if (u.Destroyed) continue;
            var p0 = MapCoords.ToUnity(u.Position);
            // The path is a polyline from the unit's current position through each waypoint in
            // order.
            foreach (var wp in u.Path)
            {
                var p1 = MapCoords.ToUnity(wp);
                Segment(p0, p1, 0.75f, new Color32(255, 255, 255, 178));
                p0 = p1;
            }
            // spotting radius
            float r = (float)(30.0 + u.Template.Stats.VisionBonusKm);
            var center = MapCoords.ToUnity(u.Position);
            var prev = center + new Vector2(r, 0);
            for (int i = 1; i <= RingSegments; i++)
            {
                // i runs from 1 to 64, so the last point, at angle 2π, lands back on the start (r,
                // 0) and closes the ring.
                float ang = i * Mathf.PI * 2 / RingSegments;
                var pt = center + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                Segment(prev, pt, 0.5f, new Color32(255, 255, 255, 150));
                prev = pt;
            }
        }

        // Unit counters
        foreach (var u in sim.Units)
        {
            if (!game.CanSee(u)) continue;
            DrawCounter(u);
        }

        _mesh.Clear();
        // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices cannot
        // address more than 65536 vertices.
        _mesh.indexFormat = _positions.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
        _mesh.SetVertices(_positions);
        _mesh.SetUVs(0, _extrusions);
        _mesh.SetColors(_colors);
        _mesh.SetTriangles(_indices, 0, false);
        // The bounds are not recalculated; a fixed box twice the map's size is used, because the
        // drawn extent includes the UV offsets that the anchor positions alone do not show.
        _mesh.bounds = new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2, map.Bounds.height * 2, 2));

        UpdateLabels();
    }

    /// <summary>Local-space quad around a world anchor; uv = extrusion offset.</summary>
    private void Quad(Vector2 world, float x0, float y0, float x1, float y1, Color32 c)
    {
        // All four vertices share one anchor and differ only in their UV offset, so the quad's
        // size is set in offset units wherever it sits in the world.
        int b = _positions.Count;
        var anchor = new Vector3(world.x, world.y, 0);
        _positions.Add(anchor); _extrusions.Add(new Vector2(x0, y0)); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(new Vector2(x1, y0)); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(new Vector2(x1, y1)); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(new Vector2(x0, y1)); _colors.Add(c);
        AddQuadIndices(b);
    }

    private void AddQuadIndices(int b)
    {
        _indices.Add(b); _indices.Add(b + 1); _indices.Add(b + 2);
        _indices.Add(b); _indices.Add(b + 2); _indices.Add(b + 3);
    }

    /// <summary>Line segment with FIXED outward half-width on both sides of `a→b` (line spans between them).</summary>
    private void Segment(Vector2 a, Vector2 b, float halfWidthPx, Color32 c)
    {
        var d = b - a;
        if (d.sqrMagnitude < 1e-12f) return;
        // Left-hand normal scaled to the half-width; for a=(0,0), b=(10,0), half-width 1 it is
        // (0,1). Width is fixed in offset units, while length follows the world distance between
        // the endpoints.
        var perp = new Vector2(-d.y, d.x).normalized * halfWidthPx;
        int bi = _positions.Count;
        _positions.Add(a); _extrusions.Add(perp); _colors.Add(c);
        _positions.Add(a); _extrusions.Add(-perp); _colors.Add(c);
        _positions.Add(b); _extrusions.Add(-perp); _colors.Add(c);
        _positions.Add(b); _extrusions.Add(perp); _colors.Add(c);
        AddQuadIndices(bi);
    }

    /// <summary>Line in pixel-offset space around `world` (a world-mesh local segment).</summary>
    private void PixelSegment(Vector2 world, Vector2 p0, Vector2 p1, float halfWidthPx, Color32 c)
    {
        var d = p1 - p0;
        // Both ends lie in offset space around one anchor; unlike Segment, a zero-length p0→p1 is
        // not skipped.
        var perp = new Vector2(-d.y, d.x).normalized * halfWidthPx;
        int b = _positions.Count;
        var anchor = new Vector3(world.x, world.y, 0);
        _positions.Add(anchor); _extrusions.Add(p0 + perp); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(p0 - perp); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(p1 - perp); _colors.Add(c);
        _positions.Add(anchor); _extrusions.Add(p1 + perp); _colors.Add(c);
        AddQuadIndices(b);
    }

    private static Color32 WithAlpha(Color32 c, byte a) => new(c.r, c.g, c.b, a);

    private void DrawCounter(Unit u)
    {
        var world = MapCoords.ToUnity(u.Position);
        // The alpha applies to every piece of the counter, arrows and bars included.
        byte alpha = u.State == UnitState.Retreating ? (byte)153 : (byte)255; // 60%
        var fill = WithAlpha(map.CountryColor(u.Owner), alpha);

        // movement direction = toward the first path waypoint
        if (u.State == UnitState.Moving && u.Path.Count > 0)
        {
            var dir = MapCoords.ToUnity(u.Path[0]) - world;
            if (dir.sqrMagnitude > 1e-10f)
            {
                var n = dir.normalized;
                var perpDir = new Vector2(-n.y, n.x);
                var arrowCol = u.Owner.Value == game.PlayerCountry
                    ? new Color32(90, 200, 255, alpha)
                    : new Color32(255, 130, 60, alpha);
                // Distance from the box center to its edge along n, plus 1. For n=(1,0): min(9,
                // 7/1e-4) = 9, giving 10; for n=(0,1): 7 + 1 = 8; for the diagonal (0.707, 0.707):
                // min(12.7, 9.9) + 1 ≈ 10.9.
                float extRight = Mathf.Min(HalfW / Mathf.Max(Mathf.Abs(n.x), 1e-4f), HalfH / Mathf.Max(Mathf.Abs(n.y), 1e-4f)) + 1f;
                // Two chevrons sit 6 and 14 pixels beyond the box edge.
                foreach (float ext in new[] { extRight + 6, extRight + 14 })
                {
                    var tip = n * ext;
                    // Each chevron arm runs from the tip 5 pixels back and 5 pixels to one side.
                    var left = tip - n * 5 + perpDir * 5;
                    var right = tip - n * 5 - perpDir * 5;
                    PixelSegment(world, tip, left, 0.6f, arrowCol);
                    PixelSegment(world, tip, right, 0.6f, arrowCol);
                }
            }
        }

        // The selection frame sticks out 3 pixels past the box. It is added before the border and
        // fill, so those are appended after it.
        if (selection.IsSelected(u))
            Quad(world, -HalfW - 3, -HalfH - 3, HalfW + 3, HalfH + 3, new Color32(255, 220, 40, alpha));

        Quad(world, -HalfW - 1, -HalfH - 1, HalfW + 1, HalfH + 1, new Color32(15, 15, 15, alpha));
        Quad(world, -HalfW, -HalfH, HalfW, HalfH, fill);

        var sym = new Color32(255, 255, 255, alpha);
        var nato = u.Template.Stats.Nato;
        // Armor gets only the ellipse and Infantry only the cross; any other NatoType gets both.
        if (nato != NatoType.Armor)
        {
            PixelSegment(world, new Vector2(-7, -5), new Vector2(7, 5), 0.6f, sym);
            PixelSegment(world, new Vector2(-7, 5), new Vector2(7, -5), 0.6f, sym);
        }

        if (nato != NatoType.Infantry)
        {
            // ry = max(3, 3) = 3, so the ellipse is 12 pixels wide and 6 tall, traced in 12
            // segments.
            float rr = 6f, ry = Mathf.Max(rr * 0.5f, 3f);
            var prev = new Vector2(rr, 0);
            for (int i = 1; i <= 12; i++)
            {
                float ang = i * Mathf.PI * 2 / 12;
                var pt = new Vector2(Mathf.Cos(ang) * rr, Mathf.Sin(ang) * ry);
                PixelSegment(world, prev, pt, 0.6f, sym);
                prev = pt;
            }
        }

        // Strength bar (green) + organization bar (blue) under box
        float str = Mathf.Clamp01((float)(u.Strength / u.MaxStrength));
        // Organization is used directly as a 0..1 fraction and clamped.
        float org = Mathf.Clamp01((float)u.Organization);
        const float barW = 18f;
        // Two black backgrounds sit under the box: strength from -12 to -8, organization from -16
        // to -12.
        Quad(world, -HalfW - 1, -12, HalfW + 1, -8, new Color32(15, 15, 15, alpha));
        Quad(world, -HalfW, -11, -HalfW + barW * str, -9, new Color32(60, 200, 80, alpha));
        Quad(world, -HalfW - 1, -16, HalfW + 1, -12, new Color32(15, 15, 15, alpha));
        Quad(world, -HalfW, -15, -HalfW + barW * org, -13, new Color32(70, 140, 255, alpha));
    }

    /// <summary>
    /// Labels are keyed by the unit id's integer value.
    /// </summary>
    private readonly Dictionary<int, Text> _labels = new();
    private readonly List<int> _stale = new();

    /// <summary>Leading run of digits in the unit name (e.g. "14./PzRgt29" -> "14").</summary>
    private static string UnitNumber(Unit u)
    {
        int i = 0;
        while (i < u.Name.Length && char.IsDigit(u.Name[i])) i++;
        return i > 0 ? u.Name.Substring(0, i) : "";
    }

    /// <summary>
    /// Persistent screen-space UI canvas; labels are created once per unit and
    /// only have position (and enabled state) updated each frame — no
    /// per-frame object churn. Labels of units that are gone are destroyed.
    /// </summary>
    private void UpdateLabels()
    {
        var cam = cameraController.Cam;

        _stale.Clear();
        // Every existing label starts as stale. Each unit still in the simulation removes its id,
        // leaving only labels of units that are gone. These are destroyed after the loop, because
        // the dictionary cannot be modified while its keys are being enumerated.
        foreach (var k in _labels.Keys)
            _stale.Add(k);

        foreach (var u in game.Sim!.Units)
        {
            _stale.Remove(u.Id.Value);
            if (!_labels.TryGetValue(u.Id.Value, out var entry))
            {
                // Text is set only when the label is created.
                entry = CreateText("U" + u.Id.Value, 11, FontStyle.Bold, TextAnchor.MiddleCenter);
                entry.color = Color.white; // outline supplied by component
                entry.text = UnitNumber(u);
                _labels[u.Id.Value] = entry;
            }
            // Labels would overlay the 3D meshes →
            // hide them entirely while the 3D view is active.
            var screen = cameraController.WorldToScreen(MapCoords.ToUnity3(u.Position));
            bool visible = !View3D.Active && game.CanSee(u);
            if (visible)
            {
                float margin = 30f; // outline overflow, so edge labels aren't culled early
                visible = screen.x > -margin && screen.y > -margin
                    && screen.x < Screen.width + margin && screen.y < Screen.height + margin;
            }
            if (entry.enabled != visible) entry.enabled = visible;
            // The position is updated even while the label is hidden.
            entry.rectTransform.anchoredPosition = Ui.UiScale.Pos(screen);
        }
        foreach (var k in _stale)
        {
            Object.Destroy(_labels[k].gameObject);
            _labels.Remove(k);
        }
        _stale.Clear();

        // Hover tooltip (no menu involved — follows the mouse).
        var hover = HoverPreview ?? selection.Hover;
        if (hover != null && Mouse.current != null)
        {
            _hoverLabel.enabled = true;
            // The owner's value indexes the world's country list for the name.
            _hoverLabel.text = $"{hover.Name} ({map.World.Countries[hover.Owner.Value].Name})";
            var mp = HoverPreview != null ? HoverPreviewCursor : Mouse.current.position.ReadValue();
            // Offsets the tooltip 16 pixels right and 16 down, since y grows upward from the
            // bottom-left anchor.
            _hoverLabel.rectTransform.anchoredPosition = Ui.UiScale.Pos(mp) + new Vector2(16, -16);
        }
        else _hoverLabel.enabled = false;
    }
}
