// Stand-in for the engine: UnityEngine, UnityEngine.UI and TMPro. Objects, a hierarchy of
// RectTransforms, copying with Instantiate, the UI components that the mod touches, and a frame step
// that moves time on and calls Update. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";

        // Copies the object, its children and their components; references inside the copy point
        // at the copy. Awake is not run again on the copies.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unity, unlike this stub, runs Awake on the active copies.
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(original, map);
            copy.transform.SetParent(parent, false);
            foreach (var pair in map)
            {
                if (pair.Key is not Component from) continue;
                foreach (PropertyInfo p in from.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!p.CanRead || p.GetSetMethod() == null || p.GetIndexParameters().Length > 0) continue;
                    object? v = p.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out Object? inside)) v = inside;
                    p.SetValue(pair.Value, v);
                }
            }
            return copy;
        }

        private static GameObject Clone(GameObject from, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.name);
            go.SetActive(from.activeSelf);
            map[from] = go;
            map[from.transform] = go.transform;
            foreach (Component c in from.Components)
                if (c is not Transform) map[c] = go.AddComponent(c.GetType(), false);
            foreach (Transform child in from.transform.Children)
                Clone(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

        public static void Destroy(Object obj)
        {
            // Removal happens at once here. Unity destroys after the current frame's updates, and
            // a destroyed object then compares equal to null, which never happens here.
            if (obj is Component c) { c.gameObject.Components.Remove(c); return; }
            if (obj is not GameObject go) return;
            go.transform.SetParent(null, false);
            foreach (Component t in go.transform.GetComponentsInChildren<Transform>(true)) GameObject.All.Remove(t.gameObject);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            // Every object gets a RectTransform here, where Unity gives objects made with new a
            // plain Transform; the casts to RectTransform in the game classes rely on this.
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is called here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T), true);
        public T? GetComponentInChildren<T>(bool includeInactive) where T : Component
            => transform.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // As the engine does, a component added at run time gets its Awake.
        internal Component AddComponent(Type type, bool awake)
        {
            var c = (Component)(type.GetConstructor(Type.EmptyTypes) != null
                ? Activator.CreateInstance(type)!
                : Activator.CreateInstance(type, NewPointer())!);
            c.gameObject = this;
            Components.Add(c);
            // Awake runs even on an inactive object here, while Unity waits until the object
            // becomes active in the hierarchy.
            if (awake) type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform? parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and local values stay as they are, whereas Unity, when
            // it is true, adjusts them to keep the world position.
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>
        /// Only a direct child's name matches here; Unity's Find also takes a path of names
        /// separated by slashes.
        /// </summary>
        public Transform? Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);
        public int GetSiblingIndex() => parent == null ? 0 : parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Math.Clamp(index, 0, parent.Children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // Positions add up the anchored positions of this transform and its parents.
        private Vector2 Origin()
        {
            // Anchors, pivots, parent sizes and scale are ignored, unlike Unity's layout, so a row
            // at -120 under a list at 0 under a screen at 0 gets -120.
            Vector2 o = anchoredPosition;
            for (Transform? t = parent; t != null; t = t.parent)
                if (t is RectTransform rt) o = new Vector2(o.x + rt.anchoredPosition.x, o.y + rt.anchoredPosition.y);
            return o;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Vector2 o = Origin();
            Rect r = rect;
            corners[0] = new Vector3(o.x + r.x, o.y + r.y, 0f);
            corners[1] = new Vector3(o.x + r.x, o.y + r.y + r.height, 0f);
            corners[2] = new Vector3(o.x + r.x + r.width, o.y + r.y + r.height, 0f);
            corners[3] = new Vector3(o.x + r.x + r.width, o.y + r.y, 0f);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector2 o = Origin();
            return new Vector3(point.x - o.x, point.y - o.y, point.z);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float v) => Math.Clamp(v, 0f, 1f);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        // Uploads to the graphics card in the engine; there is none here.
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        // One frame of the engine: time moves on, and every enabled MonoBehaviour of an active
        // object gets its Update.
        public static void Frame(float seconds)
        {
            // No Start is called before an object's first Update here, unlike Unity.
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
            frameCount++;
            foreach (GameObject go in GameObject.All.ToList())
            {
                if (!go.activeInHierarchy) continue;
                foreach (MonoBehaviour mb in go.Components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.enabled) continue;
                    try { mb.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(mb, null); }
                    catch (TargetInvocationException e) { Console.WriteLine("Exception in Update: " + e.InnerException); }
                }
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite? sprite { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Button : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new();

            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() { foreach (Action call in listeners.ToList()) call(); }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public UnityEngine.Color color { get; set; } = new UnityEngine.Color(1f, 1f, 1f, 1f);
        public UnityEngine.RectTransform rectTransform => (UnityEngine.RectTransform)transform;

        // About half an em a character, one line high.
        public UnityEngine.Vector2 GetPreferredValues(string s) => new UnityEngine.Vector2(s.Length * fontSize * 0.5f, fontSize * 1.2f);
    }
}
