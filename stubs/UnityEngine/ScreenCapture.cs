// Stand-in for Unity's UnityEngine.ScreenCapture: the stand-in draws nothing, so a capture is the screen's size in opaque black.
namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var black = new Color32(0, 0, 0, 255);
            var px = tex.pixels;
            for (int i = 0; i < px.Length; i++) px[i] = black;
            return tex;
        }
    }
}
