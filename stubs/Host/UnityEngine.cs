// Stand-in for the Unity engine's API (UnityEngine): only the members the plug-in and the
// game stand-in call. Unity's conventions hold: degrees, +Z forward, and q * v rotates v.
// Nothing is rendered: LineRenderer and TextMesh keep what they are given so it can be read
// back. The frame loop that drives behaviours is in FrameLoop.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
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

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        // As in Unity, a vector too short to have a direction normalizes to zero.
        public Vector3 normalized { get { float length = magnitude; return length > 1e-5f ? this / length : zero; } }

        public void Normalize()
        {
            this = normalized;
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static Vector3 ClampMagnitude(Vector3 vector, float maxLength)
        {
            return vector.sqrMagnitude > maxLength * maxLength ? vector.normalized * maxLength : vector;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
    }

    // The math hands on to System.Numerics, whose products and rotations give the same numbers.
    public struct Quaternion
    {
        private System.Numerics.Quaternion m_value;

        private Quaternion(System.Numerics.Quaternion value)
        {
            m_value = value;
        }

        public static Quaternion identity { get { return new Quaternion(System.Numerics.Quaternion.Identity); } }

        public static Quaternion operator *(Quaternion a, Quaternion b) { return new Quaternion(a.m_value * b.m_value); }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            System.Numerics.Vector3 rotated = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(point.x, point.y, point.z), rotation.m_value);
            return new Vector3(rotated.X, rotated.Y, rotated.Z);
        }

        public static Quaternion Inverse(Quaternion rotation) { return new Quaternion(System.Numerics.Quaternion.Inverse(rotation.m_value)); }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 unit = axis.normalized;
            return new Quaternion(System.Numerics.Quaternion.CreateFromAxisAngle(
                new System.Numerics.Vector3(unit.x, unit.y, unit.z), angle * Mathf.Deg2Rad));
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            return new Quaternion(System.Numerics.Quaternion.Slerp(a.m_value, b.m_value, Mathf.Clamp01(t)));
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // The rows are where +X, +Y and +Z go.
            return new Quaternion(System.Numerics.Quaternion.CreateFromRotationMatrix(new System.Numerics.Matrix4x4(
                r.x, r.y, r.z, 0f, u.x, u.y, u.z, 0f, f.x, f.y, f.z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(System.Numerics.Quaternion.Dot(a.m_value, b.m_value)), 1f);
            return dot > 1f - 1e-6f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }

        // The angle is 0..360 degrees; the identity has no axis of its own and gives +X.
        public void ToAngleAxis(out float angle, out Vector3 axis)
        {
            System.Numerics.Quaternion q = System.Numerics.Quaternion.Normalize(m_value);
            angle = 2f * (float)Math.Acos(Math.Clamp(q.W, -1f, 1f)) * Mathf.Rad2Deg;
            float sine = (float)Math.Sqrt(Math.Max(0f, 1f - q.W * q.W));
            axis = sine < 1e-6f ? Vector3.right : new Vector3(q.X / sine, q.Y / sine, q.Z / sine);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Clamp01(float value) { return Math.Clamp(value, 0f, 1f); }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color red { get { return new Color(1f, 0f, 0f); } }
        public static Color green { get { return new Color(0f, 1f, 0f); } }
        public static Color blue { get { return new Color(0f, 0f, 1f); } }
        public static Color cyan { get { return new Color(0f, 1f, 1f); } }
        public static Color magenta { get { return new Color(1f, 0f, 1f); } }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    // Set by FrameLoop.Step.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public enum TextAnchor { MiddleCenter }

    public enum TextAlignment { Center }

    public class Object
    {
        private bool m_destroyed;

        public string name { get; set; }

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Destroying a GameObject destroys its components and its children; each behaviour's
        // OnDestroy runs first. It happens at once, where Unity waits for the frame's end.
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component child in Component.s_live.Where(c => c is Transform && ReferenceEquals(((Transform)c).m_parent, gameObject.transform)).ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component component in gameObject.m_components.ToArray())
                {
                    Destroy(component);
                }
            }
            Component destroyed = obj as Component;
            if (destroyed != null)
            {
                FrameLoop.Send(destroyed, "OnDestroy");
                Component.s_live.Remove(destroyed);
            }
            obj.m_destroyed = true;
        }

        // Live components of the type on active GameObjects, as Unity finds them.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only the object's own active flag is checked; Unity also leaves out objects under an
            // inactive parent.
            return Component.s_live.OfType<T>().Where(c => (c as Component).gameObject.activeSelf).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get { return m_active; } }

        public void SetActive(bool value)
        {
            // Only the flag changes; Unity also sends OnDisable or OnEnable to the behaviours on
            // the object.
            m_active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            // The name is copied once in this stub; in Unity a component's name is its
            // GameObject's name, so renaming either one renames both.
            component.name = name;
            component.gameObject = this;
            m_components.Add(component);
            Component.s_live.Add(component);
            // Only Awake is sent; Unity also sends OnEnable, and Start before the first Update,
            // neither of which this stub or FrameLoop ever calls.
            FrameLoop.Send(component, "Awake");
            return component;
        }
    }

    public class Component : Object
    {
        // Every live component, in the order they were added.
        internal static readonly List<Component> s_live = new List<Component>();

        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component
    {
    }

    // World position and rotation are kept as local ones under the parent; there is no scale.
    public sealed class Transform : Component
    {
        internal Transform m_parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition; }
            set { localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent = parent;
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }
        }
    }

    public sealed class Shader : Object
    {
        // The stand-in renderer's built-in shaders.
        private static readonly string[] s_builtIn = { "Sprites/Default", "Unlit/Color" };

        public static Shader Find(string name)
        {
            return s_builtIn.Contains(name) ? new Shader { name = name } : null;
        }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
    }

    public sealed class LineRenderer : Component
    {
        private Vector3[] m_positions = new Vector3[0];

        public Material sharedMaterial { get; set; }
        public bool useWorldSpace { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public bool enabled { get; set; } = true;
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_positions[index];
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Color color { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}
