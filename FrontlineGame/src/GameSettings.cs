/*
 * Keeps integer settings in PlayerPrefs under an "fl_" prefix or, when launched with either
 * scripted flag, in an in-memory dictionary that is never saved. Each Set stores the value and
 * then re-runs Apply, which pushes every setting into Unity, the 3D view and UI scale and
 * refreshes the cached properties. Resolution is applied only through ApplyResolution.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Frontline.Game.Ui;

namespace Frontline.Game
{
public static class GameSettings
{
    public static bool Enabled3D { get; private set; } = true;
    public static bool EdgeScroll { get; private set; } = true;
    public static int AutosaveDays { get; private set; } = 30;
    /// <summary>
    /// Evaluated once, when the class is first used, so the flags count only if passed at launch.
    /// </summary>
    public static readonly bool Scripted = Array.IndexOf(Environment.GetCommandLineArgs(), "-frontline-shots") >= 0
        || Array.IndexOf(Environment.GetCommandLineArgs(), "-frontline-soak") >= 0;
    static readonly Dictionary<string, int> ScriptedValues = new Dictionary<string, int>();

    public static int Get(string key, int def)
    {
        if (Scripted) return ScriptedValues.TryGetValue(key, out int v) ? v : def;
        return PlayerPrefs.GetInt("fl_" + key, def);
    }

    public static void Set(string key, int value)
    {
        if (Scripted) ScriptedValues[key] = value;
        else { PlayerPrefs.SetInt("fl_" + key, value); PlayerPrefs.Save(); }
        Apply();
    }

    public static void Apply()
    {
        QualitySettings.vSyncCount = Get("vsync", 1);
        int cap = Get("fpscap", 0);
        // A cap of 0 or below becomes -1, Unity's platform default; a cap of 60 gives 60.
        Application.targetFrameRate = cap > 0 ? cap : -1;
        Enabled3D = Get("3d", 1) == 1;
        EdgeScroll = Get("edge", 1) == 1;
        AutosaveDays = Get("autosave", 30);
        // Pixel scale and shadows are skipped while no view instance exists.
        if (View3D.Instance != null)
        {
            View3D.Instance.PixelScale = Get("pixel", 3);
            if (View3D.Instance.Sun != null)
                View3D.Instance.Sun.shadows = Get("shadows", 1) == 1
                    ? LightShadows.Hard : LightShadows.None;
        }
        UiScale.Apply();
    }

    public static void ApplyResolution()
    {
        Resolution[] res = Screen.resolutions;
        // Defaults to the last listed resolution; a stored 9 with four entries clamps to 3. With
        // no entries the index is 0 and SetResolution is skipped.
        int ri = Mathf.Clamp(Get("res", res.Length - 1), 0, Math.Max(0, res.Length - 1));
        if (res.Length > 0)
            Screen.SetResolution(res[ri].width, res[ri].height, Get("full", 0) == 1
                ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }
}
}
