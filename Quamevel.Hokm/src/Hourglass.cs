using System;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// The hourglass stood on the table when its back is being played: the sand falls while
/// the glass stands and runs back while it is turned over, and the glass is drawn over the
/// photograph's two bulbs, each filled to its level.
/// </summary>
public static class Hourglass
{
    /// <summary>The back the hourglass stands on.</summary>
    public const string Back = "limited.hourglass";

    /// <summary>How long a pile's glass takes to run.</summary>
    public const float PileSeconds = 20f;

    /// <summary>How upright the glass must stand for its sand to run.</summary>
    private const float Standing = 0.7f;

    /// <summary>How far it must turn from standing to read as down.</summary>
    private const float Full = 0.78f;

    /// <summary>The vertical line running down the middle of the photograph.</summary>
    private const float Axis = 299.5f;

    /// <summary>Scratch the bulbs' points are sorted in to find a level.</summary>
    private static float[] _along = Array.Empty<float>();

    /// <summary>Each bulb's inside points.</summary>
    private static Vector2[][]? _inside;

    /// <summary>How many columns the glass is drawn across.</summary>
    private const int Columns = 14;

    /// <summary>The photograph's own cut, the space its two boxes are measured in.</summary>
    private static readonly Vector2 Cut = new(600, 840);

    /// <summary>The outer box, top to bottom of the frame.</summary>
    private static readonly Rect2 Box = new(222, 226, 156, 358);

    /// <summary>Each bulb with the point its sand collects at.</summary>
    private static readonly (Rect2 Inside, Vector2 Floor)[] Bulbs =
    {
        (new Rect2(224, 232, 152, 156), new Vector2(Axis, 386)),
        (new Rect2(224, 426, 152, 156), new Vector2(Axis, 428)),
    };

    /// <summary>Points kept scratch, so a frame allocates nothing.</summary>
    private static readonly Vector2[] Points = new Vector2[(Columns + 1) * 2];

    /// <summary>The texture coordinates each point is cut at, same scratch, same lifetime as <see cref="Points"/>.</summary>
    private static readonly Vector2[] Uvs = new Vector2[Points.Length];

    /// <summary>The colour every point is coloured.</summary>
    private static readonly Color[] White = { Colors.White };

    /// <summary>Two triangles per column, on the points a column's strip is laid out at.</summary>
    private static readonly int[] Corners = Stitched();

    /// <summary>The thread the sand runs down.</summary>
    private static readonly Color Ruby = new(0.62f, 0.05f, 0.1f, 1f);

    /// <summary>The glints drifting down the thread.</summary>
    private static readonly Color Glint = new(0.96f, 0.42f, 0.46f, 1f);

    /// <summary>A fresh glass for a pile, or null when the hourglass back is not on the table.</summary>
    public static Sand? ForAPile() => Backs.OnTheTable == Back ? new Sand { Seconds = PileSeconds } : null;

    /// <summary>How far the sand has fallen: nothing in the top bulb, everything in the bottom one.</summary>
    public sealed class Sand
    {
        /// <summary>How long this glass takes to run.</summary>
        public float Seconds { get; init; } = 10f;

        internal float LevelsFor = float.NaN;

        internal float LevelsAt = float.NaN;

        internal readonly float[] Levels = new float[2];

        /// <summary>How far the sand has fallen - resting when <see cref="Running"/> is clear.</summary>
        public float Fallen { get; private set; }

        /// <summary>Whether the sand moved on the last pass, so it needs drawing again.</summary>
        public bool Running { get; private set; }

        /// <summary>How far a glass turned this far has run.</summary>
        public void Pass(double seconds, float turned)
        {
            // Cosine of the turn: 1 upright, -1 upside down, so a glass lying near sideways
            // (within the 0.7 band) holds its sand still.
            var level = Mathf.Cos(turned);
            var before = Fallen;
            // The sand moves by the elapsed share of Seconds: with 20 seconds, a 0.5 second pass
            // moves it 0.025, and it is clamped to 0..1.
            if (level > Standing) Fallen = Mathf.Min(1f, Fallen + (float)seconds / Seconds);
            else if (level < -Standing) Fallen = Mathf.Max(0f, Fallen - (float)seconds / Seconds);
            // Compared before and after clamping, so a full or empty glass reports not Running and
            // needs no redraw.
            Running = !Mathf.IsEqualApprox(before, Fallen);
        }
    }

    /// <summary>The surface a bulb filled to <paramref name="share"/> has, measured along <paramref name="floor"/>.</summary>
    private static float LevelOf(Vector2[] inside, Vector2 floor, float share)
    {
        int count = inside.Length;
        // The scratch array must hold at least count entries before this runs; only the first
        // count slots are filled and sorted.
        for (int point = 0; point < count; point++) _along[point] = inside[point].Dot(floor);
        Array.Sort(_along, 0, count);
        // The surface sits at the point that leaves the share below it: a share of 0.25 over 40
        // points picks index 30, clamped into range.
        int index = Mathf.Clamp(Mathf.RoundToInt((1f - share) * count), 0, count - 1);
        return _along[index];
    }

    /// <summary>
    /// The photograph's slices drawn again as strips over a bulb, cut at the sand's surface.
    /// </summary>
    /// <param name="on">What to draw onto, at the card's own scale.</param>
    /// <param name="pieces">The three vertical slices of the photograph.</param>
    /// <param name="card">Where the card stands on <paramref name="on"/>.</param>
    /// <param name="scale">The card's size there.</param>
    /// <param name="within">The bulb's live corners, in the photograph's own cut.</param>
    /// <param name="floor">Which way is down once the glass has turned - the picture stays put, so it turns underneath.</param>
    /// <param name="level">Each bulb's surface, across.</param>
    private static void Fill(CanvasItem on, Texture2D pieces, Rect2 card, Vector2 scale, Rect2 within,
        Vector2 floor, Vector2 level, float surface, float sunk)
    {
        // The surface bows more as the sand sinks; at sunk 0 it is flat.
        float bend = within.Size.X * 0.075f * sunk;
        float middle = within.GetCenter().Dot(level);
        float half = within.Size.X * 0.46f;
        float lace = within.Size.X * 0.05f;

        float crosswise = float.MaxValue, leftmost = float.MinValue, downmost = float.MinValue;
        for (int corner = 0; corner < 4; corner++)
        {
            var point = new Vector2(
                corner % 2 == 0 ? within.Position.X : within.End.X,
                corner < 2 ? within.Position.Y : within.End.Y);
            // Despite their names, crosswise is the smallest and leftmost the largest of the four
            // corners along the level direction, so the columns span the bulb edge to edge.
            crosswise = Mathf.Min(crosswise, point.Dot(level));
            leftmost = Mathf.Max(leftmost, point.Dot(level));
            downmost = Mathf.Max(downmost, point.Dot(floor));
        }

        // Half a bend up at the middle, half a bend down from half onward, so the surface dips at
        // the walls.
        float Dipping(float across) => bend * (0.5f - Mathf.Min(1f, Mathf.Abs(across - middle) / half));

        void Lay(float across, float deep, int at)
        {
            var spot = level * across + floor * deep;
            Points[at] = card.Position + spot * scale;
            Uvs[at] = spot / Hourglass.Cut;
        }

        void Cut(int piece)
        {
            // Scales each u into the chosen third of the three-slice texture; it assumes Uvs hold
            // per-point coordinates within one slice.
            for (int point = 0; point < Uvs.Length; point++)
                Uvs[point] = new Vector2((Uvs[point].X + piece) / 3f, Uvs[point].Y);
            RenderingServer.CanvasItemAddTriangleArray(on.GetCanvasItem(),
                Corners, Points, White, Uvs, null, null, pieces.GetRid());
        }

        // One column across the cut, its top edge bowed to the surface; each column is a
        // strip of two triangles between the top and the bottom edges.
        for (int column = 0; column <= Columns; column++)
        {
            float across = Mathf.Lerp(crosswise, leftmost, column / (float)Columns);
            float top = surface + Dipping(across);
            Lay(across, top, column * 2);
            // The bottom edge never rises above the top, so an empty bulb collapses each strip to
            // no area instead of flipping it.
            Lay(across, Mathf.Max(top, downmost), column * 2 + 1);
        }
        // Points and Uvs are shared scratch, so each strip is sent before the next loop overwrites
        // them.
        Cut(1);

        // A thin band along the surface, thickest in the middle.
        for (int column = 0; column <= Columns; column++)
        {
            float across = Mathf.Lerp(crosswise, leftmost, column / (float)Columns);
            float lower = surface + Dipping(across);
            // Thickness falls off as one minus the square of the distance from the middle,
            // reaching zero at half away.
            float thickness = lace * (1f - MathF.Pow(Mathf.Clamp((across - middle) / half, -1f, 1f), 2f));
            Lay(across, lower, column * 2);
            Lay(across, lower + 1.5f + thickness, column * 2 + 1);
        }
        Cut(2);
    }

    /// <summary>The two triangles a column's points are joined into.</summary>
    private static int[] Stitched()
    {
        var corners = new int[Columns * 6];
        for (int column = 0; column < Columns; column++)
        {
            // Each column owns two points, top then bottom, so neighbours share the pair at the
            // next even index.
            int shared = column * 2;
            corners[column * 6 + 0] = shared + 0;
            corners[column * 6 + 1] = shared + 2;
            corners[column * 6 + 2] = shared + 1;
            corners[column * 6 + 3] = shared + 2;
            corners[column * 6 + 4] = shared + 3;
            corners[column * 6 + 5] = shared + 1;
        }
        return corners;
    }

    /// <summary>
    /// The thread of sand running from the neck down to the surface, with glints drifting
    /// down it.
    /// </summary>
    /// <param name="on">What to draw onto.</param>
    /// <param name="card">Where the card's face is, in what <paramref name="on"/> draws onto.</param>
    /// <param name="scale">The card's size there.</param>
    /// <param name="neck">Where the two bulbs meet, in the photograph's own cut.</param>
    /// <param name="floor">Which way is down once the glass has turned.</param>
    /// <param name="surface">Where the sand's surface is, measured along <paramref name="floor"/>.</param>
    /// <param name="within">The bulb's live corners, in the photograph's own cut.</param>
    private static void Stream(CanvasItem on, Rect2 card, Vector2 scale, Vector2 neck, Vector2 floor,
        float surface, Rect2 within)
    {
        Vector2 At(float along) => card.Position + (neck + floor * along) * scale;
        float belt = neck.Dot(floor);
        // The thread stops a little short of the surface, 3% of the bulb width, and is measured
        // from the neck.
        float end = surface - within.Size.X * 0.03f - belt;
        // With the surface at or above the neck there is nothing to run down, so nothing is drawn.
        if (end <= 1f)
        {
            return;
        }
        float width = Mathf.Max(1f, 3.2f * scale.X);
        on.DrawLine(At(-2f), At(end + 1.5f), Ruby, width, true);
        // A thread under 1.5 pixels wide skips the glints, which would be half as wide.
        if (width < 1.5f)
        {
            return;
        }
        // Small glints flowing down the thread.
        float now = Time.GetTicksMsec() / 1000f;
        for (int drift = 0; drift < 5; drift++)
        {
            // Five glints evenly spaced, each looping top to bottom about 1.7 times a second.
            float at = (now * 1.7f + drift / 5f) % 1f * end;
            on.DrawLine(At(at), At(Mathf.Min(end, at + 3f)), Glint, width * 0.5f, true);
        }
    }
}
