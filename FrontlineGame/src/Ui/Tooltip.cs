using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Frontline.Game.Ui
{
    /// <summary>Cursor tooltip: show after <see cref="DelaySeconds"/> of hover, follow the pointer, clamp on-screen,
    /// hide on exit/disable. One shared box reused by every tooltipped widget.</summary>
    public sealed class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Shared by every tooltip; a change applies to all of them at once.
        /// </summary>
        public static float DelaySeconds = 0.4f;
        /// <summary>Screenshot/soak hook: used instead of the mouse position when x >= 0. Stays -1 in play.</summary>
        public static Vector2 OverrideCursor = new(-1f, -1f);

        /// <summary>
        /// Only one tooltip is visible at a time; entering another element takes the slot without
        /// hiding the box, and the new owner's Update repositions it.
        /// </summary>
        private static Tooltip _shown;          // owner of the visible slot
        private static RectTransform _box;
        private static TextMeshProUGUI _text;
        private static Canvas _canvas;
        private static CanvasGroup _group;

        private Func<string> _source;
        private string _hotkey;
        private float _enter = -1f;

        /// <summary>Add a tooltip to the object; the text is read each frame while shown.</summary>
        public static void Attach(GameObject go, Func<string> text, string hotkey = null)
        {
            var t = go.AddComponent<Tooltip>();
            t._source = text;
            t._hotkey = hotkey;
        }

        public void OnPointerEnter(PointerEventData e) { _enter = Time.unscaledTime; _shown = this; }
        public void OnPointerExit(PointerEventData e)
        {
            _enter = -1f;
            // Only the owner may hide the box, so an exit from a stale element cannot close
            // another element's tooltip.
            if (_shown == this) Hide();
        }

        /// <summary>Shot/soak hook: show immediately while this element is hovered (no 0.4 s wait).</summary>
        public void ForceShow()
        {
            // Backdating by 10 s makes the delay check pass on the next Update.
            _enter = Time.unscaledTime - 10f;
            _shown = this;
        }

        private void OnDisable()
        {
            if (_shown == this) Hide();
        }

        private static void Hide() { if (_box != null) _box.gameObject.SetActive(false); _shown = null; }

        private void Update()
        {
            // Runs only for the current owner, and only after the hover delay has elapsed.
            if (_shown != this || _enter < 0f || Time.unscaledTime - _enter < DelaySeconds) return;
            Build();
            string msg = _source();
            if (!string.IsNullOrEmpty(_hotkey)) msg += "\n<color=#94A3B8>[" + _hotkey + "]</color>";
            _text.text = msg;

            // Size to the text, then place at cursor (pivot top-left) clamped to the canvas.
            var pref = _text.GetPreferredValues(msg, 360f, 0f);
            // Width is capped at 380 (360 wrap + padding); padding is 28 horizontally and 16
            // vertically.
            var size = new Vector2(Mathf.Min(380f, pref.x + 28f), pref.y + 16f);
            _box.sizeDelta = size;

            var m = OverrideCursor.x >= 0f ? OverrideCursor : Mouse.current.position.ReadValue();
            float f = _canvas.scaleFactor;          // canvas-space tooltip box vs screen-space cursor
            // Dividing by the scale factor converts pixels to canvas units; at factor 2 a cursor
            // at 800 maps to 400, plus the offset.
            var p = m / f + new Vector2(16f, -20f);  // pivot (0,1): below-right of the cursor
            var screen = new Vector2(Screen.width, Screen.height) / f;
            p.x = Mathf.Min(p.x, screen.x - size.x - 4f);
            // With the top-left pivot, the top edge must be at least the box height above the
            // bottom, or the box would run off-screen.
            p.y = Mathf.Max(p.y, size.y + 4f);       // pivot (0,1): y is the box top edge
            if (!_box.gameObject.activeSelf)
            {
                _box.gameObject.SetActive(true);
                // The fade starts only when the box becomes visible, not on each reposition.
                _group.alpha = 0f;
                UiAnim.Alpha(_group, 1f, 0.12f, Ease.OutCubic);
            }
            _box.anchoredPosition = p;
        }

        private static void Build()
        {
            if (_box != null) return;
            _canvas = UiFactory.Canvas("TooltipCanvas", 500, true);
            var shape = UiFactory.Frame(_canvas.transform, "Tooltip", FrameStyle.Tooltip,
                Vector2.zero, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(200f, 60f));
            _box = UiFactory.FrameRoot(shape);
            _group = _box.gameObject.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            _group.interactable = false;
            _text = UiFactory.Label(shape.transform, "", 14f, UiTheme.Text);
            _text.textWrappingMode = TextWrappingModes.Normal;
            _text.rectTransform.offsetMin = new Vector2(14f, 8f);
            _text.rectTransform.offsetMax = new Vector2(-8f, -8f);
            _text.richText = true;
            // The shared box outlives scene loads; Build runs once because of the _box guard.
            UnityEngine.Object.DontDestroyOnLoad(_canvas.gameObject);
        }
    }
}
