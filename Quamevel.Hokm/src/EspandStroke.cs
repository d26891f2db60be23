/*
 * Draws the "espand" flourish. On a win, a looping picture swings from just past the card's
 * top-right corner. On a loss, four pale darts arc in along the voyage path, and then Mark pops a
 * frame-stepped picture onto the face. Both phases are timed by the flourish's T.
 */
using Godot;

namespace Quamevel.Hokm;

public sealed class EspandStroke : Stroke
{
    /// <summary>
    /// Share of T each dart spends in flight, and the end of the window (T 0.32 to 0.4) over which
    /// Mark's picture pops to full size.
    /// </summary>
    private const float Reaches = 0.4f;

    public override string Name => "espand";

    public override bool Befriends => true;

    public override float Lasts(Moment moment) => moment == Moment.Win ? 1.3f : 1f;

    public override void Paint(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment == Moment.Win)
        {
            if (FlourishArt.Of("espand", Moment.Win) is not { } arts)
            {
                return;
            }

            var size = on.Unit * 0.95f * on.BigSign;
            var seat = new Vector2(on.Card.End.X + on.Unit * 0.2f, on.Card.Position.Y - on.Unit * 0.1f);
            var angle = 0.22f * Mathf.Sin(on.Seconds * 4f);
            Brush.Hanging(pen, arts[Brush.Loop(on.Seconds, 6f, 0)], seat, size * Brush.Pop(Brush.Span(on.T, 0f, 0.25f)), angle, Brush.Stay(on.T, 0.1f, 0.2f));
            return;
        }

        if (on.Moment != Moment.Loss)
        {
            return;
        }

        // Four darts, each arriving a beat after the last.
        for (var step = 0; step < 4; step++)
        {
            // Dart starts are staggered by 0.05, so step 0 flies over T 0 to 0.4 and step 3 over T
            // 0.15 to 0.55. A span of 0 or 1 skips the dart.
            var dart = Brush.Span(on.T, step * 0.05f, step * 0.05f + Reaches);
            if (dart <= 0f || dart >= 1f)
            {
                continue;
            }

            var at = Voyage.At(on, dart) - new Vector2(0f, Brush.Bell(dart) * on.Unit * 0.25f);
            var size = on.Unit * (0.14f + 0.1f * dart) * on.Big;
            // A darker, slightly larger glow drawn a little lower sits under each dart as its
            // shadow, and both fade linearly as the dart nears its end.
            Brush.Glow(pen, at + new Vector2(0f, size * 0.1f), size * 1.15f, new Color(0.3f, 0.27f, 0.24f, 0.35f * (1f - dart)));
            Brush.Glow(pen, at, size, new Color(0.93f, 0.93f, 0.93f, 0.8f * (1f - dart)));
        }
    }

    public override void Mark(Flourish on, Godot.CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < 0.32f || on.Art is not { } arts)
        {
            return;
        }

        var course = Brush.Course(Brush.Span(on.T, 0.32f, 0.7f));
        var land = Brush.Pop(Brush.Span(on.T, 0.32f, Reaches));
        Brush.Picture(pen, arts[course], Voyage.OnFace(on, 0.5f, 0.52f), on.Unit * 0.75f * land, 0f, on.Fades(0.9f));
    }
}
