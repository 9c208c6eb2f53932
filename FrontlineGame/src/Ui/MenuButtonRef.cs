/*
 * Drives the hover, press and enabled looks of a menu button. MenuButtonRef holds the button's
 * parts and its enabled flag, and MenuButtonFx turns pointer events into UiAnim tweens and UiSound
 * cues on those parts. The shared Enabled flag blocks hover, press scaling and sounds while it is
 * off. ModalRef only pairs a modal root with its canvas group.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Frontline.Game.Ui {
  public sealed class MenuButtonRef {
    public RectTransform Root;
    public RectTransform Content;
    public TextMeshProUGUI Label;
    public TextMeshProUGUI Sub;
    public Image Icon;
    public RawImage GradientRaw;
    public UiShape Bar;
    public Button Button;
    public MenuButtonFx Fx;
    public bool Enabled = true;

    /// <summary>
    /// Recolors the label and icon directly. Turning the button off also drops hover, so the accent
    /// bar, gradient and content slide return to rest.
    /// </summary>
    public void SetEnabled(bool on) {
      Enabled = on;
      Button.interactable = on;
      Label.color = on ? UiTheme.TextDim : UiTheme.TextMute;
      Icon.color = on ? UiTheme.TextDim : UiTheme.TextMute;
      if (!on) Fx.SetHover(false);
    }
  }

  /// <summary>Pointer ⇒ gradient + accent bar + content slide tween (scale 0.98 on press).</summary>
  public sealed class MenuButtonFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
                                     IPointerUpHandler {
    public MenuButtonRef R;
    private bool _hover;
    private bool _down;

    public void OnPointerEnter(PointerEventData e) {
      if (R.Enabled) UiSound.Play(UiSfx.Hover);
      SetHover(true);
    }
    public void OnPointerExit(PointerEventData e) { _down = false; SetHover(false); }

    public void OnPointerDown(PointerEventData e) {
      if (!R.Enabled) return;
      _down = true;
      UiSound.Play(UiSfx.Click);
      UiAnim.Scale(R.Root, 0.98f, 0.06f);
    }

    public void OnPointerUp(PointerEventData e) {
      _down = false;
      // This runs even while disabled. OutBack passes 1 on the way, reaching about 1.09 at the
      // midpoint, before settling.
      UiAnim.Scale(R.Root, 1f, 0.12f, Ease.OutBack);
    }

    public void SetHover(bool hover) {
      if (hover && !R.Enabled) return;
      // Repeating the current state returns early, so the 150ms tweens are not restarted on every
      // event.
      if (_hover == hover) return;
      _hover = hover;
      // Bar + gradient + content slide + text/icon retints over 150ms ease-out
      UiAnim.Value(R.Bar, R.Bar.rectTransform.sizeDelta.x, hover ? 3f : 0f, 0.15f,
        v => R.Bar.rectTransform.sizeDelta = new Vector2(v, R.Bar.rectTransform.sizeDelta.y));
      UiAnim.Tint(R.GradientRaw, new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, hover ? 0.12f : 0f), 0.15f);
      UiAnim.Move(R.Content, new Vector2(hover ? 8f : 0f, 0f), 0.15f);
      UiAnim.Tint(R.Label, hover ? UiTheme.Text : UiTheme.TextDim, 0.15f);
      UiAnim.Tint(R.Icon, hover ? UiTheme.Text : UiTheme.TextDim, 0.15f);
    }
  }

  /// <summary>Modal root and its canvas group.</summary>
  public sealed class ModalRef {
    public RectTransform Root;
    public CanvasGroup Group;
  }
}
