// Stand-in for UnityEngine.IMGUIModule (with the text enums of TextRenderingModule): GUI records
// each rectangle and label drawn in a frame, with its colour and style, so the host can print it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7 }
    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Bold = 1 }
    public enum TextClipping { Overflow = 0 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    /// <summary>One thing drawn: a texture when Text is null, else a label.</summary>
    public readonly record struct GUIDrawn(Rect Rect, Color Color, string Text, int FontSize);

    public static class GUI
    {
        public static Color color { get; set; } = new Color(1f, 1f, 1f);
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>What the current frame drew, in order; the frame loop clears it.</summary>
        public static List<GUIDrawn> Drawn { get; } = new();

        public static void DrawTexture(Rect position, Texture image) => Drawn.Add(new GUIDrawn(position, color, null, 0));
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new GUIDrawn(position, color, text, style.fontSize));
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontStyle = other.fontStyle; clipping = other.clipping;
            richText = other.richText; fontSize = other.fontSize;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public int fontSize { get; set; }
    }
}
