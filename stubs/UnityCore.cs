// Stand-in for the UnityEngine scene model: objects, game objects with real hierarchy and
// components, transforms, behaviours, time, screen and the frame loop the engine runs. Nothing is
// rendered.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, DontSave = 52 }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool Destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        internal void NewIdentity() { _id = ++_nextId; Destroyed = false; RenewPointer(); }

        /// <summary>
        /// This destroys at once, so the object compares equal to null straight away; Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (!(obj is null)) obj.OnDestroy(); }
        public static void Destroy(Object obj, float t) { if (!(obj is null)) Host.Later(Time.time + t, obj); }
        /// <summary>
        /// The body is empty here; in Unity this moves a root object into a scene that survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Game objects, or components of a type, that live in the scene.</summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var found = new List<T>();
            foreach (var go in GameObject.All)
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go.Components) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
        internal virtual void OnDestroy() => Destroyed = true;

        /// <summary>Copies a game object and its whole subtree under <paramref name="parent"/>, keeping local values.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            // Unity names the copy after the original with "(Clone)" appended; here the copy keeps
            // the original name unchanged.
            var copy = original.CloneTree(map);
            // References inside the copied tree are pointed at the copies, as the engine does.
            foreach (var c in map.Values)
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped))
                            f.SetValue(c, mapped);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && Destroyed;
        public override int GetHashCode() => _id;
        /// <summary>
        /// Unity's ToString gives the name followed by the type in parentheses; this returns the
        /// name alone.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public int layer { get; set; }
        public GameObject gameObject => this;

        public GameObject(string name) : this(name, true) { }
        public GameObject() : this("New Game Object") { }
        private GameObject(string name, bool withTransform)
        {
            this.name = name;
            if (withTransform) { transform = new Transform(); Attach(transform); }
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only flips the flag, so no OnEnable or OnDisable runs, unlike in Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        private void Attach(Component c) { c.gameObject = this; Components.Add(c); }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                if (transform is T same) return same;
                var t = (Transform)Activator.CreateInstance(typeof(T), true);
                transform.MoveTo(t);
                Components[Components.IndexOf(transform)] = t;
                t.gameObject = this;
                transform = t;
                return (T)(Component)t;
            }
            var c = (T)Activator.CreateInstance(typeof(T), true);
            if (c.NeedsRectTransform && !(transform is RectTransform)) AddComponent<RectTransform>();
            Attach(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) if (c is T t && !c.Destroyed) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (var c in go.Components) if (c is T t && !c.Destroyed) found.Add(t);
            for (int i = 0; i < go.transform.childCount; i++) Collect(go.transform.GetChild(i).gameObject, found, includeInactive);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false) { activeSelf = activeSelf, layer = layer };
            map[this] = copy;
            foreach (var c in Components)
            {
                var cc = c.CloneFor(copy);
                map[c] = cc;
                copy.Components.Add(cc);
                if (c == transform) copy.transform = (Transform)cc;
            }
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal override void OnDestroy()
        {
            if (Destroyed) return;
            base.OnDestroy();
            All.Remove(this);
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.OnDestroy();
            foreach (var c in Components) c.Destroyed = true;
            transform.SetParent(null, true);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        internal virtual bool NeedsRectTransform => false;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() where T : class => gameObject.GetComponentsInChildren<T>();
        public T GetComponentInChildren<T>() where T : class { var a = gameObject.GetComponentsInChildren<T>(); return a.Length > 0 ? a[0] : null; }
        public T GetComponentInParent<T>() where T : class
        {
            // This walks up regardless of active state, whereas Unity's GetComponentInParent skips
            // inactive objects unless asked to include them.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            // MemberwiseClone copies every field, private ones included, while Unity's Instantiate
            // copies only serialized fields.
            var c = (Component)MemberwiseClone();
            c.NewIdentity();
            c.gameObject = owner;
            return c;
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            // World position and rotation are kept but localScale is left as is, whereas Unity
            // also adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = wp; rotation = wr; }
        }

        /// <summary>Hands this transform's place in the hierarchy to a replacement (RectTransform).</summary>
        internal void MoveTo(Transform t)
        {
            t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
            if (_parent != null) { t._parent = _parent; _parent._children[_parent._children.IndexOf(this)] = t; }
            foreach (var c in _children) { c._parent = t; t._children.Add(c); }
            _children.Clear(); _parent = null;
        }

        internal override Component CloneFor(GameObject owner)
        {
            var t = new Transform();
            CopyInto(t, owner);
            return t;
        }
        internal void CopyInto(Transform t, GameObject owner)
        {
            t.gameObject = owner; t.name = name;
            t.localPosition = localPosition; t.localRotation = localRotation; t.localScale = localScale;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable fixed values here; in Unity, Screen.width and height are read-only
        /// and report the current window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// This is writable here so the host can switch focus; in Unity, isFocused is read-only and
        /// follows the player window.
        /// </summary>
        public static bool isFocused { get; set; } = true;
    }

    public enum ColorSpace { Gamma, Linear }

    public static class QualitySettings
    {
        /// <summary>
        /// In Unity this is read-only, and the project setting decides it.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    /// <summary>
    /// The engine's player loop, which the host runs: each Step advances the clock, calls Update on
    /// every enabled behaviour whose object is active, then carries out delayed destroys.
    /// </summary>
    public static class Host
    {
        private static readonly List<(float at, Object obj)> _later = new List<(float, Object)>();
        internal static void Later(float at, Object obj) => _later.Add((at, obj));

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            var behaviours = new List<MonoBehaviour>();
            foreach (var go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.Components) if (c is MonoBehaviour mb && mb.enabled) behaviours.Add(mb);
            foreach (var mb in behaviours)
            {
                if (mb.Destroyed) continue;
                var m = FindUpdate(mb.GetType());
                if (m == null) continue;
                try { m.Invoke(mb, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Unity] Update of " + mb.GetType().Name + " threw: " + e.InnerException); }
            }
            for (int i = _later.Count - 1; i >= 0; i--)
                if (_later[i].at <= Time.time) { Object.Destroy(_later[i].obj); _later.RemoveAt(i); }
        }

        private static MethodInfo FindUpdate(Type t)
        {
            for (; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                // Only Update is looked up, so no Awake, Start, OnEnable or LateUpdate ever runs,
                // unlike in Unity's player loop.
                var m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
