// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI), not Unity itself: objects, components,
// transforms, copies and a plain player loop, with only the members that src/ and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        // As in Unity, a destroyed object counts as false.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        /// <summary>Copies the object with its children and components; references inside the
        /// copied hierarchy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copies = new Dictionary<Object, Object>();
            foreach (var o in Hierarchy(original))
            {
                // MemberwiseClone copies every field, private and unserialized ones too, where
                // Unity copies only serialized fields and leaves the rest at their initial values.
                copies[o] = (Object)o.MemberwiseClone();
                foreach (var c in o.components)
                    copies[c] = (Object)c.MemberwiseClone();
            }
            foreach (var copy in copies.Values)
                for (var type = copy.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        field.SetValue(copy, Remap(field.GetValue(copy), copies));
            var root = (GameObject)copies[original];
            root.transform.parentTransform = null;
            root.transform.parent = parent;
            foreach (var copy in copies.Values)
            {
                if (copy is GameObject o)
                    GameObject.all.Add(o);
                else if (copy is Behaviour b)
                {
                    b.started = false;
                    PlayerLoop.Call(b, "Awake");
                }
            }
            return root;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object o)
                return copies.TryGetValue(o, out var copy) ? copy : o;
            // Arrays are returned as they are, so original and copy share one array whose
            // references still point into the original; Unity copies serialized arrays and remaps
            // them like lists.
            if (!(value is IList list) || value is Array)
                return value;
            var remapped = (IList)Activator.CreateInstance(value.GetType());
            foreach (var item in list)
                remapped.Add(Remap(item, copies));
            return remapped;
        }

        private static IEnumerable<GameObject> Hierarchy(GameObject root) =>
            new[] { root }.Concat(root.transform.children.SelectMany(c => Hierarchy(c.gameObject)));

        /// <summary>Destroys a component, or an object with its children, calling OnDestroy.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject o)
            {
                o.transform.parent = null;
                GameObject.all.Remove(o);
                foreach (var child in o.transform.children.ToList())
                    DestroyImmediate(child.gameObject);
                foreach (var c in o.components.ToList())
                    DestroyImmediate(c);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour)
                    PlayerLoop.Call(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            // A new GameObject here gets a RectTransform as its first component, where Unity gives
            // it a plain Transform, so the transform property and the casts to RectTransform work
            // on any object.
            AddComponent<RectTransform>();
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        internal bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even when the object is inactive, while Unity waits until the object
            // becomes active in the hierarchy.
            PlayerLoop.Call(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        internal bool started;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion rotation;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.name == part)) == null)
                    return null;
            return found;
        }

        // Position and scale only; rotation is kept but not applied.
        public Vector3 TransformPoint(Vector3 p)
        {
            var local = new Vector3(localPosition.x + p.x * localScale.x, localPosition.y + p.y * localScale.y, localPosition.z + p.z * localScale.z);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parent != null)
                p = parent.InverseTransformPoint(p);
            return new Vector3((p.x - localPosition.x) / localScale.x, (p.y - localPosition.y) / localScale.y, (p.z - localPosition.z) / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Rect rect;

        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public float yMin => y;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode();
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// The angles are stored as given, while Unity normalizes them, so Euler(0, 0,
        /// -90).eulerAngles.z reads -90 here and 270 in Unity.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
        }
    }

    /// <summary>Unity's player loop in its plainest form: the host calls RunFrame once a frame.</summary>
    public static class PlayerLoop
    {
        /// <summary>Advances Time, then calls Start once and Update on each enabled behaviour of an
        /// active object. An exception is written to the console and the frame goes on, as in Unity.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var behaviours = GameObject.all.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<Behaviour>()).ToList();
            foreach (var b in behaviours.Where(b => b && b.enabled && !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours.Where(b => b && b.enabled))
                Call(b, "Update");
        }

        // Unity finds these methods by name at any visibility, the most derived one first.
        internal static void Call(Component component, string method)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found == null)
                    continue;
                try
                {
                    found.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine($"[Exception] {e.InnerException}");
                }
                return;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour { }
}
