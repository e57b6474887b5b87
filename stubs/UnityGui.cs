// Stand-in for Unity's immediate-mode GUI, screen and rendering objects: they hold their state, and GUI.Label keeps the last frame's texts.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Layout, Repaint }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill }

    public class Event
    {
        public static Event current { get; internal set; } = new();
        public EventType type { get; set; } = EventType.Layout;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed and settable here; Unity's Screen.width and Screen.height are read-only and report
        /// the actual window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new() { name = "white" };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    /// <summary>A text drawn by GUI.Label: where, what, in which colour and size.</summary>
    public struct GUILabel
    {
        public Rect rect;
        public string text;
        public Color color;
        public int fontSize;
    }

    public static class GUI
    {
        private static List<GUILabel> drawing = new();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        /// <summary>The labels drawn in the last finished frame.</summary>
        public static List<GUILabel> Labels { get; private set; } = new();

        /// <summary>Where the last finished frame drew textures, in order.</summary>
        public static List<Rect> Textures { get; private set; } = new();

        private static List<Rect> textures = new();

        internal static void BeginFrame()
        {
            drawing = new List<GUILabel>();
            textures = new List<Rect>();
        }

        internal static void EndFrame()
        {
            Labels = drawing;
            Textures = textures;
        }

        public static void Label(Rect position, string text, GUIStyle style) =>
            drawing.Add(new GUILabel { rect = position, text = text, color = color, fontSize = style.fontSize });

        /// <summary>
        /// Nothing is drawn, and every argument except position is ignored, unlike Unity, which
        /// draws the texture; only the rectangle is recorded for the frame.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) => textures.Add(position);
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader, while Unity's Shader.Find returns null for a name it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source) : this(source.shader) => color = source.color;
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        private Material own;
        private Material shared;
        public Material sharedMaterial { get => shared; set { shared = value; own = null; } }

        /// <summary>Reading gives this renderer its own copy, as in the engine.</summary>
        public Material material
        {
            get => own ??= shared == null ? null : new Material(shared);
            set { shared = value; own = null; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, value);
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }
}
