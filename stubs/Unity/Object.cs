// Stand-in for UnityEngine's object model: Object (destroyed objects compare equal to null), GameObject,
// Component, Behaviour, MonoBehaviour and ScriptableObject, with Unity's Find*, Instantiate and Destroy rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int _nextId;
        internal int _id = ++_nextId;
        internal bool _destroyed;
        private string _name;

        public Object() { if (!(this is Component) && !(this is GameObject)) Engine.Assets.Add(this); }

        public virtual string name { get => _name ?? ""; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = Dead(a), bn = Dead(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && _destroyed);
        public override int GetHashCode() => _id;

        /// <summary>Deferred: the object stays usable until the end of the current Update loop.</summary>
        public static void Destroy(Object o) { if (!Dead(o)) Engine.PendingDestroy.Add(o); }
        /// <summary>
        /// The delay is ignored, so the object is queued for the same deferred destruction as
        /// Destroy(o); Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) { if (!Dead(o)) Engine.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject._dontDestroy = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Engine.Clone(original, parent, true, position, rotation);

        /// <summary>Components of active GameObjects, oldest first.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
        /// <summary>
        /// The sort mode is ignored and the result always comes back oldest first, even for
        /// FindObjectsSortMode.None, which in Unity promises no order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();
        public static T FindObjectOfType<T>() where T : Object => Engine.Find<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true, _dontDestroy;
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            Engine.GameObjects.Add(this);
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t._parent)
                    if (!t._go._activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.ActivationChanged(this, now);
        }

        /// <summary>
        /// Any string is compared as it stands, so an undefined tag just gives false here; Unity
        /// reports an error for a tag that is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        internal Component Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t)
        {
            foreach (Component c in _components)
                if (!c._destroyed && t.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool inactive, List<T> list)
        {
            if (!inactive && !t._go.activeInHierarchy) return;
            list.AddRange(t._go.GetComponents<T>());
            foreach (Transform c in t._children.ToArray()) Collect(c, inactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy) list.AddRange(t._go.GetComponents<T>());
            return list.ToArray();
        }

        /// <summary>The first active object of that name.</summary>
        public static GameObject Find(string name) => Engine.GameObjects.FirstOrDefault(g => !g._destroyed && g.activeInHierarchy && g.name == name);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            // Every primitive gets a MeshRenderer and a BoxCollider, whatever its type, and no
            // MeshFilter; Unity adds a MeshFilter and a collider shaped for the primitive, such as
            // a SphereCollider for a sphere.
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type t) => _go.GetComponent(t);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => _go.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_go.activeInHierarchy && this is MonoBehaviour mb) Engine.Send(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal bool done;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float until;
        /// <summary>
        /// The end time is fixed when the instance is built, so a WaitForSeconds kept and yielded
        /// again does not wait a second time; Unity starts counting each time the instance is
        /// yielded.
        /// </summary>
        public WaitForSeconds(float seconds) { until = Time.time + seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float seconds) { until = Time.unscaledTime + seconds; }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true).ToArray();
    }
}
