// Stand-in for Unity's textures: Texture2D holds its pixels on the CPU side, RenderTexture only its size;
// nothing is uploaded to a GPU.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] _pixels;
        bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D needs a positive width and height");
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.linear = linear;
            _pixels = new Color32[width * height];
        }

        internal TextureFormat format { get; }
        internal bool linear { get; }

        /// <summary>The pixel data, rows from the bottom up as Unity stores them.</summary>
        internal Color32[] pixels => _pixels;

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            // Unity leaves pixels outside a clamped texture alone.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("SetPixels32 needs exactly width * height colours");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>Hands the pixels to the renderer; with makeNoLongerReadable the script side can no longer change them.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) _readable = false;
        }

        void Readable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable: Apply made it no longer readable.");
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        internal int depth { get; }
        internal RenderTextureFormat format { get; }

        /// <summary>Set by Release: the GPU side is let go.</summary>
        internal bool released { get; private set; }

        public void Release() => released = true;
    }
}
