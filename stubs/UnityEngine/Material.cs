// Stand-in for Unity's shaders and materials: they hold the names and property values the game sets; nothing is compiled or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();

        /// <summary>Values set with SetGlobal*, by property name, for the shaders that read them.</summary>
        internal static readonly Dictionary<string, object> Globals = new Dictionary<string, object>();

        Shader(string name) { this.name = name; }

        /// <summary>The shader of that name; the same object for the same name.</summary>
        public static Shader Find(string name)
        {
            lock (Shaders)
            {
                if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader(name);
                return s;
            }
        }

        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => Globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => Globals[name] = value;
    }

    public sealed class Material : Object
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        internal Shader shader { get; }

        public void SetFloat(string name, float value) => properties[name] = value;
    }

    /// <summary>Per-renderer overrides of material properties; a renderer keeps a copy when it is set.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetTexture(string name, Texture value) => properties[name] = value;

        internal MaterialPropertyBlock Copy()
        {
            var c = new MaterialPropertyBlock();
            foreach (var kv in properties) c.properties[kv.Key] = kv.Value;
            return c;
        }
    }
}
