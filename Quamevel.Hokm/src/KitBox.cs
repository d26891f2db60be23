using Godot;

namespace Quamevel.Hokm;

// The kit's plate as a StyleBox: three regions of one artwork. The ends keep their
// proportions, the middle is drawn at its own size, and the strips between them
// stretch. A plate too short to keep its ends pulled apart simply stretches whole.
public partial class KitBox : StyleBox
{
    // The drawable and the two shares that divide it. Ends is the share of the width
    // each end takes; Middle is the share of the source drawn in the centre.
    public Texture2D Texture { get; set; }
    public float Ends { get; set; } = 0.16f;
    public float Middle { get; set; } = 0.10f;
    // The plate's paint.
    public Color Tint { get; set; } = Night.Painted;
    // The plate is drawn this far down from its layout slot.
    public float Sink { get; set; }

    /// <summary>
    /// A property added to the plate must be added here too, or copies lose it.
    /// </summary>
    public KitBox Copy() => new KitBox
    {
        Texture = Texture, Ends = Ends, Middle = Middle, Tint = Tint, Sink = Sink,
        ContentMarginLeft = ContentMarginLeft, ContentMarginRight = ContentMarginRight,
        ContentMarginTop = ContentMarginTop, ContentMarginBottom = ContentMarginBottom,
    };

    // CanvasItemAddTextureRectRegion shows exactly such a piece without making one. The
    // tint rides along as the modulate colour.
    public override void _Draw(Rid toCanvasItem, Rect2 rect)
    {
        if (Texture == null)
        {
            return;
        }
        // Only the position shifts and the size is kept, so a positive Sink draws below the slot.
        rect = new Rect2(rect.Position + new Vector2(0, Sink), rect.Size);
        float w = Texture.GetWidth(), h = Texture.GetHeight();
        Rid plate = Texture.GetRid();
        void Lay(float x, float wide, float from, float fromWide) =>
            RenderingServer.CanvasItemAddTextureRectRegion(toCanvasItem,
                new Rect2(x, rect.Position.Y, wide, rect.Size.Y), plate,
                new Rect2(from, 0, fromWide, h), Tint);

        // Height sets the scale. A slot too narrow for both ends and the middle
        // stretches the plate whole.
        float scale = rect.Size.Y / h;
        float end = w * Ends, mid = w * Middle;
        float endPx = end * scale, midPx = mid * scale;
        // With h=100, a slot 50 tall gives scale 0.5; at w=500 the ends are 80 source pixels (40
        // on screen) and the middle 50 (25), so slots narrower than 107 stretch whole. The +2
        // keeps room for the strips.
        if (rect.Size.X < 2 * endPx + midPx + 2)
        {
            RenderingServer.CanvasItemAddTextureRect(toCanvasItem, rect, plate, false, Tint);
            return;
        }

        // The strips between the ends and the middle stretch a thin sample of the
        // artwork taken halfway between an end and the middle.
        float tops = w * (Ends + (0.5f - Middle / 2 - Ends) * 0.5f);
        // At w=500 with default shares, strips sample from x=152.5, 5 source pixels wide, never
        // fewer than 2.
        float topsPx = Mathf.Max(2, w * 0.01f);
        Lay(rect.Position.X, endPx, 0, end);
        // The right end comes from the artwork's own right edge, not a mirror of the left.
        Lay(rect.End.X - endPx, endPx, w - end, end);
        // With no middle, one strip spans the whole gap between the ends.
        if (mid <= 0)
        {
            Lay(rect.Position.X + endPx, rect.Size.X - 2 * endPx, tops, topsPx);
            return;
        }
        // This is the slot's horizontal centre, where the middle piece is centred.
        float gap = rect.Position.X + rect.Size.X / 2;
        Lay(gap - midPx / 2, midPx, w / 2 - mid / 2, mid);
        Lay(rect.Position.X + endPx, gap - midPx / 2 - rect.Position.X - endPx, tops, topsPx);
        Lay(gap + midPx / 2, rect.End.X - endPx - gap - midPx / 2, tops, topsPx);
    }
}
