// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, Unity.Collections), which is not
// on these machines: only what RealCam calls, plus the host-side members (marked "Host:") with which
// the example and the tests play the engine's part. Nothing is drawn: GL records its vertices, and
// textures hold plain pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // Equals stays reference equality; == is Unity's null check

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum KeyCode { C, Home, End, PageUp, PageDown, RightAlt }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }
    public enum RenderTextureFormat { ARGB32, RGB565, RGB111110Float }

    public class Object
    {
        internal bool destroyed;
        public HideFlags hideFlags;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>Destroys at once: a component gets OnDestroy, a GameObject destroys its components.</summary>
        public static void Destroy(Object obj)
        {
            // Unity only marks the object and destroys it after the current Update loop; this stub
            // runs OnDestroy and removes the component before Destroy returns, so a test sees the
            // effect on its very next line.
            if (Dead(obj)) return;
            if (obj is GameObject go)
                foreach (Component c in go.components.ToArray()) Destroy(c);
            if (obj is Component component)
            {
                MonoBehaviour.Send(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name;

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.live.Add(b);
            MonoBehaviour.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        bool started;

        /// <summary>Calls a Unity message by name, private or not, as the engine does. False when the
        /// class has no such method.</summary>
        internal static bool Send(object target, string message, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(target, args);
            return m != null;
        }

        /// <summary>Host: runs one frame. Start once before a behaviour's first Update, then Update,
        /// then OnGUI on every live enabled behaviour; then this frame's input and GUI answers are
        /// dropped and Time advances.</summary>
        public static void RunFrame()
        {
            live.RemoveAll(b => b.destroyed);
            GUI.labels.Clear();
            foreach (MonoBehaviour b in live.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.started) { b.started = true; Send(b, "Start"); }
                Send(b, "Update");
            }
            foreach (MonoBehaviour b in live.ToArray())
                if (b.isActiveAndEnabled) Send(b, "OnGUI");

            Input.keys.Clear();
            GUI.clicks.Clear();
            GUI.sliders.Clear();
            GUI.typed = null;
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>Host: set to the flight camera.</summary>
        public static Camera main;
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;

        /// <summary>Hands the scene that the host drew into targetTexture, and a texture of its size,
        /// to OnRenderImage of each enabled behaviour on this camera's GameObject.</summary>
        public void Render()
        {
            foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().ToArray())
                if (b.enabled)
                    MonoBehaviour.Send(b, "OnRenderImage", targetTexture,
                        new RenderTexture(targetTexture.width, targetTexture.height, 0, RenderTextureFormat.ARGB32));
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; } = 1f / 60f;
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        /// <summary>Host: the keys held and pressed this frame.</summary>
        public static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => keys.Contains(key);
        /// <summary>
        /// True on every frame the key is in keys, just like GetKey; in Unity GetKeyDown is true
        /// only on the frame the key goes down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Atan(float f) => (float)Math.Atan(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float power) => (float)Math.Exp(power);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;

        public static bool Approximately(float a, float b)
            => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 one => new Vector2(1f, 1f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => a * d;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed answers; Unity reports what the device's graphics hardware supports, so
        /// both can be false there.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public class Texture : Object
    {
        public readonly int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        /// <summary>Host: the pixels, row by row.</summary>
        public readonly Color32[] pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) {}

        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        /// <summary>
        /// Does nothing, since there is no GPU copy to upload to, and the texture stays readable
        /// whatever makeNoLongerReadable says.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {}
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        /// <summary>
        /// The depth and format are ignored; every texture holds plain Color32 pixels.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) {}

        public bool Create() => true;
        public void Release() {}

        /// <summary>
        /// This always makes a new texture, and ReleaseTemporary does nothing; Unity hands out
        /// pooled textures and reuses them after release.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format)
            => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture temp) {}
    }

    public static class Graphics
    {
        /// <summary>Copies the pixels, scaled to the target's size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[
                        y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Shader : Object
    {
        public string name;
        /// <summary>
        /// Always true, and Find never returns null; in Unity, Find gives null for a shader it
        /// cannot find, and isSupported can be false.
        /// </summary>
        public bool isSupported => true;

        /// <summary>Every name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public readonly Shader shader;
        public Texture mainTexture;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>
        /// HasProperty is true for any name, SetColor keeps nothing and SetPass never fails; in
        /// Unity all three depend on the shader.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) {}
        public bool SetPass(int pass) => true;
    }

    /// <summary>Records every vertex (position, tex coord, colour); that list is the stand-in's screen.</summary>
    public static class GL
    {
        public const int QUADS = 7;
        /// <summary>Host: read and clear.</summary>
        public static readonly List<(Vector3 position, Vector2 uv, UnityEngine.Color color)> vertices
            = new List<(Vector3 position, Vector2 uv, UnityEngine.Color color)>();
        static UnityEngine.Color color = new UnityEngine.Color(1f, 1f, 1f, 1f);
        static Vector2 uv;

        /// <summary>
        /// Begin ignores the mode, and PushMatrix, PopMatrix and LoadOrtho change nothing, so
        /// vertices are recorded in exactly the coordinates given, with no matrix applied as Unity
        /// would.
        /// </summary>
        public static void Begin(int mode) {}
        public static void End() {}
        public static void Color(UnityEngine.Color c) => color = c;
        public static void TexCoord2(float x, float y) => uv = new Vector2(x, y);
        public static void Vertex3(float x, float y, float z) => vertices.Add((new Vector3(x, y, z), uv, color));
        public static void Clear(bool clearDepth, bool clearColor, UnityEngine.Color backgroundColor) {}
        public static void PushMatrix() {}
        public static void PopMatrix() {}
        public static void LoadOrtho() {}
    }

    public sealed class GUISkin {}
    public sealed class GUILayoutOption {}

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin;
        public static bool changed;
        /// <summary>Host: the texts of this frame's labels.</summary>
        public static readonly List<string> labels = new List<string>();
        /// <summary>Host: answers for this frame: clicks by a control's text, slider values by the
        /// label drawn before the slider, text typed into the next text field.</summary>
        public static readonly List<string> clicks = new List<string>();
        public static readonly Dictionary<string, float> sliders = new Dictionary<string, float>();
        public static string typed;

        internal static string nextName, focused, lastLabel;

        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static void DragWindow() {}

        /// <summary>Takes a queued click on this text: the clicked control takes the focus.</summary>
        internal static bool Click(string text)
        {
            if (!clicks.Remove(text)) return false;
            focused = null;
            changed = true;
            return true;
        }
    }

    public static class GUILayout
    {
        /// <summary>Calls the window function at once.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text,
            params GUILayoutOption[] options)
        {
            func(id);
            return screenRect;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) {}
        public static void BeginHorizontal(params GUILayoutOption[] options) {}
        public static void EndHorizontal() {}

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.labels.Add(text);
            GUI.lastLabel = text;
        }

        public static bool Button(string text) => GUI.Click(text);

        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            int i = Array.FindIndex(texts, GUI.clicks.Contains);
            return i >= 0 && GUI.Click(texts[i]) ? i : selected;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            float answer;
            if (!GUI.sliders.TryGetValue(GUI.lastLabel, out answer)) return value;
            GUI.sliders.Remove(GUI.lastLabel);
            GUI.focused = null;
            GUI.changed |= answer != value;
            return answer;
        }

        /// <summary>Typed text goes into the field, which then holds the focus.</summary>
        public static string TextField(string text, int maxLength)
        {
            string name = GUI.nextName;
            GUI.nextName = null;
            if (GUI.typed == null) return text;
            string answer = GUI.typed.Length > maxLength ? GUI.typed.Substring(0, maxLength) : GUI.typed;
            GUI.typed = null;
            GUI.focused = name;
            GUI.changed |= answer != text;
            return answer;
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        readonly Color32[] data;
        public bool hasError;

        internal AsyncGPUReadbackRequest(Color32[] data) { this.data = data; hasError = false; }

        /// <summary>
        /// This works only when T is Color32: the pixel array is cast rather than reinterpreted,
        /// whereas Unity reads the data as any struct type.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new Unity.Collections.NativeArray<T>((T[])(object)data.Clone());
    }

    public static class AsyncGPUReadback
    {
        /// <summary>Reads the texture's pixels and calls back at once.</summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, Action<AsyncGPUReadbackRequest> callback)
        {
            // Unity completes the request and calls back in a later frame; here the callback runs
            // before Request returns.
            var request = new AsyncGPUReadbackRequest(src.pixels);
            callback(request);
            return request;
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        public NativeArray(T[] items) { this.items = items; }

        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}
