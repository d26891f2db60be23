/*
 * Draws the running score for two sides, "us" and "them", as rounds won and tricks taken, in one
 * of two looks. The paper look draws a tilted paper box with a row of ToWin dots per side, filled
 * for each round won, beside a trick count. The tiled look draws onto a plate texture in three
 * columns: names, round counts and trick chips coloured by side. Both looks fit text by stepping
 * the font size down until it fits its room, and CellX mirrors the column order for right-to-left
 * text.
 */
namespace Quamevel.Hokm;

using Godot;

/// <summary>The running score at the board: four counters.</summary>
public partial class ScoreSheet : Control
{
    const float Rule = 0.523f;

    public int HandsUs { get; set; }
    public int HandsThem { get; set; }
    public int TricksUs { get; set; }
    public int TricksThem { get; set; }
    /// <summary>How many rounds make a match.</summary>
    public int ToWin { get; set; } = 7;
    public bool? WeAreRed { get; set; }

    /// <summary>True on the tiled look: the score is written onto one of its plates.</summary>
    public bool OnTiles { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SelfModulate = Night.Painted;
        // The pivot is set from the size at ready time so the tilt turns the sheet about its
        // middle.
        PivotOffset = Size / 2;
        // Rotation is picked only once here, so OnTiles must be set before the node enters the
        // tree for the tilt to match the look.
        RotationDegrees = OnTiles ? 0 : -1.2f;
    }

    public override void _Draw()
    {
        // The tiled look needs one of the two plates to exist; without either, the paper look is
        // drawn even when OnTiles is true.
        if (OnTiles && (Tiles.Plate("score-board") ?? Tiles.Plate("hokm-plate")) is not null) { DrawBoard(); return; }
        DrawStyleBox(Look.PaperBox(3, 6), new Rect2(Vector2.Zero, Size));
        var dots = 70f;
        var tricks = Size.X - 34;
        Look.DrawCaps(this, "rounds", new Vector2(dots, 19), 10, Look.InkFaint, HorizontalAlignment.Left);
        Look.DrawCaps(this, "tricks", new Vector2(tricks - 22, 19), 10, Look.InkFaint, HorizontalAlignment.Center, 44);
        Block("us", 44, HandsUs, TricksUs);
        Block("them", 66, HandsThem, TricksThem);

        void Block(string who, float y, int hands, int taken)
        {
            DrawString(Look.Serif, new Vector2(14, y + 1), Words.T(who),
                fontSize: 17, modulate: Look.Ink);
            // Only ToWin dots are drawn, so a hands count above ToWin shows as a full row. With
            // ToWin 7 and hands 3 there are three filled dots and four rings, the first centred at
            // x 76 and each next 15 further right.
            for (int i = 0; i < ToWin; i++)
            {
                var c = new Vector2(dots + 6 + i * 15, y - 5);
                if (i < hands) DrawCircle(c, 5, Look.Gold, antialiased: true);
                else DrawArc(c, 5, 0, Mathf.Tau, 24, Look.Gold, 1.4f, true);
            }
            DrawString(Look.Bold, new Vector2(tricks - 22, y + 3), Words.N(taken),
                HorizontalAlignment.Center, 44, 22, Look.Ink);
        }
    }

    /// <summary>The score written across the board plate: three columns,
    /// the captions along the top, the counts in two rows, the trick
    /// chips in each side's colour.</summary>
    void DrawBoard()
    {
        float w = Size.X, h = Size.Y;
        Texture2D plateTexture = null;
        if (Tiles.Plate("score-board") is Texture2D sheet)
            DrawTextureRect(sheet, new Rect2(Vector2.Zero, Size), false);
        else if (Tiles.Plate("hokm-plate") is Texture2D plate)
        {
            // The fallback plate uses only the right half of its texture. It is drawn onto the
            // right half of the board, then drawn again under a transform that flips x about the
            // right edge to fill the left half.
            var half = new Rect2(plate.GetWidth() / 2f, 0, plate.GetWidth() / 2f, plate.GetHeight());
            var face = new Rect2(w / 2f, 0, w / 2f, h);
            DrawTextureRectRegion(plate, face, half, modulate: Colors.White);
            DrawSetTransform(new Vector2(w, 0), 0, new Vector2(-1, 1));
            DrawTextureRectRegion(plate, face, half, modulate: Colors.White);
            // The transform is reset so the captions and counts drawn after this are not mirrored.
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            plateTexture = plate;
        }
        float room = w * 0.68f / 3;
        float numCy = h * Rule;
        // Row centres for the two sides, near 30% and 72% of the height.
        var numY = new[] { h * (0.305f + 0.303f) / 2, h * (0.724f + 0.724f) / 2 };
        var size = h * 0.36f;
        int cap = Mathf.RoundToInt(h * 0.105f);

        // The caption names the round count only when it differs from 7.
        string rounds = ToWin == 7 ? Words.T("ROUNDS") : Words.T("ROUNDS TO {0}", ToWin);
        foreach (var (text, col) in new[] { (rounds, 1), (Words.T("TRICKS"), 2) })
        {
            int cs = cap;
            while (cs > 8 && Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, cs).X > room * 0.8f) cs--;
            float rw = Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, cs).X + h * 0.1f;
            var band = new Rect2(CellX(col) - rw / 2, numCy - h * 0.07f, rw, h * 0.14f);
            // The band under each caption is a patch cut from the fallback plate, so it is drawn
            // only in that case and never on the score-board plate.
            if (plateTexture is not null) DrawTextureRectRegion(plateTexture, band,
                new Rect2(plateTexture.GetWidth() * 0.6f, plateTexture.GetHeight() * 0.2f, plateTexture.GetWidth() * 0.12f, plateTexture.GetHeight() * 0.14f),
                modulate: Colors.White);
            Centred(Look.Bold, text, new Vector2(CellX(col), numCy), room * 0.8f, cs, Tiles.DayInkSoft);
        }
        var side = new[] { (Words.T("us"), HandsUs, TricksUs, Tiles.SideColour(WeAreRed)),
                           (Words.T("them"), HandsThem, TricksThem,
                            Tiles.SideColour(WeAreRed is null ? null : !WeAreRed)) };
        for (int s = 0; s < 2; s++)
        {
            var (word, hands, taken, col) = side[s]; var y = numY[s];
            Centred(Look.Bold, word, new Vector2(CellX(0), y), room * 0.92f, Mathf.RoundToInt(size * 0.62f), Tiles.DayInk);
            Centred(Look.Bold, Words.N(hands), new Vector2(CellX(1), y), room * 0.8f, Mathf.RoundToInt(size * 0.8f), Tiles.DayInk);
            var h2 = new Rect2(CellX(2) - room * 0.3f, y - size * 0.39f, room * 0.6f, size * 0.78f);
            var chip = new StyleBoxFlat { BgColor = col, BorderColor = Tiles.Gold, AntiAliasing = true };
            chip.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.014f)));
            chip.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.16f));
            DrawStyleBox(chip, h2);
            Centred(Look.Bold, Words.N(taken), h2.GetCenter(), h2.Size.X * 0.8f, Mathf.RoundToInt(size * 0.7f), Tiles.Cream);
        }
    }

    /// <summary>One centred line drawn in its own font at its own size,
    /// stepped down to the room it's given.</summary>
    void Centred(Font font, string text, Vector2 centre, float room, int size, Color colour)
    {
        // The loop only lowers size, with a floor of 8, so very long text can still overflow its
        // room.
        for (; size > 8 && font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X > room; size--) { }
        var m = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        // The baseline sits 0.34 of the font size below the centre point so the glyphs fall
        // roughly around centre.Y.
        DrawString(font, new Vector2(centre.X - m.X / 2, centre.Y + size * 0.34f), text,
            fontSize: size, modulate: colour);
    }

    /// <summary>
    /// Columns share 68% of the width, starting at 16%. For a width of 300, column 1 centres at 300
    /// × (0.16 + 0.68 × 1.5 / 3) = 150; right-to-left swaps columns 0 and 2.
    /// </summary>
    float CellX(int column)
        => Size.X * (0.16f + 0.68f * ((Words.Rtl ? 2 - column : column) + 0.5f) / 3);
}
