/*
 * A choosable card made of two layers: this control draws the shadow, and a gold ring while
 * hovered, behind a child Picture that paints the art, a dark fade, the title and the line. _Ready
 * reads Size to set the pivot, the resting position and the child's size and rounded material, so
 * Size must be set before the card enters the tree. Hovering tweens the card up 12 pixels and
 * redraws the shadow; a left press emits Chosen.
 */
using Quamevel.Cards;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A card to choose — the card's art, a title and the line written under it.
/// It lifts while hovered and signals when it is clicked.
/// </summary>
public partial class DoorCard : Control
{
    public Card Court { get; init; }

    [Signal] public delegate void ChosenEventHandler();

    public string Title { get; init; } = string.Empty;

    public string Line { get; init; } = string.Empty;

    private Picture _picture;

    private bool _lifted;

    /// <summary>
    /// Resting position taken in _Ready; each lift tweens relative to it, so moving the card later
    /// without updating this makes hover return it to the old spot.
    /// </summary>
    private Vector2 _home;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        PivotOffset = Size / 2.0f;
        _home = Position;
        // The picture ignores the mouse so hover and clicks reach this control.
        _picture = new()
        {
            Door = this,
            Size = Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = Look.RoundedMaterial(Size, 12),
        };
        AddChild(_picture);
        MouseEntered += () => Lift(true);
        MouseExited += () => Lift(false);
    }

    /// <summary>Raises or lowers the card and redraws its shadow.</summary>
    private void Lift(bool up)
    {
        // Already in that state: no second tween or redraw is started.
        if (_lifted == up)
        {
            return;
        }

        _lifted = up;
        CreateTween()
            .TweenProperty(this, "position", _home + new Vector2(0, up ? -12 : 0), 0.16)
            .SetTrans(Tween.TransitionType.Cubic)
            .SetEase(Tween.EaseType.Out);
        // The shadow and ring in _Draw depend on _lifted, so they must be redrawn.
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Fires on the press, not the release; other buttons do nothing.
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            EmitSignalChosen();
        }
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        // Transparent fill, so only the shadow shows; lifted makes it darker, wider and lower.
        var shadow = new StyleBoxFlat
        {
            BgColor = new(0, 0, 0, 0),
            ShadowColor = new(0, 0, 0, _lifted ? 0.55f : 0.45f),
            ShadowSize = _lifted ? 22 : 14,
            ShadowOffset = new(0, _lifted ? 14 : 10),
        };
        shadow.SetCornerRadiusAll(12);
        DrawStyleBox(shadow, rect);
        if (_lifted)
        {
            DrawStyleBox(Look.Ring(Look.GoldBright, 3, 14, 2), rect);
        }
    }

    /// <summary>The card's art, with the title and line over a dark fade
    /// at the bottom.</summary>
    private partial class Picture : Control
    {
        public DoorCard Door { get; init; }

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            var texture = CardArt.Face(Door.Court);
            if (texture is not null)
            {
                DrawTextureRect(texture, rect, false);
            }
            else
            {
                // Without art the card is flat lapis.
                DrawRect(rect, Look.Lapis);
            }

            // For a height of 300 the fade runs clear at 168 to inked at 240, then solid to 300;
            // the title sits at 256 and the line at 278.
            var fade = Size.Y * 0.56f;
            var clear = new Color(Look.LacquerSolid, 0);
            var inked = new Color(Look.LacquerSolid, 0.94f);
            DrawPolygon(
                [new(0, fade), new(Size.X, fade), new(Size.X, Size.Y * 0.80f), new(0, Size.Y * 0.80f)],
                [clear, clear, inked, inked]);
            DrawRect(new Rect2(0, Size.Y * 0.80f, Size.X, Size.Y * 0.20f), inked);
            DrawString(Look.Serif, new(16, Size.Y - 44), Door.Title, HorizontalAlignment.Left, Size.X - 32, 25, Look.GoldBright);
            DrawString(Look.Serif, new(16, Size.Y - 22), Door.Line, HorizontalAlignment.Left, Size.X - 32, 14, Look.BoneDim);

            DrawStyleBox(Look.Ring(Look.Paper, 2.5f, 12), rect);
            DrawStyleBox(Look.Ring(new Color("2b2b2b"), 1, 12), rect);
        }
    }
}
