// Stand-in for Unity: the frame loop that calls the scripts' messages, steps coroutines and carries out destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Order of one frame: scene loads asked for, input of the frame, Start of new scripts, Update,
    /// coroutines waiting a frame or on finished work, LateUpdate, end-of-frame coroutines, then
    /// the objects destroyed during the frame go.
    /// </summary>
    internal static class PlayerLoop
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _scripts = new List<MonoBehaviour>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> _doomed = new List<(Object, float)>();
        static readonly List<Action> _pending = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static bool _endOfFrame;

        /// <summary>Frames run so far, and seconds of frame time since boot, from the clock that Time keeps.</summary>
        internal static int frame => Time.frameCount;
        static float time => Time.unscaledTime;

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static List<GameObject> GameObjects() => _objects;

        /// <summary>Runs work at the start of the next frame (scene loads).</summary>
        internal static void AtNextFrame(Action work) => _pending.Add(work);

        internal static void RunFrame()
        {
            Time.Advance();
            float dt = Time.unscaledDeltaTime;
            _endOfFrame = false;
            var work = _pending.ToArray();
            _pending.Clear();
            foreach (var w in work) w();
            InputSystem.InputState.BeginFrame();
            EventSystems.EventSystem.ProcessFrame();

            foreach (var s in _scripts.ToArray())
                if (!s.started && s.isActiveAndEnabled && s.awoken) RunStart(s);
            // Only Update and LateUpdate are sent each frame; no FixedUpdate pass runs here,
            // unlike Unity, which calls FixedUpdate on its fixed timestep before Update.
            foreach (var s in _scripts.ToArray())
                if (s.started && s.isActiveAndEnabled) Send(s, "Update");
            StepCoroutines(false);
            foreach (var s in _scripts.ToArray())
                if (s.started && s.isActiveAndEnabled) Send(s, "LateUpdate");
            UI.Graphic.RebuildDirty();
            _endOfFrame = true;
            StepCoroutines(true);

            for (int i = 0; i < _doomed.Count; i++)
            {
                if (_doomed[i].due > time + dt * 0.5f) continue;
                var obj = _doomed[i].obj;
                _doomed.RemoveAt(i--);
                DestroyNow(obj);
            }
            InputSystem.InputState.EndFrame();
        }

        static void RunStart(MonoBehaviour s)
        {
            s.started = true;
            var result = Send(s, "Start");
            if (result is IEnumerator routine) s.StartCoroutine(routine);
        }

        // ---- messages ----

        static MethodInfo Message(Type type, string name)
        {
            if (_messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return _messages[(type, name)] = m;
        }

        /// <summary>Calls a message method if the script has one; an exception is logged and the frame goes on.</summary>
        static object Send(MonoBehaviour s, string name)
        {
            var m = Message(s.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(s, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException ?? e); }
            return null;
        }

        internal static void LogException(Exception e) => Application.LogException(e);

        // ---- activation ----

        internal static void ComponentAdded(Component c)
        {
            if (c is MonoBehaviour m) _scripts.Add(m);
            if (c is Behaviour b && c.gameObject.activeInHierarchy) Activate(b);
        }

        static void Activate(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                if (b is MonoBehaviour m) Send(m, "Awake");
            }
            if (b.enabled && !b.onEnableCalled && !b.destroyed && b.gameObject.activeInHierarchy)
            {
                b.onEnableCalled = true;
                if (b is MonoBehaviour m) Send(m, "OnEnable");
            }
        }

        static void Deactivate(Behaviour b)
        {
            if (!b.onEnableCalled) return;
            b.onEnableCalled = false;
            if (b is MonoBehaviour m) Send(m, "OnDisable");
        }

        /// <summary>An object went active or inactive in the hierarchy: its subtree's behaviours are told, parents first.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (go.destroyed) return;
            foreach (var c in go.components.ToArray())
            {
                if (!(c is Behaviour b)) continue;
                if (active) Activate(b);
                else
                {
                    Deactivate(b);
                    if (b is MonoBehaviour m) StopCoroutines(m, null);
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (b.enabled) Activate(b);
            else Deactivate(b);
        }

        // ---- coroutines ----

        internal static void StartCoroutine(Coroutine co)
        {
            if (!co.owner.gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + co.owner.name + "' is inactive!");
                co.done = true;
                return;
            }
            _coroutines.Add(co);
            Step(co);
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _coroutines)
                if (co.owner == (object)owner && (routine == null || co.routine == routine)) co.stopped = true;
        }

        /// <summary>Resumes the coroutines whose wait is over: in the update pass, or at the end of the frame.</summary>
        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.stopped || co.owner.destroyed) { co.done = true; continue; }
                if (co.readyFrame > frame) continue;
                bool ready = co.waitingOn switch
                {
                    WaitForEndOfFrame _ => endOfFrame,
                    AsyncOperation op => !endOfFrame && op.isDone,
                    Coroutine inner => !endOfFrame && inner.done,
                    _ => !endOfFrame
                };
                if (ready) Step(co);
            }
            _coroutines.RemoveAll(c => c.done);
        }

        /// <summary>Runs a coroutine to its next wait; a yielded iterator runs nested in its place.</summary>
        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (co.stopped || co.owner.destroyed) { co.done = true; return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    co.done = true;
                    return;
                }
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingOn = current;
                co.readyFrame = current is WaitForEndOfFrame && !_endOfFrame ? frame : frame + 1;
                if (current is AsyncOperation || current is Coroutine) co.readyFrame = frame;
                return;
            }
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            foreach (var d in _doomed)
                if (ReferenceEquals(d.obj, obj) && t <= 0f) return;
            _doomed.Add((obj, time + Math.Max(0f, t)));
        }

        /// <summary>Destroys at once: a game object takes its children and components with it.</summary>
        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                    for (int i = go.components.Count - 1; i >= 1; i--) DestroyComponent(go.components[i]);
                    go.transform.destroyed = true;
                    go.transform._parent?.children.Remove(go.transform);
                    go.transform._parent = null;
                    go.destroyed = true;
                    _objects.Remove(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the game object instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                Deactivate(b);
                if (b is MonoBehaviour m)
                {
                    StopCoroutines(m, null);
                    if (b.awoken) Send(m, "OnDestroy");
                    _scripts.Remove(m);
                }
            }
            c.destroyed = true;
        }

        /// <summary>Unloading a scene: every root object not kept by DontDestroyOnLoad goes now.</summary>
        internal static void DestroyScene()
        {
            foreach (var go in _objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keptOnLoad) DestroyNow(go);
        }
    }
}
