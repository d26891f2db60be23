using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// A square to press for a suit: the suit's jewel on the tiled table, else its
/// pip on a paper plate.
public partial class SuitTile : Button
{
    Suit _suit;

    /// The suit it names.
    public Suit Suit { get => _suit; set { _suit = value; QueueRedraw(); } }

    /// Drawn as the tiled table's jewel where the table wears its tiles.
    public bool OnTiles { get; init; }

    public SuitTile()
    {
        Flat = true;
        FocusMode = FocusModeEnum.None;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        ButtonDown += QueueRedraw;
        ButtonUp += QueueRedraw;
    }

    public override void _Draw()
    {
        var whole = new Rect2(Vector2.Zero, Size);
        // Pressed, it sinks a little; under the pointer, it brightens.
        float sunk = IsPressed() ? Size.Y * 0.03f : 0f;
        var lit = IsHovered() ? Kit.Hover : Colors.White;
        if (OnTiles && Tiles.Jewel(_suit) is { } jewel)
        {
            DrawTextureRect(jewel, new Rect2(whole.Position + new Vector2(0, sunk), whole.Size), false, lit);
            return;
        }
        var plate = new StyleBoxFlat
        {
            BgColor = SuitArt.Paper * lit,
            BorderColor = SuitArt.Gold,
            ShadowColor = new Color(0, 0, 0, 0.3f),
            ShadowSize = sunk > 0 ? 1 : Mathf.Max(2, Mathf.RoundToInt(Size.Y * 0.04f)),
            AntiAliasing = true,
        };
        plate.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(Size.Y * 0.025f)));
        plate.SetCornerRadiusAll(Mathf.RoundToInt(Size.Y * 0.14f));
        DrawStyleBox(plate, new Rect2(whole.Position + new Vector2(0, sunk), whole.Size));
        SuitArt.Draw(this, _suit, Size / 2 + new Vector2(0, sunk), Size.Y * 0.56f, SuitArt.ColourOf(_suit));
    }
}
