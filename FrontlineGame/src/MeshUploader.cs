/*
 * Turns CPU-side MeshData arrays and immediate-mode pixel-sized shapes into Unity meshes, and
 * drives one such batch each frame for power lines and oil fields. MeshUploader flattens several
 * MeshData parts into shared vertex arrays, offsetting each part's indices by the vertices copied
 * before it, and derives padded 2D bounds from the positions. PixelBatch collects vertices that
 * share an anchor position and carry a pixel offset in UV, then writes them to a mesh using bounds
 * the caller supplies. PowerView creates its mesh in Start; each LateUpdate it clears the batch,
 * refills it from the simulation according to camera height, and uploads it.
 */
using Frontline.Core.Rendering;
using UnityEngine;

namespace Frontline.Game
{
    /// <summary>
    /// Builds a Unity Mesh from CPU-side MeshData. Lines are a second submesh so
    /// the fill can be rendered separately from them.
    /// </summary>
    public static class MeshUploader
    {
        /// <summary>
        /// Added to each side of the measured x/y extent, so the bounds reach 30 units past the
        /// outermost vertex position.
        /// </summary>
        private const float BoundsPadding = 30f;

        /// <summary>
        /// All fill parts are packed into submesh 0 and the lines into submesh 1, fill vertices
        /// first. fillParts must not be null; lines may be null, in which case submesh 1 gets an
        /// empty index list.
        /// </summary>
        public static void Upload(Mesh mesh, MeshData[] fillParts, MeshData lines)
        {
            // The vertex total starts with the line vertices, while ic counts only fill indices
            // because line indices go to their own array.
            int vc = (lines?.VertexCount ?? 0);
            int ic = 0;
            foreach (MeshData m in fillParts)
            {
                vc += m.VertexCount;
                ic += m.Indices.Count;
            }
            int lineIc = lines?.Indices.Count ?? 0;

            var positions = new Vector3[vc];
            var uvs = new Vector2[vc];       // x,y carry the screen-space extrusion vector
            var colors = new Color32[vc];
            var indices = new int[ic];
            var lineIndices = new int[lineIc];

            int v = 0, i = 0;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);

            foreach (MeshData m in fillParts)
            {
                int baseV = v;
                v = Copy(m, positions, uvs, colors, v, ref min, ref max);
                // Indices are rebased onto the shared array: if the first part has 4 vertices,
                // index 0 of the second part becomes 4.
                for (int k = 0; k < m.Indices.Count; k++) indices[i++] = m.Indices[k] + baseV;
            }
            if (lines != null)
            {
                int baseV = v;
                v = Copy(lines, positions, uvs, colors, v, ref min, ref max);
                // lineIndices is a separate array, so it is filled from k rather than from the
                // running counter i.
                for (int k = 0; k < lines.Indices.Count; k++) lineIndices[k] = lines.Indices[k] + baseV;
            }

            mesh.Clear();
            // 16-bit indices can address only up to vertex 65535, so larger meshes switch to
            // 32-bit indices.
            mesh.indexFormat = vc > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = positions;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            mesh.subMeshCount = 2;
            // Bounds are not computed here because they are set explicitly from the tracked
            // min/max below.
            mesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: false);
            mesh.SetIndices(lineIndices, MeshTopology.Triangles, 1, calculateBounds: false);
            // With no vertices, min/max still hold their sentinel values, so the bounds are left
            // as Clear reset them.
            if (vc > 0)
            {
                Vector2 centre = (min + max) * 0.5f;
                // Example: min (0,0) and max (100,50) give centre (50,25) and size (160,110), with
                // a depth of 1 around z = 0.
                Vector2 size = (max - min) + new Vector2(BoundsPadding * 2, BoundsPadding * 2);
                mesh.bounds = new Bounds(new Vector3(centre.x, centre.y, 0), new Vector3(size.x, size.y, 1));
            }
        }

        /// <summary>Upload parts as independent submeshes, one per part.</summary>
        public static void UploadParts(Mesh mesh, System.Collections.Generic.IList<MeshData> parts)
        {
            // Same packing as Upload, except that part p's indices become submesh p, so the
            // submesh count equals parts.Count.
            int vc = 0;
            foreach (MeshData m in parts) vc += m.VertexCount;

            var positions  = new Vector3[vc];
            var uvs        = new Vector2[vc];
            var colors     = new Color32[vc];
            var subIndices = new int[parts.Count][];

            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);

            int v = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                MeshData m = parts[p];
                int baseV = v;
                v = Copy(m, positions, uvs, colors, v, ref min, ref max);
                var idx = new int[m.Indices.Count];
                for (int k = 0; k < idx.Length; k++) idx[k] = m.Indices[k] + baseV;
                subIndices[p] = idx;
            }

            mesh.Clear();
            mesh.indexFormat = vc > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = positions;
            mesh.uv = uvs;
            mesh.colors32 = colors;
            mesh.subMeshCount = parts.Count;
            for (int p = 0; p < parts.Count; p++)
                mesh.SetIndices(subIndices[p], MeshTopology.Triangles, p, calculateBounds: false);

            if (vc > 0)
            {
                Vector2 centre = (min + max) * 0.5f;
                Vector2 size = (max - min) + new Vector2(BoundsPadding * 2, BoundsPadding * 2);
                mesh.bounds = new Bounds(new Vector3(centre.x, centre.y, 0), new Vector3(size.x, size.y, 1));
            }
        }

        /// <summary>
        /// Reads per-vertex data from flat arrays (x,y pairs for positions and extrusions, four
        /// bytes per colour), writes from slot start onward, and returns the next free slot. The
        /// min/max extent grows from positions only, never from extrusions.
        /// </summary>
        private static int Copy(MeshData m, Vector3[] positions, Vector2[] extrusions, Color32[] colors,
            int start, ref Vector2 min, ref Vector2 max)
        {
            for (int k = 0; k < m.VertexCount; k++)
            {
                float x = m.Positions[2 * k], y = m.Positions[2 * k + 1];
                positions[start] = new Vector3(x, y, 0);
                extrusions[start] = new Vector2(m.Extrusions[2 * k], m.Extrusions[2 * k + 1]);
                colors[start] = new Color32(m.Colors[4 * k], m.Colors[4 * k + 1], m.Colors[4 * k + 2], m.Colors[4 * k + 3]);
                if (x < min.x) min.x = x; if (y < min.y) min.y = y;
                if (x > max.x) max.x = x; if (y > max.y) max.y = y;
                start++;
            }
            return start;
        }
    }

    /// <summary>
    /// CPU-side mesh builder for screen-space-sized shapes (quads, lines, rings)
    /// that should live in the same pixel pass as the rest of the UI. Vertex
    /// UV carries the extrusion away from an anchor point – MeshData's convention.
    /// Reused between frames; Clear() keeps capacity.
    /// </summary>
    public sealed class PixelBatch
    {
        /// <summary>
        /// These are parallel lists: each vertex adds one entry to each of the first three, and
        /// each quad adds six indices.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> _positions = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Vector2> _extrusions = new System.Collections.Generic.List<Vector2>();
        private readonly System.Collections.Generic.List<Color32> _colors = new System.Collections.Generic.List<Color32>();
        private readonly System.Collections.Generic.List<int> _indices = new System.Collections.Generic.List<int>();

        public void Clear()
        {
            _positions.Clear();
            _extrusions.Clear();
            _colors.Clear();
            _indices.Clear();
        }

        public int VertexCount => _positions.Count;

        /// <summary>
        /// Two triangles over the four corners taken in order: (b, b+1, b+2) and (b, b+2, b+3).
        /// </summary>
        private void AddQuadIndices(int b)
        {
            _indices.Add(b); _indices.Add(b + 1); _indices.Add(b + 2);
            _indices.Add(b); _indices.Add(b + 2); _indices.Add(b + 3);
        }

        /// <summary>Pixel-space rectangle anchored at a world point; corners (x0,y0)-(x1,y1).</summary>
        public void Quad(Vector2 world, float x0, float y0, float x1, float y1, Color32 c)
        {
            // All four vertices share the anchor position and differ only in extrusion. For
            // example, (-1.5,-1.5) to (1.5,1.5) gives a 3-pixel square centred on the point.
            int b = _positions.Count;
            var p = new Vector3(world.x, world.y, 0);
            _positions.Add(p); _extrusions.Add(new Vector2(x0, y0)); _colors.Add(c);
            _positions.Add(p); _extrusions.Add(new Vector2(x1, y0)); _colors.Add(c);
            _positions.Add(p); _extrusions.Add(new Vector2(x1, y1)); _colors.Add(c);
            _positions.Add(p); _extrusions.Add(new Vector2(x0, y1)); _colors.Add(c);
            AddQuadIndices(b);
        }

        /// <summary>A line of constant pixel width between two world points. Degenerate
        /// segments (same point twice) are skipped to avoid zero normals.</summary>
        public void Segment(Vector2 a, Vector2 b, float halfWidthPx, Color32 c)
        {
            Vector2 d = b - a;
            // The check is on squared length, so any segment shorter than about 1e-6 adds nothing.
            if (d.sqrMagnitude < 1e-12f) return;
            // (-d.y, d.x) is d turned 90° counterclockwise. Normalised and scaled, it becomes the
            // half-width offset, and the corners a+n, a-n, b-n, b+n run around the quad in the
            // order AddQuadIndices expects.
            Vector2 n = new Vector2(-d.y, d.x).normalized * halfWidthPx;
            int k = _positions.Count;
            _positions.Add(a); _extrusions.Add(n); _colors.Add(c);
            _positions.Add(a); _extrusions.Add(-n); _colors.Add(c);
            _positions.Add(b); _extrusions.Add(-n); _colors.Add(c);
            _positions.Add(b); _extrusions.Add(n); _colors.Add(c);
            AddQuadIndices(k);
        }

        /// <summary>
        /// Approximates a circle with segments chords; the last point at angle 2π returns to the
        /// start and closes the ring. With segments at zero or below, nothing is added.
        /// </summary>
        public void Ring(Vector2 centre, float radiusKm, float halfWidthPx, Color32 c, int segments = 64)
        {
            Vector2 prev = centre + new Vector2(radiusKm, 0);
            for (int s = 1; s <= segments; s++)
            {
                float a = s * Mathf.PI * 2f / segments;
                Vector2 cur = centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radiusKm;
                Segment(prev, cur, halfWidthPx, c);
                prev = cur;
            }
        }

        /// <summary>
        /// Bounds come from the caller because positions are only anchors. Here the index-format
        /// switch happens above 65000 vertices.
        /// </summary>
        public void Upload(Mesh mesh, Bounds bounds)
        {
            mesh.Clear();
            mesh.indexFormat = _positions.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(_positions);
            mesh.SetUVs(0, _extrusions);
            mesh.SetColors(_colors);
            mesh.SetTriangles(_indices, 0, false);
            mesh.bounds = bounds;
        }
    }

    /// <summary>
    /// Transmission infrastructure + oil as one pixel-space batch: intact power
    /// lines as gold segments with ticks every 10 km once zoomed in, and oil fields
    /// as gold-bordered markers.
    /// </summary>
    public sealed class PowerView : MonoBehaviour
    {
        /// <summary>
        /// Start uses pixelMaterial, and LateUpdate dereferences game, cameraController and map, so
        /// all four must be assigned.
        /// </summary>
        public GameController game;
        public CameraController cameraController;
        public MapView map;
        public Material pixelMaterial;

        private Mesh _mesh;
        private readonly PixelBatch _batch = new PixelBatch();

        /// <summary>
        /// Unity runs Start before the first LateUpdate, which guarantees _mesh exists before
        /// LateUpdate uploads into it.
        /// </summary>
        private void Start()
        {
            var go = new GameObject("PowerMesh");
            go.transform.SetParent(transform, false);
            go.layer = View3D.LayerOverlay;
            var filter = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = pixelMaterial;
            _mesh = new Mesh { name = "Power" };
            // Hints that the mesh is rewritten often, since it is rebuilt every frame.
            _mesh.MarkDynamic();
            filter.sharedMesh = _mesh;
        }

        private void LateUpdate()
        {
            // Until a simulation exists, nothing is rebuilt and the mesh keeps whatever it last
            // held.
            if (game.Sim == null) return;
            _batch.Clear();
            float h = cameraController.ViewHeightKm;
            var sim = game.Sim;
            // Power lines appear at view heights up to 600, and their ticks only at 200 or below.
            if (sim.InfrastructureEnabled && h <= 600f)
            {
                var gold = new Color32(230, 210, 120, 170);
                foreach (var line in sim.PowerLines)
                {
                    if (line.Destroyed) continue;
                    // Only the first two points of each line are used.
                    var a = MapCoords.ToUnity(line.Line[0]);
                    var b = MapCoords.ToUnity(line.Line[1]);
                    _batch.Segment(a, b, 0.6f, gold);
                    if (h <= 200f)
                    {
                        float len = (b - a).magnitude;
                        // Example: a length of 35 gives n = 3, so ticks sit at 10, 20 and 30 units
                        // along the line. Lines shorter than 10, including zero-length ones, get
                        // no ticks, so i * 10f / len never divides by zero.
                        int n = Mathf.FloorToInt(len / 10f);
                        for (int i = 1; i <= n; i++)
                            _batch.Quad(Vector2.Lerp(a, b, i * 10f / len), -1.5f, -1.5f, 1.5f, 1.5f,
                                new Color32(240, 225, 140, 220));
                    }
                }
            }
            // Oil fields depend only on height, not on InfrastructureEnabled.
            if (h <= 600f)
            {
                foreach (var field in sim.World.Map.OilFields)
                {
                    var u = MapCoords.ToUnity(field.Position);
                    // Added in index order: a 9-pixel gold square, a 7-pixel dark square leaving a
                    // 1-pixel gold border, then a gold bar from -3 to 2 vertically.
                    _batch.Quad(u, -4.5f, -4.5f, 4.5f, 4.5f, new Color32(215, 190, 90, 255));
                    _batch.Quad(u, -3.5f, -3.5f, 3.5f, 3.5f, new Color32(28, 28, 34, 255));
                    _batch.Quad(u, -1.2f, -3.0f, 1.2f, 2.0f, new Color32(215, 190, 90, 255));
                }
            }
            // The bounds are centred on the map with twice its width and height and a depth of 2,
            // so the whole mesh stays inside them wherever it is drawn on the map.
            _batch.Upload(_mesh, new Bounds(map.Bounds.center, new Vector3(map.Bounds.width * 2, map.Bounds.height * 2, 2)));
        }
    }
}
