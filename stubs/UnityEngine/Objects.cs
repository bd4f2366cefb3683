// Stand-in for UnityEngine's object model and player loop: Object (a destroyed one equals null),
// GameObject, Component, Transform, Behaviour, MonoBehaviour, and EngineLoop, which runs the
// frames the engine would run (Awake, Update, LateUpdate, coroutines, end-of-frame destroys).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Clone(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            EngineLoop.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Clone(original);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        // Copies the hierarchy and its components; references inside it are pointed at the copy.
        static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = CloneTree(original, map);
            foreach (object o in map.Values)
                if (o is Component c && !(c is Transform)) Remap(c, map);
            return copy;
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            go.active = src.active;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                // MemberwiseClone copies every field, private and non-serialized ones too, while
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // defaults.
                var copy = (Component)c.MemberwiseClone();
                copy.awoken = false;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.children)
                CloneTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        static void Remap(Component c, Dictionary<object, object> map)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(all))
                {
                    object v = f.GetValue(c);
                    if (v is IList list && !(v is Array))
                    {
                        var fresh = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) fresh.Add(e != null && map.TryGetValue(e, out object m) ? m : e);
                        f.SetValue(c, fresh);
                    }
                    else if (v != null && map.TryGetValue(v, out object mapped)) f.SetValue(c, mapped);
                }
        }

        public static void Destroy(Object obj)
        {
            if (!ReferenceEquals(obj, null)) EngineLoop.doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            // A Transform is passed over silently here; Unity refuses to destroy a Transform and
            // logs an error.
            if (obj == null || obj is Transform) return;
            if (obj is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in g.components.ToArray()) Kill(c);
                g.transform.parent?.children.Remove(g.transform);
                EngineLoop.objects.Remove(g);
            }
            else if (obj is Component c)
            {
                Kill(c);
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        static void Kill(Component c)
        {
            if (c.awoken && c is MonoBehaviour b)
            {
                EngineLoop.awake.Remove(b);
                EngineLoop.Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            EngineLoop.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.OnAdded();
            if (activeInHierarchy) EngineLoop.Wake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (Component c in g.components)
                if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in g.transform.children)
                Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual void OnAdded() { }
    }

    // World position, rotation and scale follow the parent.
    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parent.rotation) * (value - parent.position), s = parent.lossyScale;
                localPosition = new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        internal Vector3 TransformPoint(Vector3 local) => position + rotation * Vector3.Scale(lossyScale, local);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Attach(newParent);
            if (worldPositionStays) { position = pos; rotation = rot; }
            EngineLoop.Wake(gameObject);
        }

        internal void Attach(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public void LookAt(Vector3 worldPosition) => rotation = Quaternion.LookRotation(worldPosition - position);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it sends no OnEnable or OnDisable as Unity's property
        /// does; it only keeps Update and LateUpdate from reaching the behaviour.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            // Returns nothing here, while Unity returns a Coroutine object; as in Unity, the first
            // step runs at once.
            if (EngineLoop.Advance(this, routine)) EngineLoop.routines.Add((this, routine));
        }
    }

    // The engine's player loop. The host calls RunFrame about 60 times a second.
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> awake = new List<MonoBehaviour>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Send("Update");
            foreach (var r in routines.ToArray())
                if (!Advance(r.owner, r.routine)) routines.Remove(r);
            Send("LateUpdate");
            foreach (Object o in doomed.ToArray()) Object.DestroyImmediate(o);
            doomed.Clear();
        }

        // Destroys every object of the scene (a new host boot starts from nothing).
        public static void Reset()
        {
            foreach (GameObject g in objects.ToArray())
                if (g.transform.parent == null) Object.DestroyImmediate(g);
            routines.Clear();
            doomed.Clear();
        }

        static void Send(string message)
        {
            foreach (MonoBehaviour b in awake.ToArray())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        internal static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Engine] {message} of {b.GetType().Name}: {e.InnerException}"); }
        }

        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (Component c in g.components.ToArray()) Wake(c);
            foreach (Transform child in g.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed || !(c is MonoBehaviour b)) return;
            c.awoken = true;
            awake.Add(b);
            // Only Awake is sent: this stub never sends OnEnable or Start, which Unity sends after
            // Awake and before the first Update.
            Call(b, "Awake");
        }

        // One step of a coroutine; any yielded value waits one frame. False when it has ended.
        internal static bool Advance(MonoBehaviour owner, IEnumerator routine)
        {
            // Only a destroyed owner ends a coroutine here; Unity also stops the coroutines of a
            // behaviour whose GameObject is deactivated.
            if (owner.destroyed) return false;
            try { return routine.MoveNext(); }
            catch (Exception e) { Console.WriteLine($"[Engine] coroutine of {owner.GetType().Name}: {e}"); return false; }
        }
    }
}
