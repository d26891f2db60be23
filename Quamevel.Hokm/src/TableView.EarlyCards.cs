using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// One person's table: four corners, a hand at the bottom, the trick in the middle. All of it
/// is built in code since the game is laid out to whatever window it is given.
/// <para>Everything it shows it takes from an <see cref="ITableSource"/> — a
/// <see cref="SoloTable"/>, or the room over the wire.</para>
/// </summary>
public partial class TableView : Control
{
    // ── the pull for the cut ──────────────────────────────────────────────────────────
    //
    // While the pack waits to be cut, words over it say what a pull or a tap does, and how
    // many cards a pull taken this far would cut.

    private void ShowCutHint(double seconds)
    {
        // No cut is named until the press has begun, so a tap alone gives the plain hint.
        var cut = _cutPressed ? CutOf(_cutPulled) : 0;
        var line = cut == 0 ? Words.T("pull towards you to cut the pack, tap to leave it")
                            : Words.T("{0} cards from the bottom", cut);
        // An endless time to cut passes -1, and the bar is hidden; otherwise the share of time
        // left runs from 1 down to 0, so 3 s spent out of 12 gives 0.75.
        PutCutWords(line, double.IsInfinity(seconds) ? -1 : (float)Mathf.Clamp(1 - _cutClock / seconds, 0, 1));
    }

    // The cut's own words and countdown: a plate over the pack's place, and under it the time
    // left to cut, where there is a clock.
    private void PutCutWords(string line, float left)
    {
        var pack = _ceremony.PackBefore;
        // The type follows the pack's height with 15 as its floor: a 200-high pack gives 40, a
        // 50-high pack gives 15.
        var big = Mathf.Max(15, Mathf.RoundToInt(pack.Size.Y * 0.2f));
        // The plate and bar are made once and used again for every hint after.
        if (_cutHint is null)
        {
            _cutHint = Look.Text(string.Empty, new Rect2(), big, Look.GoldBright);
            _cutHint.AddThemeStyleboxOverride("normal", Look.Plate(false, 12));
            _cutHint.MouseFilter = MouseFilterEnum.Ignore;
            _cutHint.ZIndex = 30;
            _over.AddChild(_cutHint);
            _cutBar = new ColorRect { Color = Look.GoldBright, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 31 };
            _over.AddChild(_cutBar);
        }
        _cutHint.Text = line;
        _cutHint.AddThemeFontSizeOverride("font_size", big);
        var width = Look.Serif.GetStringSize(line, fontSize: big).X + big * 2.2f;
        // A small plate over the pack's place, for a cut still being made: the pack is where
        // the pull is still to come.
        var height = big * 2f;
        // Centred over the pack but kept 8 in from each side of the layout, so a wide line stays
        // whole.
        var x = Mathf.Clamp(pack.GetCenter().X - width / 2, 8, _layout.Width - width - 8);
        // Set above the pack with a gap, and never less than 8 from the top.
        var y = Mathf.Max(8, pack.Position.Y - height - big * 1.2f);
        _cutHint.Size = new Vector2(width, height);
        _cutHint.Position = new Vector2(x, y);
        _cutHint.Visible = true;
        // under the plate a thin bar of the time there is left to cut: in the last third it
        // turns red.
        var thick = Mathf.Max(3f, big * 0.22f);
        _cutBar.Visible = left >= 0;
        // Red from just over a third left, matching the last third.
        _cutBar.Color = left < 0.34f ? new Color(0.86f, 0.24f, 0.2f) : Look.GoldBright;
        // The bar loses half a type-size at each end, so it sits inside the plate.
        _cutBar.Size = new Vector2((width - big) * Mathf.Clamp(left, 0, 1), thick);
        _cutBar.Position = new Vector2(x + big * 0.5f, y + height + 2);
    }
    private void HideCutHint()
    {
        if (_cutHint is not null) _cutHint.Visible = false;
        if (_cutBar is not null) _cutBar.Visible = false;
    }

    // ── the early cards ───────────────────────────────────────────────────────────────

    private Card? _lifted;

    /// <summary>whether a seat's card is out in the middle ahead of its turn.</summary>
    private bool EarlyAway(SeatView view, Seat seat) => view.IsEarly(seat) || _earlySlots[(int)seat] is not null;

    /// <summary>the card this seat put out ahead of its turn, as the source or the table has it.</summary>
    private Card? MyEarlyCard(SeatView view) => view.Early ?? _earlySlots[(int)view.Me]?.Card;

    /// <summary>a card put ahead for the turn: flung out of the hand, resting in the middle
    /// until it is the player's turn, or taken back — it was never played.</summary>
    private void LayEarly(CardSlot slot, Vector2 velocity)
    {
        _hand.Remove(slot);
        Reach.Leave(slot);
        _order.Remove(slot.Card);
        _lifted = null;
        slot.Playable = false;
        slot.Lifted = false;
        slot.ZIndex = 5;
        slot.MouseFilter = MouseFilterEnum.Ignore;
        slot.Repaint();
        var me = (int)_source.View.Me;
        // A card of ours already in the middle is freed before the new one takes its place, so
        // each seat holds at most one early slot.
        _earlySlots[me]?.QueueFree();
        _earlySlots[me] = slot;
        _earlyGoing[me] = false;
        AddEarlyTap(slot);
        CloseGlance();
        // The source is told before the flight begins, so the card counts as played early even
        // while it is still in the air.
        _source.PlayEarly(slot.Card);
        // The landing flag stops a sync from snapping the card to its spot mid-flight; the
        // flight's end clears it.
        _earlyLanding[me] = true;
        EarlyCard.Lay(this, slot, _layout, _layout.TrickCard(0), velocity, () =>
        {
            _earlyLanding[me] = false;
            // With --early-back, the card is taken back as soon as it lands.
            if (_args.Contains("--early-back")) _source.TakeBackEarly();
        });
        // The hand is laid again without this card, closing the gap it left.
        LayHand(false);
    }

    /// <summary>A tap on one's own early card takes it back.</summary>
    private void AddEarlyTap(CardSlot slot) =>
        EarlyCard.AddTap(slot, () => _source.TakeBackEarly());

    /// <summary>Brings the early cards in the middle in line with the source: a new one is laid,
    /// one played into the trick leaves the middle, one taken back goes home.</summary>
    private void SyncEarly(SeatView view)
    {
        var table = _source.OnTable;
        foreach (var seat in Seats.All)
        {
            var i = (int)seat;
            var slot = _earlySlots[i];
            var place = TableLayout.PlaceFromMe(seat, view.Me, view.Direction);
            var spot = _layout.TrickCard(place);
            if (view.IsEarly(seat))
            {
                // During a deal or the cut ceremony the card is simply set down, since nothing
                // should be seen flying in over them.
                if (slot is null) _earlySlots[i] = LayTheirEarly(view, seat, place, spot, !_dealing && !_ceremony.Running);
                else if (!_earlyGoing[i] && !_earlyLanding[i]) EarlyCard.Rest(slot, spot);
            }
            else if (slot is not null && !_earlyGoing[i])
            {
                // played from the middle into the trick: the trick shows it from here on
                if (table.Any(play => play.Seat == seat) && !_tableBefore.Any(play => play.Seat == seat))
                {
                    // Marks that the trick takes over this card, and the slot is freed at once so
                    // the middle and the trick never both show it.
                    _earlyIntoTrick[i] = true;
                    slot.QueueFree();
                    _earlySlots[i] = null;
                }
                else TakeEarlyBack(view, seat, place, slot);
            }
        }
        if (_args.Contains("--early") && view.CanPlayEarly && !_dealing && !_ceremony.Running)
        {
            var first = _hand.FirstOrDefault(each => view.EarlyLegal.Contains(each.Card));
            if (first is not null) LayEarly(first, Vector2.Zero);
        }
    }

    /// <summary>A seat's early card, face down in the middle: flown in from the seat's edge,
    /// or simply laid there when nothing is to be seen arriving.</summary>
    private CardSlot LayTheirEarly(SeatView view, Seat seat, int place, Rect2 spot, bool flying)
    {
        var mine = seat == view.Me;
        var slot = new CardSlot
        {
            Card = mine && view.Early is { } early ? early : default,
            Size = spot.Size,
            PivotOffset = spot.Size / 2,
            FaceDown = true,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 5,
        };
        _cards.AddChild(slot);
        if (mine)
        {
            AddEarlyTap(slot);
            slot.Peek = true;
        }
        if (!flying)
        {
            slot.Position = spot.Position;
            slot.Rotation = EarlyTilt;
            return slot;
        }
        if (place is >= 1 and <= 3) _seats[place]?.Play("playing");
        _earlyLanding[(int)seat] = true;
        EarlyCard.Arrive(this, slot, _layout.SeatEdge(place), spot, () => _earlyLanding[(int)seat] = false);
        return slot;
    }

    /// <summary>An early card taken back: it flies to the end of its seat's hand.</summary>
    private void TakeEarlyBack(SeatView view, Seat seat, int place, CardSlot slot)
    {
        var i = (int)seat;
        _earlyGoing[i] = true;
        var mine = seat == view.Me;
        // Counts the card on its way back, so the target is the slot one past the cards now held;
        // a face-down seat without tiles still counts the early card in its cards left, hence the
        // minus one before the plus one.
        var count = (mine ? _hand.Count : TableLayout.Tiles ? _shown[i] : view.CardsLeft[i] - 1) + 1;
        var rect = mine ? _layout.MyCard(count - 1, count) : _layout.TheirCard(place, count - 1, count);
        var angle = mine ? _layout.MyCardAngle(count - 1, count) : _layout.TheirCardAngle(place, count - 1, count);
        var deal = _dealNumber;
        EarlyCard.Back(slot, rect, angle, mine, () =>
        {
            // a new deal, or another early card since: this one is not put back
            if (deal != _dealNumber || _earlySlots[i] != slot) return;
            slot.QueueFree();
            _earlySlots[i] = null;
            _earlyGoing[i] = false;
            if (mine)
            {
                // Guarded so a card that is already in the order is not added to it twice.
                if (!_order.Contains(slot.Card)) _order.Add(slot.Card);
            }
            else if (TableLayout.Tiles) _shown[i] = Mathf.Min(_shown[i] + 1, _source.View.CardsLeft[i]);
            // Drawn is set to -1 once the card is home.
            _drawn = -1;
        });
    }

    private void ForgetTheEarly()
    {
        for (var i = 0; i < 4; i++)
        {
            _earlySlots[i]?.QueueFree();
            _earlySlots[i] = null;
            _earlyGoing[i] = false;
            _earlyLanding[i] = false;
            _earlyIntoTrick[i] = false;
        }
    }

    // ── the farr after a game ─────────────────────────────────────────────────────────

    /// <summary>The game's farr lines added to the account's lines, unless the game was called off.</summary>
    private void ShowFarr(bool calledOff)
    {
        if (calledOff || _account is null || Moved() is not { } moved) return;
        // The line is the signed change, then what made it; the game length is read from the
        // source.
        _account.Lines.Add(Words.T("{0} · {1}", Words.T("{0} farr", LadderView.Signed(moved.Item1.By)), MadeOf(moved.Item1, _source.GameTo)));
        if (moved.Item2 is { } rank && RankMark.AfterGame(rank) is { Length: > 0 } gaining) _account.Lines.Add(gaining);
    }

    internal static string ToNextStep(FarrSaid farr, RoadSaid road)
    {
        // Either part missing gives no line at all.
        if (farr is null || road is null) return null;
        var now = road.On(farr.Farr);
        return road.After(now) is { } next
            ? Words.T("{0} farr · {1} more to {2}", farr.Farr, next.Begins - farr.Farr, RankMark.Name(next.Step))
            : Words.T("{0} farr · the top of the road", farr.Farr);
    }

    /// <summary>The move after this game: over the wire the room's own, else a sample when one
    /// is asked for on the command line.</summary>
    private (Move, RankSaid, FarrSaid, RoadSaid)? Moved()
    {
        // A wired room with a move after the game gives its own; its road, when absent, falls back
        // to the session's road.
        if (_source is WiredTable { MovedAfterGame: { } wired } table) return (wired, table.RankAfterGame, table.FarrAfterGame, table.Road ?? Session.Road);
        return SampleMoved(true);
    }

    /// <summary>A sample end of game from the command line (--farr-sample, or --farr-sample lost):
    /// a loss, or a win with or without kots.</summary>
    private static (Move, RankSaid, FarrSaid, RoadSaid)? SampleMoved(bool kots)
    {
        var said = Launch.Said;
        var at = Array.IndexOf(said, "--farr-sample");
        if (at < 0) return null;
        // an example road of eighteen steps
        var road = new RoadSaid(new[] { 0, 200, 400, 800, 1100, 1400, 2000, 2400, 2800, 3600, 4100, 4600, 5600, 6100, 6600, 7600, 8200, 8800 }
            .Select((begins, step) => new RoadStop(step, begins)).ToArray());
        // Only "lost" straight after the flag picks the loss; any other word, or none, gives a
        // win.
        return at + 1 < said.Length && said[at + 1] == "lost"
            ? (new Move(-77, -30, 0, 129, true), new RankSaid(9, 0, 412, 10), new FarrSaid(3986, 4220, 0), road)
            : kots
                ? (new Move(44, 30, 4, 129, false), new RankSaid(7, 0, 1150, 6), new FarrSaid(2424, 2424, 0), road)
        : (new Move(39, 30, 0, 129, false), new RankSaid(7, 0, 1150, 6), new FarrSaid(2419, 2419, 0), road);
    }

    /// <summary>The farr lines of a game's book: the move after the game where the board has one
    /// (or a sample), else the plain difference of the given sums.</summary>
    internal static void FarrInBook(Book book, GameBoard board, (int, int)? said)
    {
        var at = board?.MovedAfterGame is { } wired ? (wired, board.RankAfterGame, board.FarrAfterGame, board.Road ?? Session.RoadOf(board.Game))
            : SampleMoved(false) is { } sample ? (sample.Item1, sample.Item2, sample.Item3, sample.Item4)
            : default((Move, RankSaid, FarrSaid, RoadSaid)?);
        if (at is { } hand)
        {
            book.Ledger.Add(new(Words.T("farr"), LadderView.Signed(hand.Item1.By), Book.Sign.Farr, hand.Item1.By < 0));
            // The book is measured against the plain game to 7, so no game-length part is added.
            book.Notes.Add(MadeOf(hand.Item1, 7));
            if (hand.Item2 is { } counter && RankMark.AfterGame(counter) is { Length: > 0 } gaining) book.Notes.Add(gaining);
            if (ToNextStep(hand.Item3, hand.Item4) is { } next) book.Notes.Add(next);
        }
        else if (said is var (mine, theirs))
            book.Ledger.Add(new(Words.T("farr"), LadderView.Signed(theirs - mine), Book.Sign.Farr, theirs < mine));
    }

    /// <summary>What a move was made of, one part after the other: the result, kots, the room's
    /// stake and the game's length, the doubling for leaving, and the floor under nothing.</summary>
    internal static string MadeOf(Move move, int gameTo)
    {
        var made = new List<string>
        {
            move.Result >= 0 ? Words.T("the win {0}", LadderView.Signed(move.Result))
                             : Words.T("the loss {0}", LadderView.Signed(move.Result)),
        };
        if (move.Kots > 0) made.Add(Words.T("kots {0}", LadderView.Signed(move.Kots)));
        // Any game length other than 7 names the room and the length together; at 7 only a room
        // other than ×1 is named.
        if (gameTo != 7) made.Add(Words.T("the room and a game to {0} rounds ×{1}", gameTo, Words.Point(move.Room / 100.0m)));
        else if (move.Room != 100) made.Add(Words.T("the room ×{0}", Words.Point(move.Room / 100.0m)));
        if (move.Left) made.Add(Words.T("left the table ×2"));
        // For example: a result of -77 in a ×1.29 room, leaving, gives round(-77 × 1.29 × 2) =
        // -199.
        var total = Math.Round(move.Result * (move.Room / 100d) * (move.Left ? 2 : 1));
        // Nothing is said about the floor unless the loss really moved less than the full
        // reckoning would have.
        if (move.Result < 0 && move.By > total) made.Add(Words.T("farr never goes under nothing"));
        // Never empty, since the result part is always in the list, so Aggregate has something to
        // start from.
        return made.Aggregate((said, next) => Words.T("{0} · {1}", said, next));
    }

    // ── the glance at the last trick ──────────────────────────────────────────────────

    private void BuildGlance()
    {
        var rect = _layout.LastTrickButton;
        var buckle = rect.Size.X;
        // the glance's button: the last-trick mark on a round piece
        _glance = TableLayout.Tiles
            ? Tiles.RoundPiece("button", buckle, (on, size) => DrawTrickMark(on, size / 2, size.X * 0.62f))
            : Look.Round(buckle, (on, size) => DrawTrickMark(on, size, size.X * 1.24f));
        _glance.TooltipText = "the last trick";
        _glance.Pressed += () => { if (_glanceFrame is null) OpenGlance(); else CloseGlance(); };
        _glance.Visible = false;
        _over.AddChild(_glance);
    }

    /// <summary>the mark of the last trick: four small cards around a centre, one per seat.</summary>
    public static void DrawTrickMark(CanvasItem on, Vector2 centre, float size)
    {
        var card = new Vector2(size * 0.24f, size * 0.33f);
        var gap = size * 0.24f;
        var line = Mathf.Max(1, size * 0.035f);
        foreach (var dir in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
        {
            var at = centre + new Vector2(dir.X * gap, dir.Y * gap * 0.82f);
            var rect = new Rect2(at - card / 2, card);
            on.DrawRect(rect, Tiles.Cream);
            on.DrawRect(rect, Kit.EnamelNavy, false, line);
        }
    }

    private void ShowGlance()
    {
        var view = _source.View;
        var taken = _source.LastTaken;
        // The glance is offered only between tricks of a hand still going: four cards taken, the
        // next trick not yet full, and nothing awaiting at the hand's end.
        var shown = !_waiting.Visible && !Lost && view.Named && taken.Count == 4 && _source.OnTable.Count < 4
            && _source.HandJustOver is null && !_source.GameOver && !_source.AwaitingLastTap;
        // An open frame shut when the last trick changes under it, so it never shows a trick that
        // has passed.
        if (!shown || (_glanceFrame is not null && !taken.SequenceEqual(_glanced))) CloseGlance();
        _glance.Visible = shown;
        var rect = _layout.LastTrickButton;
        _glance.Position = rect.Position;
        _glance.Size = rect.Size;
        // A resize lays the open frame again at the new size.
        if (_glanceFrame is not null && _glanceLaidFor != Size) LayGlance();
        // the other seats' plates show who is looking at the last trick
        foreach (var seat in Seats.All)
        {
            var plate = _plates[(int)seat];
            var opens = seat != view.Me && (_source.Glancing(seat)
                || Launch.Said.Contains("--glancing-plates"));
            // Redrawn and logged only on a change, not every time the glance is shown.
            if (plate.Glancing != opens)
            {
                plate.Glancing = opens;
                plate.QueueRedraw();
                if (seat != view.Me) GD.Print(opens ? $"{_source.NameOf(seat)} looks at the last trick"
                                                    : $"{_source.NameOf(seat)} closed the last trick");
            }
        }
        // The --glance flag opens the glance once, after the seconds given (1 by default), to test
        // it.
        if (shown && !_glanceRehearsed && Launch.Said.Contains("--glance"))
        {
            _glanceRehearsed = true;
            var at = Array.IndexOf(Launch.Said, "--glance");
            var wait = at + 1 < Launch.Said.Length && double.TryParse(Launch.Said[at + 1], out var seconds) ? seconds : 1;
            GetTree().CreateTimer(wait, true).Timeout += () =>
            {
                GD.Print(_glance.Visible ? "the last trick opened" : "no last trick to open");
                if (_glance.Visible && _glanceFrame is null) OpenGlance();
            };
        }
    }

    private void OpenGlance()
    {
        var taken = _source.LastTaken;
        // Only a full trick of four is shown.
        if (taken.Count != 4) return;
        // A copy is kept so a later change in the source can be noticed.
        _glanced = taken.ToArray();
        LayGlance();
        GD.Print("I look at the last trick: " + string.Join(" ", _glanced.Select(play => play.Card)));
        _source.Glance(true);
    }

    private void CloseGlance()
    {
        if (_glanceFrame is null) return;
        _glanceFrame.QueueFree();
        _glanceFrame = null;
        _glanced = Array.Empty<CardPlay>();
        GD.Print("I closed the last trick");
        _source.Glance(false);
    }

    /// <summary>the last trick, small, in a frame by its button: each card where its seat
    /// played it, the winner marked and on top. A click on the frame closes it.</summary>
    private void LayGlance()
    {
        _glanceFrame?.QueueFree();
        _glanceLaidFor = Size;
        var view = _source.View;
        var spots = _glanced.Select(play => _layout.TrickCard(TableLayout.PlaceFromMe(play.Seat, view.Me, view.Direction))).ToArray();
        // Spans all four trick spots, then scales them so the span is 0.32 of the window's height.
        var span = spots.Aggregate((one, other) => one.Merge(other));
        var side = Size.Y * 0.32f / span.Size.Y;
        var mat = Size.Y * 0.022f;
        var box = new Vector2(span.Size.X * side + mat * 2, span.Size.Y * side + mat * 2);
        var avoid = _layout.LastTrickButton;
        var gap = Size.Y * 0.01f;
        var at = TableLayout.Corners
            ? _layout.CornerOpens - new Vector2(0, box.Y)
            : new Vector2(avoid.End.X - box.X, avoid.Position.Y - Size.Y * 0.012f - box.Y);
        // Clamped so the frame stays in the window and clear of the safe edge.
        at.X = Mathf.Clamp(at.X, _layout.Safe + gap, Size.X - box.X - gap);
        at.Y = Mathf.Clamp(at.Y, gap, Size.Y - box.Y - gap);
        var plankBox = Kit.Slip(Mathf.Max(8, Size.Y * 0.016f));
        var frame = new Drawn { Position = at, Size = box, MouseFilter = MouseFilterEnum.Stop, ZIndex = GlanceOver,
            Paint = (on, size) => on.DrawStyleBox(plankBox, new Rect2(Vector2.Zero, size)) };
        frame.GuiInput += input =>
        {
            if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) CloseGlance();
        };
        _over.AddChild(frame);
        _glanceFrame = frame;
        var won = TrickRules.Best(_glanced, view.Trump, view.Call);
        for (var i = 0; i < _glanced.Count; i++)
        {
            var spot = spots[i];
            var card = new CardSlot
            {
                Card = _glanced[i].Card,
                Size = spot.Size * side,
                Position = (spot.Position - span.Position) * side + new Vector2(mat, mat),
                MouseFilter = MouseFilterEnum.Ignore,
                Won = _glanced[i] == won,
            };
            frame.AddChild(card);
        }
        // the winner on top of the rest
        foreach (var card in frame.GetChildren().OfType<CardSlot>().Where(slot => slot.Won).ToArray())
            frame.MoveChild(card, -1);
    }

    // ── the table's guide ─────────────────────────────────────────────────────────────

    private void StartTheGuide()
    {
        // the guide speaks at a tiled table being played, not in a road game or at school
        _guideSpeaks = TableLayout.Tiles && !_looking && _source is not (SoloTable { RoadGame: > 0 } or SoloTable { InSchool: true });
        Guide.Visit();
        SorushRibbon.Hush();
        if (TableLayout.Seated)
        {
            var start = _layout.HokmPlate.Position.X / _layout.Width;
            // The ribbon starts at the hokm plate and reaches 0.46 of the width past it, capped at
            // 0.99.
            SorushRibbon.Stand(start, Mathf.Min(0.99f, start + 0.46f), head: true);
        }
        else if (TableLayout.Corners)
        {
            SorushRibbon.Stand(0.27f, 0.73f, head: true);
        }
        else
            SorushRibbon.Stand(0.01f, 0.46f, head: true);
        Guide.Lasts = 9;
        // a line asked for on the command line is said instead of the guide's own
        var at = Array.IndexOf(Launch.Said, "--sorush");
        if (at >= 0 && at + 1 < Launch.Said.Length && Guide.Line(Launch.Said[at + 1]) is { } line)
        {
            // A line from the command line stops the guide's own lines from sounding over it.
            _guideSpeaks = false;
            GetTree().CreateTimer(0.4).Timeout += () => SorushRibbon.Say(this, Words.T(line), null, null, 600);
        }
    }

    /// <summary>keeps the first thing met this hand that the guide has not spoken of yet.</summary>
    private void GuideNotes(string key)
    {
        // Only the first key is kept; later ones wait until this one is used and cleared.
        if (_guideSpeaks && Guide.On && !Guide.Met(key) && _guideNoted is null) _guideNoted = key;
    }
}
