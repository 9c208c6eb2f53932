/*
 * A small tween engine plus two helpers for UI. UiAnim keeps a pooled list of tweens keyed by
 * target object and channel. A hidden runner, created by the first Start, advances them each frame
 * on unscaled time and also ticks UiPulse. Starting a tween on a key and channel replaces any
 * tween running there, so alpha, scale, move, tint and value tweens on one target run side by
 * side. UiCounter eases numeric text through UiAnim.Value.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Frontline.Game.Ui {
  public enum Ease {
    InOutSine,
    OutCubic,
    OutQuint,
    InCubic,
    OutBack,
    Linear
  }

  public static class UiAnim {
    // Channel dedupe prevents alpha + scale + move from culling each other. Same key + channel restarts.
    private const int ChAlpha = 1;
    private const int ChScale = 2;
    private const int ChMove = 3;
    private const int ChTint = 4;
    private const int ChValue = 5;

    public static float TimeScale = 1f;

    /// <summary>
    /// Maps progress x in 0..1 to eased progress, and every curve gives 1 at x=1. OutBack
    /// overshoots: at x=0.5 it gives 1 − 0.3377 + 0.4254 ≈ 1.088, and the LerpUnclamped setters
    /// pass that overshoot on to the target.
    /// </summary>
    public static float Curve(Ease e, float x) {
      switch (e) {
        case Ease.OutCubic: return 1f - Mathf.Pow(1f - x, 3f);
        case Ease.OutQuint: return 1f - Mathf.Pow(1f - x, 5f);
        case Ease.InCubic: return x * x * x;
        case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * x) - 1f) * 0.5f;
        case Ease.OutBack: return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
        default: return x;
      }
    }

    private sealed class Tween {
      public object Key;
      public int Channel;
      public float T;
      public float Dur;
      public Ease E;
      public Action<float> Apply;
      public Action Done;
    }

    private sealed class Runner : MonoBehaviour {
      private void Update() {
        // Unscaled time keeps UI moving while game time is paused. Capping a frame at 0.1s keeps
        // one hitch from jumping tweens straight to their end.
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f) * TimeScale;
        for (int i=Active.Count - 1; i >= 0; i--) {
          // A completion callback can kill tweens and shrink the list below i, so indices past the
          // end are skipped. Tweens that callbacks append sit above i and first advance next
          // frame.
          if (i >= Active.Count) continue;
          Tween tw = Active[i];
          tw.T += dt;
          float x = tw.Dur <= 0f ? 1f : Mathf.Clamp01(tw.T / tw.Dur);
          tw.Apply(Curve(tw.E, x));
          if (x >= 1f) {
            Active.Remove(tw);
            // Done is read before Release clears it. The tween is already pooled when the callback
            // runs, so the callback may start a tween that reuses it.
            Action done = tw.Done;
            Release(tw);
            done?.Invoke();
          }
        }

        UiPulse.Tick(Time.unscaledTime);
      }
    }

    private static readonly List<Tween> Active = new List<Tween>();
    private static readonly Stack<Tween> Pool = new Stack<Tween>();
    private static Runner _runner;

    private static void EnsureRunner() {
      if (_runner != null) return;
      GameObject go = new GameObject("UiAnimRunner");
      go.hideFlags = HideFlags.HideAndDontSave;
      UnityEngine.Object.DontDestroyOnLoad(go);
      _runner = go.AddComponent<Runner>();
    }

    private static void Release(Tween t) {
      t.Key = null;
      t.Apply = null;
      t.Done = null;
      Pool.Push(t);
    }

    /// <summary>
    /// A tween already on the same key and channel is dropped without firing its Done. Keys are
    /// compared by reference.
    /// </summary>
    private static void Start(object key, int channel, float dur, Ease e, Action<float> apply, Action done) {
      EnsureRunner();

      for (int i=Active.Count - 1; i >= 0; i--) {
        if (Active[i].Key == key && Active[i].Channel == channel) {
          Tween old = Active[i];
          Active.RemoveAt(i);
          Release(old);
        }
      }

      Tween tw = Pool.Count > 0 ? Pool.Pop() : new Tween();
      tw.Key = key;
      tw.Channel = channel;
      tw.T = 0f;
      tw.Dur = dur;
      tw.E = e;
      tw.Apply = apply;
      tw.Done = done;
      Active.Add(tw);
    }

    public static void Alpha(CanvasGroup g, float to, float dur, Ease e = Ease.OutCubic, Action done = null) {
      float from = g.alpha;
      // The start value is sampled now, so a restarted tween continues from wherever the previous
      // one left the target. The null check stops writes once the group is destroyed.
      Start(g, ChAlpha, dur, e, k => { if (g != null) g.alpha = Mathf.LerpUnclamped(from, to, k); }, done);
    }

    public static void Scale(RectTransform rt, float to, float dur, Ease e = Ease.OutCubic) {
      float from = rt.localScale.x;
      Start(rt, ChScale, dur, e, k => { if (rt != null) rt.localScale = Vector3.one * Mathf.LerpUnclamped(from, to, k); }, null);
    }

    public static void Move(RectTransform rt, Vector2 to, float dur, Ease e = Ease.OutCubic) {
      Vector2 from = rt.anchoredPosition;
      Start(rt, ChMove, dur, e, k => { if (rt != null) rt.anchoredPosition = Vector2.LerpUnclamped(from, to, k); }, null);
    }

    public static void Tint(Graphic g, Color to, float dur, Ease e = Ease.OutCubic) {
      Color from = g.color;
      Start(g, ChTint, dur, e, k => { if (g != null) g.color = Color.LerpUnclamped(from, to, k); }, null);
    }

    public static void Value(object key, float from, float to, float dur, Action<float> set, Ease e = Ease.OutCubic, Action done = null) {
      // Unlike the other helpers, the set callback gets the value with no target check. The key
      // only decides which tween this one replaces.
      Start(key, ChValue, dur, e, k => set(Mathf.LerpUnclamped(from, to, k)), done);
    }

    /// <summary>Entrance: offset position and opacity 0 → final, one shared clock.</summary>
    public static void SlideIn(RectTransform rt, Vector2 fromOffset, float dur) {
      CanvasGroup g = rt.GetComponent<CanvasGroup>();
      if (g == null) g = rt.gameObject.AddComponent<CanvasGroup>();
      Vector2 final = rt.anchoredPosition;
      g.alpha = 0f;
      rt.anchoredPosition = final + fromOffset;
      Alpha(g, 1f, dur);
      Move(rt, final, dur);
    }

    /// <summary>Drop running tweens for a target (object destroyed, screen torn down).</summary>
    public static void Kill(object target) {
      // Removes every channel for the target without calling Done.
      for (int i=Active.Count - 1; i >= 0; i--) {
        if (Active[i].Key == target) {
          Tween t = Active[i];
          Active.RemoveAt(i);
          Release(t);
        }
      }
    }

    /// <summary>Complete all in-flight tweens at their end value, synchronously, including tweens started
    /// by their completion callbacks (up to a few passes).</summary>
    public static void CompleteAll() {
      // Each pass snapshots and clears the list, so tweens started by callbacks land in the next
      // pass. After eight passes, anything still active keeps running normally. Apply(1f) equals
      // the eased end.
      for (int pass=0; pass < 8 && Active.Count > 0; pass++) {
        Tween[] snap = Active.ToArray();
        Active.Clear();
        foreach (Tween tw in snap) {
          tw.Apply(1f);
          Action done = tw.Done;
          Release(tw);
          done?.Invoke();
        }
      }
    }
  }

  // ---------------- pulse + counter ----------------

  public static class UiPulse {
    private sealed class Pulse {
      public Graphic G;
      public Color A;
      public Color B;
      public float Period;
    }

    private static readonly List<Pulse> Pulses = new List<Pulse>();

    public static void Start(Graphic g, Color a, Color b, float period) {
      Stop(g);
      // Periods below 0.1s are raised to 0.1s. Ticks come only from UiAnim's runner, which exists
      // once any UiAnim tween has started.
      Pulses.Add(new Pulse { G = g, A = a, B = b, Period = Mathf.Max(0.1f, period) });
    }

    public static void Stop(Graphic g) {
      for (int i=Pulses.Count - 1; i >= 0; i--) {
        if (Pulses[i].G == g) Pulses.RemoveAt(i);
      }
    }

    /// <summary>Single tick driven by UiAnim's runner.</summary>
    public static void Tick(float time) {
      for (int i=Pulses.Count - 1; i >= 0; i--) {
        Pulse p = Pulses[i];
        if (p.G == null) {
          Pulses.RemoveAt(i);
          continue;
        }

        // w is 0.5 at time 0, 1 at a quarter period and 0 at three quarters. With period 2, time
        // 0.5 gives pure B.
        float w = 0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 2f / p.Period);
        p.G.color = Color.Lerp(p.A, p.B, w);
      }
    }
  }

  public static class UiCounter {
    private sealed class State {
      public double Shown;
      public double Target;
      public Color Base;
    }

    private static readonly Dictionary<TextMeshProUGUI, State> States = new Dictionary<TextMeshProUGUI, State>();

    /// <summary>Value that eases between targets and tints good/danger on a large change.
    /// Setting the same target again is ignored.</summary>
    public static void Set(TextMeshProUGUI t, double value, Func<double, string> fmt) {
      State s;
      if (!States.TryGetValue(t, out s)) {
        // Above 200 entries, states of destroyed texts, which compare equal to null, are purged.
        if (States.Count > 200) {
          List<TextMeshProUGUI> drop = new List<TextMeshProUGUI>();
          foreach (TextMeshProUGUI k in States.Keys) {
            if (k == null) drop.Add(k);
          }

          foreach (TextMeshProUGUI k in drop) {
            States.Remove(k);
          }
        }

        // A first Set shows the value at once with no animation. It also records the current color
        // as the base that flashes fade back to.
        s = new State { Shown = value, Target = value, Base = t.color };
        States[t] = s;
        t.text = fmt(value);
        return;
      }

      if (Math.Abs(value - s.Target) < 1e-9 && t.text.Length > 0) return;

      s.Target = value;
      double from = s.Shown;
      double target = value;
      // A jump larger than 2% of the shown value (or of 1, when that is larger) flashes Good or
      // Danger, then fades back to the base over 0.5s. So 100→103 flashes, while 0.5→0.51 does
      // not.
      if (Math.Abs(target - from) > 0.02 * Math.Max(1.0, Math.Abs(from))) {
        t.color = target > from ? UiTheme.Good : UiTheme.Danger;
        UiAnim.Tint(t, s.Base, 0.5f);
      }

      // Tweening from Shown lets a new mid-animation target continue from the displayed number.
      // The done callback writes the exact target after the float interpolation.
      UiAnim.Value(t, (float)from, (float)target, 0.35f, v => {
        s.Shown = v;
        if (t != null) t.text = fmt(v);
      }, Ease.OutCubic, () => {
        s.Shown = target;
        if (t != null) t.text = fmt(target);
      });
    }
  }
}
