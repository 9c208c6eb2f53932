// Stand-in for Unity's UnityEngine.Resources: no asset is delivered, so Load finds nothing and the game draws its own;
// a built-in resource is a fresh engine object of the asked type that carries the resource's name.
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object => null;

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return o;
        }
    }
}
