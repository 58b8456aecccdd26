// Stand-in for Unity's player loop, Time, Application, Screen and Cursor. Engine.Frame is the stand-in-only
// entry a host calls to run one frame: Start, FixedUpdate, UI layout, Update, coroutines, LateUpdate,
// deferred destroys, onBeforeRender, UI layout, OnGUI (Layout then Repaint), end-of-frame coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static event Action onBeforeRender;
        internal static void BeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here; Unity's Screen.width and Screen.height are read-only
        /// and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// The cursor starts Locked here, while Unity starts with CursorLockMode.None.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        /// <summary>
        /// The cursor starts hidden here, while Unity's cursor starts visible.
        /// </summary>
        public static bool visible { get; set; }
    }

    /// <summary>Stand-in only: the host's side of the engine (frame loop, registries, scene unload).</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Object> Assets = new List<Object>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private sealed class Messages
        {
            public MethodInfo Awake, OnEnable, OnDisable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDestroy;
            public bool Ticked => Start != null || FixedUpdate != null || Update != null || LateUpdate != null || OnGUI != null;
        }
        private static readonly Dictionary<Type, Messages> _messages = new Dictionary<Type, Messages>();

        private static Messages Of(Type t)
        {
            if (_messages.TryGetValue(t, out Messages m)) return m;
            m = new Messages();
            foreach (FieldInfo f in typeof(Messages).GetFields())
                if (f.FieldType == typeof(MethodInfo)) f.SetValue(m, FindMessage(t, f.Name));
            return _messages[t] = m;
        }

        private static MethodInfo FindMessage(Type t, string name)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo mi = (MethodInfo)typeof(Messages).GetField(message).GetValue(Of(b.GetType()));
            Invoke(b, mi);
        }

        private static void Invoke(MonoBehaviour b, MethodInfo mi)
        {
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(b, null);
                // Any message that returns an IEnumerator, including Update or LateUpdate, starts
                // a coroutine here; Unity does not run Update or LateUpdate as coroutines.
                if (r is IEnumerator e) StartCoroutine(b, e);
            }
            catch (TargetInvocationException e) { Debug.LogError(b.GetType().Name + "." + mi.Name + ": " + e.InnerException); }
        }

        internal static void Added(Component c)
        {
            if (c is Canvas cv) cv.Attached();
            if (c is Camera cam) Camera.All.Add(cam);
            if (!(c is MonoBehaviour b)) return;
            if (Of(b.GetType()).Ticked) Behaviours.Add(b);
            if (c._go.activeInHierarchy) Wake(b);
        }

        private static void Wake(MonoBehaviour b)
        {
            Messages m = Of(b.GetType());
            if (!b._awoken) { b._awoken = true; Invoke(b, m.Awake); }
            if (b._enabled && !b._destroyed) Invoke(b, m.OnEnable);
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b._destroyed) continue;
                if (active) Wake(b);
                else if (b._enabled) Invoke(b, Of(b.GetType()).OnDisable);
            }
            foreach (Transform child in go.transform._children.ToArray())
                if (child._go._activeSelf) ActivationChanged(child._go, active);
        }

        internal static IEnumerable<T> Find<T>(bool all) where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return GameObjects.Where(g => !g._destroyed && (all || g.activeInHierarchy)).Cast<T>().ToList();
            var list = new List<T>();
            if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                foreach (GameObject g in GameObjects)
                {
                    List<Component> cs = g._components;
                    for (int i = 0; i < cs.Count; i++)
                        if (cs[i] is T t && !cs[i]._destroyed && (all || g.activeInHierarchy)) list.Add(t);
                }
            }
            else list.AddRange(Assets.OfType<T>().Where(a => !a._destroyed));
            return list;
        }

        // ---------------- destroy ----------------
        internal static void DestroyNow(Object o)
        {
            if (o._destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform c in go.transform._children.ToArray()) DestroyNow(c._go);
                foreach (Component c in go._components.ToArray()) Kill(c);
                go.transform._parent?._children.Remove(go.transform);
                go._destroyed = true;
                GameObjects.Remove(go);
            }
            else if (o is Transform t) DestroyNow(t._go);
            else if (o is Component c)
            {
                Kill(c);
                c._go._components.Remove(c);
            }
            else
            {
                o._destroyed = true;
                Assets.Remove(o);
            }
        }

        private static void Kill(Component c)
        {
            if (c is Camera cam) Camera.All.Remove(cam);
            if (c is MonoBehaviour b)
            {
                // No OnDisable comes before OnDestroy here, although Unity sends OnDisable first
                // to an active, enabled behaviour that is destroyed.
                if (b._awoken) Invoke(b, Of(b.GetType()).OnDestroy);
                Behaviours.Remove(b);
            }
            c._destroyed = true;
        }

        private static void FlushDestroys()
        {
            Object[] list = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in list) DestroyNow(o);
        }

        /// <summary>Loads another scene: every root object not kept by DontDestroyOnLoad goes.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObjects.ToArray())
                if (!go._destroyed && go.transform._parent == null && !go._dontDestroy) DestroyNow(go);
        }

        // ---------------- instantiate ----------------
        private static readonly HashSet<FieldInfo> NotCopied = new HashSet<FieldInfo>(new[]
        {
            typeof(Transform).GetField("_parent", BindingFlags.Instance | BindingFlags.NonPublic),
            typeof(Transform).GetField("_children", BindingFlags.Instance | BindingFlags.NonPublic),
        });

        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                // The copy keeps the original's name and is not added to Assets, so Find never
                // returns it; Unity gives an instantiated object a (Clone) suffix.
                copy.name = original.name;
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(src, map);
            foreach (KeyValuePair<Object, Object> kv in map.ToList())
                if (kv.Key is Component) CopyFields(kv.Key, kv.Value, map);
            root.name = src.name + "(Clone)";
            Transform rt = root.transform;
            if (parent != null) rt.SetParent(parent, false);
            if (placed) rt.SetPositionAndRotation(pos, rot);
            foreach (Object o in map.Values)
                if (o is Component c && !(c is Transform)) Added(c);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                _activeSelf = src._activeSelf, tag = src.tag, layer = src.layer,
            };
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform._children)
                CopyTree(child._go, map).transform.SetParent(go.transform, false);
            return go;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                if (t == typeof(MonoBehaviour)) continue;
                // Every instance field except readonly ones is copied, private and unserialized
                // ones included, and collections other than arrays and List<T> are shared by
                // reference; Unity's Instantiate copies serialized fields only.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!NotCopied.Contains(f) && !f.IsInitOnly) f.SetValue(to, Remap(f.GetValue(from), map));
            }
        }

        private static object Remap(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a && !(v is string))
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object e in l) copy.Add(Remap(e, map));
                return copy;
            }
            return v;
        }

        // ---------------- coroutines ----------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            Coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner == null || !c.owner._go.activeInHierarchy) { c.done = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogError("Coroutine: " + e); c.done = true; return; }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { c.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.wait = y;
                return;
            }
        }

        private static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.wait)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSecondsRealtime w: return !endOfFrame && Time.unscaledTime >= w.until;
                case WaitForSeconds w: return !endOfFrame && Time.time >= w.until;
                case Coroutine other: return !endOfFrame && other.done;
                default: return !endOfFrame;
            }
        }

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in Coroutines.ToArray())
                if (!c.done && Ready(c, endOfFrame)) Step(c);
            Coroutines.RemoveAll(c => c.done);
        }

        // ---------------- the frame ----------------
        /// <summary>Stand-in only: runs one frame of dt seconds (unscaled).</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            UnityEngine.InputSystem.InputState.BeginFrame();

            MonoBehaviour[] list = Behaviours.ToArray();
            foreach (MonoBehaviour b in list)
                if (!b._started && b.isActiveAndEnabled) { b._started = true; Invoke(b, Of(b.GetType()).Start); }
            // FixedUpdate runs exactly once per frame whatever dt is; Unity runs it once for each
            // fixedDeltaTime step that fits into the elapsed time, which can be zero.
            Run(list, m => m.FixedUpdate);
            UI.LayoutRebuilder.Run();
            Run(Behaviours.ToArray(), m => m.Update);
            RunCoroutines(false);
            Run(Behaviours.ToArray(), m => m.LateUpdate);
            FlushDestroys();
            Application.BeforeRender();
            UI.LayoutRebuilder.Run();
            list = Behaviours.ToArray();
            // OnGUI only ever sees a Layout event and a Repaint event here; Unity also sends it
            // input events such as mouse and key presses.
            Event.current = new Event { type = EventType.Layout };
            Run(list, m => m.OnGUI);
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Run(list, m => m.OnGUI);
            RunCoroutines(true);
            FlushDestroys();
        }

        /// <summary>Stand-in only: runs frames for the given time.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1E-4f; t += dt) Frame(dt);
        }

        private static void Run(MonoBehaviour[] list, Func<Messages, MethodInfo> pick)
        {
            foreach (MonoBehaviour b in list)
            {
                if (!b.isActiveAndEnabled || !b._started) continue;
                Invoke(b, pick(Of(b.GetType())));
            }
        }
    }
}
