// Stand-in for Unity's UnityEngine.Time: a clock that the frame loop moves on by a fixed step once per frame,
// through Time.Advance() (called at the start of each frame, before any Update).
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>The length of every frame: a steady 60 frames a second, so runs repeat exactly.</summary>
        internal const float FrameStep = 1f / 60f;

        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Starts the next frame: one more frame counted and one step of time passed.</summary>
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = FrameStep;
            unscaledTime = frameCount * FrameStep;
        }
    }
}
