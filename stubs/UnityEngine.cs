// Stand-in for the Unity engine's core (UnityEngine), which cannot be had here: a plain tree of
// game objects and components with active state, transforms, keys, time and frames. Nothing is
// rendered. Engine holds the calls that only the host (the example and the tests) makes: run a
// frame, press a key, deliver a pointer event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public class Object
    {
        string m_name = "";
        internal bool m_destroyed;
        public string name { get => this is Component c ? ((Object)c.gameObject).m_name : m_name; set { if (this is Component c) ((Object)c.gameObject).m_name = value; else m_name = value; } }
        static bool Dead(Object o) => o is null || o.m_destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>Copies the whole tree of the original's game object; references between objects of the tree point into the copy.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = Copy(source, map);
            foreach (var clone in map.Values) Repoint(clone, map);
            copy.transform.m_parent = null; copy.transform.SetParent(parent, false);
            // Awake runs here for every copied behaviour, even one on an inactive object, whereas
            // Unity calls Awake only once the object is active in the hierarchy.
            foreach (var component in map.Values.OfType<Component>().ToArray()) Engine.Awake(component);
            return (T)map[original];
        }
        static GameObject Copy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { m_active = source.m_active }; map[source] = go;
            foreach (var component in source.m_components)
            {
                // The clone is a shallow field copy, so a list field is shared with the original,
                // unlike Unity, which copies through serialization and gives a serialized list its
                // own copy.
                var clone = (Component)component.MemberwiseClone(); clone.m_gameObject = go; clone.m_destroyed = false;
                if (clone is Transform t) t.m_children = new List<Transform>();
                go.m_components.Add(clone); map[component] = clone;
            }
            foreach (var child in source.transform.m_children) { var c = Copy(child.gameObject, map); c.transform.m_parent = go.transform; go.transform.m_children.Add(c.transform); }
            return go;
        }
        static void Repoint(Object clone, Dictionary<Object, Object> map)
        {
            for (var type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(clone) is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(clone, mapped);
        }

        /// <summary>
        /// Destruction happens at once here, including OnDestroy and removal from the parent,
        /// whereas Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var component in go.m_components.ToArray()) DestroyImmediate(component);
                go.transform.SetParent(null, false);
            }
            else if (o is Component c && !(c is Transform))
            {
                if (c is MonoBehaviour) Engine.Call(c, "OnDestroy");
                c.gameObject.m_components.Remove(c); Engine.Behaviours.Remove(c as MonoBehaviour);
            }
            // A Transform passed on its own is only marked destroyed here and stays attached,
            // while Unity refuses to destroy a Transform and logs an error.
            o.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal GameObject(string name, bool bare) { this.name = name; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the behaviours
        /// affected.
        /// </summary>
        public void SetActive(bool value) { m_active = value; }
        Component Add(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.m_gameObject = this; m_components.Add(c); return c; }
        /// <summary>
        /// Awake runs at once here even when the object is inactive, whereas Unity waits until the
        /// object becomes active.
        /// </summary>
        public Component AddComponent(Type type) { var c = Add(type); Engine.Awake(c); return c; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go) { if (!includeInactive && !go.m_active) return; found.AddRange(go.m_components.OfType<T>()); foreach (var child in go.transform.m_children) Walk(child.gameObject); }
            Walk(this); return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }
    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled calls no OnEnable or OnDisable here, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }
    public class Camera : Behaviour { }
    public class CanvasRenderer : Component { }
    public class Sprite : Object { }
    public class Material : Object { }
    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public Canvas rootCanvas { get { Canvas top = this; for (var t = transform.parent; t != null; t = t.parent) top = t.GetComponent<Canvas>() ?? top; return top; } }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => m_parent;
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and the local position is kept, so with true the world
            // position can change, whereas Unity adjusts the local values to keep it.
            m_parent?.m_children.Remove(this); m_parent = parent; parent?.m_children.Add(this);
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set { if (m_parent == null) localPosition = value; else { var s = m_parent.lossyScale; var d = value - m_parent.position; localPosition = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z); } }
        }
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);
        /// <summary>
        /// Only a direct child with exactly that name matches here; Unity's Find also follows
        /// slash-separated paths.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(c => c.name == name);
    }
    public class RectTransform : Transform
    {
        /// <summary>
        /// Anchors default to (0, 0) here and take part in no computation, whereas Unity's default
        /// is (0.5, 0.5) and anchors shape position and size.
        /// </summary>
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        /// <summary>
        /// Here the anchored position is simply the local position; Unity measures it from the
        /// anchors' reference point, so the two agree only when that point lies on the parent's
        /// pivot.
        /// </summary>
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
    public static class RectTransformUtility
    {
        /// <summary>The canvas draws in screen pixels, so a screen point maps through the rectangle's position and scale.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true here; Unity uses the camera for
            // camera-space canvases and returns false when the point cannot be projected onto the
            // rectangle's plane.
            var origin = rect.position; var scale = rect.lossyScale;
            localPoint = new Vector2((screenPoint.x - origin.x) / scale.x, (screenPoint.y - origin.y) / scale.y); return true;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public override string ToString() => "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ")";
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override string ToString() => "(" + x.ToString("0.0") + ", " + y.ToString("0.0") + ", " + z.ToString("0.0") + ")";
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// Each frame lasts a fixed 0.05 seconds here, unlike Unity's measured frame time.
        /// </summary>
        public static float deltaTime => Engine.FrameSeconds;
    }
    public static class Screen
    {
        /// <summary>
        /// Width and height can be set here to size the screen; in Unity they are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Key codes; the digits and the letters A to Z are contiguous.</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, BackQuote = 96,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, Insert = 277, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Engine.Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Engine.Down.Contains(key);
    }

    /// <summary>The host's part of the engine: frames, key presses and pointer events.</summary>
    public static class Engine
    {
        public const float FrameSeconds = .05f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        internal static void Call(object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(target, null);
        internal static void Awake(Component c) { if (c is MonoBehaviour b) { Behaviours.Add(b); Call(b, "Awake"); } }

        /// <summary>One frame: time moves on and every active, enabled behaviour gets its Update.</summary>
        public static void Frame()
        {
            Time.frameCount++; Time.unscaledTime += FrameSeconds;
            // Only Update is sent each frame; Start, OnEnable and LateUpdate are never called
            // here, unlike Unity's player loop.
            foreach (var b in Behaviours.ToArray()) if (b.isActiveAndEnabled) Call(b, "Update");
        }
        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }
        /// <summary>Presses a key for one frame while the given modifiers are held.</summary>
        public static void Press(KeyCode key, params KeyCode[] held)
        {
            Held.UnionWith(held); Held.Add(key); Down.Add(key);
            try { Frame(); } finally { Held.Clear(); Down.Clear(); }
        }

        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            Send<IPointerClickHandler>(target, Data(target, button), (h, d) => h.OnPointerClick(d));
        public static void Hover(GameObject target, bool enter)
        {
            if (enter) Send<IPointerEnterHandler>(target, Data(target), (h, d) => h.OnPointerEnter(d));
            else Send<IPointerExitHandler>(target, Data(target), (h, d) => h.OnPointerExit(d));
        }
        /// <summary>Drags from one object and lets go over another (null: over nothing), moving the pointer by the given offset.</summary>
        public static void Drag(GameObject from, GameObject to, Vector2 offset)
        {
            var data = Data(from);
            Send<IBeginDragHandler>(from, data, (h, d) => h.OnBeginDrag(d));
            data.position += offset; Send<IDragHandler>(from, data, (h, d) => h.OnDrag(d));
            data.pointerCurrentRaycast = new RaycastResult { gameObject = to };
            Send<IEndDragHandler>(from, data, (h, d) => h.OnEndDrag(d));
        }
        static PointerEventData Data(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            new PointerEventData(EventSystem.current) { button = button, position = target.transform.position, pointerCurrentRaycast = new RaycastResult { gameObject = target } };
        /// <summary>As the engine's event system does: the first object up the tree with a handler gets the event, on all its handlers.</summary>
        static void Send<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> handle)
        {
            for (var t = target.transform; t != null; t = t.parent)
            {
                var handlers = t.gameObject.m_components.OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
                if (handlers.Length == 0) continue;
                foreach (var h in handlers) handle(h, data);
                return;
            }
        }
    }
}
