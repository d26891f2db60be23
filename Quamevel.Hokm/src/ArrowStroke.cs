using Godot;

namespace Quamevel.Hokm;

// An arrow flies into a losing card and sticks there.
//
// arts/arrow.png is an arrow pointing right. It flies from the card it leaves,
// arcing a little, then stays stuck in the losing card with its tail
// trembling while the card's art plays under it.
// A winner's card never gets this stroke.
public sealed class ArrowStroke : Stroke
{
    private const float Flies = 0.3f;
    private const float Buried = 0.30f;

    public override string Name => "arrow";

    public override bool Has(Moment moment) { return moment == Moment.Loss; }

    public override float Lasts(Moment moment) { return 1.0f; }

    // --- where it flies ----------------------------------------------------

    private static float Length(Flourish on)
    {
        // The arrow stops growing at 1.3 times Big.
        return on.Unit * 0.95f * Mathf.Min(on.Big, 1.3f);
    }

    private static Vector2 Hit(Flourish on)
    {
        return on.At + new Vector2(0f, -on.Card.Size.Y * 0.08f);
    }

    // --- painting ----------------------------------------------------------

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss) return;
        var frames = FlourishArt.Of(Name, Moment.Win);
        // Without art the arrow is not drawn at all; there is no drawn fallback.
        if (frames == null) return;
        float length = Length(on);
        var way = Voyage.Way(on);
        var hit = Hit(on); // the point where the head should settle

        if (on.T < Flies)
        {
            // Flies from the starting card, arcing a little over its course.
            float span = on.T / Flies;
            var from = Voyage.Start(on);
            // Raised by the bell of the flight, which is at most 0.3 units midway.
            var at = from.Lerp(hit, span) - new Vector2(0f, Brush.Bell(span) * on.Unit * 0.3f);
            // The tip starts tilted upward and ends tilted down, following the arc.
            var spin = (way - new Vector2(0f, (1f - 2f * span) * 0.35f)).Normalized();
            var frame = frames[Brush.Loop(on.Seconds, 14f, 0)];
            // The arrow art points right, so its height against its width gives the thickness
            // across the flight.
            float width = length * frame.GetHeight() / Mathf.Max(frame.GetWidth(), 1);
            // The arrow fades in over the first sixth of its flight.
            Brush.Across(pen, frame, at - spin * length, at, width * Voyage.Over(spin), Mathf.Min(1f, span * 6f));
            return;
        }

        // Stuck fast in the card, its tail trembling so the hit reads.
        float since = on.T >= 1f ? 9f : (on.T - Flies) * 3f;
        // The tremble decays to about 5 percent of its size a third of a unit of T after the hit.
        float tremble = 0.12f * Mathf.Exp(-since * 3f) * Mathf.Sin(on.Seconds * 45f);
        var target = way.Rotated(tremble);

        var texture = frames[0];
        float height = length * texture.GetHeight() / Mathf.Max(texture.GetWidth(), 1);
        // Only 70 percent of the arrow shows, both on screen and in the texture region, so the
        // head appears buried.
        var sideways = length * 0.7f;
        float fade = on.Fades(0.9f);
        if (fade <= 0.003f) return;
        float mirror = Voyage.Over(target);

        // Only the tail part is drawn, ending where the head went in.
        pen.DrawSetTransform(hit - target * sideways, target.Angle(), new Vector2(1f, mirror));
        pen.DrawTextureRectRegion(texture,
            new Rect2(0f, -height / 2f, sideways, height),
            new Rect2(0f, 0f, texture.GetWidth() * 0.7f, texture.GetHeight()), new Color(1f, 1f, 1f, fade), false, true);
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // The card's art plays from the instant the arrow hits it.
        if (on.Moment != Moment.Loss || on.T < Flies) return;
        var courses = on.Art;
        if (courses == null) return;
        int frame = Brush.Course(Brush.Span(on.T, Flies, Flies + Buried));
        // Mark draws in card coordinates, so the table point is made relative to the card.
        var spot = Hit(on) - on.Card.Position;
        Brush.Picture(pen, courses[frame], spot, on.Unit * 0.42f, 0f, on.Fades(0.9f));
    }
}
