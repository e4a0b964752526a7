// Stand-in for UnityEngine.CoreModule: objects, a GameObject tree, maths types, the clock, the
// screen, a pinhole camera, renderers with bounds, and the frame loop that calls each added
// behaviour's Update and then its OnGUI with a Repaint event, as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        public string name { get; set; } = string.Empty;
        public int GetInstanceID() => _id;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public int layer { get; set; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is Collider collider) Physics.Colliders.Add(collider);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>The first T on this object or on any parent, nearest first.</summary>
        public T GetComponentInParent<T>()
        {
            for (Transform level = transform; level != null; level = level.parent)
                foreach (Component component in level.gameObject.components)
                    if (component is T found) return found;
            return default;
        }

        /// <summary>
        /// includeInactive is ignored, since nothing in this stub can be inactive; Unity leaves out
        /// components on inactive objects when it is false.
        /// </summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void Collect<T>(Transform level, List<T> found)
        {
            foreach (Component component in level.gameObject.components)
                if (component is T match) found.Add(match);
            foreach (Transform child in level.children) Collect(child, found);
        }
    }

    /// <summary>Positions are world positions; a parent only forms the tree.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);

        public Transform parent
        {
            get => _parent;
            set { _parent?.children.Remove(this); _parent = value; value?.children.Add(this); }
        }

        /// <summary>True for the transform itself and for any of its descendants.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform level = this; level != null; level = level._parent)
                if (level == parent) return true;
            return false;
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Holds whatever the host stores and does not follow later moves of the transform, while
        /// Unity works out world bounds from the rendered mesh.
        /// </summary>
        public Bounds bounds { get; set; }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 max => center + size * 0.5f;
    }

    /// <summary>A pinhole camera at its transform, looking along transform.forward.</summary>
    public sealed class Camera : Component
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>Pixels from the bottom-left corner; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 forward = transform.forward.normalized;
            // The camera never rolls: right comes from world up, so a forward pointing straight up
            // or down gives a zero right and a zero up vector, and every point then projects to
            // the screen centre, unlike Unity, which uses the camera's full rotation.
            Vector3 right = Vector3.Cross(new Vector3(0f, 1f, 0f), forward).normalized;
            Vector3 up = Vector3.Cross(forward, right);
            Vector3 offset = position - transform.position;
            float depth = Vector3.Dot(offset, forward);
            float focal = Screen.height * 0.5f / MathF.Tan(fieldOfView * MathF.PI / 360f);
            return new Vector3(Screen.width * 0.5f + Vector3.Dot(offset, right) * focal / depth,
                               Screen.height * 0.5f + Vector3.Dot(offset, up) * focal / depth, depth);
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => default;
        /// <summary>
        /// An index other than 0 or 1 gives z in this stub; Unity throws for an index outside 0 to
        /// 2.
        /// </summary>
        public float this[int index] => index == 0 ? x : index == 1 ? y : z;
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float length = MathF.Sqrt(sqrMagnitude); return length > 1e-5f ? this * (1f / length) : zero; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public static class Time
    {
        /// <summary>Seconds since start; only the frame loop moves it, and never back.</summary>
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// Takes effect at once and ignores fullscreen; Unity applies the switch only after the
        /// current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    /// <summary>The engine's player loop, which the host drives one frame at a time.</summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new();

        public static IReadOnlyList<MonoBehaviour> Added => Behaviours;

        internal static void Add(MonoBehaviour behaviour) => Behaviours.Add(behaviour);

        /// <summary>Advances the clock, then calls every Update, then every OnGUI with a Repaint event.</summary>
        public static void Run(float seconds)
        {
            Time.unscaledTime += seconds;
            GUI.Drawn.Clear();
            foreach (MonoBehaviour behaviour in Behaviours) Call(behaviour, "Update");
            // Sends just one Repaint pass; Unity also sends Layout and input events, so OnGUI
            // usually runs more than once a frame there.
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour behaviour in Behaviours) Call(behaviour, "OnGUI");
            Event.current = null;
            Input.EndFrame();
        }

        /// <summary>Unloads the scene and its behaviours; the clock keeps running.</summary>
        public static void Reset()
        {
            Behaviours.Clear();
            Physics.Colliders.Clear();
        }

        private static void Call(MonoBehaviour behaviour, string message)
            => behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }
}
