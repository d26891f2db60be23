/*
 * Draws a four-band star mark in a Godot Control, where each band's colour comes from its own glow
 * value between 0 and 1. _Draw first works out a scale and an origin. It either fits the star's
 * bounding box into a Share of the control or places it by the Lockup constants. It then fills
 * each band's lit segments, outlines them through FillOutlines, and lays the gold seams from
 * SeamChains over all bands last. Points are addressed as a ring fraction and a dial index k,
 * which At turns into screen positions, and SetGlow queues a redraw on every call.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// The house mark: a star of four bands, each drawn from a dim rest colour up
/// to its full ink by its own glow, with gold seams laid over them.
/// </summary>
internal partial class QuamevelMarkCanvas : Control
{
    const int Bands = 4;

    /// <summary>
    /// Tip radius at each of the eight dial points; Radius wraps k into 0..7, so k = 8 reads
    /// Profile[0] and k = -1 reads Profile[7].
    /// </summary>
    static readonly float[] Profile = { 0.45f, 0.80f, 2.60f, 0.75f, 0.40f, 0.45f, 0.60f, 0.50f };

    /// <summary>
    /// Lit segment numbers per band, from 1 to 8; segment k spans dial points k - 1 to k, so
    /// segment 8 closes the ring back at north.
    /// </summary>
    static readonly int[][] Lit =
    {
        new[] { 1, 3, 4, 5, 6, 7, 8 },
        new[] { 1, 2, 3, 4, 5, 6, 7, 8 },
        new[] { 3, 4, 5, 6, 7 },
        new[] { 7, 1, 2, 3, 4, 5 },
    };

    static readonly Color[] Inks = { new("#EFE2D2"), new("#DCE8F0"), new("#F2F6F8"), new("#F6DED8") };
    public static readonly Color Gold = new("#C8912F");
    public static readonly Color Ground = new("#0B1116");

    /// <summary>
    /// Each entry joins point (outer, k1) to point (inner, k2) within its band; the ring values are
    /// fractions of the tip radius at that k, the same scale At uses.
    /// </summary>
    static readonly (int band, float outer, int k1, float inner, int k2)[] SeamEdges =
    {
        (2, 0.75f, 6, 0.75f, 7), (2, 0.75f, 5, 0.75f, 6), (1, 0.50f, 6, 0.50f, 7), (1, 0.50f, 5, 0.50f, 6),
        (2, 0.75f, 7, 0.50f, 7), (2, 0.75f, 4, 0.75f, 5), (0, 0.25f, 6, 0.25f, 7), (0, 0.25f, 5, 0.25f, 6),
        (1, 0.50f, 7, 0.50f, 8), (1, 0.50f, 4, 0.50f, 5), (0, 0.25f, 7, 0.25f, 8), (0, 0.25f, 4, 0.25f, 5),
        (0, 0.25f, 3, 0.25f, 4), (0, 0.25f, 1, 0.00f, 1), (0, 0.25f, 0, 0.25f, 1), (1, 0.50f, 3, 0.50f, 4),
        (1, 0.50f, 0, 0.50f, 1), (2, 0.75f, 3, 0.75f, 4), (0, 0.00f, 2, 0.25f, 2), (0, 0.25f, 2, 0.25f, 3),
        (1, 0.25f, 2, 0.25f, 1), (1, 0.50f, 2, 0.50f, 3), (1, 0.50f, 1, 0.50f, 2), (2, 0.75f, 2, 0.75f, 3),
        (2, 0.50f, 2, 0.75f, 2),
    };

    /// <summary>
    /// Two seam ends join when their ring fractions are approximately equal and their k values are
    /// identical; k is not wrapped here, so 0 and 8 count as different ends.
    /// </summary>
    internal static bool _Meets((float ring, int k) a, (float ring, int k) b) =>
        Mathf.IsEqualApprox(a.ring, b.ring) && a.k == b.k;

    public const float LockupRadius = 0.24f;     // of the box's smaller side
    /// <summary>
    /// Multiplied by the smaller side of the control, not by its height.
    /// </summary>
    public const float LockupCentre = 0.335f;    // fraction down from the top edge

    float[] _glow = new float[Bands];

    /// <summary>The face's share of its canvas; leaves the lockup alone.</summary>
    public float Share { get; set; } = 0.62f;
    public bool Lockup { get; set; }

    /// <summary>Each band's own illumination and no one else's.</summary>
    public void SetGlow(int band, float glow)
    {
        // band must be 0 to 3, one slot per band; glow is clamped so the colour lerp and the seam
        // alphas stay in range.
        _glow[band] = Mathf.Clamp(glow, 0f, 1f);
        QueueRedraw();
    }

    public float Glow(int band) => _glow[band];

    public override void _Ready()
    {
        // Ignore lets pointer input pass through to what lies beneath; redrawing on resize is
        // needed because scale and origin are derived from Size.
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }

    static float Angle(int k) => Mathf.DegToRad(-90f + 45f * k);   // the dial: 0 is north, clockwise
    static float Radius(int k) => Profile[(k % 8 + 8) % 8];

    /// <summary>
    /// Bounding box of the eight tips at full radius, used for centring; with this Profile, x runs
    /// from -0.6 to 2.6 and y from about -0.57 to 0.53.
    /// </summary>
    static Rect2 Unit()
    {
        float x0 = float.MaxValue, x1 = float.MinValue, y0 = float.MaxValue, y1 = float.MinValue;
        for (int k = 0; k < 8; k++)
        {
            float x = Radius(k) * Mathf.Cos(Angle(k)), y = Radius(k) * Mathf.Sin(Angle(k));
            x0 = Mathf.Min(x0, x); x1 = Mathf.Max(x1, x); y0 = Mathf.Min(y0, y); y1 = Mathf.Max(y1, y);
        }
        return new Rect2(x0, y0, x1 - x0, y1 - y0);
    }

    public override void _Draw()
    {
        var bounds = Unit();
        float scale;
        Vector2 origin;
        if (Lockup)
        {
            float box = Mathf.Min(Size.X, Size.Y);
            scale = box * LockupRadius;
            origin = new(Size.X * 0.5f, box * LockupCentre);
        }
        else
        {
            Vector2 share = Size * Share;
            // In a 100 by 100 control with Share 0.62, the box is 3.2 wide and about 1.1 tall, so
            // width limits the fit and scale = 62 / 3.2 ≈ 19.4.
            scale = Mathf.Min(share.X / bounds.Size.X, share.Y / bounds.Size.Y);
            origin = Size * 0.5f;
        }
        // Shifts the drawing so that the bounding box's centre, not the star's centre point, lands
        // on the chosen origin.
        origin -= (bounds.Position + bounds.Size * 0.5f) * scale;
        Vector2 At(float ring, int k) => origin + new Vector2(Mathf.Cos(Angle(k)), Mathf.Sin(Angle(k))) * (Radius(k) * ring * scale);

        // Seam width in pixels, never below 1 so that seams stay visible at small sizes.
        float keep = Mathf.Max(1f, scale * 0.008f);

        // Fields: lit segments of each ring, tinted by that ring's glow.
        for (int band = 0; band < Bands; band++)
        {
            float glow = _glow[band];
            float inner = band * 0.25f, outer = (band + 1) * 0.25f;
            // Multiplying a Color scales its alpha too, so alpha is reset to keep the resting
            // colour opaque; glow 0 gives 14% of the ink and glow 1 the full ink.
            var rest = Inks[band] * 0.14f; rest.A = 1f;
            var colour = rest.Lerp(Inks[band], glow);
            // For band 0 the inner ring is 0, so both inner corners sit on the centre and each
            // quad draws as a triangle.
            foreach (int k in Lit[band])
                DrawColoredPolygon(
                    new[] { At(outer, k - 1), At(outer, k), At(inner, k), At(inner, k - 1) },
                    colour);
            foreach (var run in FillOutlines(band, At))
                DrawPolyline(run, colour, Mathf.Max(1f, scale * 0.0016f), true);
        }

        // Seams: a wide faint halo, then the gold line itself.
        for (int band = 0; band < Bands; band++)
        {
            float glow = _glow[band];
            // This pass runs after every field, so no band's fill covers another band's gold; at
            // glow 0 the halo is transparent and the line shows at alpha 0.34, while at glow 1 it
            // is opaque.
            foreach (var run in SeamChains(band, At))
            {
                DrawPolyline(run, new Color(Gold, 0.22f * glow), keep * 4.5f, true);
                DrawPolyline(run, new Color(Gold, 0.34f + 0.66f * glow), keep, true);
            }
        }
    }

    /// <summary>The outline of a band's lit segments: both rims of a full
    /// ring, otherwise one closed run per stretch of lit segments.</summary>
    static Vector2[][] FillOutlines(int band, System.Func<float, int, Vector2> at)
    {
        float inner = band * 0.25f, outer = (band + 1) * 0.25f;
        var lit = Lit[band];
        bool Lights(int segment) => System.Array.IndexOf(lit, ((segment - 1) % 8 + 8) % 8 + 1) >= 0;

        // A fully lit ring has no ends, so its two rims are returned as closed rings; band 0's
        // inner rim is only the centre point, so it is dropped.
        if (lit.Length == 8)
        {
            var wheel = new[] { outer, inner }.Select(ring =>
            {
                var run = new Vector2[9];
                for (int k = 0; k < 8; k++) run[k] = at(ring, k);
                run[8] = run[0];
                return run;
            }).ToArray();
            return band == 0 ? new[] { wheel[0] } : wheel;
        }
        var results = new List<Vector2[]>();
        // A run starts at each lit segment whose predecessor is unlit; for band 0, lit {1,3..8},
        // only k = 3 starts one, and len counts 3 through 8 and then wraps to 1, giving 7.
        for (int k = 1; k <= 8; k++)
        {
            if (!Lights(k) || Lights(k - 1)) continue;
            int len = 0;
            while (len < 8 && Lights(k + len)) len++;
            var run = new List<Vector2>();
            // Outer points go forward and inner points come back to form a loop; j may exceed 7,
            // which At wraps through Radius and the angle.
            for (int j = k - 1; j <= k - 1 + len; j++) run.Add(at(outer, j));
            for (int j = k - 1 + len; j >= k - 1; j--)
            {
                var point = at(inner, j);
                // Skips inner points within 0.01 of the previous one, which collapses band 0's
                // repeated centre to a single point.
                if (run.Count == 0 || run[^1].DistanceTo(point) > 0.01f) run.Add(point);
            }
            run.Add(run[0]);
            results.Add(run.ToArray());
        }
        return results.ToArray();
    }

    /// <summary>Chains each band's seam edges into runs of joined points.</summary>
    static Vector2[][] SeamChains(int band, System.Func<float, int, Vector2> at)
    {
        // Chains are built greedily: an unused edge starts a chain, which grows at its tail until
        // no unused edge touches it, then at its head. Each step takes the first matching edge in
        // table order, so where three edges meet, the extra ones start their own chains later.
        var edges = new List<((float ring, int k) a, (float ring, int k) b)>();
        foreach (var edge in SeamEdges)
            if (edge.band == band) edges.Add(((edge.outer, edge.k1), (edge.inner, edge.k2)));
        var used = new bool[edges.Count];
        var chains = new List<List<(float ring, int k)>>();
        for (int i = 0; i < edges.Count; i++)
        {
            if (used[i]) continue;
            used[i] = true;
            var chain = new List<(float ring, int k)> { edges[i].a, edges[i].b };
            for (int side = 0; side < 2; side++)
            {
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    var end = side == 0 ? chain[^1] : chain[0];
                    for (int j = 0; j < edges.Count; j++)
                    {
                        if (used[j]) continue;
                        (float ring, int k) other;
                        if (_Meets(edges[j].a, end)) other = edges[j].b;
                        else if (_Meets(edges[j].b, end)) other = edges[j].a;
                        else continue;
                        used[j] = true;
                        if (side == 0) chain.Add(other);
                        else chain.Insert(0, other);
                        grew = true;
                        break;
                    }
                }
            }
            chains.Add(chain);
        }
        // Chains hold (ring, k) pairs throughout and are mapped to screen points through at only
        // here.
        return chains.Select(chain => chain.Select(point => at(point.ring, point.k)).ToArray()).ToArray();
    }
}
