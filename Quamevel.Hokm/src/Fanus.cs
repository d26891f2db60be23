using System.Globalization;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The theatre's own lantern.
/// </summary>
/// <remarks>
/// Light is a <em>function of time</em>: it is read from the local tick counter on
/// a 9-second cycle, with a small flicker laid over it. A lit candle is never below
/// <see cref="Low"/> of full brightness.
/// </remarks>
public static class Fanus {
    /// <summary>
    /// The unlit lantern's key.
    /// </summary>
    public const string Back = "limited.fanus";

    /// <summary>The span of one lighting.</summary>
    private const float Seconds = 9.0f;

    /// <summary>What the lit candle never gets below.</summary>
    private const float Low = 0.14f;

    /// <summary>The size of the wind on the lantern.</summary>
    private const float Sway = 3.0f;

    /// <summary>Cells across the lantern's grid.</summary>
    private const int Across = 8;

    /// <summary>Cells down the lantern's grid.</summary>
    private const int Down = 12;

    /// <summary>Cells across the flame's grid.</summary>
    private const int FlameAcross = 4;

    /// <summary>Cells down the flame's grid.</summary>
    private const int FlameDown = 16;

    private static readonly Vector2 Cut = new(600, 840);

    /// <summary>The lantern: the glass and the bore that frames the candle inside it, in artwork points.</summary>
    private static readonly Rect2 Box = new(184, 286, 232, 266);

    /// <summary>The wick, in artwork points.</summary>
    private static readonly Vector2 Flame = new(298.8f, 418.3f);

    /// <summary>The level the command line holds the light at, or negative when the clock rules.</summary>
    private static readonly float Held = HeldLight();

    /// <summary>The lantern's grid.</summary>
    private static readonly Sheet Card = new(Across, Down);

    /// <summary>The flame's grid.</summary>
    private static readonly Sheet Tongue = new(FlameAcross, FlameDown);

    private static float HeldLight()
    {
        var said = Launch.Said;
        // The level is the argument right after the switch; a missing or unparsable value leaves
        // the clock in charge.
        var at = System.Array.IndexOf(said, "--fanus-light");
        return at >= 0 && at + 1 < said.Length
            && float.TryParse(said[at + 1], CultureInfo.InvariantCulture, out var held)
            ? Mathf.Clamp(held, 0.0f, 1.0f)
            : -1.0f;
    }

    /// <summary>The brightness right now, as clocked about everyone.</summary>
    /// <remarks>
    /// Over each 9-second span the candle is full for the first 22%, fades out until 55%,
    /// stays dark until 64%, and comes back by 92%. The result is scaled up from
    /// <see cref="Low"/> and a small flicker is added.
    /// </remarks>
    public static float Light
    {
        get
        {
            // A held level from the command line bypasses the clock and the flicker entirely.
            if (Held >= 0.0f)
            {
                return Held;
            }

            // The tick count is wrapped at 360 seconds so the float keeps its precision over long
            // sessions; 360 is a whole number of 9-second cycles, so the wrap causes no jump in
            // the fade.
            var clock = (float)(Time.GetTicksMsec() / 1000.0 % 360.0);
            // The phase within the cycle, from 0 to 1; at 4.5 seconds into a cycle, turn is 0.5,
            // partway through the fade-out.
            var turn = clock / Seconds % 1.0f;
            var lit = turn < 0.22f
                ? 1.0f
                : turn < 0.55f
                    ? 1.0f - Mathf.SmoothStep(0.22f, 0.55f, turn)
                    : turn < 0.64f
                        ? 0.0f
                        : turn < 0.92f ? Mathf.SmoothStep(0.64f, 0.92f, turn) : 1.0f;

            // The wind at the bare flame.
            var sway = 0.06f * Mathf.Sin(clock * 13.1f) + 0.04f * Mathf.Sin(clock * 23.7f + 1.3f);
            // Lifts the 0-to-1 curve onto Low..1, so the darkest phase gives 0.14 and not 0.
            lit = Low + (1.0f - Low) * lit;
            // The flicker is scaled by the light itself, so it is weakest when dim; at most ±10%
            // before the clamp.
            return Mathf.Clamp(lit + sway * lit, 0.0f, 1.0f);
        }
    }

    /// <summary>One darkness about the candle, by how far the point stands from the flame.</summary>
    private static Color Shade(Vector2 point, float light)
    {
        // Distance is measured in an ellipse, taller than wide, normalised so reach 1 lies about
        // 330 points across or 460 down.
        var reach = ((point - Flame) / new Vector2(330.0f, 460.0f)).Length();
        var falloff = Mathf.SmoothStep(0.12f, 0.95f, reach);
        // At full light depth is 0 and the point is untinted; blue falls fastest, then green,
        // giving a warm cast.
        var depth = (1.0f - light) * (0.22f + 0.6f * falloff);
        return new Color(1.0f - depth, 1.0f - depth * 1.08f, 1.0f - depth * 1.14f, 1.0f);
    }

    /// <summary>A grid of points split into two triangles per cell.</summary>
    private sealed class Sheet
    {
        public readonly int Wide;
        public readonly int High;
        public readonly Vector2[] Points;
        public readonly Vector2[] Uvs;
        public readonly Color[] Shades;
        public readonly int[] Corners;

        public Sheet(int wide, int high)
        {
            Wide = wide;
            High = high;
            Points = new Vector2[(wide + 1) * (high + 1)];
            Uvs = new Vector2[Points.Length];
            Shades = new Color[Points.Length];
            Corners = new int[wide * high * 6];
            for (var fold = 0; fold < high; fold++)
            {
                for (var step = 0; step < wide; step++)
                {
                    // Each cell takes six indices, two triangles sharing the diagonal from its
                    // top-right to bottom-left vertex.
                    var at = (fold * wide + step) * 6;
                    // Vertex rows hold wide + 1 points, so the cell's top-left vertex index skips
                    // one extra per row.
                    var row = fold * (wide + 1) + step;
                    Corners[at] = row;
                    Corners[at + 1] = row + 1;
                    Corners[at + 2] = row + wide + 1;
                    Corners[at + 3] = row + 1;
                    Corners[at + 4] = row + wide + 2;
                    Corners[at + 5] = row + wide + 1;
                }
            }
        }
    }
}
