using Godot;

namespace Quamevel.Hokm;

/// <summary>A hammer. Falls on the opener's card and lies splintered over it.</summary>
/// <remarks>The hammer art points up and holds its head at the top, so the handle turns back on
/// itself: carried up it angles down to the card, and in the blow it just lays flat, head first,
/// straight out from the player. Everything that changes shape works on the card's long side,
/// and every ring takes its size from that too.</remarks>
public sealed class HammerStroke : Stroke
{
    // The cadence: carried up, held high, down, ringed out as the card lingers.
    private const float Rises = 0.14f;
    /// <summary>
    /// Phase boundaries as fractions of the stroke's T, in order: Rises &lt; Carried &lt; Strikes
    /// &lt; Lifts; Paint picks its branch by comparing against them, so reordering them skips a
    /// phase.
    /// </summary>
    private const float Carried = 0.40f;
    private const float Strikes = 0.47f;
    private const float Lifts = 0.64f;
    /// <summary>
    /// Gone also scales the reach in Holds: the hammer's pivot sits 0.82 of its length back from
    /// the card, so the head lands over it.
    /// </summary>
    private const float Gone = 0.82f;
    private const float Upright = 0f;
    // Where the head is swung back to before it comes down, and where it heads back to after
    // the blow, 0.6 rad the other way.
    private const float Drawn = -0.6f;
    /// <summary>
    /// Down is the resting turn in the blow, about 93 degrees; Holds uses the same angle, so the
    /// pivot and the lie agree only while both read this constant.
    /// </summary>
    private const float Down = 1.62f;
    public override string Name => "hammer";
    public override bool Has(Moment moment) => moment == Moment.Loss;
    public override float Lasts(Moment moment) => 1.2f;
    // Never reaches for the following card: the lie it leaves makes the point as soon
    // as the blow has fallen.
    public override bool Stretches(Moment moment) => false;

    // The whole stroke lives on the long side of the card.
    private static float Length(Flourish on) => on.Unit * 1.25f * on.BigSign;
    /// <summary>The side the hammer falls to: away from the card it came from.</summary>
    private static float Falls(Flourish on) => on.At.X - on.From.GetCenter().X < -1 ? -1 : 1;
    /// <summary>Where the art's bottom end cues up, up and turned back.</summary>
    private static Vector2 Holds(Flourish on, float falls)
    {
        // For example, with Unit 100 and BigSign 1, Length is 125 and the pivot sits 102.5 back
        // from the card's point.
        var a = Length(on) * Gone;
        // The negated cosine places the pivot along the direction the hammer lies at Down,
        // mirrored by falls, so its far end reaches on.At.
        return on.At - new Vector2(Mathf.Sin(Down) * falls, -Mathf.Cos(Down)) * a;
    }
    /// <summary>Where the hammer stands beside the card it came from before it is swung.</summary>
    private static Vector2 Stands(Flourish on, float falls)
    {
        // Off the card's side, which way it goes, a little lower than the card's top.
        return on.FromPoint(new Vector2(falls > 0 ? on.From.End.X + on.Unit * 0.05f : on.From.Position.X - on.Unit * 0.05f, on.From.Position.Y + Length(on) * 0.9f));
    }
    /// <summary>A slap needs an ease at both ends, so it builds up and settles instead of stopping dead.</summary>
    private static float Ease(float t) => t * t * (3 - 2 * t);

    /// <summary>Draws the hammer at a flat turn, <paramref name="frame"/> picking which file of the animation.</summary>
    private static void Hammer(Flourish on, CanvasItem pen, Vector2 end, float turn, float near, int frame, float alpha)
    {
        // Also returns when the art is missing, so a stroke without a loaded set simply draws
        // nothing rather than failing.
        if (alpha <= 0.01f || FlourishArt.Of("hammer", Moment.Win) is not { } art)
        {
            return;
        }

        var image = art[frame];
        var length = Length(on);
        // Height keeps the frame's aspect; the floor of 1 on width keeps a zero-width texture from
        // dividing by zero.
        var height = length * image.GetHeight() / Mathf.Max(image.GetWidth(), 1);
        // Turned a quarter back and scaled by `near`, which swells it over the card in the blow.
        pen.DrawSetTransform(end, turn - Mathf.Pi / 2, new(near, near));
        // The rect starts at x 0 and is centred on y, so `end` is the handle's end and the picture
        // extends along the turned axis.
        pen.DrawTextureRect(image, new(0, -height / 2, length, height), false, new(1, 1, 1, alpha), false);
        // Resets the canvas transform so later draws on the same pen are not rotated or scaled.
        pen.DrawSetTransform(Vector2.Zero, 0);
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss)
        {
            return;
        }

        var t = on.T;
        var falls = Falls(on);
        var base_ = Stands(on, falls);
        var drawn = Holds(on, falls);

        // Each branch below draws exactly one phase; the last, past Lifts, also covers anything
        // past Gone, where alpha reaches zero.
        if (t < Rises)
        {
            // Carried over from where the player's card was played.
            var rise = Brush.Span(t, 0, Rises);
            var start = on.FromPoint(on.From.GetCenter() + new Vector2(0, Length(on) * 0.5f));
            Hammer(on, pen, start.Lerp(base_, Brush.Out(rise)), Upright, Mathf.Lerp(Carried, 1, Brush.Pop(rise)), 0, Brush.Span(rise, 0, 0.3f));
        }
        else if (t < Carried)
        {
            // Swung back before it's brought down.
            var draw = Ease(Brush.Span(t, Rises, Carried));
            Hammer(on, pen, base_.Lerp(drawn, draw), Mathf.LerpAngle(Upright, Drawn * falls, draw), 1 + 0.2f * Brush.Bell(draw), 0, 1);
        }
        else if (t < Strikes)
        {
            // The full swing, hurrying up as it falls so it lands kind of fast.
            var fall = Brush.In(Brush.Span(t, Carried, Strikes));
            // Starts at the same spot and angle the previous phase ends at, so the swing continues
            // without a jump.
            Hammer(on, pen, drawn, Mathf.Lerp(Drawn * falls, Down * falls, fall), 1.2f - 0.2f * fall, 0, 1);
        }
        else if (t < Lifts)
        {
            // Lying there, the plank cracking as it goes.
            var frames = Brush.Span(t, Strikes, Lifts);
            // Frames 1 to 3 play the crack in turn, then frame 0 returns for the last 15 percent
            // of this phase and for the lift.
            var frame = frames < 0.25f ? 1 : frames < 0.55f ? 2 : frames < 0.85f ? 3 : 0;
            Hammer(on, pen, drawn, Down * falls, 1, frame, 1);
        }
        else
        {
            // Headed back, turned a little as it goes, fading out.
            var back = Brush.Span(t, Lifts, Gone);
            // Alpha reaches 0 at Gone; Hammer skips drawing below 0.01, so nothing shows for the
            // rest of the stroke.
            Hammer(on, pen, drawn, Mathf.Lerp(Down * falls, Drawn * falls, Ease(back)), 1 + 0.15f * back, 0, 1 - back);
        }
    }

    public override void Under(Flourish on, CanvasItem pen)
    {
        // Nothing under the card before the blow lands.
        if (on.Moment != Moment.Loss || on.T < Strikes)
        {
            return;
        }

        // The shockwave lands when it does.
        var t = Brush.Span(on.T, Strikes, 0.87f);
        var radius = Mathf.Lerp(0.5f, 1.3f, Brush.Out(t)) * on.Unit * on.Big;
        // The colour's alpha falls with the square of (1 - t), so the ring fades faster than it
        // thins; the 1.5 keeps a visible width at the end.
        Brush.Ring(pen, on.At, radius, on.Unit * 0.07f * (1 - t) + 1.5f, new Color(1, 0.6f, 0.15f, 0.8f * (1 - t) * (1 - t)), new Color(0.35f, 0.12f, 0.02f, 0.7f));
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Strikes)
        {
            return;
        }

        // A flash where it lands, like the strike of a blacksmith's hammer.
        var t = 1 - Brush.Span(on.T, Strikes, 0.61f);
        Brush.Glow(pen, on.At, on.Unit * 0.7f * on.Big, new Color(1, 0.8f, 0.3f, 0.5f * t));
        Brush.Star(pen, on.At, on.Unit * 0.5f * on.Big * Brush.Out(Brush.Span(on.T, Strikes, 0.55f)), on.Unit * 0.1f, 8, 0.2f, new Color(1, 0.95f, 0.7f, t));
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss || on.T < Strikes || on.Art is not { } art)
        {
            return;
        }

        // The lie turns to splinters as the broken pieces lie over the card.
        Brush.Over(pen, art[Brush.Course(Brush.Span(on.T, Strikes, 0.92f))], on.Face, on.Fades(0.9f));
    }
}
