/*
 * Stand-in for the Unity engine's core (UnityEngine): objects and components, transforms, a frame
 * clock that advances only when the start calls Time.Step, Invoke by name, delayed Destroy and
 * FindObjectsOfType. It is not the engine; it runs the plug-in's code in a plain process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Live objects join one shared scene list when they are built, but prefabs do not. Time.Step
    /// is the only thing that runs Invokes, delayed destruction and Update, and message methods are
    /// found by reflection and cached per type.
    /// </summary>
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o, float t = 0f)
        {
            // In this stub a zero delay destroys the object at once, so it reads as false and its
            // OnDestroy has already run when Destroy returns. Unity always waits until the end of
            // the current frame.
            if (t > 0f) Scene.Later.Add((Time.realtimeSinceStartup + t, o));
            else Scene.Remove(o);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject copy = GameObject.Copy(original as GameObject, false);
            copy.transform.position = position; copy.transform.rotation = rotation;
            copy.Start();
            return copy as T;
        }

        /// <summary>
        /// This returns components of inactive objects too, whereas Unity's FindObjectsOfType
        /// leaves inactive objects out.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Scene.Objects.Where(g => g && !g.InPrefab).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool prefab;
        bool active = true;
        public int layer;
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        /// <summary>A prefab, or an object placed under one, which then belongs to that prefab.</summary>
        internal bool InPrefab => prefab || (transform.parent != null && transform.parent.gameObject.InPrefab);
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name) : this(name, false) => Start();
        public GameObject(string name, params Type[] types) : this(name, types.Contains(typeof(RectTransform)))
        {
            foreach (Type type in types.Where(t => t != typeof(RectTransform))) Attach(type);
            Start();
        }
        GameObject(string name, bool rect, bool asPrefab = false)
        {
            this.name = name; prefab = asPrefab;
            Attach(rect ? typeof(RectTransform) : typeof(Transform));
            if (!prefab) Scene.Objects.Add(this);
        }

        /// <summary>A prefab, as the start loads one: it keeps components but never wakes, updates or collides.</summary>
        public static GameObject Prefab(string name, params Type[] types)
        {
            GameObject g = new GameObject(name, false, true);
            foreach (Type type in types) g.Attach(type);
            return g;
        }

        /// <summary>Copies the components (not the children) of a prefab or live object.</summary>
        internal static GameObject Copy(GameObject original, bool asPrefab)
        {
            GameObject g = new GameObject(original.name, original.transform is RectTransform, asPrefab) { layer = original.layer };
            g.components.Clear();
            foreach (Component c in original.components)
            {
                Component copy = c.Clone();
                copy.gameObject = g;
                g.components.Add(copy);
            }
            if (!asPrefab) g.name = original.name + "(Clone)";
            return g;
        }

        internal void Start()
        {
            if (prefab) return;
            // Only Awake is sent here. This stub never sends OnEnable or Start, which Unity sends
            // after Awake.
            foreach (Component c in components.ToArray()) Scene.Call(c, "Awake");
        }

        Component Attach(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is ParticleSystem) Attach(typeof(ParticleSystemRenderer));
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            Component c = Attach(typeof(T));
            if (!prefab) Scene.Call(c, "Awake");
            return (T)c;
        }

        /// <summary>
        /// Unity sends OnEnable or OnDisable when this changes; this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type);
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return [];
            return components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Instantiate's copy: a new component with the public fields copied, as the engine copies
        /// serialized fields; a component whose data must not be shared copies it deeper.
        /// </summary>
        internal virtual Component Clone()
        {
            Component copy = (Component)Activator.CreateInstance(GetType(), true);
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!field.IsInitOnly) field.SetValue(copy, field.GetValue(this));
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string method, float time) => Scene.Invokes.Add((Time.realtimeSinceStartup + time, this, method));
        public void CancelInvoke(string method) => Scene.Invokes.RemoveAll(i => i.Target == this && i.Method == method);
    }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            // When worldPositionStays is false, Unity keeps the local position, so the world
            // position follows the parent. This stub instead puts the object exactly on the
            // parent's position.
            if (!worldPositionStays && value != null) position = value.position;
        }

        /// <summary>Scales and offsets a local point; rotations are not modelled.</summary>
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(localScale, point);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>
        /// Steps one frame: advances the clock, runs due Invokes and delayed Destroys, calls Update on
        /// every enabled component of an active object, then releases the pressed keys.
        /// </summary>
        public static void Step(float seconds)
        {
            realtimeSinceStartup += seconds; deltaTime = seconds;
            foreach (var due in Scene.Invokes.Where(i => i.Due <= realtimeSinceStartup).ToArray())
            {
                Scene.Invokes.Remove(due);
                if (due.Target) Scene.Call(due.Target, due.Method);
            }
            foreach (var due in Scene.Later.Where(l => l.Due <= realtimeSinceStartup).ToArray())
            {
                Scene.Later.Remove(due);
                Scene.Remove(due.Target);
            }
            foreach (Component c in Scene.Objects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.ToArray()))
                if (c && (c is not Behaviour b || b.enabled) && c.gameObject.activeInHierarchy) Scene.Call(c, "Update");
            ZInput.EndFrame();
        }
    }

    /// <summary>The live objects, pending Invokes and delayed Destroys, and the message calls.</summary>
    internal static class Scene
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<(float Due, MonoBehaviour Target, string Method)> Invokes = new();
        internal static readonly List<(float Due, Object Target)> Later = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static void Call(Component c, string method)
        {
            if (!methods.TryGetValue((c.GetType(), method), out MethodInfo info))
            {
                for (Type t = c.GetType(); t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(c.GetType(), method)] = info;
            }
            info?.Invoke(c, null);
        }

        internal static void Remove(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) Remove(child.gameObject);
                foreach (Component c in g.components.ToArray()) Remove(c);
                Objects.Remove(g);
            }
            else if (o is Component c)
            {
                Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }
}
