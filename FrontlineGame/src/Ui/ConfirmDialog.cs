/*
 * Builds a modal confirmation window on demand and tears it down when it is answered. Show
 * destroys any earlier dialog, creates a high-order canvas (under MenuSystem when one exists) with
 * a modal blocker, and sizes a UiWindow to fit the wrapped message. The confirm callback and the
 * open flag live in static fields shared by Show, Confirm, Cancel and Close. Confirm and Cancel
 * both end in Close, and a ConfirmHost component on the root polls the keyboard so Enter acts like
 * the confirm button.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>Modal confirmation dialog. Click-catcher blocks the game; Enter confirms, Esc cancels.</summary>
    public static class ConfirmDialog
    {
        private static GameObject _root;
        private static Canvas _canvas;
        private static UiWindow _win;
        private static ModalRef _modal;
        private static Action _confirm;

        public static bool IsOpen { get; private set; }

        public static void Show(string title, string text, string confirmLabel, ButtonStyle style,
            Action onConfirm, bool cancel = true, IconAtlas.Icon icon = IconAtlas.Icon.Alert)
        {
            // Only one dialog exists at a time: a second Show removes the first at once and
            // overwrites its callback without running it.
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _confirm = onConfirm;
            _canvas = UiFactory.Canvas("ConfirmCanvas", 210, true);
            if (MenuSystem.Instance != null)
                _canvas.transform.SetParent(MenuSystem.Instance.transform, false);
            _root = _canvas.gameObject;
            _modal = UiFactory.Modal(_canvas.transform);

            // Measure the wrapped text first so the window fits it.
            var probe = UiFactory.Label(_modal.Root, text, 14f, UiTheme.Text);
            probe.textWrappingMode = TextWrappingModes.Normal;
            // Measured at the 412 px body width with a floor of 20, so a short one-line message
            // still gets 20 px.
            float textH = Mathf.Max(20f, probe.GetPreferredValues(text, 412f, 10000f).y);
            UnityEngine.Object.Destroy(probe.gameObject);

            // Text height plus fixed 68 + 20 + 40; with textH 54 the window is 440 x 182. The 20
            // and 40 match the gap above the buttons and their height below.
            var size = new Vector2(440f, 68f + textH + 20f + 40f);
            _win = UiWindow.Create(_canvas.transform, "ConfirmWindow", icon, title, size, Cancel, "Esc");
            var body = UiFactory.Label(_win.Body, text, 14f, UiTheme.Text);
            body.textWrappingMode = TextWrappingModes.Normal;
            UiFactory.Place(body.rectTransform, 0f, 0f, 412f, textH);
            // 262 + 150 = 412, so the confirm button ends flush with the text width; the cancel
            // button sits 158 px to its left, leaving an 8 px gap.
            float bx = 262f;
            float by = textH + 20f;   // buttons below the text
            var ok = UiFactory.TextButton(_win.Body, confirmLabel, style, Confirm);
            UiFactory.Place(ok.Background.rectTransform, bx, by, 150f, 40f);
            if (cancel)
            {
                var no = UiFactory.TextButton(_win.Body, "Отмена", ButtonStyle.Neutral, Cancel);
                UiFactory.Place(no.Background.rectTransform, bx - 158f, by, 150f, 40f);
            }
            _root.AddComponent<ConfirmHost>();
            _win.Show();
            IsOpen = true;
        }

        public static void Confirm()
        {
            // After the first close, a repeated Enter or double click does nothing.
            if (!IsOpen) return;
            // Copied first because Close clears _confirm; running it after Close lets the callback
            // see IsOpen false and open a new dialog.
            var a = _confirm;
            Close();
            a?.Invoke();
        }

        public static void Cancel()
        {
            if (!IsOpen) return;
            Close();
        }

        private static void Close()
        {
            IsOpen = false;
            _confirm = null;
            _win.Hide();
            UiAnim.Alpha(_modal.Group, 0f, 0.14f, Ease.OutCubic);
            // The 0.2 s delay lets the 0.14 s fade finish before the canvas goes away.
            if (_root != null) UnityEngine.Object.Destroy(_root, 0.2f);
        }

        private sealed class ConfirmHost : MonoBehaviour
        {
            private void Update()
            {
                var kb = Keyboard.current;
                if (!ConfirmDialog.IsOpen || kb == null) return;
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                    ConfirmDialog.Confirm();
            }
        }
    }
}
