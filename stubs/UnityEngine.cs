// Stand-in for the Unity engine core: game objects with a transform hierarchy and components,
// the frame's time and input, the screen and the cursor. Geometry is that of an overlay canvas:
// world coordinates are screen pixels, with no rotation or scale. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;

        public override int GetHashCode() => Pointer.GetHashCode();

        public static T FindObjectOfType<T>() where T : class =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();

        /// <summary>
        /// Destruction takes effect at once here, so == null holds straight after the call; Unity
        /// puts the actual destruction off until after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject g) g.Kill();
            else if (o is Component c) { c.destroyed = c.WasCollected = true; c.gameObject.components.Remove(c); }
        }

        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.kept = true; }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool kept;
        private string goName;

        public GameObject(string name)
        {
            goName = name;
            all.Add(this);
            // Every object gets a RectTransform here, so GetComponent<RectTransform> never gives
            // null; Unity gives a new GameObject a plain Transform unless a RectTransform is asked
            // for.
            AddComponent<RectTransform>();
        }

        public override string name { get => goName; set => goName = value; }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy =>
            !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var withPtr = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            var c = withPtr != null ? (T)withPtr.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            c.Attached();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();

        public T[] GetComponentsInParent<T>()
        {
            var r = new List<T>();
            for (var t = transform; t != null; t = t.parent) r.AddRange(t.gameObject.components.OfType<T>());
            return r.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                r.AddRange(t.gameObject.components.OfType<T>());
                foreach (var k in t.children) Walk(k);
            }
            Walk(transform);
            return r.ToArray();
        }

        /// <summary>
        /// A name with slashes is matched whole against object names here; Unity's Find also reads
        /// such a name as a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void Kill()
        {
            foreach (var k in transform.children.ToList()) k.gameObject.Kill();
            transform.SetParent(null, false);
            destroyed = WasCollected = true;
            foreach (var c in components) c.destroyed = c.WasCollected = true;
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal virtual void Attached() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>The frame loop calls each active one's Update, as Unity does.</summary>
    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr ptr) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parentT;

        public Vector3 localPosition { get; set; }

        public Transform parent { get => parentT; set => SetParent(value, true); }

        public Vector3 position
        {
            get => parentT != null ? parentT.position + localPosition : localPosition;
            set => localPosition = parentT != null ? value - parentT.position : value;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public void SetAsLastSibling()
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Add(this);
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public Vector3 InverseTransformVector(Vector3 v) => v;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                var size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, pr.size);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot's place from the anchors' reference point in the parent's rect.
        private Vector2 AnchorPoint()
        {
            var pr = ParentRect;
            var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return pr.min + Vector2.Scale(a, pr.size);
        }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set => localPosition = value + AnchorPoint();
        }

        /// <summary>Bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var p = position;
            var r = rect;
            corners[0] = new Vector3(p.x + r.xMin, p.y + r.yMin, p.z);
            corners[1] = new Vector3(p.x + r.xMin, p.y + r.yMax, p.z);
            corners[2] = new Vector3(p.x + r.xMax, p.y + r.yMax, p.z);
            corners[3] = new Vector3(p.x + r.xMax, p.y + r.yMin, p.z);
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }

        public Canvas rootCanvas => GetComponentsInParent<Canvas>().Last();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>Screen points and world points are the same on an overlay canvas; a camera
    /// canvas is not drawn by this stand-in and is taken the same way.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var c = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(c);
            return screenPoint.x >= c[0].x && screenPoint.x <= c[2].x && screenPoint.y >= c[0].y && screenPoint.y <= c[2].y;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }

        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, starting at a fixed size; in Unity Screen.width and Screen.height are
        /// read-only and follow the game window.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static CursorLockMode lockState { get; set; }
    }

    public enum KeyCode { Mouse0 = 323, JoystickButton0 = 330 }

    /// <summary>Read as it stood at the start of the frame. Pad buttons count as
    /// JoystickButton0 on, by their place on the first pad.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> live = new();
        private static HashSet<KeyCode> now = new(), before = new();

        /// <summary>
        /// Set by hand here; in Unity Input.mousePosition is read-only and follows the real
        /// pointer.
        /// </summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>The player's hand on a key or mouse button, seen from the next frame on.</summary>
        public static void SetKey(KeyCode key, bool down) { if (down) live.Add(key); else live.Remove(key); }

        internal static void NextFrame() { before = now; now = new HashSet<KeyCode>(live); }

        /// <summary>
        /// Any code from JoystickButton0 up is taken as a button index on the first Rewired pad;
        /// Unity's own input reads the device directly and has only 20 such any-joystick codes
        /// before the codes for each single joystick begin.
        /// </summary>
        public static bool GetKey(KeyCode key) =>
            key >= KeyCode.JoystickButton0 ? PadButton(key - KeyCode.JoystickButton0) : now.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        public static bool anyKeyDown
        {
            get
            {
                var pad = Rewired.ReInput.controllers.GetJoystick(0);
                return now.Any(k => !before.Contains(k))
                    || pad != null && Enumerable.Range(0, pad.buttonCount).Any(pad.GetButtonDown);
            }
        }

        private static bool PadButton(int i)
        {
            var pad = Rewired.ReInput.controllers.GetJoystick(0);
            return pad != null && i < pad.buttonCount && pad.GetButton(i);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 up => new(0, 1);
        public static Vector2 down => new(0, -1);
        public static Vector2 left => new(-1, 0);
        public static Vector2 right => new(1, 0);

        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        /// <summary>
        /// Exact comparison here; Unity's == counts two vectors as equal when their difference is
        /// below a small epsilon.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);

        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public Vector3(float x, float y) : this(x, y, 0) { }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new(x, y);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);

        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private UnityAction calls;

        public void AddListener(UnityAction call) => calls += call;

        public void Invoke() => calls?.Invoke();
    }
}
