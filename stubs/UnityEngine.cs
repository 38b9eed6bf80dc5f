/*
 * Stand-in for the Unity engine (UnityEngine), which cannot be had here. It holds only the members
 * that src/, example/ and tests/ call: vector, rotation and matrix math, objects with instance ids
 * that compare equal to null once destroyed, GameObject and Transform hierarchies, Instantiate as a
 * deep copy, MonoBehaviour messages (Awake, Start, Update, FixedUpdate, OnDestroy) and the few
 * components the plug-in touches. There is no physics engine and no renderer: Physics only records
 * which colliders and layers ignore each other, and renderers only hold their settings. Destroy acts
 * at once, like DestroyImmediate. PlayerLoop.RunFrame is the host's call that runs one frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // Object overrides == for Unity's null check only.

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        // As in Unity, a vector too short to normalise gives zero.
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Degrees, applied as Unity does: about z, then x, then y.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * Mathf.Deg2Rad * 0.5f;
            float s = MathF.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, MathF.Cos(half));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    /// <summary>
    /// Row-major 4x4 matrix, used only for transforms built from position, rotation and scale.
    /// </summary>
    public struct Matrix4x4
    {
        private readonly float[] m;

        private Matrix4x4(float[] values)
        {
            m = values;
        }

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            // The columns are the rotated, scaled axes; the last column is the position.
            Vector3 ax = q * new Vector3(s.x, 0f, 0f);
            Vector3 ay = q * new Vector3(0f, s.y, 0f);
            Vector3 az = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4(new[]
            {
                ax.x, ay.x, az.x, pos.x,
                ax.y, ay.y, az.y, pos.y,
                ax.z, ay.z, az.z, pos.z,
                0f, 0f, 0f, 1f,
            });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    for (int k = 0; k < 4; k++)
                    {
                        r[row * 4 + col] += a.m[row * 4 + k] * b.m[k * 4 + col];
                    }
                }
            }
            return new Matrix4x4(r);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                m[0] * p.x + m[1] * p.y + m[2] * p.z + m[3],
                m[4] * p.x + m[5] * p.y + m[6] * p.z + m[7],
                m[8] * p.x + m[9] * p.y + m[10] * p.z + m[11]);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }
    }

    public enum HideFlags
    {
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = string.Empty;
        internal bool m_destroyed;
        public HideFlags hideFlags;

        public virtual string name
        {
            get => m_name;
            set => m_name = value;
        }

        public int GetInstanceID() => m_instanceId;

        // A destroyed object compares equal to null, as Unity's objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            MonoBehaviour.Wake(copy);
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            MonoBehaviour.Wake(copy);
            return copy;
        }

        /// <summary>
        /// Copies the tree with its local poses, then every component's public fields; a field
        /// that points into the original tree is pointed at the copy.
        /// </summary>
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            // The copy's root takes the original's local pose and is then parented with
            // worldPositionStays false, so an original that has a parent gives a different world
            // pose; Unity's Instantiate without a parent places the clone at the original's world
            // position and rotation.
            copy.transform.SetParent(parent, false);
            foreach (var pair in map)
            {
                if (pair.Key is Transform || !(pair.Key is Component source))
                {
                    continue;
                }
                foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Only public fields are copied, and each value is assigned as it is: an
                    // array, list or other class instance ends up shared by the original and the
                    // copy, and any Object inside it is not remapped. Unity's Instantiate also
                    // copies private serialized fields and makes fresh copies of serialized arrays
                    // and classes, remapping the references inside them.
                    object value = field.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                    {
                        value = mapped;
                    }
                    field.SetValue(pair.Value, value);
                }
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            // Every copied object keeps its name as it is, while Unity appends "(Clone)" to the
            // name of the instantiated root.
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            copy.m_activeSelf = source.m_activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (!(c is Transform))
                {
                    map[c] = copy.Add(c.GetType());
                }
            }
            foreach (Transform child in source.transform.m_children)
            {
                CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// OnDestroy runs on every awoken behaviour first, while all of them still compare
        /// non-null, and only then is everything marked destroyed.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            var doomed = new List<Object>();
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                Collect(go, doomed);
            }
            else if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                doomed.Add(c);
            }
            doomed.Add(obj);
            foreach (Object o in doomed)
            {
                if (o is MonoBehaviour b && MonoBehaviour.s_live.Remove(b))
                {
                    MonoBehaviour.Send(b, "OnDestroy");
                }
            }
            foreach (Object o in doomed)
            {
                o.m_destroyed = true;
            }
        }

        private static void Collect(GameObject go, List<Object> doomed)
        {
            doomed.AddRange(go.m_components);
            foreach (Transform child in go.transform.m_children)
            {
                Collect(child.gameObject, doomed);
                doomed.Add(child.gameObject);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Add(typeof(Transform));
        }

        public Transform transform { get; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Behaviours left unawoken because their object was inactive
        /// stay unawoken when it becomes active, whereas Unity runs Awake and OnEnable on
        /// activation.
        /// </summary>
        public void SetActive(bool value) => m_activeSelf = value;
        public bool CompareTag(string value) => tag == value;

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public Component AddComponent(Type type)
        {
            Component c = Add(type);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                MonoBehaviour.Awaken(b);
            }
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t)
                {
                    list.Add(t);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Depth first from this object; inactive objects are skipped unless includeInactive.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Gather(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Gather<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            list.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children)
            {
                Gather(child.gameObject, includeInactive, list);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;

        public override string name
        {
            get => m_gameObject.name;
            set => m_gameObject.name = value;
        }

        public bool CompareTag(string value) => m_gameObject.CompareTag(value);
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// Only a direct child whose name matches exactly is found; Unity's Find also accepts a
        /// path such as "a/b" through nested children.
        /// </summary>
        public Transform Find(string childName) => m_children.Find(t => t.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other)
                {
                    return true;
                }
            }
            return false;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                // The inverse of T*R*S is S^-1 * R^-1 * T^-1, applied below the parent's inverse.
                Vector3 inverseScale = new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z);
                Matrix4x4 local = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, inverseScale)
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
                    * Matrix4x4.TRS(localPosition * -1f, Quaternion.identity, Vector3.one);
                return parent == null ? local : local * parent.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 parentScale = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so changing it sends neither OnEnable nor OnDisable, both of
        /// which Unity sends. This stub sends OnEnable nowhere.
        /// </summary>
        public bool enabled = true;
    }

    /// <summary>
    /// Messages are found by name on the script's class or its bases, public or not, and called
    /// the way Unity calls them.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        private bool m_started;

        internal static void Send(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }

        internal static void Awaken(MonoBehaviour b)
        {
            s_live.Add(b);
            Send(b, "Awake");
        }

        /// <summary>
        /// Awakes every behaviour of a new tree that is active in the hierarchy, parents first.
        /// </summary>
        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>())
            {
                Awaken(b);
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                Wake(child.gameObject);
            }
        }

        internal static void RunFrame()
        {
            foreach (MonoBehaviour b in Runnable())
            {
                if (!b.m_started)
                {
                    b.m_started = true;
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in Runnable())
            {
                Send(b, "Update");
            }
            // Exactly one FixedUpdate runs each frame, after Update. Unity runs fixed steps before
            // Update, zero or more per frame depending on elapsed time, and also sends LateUpdate,
            // which this stub never sends.
            foreach (MonoBehaviour b in Runnable())
            {
                Send(b, "FixedUpdate");
            }
        }

        private static IEnumerable<MonoBehaviour> Runnable()
        {
            foreach (MonoBehaviour b in s_live.ToArray())
            {
                if (b != null && b.enabled && b.gameObject.activeInHierarchy)
                {
                    yield return b;
                }
            }
        }
    }

    /// <summary>
    /// The host's loop: one call runs a frame of Start, Update and then one fixed step.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            MonoBehaviour.RunFrame();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Inside FixedUpdate this still gives the frame's delta, whereas Unity returns the fixed
        /// timestep there.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;

        // The body has no pose of its own here: it moves its transform directly.
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 value) => m_positions[index] = value;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_builtIn = new Dictionary<string, Shader>
        {
            ["Sprites/Default"] = new Shader("Sprites/Default", "_Color"),
            ["Legacy Shaders/Particles/Additive"] = new Shader("Legacy Shaders/Particles/Additive", "_TintColor"),
            ["Particles/Standard Unlit"] = new Shader("Particles/Standard Unlit", "_Color"),
            ["Standard"] = new Shader("Standard", "_Color"),
        };

        internal readonly string[] m_properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = properties;
        }

        /// <summary>
        /// Only the four names listed above resolve, and any other name gives null; Unity finds any
        /// shader included in the build.
        /// </summary>
        public static Shader Find(string name) => s_builtIn.TryGetValue(name, out Shader shader) ? shader : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_colors = new Dictionary<string, Color>(source.m_colors);
        }

        public Shader shader { get; }
        /// <summary>
        /// The queue is a fixed 2000 whatever the shader. In Unity the default comes from the
        /// shader, so a Legacy Shaders/Particles/Additive material reports the transparent queue,
        /// 3000.
        /// </summary>
        public int renderQueue = 2000;

        public Color color
        {
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Each shader here lists a single color property, so HasProperty is false for every other
        /// name, including properties such as textures that the real shaders have.
        /// </summary>
        public bool HasProperty(string property) => Array.IndexOf(shader.m_properties, property) >= 0;
        public void SetColor(string property, Color value) => m_colors[property] = value;
    }

    public class Sprite : Object
    {
    }

    public static class SystemInfo
    {
        // A real device unless the host runs as a dedicated server.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public static class LayerMask
    {
        // Valheim's layer names; 30 and 31 are left unnamed, as in the game.
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", "",
        };

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] : string.Empty;
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(s_names, name);
    }

    public static class Physics
    {
        private static readonly bool[,] s_ignoredLayers = new bool[32, 32];
        private static readonly HashSet<(int, int)> s_ignoredPairs = new HashSet<(int, int)>();

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            s_ignoredLayers[layer1, layer2] = ignore;
            s_ignoredLayers[layer2, layer1] = ignore;
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_ignoredLayers[layer1, layer2];

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore)
            {
                s_ignoredPairs.Add(Pair(a, b));
            }
            else
            {
                s_ignoredPairs.Remove(Pair(a, b));
            }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => s_ignoredPairs.Contains(Pair(a, b));

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID();
            int y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4,
        Vulkan = 21,
    }
}
