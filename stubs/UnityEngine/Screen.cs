// Stand-in for Unity's UnityEngine.Screen: a fixed 1920x1080 display offering that one resolution.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>The window mode last asked for by SetResolution.</summary>
        internal static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;

        public static Resolution[] resolutions => new[] { new Resolution { width = 1920, height = 1080 } };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size takes effect at once here, while Unity applies a resolution switch only
            // after the current frame ends.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}
