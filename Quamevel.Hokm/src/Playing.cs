/*
 * Draws the scissors flourish for a lost hand, plus a helper that finds a point just inside a
 * card's border. Paint moves the blades through three phases keyed to on.T. First they fly in
 * along an eased arc, then they cut from corner B to corner A, then they lift away. Snipped
 * repaints the card face split along that cut once the cut is complete. Light adds a sparkle at
 * the blade tip during the cut. A, B and C are fractions of the card size, so all positions scale
 * with the card.
 */
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

internal static class FlourishThird
{
    /// <summary>
    /// Steps back from on.At against Voyage.Way to the card's border. reach scales way so it just
    /// meets the half-size box, and 0.98 keeps the point slightly inside. For a 100x140 card and
    /// way (1,0), reach is 1/max(1/50, 0) = 50, which gives At minus 49 along X. The 0.0001 floor
    /// keeps a zero way from dividing by zero.
    /// </summary>
    public static Vector2 Door(Flourish on)
    {
        Vector2 way = Voyage.Way(on);
        Vector2 half = on.Card.Size / 2f;
        float reach = 1f / Mathf.Max(Mathf.Max(Mathf.Abs(way.X) / half.X, Mathf.Abs(way.Y) / half.Y), 0.0001f);
        return on.At - way * reach * 0.98f;
    }
}

public sealed class ScissorsStroke : Stroke
{
    /// <summary>
    /// Phase boundaries on on.T: the fly-in ends at Flies, the cut runs until Cuts, and the lift
    /// ends at Lifts.
    /// </summary>
    const float Flies = 0.26f;
    const float Cuts = 0.68f;
    const float Lifts = 0.82f;

    /// <summary>
    /// The cut runs from B near the top-right to A near the bottom-left, and C is the bottom-right
    /// corner the two enclose.
    /// </summary>
    static readonly Vector2 A = new Vector2(0.12f, 1f);
    static readonly Vector2 B = new Vector2(1f, 0.12f);
    static readonly Vector2 C = new Vector2(1f, 1f);

    public override string Name => "scissors";

    public override bool Has(Moment moment) => moment == Moment.Loss;

    public override float Lasts(Moment moment) => 1.2f;

    public override void Paint(Flourish on, CanvasItem pen)
    {
        if (on.Moment != Moment.Loss)
        {
            return;
        }

        Texture2D[] frames = FlourishArt.Of("scissors", Moment.Win);
        if (frames == null)
        {
            return;
        }

        on.Portrait();
        Snipped(on, pen);

        float T = on.T;
        // shown falls from 1 as T goes from Lifts to 0.96, and nothing more is drawn once it
        // reaches zero.
        float shown = 1f - Brush.Span(T, Lifts, 0.96f);
        if (shown <= 0f)
        {
            return;
        }

        // Blade length follows the unit size, with Big capped at 1.3.
        float length = on.Unit * 1.15f * Mathf.Min(on.Big, 1.3f);
        Vector2 end = on.Card.Position + on.Card.Size * A;
        Vector2 start = on.Card.Position + on.Card.Size * B;
        Vector2 along = (end - start).Normalized();

        Vector2 tip;
        Vector2 facing;
        int frame;
        if (T < Flies)
        {
            float s = Brush.Span(T, 0f, Flies);
            // Smoothstep easing: s = 0.25 gives 0.156 and s = 0.5 gives 0.5, so the flight starts
            // and ends slowly.
            float eased = s * s * (3f - 2f * s);
            // The Bell term lifts the tip into an arc while it travels from the voyage start to B.
            tip = Voyage.Start(on).Lerp(start, eased) - new Vector2(0f, Brush.Bell(s) * on.Unit * 0.15f);
            facing = Voyage.Way(on).Lerp(along, eased).Normalized();
            frame = 2;
        }
        else if (T < Cuts)
        {
            tip = start.Lerp(end, Brush.Span(T, Flies, Cuts));
            facing = along;
            frame = Brush.Loop(on.Seconds, 12f, 0);
        }
        else
        {
            float u = Brush.Span(T, Cuts, Lifts);
            // After the cut, the tip keeps going past A along the cut line and rises by 0.3 unit
            // times u.
            tip = end + along * on.Unit * 0.2f * u - new Vector2(0f, on.Unit * 0.3f * u);
            facing = along;
            frame = 0;
        }

        Texture2D art = frames[frame];
        // Height keeps the frame's aspect ratio, and the max with 1 guards against a zero-width
        // texture.
        float height = length * art.GetHeight() / Mathf.Max(art.GetWidth(), 1);
        // back sits 58% of the length behind the tip, so the art spans back to back +
        // facing*length with the tip partway along it.
        Vector2 back = tip - facing * length * 0.58f;
        Brush.Across(pen, art, back, back + facing * length, height * Voyage.Over(facing), Mathf.Min(shown, Brush.Span(T, 0f, 0.06f)));
    }

    public override void Light(Flourish on, CanvasItem pen)
    {
        // The sparkle shows only inside the cut window and only on loop frame 0. Its position
        // repeats Paint's cut-phase tip so it tracks the blades.
        if (on.Moment != Moment.Loss || on.T < Flies || on.T >= Cuts || Brush.Loop(on.Seconds, 12f, 0) != 0)
        {
            return;
        }

        Vector2 end = on.Card.Position + on.Card.Size * A;
        Vector2 start = on.Card.Position + on.Card.Size * B;
        Vector2 at = start.Lerp(end, Brush.Span(on.T, Flies, Cuts));
        Brush.Star(pen, at, on.Unit * 0.14f * on.Big, on.Unit * 0.035f, 4, 0.4f, new Color(1f, 1f, 0.92f, 0.85f));
    }

    /// <summary>
    /// Repaints the face in two pieces: the pentagon that stays put, and the corner triangle A-B-C
    /// that swings open about pivot A.
    /// </summary>
    private static void Snipped(Flourish on, CanvasItem pen)
    {
        float fade = on.Fades(0.9f);
        if (on.T < Flies || fade <= 0.003f)
        {
            return;
        }

        Vector2 At(Vector2 share) => on.Card.Position + on.Card.Size * share;

        Vector2 pivot = At(A);
        // Nothing is split until the cut span reports 1.
        if (Brush.Span(on.T, Flies, Cuts) < 1f)
        {
            return;
        }

        Texture2D face = on.Portrait();
        if (face == null)
        {
            return;
        }

        on.Hold();
        // swing is 0.09 rad times the eased opening after Cuts, and off slides the triangle
        // down-right along the diagonal by the same factor.
        float open = Brush.Out(Brush.Span(on.T, Cuts, 0.98f));
        float swing = 0.09f * open;
        Vector2 off = new Vector2(1f, 1f).Normalized() * on.Unit * 0.035f * open;

        // Rotates a corner about the pivot, then adds the diagonal offset.
        Vector2 Moved(Vector2 share) => pivot + (At(share) - pivot).Rotated(swing) + off;

        Vector2 a = Moved(A);
        Vector2 b = Moved(B);
        Vector2 c = Moved(C);
        Color white = new Color(1f, 1f, 1f, fade);

        // The fixed part runs from A to the bottom-left corner, up the left edge, across the top
        // and down to B. The same fractions serve as texture UVs, so the face image maps
        // unchanged.
        Vector2[] rest = {A, new Vector2(0f, 1f), Vector2.Zero, new Vector2(1f, 0f), B};
        pen.DrawPolygon(rest.Select(At).ToArray(), rest.Select(_ => white).ToArray(), rest, face);

        Vector2 shadow = new Vector2(1f, 1f) * on.Unit * 0.025f;
        // A dark copy offset down-right is drawn first so it lies beneath the moved triangle.
        pen.DrawColoredPolygon(new[] {a + shadow, b + shadow, c + shadow}, new Color(0f, 0f, 0f, 0.22f * fade));
        pen.DrawPolygon(new[] {a, b, c}, new[] {white, white, white}, new[] {A, B, C}, face);
    }

    public ScissorsStroke() {}
}
