/*
 * Builds a top-left screen-space overlay with one outlined text line pair and toggles it with F12.
 * Every frame it smooths the frame rate and shows it with the camera's view height, the brush's
 * selected country and a key hint; the text is refreshed even while hidden.
 */
using Frontline.Game.Ui;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Frontline.Game;

public sealed class DebugHud : MonoBehaviour
{
    public CameraController cameraController;
    public CaptureBrush brush;

    private UnityEngine.UI.Text _text;
    private float _fps;
    private bool _visible;

    private void Start()
    {
        var go = new GameObject("HudCanvas");
        go.transform.SetParent(transform, false);
        var canvas = go.AddComponent<Canvas>();
        UiScale.AddScaler(go);
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 20 draws above overlay canvases with a lower order.
        canvas.sortingOrder = 20;
        var textGo = new GameObject("HudText");
        textGo.transform.SetParent(go.transform, false);
        var rt = textGo.AddComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(10f, -66f);
        rt.sizeDelta = new Vector2(900f, 90f);
        _text = textGo.AddComponent<UnityEngine.UI.Text>();
        // Uses the engine's built-in legacy font, so no font asset is needed.
        _text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        _text.fontSize = 18;
        _text.color = Color.white;
        _text.raycastTarget = false;
        _text.horizontalOverflow = HorizontalWrapMode.Overflow;
        var outline = textGo.AddComponent<UnityEngine.UI.Outline>();
        outline.effectColor = new Color(0f, 0f, 0f, 0.9f);
        outline.effectDistance = new Vector2(1.5f, -1.5f);
    }

    private void Update()
    {
        var kb = Keyboard.current;
        if (kb != null && kb.f12Key.wasPressedThisFrame) _visible = !_visible;
        _text.enabled = _visible;
        float dt = Time.unscaledDeltaTime;
        // Exponential smoothing with weight 0.1 per frame; frames with zero delta are skipped to
        // avoid dividing by zero.
        if (dt > 0f) _fps = Mathf.Lerp(_fps, 1f / dt, 0.1f);
        _text.text =
            $"FPS: {_fps:F0}    Высота обзора: {cameraController.ViewHeightKm:F1} км\n" +
            $"Кисть захвата: {brush.SelectedCountryName} — Ctrl+ЛКМ, Tab смена страны, F3 сетка, F1 помощь";
    }
}
