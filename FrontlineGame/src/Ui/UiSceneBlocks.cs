/*
 * Small controls whose Refresh compares a getter's current value with what was last shown and
 * animates only on change. ToggleRef slides a knob and retints its track. StepperRef updates a
 * readout and the enabled style of its two buttons, and SegmentedRef glides a highlight between
 * segments. Two MonoBehaviours recolor a field frame and a scrollbar handle from pointer and focus
 * state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Frontline.Game.Ui {
  public sealed class ToggleRef {
    public UiShape Track;
    public UiShape Knob;
    public System.Func<bool> Get;
    public System.Action<bool> Set;

    private bool _shown;
    private bool _init;

    /// <summary>
    /// Set must store the value that Get returns next, because Refresh rereads Get to choose the
    /// new pose.
    /// </summary>
    public void Flip() {
      UiSound.Play(UiSfx.Toggle);
      Set(!Get());
      Refresh(false);
    }

    public void Refresh(bool instant) {
      bool on = Get();
      // Nothing to do while the shown state already matches the value.
      if (_init && on == _shown) return;
      // The first Refresh is always instant, so the toggle does not animate into its starting
      // state.
      instant |= !_init;
      _init = true;
      _shown = on;
      float dur = instant ? 0f : 0.12f;
      UiAnim.Move(Knob.GetComponent<RectTransform>(), new Vector2(on ? 25f : 3f, 0f), dur);
      UiAnim.Tint(Track, on ? UiTheme.AccentDeep : UiTheme.Inset, dur);
      UiAnim.Tint(Knob, on ? UiTheme.Text : UiTheme.TextDim, dur);
      Color from = Track.BorderColor;
      Color to = on ? UiTheme.Accent : UiTheme.LineSoft;
      UiAnim.Value(Track, 0f, 1f, dur, k => { Track.BorderColor = Color.LerpUnclamped(from, to, k); });
      // CompleteAll finishes every running UiAnim tween, not only this toggle's. This makes the
      // zero-duration tweens apply before the call returns.
      if (instant) UiAnim.CompleteAll();
    }
  }

  /// <summary>{−} / {+} buttons around a readout; the readout pops by 8% when its text changes.</summary>
  public sealed class StepperRef {
    public RectTransform Root;
    public TextMeshProUGUI Value;
    public UiFactory.IconButtonRef Dec;
    public UiFactory.IconButtonRef Inc;
    public System.Func<string> Text;
    public System.Func<bool> CanDec;
    public System.Func<bool> CanInc;

    private string _last;

    public void Refresh(bool pop = false) {
      string t = Text();
      if (t != _last) {
        bool first = _last == null;
        _last = t;
        Value.text = t;
        // The first text is set without the 8% pop, and later changes pop only when the caller
        // asks for it.
        if (pop && !first) {
          Value.rectTransform.localScale = Vector3.one * 1.08f;
          UiAnim.Scale(Value.rectTransform, 1f, 0.12f);
        }
      }

      // A missing CanDec or CanInc delegate leaves that button enabled.
      Style(Dec, CanDec == null || CanDec());
      Style(Inc, CanInc == null || CanInc());
    }

    private static void Style(UiFactory.IconButtonRef b, bool enabled) {
      // Skips the writes when the interactable flag and the idle icon color already match.
      if (b.Button.interactable == enabled && b.Interactive.IconNormal == (enabled ? UiTheme.TextDim : UiTheme.TextMute)) return;
      b.Button.interactable = enabled;
      b.Interactive.IconNormal = enabled ? UiTheme.TextDim : UiTheme.TextMute;
      b.Interactive.IconHover = enabled ? UiTheme.Text : UiTheme.TextMute;
      b.IconImage.color = enabled ? UiTheme.TextDim : UiTheme.TextMute;
    }
  }

  /// <summary>Segmented control: the shared highlight glides over 150ms ease-out; the selected label brightens.</summary>
  public sealed class SegmentedRef {
    public RectTransform Root;
    public UiShape Highlight;
    public TextMeshProUGUI[] Labels;
    public System.Func<int> Get;
    public float SegWidth;

    private int _shown = -1;

    public void Refresh(bool instant) {
      // An out-of-range index from Get is clamped to the first or last label.
      int i = Mathf.Clamp(Get(), 0, Labels.Length - 1);
      if (i == _shown) return;
      bool first = _shown < 0;
      _shown = i;
      // The highlight sits 1 unit in and 1 down from its segment's left edge. With SegWidth 80,
      // index 2 lands at (161, -1).
      Vector2 to = new Vector2(1f + i * SegWidth, -1f);
      if (instant || first) Highlight.GetComponent<RectTransform>().anchoredPosition = to;
      else UiAnim.Move(Highlight.GetComponent<RectTransform>(), to, 0.15f, Ease.OutCubic);
      for (int k=0; k < Labels.Length; k++) {
        UiAnim.Tint(Labels[k], k == i ? UiTheme.Text : UiTheme.TextDim, instant || first ? 0f : 0.15f);
      }
    }
  }

  /// <summary>
  /// Field border: idle line-soft → hover line-bright → focus accent over 100ms.
  /// </summary>
  public sealed class UiInputFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    public TMP_InputField Field;
    public UiShape Frame;
    private bool _hover;
    /// <summary>
    /// A red of -1 is outside the normal 0–1 range, so the first Update normally sees a new target
    /// and retints.
    /// </summary>
    private Color _shown = new Color(-1, 0, 0, 0);

    public void OnPointerEnter(PointerEventData e) { _hover = true; }
    public void OnPointerExit(PointerEventData e) { _hover = false; }

    private void Update() {
      // Retint only when the target color changes.
      Color target = Field.isFocused ? UiTheme.Accent : (_hover ? UiTheme.LineBright : UiTheme.LineSoft);
      if (target == _shown) return;
      _shown = target;
      Color from = Frame.BorderColor;
      // Keyed on this component, so a new target replaces the running border tween, which starts
      // from the current border color.
      UiAnim.Value(this, 0f, 1f, 0.1f, k => { if (Frame != null) Frame.BorderColor = Color.LerpUnclamped(from, target, k); });
    }
  }

  /// <summary>Scrollbar thumb: resting line-bright → hover/drag accent over 100ms.</summary>
  public sealed class UiScrollbarFx : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
                                      IPointerUpHandler {
    public UiShape Handle;
    private bool _hover;
    private bool _down;

    public void OnPointerEnter(PointerEventData e) { _hover = true; Apply(); }
    public void OnPointerExit(PointerEventData e) { _hover = false; Apply(); }
    public void OnPointerDown(PointerEventData e) { _down = true; Apply(); }
    public void OnPointerUp(PointerEventData e) { _down = false; Apply(); }

    private void Apply() {
      // Every pointer event restarts the 100ms tint from the handle's current color.
      UiAnim.Tint(Handle, (_hover || _down) ? UiTheme.Accent : UiTheme.LineBright, 0.1f);
    }
  }
}
