using System;
using Godot;
using static Quamevel.Hokm.Net.PassLines;

namespace Quamevel.Hokm;

/// The step beside a castle door, and the lantern raised on it: what the player has of one team,
/// right now. Unworn, the step is bare stone; kept, the lantern burns and the cloth drifts gold;
/// sure, the step sits dark and the seal holds the waiting point locked down with its pin.
public partial class StepLantern : Control
{
    public Stands Stands { get; init; }
    public bool Upper { get; init; }

    /// Called on a press, when a person runs this team.
    public Action Take { get; set; }

    public override void _Ready()
    {
        // Without a Take handler the clicks pass through to whatever lies beneath, and the
        // pointing cursor is never set.
        MouseFilter = Take == null ? MouseFilterEnum.Pass : MouseFilterEnum.Stop;
        if (Take != null)
            MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    /// <summary>
    /// Only the waiting state animates, so only it asks for a redraw every frame; the other states
    /// repaint only when something else queues one.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Stands == Stands.Open)
            QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (Take != null
            && @event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            // Accepting first keeps the press from reaching controls behind this one once the seat
            // is taken.
            AcceptEvent();
            Take();
        }
    }

    public override void _Draw()
    {
        // Far and Locked both fall to the "off" image, and they differ only by the tint applied
        // below.
        string mode = Stands switch
        {
            Stands.Taken => "on",
            Stands.Open => "waiting",
            _ => "off",
        };
        Texture2D img = Upper ? DoorPass.UpperPiece(mode) : DoorPass.Piece(mode);
        // With no art for this mode the control draws nothing at all, not even the glow or the
        // pin.
        if (img == null) return;
        Vector2 sz = Size;
        float h = sz.Y;
        // The image is fitted to the height first and narrowed only when it overflows. In a 100×80
        // box with a 200×100 image, w would be 160, so it drops to 100 and h to 50.
        float w = h * img.GetWidth() / img.GetHeight();
        if (w > sz.X) { w = sz.X; h = w * img.GetHeight() / img.GetWidth(); }
        Rect2 box = new((sz.X - w) / 2, 0, w, h);
        if (Stands == Stands.Open)
        {
            // The pulse runs from 0 to 1 at 2.4 radians a second, about one beat every 2.6
            // seconds, so each ring's alpha swings between 0.04 and 0.09.
            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 2.4f);
            // Five stacked translucent circles, at radii from 0.29h to 0.45h, build a glow that is
            // brightest at the middle.
            for (int i = 5; i >= 1; i--)
            {
                Color sun = DoorPass.Amber;
                sun.A = 0.04f + 0.05f * pulse;
                DrawCircle(box.GetCenter(), h * (0.25f + i * 0.04f), sun);
            }
        }
        // A shut team is the painted image drawn faded; the faded step reads as still asleep, not mistaken for lit.
        Color col = Colors.White;
        if (Stands == Stands.Far) col = new Color(0.55f, 0.52f, 0.6f, 0.85f);
        if (Stands == Stands.Locked) col = new Color(0.6f, 0.6f, 0.65f, 0.9f);
        DrawTextureRect(img, box, false, col, false);
        if (Stands == Stands.Locked)
        {
            Texture2D pin = DoorPass.UpperPiece("lock");
            if (pin != null)
            {
                // The pin is 42% of the image's height and starts at 40% down it, so it overlaps
                // the image's middle.
                float k = box.Size.Y * 0.42f;
                float pw = k * pin.GetWidth() / pin.GetHeight();
                // sits on the seal: the pin's base overlaps the castle's wax, so it reads as the seal's closed side
                DrawTextureRect(pin, new Rect2(box.GetCenter().X - pw / 2,
                    box.Position.Y + box.Size.Y * 0.40f, pw, k), false);
            }
        }
    }
}
