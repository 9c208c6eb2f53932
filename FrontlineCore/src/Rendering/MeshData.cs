using System.Collections.Generic;

namespace Frontline.Core.Rendering
{
    /// <summary>
    /// A mesh in plain floats: positions, per-vertex extrusions and colours, and
    /// triangle indices, ready to be copied into engine arrays.
    /// </summary>
    public sealed class MeshData
    {
        /// <summary>
        /// Every vertex adds 2 positions, 2 extrusions and 4 colour bytes, so all lists stay in
        /// step with VertexCount.
        /// </summary>
        public readonly List<float> Positions = new List<float>();    // x, y pairs
        public readonly List<float> Extrusions = new List<float>();   // ex, ey per vertex
        public readonly List<byte> Colors = new List<byte>();         // r, g, b, a per vertex
        public readonly List<int> Indices = new List<int>();

        public int VertexCount { get; private set; }
        /// <summary>
        /// Counts components that gave no triangles in any fill since the last Clear.
        /// </summary>
        public int FailedPolygons { get; set; }

        public void Clear()
        {
            Positions.Clear();
            Extrusions.Clear();
            Colors.Clear();
            Indices.Clear();
            VertexCount = 0;
            FailedPolygons = 0;
        }

        /// <summary>Appends one vertex and returns its index.</summary>
        public int AddVertex(float x, float y, float ex, float ey, byte r, byte g, byte b, byte a)
        {
            Positions.Add(x);
            Positions.Add(y);
            Extrusions.Add(ex);
            Extrusions.Add(ey);
            Colors.Add(r);
            Colors.Add(g);
            Colors.Add(b);
            Colors.Add(a);
            // Returns the index before the increment, so the first vertex gets index 0.
            return VertexCount++;
        }

        public void AddTriangle(int a, int b, int c)
        {
            Indices.Add(a);
            Indices.Add(b);
            Indices.Add(c);
        }
    }
}
