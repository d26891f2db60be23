using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

// GiftLooks is the vocabulary a sent-good wears wherever it's seen: the colour a
// breath washes in. One quiet loop every surface shares, so the candle in your
// hand, the lantern your offer stands in, your own table and the board all pulse
// at the same beat.

namespace Quamevel.Hokm;

public static class GiftLooks
{
    /// <summary>
    /// Seconds per full pulse of the halo.
    /// </summary>
    public const float Breath = 2.6f;

    public static readonly Godot.Color SealGold = new("e2b64a");

    /// <summary>The colour it washes in by how it stands — dimmed when taken, dark
    /// while pending or hidden, and none otherwise.</summary>
    private static ShaderMaterial? _taken, _dark;
    /// <summary>
    /// Each material is built once and shared by every surface in the same state; null leaves the
    /// item drawn as it is.
    /// </summary>
    public static Material? For(PassLines.Stands stands) => stands switch
    {
        PassLines.Stands.Taken => _taken ??= Tone(saturation: .35f, brightness: .7f),
        PassLines.Stands.Far or PassLines.Stands.Locked => _dark ??= Tone(saturation: 0f, brightness: .15f, tint: new Vector3(1.15f, .95f, 1.35f)),
        _ => null
    };

    // A shader, not self_modulate.
    private static readonly Shader Toned = new()
    {
        Code = """
        shader_type canvas_item;
        uniform float saturation = 1.0;
        uniform float brightness = 1.0;
        uniform vec3 tint = vec3(1.0);
        void fragment() {
            vec4 c = texture(TEXTURE, UV) * COLOR;
            float grey = dot(c.rgb, vec3(0.299, 0.587, 0.114));
            c.rgb = mix(vec3(grey), c.rgb, saturation) * brightness * tint;
            COLOR = c;
        }
        """
    };

    private static ShaderMaterial Tone(float saturation, float brightness, Vector3? tint = null)
    {
        var m = new ShaderMaterial { Shader = Toned };
        m.SetShaderParameter("saturation", saturation);
        m.SetShaderParameter("brightness", brightness);
        m.SetShaderParameter("tint", tint ?? Vector3.One);
        return m;
    }

    /// <summary>The boxes a gift is drawn into — the taker's pick-up row, their
    /// panel's hold row and the opponent's chip row all pack the same way.</summary>
    public static IEnumerable<Rect2> Boxes(Rect2 box, int count)
    {
        // Zero gifts yields no boxes and avoids dividing by zero.
        if (count == 0) yield break;
        float gap = box.Size.Y * .08f;
        // Same packing as GiftArt.Draw, so halos and seals land on the drawn gifts.
        float h = Mathf.Min(box.Size.Y, (box.Size.X - gap * (count - 1)) / count);
        float x0 = box.Position.X + (box.Size.X - (h * count + gap * (count - 1))) / 2;
        for (int i = 0; i < count; i++)
            yield return new Rect2(x0 + i * (h + gap), box.Position.Y + (box.Size.Y - h) / 2, h, h);
    }

    /// <summary>A gift the opener is holding wears a seal at the corner of its last box.</summary>
    public static void DrawSeal(CanvasItem on, Rect2 box, int count)
    {
        var last = Boxes(box, count).LastOrDefault();
        // With no boxes, LastOrDefault gives a zero-size rect, so no seal is drawn.
        if (last.Size.X <= 0) return;
        // The seal's radius never drops below 7 pixels, so it stays readable on small chips.
        float r = Mathf.Max(7f, last.Size.X * .17f);
        var corner = new Vector2(last.End.X - r * .55f, last.Position.Y + r * .55f);
        // a shadow a step wider, so the seal reads as lying on the card
        on.DrawCircle(corner, r * 1.08f, new Color(0, 0, 0, .35f), true, -1f, true);
        on.DrawCircle(corner, r, SealGold, true, -1f, true);
        on.DrawArc(corner, r * .82f, 0, Mathf.Tau, 32, new Color("8a6418"), Mathf.Max(1f, r * .08f), true);
        // a tick in the seal's ink, so it reads as marked rather than worn
        var ink = new Color("2a1a08");
        float w = Mathf.Max(2f, r * .2f);
        on.DrawPolyline([corner + new Vector2(-r * .42f, r * .02f), corner + new Vector2(-r * .1f, r * .34f), corner + new Vector2(r * .46f, -r * .32f)], ink, w, true);
    }

    /// <summary>The button the side that can take a gift wears.</summary>
    public static TakePill Pill(Vector2 size, int fontSize, System.Action take) =>
        new() { Size = size, FontSize = fontSize, Take = take };

    /// <summary>The breath of unanswered request: a soft amber at each box, pulsing
    /// between two strengths on `Breath`'s beat — drawn on a plain canvas item (the
    /// table's, a panel's own) so the whole game beats as one.</summary>
    public static void DrawHalo(CanvasItem on, Rect2 box, int count)
    {
        // k runs from 0 to 1 and back once every Breath seconds; taken from the clock, so every
        // surface shows the same phase.
        float k = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * Mathf.Tau / Breath);
        foreach (var cell in Boxes(box, count))
        {
            // stacked rings — a stand-in for a glow, without a texture
            for (int i = 5; i >= 1; i--)
            {
                // Each ring's alpha goes from 0.035 to 0.085 with k; overlapping rings add up to a
                // brighter centre.
                var a = DoorPass.Amber; a.A = 0.035f + 0.05f * k;
                // Ring radii run from 0.48 to 0.72 of the cell's width, widest drawn first.
                on.DrawCircle(cell.GetCenter(), cell.Size.X * (0.42f + i * 0.06f), a, true, -1f, true);
            }
        }
    }
}

/// <summary>A drawn item that redraws every frame, so what it draws can breathe.</summary>
public partial class Breathing : Drawn
{
    /// <summary>
    /// Redraws every frame so halos driven by the clock keep moving.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();
}

/// <summary>The button that takes a gift on a left press.</summary>
public partial class TakePill : Control
{
    public int FontSize { get; init; }
    public System.Action? Take { get; init; }
    private bool _over;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        MouseEntered += () => { _over = true; QueueRedraw(); };
        MouseExited += () => { _over = false; QueueRedraw(); };
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left press takes the gift; every other event passes on.
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        AcceptEvent();
        Take?.Invoke();
    }
}
