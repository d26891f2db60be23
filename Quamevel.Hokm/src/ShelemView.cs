/*
 * Runs a Godot Control that draws a Shelem game on a Hokm-style table and reacts to it. It writes
 * the end-of-game book and updates its ledger only when the wired table's purse, farr or board
 * version moves. It keeps the face-down "early" cards in step with the table's view: it lays them
 * from the hand or a rival's fan, rests them on their trick spot, and flies them home when they
 * are withdrawn. It hands the current trick to a lazily built FlourishTrick, which takes back
 * slots, angles and veils through callbacks. It also builds and places the gesture controls
 * (sayings, a tray of throwable things, tappable seat plates) and plays incoming gestures, shaking
 * the view when a thrown glass lands on this player.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Shelem.Core;
using Godot;
using Phase = Quamevel.Shelem.Core.Phase;
using SeatView = Quamevel.Shelem.Core.SeatView;

namespace Quamevel.Hokm;

public partial class ShelemView : Control
{
    /// <summary>
    /// Null until ShowBook runs; KeepBook does nothing while it is null.
    /// </summary>
    private Book _book;
    /// <summary>
    /// The purse, farr and board version last written into the ledger; KeepBook compares the table
    /// against this and refills only on a difference.
    /// </summary>
    private (long? Cup, (int, int)? Farr, int Version) _bookSaid;

    private Button _say, _throw;
    private Tray _tray;
    private Phrases _phrases;
    private string _armed;
    private const double AwayTooLong = 10;
    private WiredTable _comeback;
    private double _sinceLetGo;
    private bool _dialled, _afresh;
    private ulong _pausedAt;
    private bool _myTurnHeard;
    private int _tick;
    private Control _lostVeil, _satOutVeil;
    private Drawn _lastFrame;
    private Button _last, _sort;
    private SortPanel _sortPanel;
    private ulong _sortPressedAt;
    private bool _sortHeld, _handSorted;
    private ulong _shovedAt;
    private (int Index, int Across, int Down)? _shovedTo;
    private const ulong ShoveEvery = 80;
    private RunLeadButton _runLead;
    private bool _runPicking;
    private IReadOnlyList<Card> _runSent;
    private int? _runSeat;
    private const double SweepOut = 0.38;
    private const double SweepOutStep = 0.06;
    private const double SweepTurn = 0.22;
    private const double SweepTurnStep = 0.07;
    private (Card, float)? _thrown;
    private CardSlot _flying;
    private double _flyingFor;
    private bool _school;
    private IShelemTable _table;
    private TableLayout _layout;
    private Control _ground, _cards, _top, _under, _over;
    private Ceremony _ceremony;
    private Button _exit, _rules, _roundsButton;
    private HokmPlate _score;
    private Button _boardTap;
    private NarasToldView _told;
    private Drawn _sign;
    private Label _status;
    private Control _word, _calls;
    private Button _lay;
    private int _asking;
    private int? _shownDeclarer, _hakem, _wornBy;
    private Quamevel.Shelem.Core.Call? _shownCall;
    private Suit? _shownTrump;
    private bool _busy, _seated, _reseating, _washing;
    private Card? _lifted;
    private (int seat, int[] who)? _theyLift;
    private string _liftSaid;
    private bool _calling;
    private ShelemSheet _sheet;
    private CardAsk _ask;
    private (bool, bool, bool) _open;
    private Drawn _ring;
    private GlassPane _glass;
    private Control _dressing;
    private bool _dealingOut;
    private const double OnTheTableFlight = 0.34;
    private const double CupAfterTheGame = 4;
    private double _cupOverFor;
    private bool _cupGoing;

    /// The book shown when the game is over: both sides' scores, each round
    /// with its call and the points taken, and the ledger.
    private void ShowBook(RoundResult last)
    {
        // Teams are 0 and 1, so the other side is 1 - mine; the right-hand lane is named from the
        // player after me and that player's partner.
        int mine = _table.MyTeam, theirs = 1 - mine, me = _table.Me, next = ShelemRules.Next(me);
        bool won = _table.Winner == mine;
        var book = new Book
        {
            Title = Words.T(won ? "the game is ours" : "the game is theirs"),
            Lost = !won,
            Lanes = new[] { Words.T("us"), Words.T("them") },
            ScoreLeft = last.Scores[mine],
            ScoreRight = last.Scores[theirs],
            NamesLeft = BothNames(me, ShelemRules.Partner(me)),
            NamesRight = BothNames(next, ShelemRules.Partner(next)),
            PlayedTo = Words.T("game to {0}", _table.GameTo),
            OffersAgain = _table is ShelemSolo,
            Cup = _table is ShelemWired { CupEnd.Cup: not null },
        };
        // Each seat that has a plate goes into the book, flagged by whether its team is the
        // winning one.
        for (int seat = 0; seat < 4; seat++)
            if (_plates[seat] is { } plate)
                book.People.Add((plate, ShelemRules.TeamOf(seat) == _table.Winner));
        // Bids made per side, relative to the viewer: index 0 is us, index 1 is them.
        var made = new int[2];
        // A wired table keeps its own round list; a local game uses the view's _rounds.
        foreach (var round in _table is ShelemWired wired ? wired.Rounds : _rounds)
        {
            int side = round.DeclarerTeam == mine ? 0 : 1;
            if (round.Made) made[side]++;
            // The tile goes to the side the round went to: the hakem's when the bid was made.
            book.Rounds.Add(new Book.Tile(round.Made ? side : 1 - side, Book.Tricks(round.Points[mine], round.Points[theirs]),
                ShelemRounds.JewelOf(round), round.Sweep ? Words.T("Shelem!") : null, null));
        }
        // Stored before FillBookLedger, which reads it for the "bids made" line.
        _bookMade = made;
        FillBookLedger(book);
        book.Again += PlayAgain;
        book.Door += ToTheDoor;
        book.Cups += ToTheCup;
        _book = book;
        _top.AddChild(book);
        Sound.Play("page", 0f);
    }

    /// The book's lines for the table right now, said only where the shown
    /// thing changed.
    private void FillBookLedger(Book book)
    {
        // Both lists are cleared first so KeepBook can call this again without doubling lines.
        book.Ledger.Clear();
        book.Ledger.Add(new Book.Line(Words.T("bids made"),
            Words.T("{0} to {1}", _bookMade[0], _bookMade[1])));
        book.Notes.Clear();
        // Non-wired tables get only the bids line and an empty farr, and _bookSaid stays as it
        // was.
        if (_table is not ShelemWired table) { TableView.FarrInBook(book, null, null); return; }
        // A non-null paid amount becomes a signed coin line, marked as a loss when negative (for
        // example -3 gives the signed text and true); otherwise a known purse becomes a note
        // instead.
        if (Book.PaidBy(table.Purse) is { } paid) book.Ledger.Add(new Book.Line(
            Words.T("coins"), LadderView.Signed((int)paid), Book.Sign.Coin, paid < 0));
        else if (table.Purse is { } purse) book.Notes.Add(Words.T("{0} in your purse", purse));
        TableView.FarrInBook(book, table.Board, table.Farr);
        // Snapshot of exactly the three values KeepBook checks.
        _bookSaid = (table.Purse, table.Farr, table.Board.Version);
    }

    /// <summary>
    /// Refreshes an open book from a wired table; the cup flag is only ever switched on here, never
    /// off.
    /// </summary>
    private void KeepBook()
    {
        if (_book is null || _table is not ShelemWired table) return;
        if (table.CupEnd.Cup is not null) _book.Cup = true;
        var said = _bookSaid;
        // Nullable tuple comparison: all three must match for the refill to be skipped.
        if (said.Cup == table.Purse && said.Farr == table.Farr && said.Version == table.Board.Version) return;
        FillBookLedger(_book);
        _book.QueueRedraw();
    }

    /// <summary>
    /// Only the three named calls carry over to their Hokm counterparts; every other call maps to
    /// Hokm.
    /// </summary>
    private static Quamevel.Hokm.Core.Call JewelOf(Quamevel.Shelem.Core.Call call) => call switch
    {
        { } c when c == Quamevel.Shelem.Core.Call.Saras => Quamevel.Hokm.Core.Call.Saras,
        { } c when c == Quamevel.Shelem.Core.Call.Naras => Quamevel.Hokm.Core.Call.Naras,
        { } c when c == Quamevel.Shelem.Core.Call.TakNaras => Quamevel.Hokm.Core.Call.TakNaras,
        _ => Quamevel.Hokm.Core.Call.Hokm,
    };

    /// <summary>
    /// The last check allows only one early card per player at a time.
    /// </summary>
    private bool MayEarly => !_table.Autoplay && !_dealingOut && _sheet is null
        && V.CanPlayEarly && _earlySlots[_table.Me] is null;

    private void LayEarly(CardSlot slot, Vector2 velocity)
    {
        var me = _table.Me;
        // Dropping the card from _mine keeps the hand layout from placing it again.
        _mine.Remove(slot.Card);
        _lifted = null;
        // It stops being playable and sits above its neighbours, and it ignores the mouse so drags
        // pass through; a tap handler is added instead.
        slot.Playable = false;
        slot.ZIndex = 5;
        slot.MouseFilter = MouseFilterEnum.Ignore;
        slot.Repaint();
        // Any earlier early slot is freed before this one replaces it.
        _earlySlots[me]?.QueueFree();
        _earlySlots[me] = slot;
        // Not on its way back, so SyncEarly may handle it once it has landed.
        _earlyGoing[me] = false;
        EarlyCard.AddTap(slot, () => _table.TakeBackEarly());
        HideLast();
        _table.PlayEarly(slot.Card);
        GD.Print($"came early: {slot.Card} at {Time.GetTicksMsec() / 1000.0:0.0} s");
        // While this is true SyncEarly leaves the slot to its flight instead of snapping it to
        // rest.
        _earlyLanding[me] = true;
        EarlyCard.Lay(this, slot, _layout, _layout.TrickCard(Place(me)), velocity,
            () =>
            {
                _earlyLanding[me] = false;
                // A launch switch takes the card straight back as soon as it lands.
                if (Launch.Said.Contains("--early-back")) _table.TakeBackEarly();
            });
        Settle(0.15);
    }

    /// <summary>
    /// Makes the early slots agree with the table's view; flying decides whether new rival cards
    /// animate in or appear in place.
    /// </summary>
    private void SyncEarly(bool flying)
    {
        // Reads as (flying && Pending) || dealing out: nothing moves while dealing, or during a
        // flying sync with a pending table.
        if (flying && _table.Pending || _dealingOut) return;
        var view = V;
        // Outside the playing phase, with no slots on the table, there is nothing to take back.
        if (view.Phase != Phase.Playing && _earlySlots.All(slot => slot is null)) return;
        for (int seat = 0; seat < 4; seat++)
        {
            var slot = _earlySlots[seat];
            var spot = _layout.TrickCard(Place(seat));
            // When the view shows an early card for the seat, the slot is created or rested;
            // otherwise an existing slot that is not already going home is sent back.
            bool best = view.Phase == Phase.Playing && view.IsEarly(seat);
            if (best)
            {
                if (slot is null) { _earlySlots[seat] = LayTheirEarly(view, seat, spot, flying); continue; }
                if (!_earlyGoing[seat] && !_earlyLanding[seat]) EarlyCard.Rest(slot, spot);
            }
            else if (slot is not null && !_earlyGoing[seat]) TakeEarlyBack(seat, slot);
        }
        // Everything below runs only under the "--early" launch switch and plays an early card by
        // itself.
        if (!Launch.Said.Contains("--early")) return;
        if (!view.CanPlayEarly || _earlySlots[_table.Me] is not null) return;
        // Casting to Card? makes FirstOrDefault give null when no shown card is legal, rather than
        // a default card.
        var pick = MyShown.Where(card => view.EarlyLegal.Contains(card)).Select(card => (Card?)card)
            .FirstOrDefault();
        if (pick is { } chosen && _mine.TryGetValue(chosen, out var hand)) LayEarly(hand, Vector2.Zero);
    }

    /// <summary>
    /// Builds a face-down slot at a trick spot; only my own slot carries the real card, and it
    /// peeks.
    /// </summary>
    private CardSlot LayTheirEarly(SeatView view, int seat, Rect2 spot, bool flying)
    {
        bool mine = seat == _table.Me;
        var slot = new CardSlot
        {
            Card = mine && view.Early is { } card ? card : default,
            Size = spot.Size, PivotOffset = spot.Size / 2f, FaceDown = true,
            MouseFilter = MouseFilterEnum.Ignore, ZIndex = 5,
        };
        _cards.AddChild(slot);
        Vector2? at = null;
        // My card leaves the hand node it replaces; the offset centres the flight start on it,
        // e.g. a 100x140 hand card at (200,500) with an 80x112 spot starts at (210,514).
        if (mine)
        {
            EarlyCard.AddTap(slot, () => _table.TakeBackEarly());
            slot.Peek = true;
            if (_mine.Remove(slot.Card, out var handCard))
            {
                at = handCard.Position + (handCard.Size - spot.Size) / 2f;
                handCard.QueueFree();
            }
        }
        else if (_theirs[seat] is { Count: > 0 } fan)
        {
            // A rival's early card takes the place of the last back in that seat's fan.
            var backing = fan[^1];
            fan.RemoveAt(fan.Count - 1);
            at = backing.Position + (backing.Size - spot.Size) / 2f;
            backing.QueueFree();
        }
        // Without flying the slot is placed straight on its spot, tilted 0.12 radians.
        if (!flying) { slot.Position = spot.Position; slot.Rotation = 0.12f; return slot; }
        GD.Print($"{_table.NameOf(seat)} came early at {Time.GetTicksMsec() / 1000.0:0.0} s");
        _earlyLanding[seat] = true;
        // With no hand or fan card to start from, the flight begins at the seat's edge.
        EarlyCard.Arrive(this, slot, at ?? _layout.SeatEdge(Place(seat)), spot,
            () => _earlyLanding[seat] = false);
        Settle(0.15);
        return slot;
    }

    /// <summary>
    /// Flies an early card back to where it would sit in its owner's hand and rebuilds a hand node
    /// there.
    /// </summary>
    private void TakeEarlyBack(int seat, CardSlot slot)
    {
        // Marked as going so SyncEarly neither rests nor removes it during the flight.
        _earlyGoing[seat] = true;
        bool mine = seat == _table.Me;
        var card = slot.Card;
        Rect2 home;
        float angle;
        if (mine)
        {
            // The card is counted in the fan (sorted if the hand is sorted) so its index and the
            // fan size give its home and angle.
            var fan = MyShown;
            fan.Add(card);
            if (_handSorted) fan = Sorted(fan);
            int at = fan.IndexOf(card);
            home = _layout.MyCard(at, fan.Count);
            angle = _layout.MyCardAngle(at, fan.Count);
        }
        else
        {
            // The returning card becomes the last of count backs in the rival fan.
            int count = _theirs[seat].Count + 1;
            home = new Rect2(TheirHome(seat, count - 1, count), BackSize(seat));
            angle = _layout.TheirCardAngle(Place(seat), count - 1, count);
        }
        EarlyCard.Back(slot, home, angle, mine, () =>
        {
            // If the seat's slot was replaced during the flight, this callback leaves everything
            // alone.
            if (_earlySlots[seat] != slot) return;
            _earlySlots[seat] = null;
            _earlyGoing[seat] = false;
            // My card returns face up with its real value; a rival's returns as a plain back.
            var revealed = mine ? NewCard(card, CardSize, faceDown: false, mine: true)
                : NewCard(default, BackSize(seat), faceDown: true, mine: false);
            // The new node is centred where the slot ended, so the swap does not jump.
            revealed.Position = slot.Position + (slot.Size - revealed.Size) / 2f;
            revealed.Rotation = slot.Rotation;
            if (mine) _mine[card] = revealed; else _theirs[seat].Add(revealed);
            slot.QueueFree();
            Settle(0.1);
        });
    }

    /// <summary>
    /// Frees every early slot and clears both flight flags, leaving no seat mid-animation.
    /// </summary>
    private void ForgetTheEarly()
    {
        for (int seat = 0; seat < _earlySlots.Length; seat++)
        {
            _earlySlots[seat]?.QueueFree();
            _earlySlots[seat] = null;
            _earlyGoing[seat] = false;
            _earlyLanding[seat] = false;
        }
    }

    /// <summary>
    /// A running count across the game: 13 per finished round plus this round's tricks, e.g. 2
    /// rounds done with 3 and 4 tricks taken gives 7 + 26 = 33.
    /// </summary>
    private int TrickNumber => _shownTricks[0] + _shownTricks[1]
        + 13 * (_table is ShelemWired w ? w.Rounds.Count : _rounds.Count);

    /// <summary>
    /// Empty when the table is not wired.
    /// </summary>
    private string PricePlace => (_table as ShelemWired)?.Place ?? string.Empty;

    /// A flourish may belong to someone else's match: each card carries the
    /// jewel its sender wore, once a Shelem table has said what they own.
    private void WarmTheFlourishes()
    {
        // A trial family overrides the per-seat warming; "all" warms nothing here.
        if (Flourishes.Trial is {} trial)
        {
            if (trial != "all") FlourishArt.Warm(trial);
            return;
        }
        for (int seat = 0; seat < 4; seat++)
        {
            var worn = _table.FlourishesOf(seat);
            // Reference comparison: a seat's families are warmed again only when it reports a
            // different list object.
            if (ReferenceEquals(worn, _wornWarmed[seat])) continue;
            _wornWarmed[seat] = worn;
            foreach (var family in worn.SelectMany(card => card.Families).Distinct())
                FlourishArt.Warm(family);
        }
    }

    /// <summary>
    /// Built on first use by Flourishing and reused afterwards.
    /// </summary>
    private FlourishTrick _flourishes;

    /// <summary>
    /// The callbacks resolve each play to its slot on the table; centre, axes and size are set
    /// again on every call so they follow the current layout.
    /// </summary>
    private FlourishTrick Flourishing()
    {
        _flourishes ??= new FlourishTrick
        {
            Beneath = _under, Over = _over,
            Wears = (by, number) => Flourishes.Family(_table.FlourishesOf((int)by.Seat), by.Card, number),
            Lying = play => SlotOf(play) is { } lying ? new Rect2(lying.Home, lying.Size) : default,
            Leaning = play => SlotOf(play)?.HomeAngle ?? 0,
            Veiled = (play, hidden) => { if (SlotOf(play) is { } slot) slot.FaceVeiled = hidden; },
        };
        _flourishes.Middle = _layout.TableCentre;
        _flourishes.Axes = _layout.TableAxes;
        _flourishes.Size = new Vector2(_layout.Width, _layout.Height);
        return _flourishes;
    }

    /// <summary>
    /// _thisTrick and _trick run in parallel; a match on seat and card gives its slot, or null when
    /// that node has already been freed.
    /// </summary>
    private CardSlot SlotOf(CardPlay play)
    {
        for (int i = 0; i < _thisTrick.Count && i < _trick.Count; i++)
            if (_thisTrick[i] == ((int)play.Seat, play.Card))
                return GodotObject.IsInstanceValid(_trick[i]) ? _trick[i] : null;
        return null;
    }

    /// What lies before the fresh card, ending where it lands.
    private CardPlay[] TrickSoFar() => [.. _thisTrick.Select(play => new CardPlay((Seat)play.Seat, play.Card))];

    /// <summary>
    /// 0 unless every hand is empty, meaning the last trick; then 2 if the taker's rivals took no
    /// trick this round, else 1.
    /// </summary>
    private int Grand(int taker)
    {
        bool empty = _mine.Count == 0 && _theirs.All(fan => fan.Count == 0);
        var rival = _shownTricks[1 - ShelemRules.TeamOf(taker)];
        return !empty ? 0 : rival != 0 ? 1 : 2;
    }

    /// <summary>
    /// Does nothing on an empty trick; the grand level is judged for the seat of the play TakingNow
    /// points to.
    /// </summary>
    private void FlourishLanded(double flight)
    {
        if (_thisTrick.Count == 0) return;
        WarmTheFlourishes();
        var so = TrickSoFar();
        var played = so[TakingNow()];
        Flourishing().Landed(so, so[^1], _shownTrump, TrickNumber,
            Grand((int)played.Seat), flight);
    }

    /// <summary>
    /// An out-of-range index is ignored; the kept area is the slot grown 12% about its centre, e.g.
    /// 100x140 becomes 112x156.8.
    /// </summary>
    private void FlourishTaken(int taking)
    {
        if (taking < 0 || taking >= _trick.Count) return;
        var so = TrickSoFar();
        var played = so[taking];
        var slot = _trick[taking];
        var spot = new Rect2(slot.Home, slot.Size);
        var staying = new Rect2(spot.GetCenter() - spot.Size * 0.56f, spot.Size * 1.12f);
        Flourishing().Taken(so, played, TrickNumber, Grand((int)played.Seat), staying, 0);
    }

    private void FlourishGathered() => _flourishes?.Gather();

    /// <summary>
    /// Draws a fresh set of sayings and hands it to the phrase panel only while that panel is open.
    /// </summary>
    private void DrawSayings()
    {
        _sayings = Phrases.Drawn();
        if (_phrases is { Visible: true }) _phrases.Hold(_sayings);
    }

    /// <summary>
    /// Builds the say and throw buttons, the tray and the phrase panel, and makes rival plates into
    /// throw targets.
    /// </summary>
    private void FurnishGestures()
    {
        var wired = _table as ShelemWired;
        _say = Tiles.On ? Tiles.RoundPiece("button-speech", _layout.RoundButton)
            : Look.Round(_layout.RoundButton, (on, at) => Look.DrawSpeech(on, at, 26, Look.Gold));
        // Opening or closing the sayings hides the tray and drops any armed thing.
        _say.Pressed += () =>
        {
            _phrases.Hold(_sayings);
            _phrases.Visible = !_phrases.Visible;
            _tray.Visible = false;
            Disarm();
        };
        _top.AddChild(_say);
        _throw = Tiles.On ? Tiles.RoundPiece("button-throw", _layout.RoundButton)
            : Look.Round(_layout.RoundButton, (on, at) => Tray.DrawThing(on, "tomato", at, 30));
        // Opening or closing the tray hides the sayings; arming is cleared only when the tray
        // closes.
        _throw.Pressed += () =>
        {
            _tray.Visible = !_tray.Visible;
            _phrases.Visible = false;
            if (!_tray.Visible) Disarm();
        };
        _top.AddChild(_throw);
        // Throws are counted only on wired tables that count them, and as a guest when not signed
        // in; otherwise they are free.
        _tray = new Tray
        {
            Visible = false,
            Mode = wired is { ThrowsCounted: true }
                ? Session.SignedIn ? Tray.Counting.Counted : Tray.Counting.Guest
                : Tray.Counting.Free,
        };
        _tray.Armed += thing => _armed = thing;
        _tray.ChangeAsked += PickTheTray;
        _top.AddChild(_tray);
        _phrases = new Phrases { Visible = false };
        // A wired table sends the token out; a local game just shows the text over my own plate
        // for 2.6 s.
        _phrases.Chosen += token =>
        {
            if (wired is not null) wired.Say(token);
            else _plates[_table.Me]?.Say(Phrases.TextOf(token), 2.6);
            _phrases.Visible = false;
        };
        _top.AddChild(_phrases);
        for (int seat = 0; seat < 4; seat++)
        {
            // My own seat is never a target; the seat is copied because the for-loop variable is
            // shared by every lambda.
            if (seat == _table.Me || _plates[seat] is not { } plate) continue;
            int at = seat;
            plate.MouseFilter = MouseFilterEnum.Stop;
            // A tap on the plate or its crown does nothing unless something is armed.
            plate.Picked += _ => { if (_armed is { } thing) Throw(at, thing); };
            plate.CrownPicked += _ => { if (_armed is { } thing) Throw(at, thing); };
        }
        // A launch switch that says "gg" and throws a tomato at the next seat after 4 seconds.
        if (wired is not null && Launch.Said.Contains("--shelem-gestures"))
            GetTree().CreateTimer(4).Timeout += () =>
            {
                wired.Say("gg");
                wired.Throw(ShelemRules.Next(_table.Me), "tomato");
                _tray.Visible = true;
            };
    }

    /// <summary>
    /// A wired table sends the throw out; a local game plays it here straight away.
    /// </summary>
    private void Throw(int at, string thing)
    {
        Disarm();
        _tray.Visible = false;
        if (_table is ShelemWired wired) wired.Throw(at, thing);
        else ThrowThing(Throwables.Shown(thing), at);
    }

    private void Disarm()
    {
        _armed = null;
        _tray?.Disarm();
    }

    /// While a thing is being picked, the other three faces are the targets;
    /// without it they are not pushed at the touch at all.
    private void AimTheFaces()
    {
        // Arming lapses once the tray no longer holds a thing, so plates stop aiming.
        if (_armed is not null && _tray?.Holding is null) _armed = null;
        SeatPlate.Aim(_plates, _table.Me, _armed is not null);
    }

    private void PickTheTray()
    {
        // Only one picker at a time, found by its node name.
        if (_tray is null || GetNodeOrNull<TrayPicker>("Picker") is not null) return;
        Disarm();
        var picker = new TrayPicker(_tray.Mode, _tray.Places, kept => Session.Tray = kept)
        { Name = "Picker", ZIndex = 50 };
        // The tray's visibility before picking is restored when the picker closes.
        bool open = _tray.Visible;
        _tray.Visible = false;
        picker.Closed += () => _tray.Visible = open;
        AddChild(picker);
    }

    /// <summary>
    /// Places the gesture controls for the current layout; does nothing until FurnishGestures has
    /// built all four.
    /// </summary>
    private void SettleGestures()
    {
        if (_say is null || _throw is null || _tray is null || _phrases is null) return;
        _say.Position = _layout.SayButton.Position; _say.Size = _layout.SayButton.Size;
        _throw.Position = _layout.ThrowButton.Position; _throw.Size = _layout.ThrowButton.Size;
        if (TableLayout.Corners)
        {
            var near = _layout.CornerOpens;
            // In corner layouts the tray stands no lower than just above the top of the hand.
            _tray.Stand(new Vector2(near.X + Tray.Extent.X,
                Mathf.Min(near.Y, _layout.MyCard(0, 1).Position.Y - H * 0.02f)));
            _phrases.Position = new Vector2(near.X,
                Mathf.Max(8, near.Y - Phrases.Extent.Y));
            return;
        }
        float botton = _layout.SayButton.Position.Y - 12;
        _tray.Stand(new Vector2(_layout.ThrowButton.End.X, botton));
        // The phrase panel keeps at least 8 px from each side and from the top.
        _phrases.Position = new Vector2(
            Mathf.Clamp(_layout.SayButton.Position.X, 8, Mathf.Max(8, Size.X - Phrases.Extent.X - 8)),
            Mathf.Max(8, botton - Phrases.Extent.Y));
    }

    /// A known saying spoken at its own table; any thing thrown in the gap
    /// on its way.
    private void ShowGestures(ShelemWired wired)
    {
        // Drains every queued gesture; a saying needs a known token and a seat 0-3, a throw a
        // target 0-3.
        while (wired.TryGesture(out var gesture))
        {
            if (gesture.Token is { } token && Phrases.Knows(token)
                && gesture.Seat is >= 0 and < 4)
                _plates[gesture.Seat]?.Say(Phrases.TextOf(token), 2.6);
            if (gesture.Thing is { } thing && gesture.At is >= 0 and < 4)
                ThrowThing(Throwables.Shown(thing), gesture.At);
        }
    }

    private void ThrowThing(string thing, int at)
    {
        // A thing thrown at me covers the whole view and shakes it when it lands.
        if (at == _table.Me)
        {
            _top.AddChild(new Glass
            {
                Thing = thing, Middle = Middle,
                HandTop = _layout.MyCard(0, 4).Position.Y - 12,
                MyTurn = () => MyTurn,
                Thump = ShakeScreen,
                Size = Size,
            });
            return;
        }
        if (_plates[at] is not { } plate) return;
        var half = plate.Size / 2f;
        // The size unit is 1.2 times the plate's smaller half-side, kept within 48 to 110; a
        // 120x80 plate gives 48.
        _top.AddChild(new Toss
        {
            Thing = thing, Middle = Middle, Target = plate.Position + half, Half = half,
            Unit = Mathf.Clamp(Mathf.Min(half.X, half.Y) * 1.2f, 48, 110), Size = Size,
        });
    }

    /// The whole table shakes where a glass lands. The resting place is
    /// taken once; a throw while the last is still going rides the same,
    /// so the table can never settle off its feet.
    private Vector2? _still;
    private Tween _shaking;

    /// <summary>
    /// Offsets that shrink and alternate; 4 steps of 0.045 s plus 0.06 s back to rest take 0.24 s.
    /// </summary>
    private void ShakeScreen() => ShakeScreen([(9, -6), (-7, 5), (5, -3), (-2, 2)]);
    private void ShakeScreen((float X, float Y)[] steps)
    {
        _still ??= Position;
        // The previous shake is stopped, so throws in quick succession restart from the same
        // resting place.
        _shaking?.Kill();
        _shaking = CreateTween();
        var at = _still.Value;
        foreach (var (x, y) in steps) _shaking.TweenProperty(this, "position",
            at + new Vector2(x, y), 0.045);
        // Always ends exactly on the stored resting position.
        _shaking.TweenProperty(this, "position", at, 0.06);
    }
}
