/*
 * Draws a full-screen leaderboard page. A shelf on the reading-start side shows the player's rank,
 * farr and the road of ranks. Beside it, a fan of tab cards chooses a page (the road, the world or
 * one rank's board, friends, and the hall for Hokm), and the page is drawn into a scrolling
 * column. All data is read from the WiredTable in Wire and the per-game board it hands out. Ask
 * requests data, and _Process rebuilds everything through Build whenever the summed version
 * numbers differ from _drawn, so the handlers that change _tab, _rank, _hallBoard or _hallWindow
 * set _drawn to -1 and call Ask. A --ladder-sample launch flag replaces the house with a table fed
 * made-up lines by Sample, and further flags choose the tab, rank, hall board, card or scroll
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>The leaderboard and the road: our place on it, where we might go, and the
/// boards. A page, full screen, shown over whatever was behind it.</summary>
public partial class LadderView : Control
{
    /// <summary>The hall's ten boards, in their words, named for what each counts.</summary>
    private static readonly Dictionary<string, string> HallNames = new()
    {
        ["games"] = "the tireless",
        ["won"] = "the victor",
        ["lost"] = "the patient stone",
        ["kots"] = "the kot giver",
        ["kotted"] = "the kot taker",
        ["shahkots"] = "the hakem's bane",
        ["streak"] = "fire in hand",
        ["comeback"] = "the great return",
        ["hakem"] = "master hakem",
        ["sharp"] = "the sharp hand",
    };

    /// <summary>Closed when the page is left; SignIn when a sign-in is asked for.</summary>
    [Signal] public delegate void ClosedEventHandler();

    /// <summary>
    /// Raised by both sign-in plaques: the one under the shelf in AddMyRank and the one on the
    /// friends page when nobody is signed in. The page itself does nothing further after emitting
    /// it.
    /// </summary>
    [Signal] public delegate void SignInEventHandler();

    /// <summary>The hall's window: week or all.</summary>
    private string _hallWindow = "week";

    /// <summary>Which hall board is shown alone, or null for all ten.</summary>
    private string _hallBoard;

    /// <summary>How many rounds a finished game, by its id, was played to, where known.</summary>
    internal static readonly Dictionary<long, int> GameTo = [];

    /// <summary>The fewest games in a window the sharp hand's board asks for.</summary>
    private int SharpFloor => _hallWindow == "all" ? 100 : 20;

    /// <summary>Asks the house for the current window's boards, or the one board shown.</summary>
    private void AskHall()
    {
        // With one board focused, only that board's rows are asked for, in the current window.
        // Otherwise the one-argument call asks for the window's whole set of leaders.
        if (_hallBoard is { } one)
        {
            Wire.AskTalar(_hallWindow, one);
            return;
        }
        Wire.AskTalar(_hallWindow);
    }

    /// <summary>Puts one board, or all ten when null, on the page, in a window.</summary>
    private void ShowHall(string board, string window = null)
    {
        // A null board returns to the ten-tile grid, and a null window keeps the current one. So
        // the back pill and a tile tap both keep the week or all-time choice, while a window pill
        // changes only the window.
        _hallBoard = board;
        _hallWindow = window ?? _hallWindow;
        // Setting _fresh makes the new page start at its own place instead of the old scroll
        // offset, and _drawn = -1 makes the next _Process rebuild the page even if no version
        // moved.
        _fresh = true;
        _drawn = -1;
        Ask();
    }

    /// <summary>The words a board's value is said in.</summary>
    private static string HallValue(string board, int value) => board switch
    {
        "games" => Words.T("{0} games", value),
        "won" => Words.T("{0} won", value),
        "lost" => Words.T("{0} lost", value),
        "kots" => Words.T("{0} kots given", value),
        "kotted" => Words.T("{0} kots taken", value),
        "shahkots" => Words.T("{0} kots on a hakem", value),
        "streak" => Words.T("{0} wins in a row", value),
        "comeback" => Words.T("{0} comebacks", value),
        "hakem" => Words.T("{0} rounds as hakem", value),
        _ => Words.T("{0}% won", (value + 5) / 10),
    };

    /// <summary>The window the hall page says itself in.</summary>
    private string HallSaid(WiredTable wire)
        => _hallWindow == "all"
            ? Words.T("all time")
            : (_hallBoard is { } board ? wire?.Talar(_hallWindow, board)?.Week : wire?.Talar(_hallWindow)?.Week)
                is { } week and > 0
                ? Words.T("week {0}", week)
                : Words.T("this week");

    /// <summary>The hall, on the page: the ten boards' leaders, or, once one stands at the
    /// head, that board's rows, or what the house has not said yet.</summary>
    private void AddHall(VBoxContainer column, WiredTable wire, float wide)
    {
        // The window pills, with the way back when a board is focused, head the column in both
        // views.
        column.AddChild(HallPills(wide));
        // Only a hung-up or unreached connection shows the house's silence. Otherwise a missing
        // board just means no answer has been heard yet, and the page says it is still asking.
        var unanswered = wire?.HungUp is true || wire?.Unreached is true
            ? "the house did not answer" : "asking the house for the hall";
        // Focused view: the one board's full rows, or a message when its lines are missing or
        // empty.
        if (_hallBoard is { } focus)
        {
            var talar = wire?.Talar(_hallWindow, focus);
            // Null means nothing has been heard for this board and window; an empty Rows list
            // means the house answered with nobody on it. The two get different messages.
            if (talar is null)
            {
                column.AddChild(PatoqView.Label(unanswered, Body, Tiles.InkSoft, Look.Serif, wide));
                return;
            }
            if (talar.Rows.Count == 0)
            {
                // An empty sharp board says how many games it needs. SharpFloor follows
                // _hallWindow, so this reads 20 in the week window and 100 for all time.
                column.AddChild(PatoqView.Label(focus == "sharp"
                        ? Words.T("nobody has played the {0} games this board asks for yet", SharpFloor)
                        : "nobody is on this board yet",
                    Body, Tiles.InkSoft, Look.Serif, wide));
                return;
            }
            // A row is drawn as the player's when its place equals the place the board reports for
            // the player.
            foreach (var row in talar.Rows)
                column.AddChild(HallRow(focus, row,
                    row.Place == talar.Place, wide));
            return;
        }
        // Unfocused view: the window's set holds one leading row per board. A board with no entry
        // in Leads gets a tile that says nobody yet.
        var set = wire?.Talar(_hallWindow);
        if (set is null)
        {
            column.AddChild(PatoqView.Label(unanswered, Body, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        // One gap serves as both grid separations and is taken out of the width, so two tiles and
        // one gap fill the column exactly. With wide 800 and a gap of 14, each tile is 393 wide.
        var gap = (H * 0.014f);
        var grid = new GridContainer
        {
            Columns = 2,
            CustomMinimumSize = new Vector2(wide, 0),
        };
        grid.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(gap));
        grid.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(gap));
        // Tiles follow TalarLines.Boards' order, two to a row, and each one looks up its own
        // leader by key.
        foreach (var board in TalarLines.Boards)
            grid.AddChild(HallTile(board,
                set.Leads.TryGetValue(board, out var lead) ? lead : null,
                (wide - gap) / 2f));
        column.AddChild(grid);
    }

    /// <summary>The window, and the way back to all ten boards when one is shown.</summary>
    private Control HallPills(float wide)
    {
        // A centred row whose height is 7% of H. The back button, when present, is added first, so
        // it sits at the reading start.
        var row = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(wide, H * 0.07f),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.014f));
        // The way back to all ten boards exists only while one board is focused.
        if (_hallBoard is not null)
        {
            var back = Kit.Fitting("all ten boards", H, H * 0.2f, Kit.Kind.Plain);
            back.MouseDefaultCursorShape = CursorShape.PointingHand;
            back.Pressed += () => ShowHall(null, null);
            row.AddChild(back);
        }
        // The current window's pill is drawn plain and takes no press. The other pill is quiet and
        // switches the window while keeping whichever board is focused.
        foreach (var (window, name) in new[] { ("week", "this week"), ("all", "all time") })
        {
            var on = window == _hallWindow;
            var pill = Kit.Fitting(name, H, H * 0.2f,
                on ? Kit.Kind.Plain : Kit.Kind.Quiet);
            if (!on)
            {
                pill.MouseDefaultCursorShape = CursorShape.PointingHand;
                // window is the loop's own deconstructed variable, so each pill's lambda keeps its
                // own window value.
                pill.Pressed += () => ShowHall(_hallBoard, window);
            }
            row.AddChild(pill);
        }
        return row;
    }

    /// <summary>One board's tile: its name, and who stands at its head. Anyone's, not
    /// the player's: the hall is the whole house's.</summary>
    private Control HallTile(string board, TalarRow? lead, float wide)
    {
        // H and Small are read once here, so the paint closure uses the sizes from when the tile
        // was built. A resize rebuilds the page anyway, because Resized sets _drawn to -1.
        var h = H;
        var small = Small;
        // The leader's name is bolded when their account is HallMe. With no leader the comparison
        // is against null and is false, so nothing is bolded.
        var mine = lead?.Account == HallMe;
        var tile = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.125f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        tile.Paint = (on, size) =>
        {
            Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, lead is not null);
            var along = Words.Along(HorizontalAlignment.Left);
            // portrait is the avatar's radius, so the avatar spans portrait*2 from start, and the
            // words begin 0.16 of the height after it. With a tile 100 high, the avatar runs from
            // 18 to 78 and the words start at 94.
            var portrait = size.Y * 0.3f;
            var start = size.Y * 0.18f;
            var wordsAt = start + portrait * 2f + size.Y * 0.16f;
            var wordsWide = size.X - wordsAt - start;
            // The board's name comes from HallNames by key; the board keys are expected to be
            // among its ten entries.
            PatoqView.Write(on, Look.Bold, Words.T(HallNames[board]), Mathf.RoundToInt(h * 0.024f),
                Tiles.Cobalt, At(wordsAt, wordsWide, size), wordsWide, size.Y * 0.34f, along);
            // An empty board still draws a blank avatar, passing true as the last argument where a
            // leader's call passes false, and writes nobody yet where a name would go.
            if (lead is not { } leader)
            {
                Look.DrawAvatar(on, new Vector2(At(start, portrait * 2f, size) + portrait, size.Y / 2f),
                    portrait, string.Empty, null, true);
                PatoqView.Write(on, Look.Serif, Words.T("nobody yet"), small, Tiles.InkSoft,
                    At(wordsAt, wordsWide, size), wordsWide, size.Y * 0.64f, along);
                return;
            }
            // A leader with no face string of their own gets the portrait Tiles.PortraitFor picks
            // from their handle.
            Look.DrawAvatar(on, new Vector2(At(start, portrait * 2f, size) + portrait, size.Y / 2f),
                portrait, leader.Handle, FaceArt.Of(
                    leader.Face is { Length: > 0 } face ? face : Tiles.PortraitFor(leader.Handle)), false);
            // The name sits at 62% of the height and the board's value under it at 86%, both
            // starting at wordsAt on the reading side.
            PatoqView.Write(on, mine ? Look.Bold : Look.Serif, leader.Handle, small,
                Tiles.Ink, At(wordsAt, wordsWide, size), wordsWide, size.Y * 0.62f, along);
            PatoqView.Write(on, Look.Serif, HallValue(board, leader.Value),
                Mathf.RoundToInt(h * 0.02f), Tiles.InkSoft,
                At(wordsAt, wordsWide, size), wordsWide, size.Y * 0.86f, along);
        };
        // The hit function returns 0 for every point, so the whole tile is tappable, and a tap
        // focuses this board in the current window.
        OnTap(tile, _ => 0, _ => ShowHall(board, null));
        return tile;
    }

    /// <summary>The house's id for the player on screen: themselves, when signed in,
    /// and in the sample, the tenth of the dozen sampled rows.</summary>
    private long HallMe => (!_sample ? Wire?.MyAccount is > 0 and var mine ? mine : -1L : 109L);

    /// <summary>One board's row, whole: its place, its face and its name, and what the
    /// board counts, and over how many games.</summary>
    private Control HallRow(string board, TalarRow row, bool mine, float wide)
    {
        var h = H;
        var small = Small;
        var line = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.064f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        line.Paint = (on, size) =>
        {
            // The highlighted card is used when the caller flagged this row as the player's own
            // place.
            Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, mine);
            var along = Words.Along(HorizontalAlignment.Left);
            var aside = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // ink is the baseline that centres one line of small text: half the row's height plus
            // about a third of the font size.
            var ink = size.Y * 0.5f + small * 0.36f;
            var coin = size.Y * 0.36f;
            // The place coin stands at the reading start, a fifth of the height in, with the place
            // number written on it.
            PatoqView.DrawCoin(on, new Vector2(
                At(size.Y * 0.2f, coin * 2f, size) + coin, size.Y / 2f),
                coin, row.Place, Words.N(row.Place));
            var portrait = size.Y * 0.34f;
            // The avatar starts after the coin, with a gap of a fifth of the row's height on each
            // side of the coin.
            var startOfPortrait = size.Y * 0.2f + coin * 2f + size.Y * 0.2f;
            Look.DrawAvatar(on, new Vector2(
                At(startOfPortrait, portrait * 2f, size) + portrait, size.Y / 2f),
                portrait, row.Handle, FaceArt.Of(
                    row.Face is { Length: > 0 } face ? face : Tiles.PortraitFor(row.Handle)), false);
            var wordsAt = startOfPortrait + portrait * 2f + size.Y * 0.2f;
            var valueWide = size.X * 0.34f;
            // The name gets whatever is left between the avatar and the value block, less a margin
            // of half the row's height.
            var nameWide = size.X - wordsAt - valueWide - size.Y * 0.5f;
            PatoqView.Write(on, mine ? Look.Bold : Look.Serif, row.Handle, small,
                mine ? Tiles.Cobalt : Tiles.Ink, At(wordsAt, nameWide, size), nameWide, ink, along);
            // For the sharp board, HallValue adds five and divides by ten, so a value of 684 reads
            // as 68% won and 685 as 69%.
            var value = HallValue(board, row.Value);
            // The games board's value already counts games, so its rows leave the tally off. The
            // value then drops to the middle baseline instead of the upper line.
            var tally = board == "games" ? string.Empty : Words.T("{0} games", row.Games);
            PatoqView.Write(on, Look.Bold, value, Mathf.RoundToInt(h * 0.022f), Tiles.Cobalt,
                At(size.X - size.Y * 0.4f - valueWide, valueWide, size), valueWide,
                tally.Length == 0 ? ink : size.Y * 0.42f, aside);
            if (tally.Length > 0)
                PatoqView.Write(on, Look.Serif, tally, Mathf.RoundToInt(h * 0.018f), Tiles.InkSoft,
                    At(size.X - size.Y * 0.4f - valueWide, valueWide, size), valueWide,
                    size.Y * 0.8f, aside);
        };
        // Rows without an account are not tappable; only a known account opens a player card.
        if (row.Account > 0)
            OnTap(line, _ => 0, _ => OpenCard(row.Account, row.Handle, mine));
        return line;
    }

    /// <summary>The player's own place on the shown board, or how many games they have
    /// yet to play for it.</summary>
    private void AddHallMine(TalarBoard board, Rect2 where)
    {
        // There are three cases. The player has a place. Or the board is sharp and the player has
        // not played enough: 14 weekly games against the floor of 20 gives "6 more games". Or the
        // player is simply not on the board.
        var said = board.Place is { } place ? Words.T("your place: {0}", place)
            : board.Board == "sharp" && board.Games < SharpFloor
                ? Words.T("{0} more games and your share counts", SharpFloor - board.Games)
                : Words.T("you are not on this board yet");
        // A value is shown when the player is placed or has counted anything. An unplaced zero
        // shows nothing, and the sentence then takes the whole width.
        var shown = board.Place is not null || board.Value > 0
            ? HallValue(board.Board, board.Value)
            : string.Empty;
        var h = H;
        var small = Small;
        var room = new Drawn
        {
            Position = where.Position,
            Size = where.Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        room.Paint = (on, size) =>
        {
            var along = Words.Along(HorizontalAlignment.Left);
            var aside = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            // The navy card's shadow and corner radius are fractions of H, with the shadow never
            // thinner than 2 pixels.
            var card = new StyleBoxFlat { BgColor = Kit.Navy,
                ShadowColor = new Color(0, 0, 0, 0.2f),
                ShadowSize = Mathf.Max(2, Mathf.RoundToInt(h * 0.006f)),
                ShadowOffset = new Vector2(0, h * 0.003f), AntiAliasing = true };
            card.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
            on.DrawStyleBox(card, new Rect2(Vector2.Zero, size));
            var ink = size.Y * 0.5f + small * 0.36f;
            var sides = size.Y * 0.4f;
            // Without a value, the sentence spans the card between the side margins. With a value,
            // the sentence takes 58% and the value takes the last 32% at the reading end.
            var wide = shown.Length == 0 ? size.X - sides * 2f : size.X * 0.58f;
            PatoqView.Write(on, Look.Bold, said, small, Kit.OnNavy, At(sides, wide, size), wide, ink, along);
            var valueWide = size.X * 0.32f;
            PatoqView.Write(on, Look.Bold, shown, small, Kit.OnNavy,
                At(size.X - sides - valueWide, valueWide, size), valueWide, ink, aside);
        };
        // The card is added to the page at an absolute rectangle, not into the scrolling column,
        // so it stays put under the column while the rows scroll.
        AddChild(room);
    }

    /// <summary>The ten boards for the sample, in both windows: a dozen names, the
    /// player's among them unless the sample is of a new account.</summary>
    private void SampleHall(WiredTable wire, string me, bool fresh)
    {
        // Twelve names. The tenth (index 9) is the player's own name unless the sample is of a new
        // account, which matches the account id 109 that HallMe uses in the sample.
        var names = new[] { "Sara", "Kaveh", "Neda", "Omid", "Babak", "Reza", "Mina",
            "Ali Reza", "Parisa", fresh ? "Dariush" : me, "Shirin", "Arash" };
        // These are base values for the week window. The all-time window multiplies them by six,
        // except sharp, whose value is a share and stays as is.
        var one = new Dictionary<string, int> { ["games"] = 212, ["won"] = 131, ["lost"] = 96,
            ["kots"] = 44, ["kotted"] = 37, ["shahkots"] = 9, ["streak"] = 11, ["comeback"] = 14,
            ["hakem"] = 388, ["sharp"] = 684 };
        foreach (var window in new[] { "week", "all" })
        {
            // All-time numbers, including games counts and the head's total, are six times the
            // weekly ones.
            var multiple = window == "all" ? 6 : 1;
            // One Leaders line per window opens that window's set. Each board is then heard as a
            // leading row, a head line, twelve rows and the player's own line.
            wire.Overhear(TalarLines.Leaders(window, 3, TalarLines.Boards.Length));
            for (var board = 0; board < TalarLines.Boards.Length; board++)
            {
                var name = TalarLines.Boards[board];
                // The leader moves five places per board, wrapping at twelve: board 0 is led by
                // index 2, board 1 by 7, board 2 by 0. So different names head different boards.
                var leader = (board * 5 + 2) % names.Length;
                var value = name == "sharp" ? one[name] : one[name] * multiple;
                wire.Overhear(TalarLines.Lead(name,
                    new TalarRow(1, 100 + leader, value, 212 * multiple, string.Empty, names[leader])));
                wire.Overhear(TalarLines.Head(window, name, 3, names.Length, 640 * multiple));
                // Row k goes to the name k places after the leader. Values fall by a fourteenth of
                // the lead per place (at least 1) and never go below 1; on sharp they fall by 17 a
                // place instead. A lead of 131 gives 131, 122, 113 and so on.
                for (var pygmalion = 0; pygmalion < names.Length; pygmalion++)
                {
                    var him = (leader + pygmalion) % names.Length;
                    var on = name == "sharp" ? value - pygmalion * 17
                        : Math.Max(1, value - pygmalion * Math.Max(1, value / 14));
                    wire.Overhear(TalarLines.Row(new TalarRow(pygmalion + 1, 100 + him, on,
                        (212 - pygmalion * 9) * multiple, string.Empty, names[him])));
                }
                // mine is how many places after the leader index 9 comes, so the player's line
                // repeats the numbers of that row. With leader 2, index 9 is at offset 7, which is
                // place 8.
                var mine = (9 - leader + names.Length) % names.Length;
                // A new account hears a line with no place and zeros, which AddHallMine shows as
                // not being on the board.
                wire.Overhear(fresh ? TalarLines.Mine(name, null, 0, 0)
                    : TalarLines.Mine(name, mine + 1,
                        name == "sharp" ? value - mine * 17
                        : Math.Max(1, value - mine * Math.Max(1, value / 14)),
                        (212 - mine * 9) * multiple));
            }
        }
    }

    /// <summary>The table the boards are asked over; setting it asks again and redraws.</summary>
    public WiredTable Wire
    {
        get => _wire;
        set
        {
            // Replacing the table marks the page for a rebuild and asks at once. _sinceAsked is
            // reset after that, so the twenty-second timer counts from this ask.
            _wire = value;
            _drawn = -1;
            Ask();
            _sinceAsked = 0;
        }
    }

    private float W => Size.X;
    /// <summary>
    /// H is the layout unit that every size on the page is a fraction of. Extra is the height
    /// beyond it, which the shelf, the side and the footer note absorb, so taller screens grow
    /// downward.
    /// </summary>
    private float H => Kit.Unit(Size);
    private float Extra => Size.Y - H;
    private float Safe => TableLayout.Of(this).Safe;
    /// <summary>
    /// Small and Body are the two text sizes, about 2.6% and 3% of H: 26 and 30 pixels at an H of
    /// 1000.
    /// </summary>
    private int Small => Mathf.RoundToInt(H * 0.026f);
    private int Body => Mathf.RoundToInt(H * 0.03f);

    /// <summary>The shelf our own rank stands on, and the side the page sits in beside it.</summary>
    private Rect2 Shelf => new(Safe + H * 0.03f, H * 0.15f,
        Mathf.Clamp(W * 0.3f, H * 0.52f, H * 0.66f), H * 0.82f + Extra);
    private Rect2 Side
    {
        get
        {
            // The side starts 0.06 H past the shelf's end and runs to the safe margin less 0.045
            // H. With Safe 0, H 1000 and W 2000, the shelf is 600 wide starting at 30, so the side
            // runs from 690 to 1955.
            var at = Shelf.End.X + H * 0.06f;
            return new Rect2(at, H * 0.13f, W - Safe - H * 0.045f - at, H * 0.85f + Extra);
        }
    }

    /// <summary>The green a won game and a farr gained are written in.</summary>
    private static readonly Color Won = new("2e6e52");

    /// <summary>Where a span starting at <paramref name="start"/> on the reading side
    /// begins, counted from the left.</summary>
    private static float At(float start, float width, Vector2 size)
        => Words.Rtl ? size.X - start - width : start;

    /// <summary>
    /// Claiming every point, together with MouseFilter Stop set in _Ready, keeps pointer input from
    /// reaching whatever the page is shown over.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this);
        // The back gesture is always reported as handled, whether it steps out of a hall board or
        // closes the page.
        GoBack.On(this, () =>
        {
            // A detail gives its own way back, before the hall it stands in is left.
            if (_tab == "hall" && _hallBoard is not null)
            {
                ShowHall(null, null);
                return true;
            }
            // Leaving marks the board's claimed gift and faded farr as seen, the same two calls
            // the door button makes in Build.
            Board?.ClaimedSeen();
            Board?.FadedSeen();
            EmitSignal(SignalName.Closed);
            return true;
        });
        MouseFilter = MouseFilterEnum.Stop;
        // The sample is decided once, from the launch flags, before any table is set.
        _sample = Launch.Said.Contains("--ladder-sample");
        // Setting Wire runs its setter, so the sample table is in place before the first _Process.
        // Outside the sample, only --ladder-tab is honoured here, and only when its value names
        // one of the shown game's tabs.
        if (_sample)
            Wire = Sample();
        else if (Array.IndexOf(Launch.Said, "--ladder-tab") is var at and >= 0
                 && at + 1 < Launch.Said.Length
                 && Tabs.Any(each => each.Item1 == Launch.Said[at + 1]))
        {
            _tab = Launch.Said[at + 1];
            Ask();
        }
        // Any resize forces a full rebuild, since every measure is taken from H when the controls
        // are made.
        Resized += () => _drawn = -1;
        // In the sample, --ladder-card opens a fixed player's card after 0.6 seconds.
        if (_sample && Launch.Said.Contains("--ladder-card"))
            GetTree().CreateTimer(0.6).Timeout += () => OpenCard(105, "Reza");
    }

    /// <summary>
    /// Seconds between background re-asks while a table is set and the page is not the sample.
    /// </summary>
    private const double AskEvery = 20;
    private WiredTable _wire;
    private double _sinceAsked;

    public override void _Process(double delta)
    {
        // Nothing is asked or drawn until a table is set.
        if (Wire is null)
            return;
        _sinceAsked += delta;
        // The sample never re-asks; its table only holds what Sample overheard.
        if (_sinceAsked >= AskEvery && !_sample)
        {
            _sinceAsked = 0;
            Ask();
        }
        // With --ladder-end, the column is pinned to its bottom on every frame.
        if (_page is { } asked && GodotObject.IsInstanceValid(asked)
            && Launch.Said.Contains("--ladder-end"))
            asked.ScrollVertical = (int)asked.GetVScrollBar().MaxValue;
        var board = Wire.BoardOf(Game);
        // When the shown board has more rows and the view's bottom edge is within 0.4 H of the
        // scroll end, the next batch is asked for. This is off in the sample and for boards read
        // from a game's own rows.
        if (!_sample && !Thin && _page is { } page && GodotObject.IsInstanceValid(page)
            && OnShow(Wire) is { } open && board.HasMore(open))
        {
            var bar = page.GetVScrollBar();
            if (bar.Value + bar.Page >= bar.MaxValue - H * 0.4f)
                board.AskMore(open);
        }
        // The rebuild key is the board's version, plus the game's own line version for another
        // game, so a change in either one rebuilds. The key is stored before Build so the build is
        // not repeated on the next frame.
        if (board.Version + (!Apart ? 0
            : Shelem ? Wire.ShelemVersion : Khabis ? Wire.KhabisVersion : Wire.PasurVersion) == _drawn)
            return;
        _drawn = board.Version + (!Apart ? 0
            : Shelem ? Wire.ShelemVersion : Khabis ? Wire.KhabisVersion : Wire.PasurVersion);
        Build();
    }

    /// <summary>The board the shown page reads, if it is a board at all.</summary>
    private LadderSaid OnShow(WiredTable wire) => Thin ? PasurBoard(wire) : _tab switch
    {
        "friends" => Session.SignedIn || _sample ? wire?.BoardOf(Game).AmongFriends : null,
        "world" => _rank is { } shown ? wire?.BoardOf(Game).RankBoard(shown) : wire?.BoardOf(Game).World,
        _ => null,
    };

    /// <summary>
    /// The whole background is painted by the kit under the name "ladder".
    /// </summary>
    public override void _Draw() => Kit.DrawGround(this, Size, "ladder");

    /// <summary>Asks for the road and the shown page's board, and for a game's own rows
    /// while its board has not been heard.</summary>
    private void Ask()
    {
        // The sample has no house to ask, and no table means nobody to ask.
        if (_sample || Wire is null)
            return;
        var board = Wire.BoardOf(Game);
        // The road is asked for on every call, whatever the tab.
        board.AskRoad();
        // The chain asks for the one board the page shows: the hall only for Hokm, friends only
        // when signed in, and a rank's own board when the world page is narrowed. Anything else
        // gets the whole world, which is also what an unsigned friends page asks for.
        if (_tab == "hall" && !Apart)
            AskHall();
        else if (_tab == "friends" && Session.SignedIn)
            board.AskTop("friends");
        else if (_tab == "world" && _rank is { } shown)
            board.AskTop(LadderLines.RankBoard(shown));
        else if (_tab is "world" or "friends")
            board.AskTop("world");
        // For another game whose board the house has not yet sent, the game's own road and rows
        // are asked for too. That is what lets Thin show something in the meantime.
        if (!Apart || board.Heard)
            return;
        Wire.AskRoad();
        if (Shelem) Wire.AskShelemBoard();
        else if (Khabis) Wire.AskKhabisBoard();
        else Wire.AskPasurBoard();
    }

    /// <summary>The pages: the road, the world's board, the board among friends, and the hall.</summary>
    private static readonly (string, string)[] HokmTabs =
    [
        ("road", "the road"), ("world", "the world"),
        ("friends", "among friends"), ("hall", "the hall"),
    ];

    /// <summary>Another game's pages: Hokm's, without the hall.</summary>
    private static readonly (string, string)[] GameTabs
        = [.. HokmTabs.Where(tab => tab.Item1 != "hall")];

    /// <summary>A game shown only from its own rows keeps the world page alone.</summary>
    private static readonly (string, string)[] PasurTabs = [("world", "the world")];

    /// <summary>The pages the shown game has.</summary>
    private (string, string)[] Tabs => Thin ? PasurTabs : Apart ? GameTabs : HokmTabs;

    /// <summary>Pasur's own leaderboard.</summary>
    public bool Pasur { get; init; }

    /// <summary>Haft Khabis's own leaderboard.</summary>
    public bool Khabis { get; init; }

    /// <summary>Shelem's own leaderboard, asked for the same way as Pasur and Khabis.</summary>
    public bool Shelem { get; init; }

    /// <summary>Whether the page is for one of the other games and not Hokm.</summary>
    private bool Apart => Pasur || Khabis || Shelem;

    /// <summary>The game the boards are asked for; null for Hokm.</summary>
    private string Game => Shelem ? "shelem" : Khabis ? "khabis" : Pasur ? "pasur" : null;

    /// <summary>The shown game's board on the table.</summary>
    private GameBoard Board => Wire?.BoardOf(Game);

    /// <summary>Whether another game is shown from its own rows alone: its board has not
    /// been heard from the house, but its own rows or the player's own line have.</summary>
    private bool Thin => Apart
        && Wire is { } wire && !wire.BoardOf(Game).Heard
        && (MineOf(wire) is not null || RowsOf(wire).Count > 0);

    /// <summary>
    /// Picks the game's own line about the player, chosen by the game flags, with Pasur's as the
    /// default.
    /// </summary>
    private (int, int, int, int)? MineOf(WiredTable wire) => Shelem ? wire?.ShelemMine
        : Khabis ? wire?.KhabisMine : wire?.PasurMine;

    /// <summary>
    /// The game's own rows, chosen the same way. Unlike MineOf, this needs a non-null table.
    /// </summary>
    private List<(int, int, int, int, string)> RowsOf(WiredTable wire) => Shelem
        ? wire.ShelemBoard : Khabis ? wire.KhabisBoard : wire.PasurBoard;

    /// <summary>What was heard about our own place and farr, as our own rank: none where
    /// nothing was heard, and no rank where we are unplaced or the road is unknown.</summary>
    private RankSaid PasurRank(WiredTable wire) => MineOf(wire) is not { } mine
        ? null
        : mine.Item1 > 0 && (wire.Road ?? Session.Road) is { } road
            ? new RankSaid(road.On(mine.Item2).Step, 0, mine.Item1, null)
            : RankSaid.None;

    /// <summary>What was heard about our own farr, as a farr line reads it.</summary>
    private FarrSaid PasurFarr(WiredTable wire) => MineOf(wire) is { Item1: > 0 } mine
        ? new FarrSaid(mine.Item2, mine.Item2, 0)
        : null;

    /// <summary>The game's own rows as the page's board, each row's rank read off the road.</summary>
    private LadderSaid PasurBoard(WiredTable wire)
    {
        // A road is needed to turn farr into steps, and there must be at least the player's line
        // or one row. Otherwise there is no board to show.
        if (wire is null || (wire.Road ?? Session.Road) is not { } road
            || MineOf(wire) is null && RowsOf(wire).Count == 0)
            return null;
        // Own rows carry account 0, so Podium and Standing open no card for them. Each row's step
        // is read off the road from its farr.
        var rows = RowsOf(wire).Select(row => new LadderRow(row.Item1, 0,
            road.On(row.Item2).Step, row.Item3, row.Item4, row.Item5, row.Item2)).ToList();
        // The ranked count comes from the game's own total, and an unknown rank for the player
        // becomes RankSaid.None.
        return new LadderSaid("world", rows,
            Shelem ? wire.ShelemRanked : Khabis ? wire.KhabisRanked : wire.PasurRanked,
            PasurRank(wire) ?? RankSaid.None);
    }

    /// <summary>Our rank, farr and road: the board's once the house has said them, and
    /// before then what this process last had for the game.</summary>
    private RankSaid MyRank(GameBoard board) => board?.Rank ?? Session.RankOf(Game);
    /// <summary>
    /// Like MyRank, this uses the board's value once heard and otherwise what Session kept for the
    /// game.
    /// </summary>
    private FarrSaid MyFarr(GameBoard board) => board?.Farr ?? Session.FarrOf(Game);
    private RoadSaid MyRoad(GameBoard board) => board?.Road ?? Session.RoadOf(Game);

    private void Build()
    {
        // The scroll offset is kept so a rebuild for new data does not jump the list back to the
        // top.
        if (_page is not null && GodotObject.IsInstanceValid(_page))
            _scrolled = _page.ScrollVertical;
        // A player card or sash open over the page stays, and is put back on top once the
        // page is rebuilt.
        foreach (var child in GetChildren())
            if (child is not PlayerCard && child is not SashView)
                child.QueueFree();
        // QueueFree removes children only at the end of the frame. This deferred pass runs after
        // the new controls are added and moves any surviving card or sash last, so they are drawn
        // over the rebuilt page.
        Callable.From(() =>
        {
            foreach (var child in GetChildren())
                if (child is PlayerCard or SashView && !child.IsQueuedForDeletion())
                    MoveChild(child, -1);
        }).CallDeferred();
        // Cleared so nothing reads the freed column until AddPage makes a new one.
        _page = null;
        QueueRedraw();
        // The door button does what the back gesture does when no hall board is focused: it marks
        // gifts and fades seen and emits Closed.
        AddChild(Kit.Back(H, Safe, () =>
        {
            Board?.ClaimedSeen();
            Board?.FadedSeen();
            EmitSignal(SignalName.Closed);
        }, "the door"));
        var shelf = Shelf;
        // The title fills the space from the back button's end to the shelf's end, less a small
        // gap.
        AddChild(Kit.Title("Leaderboard", H, Safe, shelf.End.X - Kit.BackAt(H, Safe).X
            - Kit.BackSize(H).X - H * 0.04f));
        // Thin is read once and used for every choice below, so the shelf and the page are built
        // from the same source.
        var thin = Thin;
        if (thin && _tab != "world")
        {
            // A game shown from its own rows alone has the world page only.
            _tab = "world";
            _rank = null;
        }
        var wire = Wire;
        var board = Board;
        // A thin game reads its rank and farr from its own line. Otherwise the board's values are
        // used, falling back to Session's.
        var rank = thin ? PasurRank(wire) : MyRank(board);
        var farr = thin ? PasurFarr(wire) : MyFarr(board);
        var road = thin ? wire?.Road ?? Session.Road : MyRoad(board);
        // The shelf loses 0.03 H of width, leaving a gap before the side.
        AddMyRank(rank, farr, road,
            new Rect2(shelf.Position.X, shelf.Position.Y, shelf.Size.X - H * 0.03f, shelf.Size.Y));
        AddPage(wire);
        // The footer note prefers a trouble message, then a claimed gift, then farr lost to
        // idleness. One idle month uses its own singular sentence. A thin game shows no note.
        var trouble = board?.Trouble;
        var troubled = trouble is { Length: > 0 };
        var gift = thin ? null
            : troubled ? Words.T(trouble)
            : board?.Claimed is { } claimed ? Words.T("the gift of {0}: {1} coins", RankMark.Name(claimed.Item1), claimed.Item2)
            : board?.Faded is { Item2: 1 } once ? Words.T("an idle month took {0} farr from you", once.Item1)
            : board?.Faded is { } faded ? Words.T("{1} idle months took {0} farr from you", faded.Item1, faded.Item2)
            : null;
        if (gift is { Length: > 0 })
        {
            var bar = gift;
            // Only a claimed gift without trouble is written in blue; trouble and idle losses are
            // written in red.
            var warning = troubled || board?.Claimed is null;
            var note = Look.Text(bar, new Rect2(0, 0, 1, 1), Small,
                warning ? Tiles.RedInk : Tiles.Cobalt, HorizontalAlignment.Center,
                VerticalAlignment.Top);
            note.AutowrapMode = TextServer.AutowrapMode.Off;
            var sash = new StyleBoxFlat();
            sash.BgColor = Kit.Paper with { A = 0.95f };
            sash.BorderColor = Kit.Edge;
            sash.AntiAliasing = true;
            sash.SetBorderWidthAll(1);
            sash.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.02f));
            sash.SetContentMarginAll(H * 0.008f);
            sash.ContentMarginLeft = sash.ContentMarginRight = H * 0.025f;
            note.AddThemeStyleboxOverride("normal", sash);
            // The note is as wide as its text plus margins, capped at the side's width. It is
            // centred under the side near the bottom, moved down by Extra.
            var width = Mathf.Min(Side.Size.X, Look.Serif.GetStringSize(bar, HorizontalAlignment.Left, -1f, Small).X + H * 0.06f);
            note.Size = new Vector2(width, H * 0.045f);
            note.Position = new Vector2(Side.Position.X + (Side.Size.X - width) / 2f, H * 0.945f + Extra);
            AddChild(note);
        }
    }

    /// <summary>Our own rank on the shelf, its rungs tappable to their boards, and a way
    /// to sign in where there is no account.</summary>
    private void AddMyRank(RankSaid rank, FarrSaid farr, RoadSaid road, Rect2 where)
    {
        // Filled by DrawShelf on every paint, so the hit test and the drawing always share the
        // same stones.
        var ladderHits = new List<(Vector2 Centre, float Radius, int Step)>();
        var h = H;
        var small = Small;
        var signedIn = Session.SignedIn || _sample;
        var room = new Drawn
        {
            Position = where.Position,
            Size = where.Size,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Maps a point to the rank of the stone it falls within, if any.
        int? hit(Vector2 at)
        {
            var found = ladderHits.FirstOrDefault(each => each.Centre.DistanceTo(at) <= each.Radius);
            // A miss gives the default tuple, whose radius is 0, so a zero radius means nothing
            // was hit.
            return found.Radius > 0 ? found.Step : null;
        }
        // A thin game has no rank boards to open, so its stones are drawn but not tappable.
        if (!Thin)
            OnTap(room, hit, ShowRank);
        room.Paint = (on, size) => DrawShelf(on, size, rank, farr, road, h, small, ladderHits);
        AddChild(room);
        // With no account (and outside the sample), a sign-in plaque sits centred near the shelf's
        // bottom edge.
        if (!signedIn)
        {
            var plaque = Plaque("sign in", true, () => EmitSignal(SignalName.SignIn),
                H * 0.3f);
            plaque.Position = new Vector2(where.Position.X + (where.Size.X - plaque.Size.X) / 2,
                where.End.Y - H * 0.12f);
            AddChild(plaque);
        }
    }

    /// <summary>Our own rank on its shelf: the panel, our medal large with its name and our
    /// farr under it, then the road of the six ranks as stones, two to a row from the bottom
    /// up, the stretch after each filled as far as we have walked it. Each stone is noted in
    /// <paramref name="hits"/> so a tap on it opens that rank's board.</summary>
    private static void DrawShelf(CanvasItem on, Vector2 size, RankSaid rank, FarrSaid farr, RoadSaid road,
        float h, int small, List<(Vector2 Centre, float Radius, int Step)> hits)
    {
        // The hit list is rebuilt on every paint, so it matches the size last drawn.
        hits.Clear();
        Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
        // The medal's radius is 16% of the shelf's width, capped at 0.08 H. The medal's top is
        // 0.04 H from the shelf's top.
        var medal = Mathf.Min(size.X * 0.16f, h * 0.08f);
        RankMark.Draw(on, new Vector2(size.X / 2f, h * 0.04f + medal), medal, rank?.Step);
        var inset = size.X * 0.08f;
        // No rank at all reads "no rank yet". The farr line under the name appears only when farr
        // is known.
        var said = rank is null ? Words.T("no rank yet") : RankMark.Said(rank);
        PatoqView.Write(on, Look.Bold, said, Mathf.RoundToInt(h * 0.032f), Tiles.Ink, inset, size.X - inset * 2f,
            h * 0.07f + medal * 2f, HorizontalAlignment.Center);
        if (farr is not null)
            PatoqView.WriteFarr(on, Look.Serif, Words.T("{0} farr", farr.Farr), small, Tiles.InkSoft,
                inset, size.X - inset * 2f, h * 0.07f + medal * 2f + small * 1.5f, HorizontalAlignment.Center);

        var ranks = LadderLines.Ranks.Length;
        // Rows is half the number of ranks, rounded up, so six ranks take three rows. Mine is the
        // player's rank index, or -1 with no step, so every stretch then counts as above the
        // player and stays unfilled.
        var a = new ShelfRoad
        {
            Inset = inset,
            Wide = size.X - inset * 2f,
            Top = h * 0.16f + medal * 2f,
            Rows = (ranks + 1) / 2,
            Mine = rank?.Step is { } step ? LadderLines.Of(step).RankIndex : -1,
        };
        // The rows share what is left under the heading; each stone takes up to a third of its row.
        a.Pitch = (size.Y - a.Top - h * 0.03f) / a.Rows;
        // The stone radius is limited both by the row pitch and by the width, so stones fit either
        // way.
        a.Radius = Mathf.Min(a.Pitch * 0.3f, a.Wide * 0.14f);
        var line = Mathf.Max(2f, h * 0.006f);
        // Stretches are drawn before the stones, so each stone covers its line ends.
        for (var at = 0; at + 1 < ranks; at++)
        {
            // The stretch from one rank to the next: ink under, gold over as far as it is walked.
            Vector2 from = Stone(at, ref a), to = Stone(at + 1, ref a);
            on.DrawLine(from, to, Tiles.InkSoft with { A = 0.35f }, line, true);
            // A stretch is measured only when the road reaches its rank's first stop.
            var walked = road is not null && road.Stops.Count > at * LadderLines.StepsPerRank ? Filled(at, ref a, road, farr) : 0f;
            if (walked > 0)
                on.DrawLine(from, from.Lerp(to, walked), Tiles.Gold, line, true);
        }
        // Stones above the player's rank are drawn dimmed. Each stone's centre and radius go to
        // the hit list with its rank index.
        for (var at = 0; at < ranks; at++)
        {
            var centre = Stone(at, ref a);
            RankMark.Draw(on, centre, a.Radius, at * LadderLines.StepsPerRank, false, at > a.Mine);
            hits.Add((centre, a.Radius, at));
        }
    }

    /// <summary>Where we stand on the shown board, under its column: our place, or our rank
    /// when we have no place on it, and our farr.</summary>
    private void AddMine(LadderSaid board, Rect2 where)
    {
        var mine = board.Mine;
        // With a place on this board the card says the place; otherwise it gives the rank as
        // RankMark says it.
        var said = mine.Place is { } place ? Words.T("your place: {0}", place) : RankMark.Said(mine);
        // Farr is taken from the same source as the shelf: the game's own line when thin, the
        // board's otherwise.
        var farr = Thin ? PasurFarr(Wire) : MyFarr(Board);
        // Farr is shown only for a player who holds a rank step.
        var shown = farr is not null && mine.Step is not null ? Words.T("{0} farr", farr.Farr) : string.Empty;
        var h = H;
        var small = Small;
        AddChild(new Drawn
        {
            Position = where.Position,
            Size = where.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) => DrawMine(on, size, h, small, mine, said, shown),
        });
    }

    /// <summary>Whether we hold a rank on the shown game's board.</summary>
    private bool Ranked(WiredTable wire) => (Thin ? PasurRank(wire) : MyRank(wire?.BoardOf(Game)))?.Step is not null;

    /// <summary>The chip for the whole world, cream when it is the one shown.</summary>
    private static void DrawWholeChip(CanvasItem on, Vector2 size, bool whole, float h)
    {
        // The chosen chip is cream on navy text; otherwise it is translucent navy with light text.
        // Both have a gold border.
        var face = new StyleBoxFlat
        {
            BgColor = whole ? Tiles.Cream : Kit.EnamelNavy with { A = 0.72f },
            BorderColor = Tiles.Gold,
            AntiAliasing = true,
        };
        face.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(size.Y * 0.04f)));
        // A corner radius of half the height makes the chip a pill.
        face.SetCornerRadiusAll(Mathf.RoundToInt(size.Y / 2f));
        on.DrawStyleBox(face, new Rect2(Vector2.Zero, size));
        PatoqView.Write(on, whole ? Look.Bold : Look.Serif, Words.T("the world"), Mathf.RoundToInt(h * 0.024f),
            whole ? Kit.EnamelNavy : Kit.OnNavy, size.Y * 0.3f, size.X - size.Y * 0.6f, size.Y * 0.62f,
            HorizontalAlignment.Center);
    }

    /// <summary>One rank's chip: its medal, ringed in gold when its board is the one shown and
    /// dimmed otherwise.</summary>
    private static void DrawRankChip(CanvasItem on, Vector2 size, int rank, bool chosen, float h)
    {
        var centre = size / 2f;
        var r = size.Y * 0.36f;
        // Only the chosen rank gets the gold ring, just outside the medal; every other medal is
        // dimmed.
        if (chosen)
            on.DrawArc(centre, r * 1.28f, 0, Mathf.Tau, 48, Tiles.Gold, Mathf.Max(1.5f, h * 0.004f), true);
        RankMark.Draw(on, centre, r, rank * LadderLines.StepsPerRank, false, !chosen);
    }

    /// <summary>Where the shelf's road is laid: its inset, width and top, the stones'
    /// radius, its rows and their pitch, and the row the player stands on.</summary>
    private struct ShelfRoad
    {
        public float Inset;
        public float Wide;
        public float Top;
        public float Radius;
        public int Rows;
        public float Pitch;
        /// <summary>
        /// The player's rank index on the shelf, or -1 with no rank.
        /// </summary>
        public int Mine;
    }

    /// <summary>Where the shelf road's stone at a place stands, two to a row, the rows
    /// turning back on one another from the bottom up.</summary>
    private static Vector2 Stone(int at, ref ShelfRoad a)
    {
        // Stones go two to a row and the rows snake: even rows run from the first column to the
        // second, odd rows go back, and right-to-left swaps the columns. With six ranks, left to
        // right: rank 0 bottom-left, 1 bottom-right, 2 middle-right, 3 middle-left, 4 top-left, 5
        // top-right.
        var row = at / 2;
        var side = row % 2 == 0 ? at % 2 : 1 - at % 2;
        var rtl = Words.Rtl ? 1 : 0;
        var column = side == 0 ? rtl : 1 - rtl;
        // Row 0 is the bottom one: its y is Top plus a radius plus (Rows-1) pitches, and each
        // higher row is one pitch less.
        return new Vector2(a.Inset + a.Wide * (column == 0 ? 0.36f : 0.64f),
            a.Top + a.Radius + (a.Rows - 1 - row) * a.Pitch);
    }

    /// <summary>How much of the stretch after a rank the player has walked: all of it
    /// below their own, none above, and at their own, their farr's share of the way to
    /// the next rank.</summary>
    private static float Filled(int from, ref ShelfRoad a, RoadSaid road, FarrSaid farr)
    {
        // Stretches below the player's rank are full, those above are empty, and an unknown road
        // or farr leaves the player's own stretch empty.
        if (from < a.Mine)
            return 1;
        if (from > a.Mine || road is null || farr is null)
            return 0;
        // Each rank spans three road stops, so a rank's first stop has index three times the rank.
        // The next rank's start is clamped to the last stop. With a span from 800 to 2000 and 1400
        // farr, the stretch is half filled.
        var begins = road.Stops[from * 3].Begins;
        var next = road.Stops[Mathf.Min((from + 1) * 3, road.Stops.Count - 1)].Begins;
        // A span that does not grow, as when both ends land on the same last stop, counts as fully
        // walked.
        return next > begins
            ? Mathf.Clamp((float)(farr.Farr - begins) / (next - begins), 0, 1)
            : 1;
    }

    /// <summary>The page: the tabs over it, its head, the scrolling column of the shown
    /// page, and under it where we stand on the board.</summary>
    private void AddPage(WiredTable wire)
    {
        var at = Side;
        var over = H * 0.015f;
        var top = H * 0.25f;
        // The page panel starts a little before the side (over) and a quarter of H from the top,
        // ending 0.055 H above the side's bottom.
        var page = new Rect2(at.Position.X - over, top, at.Size.X + over, at.End.Y - H * 0.055f - top);
        var open = OnShow(wire);
        // Marks the friends page for someone who is not signed in, outside the sample. It gets a
        // sign-in message and no standing card.
        var out_ = _tab == "friends" && !Session.SignedIn && !_sample;
        var gap = H * 0.016f;
        // Each card is at most 0.125 H wide, and all cards with their gaps take at most 60% of the
        // page. With H 1000, a page 1000 wide and four tabs: (600 - 48) / 4 = 138, so 125 is used,
        // the fan is 548 wide, and 367 is left for the head.
        var cardMinus = Mathf.Min(H * 0.125f, (page.Size.X * 0.6f - gap * (Tabs.Length - 1)) / Tabs.Length);
        var fan = cardMinus * Tabs.Length + gap * (Tabs.Length - 1);
        var wordWide = H * 0.035f;
        var roomForSaid = page.Size.X - fan - wordWide - H * 0.05f;
        // The head is added only where at least 0.26 H of room is left, at the reading end beside
        // the fan.
        if (roomForSaid >= H * 0.26f)
            AddHead(open, wire, new Rect2(Words.Rtl ? page.Position.X + H * 0.02f
                : page.End.X - H * 0.02f - roomForSaid, H * 0.045f, roomForSaid, top - H * 0.06f));
        // The widest label there is, so every card's words are one size.
        var widest = Tabs.Max(tab => Look.Bold.GetStringSize(Words.T(tab.Item2),
            HorizontalAlignment.Left, -1f, Small).X);
        // The label size scales with how the widest label fits 78% of a card, clamped between
        // 0.016 H and 0.022 H. With H 1000, cards 125 wide and a widest label of 120, floor(22 ×
        // 125 × 0.78 / 120) = 17.
        var size = Mathf.Max(Mathf.RoundToInt(H * 0.016f),
            Mathf.Min(Mathf.RoundToInt(H * 0.022f),
            Mathf.FloorToInt(H * 0.022f * cardMinus * 0.78f / widest)));
        Button front = null;
        for (var at_ = 0; at_ < Tabs.Length; at_++)
        {
            var (key, tab) = Tabs[at_];
            // Cards fan from the reading start, after a gutter of wordWide, each card one gap
            // apart.
            var left = Words.Rtl
                ? page.End.X - wordWide - cardMinus - at_ * (cardMinus + gap)
                : page.Position.X + wordWide + at_ * (cardMinus + gap);
            var card = CardTab(key, Words.T(tab), key == _tab,
                new Vector2(cardMinus, cardMinus * 1.36f), size, () =>
                {
                    // Choosing a tab clears any rank narrowing and asks for the new page's data;
                    // the rebuild then comes from _drawn.
                    _tab = key;
                    _rank = null;
                    _fresh = true;
                    _drawn = -1;
                    Ask();
                });
            card.Position = new Vector2(left, top - H * 0.13f);
            if (key == _tab)
            {
                // The card standing out of the others lifts and turns, drawn last.
                card.PivotOffset = new Vector2(cardMinus / 2, cardMinus * 1.36f);
                // The pivot set just above is the card's bottom centre, so the 10% growth and the
                // four-degree turn keep its foot in place. The turn leans against the reading
                // direction.
                card.Scale = new Vector2(1.1f, 1.1f);
                card.Position -= new Vector2(0, H * 0.025f);
                card.RotationDegrees = Words.Rtl ? 4 : -4;
                front = card;
            }
            else
                AddChild(card);
        }
        var paper = H;
        // Unchosen cards are added before this panel and the chosen one after it. So the panel
        // covers the lower part of the others, and the chosen card sits over it.
        AddChild(new Drawn
        {
            Position = page.Position,
            Size = page.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) =>
        {
            Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), paper, 0.11f);
        },
        });
        if (front is not null)
            AddChild(front);
        var margin = H * 0.07f;
        var leaders = top + H * 0.05f;
        var colBottom = page.End.Y - H * 0.035f;
        // A focused hall board gives the player's own line for that board, which replaces the
        // usual standing card.
        var talar = _tab == "hall" && _hallBoard is { } focus ? wire?.Talar(_hallWindow, focus) : null;
        // Room is kept under the column for where we stand, when there is a board to stand on.
        var standing = open is not null && !out_ || talar is not null;
        // When something will stand under the column, the column is shortened by 0.075 H to leave
        // room for it.
        if (standing)
            colBottom -= H * 0.075f;
        // The rows' width leaves the side margins plus 0.01 H, so a vertical scroll bar does not
        // cover them.
        var roomed = page.Size.X - 2 * margin - H * 0.01f;
        _page = new ScrollContainer
        {
            Position = new Vector2(page.Position.X + margin, leaders),
            Size = new Vector2(page.Size.X - 2 * margin, colBottom - leaders),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        var column = new VBoxContainer { CustomMinimumSize = new Vector2(roomed - H * 0.02f, 0) };
        column.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.014f));
        // The column follows the reading direction, so boxed rows built into it mirror for
        // right-to-left.
        column.LayoutDirection = Words.Rtl ? LayoutDirectionEnum.Rtl : LayoutDirectionEnum.Ltr;
        _page.AddChild(column);
        AddChild(_page);
        var wide = column.CustomMinimumSize.X;
        var road = _tab == "road" ? MyRoad(Board) : null;
        // A page opened anew starts at its place: the road at our own row; after that a
        // rebuild keeps where it was scrolled to.
        var scrolling = _page;
        // A rebuild that is not fresh returns to the saved offset. A fresh page goes to the
        // player's row on the road, or elsewhere to the sample's --ladder-down offset, which is 0
        // otherwise.
        var to = !_fresh ? _scrolled
            : road is null ? SampleDown() : RoadScroll(road, MyFarr(Board), colBottom - leaders);
        // _fresh stays set on the road tab until the road has arrived. So the first build that has
        // the road still scrolls to the player's row.
        if (_tab != "road" || road is not null)
            _fresh = false;
        // The offset is applied deferred, after the container has laid out its new column. It is
        // skipped if the page was rebuilt and this container freed in the meantime.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(scrolling))
                scrolling.ScrollVertical = to;
        }).CallDeferred();
        // Rank chips head only the world page of a real board; a game shown from its own rows has
        // no rank boards.
        if (_tab == "world" && !Thin)
            column.AddChild(RankChips(wide));
        if (_tab == "road")
        {
            // The road has not been heard: the page says whether the house failed or is still
            // being asked.
            if (road is null)
                column.AddChild(PatoqView.Label(wire?.HungUp is true || wire?.Unreached is true
                        ? "the house did not answer" : "asking the house for the road",
                    Body, Tiles.InkSoft, Look.Serif, wide));
            else
                AddRoad(column, road, MyFarr(Board), wide);
        }
        else if (_tab == "hall")
            AddHall(column, wire, wide);
        else if (out_)
        {
            // A friends page without an account explains why, and offers the same sign-in signal
            // as the shelf.
            column.AddChild(PatoqView.Label(
                "your friends are the people in your circles, and a circle is kept on your account: sign in first",
                Body, Tiles.InkSoft, Look.Serif, wide));
            var signIn = Plaque("sign in", true, () => EmitSignal(SignalName.SignIn), H * 0.34f);
            signIn.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
            column.AddChild(signIn);
        }
        else if (wire is null || open is null)
            column.AddChild(PatoqView.Label(wire?.HungUp is true || wire?.Unreached is true
                    ? "the house did not answer" : "asking the house for the board",
                Body, Tiles.InkSoft, Look.Serif, wide));
        else
            AddBoard(column, open, wide);
        // The standing card sits just under the column, in the 0.075 H kept free above.
        var mineAt = new Rect2(page.Position.X + margin, colBottom + H * 0.012f, roomed - H * 0.02f, H * 0.062f);
        // The hall's own line takes AddMine's place, and nothing else is added under the column.
        if (talar is not null)
        {
            AddHallMine(talar, mineAt);
            return;
        }
        if (standing)
            AddMine(open, mineAt);
    }

    /// <summary>The page's head: its name, and a line about what it shows.</summary>
    private void AddHead(LadderSaid board, WiredTable wire, Rect2 room)
    {
        // Narrow heads use smaller type: 0.034 H instead of 0.045 H when the room is under 0.45 H.
        var wrap = room.Size.X < H * 0.45f;
        var size = Mathf.RoundToInt(H * (wrap ? 0.034f : 0.045f));
        var head = new VBoxContainer { Position = room.Position, Size = room.Size };
        head.Alignment = BoxContainer.AlignmentMode.Center;
        head.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.006f));
        // The title names, in order of preference, the chosen rank, the focused hall board, or the
        // tab's own label.
        var rank = _tab == "world" ? _rank : null;
        var name = rank is { } shown ? Words.T(RankMark.Names[shown])
            : _tab == "hall" && _hallBoard is { } one ? Words.T(HallNames[one])
            : Words.T(Tabs.First(each => each.Item1 == _tab).Item2);
        var title = PatoqView.Label(name, size, PatoqView.Paper, Look.Title(size), room.Size.X);
        title.AutowrapMode = TextServer.AutowrapMode.Off;
        title.AddThemeColorOverride("font_outline_color", Kit.TitleEdge);
        title.AddThemeConstantOverride("outline_size", Mathf.Max(3, size / 12));
        // The foot line is a fixed sentence for the road. For the hall it gives the window: all
        // time, or the week number the house gave when above zero, else this week. For boards it
        // gives the ranked count, and it is empty while no board is heard.
        var said = _tab == "road" ? Words.T("eighteen steps, and a gift on each")
            : _tab == "hall" ? HallSaid(wire)
            : board is null ? string.Empty
            : _tab == "friends" ? Words.T("{0} of the people in your circles have a rank", board.Ranked)
            : rank is not null ? Words.T("{0} players stand in this rank", board.Ranked)
            : Words.T("{0} players have a rank", board.Ranked);
        var saidSize = wrap ? Mathf.RoundToInt(H * 0.021f) : Small;
        var foot = PatoqView.Label(said, saidSize, PatoqView.Paper with { A = 0.85f }, Look.Serif, room.Size.X);
        foot.AutowrapMode = TextServer.AutowrapMode.Off;
        Look.Fit(foot, Look.Serif, saidSize, room.Size.X);
        // Both lines are centred, so the head reads the same in either direction.
        title.HorizontalAlignment = foot.HorizontalAlignment = HorizontalAlignment.Center;
        head.AddChild(title);
        head.AddChild(foot);
        AddChild(head);
    }

    /// <summary>A page's card in the tab fan: its picture and its name, lifting under the
    /// pointer when it is not the one shown.</summary>
    private Button CardTab(string key, string name, bool on, Vector2 size, int fontSize, Action press)
    {
        // Focus is off so the key focus never lands on a tab card.
        var button = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        // Every state's box is empty, so only the drawn face shows. Hovering changes nothing but
        // the face's lift.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        // The shown tab takes no press and does not lift. The others lift by 6% of their height
        // while hovered and drop back when the pointer leaves.
        if (!on)
        {
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Pressed += press;
            button.MouseEntered += () => face.Position = new Vector2(0, -size.Y * 0.06f);
            button.MouseExited += () => face.Position = Vector2.Zero;
        }
        face.Paint = (canvas, s) =>
        {
            var inset = s.X * 0.05f;
            Kit.DrawTab(canvas, s, on);
            var centre = new Vector2(s.X / 2f, s.Y * 0.36f);
            var r = Mathf.Min(s.X * 0.36f, s.Y * 0.24f);
            // Art is chosen by tab key; the world tab shows a jewel for Pasur and a crown for the
            // others.
            var art = key switch
            {
                "road" => Tiles.Ladder("tab-road-alone"),
                "world" => Pasur ? Tiles.PasurJewel() : Tiles.Piece("crown"),
                "friends" => Tiles.Patoq("tab-people"),
                "hall" => Tiles.Ladder("tab-hall-alone"),
                _ => null,
            };
            if (art is not null)
            {
                // Pictures are scaled to fit within 1.7 r wide and 1.5 r tall, keeping their
                // shape, and centred on the card's upper part.
                var scale = Mathf.Min(r * 1.7f / art.GetWidth(), r * 1.5f / art.GetHeight());
                var drawn = new Vector2(art.GetWidth(), art.GetHeight()) * scale;
                canvas.DrawTextureRect(art, new Rect2(centre - drawn / 2f, drawn), false);
            }
            else if (key == "road")
                DrawStairs(canvas, centre, r * 0.72f, Tiles.Gold, Kit.Navy);
            else if (Tiles.Ladder("tab-" + key) is { } picture)
            {
                // A tab picture without its own art is sized by width, 2.12 r, with its height
                // taken from the picture's proportions.
                var pictureWide = r * 2.12f;
                var pictureTall = pictureWide * picture.GetHeight() / picture.GetWidth();
                canvas.DrawTextureRect(picture, new Rect2(centre.X - pictureWide / 2f,
                    centre.Y - pictureTall / 2f, pictureWide, pictureTall), false);
            }
            else
            {
                // The last fallback draws a star with a small drawn picture chosen by the tab.
                PatoqView.DrawStar(canvas, centre, r);
                PatoqView.DrawTabPicture(canvas, key == "friends" ? "people" : "ranks", centre, r * 0.58f, null);
            }
            // The label sits at 70% of the card's height, bold and blue on the chosen card.
            PatoqView.Write(canvas, on ? Look.Bold : Look.Serif, name, fontSize, on ? Tiles.Cobalt : Tiles.Ink,
                inset, s.X - inset * 2f, s.Y * 0.7f, HorizontalAlignment.Center);
        };
        button.AddChild(face);
        return button;
    }

    /// <summary>A board's rows: the top three on a podium, the rest in a list, or what
    /// the board says when nobody is on it.</summary>
    private void AddBoard(VBoxContainer column, LadderSaid board, float wide)
    {
        if (board.Rows.Count == 0)
        {
            // There are three wordings: friends, a single rank's board (when LadderLines.RankOf
            // recognises the board's name), and the whole world.
            var said = board.Which == "friends"
                ? "nobody in your circles has a rank yet. a rank is made at the coin tables"
                : LadderLines.RankOf(board.Which) is not null
                    ? "nobody stands in this rank yet"
                    : "nobody has a rank yet: a first coin game gives one";
            column.AddChild(PatoqView.Label(said, Body, Tiles.InkSoft, Look.Serif, wide));
            return;
        }
        // The player's place counts only while they hold a step. Otherwise no row is highlighted,
        // even if a place was sent.
        int? mine = board.Mine.Step.HasValue ? board.Mine.Place : null;
        // Take(3) copes with boards shorter than three rows; Podium skips the places that are
        // missing.
        column.AddChild(Podium(board.Rows.Take(3).ToList(), mine, wide));
        foreach (var row in board.Rows.Skip(3))
            column.AddChild(Standing(row, row.Place == mine, wide));
    }

    /// <summary>The top three on a podium, the first in the middle and crowned.</summary>
    private Control Podium(List<LadderRow> top, int? mine, float wide)
    {
        var h = H;
        var small = Small;
        var podium = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.3f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        podium.Paint = (on, size) =>
        {
            // Block heights by place: first 56% of the podium's height, second 48%, third 43%.
            var heights = new[] { 0.56f, 0.48f, 0.43f };
            // Each block is a little under a third of the width, capped at 0.3 H, and the three
            // are centred.
            var step = Mathf.Min(size.X / 3.3f, h * 0.3f);
            var middle = size.X / 2f;
            // order puts second place in the left slot, first in the middle and third on the
            // right. Right-to-left mirrors the slots.
            var order = new[] { 1, 0, 2 };
            for (var at = 0; at < 3; at++)
            {
                var place = order[at];
                if (place >= top.Count)
                    continue;
                var row = top[place];
                var isMine = row.Place == mine;
                // For a podium 900 wide at H 1000, each block is 272.7 wide, so slot 0 starts at
                // 450 - 409 = 41.
                var left = middle - step * 1.5f + (Words.Rtl ? 2 - at : at) * step;
                var lift = size.Y * (1f - heights[place]);
                var block = new Rect2(left, lift, step, size.Y - lift);
                // The first place's block gets the highlighted card.
                Kit.DrawCard(on, block.Grow(-2), h, row.Place == 1);
                var medal = h * 0.018f;
                RankMark.Draw(on, new Vector2(left + step / 2f, lift + h * 0.03f), medal, row.Step, false, false);
                PatoqView.Write(on, Look.Bold, RankMark.Name(row.Step), Mathf.RoundToInt(h * 0.022f), Tiles.Cobalt,
                    left, step, lift + h * 0.076f, HorizontalAlignment.Center);
                PatoqView.WriteFarr(on, Look.Serif, Words.T("{0} farr", row.Farr), Mathf.RoundToInt(h * 0.018f),
                    Tiles.InkSoft, left, step, lift + h * 0.103f, HorizontalAlignment.Center);
                // The winner's coin is larger, 0.03 H against 0.025 H, and rests on the block's
                // top edge.
                var coin = h * (place == 0 ? 0.03f : 0.025f);
                var coinAt = new Vector2(left + step / 2f, lift - coin * 0.55f);
                PatoqView.DrawCoin(on, coinAt, coin, row.Place, Words.N(row.Place));
                var nameAt = coinAt.Y - coin - h * 0.008f;
                // When the crown art exists, it sits above the first place's coin and pushes the
                // name up by its own height.
                if (row.Place == 1 && Tiles.Piece("crown") is { } crown)
                {
                    var crownWide = coin * 1.7f;
                    var crownTall = crownWide * crown.GetHeight() / crown.GetWidth();
                    on.DrawTextureRect(crown, new Rect2(coinAt.X - crownWide / 2f, nameAt - crownTall + h * 0.004f,
                        crownWide, crownTall), false);
                    nameAt -= crownTall;
                }
                PatoqView.Write(on, isMine ? Look.Bold : Look.Serif, row.Handle, small,
                    isMine ? Tiles.Cobalt : Tiles.Ink, left - step * 0.1f, step * 1.2f, nameAt,
                    HorizontalAlignment.Center);
            }
        };
        // The hit test rebuilds the same slot geometry from the podium's current size, so taps
        // match the painted blocks.
        OnTap(podium, at =>
        {
            var step = Mathf.Min(podium.Size.X / 3.3f, h * 0.3f);
            var order = new[] { 1, 0, 2 };
            for (var each = 0; each < 3; each++)
            {
                var left = podium.Size.X / 2f - step * 1.5f + (Words.Rtl ? 2 - each : each) * step;
                // A slot hits only when its place exists and has an account, so a short board or
                // an account-less row gives nothing to open.
                if (at.X >= left && at.X < left + step && order[each] < top.Count
                    && top[order[each]].Account > 0)
                    return order[each];
            }
            return null;
        }, at => OpenCard(top[at].Account, top[at].Handle, top[at].Place == mine));
        return podium;
    }

    /// <summary>A board's row below the podium: place, medal, name, games, rank and farr.</summary>
    private Control Standing(LadderRow row, bool mine, float wide)
    {
        var h = H;
        var small = Small;
        var line = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, H * 0.064f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        line.Paint = (on, size) =>
        {
            Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, mine);
            var along = Words.Along(HorizontalAlignment.Left);
            var aside = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            var ink = size.Y * 0.5f + small * 0.36f;
            var coin = size.Y * 0.36f;
            PatoqView.DrawCoin(on, new Vector2(At(size.Y * 0.2f, coin * 2f, size) + coin, size.Y / 2f),
                coin, row.Place, Words.N(row.Place));
            var medal = size.Y * 0.28f;
            // The medal follows the place coin, with a gap of a fifth of the row's height on each
            // side of the coin.
            var medalAt = size.Y * 0.2f + coin * 2f + size.Y * 0.2f;
            RankMark.Draw(on, new Vector2(At(medalAt, medal * 2f, size) + medal, size.Y / 2f), medal,
                row.Step, false, false);
            var wordsAt = medalAt + medal * 2f + size.Y * 0.2f;
            // The name gets 30% of the width, and the games-and-wins line gets 24%, starting 31%
            // of the width after the words begin. Rank and farr sit at the reading end in 20%.
            PatoqView.Write(on, mine ? Look.Bold : Look.Serif, row.Handle, small,
                mine ? Tiles.Cobalt : Tiles.Ink, At(wordsAt, size.X * 0.3f, size), size.X * 0.3f, ink, along);
            PatoqView.Write(on, Look.Serif, Words.T("{0} games · {1} won", row.Games, row.Won),
                Mathf.RoundToInt(h * 0.02f), Tiles.InkSoft,
                At(wordsAt + size.X * 0.31f, size.X * 0.24f, size), size.X * 0.24f, ink, along);
            var rankWide = size.X * 0.2f;
            PatoqView.Write(on, Look.Bold, RankMark.Name(row.Step), Mathf.RoundToInt(h * 0.022f), Tiles.Cobalt,
                At(size.X - size.Y * 0.4f - rankWide, rankWide, size), rankWide, size.Y * 0.42f, aside);
            PatoqView.WriteFarr(on, Look.Serif, Words.T("{0} farr", row.Farr), Mathf.RoundToInt(h * 0.018f),
                Tiles.InkSoft, At(size.X - size.Y * 0.4f - rankWide, rankWide, size), rankWide,
                size.Y * 0.8f, aside);
        };
        if (row.Account > 0)
            OnTap(line, _ => 0, _ => OpenCard(row.Account, row.Handle, mine));
        return line;
    }

    /// <summary>Shows one rank's own board on the world page.</summary>
    private void ShowRank(int rank)
    {
        // Used by the shelf's stones, the road's stones and the rank chips. It always lands on the
        // world page narrowed to the rank, starting fresh.
        _tab = "world";
        _rank = rank;
        _fresh = true;
        _drawn = -1;
        Ask();
    }

    /// <summary>Makes a drawn control tappable: the pointer shows a hand over what hits,
    /// and a press and release close together acts on what was hit.</summary>
    private void OnTap(Control on, Func<Vector2, int?> hit, Action<int> act)
    {
        // Pass lets each event continue to the parents too, such as the scrolling column, so a
        // drag over a row still scrolls.
        on.MouseFilter = MouseFilterEnum.Pass;
        Vector2? down = null;
        on.GuiInput += input =>
        {
            if (input is InputEventMouseMotion motion)
            {
                // Hovering shows a hand only over points the hit function recognises.
                on.MouseDefaultCursorShape = hit(motion.Position) is null
                    ? CursorShape.Arrow : CursorShape.PointingHand;
                return;
            }
            if (input is not InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
                return;
            if (button.Pressed)
            {
                // The press position is kept to compare with the release.
                down = button.Position;
                return;
            }
            // A release counts as a tap only if it is within 0.015 H of the press (15 pixels at an
            // H of 1000) and lands on something hit recognises. So a drag to scroll does not act.
            if (down is { } from && from.DistanceTo(button.Position) < H * 0.015f
                && hit(button.Position) is { } found)
                act(found);
            // Any left release clears the press, whether it made a tap or not.
            down = null;
        };
    }

    /// <summary>The chips over the world page: the whole world, and each rank's board.</summary>
    private Control RankChips(float wide)
    {
        var h = H;
        var tall = h * 0.075f;
        var row = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(wide, tall),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        row.AddThemeConstantOverride("separation", Mathf.RoundToInt(h * 0.012f));
        // The whole-world chip is 22% of the row's width, capped at 0.2 H, and as tall as the rank
        // chips.
        var wholeWide = Mathf.Min(wide * 0.22f, h * 0.2f);
        var all = new Button { CustomMinimumSize = new Vector2(wholeWide, tall), FocusMode = FocusModeEnum.None };
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            all.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        var whole = _rank is null;
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(wholeWide, tall) };
        face.Paint = (on, size) => DrawWholeChip(on, size, whole, h);
        all.AddChild(face);
        // Only while a rank is chosen does the world chip take a press; it returns to the whole
        // world, fresh.
        if (!whole)
        {
            all.MouseDefaultCursorShape = CursorShape.PointingHand;
            all.Pressed += () =>
            {
                _rank = null;
                _fresh = true;
                _drawn = -1;
                Ask();
            };
        }
        row.AddChild(all);
        for (var one = 0; one < LadderLines.Ranks.Length; one++)
        {
            // rank copies the loop counter, so each chip's paint and press closures keep their own
            // rank.
            var rank = one;
            var chosen = _rank == rank;
            var chip = new Button
            {
                CustomMinimumSize = new Vector2(tall, tall),
                FocusMode = FocusModeEnum.None,
                TooltipText = Words.T(RankMark.Names[rank]),
            };
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                chip.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
            var picture = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = new Vector2(tall, tall) };
            picture.Paint = (on, size) => DrawRankChip(on, size, rank, chosen, h);
            chip.AddChild(picture);
            // The chip for the rank already shown takes no press.
            if (!chosen)
            {
                chip.MouseDefaultCursorShape = CursorShape.PointingHand;
                chip.Pressed += () => ShowRank(rank);
            }
            row.AddChild(chip);
        }
        return row;
    }

    /// <summary>The height of one row of the road, three steps to a row.</summary>
    private float RowTall => H * 0.3f;

    /// <summary>
    /// Three stops to a row, rounded up: 18 stops give 6 rows and 19 give 7.
    /// </summary>
    private static int Rows(RoadSaid road) => (road.Stops.Count + 3 - 1) / 3;

    /// <summary>Where the road page is scrolled to at first: our own row in the middle.</summary>
    private int RoadScroll(RoadSaid road, FarrSaid farr, float page)
    {
        // An unranked player is placed at step 0, so the road opens at its bottom.
        var here = Ranked(Wire) ? road.On(farr?.Farr ?? 0).Step : 0;
        // Steps climb from the bottom while the column counts rows from the top, hence the
        // reversal.
        var row = Rows(road) - 1 - here / 3;
        // The player's row is centred in the view and the result is never negative. With 6 rows,
        // step 10, rows 300 high and a view 700 high: row 2, so 600 - 350 + 150 = 400.
        return Mathf.Max(0, Mathf.RoundToInt(row * RowTall - page / 2f + RowTall / 2f));
    }

    /// <summary>The road of steps, winding from the bottom up: each step's medal, where it
    /// begins and what it gives, how far we have walked, and a button on each gift
    /// waiting to be taken.</summary>
    private void AddRoad(VBoxContainer column, RoadSaid road, FarrSaid farr, float wide)
    {
        var h = H;
        var tall = RowTall;
        const int per = 3;
        var ranked = Ranked(Wire);
        // Unranked players have farr 0, no peak (-1, below any stop) and no current step (-1), so
        // nothing counts as reached or current.
        var mine = ranked ? farr?.Farr ?? 0 : 0;
        // Reaching is judged by the peak, which is at least the current farr. A stop stays reached
        // after farr drops back below it.
        var peak = ranked ? Mathf.Max(mine, farr?.Peak ?? 0) : -1;
        var here = ranked ? road.On(mine).Step : -1;
        var rows = Rows(road);
        var r = h * 0.05f;
        var count = road.Stops.Count;

        // Three stones to a row, at 20%, 50% and 80% of the width, snaking: even rows run forward
        // and odd rows back. So each row's first stone sits straight above the previous row's last
        // one.
        Vector2 stone(int step)
        {
            var row = step / per;
            var along = row % 2 == 0 ? step % per : per - 1 - step % per;
            var x = wide * (0.2f + 0.3f * along);
            return new Vector2(Words.Rtl ? wide - x : x,
                (rows - 1 - row) * tall + tall * 0.08f + RankMark.Over(r));
        }
        float nameAt(Vector2 centre) => centre.Y + RankMark.Under(r) + h * 0.03f;
        float giftAt(Vector2 centre) => nameAt(centre) + h * 0.05f;
        // The share of the way from this stop to the next that the current farr covers: from 800
        // to 1100 with 950 farr gives 0.5. The last stop and unranked players give 0.
        float done(int step)
        {
            if (!ranked || step + 1 >= count)
                return 0;
            var begins = road.Stops[step].Begins;
            var next = road.Stops[step + 1].Begins;
            return next > begins ? Mathf.Clamp((float)(mine - begins) / (next - begins), 0, 1) : 0;
        }

        // The path is as tall as its rows, so the column scrolls over it; the gift buttons are its
        // children.
        var path = new Drawn
        {
            CustomMinimumSize = new Vector2(wide, rows * tall),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // A tap within 1.3 radii of any stone opens the board of the rank that stop belongs to,
        // three stops to a rank.
        OnTap(path, at =>
        {
            for (var step = 0; step < count; step++)
                if (stone(step).DistanceTo(at) <= r * 1.3f)
                    return step / per;
            return null;
        }, ShowRank);
        path.Paint = (on, size) =>
        {
            for (var row = 0; row < rows; row++)
            {
                // Each row's band is brighter once the peak reaches the row's first stop.
                var up = ranked && peak >= road.Stops[row * per].Begins;
                var band = new StyleBoxFlat
                {
                    BgColor = Kit.CardPaper with { A = up ? 0.8f : 0.4f },
                    BorderColor = Kit.Navy with { A = up ? 0.3f : 0.15f },
                    AntiAliasing = true,
                };
                band.SetBorderWidthAll(1);
                band.SetCornerRadiusAll(Mathf.RoundToInt(tall * 0.12f));
                on.DrawStyleBox(band, new Rect2(wide * 0.02f, (rows - 1 - row) * tall + tall * 0.03f,
                    wide * 0.96f, tall * 0.94f));
            }
            var line = Mathf.Max(5f, h * 0.011f);
            var faded = Tiles.InkSoft with { A = 0.2f };
            // Every pair of neighbouring stops is joined: within a row by a line, across rows by a
            // half circle.
            for (var step = 0; step + 1 < count; step++)
            {
                var nearest = stone(step);
                var beyond = stone(step + 1);
                var filled = done(step);
                // The two stops share a height, so they are on the same row and are joined by a
                // straight line.
                if (Mathf.IsEqualApprox(nearest.Y, beyond.Y))
                {
                    on.DrawLine(nearest, beyond, faded, line, true);
                    if (filled > 0)
                    {
                        // The gold runs from the centre to the stone's edge, then over the filled
                        // share of the gap between the two stones' edges. It enters the next stone
                        // only once the gap is complete.
                        var direction = (beyond - nearest).Normalized();
                        var from = nearest + direction * r * 0.9f;
                        var end = beyond - direction * r * 0.9f;
                        on.DrawLine(nearest, from, Tiles.Gold, line, true);
                        on.DrawLine(from, from + (end - from) * filled, Tiles.Gold, line, true);
                        if (filled >= 1)
                            on.DrawLine(end, beyond, Tiles.Gold, line, true);
                    }
                    continue;
                }
                // Crossing to the next row: half a circle turned on its side.
                var centre = new Vector2(nearest.X, (nearest.Y + beyond.Y) / 2f);
                // The next row starts straight above, so the half circle spans exactly the
                // vertical gap. It starts at its lowest point and bows outward toward the nearer
                // side edge.
                var radius = (nearest.Y - beyond.Y) / 2f;
                var start = MathF.PI / 2f;
                var swing = nearest.X < wide / 2f ? MathF.PI : -MathF.PI;
                on.DrawArc(centre, radius, start, start + swing, 48, faded, line, true);
                // The gold arc sweeps the same share of the half circle.
                if (filled > 0)
                    on.DrawArc(centre, radius, start, start + swing * filled, 48, Tiles.Gold, line, true);
            }
            var labelWide = wide * 0.28f;
            for (var step = 0; step < count; step++)
            {
                var stop = road.Stops[step];
                var centre = stone(step);
                // Current, reached and unreached stops differ in ink, weight and the medal's
                // dimming; only the current stop gets a halo.
                var reached = ranked && peak >= stop.Begins;
                var isHere = step == here;
                if (isHere)
                    RankMark.Halo(on, centre, r);
                RankMark.Draw(on, centre, r, step, true, !reached);
                var left = centre.X - labelWide / 2f;
                var nameY = nameAt(centre);
                var ink = isHere ? Tiles.Cobalt : reached ? Tiles.Ink : Tiles.InkSoft;
                PatoqView.Write(on, isHere || reached ? Look.Bold : Look.Serif, RankMark.Name(step),
                    Mathf.RoundToInt(h * 0.025f), ink, left, labelWide, nameY, HorizontalAlignment.Center);
                // The current stop gives the player's farr, the first stop says everybody starts
                // there, and the rest give their starting farr.
                var said = isHere ? Words.T("you are here: {0} farr", mine)
                    : step == 0 ? Words.T("where everybody starts")
                    : Words.T("from {0} farr", stop.Begins);
                // Sentences with farr numbers go through WriteFarr; the first stop's plain
                // sentence does not.
                if (isHere || step != 0)
                    PatoqView.WriteFarr(on, Look.Serif, said, Mathf.RoundToInt(h * 0.019f),
                        isHere ? Tiles.Cobalt : Tiles.InkSoft, left, labelWide, nameY + h * 0.028f,
                        HorizontalAlignment.Center);
                else
                    PatoqView.Write(on, Look.Serif, said, Mathf.RoundToInt(h * 0.019f), Tiles.InkSoft,
                        left, labelWide, nameY + h * 0.028f, HorizontalAlignment.Center);
                // A gift waiting to be taken has its own button; the first step has none.
                if (stop.State is Gift.None or Gift.Open)
                    continue;
                // Taken gifts show a coin with a tick and the word taken; gifts out of reach show
                // a coin and the amount. Open gifts get the live button added below instead.
                var taken = stop.State == Gift.Taken;
                var coin = h * 0.016f;
                var coins = taken ? Words.T("{0} coins, taken", stop.Gift) : Words.T("{0} coins", stop.Gift);
                var coinsSize = Mathf.RoundToInt(h * 0.019f);
                // The amount's width is capped so the coin and words fit in the label's width.
                var written = Mathf.Min(Look.Serif.GetStringSize(coins, HorizontalAlignment.Left, -1f, coinsSize).X,
                    labelWide - coin * 3f);
                var seal = coin * 2.6f + written;
                var top = giftAt(centre) + h * 0.022f;
                // The coin sits at the reading start of the seal, and the words follow after 2.6
                // coin radii.
                var coinAt = new Vector2(Words.Rtl ? centre.X + seal / 2f - coin : centre.X - seal / 2f + coin, top);
                PatoqView.DrawCoin(on, coinAt, coin, taken ? 1 : null, null);
                if (taken)
                {
                    var tick = new[]
                    {
                        coinAt + new Vector2(-coin * 0.45f, 0), coinAt + new Vector2(-coin * 0.1f, coin * 0.35f),
                        coinAt + new Vector2(coin * 0.5f, -coin * 0.38f),
                    };
                    on.DrawPolyline(tick, Tiles.Ink, Mathf.Max(2f, coin * 0.2f), true);
                }
                var wordsAt = Words.Rtl ? centre.X - seal / 2f : centre.X - seal / 2f + coin * 2.6f;
                PatoqView.Write(on, Look.Serif, coins, coinsSize, Tiles.InkSoft, wordsAt, written + 2f,
                    top + coinsSize * 0.36f, Words.Along(HorizontalAlignment.Left));
            }
        };
        column.AddChild(path);
        // Only open gifts get a button, and each is placed over its stop's gift line.
        for (var step = 0; step < count; step++)
        {
            var stop = road.Stops[step];
            if (stop.State != Gift.Open)
                continue;
            var centre = stone(step);
            var coin = h * 0.024f;
            var number = Words.N(stop.Gift);
            var numberSize = Mathf.RoundToInt(h * 0.034f);
            var written = Look.Bold.GetStringSize(number, HorizontalAlignment.Left, -1f, numberSize).X;
            var gap = coin * 0.45f;
            // The button's content is the coin, a gap and the number; the button adds padding
            // around it.
            var whole = coin * 2f + gap + written;
            var buttonSize = new Vector2(whole + coin * 1.6f, coin * 3.4f);
            var take = new Button
            {
                Flat = true,
                Size = buttonSize,
                CustomMinimumSize = buttonSize,
                FocusMode = FocusModeEnum.None,
                MouseDefaultCursorShape = CursorShape.PointingHand,
            };
            foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
                take.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
            var beat = 0f;
            var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            face.SetAnchorsPreset(LayoutPreset.FullRect);
            face.Paint = (on, area) =>
            {
                var middle = area / 2f;
                var scale = take.GetDrawMode() == BaseButton.DrawMode.Pressed ? 0.92f
                    : take.IsHovered() ? 1.05f : 1f;
                // Drawing scales about the middle: a pressed button shrinks to 92% and a hovered
                // one grows to 105%.
                on.DrawSetTransform(middle * (1f - scale), 0f, new Vector2(scale, scale));
                var left = middle.X - whole / 2f;
                var coinAt = new Vector2(Words.Rtl ? left + whole - coin : left + coin, middle.Y);
                // Four rings of glow, widened and brightened by the current beat, drawn only while
                // the gift can still be taken.
                if (!take.Disabled)
                    for (var ring = 4; ring >= 1; ring--)
                        on.DrawCircle(coinAt, coin * (1.1f + 0.13f * ring + 0.22f * beat),
                            Tiles.Gold with { A = 0.07f + 0.07f * beat }, true, -1f, true);
                PatoqView.DrawCoin(on, coinAt, coin, null, null);
                PatoqView.Write(on, Look.Bold, number, numberSize, Night.Pick(Tiles.Ink, Tiles.Gold),
                    Words.Rtl ? left : left + coin * 2f + gap, written + 2f, middle.Y + numberSize * 0.36f,
                    Words.Along(HorizontalAlignment.Left));
                on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
            };
            take.AddChild(face);
            // The gift glows, breathing, until it is taken.
            var pulse = face.CreateTween().SetLoops(0).SetTrans(Tween.TransitionType.Sine);
            // SetLoops(0) repeats the tween without end: 0.9 seconds up and 0.9 back, each step
            // writing beat and redrawing the face. The tween is made on the face, so it goes when
            // the face is freed in a rebuild.
            pulse.TweenMethod(Callable.From<float>(to =>
            {
                beat = to;
                face.QueueRedraw();
            }), 0f, 1f, 0.9);
            pulse.TweenMethod(Callable.From<float>(to =>
            {
                beat = to;
                face.QueueRedraw();
            }), 1f, 0f, 0.9);
            // The button's x is taken from the stone's centre, mirrored again for right-to-left.
            var x = Words.Rtl ? wide - centre.X : centre.X;
            take.Position = new Vector2(x - buttonSize.X / 2f, giftAt(centre) + h * 0.022f - buttonSize.Y / 2f);
            // step is copied so each button claims its own stop.
            var claimed = step;
            take.Pressed += () =>
            {
                // The button disables and dims at once, so it cannot be claimed twice. The road
                // itself only changes when the board's version does.
                take.Disabled = true;
                take.Modulate = new Color(1f, 1f, 1f, 0.5f);
                Board?.Claim(claimed);
            };
            path.AddChild(take);
        }
    }

    /// <summary>A rounded bar filled in gold to a share, from the reading side.</summary>
    internal static void DrawBar(CanvasItem on, Rect2 bar, float share)
    {
        var track = new StyleBoxFlat
        {
            BgColor = Tiles.InkSoft with { A = 0.22f },
            BorderColor = Tiles.Gold,
            AntiAliasing = true,
        };
        track.SetBorderWidthAll(1);
        // Corners of half the height make the track a pill.
        track.SetCornerRadiusAll(Mathf.RoundToInt(bar.Size.Y / 2f));
        on.DrawStyleBox(track, bar);
        var filled = Mathf.Clamp(share, 0f, 1f) * bar.Size.X;
        // Fills narrower than half the bar's height are skipped, so the rounded ends always fit.
        // On a bar 20 high, anything under 10 pixels draws no fill.
        if (filled < bar.Size.Y * 0.5f)
            return;
        var fill = new StyleBoxFlat { BgColor = Tiles.Gold, AntiAliasing = true };
        fill.SetCornerRadiusAll(Mathf.RoundToInt(bar.Size.Y / 2f));
        // The fill grows from the reading start: from the right edge for right-to-left.
        on.DrawStyleBox(fill, new Rect2(Words.Rtl ? bar.End.X - filled : bar.Position.X,
            bar.Position.Y, filled, bar.Size.Y));
    }

    /// <summary>Three steps rising to a gem, in a face colour outlined in an edge colour.</summary>
    private static void DrawStairs(CanvasItem on, Vector2 centre, float r, Color face, Color edge)
    {
        // Three treads, each 0.62 r wide and half a radius taller than the last, built toward the
        // reading end, each outlined in the edge colour.
        var way = Words.Rtl ? -1f : 1f;
        var tread = r * 0.62f;
        var floor = centre.Y + r * 0.8f;
        for (var step = 0; step < 3; step++)
        {
            var x = centre.X + way * (-r * 0.95f + step * tread);
            var rise = r * (0.5f + step * 0.5f);
            var block = new Rect2(Mathf.Min(x, x + way * tread), floor - rise, tread, rise);
            on.DrawRect(block, face);
            on.DrawRect(block, edge, false, Mathf.Max(1.5f, r * 0.07f));
        }
        // The gem floats over the middle of the third tread, 0.32 r above its top.
        var gem = new Vector2(centre.X + way * (-r * 0.95f + 2.5f * tread), floor - r * 1.5f - r * 0.32f);
        var size = r * 0.24f;
        on.DrawColoredPolygon(new[]
        {
            gem + new Vector2(0, -size), gem + new Vector2(size * 0.75f, 0),
            gem + new Vector2(0, size), gem + new Vector2(-size * 0.75f, 0),
        }, edge);
    }

    /// <summary>Three paper steps, each brighter than the last, rising to a gold gem.</summary>
    private static void DrawStairs(CanvasItem on, Vector2 centre, float r)
    {
        // The same stairs without outlines, the steps brightening from 78% to 100% opacity.
        var way = Words.Rtl ? -1f : 1f;
        var tread = r * 0.62f;
        var floor = centre.Y + r * 0.8f;
        for (var step = 0; step < 3; step++)
        {
            var x = centre.X + way * (-r * 0.95f + step * tread);
            var rise = r * (0.5f + step * 0.5f);
            on.DrawRect(new Rect2(Mathf.Min(x, x + way * tread), floor - rise, tread, rise),
                PatoqView.Paper with { A = 0.78f + step * 0.11f });
        }
        var gem = new Vector2(centre.X + way * (-r * 0.95f + 2.5f * tread), floor - r * 1.5f - r * 0.32f);
        var size = r * 0.24f;
        on.DrawColoredPolygon(new[]
        {
            gem + new Vector2(0, -size), gem + new Vector2(size * 0.75f, 0),
            gem + new Vector2(0, size), gem + new Vector2(-size * 0.75f, 0),
        }, Tiles.Gold);
    }

    /// <summary>Two paper cards, one turned behind the other.</summary>
    internal static void DrawTwoCards(CanvasItem on, Vector2 centre, float r)
    {
        // The back card leans one way, is shifted left and is three-quarters opaque. The front
        // card leans the other way, is shifted right and is fully opaque.
        foreach (var (turn, shift, alpha) in new[] { (-0.28f, -0.3f, 0.75f), (0.2f, 0.3f, 1f) })
        {
            var cardWide = r * 1f;
            var cardTall = r * 1.5f;
            var corners = new[]
            {
                new Vector2(-cardWide / 2f, -cardTall / 2f), new Vector2(cardWide / 2f, -cardTall / 2f),
                new Vector2(cardWide / 2f, cardTall / 2f), new Vector2(-cardWide / 2f, cardTall / 2f),
            };
            var at = centre + new Vector2(shift * r, 0);
            // Corners are turned about the card's own centre and then moved into place.
            var card = corners.Select(corner => at + corner.Rotated(turn)).ToArray();
            on.DrawColoredPolygon(card, PatoqView.Paper with { A = alpha });
            // The first corner is appended so the outline closes.
            on.DrawPolyline(card.Append(card[0]).ToArray(), Tiles.Cobalt with { A = 0.6f },
                Mathf.Max(1f, r * 0.05f), true);
        }
    }

    /// <summary>A finished Hokm game's row: the table, the score, the farr it moved, and
    /// who sat with and against the player.</summary>
    internal static Control Played(PastGame game, float wide, float h, Func<Sitter, Action> press)
    {
        // The table's kind picks its sentence; anything other than circle or cup is named as a
        // coin table with its entry.
        var table = game.Kind switch
        {
            "circle" => Words.T("a circle's table"),
            "cup" => Words.T("a tournament table"),
            _ => Words.T("a coin table of {0}", game.Entry),
        };
        // The game's target is added only when GameTo has an entry for this game's id.
        if (GameTo.TryGetValue(game.Id, out var to))
            table = Words.T("{0} · to {1} rounds", table, to);
        // Kots are mentioned only when any were given or taken.
        if (game.KotsGiven + game.KotsTaken > 0)
            table = Words.T("{0} · kots: {1} given, {2} taken", table, game.KotsGiven, game.KotsTaken);
        var row = Row(game.Won, game.Mine, game.Theirs, table, game.Farr, game.When, wide, h);
        // Each name becomes a link where press returns an action for that sitter, and plain text
        // otherwise.
        row.AddChild(Names("with {0}", new[] { game.Partner }, Upper(wide, h),
            Mathf.RoundToInt(h * 0.024f), Look.Bold, Tiles.Ink, press));
        row.AddChild(Names("against {0} and {1}", new[] { game.Left, game.Right }, Lower(wide, h),
            Mathf.RoundToInt(h * 0.02f), Look.Serif, Tiles.InkSoft, press));
        return row;
    }

    /// <summary>Another game's finished game's row: the table and how far it was played,
    /// the score, the farr it moved, and who sat with and against the player.</summary>
    internal static Control Played(GameBehind game, string of, float wide, float h, Func<Sitter, Action> press)
    {
        // A tournament table or a coin table with its entry; other kinds count as coin tables.
        var table = game.Kind == "cup" ? Words.T("a tournament table") : Words.T("a coin table of {0}", game.Entry);
        // The target is added when known: in hands for khabis, otherwise as a grouped number. The
        // round count is added after it.
        if (game.To > 0)
            table = table + " · " + Words.T("to {0}",
                of == "khabis" ? Words.T("{0} hands", game.To) : Words.Grouped(game.To));
        if (game.Rounds > 0)
            table = table + " · " + Words.T("{0} rounds", game.Rounds);
        var row = Row(game.Won, game.Mine, game.Theirs, table, game.Farr, game.When, wide, h);
        var against = game.Against.ToArray();
        // With a partner, the upper line names the partner and the lower line the opponents, as in
        // Hokm's rows.
        if (game.Partner is { } partner)
        {
            row.AddChild(Names("with {0}", new[] { partner }, Upper(wide, h),
                Mathf.RoundToInt(h * 0.024f), Look.Bold, Tiles.Ink, press));
            row.AddChild(Names(Against(against.Length), against, Lower(wide, h),
                Mathf.RoundToInt(h * 0.02f), Look.Serif, Tiles.InkSoft, press));
        }
        else
        {
            // With no partner, the ones against take the upper line, a little lower.
            var upper = Upper(wide, h);
            // Without a partner, the opponents take the upper line in the larger bold type,
            // lowered by a fifth of the lower line's offset toward the middle.
            upper.Position += new Vector2(0, h * 0.105f * 0.2f);
            row.AddChild(Names(Against(against.Length), against, upper,
                Mathf.RoundToInt(h * 0.024f), Look.Bold, Tiles.Ink, press));
        }
        return row;
    }

    /// <summary>The sentence naming however many players sat against.</summary>
    private static string Against(int many)
    {
        // Two opponents use the same sentence as Hokm's. Other counts chain the translated "and"
        // pattern: in untranslated words, three give "against {0} and {1} and {2}" and one gives
        // "against {0}".
        if (many == 2)
            return "against {0} and {1}";
        var names = "{0}";
        for (var at = 1; at < many; at++)
            names = string.Format(Words.T("{0} and {1}"), names, "{" + at + "}");
        return string.Format(Words.T("against {0}"), names);
    }

    private static Rect2 Upper(float wide, float h)
    {
        var tall = h * 0.105f;
        // Names start 0.9 of the row's height in, where the seal's offset (0.22), its width (0.48)
        // and a further 0.2 end. They stop at 42% of the width, before the score.
        var start = tall * 0.22f + tall * 0.48f + tall * 0.2f;
        return new Rect2(start, tall * 0.1f, wide * 0.42f - start, tall * 0.42f);
    }

    private static Rect2 Lower(float wide, float h)
    {
        // The same span as Upper, half a row down and slightly shorter.
        var tall = h * 0.105f;
        var start = tall * 0.22f + tall * 0.48f + tall * 0.2f;
        return new Rect2(start, tall * 0.5f, wide * 0.42f - start, tall * 0.4f);
    }

    /// <summary>A finished game's card: a won or lost seal, the score and the table, the
    /// farr it moved and when it was.</summary>
    private static Drawn Row(bool won, int mine, int theirs, string table, int? moved, long when, float wide, float h)
    {
        return new Drawn
        {
            CustomMinimumSize = new Vector2(wide, h * 0.105f),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                var aside = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
                Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, false);
                // The seal's radius is a quarter of the row's height, at the reading start.
                var seal = size.Y * 0.24f;
                var sealAt = new Vector2(At(size.Y * 0.22f, seal * 2f, size) + seal, size.Y / 2f);
                // A won or lost art picture is used where one exists, 2.5 seal radii wide.
                if (Tiles.Ladder(won ? "seal-won" : "seal-lost") is { } art)
                {
                    var artWide = seal * 2.5f;
                    var artTall = artWide * art.GetHeight() / art.GetWidth();
                    on.DrawTextureRect(art, new Rect2(sealAt.X - artWide / 2f, sealAt.Y - artTall / 2f,
                        artWide, artTall), false);
                }
                else
                {
                    // The fallback seal is an offset shadow disc, a green or red disc with a gold
                    // ring, and a cream tick for a win or a cross for a loss.
                    var colour = won ? Won : Tiles.RankRed;
                    on.DrawCircle(sealAt + new Vector2(0, seal * 0.1f), seal, Tiles.Ink with { A = 0.25f }, true, -1f, true);
                    on.DrawCircle(sealAt, seal, colour, true, -1f, true);
                    on.DrawArc(sealAt, seal, 0f, MathF.Tau, 40, Tiles.Gold, Mathf.Max(1.5f, seal * 0.1f), true);
                    var stroke = Mathf.Max(2f, seal * 0.2f);
                    if (won)
                        on.DrawPolyline(new[]
                        {
                            sealAt + new Vector2(-seal * 0.45f, 0), sealAt + new Vector2(-seal * 0.1f, seal * 0.35f),
                            sealAt + new Vector2(seal * 0.5f, -seal * 0.38f),
                        }, Tiles.Cream, stroke, true);
                    else
                    {
                        on.DrawLine(sealAt + new Vector2(-seal * 0.36f, -seal * 0.36f),
                            sealAt + new Vector2(seal * 0.36f, seal * 0.36f), Tiles.Cream, stroke, true);
                        on.DrawLine(sealAt + new Vector2(seal * 0.36f, -seal * 0.36f),
                            sealAt + new Vector2(-seal * 0.36f, seal * 0.36f), Tiles.Cream, stroke, true);
                    }
                }
                // The score and the table's line are centred in a block starting at 43% of the
                // width.
                var scoreWide = size.X * 0.3f;
                var scoreAt = size.X * 0.43f;
                PatoqView.Write(on, Look.Bold, Words.T("{0} to {1}", mine, theirs), Mathf.RoundToInt(h * 0.028f),
                    Tiles.Cobalt, At(scoreAt, scoreWide, size), scoreWide, size.Y * 0.44f, HorizontalAlignment.Center);
                PatoqView.Write(on, Look.Serif, table, Mathf.RoundToInt(h * 0.018f), Tiles.InkSoft,
                    At(scoreAt, scoreWide, size), scoreWide, size.Y * 0.8f, HorizontalAlignment.Center);
                var sideWide = size.X * 0.24f;
                var sideGap = size.Y * 0.3f;
                // Farr is signed and shown only when the game moved it: red when negative, green
                // otherwise.
                if (moved is { } farr)
                    PatoqView.WriteFarr(on, Look.Bold, Words.T("{0} farr", Signed(farr)), Mathf.RoundToInt(h * 0.026f),
                        farr < 0 ? Tiles.RedInk : Won, At(size.X - sideGap - sideWide, sideWide, size), sideWide,
                        size.Y * 0.44f, aside);
                // When no farr moved, the time is written lower in the reading-end block, at 60%
                // of the height.
                PatoqView.Write(on, Look.Serif, When(when), Mathf.RoundToInt(h * 0.018f), Tiles.InkSoft,
                    At(size.X - sideGap - sideWide, sideWide, size), sideWide,
                    size.Y * (moved is null ? 0.6f : 0.8f), aside);
            },
        };
    }

    /// <summary>A sentence with players' names in it, each name a link where there is
    /// something to open for it.</summary>
    private static Control Names(string sentence, Sitter[] sitters, Rect2 where, int size, Font font, Color ink,
        Func<Sitter, Action> press)
    {
        var line = new HBoxContainer
        {
            Position = where.Position,
            Size = where.Size,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Empty pieces between placeholders add no label.
        void Word(string text)
        {
            if (text.Length == 0)
                return;
            var word = new Label { Text = text, MouseFilter = MouseFilterEnum.Ignore, VerticalAlignment = VerticalAlignment.Center };
            word.AddThemeFontOverride("font", font);
            word.AddThemeFontSizeOverride("font_size", size);
            word.AddThemeColorOverride("font_color", ink);
            word.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            line.AddChild(word);
        }
        void Link(Sitter sitter)
        {
            // press decides per sitter. A null action leaves the name as plain words, so only
            // names with something to open become links.
            var open = press(sitter);
            if (open is null)
            {
                Word(Called(sitter));
                return;
            }
            var link = new Button
            {
                Text = Called(sitter),
                Flat = true,
                FocusMode = FocusModeEnum.None,
                MouseDefaultCursorShape = CursorShape.PointingHand,
            };
            var empty = new StyleBoxEmpty();
            foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
                link.AddThemeStyleboxOverride(state, empty);
            link.AddThemeFontOverride("font", font);
            link.AddThemeFontSizeOverride("font_size", size);
            link.AddThemeColorOverride("font_color", Tiles.Cobalt);
            link.AddThemeColorOverride("font_hover_color", Tiles.RedInk);
            link.AddThemeColorOverride("font_pressed_color", Tiles.RedInk);
            link.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            link.Pressed += open;
            line.AddChild(link);
        }
        // Zero separation keeps the words and links reading as one sentence.
        line.AddThemeConstantOverride("separation", 0);
        var said = Words.T(sentence);
        // The translated sentence is cut at each {n}. "against {0} and {1}" with two sitters
        // gives: words "against ", a link for sitter 0, words " and ", a link for sitter 1.
        var from = 0;
        while (from < said.Length)
        {
            var open = said.IndexOf('{', from);
            var close = open < 0 ? -1 : said.IndexOf('}', open);
            // An unclosed brace, a non-number, or an index past the sitters ends the parse, and
            // the rest is written as plain words.
            if (open < 0 || close < 0
                || !int.TryParse(said.Substring(open + 1, close - open - 1), out var which)
                || which >= sitters.Length)
            {
                Word(said.Substring(from));
                break;
            }
            Word(said.Substring(from, open - from));
            Link(sitters[which]);
            from = close + 1;
        }
        return line;
    }

    /// <summary>Opens a player's card over the page.</summary>
    private void OpenCard(long account, string name, bool mine = false)
    {
        // A card needs a table to read from; without one, nothing opens.
        if (Wire is not { } wire)
            return;
        // --card-tab picks the card's opening tab only in the sample; a real card always opens on
        // record.
        var at = Array.IndexOf(Launch.Said, "--card-tab");
        var tab = at >= 0 && at + 1 < Launch.Said.Length ? Launch.Said[at + 1] : "record";
        PlayerCard.Over(this, wire, account, name, mine, _sample, null, null, _sample ? tab : "record", Game ?? "hokm");
    }

    /// <summary>What a player at a table is called: a bot where there is no name.</summary>
    private static string Called(Sitter sitter)
    {
        // An empty name or a lone dash reads as a bot.
        if (sitter.Name is not { Length: > 0 } name || name == "-")
            return Words.T("a bot");
        return sitter.Name;
    }

    /// <summary>A number with its sign, kept left to right inside right-to-left words.</summary>
    internal static string Signed(int number)
    {
        // Positive numbers get a plus, negative ones the minus-sign character, and zero gets
        // nothing: -35 becomes −35 and 0 stays 0. For right-to-left, the result is wrapped in the
        // Unicode left-to-right isolate and its closing mark.
        var said = Words.Digits((number > 0 ? "+" : number < 0 ? "−" : string.Empty) + Math.Abs(number));
        return Words.Rtl ? "\u2066" + said + "\u2069" : said;
    }

    /// <summary>How long ago a moment was, in words.</summary>
    private static string When(long unix)
    {
        // The result is cut into buckets and truncated: 59 seconds is just now, 90 minutes gives 1
        // in the hours sentence, and 50 hours gives 2 days.
        var ago = DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(unix);
        if (ago < TimeSpan.FromMinutes(1))
            return Words.T("just now");
        if (ago < TimeSpan.FromHours(1))
            return Words.T("{0} minutes ago", (int)ago.TotalMinutes);
        if (ago < TimeSpan.FromDays(1))
            return Words.T("{0} hours ago", (int)ago.TotalHours);
        return Words.T("{0} days ago", (int)ago.TotalDays);
    }

    /// <summary>A button in the kit's look where the kit has one, and a plaque where not.</summary>
    private Button Plaque(string text, bool forward, Action press, float wide)
    {
        // With the kit's main button art, a fitted kit button is used, plain when forward and
        // quiet otherwise; without it, a plaque button at 0.065 H tall.
        if (Tiles.Kit("button-main") is not null)
        {
            var button = Kit.Fitting(text, H, wide, forward ? Kit.Kind.Plain : Kit.Kind.Quiet);
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Pressed += press;
            return button;
        }
        var plaque = Tiles.PlaqueButton(text, new Vector2(wide, H * 0.065f), Small, forward);
        plaque.MouseDefaultCursorShape = CursorShape.PointingHand;
        plaque.AddThemeFontOverride("font", Look.Bold);
        plaque.Pressed += press;
        return plaque;
    }

    /// <summary>How far down the sample starts, where a launch flag says.</summary>
    private int SampleDown()
    {
        var args = Launch.Said;
        var at = Array.IndexOf(args, "--ladder-down");
        // Only the sample with a whole number after --ladder-down scrolls down; any other case
        // starts at 0.
        if (!_sample || at < 0 || at + 1 >= args.Length || !int.TryParse(args[at + 1], out var down))
            return 0;
        return down;
    }

    /// <summary>A table that heard made-up boards, for looking at the page without the
    /// house: the road, the world, each rank, friends, the hall, and a game's own rows,
    /// shaped by launch flags.</summary>
    private WiredTable Sample()
    {
        // The connection task comes from a local TaskCompletionSource that nothing completes, so
        // this table only knows what is overheard below.
        var wire = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample",
            Quamevel.Hokm.Core.HokmRules.Standard, null);
        var me = Session.Name;
        var args = Launch.Said;
        // --ladder-new makes the player a new account with no farr, and --ladder-idle adds a
        // month's fade.
        var fresh = args.Contains("--ladder-new");
        var idle = args.Contains("--ladder-idle");
        var game = Game;
        // --ladder-thin leaves the lines unwrapped and adds a game's own rows, so Thin takes over
        // for Pasur and Khabis.
        var thin = Apart && args.Contains("--ladder-thin");
        var names = Shelem
            ? new[] { "Kaveh", "Parisa", "Omid", "Shirin", "Babak", "Sara", "Arash", "Neda", "Reza", "Mina", "Dariush", "Niloo" }
            : Khabis
                ? new[] { "Mina", "Omid", "Sara", "Kaveh", "Neda", "Babak", "Shirin", "Arash", "Niloo", "Reza", "Parisa", "Ali Reza" }
                : Pasur
                    ? new[] { "Niloo", "Arash", "Soheil", "Behrouz", "Sara", "Kaveh", "Neda", "Omid", "Mina", "Babak", "Shirin", "Dariush" }
                    : new[] { "Sara", "Kaveh", "Neda", "Omid", "Babak", "Reza", "Mina", "Ali Reza", "Parisa", "Dariush", "Shirin", "Arash" };
        var farrs = Shelem
            ? new[] { 7310, 6240, 5480, 4160, 3720, 3050, 2600, 2290, 1840, 1560, 980, 340 }
            : Khabis
                ? new[] { 4820, 3940, 3010, 2650, 2210, 1890, 1430, 1010, 760, 610, 410, 120 }
                : Pasur
                    ? new[] { 6120, 4380, 3460, 2950, 2410, 1980, 1460, 1120, 830, 520, 260, 90 }
                    : new[] { 8920, 7820, 6840, 5860, 5220, 4760, 3980, 3400, 3080, 2480, 1920, 1220 };
        // Each road stop's starting farr and its gift, stop by stop.
        var lines = new[] { 0, 200, 400, 800, 1100, 1400, 2000, 2400, 2800, 3600, 4100, 4600, 5600, 6100, 6600, 7600, 8200, 8800 };
        var gifts = new[] { 0, 25, 25, 50, 50, 75, 100, 100, 150, 200, 200, 300, 400, 400, 600, 1000, 1000, 2000 };
        // The player is the tenth entry (index 9) on every sample board; their peak is 440 above
        // their farr.
        var mine = fresh ? 0 : farrs[9];
        var peak = fresh ? 0 : farrs[9] + 440;

        // Lines are wrapped for the shown game unless thin; Hokm's Game is null.
        void say(string line) => wire.Overhear(thin ? line : GameLines.Wrap(game, line));
        // The last stop whose start the farr reaches: 3080 passes 2800 at index 8 but not 3600, so
        // it gives step 8.
        int stepOf(int farr) => Array.FindLastIndex(lines, line => farr >= line);
        // The player's rank and farr lines, repeated after each board so every board hears its own
        // place for the player.
        void sayMine(int? place)
        {
            if (idle)
                say(FarrLines.Faded(100, 1));
            say(fresh ? LadderLines.Mine(null, 0, null, null) : LadderLines.Mine(stepOf(mine), 0, place, null));
            say(FarrLines.Mine(mine, peak, idle ? 1 : 0));
        }

        say(FarrLines.RoadHead(lines.Length));
        for (var step = 0; step < lines.Length; step++)
        {
            // Gift states: the first stop has none, and stops past the peak (or every stop for a
            // new account) are far. Reached stops up to index 5 are taken and later reached ones
            // are open. For Hokm, farr 2480 and peak 2920 leave stops 6 to 8 open.
            var state = step == 0 ? Gift.None
                : fresh || peak < lines[step] ? Gift.Far
                : step <= 5 ? Gift.Taken
                : Gift.Open;
            say(FarrLines.Stop(new RoadStop(step, lines[step], gifts[step], state)));
        }
        sayMine(10);
        say(LadderLines.Head("world", names.Length, 1204));
        // Games and wins fall by 23 and 16 a place, and account ids are 100 plus the index, which
        // gives the player 109.
        for (var place = 0; place < names.Length; place++)
            say(LadderLines.Rung(new LadderRow(place + 1, 100 + place, stepOf(farrs[place]),
                400 - place * 23, 250 - place * 16, place == 9 && !fresh ? me : names[place], farrs[place])));
        sayMine(10);
        // Each rank's board takes the sample players whose farr falls between its first stop and
        // the next rank's.
        for (var rank = 0; rank < LadderLines.Ranks.Length; rank++)
        {
            var from = lines[rank * 3];
            // The top rank runs to int.MaxValue, so every farr at or past its start lands there.
            var below = rank + 1 < LadderLines.Ranks.Length ? lines[(rank + 1) * 3] : int.MaxValue;
            var inRank = Enumerable.Range(0, names.Length)
                .Where(at => farrs[at] >= from && farrs[at] < below).ToArray();
            say(LadderLines.Head(LadderLines.RankBoard(rank), inRank.Length, inRank.Length * 37 + 3));
            for (var place = 0; place < inRank.Length; place++)
            {
                var who = inRank[place];
                say(LadderLines.Rung(new LadderRow(place + 1, 100 + who, stepOf(farrs[who]),
                    400 - who * 23, 250 - who * 16, who == 9 && !fresh ? me : names[who], farrs[who])));
            }
            // The player's place on a rank board is their position among that rank's players, or
            // none when their farr is outside it.
            var mineHere = !fresh && mine >= from && mine < below;
            sayMine(mineHere ? Array.IndexOf(inRank, 9) + 1 : null);
        }
        // A fixed four-row friends board with the player third.
        say(LadderLines.Head("friends", 4, 4));
        say(LadderLines.Rung(new LadderRow(1, 101, stepOf(3910), 377, 234, "Kaveh", 3910)));
        say(LadderLines.Rung(new LadderRow(2, 105, stepOf(2380), 285, 170, "Reza", 2380)));
        // For another game, the player's friends row uses their own farr and the fourth row half
        // of it.
        var third = Apart && !fresh ? mine : 1240;
        var fourth = Apart && !fresh ? mine / 2 : 610;
        say(LadderLines.Rung(new LadderRow(3, 109, stepOf(third), 193, 106, fresh ? "Dariush" : me, third)));
        say(LadderLines.Rung(new LadderRow(4, 111, stepOf(fourth), 147, 74, "Arash", fourth)));
        sayMine(3);
        // Only Hokm has the hall.
        if (!Apart)
            SampleHall(wire, me, fresh);
        // Pasur's and Khabis's own rows are heard only when thin, with the player tenth.
        if (thin && Pasur)
        {
            wire.Overhear(Quamevel.Pasur.Net.PasurLines.Topped(names.Length, names.Length));
            for (var place = 0; place < names.Length; place++)
                wire.Overhear(Quamevel.Pasur.Net.PasurLines.Row(place + 1, farrs[place], 160 - place * 11,
                    98 - place * 8, place == 9 && !fresh ? me : names[place]));
            wire.Overhear(fresh ? Quamevel.Pasur.Net.PasurLines.Mine(0, 0, 0, 0)
                : Quamevel.Pasur.Net.PasurLines.Mine(10, farrs[9], 61, 26));
        }
        if (thin && Khabis)
        {
            wire.Overhear(Quamevel.HaftKhabis.Net.KhabisLines.Topped(names.Length, names.Length));
            for (var place = 0; place < names.Length; place++)
                wire.Overhear(Quamevel.HaftKhabis.Net.KhabisLines.Row(place + 1, farrs[place], 140 - place * 12,
                    61 - place * 5, place == 9 && !fresh ? me : names[place]));
            wire.Overhear(fresh ? Quamevel.HaftKhabis.Net.KhabisLines.Mine(0, 0, 0, 0)
                : Quamevel.HaftKhabis.Net.KhabisLines.Mine(10, farrs[9], 98, 31));
        }
        // --ladder-hall takes a comma list: "all" switches the window, any board name focuses that
        // board, and unknown parts are ignored.
        var hall = Array.IndexOf(args, "--ladder-hall");
        if (hall >= 0 && hall + 1 < args.Length && !Apart)
        {
            _tab = "hall";
            foreach (var part in args[hall + 1].Split(','))
            {
                if (part == "all")
                    _hallWindow = "all";
                else if (TalarLines.IsBoard(part))
                    _hallBoard = part;
            }
        }
        // A later --ladder-tab overrides the hall flag's tab when it names a tab the shown game
        // has.
        var tab = Array.IndexOf(args, "--ladder-tab");
        if (tab >= 0 && tab + 1 < args.Length && Tabs.Any(each => each.Item1 == args[tab + 1]))
            _tab = args[tab + 1];
        // --ladder-rank, from 0 to 5, narrows the world page to that rank and overrides both flags
        // above.
        var rankAt = Array.IndexOf(args, "--ladder-rank");
        if (rankAt >= 0 && rankAt + 1 < args.Length && int.TryParse(args[rankAt + 1], out var shown)
            && shown >= 0 && shown < 6)
        {
            _tab = "world";
            _rank = shown;
        }
        return wire;
    }

    /// <summary>Where we stand on a board, drawn on a navy card: our medal, our place,
    /// and what we count.</summary>
    private static void DrawMine(CanvasItem on, Vector2 size, float h, int small, RankSaid rank, string said, string shown)
    {
        // The same navy card as AddHallMine's, with a medal at the reading start and the words
        // after it.
        var card = new StyleBoxFlat { BgColor = Kit.Navy,
            ShadowColor = new Color(0, 0, 0, 0.2f),
            ShadowSize = Mathf.Max(2, Mathf.RoundToInt(h * 0.006f)),
            ShadowOffset = new Vector2(0, h * 0.003f), AntiAliasing = true };
        card.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
        on.DrawStyleBox(card, new Rect2(Vector2.Zero, size));
        var along = Words.Along(HorizontalAlignment.Left);
        var aside = Words.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        var ink = size.Y * 0.5f + small * 0.36f;
        var sides = size.Y * 0.4f;
        var medal = size.Y * 0.3f;
        RankMark.Draw(on, new Vector2(At(sides, medal * 2f, size) + medal, size.Y * 0.46f), medal, rank.Step, false, false);
        // Without a value, the words take all the room after the medal; with one, they take 55%
        // and the value the last 25%.
        var wide = shown.Length == 0 ? size.X - sides * 2f - medal * 2.6f : size.X * 0.55f;
        PatoqView.Write(on, Look.Bold, said, small, Kit.OnNavy, At(sides + medal * 2.6f, wide, size), wide, ink, along);
        var valueWide = size.X * 0.25f;
        PatoqView.Write(on, Look.Bold, shown, Mathf.RoundToInt(h * 0.028f), Kit.OnNavy,
            At(size.X - sides - valueWide, valueWide, size), valueWide, ink, aside);
    }

    /// <summary>The shown page: road, world, friends or hall.</summary>
    private string _tab = "road";

    /// <summary>Whether the page shows made-up sample boards, from a launch flag.</summary>
    private bool _sample;

    /// <summary>Whether the shown page is opened anew, and starts at its own place rather
    /// than where it was scrolled to.</summary>
    private bool _fresh = true;

    /// <summary>The rank whose own board the world page shows, or null for the whole world.</summary>
    private int? _rank;

    /// <summary>Which version the page was last built for.</summary>
    private int _drawn = -1;

    /// <summary>The scrolling column the page's rows are in.</summary>
    private ScrollContainer _page;

    /// <summary>Where the page was scrolled to, kept over a rebuild.</summary>
    private int _scrolled;
}
