/*
 * Accumulates world-space quads into parallel vertex, UV, color and index lists, then copies them
 * into a Unity Mesh on Upload. Callers Clear, add Billboard quads, then Upload; the lists live as
 * long as the builder, so their capacity is reused between rebuilds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Frontline.Game;

/// <summary>Tiny fill-quad builder (world space) for transient effect geometry.</summary>
public sealed class FxMesh
{
    private readonly List<Vector3> _v = new();
    private readonly List<Vector2> _uv = new();
    private readonly List<Color32> _c = new();
    private readonly List<int> _i = new();
    /// <summary>
    /// Each quad adds six indices, so this is twice the number of Billboard calls since the last
    /// Clear.
    /// </summary>
    public int TriangleCount => _i.Count / 3;

    public void Clear()
    {
        _v.Clear();
        _uv.Clear();
        _c.Clear();
        _i.Clear();
    }

    /// <summary>Billboard quad centered at <paramref name="c"/> spanning ±w/2, ±h/2 along camera right/up.</summary>
    public void Billboard(Vector3 c, Vector3 right, Vector3 up, float w, float h, Color32 col)
    {
        var hr = right * (w * 0.5f);
        var hu = up * (h * 0.5f);
        int b = _v.Count;
        _v.Add(c - hr - hu); _v.Add(c + hr - hu); _v.Add(c + hr + hu); _v.Add(c - hr + hu);
        _uv.Add(new Vector2(0, 0)); _uv.Add(new Vector2(1, 0)); _uv.Add(new Vector2(1, 1)); _uv.Add(new Vector2(0, 1));
        for (int k = 0; k < 4; k++) _c.Add(col);
        // The two triangles (b, b+1, b+2) and (b, b+2, b+3) share the diagonal from the
        // bottom-left to the top-right corner.
        _i.Add(b); _i.Add(b + 1); _i.Add(b + 2); _i.Add(b); _i.Add(b + 2); _i.Add(b + 3);
    }

    public void Upload(Mesh mesh)
    {
        mesh.Clear();
        // With no quads the mesh is still cleared, so the previous geometry disappears.
        if (_v.Count == 0) return;
        mesh.SetVertices(_v);
        mesh.SetUVs(0, _uv);
        mesh.SetColors(_c);
        mesh.SetTriangles(_i, 0, false);
        mesh.RecalculateBounds();
    }
}
