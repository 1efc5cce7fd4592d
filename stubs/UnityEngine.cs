// Stand-in for UnityEngine and UnityEngine.Events: Unity cannot run here. A plain scene of GameObjects,
// frames run by Application.RunFrame, boxes for raycasts, and no renderer, sound device or window.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BigGustave;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; }

        public static implicit operator bool(Object obj) { return !(obj is null) && !obj._destroyed; }
        public static bool operator ==(Object a, Object b) { return !a || !b ? !a && !b : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>
        /// Destruction happens at once here, and OnDestroy runs inside the call; Unity delays
        /// Destroy until the end of the current frame's update.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
        public static void DestroyImmediate(Object obj) { Destroy(obj); }
        /// <summary>
        /// Only a GameObject can be passed here, since a Component fails the cast; Unity also
        /// accepts a component and keeps its GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { ((GameObject)target).Kept = true; }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = (GameObject)(Object)original;
            GameObject copy = source.Clone(null);
            copy.name += "(Clone)";
            copy.transform.localPosition = source.transform.position;
            return (T)(Object)copy;
        }

        internal virtual void OnDestroyed() { _destroyed = true; Live.Remove(this); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Kept;
        public string tag;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform { get { return (Transform)Components[0]; } }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>
        /// Matches the exact name only; Unity treats a name containing '/' as a path through the
        /// hierarchy.
        /// </summary>
        public static GameObject Find(string name) { return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy); }

        public T AddComponent<T>() where T : Component
        {
            // Unity's UI parts require a RectTransform, which takes the place of the Transform.
            if ((typeof(T) == typeof(RectTransform) || typeof(T) == typeof(Canvas) || typeof(UI.Graphic).IsAssignableFrom(typeof(T))) && !(transform is RectTransform))
            {
                ReplaceTransform(new RectTransform());
            }
            if (typeof(T) == typeof(RectTransform)) return (T)(Component)transform;
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            // Awake runs even on an inactive object here; Unity defers it until the object is
            // activated.
            if (behaviour != null) behaviour.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component { return Components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(string type) { return Components.FirstOrDefault(c => c.GetType().Name == type); }
        public T GetComponentInChildren<T>() where T : Component { return GetComponentsInChildren<T>().FirstOrDefault(); }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            if (!activeSelf) return new T[0];
            return Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();
        }

        public void SendMessage(string methodName)
        {
            // A message with no receiver is silently ignored here; Unity's default options log an
            // error.
            foreach (MonoBehaviour behaviour in Components.OfType<MonoBehaviour>().ToArray()) behaviour.Call(methodName);
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = transform;
            old.CopyLocalTo(replacement);
            replacement.gameObject = this;
            Components[0] = replacement;
            replacement.SetParent(old.parent, false);
            if (old.parent != null) old.parent.Children.Remove(old);
            foreach (Transform child in old.Children.ToArray()) child.SetParent(replacement, false);
            Live.Remove(old);
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name) { activeSelf = activeSelf, tag = tag };
            if (transform is RectTransform) copy.ReplaceTransform(new RectTransform());
            copy.transform.SetParent(parent, false);
            transform.CopyLocalTo(copy.transform);
            foreach (Component component in Components.Skip(1))
            {
                // Fields are copied as they stand, so references still point at the original's
                // objects, and no Awake runs on the copies; Unity remaps references within the
                // cloned hierarchy and calls Awake.
                Component twin = (Component)Activator.CreateInstance(component.GetType(), true);
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(twin, field.GetValue(component));
                    }
                }
                MonoBehaviour behaviour = twin as MonoBehaviour;
                if (behaviour != null) behaviour.Started = false;
                copy.Attach(twin);
            }
            foreach (Transform child in transform.Children) child.gameObject.Clone(copy.transform);
            return copy;
        }

        internal override void OnDestroyed()
        {
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (Component component in Components.ToArray()) component.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;

        // Calls Unity's message (Awake, Start, Update, OnGUI, OnDestroy, OnMouseEnter...) where the class has it.
        internal void Call(string message)
        {
            if (!this) return;
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
                return;
            }
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Quaternion localRotation { get; set; }
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public int childCount { get { return Children.Count; } }

        public Vector3 position
        {
            // Position adds the local offsets only, so the parents' scale and rotation are
            // ignored, whereas Unity applies both.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent != null) parent.Children.Remove(this);
            _parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform GetChild(int index) { return Children[index]; }
        public Transform Find(string name) { return Children.FirstOrDefault(c => c.gameObject.name == name); }
        /// <summary>
        /// Only forward changes here and rotation stays as it was; Unity's LookAt sets the
        /// rotation.
        /// </summary>
        public void LookAt(Vector3 worldPosition) { forward = (worldPosition - position).normalized; }

        internal void CopyLocalTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localScale = localScale;
            other.localRotation = localRotation;
            other.forward = forward;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y) : this(x, y, 0f) { }
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity returns the zero vector.
        /// </summary>
        public Vector3 normalized { get { return this * (1f / magnitude); } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Quaternion
    {
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color yellow { get { return new Color(1f, 0.92156863f, 0.015686275f); } }
    }

    public static class Mathf
    {
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
        public static int Clamp(int value, int min, int max) { return Math.Min(Math.Max(value, min), max); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed here, unlike Unity, which reports the actual window size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public enum CursorLockMode { None }

    public static class Cursor
    {
        public static bool visible;
        public static CursorLockMode lockState;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        // Stand-in only: what the host or a test presses and scrolls for the next frame.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static float scrollWheel;

        public static bool anyKeyDown { get { return keysDown.Count > 0; } }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }
        public static float GetAxis(string axisName) { return axisName == "Mouse ScrollWheel" ? scrollWheel : 0f; }
    }

    public static class Application
    {
        public static string loadedLevelName { get; private set; } = "";

        public static void LoadLevel(string name)
        {
            loadedLevelName = name;
            foreach (GameObject root in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.Kept).ToArray())
            {
                Object.Destroy(root);
            }
        }

        // Stand-in only: one frame of the game (Start once, Update, OnGUI), then time passes and the input is spent.
        public static void RunFrame(float seconds = 0.02f)
        {
            StartNew();
            foreach (MonoBehaviour behaviour in Running()) behaviour.Call("Update");
            foreach (MonoBehaviour behaviour in Running()) behaviour.Call("OnGUI");
            StartNew();
            Time.time += seconds;
            Input.keysDown.Clear();
            Input.scrollWheel = 0f;
        }

        private static MonoBehaviour[] Running()
        {
            return Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled && b.gameObject.activeInHierarchy).ToArray();
        }

        private static void StartNew()
        {
            foreach (MonoBehaviour behaviour in Running().Where(b => !b.Started))
            {
                behaviour.Started = true;
                behaviour.Call("Start");
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            return FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == path) ?? new T { name = path };
        }
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap }
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class TextMesh : Component
    {
        public string text;
    }

    public class AudioClip : Object
    {
    }

    // No sound device: a sound is one line naming the clip.
    public class AudioSource : Behaviour
    {
        public bool playOnAwake;
        public float spatialBlend;

        public void PlayOneShot(AudioClip clip) { PlayClipAtPoint(clip, transform.position); }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { Console.WriteLine("[sound] " + clip.name); }
    }

    public enum LightType { Point }

    public class Light : Behaviour
    {
        public LightType type;
        public float range, intensity;
    }

    public enum CameraClearFlags { SolidColor }

    public class Camera : Behaviour
    {
        public Color backgroundColor;
        public CameraClearFlags clearFlags;
        public float fieldOfView, farClipPlane, nearClipPlane;
        public RenderTexture targetTexture;

        public static Camera main { get { return Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera"); } }

        // Only the centre of the screen is asked for: the ray along the camera's forward.
        public Ray ScreenPointToRay(Vector3 position) { return new Ray(transform.position, transform.forward); }

        // No renderer: the picture is the background colour.
        public void Render()
        {
            for (int i = 0; i < targetTexture.Pixels.Length; i++) targetTexture.Pixels[i] = backgroundColor;
        }
    }

    public enum TextureFormat { ARGB32 }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        internal Color[] Pixels;

        public int width { get; private set; }
        public int height { get; private set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            Pixels = new Color[newWidth * newHeight];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Resize(width, height); }
    }

    // Pixels run from the bottom row up, as in Unity; PNG rows run from the top.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
                }
            }
        }

        /// <summary>
        /// The body is empty because the pixels exist only in this array; in Unity, Apply uploads
        /// the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            PngBuilder png = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = Pixels[y * width + x];
                    png.SetPixel(new Pixel(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a), false), x, height - 1 - y);
                }
            }
            return png.Save();
        }

        public bool LoadImage(byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            Resize(png.Width, png.Height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, height - 1 - y);
                    Pixels[y * width + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            }
            return true;
        }

        private static byte ToByte(float value) { return (byte)Math.Round(Math.Min(Math.Max(value, 0f), 1f) * 255f); }
    }

    public struct Ray
    {
        public Vector3 origin, direction;

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Transform transform;
        public float distance;
    }

    public class BoxCollider : Component
    {
        public Vector3 center, size;
        public bool isTrigger;

        // How far along the ray its axis-aligned box begins, or infinity where the ray misses it or starts inside it.
        internal float Distance(Vector3 origin, Vector3 direction)
        {
            // The box ignores the object's rotation and scale here, while Unity's BoxCollider
            // follows both.
            Vector3 c = transform.position + center;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z }, mid = { c.x, c.y, c.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float near = 0f, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0f)
                {
                    if (Math.Abs(o[i] - mid[i]) > half[i]) return float.PositiveInfinity;
                    continue;
                }
                float t1 = (mid[i] - half[i] - o[i]) / d[i], t2 = (mid[i] + half[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            return near <= far && near > 0f ? near : float.PositiveInfinity;
        }
    }

    public enum ForceMode { Impulse }

    public class Rigidbody : Component
    {
        public bool isKinematic, detectCollisions = true, useGravity = true;
        public Vector3 velocity;

        /// <summary>
        /// The mode is ignored and the force is added straight to velocity, which matches Unity's
        /// Impulse for the default mass of 1; no physics step ever moves the body.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { velocity = velocity + force; }
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance); }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit { distance = float.PositiveInfinity };
            // Only box colliders are tested, with no layer mask, and triggers are hit as well.
            foreach (BoxCollider box in Object.Live.OfType<BoxCollider>().Where(b => b.gameObject.activeInHierarchy))
            {
                float distance = box.Distance(origin, direction);
                if (distance <= maxDistance && distance < hitInfo.distance) hitInfo = new RaycastHit { transform = box.transform, distance = distance };
            }
            return hitInfo.transform != null;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction _calls;

        public void AddListener(UnityAction call) { _calls += call; }
        public void Invoke() { if (_calls != null) _calls(); }
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> _calls;

        public void AddListener(UnityAction<T0> call) { _calls += call; }
        public void Invoke(T0 arg0) { if (_calls != null) _calls(arg0); }
    }
}
