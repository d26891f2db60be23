/*
 * A Godot overlay that dims the table and draws a parchment summing up a finished pasur round. It
 * then signals which way play goes on. The caller fills in the public properties before the sheet
 * enters the tree, because _Ready sizes the paper and picks the buttons from them. Without a
 * Winner, the main button, a corner cross and a tap anywhere all go through Close, which emits
 * Next once. With a Winner, the sheet offers again-or-tournament and the door. Paint builds rows
 * from Round's tallies and the Piles, and _Process advances _age so the rows stamp in and the bars
 * fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// End of a pasur round: the scoring cards each side took, line by line, the round's points,
/// and the game's running totals, with the buttons that lead on from here.
/// </summary>
public partial class PasurSheet : Control
{
    /// <summary>
    /// Cup may still change after the sheet is up, and _Process then re-lays the again button so
    /// its wording and signal match.
    /// </summary>
    public bool Cup { get; set; }
    public string? CupSaid { get; set; }
    public Pasur.Core.RoundResult Round { get; set; } = null!;
    /// <summary>
    /// Each total is read as already including this round, since the bar subtracts the round's
    /// points to find where the side started.
    /// </summary>
    public int[] Totals { get; set; } = new int[2];
    /// <summary>
    /// Indexed by side; Lines reads a missing second entry as an empty pile.
    /// </summary>
    public IReadOnlyList<Card>[] Piles { get; set; } = new IReadOnlyList<Card>[] { Array.Empty<Card>(), Array.Empty<Card>() };
    /// <summary>
    /// Null while the game goes on; once set it changes the title, swaps the buttons and stops a
    /// tap from closing the sheet.
    /// </summary>
    public int? Winner { get; set; }
    public int MySide { get; set; }
    public string[] Names { get; set; } = new[] { "", "" };
    /// <summary>
    /// Above one, it adds a sixth of the viewport's height to the paper and a "game to" note; the
    /// bars divide by at least one.
    /// </summary>
    public int Target { get; set; } = 62;
    public bool HouseDeals { get; set; }
    public string? Saying { get; set; }
    public bool Seal { get; set; }

    /// <summary>
    /// Extra paper for the closing words, e.g. 110 px on a 1000 px high viewport.
    /// </summary>
    float SayingRoom(float h) => Saying != null ? h * 0.11f : 0;

    /// <summary>
    /// _againAt, _button and _letters keep the again button's place, size and font so LayAgain can
    /// rebuild it; _againForTheCup is the Cup value it was last laid with.
    /// </summary>
    Button _again = null!;
    Vector2 _againAt, _button;
    int _letters;
    bool _againForTheCup;

    Drawn _paper = null!;
    /// <summary>
    /// Seconds since the sheet appeared; it drives the stamping and the bars.
    /// </summary>
    double _age;

    /// <summary>
    /// Both are shares of the viewport height: Pitch is one plain row's step and CardHigh one small
    /// card's height.
    /// </summary>
    const float Pitch = 0.072f;
    const float CardHigh = 0.064f;
    const int CardLines = 6;

    [Signal] public delegate void NextEventHandler();
    [Signal] public delegate void AgainEventHandler();
    [Signal] public delegate void DoorEventHandler();
    [Signal] public delegate void CupsEventHandler();
    static readonly Color Gold = new("c8962e"), Mine = new("7fd18b");
    //a side's points on a line; no points reads as a dash
    internal static string Marks(int points) => points != 0 ? Words.N(points) : "-";

    /// <summary>
    /// Takes a rectangle measured from the left and returns where it belongs, mirrored when the
    /// writing runs right to left.
    /// </summary>
    delegate Rect2 Placed(float from, float top, float wide, float high);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;                    //taps stop here, not on the table below
        float height = GetViewportRect().Size.Y, wide = GetViewportRect().Size.X;
        var hush = new ColorRect { Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore };
        hush.SetAnchorsPreset(LayoutPreset.FullRect); AddChild(hush);

        // With a target above one, part is 0.672 + 0.16 + 0.11 = 0.942 of the viewport height;
        // otherwise it is 0.782.
        float part = 0.7f * 0.96f + (Target > 1 ? 0.16f : 0) + 0.11f;
        // The width is capped at 1.3 times the height and at 94% of the screen's width.
        var size = new Vector2(Mathf.Min(height * 1.3f, wide * 0.94f), height * part + SayingRoom(height));
        var at = new Vector2((wide - size.X) / 2, (height - size.Y) / 2);
        _paper = new Drawn { Position = at, Size = size, MouseFilter = MouseFilterEnum.Stop, Paint = Paint };
        AddChild(_paper);

        var buttonAt = new Vector2(size.X * 0.36f, height * 0.075f);
        var letters = Mathf.RoundToInt(height * 0.032f);
        // The buttons sit 3.5% of the height above the paper's bottom edge.
        float buttonTop = at.Y + size.Y - buttonAt.Y - height * 0.035f;

        if (Winner == null)
        {
            var next = Kit.Button(HouseDeals ? "close" : "next round", buttonAt, letters, Kit.Kind.Main);
            next.Position = new Vector2(at.X + (size.X - buttonAt.X) / 2, buttonTop);
            next.Pressed += Close; AddChild(next);

            float r = height * 0.06f;
            var corner = Tiles.RoundPiece("button", r, ShelemSheet.DrawCross);
            // The cross goes in the top corner away from where reading starts: left for
            // right-to-left writing, right otherwise.
            corner.Position = new Vector2(Words.Rtl ? at.X + height * 0.02f : at.X + size.X - r - height * 0.02f, at.Y + height * 0.02f);
            corner.Pressed += Close; AddChild(corner);
            // The end-of-game buttons below are only for a decided game.
            return;
        }

        // The again button ends 1.5% of the height left of centre, and the door starts the same
        // distance right of it.
        _againAt = new Vector2(at.X + size.X / 2 - buttonAt.X - height * 0.015f, buttonTop);
        _button = buttonAt;
        _letters = letters;
        // Needs _againAt, _button and _letters set just above.
        LayAgain();
        var door = Kit.Button("the door", buttonAt, letters, Kit.Kind.Plain);
        door.Position = new Vector2(at.X + size.X / 2 + height * 0.015f, buttonTop);
        door.Pressed += () => EmitSignal(SignalName.Door); AddChild(door);
    }

    /// <summary>
    /// The main button, the corner cross and a tap all share Close.
    /// </summary>
    bool _closed;
    void Close()
    {
        if (_closed) return;            //three taps would open three tables
        _closed = true;
        Sound.Play("tap");
        EmitSignal(SignalName.Next);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button release counts, and only while no one has won, so a finished game
        // must be left through its buttons.
        if (Winner != null || @event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }) return;
        AcceptEvent(); Close();        //a tap anywhere on the sheet moves on
    }

    //"go to the tournament" is a different promise from "again", so the button is re-laid whenever
    //the answer changes the wording
    void LayAgain()
    {
        // On the first call there is nothing to free yet.
        _again?.QueueFree();
        _againForTheCup = Cup;
        _again = Cup ? Kit.Button("go to the tournament", _button, _letters, Kit.Kind.Main) : Kit.Button("again", _button, _letters, Kit.Kind.Main);
        _again.Position = _againAt;
        // Cup is read when the button is pressed, not when it was laid.
        _again.Pressed += () => EmitSignal(Cup ? SignalName.Cups : SignalName.Again);
        AddChild(_again);
    }

    public override void _Process(double delta)
    {
        _age += delta;
        // _again exists only on the end-of-game path.
        if (_again != null && Cup != _againForTheCup) LayAgain();
        // With seven rows the last stamp lands at 1.4 s and the bars finish at 2.1 s, so redrawing
        // stops once nothing is still moving.
        if (_age < 3) _paper.QueueRedraw();
    }

    //Strong: the round's own lines go dark
    readonly record struct Line(string Word, string Left, string Right, Card[][]? Cards = null, int[]? Seals = null, bool Strong = false);

    //one line per scoring item: each side's points and the cards that earned them
    PasurSheet.Line[] Lines()
    {
        var house = Pasur.Core.PasurRules.House;
        var L = Round.Sides[0]; var R = Round.Sides[1];
        // The clubs points go only to the side with most clubs, followed by its club count in
        // brackets.
        string Clubline(Pasur.Core.SideTally side) => Marks(side.MostClubs ? house.ClubsPoints : 0) + "  (" + Words.N(side.Clubs) + ")";
        // For each of the two sides it filters that side's pile and sorts it by suit, then rank.
        Card[][] From(Func<Card, bool> keep) => Enumerable.Range(0, 2)
            .Select(side => (side < Piles.Length ? Piles[side] : (IReadOnlyList<Card>)Array.Empty<Card>())
                .Where(keep).OrderBy(card => card.Suit).ThenBy(card => card.Rank).ToArray())
            .ToArray();
        // Surs carry a count rather than cards, so their row gets seals; the last row is the
        // round's total, in bold.
        return new[]
        {
            new Line(Words.T("Clubs"), Clubline(L), Clubline(R), From(card => card.Suit == Suit.Clubs)),
            new Line(Words.T("Ten of diamonds"), Marks(L.TenOfDiamonds ? house.TenOfDiamondsPoints : 0), Marks(R.TenOfDiamonds ? house.TenOfDiamondsPoints : 0), From(card => card == new Card(Suit.Diamonds, Rank.Ten))),
            new Line(Words.T("Two of clubs"), Marks(L.TwoOfClubs ? house.TwoOfClubsPoints : 0), Marks(R.TwoOfClubs ? house.TwoOfClubsPoints : 0), From(card => card == new Card(Suit.Clubs, Rank.Two))),
            new Line(Words.T("Aces"), Marks(L.Aces * house.AcePoints), Marks(R.Aces * house.AcePoints), From(card => card.Rank == Rank.Ace)),
            new Line(Words.T("Jacks"), Marks(L.Jacks * house.JackPoints), Marks(R.Jacks * house.JackPoints), From(card => card.Rank == Rank.Jack)),
            new Line(Words.T("Surs"), Marks(L.Surs * house.SurPoints), Marks(R.Surs * house.SurPoints), null, new[] { L.Surs, R.Surs }),
            new Line(Words.T("This round"), Words.N(L.Points), Words.N(R.Points), null, null, Strong: true),
        };
    }

    string Name(int side) => Words.T(Names[side]);

    //who took the round, or that it was even
    string RoundSaid()
    {
        // E.g. 12 against 9 gives the round to side 0, named unless it is MySide.
        int left = Round.Sides[0].Points, right = Round.Sides[1].Points;
        if (left == right) return Words.T("An even round");
        int won = left > right ? 0 : 1;
        return won != MySide ? Words.T("{0} took the round", Name(won)) : Words.T("You took the round");
    }

    void Paint(CanvasItem on, Vector2 size)
    {
        // Sizes follow the viewport's height, not the paper's, so the text matches the buttons
        // laid in _Ready.
        float high = GetViewportRect().Size.Y;
        Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), high, 0.11f);
        var ink = Kit.PaperInk;                             //this parchment is light, so the rules are dark
        Color Dim(Color colour) => new(colour, 0.7f);

        string title = Winner != null ? (Winner == MySide ? Words.T("You won") : Words.T("{0} won", Name(Winner.Value))) : RoundSaid();
        float width = size.X * 0.8f;
        on.DrawString(Look.Bold, new Vector2((size.X - width) / 2, high * 0.075f),
            title, HorizontalAlignment.Center, width, Look.Fits(Look.Bold, title, Mathf.RoundToInt(high * 0.05f), width), ink);

        var small = Mathf.RoundToInt(high * 0.026f);
        // With a winner, a non-empty CupSaid takes the place of the round-and-target line.
        if (Winner != null && this.CupSaid is { Length: > 0 } fest)
        {
            float wide = size.X * 0.92f;
            on.DrawString(Look.Bold, new Vector2((size.X - wide) / 2, high * 0.115f), fest,
                HorizontalAlignment.Center, wide, Look.Fits(Look.Bold, fest, Mathf.RoundToInt(high * 0.028f), wide), ink);
        }
        else
            on.DrawString(Look.Serif, new Vector2(0, high * 0.115f),
                Target > 1 ? Words.T("Round {0}", Words.N(Round.Number)) + "   •   " + Words.T("game to {0}", Words.N(Target)) : Words.T("Round {0}", Words.N(Round.Number)),
                HorizontalAlignment.Center, size.X, small, Dim(ink));

        //the two sides' columns, mirrored when the writing runs right to left
        var body = Mathf.RoundToInt(high * 0.029f);
        var margin = size.X * 0.06f;
        var wordSize = size.X * 0.27f;
        var pairs = new[] { size.X * 0.35f, size.X * 0.66f };     //the two pairs sit under their names
        var files = size.X * 0.29f;                               //one side's column
        var tell = size.X * 0.09f;                                //the points' own width within it
        var wordAt = Words.Rtl ? size.X - margin - wordSize : margin;   //the words' column

        // E.g. a column at 0.35 of the width, 0.29 wide, starts at 0.36 in right-to-left writing.
        Rect2 Named(float from, float top, float wide, float high) => new(Words.Rtl ? size.X - from - wide : from, top, wide, high);
        for (int side = 0; side < 2; side++)
        {
            var who = Name(side);
            // Only the mirrored x of this rectangle is used.
            var row = Named(pairs[side], 0, files, 0);
            on.DrawString(Look.Bold, new Vector2(row.Position.X, high * 0.168f), who, HorizontalAlignment.Center, files, Look.Fits(Look.Bold, who, body, files), ink);
        }
        //the painted sur seal, if the art carries one
        var surSeal = FlourishArt.Named("sur-seal")?[0];
        var top = high * 0.19f;
        var lines = Lines();
        for (int ago = 0; ago < lines.Length; ago++)
        {
            var awake = Mathf.Clamp((float)(_age * 5 - ago), 0, 1); //one line stamps the page per fifth of a second
            // Rows wake in order, so once one has not woken, none after it has either.
            if (awake <= 0) break;
            var line = lines[ago];
            var lineInk = new Color(Kit.PaperInk, (line.Strong ? 1 : 0.85f) * awake);
            var font = line.Strong ? Look.Bold : Look.Serif;
            // The total row steps 5% of the height; the others step by Pitch.
            var step = line.Strong ? high * 0.05f : high * Pitch;
            if (line.Strong) on.DrawLine(new(margin, top + high * 0.004f), new(size.X - margin, top + high * 0.004f), new Color(Kit.PaperInk, 0.35f * awake), 1.5f);
            var middle = top + (line.Strong ? high * 0.03f : step / 2);
            var words = middle + body * 0.35f;                 //baseline
            on.DrawString(font, new(wordAt, words), line.Word, Words.Along(HorizontalAlignment.Left), wordSize, body, lineInk);
            for (int side = 0; side < 2; side++)
            {
                var count = side == 0 ? line.Left : line.Right;
                var spot = Named(pairs[side], 0, tell, 0);
                on.DrawString(line.Strong ? Look.Bold : font, new(spot.Position.X, words), count, HorizontalAlignment.Center, tell, Look.Fits(font, count, body, tell), line.Strong ? lineInk : new Color(Kit.PaperInk, awake));

                // The cards take what is left of the column after the points and a 1% gap: 0.29 −
                // 0.09 − 0.01 = 0.19 of the width.
                float from = pairs[side] + tell + size.X * 0.01f, room = files - tell - size.X * 0.01f;
                if (line.Cards is { } cards) LayCards(on, cards[side], from, room, middle, high, awake, Named);
                if (line.Seals is { } seals) LaySeals(on, seals[side], from, room, middle, high, awake, surSeal, Named);
            }
            top += step;
        }

        //and the game under them: each side's running total against the target
        var shown = Mathf.Clamp((float)(_age * 5 - lines.Length), 0, 1);
        // It starts once every row is down (7 / 5 = 1.4 s) and reaches one 0.7 s later.
        var ripe = Mathf.Clamp((float)(_age - lines.Length / 5d) / 0.7f, 0, 1);
        var y = top + body * 1.45f;     //a line's gap below the round's own total
        on.DrawLine(new(margin, y - body * 1.05f), new(size.X - margin, y - body * 1.05f), new Color(Kit.PaperInk, 0.35f * shown), 1.5f);
        on.DrawString(Look.Serif, new(0, y), Words.T("the game"), HorizontalAlignment.Center, size.X, small, new Color(Kit.PaperInk, 0.7f * shown));
        y += body * 0.7f;
        var wordRoom = size.X * 0.22f;  //the names' own column
        var bar = size.X * 0.33f;       //where the bars start
        var barWide = size.X * 0.8f;
        var barHigh = high * 0.026f;
        var goal = Math.Max(1, Target);
        // Nothing is drawn until the block has begun to show.
        for (int side = 0; side < 2 && shown > 0; side++)
        {
            var mine = side == MySide;
            var nameFont = mine ? Look.Bold : Look.Serif;
            var rowInk = new Color(Kit.PaperInk, shown);
            var row = y + barHigh * 0.5f + high * 0.008f;
            var name = Name(side);
            on.DrawString(nameFont, new Vector2(Words.Rtl ? size.X - margin - wordRoom : margin, row + body * 0.35f), name, Words.Along(HorizontalAlignment.Left), wordRoom, Look.Fits(nameFont, name, body, wordRoom), rowInk);
            // The strip runs from 0.33 to 0.8 of the width, or from 0.2 to 0.67 when mirrored.
            var strip = new Rect2(Words.Rtl ? size.X - barWide : bar, row - barHigh / 2, barWide - bar, barHigh);
            Fill(on, strip, 0, 1, new Color(Kit.PaperInk, 0.12f * shown));
            var total = Totals[side];
            // E.g. a total of 40 after a round of 12 started at 28; against 62 the bar grows from
            // 0.45 to 0.65 full.
            var foughtLast = Math.Max(0, total - Round.Sides[side].Points);            //carried into this round
            var was = Mathf.Clamp((float)foughtLast / goal, 0, 1);
            var is_ = Mathf.Clamp(Mathf.Lerp(foughtLast, total, ripe) / goal, 0, 1);   //the round's points land as it opens
            // The player's own carried points are green; the round's new points are gold.
            Fill(on, strip, 0, was, new Color(mine ? Mine : Kit.PaperInk, shown));
            Fill(on, strip, was, is_, new Color(Gold, shown));
            on.DrawRect(strip, new Color(Kit.PaperInk, 0.5f * shown), false, Mathf.Max(1, high * 0.002f));

            var bars = Words.N(total);
            // The total sits at 0.82 of the width, or 0.08 when mirrored.
            on.DrawString(Look.Bold, new Vector2(Words.Rtl ? size.X - size.X * 0.92f : size.X * 0.82f, row + body * 0.35f), bars, HorizontalAlignment.Center, size.X * 0.1f, body, rowInk);
            y += barHigh + high * 0.022f;
        }
        if (Saying != null && _age * 5 > lines.Length)      //the closing word, once the lines are down
        {
            //the seal beside it, when there is one
            var seal = Seal ? high * 0.1f : 0;
            var sofSize = Mathf.RoundToInt(high * 0.027f);
            var rope = y + sofSize * 0.2f;
            if (Seal) PasurSchool.DrawSeal(on, new Vector2(margin + seal * 0.45f, rope + seal * 0.35f), seal * 0.42f);
            on.DrawMultilineString(Look.Serif, new Vector2(margin + seal, rope + sofSize), Saying,
                Words.Along(HorizontalAlignment.Left), size.X - margin * 2 - seal, sofSize, 3, Kit.PaperInk, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound);  //at most three lines
        }
    }

    //One side's cards for a line, spread across its room and growing in as the line shows.
    static void LayCards(CanvasItem on, Card[] cards, float from, float room, float middle, float height, float shown, Placed along)
    {
        // A side with no such cards gets nothing on this row.
        if (cards.Length == 0) return;
        var cardHigh = height * CardHigh;
        var cardWide = cardHigh * 0.7f;                 //the table's own proportion
        // Cards spread up to 1.08 card widths apart and overlap when crowded. On a 1000 px screen
        // a card is 44.8 px wide, and six cards in 190 px sit (190 − 44.8) / 5 ≈ 29 px apart.
        var gap = cards.Length == 1 ? 0 : Mathf.Min(cardWide * 1.08f, (room - cardWide) / (cards.Length - 1));
        // Turns the row's fade-in into a scale, so each card grows out from its centre.
        var grow = Mathf.Ease(shown, -2);
        for (int at = 0; at < cards.Length; at++)
        {
            // Right-to-left writing walks from the last card, so overlaps stack with the reading
            // direction; each card still lands in its own slot.
            var order = Words.Rtl ? cards.Length - 1 - at : at;
            var spot = along(from + order * gap, middle - cardHigh / 2, cardWide, cardHigh);
            var shownNow = new Rect2(spot.GetCenter() - spot.Size * grow / 2, spot.Size * grow);
            if (shownNow.Size.X < 1) continue;
            // A soft shadow just under the card.
            on.DrawRect(new Rect2(shownNow.Position + new Vector2(0, height * 0.003f), shownNow.Size), new Color(0, 0, 0, 0.3f));
            FlourishCard.Draw(on, shownNow, cards[order], "", "", false);
        }
    }

    //One side's surs, a seal each, spaced like the cards.
    static void LaySeals(CanvasItem on, int count, float from, float room, float middle, float height, float shown, Texture2D? painted, Placed along)
    {
        if (count <= 0) return;
        var size = height * CardHigh * 0.95f;
        // The seals space out like the cards, up to 1.05 seal widths apart.
        var gap = count == 1 ? 0 : Mathf.Min(size * 1.05f, (room - size) / (count - 1));
        var grow = Mathf.Ease(shown, -2);
        for (int at = 0; at < count; at++)
        {
            var spot = along(from + at * gap, middle - size / 2, size, size);
            var shownNow = spot.Size * grow;
            if (shownNow.X < 1) continue;
            // The offset lets the seal draw at the origin and land centred in its slot. Resetting
            // it keeps the later draws where they belong.
            on.DrawSetTransform(spot.GetCenter() - shownNow / 2); PasurView.DrawSurSeal(on, shownNow, painted); on.DrawSetTransform(Vector2.Zero);
        }
    }

    //a share of a bar's width, or none if it is not there; both ends by the writing's own turn
    static void Fill(CanvasItem on, Rect2 bar, float from, float to, Color colour)
    {
        // An empty or reversed share draws nothing.
        if (to <= from) return;
        // In right-to-left writing the share is measured from the bar's right end. E.g. shares 0.2
        // to 0.5 of a 400 px bar at x = 100 fill 180 to 300, or 300 to 420 when mirrored.
        float left = Words.Rtl ? bar.End.X - bar.Size.X * to : bar.Position.X + bar.Size.X * from;
        on.DrawRect(new Rect2(left, bar.Position.Y, bar.Size.X * (to - from), bar.Size.Y), colour);
    }
}
