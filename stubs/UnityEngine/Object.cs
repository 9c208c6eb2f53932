// Stand-in for Unity: the base of every engine object, with Unity's "destroyed equals null" comparison.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        string _name = "";

        /// <summary>Set once Destroy has taken effect; from then on the object compares equal to null.</summary>
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys the object after <paramref name="t"/> seconds, never before the end of the frame.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.destroyed) return;
            PlayerLoop.ScheduleDestroy(obj, t);
        }

        /// <summary>Keeps the root of the target's hierarchy alive across scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in Live<T>()) return o;
            return null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => new List<T>(Live<T>()).ToArray();

        /// <summary>Live objects of a type as Unity finds them: components and game objects that are active in the hierarchy.</summary>
        static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (var go in PlayerLoop.GameObjects())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (var c in go.components)
                    if (!c.destroyed && c is T t) yield return t;
            }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => _id;

        public override string ToString() => name + " (" + GetType().FullName + ")";
    }
}
