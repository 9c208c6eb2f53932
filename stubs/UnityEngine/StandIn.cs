// Stand-in for Unity: the host API through which a player program boots the game, runs frames and drives input.
// It is no Unity API. A player program:
//   StandIn.Scenes = new[] { "Main" };               // scene names in build order (index 0 loads first)
//   StandIn.SceneBuilder = name => { ... };          // creates a scene's objects when it loads
//   StandIn.Boot(typeof(Game).Assembly);             // [RuntimeInitializeOnLoadMethod]s and the first scene
//   while (!Application.QuitRequested) StandIn.Frame();
//   return Application.ExitCode;
// Input calls take effect at the start of the next frame (Drag spans three frames).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandIn
    {
        /// <summary>Scene names in build order; LoadScene by index reads this list.</summary>
        public static IList<string> Scenes { get; set; } = new List<string>();

        /// <summary>Builds the objects of the named scene; called after the old scene's objects are gone.</summary>
        public static Action<string> SceneBuilder { get; set; }

        /// <summary>
        /// Starts the game: runs the assemblies' [RuntimeInitializeOnLoadMethod] methods that come
        /// before the scene, loads scene 0, then runs the AfterSceneLoad ones.
        /// </summary>
        public static void Boot(params Assembly[] assemblies)
        {
            if (Scenes.Count == 0) throw new InvalidOperationException("StandIn.Scenes names no scene to load.");
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attr != null && x.method.GetParameters().Length == 0)
                .ToList();
            void Run(RuntimeInitializeLoadType when)
            {
                foreach (var (method, attr) in methods)
                {
                    if (attr.loadType != when) continue;
                    try { method.Invoke(null, null); }
                    catch (TargetInvocationException e) { PlayerLoop.LogException(e.InnerException ?? e); }
                }
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            Run(RuntimeInitializeLoadType.BeforeSplashScreen);
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(Scenes[0], 0);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>Runs one frame (Time moves on by one fixed step).</summary>
        public static void Frame() => PlayerLoop.RunFrame();

        // ---- keyboard ----

        static KeyControl Key(string name) =>
            Keyboard.current.Key(name) ?? throw new ArgumentException("No key named '" + name + "' on the keyboard the game reads.");

        /// <summary>Holds a key down from the next frame on; names as the Input System's ("escape", "leftShift", "f2", "a").</summary>
        public static void KeyDown(string key)
        {
            var k = Key(key);
            InputState.Queue(0, () => k.Set(true));
        }

        public static void KeyUp(string key)
        {
            var k = Key(key);
            InputState.Queue(0, () => k.Set(false));
        }

        /// <summary>Presses and releases a key within the next frame: wasPressedThisFrame is true for that frame.</summary>
        public static void PressKey(string key)
        {
            var k = Key(key);
            InputState.Queue(0, () => { k.Set(true); k.Set(false); });
        }

        /// <summary>Text typed in the next frame, taken by the focused input field; '\b' erases, '\n' submits.</summary>
        public static void Type(string text) => InputState.Queue(0, () => InputState.typed += text);

        // ---- mouse ----

        static ButtonControl Button(int button)
        {
            var m = Mouse.current;
            return button switch { 0 => m.leftButton, 1 => m.rightButton, 2 => m.middleButton, _ => throw new ArgumentOutOfRangeException(nameof(button)) };
        }

        /// <summary>Moves the pointer to a screen position in pixels (origin bottom left); the UI there is hit-tested.</summary>
        public static void MoveMouse(Vector2 position) => InputState.Queue(0, () =>
        {
            EventSystem.forcedTarget = null;
            Mouse.current.position.value = position;
        });

        /// <summary>Buttons: 0 left, 1 right, 2 middle.</summary>
        public static void MouseDown(int button)
        {
            var b = Button(button);
            InputState.Queue(0, () => b.Set(true));
        }

        public static void MouseUp(int button)
        {
            var b = Button(button);
            InputState.Queue(0, () => b.Set(false));
        }

        /// <summary>Moves the pointer and clicks within the next frame; with no UI there the click reaches the game's own mouse checks.</summary>
        public static void Click(Vector2 position, int button = 0)
        {
            MoveMouse(position);
            var b = Button(button);
            InputState.Queue(0, () => { b.Set(true); b.Set(false); });
        }

        /// <summary>Scroll of the next frame.</summary>
        public static void Scroll(Vector2 delta) => InputState.Queue(0, () => Mouse.current.scroll.value = delta);

        // ---- UI by object ----

        /// <summary>Puts the pointer over a UI object (at its rect's centre) whatever lies on top of it.</summary>
        public static void PointAt(GameObject target) => InputState.Queue(0, () => Aim(target));

        static void Aim(GameObject target)
        {
            EventSystem.forcedTarget = target;
            Mouse.current.position.value = ScreenCenter(target);
        }

        /// <summary>Points at a UI object and left-clicks it within the next frame.</summary>
        public static void Click(GameObject target)
        {
            var b = Mouse.current.leftButton;
            InputState.Queue(0, () => { Aim(target); b.Set(true); b.Set(false); });
        }

        /// <summary>Presses on a UI object, moves the pointer by delta pixels and releases: over the next three frames.</summary>
        public static void Drag(GameObject target, Vector2 delta)
        {
            var b = Mouse.current.leftButton;
            InputState.Queue(0, () => { Aim(target); b.Set(true); });
            InputState.Queue(1, () => Mouse.current.position.value += delta);
            InputState.Queue(2, () => b.Set(false));
        }

        /// <summary>The topmost UI object taking raycasts at a screen position, or null.</summary>
        public static GameObject RaycastUI(Vector2 position) => EventSystem.RaycastUI(position);

        /// <summary>The centre of a UI object's rect in screen pixels.</summary>
        public static Vector2 ScreenCenter(GameObject uiObject) =>
            uiObject.transform is RectTransform rt ? rt.ScreenRect().center : new Vector2(0f, 0f);
    }
}
