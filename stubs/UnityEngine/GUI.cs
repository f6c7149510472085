// Stand-in for the Unity engine's immediate-mode GUI (IMGUI) and its UI components. Nothing is
// drawn: GUI keeps the text of the labels drawn in the last frame, so that a host can print or
// check what a HUD shows.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public static class GUI
    {
        private static List<string> _labels = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>For a host: the label texts drawn during the last frame's OnGUI calls.</summary>
        public static IReadOnlyList<string> LastFrameLabels { get; private set; } = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style) => _labels.Add(text);

        public static void DrawTexture(Rect position, Texture image) { }

        internal static void BeginFrame()
        {
            LastFrameLabels = _labels = new List<string>();
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            normal.textColor = other.normal.textColor;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        /// <summary>No font is measured here: every text takes one line of the style's size.</summary>
        public float CalcHeight(GUIContent content, float width) => (fontSize > 0 ? fontSize : 13) * 1.25f;
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text { get; set; } = "";
    }

    public class Image : Behaviour
    {
        public float fillAmount { get; set; } = 1f;
    }
}
