/*
 * Draws the slipper flourish for the Cut, Win and Loss moments, each choreographed against on.T.
 * Lay picks a random spin direction, a card side and a small tilt. Spot, Paint, Under and Mark
 * read those fields, so one flourish keeps the same side and angle throughout. On Cut the slipper
 * drops beside the card, bounces away with dust puffs and leaves a faint sole print; on Win it
 * bobs above the card with orbiting stars. On Loss it is thrown from on.From onto the card,
 * rebounds, and stamps a print on the face. Thing draws the slipper and its shadow from art
 * frames, or from a tray drawing when no frames exist.
 */
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

public sealed class SlipperStroke : Stroke
{
    static readonly Color Dust = new Color("d8c8a4");
    static readonly Color Print = new Color("6e2f1e");
    static readonly Color Star = new Color("f2c94c");

    /// <summary>
    /// _lie is a tilt in radians from [-0.5, 0.5], and _spin (±1) sets the turning direction. Only
    /// _beside.X (±1) picks the side; its Y stays 1.
    /// </summary>
    private float _lie;
    private float _spin = 1f;
    private Vector2 _beside = new Vector2(1f, 1f);

    public override string Name => "slipper";

    public override bool Has(Moment moment) => true;

    public override void Lay(Flourish on, RandomNumberGenerator dice)
    {
        _spin = dice.Randf() < 0.5f ? -1f : 1f;
        _beside = new Vector2(dice.Randf() < 0.5f ? -1f : 1f, 1f);
        _lie = dice.RandfRange(-0.5f, 0.5f);
    }

    /// <summary>
    /// A point just off the card's left or right edge, a margin of 0.34 unit times Big out, and 30%
    /// of the card height below on.At.
    /// </summary>
    private Vector2 Spot(Flourish on) =>
        on.At + new Vector2(_beside.X * (on.Card.Size.X * 0.5f + on.Unit * 0.34f * on.Big), on.Card.Size.Y * 0.3f);

    public override void Under(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Cut)
        {
            return;
        }

        // The print fades in over 0.35–0.4, the T at which Paint's drop ends, and fades out over
        // 0.8–1.
        float alpha = Brush.Span(on.T, 0.35f, 0.4f) * (1f - Brush.Span(on.T, 0.8f, 1f));
        if (alpha <= 0f)
        {
            return;
        }

        Sole(pen, Spot(on), _lie, on.Unit * 0.62f * on.Big, new Color(0.1f, 0.06f, 0.04f, 0.3f * alpha));
    }

    /// <summary>
    /// Draws the sole in a frame moved to at and turned by turn, then restores the identity
    /// transform so later drawing is unaffected.
    /// </summary>
    private static void Sole(CanvasItem pen, Vector2 at, float turn, float size, Color colour)
    {
        pen.DrawSetTransform(at, turn, Vector2.One);
        Vector2[] rim = Brush.Oval(Vector2.Zero, size * 0.5f, size * 0.24f, 0f, 24);
        // Appending the first point closes the outline.
        pen.DrawPolyline(rim.Append(rim[0]).ToArray(), colour, Mathf.Max(1.5f, size * 0.05f), true);
        for (int i = -2; i <= 2; i++)
        {
            float x = i * size * 0.15f;
            // Each tread line follows an oval profile with half-height 0.2·size·sqrt(1 −
            // x²/(0.5·size)²). For i = 2, x = 0.3·size gives 0.16·size, so the outer lines are
            // shorter.
            float y = size * 0.2f * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x / (size * size * 0.25f)));
            pen.DrawLine(new Vector2(x, -y), new Vector2(x, y), colour, Mathf.Max(1.5f, size * 0.04f), true);
        }

        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>
    /// height lifts the slipper by 0.9·size per unit and enlarges it by 35% per unit. Meanwhile the
    /// shadow stays on the ground and shrinks and fades as height rises. there is the visibility;
    /// at 0.01 or less nothing is drawn.
    /// </summary>
    private static void Thing(CanvasItem pen, Vector2 at, float turn, Vector2 squash, float size, float height, float there, int frame = 0)
    {
        if (there <= 0.01f)
        {
            return;
        }

        // The shadow is a circle squashed to 55% height and placed 0.14·size below the slipper's
        // ground point.
        pen.DrawSetTransform(at + new Vector2(0f, size * 0.14f), 0f, new Vector2(1f, 0.55f));
        pen.DrawCircle(Vector2.Zero, size * 0.42f / (1f + 0.45f * height), new Color(0f, 0f, 0f, 0.3f * there / (1f + 0.8f * height)), true, -1f, true);

        Texture2D[] frames = FlourishArt.Of("slipper", Moment.Cut);
        if (frames != null)
        {
            // The clamp lets callers pass frame counts beyond 3.
            Texture2D art = frames[Mathf.Clamp(frame, 0, 3)];
            Vector2 extent = new Vector2(size, size * art.GetHeight() / Mathf.Max(art.GetWidth(), 1)) * squash * (1f + 0.35f * height);
            // The transform is reset before drawing, because Picture receives the position and
            // turn directly.
            pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            Brush.Picture(pen, art, at - new Vector2(0f, size * 0.9f * height), extent, turn, there);
            return;
        }

        // Without art, visibility shrinks the drawing through the square root of there instead of
        // fading it.
        pen.DrawSetTransform(at - new Vector2(0f, size * 0.9f * height), turn, squash * (1f + 0.35f * height) * Mathf.Sqrt(there));
        Tray.DrawThing(pen, "slipper", Vector2.Zero, size);
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    public override void Paint(Flourish on, CanvasItem pen)
    {
        float unit = on.Unit;
        float T = on.T;
        float size = unit * 0.8f * on.Big;

        switch (on.Moment)
        {
            case Moment.Cut:
            {
                Vector2 spot = Spot(on);
                // Drop: f goes from 0 to 1 by T 0.35. Height falls from 1.5 as 1 − f², the slipper
                // turns 1.5π in the _spin direction, fades in over the first quarter, and steps
                // through frames 0–2.
                if (T < 0.35f)
                {
                    float f = T / 0.35f;
                    Thing(pen, spot, _spin * Mathf.Pi * 1.5f * f + _lie, Vector2.One, size, 1.5f * (1f - f * f), Mathf.Min(1f, f * 4f), Mathf.FloorToInt(f * 3f));
                }
                else
                {
                    // Bounce: the first 15% of g is squashed wide on frame 3. Then the slipper
                    // hops diagonally away with height 0.88·g(1−g), which peaks at 0.22 when g =
                    // 0.5. It alternates frames 1 and 2 and fades after g = 0.55. Its turn resumes
                    // from the drop's final 1.5π.
                    float g = (T - 0.35f) / 0.65f;
                    Vector2 squash = g < 0.15f ? new Vector2(1.25f, 0.8f) : Vector2.One;
                    Vector2 at = spot + new Vector2(_beside.X, 0.25f) * unit * 1.1f * Brush.Out(g) * on.Big;
                    Thing(pen, at, _spin * Mathf.Pi * (1.5f + g) + _lie, squash, size, 0.88f * g * (1f - g), 1f - Brush.Span(g, 0.55f, 1f), g < 0.15f ? 3 : 1 + Mathf.FloorToInt(g * 4f) % 2);
                }

                Puffs(on, pen, spot, Brush.Span(T, 0.35f, 0.85f));
                return;
            }

            case Moment.Win:
            {
                // The slipper bobs at on.Crest on a 4 rad/s sine, pops in over the first 0.3 of T,
                // and takes its visibility from Brush.Stay.
                float stay = Brush.Stay(T, 0.12f, 0.2f);
                float across = unit * 0.8f * on.BigSign;
                Vector2 crest = on.Crest(across) + new Vector2(0f, Mathf.Sin(on.Seconds * 4f) * unit * 0.04f);
                float pop = Brush.Pop(Brush.Span(T, 0f, 0.3f));
                Texture2D[] art = on.Art;
                if (art != null)
                {
                    Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f, 0)], crest, across * pop, 0.08f * Mathf.Sin(on.Seconds * 3f), stay);
                }
                else if (stay > 0.01f)
                {
                    pen.DrawSetTransform(crest, -0.2f + 0.08f * Mathf.Sin(on.Seconds * 3f), Vector2.One * pop * Mathf.Sqrt(stay));
                    Tray.DrawThing(pen, "slipper", Vector2.Zero, across);
                    pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
                }

                Stars(on, pen, crest, across * 0.62f, stay);
                return;
            }

            case Moment.Loss:
            {
                Vector2 from = on.From.GetCenter();
                Vector2 way = (on.At - from).Normalized();
                // Throw until T 0.38: the slipper flies from on.From's center to on.At and turns
                // twice. Its height is 2w(1−w) + 0.25w, so it lands at 0.25, the height the
                // rebound starts from. It cycles frames 0–2.
                if (T < 0.38f)
                {
                    float w = T / 0.38f;
                    Thing(pen, from.Lerp(on.At, w), _spin * Mathf.Tau * 2f * w, Vector2.One, size, 2f * w * (1f - w) + 0.25f * w, Mathf.Min(1f, w * 5f), Mathf.FloorToInt(w * 6f) % 3);
                }
                else
                {
                    // Rebound: the first 12% is stretched tall on frame 3. Then the slipper slides
                    // along the throw direction past the card's half width while its height falls
                    // from 0.25. Its turn starts at 4π, the angle the throw ended on.
                    float x = (T - 0.38f) / 0.62f;
                    Vector2 squash = x < 0.12f ? new Vector2(0.8f, 1.2f) : Vector2.One;
                    Vector2 at = on.At + way * (on.Card.Size.X * 0.5f + unit * 0.7f * on.Big) * Brush.Out(x);
                    Thing(pen, at, _spin * (Mathf.Pi * 4f + Mathf.Pi * Brush.Out(x)), squash, size, 0.25f * (1f - x) + 0.6f * x * (1f - x), 1f - Brush.Span(x, 0.5f, 1f), x < 0.12f ? 3 : 1 + Mathf.FloorToInt(x * 4f) % 2);
                }

                // Dazed stars hover above the card's top edge after the hit and fade over the last
                // 15% of T.
                float dazed = Brush.Span(T, 0.42f, 0.55f) * (1f - Brush.Span(T, 0.85f, 1f));
                Stars(on, pen, new Vector2(on.At.X, on.Card.Position.Y - unit * 0.16f), unit * 0.5f * on.Big, dazed);
                return;
            }
        }
    }

    /// <summary>
    /// Places on.Many(6) puffs evenly round an ellipse flattened to 55% height. As s rises they
    /// move outward and grow while their alpha falls toward zero. An s outside the open range 0–1
    /// draws nothing.
    /// </summary>
    private static void Puffs(Flourish on, CanvasItem pen, Vector2 spot, float s)
    {
        if (s <= 0f || s >= 1f)
        {
            return;
        }

        for (int count = on.Many(6), i = 0; i < count; i++)
        {
            Vector2 dir = Vector2.FromAngle(Mathf.Tau * i / count + 0.4f);
            Vector2 at = spot + new Vector2(dir.X, dir.Y * 0.55f) * on.Unit * (0.3f + 0.6f * Brush.Out(s)) * on.Big;
            Brush.Glow(pen, at, on.Unit * (0.14f + 0.2f * s) * on.Big, new Color(Dust, 0.75f * (1f - s)));
        }
    }

    /// <summary>
    /// Three stars orbit on a flattened ellipse. depth runs from 0.5 to 1 with the sine of the
    /// angle, so stars on the lower half of the orbit draw larger.
    /// </summary>
    private static void Stars(Flourish on, CanvasItem pen, Vector2 over, float across, float alpha)
    {
        if (alpha <= 0.01f)
        {
            return;
        }

        for (int i = 0; i < 3; i++)
        {
            float angle = on.Seconds * 5f + Mathf.Tau * i / 3f;
            Vector2 at = over + new Vector2(Mathf.Cos(angle) * across, Mathf.Sin(angle) * across * 0.3f);
            float depth = 0.75f + 0.25f * Mathf.Sin(angle);
            Brush.Star(pen, at, on.Unit * 0.1f * on.Big * depth, on.Unit * 0.04f * on.Big * depth, 5, angle, new Color(Star, alpha));
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // The print lands at T 0.38, when the throw ends, and sits 50% across and 55% down the
        // face.
        if (on.Moment != Moment.Loss)
        {
            return;
        }

        float alpha = Brush.Span(on.T, 0.38f, 0.42f) * on.Fades(0.85f);
        if (alpha <= 0f)
        {
            return;
        }

        Texture2D[] art = on.Art;
        if (art != null)
        {
            // A lingering flourish holds at most frame 1; otherwise frames may run to 3.
            int frame = Mathf.Min(Brush.Course(Brush.Span(on.T, 0.38f, 0.95f)), on.Lingers ? 1 : 3);
            Brush.Picture(pen, art[frame], on.Face.Size * new Vector2(0.5f, 0.55f), on.Unit * 1.1f, _lie * 0.3f, alpha);
            return;
        }

        // Without art, the print falls back to a drawn sole in Print colour, tilted by half the
        // random lie.
        Sole(pen, on.Face.Size * new Vector2(0.5f, 0.55f), -0.5f + _lie * 0.5f, on.Unit * 0.92f, new Color(Print, 0.9f * alpha));
    }

    public SlipperStroke() {}
}
