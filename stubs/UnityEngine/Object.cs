// Stands in for the engine's objects (UnityEngine): objects that read as null once destroyed,
// game objects with components and a transform tree, behaviours whose Awake, OnEnable,
// OnDisable, OnDestroy and Update the engine calls by name, time, and the host's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        /// <summary>
        /// Gives only the name, where the engine's ToString adds the type in brackets after it.
        /// </summary>
        public override string ToString() => name;

        // Carried out at the end of the current frame, as in the engine.
        public static void Destroy(Object o)
        {
            if (!Dead(o) && !Frames.s_doomed.Contains(o)) Frames.s_doomed.Add(o);
        }

        internal virtual void DestroyNow() { m_destroyed = true; }

        // Every component of the type on an active object.
        public static T[] FindObjectsOfType<T>()
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all) if (go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.Copy(source, null);
            copy.name = source.name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.Woken();
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }
    }

    public sealed class GameObject : Object
    {
        // Every game object that is not destroyed, in the order made: the frame loop's list.
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            s_all.Add(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => !m_destroyed && m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_active) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Switched(activeInHierarchy);
        }

        // Behaviours below here wake, or are enabled or disabled, as the hierarchy switches.
        private void Switched(bool on)
        {
            if (on) { Woken(); return; }
            foreach (Behaviour b in Subtree<Behaviour>(true)) if (b.m_awake && b.enabled) b.Call("OnDisable");
        }

        // Awake once and OnEnable for every behaviour now active, parents first.
        internal void Woken()
        {
            if (!activeInHierarchy) return;
            foreach (Behaviour b in Subtree<Behaviour>(false))
            {
                if (!b.m_awake) { b.m_awake = true; b.Call("Awake"); }
                if (b.enabled && !b.m_destroyed) b.Call("OnEnable");
            }
        }

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                b.m_awake = true;
                b.Call("Awake");
                if (b.enabled && !b.m_destroyed) b.Call("OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.Find(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.FindAll(c => !c.m_destroyed && c is T).ConvertAll(c => (T)(object)c).ToArray();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            List<T> all = Subtree<T>(false);
            return all.Count > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Subtree<T>(includeInactive).ToArray();

        // This object and those under it, depth first; inactive ones only when asked for.
        internal List<T> Subtree<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (m_destroyed || (!includeInactive && !activeInHierarchy)) return list;
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) list.Add(t);
            foreach (Transform child in transform.m_children) list.AddRange(child.gameObject.Subtree<T>(includeInactive));
            return list;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool was = activeInHierarchy;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray())
            {
                if (c is Behaviour b && b.m_awake && was && b.enabled) b.Call("OnDisable");
                c.DestroyNow();
            }
            m_destroyed = true;
            transform.SetParent(null, true);
            s_all.Remove(this);
        }

        // A copy of the object, its components and its children, under the given parent. Fields
        // pointing inside the copied tree point into the copy; plain data is copied; assets and
        // prefabs stay shared.
        internal static GameObject Copy(GameObject source, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CopyTree(source, parent, map);
            // Every instance field below the engine's base classes is copied, private and unmarked
            // ones too, where the engine copies only the fields it serializes and leaves the rest
            // as a new instance has them.
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Value is Component c && !(c is Transform))
                    for (Type t = c.GetType(); t != typeof(Behaviour) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            f.SetValue(c, CopyValue(f.GetValue(pair.Key), map));
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)made).enabled = b.enabled;
                copy.Attach(made);
                map[c] = made;
            }
            foreach (Transform child in source.transform.m_children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (v is Object o) return map.TryGetValue(o, out object to) ? to : o;
            if (map.TryGetValue(v, out object done)) return done;
            Type type = v.GetType();
            if (v is Array a)
            {
                Array arr = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            }
            if (v is IList list && type.IsGenericType)
            {
                var made = (IList)Activator.CreateInstance(type);
                map[v] = made;
                foreach (object item in list) made.Add(CopyValue(item, map));
                return made;
            }
            if (!type.IsValueType && !type.IsSerializable) return v;
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            if (!type.IsValueType) map[v] = clone;
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                f.SetValue(clone, CopyValue(f.GetValue(v), map));
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Behaviour b && b.m_awake) b.Call("OnDestroy");
            m_destroyed = true;
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awake;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (value == m_enabled) return;
                m_enabled = value;
                if (m_awake && gameObject != null && gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject.activeInHierarchy;

        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        // The engine finds these messages by name, private ones too, as it does in the game.
        internal void Call(string message)
        {
            string key = GetType().FullName + "." + message;
            if (!s_methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(Behaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            // A failing message is written to standard error here, where the engine logs it to its
            // own console; in both, the other behaviours still get their messages.
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + message + " failed: " + e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    // The host's frame loop: time goes on, Update runs on active behaviours, then the frame's
    // destroys are carried out.
    public static class Frames
    {
        internal static readonly List<Object> s_doomed = new List<Object>();

        /// <summary>
        /// Update is the only message a frame sends: Start, which the engine calls once before a
        /// behaviour's first Update, is never called in this stub, nor are LateUpdate and
        /// FixedUpdate.
        /// </summary>
        public static void Step(float seconds)
        {
            Time.time += seconds;
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                    if (c is Behaviour b && b.m_awake && b.isActiveAndEnabled) b.Call("Update");
            }
            EndFrame();
        }

        // Passes the given time in frames of a fiftieth of a second.
        public static void Run(float seconds)
        {
            for (float done = 0f; done < seconds - 1e-4f; done += 0.02f) Step(0.02f);
        }

        public static void EndFrame()
        {
            while (s_doomed.Count > 0)
            {
                Object o = s_doomed[0];
                s_doomed.RemoveAt(0);
                o.DestroyNow();
            }
        }

        // A new world: every object there was is destroyed, and time starts again.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.s_all.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
            EndFrame();
            Time.time = 0f;
        }
    }
}
