/*
 * Draws an animated lotus over a card rectangle. Closed gives a 0–1 closing amount, taken from a
 * launch argument or from a twelve-second cycle. Draw turns that amount into textured quads: each
 * ring's petals shrink inward once closure passes the ring's threshold, then a head and a fading
 * bud go on top. Every position is worked out in a 600×840 cut space and mapped onto the card
 * through the shared Frame.
 */
using System;
using Godot;

namespace Quamevel.Hokm;

public static class Lotus
{
    public const string Back = "limited.lotus";

    private static readonly Vector2 Cut = new(600, 840);
    private static readonly Vector2 Sheet = new(1200, 840);
    private static readonly Rect2 Petal = new(610, 10, 260, 450);
    private static readonly Rect2 Head = new(900, 10, 264, 250);
    private static readonly Rect2 Bud = new(880, 280, 300, 311);
    private static readonly Vector2 Middle = new(300, 420);
    private static readonly Vector2 HeadHalf = new(61.5f, 58.3f);
    private static readonly Vector2 BudHalf = new(112, 116);

    // Each ring: root and tip distance from the centre, how many petals, the
    // turn of the first petal, a petal's width, and how far closed the flower
    // must be before the ring starts to fold.
    private static readonly (float Root, float Tip, int Petals, float Spin, float Span, float At)[] Rings =
        [
            (104, 216, 12, 0,    78, 0.30f),
            (70,  172, 12, 15,   70, 0.20f),
            (44,  128,  8, 0,    62, 0.10f),
            (24,   90,  8, 22.5f, 50, 0)
        ];

    /// <summary>A table's lotus opens and closes on its own every twelve
    /// seconds; a launch with --lotus-closed holds it wherever it is asked.</summary>
    public static float Closed
    {
        get
        {
            // Held is -1 unless the launch flag parsed, so a held value from 0 to 1 overrides the
            // cycle.
            if (Held >= 0) return Held;
            // Seconds wrap at 480, which is a whole 40 cycles, so there is no jump. For example, 7
            // s gives phase 0.583, which falls in the fully closed span.
            float phase = (float)(Godot.Time.GetTicksMsec() / 1000d % 480) / Seconds % 1;
            if (phase < 0.3f) return 0;
            if (phase < 0.54f) return Mathf.SmoothStep(0.3f, 0.54f, phase);
            if (phase < 0.68f) return 1;
            if (phase < 0.92f) return 1 - Mathf.SmoothStep(0.68f, 0.92f, phase);
            return 0;
        }
    }
    private const float Seconds = 12;
    private static readonly float Held = HeldClosed();
    private static float HeldClosed()
    {
        string[] said = Launch.Said;
        int at = Array.IndexOf(said, "--lotus-closed");
        // A missing flag, a flag given last, or an unparseable value each give -1, meaning not
        // held.
        if (at < 0 || at + 1 >= said.Length
            || !float.TryParse(said[at + 1], System.Globalization.CultureInfo.InvariantCulture, out float
                closed))
            return -1;
        return Mathf.Clamp(closed, 0, 1);
    }

    public static void Draw(CanvasItem on, Rect2 card, float closed)
    {
        // Nothing is drawn for a practically open flower or when no texture comes back.
        if (closed <= 0.001f || Backs.Moving(Back) is not { } flower) return;

        Frame frame = new() { Card = card, Scale = card.Size / Cut, Laid = Laid.Begin() };

        // Cut/Sheet is (0.5, 1), so the left half of the texture fills the card.
        on.DrawTextureRectRegion(flower, card,
            new(Vector2.Zero, Cut / Sheet * flower.GetSize()));

        // Shadows only on cards large enough to show them.
        bool shaded = card.Size.X >= 90;
        foreach (var (root, tip, count, spin, span, at) in Rings)
        {
            // Each ring folds over 0.6 of closure from its own threshold. For example, the outer
            // ring at closed 0.6 has done 0.5, inner 75.4, outer 148.2 and half width 35.1.
            float done = Mathf.SmoothStep(at, at + 0.6f, closed);
            float inner = root * Mathf.Lerp(1, 0.45f, done);
            float outer = inner + (tip - root) * Mathf.Lerp(1, 0.3f, done);
            float across = span * Mathf.Lerp(1, 0.8f, done) / 2;
            // Even petals are laid first and odd ones second, so odd petals sit over their
            // neighbours.
            for (int pass = 0; pass < 2; pass++)
                for (int which = pass; which < count; which += 2)
                {
                    float angle = Mathf.DegToRad(spin + 360f * which / count);
                    Vector2 along = new(Mathf.Sin(angle), -Mathf.Cos(angle));
                    Vector2 side = new(-along.Y, along.X);
                    // Each shadow goes before its petal, slightly further out and wider, so it
                    // shows past the petal's edges.
                    if (shaded)
                        Corner(Middle + along * (inner + 1), Middle + along * (outer + 3),
                            side * (across + 3), new(0, 0, 0, 0.28f), ref frame);
                    Corner(Middle + along * inner, Middle + along * outer, side * across,
                        Colors.White, ref frame);
                }
        }

        Centre(Head, HeadHalf, Colors.White, ref frame);
        // The bud fades in as the flower closes, its shadow a little below
        // and to the right.
        float night = Mathf.SmoothStep(0.45f, 0.85f, closed);
        if (night > 0.001f)
        {
            // The bud grows from 0.6 of BudHalf to full size between closure 0.45 and 1.
            Vector2 upon = BudHalf * Mathf.Lerp(0.6f, 1, Mathf.SmoothStep(0.45f, 1, closed));
            if (shaded) Centre(Bud, upon + new Vector2(4, 4), new(0, 0, 0, 0.3f * night), ref frame);
            Centre(Bud, upon, new(1, 1, 1, night), ref frame);
        }

        frame.Laid.Lay(on, flower);
    }

    /// <summary>
    /// Turns a pixel rectangle on the sheet into fractions of the sheet, so Petal becomes about
    /// (0.508, 0.012, 0.217, 0.536).
    /// </summary>
    private static Rect2 Painted(Rect2 of) => new(of.Position / Sheet, of.Size / Sheet);

    private static void Corner(Vector2 root, Vector2 tip, Vector2 across, Color shade, ref Frame frame)
    {
        frame.Laid.Piece(At(tip - across, ref frame), At(tip + across, ref frame),
            At(root + across, ref frame), At(root - across, ref frame), Painted(Petal), shade);
    }

    private static void Centre(Rect2 of, Vector2 half, Color shade, ref Frame frame)
    {
        frame.Laid.Piece(At(Middle - half, ref frame), At(Middle + new Vector2(half.X, -half.Y), ref frame),
            At(Middle + half, ref frame), At(Middle + new Vector2(-half.X, half.Y), ref frame), Painted(of), shade);
    }

    /// <summary>
    /// Maps cut-space points onto the card, so Middle lands at the card's centre.
    /// </summary>
    private static Vector2 At(Vector2 point, ref Frame frame) => frame.Card.Position + point * frame.Scale;

    /// <summary>
    /// Holds the card origin, the scale and the Laid value that every helper shares during one
    /// Draw.
    /// </summary>
    private struct Frame
    {
        public Laid Laid;
        public Rect2 Card;
        public Vector2 Scale;
    }
}
