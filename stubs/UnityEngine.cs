/*
 * STAND-IN for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Audio,
 * UnityEngine.Rendering, UnityEngine.SceneManagement), which no registry serves. It holds only what
 * the mod and the example host call: objects with a parent/child hierarchy and real vector and
 * rotation maths, a frame loop (Engine.Step) that sends Awake, Start, Update and LateUpdate to live
 * behaviours, rays cast against the bounds of active colliders, navmesh agents that walk in a straight
 * line, and asset bundles read from a plain text file. Nothing is drawn and nothing is heard: a
 * played clip's name is only noted in Engine.Heard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum AudioRolloffMode { Logarithmic, Linear }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);
        public static Vector3 right => new(1, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 MoveTowards(Vector3 a, Vector3 b, float step)
        {
            Vector3 d = b - a;
            float m = d.magnitude;
            return m <= step || m < 1e-6f ? b : a + d / m * step;
        }
        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n)
        {
            float s = Dot(n, n);
            return s < 1e-12f ? v : v - n * (Dot(v, n) / s);
        }
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = MathF.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public override string ToString() => ToString("F2");
        public string ToString(string f) => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x.ToString(f, CultureInfo.InvariantCulture), y.ToString(f, CultureInfo.InvariantCulture), z.ToString(f, CultureInfo.InvariantCulture));
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public Quaternion normalized
        {
            get
            {
                float m = MathF.Sqrt(x * x + y * y + z * z + w * w);
                return m < 1e-9f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
            }
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(n.x * s, n.y * s, n.z * s, MathF.Cos(h));
        }

        /// <summary>Unity's order: z first, then x, then y, about the fixed axes.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        public Vector3 eulerAngles
        {
            get
            {
                float sx = Mathf.Clamp(2f * (w * x - y * z), -1f, 1f);
                float ex = MathF.Asin(sx), ey, ez;
                if (MathF.Abs(sx) < 0.99999f)
                {
                    ey = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                    ez = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                }
                else
                {
                    ey = MathF.Atan2(-2f * (x * z - w * y), 1f - 2f * (y * y + z * z));
                    ez = 0f;
                }
                return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
            }
        }

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 a = from.normalized, b = to.normalized;
            float d = Vector3.Dot(a, b);
            if (d > 0.999999f) return identity;
            if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.right, a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(Vector3.up, a);
                return AngleAxis(180f, axis);
            }
            Vector3 c = Vector3.Cross(a, b);
            return new Quaternion(c.x, c.y, c.z, 1f + d).normalized;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            // A zero forward vector silently gives identity here, whereas Unity also logs that the
            // look rotation viewing vector is zero.
            if (f.sqrMagnitude < 1e-9f) return identity;
            Vector3 r = Vector3.Cross(up, f);
            if (r.sqrMagnitude < 1e-9f) r = Vector3.Cross(Vector3.forward, f);
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            float tr = r.x + u.y + f.z;
            Quaternion q;
            if (tr > 0f)
            {
                float s = MathF.Sqrt(tr + 1f) * 2f;
                q = new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            else if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1f + r.x - u.y - f.z) * 2f;
                q = new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            else if (u.y > f.z)
            {
                float s = MathF.Sqrt(1f + u.y - r.x - f.z) * 2f;
                q = new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
                q = new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, 0.25f * s, (r.y - u.x) / s);
            }
            return q.normalized;
        }

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float d = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (d < 0f) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); d = -d; }
            if (d > 0.9995f)
                return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).normalized;
            float th = MathF.Acos(d), s = MathF.Sin(th);
            float wa = MathF.Sin((1f - t) * th) / s, wb = MathF.Sin(t * th) / s;
            return new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb);
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float d = MathF.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w);
            return MathF.Acos(MathF.Min(d, 1f)) * 2f * Mathf.Rad2Deg;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color white => new(1, 1, 1);
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;

        /// <summary>Distance along the ray to where it enters the box; a ray that starts inside never
        /// hits, as in Unity.</summary>
        internal bool Enter(Vector3 o, Vector3 d, out float dist)
        {
            float near = float.MinValue, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z, hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (MathF.Abs(di) < 1e-9f)
                {
                    if (oi < lo || oi > hi) { dist = 0f; return false; }
                    continue;
                }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            dist = near;
            return near <= far && near > 0f;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float v) => MathF.Abs(v);
        public static float Sqrt(float v) => MathF.Sqrt(v);
        public static float Sin(float v) => MathF.Sin(v);
        public static float Cos(float v) => MathF.Cos(v);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float a, float b)
        {
            float d = Repeat(b - a, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float LerpAngle(float a, float b, float t) => a + DeltaAngle(a, b) * Clamp01(t);
        public static float MoveTowards(float a, float b, float step) => MathF.Abs(b - a) <= step ? b : a + MathF.Sign(b - a) * step;
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
        public static int FloorToInt(float v) => (int)MathF.Floor(v);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 v;
                do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f);
                return v;
            }
        }
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
    }

    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";
        [NonSerialized] private HideFlags flags;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get => flags; set => flags = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, t => t.SetPositionAndRotation(position, rotation));

        /// <summary>Destroyed at once, or after t seconds of the frame loop.</summary>
        public static void Destroy(Object o, float t = 0f)
        {
            if (o == null) return;
            // Unity never destroys at once: even with no delay, the object goes after the current
            // Update loop, and it refuses to destroy an asset such as a prefab. This stub removes
            // either one immediately.
            if (t > 0f) Engine.Later.Add((Time.time + t, o));
            else Engine.Kill(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // Unity applies DontDestroyOnLoad only to a root object, or a component on one, and
            // only warns otherwise. This stub keeps the root of whatever object it is given.
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.All.Where(g => !g.IsAsset && g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).Where(c => c != null).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance, unlike Unity, which calls both when a
        /// ScriptableObject is created.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// FindObjectsOfTypeAll here searches only the components of GameObjects, so a Material,
    /// ScriptableObject or other non-component type is never returned, whereas Unity also lists
    /// such loaded objects.
    /// </summary>
    public static class Resources
    {
        /// <summary>Every live object, prefabs and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.All.SelectMany(g => g.components.OfType<T>()).Where(c => c != null).ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool asset, keep, active = true;
        [NonSerialized] private readonly Transform tr;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            tr = new Transform();
            tr.go = this;
            components.Add(tr);
            Engine.All.Add(this);
        }

        /// <summary>A prefab: not in the scene, so it gets no messages and is not found by
        /// FindObjectsOfType. Its children inherit this from their root.</summary>
        internal static GameObject Prefab(string name) => new(name) { asset = true };

        internal bool IsAsset => transform.root.gameObject.asset;
        public Transform transform => tr;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (tr.parent == null || tr.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activating sends Awake to components not yet awoken, but no OnEnable, and
            // deactivating sends no OnDisable. Unity sends both, while this stub never sends
            // either message anywhere.
            active = value;
            if (value) Engine.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (!IsAsset && activeInHierarchy) Engine.AwakeOne(c);
            return c;
        }

        public T GetComponent<T>() => tr.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => tr.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        [NonSerialized] internal bool awoken, started;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.components.OfType<T>().FirstOrDefault(c => (c as Object) != null);

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>().Where(c => (c as Object) != null));
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new();

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            // Only position and rotation are restored, and localScale is left as it was, whereas
            // Unity with worldPositionStays also changes localScale to keep the world scale.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentTransform == null ? inParent : parentTransform.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>A direct child by name, or a path of names joined by '/'.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c != null && c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
                if (t == p) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal IEnumerator body;
        internal float resumeAt;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> routines = new();

        public Coroutine StartCoroutine(IEnumerator body)
        {
            var c = new Coroutine { body = body };
            routines.Add(c);
            Engine.Advance(this, c);
            return c;
        }

        public void StopAllCoroutines() => routines.Clear();
    }

    public class Camera : Behaviour { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public class ParticleSystem : Component { }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 w = transform.TransformPoint(c);
                    lo = new Vector3(MathF.Min(lo.x, w.x), MathF.Min(lo.y, w.y), MathF.Min(lo.z, w.z));
                    hi = new Vector3(MathF.Max(hi.x, w.x), MathF.Max(hi.y, w.y), MathF.Max(hi.z, w.z));
                }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = RaycastAll(origin, direction, maxDistance, layerMask, query);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Every enabled collider of an active object on the mask whose bounds the ray enters
        /// within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (c.bounds.Enter(origin, d, out float dist) && dist <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + d * dist, distance = dist, collider = c });
            }
            return hits.ToArray();
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity's Shader.Find returns null when no
        /// shader of that name is loaded.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        [NonSerialized] internal readonly Dictionary<string, Color> colors = new();
        [NonSerialized] internal readonly HashSet<string> keywords = new();
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            // Keywords are not copied, unlike Unity's copy constructor, which copies the source's
            // keywords along with its other properties.
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// This is true only for a colour that has been set, whereas in Unity it tells whether the
        /// shader declares the property, whether it was set or not.
        /// </summary>
        public bool HasProperty(string n) => colors.ContainsKey(n);
        public Color GetColor(string n) => colors.TryGetValue(n, out Color c) ? c : Color.white;
        public void SetColor(string n, Color c) => colors[n] = c;
        public void EnableKeyword(string k) => keywords.Add(k);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>Like Unity, the first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != null && !ownMaterial) { sharedMaterial = new Material(sharedMaterial); ownMaterial = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownMaterial = true; }
        }

        [NonSerialized] private bool ownMaterial;
        /// <summary>
        /// This is always a zero-size box at the transform's position, whereas Unity gives the
        /// world-space box around the rendered geometry.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public class LineRenderer : Renderer
    {
        [NonSerialized] private Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public int numCapVertices;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public AnimationCurve widthCurve;

        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// Every clip lasts a fixed 0.3 seconds unless this field is set, whereas in Unity length
        /// is read-only and is the duration of the clip's audio data.
        /// </summary>
        public float length = 0.3f;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        /// <summary>
        /// Nothing reads playOnAwake, so a source never starts by itself, whereas Unity plays the
        /// clip when a source with this set awakes.
        /// </summary>
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        [NonSerialized] private float playingUntil = -1f;

        public bool isPlaying => Time.time < playingUntil;

        public void Play()
        {
            if (clip == null) return;
            playingUntil = Time.time + clip.length / MathF.Max(0.01f, pitch);
            Engine.Heard.Add(clip.name);
        }

        public void PlayOneShot(AudioClip one, float volumeScale = 1f)
        {
            // A one-shot does not change isPlaying, whereas in Unity isPlaying is true while a
            // one-shot is sounding.
            if (one != null) Engine.Heard.Add(one.name);
        }
    }

    /// <summary>Reads the plain text bundle that stands in for a built one. Each unindented line
    /// names an asset: its type, its path and field=value pairs. A GameObject asset is followed by
    /// indented lines, two spaces a level: "[Name] k=v" makes a child object, and "Type k=v" adds a
    /// component to the object one level up. A value "@path" is another asset of the bundle, "x,y,z" a
    /// vector (a rotation is given in degrees).</summary>
    public class AssetBundle : Object
    {
        [NonSerialized] private readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromFile(string path)
        {
            // Each call reads the file anew, so the same bundle can be loaded twice, whereas Unity
            // refuses a second load of a bundle that is already loaded and returns null with an
            // error.
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            var refs = new List<(Object target, string field, string value)>();
            var levels = new List<GameObject>();
            foreach (string raw in File.ReadAllLines(path))
            {
                if (raw.Trim().Length == 0 || raw.TrimStart().StartsWith("#")) continue;
                int depth = (raw.Length - raw.TrimStart().Length) / 2;
                string[] words = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (depth == 0)
                {
                    Type type = Engine.TypeNamed(words[0]);
                    string assetPath = words[1];
                    string assetName = Path.GetFileNameWithoutExtension(assetPath);
                    Object asset = type == typeof(GameObject) ? GameObject.Prefab(assetName)
                        : type == typeof(Material) ? new Material(Shader.Find("HDRP/Lit"))
                        : (Object)Activator.CreateInstance(type, true);
                    asset.name = assetName;
                    bundle.assets[assetPath] = asset;
                    levels.Clear();
                    if (asset is GameObject root) levels.Add(root);
                    Set(asset, words.Skip(2), refs);
                }
                else if (words[0].StartsWith("["))
                {
                    var child = new GameObject(words[0].Trim('[', ']'));
                    child.transform.SetParent(levels[depth - 1].transform, false);
                    if (levels.Count > depth) levels.RemoveRange(depth, levels.Count - depth);
                    levels.Add(child);
                    Set(child.transform, words.Skip(1), refs);
                }
                else
                {
                    Component c = levels[depth - 1].AddComponent(Engine.TypeNamed(words[0]));
                    Set(c, words.Skip(1), refs);
                }
            }
            foreach (var (target, field, value) in refs)
                Engine.SetMember(target, field, bundle.assets.TryGetValue(value, out Object o) ? o : null);
            return bundle;
        }

        private static void Set(Object target, IEnumerable<string> pairs, List<(Object, string, string)> refs)
        {
            foreach (string pair in pairs)
            {
                int eq = pair.IndexOf('=');
                string field = pair.Substring(0, eq), value = pair.Substring(eq + 1);
                if (target is Transform t && field == "layer") t.gameObject.layer = int.Parse(value);
                else if (target is Transform t2 && field == "active") t2.gameObject.active = bool.Parse(value);
                else if (target is Material m && field.StartsWith("_"))
                {
                    float[] f = value.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    m.SetColor(field, new Color(f[0], f[1], f[2]));
                }
                else if (value.StartsWith("@")) refs.Add((target, field, value.Substring(1)));
                else Engine.SetMember(target, field, value);
            }
        }

        /// <summary>By its full path, or by its bare name as Unity also allows.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (assets.TryGetValue(name, out Object o)) return o as T;
            return assets.Values.OfType<T>().FirstOrDefault(a => a.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>The frame loop and object registry of the stand-in engine; a host calls Step once a
    /// frame and UnloadScene to load a new world.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> All = new();
        internal static readonly List<(float at, Object what)> Later = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>The names of the clips played since the host last cleared it.</summary>
        public static readonly List<string> Heard = new();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            List<Behaviour> live = Live();
            foreach (Behaviour b in live)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (Behaviour b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            // Coroutines of an inactive object are only skipped here and go on when it is active
            // again, whereas Unity stops a behaviour's coroutines when its GameObject is
            // deactivated.
            foreach (MonoBehaviour m in live.OfType<MonoBehaviour>().ToList())
                foreach (Coroutine c in m.routines.ToArray())
                    if (m != null && Time.time >= c.resumeAt) Advance(m, c);
            foreach (Behaviour b in Live()) if (b.isActiveAndEnabled && b.started) Send(b, "LateUpdate");
            foreach (var due in Later.Where(l => l.at <= Time.time).ToList())
            {
                Later.Remove(due);
                Kill(due.what);
            }
            InputSystem.Controls.ButtonControl.EndFrame();
        }

        /// <summary>Destroys every scene object that was not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in All.Where(g => !g.IsAsset && g.transform.parent == null && !g.keep).ToList()) Kill(g);
        }

        private static List<Behaviour> Live() =>
            All.Where(g => !g.IsAsset && g.activeInHierarchy).SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b != null).ToList();

        internal static void Advance(MonoBehaviour owner, Coroutine c)
        {
            bool more;
            try { more = c.body.MoveNext(); }
            catch (Exception e) { Report(owner, "coroutine", e); more = false; }
            if (!more) { owner.routines.Remove(c); return; }
            // Only WaitForSeconds is understood. Any other yielded value, a Coroutine or nested
            // IEnumerator included, just resumes on a later Step once time has moved past 1e-4
            // seconds, whereas Unity waits for a yielded coroutine to finish.
            c.resumeAt = c.body.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time + 1e-4f;
        }

        internal static void Send(Component c, string message)
        {
            if (!Messages.TryGetValue((c.GetType(), message), out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(c.GetType(), message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Report(c, message, e.InnerException); }
        }

        private static void Report(Component c, string where, Exception e) =>
            Console.Error.WriteLine($"[Engine] {c.GetType().Name}.{where} on '{c.name}': {e}");

        internal static void AwakeOne(Component c)
        {
            if (c.awoken || c is not Behaviour) return;
            c.awoken = true;
            Send(c, "Awake");
        }

        internal static void AwakeTree(GameObject g)
        {
            if (g.IsAsset || !g.activeInHierarchy) return;
            foreach (Component c in g.components.ToArray()) AwakeOne(c);
            foreach (Transform child in g.transform.children.ToArray()) AwakeTree(child.gameObject);
        }

        /// <summary>
        /// No OnDestroy or OnDisable is sent to anything destroyed here, unlike Unity.
        /// </summary>
        internal static void Kill(Object o)
        {
            if (o is Component c && o is not Transform) { c.destroyed = true; c.gameObject.components.Remove(c); return; }
            // A Transform is treated as its GameObject, so destroying one removes the whole object
            // tree, whereas Unity refuses to destroy a Transform and logs an error.
            GameObject g = o as GameObject ?? (o as Transform)?.gameObject;
            if (g == null) { o.destroyed = true; return; }
            foreach (Unity.Netcode.NetworkObject n in g.transform.GetComponentsInChildren<Unity.Netcode.NetworkObject>(true))
                if (n.IsSpawned) n.Despawned();
            g.transform.parent?.children.Remove(g.transform);
            void Mark(Transform t)
            {
                foreach (Transform child in t.children) Mark(child);
                foreach (Component part in t.gameObject.components) part.destroyed = true;
                t.gameObject.destroyed = true;
                All.Remove(t.gameObject);
            }
            Mark(g.transform);
        }

        /// <summary>A copy of an object tree, its components made anew and their fields copied, with
        /// references inside the tree pointed at the copies; then Awake runs on the copy.</summary>
        internal static T Clone<T>(T original, Action<Transform> place) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // An object that is neither a GameObject nor a component, such as a ScriptableObject,
            // comes back as a fresh instance with default fields, whereas Unity's Instantiate
            // copies its serialized data.
            if (source == null) return (T)Activator.CreateInstance(original.GetType(), true);
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject Copy(GameObject g, Transform parent)
            {
                var c = new GameObject(g.name) { layer = g.layer, active = g.active, hideFlags = g.hideFlags };
                map[g] = c;
                map[g.transform] = c.transform;
                c.transform.localPosition = g.transform.localPosition;
                c.transform.localRotation = g.transform.localRotation;
                c.transform.localScale = g.transform.localScale;
                if (parent != null) c.transform.SetParent(parent, false);
                foreach (Component part in g.components.Where(p => p is not Transform))
                {
                    var made = (Component)Activator.CreateInstance(part.GetType(), true);
                    made.go = c;
                    c.components.Add(made);
                    map[part] = made;
                    pairs.Add((part, made));
                }
                foreach (Transform child in g.transform.children) Copy(child.gameObject, c.transform);
                return c;
            }
            GameObject copy = Copy(source, null);
            copy.name = source.name + "(Clone)";
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            place?.Invoke(copy.transform);
            AwakeTree(copy);
            return (T)map[original];
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity copies only serialized fields (public ones and those marked
                    // SerializeField) and gives the clone its own copies of arrays, lists and
                    // serializable objects. This copies every writable field not marked
                    // NonSerialized, private ones included, and shares with the original each
                    // reference value other than a remapped Object or Object array.
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    object v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) v = mapped;
                    else if (v is Object[] arr && arr.Any(a => a != null && map.ContainsKey(a)))
                    {
                        var fresh = (Object[])arr.Clone();
                        for (int i = 0; i < fresh.Length; i++)
                            if (fresh[i] != null && map.TryGetValue(fresh[i], out Object m)) fresh[i] = m;
                        v = fresh;
                    }
                    f.SetValue(to, v);
                }
        }

        internal static Type TypeNamed(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name) ?? a.GetType("UnityEngine." + name) ?? a.GetType("Unity.Netcode." + name)).FirstOrDefault(t => t != null)
            ?? throw new InvalidDataException("No type " + name);

        /// <summary>Sets a field or property by name from a text value or an object.</summary>
        internal static void SetMember(object target, string member, object value)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo f = null;
            for (Type t = target.GetType(); f == null && t != null; t = t.BaseType) f = t.GetField(member, all | BindingFlags.DeclaredOnly);
            PropertyInfo p = f == null ? target.GetType().GetProperty(member, all) : null;
            Type type = f?.FieldType ?? p?.PropertyType ?? throw new InvalidDataException($"{target.GetType().Name} has no {member}");
            object v = value is string s && type != typeof(string) ? Parse(s, type) : value;
            if (f != null) f.SetValue(target, v); else p.SetValue(target, v);
        }

        private static object Parse(string s, Type type)
        {
            float[] F() => s.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (type == typeof(Vector3)) { float[] f = F(); return new Vector3(f[0], f[1], f[2]); }
            if (type == typeof(Quaternion)) { float[] f = F(); return Quaternion.Euler(f[0], f[1], f[2]); }
            if (type.IsEnum) return Enum.Parse(type, s);
            return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;

        /// <summary>The stand-in has one scene, so the object is already where it is asked to be.</summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>The stand-in world is walkable everywhere, so a point samples as itself.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = source };
            return true;
        }
    }

    /// <summary>Walks straight at its destination at its speed, stopping at its stopping distance.</summary>
    public class NavMeshAgent : Behaviour
    {
        /// <summary>
        /// Only speed and stoppingDistance affect motion. Acceleration, angularSpeed, autoBraking,
        /// radius and height are ignored, so the agent moves at full speed at once and turns
        /// instantly, whereas Unity's agent accelerates, brakes and turns at angularSpeed.
        /// </summary>
        public float speed = 3.5f, stoppingDistance, radius = 0.5f, height = 2f, acceleration = 8f, angularSpeed = 120f;
        public bool autoBraking = true, isStopped;
        [NonSerialized] private Vector3? destination;

        public bool isOnNavMesh => enabled;
        public bool isOnOffMeshLink => false;
        /// <summary>
        /// Paths are ready at once, so pathPending is never true, whereas in Unity it is true after
        /// SetDestination until the path is computed, and remainingDistance is not yet valid
        /// meanwhile.
        /// </summary>
        public bool pathPending => false;
        public bool hasPath => destination.HasValue;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get; private set; }

        public float remainingDistance => destination.HasValue ? Vector3.Distance(transform.position, destination.Value) : 0f;

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        public void ResetPath()
        {
            destination = null;
            velocity = Vector3.zero;
        }

        public bool Warp(Vector3 position)
        {
            transform.position = position;
            ResetPath();
            return true;
        }

        public bool CalculatePath(Vector3 target, NavMeshPath path)
        {
            path.corners = new[] { transform.position, target };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        private void Update()
        {
            velocity = Vector3.zero;
            if (!destination.HasValue || isStopped || remainingDistance <= stoppingDistance) return;
            Vector3 before = transform.position;
            Vector3 to = destination.Value - before;
            transform.position = Vector3.MoveTowards(before, destination.Value, speed * Time.deltaTime);
            to.y = 0f;
            if (to.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(to, Vector3.up);
            velocity = (transform.position - before) / Mathf.Max(1e-5f, Time.deltaTime);
        }
    }
}
