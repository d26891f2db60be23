using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The ornamental card back: a clock it turns by, and the vertex and index
/// layout its drawing is built on.
/// </summary>
public static class Shamseh
{
    /// <summary>The back's name.</summary>
    public const string Back = "limited.shamseh";

    /// <summary>
    /// One full turn takes this many seconds of the engine clock.
    /// </summary>
    private const float Seconds = 40f;
    private const float Inner = 1f;
    private const float Outer = 1.7f;

    private static readonly Vector2 Cut = new Vector2(600f, 840f);
    private static readonly Rect2 Box = new Rect2(38f, 133f, 524f, 572f);
    private static readonly Vector2 Middle = new Vector2(300.06f, 418.95f);
    private static readonly Vector2 Ring = new Vector2(152.34f, 166.07f);

    // The drawing's vertices and their UVs, both sized from the same count
    // so the two cannot disagree.
    private const int Spokes = 48;

    /// <summary>
    /// Each spoke adds an inner and an outer vertex, and the two extra close the strip: 48 spokes
    /// give 98 vertices.
    /// </summary>
    private static readonly Vector2[] Points = new Vector2[Spokes * 2 + 2];
    private static readonly Vector2[] Uvs = new Vector2[Spokes * 2 + 2];
    private static readonly Color[] White = { Colors.White };

    // Index list over the vertex strip: two triangles per step.
    private static readonly int[] Corners = Stitched();

    /// <summary>
    /// How far round the 40-second circuit the pattern has turned, in
    /// radians, measured from the engine clock rather than from when a card
    /// appeared: every card that shows at the same instant stands the same
    /// way up.
    /// </summary>
    public static float Turned => (float)(Time.GetTicksMsec() / 1000.0 % Seconds / Seconds) * Mathf.Tau;

    private static int[] Stitched()
    {
        // Six indices per spoke, two triangles of three: 288 in all.
        var res = new int[Spokes * 6];
        for (int i = 0; i < Spokes; i++)
        {
            // Vertices go in pairs, so step i starts at vertex 2i and its triangles reach up to
            // 2i+3, which the two closing vertices keep in range on the last step.
            int v = i * 2;
            // Both triangles keep the same winding order, v, v+2, v+1 and v+2, v+3, v+1.
            res[i * 6] = v + 0;
            res[i * 6 + 1] = v + 2;
            res[i * 6 + 2] = v + 1;
            res[i * 6 + 3] = v + 2;
            res[i * 6 + 4] = v + 3;
            res[i * 6 + 5] = v + 1;
        }
        return res;
    }
}
