// Stand-in for UnityEngine's object model: Object (with Unity's null semantics after Destroy),
// GameObject with its components and Transform tree, Instantiate that clones a hierarchy, the
// MonoBehaviour messages and coroutines, and Time. StandIn.Frames is the small frame loop that plays
// the engine's part: it calls Start/Update/LateUpdate/OnGUI, steps coroutines, advances Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine's object model in plain C#. GameObjects own a component list and a
    /// Transform tree, and AddComponent or activation sends Awake through StandIn.Frames.Send and
    /// registers each MonoBehaviour in the live list. Frames.Frame then drives Start, Update,
    /// coroutines, LateUpdate, camera post-render and OnGUI in fixed 0.05-second steps of simulated
    /// time. Destroy marks objects dead, so the overloaded == treats them as null. Instantiate
    /// clones a hierarchy field by field and remaps references to point at the copies.
    /// </summary>
    public class Object
    {
        static int s_nextId;
        int m_id = ++s_nextId;
        internal bool m_destroyed;
        string m_name;
        /// <summary>A component's name is its GameObject's.</summary>
        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.name : m_name;
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.name = value; else m_name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Dead(this);
        public override int GetHashCode() => m_id;
        /// <summary>
        /// Gives the bare name, whereas Unity appends the object's type in parentheses.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Takes effect at once: OnDisable and OnDestroy run inside this call, and the object
        /// compares equal to null right after it. Unity instead delays the actual destruction until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        internal Object CloneShell()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones,
            // whereas Unity's Instantiate copies only serialized fields.
            Object o = (Object)MemberwiseClone();
            o.m_id = ++s_nextId;
            o.m_destroyed = false;
            return o;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null);
            Transform t = clone is GameObject g ? g.transform : ((Component)(Object)clone).transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneShell();
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (Object o in map.Values) Remap(o, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Object o in map.Values) if (o is Component c) c.gameObject.WakeUp(c);
            return (T)map[original];
        }

        // References into the copied hierarchy point at the copies, as in Unity.
        static void Remap(Object o, Dictionary<Object, Object> map)
        {
            for (Type t = o.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(o) is Object v && map.TryGetValue(v, out Object nv))
                        f.SetValue(o, nv);
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        Transform m_transform;
        bool m_active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_transform = rect ? new RectTransform() : new Transform();
            Attach(m_transform);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public int layer { get; set; }
        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was && !activeInHierarchy) SendDisable(this);
            // Only Awake is sent when an object becomes active; unlike Unity, this stub never
            // sends OnEnable.
            if (!was && activeInHierarchy) WakeTree(this);
        }

        static void SendDisable(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) if (c is Behaviour b && b.enabled) StandIn.Frames.Send(b, "OnDisable");
            foreach (Transform t in go.m_transform.m_children.ToArray()) if (t.gameObject.m_active) SendDisable(t.gameObject);
        }

        static void WakeTree(GameObject go)
        {
            foreach (Component c in go.m_components.ToArray()) go.WakeUp(c);
            foreach (Transform t in go.m_transform.m_children.ToArray()) if (t.gameObject.m_active) WakeTree(t.gameObject);
        }

        internal void WakeUp(Component c)
        {
            if (c is MonoBehaviour mb && activeInHierarchy && !mb.m_awake)
            {
                mb.m_awake = true;
                StandIn.Frames.Add(mb);
                StandIn.Frames.Send(mb, "Awake");
            }
        }

        void Attach(Component c) { c.m_gameObject = this; m_components.Add(c); }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            WakeUp(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default(T);

        internal void Collect<T>(List<T> into, bool includeInactive, bool deep)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) into.Add(t);
            if (deep) foreach (Transform ch in m_transform.m_children) ch.gameObject.Collect(into, includeInactive, true);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, includeInactive, true); }

        internal void DestroyTree()
        {
            foreach (Transform t in m_transform.m_children.ToArray()) t.gameObject.DestroyTree();
            if (activeInHierarchy) SendDisable(this);
            foreach (Component c in m_components.ToArray()) { if (c is MonoBehaviour mb && mb.m_awake) StandIn.Frames.Send(mb, "OnDestroy"); c.m_destroyed = true; }
            m_transform.SetParent(null, true);
            m_destroyed = true;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)CloneShell();
            map[this] = copy;
            copy.m_components = new List<Component>();
            foreach (Component c in m_components)
            {
                if (c.m_destroyed) continue;
                var cc = (Component)c.CloneShell();
                cc.m_gameObject = copy;
                if (cc is MonoBehaviour mb) { mb.m_awake = false; mb.m_started = false; }
                cc.Cloned();
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            copy.m_transform = (Transform)map[m_transform];
            copy.m_transform.m_children = new List<Transform>();
            copy.m_transform.m_parent = null;
            foreach (Transform ch in m_transform.m_children)
            {
                GameObject cg = ch.gameObject.CloneTree(map);
                cg.m_transform.m_parent = copy.m_transform;
                copy.m_transform.m_children.Add(cg.m_transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        /// <summary>A component made by Instantiate (no constructor ran) registers where its kind must.</summary>
        internal virtual void Cloned() { }
        public Transform transform => m_gameObject.transform;
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() { var l = new List<T>(); m_gameObject.Collect(l, true, false); return l.ToArray(); }

        public T GetComponentInParent<T>()
        {
            // Walks up through inactive objects too, whereas Unity's parameterless
            // GetComponentInParent returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void DestroyComponent()
        {
            if (this is Behaviour b && b.enabled && m_gameObject.activeInHierarchy) StandIn.Frames.Send(b, "OnDisable");
            if (this is MonoBehaviour mb && mb.m_awake) StandIn.Frames.Send(mb, "OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }

        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in at.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            // Only position and rotation are restored; Unity's SetParent with worldPositionStays
            // also adjusts localScale to keep the world scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        static Vector3 Mul(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        static float Nz(float f) => Math.Abs(f) < 1e-6f ? 1f : f;
        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        internal Vector3 LossyScale() => m_parent == null ? localScale : Mul(m_parent.LossyScale(), localScale);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.position + m_parent.rotation * Mul(m_parent.LossyScale(), m_localPosition);
            set
            {
                if (m_parent == null) { m_localPosition = value; return; }
                Vector3 v = Inverse(m_parent.rotation) * (value - m_parent.position), s = m_parent.LossyScale();
                m_localPosition = new Vector3(v.x / Nz(s.x), v.y / Nz(s.y), v.z / Nz(s.z));
            }
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Inverse(m_parent.rotation) * value;
        }

        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => m_localRotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
    }

    /// <summary>UI layout: a rectangle placed in its parent's rectangle by anchors, pivot, position and size (a root fills the screen).</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta = sizeDelta - d; anchoredPosition = anchoredPosition + Mul(d, Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta = sizeDelta + d; anchoredPosition = anchoredPosition + Mul(d, pivot); }
        }

        /// <summary>The rectangle in screen pixels.</summary>
        Rect ScreenRect()
        {
            Rect p = parent is RectTransform pr ? pr.ScreenRect() : new Rect(0f, 0f, Screen.width, Screen.height);
            if (!(parent is RectTransform)) return p;
            float ax = p.x + anchorMin.x * p.width, ay = p.y + anchorMin.y * p.height;
            float aw = (anchorMax.x - anchorMin.x) * p.width, ah = (anchorMax.y - anchorMin.y) * p.height;
            float w = aw + sizeDelta.x, h = ah + sizeDelta.y;
            float px = ax + aw * pivot.x + anchoredPosition.x, py = ay + ah * pivot.y + anchoredPosition.y;
            return new Rect(px - pivot.x * w, py - pivot.y * h, w, h);
        }

        public Rect rect { get { Rect r = ScreenRect(); return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height); } }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = ScreenRect();
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                // Turning a Behaviour back on sends nothing in this stub, whereas Unity sends
                // OnEnable when an enabled flag becomes true on an active object.
                if (!value && gameObject != null && gameObject.activeInHierarchy) StandIn.Frames.Send(this, "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;
        public Coroutine StartCoroutine(IEnumerator routine) => StandIn.Frames.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float WaitUntil;
        internal bool EndOfFrame;
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public sealed class WaitForEndOfFrame { }

    public static class Time
    {
        public static float unscaledTime => StandIn.Frames.Now;
        /// <summary>
        /// Follows the simulated clock like unscaledTime, whereas Unity reports the real time
        /// elapsed since startup.
        /// </summary>
        public static float realtimeSinceStartup => StandIn.Frames.Now;
    }

    public static class Debug
    {
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning: Unity] " + message);
    }
}

namespace StandIn
{
    using UnityEngine;

    /// <summary>The engine's frame loop, in simulated time with a fixed step.</summary>
    public static class Frames
    {
        public const float Step = 0.05f;
        public static float Now { get; private set; }
        /// <summary>Runs at the end of every frame (the game stand-in clears its pressed keys here).</summary>
        public static event Action EndOfFrame;

        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Add(MonoBehaviour mb) => s_live.Add(mb);

        static MethodInfo Find(Type t, string message)
        {
            if (s_methods.TryGetValue((t, message), out MethodInfo m)) return m;
            for (Type at = t; at != null && m == null; at = at.BaseType)
                m = at.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_methods[(t, message)] = m;
        }

        /// <summary>Calls a message method by name, as Unity does; an exception is logged, not thrown.</summary>
        public static void Send(Component c, string message)
        {
            MethodInfo m = Find(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogWarning(c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            Resume(co);
            return co;
        }

        static void Resume(Coroutine co)
        {
            bool more;
            try { more = co.Routine.MoveNext(); }
            catch (Exception e) { Debug.LogWarning("coroutine: " + e); more = false; }
            s_routines.Remove(co);
            if (!more) return;
            object y = co.Routine.Current;
            co.WaitUntil = y is WaitForSecondsRealtime w ? Now + w.Seconds : Now;
            co.EndOfFrame = y is WaitForEndOfFrame;
            s_routines.Add(co);
        }

        static bool Alive(Component c) => c != null && c.gameObject.activeInHierarchy;

        /// <summary>One frame: Start, Update, coroutines, LateUpdate, camera callbacks, OnGUI, end-of-frame coroutines.</summary>
        public static void Frame()
        {
            Now += Step;
            s_live.RemoveAll(b => b == null);
            MonoBehaviour[] live = s_live.ToArray();
            foreach (MonoBehaviour b in live)
                if (Alive(b) && b.enabled && !b.m_started) { b.m_started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in live) if (Alive(b) && b.enabled) Send(b, "Update");
            RunRoutines(false);
            foreach (MonoBehaviour b in live) if (Alive(b) && b.enabled) Send(b, "LateUpdate");
            Camera.All.RemoveAll(c => c == null);
            foreach (Camera cam in Camera.All.ToArray()) if (Alive(cam) && cam.enabled) Camera.PostRender(cam);
            GUI.Drawn.Clear();
            Event.current = new Event(EventType.Repaint);
            foreach (MonoBehaviour b in live) if (Alive(b) && b.enabled) Send(b, "OnGUI");
            Event.current = null;
            RunRoutines(true);
            EndOfFrame?.Invoke();
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_routines.ToArray())
            {
                if (!Alive(co.Owner)) { s_routines.Remove(co); continue; }
                if (co.EndOfFrame == endOfFrame && co.WaitUntil <= Now) Resume(co);
            }
        }

        /// <summary>Runs frames for the given stretch of simulated time.</summary>
        public static void Run(float seconds)
        {
            for (float until = Now + seconds; Now < until - 1e-4f;) Frame();
        }

        /// <summary>Runs frames until the condition holds, at most the given simulated time; true when it held.</summary>
        public static bool RunUntil(Func<bool> done, float seconds)
        {
            for (float until = Now + seconds; !done(); Frame()) if (Now >= until) return false;
            return true;
        }
    }
}
