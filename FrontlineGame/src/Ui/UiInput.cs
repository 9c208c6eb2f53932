using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Frontline.Game.Ui {
  public static class UiInput {
    /// <summary>Null while a text field owns focus. Panes check for null instead of touching
    /// Keyboard.current, so no pane shortcut can steal the selected field's keystrokes. Never treat
    /// a null read as "released".</summary>
    public static Keyboard Kb => TextFocused ? null : Keyboard.current;

    /// <summary>A text field owns keyboard focus. Centralized here so new inputs inherit the guard.</summary>
    public static bool TextFocused {
      get {
        EventSystem es = EventSystem.current;
        // With no EventSystem or no selection, the answer is false, meaning keys reach the panes.
        if (es == null) return false;
        GameObject go = es.currentSelectedGameObject;
        if (go == null) return false;
        TMP_InputField tmp = go.GetComponent<TMP_InputField>();
        // Being selected is not enough; the field must be focused to count.
        if (tmp != null) return tmp.isFocused;
        InputField legacy = go.GetComponent<InputField>();
        return legacy != null && legacy.isFocused;
      }
    }
  }
}
