using Godot;

namespace Quamevel.Hokm;

/// <summary>A soft glow that breathes behind a card.</summary>
public partial class Glow : Control
{
    private double _t;

    /// <summary>It breathes, on its own time.</summary>
    public override void _Process(double delta)
    {
        _t += delta;
        QueueRedraw();
    }

    /// <summary>A soft wash behind the card, warmer than anything else on the table.</summary>
    public override void _Draw()
    {
        var c = Size / 2;
        // Brightness swings between 0.5 and 1.0, one cycle about every 2.9 seconds.
        float breath = 0.75f + 0.25f * Mathf.Sin((float)_t * 2.2f);
        // Circles are drawn largest first; with alpha fading toward the rim, the stack is
        // brightest at the centre.
        for (int i = 14; i > 0; i--)
        {
            float d = i / 14f;
            DrawCircle(c, Mathf.Min(Size.X, Size.Y) * 0.5f * d, new Color(1f, 0.82f, 0.35f, 0.12f * breath * (1 - d * 0.6f)), true, -1f, true);
        }
    }
}
