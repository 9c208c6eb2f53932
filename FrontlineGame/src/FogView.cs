/*
 * Draws a fog mesh over every part of the land outside the local player's vision and answers point
 * visibility queries from the same data. Update handles the F4 toggle, then calls Rebuild at most
 * once per 0.25 seconds of unscaled time, and only when the simulation tick or the player's
 * country has changed. Rebuild fetches the vision sources as (point, radius) pairs and turns each
 * one into a round disc with Clipper. It unions the discs, subtracts them from the land polygons
 * and triangulates what is left into the fog mesh. The cached sources also back IsVisible.
 */
using System.Collections.Generic;
using Clipper2Lib;
using Frontline.Core.Geometry;
using Frontline.Core.Rendering;
using Frontline.Core.World;
using Frontline.Game.Ui;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>
    /// Fog of war overlay. The map is hidden everywhere outside your detection radius.
    /// The rebuild is throttled to four times a second instead of per-tick.
    /// </summary>
    public sealed class FogView : MonoBehaviour
    {
        public GameController game;
        public MapView map;
        public Material fogMaterial;
        const float RebuildInterval = 0.25f;
        /// <summary>
        /// Arc tolerance given to InflatePaths; a larger value gives coarser circles with fewer
        /// vertices.
        /// </summary>
        const double ArcToleranceCm = 50_000;
        GameObject _go;
        Mesh _mesh;
        IReadOnlyList<KeyValuePair<Point64, long>> _sources;
        /// <summary>
        /// A value of -1 matches no real tick, so the next eligible Update rebuilds.
        /// </summary>
        long _lastTick = -1; int _lastPlayer = -1;
        float _nextRebuild;
        bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            // Clearing _lastTick makes re-enabling rebuild even when the tick has not advanced
            // since the fog was hidden.
            set { _enabled = value; if (_go != null) _go.SetActive(value); _lastTick = -1; }
        }

        readonly MeshData _data = new();
        /// <summary>
        /// One elapsed-milliseconds entry is added per Rebuild call.
        /// </summary>
        public readonly List<double> RebuildMs = new();
        void Start()
        {
            _go = new GameObject("Fog"); _go.transform.SetParent(transform, false); _go.layer = View3D.LayerOverlay;
            var mf = _go.AddComponent<MeshFilter>();
            var mr = _go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { fogMaterial, fogMaterial };
            _mesh = new Mesh { name = "Fog" };
            mf.sharedMesh = _mesh;
            _go.SetActive(_enabled);
        }

        /// <summary>Whether a point is inside the player's current detection region: within range of any source point, distance measured with Geo.Distance.</summary>
        public bool IsVisible(Point64 p)
        {
            // With fog off, or before the first rebuild, every point counts as visible.
            if (!_enabled || _sources == null) return true;
            // Inclusive test: a point exactly at a source's radius is visible, and the first match
            // returns.
            foreach (var s in _sources) if (Geo.Distance(s.Key, p) <= s.Value) return true;
            return false;
        }
        void Update()
        {
            var kb = UiInput.Kb;
            if (kb != null && kb.f4Key.wasPressedThisFrame) Enabled = !_enabled;
            if (game.Sim == null) return;
            if (!_enabled) return;
            // Unscaled time keeps the throttle running when the time scale is changed.
            if (Time.unscaledTime < _nextRebuild) return;
            // If neither the tick nor the player changed, the fog would come out the same, so the
            // rebuild is skipped.
            if (game.Sim.Tick == _lastTick && game.PlayerCountry == _lastPlayer) return;
            Rebuild();
        }

        /// <summary>Rebuild immediately, ignoring the throttle.</summary>
        public void ForceRebuild() { if (game.Sim != null && _enabled) Rebuild(); }
        void Rebuild()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Recorded up front so ForceRebuild also updates the change check.
            _lastTick = game.Sim.Tick; _lastPlayer = game.PlayerCountry;
            _nextRebuild = Time.unscaledTime + RebuildInterval;
            _sources = game.Sim.VisionSources(new CountryId(game.PlayerCountry));
            var hole = new Paths64();
            foreach (var s in _sources)
                hole.AddRange(
                    Clipper.InflatePaths(new Paths64 { new Path64 { s.Key } }, s.Value, JoinType.Round, EndType.Round,
                        2.0, ArcToleranceCm));
            // Union the inflated sources, then cut them out of the land.
            var holesU   = hole.Count > 0 ? Clipper.Union(hole, FillRule.NonZero) : hole;
            // With no sources, the whole land is fogged and Difference is skipped.
            var visible  = holesU.Count > 0 ? Clipper.Difference(map.World.Map.Land, holesU, FillRule.NonZero) : map.World.Map.Land;
            _data.Clear();
            MeshBuilder.AppendFill(_data, visible, new Point64(0, 0), 8, 11, 16, 120);
            MeshUploader.Upload(_mesh, new[] { _data }, null);
            sw.Stop(); RebuildMs.Add(sw.Elapsed.TotalMilliseconds);
            // Fog for a failed polygon is missing from the mesh, so the failure is logged.
            if (_data.FailedPolygons > 0) Debug.LogError($"Fog: {_data.FailedPolygons} polygons failed to triangulate");
        }
    }
}
