using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The music player's glass: a pale, rounded pane with a fine rim, laid under the player's signs.
/// Over the door or a table, the back-buffer copy beneath it lets what lies behind show through.
/// </summary>
public partial class MusicGlass : Control
{
    public override void _Draw()
    {
        var pane = new StyleBoxFlat
        {
            BgColor = Kit.Paper with { A = 0.72f },
            BorderColor = Kit.PaperInk with { A = 0.2f },
            AntiAliasing = true,
        };
        pane.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(Size.Y * 0.012f)));
        pane.SetCornerRadiusAll(Mathf.RoundToInt(Size.Y * 0.5f));
        DrawStyleBox(pane, new Rect2(Vector2.Zero, Size));
    }
}
