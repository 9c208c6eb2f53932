/*
 * Turns imported meshes into ModelData, a y/z-swapped and winding-corrected copy of their arrays.
 * PropBuilder then appends those models, plus boxes, cones and quads, into shared lists with every
 * vertex already placed in world space. Each append offsets its indices by the vertex count at
 * that moment, so each piece addresses only its own vertices. Upload replaces a Mesh's contents
 * with everything gathered since the last Clear.
 */
using System.Collections.Generic;
using UnityEngine;
using Frontline.Core.Sim;
using Frontline.Core.World;

namespace Frontline.Game
{
    // One sub-mesh of a compound model, in the same VehicleAssets.cs local frame.
    public struct ModelPart
    {
        public string Model;
        public float Dx, Dz, Yaw;
        public bool AbsoluteYaw; // Yaw/Dx/Dz are world absolute, not relative to the root heading
        public float Scale;
        public ModelPart(string model, float dx, float dz, float yaw, bool absoluteYaw, float scale)
        {
            Model = model; Dx = dx; Dz = dz; Yaw = yaw;
            AbsoluteYaw = absoluteYaw; Scale = scale;
        }
    }

    public sealed class ModelData
    {
        public readonly Vector3[] V, N;
        public readonly Color32[] C;
        public readonly int[] T;
        public readonly float MaxExtentMeters; // longest bbox side before Fix
        /// <summary>
        /// Extra scale multiplied into every vertex by PropBuilder.Model. It starts at 1 and is
        /// public, so callers adjust it after construction.
        /// </summary>
        public float Fix = 1f;

        public ModelData(Mesh mesh)
        {
            V = mesh.vertices;
            N = mesh.normals;
            for (int i = 0; i < V.Length; i++)
            {
                // Moves z into the y slot, so (1, 2, 3) becomes (1, 3, 2). Normals take the same
                // swap so they stay matched to their vertices.
                V[i] = new Vector3(V[i].x, V[i].z, V[i].y);
                N[i] = new Vector3(N[i].x, N[i].z, N[i].y);
            }
            Color32[] c = mesh.colors32;
            // Colors are kept only when there is one per vertex. Otherwise a fresh array of opaque
            // gray is used, so PropBuilder.Model can always index C by vertex.
            C = c != null && c.Length == V.Length ? c : new Color32[V.Length];
            if (c == null || c.Length != V.Length)
                for (int i = 0; i < C.Length; i++) C[i] = new Color32(150, 150, 150, 255);
            // The axis swap above mirrors the mesh, so flip every triangle's winding.
            T = mesh.triangles;
            // Turns each triple (0, 1, 2) into (0, 2, 1). The i + 2 bound leaves an incomplete
            // trailing group untouched.
            for (int i = 0; i + 2 < T.Length; i += 3) { int t = T[i + 1]; T[i + 1] = T[i + 2]; T[i + 2] = t; }
            Vector3 b = mesh.bounds.size;
            // A max over all three sides, so taking bounds before the swap gives the same result.
            // A side of 2.5 gives 2500.
            MaxExtentMeters = Mathf.Max(b.x, Mathf.Max(b.y, b.z)) / 0.001f;
        }
    }

    // Plain geometry builder fed into one non-instanced mesh.
    public sealed class PropBuilder
    {
        readonly List<Vector3> _v = new List<Vector3>();
        readonly List<Vector3> _n = new List<Vector3>();
        readonly List<Color32> _c = new List<Color32>();
        readonly List<int> _i = new List<int>();
        /// <summary>
        /// Counts index triples, so a Box adds 10 and a Cone adds 6.
        /// </summary>
        public int TriangleCount { get { return _i.Count / 3; } }

        public void Clear() { _v.Clear(); _n.Clear(); _c.Clear(); _i.Clear(); }

        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Color32 col)
        {
            int i = _v.Count;
            _v.Add(a); _v.Add(b); _v.Add(c); _v.Add(d);
            for (int k = 0; k < 4; k++) { _n.Add(n); _c.Add(col); }
            // Splits the quad into triangles a-b-c and a-c-d, so the corners must be given in
            // order around the face.
            _i.Add(i); _i.Add(i + 1); _i.Add(i + 2); _i.Add(i); _i.Add(i + 2); _i.Add(i + 3);
        }

        public void Box(float cx, float by, float cz, float yaw, float sx, float sy, float sz, Color32 col)
        {
            // Rotates local x/z about the vertical by yaw. With yaw 0, P is (cx + lx, by + ly, cz
            // + lz). The box spans by to by + sy, and N turns face normals without translating
            // them.
            float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
            Vector3 P(float lx, float ly, float lz) =>
                new Vector3(cx + lx * cs + lz * sn, by + ly, cz - lx * sn + lz * cs);
            Vector3 N(float lx, float ly, float lz) =>
                new Vector3(lx * cs + lz * sn, ly, -lx * sn + lz * cs);
            float x = sx / 2, z = sz / 2;
            // Emits four sides and the top. No bottom face is added.
            Quad(P(x, 0, -z), P(x, sy, -z), P(x, sy, z), P(x, 0, z), N(1, 0, 0), col);
            Quad(P(-x, 0, z), P(-x, sy, z), P(-x, sy, -z), P(-x, 0, -z), N(-1, 0, 0), col);
            Quad(P(-x, sy, -z), P(-x, sy, z), P(x, sy, z), P(x, sy, -z), N(0, 1, 0), col);
            Quad(P(-x, 0, z), P(x, 0, z), P(x, sy, z), P(-x, sy, z), N(0, 0, 1), col);
            Quad(P(x, 0, -z), P(-x, 0, -z), P(-x, sy, -z), P(x, sy, -z), N(0, 0, -1), col);
        }

        public void Cone(float cx, float by, float cz, float width, float height, Color32 col)
        {
            const int sides = 6;
            for (int i = 0; i < sides; i++)
            {
                // Each of the six facets gets its own three vertices and a flat normal aimed at
                // the facet's middle angle, tilted up by 0.45 before normalizing. There is no base
                // cap.
                float a0 = i * Mathf.PI * 2 / sides, a1 = (i + 1) * Mathf.PI * 2 / sides;
                float am = (a0 + a1) / 2;
                int v = _v.Count;
                _v.Add(new Vector3(cx + Mathf.Cos(a0) * width / 2, by, cz + Mathf.Sin(a0) * width / 2));
                _v.Add(new Vector3(cx + Mathf.Cos(a1) * width / 2, by, cz + Mathf.Sin(a1) * width / 2));
                _v.Add(new Vector3(cx, by + height, cz));
                Vector3 n = new Vector3(Mathf.Cos(am), 0.45f, Mathf.Sin(am)).normalized;
                for (int k = 0; k < 3; k++) { _n.Add(n); _c.Add(col); }
                _i.Add(v); _i.Add(v + 2); _i.Add(v + 1);
            }
        }

        /// <summary>
        /// Tint 1 and flat 1 leave colors and heights unchanged, and roll stays 0.
        /// </summary>
        public void Model(ModelData m, float x, float y, float z, float yaw, float scale) =>
            Model(m, x, y, z, yaw, scale, 1f, 1f);

        public void Billboard(Vector3 c, Vector3 right, Vector3 up, float w, float h, Color32 col)
        {
            Vector3 r = right * (w / 2), u = up * (h / 2);
            // The normal is world up whatever the right and up vectors are.
            Quad(c - r - u, c + r - u, c + r + u, c - r + u, Vector3.up, col);
        }

        public void Model(ModelData m, float x, float y, float z, float yaw, float scale, float tint, float flat, float roll = 0f)
        {
            // Per vertex: scale by scale * Fix, roll in the x-y plane, then yaw and translate.
            // Flat squashes only the height offset, and normals are not flattened.
            float rs = Mathf.Sin(roll), rc = Mathf.Cos(roll);
            float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
            int baseIdx = _v.Count;
            for (int i = 0; i < m.V.Length; i++)
            {
                Vector3 q = m.V[i] * (scale * m.Fix);
                if (roll != 0f) q = new Vector3(q.x * rc - q.y * rs, q.x * rs + q.y * rc, q.z);
                _v.Add(new Vector3(x + q.x * cs + q.z * sn, y + q.y * flat, z - q.x * sn + q.z * cs));
                Vector3 n = m.N[i];
                if (roll != 0f) n = new Vector3(n.x * rc - n.y * rs, n.x * rs + n.y * rc, n.z);
                _n.Add(new Vector3(n.x * cs + n.z * sn, n.y, -n.x * sn + n.z * cs));
                Color32 c = m.C[i];
                // A tint within 0.001 of 1 keeps the stored color. Otherwise channels are
                // multiplied and capped, so tint 1.5 turns red 200 into 255, and alpha becomes
                // 255.
                Color32 tc = Mathf.Abs(tint - 1f) < 0.001f ? c
                    : new Color32((byte)Mathf.Min(255f, c.r * tint), (byte)Mathf.Min(255f, c.g * tint),
                                  (byte)Mathf.Min(255f, c.b * tint), 255);
                _c.Add(tc);
            }
            for (int i = 0; i < m.T.Length; i++) _i.Add(baseIdx + m.T[i]);
        }

        public void Upload(Mesh mesh)
        {
            mesh.Clear();
            // An empty builder leaves the mesh cleared. Bounds are skipped in SetTriangles and
            // computed once afterwards.
            if (_v.Count == 0) return;
            mesh.SetVertices(_v);
            mesh.SetNormals(_n);
            mesh.SetColors(_c);
            mesh.SetTriangles(_i, 0, false);
            mesh.RecalculateBounds();
        }
    }
}
