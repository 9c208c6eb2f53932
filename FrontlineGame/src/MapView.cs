/*
 * Builds and maintains the Unity meshes that draw a generated or resumed world. Awake picks the
 * world from GameSession state, starts the relief heightmap on a worker task, builds the static
 * layers once, then creates one territory mesh per chunk and builds them all before waiting for
 * the relief and publishing it as a global shader texture. After that, Update takes chunks flagged
 * dirty by the territory layer and rebuilds them within a per-frame time budget, visible chunks
 * first. Each chunk rebuild fills five shared scratch buffers (tint, hatch, borders, near bands,
 * far bands) and uploads them in the order of the chunk renderer's five materials.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Rendering;
using Frontline.Core.Territory;
using Frontline.Core.World;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Frontline.Game
{
    public sealed class MapView : MonoBehaviour
    {
        [Header("Materials (draw order = render queue)")]
        public Material seaMaterial;
        public Material landMaterial;
        public Material terrainFillMaterial;
        public Material urbanMaterial;
        public Material riverLineMaterial;
        public Material highwayCasingMaterial;
        public Material highwayCoreMaterial;
        public Material regionalCasingMaterial;
        public Material regionalCoreMaterial;
        /// <summary>
        /// Chunk renderers use countryTint, hatch, borderLine, band and bandFar in that order,
        /// matching _scratch indices 0 to 4 in RebuildChunk.
        /// </summary>
        public Material countryTintMaterial;
        public Material hatchMaterial;
        public Material coastLineMaterial;
        public Material gridLineMaterial;
        public Material borderLineMaterial;
        public Material markerMaterial;
        public Material bandMaterial;
        public Material bandFarMaterial;
        public Material railCasingMaterial;
        public Material railCoreMaterial;

        /// <summary>
        /// Alpha of the country tint fill drawn over every controlled piece.
        /// </summary>
        private const byte CountryTintAlpha = 42;
        /// <summary>
        /// Alpha of the hatch drawn where a country controls ground outside its own sovereignty.
        /// </summary>
        private const byte HatchAlpha = 150;
        /// <summary>
        /// Once this many milliseconds have been spent in a frame, RebuildDirty starts no more
        /// chunks, but it always rebuilds at least one per frame.
        /// </summary>
        private const double FrameBudgetMs = 6.0;
        /// <summary>
        /// Simplification tolerance for front bands: 200 cm for the near bands and 80000 cm (800 m)
        /// for the far bands shown when zoomed out.
        /// </summary>
        private const double NearBandEpsilonCm = 200;
        private const double FarBandEpsilonCm = 80000;

        /// <summary>
        /// Sea rings, urban footprints, the land base and terrain fills go on the base layer; every
        /// other named object (roads, rails, rivers, coast, grid, markers) goes on the overlay
        /// layer.
        /// </summary>
        private static int LayerFor(string name)
            => name.StartsWith("Sea") || name.StartsWith("Urban") || name == "LandBase"
               || name.StartsWith("Terrain ") ? View3D.LayerBase : View3D.LayerOverlay;

        public static readonly Color32 SeaColor = new Color32(20, 34, 54, 255);

        /// <summary>
        /// Cross-section of a front band as pixel offset and alpha; BandRows copies it per front,
        /// adds the color and scales the alpha.
        /// </summary>
        static readonly BandRow[] BandTemplate =
        {
            new BandRow { OffsetPx = 0f, A = 255 },
            new BandRow { OffsetPx = 2.5f, A = 255 },
            new BandRow { OffsetPx = 3.5f, A = 120 },
            new BandRow { OffsetPx = 18f, A = 0 },
        };

        /// <summary>
        /// Inspector default, replaced in Awake by the resumed game's seed, the new-world settings'
        /// seed or a positive GameSession.NewSeed.
        /// </summary>
        public ulong seed = 1;
        public World World { get; private set; }
        public TerritoryLayer Control => World.Control;
        public GameController game;

        public Rect Bounds { get; private set; }
        public bool IsBuilt { get; private set; }
        public int ChunkCount => _chunks.Count;
        public int PendingCount => _pending.Count;
        public long TotalVertices { get; private set; }
        public int FailedPolygons { get; private set; }
        public double WorldGenMs { get; private set; }
        public double InitialBuildMs { get; private set; }
        public double ReliefMs { get; private set; }
        public ReliefMap Relief { get; private set; }
        public List<double> RebuildFrameMs { get; } = new List<double>();
        public event Action TerritoryChanged;

        /// <summary>
        /// One entry per territory chunk, created once in Awake and never removed; _pending holds
        /// keys still waiting for a rebuild.
        /// </summary>
        readonly Dictionary<ChunkKey, ChunkObject> _chunks = new Dictionary<ChunkKey, ChunkObject>();
        readonly HashSet<ChunkKey> _pending = new HashSet<ChunkKey>();
        /// <summary>
        /// Keyed by city id value, so rebuilding a city replaces its object and subtracts its
        /// previous vertex count from TotalVertices.
        /// </summary>
        readonly Dictionary<int, Mesh> _urbanMeshes = new Dictionary<int, Mesh>();
        readonly Dictionary<int, GameObject> _urbanObjects = new Dictionary<int, GameObject>();
        readonly Dictionary<int, int> _urbanVertices = new Dictionary<int, int>();
        /// <summary>
        /// Five reusable buffers, one per chunk submesh, cleared at the start of each RebuildChunk;
        /// only one rebuild can use them at a time.
        /// </summary>
        readonly MeshData[] _scratch = { new MeshData(), new MeshData(), new MeshData(), new MeshData(), new MeshData() };

        /// <summary>
        /// Budget state spans every RebuildDirty call within one Unity frame; _budgetFrame starts
        /// at -1 so the first call always resets it.
        /// </summary>
        double _budgetSpentMs;
        int _budgetProcessed;
        int _budgetFrame = -1;
        GameObject _grid;
        GameObject _railCore;
        Camera _camera;
        Texture2D _reliefTexture;

        /// <summary>
        /// Origin is the top-left corner of the chunk rect; mesh vertices are relative to it, and
        /// Vertices holds the last upload's count for the TotalVertices delta.
        /// </summary>
        sealed class ChunkObject
        {
            public GameObject Go;
            public Mesh Mesh;
            public Point64 Origin;
            public int Vertices;
        }

        /// <summary>
        /// Tries up to four times. Each InvalidOperationException reseeds from the original seed
        /// and, from the second failure on, drops one country while more than two remain. If all
        /// four fail, one last call with default settings and the original seed is made and is not
        /// caught. The caller's settings object is mutated.
        /// </summary>
        private static World GenerateOrFallBack(WorldGenSettings settings)
        {
            ulong originalSeed = settings.Seed;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                try { return WorldGenerator.Generate(settings); }
                catch (InvalidOperationException ex)
                {
                    Debug.LogWarning("Frontline: " + ex.Message + " (attempt " + attempt + ")");
                    // Offsets of 7919, 15838, 23757 and 31676 for attempts 0 to 3. For seed 10,
                    // attempt 1 runs with 7929 and attempt 2 with 15848.
                    settings.Seed = originalSeed + 7919UL * (ulong)(attempt + 1);
                    if (attempt >= 1 && settings.Countries > 2) settings.Countries--;
                }
            }
            return WorldGenerator.Generate(new WorldGenSettings { Seed = originalSeed });
        }

        /// <summary>
        /// The order matters. The world and Bounds must exist before the relief task and the static
        /// build, every chunk object must exist before chunks are queued, and the relief result is
        /// awaited last so it overlaps the mesh building.
        /// </summary>
        private void Awake()
        {
            var sw = Stopwatch.StartNew();
            // Resuming a saved simulation reuses its world rather than generating one.
            if (GameSession.PendingSim != null)
            {
                seed = GameSession.PendingMeta.Seed;
                World = GameSession.PendingSim.World;
            }
            else
            {
                // With no explicit settings, no seed and no scripted run, the menu's world
                // settings are used.
                if (GameSession.NewWorld == null && GameSession.NewSeed == 0 && !GameSettings.Scripted)
                    GameSession.NewWorld = GameSession.MenuWorld;
                WorldGenSettings worldSettings = GameSession.NewWorld;
                if (worldSettings != null)
                {
                    seed = worldSettings.Seed;
                    World = GenerateOrFallBack(worldSettings);
                }
                else
                {
                    if (GameSession.NewSeed > 0) seed = GameSession.NewSeed;
                    World = WorldGenerator.Generate(new WorldGenSettings { Seed = seed });
                }
            }
            WorldGenMs = sw.Elapsed.TotalMilliseconds;

            // Bounds is the map rect in Unity units; ApplyRelief later passes it to shaders as the
            // relief texture's extent.
            Rect64 b = World.Map.Bounds;
            Vector2 min = MapCoords.ToUnity(new Point64(b.left, b.bottom));
            Vector2 max = MapCoords.ToUnity(new Point64(b.right, b.top));
            Bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            _camera = Camera.main;

            sw.Restart();
            // Runs concurrently with BuildStatic and chunk creation. It only reads World.Map and
            // seed, and ReliefMs is read only after Result has returned.
            var reliefTask = System.Threading.Tasks.Task.Run(() =>
            {
                var t = Stopwatch.StartNew();
                var map = ReliefMap.Build(World.Map, seed, 1.0);
                ReliefMs = t.Elapsed.TotalMilliseconds;
                return map;
            });
            BuildStatic();
            // Generation may have left dirty flags; they are consumed and dropped because every
            // chunk is queued anyway, and FlushAll builds them all at once with no frame budget.
            foreach (ChunkKey key in Control.AllChunks) CreateChunk(key);
            Control.ConsumeDirtyChunks();
            foreach (ChunkKey key in _chunks.Keys) _pending.Add(key);
            FlushAll();
            // Blocks until the background relief build has finished.
            ApplyRelief(reliefTask.Result);
            InitialBuildMs = sw.Elapsed.TotalMilliseconds;
            IsBuilt = true;

            string summary = "MapView: worldgen " + WorldGenMs.ToString("F0") + " ms, relief "
                + ReliefMs.ToString("F0") + " ms (background), initial build " + InitialBuildMs.ToString("F0")
                + " ms, roads " + World.Map.Roads.Count + ", chunks " + _chunks.Count
                + ", vertices " + TotalVertices + ", failed polygons " + FailedPolygons;
            if (FailedPolygons > 0) Debug.LogError(summary);
            else Debug.Log(summary);
        }

        /// <summary>
        /// F3 toggles the chunk grid. Dirty chunks are processed only after Awake has finished
        /// building.
        /// </summary>
        void Update()
        {
            var kb = Ui.UiInput.Kb;
            if (kb != null && kb.f3Key.wasPressedThisFrame && _grid != null)
                _grid.SetActive(!_grid.activeSelf);
            if (IsBuilt)
            {
                RebuildDirty();
                UpdateBandFade();
                // The dashed rail core shows only while the orthographic view is at most 600 units
                // tall; the solid casing always stays.
                if (_railCore != null && _camera != null)
                    _railCore.SetActive(_camera.orthographicSize * 2f <= 600f);
            }
        }

        /// <summary>
        /// Crossfades near and far bands with a smoothstep over view heights 250 to 350. At height
        /// 300, u is 0.5 and far is 0.5, so both show at half opacity; at 350 or more only the far
        /// bands show.
        /// </summary>
        void UpdateBandFade()
        {
            if (_camera == null) _camera = Camera.main;
            if (_camera == null || bandMaterial == null || bandFarMaterial == null) return;
            float height = _camera.orthographicSize * 2f;
            float u = Mathf.Clamp01((height - 250f) / 100f);
            float far = u * u * (3f - 2f * u);
            bandFarMaterial.SetFloat("_Opacity", far);
            bandMaterial.SetFloat("_Opacity", 1f - far);
        }

        /// <summary>
        /// Indexes World.Countries directly by the id's value.
        /// </summary>
        public Color32 CountryColor(CountryId id, byte alpha = 255)
        {
            Country c = World.Countries[id.Value];
            return new Color32(c.R, c.G, c.B, alpha);
        }

        /// <summary>
        /// Moves each channel toward white by t. For r = 100 and t = 0.5, 100 + 155 × 0.5 = 177.5,
        /// truncated to 177.
        /// </summary>
        static Color32 Lighten(Color32 c, float t, byte alpha) => new Color32(
            (byte)(c.r + (255 - c.r) * t), (byte)(c.g + (255 - c.g) * t), (byte)(c.b + (255 - c.b) * t), alpha);

        /// <summary>
        /// The mesh stays empty until the chunk's first RebuildChunk.
        /// </summary>
        void CreateChunk(ChunkKey key)
        {
            Rect64 r = Control.GetChunkRect(key);
            var origin = new Point64(r.left, r.top);
            var go = new GameObject("Chunk " + key.X + "," + key.Y);
            go.layer = View3D.LayerOverlay;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = MapCoords.ToUnity3(origin);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { countryTintMaterial, hatchMaterial, borderLineMaterial, bandMaterial, bandFarMaterial };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var mesh = new Mesh { name = go.name };
            filter.sharedMesh = mesh;
            _chunks[key] = new ChunkObject { Go = go, Mesh = mesh, Origin = origin };
        }

        /// <summary>
        /// With alphaScale 0.5 (truce) the template alphas 255, 255, 120 and 0 become 128, 128, 60
        /// and 0.
        /// </summary>
        BandRow[] BandRows(Color32 c, float alphaScale)
        {
            var rows = new BandRow[BandTemplate.Length];
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i] = BandTemplate[i];
                rows[i].A = (byte)Mathf.RoundToInt(rows[i].A * alphaScale);
                rows[i].R = c.r; rows[i].G = c.g; rows[i].B = c.b;
            }
            return rows;
        }

        /// <summary>
        /// Rebuilds all five layers of one chunk from the current control, sovereignty and
        /// diplomacy state, then uploads them together.
        /// </summary>
        void RebuildChunk(ChunkKey key, ChunkObject chunk)
        {
            foreach (MeshData data in _scratch) data.Clear();
            MeshData fill = _scratch[0];
            MeshData hatch = _scratch[1];
            MeshData borders = _scratch[2];
            MeshData bands = _scratch[3];
            MeshData bandsFar = _scratch[4];

            foreach (var piece in Control.GetPieces(key))
            {
                Color32 c = CountryColor(piece.Key, CountryTintAlpha);
                MeshBuilder.AppendFill(fill, piece.Value, chunk.Origin, c.r, c.g, c.b, c.a);

                Paths64 sovereignPiece = null;
                // If several sovereignty pieces share the country, the last one is used.
                foreach (var owned in World.Sovereignty.GetPieces(key))
                {
                    if (owned.Key == piece.Key)
                        sovereignPiece = owned.Value;
                }
                // When control and sovereignty return the same Paths64 object, no hatch or
                // clipping is needed. With no sovereign piece the whole controlled piece is
                // hatched; otherwise only the part outside sovereignty is, and an empty difference
                // adds nothing.
                if (!ReferenceEquals(sovereignPiece, piece.Value))
                {
                    Paths64 hatchArea = sovereignPiece == null
                        ? piece.Value
                        : Clipper.Difference(piece.Value, sovereignPiece, FillRule.NonZero);
                    if (hatchArea.Count > 0)
                    {
                        Color32 h = CountryColor(piece.Key, HatchAlpha);
                        MeshBuilder.AppendFill(hatch, hatchArea, chunk.Origin, h.r, h.g, h.b, h.a);
                    }
                }
            }

            foreach (var line in Control.GetBorderLines(key))
                MeshBuilder.AppendLines(borders, line.Value, false, chunk.Origin,
                    214, 218, 226, 140);

            // Front bands: only while some pair of countries is not at peace. Band ends on a
            // chunk boundary are matched to the same front in the adjoining chunk.
            if (game != null && game.Sim != null && game.Sim.Diplomacy.AnyConflict)
            {
                // Any status other than peace counts as a front, truce included; truce fronts only
                // get half band alpha.
                Func<CountryId, CountryId, bool> atWar
                    = (a, b) => game.Sim.Diplomacy.Status(a, b) != Frontline.Core.Sim.PairStatus.Peace;
                // Neighbor chunks' front lines are fetched at most once per rebuild and shared by
                // the near and far passes.
                var lineCache = new Dictionary<ChunkKey, List<FrontLine>>();
                Rect64 chunkRect = Control.GetChunkRect(key);
                foreach (FrontLine f in Control.GetFrontLines(key, atWar))
                {
                    BandRow[] rows = BandRows(game.BandColor(f.Owner),
                        game.Sim.Diplomacy.InTruce(f.Owner, f.Other) ? 0.5f : 1f);
                    var seamShaped = new Paths64();
                    seamShaped.Add(f.Line);
                    // Each front is drawn twice, at near and far tolerance. Each pass matches
                    // neighbors at its own tolerance, so band ends meet simplified lines of the
                    // same detail.
                    foreach (Path64 simplified in Geo.SimplifyOpenForDisplay(seamShaped, NearBandEpsilonCm))
                    {
                        if (simplified.Count < 2) continue;
                        AppendBandWithSeams(bands, simplified, f, key, chunkRect, chunk.Origin, rows,
                            NearBandEpsilonCm, atWar, lineCache);
                    }
                    var smooth = new Paths64();
                    smooth.Add(f.Line);
                    foreach (Path64 simplified in Geo.SimplifyOpenForDisplay(smooth, FarBandEpsilonCm))
                    {
                        if (simplified.Count < 2) continue;
                        AppendBandWithSeams(bandsFar, simplified, f, key, chunkRect, chunk.Origin, rows,
                            FarBandEpsilonCm, atWar, lineCache);
                    }
                }
            }

            // Accumulates over every rebuild, so a chunk that fails again on a later rebuild is
            // counted again.
            FailedPolygons += fill.FailedPolygons + hatch.FailedPolygons;
            MeshUploader.UploadParts(chunk.Mesh, _scratch);
            int total = fill.VertexCount + hatch.VertexCount + borders.VertexCount
                      + bands.VertexCount + bandsFar.VertexCount;
            // Adjusts the running total by the difference from this chunk's previous upload.
            TotalVertices += total - chunk.Vertices;
            chunk.Vertices = total;
        }

        /// <summary>
        /// True when the point lies within 200 cm of any of the rect's four edge lines.
        /// </summary>
        static bool OnChunkBoundary(Point64 p, Rect64 r)
            => Math.Abs(p.X - r.left) <= 200 || Math.Abs(p.X - r.right) <= 200
               || Math.Abs(p.Y - r.top) <= 200 || Math.Abs(p.Y - r.bottom) <= 200;

        /// <summary>For a polyline end on a chunk boundary, the vertex next to the matching
        /// end of the same front in the adjoining chunk. Null for interior ends and ends
        /// without a match.</summary>
        Point64? AcrossSeam(Path64 p, bool atStart, FrontLine f, ChunkKey key, Rect64 rect,
            double epsilonCm, Func<CountryId, CountryId, bool> atWar,
            Dictionary<ChunkKey, List<FrontLine>> cache)
        {
            Point64 end = atStart ? p[0] : p[p.Count - 1];
            if (!OnChunkBoundary(end, rect)) return null;
            // Direction of the end segment, pointing outward from the polyline's interior.
            Point64 inner = atStart ? p[1] : p[p.Count - 2];
            double dx = end.X - inner.X, dy = end.Y - inner.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) return null;
            // Steps 300 cm past the end along that direction to land in the adjoining chunk. For
            // end (1000, 500) and inner (800, 500) the probe is (1300, 500). A probe that stays in
            // this chunk means no seam.
            var probe = new Point64(end.X + (long)(dx / len * 300.0),
                                    end.Y + (long)(dy / len * 300.0));
            ChunkKey neighbor = Control.ChunkAt(probe);
            if (neighbor == key) return null;
            List<FrontLine> lines;
            if (!cache.TryGetValue(neighbor, out lines))
            {
                lines = Control.GetFrontLines(neighbor, atWar);
                cache[neighbor] = lines;
            }
            foreach (FrontLine other in lines)
            {
                // Only the same ordered owner/other pair continues this front.
                if (other.Owner != f.Owner || other.Other != f.Other) continue;
                var single = new Paths64();
                single.Add(other.Line);
                foreach (Path64 o in Geo.SimplifyOpenForDisplay(single, epsilonCm))
                {
                    if (o.Count < 2) continue;
                    // This line's start continues the neighbor line's end, so the neighbor's
                    // second-to-last vertex is returned; the opposite holds for this line's end.
                    // Ends must lie within 5 cm.
                    if (atStart && Geo.Distance(o[o.Count - 1], end) <= 5.0)
                        return o[o.Count - 2];
                    if (!atStart && Geo.Distance(o[0], end) <= 5.0)
                        return o[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up both ends, then passes the vertices beyond each seam to AppendBand with the
        /// band width 2f. An end with no match gets null.
        /// </summary>
        void AppendBandWithSeams(MeshData target, Path64 p, FrontLine f, ChunkKey key, Rect64 rect,
            Point64 origin, BandRow[] rows, double epsilonCm, Func<CountryId, CountryId, bool> atWar,
            Dictionary<ChunkKey, List<FrontLine>> cache)
        {
            Point64? firstAcross = AcrossSeam(p, true, f, key, rect, epsilonCm, atWar, cache);
            Point64? lastAcross = AcrossSeam(p, false, f, key, rect, epsilonCm, atWar, cache);
            MeshBuilder.AppendBand(target, p, origin, rows, 2f,
                firstAcross, lastAcross);
        }

        public void SetGridVisible(bool visible) { if (_grid != null) _grid.SetActive(visible); }

        /// <summary>
        /// Queues every chunk; RebuildDirty then processes them over later frames within the
        /// budget.
        /// </summary>
        public void MarkAllPending() { foreach (ChunkKey key in _chunks.Keys) _pending.Add(key); }

        /// <summary>
        /// Tests the chunk rect against the axis-aligned orthographic view around the camera
        /// position. Camera rotation is ignored, and with no camera every chunk counts as visible.
        /// </summary>
        bool IsVisibleToCamera(ChunkKey key)
        {
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return true;
            Rect64 r = Control.GetChunkRect(key);
            Vector2 min = MapCoords.ToUnity(new Point64(r.left, r.bottom));
            Vector2 max = MapCoords.ToUnity(new Point64(r.right, r.top));
            float halfH = _camera.orthographicSize;
            float halfW = halfH * _camera.aspect;
            Vector3 c = _camera.transform.position;
            return max.x >= c.x - halfW && min.x <= c.x + halfW && max.y >= c.y - halfH && min.y <= c.y + halfH;
        }

        /// <summary>
        /// Returns the number of chunks rebuilt in this call. Chunks overlapping the view come
        /// first; each group is sorted by row, then column, so work left over carries forward in a
        /// stable order.
        /// </summary>
        public int RebuildDirty()
        {
            IReadOnlyCollection<ChunkKey> dirtied = Control.ConsumeDirtyChunks();
            foreach (ChunkKey key in dirtied) _pending.Add(key);
            if (_pending.Count == 0) return 0;
            var nearCamera = new List<ChunkKey>();
            var far = new List<ChunkKey>();
            foreach (ChunkKey key in _pending)
            {
                if (IsVisibleToCamera(key)) nearCamera.Add(key);
                else far.Add(key);
            }
            Comparison<ChunkKey> byRow = (a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
            nearCamera.Sort(byRow);
            far.Sort(byRow);
            // A new frame first records the previous frame's total rebuild time, if it rebuilt
            // anything. That record is added only when a later call gets past the empty-queue
            // return.
            if (Time.frameCount != _budgetFrame)
            {
                if (_budgetProcessed > 0) RebuildFrameMs.Add(_budgetSpentMs);
                _budgetFrame = Time.frameCount;
                _budgetSpentMs = 0;
                _budgetProcessed = 0;
            }
            int rebuilt = 0;
            bool outOfBudget = false;
            foreach (List<ChunkKey> batch in new[] { nearCamera, far })
            {
                foreach (ChunkKey key in batch)
                {
                    // The first chunk of a frame always runs, even if it alone exceeds the budget.
                    if (_budgetProcessed > 0 && _budgetSpentMs >= FrameBudgetMs)
                    {
                        outOfBudget = true;
                        break;
                    }
                    var sw = Stopwatch.StartNew();
                    ChunkObject chunk;
                    // A key with no chunk object is dropped from the queue without a rebuild.
                    if (_chunks.TryGetValue(key, out chunk)) RebuildChunk(key, chunk);
                    _pending.Remove(key);
                    _budgetSpentMs += sw.Elapsed.TotalMilliseconds;
                    _budgetProcessed++;
                    rebuilt++;
                }
                if (outOfBudget) break;
            }
            // Fires whenever dirty chunks were consumed in this call, even if the budget deferred
            // their rebuild.
            if (dirtied.Count > 0 && TerritoryChanged != null) TerritoryChanged();
            return rebuilt;
        }

        /// <summary>
        /// Rebuilds every queued chunk immediately, ignoring the frame budget and leaving the
        /// budget statistics and TerritoryChanged untouched.
        /// </summary>
        public void FlushAll()
        {
            foreach (ChunkKey key in Control.ConsumeDirtyChunks()) _pending.Add(key);
            foreach (ChunkKey key in new List<ChunkKey>(_pending))
            {
                ChunkObject chunk;
                if (_chunks.TryGetValue(key, out chunk)) RebuildChunk(key, chunk);
            }
            _pending.Clear();
        }

        /// <summary>
        /// The object's name selects its render layer through LayerFor, so names passed here must
        /// keep their prefixes. Its vertex count is added to TotalVertices.
        /// </summary>
        GameObject CreateMeshObject(string objectName, Point64 origin, MeshData data, Material material)
        {
            var go = new GameObject(objectName);
            go.layer = LayerFor(objectName);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = MapCoords.ToUnity3(origin);
            MeshFilter filter = go.AddComponent<MeshFilter>();
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { material };
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var mesh = new Mesh { name = objectName };
            MeshUploader.UploadParts(mesh, new[] { data });
            filter.sharedMesh = mesh;
            TotalVertices += mesh.vertexCount;
            return go;
        }

        /// <summary>
        /// Draws three shallow-water rings as land grown by 30, 12 and 4 km minus the land itself;
        /// narrower rings use lighter blues.
        /// </summary>
        void BuildSea()
        {
            Paths64 land = World.Map.Land;
            var origin = new Point64(0, 0);
            double[] bandsKm = { 30, 12, 4 };
            Color32[] colors =
            {
                new Color32(26, 45, 69, 255), new Color32(33, 58, 87, 255), new Color32(41, 73, 106, 255)
            };
            for (int b = 0; b < bandsKm.Length; b++)
            {
                long cm = Units.KmToCm(bandsKm[b]);
                // Round joins: wide circular arcs around the sharp headlands so the sea band
                // cannot taper into concave wedges that tessellate into sliver triangles.
                Paths64 ring = Clipper.Difference(
                    Clipper.InflatePaths(land, cm, JoinType.Round, EndType.Polygon, 2.0, Math.Max(2000, cm / 150.0)),
                    land, FillRule.NonZero);
                // Simplified at 30000 cm (300 m) to keep the ring meshes small.
                ring = Geo.SimplifyForDisplay(ring, 30000);
                var data = new MeshData();
                MeshBuilder.AppendFill(data, ring, origin, colors[b].r, colors[b].g, colors[b].b, 255);
                FailedPolygons += data.FailedPolygons;
                CreateMeshObject("Sea " + bandsKm[b] + "km", origin, data, seaMaterial);
            }
        }

        /// <summary>
        /// Packs shade into red and height into green, one texel per relief cell, and publishes the
        /// texture with the map rect (xMin, yMin, width, height) so shaders can map positions to
        /// UVs.
        /// </summary>
        void ApplyRelief(ReliefMap relief)
        {
            Relief = relief;
            int cols = relief.Cols, rows = relief.Rows;
            var pixels = new Color32[cols * rows];
            for (int r = 0; r < rows; r++)
            {
                // Cell rows are north→south; texture rows run bottom→top (V grows north).
                int textureRow = rows - 1 - r;
                for (int c = 0; c < cols; c++)
                {
                    int cell = r * cols + c;
                    // Heights from 0 to 3000 m map onto 0 to 255 and are clamped outside that
                    // range; for example, 1500 m gives 127.5, rounded to 128.
                    byte h = (byte)Mathf.Clamp(Mathf.RoundToInt(relief.HeightM[cell] / 3000f * 255f), 0, 255);
                    // R: shade, G: height, B: unused.
                    pixels[textureRow * cols + c] = new Color32(relief.Shade[cell], h, 0, 255);
                }
            }
            // Linear color space without mipmaps, so the packed values are not gamma-converted.
            _reliefTexture = new Texture2D(cols, rows, TextureFormat.RGBA32, false, true);
            _reliefTexture.name = "Relief";
            _reliefTexture.filterMode = FilterMode.Bilinear;
            _reliefTexture.wrapMode = TextureWrapMode.Clamp;
            _reliefTexture.SetPixels32(pixels);
            _reliefTexture.Apply(false, false);
            Shader.SetGlobalTexture("_FrontlineRelief", _reliefTexture);
            Shader.SetGlobalVector("_FrontlineReliefRect", new Vector4(Bounds.xMin, Bounds.yMin,
                Bounds.width, Bounds.height));
        }

        /// <summary>
        /// Replaces any earlier object for the city: the old one is destroyed and its vertices
        /// subtracted before CreateMeshObject adds the new count. The footprint depends on the
        /// city, its level, the world seed and the land shape.
        /// </summary>
        void BuildUrban(City city)
        {
            GameObject old;
            if (_urbanObjects.TryGetValue(city.Id.Value, out old)) Destroy(old);
            var origin = new Point64(0, 0);
            Paths64 footprint = UrbanFootprint.Build(city, city.Level, seed, World.Map.Land);
            UrbanFootprint.ShaderParameters(city, seed, out float fieldAngle, out float jitter);
            var data = new MeshData();
            MeshBuilder.AppendFill(data, footprint, origin, 255, 255, 255, 255, fieldAngle, jitter);
            FailedPolygons += data.FailedPolygons;
            int oldVertices;
            if (_urbanVertices.TryGetValue(city.Id.Value, out oldVertices)) TotalVertices -= oldVertices;
            GameObject go = CreateMeshObject("Urban " + city.Name, origin, data, urbanMaterial);
            _urbanObjects[city.Id.Value] = go;
            _urbanVertices[city.Id.Value] = go.GetComponent<MeshFilter>().sharedMesh.vertexCount;
        }

        /// <summary>Rebuilds one city's urban mesh, e.g. after its level changed.</summary>
        public void RebuildUrban(City city) { BuildUrban(city); }

        /// <summary>
        /// Walks the polyline and alternates drawn and skipped runs of dashCm, carrying the
        /// leftover length across vertices so a dash can bend around a corner. With a 2 km dash
        /// over two 3 km segments, the dashes cover 0 to 2 km and 4 to 6 km. Segments under 1 cm
        /// are skipped.
        /// </summary>
        static void AppendDashes(Paths64 output, Path64 line, long dashCm)
        {
            double useFromSegment = 0;
            bool draw = true;
            var current = new Path64();
            for (int i = 1; i < line.Count; i++)
            {
                Point64 a = line[i - 1], b = line[i];
                double segLen = Geo.Distance(a, b);
                if (segLen < 1) continue;
                double placed = 0;
                // Starts the first dash at the line's first vertex; a dash continuing across a
                // vertex already ends at that point.
                if (draw && current.Count == 0) current.Add(a);
                while (placed < segLen)
                {
                    double stepCm = Math.Min(dashCm - useFromSegment, segLen - placed);
                    placed += stepCm;
                    useFromSegment += stepCm;
                    var p = new Point64(a.X + (long)Math.Round((b.X - a.X) * placed / segLen),
                                        a.Y + (long)Math.Round((b.Y - a.Y) * placed / segLen));
                    if (draw) current.Add(p);
                    // The tolerance absorbs floating-point drift so an exact dash length still
                    // toggles.
                    if (useFromSegment >= dashCm - 1e-6)
                    {
                        useFromSegment = 0;
                        if (draw)
                        {
                            if (current.Count >= 2) output.Add(current);
                            current = new Path64();
                        }
                        draw = !draw;
                        if (draw) current.Add(p);
                    }
                }
            }
            // Keeps a trailing partial dash.
            if (draw && current.Count >= 2) output.Add(current);
        }

        /// <summary>
        /// Built once, in the order sea rings, land, terrain, urban, rivers, roads, rails, coast,
        /// grid and markers; render order itself comes from each material's render queue.
        /// </summary>
        void BuildStatic()
        {
            var origin = new Point64(0, 0);
            WorldMap map = World.Map;

            BuildSea();

            var land = new MeshData();
            MeshBuilder.AppendFill(land, map.Land, origin, 255, 255, 255, 255);
            FailedPolygons += land.FailedPolygons;
            CreateMeshObject("LandBase", origin, land, landMaterial);

            foreach (TerrainZone zone in map.Terrain)
            {
                Color32 c;
                switch (zone.Type)
                {
                    case TerrainType.Forest: c = new Color32(52, 80, 62, 150); break;
                    case TerrainType.Hills: c = new Color32(60, 84, 80, 130); break;
                    case TerrainType.River: c = new Color32(58, 115, 173, 200); break;
                    case TerrainType.Marsh: c = new Color32(34, 62, 62, 175); break;
                    case TerrainType.Tundra: c = new Color32(116, 132, 142, 115); break;
                    case TerrainType.Desert: c = new Color32(124, 114, 66, 105); break;
                    case TerrainType.Steppe: c = new Color32(160, 130, 78, 150); break;
                    // Terrain types not listed get no fill.
                    default: continue;
                }
                // Each zone mesh is positioned at its own bounds' top-left corner.
                var zoneOrigin = new Point64(zone.Bounds.left, zone.Bounds.top);
                var data = new MeshData();
                MeshBuilder.AppendFill(data, zone.Area, zoneOrigin, c.r, c.g, c.b, c.a);
                FailedPolygons += data.FailedPolygons;
                CreateMeshObject("Terrain " + zone.Type, zoneOrigin, data, terrainFillMaterial);
            }

            foreach (City city in World.Cities) BuildUrban(city);

            // Rivers: solid blue lines.
            var rivers = new MeshData();
            MeshBuilder.AppendLines(rivers, new Paths64(map.RiverLines), false, origin, 58, 115, 173, 255);
            CreateMeshObject("Rivers", origin, rivers, riverLineMaterial);

            var highways = new Paths64();
            var regionalRoads = new Paths64();
            foreach (Road r in map.Roads)
            {
                if (r.Class == RoadClass.Highway) highways.Add(r.Line);
                else regionalRoads.Add(r.Line);
            }
            // Casing and core are built from the same road lines, a dark casing under a lighter
            // core.
            var highwayCasing = new MeshData();
            var highwayCore = new MeshData();
            var regionalCasing = new MeshData();
            var regionalCore = new MeshData();
            MeshBuilder.AppendLines(highwayCasing, highways, false, origin, 27, 33, 43, 255);
            MeshBuilder.AppendLines(highwayCore, highways, false, origin, 154, 163, 179, 255);
            MeshBuilder.AppendLines(regionalCasing, regionalRoads, false, origin, 27, 33, 43, 255);
            MeshBuilder.AppendLines(regionalCore, regionalRoads, false, origin, 123, 132, 148, 255);
            CreateMeshObject("RegionalRoadCasing", origin, regionalCasing, regionalCasingMaterial);
            CreateMeshObject("HighwayRoadCasing", origin, highwayCasing, highwayCasingMaterial);
            CreateMeshObject("RegionalRoadCore", origin, regionalCore, regionalCoreMaterial);
            CreateMeshObject("HighwayRoadCore", origin, highwayCore, highwayCoreMaterial);

            var railSolid = new Paths64();
            var railDashes = new Paths64();
            foreach (Railway rail in map.Railways)
            {
                railSolid.Add(rail.Line);
                // The solid casing covers the whole line; the core is dashed every 2 km and kept
                // in _railCore for the zoom toggle in Update.
                AppendDashes(railDashes, rail.Line, Units.KmToCm(2.0));
            }
            var railCasing = new MeshData();
            var railCore = new MeshData();
            MeshBuilder.AppendLines(railCasing, railSolid, false, origin, 20, 22, 26, 255);
            MeshBuilder.AppendLines(railCore, railDashes, false, origin, 205, 205, 210, 255);
            CreateMeshObject("RailCasing", origin, railCasing, railCasingMaterial);
            _railCore = CreateMeshObject("RailCore", origin, railCore, railCoreMaterial);

            var coast = new MeshData();
            MeshBuilder.AppendLines(coast, map.Land, true, origin, 194, 178, 140, 255);
            CreateMeshObject("Coastline", origin, coast, coastLineMaterial);

            var grid = new MeshData();
            var gridBoxes = new Paths64();
            // One closed outline per chunk, hidden at start and shown through F3 or
            // SetGridVisible.
            foreach (ChunkKey key in Control.AllChunks)
            {
                Rect64 r = Control.GetChunkRect(key);
                gridBoxes.Add(new Path64 {
                    new Point64(r.left, r.top), new Point64(r.right, r.top),
                    new Point64(r.right, r.bottom), new Point64(r.left, r.bottom) });
            }
            MeshBuilder.AppendLines(grid, gridBoxes, true, origin, 90, 90, 90, 160);
            _grid = CreateMeshObject("ChunkGrid", origin, grid, gridLineMaterial);
            _grid.SetActive(false);

            var markers = new MeshData();
            // Capitals get a marker size of 10 and other cities 7.
            foreach (City city in World.Cities)
                MeshBuilder.AppendMarker(markers, city.Position, origin,
                    city.IsCapital ? 10f : 7f, 215, 220, 140, 255);
            CreateMeshObject("CityMarkers", origin, markers, markerMaterial);
        }
    }
}
