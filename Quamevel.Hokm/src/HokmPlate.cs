using System.Collections.Generic;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The player's board in the hokm: the trump color when one is called, the attempt being
/// called, who is choosing, and the rounds and points of everyone.
/// </summary>
public partial class HokmPlate : Control
{
    public string Hakem { get; set; } = "";
    public Call Round { get; set; } = Core.Call.Hokm;
    /// <summary>Pasur is played, and this board is carrying it rather than hokm.</summary>
    public bool Pasur { get; set; }
    public bool OnTiles { get; set; }

    private float _light;

    /// <summary>Pulses the board and lets a glow rise and settle.</summary>
    public void Shine()
    {
        // The pivot is set to the middle so the pulse grows from the centre, not from the top-left
        // corner. It is set on every call because the size may have changed.
        PivotOffset = Size / 2f;
        var grow = CreateTween();
        grow.TweenProperty(this, "scale", new Vector2(1.14f, 1.14f), 0.2).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        grow.TweenProperty(this, "scale", Vector2.One, 0.35).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
        // A second tween runs alongside the scale tween. The glow climbs to full in 0.2 s, then
        // settles to 0.35 over 1.4 s, so a named round stays faintly lit.
        var glow = CreateTween();
        glow.TweenMethod(Callable.From<float>(v => { _light = v; QueueRedraw(); }), 0f, 1f, 0.2);
        glow.TweenMethod(Callable.From<float>(v => { _light = v; QueueRedraw(); }), 1f, 0.35f, 1.4).SetTrans(Tween.TransitionType.Sine);
    }

    /// <summary>A glow around the board, or around its bar when it sits on a line plate, once a
    /// round has been named; it fades with the light.</summary>
    private void DrawLight()
    {
        // While nothing is named, the light is forced to zero. This way a glow left over from an
        // earlier round never shows on an unnamed board.
        if (!Named)
            _light = 0f;
        if (_light <= 0.01f)
            return;
        var round = new Rect2(Vector2.Zero, Size).Grow(-Size.Y * 0.06f);
        float thickness = Size.Y, radius = Size.Y * 0.12f;
        if (OwnBar is {} own)
        {
            Rect2 bar = own;
            thickness = bar.Size.Y;
            round = bar.Grow(-thickness * 0.1f);
            radius = round.Size.Y / 2f;
        }
        // The shadow widens with the light. With a 50-pixel bar at full light, it is 50 × (0.12 +
        // 0.2) = 16 pixels, and it falls to 6 when the light is gone.
        var glow = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0), ShadowColor = new Color(1f, 0.82f, 0.35f, 0.85f * _light), ShadowSize = Mathf.RoundToInt(thickness * (0.12f + WellRound * _light)), AntiAliasing = true };
        glow.SetCornerRadiusAll(Mathf.RoundToInt(radius));
        DrawStyleBox(glow, round);
    }

    private const float WellRound = 0.2f;

    private static Texture2D _wellsCutFrom;

    /// <summary>
    /// The line piece of the table in play and its plate, when the board sits on tiles with a
    /// score and the table has a line of its own.
    /// </summary>
    private (Texture2D, LinePlates.Plate)? Own
        => OnTiles && Score != null && Tiles.Plate("board-line") is {} texture
                && LinePlates.Of(Tables.OnTheTable) is {} plate
                && Tiles.RingPiece(Tables.OnTheTable, "line") is {} own ? (own, plate) : null;

    /// <summary>Where the bar of the own line plate sits, in this board's own space.</summary>
    private Rect2? OwnBar
    {
        get
        {
            if (Own is not var (line, plate))
                return null;
            // The line texture is scaled to the board's width, and plate coordinates are fractions
            // of the texture. Example: a 1000×200 texture on a 500-wide board is drawn 100 high.
            // With Setting.Y at 0.5, top is Size.Y/2 − 50, which puts the setting on the board's
            // vertical middle.
            float scale = Size.X * line.GetHeight() / line.GetWidth();
            float top = Size.Y / 2f - plate.Setting.Y * scale;
            return new Rect2(0, top + plate.BarTop * scale, Size.X, (plate.BarFoot - plate.BarTop) * scale);
        }
    }

    public override void _Ready()
    {
        // Clicks pass through the board.
        MouseFilter = MouseFilterEnum.Ignore;
        // The board is drawn under this tint, so every plate and piece takes it too.
        SelfModulate = Night.Painted;
    }

    public override void _Draw()
    {
        DrawLight();
        // The table's own line plate if there is one, else the plain plates, else drawn by hand.
        if (Score is {} scored && Own is var (line, plate))
            DrawOnOwnLine(line, plate, scored);
        else if (OnTiles && Score is {} scored2 && Tiles.Plate("board-line") is {} bare)
            DrawOnLine(bare, scored2);
        else if (OnTiles && Score is {} scored3 && Tiles.Plate("board-plate") is {} board)
            DrawOnBoard(board, scored3);
        else if (OnTiles && Tiles.Plate("hokm-plate") is {} hokmPlate)
            DrawOnPlate(hokmPlate);
        else if (OnTiles && Tiles.Piece("hokm-tile") is {} piece)
            DrawOnTile(piece);
        else
        {
            DrawStyleBox(Look.Plate(), new Rect2(Vector2.Zero, Size));
            var door = new Rect2(14, (Size.Y - 50) / 2f, 50, 50);
            var box = Look.PaperBox();
            DrawStyleBox(box, door);
            DrawStyleBox(Look.Ring(Look.Gold, 1f, box.CornerRadiusTopLeft), door);
            float sign = door.End.X + 12;
            Look.DrawCaps(this, "hokm", new Vector2(sign, 26), 10, Look.BoneDim, HorizontalAlignment.Left);
            if (Trump is {} suit)
            {
                SuitArt.Draw(this, suit, door.GetCenter(), 32, SuitArt.ColourOf(suit));
                DrawString(Look.Serif, new Vector2(sign, 48), Words.Suit(suit), HorizontalAlignment.Left, -1, 22, Look.Bone);
                DrawString(Look.Serif, new Vector2(sign, 66), Words.T("hakem {0}", Hakem), HorizontalAlignment.Left, -1, 14, Look.BoneDim);
            }
            else
            {
                DrawSign(new Vector2(door.Position.X, door.Position.Y + 37), door.Size.X, 30, Look.InkFaint);
                // A round called without a hokm is named by its call.
                DrawString(Look.Serif, new Vector2(sign, 48), Named ? NameOf(Round) : Words.T("not yet"), HorizontalAlignment.Left, -1, 22, Look.Bone);
                // An empty holder leaves this line blank.
                string choosing = Hakem.Length == 0 ? "" : Named ? Words.T("hakem {0}", Hakem) : Hakem == "you" ? Words.T("you are choosing") : Words.T("{0} is choosing", Hakem);
                DrawString(Look.Serif, new Vector2(sign, 66), choosing, HorizontalAlignment.Left, -1, 14, Look.BoneDim);
            }
        }
    }

    private void DrawOnPlate(Texture2D plate)
    {
        DrawTextureRect(plate, new Rect2(Vector2.Zero, Size), false);
        float w = Size.X, h = Size.Y;
        // The sign of trump, on the left where it belongs.
        var at = new Vector2(w * 0.185f, h * 0.476f);
        float signX = w * 0.6f, textX = w * 0.655f;
        if (Trump is {} suit)
        {
            if (Tiles.Jewel(suit) is {} jewel)
            {
                float reach = w * 0.165f;
                DrawTextureRect(jewel, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
            }
            else
                SuitArt.Draw(this, suit, at, w * 0.15f, SuitArt.ColourOf(suit));
        }
        else if (RoundJewel is {} round)
        {
            float reach = w * 0.165f;
            DrawTextureRect(round, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
        }
        else
        {
            int reachSign = Mathf.RoundToInt(h * 0.5f);
            DrawSign(new Vector2(at.X - w * 0.1f, at.Y + reachSign * 0.34f), w * WellRound, reachSign, Tiles.DayInkSoft);
        }
        // Once there is a score, the plate shows it.
        if (Score is {} scored)
        {
            DrawTheScore(plate, scored);
            return;
        }
        // Until a round is named, the line says who is choosing. When the holder is empty it says
        // not yet, and the value "you" gets its own wording.
        string attempt = !Named
            ? (Hakem.Length == 0 ? Words.T("not yet") : Hakem == "you" ? Words.T("you are choosing") : Words.T("{0} is choosing", Hakem))
            : Words.T("hakem {0}", Hakem);
        // The title and the line below it, each centred in the space beside the sign.
        Centred(Look.Title(Mathf.RoundToInt(h * 0.27f)), Words.T("HOKM"), new Vector2(textX, h * 0.30f), signX, Mathf.RoundToInt(h * 0.27f), Tiles.DayInk);
        Centred(Look.Serif, attempt, new Vector2(textX, h * 0.72f), w * 0.46f, Mathf.RoundToInt(h * WellRound), Tiles.DayInk);
    }

    /// <summary>The score, and who it belongs to and whose colour each point wears.</summary>
    public (int, int, int, int)? Score { get; set; }
    public bool? WeAreRed { get; set; }

    /// <summary>What the plate shows with a score: the names, rounds and tricks of both sides
    /// in three columns, the tricks each on a chip of their side's colour.</summary>
    private void DrawTheScore(Texture2D plate, (int, int, int, int) score)
    {
        float w = Size.X, h = Size.Y;
        float column = w * 0.585f / 3;
        float[] row = { h * 0.608f / 2, h * 1.448f / 2 };
        float well = h * 0.36f;
        int headingSize = Mathf.RoundToInt(h * 0.105f);
        // ROUNDS and TRICKS are headings, and each sits on a patch cut out of the same plate,
        // so the letters read as part of the plate rather than laid over it.
        foreach (var (title, groove) in new[] { (Words.T("ROUNDS"), 1), (Words.T("TRICKS"), 2) })
        {
            int size = headingSize;
            while (size > 8 && Look.Bold.GetStringSize(title, HorizontalAlignment.Left, -1, size).X > column * 0.86f) size--;
            float width = Look.Bold.GetStringSize(title, HorizontalAlignment.Left, -1, size).X + h * 0.08f;
            var ink = new Rect2(Index(groove) - width / 2, h * 0.523f - h * 0.07f, width, h * 0.14f);
            // The patch behind each heading is a fixed region of the same plate texture, scaled
            // into the heading's rectangle.
            DrawTextureRectRegion(plate, ink, new Rect2(plate.GetWidth() * 0.6f, plate.GetHeight() * WellRound, plate.GetWidth() * 0.12f, plate.GetHeight() * 0.14f));
            Centred(Look.Bold, title, new Vector2(Index(groove), h * 0.523f), column * 0.86f, size, Tiles.DayInkSoft);
        }
        // The second side's colour is the opposite of ours. When ours is unknown, it stays
        // unknown.
        var sides = new[] { (Words.T("us"), score.Item1, score.Item3, Tiles.SideColour(WeAreRed)), (Words.T("them"), score.Item2, score.Item4, Tiles.SideColour(WeAreRed == null ? (bool?)null : !WeAreRed.Value)) };
        for (int side = 0; side < sides.Length; side++)
        {
            var (name, rounds, tricks, colour) = sides[side];
            float at = row[side];
            Centred(Look.Bold, name, new Vector2(Index(0), at), column * 0.92f, Mathf.RoundToInt(well * 0.6f), Tiles.DayInk);
            Centred(Look.Bold, Words.N(rounds), new Vector2(Index(1), at), column * 0.8f, Mathf.RoundToInt(well * 0.8f), Tiles.DayInk);
            var chip = new Rect2(Index(2) - column * 0.34f, at - well * 0.39f, column * 0.68f, well * 0.78f);
            var style = new StyleBoxFlat { BgColor = colour, BorderColor = Tiles.Gold, AntiAliasing = true };
            style.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.014f)));
            style.SetCornerRadiusAll(Mathf.RoundToInt(well * 0.16f));
            DrawStyleBox(style, chip);
            Centred(Look.Bold, Words.N(tricks), chip.GetCenter(), chip.Size.X * 0.8f, Mathf.RoundToInt(well * 0.7f), Tiles.Cream);
        }
        // The three columns share 58.5% of the width, starting at 34.5%. Column 0 centres at 0.345
        // + 0.585 × 0.5/3 ≈ 0.4425 of the width. In a right-to-left language the order is
        // mirrored, so names stay on the reading side.
        float Index(int i) => w * (0.345f + 0.585f * ((Words.Rtl ? 2 - i : i) + 0.5f) / 3);
    }

    /// <summary>
    /// The score on the board plate: the trump sign on the left, then the names, rounds and
    /// tricks of both sides, each side's well held at its colour.
    /// </summary>
    private void DrawOnBoard(Texture2D board, (int, int, int, int) score)
    {
        DrawTextureRect(board, new Rect2(Vector2.Zero, Size), false);
        float w = Size.X, h = Size.Y;
        var at = new Vector2(w * 0.172f, h * 0.512f);
        if (Trump is {} suit)
        {
            if (Tiles.Jewel(suit) is {} jewel)
            {
                float reach = h * 0.5f;
                DrawTextureRect(jewel, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
            }
            else
                SuitArt.Draw(this, suit, at, h * 0.44f, SuitArt.ColourOf(suit));
        }
        else if (RoundJewel is {} round)
        {
            float reach = h * 0.5f;
            DrawTextureRect(round, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
        }
        else
        {
            int sign = Mathf.RoundToInt(h * 0.5f);
            DrawSign(new Vector2(at.X - w * 0.1f, at.Y + sign * 0.34f), w * WellRound, sign, Tiles.DayInkSoft);
        }
        // ROUNDS and TRICKS head the two columns, each on a patch of parchment cut from the board.
        float[] row = { h * 0.30f, h * 0.715f };
        int headSize = Mathf.RoundToInt(h * 0.135f);
        foreach (var (title, column) in new[] { (Words.T("ROUNDS"), 0.64f), (Words.T("TRICKS"), 0.834f) })
        {
            float room = w * WellRound;
            int size = headSize;
            while (size > 8 && Look.Bold.GetStringSize(title, HorizontalAlignment.Left, -1, size).X > room) size--;
            float width = Look.Bold.GetStringSize(title, HorizontalAlignment.Left, -1, size).X + h * 0.10f;
            var ink = new Rect2(w * column - width / 2, h * 0.506f - h * 0.07f, width, h * 0.14f);
            DrawTextureRectRegion(board, ink, new Rect2(board.GetWidth() * 0.36f, board.GetHeight() * 0.14f, board.GetWidth() * 0.14f, board.GetHeight() * 0.16f));
            Centred(Look.Bold, title, new Vector2(w * column, h * 0.506f), room, size, Tiles.DayInkSoft);
        }
        var sides = new[] { (Words.T("us"), score.Item1, score.Item3), (Words.T("them"), score.Item2, score.Item4) };
        for (int i = 0; i < sides.Length; i++)
        {
            var (name, rounds, tricks) = sides[i];
            DrawTheWell(board, Wells, i, i == 0 ? WeAreRed : (WeAreRed is {} red ? !red : (bool?)null));
            Centred(Look.Bold, name, new Vector2(w * 0.43f, row[i]), w * WellRound, Mathf.RoundToInt(h * 0.22f), Tiles.DayInk);
            Centred(Look.Bold, Words.N(rounds), new Vector2(w * 0.64f, row[i]), w * 0.10f, Mathf.RoundToInt(h * 0.27f), Tiles.DayInk);
            Centred(Look.Bold, Words.N(tricks), new Vector2(w * 0.834f, row[i]), w * 0.10f, Mathf.RoundToInt(h * 0.21f), Tiles.Cream);
        }
    }

    /// <summary>
    /// The score on the plain line plate: the trump sign in the middle, our rounds on the right
    /// and theirs on the left, and the tricks of each side in its well.
    /// </summary>
    private void DrawOnLine(Texture2D line, (int, int, int, int) score)
    {
        DrawTextureRect(line, new Rect2(Vector2.Zero, Size), false);
        float w = Size.X, h = Size.Y;
        var at = Size / 2f;
        if (Trump is {} suit)
        {
            if (Tiles.Jewel(suit) is {} jewel)
            {
                float reach = h * 0.74f;
                DrawTextureRect(jewel, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
            }
            else
                SuitArt.Draw(this, suit, at, h * 0.6f, SuitArt.ColourOf(suit));
        }
        else if (RoundJewel is {} round)
        {
            float reach = h * 0.74f;
            DrawTextureRect(round, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
        }
        else
        {
            int sign = Mathf.RoundToInt(h * 0.62f);
            DrawSign(new Vector2(at.X - w * 0.1f, at.Y + sign * 0.34f), w * WellRound, sign, Tiles.DayInkSoft);
        }
        var sides = new[] { (score.Item1, score.Item3), (score.Item2, score.Item4) };
        for (int i = 0; i < sides.Length; i++)
        {
            var (rounds, tricks) = sides[i];
            // Our side uses the right-hand well (index 1) and theirs the left. The rounds numbers
            // sit 15.2% in from the matching edge.
            int place = i == 0 ? 1 : 0;
            Rect2 well = LineWells[place];
            DrawTheWell(line, LineWells, place, i == 0 ? WeAreRed : (WeAreRed is {} red ? !red : (bool?)null));
            Centred(Look.Bold, Words.N(rounds), new Vector2(w * (i == 0 ? 1f - 0.152f : 0.152f), h * 0.5f), w * 0.1f, Mathf.RoundToInt(h * 0.36f), Tiles.DayInk);
            // Well rectangles are fractions of the plate, so multiplying by Size gives board
            // pixels.
            Centred(Look.Bold, Words.N(tricks), (well.Position + well.Size / 2f) * Size, well.Size.X * w * 0.8f, Mathf.RoundToInt(h * 0.25f), Tiles.Cream);
        }
    }

    /// <summary>
    /// The score on the table's own line plate, scaled to the board's width and centred on its
    /// setting: the trump sign at the setting, the rounds beside it and the tricks in the wells.
    /// </summary>
    private void DrawOnOwnLine(Texture2D line, LinePlates.Plate plate, (int, int, int, int) score)
    {
        var scale = new Vector2(Size.X, Size.X * line.GetHeight() / line.GetWidth());
        var origin = new Vector2(0, Size.Y / 2f - plate.Setting.Y * scale.Y);
        DrawTextureRect(line, new Rect2(origin, scale), false);
        var at = origin + plate.Setting * scale;
        float bar = (plate.BarFoot - plate.BarTop) * scale.Y;
        var ink = plate.Dark ? new Color("f0e5c9") : Tiles.DayInk;
        // The plate's reach is doubled to a span, and the sign takes 74% of it, scaled by the
        // drawn height.
        float reach = plate.Reach * scale.Y * 2f * 0.74f;
        if (Trump is {} suit)
        {
            if (Tiles.Jewel(suit) is {} jewel)
                DrawTextureRect(jewel, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
            else
                SuitArt.Draw(this, suit, at, reach * 0.8f, SuitArt.ColourOf(suit));
        }
        else if (RoundJewel is {} round)
            DrawTextureRect(round, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
        else
        {
            int size = Mathf.RoundToInt(plate.Reach * scale.Y * 1.1f);
            if (Round == Core.Call.Hokm)
                Centred(Look.Serif, "?", at, scale.X * WellRound, size, plate.Dark ? ink : Tiles.DayInkSoft);
            else
                Centred(Look.Bold, NameOf(Round), at, scale.X * WellRound, Mathf.RoundToInt(size * 0.5f), plate.Dark ? ink : Tiles.DayInk);
        }
        // Wells are measured against the texture's own pixel size, then mapped onto the board
        // through origin and scale.
        var wells = plate.Wells(new Vector2(line.GetWidth(), line.GetHeight()));
        var sides = new[] { (score.Item1, score.Item3), (score.Item2, score.Item4) };
        for (int i = 0; i < sides.Length; i++)
        {
            var (rounds, tricks) = sides[i];
            int place = i == 0 ? 1 : 0;
            var well = new Rect2(origin + wells[place].Position * scale, wells[place].Size * scale);
            bool? red = i == 0 ? WeAreRed : (WeAreRed is {} isRed ? !isRed : (bool?)null);
            // A well already in its side's colour is left as the art drew it.
            if (red != (place != 0 ? true : (bool?)null) && OwnWell(line, wells, place, red) is {} recoloured)
                DrawTextureRect(recoloured, well, false);
            float across = i == 0 ? 1f - plate.Rounds : plate.Rounds;
            // Ours sits on the mirrored side of the rounds fraction, so the two numbers flank the
            // setting symmetrically.
            Centred(Look.Bold, Words.N(rounds), new Vector2(origin.X + across * scale.X, at.Y), bar * 1.4f, Mathf.RoundToInt(bar * 0.56f), ink);
            Centred(Look.Bold, Words.N(tricks), well.GetCenter(), well.Size.X * 0.8f, Mathf.RoundToInt(bar * 0.4f), Tiles.Cream);
        }
    }

    /// <summary>The wells of the plain line plate, as fractions of it.</summary>
    private static readonly Rect2[] LineWells =
    {
        new(new Vector2(0.2257f, 0.3288f), new Vector2(0.1550f, 0.3630f)),
        new(new Vector2(0.6179f, 0.3288f), new Vector2(0.1550f, 0.3630f)),
    };

    /// <summary>The wells of the board plate, as fractions of it: ours on top, theirs below.</summary>
    private static readonly Rect2[] Wells =
    {
        new(new Vector2(0.7664f, 0.1460f), new Vector2(0.1382f, 0.3043f)),
        new(new Vector2(0.7664f, 0.5683f), new Vector2(0.1373f, 0.3106f)),
    };

    private static readonly Dictionary<int, Texture2D> WellsCut = new();

    /// <summary>
    /// A well cut out of the plate and recoloured towards a side's colour, pixel by pixel in
    /// proportion to how strongly it carries the well's own tint, so the grain of the art stays.
    /// Cached per row and colour, and cleared when the plate changes.
    /// </summary>
    private static Texture2D Well(Texture2D board, Rect2[] wells, int row, bool? red)
    {
        // The cache holds cuts of one texture only. A different board object empties it, so a cut
        // from an old plate is never drawn on a new one.
        if (!ReferenceEquals(_wellsCutFrom, board))
        {
            _wellsCutFrom = board;
            WellsCut.Clear();
        }
        // Key 0 is a null side (the well's own colour), 1 is red and 2 is not red; the second row
        // adds 3. A null result is stored as well, so a plate whose image cannot be read is not
        // retried until the plate changes, and DrawTheWell draws its plain chip instead.
        int key = (red == null ? 0 : red.Value ? 1 : 2) + 3 * row;
        if (WellsCut.TryGetValue(key, out var cut))
            return cut;
        return WellsCut[key] = Compute();

        Texture2D Compute()
        {
            var image = board.GetImage();
            if (image == null || image.IsEmpty())
                return null;
            // Compressed images must be decompressed before GetPixel and SetPixel can be used. If
            // that fails, no cut is made.
            if (image.IsCompressed() && image.Decompress() != Error.Ok)
                return null;
            // Mipmaps are dropped before the region is cut and rebuilt at the end, so the
            // recoloured pixels are what every mip level shows.
            image.ClearMipmaps();
            // Converting to Rgba8 gives every source format the same channels, so the tint tests
            // below read each one alike.
            image.Convert(Image.Format.Rgba8);
            var size = new Vector2(image.GetWidth(), image.GetHeight());
            // The cut region is taken from the well rectangle of the row being drawn.
            var rect = wells[row];
            var well = image.GetRegion(new Rect2I((Vector2I)(rect.Position * size).Round(), (Vector2I)(rect.Size * size).Round()));
            bool ours = row == 0;
            int w0 = well.GetWidth(), h0 = well.GetHeight();
            // How much each pixel carries the well's tint, graded between 0 and 1.
            var how = new float[w0 * h0];
            for (int y0 = 0; y0 < h0; y0++)
                for (int x0 = 0; x0 < w0; x0++)
                {
                    var p = well.GetPixel(x0, y0);
                    // The weight is how far one channel rises above the others, scaled so an
                    // excess of 0.16 counts fully. For the first row, blue is weighed against red
                    // and against green times 1.25. Example: B 0.40, R 0.30, G 0.20 gives (0.40 −
                    // 0.30) / 0.16 = 0.625, while B 0.60 clamps to 1. For the second row,
                    // red must beat the larger of green and blue by a factor of 1.6.
                    how[y0 * w0 + x0] = ours
                            ? Mathf.Clamp((p.B - Mathf.Max(p.R, p.G * 1.25f)) / 0.16f, 0, 1)
                            : Mathf.Clamp((p.R - Mathf.Max(p.G, p.B) * 1.6f) / 0.16f, 0, 1);
                }
            // Flood from seeds across the middle row to the connected tinted pixels.
            var removed = new bool[w0 * h0];
            var edge = new Queue<int>();
            // Seeds are every third pixel across the middle half of the middle row. A seed needs a
            // weight above 0.3, but growth only needs 0.12, so the flood starts in clearly tinted
            // pixels and then spreads into fainter ones. A well with no pixel over 0.3 on that row
            // gets no flood and is left unrecoloured.
            for (int x0 = w0 / 4; x0 < w0 * 3 / 4; x0 += 3)
            {
                int i0 = h0 / 2 * w0 + x0;
                if (how[i0] > 0.3f && !removed[i0])
                {
                    removed[i0] = true;
                    edge.Enqueue(i0);
                }
            }
            while (edge.Count > 0)
            {
                int i0 = edge.Dequeue();
                int px = i0 % w0, py = i0 / w0;
                for (int d = 0; d < 4; d++)
                {
                    // Only the four side neighbours are followed, not diagonals. Pixels already
                    // marked are never queued again, so the flood ends after each pixel has been
                    // visited at most once.
                    int x1 = px + (d == 0 ? 1 : d == 1 ? -1 : 0), y1 = py + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (x1 < 0 || y1 < 0 || x1 >= w0 || y1 >= h0)
                        continue;
                    int i1 = y1 * w0 + x1;
                    if (!removed[i1] && how[i1] > 0.12f)
                    {
                        removed[i1] = true;
                        edge.Enqueue(i1);
                    }
                }
            }
            for (int y0 = 0; y0 < h0; y0++)
                for (int x0 = 0; x0 < w0; x0++)
                {
                    float k = how[y0 * w0 + x0];
                    if (k <= 0)
                        continue;
                    // Recoloured where the flood reached, and on the pixels right beside it.
                    bool onTheEdge = removed[y0 * w0 + x0] || x0 > 0 && removed[y0 * w0 + x0 - 1]
                            || x0 < w0 - 1 && removed[y0 * w0 + x0 + 1] || y0 > 0 && removed[(y0 - 1) * w0 + x0]
                                    || y0 < h0 - 1 && removed[(y0 + 1) * w0 + x0];
                    if (!onTheEdge)
                        continue;
                    var pixel = well.GetPixel(x0, y0);
                    Color to;
                    // A side that is not red is pulled towards a warm grey built from luminance.
                    // The grey is darker where the weighing was done on red (0.5) than on blue
                    // (0.75).
                    if (red is { } isRed && !isRed)
                    {
                        float luminance = pixel.Luminance * (ours ? 0.75f : 0.5f);
                        to = new Color(luminance, luminance * 0.85f, luminance * 0.68f, pixel.A);
                    }
                    else if (ours)
                        to = new Color(pixel.B, pixel.G * 0.3f, pixel.R, pixel.A);
                    else
                        to = new Color(pixel.B, Mathf.Max(pixel.G, pixel.R * 0.3f), pixel.R, pixel.A);
                    // The pixel is blended by its weight, so a pixel with weight 0.625 moves 62.5%
                    // of the way to the new colour and keeps its grain.
                    well.SetPixel(x0, y0, pixel.Lerp(to, k));
                }
            well.GenerateMipmaps(false);
            return ImageTexture.CreateFromImage(well);
        }
    }

    /// <summary>
    /// A well of a table's own line plate, cut out and recoloured towards a side's colour in
    /// proportion to how strongly each pixel carries the well's tint. Cached per plate, well
    /// and colour.
    /// </summary>
    private static readonly Dictionary<(Texture2D, int, int), Texture2D> OwnWells = new();

    private static Texture2D OwnWell(Texture2D line, Rect2[] wells, int place, bool? red)
    {
        bool ours = red == null;
        // Unlike Well, this cache is keyed by texture, well and colour together, so cuts for
        // different plates can live side by side. Nothing here ever removes an entry.
        var key = (line, place, ours ? 0 : red.Value ? 1 : 2);
        if (OwnWells.TryGetValue(key, out var cut))
            return cut;
        return OwnWells[key] = Compute();

        Texture2D Compute()
        {
            var image = line.GetImage();
            if (image == null || image.IsEmpty())
                return null;
            if (image.IsCompressed() && image.Decompress() != Error.Ok)
                return null;
            image.ClearMipmaps();
            image.Convert(Image.Format.Rgba8);
            var size = new Vector2(image.GetWidth(), image.GetHeight());
            var res = wells[place];
            var regionBox = new Rect2I((Vector2I)(res.Position * size).Round(), (Vector2I)(res.Size * size).Round());
            var region = image.GetRegion(regionBox);
            // Place 0 is weighed on blue and place 1 on red, whatever side colour is asked for.
            // Well weighs its rows the same way.
            bool placeInRow0 = place == 0;
            // Hold fraction per pixel in [0, 1] so the graded edge still paints a continuous strip.
            int w0 = region.GetWidth(), h0 = region.GetHeight();
            var hold = new float[w0 * h0];
            for (int y0 = 0; y0 < h0; y0++)
                for (int x0 = 0; x0 < w0; x0++)
                {
                    var p = region.GetPixel(x0, y0);
                    hold[y0 * w0 + x0] = placeInRow0
                            ? Mathf.Clamp((p.B - Mathf.Max(p.R, p.G * 1.25f)) / 0.16f, 0, 1)
                            : Mathf.Clamp((p.R - Mathf.Max(p.G, p.B) * 1.6f) / 0.16f, 0, 1);
                }
            // Flood from seeds across the middle row to the connected pixels that carry the tint.
            var walked = new bool[w0 * h0];
            var toVisit = new Queue<int>();
            for (int x0 = w0 / 4; x0 < w0 * 3 / 4; x0 += 3)
            {
                int i0 = h0 / 2 * w0 + x0;
                if (hold[i0] > 0.3f && !walked[i0])
                {
                    walked[i0] = true;
                    toVisit.Enqueue(i0);
                }
            }
            while (toVisit.Count > 0)
            {
                int i0 = toVisit.Dequeue();
                int px = i0 % w0, py = i0 / w0;
                for (int d = 0; d < 4; d++)
                {
                    int x1 = px + (d == 0 ? 1 : d == 1 ? -1 : 0);
                    int y1 = py + (d == 2 ? 1 : d == 3 ? -1 : 0);
                    if (x1 < 0 || y1 < 0 || x1 >= w0 || y1 >= h0)
                        continue;
                    int i1 = y1 * w0 + x1;
                    if (!walked[i1] && hold[i1] > 0.12f)
                    {
                        walked[i1] = true;
                        toVisit.Enqueue(i1);
                    }
                }
            }
            for (int y0 = 0; y0 < h0; y0++)
                for (int x0 = 0; x0 < w0; x0++)
                {
                    float k = hold[y0 * w0 + x0];
                    if (k <= 0)
                        continue;
                    bool onTheEdge = walked[y0 * w0 + x0] || x0 > 0 && walked[y0 * w0 + x0 - 1]
                            || x0 < w0 - 1 && walked[y0 * w0 + x0 + 1] || y0 > 0 && walked[(y0 - 1) * w0 + x0]
                                || y0 < h0 - 1 && walked[(y0 + 1) * w0 + x0];
                    if (!onTheEdge)
                        continue;
                    var pixel = region.GetPixel(x0, y0);
                    Color to;
                    if (red is { } wasRed0 && !wasRed0)
                    {
                        float luminance = pixel.Luminance * (placeInRow0 ? 0.75f : 0.5f);
                        to = new Color(luminance, luminance * 0.85f, luminance * 0.68f, pixel.A);
                    }
                    else if (placeInRow0)
                        to = new Color(pixel.B, pixel.G * 0.3f, pixel.R, pixel.A);
                    else
                        to = new Color(pixel.B, Mathf.Max(pixel.G, pixel.R * 0.3f), pixel.R, pixel.A);
                    region.SetPixel(x0, y0, pixel.Lerp(to, k));
                }
            region.GenerateMipmaps(false);
            return ImageTexture.CreateFromImage(region);
        }
    }

    public float Hangs
    {
        get
        {
            // Only a numbered own plate with a score can hang. The result is how many pixels its
            // cartouche reaches below the board's bottom edge, and 0 if it ends inside the board.
            if (!(Score is not null && Own is {} parts && parts.Item2.Numbered))
                return 0;
            var (line, plate) = parts;
            float scale = Size.X * line.GetHeight() / line.GetWidth();
            float top = Size.Y / 2f - plate.Setting.Y * scale;
            return Mathf.Max(0, top + plate.Cartouche.End.Y * scale - Size.Y);
        }
    }

    /// <summary>A well of the plate drawn held at the colour its side wears. Skipped where the
    /// art already shows that colour; where no recoloured cut can be made, a plain chip of the
    /// side's colour is drawn instead.</summary>
    private void DrawTheWell(Texture2D board, Rect2[] wells, int row, bool? red)
    {
        // Row 0 already shows the unset colour and row 1 already shows red, so in those cases
        // nothing is drawn over the art.
        if (row == 0 ? red == null : red == true)
            return;
        var rect = new Rect2(wells[row].Position * Size, wells[row].Size * Size);
        if (Well(board, wells, row, red) is {} recoloured)
            DrawTextureRect(recoloured, rect, false);
        else
        {
            var plain = new StyleBoxFlat { BgColor = Tiles.SideColour(red), BorderColor = Tiles.Gold, AntiAliasing = true };
            plain.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(rect.Size.Y * 0.09f)));
            plain.SetCornerRadiusAll(Mathf.RoundToInt(rect.Size.Y * WellRound));
            DrawStyleBox(plain, rect);
        }
    }

    private void Centred(Font font, string text, Vector2 centre, float room, int size, Color colour)
    {
        while (size > 8 && font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X > room) size--;
        var width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size);
        // The text shrinks to fit its room, but not below 8. The baseline is dropped by a third of
        // the size so the glyphs sit roughly centred on the given point.
        DrawString(font, new Vector2(centre.X - width.X / 2, centre.Y + size * 0.34f), text, HorizontalAlignment.Left, -1, size, colour);
    }

    /// <summary>The jewel drawn where there is no trump suit: the pasur jewel in pasur, else
    /// the round's own.</summary>
    private Texture2D? RoundJewel => Pasur ? Tiles.PasurJewel() : Trump == null ? Tiles.Jewel(Round) : null;

    /// <summary>
    /// The sign drawn where there is no trump suit nor jewel: the four cards in pasur, a question
    /// mark before a round is called, else the round's name, shrunk to fit.
    /// </summary>
    private void DrawSign(Vector2 at, float room, int size, Color ink)
    {
        if (Pasur)
        {
            DoorView.DrawFourCards(this, new Vector2(at.X + room / 2, at.Y - size * 0.34f), size * 1.15f, Tiles.DayInk);
            return;
        }
        if (Round == Core.Call.Hokm)
        {
            DrawString(Look.Serif, at, "?", HorizontalAlignment.Center, room, size, ink);
            return;
        }
        string name = NameOf(Round);
        // Round names start at half the sign's size and shrink to fit the room, never below 9. The
        // baseline is raised by the lost size so the smaller name stays centred.
        int shrunk = Mathf.Max(9, Mathf.RoundToInt(size * 0.5f));
        while (shrunk > 9 && Look.Bold.GetStringSize(name, HorizontalAlignment.Left, -1, shrunk).X > room)
            shrunk--;
        DrawString(Look.Bold, at - new Vector2(0, (size - shrunk) * 0.34f), name, HorizontalAlignment.Center, room, shrunk, Tiles.DayInk);
    }

    public Suit? Trump { get; set; }

    /// <summary>A round has been named, so it is the round and not a question asked.</summary>
    private bool Named => Trump != null || Round != Core.Call.Hokm;

    public static string NameOf(Call call) => call switch { Core.Call.Saras => Words.T("saras"), Core.Call.Naras => Words.T("naras"), Core.Call.TakNaras => Words.T("tak naras"), _ => "" };

    private void DrawOnTile(Texture2D piece)
    {
        DrawTextureRect(piece, new Rect2(Vector2.Zero, Size), false);
        float w = Size.X, h = Size.Y;
        // The sign of trump, on the left where it belongs.
        var at = new Vector2(w * 0.24f, h * 0.52f);
        if (Trump is {} suit)
        {
            // The mark is kept in proportion rather than squashed into a square.
            if (Tiles.Mark(suit) is {} mark)
            {
                float rise = h * 0.46f;
                // The width follows the mark's aspect from a fixed height. Example: a 60×80 mark
                // at a rise of 46 is drawn 34.5 wide.
                float sign = rise * mark.GetWidth() / mark.GetHeight();
                DrawTextureRect(mark, new Rect2(at - new Vector2(sign, rise) / 2, new Vector2(sign, rise)), false);
            }
            else
                SuitArt.Draw(this, suit, at, h * 0.46f, SuitArt.ColourOf(suit));
        }
        else if (RoundJewel is {} round)
        {
            float reach = h * 0.5f;
            DrawTextureRect(round, new Rect2(at - new Vector2(reach, reach) / 2, new Vector2(reach, reach)), false);
        }
        else
            DrawSign(new Vector2(at.X - w * 0.1f, at.Y + h * 0.15f), w * WellRound, Mathf.RoundToInt(h * 0.44f), Tiles.DayInkSoft);
        DrawString(Look.Title(Mathf.RoundToInt(h * 0.27f)), new Vector2(w * 0.4f, h * 0.5f), Words.T("HOKM"), HorizontalAlignment.Left, w * 0.46f, Mathf.RoundToInt(h * 0.27f), Tiles.DayInk);
        // Who is hakem, or who is choosing while no round has been named.
        string attempt = !Named
            ? (Hakem.Length == 0 ? Words.T("not yet") : Hakem == "you" ? Words.T("you are choosing") : Words.T("{0} is choosing", Hakem))
            : Words.T("hakem {0}", Hakem);
        // Shrunk until it fits the room beside the sign.
        float inner = w * 0.46f;
        int sizeLine = Mathf.RoundToInt(h * 0.17f);
        while (sizeLine > 9 && Look.Serif.GetStringSize(attempt, HorizontalAlignment.Left, -1, sizeLine).X > inner) sizeLine--;
        DrawString(Look.Serif, new Vector2(w * 0.4f, h * 0.74f), attempt, HorizontalAlignment.Left, inner, sizeLine, Tiles.DayInk);
    }
}
