// Stand-in for the Unity engine, which can't be had here: only the members that MountTweaks, its example
// and its tests call. Objects, components, transforms and their math, and a frame step that the host
// calls; no rendering or physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { E, G, W, F9, LeftShift, LeftControl, Escape }

    public enum PrimitiveType { Cube, Cylinder }

    public class Object
    {
        bool m_destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) => obj is not null && !obj.m_destroyed;

        /// <summary>
        /// Copies the original's hierarchy with each component's public fields, pointing references into
        /// the original at their copies, and wakes the copy once all of it stands.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.Copy(null, copies);
            copy.name = original.name + "(Clone)";
            foreach ((Object from, Object to) in copies)
            {
                if (to is not Component)
                    continue;
                // Only public fields are copied here, not properties or private fields; Unity also
                // copies private fields marked SerializeField.
                foreach (FieldInfo field in to.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    object value = field.GetValue(from);
                    field.SetValue(to, value is Object obj && copies.TryGetValue(obj, out Object mapped) ? mapped : value);
                }
            }
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                behaviour.Wake();
            return copy;
        }

        /// <summary>
        /// This stub destroys at once: the object is detached, its children and components go, and
        /// OnDestroy runs within this call. Unity waits until the end of the frame, so
        /// DestroyImmediate matches Destroy only in this stub.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                foreach (Transform child in go.transform.m_children.ToArray())
                    Destroy(child.gameObject);
                foreach (Component component in go.m_components.ToArray())
                    Destroy(component);
            }
            if (obj is MonoBehaviour behaviour && MonoBehaviour.s_awake.Remove(behaviour))
                behaviour.Call("OnDestroy");
            if (obj is Component removed)
                removed.gameObject.m_components.Remove(removed);
            obj.m_destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        bool m_active = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform), false);
        }

        public Transform transform { get; }

        public bool activeInHierarchy => m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Activating wakes the behaviours that now stand in an active hierarchy.</summary>
        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here, unlike Unity, which sends them when an
            // object's active state changes.
            m_active = value;
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
                behaviour.Wake();
        }

        /// <summary>
        /// Every primitive gets a plain Renderer and a BoxCollider here. Unity adds a MeshFilter
        /// and a MeshRenderer, and gives a cylinder a CapsuleCollider instead.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<Renderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T), true);

        internal Component Add(Type type, bool wake)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            if (wake && component is MonoBehaviour behaviour)
                behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's components first, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
                return Array.Empty<T>();
            return m_components.OfType<T>()
                .Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        internal GameObject Copy(Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { layer = layer, m_active = m_active };
            copy.transform.SetParent(parent, false);
            copies[this] = copy;
            foreach (Component component in m_components)
                copies[component] = component is Transform ? copy.transform : copy.Add(component.GetType(), false);
            foreach (Transform child in transform.m_children)
                child.gameObject.Copy(copy.transform, copies);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_awake = new();
        readonly List<Repeat> m_repeats = new();
        bool m_awake;

        class Repeat
        {
            public string Method;
            public float Next, Rate;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            m_repeats.Add(new Repeat { Method = methodName, Next = Time.time + time, Rate = repeatRate });

        internal void Wake()
        {
            if (m_awake || !gameObject.activeInHierarchy)
                return;
            m_awake = true;
            s_awake.Add(this);
            Call("Awake");
        }

        /// <summary>Runs the named method, whatever its access, as the engine runs its messages.</summary>
        internal void Call(string method)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (info != null)
                {
                    info.Invoke(this, null);
                    return;
                }
            }
        }

        internal void RunRepeats()
        {
            foreach (Repeat repeat in m_repeats.ToArray())
            {
                if (repeat.Next > Time.time || !this || !gameObject.activeInHierarchy)
                    continue;
                repeat.Next += repeat.Rate;
                Call(repeat.Method);
            }
        }
    }

    public static class Time
    {
        public static float time, deltaTime;

        /// <summary>
        /// The stand-in's frame step, called by the host: Update on every awake, enabled behaviour of an
        /// active object, newest first, so a saddle hands on its rider's controls before its mount walks;
        /// then the InvokeRepeating calls that are due.
        /// </summary>
        public static void Step(float dt)
        {
            deltaTime = dt;
            time += dt;
            // Start, LateUpdate and FixedUpdate are never called in this stub. Unity calls Start
            // before a behaviour's first Update.
            MonoBehaviour[] awake = MonoBehaviour.s_awake.ToArray();
            for (int i = awake.Length - 1; i >= 0; i--)
            {
                if (awake[i] && awake[i].enabled && awake[i].gameObject.activeInHierarchy)
                    awake[i].Call("Update");
            }
            foreach (MonoBehaviour behaviour in MonoBehaviour.s_awake.ToArray())
                behaviour.RunRepeats();
            Input.s_down.Clear();
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new();
        internal static readonly HashSet<KeyCode> s_down = new();

        /// <summary>The host's part: these keys are held from now on, and go down in the next frame.</summary>
        public static void Hold(params KeyCode[] keys)
        {
            s_held.Clear();
            s_held.UnionWith(keys);
            s_down.Clear();
            s_down.UnionWith(keys);
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public class Transform : Component
    {
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        Transform m_parent;
        internal readonly List<Transform> m_children = new();

        public Transform parent => m_parent;

        public Vector3 position
        {
            get => m_parent ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent ? m_parent.rotation * localRotation : localRotation;
            set => localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, localScale) : localScale;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        Vector3 InverseTransformPoint(Vector3 point) =>
            Vector3.Scale(Vector3.Reciprocal(lossyScale), Quaternion.Inverse(rotation) * (point - position));

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 at = position, scale = lossyScale;
            Quaternion turn = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (!worldPositionStays)
                return;
            position = at;
            rotation = turn;
            localScale = parent ? Vector3.Scale(scale, Vector3.Reciprocal(parent.lossyScale)) : scale;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t; t = t.m_parent)
            {
                if (t == parent)
                    return true;
            }
            return false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, string[]> s_builtIn = new()
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor" },
            ["Unlit/Color"] = new[] { "_Color" },
        };

        internal string[] m_properties;

        public static Shader Find(string name) =>
            s_builtIn.TryGetValue(name, out string[] properties) ? new Shader { name = name, m_properties = properties } : null;
    }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new() { name = "white" };
    }

    /// <summary>Keeps what is set on it; a copy starts with all that its source holds.</summary>
    public class Material : Object
    {
        readonly Shader m_shader;
        readonly Dictionary<string, object> m_values;
        readonly HashSet<string> m_keywords;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader.name;
            m_values = new Dictionary<string, object>();
            m_keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Color color { get => (Color)m_values.GetValueOrDefault("_Color", new Color(1f, 1f, 1f)); set => m_values["_Color"] = value; }

        public Texture2D mainTexture { get => (Texture2D)m_values.GetValueOrDefault("_MainTex"); set => m_values["_MainTex"] = value; }

        public bool HasProperty(string name) => m_shader.m_properties.Contains(name);

        public void SetFloat(string name, float value) => m_values[name] = value;

        public void SetColor(string name, Color value) => m_values[name] = value;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color operator *(Color c, float f) => new(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => MathF.Max(a, b);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 right => new(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        internal static Vector3 Reciprocal(Vector3 a) => new(1f / a.x, 1f / a.y, 1f / a.z);

        public static Vector3 Project(Vector3 vector, Vector3 onNormal)
        {
            float sqr = onNormal.sqrMagnitude;
            return sqr < 1e-12f ? zero : onNormal * (Dot(vector, onNormal) / sqr);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - Project(vector, planeNormal);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        /// <summary>Degrees about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            Axis(y, Vector3.up) * Axis(x, Vector3.right) * Axis(z, Vector3.forward);

        static Quaternion Axis(float degrees, Vector3 axis)
        {
            float half = degrees * MathF.PI / 360f;
            Vector3 v = axis * MathF.Sin(half);
            return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>The rotation whose z axis is forward and whose y axis lies toward upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude == 0f)
                return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f)
                r = Vector3.Cross(new Vector3(f.y, f.z, f.x), f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float last = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / last, (f.y + u.z) / last, last / 4f, (r.y - u.x) / last);
        }
    }
}
