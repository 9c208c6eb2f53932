/*
 * Builds a window from UiFactory parts, then shows and hides it by fading a CanvasGroup on the
 * root. The _open flag is the single source of truth: Show and Hide return early when it already
 * matches, and the deactivation at the end of a fade checks it again, so a quick Hide then Show
 * leaves the window visible. DockRight stores the right margin that SetDockInsets reads later, so
 * it must run before any SetDockInsets call.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>
    /// Framed window: a 40-pixel header (icon, title, close button with its hotkey in the tooltip)
    /// that drags the window, over a body inset 14 pixels on each side. Created hidden; Show and
    /// Hide fade it. Escape reaches onClose through the UiStack registrations of the owners.
    /// </summary>
    public sealed class UiWindow
    {
        private const float Header = 40f;
        private const float Pad = 14f;

        public RectTransform Root;
        public RectTransform Body;
        public TextMeshProUGUI Title;
        public Image TitleIcon;

        private CanvasGroup _group;
        private bool _open;
        private float _dockRight;

        /// <summary>
        /// Root is also compared with null because a destroyed Unity object compares equal to null.
        /// </summary>
        public bool IsOpen => _open && Root != null;

        public static UiWindow Create(Transform parent, string name, IconAtlas.Icon icon, string title, Vector2 size,
            Action onClose, string hint)
        {
            var w = new UiWindow();
            var center = new Vector2(0.5f, 0.5f);
            var face = UiFactory.Frame(parent, name, FrameStyle.Card, center, center, center, Vector2.zero, size);
            w.Root = UiFactory.Outer(face);
            // This group's alpha is what Show and Hide animate.
            w._group = w.Root.gameObject.AddComponent<CanvasGroup>();

            var head = UiFactory.NewShape(face.transform, "Header");
            head.rectTransform.anchorMin = new Vector2(0f, 1f);
            head.rectTransform.anchorMax = Vector2.one;
            head.rectTransform.pivot = new Vector2(0.5f, 1f);
            head.rectTransform.sizeDelta = new Vector2(0f, Header);
            // Fully transparent, but the header shape still receives the pointer for UiDrag.
            head.color = new Color(0f, 0f, 0f, 0f);
            head.gameObject.AddComponent<UiDrag>().Target = w.Root;
            // A 1-pixel rule on the header's bottom edge, inset by Pad on each side (width offset
            // -28).
            UiFactory.Panel(head.transform, "Rule", Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), Vector2.zero,
                new Vector2(-2f * Pad, 1f), UiTheme.LineSoft, false);

            w.TitleIcon = UiFactory.Icon(head.transform, icon, 18f, UiTheme.Accent);
            w.TitleIcon.rectTransform.anchorMin = w.TitleIcon.rectTransform.anchorMax = new Vector2(0f, 0.5f);
            w.TitleIcon.rectTransform.anchoredPosition = new Vector2(Pad + 9f, 0f);
            w.Title = UiFactory.Label(head.transform, title, 16f, UiTheme.Text, TextAlignmentOptions.MidlineLeft, true, false);
            w.Title.characterSpacing = 1f;
            w.Title.overflowMode = TextOverflowModes.Ellipsis;
            // The title starts past the icon at 42 px and stops 48 px from the right, which leaves
            // room for the 28-px close button placed 8 px in from the edge.
            w.Title.rectTransform.offsetMin = new Vector2(Pad + 28f, 0f);
            w.Title.rectTransform.offsetMax = new Vector2(-48f, 0f);
            var close = UiFactory.IconButton(head.transform, IconAtlas.Icon.Close, 28f, onClose, () => "Закрыть", hint);
            var crt = close.Background.rectTransform;
            crt.anchorMin = crt.anchorMax = crt.pivot = new Vector2(1f, 0.5f);
            crt.anchoredPosition = new Vector2(-8f, 0f);

            w.Body = UiFactory.Stretched(face.transform, "Body");
            w.Body.offsetMin = new Vector2(Pad, Pad);
            // The top offset is -(40 + 14) = -54, so the body begins below the header plus the
            // padding.
            w.Body.offsetMax = new Vector2(-Pad, -(Header + Pad));
            w.Root.gameObject.SetActive(false);
            return w;
        }

        public void Show()
        {
            // The guard keeps a repeated Show from replaying the sound and restarting the
            // animation.
            if (_open) return;
            _open = true;
            Root.gameObject.SetActive(true);
            // Moves the window last among its siblings so it draws over the other windows.
            Root.SetAsLastSibling();
            UiSound.Play(UiSfx.Open);
            _group.alpha = 0f;
            // The fade starts at alpha 0 and 97% scale, and both ease to their full values over
            // 0.15 s.
            Root.localScale = Vector3.one * 0.97f;
            UiAnim.Alpha(_group, 1f, 0.15f);
            UiAnim.Scale(Root, 1f, 0.15f);
        }

        public void Hide()
        {
            if (!_open) return;
            _open = false;
            UiSound.Play(UiSfx.Close);
            // The window stays drawn while it fades; a Show during the fade replaces the tween.
            UiAnim.Alpha(_group, 0f, 0.12f, Ease.OutCubic, () => { if (!_open && Root != null) Root.gameObject.SetActive(false); });
        }

        public void SetHeight(float height)
        {
            Root.sizeDelta = new Vector2(Root.sizeDelta.x, height);
        }

        /// <summary>Pins the window to the right screen edge at the given width, spanning top to bottom.</summary>
        public void DockRight(float width, float top, float right)
        {
            // Kept so that later SetDockInsets calls hold the same right margin.
            _dockRight = right;
            Root.anchorMin = new Vector2(1f, 0f);
            Root.anchorMax = Vector2.one;
            Root.pivot = Vector2.one;
            Root.sizeDelta = new Vector2(width, 0f);
            SetDockInsets(top, right);
        }

        /// <summary>Top and bottom margins of a docked window.</summary>
        public void SetDockInsets(float top, float bottom)
        {
            // With anchors x = 1, sizeDelta.x is the docked width. For example, width 300, right
            // 10, top 50 and bottom 20 give offsetMin (-310, 20) and offsetMax (-10, -50).
            float width = Root.sizeDelta.x;
            Root.offsetMin = new Vector2(-_dockRight - width, bottom);
            Root.offsetMax = new Vector2(-_dockRight, -top);
        }
    }
}
