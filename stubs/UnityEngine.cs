// Stand-in for the Unity engine, which can't be had here: the math, a scene of GameObjects and
// components with Unity's null rule, a frame step, a humanoid Animator that plays clips by time,
// box raycasts and an AssetBundle that reads a plain listing. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator *(float f, Vector3 a) => a * f;
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", x, y, z);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            var a = axis.normalized;
            var half = degrees * Mathf.Deg2Rad / 2f;
            var s = MathF.Sin(half);
            return new Quaternion(a.x * s, a.y * s, a.z * s, MathF.Cos(half));
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            var f = from.normalized; var t = to.normalized;
            var d = Vector3.Dot(f, t);
            if (d > 0.999999f) return identity;
            if (d < -0.999999f)
            {
                var axis = Vector3.Cross(Vector3.right, f);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, f);
                return AngleAxis(180f, axis);
            }
            var c = Vector3.Cross(f, t);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var z = forward.normalized;
            if (z.sqrMagnitude < 1e-10f) return identity;
            var x = Vector3.Cross(up, z).normalized;
            if (x.sqrMagnitude < 1e-10f) return FromToRotation(Vector3.forward, z);
            var y = Vector3.Cross(z, x);
            return FromBasis(x, y, z);
        }

        // The rotation whose matrix has the given columns.
        static Quaternion FromBasis(Vector3 x, Vector3 y, Vector3 z)
        {
            float trace = x.x + y.y + z.z;
            if (trace > 0)
            {
                var s = MathF.Sqrt(trace + 1f) * 2f;
                return new Quaternion((y.z - z.y) / s, (z.x - x.z) / s, (x.y - y.x) / s, s / 4f);
            }
            if (x.x > y.y && x.x > z.z)
            {
                var s = MathF.Sqrt(1f + x.x - y.y - z.z) * 2f;
                return new Quaternion(s / 4f, (y.x + x.y) / s, (z.x + x.z) / s, (y.z - z.y) / s);
            }
            if (y.y > z.z)
            {
                var s = MathF.Sqrt(1f + y.y - x.x - z.z) * 2f;
                return new Quaternion((y.x + x.y) / s, s / 4f, (z.y + y.z) / s, (z.x - x.z) / s);
            }
            var s2 = MathF.Sqrt(1f + z.z - x.x - y.y) * 2f;
            return new Quaternion((z.x + x.z) / s2, (z.y + y.z) / s2, s2 / 4f, (x.y - y.x) / s2);
        }

        static Quaternion Normalize(Quaternion q)
        {
            var m = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public struct Matrix4x4
    {
        readonly float[] m; // row-major

        Matrix4x4(float[] m) { this.m = m; }
        /// <summary>
        /// A default Matrix4x4 has no array and reads as the identity here; in Unity a default
        /// Matrix4x4 is all zeros.
        /// </summary>
        float this[int r, int c] => m == null ? (r == c ? 1 : 0) : m[r * 4 + c];

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            return new Matrix4x4(new float[] { x.x, y.x, z.x, pos.x, x.y, y.y, z.y, pos.y, x.z, y.z, z.z, pos.z, 0, 0, 0, 1 });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new float[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix4x4(r);
        }

        public Vector4 GetColumn(int c) => new Vector4(this[0, c], this[1, c], this[2, c], this[3, c]);

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                    if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4(new float[16]);
                    for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                    var d = a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                        if (r != c) { var f = a[r, c]; for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
                }
                var o = new float[16];
                for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) o[i * 4 + j] = (float)a[i, j + 4];
                return new Matrix4x4(o);
            }
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0, 1);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return from + (to - from) * t; }
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static float Round(float f) => MathF.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0, length);

        // Smooth value noise in 0..1 over the plane, standing in for Perlin noise.
        public static float PerlinNoise(float x, float y)
        {
            static float Hash(int i, int j) { var h = (uint)(i * 374761393 + j * 668265263); h = (h ^ (h >> 13)) * 1274126177u; return (h & 0xFFFF) / 65535f; }
            int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y);
            float u = SmoothStep(0, 1, x - xi), v = SmoothStep(0, 1, y - yi);
            return Lerp(Lerp(Hash(xi, yi), Hash(xi + 1, yi), u), Lerp(Hash(xi, yi + 1), Hash(xi + 1, yi + 1), u), v);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.00}, {1:0.00}, {2:0.00}, {3:0.00})", r, g, b, a);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
        public bool Intersects(Bounds o) =>
            min.x <= o.max.x && max.x >= o.min.x && min.y <= o.max.y && max.y >= o.min.y && min.z <= o.max.z && max.z >= o.min.z;

        // The world box around these local bounds carried through a matrix.
        internal Bounds Through(Matrix4x4 m)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p);
            }
            return new Bounds((lo + hi) / 2f, hi - lo);
        }

        internal static Bounds Around(IEnumerable<Vector3> points)
        {
            Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
            bool any = false;
            foreach (var p in points) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); any = true; }
            return any ? new Bounds((lo + hi) / 2f, hi - lo) : default;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, UpperChest = 54,
    }

    public enum PrimitiveType { Quad }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        bool destroyed;
        static int nextId;
        readonly int id = ++nextId;
        public string name { get; set; } = "";

        public int GetInstanceID() => id;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        // Unity's rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) => a is null ? !Alive(b) : b is null ? !Alive(a) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
        public override int GetHashCode() => id;
        /// <summary>
        /// This gives only the name; Unity's ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, OnDestroy included; Unity's Destroy waits until after
        /// the current Update loop, so the object still tests true for the rest of that frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            o.destroyed = true;
            o.OnDestroyed();
        }

        /// <summary>
        /// This does nothing here; Unity moves the root object into its own DontDestroyOnLoad
        /// scene, which takes it out of the active scene's roots.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        internal virtual void OnDestroyed() { }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool asset;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            live.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        // The scene's objects that are active, leaving out the bundle's assets.
        internal static IEnumerable<GameObject> Active => live.Where(g => !g.asset && g.activeInHierarchy);
        /// <summary>
        /// This only flips the flag; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours when their active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            // Only Awake is sent, even on an inactive object. Unity delays Awake until the object
            // is active, then sends OnEnable and calls Start before the first Update, and none of
            // that happens here.
            Messages.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => (Object)(object)c);
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Collect<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Unit(new Vector3(1, 1, 0));
            go.AddComponent<MeshRenderer>();
            // Unity's quad is a four-vertex mesh with a MeshCollider; here it is the eight corners
            // of a flat box with a BoxCollider of no depth.
            go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0);
            return go;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var c in components.ToArray()) DestroyImmediate(c);
            if (transform.parent) transform.parent.children.Remove(transform);
            live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        internal void Attach(GameObject go) { gameObject = go; name = go.name; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T c) => (c = GetComponent<T>()) is Object o && o;
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Collect<T>(includeInactive);

        internal override void OnDestroyed()
        {
            Messages.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag: setting it sends no OnEnable or OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    // Calls Unity's message methods (Awake, Update, LateUpdate, OnDestroy) by name, as the engine does.
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (found.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return found[(type, name)] = m;
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        internal static int Order(Type type) =>
            orders.TryGetValue(type, out var o) ? o : orders[type] = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        internal static void Send(Component c, string name) => Find(c.GetType(), name)?.Invoke(c, null);
    }

    public class Transform : Component
    {
        Vector3 localPos, localScl = Vector3.one;
        Quaternion localRot = Quaternion.identity;
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Matrix4x4 localToWorldMatrix => parent ? parent.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl) : Matrix4x4.TRS(localPos, localRot, localScl);
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPos) : localPos;
            set => localPos = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRot : localRot;
            set => localRot = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        /// <summary>
        /// Scales multiply axis by axis and ignore rotation, whereas Unity's lossyScale takes a
        /// rotated parent into account.
        /// </summary>
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScl) : localScl;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint3x4(p);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos; rotation = rot;
            localScale = p ? Vector3.Scale(scale, new Vector3(1 / p.lossyScale.x, 1 / p.lossyScale.y, 1 / p.lossyScale.z)) : scale;
        }

        internal T[] Collect<T>(bool includeInactive)
        {
            var list = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeSelf) return;
                list.AddRange(t.gameObject.components.OfType<T>().Where(c => (Object)(object)c));
                foreach (var child in t.children) Walk(child);
            }
            Walk(this);
            return list.ToArray();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    // The engine's frame, for the host: Update of every active behaviour, the animators, then
    // LateUpdate, each in DefaultExecutionOrder.
    public static class Frame
    {
        public static void Step(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Broadcast("Update");
            foreach (var a in Behaviours().OfType<Animator>()) a.Advance(seconds);
            Broadcast("LateUpdate");
        }

        // Steps frames of 1/60 s for the given time.
        public static void Run(float seconds, float fps = 60f)
        {
            for (int i = 0, n = (int)MathF.Round(seconds * fps); i < n; i++) Step(1f / fps);
        }

        static List<Behaviour> Behaviours() => GameObject.Active.SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled).ToList();

        static void Broadcast(string message)
        {
            var order = Behaviours().OrderBy(b => Messages.Order(b.GetType())).ToList();
            foreach (var b in order)
            {
                var m = Messages.Find(b.GetType(), message);
                if (m != null && b.isActiveAndEnabled) m.Invoke(b, null);
            }
        }
    }

    public class Mesh : Object
    {
        readonly List<Vector3> verts = new List<Vector3>();
        Bounds box;
        public Color[] colors;
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public int[] triangles = new int[0];
        /// <summary>
        /// This is always true here; in Unity a mesh imported without Read/Write enabled reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get => box; set => box = value; }

        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void SetVertices(List<Vector3> v) { verts.Clear(); verts.AddRange(v); box = Bounds.Around(verts); }
        /// <summary>
        /// Normals are discarded here, whereas Unity stores them on the mesh.
        /// </summary>
        public void SetNormals(List<Vector3> n) { }
        /// <summary>
        /// The submesh index is ignored and indices are not checked against the vertex count, both
        /// of which Unity does.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        // A box of the given size around the origin: the blank placeholder shape.
        internal static Mesh Unit(Vector3 size)
        {
            var m = new Mesh { name = "Unit" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(Vector3.Scale(size, new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)));
            m.SetVertices(v);
            return m;
        }
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public Material(string name) { this.name = name; }
        public Material(Material source) { name = source.name; foreach (var kv in source.values) values[kv.Key] = kv.Value; }
        public void SetFloat(string n, float v) => values[Shader.PropertyToID(n)] = v;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetColor(int id, Color c) => values[id] = c;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) ? (float)v : 0f;
        public void Clear() => values.Clear();
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            lock (ids) return ids.TryGetValue(name, out var id) ? id : ids[name] = ids.Count + 1;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock kept = new MaterialPropertyBlock();
        public bool enabled = true, receiveShadows = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Rendering.LightProbeUsage lightProbeUsage;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage;

        // The block's values are copied, as in Unity.
        public void SetPropertyBlock(MaterialPropertyBlock b) { kept.Clear(); foreach (var kv in b.values) kept.values[kv.Key] = kv.Value; }
        public void GetPropertyBlock(MaterialPropertyBlock b) { b.Clear(); foreach (var kv in kept.values) b.values[kv.Key] = kv.Value; }
        protected virtual Mesh Shape => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>
        /// For a skinned renderer this is the shared mesh's box carried through the renderer's own
        /// transform, so it does not follow the bones as Unity's skinned bounds do.
        /// </summary>
        public Bounds bounds => Shape is Mesh m && m ? m.bounds.Through(transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        protected override Mesh Shape => sharedMesh;

        // No skinning here: the baked mesh is the shared mesh, scaled by the renderer's scale when asked.
        public void BakeMesh(Mesh into, bool useScale)
        {
            var v = new List<Vector3>();
            sharedMesh.GetVertices(v);
            if (useScale) for (int i = 0; i < v.Count; i++) v[i] = Vector3.Scale(v[i], transform.lossyScale);
            into.SetVertices(v);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => new Bounds(center, size).Through(transform.localToWorldMatrix);
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // Against each active collider's world box (slab test); the nearest hit wins.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            hit = default;
            var d = direction.normalized;
            float best = float.PositiveInfinity;
            foreach (var c in GameObject.Active.Where(g => (layerMask & (1 << g.layer)) != 0).SelectMany(g => g.components.OfType<Collider>()).ToList())
            {
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                // near starts at 0, so a ray whose origin lies inside a box hits it at the origin
                // itself; Unity's raycasts do not report a collider that contains the origin.
                float near = 0, far = maxDistance;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z, v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z, hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(v) < 1e-8f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss && near < best) { best = near; hit = new RaycastHit { point = origin + d * near }; }
            }
            return best <= maxDistance;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Any enabled camera on an active object counts here, whereas Unity's Camera.main takes
        /// the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => GameObject.Active.SelectMany(g => g.components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed, so every run draws the same numbers; Unity seeds its generator
        /// differently on each run.
        /// </summary>
        static readonly System.Random rng = new System.Random(1);
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public class AnimationClip : Object
    {
        public float length;
        public bool humanMotion = true;
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime, length;
        /// <summary>
        /// Only the bare state name matches here; Unity's IsName also accepts the layer-qualified
        /// name, such as "Base Layer.Loop".
        /// </summary>
        public bool IsName(string n) => n == state;
    }

    // A humanoid animator: plays the clip it is given from a state by time. Its bones stay as
    // they are posed; nothing is sampled from the clip.
    public class Animator : Behaviour
    {
        public readonly Dictionary<HumanBodyBones, Transform> boneMap = new Dictionary<HumanBodyBones, Transform>();
        public AnimationClip clip; // what the controller plays in any state, set by its owner
        public float speed = 1f;
        string state = "";
        float seconds;

        public bool isHuman => boneMap.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones b) => boneMap.TryGetValue(b, out var t) ? t : null;

        /// <summary>
        /// Any state name is accepted and the layer is ignored; Unity warns and changes nothing
        /// when the state is not in the controller.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime)
        {
            state = stateName;
            seconds = clip ? normalizedTime * clip.length : 0f;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo
        {
            state = state,
            length = clip ? clip.length : 0f,
            normalizedTime = clip && clip.length > 0 ? seconds / clip.length : 0f,
        };

        internal void Advance(float dt) => seconds += dt * speed;
    }

    // Reads the placeholder bundle: one asset a line, "clip NAME SECONDS", "material NAME" or "prop NAME".
    public class AssetBundle : Object
    {
        readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromMemory(byte[] bytes)
        {
            if (bytes == null) return null;
            var bundle = new AssetBundle();
            foreach (var line in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                var f = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2 || f[0].StartsWith("#")) continue;
                Object asset = f[0] switch
                {
                    "clip" => new AnimationClip { name = f[1], length = float.Parse(f[2], CultureInfo.InvariantCulture) },
                    "material" => new Material(f[1]),
                    "prop" => Prefab(f[1]),
                    _ => null,
                };
                if (asset != null) bundle.assets[f[1] + "/" + asset.GetType().Name] = asset;
            }
            return bundle;
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name) { asset = true };
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Unit(Vector3.one);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        /// <summary>
        /// The type must match exactly, so LoadAsset&lt;Object&gt; finds nothing here; Unity also
        /// returns an asset whose type derives from T.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object =>
            assets.TryGetValue(name + "/" + typeof(T).Name, out var a) ? (T)a : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        // One scene here, so objects kept with DontDestroyOnLoad are listed too.
        public GameObject[] GetRootGameObjects() => GameObject.live.Where(g => !g.asset && !g.transform.parent).ToArray();
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
