using Godot;

namespace Quamevel.Hokm;

/// <summary>A soft radial glow, blended additively so that what lies under it lights up.</summary>
public partial class FanusPool : Control
{
    public Color Tint { get; set; } = Godot.Colors.White;
    /// <summary>
    /// One shared texture for every pool. It is fully bright at the centre and fades to transparent
    /// at the rim, stretched to each pool's size.
    /// </summary>
    private static readonly GradientTexture2D Light = new()
    {
        Width = 256, Height = 64,
        Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient { Colors = [new Color(1f, 1f, 1f, 0.6f), new Color(1f, 1f, 1f, 0f)], Offsets = [0f, 1f] },
    };
    /// <summary>
    /// Additive blending only brightens what lies beneath, so the transparent edge of the gradient
    /// adds nothing.
    /// </summary>
    public override void _Ready() => Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add };
    // the glow stretched over the whole pool, tinted
    public override void _Draw() => DrawTextureRect(Light, new Rect2(Vector2.Zero, Size), false, Tint);
}
