using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A rank banner with an optional red ribbon at its foot. Anchored full-rect over its screen,
/// so it just draws itself.
/// </summary>
public partial class Banner : Control
{
    /// <summary>The headline.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>The quiet line under it.</summary>
    public string Line { get; set; } = string.Empty;

    /// <summary>The red ribbon at the foot of the badge. Null for the style without one.</summary>
    public string? Ribbon { get; set; }

    /// <summary>Drawn on the green tiles rather than the paper ground.</summary>
    public bool OnTiles { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; // clicks pass through to what lies beneath
        // Rotation turns about the pivot, so centring it tilts the banner in place rather than
        // swinging it off its top-left corner.
        PivotOffset = Size / 2;
        // The paper style gets a slight one-degree tilt; the tile style stays level.
        RotationDegrees = OnTiles ? 0f : -1f;
    }

    public override void _Draw()
    {
        // In the tile style every position and font size is a fraction of the height, so the
        // banner scales; e.g. at h = 200 the title is 40 px with its baseline at y = 88.
        if (OnTiles)
        {
            Tiles.DrawPanel(this, Size);
            float h = Size.Y;
            DrawString(Look.Serif, new Vector2(0, h * 0.44f), Words.T(Title), HorizontalAlignment.Center,
                Size.X, Mathf.RoundToInt(h * 0.20f), Tiles.Ink);
            DrawString(Look.Serif, new Vector2(0, h * 0.62f), Words.T(Line), HorizontalAlignment.Center,
                Size.X, Mathf.RoundToInt(h * 0.11f), Tiles.InkSoft);
            if (Ribbon != null)
            {
                int rs = Mathf.RoundToInt(h * 0.075f);
                // The ribbon is sized from the text as it will be drawn, capitals included, plus
                // 26 px of padding, so the red box hugs the words.
                float rw = Look.Spaced.GetStringSize(Words.Capitals ? Words.Upper(Words.T(Ribbon)) : Words.T(Ribbon),
                    fontSize: rs).X + 26f;
                var rect = new Rect2(new Vector2((Size.X - rw) / 2f, h * 0.68f), new Vector2(rw, h * 0.13f));
                var box = new StyleBoxFlat { BgColor = Tiles.RankRed };
                box.SetCornerRadiusAll(4);
                DrawStyleBox(box, rect);
                // Passing the box's left edge and width with centre alignment puts the text in the
                // middle of the box; 0.7 of its height sits the baseline low enough to look
                // centred.
                Look.DrawCaps(this, Ribbon, new Vector2(rect.Position.X, rect.Position.Y + rect.Size.Y * 0.7f),
                    rs, Tiles.Cream, HorizontalAlignment.Center, rect.Size.X);
            }
            return;
        }
        // The paper style uses fixed pixel positions, so it expects a banner tall enough for the
        // ribbon's foot at y = 126.
        DrawStyleBox(Look.PaperBox(4, 10), new Rect2(Vector2.Zero, Size));
        DrawString(
            Look.Serif,
            new Vector2(0, 50), Words.T(Title), HorizontalAlignment.Center, Size.X,
            36, Look.Ink
        );
        DrawString(
            Look.Serif,
            new Vector2(0, 80), Words.T(Line), HorizontalAlignment.Center, Size.X,
            19, Look.InkSoft
        );
        if (Ribbon == null)
        {
            return;
        }
        // The arguments here are the default alignment, no width limit (-1) and a 13 px font, the
        // size used to draw the caps below.
        float w = Look.Spaced.GetStringSize(Words.Capitals ? Words.Upper(Words.T(Ribbon)) : Words.T(Ribbon), default, -1, 13).X + 26;
        var r = new Rect2(new Vector2((Size.X - w) / 2f, 100), new Vector2(w, 26));
        var b = new StyleBoxFlat { BgColor = Look.Crimson };
        b.SetCornerRadiusAll(4);
        DrawStyleBox(b, r);
        Look.DrawCaps(this, Ribbon, new Vector2(r.Position.X, r.Position.Y + 18), 13, Look.Paper, HorizontalAlignment.Center, r.Size.X);
    }
}
