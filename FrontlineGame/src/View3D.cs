/*
 * Shows a close-up 3D rendering of the strategic map and cross-fades it over the 2D view as the
 * camera zooms in from 12 km to 8 km view height. LateUpdate drives each frame. It waits for a
 * worker task that rasterises terrain zones into a byte grid, computes the blend, and poses a
 * perspective camera around the 2D controller's center. It then streams a 3x3 window of 8 km
 * terrain tiles and rebuilds one dynamic prop mesh and one billboard effect mesh from the
 * simulation. Tile geometry, colours, trees and city props are computed in background tasks; the
 * main thread applies at most one finished tile per frame and recycles tiles through a pool. The
 * 3D camera draws into a reduced-resolution render texture, shown by a fullscreen RawImage whose
 * alpha is the blend. An orthographic camera renders the map overlay layer into a texture that
 * terrain shaders sample over the same 24 km window.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Sim;
using Frontline.Core.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
namespace Frontline.Game
{
public sealed class View3D : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component.
    /// </summary>
    public static View3D Instance { get; private set; }
    /// <summary>
    /// Static shortcut for other code: false when no instance exists, otherwise true once the view
    /// is ready and at least half faded in.
    /// </summary>
    public static bool Active => Instance != null && Instance.IsActive;
    public float TileBuildMs { get; private set; }
    public int FxCount => _fx.Count;
    public int DrawCalls { get; private set; }
    public int Triangles { get; private set; }
    public float Blend => _blend;
    /// <summary>
    /// The view counts as active from blend 0.5 upward. LateUpdate uses this to blank the 2D camera
    /// and to show the unit counters.
    /// </summary>
    public bool IsActive => _ready && _blend >= 0.5f;
    public float Yaw { get => _yaw; set => _yaw = value; }
    public float Fps { get; private set; } = 60f;
    /// <summary>
    /// Counted on every access by scanning the tile dictionary. That dictionary can hold the 3x3
    /// window plus kept tiles up to two steps away.
    /// </summary>
    public int LoadedTiles { get { int n = 0; foreach (var t in _tiles.Values) if (t.Ready) n++; return n; } }
    /// <summary>
    /// Example: c = (17, -3) lies in tile (2, -1), since floor(17/8) = 2 and floor(-3/8) = -1. The
    /// result is true only if that is the current camera tile, no tile jobs are pending, at least
    /// nine tiles are applied and no evicted tile is still waiting on its job.
    /// </summary>
    public bool SettledAt(Vector2 c)
    {
        return _ready && _tileX == Mathf.FloorToInt(c.x / TileKm) && _tileY == Mathf.FloorToInt(c.y / TileKm)
            && PendingJobs == 0 && LoadedTiles >= 9 && _dead.Count == 0;
    }
    /// <summary>
    /// A weaker check than SettledAt: a tile position has been chosen and nothing is pending, with
    /// no test of position or tile count.
    /// </summary>
    public bool TilesSettled => _ready && _tileX != int.MinValue && PendingJobs == 0;
    /// <summary>
    /// Counts tiles in the dictionary that have not yet been applied by ApplyTile.
    /// </summary>
    public int PendingJobs { get { int n = 0; foreach (var t in _tiles.Values) if (!t.Ready) n++; return n; } }
    public Light Sun => _sun;
    /// <summary>
    /// The argument is in 3D space: x east, y height in km, z north.
    /// </summary>
    public Vector3 CameraViewport(Vector3 world) => _cam3D.WorldToViewportPoint(world);

    public const int LayerBase = 8;
    /// <summary>
    /// Rendered only by the overlay camera into the overlay texture.
    /// </summary>
    public const int LayerOverlay = 9;
    /// <summary>
    /// Everything built here lives on this layer. The 3D camera renders only it, and the 2D camera
    /// excludes it while the 3D view is inactive.
    /// </summary>
    public const int Layer3D = 10;
    /// <summary>
    /// Blend is 0 at a view height of 12 km and 1 at 8 km. Example: h = 10 gives (12 - 10) / (12 -
    /// 8) = 0.5, the point where IsActive switches on.
    /// </summary>
    public const float FadeStartKm = 12f, FadeEndKm = 8f;
    /// <summary>
    /// Tiles are square and aligned to multiples of 8 km, so tile index = floor(coordinate / 8).
    /// </summary>
    public const float TileKm = 8f;
    /// <summary>
    /// 160 cells over 8 km gives 0.05 km (50 m) cells and 161 x 161 vertices per tile.
    /// </summary>
    public const int TileCells = 160;
    /// <summary>
    /// Multiplies relief metres before conversion to km, so terrain stands three times taller than
    /// its data. NaturalColor divides it back out for altitude rules.
    /// </summary>
    public const float Exaggeration = 3f;
    public const float FovDegrees = 35f;
    /// <summary>
    /// The overlay covers a 24 km window, so each of its 2048 pixels spans about 11.7 m.
    /// </summary>
    public const int OverlaySize = 2048;
    /// <summary>
    /// Per-tile colour texture: 512 texels over 8 km is about 15.6 m per texel, finer than the 50 m
    /// vertex grid.
    /// </summary>
    public const int TexSize = 512;

    // Inspector wiring.
    public GameController game;
    public CameraController controller;
    public MapView map;
    public Material terrainMaterial, propMaterial, blitMaterial;
    public Mesh[] modelMeshes;
    /// <summary>
    /// The 3D render texture is the screen size divided by this value and point-filtered. Example:
    /// 1920x1080 at scale 3 gives 640x360, with a 64-pixel minimum per side.
    /// </summary>
    public int PixelScale = 3;
    /// <summary>
    /// Scale arguments for model placement. ModelScale is used for units and wrecks, TreeScale for
    /// trees, HouseScale for city props and BuildScale for building parts.
    /// </summary>
    public float ModelScale = 28f, TreeScale = 7f, HouseScale = 3f, BuildScale = 2.5f;

    /// <summary>
    /// Keyed by mesh name. Null meshes and later meshes with a name already present are skipped in
    /// Start.
    /// </summary>
    readonly Dictionary<string, ModelData> _models = new Dictionary<string, ModelData>();
    /// <summary>
    /// Sorted ordinally in Start so the gallery lays models out in a stable order.
    /// </summary>
    readonly List<string> _modelOrder = new List<string>();
    /// <summary>
    /// Per-call state read by AddModel and AddModelY. Callers set it before drawing a group and
    /// reset it to 1 afterwards, so a missed reset would tint later models.
    /// </summary>
    float _curTint = 1f, _curFlat = 1f;

    MaterialPropertyBlock _tileMpb;
    Camera _cam3D, _overlayCam;
    RenderTexture _rt, _overlayRt;
    RawImage _image;
    Light _sun;
    /// <summary>
    /// _blend runs from 0 to 1. _yaw and _tilt are in degrees, with tilt measured from straight
    /// down. _distance is the camera's distance from its target in km.
    /// </summary>
    float _blend, _yaw, _tilt, _distance;
    bool _ready;
    ReliefMap _relief;
    /// <summary>
    /// One byte per relief cell. 0 stands for plains or no zone, any other value is the zone's
    /// TerrainType cast to byte. It is written by the worker task and read once _ready is set.
    /// </summary>
    byte[] _terrainGrid;
    Task _gridTask;
    WorldMap _worldMap;
    int _lastScreenW, _lastScreenH;
    /// <summary>
    /// Seconds since the last overlay render; reaching 2 s triggers a periodic refresh.
    /// </summary>
    float _overlayTimer;
    // Live units glide toward their server tick positions and face their heading.
    readonly Dictionary<int, Vector2> _disp = new Dictionary<int, Vector2>();
    /// <summary>
    /// Smoothed display yaw in degrees per unit id, eased toward the wanted facing in BuildDynamic.
    /// </summary>
    readonly Dictionary<int, float> _yawDisp = new Dictionary<int, float>();

    void Awake() { Instance = this; }

    /// <summary>
    /// Builds every runtime object. EnsureRenderTexture comes last because it needs both _cam3D and
    /// _image. InitFx runs after fxMaterial is assigned from the inspector.
    /// </summary>
    void Start()
    {
        _mpb = new MaterialPropertyBlock();
        _tileMpb = new MaterialPropertyBlock();
        Shader.SetGlobalFloat("_FrontlineTintScale", 1f);
        if (modelMeshes != null)
        {
            foreach (var m in modelMeshes)
            {
                if (m == null || _models.ContainsKey(m.name)) continue;
                _models[m.name] = new ModelData(m);
                _modelOrder.Add(m.name);
            }
            // Dictionary order is not guaranteed, so the names are sorted to give BuildGallery a
            // fixed layout.
            _modelOrder.Sort(System.StringComparer.Ordinal);
            // Scale fix: one factor for every model, chosen so the tank measures 7.8 m.
            if (_models.TryGetValue("tank", out var tank))
            {
                // Example: if the tank mesh's largest extent is 3.9 m, fix = 7.8 / 3.9 = 2, and
                // every model is scaled by 2. The Max guard avoids dividing by zero on a
                // degenerate mesh.
                float fix = 7.8f / Mathf.Max(0.0001f, tank.MaxExtentMeters);
                foreach (var m in _models.Values) m.Fix = fix;
                Debug.Log($"View3D model scale: tank extent {tank.MaxExtentMeters} m (expected 7.8), fix {fix}, models {_models.Count}");
            }
        }
        var dyn = new GameObject("DynamicProps");
        dyn.transform.SetParent(transform, false);
        dyn.layer = Layer3D;
        dyn.AddComponent<MeshFilter>();
        var dmr = dyn.AddComponent<MeshRenderer>();
        dmr.sharedMaterial = propMaterial;
        dmr.shadowCastingMode = ShadowCastingMode.On;
        dmr.receiveShadows = true;
        // UInt32 indices because the combined dynamic mesh can pass the 65535-vertex limit of
        // 16-bit indices.
        dyn.GetComponent<MeshFilter>().sharedMesh = _dynMesh = new Mesh { name = "Dynamic props", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };

        // Unit counters stay a screen-space UI layer using Unity's built-in font.
        _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        var canvasGo = new GameObject("CounterCanvas");
        canvasGo.transform.SetParent(transform, false);
        _counterCanvas = canvasGo.AddComponent<Canvas>();
        Frontline.Game.Ui.UiScale.AddScaler(canvasGo);
        _counterCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order -9 draws the counters just above the 3D image canvas at -10 and below UI
        // canvases at the default order 0.
        _counterCanvas.sortingOrder = -9;

        InitFx();

        // One directional shadow map, no cascades.
        var urp = UniversalRenderPipeline.asset;
        // The shadow distance is in scene units, which are km here, so shadows reach 7 km from the
        // camera with one cascade.
        if (urp != null) { urp.shadowDistance = 7f; urp.shadowCascadeCount = 1; urp.mainLightShadowmapResolution = 2048; }

        _boxMesh = MakeBox();
        _coneMesh = MakeCone();
        var camGo = new GameObject("Camera3D");
        camGo.transform.SetParent(transform, false);
        _cam3D = camGo.AddComponent<Camera>();
        _cam3D.fieldOfView = FovDegrees;
        _cam3D.nearClipPlane = 0.05f;
        _cam3D.farClipPlane = 400f;
        _cam3D.clearFlags = CameraClearFlags.SolidColor;
        _cam3D.backgroundColor = new Color32(22, 52, 92, 255);
        // The 3D camera sees only the 3D layer, so the 2D map objects never appear in its render
        // texture.
        _cam3D.cullingMask = 1 << Layer3D;
        _cam3D.depth = -5f;
        _cam3D.allowHDR = false;
        _cam3D.allowMSAA = false;

        // Orthographic overlay camera: map overlay layer -> render texture.
        var overlayCamGo = new GameObject("OverlayCamera");
        overlayCamGo.transform.SetParent(transform, false);
        _overlayCam = overlayCamGo.AddComponent<Camera>();
        _overlayCam.orthographic = true;
        _overlayCam.orthographicSize = 12;
        _overlayCam.aspect = 1f;
        _overlayCam.nearClipPlane = 0.1f;
        _overlayCam.farClipPlane = 100f;
        _overlayCam.clearFlags = CameraClearFlags.SolidColor;
        _overlayCam.backgroundColor = new Color(0,0,0,0);
        _overlayCam.cullingMask = 1 << LayerOverlay;
        _overlayCam.allowHDR = false;
        _overlayCam.allowMSAA = false;
        // Disabled so it never renders on its own; RenderOverlay calls Render when the tile window
        // changes or every 2 s.
        _overlayCam.enabled = false;
        _overlayRt = new RenderTexture(OverlaySize, OverlaySize, 0, RenderTextureFormat.ARGB32);
        _overlayRt.filterMode = FilterMode.Bilinear; _overlayRt.wrapMode = TextureWrapMode.Clamp;
        _overlayRt.name = "Frontline overlay";
        _overlayCam.targetTexture = _overlayRt;
        // Shaders read the overlay through these globals. _FrontlineOverlayRect is published later
        // by RenderOverlay.
        Shader.SetGlobalTexture("_FrontlineOverlay", _overlayRt);
        Shader.SetGlobalFloat("_FrontlineOverlayMix", 0.9f);

        // Sun: directional light with hard shadows.
        var sunGo = new GameObject("Sun");
        sunGo.transform.SetParent(transform, false);
        sunGo.transform.rotation = Quaternion.Euler(48f, -35f, 0f);
        _sun = sunGo.AddComponent<Light>();
        _sun.type = LightType.Directional;
        _sun.intensity = 1f;
        _sun.shadows = LightShadows.Hard;
        _sun.shadowStrength = 0.75f;
        _sun.shadowBias = 0.05f;
        _sun.shadowNormalBias = 0.4f;

        // Fullscreen UI blitter.
        var canvasGo2 = new GameObject("View3DCanvas");
        canvasGo2.transform.SetParent(transform, false);
        var canvas = canvasGo2.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = -10;
        var imgGo = new GameObject("View3DImage");
        imgGo.transform.SetParent(canvasGo2.transform, false);
        _image = imgGo.AddComponent<RawImage>();
        _image.raycastTarget = false;
        _image.material = blitMaterial;
        var rt = _image.rectTransform;
        rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        // Hidden and fully transparent until LateUpdate computes a non-zero blend.
        _image.color = new Color(1f, 1f, 1f, 0f);
        _image.enabled = false;
        EnsureRenderTexture();
    }
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// Reallocates only when the target size changes, such as after a screen resize or a PixelScale
    /// edit. The old texture is released first and both the camera and the image are rebound.
    /// </summary>
    void EnsureRenderTexture()
    {
        // Max(1, PixelScale) guards against a zero or negative scale; Max(64, ...) keeps the
        // texture usable on tiny windows.
        int w = Mathf.Max(64, Screen.width / Mathf.Max(1, PixelScale));
        int h = Mathf.Max(64, Screen.height / Mathf.Max(1, PixelScale));
        if (_rt != null && _rt.width == w && _rt.height == h) return;
        if (_rt != null) _rt.Release();
        _rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32);
        _rt.filterMode = FilterMode.Point; _rt.wrapMode = TextureWrapMode.Clamp;
        _rt.name = "Frontline 3D";
        _cam3D.targetTexture = _rt;
        _image.texture = _rt;
    }

    /// <summary>
    /// Deterministic integer hash returning a value in [0, 1]. The low 24 bits are divided by
    /// 16777215. Unchecked arithmetic lets the multiplications wrap instead of throwing.
    /// </summary>
    static float Hash(int x, int y)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return ((uint)(h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }
    }
    /// <summary>
    /// Value noise: hashed values at the four surrounding integer lattice points are blended with a
    /// smoothstep weight. Example: x = 2.5 gives fx = 0.5 and a weight of 0.5 * 0.5 * (3 - 1) =
    /// 0.5, the midpoint of the two lattice values.
    /// </summary>
    static float ValueNoise(float x, float y)
    {
        int X = Mathf.FloorToInt(x), Y = Mathf.FloorToInt(y);
        float fx = x - X, fy = y - Y;
        // The smoothstep fade 3t² - 2t³ has zero slope at the lattice points, which hides the grid
        // seams.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        float a = Hash(X, Y), b = Hash(X + 1, Y), c = Hash(X, Y + 1), d = Hash(X + 1, Y + 1);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    // Bilinear sample of the relief raster; clamped at the edges.
    float ReliefMeters(float x, float y)
    {
        var r = _relief;
        float Sample(int cc, int rr) => r.HeightM[System.Math.Max(0, System.Math.Min(r.Rows - 1, rr)) * r.Cols + System.Math.Max(0, System.Math.Min(r.Cols - 1, cc))];
        // World km are scaled by 100000 to reach raster units and offset from the raster bounds.
        // World y is negated, so raster rows grow southward. The -0.5 aligns samples with cell
        // centres. Example: px = 3.7 gives c0 = 3 and tx = 0.7.
        double px = (x * 100000.0 - r.Bounds.left) / (r.CellKm * 100000.0) - 0.5;
        double py = (-y * 100000.0 - r.Bounds.top) / (r.CellKm * 100000.0) - 0.5;
        int c0 = (int)System.Math.Floor(px), r0 = (int)System.Math.Floor(py);
        float tx = (float)(px - c0), ty = (float)(py - r0);
        return Mathf.Lerp(Mathf.Lerp(Sample(c0, r0), Sample(c0 + 1, r0), tx),
            Mathf.Lerp(Sample(c0, r0 + 1), Sample(c0 + 1, r0 + 1), tx), ty);
    }
    /// <summary>
    /// Nearest-cell lookup with no -0.5 offset. It returns 0 (plains) before the grid exists or
    /// outside the raster. The int cast truncates toward zero, so a sliver just left of or above
    /// the bounds maps to cell 0.
    /// </summary>
    byte TerrainAt(float x, float y)
    {
        if (_terrainGrid == null) return 0;
        var r = _relief;
        int cx = (int)((x * 100000.0 - r.Bounds.left) / (r.CellKm * 100000.0));
        int ry = (int)((-y * 100000.0 - r.Bounds.top) / (r.CellKm * 100000.0));
        if (cx < 0 || ry < 0 || cx >= r.Cols || ry >= r.Rows) return 0;
        return _terrainGrid[ry * r.Cols + cx];
    }
    /// <summary>
    /// Returns 0 before initialisation and for relief under 2 m, which is treated as sea. Otherwise
    /// two octaves of noise are added to the relief, the sum is multiplied by Exaggeration and
    /// converted to km. Example: 500 m with zero roughness gives 500 * 3 / 1000 = 1.5 km.
    /// </summary>
    public float HeightKm(float x, float y)
    {
        if (!_ready) return 0f;
        float m = ReliefMeters(x, y);
        if (m < 2f) return 0f;
        byte t = TerrainAt(x, y);
        // Terrain code 3 gets much rougher noise: up to ±40 m plus ±10 m, against ±7 m plus ±2 m
        // elsewhere.
        float roughness = (ValueNoise(x * 6f, y * 6f) - .5f) * (t == 3 ? 80f : 14f)
            + (ValueNoise(x * 20f, y * 20f) - .5f) * (t == 3 ? 20f : 4f);
        // The 0.002 km floor keeps every land point above the zero sea height, which NaturalColor
        // treats as water.
        return Mathf.Max(.002f, (m + roughness) * Exaggeration / 1000f);
    }

    // Farm fields: 4 km blocks at one of four angles, split into strips from a
    // five-colour palette with jitter, darkened along their edges.
    static readonly Color32[] FieldPalette = {
        new(98,146,70,255), new(176,160,84,255), new(150,120,86,255), new(70,116,56,255), new(124,158,84,255)};
    /// <summary>
    /// Field block rotation angles, in radians.
    /// </summary>
    static readonly float[] FieldAngles = { 0f, .35f, .7f, -.45f };
    /// <summary>
    /// FireRed has zero alpha, so fire effects fade out as they blend toward it.
    /// </summary>
    static readonly Color32 FireOrange = new(255,150,40,255), FireRed = new(190,50,20,0);
    /// <summary>
    /// Index order must match the battalion counts in Template.Battalions and the Kinds stored in
    /// snapshots and wrecks.
    /// </summary>
    static readonly string[] BattalionModels = { "infantry", "ifv", "tank", "howitzer", "spaa", "recon", "engineer" };
    /// <summary>
    /// A drift in km per second added to smoke and dust velocities.
    /// </summary>
    static readonly Vector3 Wind = new(.012f, 0f, .005f);
    /// <summary>
    /// Gallery pass 0 shows the models named here; any other pass shows every model not in this
    /// set.
    /// </summary>
    static readonly HashSet<string> GalleryVehicles = new(){"tank","tank_turret","ifv","ifv_turret","recon","truck","howitzer","spaa","spaa_turret","infantry","engineer","fighter","attack","bomber","drone","cruise"};
    /// <summary>
    /// Position of the first aircraft of the most recently drawn orbiting wing.
    /// </summary>
    public Vector3 DebugWingPos;

    /// <summary>
    /// When GalleryOn or DamageDemoOn is set, BuildDynamic draws only that scene, and Draw skips
    /// aircraft, projectiles and wrecks.
    /// </summary>
    public bool GalleryOn;
    public int GalleryPass;
    public Vector2 GalleryCenter;
    public bool DamageDemoOn;
    public Vector2 DamageDemoCenter;
    /// <summary>
    /// WingsDrawn and ProjectilesDrawn are reset in each BuildAir. HitBursts and KillBursts only
    /// ever increase.
    /// </summary>
    public int WingsDrawn, ProjectilesDrawn, HitBursts, KillBursts;

    /// <summary>
    /// Gives the field colour at a point and its distance in km to the nearest strip or field edge.
    /// Trees use that distance to line field borders.
    /// </summary>
    static void FieldInfo(float x, float y, out Color c, out float edgeKm)
    {
        // 4 km blocks indexed with fixed offsets, so hash seeds differ from other uses of the same
        // coordinates.
        int bx = Mathf.FloorToInt(x / 4f) + 17, by = Mathf.FloorToInt(y / 4f) + 5;
        // Picks one of four angles. Min(3, ...) guards the case where the hash returns exactly 1.
        float ang = FieldAngles[Mathf.Min(3, (int)(Hash(bx, by) * 4f))];
        float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
        // Domain warp of up to ±0.1 km, so field boundaries wobble instead of running
        // ruler-straight.
        float wx = x + (ValueNoise(x * .9f, y * .9f) - .5f) * .2f;
        float wy = y + (ValueNoise(x * .9f + 30f, y * .9f) - .5f) * .2f;
        float u = wx * ca - wy * sa, v = wx * sa + wy * ca;
        // Field size is 0.5 to 1.0 km per block.
        float size = .5f + .5f * Hash(bx + 3, by + 9);
        int fx = Mathf.FloorToInt(u / size), fy = Mathf.FloorToInt(v / size);
        float lu = u / size - fx, lv = v / size - fy;
        // Each field is split into 1 to 4 strips, running along u or v at random.
        int strips = 1 + Mathf.Min(3, (int)(Hash(fx * 7 + 3, fy * 13 + 5) * 4f));
        bool alongU = Hash(fx + 5, fy + 11) < .5f;
        float across = alongU ? lu : lv, along = alongU ? lv : lu;
        int strip = Mathf.Min(strips - 1, (int)(across * strips));
        float inStrip = across * strips - strip;
        c = FieldPalette[Mathf.Min(4, (int)(Hash(fx * 5 + strip * 31 + 1, fy * 11 + strip * 7 + 2) * 5f))];
        c *= .94f + .1f * Hash(fx + strip, fy + 9);
        // Example: size 0.8, strips 2, across = 0.3. Then strip 0 and inStrip 0.6, and the
        // distance across is min(0.6, 0.4) * 0.8 / 2 = 0.16 km. The result is the smaller of that
        // and the distance along.
        edgeKm = Mathf.Min(Mathf.Min(inStrip, 1f - inStrip) * size / strips, Mathf.Min(along, 1f - along) * size);
        // Points within 12 m of an edge are darkened to 82%, which draws the field borders.
        if (edgeKm < .012f) c *= .82f;
        c.a = 1f;
    }
    static Color FieldColor(float x, float y)
    {
        FieldInfo(x, y, out var c, out _);
        return c;
    }

    /// <summary>
    /// Colours a point by terrain code, sampled at a point jittered by up to ±0.45 km so zone
    /// borders look ragged. Codes without a case, including plains, fall through to FieldColor.
    /// </summary>
    Color32 NaturalColor(float x, float y, float heightKm, float slopeDeg)
    {
        // A height of 0 means sea, because HeightKm floors all land at 0.002 km.
        if (heightKm <= 0f) return new Color32(30, 72, 118, 255);
        byte t = TerrainAt(x + (ValueNoise(x * 9f, y * 9f) - .5f) * .9f, y + (ValueNoise(x * 9f + 40f, y * 9f) - .5f) * .9f);
        float n = ValueNoise(x * 14f, y * 14f);
        // Converts back to real metres so altitude rules ignore Exaggeration. The beach blend
        // below uses it: at 2 m a point is fully sand, at 12 m fully its own colour, and at 7 m a
        // half mix.
        float meters = heightKm * 1000f / Exaggeration;
        Color c;
        switch (t)
        {
            case 1: c = Color.Lerp(new Color32(44,92,46,255), new Color32(60,108,52,255), n); break;
            case 2: c = Color.Lerp(new Color32(88,98,58,255), new Color32(70,86,64,255), n); break;
            case 3:
                c = Color.Lerp(new Color32(82,74,66,255), new Color32(110,98,86,255), n);
                // Slopes over 35° turn to dark rock. Above 2300 m, snow fades in over 300 m,
                // reaching full white at 2600 m.
                if (slopeDeg > 35f) c = Color.Lerp(c, new Color32(64,58,52,255), .5f);
                else if (meters > 2300f) c = Color.Lerp(c, new Color32(232,235,240,255), Mathf.Clamp01((meters - 2300f) / 300f));
                break;
            case 5:
                c = Color.Lerp(FieldColor(x, y), new Color32(112,106,80,255), .45f + .2f * n);
                if (slopeDeg > 30f) c = Color.Lerp(c, new Color32(84,78,68,255), .6f);
                break;
            case 6: c = Color.Lerp(new Color32(28,66,52,255), new Color32(42,82,60,255), n); break;
            case 7:
                c = Color.Lerp(new Color32(140,148,128,255), new Color32(166,172,158,255), n);
                c = Color.Lerp(c, new Color32(228,233,238,255), Mathf.Clamp01((ValueNoise(x * 2.3f, y * 2.3f) - .55f) * 5f));
                break;
            case 8: c = Color.Lerp(new Color32(146,142,82,255), new Color32(170,160,96,255), n); break;
            case 9:
                c = Color.Lerp(new Color32(204,176,118,255), new Color32(224,198,142,255), n);
                c = Color.Lerp(c, new Color32(188,158,104,255), .5f * Mathf.Clamp01(Mathf.Sin((x * .8f + y * .6f + ValueNoise(x, y) * 3f) * 9f)));
                break;
            // Any terrain code without its own case gets field colouring; this includes 0
            // (plains), 4, and codes above 9.
            default: c = FieldColor(x, y); break;
        }
        // Beach tint near sea level.
        if (meters < 12f) c = Color.Lerp(new Color32(190,180,130,255), c, Mathf.Clamp01((meters - 2f) / 10f));
        return c;
    }

    // Ray-marches the terrain under a screen point; falls back to the map center.
    public Vector2 Pick(Vector2 screen)
    {
        // Screen pixels are normalised by the screen size. The 3D camera's aspect follows the
        // screen, so this matches the render texture.
        var ray = _cam3D.ViewportPointToRay(new Vector3(screen.x / Mathf.Max(1, Screen.width), screen.y / Mathf.Max(1, Screen.height), 0f));
        // The march uses 0.03 km steps out to 80 km. After the first step below the surface, 14
        // bisection halvings shrink the gap to 0.03 / 2^14, about 2 mm.
        const float step = 0.03f;
        float prev = 0f;
        for (float d = 0f; d < 80f; d += step)
        {
            var p = ray.origin + ray.direction * d;
            if (p.y <= HeightKm(p.x, p.z))
            {
                float lo = prev, hi = d;
                for (int i = 0; i < 14; i++)
                {
                    float mid = (lo + hi) * .5f;
                    var q = ray.origin + ray.direction * mid;
                    if (q.y <= HeightKm(q.x, q.z)) hi = mid; else lo = mid;
                }
                var hit = ray.origin + ray.direction * hi;
                return new Vector2(hit.x, hit.z);
            }
            prev = d;
        }
        // If nothing is hit within 80 km, for instance when the ray points at the sky, the 2D view
        // center is returned.
        return controller.Center;
    }

    public Vector3 WorldToScreen(Vector3 mapPoint)
    {
        // mapPoint.y is map north, so it becomes the 3D z coordinate; height comes from the
        // terrain. The result is in pixels with the camera depth in z.
        var v = _cam3D.WorldToViewportPoint(new Vector3(mapPoint.x, HeightKm(mapPoint.x, mapPoint.y), mapPoint.y));
        return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
    }

    /// <summary>
    /// Order per frame: initialise if needed, then blend, camera masks, yaw easing, render texture
    /// size, pose, tiles, then all dynamic geometry in Draw.
    /// </summary>
    void LateUpdate()
    {
        if (game == null || game.Sim == null || map == null || !map.IsBuilt) return;
        // Exponential moving average of frame rate with weight 0.05; the Max guards a zero delta.
        Fps = Mathf.Lerp(Fps, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);
        if (!_ready) TryInit();
        float h = controller.ViewHeightKm;
        // Blend stays 0 until initialisation is done and while the 3D setting is off.
        _blend = _ready && GameSettings.Enabled3D ? Mathf.Clamp01((FadeStartKm - h) / (FadeStartKm - FadeEndKm)) : 0f;
        _image.enabled = _blend > 0f;
        _image.color = new Color(1f, 1f, 1f, _blend);
        // While active, the 2D camera renders nothing (mask 0). Otherwise it renders every layer
        // except the 3D one.
        controller.Cam.cullingMask = IsActive ? 0 : ~(1 << Layer3D);
        if (_counterCanvas != null && _counterCanvas.enabled != IsActive) _counterCanvas.enabled = IsActive;
        if (_blend <= 0f)
        {
            // While hidden, the yaw returns to north at 360° per second, so the next fade-in
            // starts north-up.
            _yaw = Mathf.MoveTowardsAngle(_yaw, 0f, 360f * Time.unscaledDeltaTime);
            return;
        }
        // Near the top of the fade range the yaw is also straightened, so rotation only persists
        // deeper in.
        if (h > 11.99f) _yaw = Mathf.MoveTowardsAngle(_yaw, 0f, 360f * Time.unscaledDeltaTime);
        EnsureRenderTexture();
        UpdatePose(h);
        UpdateTiles();
        Draw();
    }

    /// <summary>
    /// Called every frame until ready. Nothing happens until the map has a relief raster. The first
    /// call allocates the grid and starts the worker, and later calls only poll it.
    /// </summary>
    void TryInit()
    {
        if (map.Relief == null) return;
        _relief = map.Relief;
        _worldMap = game.Sim.World.Map;
        // Locals are captured so the worker closure works on fixed references instead of reading
        // fields that may change.
        if (_gridTask == null)
        {
            _terrainGrid = new byte[_relief.Cols * _relief.Rows];
            var rel = _relief; var grid = _terrainGrid; var wm = _worldMap;
            // Rasterise the terrain zones onto the relief grid off the main thread.
            _gridTask = Task.Run(() =>
            {
                foreach (var zone in wm.Terrain)
                {
                    // Plains zones are skipped, so untouched cells keep the default 0. Zones later
                    // in the list overwrite earlier ones where they overlap.
                    byte code = zone.Type == TerrainType.Plains ? (byte)0 : (byte)zone.Type;
                    if (code == 0) continue;
                    // Raster.Fill reports each covered row with an inclusive column span, which
                    // the callback writes into the grid.
                    Raster.Fill(zone.Area, rel.Bounds.left, rel.Bounds.top, rel.CellKm * 100000.0, rel.Cols, rel.Rows,
                        (r, c0, c1) => { for (int c = c0; c <= c1; c++) grid[r * rel.Cols + c] = code; });
                }
            });
        }
        // Heights and colours depend on the grid, so _ready gates HeightKm and the blend until the
        // task has completed.
        if (_gridTask.IsCompleted) _ready = true;
    }

    /// <summary>
    /// Tilt is 0° at 12 km and above, rises to 25° at 8 km, then to 55° at 1 km. Example: h = 10
    /// gives 12.5°, and h = 4.5 gives 25 + 30 * 0.5 = 40°.
    /// </summary>
    void UpdatePose(float h)
    {
        _tilt = h >= FadeStartKm ? 0f
            : h > FadeEndKm ? Mathf.Lerp(0f, 25f, (FadeStartKm - h) / 4f)
            : Mathf.Lerp(25f, 55f, Mathf.Clamp01((FadeEndKm - h) / 7f));
        // The distance lets a height of h fill the vertical field of view. Example: h = 10 gives 5
        // / tan(17.5°), about 15.9 km.
        _distance = h * 0.5f / Mathf.Tan(FovDegrees * 0.5f * Mathf.Deg2Rad);
        var c = controller.Center;
        var target = new Vector3(c.x, HeightKm(c.x, c.y), c.y);
        // A pitch of 90 - tilt looks straight down at tilt 0, and yaw turns the view about the
        // vertical.
        var rot = Quaternion.Euler(90f - _tilt, _yaw, 0f);
        _cam3D.transform.rotation = rot;
        // The camera backs away from the terrain point under the 2D center along its own view
        // direction, so that point stays centred.
        _cam3D.transform.position = target - rot * Vector3.forward * _distance;
        _cam3D.aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
    }

    Mesh _fxMesh; public Material fxMaterial;
    /// <summary>
    /// Once 3000 effects exist, AddFx drops new ones until old ones expire.
    /// </summary>
    const int MaxFx = 3000;
    void InitFx()
    {
        var go = new GameObject("FxMesh"); go.transform.SetParent(transform, false); go.layer = Layer3D;
        go.AddComponent<MeshFilter>();
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = fxMaterial != null ? fxMaterial : propMaterial;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        _fxMesh = new Mesh { name = "Fx", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        go.GetComponent<MeshFilter>().sharedMesh = _fxMesh;
    }
    void AddFx(Vector3 pos, Vector3 vel, float life, float s0, float s1, Color32 c0, Color32 c1)
    {
        // A full list makes AddFx a silent no-op.
        if (_fx.Count >= MaxFx) return;
        _fx.Add(new Fx { Pos = pos, Vel = vel, Born = Time.unscaledTime, Life = life, S0 = s0, S1 = s1, C0 = c0, C1 = c1 });
    }
    /// <summary>
    /// Per-unit token bucket. A new id starts with 3 tokens and each effect costs 1; RefillTokens
    /// adds 8 per second up to 4. Example: a unit at 1.5 spends down to 0.5 and is refused until
    /// refilled.
    /// </summary>
    bool TryToken(int id) { float t = _tokens.TryGetValue(id, out var v) ? v : 3f; if (t < 1f) return false; _tokens[id] = t - 1f; return true; }
    void RefillTokens()
    {
        if (_tokens.Count == 0) return;
        float add = Time.unscaledDeltaTime * 8f;
        // The keys are copied first because the dictionary cannot be written while its keys are
        // being enumerated.
        foreach (int k in new List<int>(_tokens.Keys)) _tokens[k] = Mathf.Min(4f, _tokens[k] + add);
    }
    /// <summary>
    /// A 0.07 s flash that halves in size and fades from white-yellow to transparent orange.
    /// </summary>
    void Flash(Vector3 p, float size) => AddFx(p, Vector3.zero, 0.07f, size, size * 0.5f, new(255,246,190,255), new(255,190,70,0));
    /// <summary>
    /// Smoke rises 25 to 50 m/s with small random drift plus wind, growing from half to 1.3 times
    /// the size argument.
    /// </summary>
    void Smoke(Vector3 p, float size, float life)
        => AddFx(p, new Vector3(UnityEngine.Random.Range(-0.004f, 0.004f), UnityEngine.Random.Range(0.025f, 0.05f), UnityEngine.Random.Range(-0.004f, 0.004f)) + Wind, life, size * 0.5f, size * 1.3f, new(150,148,144,190), new(50,48,46,0));
    void Dust(Vector3 p, float size)
        => AddFx(p, new Vector3(UnityEngine.Random.Range(-0.008f, 0.008f), UnityEngine.Random.Range(0.012f, 0.03f), UnityEngine.Random.Range(-0.008f, 0.008f)) + Wind * .5f, UnityEngine.Random.Range(1.2f, 1.8f), size * 0.5f, size * 1.4f, new(190,158,112,200), new(140,114,80,0));
    /// <summary>
    /// Dust, a dark lingering scorch puff and a brief spark, plus a positional impact sound.
    /// </summary>
    void Impact(Vector3 p)
    {
        Dust(p, 0.11f); WorldSound.PlayAt(WorldSfx.Impact, new Vector2(p.x, p.z));
        AddFx(p + Vector3.up * 0.01f, Vector3.zero, 1.2f, 0.03f, .07f, new(40,34,30,220), new(30,28,26,0));
        AddFx(p + Vector3.up * 0.02f, Vector3.zero, 0.10f, 0.06f, 0.03f, new(255,170,60,255), new(255,110,30,0));
    }
    /// <summary>
    /// One bright flash, four rising fire puffs and nine smoke puffs stacked 35 m times scale apart
    /// vertically, with all sizes scaled.
    /// </summary>
    void Explosion(Vector3 p, float scale)
    {
        AddFx(p, Vector3.zero, 0.14f, 0.30f * scale, .12f * scale, new(255,250,215,255), new(255,170,50,0));
        for (int i = 0; i < 4; i++)
        {
            var v = new Vector3(UnityEngine.Random.Range(-.04f, .04f), UnityEngine.Random.Range(0f, .05f), UnityEngine.Random.Range(-.04f, .04f)) * scale;
            AddFx(p + v, Vector3.up * .04f, UnityEngine.Random.Range(.6f, 1f), .07f * scale, 0.2f * scale, FireOrange, FireRed);
        }
        // Each smoke puff starts higher than the last, giving a column.
        for (int i = 0; i < 9; i++)
            AddFx(p + new Vector3(UnityEngine.Random.Range(-.03f, .03f), i * .035f * scale, UnityEngine.Random.Range(-.03f, .03f)),
                Vector3.up * .045f + Wind, UnityEngine.Random.Range(2.5f, 4f), .09f * scale, .26f * scale, new(150,148,144,200), new(50,48,46,0));
    }

    /// <summary>
    /// Drones fly 0.30 km and cruise missiles 0.10 km above the terrain under them. Any other
    /// weapon follows a parabola, 32 * p * (1 - p) + 0.05 km, where p is the travelled share of
    /// start-to-target. Example: at p = 0.5 it peaks at 8.05 km.
    /// </summary>
    Vector3 ProjectileAltitudePos(Salvo s, Vector2 pos, Vector2 start, Vector2 target)
    {
        float total = Mathf.Max(0.01f, (target - start).magnitude);
        float p = Mathf.Clamp01((pos - start).magnitude / total);
        // p is clamped, so overshoot past the target does not dip the arc below ground.
        float y = s.Weapon == StrikeWeapon.Drone ? 0.30f : s.Weapon == StrikeWeapon.Cruise ? 0.10f : 32f * p * (1f - p) + 0.05f;
        return new Vector3(pos.x, HeightKm(pos.x, pos.y) + y, pos.y);
    }

    // Own salvos, plus detected salvos aimed at the player's country.
    bool ProjectileVisible(Salvo s) => s.Owner.Value == game.PlayerCountry || (s.Defender.Value == game.PlayerCountry && s.Detected);

    /// <summary>
    /// Faces the model along from→to, draws it brightly tinted, leaves a trail puff on about half
    /// of frames, and tracks the nearest projectile distance from the view center.
    /// </summary>
    void DrawProjectile(Salvo s, Vector3 p3, Vector2 from, Vector2 to)
    {
        var heading = to - from;
        // The heading is in degrees clockwise from north. A near-zero segment gives 0 to avoid
        // Atan2 on noise.
        float hdg = heading.sqrMagnitude < 1e-8f ? 0f : Mathf.Atan2(heading.x, heading.y) * Mathf.Rad2Deg;
        _curTint = 1.7f;
        // Ballistic weapons use the cruise model at scale 120; drones use the drone model and
        // others the cruise model, both at 60.
        AddModelY(s.Weapon == StrikeWeapon.Drone ? "drone" : "cruise",
            p3.x, p3.z, hdg, s.Weapon == StrikeWeapon.Ballistic ? 120f : 60f, p3.y);
        _curTint = 1f;
        if (UnityEngine.Random.value < 0.5f)
            AddFx(p3, Vector3.zero, 1.6f, 0.04f, 0.11f,
                (s.Weapon == StrikeWeapon.Ballistic ? new Color32(255,150,90,220) : new Color32(240,240,240,210)),
                new Color32(110,108,104,0));
        // NearestProjectileKm is reset to 999 at the start of BuildAir, so it holds the closest
        // distance drawn this frame.
        float dPlayer = new Vector2(p3.x - controller.Center.x, p3.z - controller.Center.y).magnitude;
        if (dPlayer < NearestProjectileKm) NearestProjectileKm = dPlayer;
    }

    /// <summary>
    /// Ages each effect into t = 0..1, expires those at t ≥ 1, and emits camera-facing billboards
    /// with position, size and colour interpolated over life.
    /// </summary>
    void BuildFx()
    {
        RefillTokens();
        float now = Time.unscaledTime;
        var right = _cam3D.transform.right; var up = _cam3D.transform.up;
        // The list is walked backwards so a swap-remove only moves an already-visited element.
        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            var f = _fx[i]; float t = (now - f.Born) / f.Life;
            // Swap with last and remove is O(1) but does not keep list order, which billboards do
            // not need.
            if (t >= 1f) { _fx[i] = _fx[_fx.Count - 1]; _fx.RemoveAt(_fx.Count - 1); continue; }
            var pos = f.Pos + f.Vel * (now - f.Born);
            float size = Mathf.Lerp(f.S0, f.S1, t);
            // The camera's right and up vectors make every quad face the viewer.
            _fxBuilder.Billboard(pos, right, up, size, size, Color32.Lerp(f.C0, f.C1, t));
        }
        _fxBuilder.Upload(_fxMesh);
        Triangles += _fxBuilder.TriangleCount; DrawCalls++;
        _fxBuilder.Clear();
        // Bounded dedup.
        if (_endSpawned.Count > 3000) _endSpawned.Clear();
    }

    /// <summary>
    /// Places a model at an absolute altitude instead of on the ground. It uses _curTint with flat
    /// shading fixed at 1 and an optional roll.
    /// </summary>
    void AddModelY(string name, float x, float z, float yawDeg, float scale, float yAbs, float rollDeg = 0f)
    { // absolute y (airborne)
        var m = M(name); if (m == null) return;
        _dyn.Model(m, x, yAbs, z, yawDeg * Mathf.Deg2Rad, scale, _curTint, 1f, rollDeg * Mathf.Deg2Rad);
    }

    readonly FxMesh _fxBuilder = new FxMesh();
    readonly List<Fx> _fx = new List<Fx>();
    /// <summary>
    /// Kinds holds BattalionModels indices copied from the unit's last snapshot.
    /// </summary>
    struct Wreck { public Vector2 Pos; public float Yaw, Born; public int[] Kinds; }
    readonly List<Wreck> _wrecks = new List<Wreck>();
    /// <summary>
    /// Last drawn position, yaw and model kinds per unit id. TrackWrecks turns an entry into a
    /// wreck when its unit disappears.
    /// </summary>
    readonly Dictionary<int, Snap> _snap = new Dictionary<int, Snap>();
    /// <summary>
    /// Projectile ids whose end burst has fired, so each burst plays once.
    /// </summary>
    readonly HashSet<int> _endSpawned = new HashSet<int>();
    /// <summary>
    /// Projectile ids whose interceptor launch sound has played.
    /// </summary>
    readonly HashSet<int> _launchSounded = new HashSet<int>();
    /// <summary>
    /// Effect tokens per unit id, used by TryToken and RefillTokens.
    /// </summary>
    readonly Dictionary<int, float> _tokens = new Dictionary<int, float>();
    struct Fx { public Vector3 Pos, Vel; public float Born, Life, S0, S1; public Color32 C0, C1; }
    /// <summary>
    /// 999 is the reset value when no projectile is drawn this frame.
    /// </summary>
    public float NearestProjectileKm = 999f;

    struct Snap { public Vector2 Pos; public float Yaw; public int[] Kinds; }
    /// <summary>
    /// Draws visible projectiles, interception and arrival bursts, and air wings within 12.8 km of
    /// the view center, interpolated by the inter-tick phase.
    /// </summary>
    void BuildAir()
    {
        // 12.8 km covers the 3x3 tile window, 12 km from the center, with a small margin.
        var sim = game.Sim; var center = controller.Center; float rad = 12.8f;
        int player = game.PlayerCountry;
        // Inter-tick phase from the server tick fraction.
        float phase = Mathf.Clamp01(game.TickFraction);
        // These counters describe this frame only.
        WingsDrawn = 0; ProjectilesDrawn = 0; NearestProjectileKm = 999f;
        // Index the tick's salvos once.
        var salvoById = new Dictionary<int, Salvo>();
        // Built once per frame so each projectile finds its salvo without a list search; a
        // duplicate id keeps the later salvo.
        foreach (var s in sim.Salvos) salvoById[s.Id] = s;
        // Mid-flight projectiles: position lerps between ticks.
        foreach (var p in sim.Projectiles)
        {
            if (!p.Alive || !salvoById.TryGetValue(p.Salvo, out var s) || !ProjectileVisible(s)) continue;
            var a = MapCoords.ToUnity(p.PrevPosition); var b = MapCoords.ToUnity(p.Position);
            // A linear blend between the previous and current tick positions, by the fraction of
            // the tick elapsed.
            var pos = Vector2.Lerp(a, b, phase);
            if (Mathf.Abs(pos.x - center.x) > rad || Mathf.Abs(pos.y - center.y) > rad) continue;
            var start = MapCoords.ToUnity(p.Start);
            var target = b;
            Point64 exact = default;
            // When the salvo's target still resolves, the arc is measured to its exact position;
            // otherwise the projectile's current position stands in as the end.
            if (sim.TargetPosition(s.Target, out exact)) target = MapCoords.ToUnity(exact);
            ProjectilesDrawn++;
            // b + (b - a) lies on the same line as a→b, so the heading follows the last movement.
            DrawProjectile(s, ProjectileAltitudePos(s, pos, start, target), a, b + (b - a));
        }
        // End events: interpolate along the segment; spawn burst once at done>=1.
        foreach (var p in sim.EndedProjectiles)
        {
            // Only projectiles that ended in the previous tick are animated, across the current
            // inter-tick interval.
            if (p.EndedTick != sim.Tick - 1) continue;
            if (!salvoById.TryGetValue(p.Salvo, out var s) || !ProjectileVisible(s)) continue;
            var a = MapCoords.ToUnity(p.PrevPosition); var b = MapCoords.ToUnity(p.EndPoint);
            var dest = MapCoords.ToUnity(p.SegmentEnd);
            if (Mathf.Abs(b.x - center.x) > rad || Mathf.Abs(b.y - center.y) > rad) continue;
            var start = MapCoords.ToUnity(p.Start);
            bool isHit = p.KillerBuilding >= 0 || p.KillerUnit >= 0;
            // Capped at 0.97 so the burst always fires before the tick ends. Example: endFrac 0.4
            // means the projectile flies until phase 0.4 and bursts on the first frame at or after
            // it.
            float endFrac = Mathf.Min((float)p.EndFraction, 0.97f);
            var target = dest;
            Point64 exactEnd = default;
            if (sim.TargetPosition(s.Target, out exactEnd)) target = MapCoords.ToUnity(exactEnd);
            var endPos = ProjectileAltitudePos(s, b, start, target);
            // Before endFrac the projectile still travels. Example: phase 0.2 with endFrac 0.4
            // places it halfway from a to b.
            if (phase < endFrac)
            {
                // The 0.05 floor guards the division when the projectile ended almost at the start
                // of its segment.
                var ip = Vector2.Lerp(a, b, Mathf.Clamp01(phase / Mathf.Max(0.05f, endFrac)));
                ProjectilesDrawn++; DrawProjectile(s, ProjectileAltitudePos(s, ip, start, target), a, b + (b - a));
                if (isHit)
                {
                    // Interceptor: launch cue at the killer building or unit, then a trail toward the intercept point.
                    Vector3 launchPos = Vector3.zero; bool haveLaunch = false;
                    // Buildings are found by index, so the range check keeps a stale index from
                    // throwing.
                    if (p.KillerBuilding >= 0 && p.KillerBuilding < sim.Buildings.Count)
                        {
                            var b0 = sim.Buildings[p.KillerBuilding];
                            var host = MapCoords.ToUnity(b0.Position);
                            launchPos = new Vector3(host.x, HeightKm(host.x, host.y) + 0.03f, host.y);
                                haveLaunch = true;
                        }
                    else if (p.KillerUnit >= 0)
                    {
                            var hunter = sim.GetUnit(new UnitId(p.KillerUnit));
                            if (hunter != null)
                            {
                                var hp = MapCoords.ToUnity(hunter.Position);
                                launchPos = new Vector3(hp.x, HeightKm(hp.x, hp.y) + 0.03f, hp.y);
                                haveLaunch = true;
                            }
                    }
                    // Without a known launcher no trail is drawn, though the projectile and its
                    // burst still appear.
                    if (haveLaunch)
                    {
                            // Add returns false for an id already present, so the sound plays on
                            // the first frame only.
                            if (_launchSounded.Add(p.Id))
                                WorldSound.PlayAt(WorldSfx.SamLaunch, new Vector2(launchPos.x, launchPos.z));
                        // The interceptor trail advances from the launcher toward the intercept
                        // point in step with the incoming projectile, meeting it at endFrac.
                        var at = Vector3.Lerp(launchPos, endPos, Mathf.Clamp01(phase / Mathf.Max(0.05f, endFrac)));
                        AddFx(at, Vector3.zero, 0.06f, 0.06f, 0.05f, new Color32(255,250,220,255), new Color32(255,220,120,0));
                        AddFx(at, Vector3.zero, 1.3f, 0.035f, 0.08f, new Color32(245,245,245,220), new Color32(120,118,114,0));
                    }
                }
            }
            else if (_endSpawned.Add(p.Id))
            {
                // Intercepts burst mid-air at the intercept point; arrivals burst at the target.
                if (isHit)
                {
                    // Intercepts burst at 0.7 scale, arrivals at 1.6 scale. Endings that are
                    // neither hit nor arrival produce no burst.
                    Explosion(endPos, 0.7f); KillBursts++;
                    WorldSound.PlayAt(WorldSfx.AirBurst, b);
                }
                else if (p.Arrived) { Explosion(endPos, 1.6f); HitBursts++; WorldSound.PlayAt(WorldSfx.Explosion, b); }
            }
        }
        // Bound the dedup sets.
        if (_endSpawned.Count > 4000) _endSpawned.Clear();
        if (_launchSounded.Count > 4000) _launchSounded.Clear();
        foreach (var w in sim.AirWings)
        {
            // Wings without a mission or aircraft are not drawn.
            if (w.Mission == AirMission.None || w.Aircraft <= 0) continue;
            var mine = w.Owner.Value == player; var mc = MapCoords.ToUnity(w.MissionCenter);
            // Foreign wings are shown only when their mission center is visible to the player's
            // country.
            if (!(mine || sim.IsVisible(new CountryId(player), w.MissionCenter))) continue;
            string model = w.Type switch { WingType.Fighter => "fighter", WingType.Bomber => "bomber", _ => "attack" };
            // Two to four aircraft per wing.
            float scale = (w.Type == WingType.Bomber ? 14f : 25f) * .9f;
            // The cruise height above terrain in km: bomber 0.9, fighter 0.5, others 0.35.
            float alt = w.Type == WingType.Bomber ? .9f : w.Type == WingType.Fighter ? .5f : .35f;
            // Example: 10 aircraft gives ceil(2.5) = 3 models, 1 aircraft is clamped up to 2, and
            // 30 aircraft is clamped down to 4.
            int craft = Mathf.Clamp(Mathf.CeilToInt((float)w.Aircraft / 4f), 2, 4);
            _curTint = 2.2f;
            if (w.Mission == AirMission.Strike)
            {
                // Ferry flights fly directly between the airfield and the mission
                // center, back and forth every ~50 s.
                var src = MapCoords.ToUnity(sim.Buildings[w.AirfieldId].Position);
                // g cycles over 0..2, and the wing id offsets the cycle so wings do not move in
                // sync. Example: g = 1.3 is the return leg with a = 0.7, placing the flight 70% of
                // the way from the airfield.
                float g = (Time.unscaledTime * 0.04f + w.Id * 0.13f) % 2f;
                bool toward = g < 1f;
                float a = toward ? g : 2f - g;
                var present = Vector2.Lerp(src, mc, a);
                if (Mathf.Abs(present.x - center.x) <= rad && Mathf.Abs(present.y - center.y) <= rad)
                {
                    var hlook = toward ? mc - src : src - mc;
                    float fhdg = Mathf.Atan2(hlook.x, hlook.y) * Mathf.Rad2Deg; WingsDrawn++;
                    for (int i = 0; i < craft; i++)
                    {
                        // Formation offsets run along the heading's right vector, 0.35 km apart
                        // and centred. Example: three aircraft sit at -0.35, 0 and 0.35 km.
                        Vector2 off = new Vector2(Mathf.Cos(fhdg * Mathf.Deg2Rad), -Mathf.Sin(fhdg * Mathf.Deg2Rad)) * ((i - (craft - 1) * .5f) * 0.35f);
                        AddModelY(model, present.x + off.x, present.y + off.y, fhdg, scale, HeightKm(present.x, present.y) + alt);
                    }
                }
                // Restored before continue, because the shared tint would otherwise leak into
                // later models.
                _curTint = 1f;
                continue;
            }
            // Patrols are culled by their mission center, not by each aircraft's orbit position.
            if (Mathf.Abs(mc.x - center.x) > rad || Mathf.Abs(mc.y - center.y) > rad) { _curTint = 1f; continue; }
            // The orbit radius is half the mission radius, capped at 1.2 km.
            WingsDrawn++; float r = Mathf.Min(0.5f * (float)Frontline.Core.Sim.AviationRules.RadiusKm(w.Mission), 1.2f);
            // Circular patrol, one orbit every ~25 s, banked 20 degrees.
            for (int i = 0; i < craft; i++)
            {
                // At 0.25 rad/s one orbit takes 2π / 0.25, about 25 s. Aircraft are spaced evenly
                // around the circle and the wing id shifts the phase.
                float ang = Time.unscaledTime * 0.25f + i * Mathf.PI * 2f / craft + w.Id;
                var op = mc + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                // This is the tangent of counter-clockwise motion, so aircraft face their
                // direction of travel.
                var tangent = new Vector2(-Mathf.Sin(ang), Mathf.Cos(ang));
                float heading = Mathf.Atan2(tangent.x, tangent.y) * Mathf.Rad2Deg;
                float alt2 = HeightKm(op.x, op.y) + alt;
                AddModelY(model, op.x, op.y, heading, scale, alt2, 20f);
                if (i == 0) DebugWingPos = new Vector3(op.x, alt2, op.y);
                // On about 35% of frames a contrail puff is left 0.25 km behind each aircraft.
                if (UnityEngine.Random.value < 0.35f)
                    AddFx(new Vector3(op.x - tangent.x * 0.25f, alt2, op.y - tangent.y * 0.25f), Vector3.zero, 2.2f, 0.05f, 0.15f, new Color32(235,235,235,190), new Color32(200,200,200,0));
            }
            _curTint = 1f;
        }
    }

    /// <summary>
    /// Compares last frame's snapshots with the units still alive and turns each vanished unit
    /// within 12.8 km into a wreck. A snapshot lasts after a unit stops being drawn, so a wreck
    /// appears at the unit's last drawn position.
    /// </summary>
    void TrackWrecks()
    {
        var sim = game.Sim;
        var alive = new HashSet<int>();
        foreach (var u in sim.Units) if (!u.Destroyed) alive.Add(u.Id.Value);
        List<int> gone = null;
        // Ids are collected first, since _snap cannot change during enumeration; the list is
        // created only if something is gone.
        foreach (var kv in _snap) if (!alive.Contains(kv.Key)) (gone ?? (gone = new List<int>())).Add(kv.Key);
        if (gone == null) return;
        var center = controller.Center;
        foreach (var id in gone)
        {
            var s = _snap[id]; _snap.Remove(id);
            // The snapshot is removed even when the wreck is culled, so a far-away loss is
            // dropped, not deferred.
            if (Mathf.Abs(s.Pos.x - center.x) > 12.8f || Mathf.Abs(s.Pos.y - center.y) > 12.8f) continue;
            _wrecks.Add(new Wreck { Pos = s.Pos, Yaw = s.Yaw, Born = Time.unscaledTime, Kinds = s.Kinds });
        }
    }

    /// <summary>
    /// Draws each wreck for 30 s: up to four darkened models in a row 0.2 km apart with hashed
    /// jitter, plus occasional smoke.
    /// </summary>
    void DrawWrecks()
    {
        float now = Time.unscaledTime;
        for (int i = _wrecks.Count - 1; i >= 0; i--)
        {
            var w = _wrecks[i];
            // Expired wrecks are removed while iterating backwards, so remaining indices stay
            // valid.
            if (now - w.Born > 30f) { _wrecks.RemoveAt(i); continue; }
            float rad = w.Yaw * Mathf.Deg2Rad;
            var fwd = new Vector2(Mathf.Sin(rad), Mathf.Cos(rad));
            var rgt = new Vector2(Mathf.Cos(rad), -Mathf.Sin(rad));
            // Only the first four kinds of a wreck are shown.
            int visible = Mathf.Min(4, w.Kinds.Length);
            for (int k = 0; k < visible; k++)
            {
                var pos = w.Pos + rgt * ((k - (visible - 1) * .5f) * 0.2f) + fwd * ((Hash(k, i) - .5f) * 0.1f);
                var m = M(BattalionModels[w.Kinds[k]]); if (m == null) continue;
                // Tint 0.18 and flat 0.9 render the hulks dark; the hashed yaw spreads them up to
                // 40° apart.
                _dyn.Model(m, pos.x, HeightKm(pos.x, pos.y), pos.y, (w.Yaw + Hash(k, 7) * 40f) * Mathf.Deg2Rad, ModelScale, 0.18f, 0.9f);
            }
            // About 30% of frames add a smoke puff within 80 m of the wreck center.
            if (UnityEngine.Random.value < 0.3f)
            {
                var cpos = new Vector3(w.Pos.x + UnityEngine.Random.Range(-.08f, .08f),
                    HeightKm(w.Pos.x, w.Pos.y) + 0.03f, w.Pos.y + UnityEngine.Random.Range(-.08f, .08f));
                Smoke(cpos, 0.16f, 4f);
            }
        }
    }

    /// <summary>
    /// Spawns per-model effects. Retreating units occasionally kick up dust behind them. Engaged
    /// units fire muzzle flashes more often the closer the enemy is, and occasionally land impacts
    /// near the enemy. All effects draw on the unit's shared token bucket.
    /// </summary>
    void UnitFx(int uid, string hull, Vector2 pos, float yawDeg, float turretYawDeg, Vector2 turretPos,
        bool engaged, bool retreating, float enemyDist, Vector2 enemyPos)
    {
        float terrainKm = HeightKm(pos.x, pos.y);
        // Dust appears on 3% of frames, 0.1 km behind the model along its heading.
        if (retreating && UnityEngine.Random.value < 0.03f && TryToken(uid))
        {
            var yr = yawDeg * Mathf.Deg2Rad;
            Dust(new Vector3(pos.x - Mathf.Sin(yr) * 0.1f, terrainKm + 0.02f, pos.y - Mathf.Cos(yr) * 0.1f), 0.1f);
        }
        if (!engaged) return;
        // Example: an enemy 5 km away gives closeness 0.75, so a gun fires with probability 0.02 +
        // 0.03 = 5% per frame.
        float closeness = 1f - Mathf.Clamp01(enemyDist / 20f);
        if ((hull == "tank" || hull == "ifv" || hull == "howitzer") && UnityEngine.Random.value < 0.02f + 0.04f * closeness && TryToken(uid))
        {
            // Muzzle offsets in km along the turret heading and upward, per hull type.
            float fwdOff = hull == "tank" ? 0.13f : hull == "ifv" ? 0.06f : 0.15f;
            float upOff = hull == "tank" ? 0.05f : hull == "ifv" ? 0.045f : 0.03f;
            float y = turretYawDeg * Mathf.Deg2Rad;
            // Howitzers fire from the hull position; tanks and IFVs from the turret position
            // BuildDynamic passed in.
            var tp = hull == "howitzer" ? pos : turretPos;
            var muzzle = new Vector3(tp.x + Mathf.Sin(y) * fwdOff, terrainKm + upOff, tp.y + Mathf.Cos(y) * fwdOff);
            Flash(muzzle, hull == "howitzer" ? 0.08f : 0.06f);
            WorldSound.PlayAt(hull == "tank" ? WorldSfx.TankShot : hull == "ifv" ? WorldSfx.Autocannon : WorldSfx.Howitzer, pos);
            if (hull == "howitzer") Smoke(muzzle, 0.1f, 2f);
        }
        // On 0.4% of frames an impact lands within 0.3 km of the nearest enemy.
        if (UnityEngine.Random.value < 0.004f && TryToken(uid))
        {
            var dir = new Vector2(UnityEngine.Random.Range(-.3f, .3f), UnityEngine.Random.Range(-.3f, .3f));
            var hit = enemyPos + dir;
            Impact(new Vector3(hit.x, HeightKm(hit.x, hit.y) + 0.01f, hit.y));
        }
    }
    /// <summary>
    /// Order matters: TrackWrecks compares last frame's snapshots before BuildDynamic overwrites
    /// them. The dynamic mesh is uploaded only after units, aircraft and wrecks are all added.
    /// DrawCalls and Triangles are estimates summed along the way.
    /// </summary>
    void Draw()
    {
        DrawCalls = 0; Triangles = 0;
        int cx = _tileX, cy = _tileY;
        foreach (var t in _tiles.Values)
        {
            if (!t.Ready) continue;
            // Only the 3x3 window is shown; tiles kept at distance two stay hidden but built.
            bool show = Mathf.Abs(t.X - cx) <= 1 && Mathf.Abs(t.Y - cy) <= 1;
            t.Go.SetActive(show); t.PropGo.SetActive(show);
            // Each shown tile adds a terrain and a prop draw; terrain is 160 * 160 * 2 = 51200
            // triangles.
            if (show) { DrawCalls += 2; Triangles += TileCells * TileCells * 2 + t.PropTris; }
        }
        _dyn.Clear();
        TrackWrecks();
        BuildDynamic();
        // Aircraft, projectiles and wrecks are left out of gallery and damage demo scenes.
        if (!GalleryOn && !DamageDemoOn) { BuildAir(); DrawWrecks(); }
        _dyn.Upload(_dynMesh); DrawCalls++; Triangles += _dyn.TriangleCount;
        BuildFx();
        UpdateCounters();
    }

    void AddDynamic(Color32 color, Vector3 pos, float yaw, Vector3 size)
        => _dyn.Box(pos.x, pos.y, pos.z, yaw * Mathf.Deg2Rad, size.x, size.y, size.z, color);

    readonly List<ModelPart> _parts = new List<ModelPart>();
    ModelData M(string name) => _models.TryGetValue(name, out var m) ? m : null;
    /// <summary>
    /// Grounds a model at terrain height plus yOffset, using the current tint and flat shading.
    /// </summary>
    void AddModel(string name, float x, float z, float yawDeg, float scale, float yOffset = 0)
    {
        var m = M(name); if (m == null) return;
        _dyn.Model(m, x, HeightKm(x, z) + yOffset, z, yawDeg * Mathf.Deg2Rad, scale, _curTint, _curFlat);
    }
    /// <summary>
    /// Offsets are right, forward and up in model metres; BuildDynamic converts them to km via
    /// 0.001 * ModelScale. Example: the tank turret sits 2.0 * 0.028 = 0.056 km ahead at ModelScale
    /// 28.
    /// </summary>
    static Vector3 TurretOffset(string turret) => turret switch
    { "tank_turret" => new Vector3(0, -0.2f, 2.0f), "ifv_turret" => new Vector3(0, 0.3f, 2.1f), _ => new Vector3(0, -0.3f, 2.2f) };

    /// <summary>
    /// Degrees clockwise from north, via Atan2(x, y). Example: a segment pointing east gives 90; a
    /// near-zero segment gives 0.
    /// </summary>
    float LineYaw(Vector2 a, Vector2 b)
    {
        var d = b - a; return d.sqrMagnitude < 1e-8f ? 0 : Mathf.Atan2(d.x, d.y) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Lays models out in a grid around GalleryCenter. Pass 0 shows the listed vehicles in 8
    /// columns; other passes show everything else in 11 columns. Each model is scaled so its
    /// largest extent fills the cell.
    /// </summary>
    void BuildGallery()
    {
        var names = new List<string>();
        // The equality picks listed names when GalleryPass is 0 and unlisted names otherwise.
        foreach (var n in _modelOrder) if (GalleryVehicles.Contains(n) == (GalleryPass == 0)) names.Add(n);
        int cols = GalleryPass == 0 ? 8 : 11;
        float pitch = GalleryPass == 0 ? .17f : .2f, extent = GalleryPass == 0 ? .13f : .16f;
        // Ceiling division. Example: 16 names in 11 columns gives 2 rows.
        int rows = (names.Count + cols - 1) / cols;
        for (int i = 0; i < names.Count; i++)
        {
            var m = _models[names[i]];
            float x = GalleryCenter.x + (i % cols - (cols - 1) / 2f) * pitch;
            float z = GalleryCenter.y + (rows - 1) * .5f * pitch * 1.1f - (i / cols) * pitch * 1.1f;
            // MaxExtentMeters * Fix * 0.001 is the model's km size at scale 1. Example: a fixed
            // 7.8 m model needs 0.13 / 0.0078, about 16.7.
            float fix = extent / (m.MaxExtentMeters * m.Fix * .001f);
            // Aircraft are lifted 30 m so they read as airborne.
            bool air = names[i] == "fighter" || names[i] == "attack" || names[i] == "bomber" || names[i] == "drone" || names[i] == "cruise";
            _dyn.Model(m, x, HeightKm(x, z) + (air ? .03f : 0f), z, 20f * Mathf.Deg2Rad, fix);
        }
    }

    // Model parts for each building type. AbsoluteYaw parts keep a fixed heading.
    public static void BuildingParts(BuildingType type, float bs, List<ModelPart> parts)
    {
        // Dx and Dz are km offsets from the building center. Scales multiply bs, so a radar
        // attached to a long-range SAM is 1.2 * bs while a standalone radar is 1.5 * bs.
        switch (type)
        {
            case BuildingType.Factory: parts.Add(new ModelPart("factory", 0, 0, 0, false, bs)); break;
            case BuildingType.Base:
                parts.Add(new ModelPart("base_barracks", 0, 0, 0, false, bs));
                parts.Add(new ModelPart("base_fence", 0, .12f, 0, false, bs));
                break;
            case BuildingType.Checkpoint: parts.Add(new ModelPart("checkpoint", 0, 0, 0, false, bs * 2f)); break;
            case BuildingType.Radar: parts.Add(new ModelPart("radar", 0, 0, 0, false, bs * 1.5f)); break;
            case BuildingType.PowerPlant: parts.Add(new ModelPart("powerplant", 0, 0, 0, false, bs)); break;
            case BuildingType.OilWell: parts.Add(new ModelPart("pumpjack", 0, 0, 0, false, bs * 3f)); break;
            case BuildingType.Refinery: parts.Add(new ModelPart("refinery", 0, 0, 0, false, bs)); break;
            case BuildingType.SamShort: parts.Add(new ModelPart("sam", 0, 0, 0, false, bs * 3f)); break;
            case BuildingType.SamLong:
                parts.Add(new ModelPart("sam", 0, 0, 0, false, bs * 3f));
                parts.Add(new ModelPart("radar", 0.06f, 0.06f, 0, true, bs * 1.2f)); break;
            case BuildingType.Airfield:
                parts.Add(new ModelPart("airfield_runway", 0, 0, 0, false, bs));
                parts.Add(new ModelPart("airfield_hangar", 0.12f, 0, 0, false, bs));
                parts.Add(new ModelPart("airfield_tower", -0.12f, 0, 0, false, bs)); break;
        }
    }
    public ModelData Model(string name) => M(name);

    /// <summary>
    /// Parts are written into the shared _parts list, which is cleared first. AbsoluteYaw parts
    /// keep their own heading; the rest turn with the building.
    /// </summary>
    void DrawBuildingModels(BuildingType type, float x, float z, float yaw)
    {
        _parts.Clear();
        BuildingParts(type, BuildScale, _parts);
        for (int i = 0; i < _parts.Count; i++)
        {
            var part = _parts[i];
            AddModel(part.Model, x + part.Dx, z + part.Dz, part.AbsoluteYaw ? part.Yaw : yaw + part.Yaw, part.Scale);
        }
    }
    /// <summary>
    /// Example: health 0.5 draws at 65% brightness and sometimes smokes. Health 0.2 draws at 40%
    /// with smoke and fire. Destroyed buildings draw at 28%, nearly flat-shaded, with rubble.
    /// </summary>
    void DrawBuildingState(BuildingType type, float x, float z, float yaw, double health, bool destroyed)
    {
        // Darken damaged and destroyed buildings.
        _curTint = destroyed ? 0.28f : health < .3 ? 0.4f : health < .6 ? 0.65f : 1f;
        // Both values must be reset after drawing, since AddModel reads them for every later
        // model.
        _curFlat = destroyed ? 0.12f : 1f; // flatter shading on dead models
        DrawBuildingModels(type, x, z, yaw);
        _curTint = 1f;
        _curFlat = 1f;
        float ground = HeightKm(x, z);
        // Destroyed rubble: a few dark stubs.
        if (destroyed)
        {
            // Rubble shape depends only on k, so every destroyed building shows the same stub
            // pattern relative to its position.
            for (int k = 0; k < 5; k++)
                _dyn.Box(x + (Hash(k, 3) - .5f) * .25f, ground, z + (Hash(k, 8) - .5f) * .25f,
                    Hash(k, 1) * 3f, 0.04f + Hash(k, 5) * 0.05f, 0.015f + Hash(k, 7) * 0.02f, 0.04f, new Color32(60,54,50,255));
            if (UnityEngine.Random.value < 0.06f) Smoke(new Vector3(x + UnityEngine.Random.Range(-.08f, .08f), ground + 0.03f, z + UnityEngine.Random.Range(-.08f, .08f)), 0.14f, 3f);
            return;
        }
        // Heavily damaged buildings smoke on 25% and flicker fire on 30% of frames.
        if (health < .3)
        {
            var p = new Vector3(x + UnityEngine.Random.Range(-.08f, .08f), ground + .05f, z + UnityEngine.Random.Range(-.08f, .08f));
            if (UnityEngine.Random.value < 0.25f) Smoke(p, 0.2f, 3.5f);
            if (UnityEngine.Random.value < 0.3f) AddFx(p, Vector3.up * .06f, 0.3f, 0.06f, .02f, new(255,150,40,255), new(190,50,20,0));
        }
        else if (health < .6 && UnityEngine.Random.value < 0.06f)
            Smoke(new Vector3(x + UnityEngine.Random.Range(-.06f, .06f), ground + .05f, z + UnityEngine.Random.Range(-.06f, .06f)), 0.1f, 3f);
    }
    /// <summary>
    /// Four factories 0.5 km apart at health 1, 0.5 and 0.2, then one destroyed, for comparing
    /// damage states side by side.
    /// </summary>
    void BuildDamageDemo(){double[] h={1,0.5,0.2,0};for(int i=0;i<4;i++)DrawBuildingState(BuildingType.Factory,DamageDemoCenter.x+(i-1.5f)*.5f,DamageDemoCenter.y,0,h[i],i==3);}
    /// <summary>
    /// Fills the dynamic mesh for the frame with buildings, bridges, pylons and visible units in
    /// range, unless a gallery or demo scene takes over.
    /// </summary>
    void BuildDynamic()
    {
        if(GalleryOn){BuildGallery();return;} if(DamageDemoOn){BuildDamageDemo();return;}
        var sim = game.Sim; var center = controller.Center; float rad = 12.8f;
        float dt = Time.unscaledDeltaTime;

        foreach (var b in sim.Buildings)
        {
            var p = MapCoords.ToUnity(b.Position);
            if (Mathf.Abs(p.x - center.x) > rad || Mathf.Abs(p.y - center.y) > rad) continue;
            // Destroyed buildings with health above 0.2 are skipped; only those at 0.2 or below
            // draw as rubble.
            if (b.Destroyed && b.Health > .2) continue;
            // Yaw comes from the id: id mod 4 gives 0, 30, 60 or 90 degrees.
            DrawBuildingState(b.Type, p.x, p.y, (b.Id.Value % 4) * 30, b.Health, b.Destroyed);
            if (!b.Destroyed)
            {
                var col = map.CountryColor(b.Owner);
                // Owner-colored marker post.
                _dyn.Box(p.x + .09f, HeightKm(p.x, p.y), p.y - .09f, 0, 0.008f, 0.05f, 0.008f, col);
            }
        }
        foreach (var br in sim.World.Map.Bridges)
        {
            var p = MapCoords.ToUnity(br.Position);
            if (Mathf.Abs(p.x - center.x) > rad || Mathf.Abs(p.y - center.y) > rad) continue;
            // A bridge whose line or segment is not found keeps yaw 0.
            float yaw = 0;
            // The bridge's segment direction is found by a linear search of roads or railways by
            // line id.
            if (br.Kind == BridgeKind.Road)
            {
                foreach (var r in sim.World.Map.Roads)
                    if (r.Id == br.LineId && br.SegmentIndex + 1 < r.Line.Count)
                    {
                        yaw = LineYaw(MapCoords.ToUnity(r.Line[br.SegmentIndex]), MapCoords.ToUnity(r.Line[br.SegmentIndex + 1]));
                        break;
                    }
            }
            else
            {
                foreach (var rw in sim.World.Map.Railways)
                    if (rw.Id == br.LineId && br.SegmentIndex + 1 < rw.Line.Count)
                    {
                        yaw = LineYaw(MapCoords.ToUnity(rw.Line[br.SegmentIndex]), MapCoords.ToUnity(rw.Line[br.SegmentIndex + 1]));
                        break;
                    }
            }
            // Piers at both ends of the deck.
            float yr = yaw * Mathf.Deg2Rad;
            // The unit vector along the deck; piers sit 0.11 km either side of the center.
            var dn = new Vector2(Mathf.Sin(yr), Mathf.Cos(yr));
            AddModel("bridge_pier", p.x + dn.x * .11f, p.y + dn.y * .11f, yaw, 6f);
            AddModel("bridge_pier", p.x - dn.x * .11f, p.y - dn.y * .11f, yaw, 6f);
            // Destroyed decks leave a few deterministic rubble stubs between the piers.
            if (!sim.BridgeIntact(br.Id))
                for (int i = 0; i < 6; i++)
                {
                    // Rubble positions along the deck span ±0.13 km, hashed by bridge id, so they
                    // are stable across frames.
                    float along = (Hash(i, br.Id) - .5f) * .26f;
                    float rx = p.x + dn.x * along + (Hash(i, 4) - .5f) * .03f, rz = p.y + dn.y * along;
                    _dyn.Box(rx, HeightKm(rx, rz), rz,
                        Hash(i, 9) * 3f, 0.03f + Hash(i, 2) * 0.04f, 0.01f + Hash(i, 6) * 0.02f, 0.03f, new Color32(66,62,58,255));
                }
            // Intact bridges get a deck raised 0.0588 km above the terrain at the center.
            if (sim.BridgeIntact(br.Id)) AddModel(br.Kind == BridgeKind.Rail ? "rail_truss" : "bridge_deck", p.x, p.y, yaw, 6f, .0588f);
        }
        // Power lines get pylons along their first segment, 3 km apart.
        foreach (var l in sim.PowerLines)
        {
            // Destroyed lines lose their pylons. Each line needs at least two points, since
            // Line[0] and Line[1] are read.
            if (l.Destroyed) continue;
            var a = MapCoords.ToUnity(l.Line[0]); var b2 = MapCoords.ToUnity(l.Line[1]);
            float len = (b2 - a).magnitude; if (len < 0.1f) continue;
            // Example: a 10 km first segment gives n = 3 pylons at 3, 6 and 9 km. Segments shorter
            // than 0.1 km were skipped above.
            float yaw = LineYaw(a, b2); int n = Mathf.FloorToInt(len / 3f);
            for (int i = 1; i <= n; i++)
            {
                var p = Vector2.Lerp(a, b2, i * 3f / len);
                if (Mathf.Abs(p.x - center.x) > rad || Mathf.Abs(p.y - center.y) > rad) continue;
                AddModel("pylon", p.x, p.y, yaw, 4f);
            }
        }

        // Units: battalion models in formation, facing their path or the nearest enemy.
        foreach (var u in sim.Units)
        {
            // Only units the player can see are drawn; hidden units keep their old smoothing and
            // snapshot entries.
            if (u.Destroyed || !game.CanSee(u)) continue;
            var raw = MapCoords.ToUnity(u.Position);
            // Units new to the view, or more than 2 km (squared distance 4) from their displayed
            // position, snap to the true position instead of gliding.
            if (!_disp.TryGetValue(u.Id.Value, out var cur) || (cur - raw).sqrMagnitude > 4f) cur = raw;
            // Frame-rate independent easing at rate 6 per second. Example: at 60 fps each frame
            // closes 1 - exp(-0.1), about 9.5% of the gap.
            cur = Vector2.Lerp(cur, raw, 1f - Mathf.Exp(-dt * 6f)); _disp[u.Id.Value] = cur;
            if (Mathf.Abs(cur.x - center.x) > rad || Mathf.Abs(cur.y - center.y) > rad) continue;
            Unit nearestEnemy = null; float ned = 20f; Vector2 enemyPos = Vector2.zero;
            // Finds the nearest enemy within 20 km by scanning all units, so cost grows with the
            // square of the unit count.
            foreach (var o in sim.Units)
            {
                if (o.Destroyed || !sim.Diplomacy.AtWar(u.Owner, o.Owner)) continue;
                var op = MapCoords.ToUnity(o.Position); var d = (op - cur).magnitude;
                if (d < ned) { ned = d; nearestEnemy = o; enemyPos = op; }
            }
            // The heading is kept per unit, so a unit with no path keeps its last direction; north
            // is the default.
            var heading = _heading.TryGetValue(u.Id.Value, out var h0) ? h0 : Vector2.up;
            if (u.Path.Count > 0)
            {
                var d0 = MapCoords.ToUnity(u.Path[0]) - raw;
                if (d0.sqrMagnitude > 1e-6f) { heading = d0.normalized; _heading[u.Id.Value] = heading; }
            }
            // A column formation is used only when moving with no enemy in range.
            bool lookingAhead = u.Path.Count > 0 && nearestEnemy == null;
            var look = nearestEnemy != null ? (enemyPos - cur).normalized : heading;
            float want = Mathf.Atan2(look.x, look.y) * Mathf.Rad2Deg;
            // Eases toward the wanted yaw at rate 5 per second through the shortest angle. The
            // first frame starts at the wanted yaw.
            float yaw = Mathf.LerpAngle(_yawDisp.TryGetValue(u.Id.Value, out var y0) ? y0 : want, want, 1f - Mathf.Exp(-dt * 5f));
            _yawDisp[u.Id.Value] = yaw;
            float yr = yaw * Mathf.Deg2Rad;
            var fwd = new Vector2(Mathf.Sin(yr), Mathf.Cos(yr));
            var rgt = new Vector2(Mathf.Cos(yr), -Mathf.Sin(yr));
            // One model per two battalions of each kind, at most ten models per unit.
            var bat = u.Template.Battalions;
            var quants = new int[BattalionModels.Length];
            int total = 0;
            // One model per two battalions, rounded up. Example: 3 battalions give 2 models, 1
            // gives 1, 0 gives none.
            for (int i = 0; i < quants.Length && i < bat.Length; i++) { quants[i] = (bat[i] + 1) / 2; total += quants[i]; }
            if (total > 10)
            {
                total = 0;
                for (int i = 0; i < quants.Length; i++) { quants[i] = quants[i] > 0 ? Mathf.Max(1, Mathf.RoundToInt(quants[i] * 10f / Mathf.Max(1, total == 0 ? 1 : 1))) : 0; }
            }
            var kinds = new List<int>();
            for (int i = 0; i < quants.Length; i++) for (int k = 0; k < quants[i]; k++) kinds.Add(i);
            // More than ten models are sampled evenly down to ten. Example: 15 kinds with stride
            // 1.5 keep indices 0, 1, 3, 4, 6, 7, 9, 10, 12 and 13.
            if (kinds.Count > 10)
            {
                var shown = new List<int>(); float stride = kinds.Count / 10f;
                for (int i = 0; i < 10; i++) shown.Add(kinds[Mathf.Min(kinds.Count - 1, (int)(i * stride))]);
                kinds = shown;
            }
            int count = kinds.Count;
            // Saved for TrackWrecks, so a wreck reproduces this frame's position, facing and
            // models.
            _snap[u.Id.Value] = new Snap { Pos = cur, Yaw = yaw, Kinds = kinds.ToArray() };
            // Side length of the idle block formation. Example: 5 models give 3 per row.
            int perRow = Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(1, count)));
            for (int i = 0; i < count; i++)
            {
                Vector2 off;
                if (lookingAhead) { off = new Vector2((i % 2 - .5f) * .12f, -(i / 2) * .24f); }
                else if (nearestEnemy != null) { off = new Vector2((i - (count - 1) * .5f) * .22f, 0); }
                else { off = new Vector2((i % perRow - (perRow - 1) * .5f) * .24f + (Hash(i, u.Id.Value) - .5f) * .06f,
                    -(i / perRow) * .24f); }
                var op = cur + rgt * off.x + fwd * off.y;
                string model = BattalionModels[kinds[i]];
                // Turreted vehicles aim their turret at the nearest enemy.
                var tPos = op; var tYaw = yaw;
                // The hull always faces the unit's yaw; only the turret tracks the enemy.
                AddModel(model, op.x, op.y, yaw, ModelScale);
                if (model == "tank" || model == "ifv" || model == "spaa")
                {
                    string tName = model + "_turret"; var to = TurretOffset(tName);
                    // The turret offset is turned from model metres into km and rotated into the
                    // hull frame.
                    var tp = op + fwd * (to.y * 0.001f * ModelScale) + rgt * (to.x * 0.001f * ModelScale);
                        float aimYaw = nearestEnemy != null ? Mathf.Atan2(enemyPos.x - tp.x, enemyPos.y - tp.y) * Mathf.Rad2Deg : yaw;
                    AddModel(tName, tp.x, tp.y, aimYaw, ModelScale, to.z * 0.001f * ModelScale);
                    tPos = tp; tYaw = aimYaw;
                }
                // The token bucket is keyed by unit id, so a unit's models share one effect
                // budget.
                UnitFx(u.Id.Value, model, op, yaw, tYaw, tPos, nearestEnemy != null,
                    u.State == UnitState.Retreating, ned, enemyPos);
            }
        }
    }

    /// <summary>
    /// Places a screen-space counter above each visible unit. The position comes from the 2D
    /// controller's projection, not the 3D camera. Counters are built once per unit and reused;
    /// their symbol, number and colour are set only at creation.
    /// </summary>
    void UpdateCounters()
    {
        var seen = new HashSet<int>();
        foreach (var u in game.Sim.Units)
        {
            if (u.Destroyed || !game.CanSee(u)) continue;
            var pos = controller.WorldToScreen(MapCoords.ToUnity3(u.Position));
            // Units behind the camera or more than 40 px off-screen are skipped, and their
            // counters are hidden below.
            if (pos.z <= 0 || pos.x < -40 || pos.y < -40 || pos.x > Screen.width + 40 || pos.y > Screen.height + 40) continue;
            seen.Add(u.Id.Value);
            if (!_counters.TryGetValue(u.Id.Value, out var c))
            {
                var go = new GameObject("Counter" + u.Id.Value); go.transform.SetParent(_counterCanvas.transform, false);
                var img = go.AddComponent<Image>(); img.raycastTarget = false;
                var rt = img.rectTransform; rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0f); rt.sizeDelta = new Vector2(46, 28);
                var fill = new GameObject("Fill"); fill.transform.SetParent(go.transform, false);
                var fimg = fill.AddComponent<Image>(); fimg.raycastTarget = false;
                var frt = fimg.rectTransform; frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one; frt.offsetMin = new Vector2(2, 2); frt.offsetMax = new Vector2(-2, -2);
                var sym = new GameObject("Symbol"); sym.transform.SetParent(go.transform, false);
                var text = sym.AddComponent<Text>(); text.font = _font; text.fontSize = 14; text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.UpperCenter; text.color = Color.white; text.raycastTarget = false;
                var srt = text.rectTransform; srt.anchorMin = Vector2.zero; srt.anchorMax = Vector2.one; srt.offsetMin = Vector2.zero; srt.offsetMax = Vector2.zero;
                // The symbol depends on NatoType: armour, mechanized, or any other type.
                text.text = u.Template.Stats.Nato == NatoType.Armor ? "( )" : u.Template.Stats.Nato == NatoType.Mechanized ? "(X)" : "X";
                var num = new GameObject("Number"); num.transform.SetParent(go.transform, false);
                var nt = num.AddComponent<Text>(); nt.font = _font; nt.fontSize = 10; nt.alignment = TextAnchor.LowerCenter; nt.color = Color.white; nt.raycastTarget = false;
                var nrt = nt.rectTransform; nrt.anchorMin = Vector2.zero; nrt.anchorMax = Vector2.one; nrt.offsetMin = Vector2.zero; nrt.offsetMax = Vector2.zero;
                // The number shows the part of the unit name before the first '-'.
                nt.text = u.Name.Split('-')[0];
                var col = map.CountryColor(u.Owner);
                // The fill uses the owner colour darkened to 80% inside a near-black frame.
                img.color = new Color32(15, 15, 15, 255); fimg.color = new Color32((byte)(col.r * .8f), (byte)(col.g * .8f), (byte)(col.b * .8f), 255);
                c = new[] { go, fill, sym, num };
                _counters[u.Id.Value] = c;
            }
            c[0].SetActive(true);
            // Anchored 10 px above the unit's screen point and converted to canvas units by
            // UiScale.Pos.
            c[0].GetComponent<RectTransform>().anchoredPosition = Frontline.Game.Ui.UiScale.Pos(new Vector2(pos.x, pos.y + 10));
        }
        foreach (var kv in _counters)
            if (!seen.Contains(kv.Key) && kv.Value[0].activeSelf) kv.Value[0].SetActive(false);
    }
    /// <summary>
    /// Counts active counters, or 0 while the counter canvas is hidden.
    /// </summary>
    public int CountersShown { get { if (_counterCanvas == null || !_counterCanvas.enabled) return 0; int n = 0; foreach (var kv in _counters) if (kv.Value[0].activeSelf) n++; return n; } }

    /// <summary>
    /// Builds a unit cube spanning -0.5 to 0.5 in x and z and 0 to 1 in y, so it stands on its
    /// origin. Each face has its own four vertices, which keeps face normals flat.
    /// </summary>
    static Mesh MakeBox()
    {
        var v = new Vector3[24]; var n = new Vector3[24]; var t = new int[36];
        var normals = new[] { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        for (int f = 0; f < 6; f++)
        {
            var nrm = normals[f];
            var tan = Vector3.Cross(nrm, Mathf.Abs(nrm.y) > .5f ? Vector3.right : Vector3.up).normalized;
            var bin = Vector3.Cross(nrm, tan);
            // Side faces are centred half a unit up. Top and bottom faces are then placed at y = 1
            // and y = 0.
            var c0 = nrm * .5f + (Mathf.Abs(nrm.y) > .5f ? Vector3.zero : Vector3.up * .5f);
            if (Mathf.Abs(nrm.y) > .5f) c0 = new Vector3(0, nrm.y > 0 ? 1 : 0, 0);
            v[f * 4] = c0 - tan * .5f - bin * .5f; v[f * 4 + 1] = c0 + tan * .5f - bin * .5f;
            v[f * 4 + 2] = c0 + tan * .5f + bin * .5f; v[f * 4 + 3] = c0 - tan * .5f + bin * .5f;
            for (int i = 0; i < 4; i++) n[f * 4 + i] = nrm;
            // The index order is chosen per face from the sign of its cross product against its
            // normal, so all six faces share one orientation relative to their normals.
            int[] tri = Vector3.Dot(Vector3.Cross(v[f * 4 + 1] - v[f * 4], v[f * 4 + 2] - v[f * 4]), nrm) < 0
                ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 };
            for (int i = 0; i < 6; i++) t[f * 6 + i] = f * 4 + tri[i];
        }
        return new Mesh { name = "Box", vertices = v, normals = n, triangles = t };
    }
    /// <summary>
    /// A seven-sided cone of radius 0.5 and height 1 with no base cap, flat-shaded with three
    /// unique vertices per side.
    /// </summary>
    static Mesh MakeCone()
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var t = new List<int>();
        for (int s = 0; s < 7; s++)
        {
            float a0 = s * Mathf.PI * 2 / 7, a1 = (s + 1) * Mathf.PI * 2 / 7;
            var b0 = new Vector3(Mathf.Cos(a0) * .5f, 0, Mathf.Sin(a0) * .5f);
            var b1 = new Vector3(Mathf.Cos(a1) * .5f, 0, Mathf.Sin(a1) * .5f);
            var apex = new Vector3(0, 1, 0);
            // The normal is flipped where needed to point upward and outward; the index order
            // below follows it.
            var nrm = Vector3.Cross(b1 - b0, apex - b0).normalized; if (nrm.y < 0) nrm = -nrm;
            int i = v.Count;
            v.Add(b0); v.Add(b1); v.Add(apex);
            n.Add(nrm); n.Add(nrm); n.Add(nrm);
            if (Vector3.Dot(Vector3.Cross(b1 - b0, apex - b0), nrm) > 0) { t.Add(i); t.Add(i + 1); t.Add(i + 2); }
            else { t.Add(i); t.Add(i + 2); t.Add(i + 1); }
        }
        return new Mesh { name = "Cone", vertices = v.ToArray(), normals = n.ToArray(), triangles = t.ToArray() };
    }
    /// <summary>
    /// Draws instances of one mesh in a single colour, in chunks of up to 1000 matrices. The large
    /// world bounds keep the batch from being culled.
    /// </summary>
    void DrawBatch(Mesh mesh, Matrix4x4[] matrices, int count, Color color)
    {
        if (count <= 0) return;
        _mpb.SetColor("_Color", color);
        var rp = new RenderParams(propMaterial)
        {
            camera = _cam3D, layer = Layer3D, matProps = _mpb,
            worldBounds = new Bounds(new Vector3(800, 0, -800), new Vector3(4000, 4000, 4000)),
            shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false
        };
        for (int i = 0; i < count; i += 1000)
        {
            int n = Mathf.Min(1000, count - i);
            // The first chunk passes the whole array with a count; later chunks copy their slice,
            // since the call reads from the array's start.
            var slice = matrices; if (i > 0) { slice = new Matrix4x4[n]; System.Array.Copy(matrices, i, slice, 0, n); }
            Graphics.RenderMeshInstanced(in rp, mesh, 0, slice, n);
            DrawCalls++; Triangles += (int)(mesh.GetIndexCount(0) / 3) * n;
        }
    }

    Mesh _dynMesh;
    /// <summary>
    /// The shared builder behind the dynamic mesh; it is cleared at the start of each Draw and
    /// uploaded once per frame.
    /// </summary>
    readonly PropBuilder _dyn = new PropBuilder();
    MaterialPropertyBlock _mpb;
    Mesh _boxMesh, _coneMesh;
    Font _font; Canvas _counterCanvas;
    /// <summary>
    /// Per unit id: frame, fill, symbol text and number text, in that order. Index 0 is toggled for
    /// visibility.
    /// </summary>
    readonly Dictionary<int, GameObject[]> _counters = new Dictionary<int, GameObject[]>();
    readonly Dictionary<Color32, List<Matrix4x4>> _dynamic = new Dictionary<Color32, List<Matrix4x4>>();

    // ---------------------------------------------------------------- tiles

    sealed class Tile
    {
        /// <summary>
        /// X and Y are tile indices; Go and PropGo render terrain and props and are created once,
        /// then reused when pooled.
        /// </summary>
        public int X, Y; public GameObject Go; public Mesh Mesh;
        public GameObject PropGo; public Mesh PropMesh; public int PropTris;
        /// <summary>
        /// Ready is set by ApplyTile. Dead marks a tile evicted while its job was still running.
        /// </summary>
        public bool Ready, Dead; public Texture2D Tex;
        /// <summary>
        /// The background build. It is cleared after the result is applied or the failure logged.
        /// </summary>
        public Task<TileData> Job;
    }
    /// <summary>
    /// Filled entirely off the main thread; ApplyTile only copies it into Unity objects.
    /// </summary>
    sealed class TileData
    {
        public Vector3[] Vertices, Normals; public Color32[] Colors; public int[] Indices;
        public Color32[] Pixels; public Vector2[] Uvs;
        public PropBuilder Props = new PropBuilder();
        public double Ms;
    }
    /// <summary>
    /// Keyed by Key(x, y), holding the 3x3 window and tiles up to two steps away.
    /// </summary>
    readonly Dictionary<long, Tile> _tiles = new Dictionary<long, Tile>();
    /// <summary>
    /// Tiles whose meshes, objects and texture can be reused by the next tile request.
    /// </summary>
    readonly List<Tile> _pool = new List<Tile>();
    /// <summary>
    /// Evicted tiles wait here until their job completes, so a Tile is never reused while an old
    /// job runs.
    /// </summary>
    readonly List<Tile> _dead = new List<Tile>();
    /// <summary>
    /// int.MinValue means no tile has been chosen. It forces the first UpdateTiles to fill the
    /// window and makes RenderOverlay return early.
    /// </summary>
    int _tileX = int.MinValue, _tileY = int.MinValue;
    /// <summary>
    /// Cached urban footprints keyed by city id and level, so each pair is built once.
    /// </summary>
    readonly Dictionary<long, Paths64> _footprints = new Dictionary<long, Paths64>();
    /// <summary>
    /// Last path direction per unit id, used when a unit has no current path.
    /// </summary>
    readonly Dictionary<int, Vector2> _heading = new Dictionary<int, Vector2>();

    /// <summary>
    /// Renders the overlay layer over the 24 km window, which starts one tile below and left of the
    /// camera tile. Example: tile (2, -1) covers x 8..32 and map y -16..8.
    /// </summary>
    void RenderOverlay(bool force)
    {
        // Nothing is rendered until UpdateTiles has chosen a tile.
        if (_tileX == int.MinValue) return;
        _overlayTimer = 0;
        // The overlay covers the 3x3 tile window around the camera.
        float WINDOW = 24f; float baseX = (_tileX - 1) * TileKm, baseZ = (_tileY - 1) * TileKm;
        // The overlay camera sits 10 units in front of the map plane, at the window center, with
        // identity rotation. Its orthographic size of 12 is half the window.
        _overlayCam.transform.position = new Vector3(baseX + WINDOW * .5f, baseZ + WINDOW * .5f, -10f);
        _overlayCam.transform.rotation = Quaternion.identity;
        // Units per pixel is set for the overlay resolution during the render, then restored to
        // the 2D camera's value.
        Shader.SetGlobalFloat("_FrontlineUnitsPerPixel", WINDOW / OverlaySize);
        // Tint scale drops to 0.25 for this render only and is restored right after.
        Shader.SetGlobalFloat("_FrontlineTintScale", 0.25f);
        _overlayCam.Render();
        Shader.SetGlobalFloat("_FrontlineTintScale", 1f);
        Shader.SetGlobalFloat("_FrontlineUnitsPerPixel", controller.UnitsPerPixel);
        // Shaders map world x and z into overlay UVs with this origin and size.
        Shader.SetGlobalVector("_FrontlineOverlayRect", new Vector4(baseX, baseZ, WINDOW, 0f));
    }

    /// <summary>
    /// x fills the high 32 bits and y the low 32 bits as unsigned, so distinct pairs never collide.
    /// Example: (1, -1) becomes 0x1FFFFFFFF.
    /// </summary>
    static long Key(int x, int y) => ((long)x << 32) ^ (uint)y;

    /// <summary>
    /// Runs every active frame. A tile change re-plans the window; each frame recycles finished
    /// dead tiles, applies at most one built tile and refreshes the overlay every 2 s.
    /// </summary>
    void UpdateTiles()
    {
        var c = controller.Center;
        // Example: center (17, -3) gives tile (2, -1).
        int tx = Mathf.FloorToInt(c.x / TileKm), ty = Mathf.FloorToInt(c.y / TileKm);
        if (tx != _tileX || ty != _tileY)
        {
            _tileX = tx; _tileY = ty;
            var want = new HashSet<long>();
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++) want.Add(Key(tx + dx, ty + dy));
            var gone = new List<long>();
            // Eviction starts beyond two tiles while the window is ±1. The gap means crossing a
            // boundary back and forth does not rebuild tiles.
            foreach (var kv in _tiles) if (Mathf.Abs(kv.Value.X - tx) > 2 || Mathf.Abs(kv.Value.Y - ty) > 2) gone.Add(kv.Key);
            foreach (var k in gone) { var t = _tiles[k]; if (t.Go != null) t.Go.SetActive(false); if (t.PropGo != null) t.PropGo.SetActive(false); _tiles.Remove(k);
                // Built tiles go to the pool at once; tiles still building go to the dead list
                // instead.
                if (t.Ready) _pool.Add(t); else { t.Dead = true; _dead.Add(t); } }
            for (int dy = -1; dy <= 1; dy++) for (int dx = -1; dx <= 1; dx++)
                {
                    var k = Key(tx + dx, ty + dy);
                    if (_tiles.ContainsKey(k)) continue;
                    // Takes the most recently pooled tile, or makes a new one.
                    var t = _pool.Count > 0 ? _pool[_pool.Count - 1] : new Tile();
                    if (_pool.Count > 0) _pool.RemoveAt(_pool.Count - 1);
                    t.X = tx + dx; t.Y = ty + dy; t.Ready = false;
                    t.Job = StartTile(t.X, t.Y);
                    _tiles[k] = t;
                }
            // The overlay follows the new window at once instead of waiting for the timer.
            RenderOverlay(true);
        }
        // Dead tiles return to the pool only once their job has finished.
        for (int i = _dead.Count - 1; i >= 0; i--)
            if (_dead[i].Job == null || _dead[i].Job.IsCompleted) { _dead[i].Job = null; _dead[i].Dead = false; _dead[i].Ready = false; _pool.Add(_dead[i]); _dead.RemoveAt(i); }
        // Tiles are scanned in dictionary order, so the order in which built tiles appear is not
        // fixed.
        foreach (var t in _tiles.Values)
        {
            if (t.Ready || t.Job == null || !t.Job.IsCompleted) continue;
            if (t.Job.IsFaulted) { Debug.LogError("Tile job failed: " + t.Job.Exception); t.Job = null; continue; }
            // Only one tile is applied per frame, which spreads the mesh and texture upload cost.
            ApplyTile(t, t.Job.Result); t.Job = null; break; // one tile per frame
        }
        _overlayTimer += Time.unscaledDeltaTime;
        // The timer is reset inside RenderOverlay.
        if (_overlayTimer > 2f) RenderOverlay(false);
    }

    /// <summary>
    /// Runs on the main thread: it gathers cities near the tile, resolves their footprints through
    /// the cache and computes shader parameters. Only then does it start BuildTile on a worker, so
    /// the worker never touches the footprint cache.
    /// </summary>
    Task<TileData> StartTile(int tx, int ty)
    {
        var cities = new List<City>();
        foreach (var c in game.Sim.World.Cities)
        {
            var p = MapCoords.ToUnity(c.Position);
            // The 6 km margin includes cities whose props or tree thinning reach into this tile
            // from outside.
            if (p.x > tx * TileKm - 6 && p.x < (tx + 1) * TileKm + 6 && p.y > ty * TileKm - 6 && p.y < (ty + 1) * TileKm + 6)
                cities.Add(c);
        }
        var footprints = new Dictionary<int, Paths64>();
        var shader = new Dictionary<int, float[]>();
        foreach (var city in cities)
        {
            // The id is shifted left 8 bits and the level fills the low byte, so keys stay
            // distinct while levels fit in 8 bits.
            long fk = ((long)city.Id.Value << 8) | (uint)city.Level;
            if (!_footprints.TryGetValue(fk, out var fp)) { fp = UrbanFootprint.Build(city, city.Level, map.seed, _worldMap.Land); _footprints[fk] = fp; }
            footprints[city.Id.Value] = fp;
            UrbanFootprint.ShaderParameters(city, map.seed, out float yaw, out float core);
            shader[city.Id.Value] = new[] { yaw, core };
        }
        // BuildTile runs on a thread-pool thread, reading heights, the terrain grid, models and
        // roads, and builds only its own TileData.
        return Task.Run(() => BuildTile(tx, ty, cities, footprints, shader));
    }

    /// <summary>
    /// Builds heights, normals, vertex colours and UVs on a 161 x 161 grid. It then adds triangle
    /// indices, tree props, city props and a 512 x 512 colour texture, timing the whole build.
    /// </summary>
    TileData BuildTile(int tx, int ty, List<City> cities, Dictionary<int, Paths64> footprints, Dictionary<int, float[]> shaderParams)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        const int VN = TileCells + 1;
        float cell = TileKm / TileCells;
        float originX = tx * TileKm, originZ = ty * TileKm;
        var d = new TileData { Vertices = new Vector3[VN * VN], Normals = new Vector3[VN * VN], Colors = new Color32[VN * VN], Uvs = new Vector2[VN * VN], Indices = new int[TileCells * TileCells * 6] };
        for (int j = 0; j < VN; j++) for (int i = 0; i < VN; i++)
            {
                float x = originX + i * cell, z = originZ + j * cell;
                float h = HeightKm(x, z);
                int idx = j * VN + i;
                d.Vertices[idx] = new Vector3(x, h, z);
                float s = cell;
                float dx = (HeightKm(x + s, z) - HeightKm(x - s, z));
                float dz = (HeightKm(x, z + s) - HeightKm(x, z - s));
                // Central differences over 2s: the normal is (-dx, 2s, -dz) normalised, so flat
                // ground gives (0, 1, 0).
                d.Normals[idx] = new Vector3(-dx, 2 * s, -dz).normalized;
                // Slope in degrees is the angle between the normal and vertical. Example: a normal
                // y of 0.819 is 35°.
                var col = NaturalColor(x, z, h, Mathf.Acos(Mathf.Clamp01(d.Normals[idx].y)) * Mathf.Rad2Deg);
                col.a = 255; d.Colors[idx] = col;
                d.Uvs[idx] = new Vector2((float)i / TileCells, (float)j / TileCells);
            }
        int q = 0;
        // Two triangles per cell: (a, a+VN, a+1) and (a+1, a+VN, a+VN+1), where a+VN is the vertex
        // one row north.
        for (int j = 0; j < TileCells; j++) for (int i = 0; i < TileCells; i++)
            {
                int a = j * VN + i;
                d.Indices[q++] = a; d.Indices[q++] = a + VN; d.Indices[q++] = a + 1;
                d.Indices[q++] = a + 1; d.Indices[q++] = a + VN; d.Indices[q++] = a + VN + 1;
            }

        // Trees: along field edges on open ground, scattered through forest cover,
        // thinned near cities and kept off roads.
        var pine = M("pine"); var deciduous = M("deciduous");
        // Tree candidates lie on a 0.14 km grid, 58 per side, about 3364 per tile.
        for (float jy = 0; jy < 8; jy += .14f)
        {
            for (float jx = 0; jx < 8; jx += .14f)
            {
                // Seeds combine the offset in metres with the tile indices, so neighbouring tiles
                // get different patterns.
                int ix = (int)(jx * 1000) + tx * 7919, iy = (int)(jy * 1000) + ty * 104729;
                // Each candidate is jittered up to ±0.063 km in each axis.
                float u = originX + jx + (Hash(ix, iy) - .5f) * 0.14f * 0.9f;
                float v = originZ + jy + (Hash(iy, ix) - .5f) * 0.14f * 0.9f;
                byte t = TerrainAt(u, v);
                bool field = false;
                // Plains get trees only within 0.03 km of a field edge, and then only 30% of the
                // time.
                if (t == 0) // open ground: trees only along field edges
                {
                    FieldInfo(u, v, out _, out float ed);
                    if (ed > 0.03f || Hash(ix + 13, iy + 4) > 0.3f) continue;
                    field = true;
                }
                else if (t == 5 || t == 8) { if (Hash(ix + 21, iy + 8) > (t == 5 ? 0.12f : 0.03f)) continue; }
                else if (t != 1 && t != 6) continue;
                {
                    float height = HeightKm(u, v);
                    if (height <= 0) continue;
                    // Codes 1 and 6, outside fields, are thinned where noise is low, leaving
                    // clearings.
                    if (!field && t != 5 && t != 8 && ValueNoise(u * 3f, v * 3f) < (t == 6 ? 0.12f : 0.25f)) continue;
                    bool near = false;
                    foreach (var city in cities)
                    {
                        var cp = MapCoords.ToUnity(city.Position);
                        // 6.25 is 2.5 km squared. Candidates within 2.5 km of a city are dropped
                        // 80% of the time.
                        if ((cp.x - u) * (cp.x - u) + (cp.y - v) * (cp.y - v) < 6.25f) { near = true; break; }
                    }
                    if (near && Hash(ix + 3, iy) < 0.8f) continue;
                    // No tree is placed within 0.25 km of a road.
                    if (_worldMap.RoadIndex.DistanceToRoadKm(MapCoords.ToCore(new Vector2(u, v))) < 0.25) continue;
                    // Field-edge trees and code 8 are deciduous, code 6 is pine, and other codes
                    // are pine 60% of the time.
                    var m = field || t == 8 ? deciduous : (t == 6 || Hash(ix + 9, iy) < 0.6f) ? pine : deciduous;
                    // Random yaw over a full turn, and 0.7 to 1.3 times TreeScale.
                    if (m != null) d.Props.Model(m, u, height, v, Hash(ix, iy + 11) * 6.28f, TreeScale * (0.7f + Hash(ix, iy + 5) * 0.6f));
                }
            }
        }

        // Footprint props.
        var tower = M("tower12"); var apartment = M("apartment5"); var house2 = M("house_two"); var houseS = M("house_small"); var fac = M("factory");
        // Walks each city's ±6 km square on a 0.14 km grid in the city's rotated frame. It keeps
        // points inside this tile and the footprint and picks a building by distance from the
        // center and a hash.
        foreach (var city in cities)
        {
            if (!footprints.TryGetValue(city.Id.Value, out var fp) || fp.Count == 0) continue;
            float cityYaw = shaderParams[city.Id.Value][0];
            var cpU = MapCoords.ToUnity(city.Position);
            float cs = Mathf.Cos(cityYaw), cn = Mathf.Sin(cityYaw);
            // The zone size grows with level. Example: level 2 gives 1.6 km, so towers stand
            // within 0.72 km of the center.
            float slotHalf = 0.9f + city.Level * .35f;
            // The negative city yaw, so props line up with the street grid that the shader
            // parameters describe.
            float yawRad = -cityYaw;
            for (float jx = -6; jx < 6; jx += .14f)
            {
                for (float jy = -6; jy < 6; jy += .14f)
                {
                    float wx = cpU.x + jx * cs - jy * cn, wz = cpU.y + jx * cn + jy * cs;
                    // Half-open bounds put each point in exactly one tile, so props on tile edges
                    // are not doubled.
                    if (wx < originX || wx >= originX + TileKm || wz < originZ || wz >= originZ + TileKm) continue;
                    int a = (int)(jx * 1000) + city.Id.Value * 31, b = (int)(jy * 1000);
                    var pt = MapCoords.ToCore(new Vector2(wx, wz));
                    if (!Geo.Contains(fp, pt)) continue;
                    float dist = Mathf.Sqrt(jx * jx + jy * jy);
                    float r = Hash(a + 1, b + 2);
                    float baseY = HeightKm(wx, wz);
                    // The first matching branch wins. Example at level 2: dist 0.5 and r 0.6 gives
                    // a tower (0.6 < 0.65). Dist 1.0 and r 0.5 gives apartments; dist 1.5 and r
                    // 0.9 gives nothing.
                    if (dist < slotHalf * .45f && r < 0.45f + 0.1f * city.Level)
                        { if (tower != null) d.Props.Model(tower, wx, baseY, wz, yawRad, HouseScale); }
                    else if (dist < slotHalf * .8f && r < 0.7f)
                        { if (apartment != null) d.Props.Model(apartment, wx, baseY, wz, yawRad + (r < .35f ? 0f : 1.5708f), HouseScale); }
                    else if (dist < slotHalf * 1.2f && r < 0.55f)
                    {
                        // Two houses 0.06 km apart along the city's x axis.
                        for (int h = 0; h < 2; h++)
                        {
                            float off = (h - .5f) * .06f;
                            float x2 = wx + off * cs, z2 = wz + off * cn;
                            if (house2 != null) d.Props.Model(house2, x2, HeightKm(x2, z2), z2, yawRad, HouseScale);
                        }
                    }
                    else if (dist > slotHalf * 1.3f && r > 0.96f)
                        { if (fac != null) d.Props.Model(fac, wx, baseY, wz, yawRad, HouseScale * .7f); }
                    else if (r < .85f)
                    {
                        // Up to four small houses in a 2x2 block 0.06 km apart; each is skipped
                        // 15% of the time.
                        for (int k = 0; k < 4; k++)
                        {
                            float off = ((k & 1) - .5f) * .06f, coff = ((k >> 1) - .5f) * .06f;
                            float x2 = wx + off * cs - coff * cn, z2 = wz + off * cn + coff * cs;
                            if (houseS != null && Hash(a + k, b + 9) > .15f) d.Props.Model(houseS, x2, HeightKm(x2, z2), z2, yawRad, HouseScale);
                        }
                    }
                }
            }
        }

        d.Pixels = new Color32[TexSize * TexSize];
        for (int py = 0; py < TexSize; py++) for (int px = 0; px < TexSize; px++)
            {
                float u = (px + .5f) / TexSize, v = (py + .5f) / TexSize;
                float x = originX + u * TileKm, z = originZ + v * TileKm;
                // The texel uses the normal of the vertex at or below its position. The Min guards
                // the last row and column.
                int ci = Mathf.Min(TileCells, (int)(u * TileCells)), cj = Mathf.Min(TileCells, (int)(v * TileCells));
                float slope = Mathf.Acos(Mathf.Clamp01(d.Normals[cj * VN + ci].y)) * Mathf.Rad2Deg;
                d.Pixels[py * TexSize + px] = NaturalColor(x, z, HeightKm(x, z), slope);
            }
        // The build time is reported through TileBuildMs once the tile is applied.
        d.Ms = sw.Elapsed.TotalMilliseconds;
        return d;
    }

    /// <summary>
    /// Runs on the main thread. It creates a tile's objects the first time and reuses them
    /// afterwards. It then uploads the mesh, texture and props, makes the tile visible and marks it
    /// ready.
    /// </summary>
    void ApplyTile(Tile t, TileData d)
    {
        if (t.Go == null)
        {
            t.Go = new GameObject("Tile");
            t.Go.transform.SetParent(transform, false); t.Go.layer = Layer3D;
            t.Go.AddComponent<MeshFilter>();
            var mr = t.Go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = terrainMaterial; mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = true;
            t.Mesh = new Mesh { name = "Terrain tile", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            t.Go.GetComponent<MeshFilter>().sharedMesh = t.Mesh;
        }
        // Clearing first drops the old triangles, so new vertex arrays are not checked against
        // stale indices.
        t.Mesh.Clear();
        t.Mesh.vertices = d.Vertices; t.Mesh.normals = d.Normals; t.Mesh.uv = d.Uvs;
        if (t.Tex == null)
        {
            t.Tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            t.Tex.filterMode = FilterMode.Point; t.Tex.wrapMode = TextureWrapMode.Clamp;
        }
        t.Tex.SetPixels32(d.Pixels);
        t.Tex.Apply(false);
        // One property block serves all tiles; SetPropertyBlock copies its values into the
        // renderer.
        _tileMpb.SetTexture("_TileTex", t.Tex);
        t.Go.GetComponent<MeshRenderer>().SetPropertyBlock(_tileMpb);
        // Triangles are set after vertices so every index refers to an existing vertex.
        t.Mesh.triangles = d.Indices;
        t.Mesh.RecalculateBounds();
        t.Go.SetActive(true);
        if (t.PropGo == null)
        {
            t.PropGo = new GameObject("TileProps");
            t.PropGo.transform.SetParent(transform, false); t.PropGo.layer = Layer3D;
            t.PropGo.AddComponent<MeshFilter>();
            var mr = t.PropGo.AddComponent<MeshRenderer>();
            mr.sharedMaterial = propMaterial; mr.shadowCastingMode = ShadowCastingMode.On; mr.receiveShadows = true;
            t.PropMesh = new Mesh { name = "Tile props", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            t.PropGo.GetComponent<MeshFilter>().sharedMesh = t.PropMesh;
        }
        d.Props.Upload(t.PropMesh); t.PropTris = d.Props.TriangleCount;
        t.PropGo.SetActive(true);
        // Ready is set last, after both meshes are valid.
        t.Ready = true;
        TileBuildMs = (float)d.Ms;
    }

    /// <summary>
    /// Each entry is x, y, z, yaw in radians, horizontal size and height. Index 4 is used for both
    /// x and z scale.
    /// </summary>
    static Matrix4x4[] ToMatrices(List<float[]> list)
    {
        var m = new Matrix4x4[list.Count];
        for (int i = 0; i < m.Length; i++)
        {
            var d = list[i];
            m[i] = Matrix4x4.TRS(new Vector3(d[0], d[1], d[2]), Quaternion.Euler(0, d[3] * Mathf.Rad2Deg, 0),
                new Vector3(d[4], d[5], d[4]));
        }
        return m;
    }
}
}
