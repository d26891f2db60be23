using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quamevel.Accounts.Contract;
using Godot;
using Quamevel.Cards;
using Card = Quamevel.Cards.Card;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    // ===================================================================
    //  The sur, and the game's over
    // ===================================================================

    /// <summary>
    /// A sur: the word said at the chair, a ring flashed where it falls, and a
    /// seal stamped over it, with the table shaking as it lands.
    /// </summary>
    private async Task Sur(int seat)
    {
        _plates[seat].Say(Words.T("Sur!"), 1.8);
        Rect2 fell = RingRect;
        Drawn burst = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = fell.Position,
            Size = fell.Size,
            Modulate = new Color(1, 1, 1, 0),
        };
        burst.Paint = (on, size) => DrawRingFlash(on, size);
        _top.AddChild(burst); // On top of every card, or the sweep would land over the word.
        Texture2D[] painted = FlourishArt.Named("sur-seal");
        Texture2D[] burstFrames = FlourishArt.Named("sur-burst");
        int shine = 0;
        float radius = Mathf.Min(fell.Size.X, fell.Size.Y) * 0.2f;
        Drawn stamp = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(radius, radius) * 2,
            Position = fell.GetCenter() - new Vector2(radius, radius),
            PivotOffset = new Vector2(radius, radius),
            Scale = Vector2.One * 2.4f,
            Modulate = new Color(1, 1, 1, 0),
            ZIndex = 23,
        };
        // The seal itself: a wax dish, a gold one over it, a highlight, and the
        // word stamped over it all.
        stamp.Paint = (on, size) => DrawSurSeal(on, size, painted?[shine]);
        _top.AddChild(stamp);
        int step = 0;
        // The burst is sized against the seal's radius so the two scale together; at a radius of
        // 43 the burst's half-width is 100, a little over twice the seal.
        float burstRadius = radius / 0.43f;
        Drawn burstArt = burstFrames == null ? null : new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(burstRadius, burstRadius) * 2,
            Position = fell.GetCenter() - new Vector2(burstRadius, burstRadius),
            Visible = false,
            ZIndex = 22,
        };
        if (burstArt != null)
        {
            burstArt.Paint = (on, size) =>
                on.DrawTextureRect(burstFrames[step], new Rect2(Vector2.Zero, size), false);
            _top.AddChild(burstArt);
        }
        Tween stamping = stamp.CreateTween().SetParallel();
        stamping.TweenProperty(stamp, "scale", Vector2.One, 0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        stamping.TweenProperty(stamp, "modulate:a", 1.0, 0.10);
        // The sound, shake and flash wait until the stamp has shrunk back to full size, so the hit
        // is heard and felt as it lands.
        await Seconds(0.16);
        Sound.Play("cut");
        Tween flashing = burst.CreateTween();
        flashing.TweenProperty(burst, "modulate:a", 1.0, 0.08);
        flashing.TweenProperty(burst, "modulate:a", 0.0, 0.55).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        flashing.TweenCallback(Callable.From(burst.QueueFree));
        // The table shakes where the word lands, as a hammer's might.
        Vector2 rest = Position;
        Tween shaking = CreateTween();
        for (int i = 0; i < 4; i++)
            shaking.TweenProperty(this, "position", rest + new Vector2(i % 2 == 0 ? 7 : -7, i % 2 == 0 ? -3 : 3), 0.04);
        shaking.TweenProperty(this, "position", rest, 0.05);
        Tween dabbing = stamp.CreateTween();
        dabbing.TweenProperty(stamp, "scale", Vector2.One * 1.06f, 0.07);
        dabbing.TweenProperty(stamp, "scale", Vector2.One, 0.08);
        if (burstArt != null)
        {
            burstArt.Visible = true;
            Tween glints = burstArt.CreateTween();
            // The tween runs 0 to 3.99 so the truncated frame index moves through 0, 1, 2, 3; the
            // Min keeps the last frame within the four-frame strip.
            glints.TweenMethod(Callable.From<float>(f => { step = Math.Min(3, (int)f); burstArt.QueueRedraw(); }), 0f, 3.99f, 0.36);
            glints.TweenCallback(Callable.From(burstArt.QueueFree));
        }
        if (painted != null)
        {
            Tween shining = stamp.CreateTween();
            shining.TweenInterval(0.12);
            // Runs from 1 to 4.99 so the shine starts past frame 0, which the seal already shows;
            // the modulo keeps the index within four frames, so 4.99 truncates to 4 and wraps back
            // to 0.
            shining.TweenMethod(Callable.From<float>(f => { shine = (int)f % 4; stamp.QueueRedraw(); }), 1f, 4.99f, 0.40);
        }
        // The stamp stays up for 0.65 s after landing, long enough for the 0.36 s burst and the
        // 0.12 s delay plus 0.40 s shine to finish before it fades.
        await Seconds(0.65);
        Tween gone = stamp.CreateTween().SetParallel();
        gone.TweenProperty(stamp, "modulate:a", 0.0, 0.30);
        gone.TweenProperty(stamp, "scale", Vector2.One * 1.12f, 0.30);
        // The free is chained after both parallel fades, so the stamp is removed only once it is
        // invisible.
        gone.Chain().TweenCallback(Callable.From(stamp.QueueFree));
    }

    /// <summary>
    /// The wax seal: the shadow it sits on, and the disc over it. The painted
    /// coin when there is one; otherwise a dark dish and a gold one over it,
    /// with the word stamped across them.
    /// </summary>
    internal static void DrawSurSeal(CanvasItem on, Vector2 size, Texture2D painted)
    {
        Vector2 fell = size / 2;
        float r = size.X / 2;
        // The shadow sits 6% of the radius below centre, so the disc seems to rest on the felt.
        on.DrawCircle(fell + new Vector2(0, r * 0.06f), r, new Color(0, 0, 0, 0.28f));
        if (painted != null)
        {
            on.DrawTextureRect(painted, new Rect2(Vector2.Zero, size), false);
            // The coin's colours are the pixels'; the word keeps to PasurView's palette.
            DrawSealWord(on, fell, r, 0.42f, 1.0f);
            return;
        }
        on.DrawCircle(fell, r, SealDark);
        on.DrawCircle(fell, r * 0.93f, SealGold);
        on.DrawCircle(fell - new Vector2(r * 0.12f, r * 0.14f), r * 0.6f, new Color(SealLight, 0.35f));
        // Twenty-four beads spaced 15 degrees apart form the rim at 85% of the radius.
        for (int i = 0; i < 24; i++)
        {
            float a = Mathf.Tau * i / 24;
            on.DrawCircle(fell + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r * 0.85f, r * 0.035f, SealLight);
        }
        on.DrawArc(fell, r * 0.76f, 0, Mathf.Tau, 64, SealDark, r * 0.04f, true);
        DrawSealWord(on, fell, r, 0.52f, 1.3f);
    }

    /// <summary>The saying, stamped into the disc: bold and in ink, with a lighter edge telling it from the ground.</summary>
    private static void DrawSealWord(CanvasItem on, Vector2 fell, float r, float tall, float widest)
    {
        // The translated word loses its trailing exclamation mark, in either its ASCII or
        // full-width form, since the seal stamps the word alone.
        string word = Words.T("Sur!").TrimEnd('!', '！');
        Font face = Look.Bold;
        int size = (int)(r * tall);
        float asked = face.GetStringSize(word, HorizontalAlignment.Left, -1, size).X;
        if (asked > r * widest)
            size = (int)(size * r * widest / asked); // A long word is cut down rather than stamped off the side.
        Vector2 reach = face.GetStringSize(word, HorizontalAlignment.Left, -1, size);
        // Half the ascent down and half the descent up puts the glyphs' visual middle on the
        // disc's centre.
        Vector2 spot = new(fell.X - reach.X / 2, fell.Y + face.GetAscent(size) / 2 - face.GetDescent(size) / 2);
        on.DrawStringOutline(face, spot, word, HorizontalAlignment.Left, -1, size,
            Mathf.Max(2, size / 8), new Color(SealLight, 0.8f));
        on.DrawString(face, spot, word, HorizontalAlignment.Left, -1, size, SealInk);
    }

    /// <summary>
    /// Where a sur falls is flashed at once: a wide faint ring, and a narrower
    /// gold one laid over it.
    /// </summary>
    private static void DrawRingFlash(CanvasItem on, Vector2 size)
    {
        // 73 points for 72 segments; the last point repeats the first angle, so the polyline
        // closes the ring.
        Vector2[] ring = new Vector2[73];
        Vector2 middle = size / 2;
        for (int i = 0; i < ring.Length; i++)
        {
            float angle = Mathf.Tau * i / (ring.Length - 1);
            // The horizontal and vertical radii differ slightly, so the ring is a faint oval
            // within its box.
            ring[i] = middle + new Vector2(Mathf.Cos(angle) * size.X * 0.47f, Mathf.Sin(angle) * size.Y * 0.46f);
        }
        on.DrawPolyline(ring, new Color(SealLight, 0.35f), size.Y * 0.07f, true);
        on.DrawPolyline(ring, new Color(SealGold, 0.9f), size.Y * 0.025f, true);
    }

    /// <summary>
    /// What is left on the floor at the end of a round goes to the last taker's
    /// pile, or to the dealer's when no one took.
    /// </summary>
    private async Task Sweep(RoundResult over)
    {
        if (over.Swept.Count == 0)
            return;
        PasurRules rules = Game.Rules;
        // With no last taker the leftover goes to the dealer's side.
        int to = rules.SideOf(over.LastTaker ?? Game.Dealer);
        // Only cards still laid on the floor have slots to move; a swept card with no slot is
        // skipped rather than looked up.
        List<CardSlot> cards = over.Swept.Where(_floor.ContainsKey).Select(card => _floor[card]).ToList();
        // Every swept card leaves the floor map, including those with no slot, so none lingers
        // after the round.
        foreach (Card card in over.Swept)
            _floor.Remove(card);
        await Seconds(0.4);
        await ToThePile(cards, to, null);
    }

    /// <summary>Waits the given seconds on the scene tree's clock.</summary>
    private SignalAwaiter Seconds(double seconds) => ToSignal(GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

    // ===================================================================
    //  The rules
    // ===================================================================

    /// <summary>
    /// Some seconds after the last card falls there is something to say: the cup
    /// is over.
    /// </summary>
    private void WatchTheCup(double delta)
    {
        KeepBook(); // Asked once a frame.
        // Nothing happens before a winner is known, while the cup is already being left, or when
        // there is neither a sheet nor a book to mark.
        if (_cupGoing || _sheet == null && _book == null || Game is not PasurWired wired || wired.CupEnd is not { Cup: not null } end || !Game.Winner.HasValue)
            return;
        if (_book != null)
        {
            _book.Cup = true;
            if (end.Said is { Length: > 0 } said)
                _book.Plaque = (said, null);
        }
        if (_sheet != null)
            _sheet.Cup = true;
        if (_sheet != null) _sheet.CupSaid = end.Said;
        if (!end.Onward)
            return;
        // The count runs only while the cup end says to go onward; after four seconds the table
        // leaves on its own.
        _cupOverFor += delta;
        if (_cupOverFor >= 4.0)
            ToTheCup();
    }

    /// <summary>Goes on to the tournament, once: the door picks up the cup from the session.</summary>
    private void ToTheCup()
    {
        // Guarded so the frame-by-frame watch and any other caller go to the tournament only once.
        if (_cupGoing)
            return;
        _cupGoing = true;
        GD.Print("to the tournament");
        Session.CupsOpen = (Game as PasurWired)?.CupEnd.Cup; // The door reads it there.
        ToTheDoor();
    }

    /// <summary>
    /// The sheet of how each tile counts at this table's rules, stated from
    /// <see cref="PasurRules"/> rather than repeated here, so a changed number
    /// does not leave the sheet saying the old one. Each row shows its card.
    /// </summary>
    private void OpenRules()
    {
        // Redrawn at the row's position and then reset, so later drawing on the same canvas item
        // is not offset.
        static void Sur(CanvasItem on, Rect2 into) // The seal, drawn into the row.
        {
            on.DrawSetTransform(into.Position);
            DrawSurSeal(on, into.Size, FlourishArt.Named("sur-seal")?[0]);
            on.DrawSetTransform(Vector2.Zero);
        }
        PasurRules rules = Game.Rules;
        AddChild(new RulesSheet(
            Words.T("How points are counted"),
            [
                new RulesSheet.Row(Sur, Words.T("Surs"), Words.T("each worth {0}", rules.SurPoints)),
                new RulesSheet.Row(null, Words.T("Clubs"), Words.T("{0} or more: {1} points", rules.ClubsNeeded, rules.ClubsPoints), new Card(Suit.Clubs, Rank.King)),
                new RulesSheet.Row(null, Words.T("Ten of diamonds"), Words.T("{0} points", rules.TenOfDiamondsPoints), new Card(Suit.Diamonds, Rank.Ten)),
                new RulesSheet.Row(null, Words.T("Two of clubs"), Words.T("{0} points", rules.TwoOfClubsPoints), new Card(Suit.Clubs, Rank.Two)),
                new RulesSheet.Row(null, Words.T("Aces"), Words.T("each worth {0}", rules.AcePoints), new Card(Suit.Spades, Rank.Ace)),
                new RulesSheet.Row(null, Words.T("Jacks"), Words.T("each worth {0}", rules.JackPoints), new Card(Suit.Hearts, Rank.Jack)),
            ],
            Words.T("game to {0}", rules.Target)));
    }

    // ===================================================================
    //  The reading corner
    // ===================================================================

    /// <summary>
    /// The score: each side's games and the points it stands at in this round
    /// (theirs first, as the plate reads them).
    /// </summary>
    private void Board()
    {
        int Points(int side) => PointsOf(_shownTaken[side], _shownSurs[side]);
        int yours = Game.Rules.SideOf(Game.Me), theirs = Game.Rules.SideOf(Game.Them);
        _score.Score = (Game.Score(theirs), Game.Score(yours), Points(theirs), Points(yours));
        // Null while the table is not housed, so the plate shows no side colours then.
        _score.WeAreRed = _housed ? Game.Opener != Game.Me : null;
        _score.QueueRedraw();
    }

    /// <summary>How much a collection comes to at this table's rules, counted as the round's own tally counts it.</summary>
    private int PointsOf(IReadOnlyCollection<Card> taken, int surs) => SideTally.Of(0, taken, surs, Game.Rules).Points;

    /// <summary>The card to where it waits at the side, no longer playable.</summary>
    private static void Away(CardSlot one, Vector2 to)
    {
        one.MouseFilter = MouseFilterEnum.Ignore;
        one.Playable = false;
        one.Home = to;
        one.Repaint();
        one.GlideTo(to);
    }

    /// <summary>A tally is refreshed only when asked: it draws what it is given, and is awake only to do that.</summary>
    private void ShowPile(int side)
    {
        _shownTaken[side].Clear();
        _shownTaken[side].AddRange(Game.Taken(side));
        _shownSurs[side] = Game.Surs(side);
        LayPile(side);
        _tallies[side].QueueRedraw();
        Board();
    }

    /// <summary>The captured pile laid face down, banded in its side's colour while the table is housed.</summary>
    private void LayPile(int side)
    {
        List<Card> taken = _shownTaken[side];
        List<CardSlot> cards = _pileCards[side];
        // One pile card per eight taken, from one to five: 3 cards show 1, 24 show 3, and 52 show
        // 5.
        int shown = taken.Count > 0 ? Mathf.Clamp(taken.Count / 8, 1, 5) : 0; // Nothing while empty; a big pile still reads as a stack.
        if (shown == 0)
            _pileSand[side] = null;
        else
            _pileSand[side] ??= Hourglass.ForAPile(); // Lazy: a pile never shown makes no runs.
        // Surplus pile cards are trimmed from the end and missing ones added, so the count always
        // matches the shown number.
        while (cards.Count > shown)
        {
            cards[^1].QueueFree();
            cards.RemoveAt(cards.Count - 1);
        }
        while (cards.Count < shown)
        {
            CardSlot one = new()
            {
                Size = PileSize,
                FaceDown = true,
                MouseFilter = MouseFilterEnum.Ignore,
                Shadow = false,
            };
            _piles[side].AddChild(one);
            cards.Add(one);
        }
        Vector2 cardSize = _piles[side].Size;
        Vector2 lie = new(cardSize.X * 0.08f, cardSize.Y * 0.08f);
        // The band while the table is housed, in the side's own colour; nothing otherwise.
        Color? band = _housed ? Tiles.SideColour(side == Game.Rules.SideOf(Game.Opener)) : null;
        for (int i = 0; i < cards.Count; i++)
        {
            CardSlot one = cards[i];
            one.Size = PileSize;
            one.PivotOffset = PileSize / 2;
            one.Position = lie + new Vector2(i * 1.5f, -i * 1.5f); // up and over, the way a pack is set
            one.Band = band;
            // Only the bottom card carries the hourglass, since the loop moves each card to index
            // 0 and the first-laid one ends up drawn last, on top.
            one.Sand = i == 0 ? _pileSand[side] : null;
            one.Repaint();
            // Moving each card to the front reverses the drawing order, so the card offset highest
            // is drawn beneath.
            _piles[side].MoveChild(one, 0);
        }
    }

    /// <summary>
    /// A tally: how many cards a side has taken, how many of them are clubs,
    /// and how many surs. Each chair's rows keep to the edge nearest its own
    /// corner, so the screen's edge does not cut them.
    /// </summary>
    private void DrawTally(CanvasItem on, Vector2 size, int side, bool mine)
    {
        List<Card> taken = _shownTaken[side];
        int letter = TallyLetters;
        float step = letter * 1.3f;
        // Three rows are centred vertically; adding one letter height moves the start to the first
        // baseline.
        float start = (size.Y - step * 3) / 2 + letter;
        int clubs = taken.Count(card => card.Suit == Suit.Clubs);
        HorizontalAlignment alongEdge = mine || !TableLayout.Corners
            ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // Cream on the felt (no paper panel: the tallies read on the board).
        Color kindOfInk = Tiles.Cream;
        string[] lines =
        [
            Words.T("Cards {0}", taken.Count),
            Words.T("Clubs {0}", clubs),
            Words.T("Surs {0}", _shownSurs[side]),
        ];
        foreach (string text in lines)
        {
            on.DrawStringOutline(Look.Bold, new Vector2(0, start), text, alongEdge,
                size.X, letter, 5, new Color(Look.Night, 0.55f));
            on.DrawString(Look.Bold, new Vector2(0, start), text, alongEdge,
                size.X, letter, kindOfInk);
            start += step;
        }
    }

    // --- The door away, and the way back on the other side of it ------------
    // A running game is not given up by stepping away: the house plays its
    // cards, and a coming back sits at the same game (LiveTables). A game in
    // play asks before it is put down, and a game against the bot is not kept
    // at all, which is what its asking says.

    /// <summary>
    /// Step away: back to the door. A game in play is asked about first.
    /// </summary>
    private bool StepBack()
    {
        WayOut();
        return true; // There is no further back than the door.
    }

    /// <summary>Leaves the table, asking first while there is a game in it; see <see cref="StepBack"/>.</summary>
    private void WayOut()
    {
        if (Game.Winner != null) { ToTheDoor(); return; }
        _top.AddChild(new Choice("Leave this game?",
            Game is PasurSolo ? "a game of pasur against the bot is not kept" : "the house plays your chair to the end",
            [("stay", () => { }), ("leave", ToTheDoor)])
            { Kinds = [Kit.Kind.Main, Kit.Kind.Danger] });
    }

    private void ToTheDoor()
    {
        // A finished game, or one that cannot be left with the house playing it, is given up
        // outright; otherwise the game stays running for a return.
        if (Game is PasurWired wired && (wired.Winner != null || !LiveTables.StepAway(wired)))
            wired.Leave();
        GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
    }

    /// <summary>The app being paused and resumed: a long absence means the table is looked for afresh.</summary>
    public override void _Notification(int what)
    {
        double SpellHeld()
        {
            // How long the app was away, in Godot-clock milliseconds.
            ulong spelled = _pausedAt == 0 ? 0 : Time.GetTicksMsec() - _pausedAt;
            // Zeroed so a resume without a matching pause counts as no time away.
            _pausedAt = 0; // Used once; the next pause times itself.
            return spelled / 1000.0;
        }
        if (what == NotificationApplicationPaused)
            _pausedAt = Time.GetTicksMsec();
        else if (what == NotificationApplicationResumed)
        {
            double spell = SpellHeld();
            if (Game is PasurWired held && !held.Winner.HasValue && spell >= AwayTooLong)
                _afresh = true;
            // Set to the retry gap so the next check dials at once rather than waiting three
            // seconds.
            _sinceLetGo = 3; // The table may have ended: the way back is looked for.
        }
    }

    /// <summary>
    /// Whose chair shows what it is asked to: a bot or a player, sat out or
    /// not; repainted only when it has changed.
    /// </summary>
    private void ShowChairs()
    {
        for (int side = 0; side < 2; side++)
        {
            if (_plates[side] is not { } plate)
                continue;
            bool isBot = Game.IsBot(side);
            bool satOut = Game.SatOut(side);
            // Repainted only on change, since this is checked repeatedly.
            if (plate.IsBot == isBot && plate.SatOut == satOut)
                continue;
            plate.IsBot = isBot;
            plate.SatOut = satOut;
            plate.QueueRedraw();
        }
    }

    /// <summary>
    /// The way back to the table, while the line is lost or after a long
    /// absence from a game still running: to the cup's table if there is one,
    /// otherwise to this chair's own game.
    /// </summary>
    private void ComeBack(double delta)
    {
        if (Game is not PasurWired held)
            return;
        bool lost = held.Lost;
        ShowLost(lost); // Said while it is the line that is lost.
        if (_comeback == null)
        {
            // Dials only when the line is lost, or after a long absence while the game is still
            // undecided.
            if (!lost && (!_afresh || held.Winner.HasValue))
                return;
            _sinceLetGo += delta;
            // After a first dial, further tries wait at least three seconds apart.
            if (_dialled && _sinceLetGo < 3)
                return; // Not again at every try.
            _dialled = true;
            _sinceLetGo = 0;
            try
            {
                // Left null if this throws, so the next frame, three seconds on, tries again.
                _comeback = Keeper.Online(Session.Server, Session.Name, Session.Secret, null, null);
                _comeback.DialledToComeBack = true;
                // The cup's table, while there is one to go back to; otherwise the chair's own game.
                if (held.Cup is { } cup)
                    _comeback.ForCup = cup;
                else
                    _comeback.ForOwn = true;
            }
            catch (Exception error)
            {
                GD.PrintErr($"the pasur table could not be dialled back to: {error.Message}");
            }
            return;
        }
        _comeback.Update(delta);
        if (_comeback.PasurSeated)
        {
            GD.Print("sat back at the pasur table");
            held.Leave(); // The old line is given up before the new one is used.
            Next = _comeback.TakePasur();
            _comeback = null;
            GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
        }
        else if (Newer.Must || _comeback.GreetedAtTheDoor)
        {
            _comeback.Leave(); // Nothing to take along: the door says so.
            _comeback = null;
            _sinceLetGo = 0;
            _afresh = false;
            // A reply from the door while the line still holds only clears the afresh flag; the
            // running game continues.
            if (!Newer.Must && !lost)
                return; // The line still holds: the game under way continues.
            GD.Print("no pasur game is being kept: to the door");
            if (!Newer.Must) Session.DoorSays = "that game is over";
            ToTheDoor();
        }
        else if (_comeback.HungUp)
        {
            _comeback.Leave();
            _comeback = null;
            _sinceLetGo = 0; // Tried again in a while.
        }
    }

    /// <summary>
    /// The connection going said on the table: a veil over it with the line's word
    /// and the door. The game is unchanged underneath.
    /// </summary>
    private void ShowLost(bool lost)
    {
        if (!lost)
        {
            _lostVeil?.QueueFree();
            _lostVeil = null;
            return;
        }
        // Rebuilt only when the table's size changes, so a resize lays the veil out again.
        if (_lostVeil != null && _lostVeil.Size == Size)
            return;
        _lostVeil?.QueueFree(); // Made for a size the table is not being shown at.
        // Every measure is scaled from the table's height, so the veil reads the same on any
        // screen.
        float side = Size.Y; _lostVeil = new() { Size = Size, MouseFilter = MouseFilterEnum.Stop, ZIndex = 60 };
        _lostVeil.AddChild(new ColorRect { Size = Size, Color = new Color(0, 0, 0, 0.45f), MouseFilter = MouseFilterEnum.Ignore });
        AddChild(_lostVeil);
        float wide = Mathf.Min(Size.X * 0.56f, side * 0.8f);
        _lostVeil.AddChild(Look.Text("the connection went: coming back to your table. a stand-in plays your cards meanwhile",
            new Rect2((Size.X - wide) / 2, side * 0.4f, wide, side * 0.16f), Mathf.RoundToInt(side * 0.036f),
            Tiles.Cream, HorizontalAlignment.Center, VerticalAlignment.Center));
        Vector2 box = new(side * 0.26f, side * 0.07f);
        Button way = Tiles.On
            ? Kit.Button("the door", box, Mathf.RoundToInt(side * 0.030f), Kit.Kind.Plain)
            : Look.Ghost("the door", Mathf.RoundToInt(side * 0.028f));
        way.Size = box; way.Position = new Vector2((Size.X - box.X) / 2, side * 0.58f);
        // Leaving from the veil also drops any dial in progress, so it cannot seat the player
        // again after the scene has gone.
        way.Pressed += () => { _comeback?.Leave(); _comeback = null; ToTheDoor(); };
        _lostVeil.AddChild(way);
    }
}
