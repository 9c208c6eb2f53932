// Stand-in for Unity: the transform hierarchy, and the RectTransform that lays UI out against its parent's rect.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = new Vector3(0f, 0f, 0f);
        public Quaternion localRotation { get; set; } = new Quaternion(0f, 0f, 0f, 1f);
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);

        internal Transform() { }

        internal void CopyFrom(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            _parent = old._parent;
            if (_parent != null) _parent.children[_parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c._parent = this;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => _parent != null ? _parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent.children;
            list.Remove(this);
            list.Insert(System.Math.Clamp(index, 0, list.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>
        /// Walks a copy of the child list, so children reparented during a loop are still visited.
        /// Unity's enumerator reads the live children by index.
        /// </summary>
        public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>Moves this transform under another; with worldPositionStays the world placement is kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            for (var p = parent; p != null; p = p._parent)
                if (p == this) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool was = gameObject.activeInHierarchy;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (was != gameObject.activeInHierarchy) PlayerLoop.ActivationChanged(gameObject, !was);
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : Mul(_parent.rotation, localRotation);
            set => localRotation = _parent == null ? value : Mul(Inverse(_parent.rotation), value);
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation, so it matches Unity's lossyScale
        /// only where rotated parents are scaled uniformly.
        /// </summary>
        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (_parent == null) return s;
                var p = _parent.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }

        public Vector3 right => Rotate(rotation, new Vector3(1f, 0f, 0f));
        public Vector3 up => Rotate(rotation, new Vector3(0f, 1f, 0f));
        public Vector3 forward => Rotate(rotation, new Vector3(0f, 0f, 1f));

        /// <summary>
        /// Applies the hierarchy's combined scale before the world rotation. This agrees with Unity
        /// only when no rotated transform sits under a non-uniformly scaled parent.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var r = Rotate(rotation, new Vector3(p.x * s.x, p.y * s.y, p.z * s.z));
            var o = position;
            return new Vector3(o.x + r.x, o.y + r.y, o.z + r.z);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var o = position;
            var r = Rotate(Inverse(rotation), new Vector3(p.x - o.x, p.y - o.y, p.z - o.z));
            var s = lossyScale;
            return new Vector3(Div(r.x, s.x), Div(r.y, s.y), Div(r.z, s.z));
        }

        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        static Quaternion Mul(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        static Vector3 Rotate(Quaternion q, Vector3 v)
        {
            var r = Mul(Mul(q, new Quaternion(v.x, v.y, v.z, 0f)), Inverse(q));
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; } = new Vector2(0f, 0f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var o = offsetMin;
                float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var o = offsetMax;
                float dx = value.x - o.x, dy = value.y - o.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>A root canvas covers the screen in its own units; other rects stretch over their anchors in the parent's rect.</summary>
        Vector2 Size
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas)
                {
                    float k = canvas.scaleFactor;
                    return new Vector2(Screen.width / k, Screen.height / k);
                }
                if (_parent is RectTransform p)
                {
                    var ps = p.Size;
                    return new Vector2((anchorMax.x - anchorMin.x) * ps.x + sizeDelta.x, (anchorMax.y - anchorMin.y) * ps.y + sizeDelta.y);
                }
                return sizeDelta;
            }
        }

        public Rect rect
        {
            get
            {
                var s = Size;
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }

        /// <summary>The rect in screen pixels (origin bottom left), through the anchors, pivots and scales of its parents.</summary>
        internal Rect ScreenRect()
        {
            var (px, py, k) = PivotOnScreen();
            var r = rect;
            return new Rect(px + r.x * k.x, py + r.y * k.y, r.width * k.x, r.height * k.y);
        }

        (float x, float y, Vector2 scale) PivotOnScreen()
        {
            var canvas = gameObject.GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas || !(_parent is RectTransform p))
            {
                float k = canvas != null ? canvas.scaleFactor : 1f;
                return (Screen.width * pivot.x, Screen.height * pivot.y, new Vector2(k * localScale.x, k * localScale.y));
            }
            var (ppx, ppy, pk) = p.PivotOnScreen();
            var pr = p.rect;
            float ax = pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
            float ay = pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
            return (ppx + ax * pk.x, ppy + ay * pk.y, new Vector2(pk.x * localScale.x, pk.y * localScale.y));
        }
    }
}
