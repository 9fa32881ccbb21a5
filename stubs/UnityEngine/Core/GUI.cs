// Stand-in for UnityEngine (IMGUIModule): GUI draws nothing; it records what was drawn this frame
// (Engine.Drawn) so a host can read the screen.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Color tint = style != null ? style.normal.textColor * color : color;
            Engine.Drawn.Add(new GuiDraw("Label", position, text, null, tint));
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            Engine.Drawn.Add(new GuiDraw("DrawTexture", position, null, image, color));
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        /// <summary>
        /// Copies only alignment, font size, font style and the normal text colour, unlike Unity,
        /// whose copy constructor copies every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class Event
    {
        // Set only while OnGUI runs.
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
    }

    public enum EventType
    {
        Layout = 8,
        Repaint = 7
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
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
        LowerRight = 8
    }
}
