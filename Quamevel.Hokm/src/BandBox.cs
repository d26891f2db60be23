using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A painted band in three slices (left end / stretch / right end), all of one texture.
/// </summary>
public partial class BandBox : StyleBox
{
    /// <summary>The painted sheet, as Godot imported it.</summary>
    public Texture2D? Texture { get; set; }

    /// <summary>How much of the sheet's width goes to each end.</summary>
    public float Ends { get; set; } = 0.22f;

    /// <summary>The colour the sheet is tinted with.</summary>
    public Color Tint { get; set; } = Night.Painted;

    public override void _Draw(Rid toCanvasItem, Rect2 rect)
    {
        if (Texture == null)
        {
            return;
        }
        // Each end takes Ends of the sheet's width; e.g. a 400 px sheet at 0.22 gives 88 px ends
        // and a 224 px stretch.
        float w = Texture.GetWidth(), h = Texture.GetHeight();
        float ew = w * Ends;
        // Ends are scaled by the band's height to keep their aspect, but never past half the
        // width, so the two ends cannot overlap and the middle width is never negative.
        float cap = Mathf.Min(ew * rect.Size.Y / h, rect.Size.X / 2f);
        Rid rid = Texture.GetRid();
        RenderingServer.CanvasItemAddTextureRectRegion(toCanvasItem, new Rect2(rect.Position, cap, rect.Size.Y), rid, new Rect2(0, 0, ew, h), Tint);
        RenderingServer.CanvasItemAddTextureRectRegion(toCanvasItem, new Rect2(rect.Position.X + cap, rect.Position.Y, rect.Size.X - 2 * cap, rect.Size.Y), rid, new Rect2(ew, 0, w - 2 * ew, h), Tint);
        RenderingServer.CanvasItemAddTextureRectRegion(toCanvasItem, new Rect2(rect.End.X - cap, rect.Position.Y, cap, rect.Size.Y), rid, new Rect2(w - ew, 0, ew, h), Tint);
    }
}
