using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui
{
    /// <summary>UI scaling. Tracked canvas scalers get a reference resolution of 1920x1080 divided by the
    /// UI scale setting. UI code works in current-scale virtual pixels: full-res screen at 100%.</summary>
    public static class UiScale
    {
        /// <summary>Display factor: 1.0 at 100%.</summary>
        public static float Factor => GameSettings.Get("ui", 100) / 100f;

        private static readonly List<CanvasScaler> Scalers = new();

        /// <summary>Match-blend of the 1920x1080-referenced scale applied right now = Screen/Current.</summary>
        public static float Current
        {
            get
            {
                float f = Factor;
                // Reference resolution shrinks as the factor grows: at 125% it is 1536x864, so
                // everything draws 1.25x larger.
                float rw = 1920f / f, rh = 1080f / f;
                // Geometric mean of the width and height ratios, matching the scaler's 0.5
                // width/height blend. Example: 2560x1440 at 100% gives 1.333.
                return Mathf.Pow(2f, 0.5f * (Mathf.Log(Screen.width / rw, 2f) + Mathf.Log(Screen.height / rh, 2f)));
            }
        }

        /// <summary>Screen position (pivot bottom-left) -> virtual pixels.</summary>
        public static Vector2 Pos(Vector2 screen) => screen / Current;

        /// <summary>Top-strip height in virtual pixels.</summary>
        public static float TopBar => 52f / Factor;

        /// <summary>Sets up a canvas for scale-aware UI: a screen-size CanvasScaler matched half by width and
        /// half by height, tracked so the UI scale setting applies to it.</summary>
        public static void AddScaler(GameObject go)
        {
            // UI shapes pass their shape data in UV1-UV3.
            var canvas = go.GetComponent<Canvas>();
            // Without these channels uGUI strips UV1-UV3 and UiShape receives no shape data.
            if (canvas != null)
                canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1 | AdditionalCanvasShaderChannels.TexCoord2 | AdditionalCanvasShaderChannels.TexCoord3;
            var cs = go.GetComponent<CanvasScaler>();
            if (cs == null) cs = go.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // Half width, half height, the same blend that Current reproduces; changing it here
            // requires changing Current too.
            cs.matchWidthOrHeight = 0.5f;
            Register(cs);
        }

        /// <summary>Track a CanvasScaler owned by another canvas and apply the current factor.</summary>
        public static void Register(CanvasScaler cs)
        {
            Scalers.Add(cs);
            Apply();
        }

        /// <summary>Re-apply to all tracked scalers (call right after changing the setting).</summary>
        public static void Apply()
        {
            // Iterates backwards so destroyed scalers can be removed in place; Unity's null check
            // catches destroyed components.
            for (int i = Scalers.Count - 1; i >= 0; i--)
            {
                if (Scalers[i] == null) { Scalers.RemoveAt(i); continue; }
                Scalers[i].referenceResolution = new Vector2(1920f, 1080f) / Factor;
            }
        }
    }
}
