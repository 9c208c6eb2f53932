/*
 * Draws a UGUI graphic as one quad and passes every shape parameter to a shared material through
 * extra UV channels, so the shader does the chamfering, border and soft edge. Each property setter
 * marks the vertices dirty only when the value changes, which makes OnPopulateMesh rebuild the
 * quad. The material is loaded once and reused by every instance through defaultMaterial. The
 * canvas must carry the TexCoord1–3 channels, which UiScale.AddScaler enables.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>Vector UI shape drawn by the shared Frontline/UiShape material: chamfered corners, border and
    /// soft edge. UV0.z = gradient, UV1 = size + TL/BR chamfers, UV2 = TR/BL chamfers + border + softness,
    /// UV3 = border colour.</summary>
    public sealed class UiShape : MaskableGraphic
    {
        private static Material _shared;

        private float _chTL, _chTR, _chBR, _chBL, _border, _soft, _gradient;

        /// <summary>
        /// Comparing first means setting the same value every frame never triggers a mesh rebuild.
        /// </summary>
        public float ChamferTL { get => _chTL; set { if (_chTL != value) { _chTL = value; SetVerticesDirty(); } } }
        public float ChamferTR { get => _chTR; set { if (_chTR != value) { _chTR = value; SetVerticesDirty(); } } }
        public float ChamferBR { get => _chBR; set { if (_chBR != value) { _chBR = value; SetVerticesDirty(); } } }
        public float ChamferBL { get => _chBL; set { if (_chBL != value) { _chBL = value; SetVerticesDirty(); } } }
        public float BorderWidth { get => _border; set { if (_border != value) { _border = value; SetVerticesDirty(); } } }
        public Color BorderColor
        {
            get => _borderColor;
            set { if (_borderColor != value) { _borderColor = value; SetVerticesDirty(); } }
        }
        public float Softness { get => _soft; set { if (_soft != value) { _soft = value; SetVerticesDirty(); } } }
        public float Gradient { get => _gradient; set { if (_gradient != value) { _gradient = value; SetVerticesDirty(); } } }

        public static Material SharedMaterial
        {
            get
            {
                if (_shared == null)
                {
                    // Cached in a static field; if no asset is found, the material is built from
                    // the shader by name.
                    _shared = Resources.Load<Material>("UI/UiShape");
                    if (_shared == null) _shared = new Material(Shader.Find("Frontline/UiShape"));
                }
                return _shared;
            }
        }

        public override Material defaultMaterial => SharedMaterial;

        private Color _borderColor = new Color(0, 0, 0, 0);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();           // content rect
            // An empty or inverted rect yields an empty mesh.
            if (r.width <= 0f || r.height <= 0f) return;

            // The quad grows by the softness on each side: a 100 x 40 rect with softness 2 becomes
            // 104 x 44, while p still reports 100 x 40.
            float s = _soft;                          // soft margin so the soft edge isn't clipped
            var min = new Vector2(r.xMin - s, r.yMin - s);
            var max = new Vector2(r.xMax + s, r.yMax + s);
            var p = new Vector4(r.width, r.height, _chTL, _chBR);
            var q = new Vector4(_chTR, _chBL, _border, _soft);
            // Only RGB is converted for linear space; alpha stays as set.
            var bc = QualitySettings.activeColorSpace == ColorSpace.Linear ? _borderColor.linear : _borderColor;
            var bw = new Vector4(bc.r, bc.g, bc.b, _borderColor.a);  // border colour in the active colour space

            // UV0 spans 0–1 across the expanded quad in the order bottom-left, top-left,
            // top-right, bottom-right, which the two triangles below index.
            AddVertex(vh, new Vector2(min.x, min.y), 0f, 0f, p, q, bw);
            AddVertex(vh, new Vector2(min.x, max.y), 0f, 1f, p, q, bw);
            AddVertex(vh, new Vector2(max.x, max.y), 1f, 1f, p, q, bw);
            AddVertex(vh, new Vector2(max.x, min.y), 1f, 0f, p, q, bw);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        private void AddVertex(VertexHelper vh, Vector2 pos, float u, float v, Vector4 u1, Vector4 u2, Vector4 u3)
        {
            var vert = UIVertex.simpleVert;
            vert.position = pos;
            // The fill tint comes from the Graphic's color; the border colour travels separately
            // in UV3.
            vert.color = color;
            vert.uv0 = new Vector4(u, v, _gradient, 0f);
            vert.uv1 = u1;
            vert.uv2 = u2;
            vert.uv3 = u3;
            vh.AddVert(vert);
        }
    }
}
