using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The game's account on the plain table: who took the game, the rounds each side won against
/// the rounds it was played to, a line for each thing the game brought, the purse, and the way
/// to play again or go back to the door.
/// </summary>
public partial class Account : Control
{
    [Signal] public delegate void AgainEventHandler();
    [Signal] public delegate void DoorEventHandler();

    private static readonly Color Paper = new("f9e8c4");
    private static readonly Color Ink = new("2a2019");
    private static readonly Color InkSoft = new("6b5a45");
    private static readonly Color Gold = new("d9a93f");
    private static readonly Color Lapis = new("16307a");

    /// <summary>The heading, in English, said through the words.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>The line under the heading, said already.</summary>
    public string Sub { get; set; } = string.Empty;
    public int HandsUs { get; set; }
    public int HandsThem { get; set; }
    /// <summary>The rounds the game is played to: a dot each, on each side.</summary>
    public int ToWin { get; init; }
    /// <summary>What the game brought, a line each, said already.</summary>
    public List<string> Lines { get; } = new();
    /// <summary>The purse, said already; none when it is not known.</summary>
    public string? Coins { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        var size = new Vector2(Size.X * 0.36f, Size.Y * 0.12f);
        float y = Size.Y - size.Y - Size.Y * 0.05f;
        Button again = Plain("again", new Vector2(Size.X * 0.1f, y), size);
        again.Pressed += () => EmitSignal(SignalName.Again);
        Button door = Plain("the door", new Vector2(Size.X * 0.9f - size.X, y), size);
        door.Pressed += () => EmitSignal(SignalName.Door);
    }

    private Button Plain(string english, Vector2 at, Vector2 size)
    {
        var button = new Button { Text = Words.T(english), Position = at, Size = size, FocusMode = FocusModeEnum.None };
        button.AddThemeFontOverride("font", Look.Bold);
        button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(size.Y * 0.42f));
        AddChild(button);
        return button;
    }

    public override void _Draw()
    {
        var whole = new Rect2(Vector2.Zero, Size);
        var box = new StyleBoxFlat { BgColor = Paper, BorderColor = Gold, AntiAliasing = true };
        box.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(Size.Y * 0.008f)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(Size.Y * 0.04f));
        DrawStyleBox(box, whole);

        float pad = Size.X * 0.06f, wide = Size.X - pad * 2f;
        int big = Mathf.RoundToInt(Size.Y * 0.075f), body = Mathf.RoundToInt(Size.Y * 0.045f);
        float y = Size.Y * 0.06f + Look.Bold.GetAscent(big);
        DrawString(Look.Bold, new Vector2(pad, y), Words.T(Title), HorizontalAlignment.Center, wide, big, Lapis);
        y += big * 0.9f;
        DrawString(Look.Serif, new Vector2(pad, y), Sub, HorizontalAlignment.Center, wide, body, InkSoft);

        // The score between the two rows of dots: ours on the left, theirs on the right, a dot
        // filled for each round won.
        y += body * 1.6f;
        DrawString(Look.Bold, new Vector2(pad, y + big * 0.35f), Book.Tricks(HandsUs, HandsThem), HorizontalAlignment.Center, wide, big, Ink);
        float dot = Size.Y * 0.014f, step = dot * 3f;
        for (int i = 0; i < ToWin; i++)
        {
            var us = new Vector2(Size.X / 2f - big * 1.6f - i * step, y);
            var them = new Vector2(Size.X / 2f + big * 1.6f + i * step, y);
            DrawCircle(us, dot, Gold, i < HandsUs);
            DrawCircle(them, dot, Gold, i < HandsThem);
        }

        y += big * 1.2f;
        foreach (string line in Lines)
        {
            DrawString(Look.Serif, new Vector2(pad, y), line, HorizontalAlignment.Center, wide, body, Ink);
            y += body * 1.35f;
        }
        if (Coins is { Length: > 0 } coins)
            DrawString(Look.Bold, new Vector2(pad, y + body * 0.3f), coins, HorizontalAlignment.Center, wide, body, InkSoft);
    }
}
