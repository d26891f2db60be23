using Godot;

namespace Quamevel.Hokm;

/// <summary>The golden rings drawn around the medallion the drum is turning towards.</summary>
public partial class FanusRing : Control
{
    public float[] Dots { get; init; } = [];
    public float Y { get; init; }
    public float Radius { get; init; }
    public FanusDrum Drum { get; init; }

    // each medallion's halo and rim grow brighter as the drum's turn nears it
    public override void _Draw()
    {
        if (Drum == null) return;
        int n = Dots.Length;
        for (int i = 0; i < n; i++)
        {
            // Signed distance on a circle of n medallions from the drum's current position,
            // wrapped into [-n/2, n/2). With n = 4 and Now = 3.6, medallion 0 lies 0.4 away, not
            // 3.6.
            float far = Mathf.PosMod(i - Drum.Now + n / 2f, n) - n / 2f;
            // Brightness falls off linearly and reaches zero one medallion away, so at most two
            // halos show at once.
            float near2 = Mathf.Max(0, 1 - Mathf.Abs(far));
            if (near2 <= 0) continue;
            var at = new Vector2(Dots[i], Y);
            DrawArc(at, Radius * 1.03f, 0f, Mathf.Tau, 64, new Color(1f, 0.81f, 0.35f, 0.3f * near2), Radius * 0.2f, true);
            // The rim never gets thinner than 2 pixels, so small scales still show it.
            DrawArc(at, Radius, 0f, Mathf.Tau, 64, new Color(1f, 0.85f, 0.42f, near2), Mathf.Max(2f, Radius * 0.085f), true);
        }
    }
}
