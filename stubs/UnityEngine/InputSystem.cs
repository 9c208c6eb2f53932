// Stand-in for Unity's Input System: a keyboard and a mouse whose state the host drives between frames.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl
    {
        protected InputControl(string name) { this.name = name; }

        public string name { get; }
    }

    /// <summary>A button: pressed and released by the host; "this frame" means the frame in which the change was applied.</summary>
    public class ButtonControl : InputControl
    {
        internal int pressFrame = -1, releaseFrame = -1;

        internal ButtonControl(string name) : base(name) { }

        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => releaseFrame == Time.frameCount;

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) pressFrame = Time.frameCount;
            else releaseFrame = Time.frameCount;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base(name) { }
    }

    public sealed class Vector2Control : InputControl
    {
        internal Vector2 value;

        internal Vector2Control(string name) : base(name) { }

        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
    }

    /// <summary>The keyboard, with the keys the game reads, named as the Input System names them.</summary>
    public sealed class Keyboard : InputDevice
    {
        static readonly string[] Names =
        {
            "escape", "enter", "numpadEnter", "leftShift", "rightShift", "leftCtrl", "rightCtrl", "home",
            "upArrow", "downArrow", "leftArrow", "rightArrow", "a", "b", "d", "e", "q", "s", "w",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f12",
            "space", "digit0", "digit1", "digit2", "digit3", "digit4", "digit5"
        };

        readonly Dictionary<string, KeyControl> _keys = new Dictionary<string, KeyControl>();

        Keyboard()
        {
            foreach (var n in Names) _keys[n] = new KeyControl(n);
        }

        public static Keyboard current { get; } = new Keyboard();

        /// <summary>A key by its Input System name, e.g. "escape", "leftShift", "f2"; null for a key the game never reads.</summary>
        internal KeyControl Key(string name) => _keys.TryGetValue(name, out var k) ? k : null;

        internal IEnumerable<KeyControl> allKeys => _keys.Values;

        public KeyControl escapeKey => _keys["escape"];
        public KeyControl enterKey => _keys["enter"];
        public KeyControl numpadEnterKey => _keys["numpadEnter"];
        public KeyControl leftShiftKey => _keys["leftShift"];
        public KeyControl rightShiftKey => _keys["rightShift"];
        public KeyControl leftCtrlKey => _keys["leftCtrl"];
        public KeyControl rightCtrlKey => _keys["rightCtrl"];
        public KeyControl homeKey => _keys["home"];
        public KeyControl upArrowKey => _keys["upArrow"];
        public KeyControl downArrowKey => _keys["downArrow"];
        public KeyControl leftArrowKey => _keys["leftArrow"];
        public KeyControl rightArrowKey => _keys["rightArrow"];
        public KeyControl aKey => _keys["a"];
        public KeyControl bKey => _keys["b"];
        public KeyControl dKey => _keys["d"];
        public KeyControl eKey => _keys["e"];
        public KeyControl qKey => _keys["q"];
        public KeyControl sKey => _keys["s"];
        public KeyControl wKey => _keys["w"];
        public KeyControl f1Key => _keys["f1"];
        public KeyControl f2Key => _keys["f2"];
        public KeyControl f3Key => _keys["f3"];
        public KeyControl f4Key => _keys["f4"];
        public KeyControl f5Key => _keys["f5"];
        public KeyControl f6Key => _keys["f6"];
        public KeyControl f7Key => _keys["f7"];
        public KeyControl f8Key => _keys["f8"];
        public KeyControl f12Key => _keys["f12"];
        public KeyControl spaceKey => _keys["space"];
        public KeyControl digit0Key => _keys["digit0"];
        public KeyControl digit1Key => _keys["digit1"];
        public KeyControl digit2Key => _keys["digit2"];
        public KeyControl digit3Key => _keys["digit3"];
        public KeyControl digit4Key => _keys["digit4"];
        public KeyControl digit5Key => _keys["digit5"];
    }

    /// <summary>The mouse: position in screen pixels (origin bottom left), three buttons and the frame's scroll.</summary>
    public sealed class Mouse : InputDevice
    {
        Mouse() { }

        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("position");
        public Vector2Control scroll { get; } = new Vector2Control("scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton");
    }

    /// <summary>Host input waiting for its frame: each frame applies the next batch at its start.</summary>
    internal static class InputState
    {
        static readonly List<List<System.Action>> _batches = new List<List<System.Action>>();

        /// <summary>Text typed in the current frame, for the focused input field.</summary>
        internal static string typed = "";

        /// <summary>Queues a change for the frame <paramref name="framesAhead"/> after the next one (0 = the next frame).</summary>
        internal static void Queue(int framesAhead, System.Action change)
        {
            while (_batches.Count <= framesAhead) _batches.Add(new List<System.Action>());
            _batches[framesAhead].Add(change);
        }

        internal static void BeginFrame()
        {
            if (_batches.Count == 0) return;
            var batch = _batches[0];
            _batches.RemoveAt(0);
            foreach (var change in batch) change();
        }

        internal static void EndFrame()
        {
            Mouse.current.scroll.value = new Vector2(0f, 0f);
            typed = "";
        }
    }
}
