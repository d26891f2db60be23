/*
 * Draws a button for one stake size. _Ready reads the init-only flags once to build its style
 * boxes: a thicker gold border and a glow when Chosen, a bright border on hover and press, no
 * focus outline, and dimming when Poor. _Draw writes the price with a caption below it.
 */
using Godot;

namespace Quamevel.Hokm;

/// <summary>One size of stake, drawn like another tile.</summary>
public partial class PriceTile : Button
{
    public int Price { get; init; }
    public bool Poor { get; init; }
    public bool Chosen { get; init; }

    public override void _Ready()
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(Look.Paper, 0.05f),
            BorderColor = Chosen ? Look.GoldBright : new Color(Look.Gold, 0.45f),
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(Chosen ? 2 : 1);
        box.SetCornerRadiusAll(10);
        if (Chosen)
        {
            box.ShadowColor = new Color(Look.GoldBright, 0.3f);
            box.ShadowSize = 12;
        }
        // The copy keeps the width and shadow chosen above, and changing its border leaves the
        // normal box as it was.
        var lit = (StyleBoxFlat)box.Duplicate();
        lit.BorderColor = Look.GoldBright;
        AddThemeStyleboxOverride("normal", box);
        AddThemeStyleboxOverride("hover", lit);
        AddThemeStyleboxOverride("pressed", lit);
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        if (Poor) Modulate = new Color(1, 1, 1, 0.42f);
    }

    public override void _Draw()
    {
        DrawString(Look.Serif, new Vector2(0, Size.Y / 2 + 2), Price.ToString(), HorizontalAlignment.Center, Size.X, 26, Look.GoldBright);
        // The caption sits 20 pixels below the price's baseline.
        Look.DrawCaps(this, Poor ? "not enough" : "coins", new Vector2(0, Size.Y / 2 + 22), 10, Look.BoneDim, HorizontalAlignment.Center, Size.X);
    }
}
