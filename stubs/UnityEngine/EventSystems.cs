// Stand-in for Unity: the event system that hit-tests the UI under the pointer and sends pointer events to handlers.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    /// <summary>The base of the UI components: a script like any other.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The system passed in is dropped; Unity keeps it, and its selectedObject reads and sets
        /// that system's selection, while here selectedObject only reads the selection of
        /// EventSystem.current.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }

        public GameObject selectedObject => EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public int clickCount { get; set; }
        public float clickTime { get; set; }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public GameObject pointerClick { get; set; }
        public bool eligibleForClick { get; set; }
    }

    /// <summary>
    /// Sends the mouse's pointer events each frame: enter and exit along the hovered object's
    /// parents, down, up and click to the nearest handler at or above the object under the
    /// pointer, and drag to the handler the press found. Selection follows the pressed Selectable.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        const float DoubleClickTime = 0.3f;
        const float DragThreshold = 10f;

        static readonly List<EventSystem> _systems = new List<EventSystem>();

        /// <summary>
        /// This gives the most recently enabled system; Unity's current is the first enabled one
        /// still on its list, and Unity also lets it be set.
        /// </summary>
        public static EventSystem current => _systems.Count > 0 ? _systems[_systems.Count - 1] : null;

        readonly PointerEventData _pointer;
        readonly PointerEventData[] _buttons = new PointerEventData[3];
        GameObject _hit;
        Vector2 _lastPosition;

        /// <summary>When set by the host, the pointer is over this object whatever the hit test says.</summary>
        internal static GameObject forcedTarget;

        public EventSystem()
        {
            _pointer = new PointerEventData(this);
            for (int i = 0; i < 3; i++) _buttons[i] = new PointerEventData(this) { button = (PointerEventData.InputButton)i };
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var old = currentSelectedGameObject;
            // The selection changes before the old object is told, and only Selectable components
            // hear of it; in Unity, deselect handlers run while the old object is still selected,
            // and any ISelectHandler or IDeselectHandler component is called.
            currentSelectedGameObject = selected;
            if (old != null) foreach (var s in old.GetComponents<Selectable>()) s.OnDeselected();
            if (selected != null) foreach (var s in selected.GetComponents<Selectable>()) s.OnSelected();
        }

        /// <summary>Whether the pointer was over a UI object that takes raycasts when the frame's input was processed.</summary>
        public bool IsPointerOverGameObject() => _hit != null;

        /// <summary>
        /// The pointer id is ignored, and only the UI hit test or forcedTarget counts; Unity
        /// answers for the given pointer and also counts objects found by physics raycasters.
        /// </summary>
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

        void OnEnable()
        {
            _systems.Remove(this);
            _systems.Add(this);
        }

        void OnDisable() => _systems.Remove(this);

        internal static void ProcessFrame()
        {
            // Unity drives this through an input module on the event system and does nothing
            // without one; this stub reads the mouse itself.
            var es = current;
            if (es != null && es.isActiveAndEnabled) es.Process();
        }

        void Process()
        {
            if (currentSelectedGameObject == null) currentSelectedGameObject = null; // a destroyed selection is let go
            var mouse = Mouse.current;
            Vector2 pos = mouse.position.ReadValue();
            Vector2 delta = new Vector2(pos.x - _lastPosition.x, pos.y - _lastPosition.y);
            _lastPosition = pos;
            if (forcedTarget != null && !forcedTarget.activeInHierarchy) forcedTarget = null;
            _hit = forcedTarget != null ? forcedTarget : RaycastUI(pos);

            _pointer.position = pos;
            _pointer.delta = delta;
            Hover(_hit);

            var controls = new[] { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            for (int b = 0; b < 3; b++)
            {
                var e = _buttons[b];
                e.position = pos;
                e.delta = delta;
                e.pointerEnter = _hit;
                if (controls[b].wasPressedThisFrame) Press(e, b == 0);
                // Unity also sends initialize-potential-drag, begin-drag, end-drag and drop events
                // around dragging; this stub sends only OnDrag.
                if (e.pointerDrag != null && controls[b].isPressed && (delta.x != 0f || delta.y != 0f))
                {
                    float dx = pos.x - e.pressPosition.x, dy = pos.y - e.pressPosition.y;
                    if (!e.dragging && (dx * dx + dy * dy >= DragThreshold * DragThreshold || forcedTarget != null))
                    {
                        e.dragging = true;
                        // Dragging away from what was pressed releases it without a click.
                        if (e.pointerPress != null && e.pointerPress != e.pointerDrag)
                        {
                            SendTo<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e));
                            e.eligibleForClick = false;
                            e.pointerPress = null;
                        }
                    }
                    if (e.dragging) Send<IDragHandler>(e.pointerDrag, h => h.OnDrag(e));
                }
                if (controls[b].wasReleasedThisFrame) Release(e);
            }
        }

        void Hover(GameObject target)
        {
            var old = _pointer.pointerEnter;
            if (ReferenceEquals(old, target)) return;
            var keep = new HashSet<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent) keep.Add(t.gameObject);
            for (var t = old != null ? old.transform : null; t != null && !keep.Contains(t.gameObject); t = t.parent)
                SendTo<IPointerExitHandler>(t.gameObject, h => h.OnPointerExit(_pointer));
            var had = new HashSet<GameObject>();
            for (var t = old != null ? old.transform : null; t != null; t = t.parent) had.Add(t.gameObject);
            _pointer.pointerEnter = target;
            var enter = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null && !had.Contains(t.gameObject); t = t.parent) enter.Add(t.gameObject);
            // Enter goes from the outermost newly hovered ancestor down to the target here; Unity
            // sends it from the target upward.
            for (int i = enter.Count - 1; i >= 0; i--) SendTo<IPointerEnterHandler>(enter[i], h => h.OnPointerEnter(_pointer));
        }

        void Press(PointerEventData e, bool left)
        {
            e.pressPosition = e.position;
            e.dragging = false;
            var hit = _hit;
            var selectable = hit != null ? hit.GetComponentInParent<Selectable>() : null;
            if (left) SetSelectedGameObject(selectable != null && selectable.IsInteractable() ? selectable.gameObject : null);
            var click = Handler<IPointerClickHandler>(hit);
            var pressed = Send<IPointerDownHandler>(hit, h => h.OnPointerDown(e)) ?? click;
            float now = Time.unscaledTime;
            if (pressed != null && pressed == e.pointerPress && now - e.clickTime < DoubleClickTime) e.clickCount++;
            else e.clickCount = 1;
            e.clickTime = now;
            e.pointerPress = pressed;
            e.pointerClick = click;
            e.eligibleForClick = true;
            e.pointerDrag = Handler<IDragHandler>(hit);
        }

        void Release(PointerEventData e)
        {
            var pressed = e.pointerPress;
            if (pressed != null) SendTo<IPointerUpHandler>(pressed, h => h.OnPointerUp(e));
            var clickHandler = Handler<IPointerClickHandler>(_hit);
            if (e.pointerClick != null && e.pointerClick == clickHandler && e.eligibleForClick)
                SendTo<IPointerClickHandler>(e.pointerClick, h => h.OnPointerClick(e));
            e.eligibleForClick = false;
            e.pointerClick = null;
            e.pointerDrag = null;
            e.dragging = false;
        }

        /// <summary>The nearest object at or above <paramref name="go"/> with an enabled handler of the kind.</summary>
        static GameObject Handler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                foreach (var c in t.gameObject.GetComponents<T>())
                    if (!(c is Behaviour b) || b.isActiveAndEnabled) return t.gameObject;
            return null;
        }

        static GameObject Send<T>(GameObject go, System.Action<T> call) where T : class, IEventSystemHandler
        {
            var target = Handler<T>(go);
            if (target != null) SendTo(target, call);
            return target;
        }

        static void SendTo<T>(GameObject go, System.Action<T> call) where T : class, IEventSystemHandler
        {
            if (go == null) return;
            foreach (var h in go.GetComponents<T>())
            {
                if (h is Behaviour b && !b.isActiveAndEnabled) continue;
                try { call(h); }
                catch (System.Exception ex) { PlayerLoop.LogException(ex); }
            }
        }

        /// <summary>
        /// The topmost UI object that takes raycasts at a screen point: root canvases by sorting
        /// order, then later in the hierarchy above earlier; rects clipped by RectMask2D parents,
        /// graphics under a CanvasGroup that blocks no raycasts skipped.
        /// </summary>
        internal static GameObject RaycastUI(Vector2 screen)
        {
            var roots = new List<Canvas>();
            foreach (var go in PlayerLoop.GameObjects())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                var c = go.GetComponent<Canvas>();
                // Every active root canvas is tested here; in Unity a canvas's graphics take
                // pointer events only through a GraphicRaycaster on it.
                if (c != null && c.isActiveAndEnabled && c.isRootCanvas) roots.Add(c);
            }
            roots.Sort((a, b) => b.sortingOrder.CompareTo(a.sortingOrder));
            foreach (var canvas in roots)
            {
                GameObject top = null;
                Walk(canvas.transform, screen, true, ref top);
                if (top != null) return top;
            }
            return null;
        }

        static void Walk(Transform t, Vector2 p, bool blocks, ref GameObject top)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled) blocks = group.ignoreParentGroups ? group.blocksRaycasts : blocks && group.blocksRaycasts;
            var rt = t as RectTransform;
            var mask = go.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled && rt != null && !rt.ScreenRect().Contains(p)) return;
            if (blocks && rt != null)
            {
                var g = go.GetComponent<Graphic>();
                if (g != null && g.raycastTarget && g.isActiveAndEnabled && rt.ScreenRect().Contains(p)) top = go;
            }
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), p, blocks, ref top);
        }
    }
}
