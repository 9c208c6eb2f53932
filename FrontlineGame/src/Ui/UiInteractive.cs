/*
 * Retints a button's fill, border, label, icon and glow, and scales it, from pointer, selection,
 * forced-hover and interactable state. Each handler or state change updates flags and calls
 * Refresh, which picks target colors and scale and hands them to UiAnim. Update polls the Button's
 * interactable flag, so disabling the button from elsewhere still restyles it. UiHover only
 * forwards pointer enter and exit to a callback.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Frontline.Game.Ui {
  /// <summary>
  /// Presentation wiring for a factory button: pointer ⇒ fill/border/label/glow retinted ~120ms, 2%
  /// lift on hover, 97% on press. <see cref="ForceHover"/> lets other input drive the same pose.
  /// </summary>
  public sealed class UiInteractive : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
                                      IPointerUpHandler {
    public UiShape Fill;
    public Color Normal;
    public Color Hover;
    public Color Press;
    public Color SelectedFill;
    public Color BorderNormal;
    public Color BorderHover;
    public Color BorderSelected;
    public TextMeshProUGUI Label;
    public Color LabelNormal;
    public Color LabelHover;
    public Graphic Icon;
    public Color IconNormal;
    public Color IconHover;
    public UiShape Glow;
    public float GlowAlpha = 0.35f;
    public Button Button;
    public bool HasSelected;
    public bool ForceHover;
    public bool NoScale;

    private bool _lastInteractable = true;
    private bool _selected;
    private bool _hover;
    private bool _down;

    public bool Selected {
      get => _selected;
      set {
        if (_selected != value) {
          _selected = value;
          Refresh(false);
        }
      }
    }

    public void OnPointerEnter(PointerEventData e) {
      _hover = true;
      if (Button != null && Enabled) UiSound.Play(UiSfx.Hover);
      Refresh(false);
    }

    public void OnPointerExit(PointerEventData e) {
      _hover = false;
      _down = false;
      Refresh(false);
    }

    public void OnPointerDown(PointerEventData e) {
      _down = true;
      if (Button != null && Enabled) UiSound.Play(UiSfx.Click);
      Refresh(false);
    }

    public void OnPointerUp(PointerEventData e) {
      _down = false;
      Refresh(false);
    }

    /// <summary>
    /// With no Button, the control counts as always enabled.
    /// </summary>
    private bool Enabled => Button == null || Button.interactable;

    public void SetForceHover(bool v) {
      ForceHover = v;
      Refresh(true);
    }

    /// <summary>Drop hover immediately, e.g. before the control is destroyed or hidden with the pointer
    /// still inside, so it rests at its idle pose.</summary>
    public void SnapNow() {
      // Only the pointer hover is cleared. If ForceHover is set, it still holds the hover pose.
      _hover = false;
      Refresh(true);
    }

    // Update only watches for interactable changes: one cheap compare per frame, no coroutine.
    private void OnEnable() {
      _lastInteractable = Enabled;
      Refresh(true);
    }

    private void Update() {
      bool e = Enabled;
      if (e != _lastInteractable) {
        _lastInteractable = e;
        Refresh(false);
      }
    }

    private void Refresh(bool instant = false) {
      if (Fill == null) return;
      // Hover and press count only while enabled. Fill priority is selected (when HasSelected),
      // then pressed, then hover, then normal. The border has no pressed color.
      bool hover = (_hover || ForceHover) && Enabled;
      bool down = _down && Enabled;
      Color f = _selected && HasSelected ? SelectedFill : down ? Press : hover ? Hover : Normal;
      Color b = _selected && HasSelected ? BorderSelected : hover ? BorderHover : BorderNormal;
      // Instant colors still land on the runner's next update, where zero-duration tweens finish.
      // Only the scale is written at once.
      float dur = instant ? 0f : 0.12f;
      UiAnim.Tint(Fill, f, dur);
      Color bFrom = Fill.BorderColor;
      // The border is not a Graphic color, so it rides a Value tween keyed on Fill. That tween
      // sits on a different channel from Fill's tint and does not cancel it.
      UiAnim.Value(Fill, 0f, 1f, dur, k => { if (Fill != null) Fill.BorderColor = Color.LerpUnclamped(bFrom, b, k); });
      if (Label != null) UiAnim.Tint(Label, hover || (_selected && HasSelected) ? LabelHover : LabelNormal, dur);
      if (Icon != null) UiAnim.Tint(Icon, hover || (_selected && HasSelected) ? IconHover : IconNormal, dur);
      if (Glow != null) {
        Color gc = Glow.color;
        UiAnim.Tint(Glow, new Color(gc.r, gc.g, gc.b, (hover || (_selected && HasSelected)) ? GlowAlpha : 0f), dur);
      }

      RectTransform rt = (RectTransform)transform;
      // A press shrinks the button to 97% over 60ms and hover grows it to 102%. Returning to rest
      // eases in over 120ms.
      float to = NoScale ? 1f : (down ? 0.97f : (hover ? 1.02f : 1f));
      if (instant) rt.localScale = Vector3.one * to;
      else UiAnim.Scale(rt, to, down ? 0.06f : 0.12f, down || hover ? Ease.OutCubic : Ease.InCubic);
      CanvasGroup g = GetComponent<CanvasGroup>();
      // A CanvasGroup is added only while disabled. Once added it stays, and is set back to full
      // alpha when the button is enabled again.
      if (g == null && !Enabled) g = gameObject.AddComponent<CanvasGroup>();
      if (g != null) g.alpha = Enabled ? 1f : 0.4f;
    }
  }

  /// <summary>Reports pointer enter/exit through <see cref="Changed"/>; no tween.</summary>
  public sealed class UiHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public System.Action<bool> Changed;

    public void OnPointerEnter(PointerEventData e) { Changed?.Invoke(true); }
    public void OnPointerExit(PointerEventData e) { Changed?.Invoke(false); }
  }
}
