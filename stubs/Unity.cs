// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI), which can't be had here: only the members
// that src/ calls, plus what the example host and the tests need to set the scene. The maths is real;
// a GameObject keeps its components, children and active state; Physics.Raycast hits the solid boxes
// placed in Physics.Solids; GUI keeps what each frame drew. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        /// <summary>
        /// Unity prints a fixed number of decimals; this drops trailing zeros, giving (2, 0.5).
        /// </summary>
        public override string ToString() { return "(" + x.ToString("0.##") + ", " + y.ToString("0.##") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public float this[int i]
        {
            get { return i == 0 ? x : i == 1 ? y : z; }
        }

        public void Normalize()
        {
            var m = magnitude;
            this = m > 1E-05f ? this / m : zero;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        /// <summary>
        /// Likewise for Vector3, with at most one decimal.
        /// </summary>
        public override string ToString() { return "(" + x.ToString("0.#") + ", " + y.ToString("0.#") + ", " + z.ToString("0.#") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        // Unity's order: about z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) { return Axis(y, 0, 1, 0) * Axis(x, 1, 0, 0) * Axis(z, 0, 0, 1); }
        public static Quaternion Euler(Vector3 angles) { return Euler(angles.x, angles.y, angles.z); }

        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            var half = degrees * Mathf.Deg2Rad / 2f;
            var s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                                  a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                                  a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                                  a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u × v) + 2u × (u × v), with u the vector part.
            var tx = 2f * (q.y * v.z - q.z * v.y);
            var ty = 2f * (q.z * v.x - q.x * v.z);
            var tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(v.x + q.w * tx + (q.y * tz - q.z * ty),
                               v.y + q.w * ty + (q.z * tx - q.x * tz),
                               v.z + q.w * tz + (q.x * ty - q.y * tx));
        }
    }

    // Only the 2D part that GUI rotation uses: [m00 m01 m03; m10 m11 m13].
    public struct Matrix4x4
    {
        public float m00, m01, m03, m10, m11, m13;

        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1f, m11 = 1f }; } }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10, m01 = a.m00 * b.m01 + a.m01 * b.m11, m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m03,
                m10 = a.m10 * b.m00 + a.m11 * b.m10, m11 = a.m10 * b.m01 + a.m11 * b.m11, m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m13,
            };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMax { get { return x + width; } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Floor(float f) { return (float)Math.Floor(f); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public static class Time
    {
        // Set by the frame loop (Scene.Frame).
        public static float time;
    }

    public enum KeyCode
    {
        LeftBracket, RightBracket, LeftControl, RightControl,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    // What the host pressed this frame (Pressed, cleared after the frame) and holds down (Held).
    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta;

        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
        public static bool GetKey(KeyCode key) { return Held.Contains(key) || Pressed.Contains(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920 by 1080 screen here; Unity reports the real one.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum TextAnchor { MiddleLeft = 3 }
    public enum FontStyle { Normal, Bold }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        // A destroyed GameObject leaves its parent, goes inactive, and its behaviours get OnDestroy.
        public static void Destroy(Object obj)
        {
            // Unity defers destruction to the end of the frame and also destroys a lone component
            // passed in; here it happens at once, and anything but a GameObject is ignored.
            var go = obj as GameObject;
            if (go == null) return;
            go.SetActive(false);
            go.transform.SetParent(null, false);
            foreach (var component in go.Components)
            {
                var behaviour = component as MonoBehaviour;
                if (behaviour == null) continue;
                MonoBehaviour.Running.Remove(behaviour);
                behaviour.Send("OnDestroy");
            }
            foreach (var child in go.transform.Children.ToArray()) Destroy(child.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T GetComponent<T>() where T : class
        {
            foreach (var component in Components) if (component is T found) return found;
            return null;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // As the engine does: the component is made, joined to this object, and a behaviour's Awake runs.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                if (behaviour.Has("Update") || behaviour.Has("OnGUI")) MonoBehaviour.Running.Add(behaviour);
                // Only Awake is sent here; Unity also sends OnEnable on adding, and Start before
                // the first Update.
                behaviour.Send("Awake");
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // The behaviours with an Update or OnGUI, in the order they were added; Scene.Frame plays them.
        internal static readonly List<MonoBehaviour> Running = new List<MonoBehaviour>();
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal bool Has(string method) { return GetType().GetMethod(method, Any, null, Type.EmptyTypes, null) != null; }

        internal void Send(string method)
        {
            var info = GetType().GetMethod(method, Any, null, Type.EmptyTypes, null);
            if (info == null) return;
            // An exception from Update or OnGUI leaves through Scene.Frame here, whereas Unity
            // logs it and carries on with the frame.
            try { info.Invoke(this, null); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    public class Camera : Behaviour { }
    public class Sprite : Object { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        // World position; a parent's move does not carry its children (nothing here moves a parent).
        public Vector3 position;
        /// <summary>
        /// Kept apart from localRotation and read only by forward, whereas in Unity both come from
        /// the one rotation.
        /// </summary>
        public Vector3 eulerAngles;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public Vector3 forward { get { return Quaternion.Euler(eulerAngles) * Vector3.forward; } }
        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index) { return Children[index]; }

        /// <summary>
        /// worldPositionStays is ignored: position is always the world position here, so a child
        /// keeps it either way.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (parent != null) parent.Children.Add(this);
        }

        public int GetSiblingIndex() { return parent == null ? 0 : parent.Children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            var list = parent.Children;
            list.Remove(this);
            list.Insert(Math.Min(index, list.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta;

        // Its size is sizeDelta: anchors that stretch with a parent are not modelled.
        public Rect rect { get { return new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y); } }
    }

    // A screen-space overlay canvas: world positions are screen pixels.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return new Vector2(worldPoint.x, worldPoint.y); }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Always succeeds and takes no account of rotation or scale, unlike Unity, which
            // returns false where the point cannot reach the rectangle's plane.
            localPoint = screenPoint - new Vector2(rect.position.x, rect.position.y);
            return true;
        }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixelData(Color32[] data, int mipLevel) { _pixels = (Color32[])data.Clone(); }
        /// <summary>
        /// Does nothing, so the pixels stay readable even with makeNoLongerReadable true, where
        /// Unity would refuse to read them afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        // Row by row from the bottom, as set.
        public Color32[] GetPixels32() { return (Color32[])_pixels.Clone(); }
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "static_solid", "Default_small", "piece" };

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var layer in layerNames)
            {
                var index = Array.IndexOf(Layers, layer);
                if (index >= 0) mask |= 1 << index;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class Physics
    {
        // Solid boxes (lowest and highest corner) on the Default layer.
        public static readonly List<(Vector3 min, Vector3 max)> Solids = new List<(Vector3, Vector3)>();

        // The nearest box the ray enters within maxDistance.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored and hitInfo carries only the distance; a ray that
            // starts inside a box hits it at distance 0, whereas Unity's raycast does not detect a
            // collider that contains its origin.
            hitInfo = new RaycastHit { distance = float.MaxValue };
            if ((layerMask & 1) == 0) return false;
            foreach (var box in Solids)
            {
                float near = 0f, far = maxDistance;
                for (var axis = 0; axis < 3 && near <= far; axis++)
                {
                    float o = origin[axis], d = direction[axis], lo = box.min[axis], hi = box.max[axis];
                    if (Math.Abs(d) < 1E-07f)
                    {
                        if (o < lo || o > hi) far = -1f;
                        continue;
                    }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (near <= far && near < hitInfo.distance) hitInfo = new RaycastHit { distance = near };
            }
            return hitInfo.distance <= maxDistance;
        }
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText;
        public int fontSize;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; richText = other.richText; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    // Nothing is drawn: each frame's OnGUI output is kept in Drawn, in words (Scene.Frame clears it).
    public static class GUI
    {
        public static readonly List<string> Drawn = new List<string>();
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture image)
        {
            var degrees = Mathf.Atan2(matrix.m10, matrix.m00) * Mathf.Rad2Deg;
            Drawn.Add(image.name + " at " + position.center + " turned " + degrees.ToString("0") + " deg");
        }

        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float c = (float)Math.Cos(angle * Mathf.Deg2Rad), s = (float)Math.Sin(angle * Mathf.Deg2Rad);
            // Move the pivot to the origin, turn, move it back; then whatever the matrix already did.
            var turn = new Matrix4x4 { m00 = c, m01 = -s, m10 = s, m11 = c };
            turn.m03 = pivotPoint.x - (c * pivotPoint.x - s * pivotPoint.y);
            turn.m13 = pivotPoint.y - (s * pivotPoint.x + c * pivotPoint.y);
            GUI.matrix = turn * GUI.matrix;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        /// <summary>
        /// The cast fails for an object made without a RectTransform; in Unity a Graphic requires
        /// one and gets it added.
        /// </summary>
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0f, 0f, 1f, 1f);
    }
}
