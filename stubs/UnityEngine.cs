// Stand-in for the UnityEngine engine: the objects, transforms, math, input, time, physics and
// animator data that HammerThrow, the game stand-in and the example use. Engine.Frame plays the
// part of the engine's frame loop. No rendering: a Renderer is only its bounds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastId;
        /// <summary>Every component on a live GameObject, in the order they were added.</summary>
        internal static readonly List<Component> s_live = new List<Component>();

        private int _id = ++s_lastId;
        internal bool m_destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b) => IsGone(a) ? IsGone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => _id;
        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        /// <summary>Clones a GameObject with its children and components at the same world place.</summary>
        public static GameObject Instantiate(GameObject original) => Instantiate(original, original.transform.position, original.transform.rotation);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = original.CloneTree(original.name + "(Clone)");
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        /// <summary>Destroys a GameObject with its children, or one component; OnDestroy runs.</summary>
        public static void Destroy(Object obj)
        {
            // The object goes at once, so it compares equal to null and OnDestroy has run before
            // this call returns. Unity instead delays the destruction until after the current
            // frame's updates.
            if (obj is GameObject go)
            {
                foreach (GameObject part in go.Tree().ToList())
                {
                    foreach (Component c in part.Components.ToList()) Destroy(c);
                    part.m_destroyed = true;
                }
                go.transform.SetParent(null, true);
            }
            else if (obj is Component c && !c.m_destroyed)
            {
                c.m_destroyed = true;
                c.gameObject.Components.Remove(c);
                s_live.Remove(c);
                (c as MonoBehaviour)?.Call("OnDestroy");
            }
        }

        /// <summary>The live components of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            s_live.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();

        internal Object CloneBare()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_lastId;
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        public int layer;

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public void SetActive(bool value) => _active = value;

        /// <summary>Adds a component; a MonoBehaviour's Awake runs at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.Children.SelectMany(child => child.gameObject.Tree()));

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
            s_live.Add(component);
        }

        internal GameObject CloneTree(string cloneName)
        {
            var clone = new GameObject(cloneName) { layer = layer, _active = _active };
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            // Components are copied field by field with MemberwiseClone, so reference fields still
            // point at the original's objects, and no Awake runs on the copies. Unity remaps
            // references inside the cloned hierarchy and calls Awake on cloned behaviours.
            foreach (Component c in Components.Where(c => !(c is Transform))) clone.Attach((Component)c.CloneBare());
            foreach (Transform child in transform.Children.ToList())
                child.gameObject.CloneTree(child.gameObject.name).transform.SetParent(clone.transform, false);
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>The first T on this object or a parent; T may be an interface.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too. Unity's GetComponentInParent skips inactive
            // GameObjects unless includeInactive is passed.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs one of the engine's messages (Awake, Update, OnDestroy) when the class has it.</summary>
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public enum Space { World, Self }

    /// <summary>Position and rotation relative to the parent; no scale.</summary>
    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;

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
        public Vector3 localEulerAngles => localRotation.eulerAngles;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.World) rotation = Quaternion.AngleAxis(angle, axis) * rotation;
            else localRotation *= Quaternion.AngleAxis(angle, axis);
        }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this * (1f / magnitude) : zero;
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    /// <summary>The engine's conventions: Euler applies z, then x, then y, in degrees.</summary>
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

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis.Normalize();
            float half = angle * MathF.PI / 360f;
            float s = MathF.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        /// <summary>The rotation that turns +z onto forward, with +y as near to upwards as it can be.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // The rotation whose matrix has the columns r, u, f.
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
            float t = MathF.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        /// <summary>Degrees in [0, 360), undoing Euler.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 f = this * Vector3.forward, r = this * Vector3.right, u = this * Vector3.up;
                float ex = MathF.Asin(Math.Clamp(-f.y, -1f, 1f));
                bool gimbal = MathF.Abs(f.y) > 0.9999f;
                float ey = gimbal ? MathF.Atan2(-r.z, r.x) : MathF.Atan2(f.x, f.z);
                float ez = gimbal ? 0f : MathF.Atan2(r.y, u.y);
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(float radians) => (radians * 180f / MathF.PI % 360f + 360f) % 360f;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
    }

    public static class Time
    {
        private static double s_time;

        public static float time => (float)s_time;
        public static float deltaTime { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            s_time += dt;
        }
    }

    public enum KeyCode
    {
        /// <summary>
        /// The numeric values here start at 0 and run in order, unlike Unity's, where for instance
        /// letters take their ASCII codes. Only the names match. Mouse0 + button still works,
        /// because the mouse buttons are consecutive in both.
        /// </summary>
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, Tab, Return, Escape, Backspace, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    /// <summary>A key or mouse button is down only in the frame it is pressed.</summary>
    public static class Input
    {
        internal static KeyCode[] s_pressed = Array.Empty<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && Array.IndexOf(s_pressed, key) >= 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    /// <summary>Not engine API: the engine's frame loop, which the example and the tests drive.</summary>
    public static class Engine
    {
        /// <summary>Advances the clock by dt, presses the keys for this frame, and runs Update on live, active behaviours.</summary>
        public static void Frame(float dt, params KeyCode[] pressed)
        {
            Time.Advance(dt);
            Input.s_pressed = pressed;
            foreach (MonoBehaviour behaviour in Object.s_live.OfType<MonoBehaviour>().ToList())
                if (!behaviour.m_destroyed && behaviour.gameObject.activeInHierarchy) behaviour.Call("Update");
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component { }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal Vector3 WorldCenter => transform.TransformPoint(center);
    }

    /// <summary>Queries against the sphere colliders of active objects whose layer is in the mask.</summary>
    public static class Physics
    {
        /// <summary>Every layer: this stand-in has no layer that rays ignore.</summary>
        public const int DefaultRaycastLayers = ~0;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            direction.Normalize();
            foreach (SphereCollider sphere in Colliders(layerMask))
            {
                Vector3 toCenter = sphere.WorldCenter - origin;
                float along = Vector3.Dot(toCenter, direction);
                float missSqr = toCenter.sqrMagnitude - along * along;
                float radiusSqr = sphere.radius * sphere.radius;
                // A ray that starts inside a collider does not hit it.
                if (toCenter.sqrMagnitude <= radiusSqr || missSqr > radiusSqr) continue;
                float entry = along - MathF.Sqrt(radiusSqr - missSqr);
                if (entry >= 0f && entry <= maxDistance) return true;
            }
            return false;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Colliders(layerMask).Where(s => (s.WorldCenter - position).magnitude <= radius + s.radius).ToArray<Collider>();

        private static IEnumerable<SphereCollider> Colliders(int layerMask) =>
            Object.FindObjectsOfType<SphereCollider>().Where(s => (layerMask & (1 << s.gameObject.layer)) != 0);
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "static_solid", "terrain", "piece", "piece_nonsolid", "character", "item" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    public class Renderer : Component
    {
        public Bounds localBounds;

        /// <summary>The world-space box that holds the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Quaternion r = transform.rotation;
                Vector3 s = localBounds.size;
                Vector3 a = r * new Vector3(s.x, 0f, 0f), b = r * new Vector3(0f, s.y, 0f), c = r * new Vector3(0f, 0f, s.z);
                return new Bounds(transform.TransformPoint(localBounds.center), new Vector3(
                    MathF.Abs(a.x) + MathF.Abs(b.x) + MathF.Abs(c.x),
                    MathF.Abs(a.y) + MathF.Abs(b.y) + MathF.Abs(c.y),
                    MathF.Abs(a.z) + MathF.Abs(b.z) + MathF.Abs(c.z)));
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class Animator : Component
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = Array.Empty<AnimationClip>();
    }

    public class AnimationClip : Object
    {
        public float length;
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }
}
