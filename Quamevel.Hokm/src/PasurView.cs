/*
 * Runs a two-seat pasur table as a Godot control. _Ready takes the queued table from Next, or
 * deals a hard solo game, then builds three full-rect layers (ground, cards, top) holding the seat
 * plates, piles, tallies, buttons and gesture panels, and lays them out again whenever the control
 * is resized. The card back, deck art, thrones and table ground follow the seat that dresses the
 * table, and are put back to plain ones when the node leaves the tree. Gestures drained from the
 * game appear as plate speech or thrown things. A finished round opens a sheet, and a decided game
 * may open a book whose ledger is refilled when the purse, farr or board version changes. A solo
 * "again" sets Next and reloads the current scene, and _Ready then consumes Next and clears it.
 */
using Godot;
using GColors = Godot.Colors;
using System;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Core;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Net;
using Quamevel.Hokm.Transport;
using Font = Godot.Font;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    /// The game the success screen's "open this table again" opens on its next visit.
    public static IPasurTable? Next { get; set; }

    /// <summary>
    /// Non-null view of the table, valid once _Ready has assigned _table.
    /// </summary>
    private IPasurTable Game => _table!;

    private IPasurTable _table;
    /// <summary>The purse, farr and board version the book's ledger was last filled from.</summary>
    private (long? Paid, (int, int)? Farr, int Changes) _bookSaid;
    /// <summary>
    /// Every input event is forwarded to the card-ask helper; this control handles none itself.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        _ask.Input(@event);
    }

    private TableLayout _layout;

    private float W => Size.X;
    private float H => Size.Y;

    private Vector2 CardSize => _layout.Card;
    private Vector2 FloorSize => _layout.Card * 0.9f;
    /// <summary>
    /// The size of a face-down card as laid for chair 2, the chair Furnish gives the opponent.
    /// </summary>
    private Vector2 BackSize => _layout.TheirCard(2, 0, 1).Size;
    private Vector2 PileSize => _layout.Card * 0.55f;

    private Control _ground, _cards, _top;
    private Control? _pack;
    private Label? _packCount;
    private int _stock;
    private bool _housed;
    private CardAsk _ask;
    private HokmPlate? _score;
    private Label? _sum;
    private bool _busy;
    private Card? _lifted;
    private Drawn? _ring;
    private Control? _dressing;
    private const float ThroneWider = 0.19f;
    private Book? _book;
    private Drawn? _star;
    private Card? _hinted;
    private bool _opening;
    private bool _packComing;
    private Ceremony _ceremony;
    private PasurSheet? _sheet;
    private bool _sent;
    private int _takes;
    private const double CupAfterTheGame = 4;
    private double _cupOverFor;
    private bool _cupGoing;
    private const double AwayTooLong = 10;
    private WiredTable? _comeback;
    private double _sinceLetGo;
    private bool _dialled;
    private bool _afresh;
    private ulong _pausedAt;
    private Control? _lostVeil;
    private Control? _satOutVeil;
    private static bool _sitInRehearsed;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Next is cleared at once, so a later reload that doesn't set it deals a fresh hard solo
        // game.
        _table = Next ?? PasurSolo.Deal(PasurSolo.Level.Hard);
        Next = null;
        Session.LastGame = "pasur";
        // A wired table is registered with LiveTables while shown; on leaving the tree it is
        // unregistered and TableTabs.Room is cleared.
        if (Game is PasurWired shown)
        {
            LiveTables.Showing(shown, this);
            TreeExiting += () =>
            {
                LiveTables.Hidden(shown);
                TableTabs.Room = null;
            };
        }
        // These static layout flags must be set before the layout is computed below and before
        // Furnish builds plates, which read Tiles, Cloth and Corners.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Corners = Tiles.On;
        TableLayout.Seated = false;
        TableLayout.FromChair = false;
        _layout = TableLayout.Of(this, withPack: true);
        // Children draw in the order added, so ground sits under cards; the top layer is also
        // raised by its z-index.
        _ground = Layer(); _cards = Layer(); _top = Layer();
        _top.ZIndex = 30;
        // The predicate treats a slot as taken when any pile-card or sur-mark collection contains
        // it.
        _ask = new CardAsk(this, slot =>
            _pileCards.Any(pile => pile.Contains(slot)) || _surMarks.Any(marks => marks.Contains(slot)),
            _ground, _cards);
        // Dress runs before Furnish, so _score is still null and LayTable's redraw of it is
        // skipped by the null-conditional.
        Dress();
        Furnish();
        // In the school game the teacher's plate shows the same two lines the voice speaks; the
        // voice queues the second with Then and is hushed when the view leaves the tree.
        if (Game.InSchool)
        {
            _plates[Game.Them].Say(Words.T("Now a little game against me: one round, and whoever has more points wins."), 4.5);
            PasurVoice.Say("Now a little game against me: one round, and whoever has more points wins.");
            PasurVoice.Then("The star shows the card I'd play if I were you. You don't have to follow it.");
            TreeExiting += PasurVoice.Hush;
            _plates[Game.Them].Say(Words.T("The star shows the card I'd play if I were you. You don't have to follow it."), 5.0);
        }
        // The music control reads the current layout each time, and the second getter is true only
        // while the exit button is visible and neither sheet nor book is open.
        AddChild(new TableMusic(() => _layout, () => _exit is { Visible: true } && _sheet == null && _book == null) { ZIndex = 34 });
        // Only a wired table has a mirror to report doubt; for a solo table the getter yields
        // null.
        var doubt = new DoubtLine(() => (_table as PasurWired)?.Mirror.Doubt);
        AddChild(doubt);
        doubt.Lay(Size);
        // On resize the layout is recomputed, the cloth redrawn and the doubt line re-laid; pieces
        // are re-settled only when no animation holds _busy.
        Resized += () =>
        {
            _layout = TableLayout.Of(this, withPack: true);
            QueueRedraw();
            doubt.Lay(Size);
            if (!_busy) Settle(0);
        };
        GoBack.On(this, StepBack);
        Shot.Take(this, Launch.Said);
        Sound.Wake();
        MusicPlayer.Begin(MusicPlayer.Place.Table);
        // A wired table settles at once and shows the first pending item, if TryNext yields one.
        if (_table is PasurWired)
        {
            Settle(0);
            if (Game.TryNext(out var first)) Show(first);
        }
    }

    public override void _Draw()
    {
        // With tiles on, the dressing and ring children paint the ground, so nothing is drawn
        // here.
        if (Tiles.On) return;
        Look.DrawCloth(this, Size);
        Look.DrawVignette(this, Size);
    }

    private Control Layer()
    {
        // Ignoring the mouse lets clicks pass through the layer to whatever lies beneath.
        var c = new Control { MouseFilter = MouseFilterEnum.Ignore };
        c.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(c);
        return c;
    }

    private void Dress()
    {
        // Hooked before the tiles check so the table is undressed however it was dressed.
        TreeExiting += Undress;
        // Without tiles no dressing or ring is built, so LayTable later dresses the table and
        // returns before touching children.
        if (!Tiles.On) return;
        _dressing = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _dressing.SetAnchorsPreset(LayoutPreset.FullRect);
        _ground.AddChild(_dressing);
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _ring.Paint = DrawTile;
        _ground.AddChild(_ring);
        // Lays the ground of the table named in the current Worn dress.
        LayTable(Tables.Worn(Worn.Table));
    }

    /// <summary>On the way out the back, the deck and the cloth go back to the plain ones the door shows.</summary>
    private void Undress()
    {
        // Back, deck art and table are reset to the plain ones, whatever Wear put on during play.
        Backs.Dress("banner", 0);
        CardArt.Deal(null);
        Tables.Dress("tile", 0);
    }

    /// Lays the named table's ground under the cards.
    private void LayTable(string table, int no = 0)
    {
        // The name is kept so Wear can tell whether the worn ground has changed.
        _place = table;
        // The score plate is redrawn only when Tables.Dress reports a change.
        if (Tables.Dress(table, no)) ((Control?)_score)?.QueueRedraw();
        if (_dressing == null) return;
        // Old grounds are queued for freeing before the new one is added, so at most one is kept
        // once the frame ends.
        foreach (var child in _dressing.GetChildren()) child.QueueFree();
        var gwart = Tables.Ground(table);
        // KeepAspectCovered fills the whole dressing and crops any overflow; anchors at 1 stretch
        // it with the control.
        if (gwart != null) _dressing.AddChild(new TextureRect
        {
            Texture = gwart,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1f,
            AnchorBottom = 1f,
        });
        ((Control?)_ring)?.QueueRedraw();
    }

    /// <summary>
    /// No seat dresses the table until _housed is set; after that it is the seat Rules.Next gives
    /// after the dealer.
    /// </summary>
    private int? Dresser => _housed ? Game.Rules.Next(Game.Dealer) : null;

    /// <summary>
    /// A chosen number of 0 is passed as null; the sixth field is always null here.
    /// </summary>
    internal static PasurDress MyDress => new(Thrones.Mine, Backs.Mine, Backs.MyNo == 0 ? null : Backs.MyNo,
        Decks.Mine, Tables.Mine, null, Thrones.MyNo == 0 ? null : Thrones.MyNo, Tables.MyNo == 0 ? null : Tables.MyNo);
    /// <summary>
    /// A wired table reads each seat's dress from its mirror; a solo table gives the player's own
    /// dress to Me and the common dress to anyone else.
    /// </summary>
    private PasurDress DressOf(int seat) => Game is PasurWired wired ? wired.Mirror.DressOf(seat) : (seat == Game.Me ? MyDress : PasurDress.Everybodys);

    /// <summary>
    /// The school always wears the player's dress; otherwise the dresser's dress is worn, or the
    /// common one until a dresser is known.
    /// </summary>
    private PasurDress Worn => Game.InSchool ? MyDress : (Dresser is { } door ? DressOf(door) : PasurDress.Everybodys);

    /// Puts on the dress of whoever dresses this table: back, deck, thrones and table.
    private void Wear()
    {
        var dress = Worn;
        Backs.Dress(Backs.Worn(dress.Back), Backs.WornNo(dress.Back, dress.BackNo ?? 0));
        // Deck art is dealt only on a wired, non-school table with a known dresser; every other
        // case falls back to null.
        CardArt.Deal(Game is PasurWired && !Game.InSchool && Dresser != null ? dress.Deck : null);
        var court = Thrones.Worn(dress.Throne);
        var courts = Thrones.WornNo(dress.Throne, dress.ThroneNo ?? 0);
        // Each plate is touched only where its court or court number differs, so unchanged plates
        // are not redrawn.
        foreach (var plate in _plates) if (plate != null)
            {
                if (plate.CourtNo != courts) { plate.CourtNo = courts; plate.QueueRedraw(); }
                if (plate.Court != court) { plate.Court = court; plate.FaceKept = 1f * Thrones.Fits(court); }
            }
        if (!Tiles.On) return;
        var ground = Tables.Worn(dress.Table);
        var is_ = Tables.WornNo(dress.Table, dress.TableNo ?? 0);
        // A different ground needs a full LayTable; the same ground with another number only
        // re-dresses it and redraws the score and ring.
        if (ground != _place) LayTable(ground, is_);
        else if (is_ != Tables.OnTheTableNo) { Tables.Dress(ground, is_); ((Control?)_score)?.QueueRedraw(); ((Control?)_ring)?.QueueRedraw(); }
    }

    /// <summary>
    /// The layout's ring grown by 15% about its centre: a 200×100 ring centred at (500,300) becomes
    /// 230×115 with its corner at (385,242.5).
    /// </summary>
    private Rect2 RingRect
    {
        get
        {
            var ring = _layout.RingRect;
            var size = ring.Size * 1.15f;
            return new Rect2(ring.GetCenter() - size / 2f, size);
        }
    }

    private void Furnish()
    {
        // Exit and rules buttons are sized at 8.5% of the control's height.
        _exit = Tiles.RoundPiece("button", H * 0.085f, Tiles.DrawExit);
        _exit.Pressed += WayOut;
        _top.AddChild(_exit);
        _rules = Tiles.RoundPiece("button", H * 0.085f, RulesSheet.DrawMark);
        _rules.Pressed += OpenRules;
        _top.AddChild(_rules);
        _score = new HokmPlate
        {
            OnTiles = TableLayout.Tiles,
            Pasur = true,
        };
        _top.AddChild(_score);
        // The player's seat is South in chair 0 and the other is North in chair 2; both start with
        // the court of the current Worn dress, and Wear updates them later.
        for (var s = 0; s < 2; s++)
        {
            var name = Game.NameOf(s);
            var court = Thrones.Worn(Worn.Throne);
            int chair = s == Game.Me ? 0 : 2;
            var plate = new SeatPlate
            {
                Seat = s == Game.Me ? Seat.South : Seat.North,
                IsMe = s == Game.Me, IsBot = Game.IsBot(s), PlayerName = name,
                OnTiles = TableLayout.Tiles, OnCloth = TableLayout.Cloth,
                MouseFilter = MouseFilterEnum.Ignore,
                Upright = TableLayout.Corners, PlaqueGrown = TableLayout.Corners ? 1.35f : 1f,
                Court = court, FaceKept = 1f * Thrones.Fits(court),
                SaidLetters = _layout.SaidSize,
            };
            if (TableLayout.Corners) plate.SaidAt = size => _layout.Said(chair, size);
            // A face from the game comes first; a portrait by name is the fallback only for human
            // players with tiles on.
            plate.Avatar = FaceArt.Of(Game.FaceOf(s))
                ?? (Tiles.On && !Game.IsBot(s) ? FaceArt.Of(Tiles.PortraitFor(name)) : null);
            _plates[s] = plate;
            _ground.AddChild(plate);
        }
        _pack = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _cards.AddChild(_pack);
        _ceremony = new Ceremony(_cards);
        _packCount = Look.Text("", new Rect2(0, 0, 10, 10), Mathf.RoundToInt(H * 0.04f),
            Tiles.Cream, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        _top.AddChild(_packCount);
        // d is a side index; it is copied into side because the lambda would otherwise capture the
        // shared loop variable and see its final value.
        for (var d = 0; d < 2; d++)
        {
            var mine = d == Game.Rules.SideOf(Game.Me);
            var pile = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            var side = d;
            _piles[d] = pile;
            _ground.AddChild(pile);
            var tally = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            tally.Paint = (on, size) => DrawTally(on, size, side, mine);
            _tallies[d] = tally;
            _ground.AddChild(tally);
        }
        _sum = Look.Text("", new Rect2(0, 0, 10, 10), Mathf.RoundToInt(H * 0.034f), Tiles.Cream,
            HorizontalAlignment.Center, VerticalAlignment.Top);
        _top.AddChild(_sum);
        FurnishGestures();
        WarmTheFlourishes();
        // Launch flags schedule demo actions: a sur for the player after 6 seconds and a sample
        // sheet after 2.
        if (Launch.Said.Contains("--pasur-sur"))
            GetTree().CreateTimer(6.0).Timeout += () => Sur(Game.Me);
        if (Launch.Said.Contains("--pasur-sheet"))
            GetTree().CreateTimer(2.0).Timeout += SampleSheet;
    }

    private Button? _exit, _rules, _say, _throw;
    private Tray _tray;
    private Phrases _phrases;

    private void FurnishGestures()
    {
        _say = TableLayout.Tiles
            ? Tiles.RoundPiece("button-speech", _layout.RoundButton)
            : Look.Round(_layout.RoundButton, (on, at) => Look.DrawSpeech(on, at, 26f, Look.Gold));
        // The phrases panel gets the current sayings before it is toggled, and the tray is hidden
        // and disarmed, so only one of the two panels is open at a time.
        _say.Pressed += () =>
        {
            _phrases.Hold(_sayings);
            _phrases.Visible = !_phrases.Visible;
            _tray.Visible = false;
            _tray.Disarm();
        };
        _top.AddChild(_say);
        _throw = TableLayout.Tiles
            ? Tiles.RoundPiece("button-throw", _layout.RoundButton)
            : Look.Round(_layout.RoundButton,
                (on, at) => Tray.DrawThing(on, "tomato", at, 30f));
        // Closing the tray by its button also disarms it; opening it hides the phrases.
        _throw.Pressed += () =>
        {
            _tray.Visible = !_tray.Visible;
            _phrases.Visible = false;
            if (!_tray.Visible) _tray.Disarm();
        };
        _top.AddChild(_throw);
        // Throws are Free unless the game counts them, and then Counted for signed-in players or
        // Guest otherwise.
        _tray = new Tray { Visible = false,
            Mode = Game.ThrowsCounted
                ? (Session.SignedIn ? Tray.Counting.Counted : Tray.Counting.Guest)
                : Tray.Counting.Free };
        // The tray is disarmed and hidden before the throw is sent to the game.
        _tray.Armed += thing =>
        {
            _tray.Disarm();
            _tray.Visible = false;
            Game.Throw(thing);
        };
        _tray.ChangeAsked += PickTheTray;
        _top.AddChild(_tray);
        _phrases = new Phrases { Visible = false };
        _phrases.Chosen += token =>
        {
            Game.Say(token);
            _phrases.Visible = false;
        };
        _top.AddChild(_phrases);
        if (Launch.Said.Contains("--pasur-gestures"))
            GetTree().CreateTimer(4.0).Timeout += () =>
            {
                Game.Say("gg");
                Game.Throw("tomato");
                _tray.Visible = true;
            };
    }

    /// Opens the picker for what the tray holds, hiding the tray until it closes.
    private void PickTheTray()
    {
        // The picker is named "Picker" so a request while one is already open does nothing.
        if (GetNodeOrNull<TrayPicker>("Picker") != null) return;
        _tray.Disarm();
        var picker = new TrayPicker(_tray.Mode, _tray.Places, kept => Session.Tray = kept) { Name = "Picker", ZIndex = 50 };
        // The tray's visibility is remembered and restored when the picker closes.
        var open = _tray.Visible;
        _tray.Visible = false;
        picker.Closed += () => _tray.Visible = open;
        AddChild(picker);
    }

    private void SettleGestures()
    {
        _say.Position = _layout.SayButton.Position;
        _say.Size = _layout.SayButton.Size;
        _throw.Position = _layout.ThrowButton.Position;
        _throw.Size = _layout.ThrowButton.Size;
        // In the corner layout the tray stands one tray-width right of the corner opening and no
        // lower than 2% of the height above the hand's top; the phrases sit above the opening, at
        // least 8 px from the top.
        if (TableLayout.Corners)
        {
            var at = _layout.CornerOpens;
            _tray.Stand(new Vector2(at.X + Tray.Extent.X,
                Mathf.Min(at.Y, HandHome(0, 1).Y - H * 0.02f)));
            _phrases.Position = new Vector2(at.X, Mathf.Max(8, at.Y - Phrases.Extent.Y));
            return;
        }
        var top = _layout.SayButton.Position.Y - 12;
        _tray.Stand(new Vector2(_layout.ThrowButton.End.X, top));
        // Otherwise the phrases align with the say button, held 8 px inside both edges; the inner
        // Max keeps 8 as the bound when the screen is narrower than the panel.
        _phrases.Position = new Vector2(Mathf.Clamp(_layout.SayButton.Position.X, 8, Mathf.Max(8, W - Phrases.Extent.X - 8)), Mathf.Max(8, top - Phrases.Extent.Y));
    }

    private void ShowGestures()
    {
        // Drains every pending gesture on each call.
        while (Game.TryGesture(out var gesture))
        {
            var saying = gesture.Saying;
            // A saying is shown only for a known token from seat 0 or 1, for 2.6 seconds.
            if (saying is { } token && Phrases.Knows(token) && gesture.Seat is 0 or 1)
                _plates[gesture.Seat].Say(Phrases.TextOf(token), 2.6);
            var thing = gesture.Thing;
            // With two seats, 1 - seat is the other one: a throw from seat 0 lands at seat 1.
            if (thing != null) ThrowThing(Throwables.Shown(thing), 1 - gesture.Seat);
        }
    }

    /// A throw, to wherever it goes: the home glass arrives from nowhere, the others fly.
    private void ThrowThing(string thing, int at)
    {
        var centre = RingRect.GetCenter();
        // A throw aimed at the player arrives as glass over the middle and can shake the screen;
        // one aimed elsewhere flies to that plate's centre.
        if (at == Game.Me)
            _top.AddChild(new Glass
            {
                Thing = thing, Middle = centre, HandTop = HandHome(0, 4).Y - 12, MyTurn = () => MyTurn, Thump = ShakeScreen, Size = Size,
            });
        else
        {
            var seat = PlateRect(at);
            var half = seat.Size / 2;
            _top.AddChild(new Toss
            {
                Thing = thing, Middle = centre, Target = seat.GetCenter(), Half = half,
                Unit = Mathf.Clamp(Mathf.Min(half.X, half.Y) * 1.2f, 48, 110), Size = Size,
            });
        }
    }

    private Vector2? _still;
    private Tween? _shaking;
    /// A thrown tomato or cake hitting the screen: a short jar that leaves the screen where
    /// it began.
    private void ShakeScreen()
    {
        // The resting position is captured on the first shake only, so an overlapping shake
        // returns to it rather than to a mid-shake offset.
        _still ??= Position;
        _shaking?.Kill();
        _shaking = CreateTween();
        var still = _still.Value;
        // Four jolts of 45 ms and a 60 ms return make a 0.24-second jar.
        foreach (var (dx, dy) in new[] { (9f, -6f), (-7f, 5f), (5f, -3f), (-2f, 2f) })
            _shaking.TweenProperty(this, "position", still + new Vector2(dx, dy), 0.045);
        _shaking.TweenProperty(this, "position", still, 0.06);
    }

    /// The book shown when the game is over: both sides' scores, each round with its surs, and the ledger.
    private void ShowBook()
    {
        var game = Game;
        var mine = game.Rules.SideOf(game.Me);
        var theirs = game.Rules.SideOf(game.Them);
        // The player's side is on the left of the book and the opponent's on the right.
        var won = game.Winner == mine;
        var book = new Book
        {
            Title = won ? Words.T("You won") : Words.T("{0} won", game.NameOf(game.Them)),
            Lost = !won,
            Lanes = new[] { game.NameOf(game.Me), game.NameOf(game.Them) },
            ScoreLeft = game.Score(mine),
            ScoreRight = game.Score(theirs),
            NamesLeft = game.NameOf(game.Me),
            NamesRight = game.NameOf(game.Them),
            PlayedTo = Words.T("game to {0}", game.Rules.Target),
            OffersAgain = game is PasurSolo,
            Cup = game is PasurWired { CupEnd.Cup: not null },
        };
        // Each plate is paired with whether its seat's side won.
        for (var seat = 0; seat < _plates.Length; seat++)
            book.People.Add((_plates[seat], game.Rules.SideOf(seat) == game.Winner));
        // surs[0] sums the player's side and surs[1] the opponent's across all rounds.
        var surs = new int[2];
        foreach (var round in game.Rounds)
        {
            var ours = round.Sides[mine];
            var them = round.Sides[theirs];
            surs[0] += ours.Surs;
            surs[1] += them.Surs;
            var total = ours.Surs + them.Surs;
            // The note counts both sides' surs together: none, "1 SUR", or "{n} SURS".
            string? note = total switch
            {
                0 => null,
                1 => Words.T("1 SUR"),
                _ => Words.T("{0} SURS", total),
            };
            // The tile marks 1 when the player's side scored fewer points; a tie marks 0.
            book.Rounds.Add(new Book.Tile(ours.Points < them.Points ? 1 : 0, Book.Tricks(ours.Points, them.Points), null, note, null));
        }
        // The totals are kept so the ledger can be refilled later without walking the rounds
        // again.
        _bookSurs = surs;
        FillBookLedger(book);
        book.Again += () =>
        {
            if (Game is PasurSolo solo)
            {
                // The new seed joins two 32-bit random values into one 64-bit number.
                Next = new PasurSolo(solo.Strength, (ulong)GD.Randi() << 32 | GD.Randi(), solo.Autoplay, false);
                GetTree().ReloadCurrentScene();
                return;
            }
            ToTheDoor();
        };
        book.Door += ToTheDoor;
        book.Cups += ToTheCup;
        _book = book;
        _top.AddChild(book);
        Sound.Play("page", 0f);
    }

    /// <summary>
    /// The sheet after a round: its tallies, the piles and the totals. Next deals the next round
    /// (on a wired table the house deals it); once the game is decided the sheet offers again,
    /// the door or the tournament. With tiles on, a decided game opens the book instead, as the
    /// hokm table does; the school's game ends on the sheet, which carries its words and seal.
    /// </summary>
    private void ShowSheet(RoundResult over)
    {
        // The book replaces the sheet only for a decided game with tiles on and outside the
        // school.
        if (Game.Winner is not null && TableLayout.Tiles && !Game.InSchool) { ShowBook(); return; }
        var game = Game;
        _sheet = new PasurSheet
        {
            Round = over, Totals = new[] { game.Score(0), game.Score(1) }, Piles = new[] { game.Taken(0), game.Taken(1) },
            Names = new[] { game.NameOf(0), game.NameOf(1) }, Winner = game.Winner,
            Target = game.Rules.Target, MySide = game.Rules.SideOf(game.Me),
            HouseDeals = game is PasurWired, Cup = game is PasurWired { CupEnd.Cup: not null },
        };
        // The school is told the game ended and whether the player's side won.
        if (game.InSchool && game.Winner is { } won) PasurSchool.Ended(_sheet, won == game.Rules.SideOf(game.Me));
        _sheet.SetAnchorsPreset(LayoutPreset.FullRect);
        // The sheet is freed and _busy cleared before the next round is asked for.
        _sheet.Next += () =>
        {
            _sheet?.QueueFree();
            _sheet = null;
            _busy = false;
            Game.NextRound();
        };
        _sheet.Again += () =>
        {
            if (Game is PasurSolo solo)
            {
                // The school's "another" is another little game against the teacher.
                Next = new PasurSolo(solo.Strength, (ulong)GD.Randi() << 32 | GD.Randi(), solo.Autoplay, solo.InSchool);
                GetTree().ReloadCurrentScene();
                return;
            }
            ToTheDoor();
        };
        _sheet.Door += ToTheDoor;
        _sheet.Cups += ToTheCup;
        _top.AddChild(_sheet);
        Sound.Play("page", 0f);
    }

    private void FillBookLedger(Book book)
    {
        // Both lists are cleared first so a refill doesn't duplicate lines.
        book.Ledger.Clear();
        book.Notes.Clear();
        // A surs line appears only when either side made at least one sur.
        if (_bookSurs[0] + _bookSurs[1] > 0)
            book.Ledger.Add(new Book.Line(Words.T("Surs"), Words.T("{0} to {1}", _bookSurs[0], _bookSurs[1]), Book.Sign.None, false));
        // A solo table gets farr with no board or value, and _bookSaid stays unchanged, since
        // KeepBook ignores solo tables.
        if (Game is not PasurWired wired)
        {
            TableView.FarrInBook(book, null, null);
            return;
        }
        // A coin line appears when PaidBy yields an amount, flagged when negative; otherwise a
        // known purse is shown as a note.
        if (Book.PaidBy(wired.Purse) is { } paid)
            book.Ledger.Add(new Book.Line(Words.T("coins"), LadderView.Signed((int)paid), Book.Sign.Coin, paid < 0));
        else if (wired.Purse is { } purse)
            book.Notes.Add(Words.T("{0} in your purse", purse));
        TableView.FarrInBook(book, wired.Board, wired.Farr);
        // This snapshot is what KeepBook compares against.
        _bookSaid = (wired.Purse, wired.Farr, wired.Board.Version);
    }

    /// Refills the open book's ledger when the purse, farr or board has changed since it was filled.
    private void KeepBook()
    {
        if (_book == null || Game is not PasurWired wired) return;
        // Tuple equality compares purse, farr and board version together; any difference triggers
        // a refill.
        if (_bookSaid.Equals((wired.Purse, wired.Farr, wired.Board.Version))) return;
        FillBookLedger(_book);
        _book.QueueRedraw();
    }

    private void DrawSayings()
    {
        // Fresh sayings are drawn; an open phrases panel takes them at once, and a closed one gets
        // them when the say button next opens it.
        _sayings = Phrases.Drawn();
        if (_phrases is { Visible: true }) _phrases.Hold(_sayings);
    }
}
