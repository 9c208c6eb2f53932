// Stand-in for the Unity player: it boots the game on the UnityEngine stand-in and runs its frames, the host's part
// and no more. With no screen, the devices are lines on standard input (one command a line, end of input quits);
// with -frontline-shots DIR the game's own scripted series runs to its end and stdin is not read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Frontline.Game;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityPlayer
{
    public static class Player
    {
        /// <summary>Frames run after an input command's own frames, so what it set off (a scene load asked for) gets going.</summary>
        const int SettleFrames = 1;

        static int Main(string[] args)
        {
            Boot();
            // The series runs only when the switch names a folder (ScreenshotRunner); then nothing is read from stdin.
            int shots = Array.IndexOf(args, "-frontline-shots");
            if (shots >= 0 && shots < args.Length - 1)
            {
                while (!Application.QuitRequested) StandIn.Frame();
                return Application.ExitCode;
            }
            string line;
            while (!Application.QuitRequested && (line = Console.ReadLine()) != null)
                if (!Run(line.Trim())) break;
            return Application.ExitCode;
        }

        /// <summary>Loads the game as the player does: the scene list, its builder, then the stand-in's boot.</summary>
        public static void Boot()
        {
            StandIn.Scenes = new[] { "Match" }; // the one scene, built in code; the game loads it by index 0
            StandIn.SceneBuilder = _ => BuildScene();
            StandIn.Boot(typeof(MenuSystem).Assembly);
        }

        /// <summary>The match scene's objects, and the event system that a Unity scene carries beside them.</summary>
        static void BuildScene()
        {
            MatchScene.Build();
            if (UnityEngine.Object.FindAnyObjectByType<EventSystem>() == null) new GameObject("EventSystem").AddComponent<EventSystem>();
        }

        /// <summary>Carries out one command line; false for quit.</summary>
        public static bool Run(string line)
        {
            if (line.Length == 0) return true;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (command)
                {
                    case "frames": Frames(int.Parse(words.Single(), CultureInfo.InvariantCulture)); break;
                    case "key": Keys(words); break;
                    case "click": ClickText(rest); break;
                    case "type": StandIn.Type(rest); Frames(1 + SettleFrames); break;
                    case "mouse": StandIn.MoveMouse(Point(words, 0, 2)); Frames(1 + SettleFrames); break;
                    case "lclick": Holding(words, 2, w => { StandIn.Click(Point(w, 0, 2), 0); Frames(1 + SettleFrames); }); break;
                    case "rclick": Holding(words, 2, w => { StandIn.Click(Point(w, 0, 2), 1); Frames(1 + SettleFrames); }); break;
                    case "drag": Holding(words, 4, w => Drag(Point(w, 0, 4), Point(w, 2, 4))); break;
                    case "scroll": StandIn.Scroll(new Vector2(0f, Number(words.Single()))); Frames(1 + SettleFrames); break;
                    case "screen": PrintScreen(); break;
                    case "quit": return false;
                    default: Error("unknown command: " + command); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is ArgumentException)
            {
                Error(command + ": " + (e is ArgumentException ? e.Message : "bad arguments '" + rest + "'"));
            }
            return true;
        }

        /// <summary>Runs up to n frames, fewer when the game asks to quit.</summary>
        static void Frames(int n)
        {
            for (int i = 0; i < n && !Application.QuitRequested; i++) StandIn.Frame();
        }

        static void Error(string message) => Console.Error.WriteLine("player: " + message);

        static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        static Vector2 Point(string[] words, int at, int count)
        {
            if (words.Length != count) throw new FormatException();
            return new Vector2(Number(words[at]), Number(words[at + 1]));
        }

        /// <summary>Holds the keys down together for one frame.</summary>
        static void Keys(string[] names)
        {
            if (names.Length == 0) throw new FormatException();
            // Releasing keys that are up changes nothing; it checks every name before any key goes down.
            foreach (var name in names) StandIn.KeyUp(name);
            foreach (var name in names) StandIn.KeyDown(name);
            Frames(1);
            foreach (var name in names) StandIn.KeyUp(name);
            Frames(SettleFrames);
        }

        /// <summary>Holds the keys named after a mouse command's first n words (Shift, Ctrl) down while it runs.</summary>
        static void Holding(string[] words, int n, Action<string[]> command)
        {
            var keys = words.Skip(n).ToArray();
            foreach (var name in keys) StandIn.KeyUp(name);
            foreach (var name in keys) StandIn.KeyDown(name);
            command(words.Take(n).ToArray());
            foreach (var name in keys) StandIn.KeyUp(name);
        }

        /// <summary>A left-button drag on the map: press at one point, move to the other in the next frame, release in the one after.</summary>
        static void Drag(Vector2 from, Vector2 to)
        {
            StandIn.MoveMouse(from);
            StandIn.MouseDown(0);
            Frames(1);
            StandIn.MoveMouse(to);
            Frames(1);
            StandIn.MouseUp(0);
            Frames(1 + SettleFrames);
        }

        // ---- the UI shown now ----

        /// <summary>Root canvases drawn now, bottom first: by sorting order, then in hierarchy order.</summary>
        static List<Canvas> RootCanvases() =>
            UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.isRootCanvas)
                .OrderBy(c => c.sortingOrder)
                .ToList();

        /// <summary>The texts shown under a canvas, depth first, with their depth below it.</summary>
        static List<(GameObject obj, string text, int depth)> Texts(Canvas canvas)
        {
            var texts = new List<(GameObject, string, int)>();
            Walk(canvas.transform, 0, texts);
            return texts;
        }

        static void Walk(Transform t, int depth, List<(GameObject, string, int)> texts)
        {
            var go = t.gameObject;
            if (!go.activeInHierarchy) return;
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) return;
            var group = go.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;
            var mask = go.GetComponent<RectMask2D>();
            if (mask != null && mask.enabled && t is RectTransform rt && (rt.rect.width <= 0f || rt.rect.height <= 0f)) return;
            string text = TextOf(go);
            if (!string.IsNullOrWhiteSpace(text)) texts.Add((go, text, depth));
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1, texts);
        }

        static string TextOf(GameObject go)
        {
            var tmp = go.GetComponent<TMP_Text>();
            if (tmp != null && tmp.enabled) return tmp.text;
            var legacy = go.GetComponent<Text>();
            if (legacy != null && legacy.enabled) return legacy.text;
            return null;
        }

        /// <summary>Each root canvas's name, then its texts indented by their depth; line breaks inside a text show as \n.</summary>
        static void PrintScreen() => Console.Write(Screen());

        public static string Screen()
        {
            var screen = new System.Text.StringBuilder();
            foreach (var canvas in RootCanvases())
            {
                var texts = Texts(canvas);
                if (texts.Count == 0) continue;
                screen.AppendLine(canvas.name);
                foreach (var (_, text, depth) in texts)
                    screen.AppendLine(new string(' ', 2 * depth) + text.Replace("\r", "").Replace("\n", "\\n"));
            }
            return screen.ToString();
        }

        /// <summary>
        /// Clicks the text shown that equals the given one, or else the first that contains it, on the topmost
        /// canvas that has one; the event system passes the click up to the nearest handler.
        /// </summary>
        static void ClickText(string wanted)
        {
            if (wanted.Length == 0) throw new FormatException();
            var shown = RootCanvases().AsEnumerable().Reverse().SelectMany(Texts).ToList();
            var hit = shown.FirstOrDefault(t => t.text == wanted).obj ?? shown.FirstOrDefault(t => t.text.Contains(wanted, StringComparison.Ordinal)).obj;
            if (hit == null)
            {
                Error("click: no text shown reads '" + wanted + "'");
                return;
            }
            StandIn.Click(hit);
            Frames(1 + SettleFrames);
        }
    }
}
