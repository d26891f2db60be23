using System;
using System.Globalization;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The animated card back: fans of feather quads drawn over the plate, spreading
///      and folding on a sweep, drawn twice, the second time turned about the card's centre.</summary>
public static class Tavus
{
    public const string Back = "limited.tavus";

    private static readonly Vector2 Cut = new Vector2(600f, 840f);
    private static readonly Vector2 Sheet = new Vector2(1400f, 840f);

    /// <summary>The region of the sheet each feather quad is drawn from.</summary>
    private static readonly Rect2 Feather = new Rect2(1210f, 10f, 180f, 516f);

    /// <summary>Where the feathers root, in card space.</summary>
    private static readonly Vector2 Root = new Vector2(300f, 298f);

    /// <summary>(length, feathers, from°, to°) for each row.</summary>
    private static readonly (float Length, int Count, float From, float To)[] Rows =
    {
        (226f, 7, 13f, 118f),
        (178f, 6, 21f, 110f),
        (128f, 5, 30f, 100f),
    };

    /// <summary><c>--tavus-fold 0..1</c>: the sweep, held still where the flip is.</summary>
    private static readonly float Held = HeldFold();

    /// <summary>How far the wings are folded, 0 = spread open. Held, or swept.</summary>
    public static float Folded
    {
        get
        {
            if (Held >= 0f) return Held;
            // Milliseconds wrap every 480 s, a whole number of 12 s sweeps, so the phase stays
            // continuous; t is the fraction of the current sweep.
            float t = (float)(Time.GetTicksMsec() / 1000.0 % 480.0) / Seconds % 1f;
            if (t < 0.34f) return 0f;
            if (t < 0.54f) return Mathf.SmoothStep(0.34f, 0.54f, t);
            if (t < 0.62f) return 1f;
            if (t < 0.82f) return 1f - Mathf.SmoothStep(0.62f, 0.82f, t);
            // The inhale and exhale between sweeps: out five percent, back on the way.
            if (t < 0.93f)
            {
                // c runs 0..1 over the window; |sin| with four half-turns gives four small pulses,
                // each scaled down toward zero as c rises.
                float c = (t - 0.82f) / 0.11f;
                return 0.05f * (1f - c) * Mathf.Abs(Mathf.Sin(c * Mathf.Pi * 4f));
            }
            return 0f;
        }
    }

    private const float Seconds = 12f;

    private const float Wide = 0.3482f;

    private static Rect2 Painted(Rect2 of) => new Rect2(of.Position / Sheet, of.Size / Sheet);

    private static float HeldFold()
    {
        string[] said = Launch.Said;
        int i = Array.IndexOf(said, "--tavus-fold");
        // A missing flag, a flag with no value after it, or an unparsable value all give -1, which
        // means sweep rather than hold.
        if (i < 0 || i + 1 >= said.Length
            || !float.TryParse(said[i + 1], CultureInfo.InvariantCulture, out float t)) return -1f;
        return Mathf.Clamp(t, 0f, 1f);
    }

    /// <summary>The back on <paramref name="card"/>, with <paramref name="folded"/>
    ///      as in <see cref="Folded"/>.</summary>
    public static void Draw(CanvasItem on, Rect2 card, float folded)
    {
        if (Backs.Moving(Back) is not { } art) return;
        Vector2 scale = card.Size / Cut;
        var laid = Laid.Begin();

        // Only the left cut of the sheet is the plate; the region is scaled to the texture's real
        // size, so the sheet may be any resolution.
        on.DrawTextureRectRegion(art, card, new Rect2(Vector2.Zero, Cut / Sheet * art.GetSize()), null, false, true);

        bool outlined = card.Size.X >= 90f;

        bool turned = false;
        // The second pass turns every card-space point about the centre (Cut - p), so the fan and
        // the overlay repeat upside down.
        for (int flip = 0; flip < 2; flip++, turned = true)
        {
            void Quad(Vector2 root, Vector2 tip, Vector2 across, Color shade)
                => laid.Piece(At(tip - across), At(tip + across), At(root + across), At(root - across),
                              Painted(Feather), shade);

            Vector2 At(Vector2 p) => card.Position + (turned ? Cut - p : p) * scale;

            foreach (var (length, count, from, to) in Rows)
                for (int side = -1; side <= 1; side += 2)
                    for (int n = count - 1; n >= 0; n--)
                    {
                        // A row with one feather would divide by zero; it sits at the row's From
                        // angle.
                        float place = count == 1 ? 0f : (float)n / (count - 1);
                        float open = Mathf.Lerp(from, to, place);
                        float rest = 4f + n * 1.6f;
                        float angle = Mathf.DegToRad(side * Mathf.Lerp(open, rest, folded));

                        // A feather lies at its root's azimuth to the side and starts at midnight,
                        // so it points along that angle from the start: (sin, -cos).
                        Vector2 along = new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle));

                        // Half the quad's width, perpendicular to the feather; the width is 0.3482
                        // of its length, e.g. 226 gives about 78.7 wide.
                        Vector2 cross = new Vector2(-along.Y, along.X) * (length * Wide / 2f);

                        Vector2 tip = Root + along * length;
                        // Small cards skip the shadow quad.
                        if (outlined)
                        {
                            Vector2 offset = new Vector2(1.2f, 2.2f) * (turned ? -1 : 1);
                            Quad(Root + offset, tip + offset, cross, new Color(0, 0, 0, 0.28f));
                        }
                        Quad(Root, tip, cross, Colors.White);
                    }
            // After the feathers, the right half of the sheet is laid over the whole card, once
            // per pass.
            laid.Piece(At(Vector2.Zero), At(new Vector2(Cut.X, 0f)), At(Cut), At(new Vector2(0f, Cut.Y)),
                       Painted(new Rect2(Cut.X, 0f, Cut.X, Cut.Y)), Colors.White);
        }
        laid.Lay(on, art);
    }
}
