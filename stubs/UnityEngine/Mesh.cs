// Stand-in for Unity's UnityEngine.Mesh: holds vertex channels and per-submesh indices the way Unity checks and
// returns them (getters hand out copies, indices must stay within the vertices); nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4,
        Points = 5
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        Color32[] _colors = Array.Empty<Color32>();
        readonly List<int[]> _subMeshes = new List<int[]> { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }

        /// <summary>Set by MarkDynamic: the mesh is meant to be rewritten often.</summary>
        internal bool isDynamic { get; private set; }

        public int vertexCount => _vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                value ??= Array.Empty<Vector3>();
                // The vertex count is not compared with indexFormat here, while Unity refuses more
                // than 65535 vertices on a mesh whose index format is UInt16.
                if (value.Length <= MaxIndex())
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                _vertices = (Vector3[])value.Clone();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set { if (FitsVertices(value, "normals")) _normals = (Vector3[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set { if (FitsVertices(value, "uv")) _uv = (Vector2[])value.Clone(); }
        }

        public Color32[] colors32
        {
            get => (Color32[])_colors.Clone();
            set { if (FitsVertices(value, "colors32")) _colors = (Color32[])value.Clone(); }
        }

        /// <summary>All submeshes' indices in one array; setting it leaves a single submesh and recalculates the bounds.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                value ??= Array.Empty<int>();
                // Only the range of each index is checked here, while Unity also rejects a
                // triangle list whose length is not a multiple of 3.
                if (!IndicesFit(value)) return;
                _subMeshes.Clear();
                _subMeshes.Add((int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                value = Math.Max(1, value);
                while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1);
                while (_subMeshes.Count < value) _subMeshes.Add(Array.Empty<int>());
            }
        }

        public void MarkDynamic() => isDynamic = true;

        /// <summary>Drops all vertex data and indices, leaving one empty submesh.</summary>
        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uv = Array.Empty<Vector2>();
            _colors = Array.Empty<Color32>();
            _subMeshes.Clear();
            _subMeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Unity takes UV channels 0 to 7.
            if (channel != 0) throw new ArgumentOutOfRangeException(nameof(channel), "this stand-in keeps UV channel 0 only");
            uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (topology != MeshTopology.Triangles) throw new NotSupportedException("this stand-in holds triangle lists only");
            indices ??= Array.Empty<int>();
            // The triangle list's length is not checked here to be a multiple of 3, which Unity
            // requires for triangle topology.
            if (!IndicesFit(indices)) return;
            _subMeshes[submesh] = (int[])indices.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public uint GetIndexCount(int submesh) => (uint)_subMeshes[submesh].Length;

        /// <summary>The box around every vertex; zero when there are none.</summary>
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        int MaxIndex()
        {
            int max = -1;
            foreach (var s in _subMeshes)
                foreach (int i in s)
                    if (i > max) max = i;
            return max;
        }

        bool IndicesFit(int[] indices)
        {
            foreach (int i in indices)
                if (i < 0 || i >= _vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + indices.Length + ", VertexCount: " + _vertices.Length);
                    return false;
                }
            return true;
        }

        bool FitsVertices(Array values, string channel)
        {
            if (values == null || values.Length == 0 || values.Length == _vertices.Length) return true;
            Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }
    }
}
