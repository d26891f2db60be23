using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The result page, as a book opened on two pages: the people and
/// the board of the match on one, the account on the other.</summary>
public partial class Book : Control
{
    [Signal] public delegate void AgainEventHandler();
    [Signal] public delegate void DoorEventHandler();
    [Signal] public delegate void CupsEventHandler();

    private static readonly Color Navy = new("16234f");
    private static readonly Color NavyDeep = new("101a3d");
    private static readonly Color Paper = new("f9e8c4");
    private static readonly Color PaperLost = new("e9dcc0");
    private static readonly Color Gold = new("d9a93f");
    private static readonly Color GoldSoft = new("a8792a");
    private static readonly Color Cream = new("f6ecd4");
    private static readonly Color CreamSoft = new("c2b9a4");
    private static readonly Color Ink = new("2a2019");
    private static readonly Color InkSoft = new("6b5a45");
    private static readonly Color Lapis = new("16307a");
    private static readonly Color Brown = new("3e2c20");
    private static readonly Color Loss = new("8f2f28");
    private static readonly Color Ribbon = new("a8151c");

    /// <summary>The book's width to its height.</summary>
    private const float Ratio = 1.86f;
    private const float PeopleShare = 0.565f;

    /// <summary>One tile in the board at the foot of the people page: what it
    /// says, or a mark with the words under it, and a ribbon above it when
    /// there is one.</summary>
    public sealed record Tile(int Lane, string Says, Texture2D? Mark = null, string? Ribbon = null,
                              string[]? Cells = null);
    public enum Sign { None, Coin, Farr, Flame }
    /// <summary>A line of the account: a word and its value, the value pressed
    /// in red when it is a bad one. A line can carry its mark.</summary>
    public sealed record Line(string Word, string Value, Sign Sign = Sign.None, bool Bad = false);
    /// <summary>One standing in the order of a match of three or more, and the
    /// marks it has won so far.</summary>
    public sealed record Standing(string Name, int Won);

    /// <summary>The purse as it stood when the player sat down.</summary>
    public static long? PurseAtSit { get; set; }

    /// <summary>What the purse has gained or lost since the sitting; null when
    /// either is unknown or nothing changed.</summary>
    public static long? PaidBy(long? purse) =>
        purse is { } now && PurseAtSit is { } then && now != then ? now - then : null;

    /// <summary>Tricks taken, ours against theirs, in the order the page reads.</summary>
    public static string Tricks(int mine, int theirs) =>
        Words.Rtl ? Words.N(theirs) + "-" + Words.N(mine) : Words.N(mine) + "-" + Words.N(theirs);

    public string Title { get; set; } = string.Empty;
    public List<System.ValueTuple<SeatPlate, bool>> People { get; } = new();
    public string? Under { get; set; }
    public bool Lost { get; set; }
    /// <summary>The board's lanes, top to bottom, by the words at their heads.</summary>
    public string[] Lanes { get; set; } = System.Array.Empty<string>();
    public List<Tile> Rounds { get; } = new();
    public int ScoreLeft { get; set; }
    public int ScoreRight { get; set; }
    public string NamesLeft { get; set; } = string.Empty;
    public string NamesRight { get; set; } = string.Empty;
    /// <summary>The match of three or more: each player's name and the marks
    /// won so far.</summary>
    public List<Standing> Standings { get; } = new();
    public int ToWin { get; set; }
    public int DotsLeft { get; set; }
    public int DotsRight { get; set; }
    /// <summary>When set, said under the score in place of the dots.</summary>
    public string? PlayedTo { get; set; }
    /// <summary>The account under the score.</summary>
    public List<Line> Ledger { get; } = new();
    /// <summary>A plaque under the account: its heading and what it says.</summary>
    public (string Heading, string Said)? Plaque { get; set; }
    public List<string> Notes { get; } = new();
    public List<System.ValueTuple<string, int>> Badges { get; } = new(); // name, title level
    /// <summary>Offers to play the same game again.</summary>
    public bool OffersAgain { get; set; }
    public bool Cup { get; set; }
    public bool Dims { get; set; } = true; // false when the scene behind is already dark

    private Rect2 _page;
    private Rect2 _people;
    private Rect2 _account;
    private Button? _again;
    private bool _againForTheCup;
    private bool _restShown;

    public override void _Ready()
    {
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        MouseFilter = MouseFilterEnum.Stop;

        Vector2 v = GetViewportRect().Size;
        // The book is as wide as 90% of the viewport height allows at Ratio, unless that overruns
        // 96% of the width. Example: 1920x1080 gives min(1808.0, 1843.2), so 1808 by about 972.
        float w = Mathf.Min(v.Y * 0.9f * Ratio, v.X * 0.96f);
        float h = w / Ratio;
        _page = new Rect2((v.X - w) / 2, (v.Y - h) / 2, w, h);
        float peopleWidth = w * PeopleShare;
        // In right-to-left the people page sits on the right and the account page on the left; the
        // spine in _Draw follows the same choice.
        _people = new Rect2(Words.Rtl ? _page.End.X - peopleWidth : _page.Position.X,
                            _page.Position.Y, peopleWidth, h);
        _account = new Rect2(Words.Rtl ? _page.Position.X : _page.Position.X + peopleWidth,
                             _page.Position.Y, w - peopleWidth, h);
        LayPeople();
        LayButtons();
    }

    /// <summary>How far down the people page the figures reach; the board lays
    /// itself over what is left.</summary>
    private float PeopleBottom => _people.Position.Y + _people.Size.Y * (Lanes.Length > 2 ? 0.46f : 0.52f);

    private void LayPeople()
    {
        // Item2 true marks a player of the house, false a foe. Nothing is laid when both lists are
        // empty, so the crown then finds no holders and is not drawn.
        var seats = People.Where(person => person.Item2).Select(person => person.Item1).ToArray();
        var foes = People.Where(person => !person.Item2).Select(person => person.Item1).ToArray();
        if (seats.Length + foes.Length == 0) return;

        float top = _people.Position.Y + _people.Size.Y * 0.13f;
        float high = PeopleBottom - top;
        var order = new List<System.ValueTuple<SeatPlate, bool>>();
        // Only the exact two-against-two case puts the partners in the middle; any other mix lists
        // the house first, then the foes, in the order given.
        if (seats.Length == 2 && foes.Length == 2)          // the partners in the middle, a foe at either side
            { order.Add((foes[0], false)); order.AddRange(seats.Select(plate => (plate, true))); order.Add((foes[1], false)); }
        else
            { order.AddRange(seats.Select(plate => (plate, true))); order.AddRange(foes.Select(plate => (plate, false))); }
        if (Words.Rtl)                                       // the seat on the inline start is printed first on a page read in that line
            order.Reverse();

        // A figure of the house stands full height, a foe a little over half
        // of it, so that he never looks bigger than the winners.
        float width = order.Sum(person => (person.Item2 ? 1 : 0.56f) * 0.74f) + 0.04f * (order.Count - 1);
        // The height shrinks so that the whole row fits in 92% of the page's width, but never
        // grows past the room between top and PeopleBottom.
        float high2 = Mathf.Min(high, _people.Size.X * 0.92f / width);
        float x = _people.Position.X + (_people.Size.X - width * high2) / 2;
        // The feet line uses the full room and not high2, so figures shrunk to fit the width still
        // stand on the same baseline.
        float bottom = top + high;                                  // their feet all stand on one line
        foreach (var (plate, house) in order)
        {
            float e = house ? high2 : high2 * 0.56f;
            float w = e * 0.74f;
            // The copy is set to ignore the mouse so that a press falls through to _GuiInput.
            var button = new SeatPlate
            {
                Seat = plate.Seat, PlayerName = plate.PlayerName, Avatar = plate.Avatar,
                IsBot = plate.IsBot, Upright = true, OnTiles = true,
                House = plate.House, Wears = plate.Wears, Court = plate.Court, CourtNo = plate.CourtNo,
                Size = new Vector2(w, e), Position = new Vector2(x, bottom - e),
                MouseFilter = MouseFilterEnum.Ignore,
                Modulate = house ? Colors.White : new Color(0.72f, 0.72f, 0.74f)
            };
            AddChild(button);
            x += w + 0.04f * high2;
        }
    }

    private void LayButtons()
    {
        float h = _page.Size.Y;
        Vector2 size = new(_account.Size.X * 0.42f, h * 0.105f);
        float y = _page.End.Y - size.Y - h * 0.055f;
        float middle = _account.Position.X + _account.Size.X / 2;

        // The label size is fit to the button's width less a margin of 0.1 of the page height.
        int Words_(string english) => Look.Fits(Look.Bold, Words.T(english), Mathf.RoundToInt(h * 0.05f),
                                                size.X - h * 0.1f);

        void LayDoor(Vector2 at, Kit.Kind kind)
        {
            var b = Kit.Button("the door", size, Words_("the door"), kind);
            b.Position = at;
            b.Pressed += () => EmitSignal(SignalName.Door);
            AddChild(b);
        }

        // Replay and tournament share one slot, with the door beside it; the slots are swapped in
        // right-to-left so the main action stays on the inline start.
        if (OffersAgain || Cup)                              // again, or on to the tournament, beside the door
        {
            Vector2 left = new(middle - size.X - h * 0.012f, y);
            Vector2 right = new(middle + h * 0.012f, y);
            (Vector2 again, Vector2 door) = Words.Rtl ? (right, left) : (left, right);
            LayAgain(again, size);
            LayDoor(door, Kit.Kind.Plain);
        }
        else
        {
            LayDoor(new Vector2(middle - size.X / 2, y), Kit.Kind.Main);
        }
    }
    
    private void LayAgain(Vector2 at, Vector2 size)
    {
        // Frees any earlier replay button before making the new one, so a rebuild from _Process
        // leaves only one.
        _again?.QueueFree();
        // _Process compares Cup with this value to know when the label and signal must be rebuilt.
        _againForTheCup = Cup;
        string usw = Cup ? "go to the tournament" : "again";
        int t = Look.Fits(Look.Bold, Words.T(usw), Mathf.RoundToInt(_page.Size.Y * 0.05f), size.X - _page.Size.Y * 0.1f);
        _again = Kit.Button(usw, size, t, Kit.Kind.Main);
        _again.Position = at;
        // Cup is read when the button is pressed, not when it was made, so the signal follows Cup
        // even before the button is rebuilt.
        _again.Pressed += () => EmitSignal(Cup ? SignalName.Cups : SignalName.Again);
        AddChild(_again);
    }


    public override void _GuiInput(InputEvent @event)
    {
        // A press anywhere takes the opening to its end; it does not reach
        // the table behind.
        if (@event is InputEventMouseButton { Pressed: true }
            or InputEventScreenTouch { Pressed: true })
            _age = Math.Max(_age, Whole);
    }


    private double _age;

    /// <summary>Redraw while the book opens or a break is counting, and lay the
    /// buttons again when the tournament comes or goes.</summary>
    public override void _Process(double delta)
    {
        // Taken before _age advances, so the frame on which the opening ends still redraws once.
        bool was = _age < Whole;
        _age += delta;

        CupRest.Rehearse();
        bool at = CupRest.Now is not null;
        if (at) CupRest.Tick();
        // The redraw on the frame after a break ends (_restShown still true) clears the last drawn
        // break from the page.
        if (was || at || _restShown) QueueRedraw();
        _restShown = at;
        // Returns early so the same frame does not also run Relay against a button that is being
        // replaced.
        if (_again is not null && Cup != _againForTheCup) { LayAgain(_again.Position, _again.Size); return; }
        // A tournament offered after the page was laid, when no replay button exists, needs the
        // two-button layout, so the buttons are laid again.
        if (_again is null && Cup && !OffersAgain) Relay();
    }

    private void Relay()
    {
        OffersAgain = true;
        // Removes every button child, the door included, before LayButtons adds fresh ones;
        // OffersAgain is set first so the two-button branch is taken.
        foreach (var child in GetChildren()) if (child is Button) child.QueueFree();
        _again = null;
        LayButtons();
    }

    /// <summary>Progress of one moment of the opening, 0 unborn to 1 done.</summary>
    private float In(double from, double takes = 0.25) =>
        Mathf.Clamp((float)((_age - from) / takes), 0, 1);
    /// <summary>When the opening is over: after every round has come in.</summary>
    private double Whole => 1.6 + 0.1 * Rounds.Count;

    public override void _Draw()
    {
        // The table behind, dimmed as the book opens
        if (Dims)
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.5f * In(0, 0.25)));

        float h = _page.Size.Y;
        int corner = Mathf.RoundToInt(h * 0.018f);
        var paper = new StyleBoxFlat { BgColor = Navy, ShadowColor = new Color(0, 0, 0, 0.4f),
                                       ShadowSize = Mathf.RoundToInt(h * 0.03f),
                                       ShadowOffset = new Vector2(0, h * 0.008f), AntiAliasing = true };
        paper.SetCornerRadiusAll(corner);
        DrawStyleBox(paper, _page);

        DrawPeoplePage(h, corner);
        DrawAccountPage(h, corner);

        // A gold rule around the book, and where the two pages meet
        var rule = new StyleBoxFlat { DrawCenter = false, BorderColor = Gold, AntiAliasing = true };
        rule.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(h * 0.005f)));
        rule.SetCornerRadiusAll(corner);
        DrawStyleBox(rule, _page);
        float spine = Words.Rtl ? _people.Position.X : _people.End.X;
        DrawLine(new Vector2(spine, _page.Position.Y), new Vector2(spine, _page.End.Y),
                 Gold, Mathf.Max(2, h * 0.004f), true);

        DrawTheCrown();
    }

    /// <summary>The crown over the winners' figures, settling down from above
    /// them as the book opens.</summary>
    private void DrawTheCrown()
    {
        var piece = Tiles.Piece("crown");
        if (piece == null) return;
        // Only the white-tinted (house) figures hold the crown; it is centred over their combined
        // span and sized from the first holder's width.
        var holders = GetChildren().OfType<SeatPlate>().Where(plate => plate.Modulate == Colors.White).ToArray();
        if (holders.Length == 0) return;
        float left = holders.Min(plate => plate.Position.X);
        float right = holders.Max(plate => plate.Position.X + plate.Size.X);
        float top = holders.Min(plate => plate.Position.Y);
        float w = holders[0].Size.X * 0.72f;
        float h = w * piece.GetHeight() / piece.GetWidth();
        float settle = In(0.35, 0.3);
        // Starts 0.8 of the crown's height above its resting place and sinks into it while fading
        // in.
        float y = top - h * 0.86f - (1 - settle) * h * 0.8f;
        DrawTextureRect(piece, new Rect2((left + right - w) / 2, y, w, h), false,
                        new Color(1, 1, 1, settle));
    }

    private void DrawPeoplePage(float h, int corner)
    {
        var page = new StyleBoxFlat { BgColor = Navy, AntiAliasing = true };
        if (Words.Rtl) { page.CornerRadiusTopRight = corner; page.CornerRadiusBottomRight = corner; }
        else { page.CornerRadiusTopLeft = corner; page.CornerRadiusBottomLeft = corner; }
        DrawStyleBox(page, _people);

        // Two suns at the page's outer corners.
        float spot = h * 0.07f;
        float star = h * 0.02f + spot / 2;
        float cornerX = Words.Rtl ? _people.End.X - star : _people.Position.X + star;
        foreach (float cornerY in new[] { _people.Position.Y + star, _people.End.Y - star })
        {
            var at = new Vector2(cornerX, cornerY);
            // A drawn sun stands in whenever PanelSuns.Light returns false.
            if (!PanelSuns.Light(this, at, spot)) Kit.DrawSun(this, at, spot);
        }

        float rule = PeopleBottom + _people.Size.Y * 0.05f;
        DrawRule(new Vector2(_people.Position.X + _people.Size.X * 0.06f, rule),
                 _people.Size.X * 0.88f, GoldSoft, h);
        DrawBoard(rule + h * 0.02f, h);
    }

    /// <summary>The board under the people: a lane for each of the lanes, the
    /// rounds numbered above, a tile for each round in the lane it went to and
    /// a gold line joining them as the rounds come in.</summary>
    private void DrawBoard(float top, float h)
    {
        // Nothing is drawn without lanes or rounds; this also keeps the column width below from
        // dividing by zero rounds.
        if (Lanes.Length == 0 || Rounds.Count == 0) return;

        bool many = Lanes.Length > 2;
        float bottom = _people.End.Y - h * (many ? 0.05f : 0.07f);
        float numbers = h * (many ? 0.05f : 0.075f);
        float laneGap = many ? h * 0.012f : h * 0.04f;
        // The lane height shares what is left after the number row and gaps, capped at 0.11 of the
        // page height so that few lanes do not grow tall.
        float laneHigh = Mathf.Min((bottom - top - numbers - laneGap * (Lanes.Length - 1)) / Lanes.Length,
                                   h * 0.11f);
        float left = _people.Position.X + _people.Size.X * 0.04f;
        float wide = _people.Size.X * 0.92f;
        int words = Mathf.RoundToInt(h * (many ? 0.03f : 0.036f));
        float head = Lanes.Max(lane => Look.Serif.GetStringSize(lane, HorizontalAlignment.Left,
                                                                -1, words).X);
        // The heading column is as wide as the longest lane word plus padding, but no more than a
        // quarter of the board.
        head = Mathf.Min(head + h * 0.05f, wide * 0.24f);
        float column = (wide - head) / Rounds.Count;
        float at(int i)
        {
            float x = head + column * (i + 0.5f);
            return Words.Rtl ? left + wide - x : left + x;
        }

        float laneTop(int lane) => top + numbers + (laneHigh + laneGap) * lane;
        // With more than two lanes the gold line runs through the middle of the lane; with two it
        // runs along the lane's lower edge.
        float mast(int lane) => laneTop(lane) + laneHigh - (many ? laneHigh / 2 : 0);
        for (int lane = 0; lane < Lanes.Length; lane++)
        {
            var rect = new Rect2(left, laneTop(lane), wide, laneHigh);
            var light = new StyleBoxFlat { BgColor = NavyDeep,
                                           BorderColor = Gold with { A = 0.75f },
                                           AntiAliasing = true };
            light.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.0026f)));
            light.SetCornerRadiusAll(Mathf.RoundToInt(laneHigh / 2));
            DrawStyleBox(light, rect);

            // The lane's words stop short of the first tile, shrinking to fit
            // when they run long.
            float reach = head - h * 0.03f;
            float start = Words.Rtl ? left + wide - head : left + h * 0.024f;
            int size = Look.Fits(Look.Serif, Lanes[lane], words, reach);
            DrawString(Look.Serif, new Vector2(start, rect.Position.Y + laneHigh / 2 + size * 0.34f),
                       Lanes[lane], Words.Along(HorizontalAlignment.Left), reach, size, Cream);
        }
        float high = Mathf.Min(laneHigh * (many ? 0.96f : 1.1f), column * 1.25f);
        float star = Mathf.Min(high * (many ? 1.4f : 0.94f), column * 0.9f);
        // One more round appears every 0.1 s after 0.5 s, matching the start times of the tile
        // animations below.
        int shown = Rounds.Count == 0 ? 0 : Mathf.Clamp((int)((_age - 0.5) / 0.1) + 1, 0, Rounds.Count);

        int word = Mathf.RoundToInt(h * 0.03f);
        for (int i = 0; i < Rounds.Count; i++)
        {
            string number = Words.N(i + 1);
            DrawString(Look.Serif, new Vector2(at(i) - column / 2, top + numbers * 0.5f),
                       number, HorizontalAlignment.Center, column,
                       Look.Fits(Look.Serif, number, word, column), Cream);
        }

        // What each round shown so far wrote in the lanes it did not go to
        foreach (var (j, i) in Rounds.Select((tile, i) => (tile, i)))
        {
            var stretch = j.Cells;
            if (stretch == null) continue;
            for (int at_ = 0; at_ < Mathf.Min(stretch.Length, Lanes.Length); at_++)
            {
                // The round's own lane holds its tile, so only the other lanes get text, and only
                // once the round has been shown.
                if (at_ == j.Lane || i >= shown) continue;
                float y = laneTop(at_) + laneHigh / 2 + word * 0.34f;
                DrawString(Look.Serif, new Vector2(at(i) - column / 2, y), stretch[at_],
                           HorizontalAlignment.Center, column, word, CreamSoft);
            }
        }

        float center(int lane) => mast(lane);
        // Each segment joins a shown round to the next, so the line grows one round at a time;
        // shown - 1 segments for shown points.
        for (int at_ = 0; at_ < shown - 1; at_++)
        {
            var from = new Vector2(at(at_), center(Rounds[at_].Lane));
            var to = new Vector2(at(at_ + 1), center(Rounds[at_ + 1].Lane));
            if (Mathf.IsEqualApprox(from.Y, to.Y))                         // the same lane: straight across
                DrawLine(from, to, Gold, h * 0.0045f, true);
            else                                                           // another lane: an eased step
                DrawPolyline(Step(from, to), Gold, h * 0.0045f, true);
        }
        for (int i = 0; i < shown; i++)
            DrawCircle(new Vector2(at(i), center(Rounds[i].Lane)), h * 0.009f, Gold, true, -1, true);

        for (int shownAt = 0; shownAt < shown; shownAt++)
        {
            var tile = Rounds[shownAt];
            float grow = In(0.5 + shownAt * 0.1, 0.16);
            float lift = (1 - grow) * h * 0.02f;
            var rect = new Rect2(at(shownAt) - star / 2, laneTop(tile.Lane) + (laneHigh - high) / 2 - lift, star, high);
            DrawTile(tile, rect, h, grow);
        }
    }

    /// <summary>An eased step from one point to another: evenly across, and
    /// smoothly up or down between them.</summary>
    private static Vector2[] Step(Vector2 a, Vector2 b)
    {
        const int Parts = 13;
        var points = new Vector2[Parts];
        for (int at = 0; at < Parts; at++)
        {
            float u = (float)at / (Parts - 1);
            // The smoothstep 3u^2 - 2u^3 eases the vertical move while x advances evenly; 13
            // points are enough for a smooth curve at this size.
            points[at] = new Vector2(Mathf.Lerp(a.X, b.X, u), Mathf.Lerp(a.Y, b.Y, u * u * (3 - 2 * u)));
        }
        return points;
    }

    private void DrawTile(Tile tile, Rect2 rect, float h, float alpha)
    {
        // Tiles in the first lane, or carrying words for other lanes, get the heavier full-gold
        // border.
        bool bright = tile.Lane == 0 || tile.Cells != null;       // bordered in full gold
        var card = new StyleBoxFlat { BgColor = new Color("fbf0d6") with { A = alpha },
                                      BorderColor = (bright ? Gold : GoldSoft) with { A = alpha },
                                      AntiAliasing = true };
        card.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * (bright ? 0.004f : 0.0028f))));
        card.SetCornerRadiusAll(Mathf.RoundToInt(rect.Size.Y * 0.11f));
        DrawStyleBox(card, rect);

        float wide = rect.Size.X * 0.92f;
        if (tile.Mark is { } piece)
        {
            float pieceHigh = rect.Size.Y * 0.46f;
            float pieceWide = pieceHigh * piece.GetWidth() / piece.GetHeight();
            DrawTextureRect(piece, new Rect2(rect.Position.X + (rect.Size.X - pieceWide) / 2,
                                             rect.Position.Y + rect.Size.Y * 0.10f, pieceWide, pieceHigh),
                            false, new Color(1, 1, 1, alpha));
            int real = Look.Fits(Look.Bold, tile.Says, Mathf.RoundToInt(rect.Size.Y * 0.27f), wide);
            // Offset by 4% and given 92% of the width, so the centred text keeps an even margin on
            // each side.
            DrawString(Look.Bold, new Vector2(rect.Position.X + rect.Size.X * 0.04f,
                                              rect.End.Y - rect.Size.Y * 0.11f),
                       tile.Says, HorizontalAlignment.Center, wide, real, Ink with { A = alpha });
        }
        else
        {
            int size = Look.Fits(Look.Bold, tile.Says, Mathf.RoundToInt(rect.Size.Y * 0.42f), wide);
            DrawString(Look.Bold, new Vector2(rect.Position.X + rect.Size.X * 0.04f,
                                              rect.Position.Y + rect.Size.Y / 2 + size * 0.36f),
                       tile.Says, HorizontalAlignment.Center, wide, size, Ink with { A = alpha });
        }
        string? ribbon = tile.Ribbon;
        if (ribbon is not null)
        {
            float band = Mathf.Max(rect.Size.Y * 0.26f, h * 0.024f);
            // The sash overhangs the tile by 4% on each side and sits mostly above its top edge.
            var sash = new Rect2(rect.Position.X - rect.Size.X * 0.04f, rect.Position.Y - band * 0.72f,
                                 rect.Size.X * 1.08f, band);
            var sashBox = new StyleBoxFlat { BgColor = Ribbon with { A = alpha }, AntiAliasing = true };
            sashBox.SetCornerRadiusAll(Mathf.RoundToInt(band * 0.22f));
            DrawStyleBox(sashBox, sash);
            int size = Look.Fits(Look.Bold, ribbon, Mathf.RoundToInt(band * 0.72f), sash.Size.X * 0.94f);
            DrawString(Look.Bold, new Vector2(sash.Position.X + sash.Size.X * 0.03f,
                                              sash.Position.Y + band / 2 + size * 0.35f),
                       ribbon, HorizontalAlignment.Center, sash.Size.X * 0.94f, size, Cream with { A = alpha });
        }
    }

    private void DrawAccountPage(float h, int corner)
    {
        var page = new StyleBoxFlat { BgColor = Lost ? PaperLost : Paper, AntiAliasing = true };
        if (Words.Rtl) { page.CornerRadiusTopLeft = corner; page.CornerRadiusBottomLeft = corner; }
        else { page.CornerRadiusTopRight = corner; page.CornerRadiusBottomRight = corner; }
        DrawStyleBox(page, _account);
        DrawCorners();

        float w = _account.Size.X;
        float inner = _account.Position.X + w * 0.1f;
        float room = w * 0.8f;

        // The account is fit into its own page whatever it says: each thing
        // that can be said takes its share, and a long account is set a
        // little smaller than a short one, rather than running off the foot.
        var rest = CupRest.Now;
        bool hasPlaque = Plaque != null || rest != null;
        // Each item's share of the account's height, relative to h.
        float lines = 0.13f                                      // the account's title
                     + (Under != null ? 0.05f : 0)              // the line under the title
                     + (Standings.Count > 0
                            ? 0.058f * Standings.Count          // one line a standing
                            : 0.22f)                            // the score and its dots
                     + 0.04f                                    // the divider under it
                     + 0.062f * Ledger.Count                    // one line for each thing the account says
                     + (hasPlaque ? 0.12f : 0)                  // the plaque below the account
                     + (Plaque != null && rest != null ? 0.04f : 0)  // the break's words under a plaque
                     + 0.04f * Notes.Count                      // the notes
                     + (Badges.Count > 0 ? 0.1f : 0);
        const float room_ = 0.74f;                                 // of the page, above the buttons
        // Only shrinks, never grows. Example: a total share of 0.925 gives fit = 0.8, so every
        // line is drawn at 0.8 of its size.
        float fit = Mathf.Min(1, room_ / lines);
        float line = h * fit;
        // A third of the spare height goes above the account, leaving the rest below it.
        float y = _page.Position.Y + h * (0.06f + (room_ - lines * fit) / 3);

        Color ink = Lost ? Brown : Lapis;
        y += line * 0.13f;
        int size = Look.Fits(Look.Bold, Title, Mathf.RoundToInt(line * 0.105f), room);
        DrawString(Look.Bold, new Vector2(inner, y - line * 0.02f), Title,
                   HorizontalAlignment.Center, room, size, ink);

        if (Under is { } under)
        {
            y += line * 0.05f;
            DrawString(Look.Serif, new Vector2(inner, y - line * 0.008f), under,
                       HorizontalAlignment.Center, room, Look.Fits(Look.Serif, under,
                                                                   Mathf.RoundToInt(line * 0.036f), room), Ink);
        }

        if (Standings.Count > 0)
            y = DrawStandings(y, line, 0.058f, inner, room);         // every player's tally, the leader's line on the heavier face
        else
            y = DrawScore(y, line, 0.12f, 0.05f, 0.05f, inner, room, ink);

        // The divider sits three quarters of the way down its 0.04 share.
        y += line * 0.04f * 0.75f;
        DrawRule(new Vector2(inner, y), room, GoldSoft, line);
        y += line * 0.04f * 0.25f;

        for (int at = 0; at < Ledger.Count; at++)
        {
            y += line * 0.062f;
            DrawLedgerLine(Ledger[at], y - line * 0.016f, line, inner, room,
                           In(1 + at * 0.1, 0.25));
        }

        if (hasPlaque) y = DrawPlaque(y, line, 0.12f, inner, room, rest);

        foreach (var note in Notes)
        {
            y += line * 0.04f;
            DrawString(Look.Serif, new Vector2(inner, y - line * 0.01f), note,
                       HorizontalAlignment.Center, room,
                       Look.Fits(Look.Serif, note, Mathf.RoundToInt(line * 0.03f), room), InkSoft);
        }

        if (Badges.Count > 0)
            DrawBadges(y, line, 0.1f, inner, room);
    }

    /// <summary>The clasps at the four corners of the account page, each
    /// mirrored to its corner.</summary>
    private void DrawCorners()
    {
        var clasp = DoorView.DoorPicture("res://assets/skins/fereydun/table/book-corner.png");
        if (clasp == null) return;
        float h = _page.Size.Y * 0.17f;
        float clear = _page.Size.Y * 0.012f;
        float left = _account.Position.X + clear, right = _account.End.X - clear - h;
        float top = _account.Position.Y + clear, bottom = _account.End.Y - clear - h;
        // Dimmed back on a loss.
        var tint = Lost ? new Color(1, 1, 1, 0.6f) : Colors.White;
        DrawTextureRect(clasp, new Rect2(left, top, h, h), false, tint);
        // A negative width or height mirrors the texture, so one picture serves all four corners.
        DrawTextureRect(clasp, new Rect2(right, top, -h, h), false, tint);
        DrawTextureRect(clasp, new Rect2(left, bottom, h, -h), false, tint);
        DrawTextureRect(clasp, new Rect2(right, bottom, -h, -h), false, tint);
    }

    /// <summary>The score: the two totals counting up, a gold diamond between
    /// them, the names under each, and under those what was played to or the
    /// dots of the match. <returns>Where the page has come to.</returns></summary>
    private float DrawScore(float y, float u, float numbers, float names, float dots,
                            float inner, float room, Color ink)
    {
        float half = room / 2;
        int my = ScoreLeft, their = ScoreRight;
        string aside = NamesLeft, opposite = NamesRight;
        var lit = (Left: DotsLeft, Right: DotsRight);
        // In right-to-left the two sides swap, so that the player's own score stays on the inline
        // start.
        if (Words.Rtl) { (my, their) = (their, my); (aside, opposite) = (opposite, aside); lit = (lit.Right, lit.Left); }
        float spring = In(0.8, 0.5);

        y += u * numbers;
        int size = Mathf.RoundToInt(u * 0.105f);
        DrawString(Look.Bold, new Vector2(inner, y - u * 0.012f), Counted(my, spring),
                   HorizontalAlignment.Center, half, size, ink);
        DrawString(Look.Bold, new Vector2(inner + half, y - u * 0.012f), Counted(their, spring),
                   HorizontalAlignment.Center, half, size, ink);
        DrawDiamond(new Vector2(inner + half, y - u * 0.05f), u * 0.018f, Gold);

        y += u * names;
        foreach (var (column, x) in new[] { (aside, inner), (opposite, inner + half) })
            DrawString(Look.Bold, new Vector2(x, y - u * 0.012f), column,
                       HorizontalAlignment.Center, half,
                       Look.Fits(Look.Bold, column, Mathf.RoundToInt(u * 0.034f), half * 0.96f), Ink);

        y += u * dots;
        if (PlayedTo is { } orBeenAt)
        {
            DrawLine(new Vector2(inner, y - u * 0.04f), new Vector2(inner + room, y - u * 0.04f),
                     Gold, u * 0.008f, true);
            DrawDiamond(new Vector2(Words.Rtl ? inner : inner + room, y - u * 0.04f), u * 0.012f, GoldSoft);
            DrawString(Look.Serif, new Vector2(inner, y - u * 0.002f), orBeenAt,
                       HorizontalAlignment.Center, room,
                       Look.Fits(Look.Serif, orBeenAt, Mathf.RoundToInt(u * 0.03f), room), InkSoft);
        }
        else
        {
            DrawDots(inner + half / 2, y - u * 0.02f, lit.Left, u, half);
            DrawDots(inner + half * 1.5f, y - u * 0.02f, lit.Right, u, half);
        }
        return y;
    }

    /// <summary>A score as far as it has counted up by now.</summary>
    private static string Counted(int number, float share) =>
        Words.N(share >= 1 ? number : Mathf.RoundToInt(number * share));

    /// <summary>The dots of the match, the first <paramref name="lit"/> of
    /// them filled, shrunk to fit the room.</summary>
    private void DrawDots(float centre, float y, int lit, float u, float room)
    {
        if (ToWin <= 0) return;
        // Dots shrink when ToWin is large so the row fits in its half. Example: room 200 and ToWin
        // 25 give 200/80 = 2.5 per dot.
        float dot = Mathf.Min(u * 0.014f, room / (ToWin * 3.2f));
        float step = dot * 2.8f;
        float start = centre - step * (ToWin - 1) / 2;
        for (int i = 0; i < ToWin; i++)
        {
            var at = new Vector2(start + i * step, y);
            if (i < lit) DrawCircle(at, dot, Gold, true, -1, true);
            DrawArc(at, dot, 0, Mathf.Tau, 28, GoldSoft, Mathf.Max(1.2f, u * 0.0035f), true);
        }
    }

    /// <summary>A match of three or more, a line a player, the leader on the
    /// heavier face, each with the dots of the marks won beside the name.
    /// <returns>Where the page has come to.</returns></summary>
    private float DrawStandings(float y, float u, float standing, float inner, float room)
    {
        int word = Mathf.RoundToInt(u * 0.04f);
        float dot = u * 0.015f;
        float step = dot * 2.8f;
        // The width the dot row takes, used to keep the name clear of it; it is laid out for ToWin
        // even when a player has won more.
        float row = step * (ToWin - 1) + dot * 2;
        for (int at = 0; at < Standings.Count; at++)
        {
            y += u * standing;
            var (name, won) = Standings[at];
            // The first standing is drawn as the leader, so the list is taken to be in ranking
            // order.
            var face = at == 0 ? Look.Bold : Look.Serif;     // the leader's line heavier
            float width = room - row - u * 0.03f;
            DrawString(face, new Vector2(Words.Rtl ? inner + row + u * 0.03f : inner, y - u * 0.014f),
                       name, Words.Along(HorizontalAlignment.Left), width,
                       Look.Fits(face, name, word, width), Ink);
            float start = Words.Rtl ? inner + dot : inner + room - row + dot;
            for (int i = 0; i < ToWin; i++)
            {
                var at_ = new Vector2(start + i * step, y - u * 0.026f);
                if (i < won) DrawCircle(at_, dot, Gold, true, -1, true);
                DrawArc(at_, dot, 0, Mathf.Tau, 28, GoldSoft, Mathf.Max(1.2f, u * 0.0035f), true);
            }
        }
        return y;
    }

    /// <summary>A word and its value, behind a small mark when there is one;
    /// a dotted run between the words and the numbers.</summary>
    private void DrawLedgerLine(Line line, float y, float u, float inner, float room, float alpha)
    {
        int word = Mathf.RoundToInt(u * 0.042f);
        float mark = u * 0.044f;
        float markSpace = mark * 1.35f;                         // the mark and some room after it
        float words = Words.Rtl ? inner : inner + markSpace;    // clear of the mark, whatever the column
        // Word column 52% of the room, value column 30%, and the dotted run uses the 26% between
        // them.
        float size = room * 0.52f - markSpace;                  // clear of the dots too
        var ink = Ink with { A = alpha };
        var mine = (line.Bad ? Loss : Ink) with { A = alpha };
        DrawString(Look.Serif, new Vector2(Words.Rtl ? inner + room - markSpace - size : words, y),
                   line.Word, Words.Along(HorizontalAlignment.Left), size,
                   Look.Fits(Look.Serif, line.Word, word, size), ink);
        float value = room * 0.3f;
        DrawString(Look.Bold, new Vector2(Words.Rtl ? inner : inner + room - value, y), line.Value,
                   Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right, value,
                   Look.Fits(Look.Bold, line.Value, word, value), mine);


        // The dotted run between the two columns.
        float runStart = inner + room * (Words.Rtl ? 0.32f : 0.42f);
        float runWidth = room * 0.26f;
        float dot = Mathf.Max(1, u * 0.0035f);
        for (float at = 0; at <= runWidth; at += u * 0.022f)
            DrawCircle(new Vector2(runStart + at, y - word * 0.05f), dot, InkSoft with { A = alpha * 0.8f }, true, -1, true);

        var center = new Vector2(Words.Rtl ? inner + room - mark * 0.55f : inner + mark * 0.55f,
                                 y - word * 0.32f);
        if (alpha < 0.5f) return;                  // the mark comes in once the line is half in
        switch (line.Sign)
        {
            case Sign.Coin: Tiles.DrawCoin(this, center, mark * 1.05f, 1); break;
            case Sign.Farr: Tiles.DrawFarr(this, center, mark * 1.15f); break;
            case Sign.Flame:
                Brush.Flame(this, center + new Vector2(0, mark * 0.55f), Vector2.Up,
                            mark * 1.1f, mark * 0.72f, 0, new Color("e8791c"));
                Brush.Flame(this, center + new Vector2(0, mark * 0.55f), Vector2.Up,
                            mark * 0.62f, mark * 0.4f, 0, new Color("ffd46a"));
                break;
        }
    }

    /// <summary>The plaque under the account: its heading and what it says, or
    /// a break's when there is one; with both, the break's words under it.
    /// <returns>Where the page has come to.</returns></summary>
    private float DrawPlaque(float y, float u, float plaque, float inner, float room,
                             CupRest.Break? rest)
    {
        var band = new Rect2(inner, y + u * 0.018f, room, u * (plaque - 0.022f));
        var box = new StyleBoxFlat { BgColor = new Color("1a2f7a"), BorderColor = Gold, AntiAliasing = true };
        box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(u * 0.004f)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(band.Size.Y * 0.32f));
        DrawStyleBox(box, band);

        // A plaque's heading stands over the break's heading; without a plaque
        // the break's heading stands over what it says.
        string topLine = Plaque?.Heading ?? (rest != null ? CupRest.Heading(rest) : "");
        string? bottomLine = Plaque != null ? (rest != null ? CupRest.Heading(rest) : Plaque.Value.Said)
                                            : (rest != null ? CupRest.Said(rest) : null);
        if (Plaque != null && rest != null)
        {
            string said = CupRest.Said(rest);
            DrawString(Look.Serif, new Vector2(inner, y + u * (plaque + 0.03f)), said,
                       HorizontalAlignment.Center, room,
                       Look.Fits(Look.Serif, said, Mathf.RoundToInt(u * 0.03f), room),
                       CupRest.Ink(rest, InkSoft));
        }

        float size = room * 0.92f;
        float plateInner = inner + room * 0.04f;
        // With one line only, it is centred lower on the plate.
        if (bottomLine is null)
        {
            DrawString(Look.Bold, new Vector2(plateInner, band.Position.Y + band.Size.Y * 0.62f),
                       topLine, HorizontalAlignment.Center, size,
                       Look.Fits(Look.Bold, topLine, Mathf.RoundToInt(u * 0.036f), size), Cream);
            return y + u * plaque;
        }
        DrawString(Look.Bold, new Vector2(plateInner, band.Position.Y + band.Size.Y * 0.44f),
                   topLine, HorizontalAlignment.Center, size,
                   Look.Fits(Look.Bold, topLine, Mathf.RoundToInt(u * 0.034f), size), Cream);
        DrawString(Look.Serif, new Vector2(plateInner, band.Position.Y + band.Size.Y * 0.82f),
                   bottomLine, HorizontalAlignment.Center, size,
                   Look.Fits(Look.Serif, bottomLine, Mathf.RoundToInt(u * 0.029f), size), Cream);
        return y + u * (plaque + (Plaque != null && rest != null ? 0.04f : 0));
    }
    

    private void DrawBadges(float y, float u, float medal, float inner, float room)
    {
        // Each badge gets an equal slot of at most 0.24 u, narrower when many must fit. Called
        // only with a non-empty list, so the division is safe.
        float ribbon = Mathf.Min(u * 0.24f, room / Badges.Count);
        float medal_ = Mathf.Min(u * 0.03f, ribbon * 0.3f);
        float left = inner + (room - ribbon * Badges.Count) / 2;
        for (int i = 0; i < Badges.Count; i++)
        {
            // Read from the end in right-to-left, so the first badge stays on the inline start.
            var (name, levelHeld) = Badges[Words.Rtl ? Badges.Count - 1 - i : i];
            var at_ = new Vector2(left + ribbon * (i + 0.5f), y + u * 0.04f);
            BadgeArt.Draw(this, at_, medal_, name, levelHeld, null);
            string title = BadgeArt.Name(name);
            int sz = Look.Fits(Look.Serif, title, Mathf.RoundToInt(u * 0.026f), ribbon * 0.94f);
            DrawString(Look.Serif, new Vector2(at_.X - ribbon * 0.47f, y + u * (medal - 0.006f)), title,
                       HorizontalAlignment.Center, ribbon * 0.94f, sz, InkSoft);
        }
    }

    private void DrawRule(Vector2 at, float wide, Color ink, float u)
    {
        // The rule breaks around its centre so that the diamond sits in the gap.
        float y = at.Y, mid = at.X + wide / 2, thin = u * 0.022f;
        float dot = Mathf.Max(1, u * 0.0028f);
        DrawLine(new Vector2(at.X, y), new Vector2(mid - thin, y), ink, dot, true);
        DrawLine(new Vector2(mid + thin, y), new Vector2(at.X + wide, y), ink, dot, true);
        DrawDiamond(new Vector2(mid, y), u * 0.012f, Gold);
    }

    private void DrawDiamond(Vector2 at, float r, Color ink) =>
        DrawColoredPolygon(new[] { at + new Vector2(0, -r), at + new Vector2(r * 0.8f, 0),
                                    at + new Vector2(0, r), at + new Vector2(-r * 0.8f, 0) }, ink);
}
