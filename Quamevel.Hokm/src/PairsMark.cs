using System;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>The pairs mat, with the streak's pips laid around it.</summary>
public partial class PairsMark : Control
{
    private readonly Func<PairsBoard?> _board;
    private readonly Func<int> _version;
    private readonly bool _signedIn;

    /// <summary>The mark with no board and no one signed in.</summary>
    public PairsMark() : this(() => null, () => 0, false) { }

    /// <summary>
    /// Both delegates are read on every frame or draw, so they must stay cheap and must never be
    /// null.
    /// </summary>
    public PairsMark(Func<PairsBoard?> board, Func<int> version, bool signedIn)
    {
        _board = board;
        _version = version;
        _signedIn = signedIn;
    }

    /// <summary>
    /// -1 differs from any version a non-negative counter yields, so the first frame always
    /// redraws.
    /// </summary>
    private int _drawn = -1;

    public override void _Process(double delta)
    {
        // Redraws only when the version changes; a board change that leaves the version alone is
        // not repainted.
        if (_version() == _drawn) return;
        _drawn = _version();
        QueueRedraw();
    }

    public override void _Draw()
    {
        var board = _board();
        var live = board is { Standing: "ready" or "playing" };
        // Dimmed whenever anyone is signed out, there is no board, or the standing is neither
        // "ready" nor "playing".
        var locked = !_signedIn || board is null || !live;
        var centre = Size / 2f;
        var ink = (locked ? new Color(1f, 1f, 1f, 0.45f) : Colors.White) * Night.Painted;

        // The mat itself, when its drawing is there.
        var mat = Tiles.Way("pairs");
        if (mat is not null)
        {
            var matWidth = Size.X * 0.62f;
            // Height follows the texture's aspect ratio; a texture 200 wide and 100 high on a
            // 100-wide mark gives a mat 62 by 31.
            var matHeight = matWidth * mat.GetHeight() / mat.GetWidth();
            DrawTextureRect(mat, new Rect2(centre - new Vector2(matWidth, matHeight) / 2, new Vector2(matWidth, matHeight)), false, ink);
        }
        else
        {
            // No drawing: two overlapping hand-built blocks instead.
            var crescent = new Vector2(Size.X * 0.26f, Size.X * 0.36f);
            DrawRect(new Rect2(centre - new Vector2(crescent.X * 0.9f, crescent.Y * 0.55f), crescent), Kit.OnNavy * ink);
            DrawRect(new Rect2(centre - new Vector2(crescent.X * 0.1f, crescent.Y * 0.45f), crescent), Kit.OnNavy * ink);
        }

        // Without a board or a signed-in player only the mat is drawn, with no pips and no live
        // dot.
        if (board is not { } pairs || !_signedIn) return;
        var diameter = Size.Y * 0.5f;

        // The pips: five in an arc over the mat, one filled for each
        // step of the streak.
        if (pairs.Standing != "locked")
        {
            var pip = Size.X * 0.075f;
            for (var rank = 0; rank < 5; rank++)
            {
                // Spreads the pips 24 degrees apart, centred on straight up: -48, -24, 0, 24 and
                // 48 degrees from vertical.
                var angle = -Mathf.Pi / 2 + (rank - 2) * Mathf.DegToRad(24);
                var at = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (Size.X * 0.5f);
                // A streak of 0 fills none and any streak of 5 or more fills all five.
                var filled = rank < pairs.Streak;

                DrawCircle(at, pip, Kit.OnNavy, antialiased: true);
                // The inner circle leaves a ring at least 1.5 pixels wide, so small pips keep a
                // visible border.
                DrawCircle(at, pip - Mathf.Max(1.5f, pip * 0.28f), filled ? Look.GoldBright : new Color(0.16f, 0.2f, 0.36f, 1f), antialiased: true);
            }
        }

        // Live: a lit gold dot in the bottom corner.
        if (live)
        {
            var sun = new Vector2(Size.X - diameter * 0.45f, Size.Y - diameter * 0.35f);
            DrawCircle(sun, diameter * 0.28f, Kit.OnNavy, antialiased: true);
            DrawCircle(sun, diameter * 0.28f - Mathf.Max(1.5f, diameter * 0.07f), Look.GoldBright, antialiased: true);
        }
    }
}
