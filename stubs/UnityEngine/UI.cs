// Stand-in for Unity's UGUI: graphics, selectables and layout components. They hold what is set on them; no drawing,
// and the one layout pass is the vertical group's.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Builds a UI mesh: vertices and triangles.</summary>
    public class VertexHelper
    {
        readonly List<UIVertex> _verts = new List<UIVertex>();
        readonly List<int> _indices = new List<int>();

        internal List<int> indices => _indices;

        public int currentVertCount => _verts.Count;
        public int currentIndexCount => _indices.Count;

        public void Clear()
        {
            _verts.Clear();
            _indices.Clear();
        }

        public void AddVert(UIVertex v) => _verts.Add(v);

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            var v = UIVertex.simpleVert;
            v.position = position;
            v.color = color;
            v.uv0 = uv0;
            _verts.Add(v);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = _verts[i];

        public void SetUIVertex(UIVertex vertex, int i) => _verts[i] = vertex;
    }

    /// <summary>
    /// A UI element with a colour and a rect. Marking it dirty queues a mesh rebuild, which runs
    /// OnPopulateMesh and the mesh effects after LateUpdate or on Canvas.ForceUpdateCanvases.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        static readonly List<Graphic> _dirty = new List<Graphic>();
        Color _color = new Color(1f, 1f, 1f, 1f);
        Material _material;

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value) return;
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => gameObject.GetComponentInParent<Canvas>();
        /// <summary>
        /// Null here, so material stays null until one is set, whereas Unity's graphics fall back
        /// to the default UI material.
        /// </summary>
        public virtual Material defaultMaterial => null;

        public virtual Material material
        {
            get => _material != null ? _material : defaultMaterial;
            set
            {
                _material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Null here, where Unity's Graphic gives a white texture by default.
        /// </summary>
        public virtual Texture mainTexture => null;

        /// <summary>The vertices built by the last rebuild.</summary>
        internal VertexHelper mesh { get; private set; }

        public virtual void SetVerticesDirty()
        {
            if (!_dirty.Contains(this)) _dirty.Add(this);
        }

        /// <summary>
        /// Does nothing in this stub, so setting material or RawImage.texture queues no rebuild.
        /// Unity registers a material rebuild with the canvas.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Returns the rect unrounded, whereas Unity snaps it to whole pixels when the canvas is
        /// pixel perfect.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        protected virtual void OnEnable() => SetAllDirty();

        protected virtual void OnDisable() => _dirty.Remove(this);

        /// <summary>A quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            Color32 c = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var effect in GetComponents<BaseMeshEffect>())
                if (effect.isActiveAndEnabled) effect.ModifyMesh(vh);
            mesh = vh;
        }

        internal static void RebuildDirty()
        {
            var dirty = _dirty.ToArray();
            _dirty.Clear();
            foreach (var g in dirty)
            {
                if (!g.IsActive()) continue;
                try { g.Rebuild(); }
                catch (Exception e) { PlayerLoop.LogException(e); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    /// <summary>
    /// Adds no mesh of its own: sprite, type, fillAmount and preserveAspect leave the base quad
    /// untouched and mainTexture stays null. Unity's Image builds sliced, tiled or filled geometry
    /// from the sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        Sprite _sprite;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                if (_sprite == value) return;
                _sprite = value;
                SetAllDirty();
            }
        }

        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        Texture _texture;

        public Texture texture
        {
            get => _texture;
            set
            {
                if (_texture == value) return;
                _texture = value;
                SetMaterialDirty();
            }
        }

        public override Texture mainTexture => _texture;
        /// <summary>
        /// Stored only, and the mesh keeps UVs of 0 to 1, where Unity's RawImage maps its quad
        /// through uvRect.
        /// </summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Legacy text: it keeps its settings; the glyph mesh is not built.</summary>
    public class Text : MaskableGraphic
    {
        string _text = "";

        public virtual string text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                SetVerticesDirty();
            }
        }

        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;

        public float preferredWidth => TextMetrics.Measure(_text, fontSize, 0f, false, supportRichText, 0f).x;
        /// <summary>
        /// lineSpacing, fontStyle and verticalOverflow play no part in these estimates, unlike the
        /// font-based sizes of Unity's Text.
        /// </summary>
        public float preferredHeight => TextMetrics.Measure(_text, fontSize, rectTransform.rect.width, horizontalOverflow == HorizontalWrapMode.Wrap, supportRichText, 0f).y;

        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    /// <summary>A copy of the mesh behind the graphic, offset and tinted.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;

        public override void ModifyMesh(VertexHelper vh) => AddCopy(vh, effectDistance.x, effectDistance.y, vh.currentVertCount);

        /// <summary>Appends a shifted, tinted copy of the first <paramref name="count"/> vertices and their triangles.</summary>
        protected void AddCopy(VertexHelper vh, float dx, float dy, int count)
        {
            int start = vh.currentVertCount;
            var triangles = vh.indices.ToArray();
            var v = new UIVertex();
            for (int i = 0; i < count; i++)
            {
                vh.PopulateUIVertex(ref v, i);
                v.position = new Vector3(v.position.x + dx, v.position.y + dy, v.position.z);
                Color32 c = effectColor;
                if (useGraphicAlpha) c.a = (byte)(c.a * v.color.a / 255);
                v.color = c;
                vh.AddVert(v);
            }
            for (int i = 0; i + 2 < triangles.Length; i += 3)
                if (triangles[i] < count && triangles[i + 1] < count && triangles[i + 2] < count)
                    vh.AddTriangle(start + triangles[i], start + triangles[i + 1], start + triangles[i + 2]);
        }
    }

    /// <summary>Four shadow copies, one at each diagonal.</summary>
    public class Outline : Shadow
    {
        public override void ModifyMesh(VertexHelper vh)
        {
            int n = vh.currentVertCount;
            float x = effectDistance.x, y = effectDistance.y;
            AddCopy(vh, x, y, n);
            AddCopy(vh, x, -y, n);
            AddCopy(vh, -x, y, n);
            AddCopy(vh, -x, -y, n);
        }
    }

    /// <summary>Something the pointer can press and the event system can select.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        /// <summary>
        /// Stored only: nothing here tints or swaps targetGraphic as pointer and selection states
        /// change, which Unity's transitions do.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        /// <summary>Whether the pointer is over it or holds it down, and whether it is the selected object.</summary>
        protected bool isPointerInside { get; private set; }
        protected bool isPointerDown { get; private set; }
        protected bool hasSelection { get; private set; }

        /// <summary>Interactable itself and under no CanvasGroup that forbids it.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.gameObject.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        internal virtual void OnSelected() => hasSelection = true;
        internal virtual void OnDeselected() => hasSelection = false;

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false;
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent
        {
            readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action call) => _listeners.Add(call);
            public void RemoveListener(Action call) => _listeners.Remove(call);
            public void RemoveAllListeners() => _listeners.Clear();

            public void Invoke()
            {
                foreach (var call in _listeners.ToArray()) call();
            }
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>The legacy text field; only whether it has focus is read.</summary>
    public class InputField : Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused => hasSelection && IsInteractable();
    }

    /// <summary>
    /// Holds its settings only and handles no drag or scroll events, so content never moves, unlike
    /// Unity's ScrollRect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }

    /// <summary>Clips its children to its rect; the event system hit-tests only inside it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    /// <summary>
    /// Stacks its active children top down, spacing apart, after the frame's updates: as wide as the group when it
    /// controls and expands width, as tall as their LayoutElement (or text) asks when it controls height; a
    /// ContentSizeFitter on it takes the stack's height.
    /// </summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        /// <summary>
        /// Runs in LateUpdate rather than in a canvas rebuild as in Unity. childAlignment,
        /// childForceExpandHeight and flexible or minimum sizes are not applied, so children always
        /// stack from the top left.
        /// </summary>
        void LateUpdate()
        {
            var rt = (RectTransform)transform;
            float y = 0f, width = rt.rect.width;
            for (int i = 0; i < transform.childCount; i++)
            {
                if (!(transform.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                var element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                float h = child.rect.height;
                child.anchorMin = child.anchorMax = new Vector2(0f, 1f);
                if (childControlWidth && childForceExpandWidth) child.sizeDelta = new Vector2(width, h);
                var text = child.GetComponent<TMPro.TMP_Text>();
                if (childControlHeight && element != null && element.preferredHeight >= 0f) h = element.preferredHeight;
                else if (childControlHeight && text != null) h = text.preferredHeight;
                child.sizeDelta = new Vector2(child.sizeDelta.x, h);
                child.anchoredPosition = new Vector2(child.sizeDelta.x * child.pivot.x, -y - h * (1f - child.pivot.y));
                y += h + spacing;
            }
            var fitter = GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                rt.sizeDelta = new Vector2(rt.sizeDelta.x, Math.Max(0f, y - spacing));
        }
    }

    /// <summary>
    /// Does nothing itself: only a VerticalLayoutGroup on the same object reads verticalFit, and
    /// horizontalFit is never read. Unity's fitter sizes its own rect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    /// <summary>Gives a root canvas its scale factor from the screen size.</summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        internal float ComputeScale()
        {
            // ConstantPhysicalSize returns scaleFactor just like ConstantPixelSize, whereas Unity
            // works it out from the screen's dpi.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Math.Min(w, h);
                case ScreenMatchMode.Shrink: return Math.Max(w, h);
                default:
                    double log = (1 - matchWidthOrHeight) * Math.Log(w, 2) + matchWidthOrHeight * Math.Log(h, 2);
                    return (float)Math.Pow(2, log);
            }
        }
    }

    /// <summary>Text size estimates from length and font size: an average glyph of 0.55 em, lines of 1.2 em, greedy word wrap.</summary>
    internal static class TextMetrics
    {
        const float Advance = 0.55f, Line = 1.2f;

        internal static string Plain(string text, bool rich)
        {
            if (!rich || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int close = text[i] == '<' ? text.IndexOf('>', i) : -1;
                if (close > i) { i = close; continue; }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        /// <summary>Preferred width (the longest line) and height; a width of 0 or less means no wrapping.</summary>
        internal static Vector2 Measure(string text, float fontSize, float width, bool wrap, bool rich, float extraPerChar)
        {
            text = Plain(text ?? "", rich);
            float glyph = fontSize * Advance + extraPerChar;
            float widest = 0f;
            int lines = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                if (!wrap || width <= 0f)
                {
                    widest = Math.Max(widest, paragraph.Length * glyph);
                    lines++;
                    continue;
                }
                float lineW = 0f;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    float w = word.Length * glyph;
                    float withSpace = lineW > 0f ? lineW + glyph + w : w;
                    if (lineW > 0f && withSpace > width)
                    {
                        widest = Math.Max(widest, lineW);
                        lines++;
                        lineW = w;
                    }
                    else lineW = withSpace;
                }
                widest = Math.Max(widest, lineW);
            }
            return new Vector2(widest, lines * fontSize * Line);
        }
    }
}
