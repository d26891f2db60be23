using Godot;

namespace Quamevel.Hokm;

// A chain shoots out to a losing card and the card's chain art plays over it.
//
// arts/chains.png is a strip of links stretched from the starting card to the
// losing one; it fades once it arrives. A winner's card never gets this stroke.
public sealed class ChainsStroke : Stroke
{
    private const float Shoots = 0.30f;

    public override string Name => "chains";

    public override bool Has(Moment moment) { return moment == Moment.Loss; }

    public override float Lasts(Moment moment) { return 1.1f; }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss) return;
        var frames = FlourishArt.Of(Name, Moment.Win);
        if (frames == null) return;

        float shot = Brush.Out(Brush.Span(on.T, 0f, Shoots));
        // The chain holds from 0.5, then fades out by 0.7.
        float fade = 1f - Brush.Span(on.T, 0.5f, 0.7f);
        if (fade <= 0f) return;

        var from = Voyage.Start(on);
        var at = from.Lerp(on.At, shot);
        // The chain's thickness stops growing at 1.3 times Big.
        Brush.Strip(pen, frames[Brush.Loop(on.Seconds, 8f, 0)], from, at,
            on.Unit * 0.16f * Mathf.Min(on.Big, 1.3f), fade);
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // The card art starts just before the chain arrives, at 90 percent of Shoots.
        if (on.Moment != Moment.Loss || on.T < Shoots * 0.9f) return;
        var courses = on.Art;
        if (courses == null) return;
        Brush.Over(pen, courses[Brush.Course(Brush.Span(on.T, Shoots * 0.9f, 0.7f))],
            on.Face, on.Fades(0.9f));
    }
}
