/*
 * Builds and runs the Godot scene for a haft khabis table, taking either a table handed over
 * through the static Next or a solo deal sized by launch flags. _Ready stacks three full-screen
 * layers (ground, cards, top), dresses the cloth, and furnishes seat plates, marks, the pack and
 * the buttons; the layout helpers at the end map every seat through Place before asking the layout
 * where its cards go. For a wired table, ComeBack and ShowLost lay a veil over a dropped
 * connection and redial no more than once every three seconds, handing a reseated table to a fresh
 * scene through Next. ShowSatOut shows a bar with a way back while the table plays for the player,
 * and Rehearse presses the table's own buttons one step at a time under a launch flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;

namespace Quamevel.Hokm;

public partial class KhabisView : Control
{
    /// <summary>
    /// Reads the process frame delta, so it only gives sensible timing when called from a process
    /// step; it either starts a new connection, advances the one in flight, or gives up and sends
    /// the player to the door.
    /// </summary>
    private void ComeBack(KhabisWired wired)
    {
        double delta = GetProcessDeltaTime();
        bool lost = wired.Lost;
        ShowLost(lost);

        if (_comeback is null)
        {
            // A redial is wanted only while the connection is lost, or while _afresh is set and
            // the game has no winner yet.
            if (!lost && !(_afresh && wired.Winner is null)) return;
            _sinceLetGo += delta;
            // The first dial goes out at once; after that _sinceLetGo must build up to 3 seconds,
            // e.g. a hang-up at 66 resets it to 0 and the next attempt waits three seconds of
            // frames.
            if (_dialled && _sinceLetGo < 3) return;
            // Set before the try, so a failed Keeper.Online also waits the three seconds before
            // trying again.
            _dialled = true;
            _sinceLetGo = 0;
            try
            {
                _comeback = Keeper.Online(Session.Server, Session.Name, Session.Secret);
                _comeback.DialledToComeBack = true;
                // A cup number wins over the house table flag when both are set.
                if (wired.Cup is long cupNo)      _comeback.ForCup = cupNo;
                else if (wired.OfTheHouse)        _comeback.ForOwn = true;
            }
            catch (Exception ex)
            { GD.PrintErr($"the haft khabis table could not be dialled back to: {ex.Message}"); }
            // The new connection is first updated on the next call, not this one.
            return;
        }

        _comeback.Update(delta);
        if (_comeback.KhabisSeated)
        {
            GD.Print("sat back at the haft khabis table");
            wired.Leave();
            // Next must be set before the scene change, because the new scene's _Ready takes it
            // and clears it.
            Next = _comeback.TakeKhabis();
            _comeback = null;
            GetTree().ChangeSceneToFile("res://scenes/Khabis.tscn");
            return;
        }
        // Either way this connection is dropped and the timer and _afresh reset; the player is
        // sent to the door only when Newer.Must is set or the old connection is still lost,
        // otherwise the old table simply carries on.
        if (Newer.Must || _comeback.GreetedAtTheDoor)
        {
            _comeback.Leave();
            _comeback = null;
            _sinceLetGo = 0;
            _afresh = false;
            if (!Newer.Must && !lost) return;
            GD.Print("no haft khabis game is being kept: to the door");
            if (!Newer.Must) Session.DoorSays = "that game is over";
            ToTheDoor();
            return;
        }
        // A hung-up attempt is dropped; since _dialled stays true, the next dial waits three
        // seconds.
        if (_comeback.HungUp)
        {
            _comeback.Leave();
            _comeback = null;
            _sinceLetGo = 0;
        }
    }

    /// <summary>
    /// The veil is rebuilt only when missing or when the view has been resized; with ZIndex 60 and
    /// a stopping mouse filter it sits above the sit-out bar and the top layer and swallows clicks
    /// to the table below.
    /// </summary>
    private void ShowLost(bool lost)
    {
        if (!lost)
        {
            _lostVeil?.QueueFree();
            _lostVeil = null;
            return;
        }
        if (_lostVeil is not null && _lostVeil.Size == Size) return;
        _lostVeil?.QueueFree();

        float s = Size.Y;
        _lostVeil = new Control { Size = Size, MouseFilter = MouseFilterEnum.Stop, ZIndex = 60 };
        _lostVeil.AddChild(new ColorRect { Size = Size, Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore });
        AddChild(_lostVeil);

        // Text width is the smaller of 56% of the width and 80% of the height, e.g. 1920x1080
        // gives min(1075.2, 864) = 864.
        float w = Mathf.Min(Size.X * 0.56f, s * 0.8f);
        _lostVeil.AddChild(Look.Text("the connection went: coming back to your table. a stand-in plays your cards meanwhile",
            new Rect2((Size.X - w) / 2f, s * 0.40f, w, s * 0.16f), Mathf.RoundToInt(s * 0.036f), Tiles.Cream,
            HorizontalAlignment.Center, VerticalAlignment.Center, null));

        Vector2 sz = new(s * 0.26f, s * 0.07f);
        Button leave = Tiles.On ? Kit.Button("the door", sz, Mathf.RoundToInt(s * 0.030f), Kit.Kind.Plain)
                                : Look.Ghost("the door", Mathf.RoundToInt(s * 0.028f));
        leave.Size = sz;
        leave.Position = new Vector2((Size.X - sz.X) / 2f, s * 0.58f);
        leave.Pressed += () =>
        {
            // Any reconnect in flight is dropped before leaving, so nothing keeps dialling from a
            // scene that is going away.
            _comeback?.Leave();
            _comeback = null;
            ToTheDoor();
        };
        _lostVeil.AddChild(leave);
    }

    /// <summary>
    /// Returns at once when nothing changed, so it can be called repeatedly; the lost veil takes
    /// priority, and a finished game never shows the bar.
    /// </summary>
    private void ShowSatOut(KhabisWired wired)
    {
        // Sitting out: the table plays this hand for you, and the way back is one press.
        bool out_ = _lostVeil is null && wired.Winner is null && wired.SatOut(wired.Me);
        if (!out_)
        {
            // The veil goes away only once the table reports the player is no longer sitting out,
            // not when the button is pressed.
            if (_satOutVeil is null) return;
            GD.Print("back at my cards");
            _satOutVeil.QueueFree();
            _satOutVeil = null;
            return;
        }
        if (_satOutVeil is not null && _satOutVeil.Size == Size) return;
        if (_satOutVeil is null) GD.Print("sat out: the table plays my cards");
        _satOutVeil?.QueueFree();

        float s = Size.Y;
        // The outer control ignores the mouse so the rest of the table stays usable; only the
        // panel and the button catch clicks.
        _satOutVeil = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 34 };
        AddChild(_satOutVeil);

        float barH = s * 0.74f;
        float side = Size.X * 0.22f;
        // The bar runs from 74% of the height to the bottom, inset 22% of the width on each side,
        // e.g. at 1920x1080 it starts at (422.4, 799.2) and measures 1075.2 by 280.8.
        Rect2 bar = new(side, barH, Size.X - 2 * side, s - barH);
        var style = new StyleBoxFlat
        {
            BgColor = Kit.Paper with { A = 0.94f },
            BorderColor = Kit.Edge,
            BorderWidthTop = 2,
            BorderWidthLeft = 2,
            BorderWidthRight = 2,
            AntiAliasing = true,
        };
        // Only the top corners are rounded and no bottom border is drawn, since the bar meets the
        // bottom edge.
        int radius = Mathf.RoundToInt(s * 0.03f);
        style.CornerRadiusTopLeft = radius;
        style.CornerRadiusTopRight = radius;
        var panel = new Panel { Position = bar.Position, Size = bar.Size, MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", style);
        _satOutVeil.AddChild(panel);
        _satOutVeil.AddChild(Look.Text("you are sitting out, and the table plays your cards",
            new Rect2(bar.Position.X + bar.Size.X * 0.06f, bar.Position.Y + s * 0.015f,
                bar.Size.X * 0.88f, s * 0.085f), Mathf.RoundToInt(s * 0.032f), Tiles.Ink,
            HorizontalAlignment.Center, VerticalAlignment.Center, null));

        Vector2 sz = new(s * 0.30f, s * 0.075f);
        Button back = Tiles.On ? Kit.Button("I am back", sz, Mathf.RoundToInt(s * 0.032f), Kit.Kind.Main)
                               : Look.Ghost("I am back", Mathf.RoundToInt(s * 0.028f));
        back.Size = sz;
        back.Position = new Vector2((Size.X - sz.X) / 2f, bar.Position.Y + s * 0.11f);
        back.Pressed += wired.SitIn;
        _satOutVeil.AddChild(back);
    }

    /// <summary>True when launched with --khabis-rehearse.</summary>
    private bool Rehearsing => Launch.Said.Contains("--khabis-rehearse");

    /// <summary>
    /// Each step waits 0.45 s of frame time and does exactly one thing: a queued action first, then
    /// a possible tak, then a move of its own.
    /// </summary>
    private void Rehearse(double delta)
    {
        if (!Rehearsing) return;
        _rehearseWait -= delta;
        if (_rehearseWait > 0) return;
        _rehearseWait = 0.45;

        if (_rehearsed.TryDequeue(out Action? act)) { act(); return; }

        // This tak check runs whether or not it is the player's turn; TakLeft giving no value
        // skips it.
        if (Game.TakLeft(Game.Me) is float left && left < 0.8f && GD.Randf() < 0.4f)
        { _tak.EmitSignal(BaseButton.SignalName.Pressed); return; }

        if (!MyTurn) return;
        // One deliberately early tak per scene, since _pressedFalsely is never cleared here.
        if (!_pressedFalsely && Game.MyHand.Count > 2)
        { _pressedFalsely = true; _tak.EmitSignal(BaseButton.SignalName.Pressed); return; }

        // the rehearser's own brain, the seeing as it stands
        HaftKhabis.Core.Move m = _rehearser.Choose(Game.View);
        switch (m.Kind)
        {
            case MoveKind.Draw:
                DrawFromPack();
                return;
            case MoveKind.Pass:
                _keep.EmitSignal(BaseButton.SignalName.Pressed);
                return;
        }
        Card card = m.Card!.Value;
        // With two cards left, half the time tak is pressed before playing.
        if (Game.MyHand.Count == 2 && GD.Randf() < 0.5f)
            _tak.EmitSignal(BaseButton.SignalName.Pressed);
        // The first tap lifts the card unless it is already lifted; the queued second tap, one
        // step later, plays it.
        if (_lifted != card) OnTapped(card.Ordinal);
        _rehearsed.Enqueue(() => OnTapped(card.Ordinal));
        if (m.Names is Suit named)
        {
            // This queued action only lengthens the wait, so the suit is named about two seconds
            // after the card is played.
            _rehearsed.Enqueue(() => _rehearseWait = 2.0);   // let the play mature
            _rehearsed.Enqueue(() => NameSuit(named));
        }
    }

    /// <summary>
    /// Handed in by whoever opens this scene and cleared in _Ready, so it is used by one scene
    /// only.
    /// </summary>
    public static IKhabisTable? Next { get; set; }

    /// <summary>
    /// A one-shot flag, read and cleared in _Ready.
    /// </summary>
    public static bool SchoolHand { get; set; }

    private IKhabisTable Game => _table;

    public override void _Input(InputEvent @event) => _ask.Input(@event);

    private float W => Size.X;
    private float H => Size.Y;
    private Vector2 CardSize => _layout.Card;
    /// <summary>
    /// The pack and pile are drawn at 95% of the hand card size.
    /// </summary>
    private Vector2 PileSize => _layout.Card * 0.95f;
    private int Players => Game.Players;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // --khabis-2 wins over --khabis-3; without either the table has four players.
        int players = Launch.Said.Contains("--khabis-2") ? 2 : Launch.Said.Contains("--khabis-3") ? 3 : 4;
        _table = Next ?? KhabisSolo.Deal(players,
            Launch.Said.Contains("--khabis-easy") ? KhabisSolo.Level.Easy : KhabisSolo.Level.Hard);
        // Cleared so that a later visit to this scene does not reuse the same table.
        Next = null;
        Session.LastGame = "khabis";
        // A house table is registered as showing while the scene lives and unregistered, with
        // TableTabs.Room cleared, when it leaves the tree.
        if (_table is KhabisWired shown && shown.OfTheHouse)
        {
            LiveTables.Showing(shown, this);
            TreeExiting += () =>
            {
                LiveTables.Hidden(shown);
                TableTabs.Room = null;
            };
        }
        _school = SchoolHand;
        SchoolHand = false;

        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Corners = Tiles.On;
        TableLayout.Seated = false;
        TableLayout.FromChair = false;
        _layout = TableLayout.Of(this, true);

        // Children are added in this order, so ground draws below cards and cards below the top
        // layer, which is also raised to ZIndex 30.
        _ground = Layer();
        _cards = Layer();
        _top = Layer();
        _top.ZIndex = 30;
        _ask = new CardAsk(this, _ => false, new Node[] { _cards, _top });

        Dress();
        Furnish();
        FurnishGestures();
        // With four players and Me at seat 0, this opens the school on the plate of seat 3.
        if (_school) KhabisSchool.Opened(_plates[Players - 1 - Game.Me], this);

        // The music control appears only outside the school, while the exit button shows and
        // neither the sheet nor the book is open.
        AddChild(new TableMusic(() => _layout,
            () => !_school && _exit is { Visible: true } && _sheet is null && _book is null) { ZIndex = 34 });
        var doubt = new DoubtLine(() => (_table as KhabisWired)?.Mirror.Doubt);
        AddChild(doubt);
        doubt.Lay(Size);
        // A resize recomputes the layout, repaints the cloth, relays the doubt line and snaps the
        // cards to their new homes with no animation.
        Resized += () =>
        {
            _layout = TableLayout.Of(this, true);
            QueueRedraw();
            doubt.Lay(Size);
            Settle(0);
        };
        GoBack.On(this, StepBack);
        Shot.Take(this, Launch.Said);
        Sound.Wake();
        MusicPlayer.Begin(MusicPlayer.Place.Table);

        // A house table may already have events waiting, so the first one is shown straight away.
        if (_table is KhabisWired wired && wired.OfTheHouse)
        {
            Settle(0);
            if (Game.TryNext(out KhabisEvent e)) Show(e);
        }
    }

    public override void _Draw()
    {
        // With tiles on, the ground texture laid by LayTable covers the view, so the cloth and
        // vignette are skipped.
        if (Tiles.On) return;
        Look.DrawCloth(this, Size);
        Look.DrawVignette(this, Size);
    }

    /// <summary>
    /// Each layer fills the view and lets clicks through to its children; layers stack in the order
    /// they are made.
    /// </summary>
    private Control Layer()
    {
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    private void Dress()
    {
        // Hooked before the tiles check, so the deck and cloth are reset on exit in either mode.
        TreeExiting += Undress;
        if (!Tiles.On) return;
        _dressing = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _dressing.SetAnchorsPreset(LayoutPreset.FullRect);
        _ground.AddChild(_dressing);
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _ring.Paint = DrawRing;
        _ground.AddChild(_ring);
        LayTable(Tables.Worn(string.Empty, ""));
    }

    /// <summary>On the way out the back, the deck and the cloth go back to the plain ones the door shows.</summary>
    private void Undress()
    {
        Backs.Dress("banner", 0);
        CardArt.Deal(null);
        Tables.Dress("tile", 0);
    }

    /// <summary>
    /// Records the table in _place so WearTable can tell a new table from a new number on the same
    /// one.
    /// </summary>
    private void LayTable(string table, int no = 0)
    {
        _place = table;
        Tables.Dress(table, no);
        if (_dressing is null) return;
        // Old ground pictures are freed at the end of the frame; a table without a ground texture
        // leaves the dressing empty.
        foreach (Node child in _dressing.GetChildren()) child.QueueFree();
        Texture2D? ground = Tables.Ground(table);
        if (ground is not null)
            _dressing.AddChild(new TextureRect
            {
                Texture = ground,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                AnchorRight = 1,
                AnchorBottom = 1,
            });
        _ring?.QueueRedraw();
    }

    private void Wear()
    {
        // A wired table dresses everything from the starting player's choices as the connection
        // reports them.
        if (Game is KhabisWired wired)
        {
            KhabisDress dress = wired.DressOf(Starter);
            Backs.Dress(Backs.Worn(dress.Back), Backs.WornNo(dress.Back, dress.BackNo ?? 0));
            CardArt.Deal(dress.Deck);
            WearCourt(Thrones.Worn(dress.Throne), Thrones.WornNo(dress.Throne, dress.ThroneNo ?? 0));
            if (Tiles.On)
                WearTable(Tables.Worn(dress.Table, ""), Tables.WornNo(dress.Table, dress.TableNo ?? 0, ""));
            return;
        }
        // In a solo game only the local player's own choices apply, and only when that player
        // starts; other starters get the worn defaults.
        bool mine = Starter == Game.Me;
        string back = mine ? Backs.Mine : string.Empty;
        int backNo = mine && Backs.MyNo != 0 ? Backs.MyNo : 0;
        Backs.Dress(Backs.Worn(back), Backs.WornNo(back, backNo));
        string throne = mine ? Thrones.Mine : string.Empty;
        WearCourt(Thrones.Worn(throne), Thrones.WornNo(throne, mine ? Thrones.MyNo : 0));
        string table = mine ? Tables.Mine : string.Empty;
        if (Tiles.On)
            WearTable(Tables.Worn(table, ""), Tables.WornNo(table, mine ? Tables.MyNo : 0, ""));
    }

    /// <summary>
    /// Touches only what changed: a new number repaints the plate, a new court recomputes FaceKept;
    /// empty plate slots are skipped.
    /// </summary>
    private void WearCourt(string court, int no)
    {
        foreach (SeatPlate plate in _plates)
        {
            if (plate is null) continue;
            if (plate.CourtNo != no)
            {
                plate.CourtNo = no;
                plate.QueueRedraw();
            }
            if (plate.Court != court)
            {
                plate.Court = court;
                plate.FaceKept = 1f * Thrones.Fits(court);
            }
        }
    }

    /// <summary>
    /// A different table re-lays the whole ground; the same table with another number only
    /// redresses and repaints the ring.
    /// </summary>
    private void WearTable(string table, int no)
    {
        if (table != _place)
        {
            LayTable(table, no);
            return;
        }
        Tables.Dress(table, no);
        _ring?.QueueRedraw();
    }

    /// <summary>
    /// The seat the rules put one step after the dealer.
    /// </summary>
    private int Starter => Game.Rules.Next(Game.Dealer, 1);

    /// <summary>
    /// Zero numbers mean no choice and become null.
    /// </summary>
    internal static KhabisDress MyDress => new(
        Thrones.Mine,
        Backs.Mine,
        Backs.MyNo == 0 ? null : Backs.MyNo,
        Decks.Mine,
        Tables.Mine,
        null,
        Thrones.MyNo == 0 ? null : Thrones.MyNo,
        Tables.MyNo == 0 ? null : Tables.MyNo);

    /// <summary>
    /// Builds each seat's plate and mark, then the pack, the needle, the win counters, the pack
    /// count, the drawn overlays and the buttons; the suit picks start hidden.
    /// </summary>
    private void Furnish()
    {
        _exit = Tiles.RoundPiece("button", H * 0.085f, Tiles.DrawExit);
        _exit.Pressed += WayOut;
        _top.AddChild(_exit);
        _rules = Tiles.RoundPiece("button", H * 0.085f, RulesSheet.DrawMark);
        _rules.Pressed += OpenRules;
        _top.AddChild(_rules);

        string court = Thrones.Worn(string.Empty);
        for (int seat = 0; seat < Players; seat++)
        {
            string name = Game.NameOf(seat);
            int place = Place(seat);
            var plate = new SeatPlate
            {
                Seat = (Seat)place,
                IsMe = seat == Game.Me,
                IsBot = Game.IsBot(seat),
                PlayerName = name,
                OnTiles = TableLayout.Tiles,
                OnCloth = TableLayout.Cloth,
                MouseFilter = MouseFilterEnum.Ignore,
                Upright = TableLayout.Corners,
                PlaqueGrown = TableLayout.Corners ? 1.35f : 1f,
                Court = court,
                FaceKept = 1f * Thrones.Fits(court),
                SaidLetters = _layout.SaidSize,
            };
            // A for-loop variable is shared by every iteration, so the lambdas capture this
            // per-seat copy instead.
            int sits = seat;
            if (TableLayout.Corners)
                plate.SaidAt = size => _layout.Said(Place(sits), size);
            // The game's face comes first; a human on tiles without one gets a portrait looked up
            // by name, and bots get none.
            plate.Avatar = FaceArt.Of(Game.FaceOf(seat))
                ?? (Tiles.On && !Game.IsBot(seat) ? FaceArt.Of(Tiles.PortraitFor(name)) : null);
            _plates[seat] = plate;
            _ground.AddChild(plate);

            var mark = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            mark.Paint = (on, size) => DrawMark(on, size, sits);
            _marks[seat] = mark;
            _ground.AddChild(mark);
        }

        _pack = new CardSlot
        {
            Size = PileSize,
            PivotOffset = PileSize / 2f,
            FaceDown = true,
            MouseFilter = MouseFilterEnum.Stop,
            Thick = 2f,
            ZIndex = 2,
        };
        _pack.Tapped += _ => DrawFromPack();
        _cards.AddChild(_pack);
        _ceremony = new Ceremony(_cards);
        FurnishNeedle();
        FurnishWins();

        _packCount = Look.Text(string.Empty, new Rect2(0, 0, 10, 10), Mathf.RoundToInt(H * 0.038f), Tiles.Cream,
            HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        _packCount.AddThemeColorOverride("font_outline_color", new Color(0.1f, 0.06f, 0.03f, 0.85f));
        _packCount.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(H * 0.008f));
        _top.AddChild(_packCount);

        _arrows = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _arrows.Paint = DrawArrows;
        _ground.AddChild(_arrows);
        _signs = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _signs.Paint = DrawSigns;
        _ground.AddChild(_signs);

        _takFace = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _takFace.Paint = DrawTak;
        _tak = Tiles.RoundPiece("button", H * 0.11f, null);
        _tak.AddChild(_takFace);
        _tak.Pressed += () =>
        {
            // A refused tak shakes the player's own plate instead of playing the tap sound.
            if (Game.SayTak())
            {
                Sound.Play("tap", 0f);
                return;
            }
            _plates[Game.Me]?.Shake();
        };
        _top.AddChild(_tak);

        _sortFace = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _sortFace.Paint = ShelemView.DrawSort;
        _sort = Tiles.RoundPiece("button", _layout.SortButton.Size.X, null);
        _sort.AddChild(_sortFace);
        _sort.Pressed += () =>
        {
            // Toggles rank-first sorting for the session and resettles the hand over a quarter
            // second.
            Session.KhabisByRank = !Session.KhabisByRank;
            Sound.Play("tap", 0f);
            Settle(0.25);
        };
        _top.AddChild(_sort);

        _keep = Kit.Button("keep it", new Vector2(H * 0.22f, H * 0.07f), Mathf.RoundToInt(H * 0.03f), Kit.Kind.Plain);
        _keep.Pressed += () => Act(HaftKhabis.Core.Move.Pass);
        _top.AddChild(_keep);

        foreach (Suit suit in Enum.GetValues<Suit>())
        {
            float across = H * 0.1f;
            Suit picked = suit;
            Button pick = Tiles.RoundPiece("button", across, (on, size) =>
            {
                Texture2D? seal = SuitSeal(picked);
                if (seal is not null)
                {
                    // A suit seal texture, grown by 6% of its width, replaces the drawn suit when
                    // one exists.
                    on.DrawTextureRect(seal, new Rect2(Vector2.Zero, size).Grow(size.X * 0.06f), false);
                    return;
                }
                SuitArt.Draw(on, picked, size / 2f, size.Y * 0.46f, SuitArt.ColourOf(picked), false);
            });
            pick.Visible = false;
            pick.Pressed += () => NameSuit(picked);
            _suits.Add(pick);
            _top.AddChild(pick);
        }
    }

    /// <summary>
    /// Seated views rotate so the player is place 0, e.g. three players, Me 2, seat 0: ((0 - 2) % 3
    /// + 3) % 3 = 1; otherwise the game's chair is used.
    /// </summary>
    private int Place(int seat)
    {
        int place = _seated ? ((seat - Game.Me) % Players + Players) % Players : Game.ChairOf(seat);
        // With two players the places are doubled, so the opponent at place 1 sits at place 2,
        // opposite.
        return Players == 2 ? place * 2 : place;
    }

    private Vector2 Middle => Tiles.On ? _layout.RingRect.GetCenter() : new Vector2(W * 0.5f, H * 0.46f);

    /// <summary>
    /// The pile sits right of the middle and the pack at 530 sits left of it, both raised by half a
    /// pile height plus 8% of the height.
    /// </summary>
    private Vector2 PileHome => Middle + new Vector2(CardSize.X * 0.24f, -PileSize.Y / 2f - H * 0.08f);

    private Vector2 PackHome => Middle - new Vector2(CardSize.X * 0.24f + PileSize.X, PileSize.Y / 2f + H * 0.08f);

    /// <summary>
    /// A target larger than the pile by half a pile width on every side.
    /// </summary>
    private Rect2 PileZone => new Rect2(PileHome, PileSize).Grow(PileSize.X * 0.5f);

    /// <summary>
    /// Only hand cards that have a slot and are not waiting are shown; while dealing in they keep
    /// the hand's order, otherwise they sort rank then suit or suit then rank, by the session
    /// choice.
    /// </summary>
    private List<Card> MyShown
    {
        get
        {
            IEnumerable<Card> shown = Game.MyHand.Where(card =>
                _mine.TryGetValue(card, out CardSlot? slot) && !_waiting.Contains(slot));
            if (_dealingIn) return shown.ToList();
            return (Session.KhabisByRank
                ? shown.OrderBy(card => (int)card.Rank).ThenBy(card => SuitOrder(card.Suit))
                : shown.OrderBy(card => SuitOrder(card.Suit)).ThenBy(card => (int)card.Rank)).ToList();
        }
    }

    /// <summary>
    /// Spades, hearts and clubs come first in that order; any other suit sorts last.
    /// </summary>
    private static int SuitOrder(Suit suit) => suit switch
    {
        Suit.Spades => 0,
        Suit.Hearts => 1,
        Suit.Clubs => 2,
        _ => 3,
    };

    private Vector2 HandHome(int i, int count) => _layout.MyCard(i, count).Position;

    private float HandAngle(int i, int count) => _layout.MyCardAngle(i, count);

    /// <summary>
    /// The size of one back card, read from the first card of a one-card row at that seat's place.
    /// </summary>
    private Vector2 BackSize(int seat) => _layout.TheirCard(Place(seat), 0, 1).Size;

    /// <summary>
    /// With corners on, places 2 and above are lowered by 6% of the height.
    /// </summary>
    private Vector2 TheirHome(int seat, int i, int count) =>
        _layout.TheirCard(Place(seat), i, count).Position
        + (TableLayout.Corners && Place(seat) >= 2 ? new Vector2(0, H * 0.06f) : Vector2.Zero);

    private float TheirAngle(int seat, int i, int count) => _layout.TheirCardAngle(Place(seat), i, count);
}
