// Stand-in for the engine's immediate-mode GUI (UnityEngine): GUI, GUISkin, GUIStyle, FontStyle
// and TextAnchor. Nothing is drawn; the label texts of the frame are kept for the host
// (EngineHost.LastLabels), so a run can show the loading screen's text.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
                return;
            name = other.name;
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            richText = other.richText;
        }

        public string name { get; set; } = string.Empty;
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    }

    public static class GUI
    {
        /// <summary>Host side: the label texts drawn since the frame's GUI pass began.</summary>
        internal static readonly List<string> Labels = new List<string>();

        /// <summary>Host side: how many textures were drawn since the frame's GUI pass began.</summary>
        internal static int TexturesDrawn;

        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>Host side: a new GUI pass (clears the frame's labels, tint back to white).</summary>
        internal static void BeginFrame()
        {
            Labels.Clear();
            TexturesDrawn = 0;
            color = Color.white;
        }

        public static void Label(Rect position, string text)
        {
            Labels.Add(text ?? string.Empty);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Labels.Add(text ?? string.Empty);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            TexturesDrawn++;
        }
    }
}
