using System;
using System.Globalization;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// Not the game.
///
/// The contact sheet the back of this pack is approved against.  Every
/// suit, one of each, and the back of the pack in the corner every skin
/// leaves alone, drawn by the same CardSlot the table uses rather than
/// re-drawn here, so a sheet saved from this scene is the pack as the
/// game deals it and not a second opinion of it.
public partial class PackSheet : Control
{
    /// <summary>
    /// This runs once, on entering the tree. The whole page is built, optionally waited on,
    /// captured, saved, and then the program exits.
    /// </summary>
    public override async void _Ready()
    {
        string[] said = Launch.Said;
        string sheet = "user://pack.png";
        int card = 300;
        double after = 0;
        // Unknown arguments are skipped. A "--card" or "--after" value that fails to parse leaves
        // the default in place and is not consumed, so the next pass reads it as a flag, which
        // matches nothing.
        for (int at = 0; at < said.Length; at++)
        {
            // The pre-increment consumes the path so it is not read again as a flag.
            if (said[at] == "--sheet" && at + 1 < said.Length)
                sheet = said[++at];
            else if (said[at] == "--card" && at + 1 < said.Length && int.TryParse(said[at + 1], out int asked))
                card = asked;
            // Waits the asked number of seconds before the sheet is drawn, for
            // a sheet that wants a card mid-swing or mid-wink.
            else if (said[at] == "--after" && at + 1 < said.Length
                     && double.TryParse(said[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double wait))
                after = wait;
        }

        // Cards are 5 by 7, so a card of 300 gives 300 by 420.
        Vector2 card_size = new(card, card * 7f / 5f);
        // Every margin scales with the card, so the page keeps its proportions at any size. At 300
        // by 420 these round to gap 24, left 126, top 46 and caption 50.
        float gap = Mathf.Round(card_size.X * 0.08f);
        float left = Mathf.Round(card_size.X * 0.42f);
        float top = Mathf.Round(card_size.Y * 0.11f);
        float caption = Mathf.Round(card_size.Y * 0.12f);

        // The spot on the page for one column and one row of the grid;
        // row zero sits under the caption of column zero, the back of
        // the pack taking the last row with no caption of its own.
        Vector2 BottomLeft(int column, int row)
            => new(left + gap + column * (card_size.X + gap), top + gap + row * (card_size.Y + gap));

        // The width is the left margin plus 13 cards and 14 gaps; the height is the top band, five
        // rows (four suits and the back row), six gaps and the caption. With a 300-wide card that
        // is 126 + 3900 + 336 = 4362 by 46 + 2100 + 144 + 50 = 2340.
        Vector2I page = new((int)(left + Columns.Length * card_size.X + (Columns.Length + 1) * gap),
                            (int)(top + 5f * card_size.Y + 6f * gap + caption));

        SubViewport sheet_view = new()
        {
            Size = page,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            TransparentBg = false,
        };
        AddChild(sheet_view);
        sheet_view.AddChild(new ColorRect { Color = Cloth, Size = page });

        // One caption per rank, centred over its column in the top band.
        for (int i = 0; i < Columns.Length; i++)
        {
            Label rank = new()
            {
                Text = Card.RankText(Columns[i]),
                Position = new Vector2(BottomLeft(i, 0).X, 0),
                Size = new Vector2(card_size.X, top),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Dress(rank, card_size.X * 0.1f);
            sheet_view.AddChild(rank);
        }

        // One row per suit, with the suit's folder name right-aligned in the left margin, half a
        // gap short of the cards.
        for (int row = 0; row < Rows.Length; row++)
        {
            Label suit = new()
            {
                Text = CardArt.Folder(Rows[row]),
                Position = new Vector2(0, BottomLeft(0, row).Y),
                Size = new Vector2(left - gap * 0.5f, card_size.Y),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Dress(suit, card_size.X * 0.085f);
            sheet_view.AddChild(suit);

            for (int column = 0; column < Columns.Length; column++)
                sheet_view.AddChild(new CardSlot
                {
                    Position = BottomLeft(column, row),
                    Size = card_size,
                    Card = new Card(Rows[row], Columns[column]),
                    Wears = Backs.Worn(""),
                });
        }

        // The back row comes right after the four suit rows. Its column 0 holds the face-down
        // back, column 1 the reserved plate, and columns 2 to 5 one mark per suit.
        const int back_row = 4;
        sheet_view.AddChild(new CardSlot
        {
            Position = BottomLeft(0, back_row),
            Size = card_size,
            FaceDown = true,
            Wears = Backs.Worn(""),
            WearsNo = Backs.WornNo("", 0),
        });
        // Two plain cards in the same row, each owning a quadrant: one
        // carrying the reserved index plate's outline, dimensions, and
        // coordinates, the other left clean so a saved sheet measures the
        // card itself rather than the seat left in it.
        sheet_view.AddChild(new Plain
        {
            Position = BottomLeft(1, back_row),
            Size = card_size,
            Reserved = true,
        });
        for (int row = 0; row < Rows.Length; row++)
        {
            sheet_view.AddChild(new Plain
            {
                Position = BottomLeft(2 + row, back_row),
                Size = card_size,
                Mark = Rows[row],
            });
        }

        Label names = new()
        {
            Text =
                "back      the corner every skin leaves alone      the four marks, drawn by the game" +
                "                                        hokm, " +
                (CardArt.Skin.Length == 0 ? "the pack" : "the " + CardArt.Skin + " skin") +
                " as the table draws it, " + card + " by " + (int)card_size.Y + " a card",
            Position = new Vector2(0, BottomLeft(0, back_row).Y + card_size.Y + gap * 0.4f),
            Size = new Vector2(page.X - gap, caption - gap * 0.4f),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The caption starts at the left edge of the grid's first column rather than at the page
        // edge. Only X is replaced, keeping the Y computed under the back row.
        names.Position = new Vector2(BottomLeft(0, back_row).X, names.Position.Y);
        Dress(names, card_size.X * 0.065f);
        sheet_view.AddChild(names);

        // Zero or a negative wait skips the timer altogether.
        if (after > 0)
            await ToSignal(GetTree().CreateTimer(after), SceneTreeTimer.SignalName.Timeout);
        // Three post-draw frames pass before the capture so the sub-viewport, set to update
        // always, has rendered every slot, label and plain card; reading the texture sooner can
        // return a page that is not fully drawn.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

        Image image = sheet_view.GetTexture().GetImage();
        // A failed save is reported but does not stop the run; the art report still prints and the
        // scene still quits.
        Error saved = image.SavePng(sheet);
        GD.Print(saved == Error.Ok
            ? $"sheet {sheet} {image.GetWidth()}x{image.GetHeight()}"
            : $"could not save {sheet}: {saved}");
        GD.Print(CardArt.Report());
        GetTree().Quit();
    }

    /// <summary>
    /// Captions ignore the mouse so they never take input from the slots beneath them.
    /// </summary>
    private static void Dress(Label label, float size)
    {
        label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(size));
        label.AddThemeColorOverride("font_color", new Color(Bone, 0.85f));
        label.MouseFilter = MouseFilterEnum.Ignore;
    }

    private static readonly Suit[] Rows = { Suit.Spades, Suit.Hearts, Suit.Clubs, Suit.Diamonds };
    private static readonly Rank[] Columns =
    {
        Rank.Ace, Rank.Two, Rank.Three, Rank.Four, Rank.Five, Rank.Six, Rank.Seven,
        Rank.Eight, Rank.Nine, Rank.Ten, Rank.Jack, Rank.Queen, Rank.King,
    };

    private static readonly Color Cloth = new("11301f");
    private static readonly Color Bone = new("ece3cc");

    private partial class Plain : Control
    {
        // What the card says it is, the same way the real face in the
        // grid says it; optional, because one card in the row stays
        // visibly empty so the reserved slot's outline and proportions
        // are seen next to the thing they are measured for, rather than
        // against a mark sharing the same quadrant.
        public Suit? Mark { get; init; }

        // When true, draws the reserved index plate's rect at the size
        // and at the coordinates the reservation itself holds rather
        // than glyphs seeded in by hand, so the outline in a saved PNG
        // is what CardSlot.IndexPlate actually produces, never a second
        // copy of the arithmetic.
        public bool Reserved { get; init; }

        public override void _Draw()
        {
            Rect2 panel = new(Vector2.Zero, Size);
            DrawRect(panel, SuitArt.Paper, true);
            DrawRect(panel.Grow(-Size.X * 0.045f), SuitArt.Gold, false, 1.5f);

            if (Mark is Suit suit)
                SuitArt.Draw(this, suit, Size / 2, Size.Y * 0.42f, SuitArt.ColourOf(suit), false);

            if (Reserved)
            {
                // The plate comes from CardSlot itself, so the outline and the figures printed
                // below it are the values the table uses.
                Rect2 plate = CardSlot.IndexPlate(Size);
                Color line = new(SuitArt.Crimson, 0.9f);
                float dash = Size.X * 0.03f;
                // The four sides are drawn one after another, top, right, bottom, left, each as
                // its own dashed line.
                DrawDashedLine(plate.Position, plate.Position + new Vector2(plate.Size.X, 0), line, 2f, dash);
                DrawDashedLine(plate.Position + new Vector2(plate.Size.X, 0), plate.End, line, 2f, dash);
                DrawDashedLine(plate.End, plate.Position + new Vector2(0, plate.Size.Y), line, 2f, dash);
                DrawDashedLine(plate.Position + new Vector2(0, plate.Size.Y), plate.Position, line, 2f, dash);

                Font font = GetThemeDefaultFont();
                // The hint text is 5% of the card height, and its lines are spaced 1.4 hints
                // apart.
                int hint = Mathf.RoundToInt(Size.Y * 0.05f);
                DrawString(font, new Vector2(Size.X * 0.08f, Size.Y * 0.62f),
                    "the index plate", HorizontalAlignment.Left, Size.X * 0.84f, hint, SuitArt.Ink);
                DrawString(font, new Vector2(Size.X * 0.08f, Size.Y * 0.62f + hint * 1.4f),
                    $"{plate.Size.X:0} by {plate.Size.Y:0}", HorizontalAlignment.Left, Size.X * 0.84f, hint, SuitArt.Ink);
                DrawString(font, new Vector2(Size.X * 0.08f, Size.Y * 0.62f + hint * 2.8f),
                    $"at {plate.Position.X:0}, {plate.Position.Y:0}", HorizontalAlignment.Left, Size.X * 0.84f, hint, SuitArt.Ink);
            }

            // This paper-coloured stroke, drawn after the plate and mark, covers whatever reaches
            // the outer edge; the thin dark line then closes the border.
            DrawRect(panel.Grow(-1.5f), SuitArt.Paper, false, 2.5f);
            DrawRect(panel, new Color("2b2b2b"), false, 1f);
        }
    }
}
