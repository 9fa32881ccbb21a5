// Stand-in-only (no Unity counterpart): one thing GUI drew this frame, as Engine.Drawn keeps it.
namespace UnityEngine.StandIn
{
    public sealed class GuiDraw
    {
        internal GuiDraw(string kind, Rect rect, string text, Texture texture, Color color)
        {
            Kind = kind;
            Rect = rect;
            Text = text;
            Texture = texture;
            Color = color;
        }

        // "Label" or "DrawTexture".
        public string Kind { get; }
        public Rect Rect { get; }
        // The label's text; null for a texture.
        public string Text { get; }
        public Texture Texture { get; }
        // The colour it was drawn in: GUI.color, times the style's text colour for a label.
        public Color Color { get; }

        public override string ToString() => Kind + " " + Rect + " " + (Text ?? Texture?.name) + " " + Color;
    }
}
