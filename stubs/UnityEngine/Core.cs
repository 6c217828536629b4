// Stand-in for Unity's UnityEngine.CoreModule (plus TextRenderingModule, InputLegacyModule,
// ImageConversionModule and the Canvas from UIModule): objects, game objects, components,
// transforms, behaviours and the small value types and static services the plugin calls.
// No rendering; destroyed objects compare equal to null like in Unity.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;

        readonly int _id = ++s_nextId;
        string _name = "";
        internal bool Destroyed;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() { return _name; }
        internal virtual void SetName(string value) { _name = value ?? ""; }

        public int GetInstanceID() { return _id; }

        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.Destroyed) return;
            if (obj is Transform)
            {
                Console.Error.WriteLine("Destroying the Transform component of " + obj.name + " is not allowed; destroy the GameObject instead.");
                return;
            }
            PlayerLoop.QueueDestroy(obj);
        }

        /// <summary>
        /// Does nothing here, since SceneManager below reports a single scene. Unity moves the
        /// object's root into the DontDestroyOnLoad scene so that loading another scene leaves it
        /// alive.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Searches only components, returning the first live match on an active object in creation
        /// order. Unity makes no promise about which match it returns when several exist.
        /// </summary>
        public static Object FindObjectOfType(Type type)
        {
            foreach (Component c in Component.Live)
            {
                if (!c.Destroyed && type.IsInstanceOfType(c) && c.gameObject.ActiveInHierarchy) return c;
            }
            return null;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        /// <summary>Destroys the object at once (the end-of-frame part of Destroy).</summary>
        internal virtual void DestroyNow() { Destroyed = true; }

        static bool IsNull(Object o) { return (object)o == null || o.Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return !IsNull(exists); }

        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode() { return _id; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        Transform _transform;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = (Transform)Component.Create(typeof(Transform), this);
            Components.Add(_transform);
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            _transform = (Transform)Component.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            Components.Add(_transform);
            foreach (Type t in components)
            {
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
            }
        }

        public Transform transform { get { return _transform; } }

        public bool activeSelf { get { return _active; } }

        /// <summary>
        /// Only flips the flag. Unity also sends OnEnable or OnDisable to the object's behaviours
        /// when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        internal bool ActiveInHierarchy
        {
            get { return _active && (_transform.parent == null || _transform.parent.gameObject.ActiveInHierarchy); }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: " + componentType + " is not a concrete Component type");
            if (componentType == typeof(Transform)) return _transform;
            if (componentType == typeof(RectTransform))
            {
                if (!(_transform is RectTransform)) ReplaceTransform();
                return _transform;
            }
            Component c = Component.Create(componentType, this);
            Components.Add(c);
            if (c is MonoBehaviour mb) PlayerLoop.Register(mb);
            return c;
        }

        // Like Unity: adding a RectTransform to a plain object swaps its Transform.
        void ReplaceTransform()
        {
            Transform old = _transform;
            var rt = (RectTransform)Component.Create(typeof(RectTransform), this);
            Transform parent = old.parent;
            if (parent != null) parent.Children[parent.Children.IndexOf(old)] = rt;
            rt.Parent = parent;
            foreach (Transform child in old.Children)
            {
                rt.Children.Add(child);
                child.Parent = rt;
            }
            old.Children.Clear();
            old.Parent = null;
            rt.localPosition = old.localPosition;
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            Components[Components.IndexOf(old)] = rt;
            _transform = rt;
            old.Destroyed = true;
            Component.Live.Remove(old);
        }

        public T GetComponent<T>()
        {
            return (T)(object)GetComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
            {
                if (!c.Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T GetComponentInChildren<T>()
        {
            return (T)(object)FindInChildren(typeof(T));
        }

        internal Component FindInChildren(Type type)
        {
            if (!ActiveInHierarchy) return null;
            Component c = GetComponent(type);
            if (c != null) return c;
            foreach (Transform child in _transform.Children)
            {
                c = child.gameObject.FindInChildren(type);
                if (c != null) return c;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in _transform.Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 0; i--) Components[i].DestroyNow();
            _transform.SetParent(null);
            Destroyed = true;
        }
    }

    public class Component : Object
    {
        /// <summary>Live components in creation order (FindObjectOfType).</summary>
        internal static readonly List<Component> Live = new List<Component>();
        static GameObject s_owner;

        readonly GameObject _gameObject;

        public Component()
        {
            _gameObject = s_owner;
            s_owner = null;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            s_owner = owner;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                s_owner = null;
            }
            Live.Add(c);
            return c;
        }

        public GameObject gameObject { get { return _gameObject; } }

        public Transform transform { get { return _gameObject?.transform; } }

        internal override string GetName() { return _gameObject != null ? _gameObject.name : base.GetName(); }

        internal override void SetName(string value)
        {
            if (_gameObject != null) _gameObject.name = value; else base.SetName(value);
        }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }

        public Component GetComponent(Type type) { return _gameObject.GetComponent(type); }

        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            Destroyed = true;
            Live.Remove(this);
            _gameObject?.Components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();

        protected Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return Parent; }
            set { SetParent(value); }
        }

        public int childCount { get { return Children.Count; } }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= Children.Count) throw new IndexOutOfRangeException("Transform child out of bounds");
            return Children[index];
        }

        public void SetParent(Transform parent) { SetParent(parent, true); }

        /// <summary>
        /// worldPositionStays is ignored, and local position, rotation and scale are always kept as
        /// they are. Unity with true (also the default for the parent setter) changes the local
        /// values so the world pose stays put.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (Parent != null) Parent.Children.Remove(this);
            Parent = parent;
            if (parent != null) parent.Children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (Parent == null) return;
            Parent.Children.Remove(this);
            Parent.Children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        RectTransform() { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get { return new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y); }
            set
            {
                Vector2 cur = offsetMin;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        // Upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get { return new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y)); }
            set
            {
                Vector2 cur = offsetMax;
                float dx = value.x - cur.x, dy = value.y - cur.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>Local rectangle; a root RectTransform spans the screen.</summary>
        public Rect rect
        {
            get
            {
                float pw = Screen.width, ph = Screen.height;
                if (parent is RectTransform p)
                {
                    Rect r = p.rect;
                    pw = r.width;
                    ph = r.height;
                }
                else if (parent == null)
                {
                    return new Rect(-pw * pivot.x, -ph * pivot.y, pw, ph);
                }
                float w = pw * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = ph * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-w * pivot.x, -h * pivot.y, w, h);
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property here. Unity sends OnEnable or OnDisable when enabled changes on an
        /// active object, and a disabled MonoBehaviour gets no Update.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    /// <summary>Messages (Awake, Start, Update, OnGUI, OnDestroy, OnApplicationQuit) are found by
    /// name and sent by <see cref="PlayerLoop"/>.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started;

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (Awoken) PlayerLoop.Send(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class TextMesh : Component
    {
        string _text = "";

        public string text
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return _text; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _text = value; }
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }

        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ")"; }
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

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
    }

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

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float Log(float f, float p) { return (float)Math.Log(f, p); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub. Unity reports the real size of the game window,
        /// which can change while running. RectTransform.rect uses these values for a root.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>Virtual clock advanced by <see cref="PlayerLoop.Frame"/>.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Stand-in: every URL passed to OpenURL, in order.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        /// <summary>
        /// Nothing is opened here; the URL is only recorded and printed. Unity hands it to the
        /// operating system, which usually opens a browser.
        /// </summary>
        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Console.WriteLine("[Application] OpenURL " + url);
        }

        public static void Quit() { PlayerLoop.RequestQuit(); }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        LeftShift = 304,
        LeftControl = 306
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }

        /// <summary>Stand-in: GetKeyDown(key) is true during the next Frame only.</summary>
        public static void PressKey(KeyCode key) { s_pending.Add(key); }

        internal static void BeginFrame()
        {
            s_down.Clear();
            s_down.UnionWith(s_pending);
            s_pending.Clear();
        }

        internal static void EndFrame() { s_down.Clear(); }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public sealed class Font : Object
    {
        Font() { }

        /// <summary>
        /// size is ignored and no glyphs are loaded. The font only takes the first requested name
        /// as its object name, or an empty name when none is given.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            return new Font { name = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "" };
        }
    }

    public class Texture : Object
    {
        internal int Width, Height;

        public int width { get { return Width; } }
        public int height { get { return Height; } }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored. Pixels are always held as one Color32 per texel,
        /// width times height of them, while Unity stores the data in the requested format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            Width = w;
            Height = h;
            _pixels = new Color32[w * h];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels32: wrong array size");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>
        /// Empty here. Unity uploads the texture's changed pixels to the GPU on Apply.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        /// <summary>
        /// rect and pivot are neither checked nor kept. The sprite only takes the texture's name,
        /// while Unity builds the sprite from that area of the texture around that pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { name = texture.name };
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored. Only PNG data is accepted and only its size is read, whereas
        /// Unity also decodes JPG and fills in the pixels. Width and height are read big-endian
        /// from the IHDR chunk, as PNG stores them.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            return Load(tex, data);
        }

        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return Load(tex, data);
        }

        // Reads width and height from the PNG header (signature + IHDR); pixels are not decoded.
        static bool Load(Texture2D tex, byte[] data)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < sig.Length; i++)
            {
                if (data[i] != sig[i]) return false;
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }

        public void RemoveListener(UnityAction call) { _listeners.Remove(call); }

        public void Invoke()
        {
            foreach (UnityAction a in _listeners.ToArray()) a();
        }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>
        /// Always 1 here. Unity returns the number of scenes currently loaded.
        /// </summary>
        public static int sceneCount { get { return 1; } }
    }
}
