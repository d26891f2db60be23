using System;
using Godot;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
    /// <summary>How a pill looks: its kind, its edge, its height and the room either side of its words.</summary>
    private struct PillLook
    {
        public Kind kind;
        public Color edge;
        public float high;
        public float margin;
    }

    /// <summary>A chosen pill stands out as the main kind, the others plain.</summary>
    private Button Pill(string english, bool chosen, Action press) => Pill(english, chosen ? Kind.Main : Kind.Plain, press);

    /// <summary>
    /// A pill of words that does <paramref name="press"/>: as wide as its words unless a width
    /// is given, taller when big, and with a way-back arrow before the words for a pill that
    /// goes <paramref name="close"/> "back".
    /// </summary>
    private Button Pill(string english, Kind kind, Action press, float wide = 0, bool big = false, string? close = null)
    {
        var look = new PillLook
        {
            kind = kind,
            high = H * (big ? 0.066f : 0.052f),
            edge = kind switch { Kind.Main => Tiles.Gold, Kind.Danger => Kit.Crimson.Darkened(0.25f), _ => Kit.Edge },
        };
        look.margin = look.high * 0.5f;
        int size = Mathf.RoundToInt(look.high * 0.42f);
        string text = Words.T(english);
        if (close == "back") text = (Words.Rtl ? "› " : "‹ ") + text;
        Color fill = kind switch
        {
            Kind.Main => Kit.Navy,
            Kind.Danger => Kit.Crimson,
            Kind.Quiet => Colors.Transparent,
            _ => Kit.CardPaper,
        };
        Color ink = kind switch
        {
            Kind.Main or Kind.Danger => Kit.OnNavy,
            Kind.Quiet => Tiles.InkSoft,
            _ => Kit.PaperInk,
        };
        float across = wide > 0 ? wide : Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, size).X + look.margin * 2;
        var pill = new Button
        {
            Text = text,
            Size = new Vector2(across, look.high),
            CustomMinimumSize = new Vector2(across, look.high),
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        pill.AddThemeFontOverride("font", Look.Bold);
        pill.AddThemeFontSizeOverride("font_size", size);
        foreach (string state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            pill.AddThemeColorOverride(state, ink);
        pill.AddThemeStyleboxOverride("normal", PillStyle(fill, ref look));
        pill.AddThemeStyleboxOverride("hover", PillStyle(kind == Kind.Quiet ? fill : fill.Lightened(0.08f), ref look));
        pill.AddThemeStyleboxOverride("pressed", PillStyle(kind == Kind.Quiet ? fill : fill.Darkened(0.08f), ref look));
        pill.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        pill.Pressed += press;
        return pill;
    }
}
