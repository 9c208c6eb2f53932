/*
 * Draws every building the player can see and keeps the hovered building current, rebuilding its
 * output once per frame in LateUpdate. Far-zoomed views get coloured squares with construction
 * bars in one batched mesh. Closer 2D views get one UI marker per building, kept in _labels by
 * building id. Each frame the existing ids are copied into _stale, ids that are still visible are
 * struck off, and the markers left over are destroyed. Start must run before LateUpdate, because
 * it creates the mesh and the label canvas that LateUpdate writes to.
 */
using System.Collections.Generic;
using Frontline.Core.Sim;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
namespace Frontline.Game;
public sealed class BuildingView : MonoBehaviour
{
    public GameController game;
    public UnitSelection selection;
    public CameraController cameraController;
    public MapView map;
    public Material pixelMaterial;
    /// <summary>
    /// Side length of a marker plate in UI units; CollectIconRects uses half of it as the icon's
    /// half-extent.
    /// </summary>
    public const float MarkerSize = 24f;
    public Building Hover { get; private set; }
    private readonly PixelBatch _batch = new();
    Mesh _mesh;
    Canvas _canvas;
    /// <summary>
    /// Keyed by the building id's Value, so a marker lives exactly as long as its building stays
    /// visible.
    /// </summary>
    readonly Dictionary<int, Marker> _labels = new();
    /// <summary>
    /// Scratch list reused every frame to find markers whose building is no longer visible; it is
    /// cleared after each pass.
    /// </summary>
    readonly List<int> _stale = new();
    sealed class Marker
    {
        public RectTransform Root;
        public UiShape Plate;
        public UiShape Track, Fill;
        public Image Icon;
        public Color32 Owner;
        /// <summary>
        /// Built starts true and Hot false; CreateMarker also sets Owner to transparent black, so
        /// the first pass restyles as soon as any of the three differs.
        /// </summary>
        public bool Hot, Shown, Built = true;
        /// <summary>
        /// Starts far off screen so the first position check moves the marker (it needs a change
        /// over half a pixel).
        /// </summary>
        public Vector2 LastScreen = new Vector2(-9999f, -9999f);
        /// <summary>
        /// -1 lies outside the 0..1 progress range, so the fill width is set on the first pass for
        /// an unfinished building.
        /// </summary>
        public float Progress = -1f;
    }
    void Start()
    {
        var go = new GameObject("BuildingMesh");
        go.transform.SetParent(transform, false);
        var mf = go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = pixelMaterial;
        _mesh = new Mesh { name = "Buildings" };
        // The mesh is refilled every frame, so it is flagged as frequently updated.
        _mesh.MarkDynamic();
        mf.sharedMesh = _mesh;
        _canvas = UiFactory.Canvas("BuildingLabelsCanvas", 9, true);
        _canvas.transform.SetParent(transform, false);
    }
    /// <summary>
    /// Maps each building type to a short label; any type not listed falls through to the last
    /// label.
    /// </summary>
    public static string Letter(BuildingType t) => t switch
    {
        BuildingType.Factory => "ЗВД",
        BuildingType.Base => "ВБ",
        BuildingType.Checkpoint => "КПП",
        BuildingType.PowerPlant => "ТЭС",
        BuildingType.OilWell => "НФТ",
        BuildingType.SamShort => "ЗМД",
        BuildingType.SamLong => "ЗБД",
        BuildingType.Airfield => "АЭР",
        BuildingType.Refinery => "НПЗ",
        _ => "РЛС",
    };
    /// <summary>
    /// Builds the plate, its centred icon, and a hidden-by-default track with a fill bar; the
    /// marker starts inactive so that Shown == false matches its real state.
    /// </summary>
    Marker CreateMarker(Building b)
    {
        var m = new Marker();
        m.Plate = UiFactory.NewShape(_canvas.transform, "B" + b.Id.Value);
        m.Plate.raycastTarget = false;
        m.Plate.ChamferTL = m.Plate.ChamferBR = 5f;
        m.Plate.BorderWidth = 1.5f;
        m.Root = m.Plate.rectTransform;
        m.Root.anchorMin = m.Root.anchorMax = Vector2.zero;
        m.Root.pivot = new Vector2(0.5f, 0.5f);
        m.Root.sizeDelta = new Vector2(MarkerSize, MarkerSize);
        m.Icon = UiFactory.Icon(m.Root, BuildingFacts.IconOf(b.Type), 16f, Color.white);
        m.Icon.raycastTarget = false;
        m.Icon.rectTransform.anchoredPosition = Vector2.zero;
        m.Track = UiFactory.NewShape(m.Root, "Track");
        m.Track.raycastTarget = false;
        m.Track.color = new Color(0f, 0f, 0f, 0.8f);
        UiFactory.Place(m.Track.rectTransform, 0f, MarkerSize + 3f, MarkerSize, 3f);
        m.Fill = UiFactory.NewShape(m.Track.transform, "Fill");
        m.Fill.raycastTarget = false;
        m.Fill.color = UiTheme.Warn;
        var fr = m.Fill.rectTransform;
        // The fill spans from the track's left edge to anchorMax.x, so LateUpdate sets its width
        // by moving anchorMax.x to the progress value; 0.4 covers the left 40%.
        fr.anchorMin = Vector2.zero; fr.anchorMax = new Vector2(0f, 1f);
        fr.pivot = new Vector2(0f, 0.5f); fr.offsetMin = fr.offsetMax = Vector2.zero;
        m.Owner = new Color32(0, 0, 0, 0);
        m.Plate.gameObject.SetActive(false);
        return m;
    }
    /// <summary>
    /// The plate is the owner colour scaled to 35%, at alpha 0.92 when built and 0.55 while under
    /// construction; for example owner (1,0,0) built gives plate (0.35,0,0,0.92). The border turns
    /// white while hot and otherwise uses the owner colour.
    /// </summary>
    static void StyleMarker(Marker m, Color32 owner, bool built, bool hot)
    {
        float a = built ? 0.92f : 0.55f;
        var c = (Color)owner;
        m.Plate.color = new Color(c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, a);
        m.Plate.BorderColor = hot
            ? new Color(1f, 1f, 1f, built ? 1f : 0.7f)
            : new Color(c.r, c.g, c.b, built ? 1f : 0.55f);
        m.Icon.color = new Color(1f, 1f, 1f, built ? 1f : 0.55f);
    }
    public bool Visible(Building b) => !b.Destroyed && game.CanSee(b);
    /// <summary>
    /// Adds one screen rectangle per visible building, centred on its screen point. The half-size
    /// is 12 when markers are drawn and 4 for the far-zoom squares; with pad 2 a marker yields a
    /// 28x28 rect.
    /// </summary>
    public void CollectIconRects(List<Rect> rects, float pad)
    {
        if (game.Sim == null) return;
        _ = cameraController.Cam;
        bool markers = cameraController.ViewHeightKm <= 350f && !View3D.Active;
        foreach (var b in game.Sim.Buildings)
        {
            if (!Visible(b)) continue;
            Vector3 s = cameraController.WorldToScreen(MapCoords.ToUnity3(b.Position));
            float h = markers ? MarkerSize / 2 : 4f;
            float w = h;
            rects.Add(new Rect(s.x - w - pad, s.y - h - pad, 2 * (w + pad), 2 * (h + pad)));
        }
    }
    /// <summary>
    /// Keeps the closest visible building within radiusPx of the cursor, in screen pixels; ownOnly
    /// drops buildings of other countries. Because the test is &lt;=, an equal distance goes to the
    /// later building. Returns null when nothing is in range.
    /// </summary>
    public Building Nearest(Vector2 cursor, float radiusPx, bool ownOnly)
    {
        Building best = null; float bd = radiusPx;
        foreach (var b in game.Sim.Buildings)
        {
            if (!Visible(b)) continue;
            if (ownOnly && b.Owner.Value != game.PlayerCountry) continue;
            float d = ((Vector2)cameraController.WorldToScreen(MapCoords.ToUnity3(b.Position)) - cursor).magnitude;
            if (d <= bd) { bd = d; best = b; }
        }
        return best;
    }
    void LateUpdate()
    {
        if (game.Sim == null) return;
        var mouse = Mouse.current;
        // Hover uses a 12-pixel pick radius and is null when there is no mouse.
        Hover = mouse != null ? Nearest(mouse.position.ReadValue(), 12f, false) : null;
        _batch.Clear();
        bool markers = !(cameraController.ViewHeightKm > 350f) && !View3D.Active;
        // Every known id starts as stale; ids seen in the loop below are removed, and the rest are
        // destroyed after it, because _labels cannot be changed while its keys are enumerated.
        foreach (var k in _labels.Keys) _stale.Add(k);
        foreach (var b in game.Sim.Buildings)
        {
            if (!Visible(b)) continue;
            _stale.Remove(b.Id.Value);
            var p = MapCoords.ToUnity(b.Position);
            // Unfinished buildings are drawn at half alpha.
            byte a = b.Completed ? (byte)255 : (byte)128;
            var col = game.map.CountryColor(b.Owner, a);
            if (!markers)
            {
                // Far-zoom look: a dark 10x10 square with an 8x8 owner-coloured square inside it.
                // For an unfinished building a bar is drawn below, with its fill running from x=-4
                // to -4+8*progress, so progress 0.5 ends at x=0.
                _batch.Quad(p, -5, -5, 5, 5, new Color32(15, 15, 15, a));
                _batch.Quad(p, -4, -4, 4, 4, col);
                if (!b.Completed)
                {
                    _batch.Quad(p, -4, -9, 4, -6, new Color32(15, 15, 15, 200));
                    _batch.Quad(p, -4, -8, -4 + 8 * (float)b.Progress, -7, new Color32(250, 220, 60, 255));
                }
            }
            bool hot = selection.SelectedBuilding == b || Hover == b;
            if (hot) DrawRings(p, b.Type);
            Marker m;
            if (!_labels.TryGetValue(b.Id.Value, out m)) { m = CreateMarker(b); _labels[b.Id.Value] = m; }
            Vector3 sp = cameraController.WorldToScreen(new Vector3(p.x, p.y, 0f));
            // A marker counts as on screen within a 30-pixel margin past each edge, and only while
            // markers are enabled.
            bool shown = sp.x > -30f && sp.y > -30f
                         && sp.x < Screen.width + 30f && sp.y < Screen.height + 30f && markers;
            // SetActive is called only when the state flips, not every frame.
            if (m.Shown != shown) { m.Shown = shown; m.Plate.gameObject.SetActive(shown); }
            if (!shown) continue;
            var oc = game.map.CountryColor(b.Owner, 255);
            bool built = b.Completed;
            // Restyling and the scale animation run only when owner colour, built state or hot
            // state changed; a newly hot marker grows to 1.15x over 0.12 s.
            if (!m.Owner.Equals(oc) || m.Built != built || m.Hot != hot)
            {
                bool changedHot = m.Hot != hot;
                m.Owner = oc; m.Built = built; m.Hot = hot;
                StyleMarker(m, oc, built, hot);
                if (changedHot) UiAnim.Scale(m.Root, hot ? 1.15f : 1f, 0.12f, Ease.OutCubic);
            }
            m.Track.gameObject.SetActive(!built);
            // The fill is resized only when progress moved by more than 0.005.
            if (!built && Mathf.Abs(m.Progress - (float)b.Progress) > 0.005f)
            { m.Progress = (float)b.Progress; m.Fill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(m.Progress), 1f); }
            if ((m.LastScreen - (Vector2)sp).sqrMagnitude > 0.25f)
            { m.LastScreen = sp; m.Root.anchoredPosition = UiScale.Pos(new Vector2(sp.x, sp.y)); }
        }
        foreach (int id in _stale)
        {
            Destroy(_labels[id].Plate.gameObject);
            _labels.Remove(id);
        }
        _stale.Clear();
        // The bounds are twice the map's width and height, centred on the map.
        _batch.Upload(_mesh, new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2f, map.Bounds.height * 2f, 2f)));
    }
    /// <summary>
    /// Draws range rings while a building is selected or hovered: one for Radar, two each for
    /// Checkpoint and Base, none for any other type.
    /// </summary>
    void DrawRings(Vector2 p, BuildingType type)
    {
        var teal = new Color32(255, 255, 255, 190);
        var gold = new Color32(255, 230, 120, 190);
        switch (type)
        {
            case BuildingType.Radar:
                _batch.Ring(p, 150f, 0.75f, teal, 64);
                break;
            case BuildingType.Checkpoint:
                _batch.Ring(p, 40f, 0.75f, teal, 64);
                _batch.Ring(p, 15f, 0.75f, gold, 64);
                break;
            case BuildingType.Base:
                _batch.Ring(p, 150f, 0.75f, teal, 64);
                _batch.Ring(p, 100f, 0.75f, gold, 64);
                break;
        }
    }
}
