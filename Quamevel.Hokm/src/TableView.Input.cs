using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Godot;
using static Godot.Control;

namespace Quamevel.Hokm;

/// <summary>The whole screen as a function of the rules. Nothing here owns the game state; it asks
/// the source, remembers where things were on the baize, and draws the difference.</summary>
public partial class TableView : Godot.Control
{
    /// <summary>
    /// Carry the pile that has been set aside toward the taker's end of the table, and look
    /// again after a while for the next one.
    /// </summary>
    void CarryAPile()
    {
        // The timer is re-armed before anything else, so the carry keeps polling even when no pile
        // is waiting or the early return below is taken; the two trailing flags let it tick while
        // the tree is paused and on the process frame.
        GetTree().CreateTimer(CupSoonShown, true, false).Timeout += CarryAPile;
        // Only piles that hold an area to land in are carried, and the most recently added one
        // goes first.
        var slot = _piles.LastOrDefault(p => p.Keep != null);
        if (slot?.Keep is not { } area) { GD.Print("pile none to carry"); return; }
        GD.Print($"pile {slot.Tag} carried");
        Vector2 from = slot.Position;
        // From the table's middle toward the taker's end of the table, all four trick
        // piles landing in about a third of the field's width.
        var share = new Vector2(0.3f + 0.1f * (slot.Tag % 4), 0.30f);
        // A picture mode may settle the heap where it wants a look at it.
        int at = System.Array.IndexOf(Launch.Said, "--carry-to");
        // The coordinates come as "x,y" and are parsed with the invariant culture, so a comma
        // decimal separator on the device cannot split them wrongly; anything that is not exactly
        // two numbers leaves the computed share in place.
        if (at >= 0 && Launch.Said.ElementAtOrDefault(at + 1)?.Split(',') is [var xs, var ys]
            && float.TryParse(xs, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(ys, CultureInfo.InvariantCulture, out var y))
        {
            share = new Vector2(x, y);
        }
        // The share is a fraction of the area, offset by half the slot so the slot's centre lands
        // on it. For example an area 1000 wide with tag 5 gives a share of 0.4 across, a centre at
        // 400.
        Vector2 to = area.Size * share - slot.Size / 2f;
        // Raised above the cards still lying on the table so the glide passes over them.
        slot.ZIndex = 2;
        // The trick already took its settling turns as it landed, so the carry glides without
        // adding any.
        slot.Rehearsed = true;
        var carry = CreateTween();
        carry.TweenMethod(Callable.From<float>(u => slot.Position = from.Lerp(to, u)), 0f, 1f, 1.5);
        // The slot leaves the list before it is freed, so a later carry never picks a slot already
        // queued for deletion.
        carry.TweenCallback(Callable.From(() => { _piles.Remove(slot); slot.QueueFree(); }));
    }

    void OnPlatePicked(int seat)
    {
        // With a throwable armed, the pick throws at the plate — the plate is never
        // mistaken for a profile tap.
        // The same release the arm rode in on still travels on to here, so a stroke that
        // lands on a plate must not show the profile once the throwable is away.
        if (_armed is { } thing)
        {
            _source.Throw(thing, (Seat)seat);
            _armed = null; _tray.Disarm(); _tray.Visible = false;
            // The throw time is stamped so the release of this same stroke is swallowed by
            // JustThrew in the plate, crown and seals handlers.
            _threwAt = Time.GetTicksMsec();
            return;
        }
        if (JustThrew) { return; }
        ShowProfile((Seat)seat);
    }

    /// <summary>Whether a throw has just been made, so the release that rode in on the same
    /// stroke is not also read as a tap.</summary>
    bool JustThrew => _threwAt is { } at && Time.GetTicksMsec() - at < AfterThrow;

    /// <summary>The plate's crown told out, opened from where the crown sits on the plate.</summary>
    void OnCrownPicked(int seat)
    {
        // Mid-throwable, and just after one, the stroke is the throw's, not a read.
        if (_armed is not null) { OnPlatePicked(seat); return; }
        if (JustThrew) { return; }
        var plate = _plates[seat];
        var global = new Rect2(plate.GlobalPosition, plate.Size);
        // Without a known crown rectangle the whole plate is used as the place the reading opens
        // from.
        Rect2 reach = plate.CrownAt is { } g ? new Rect2(global.Position + g.Position, g.Size) : global;
        _crownTold.Open(reach, global);
    }

    void ShowProfile(Seat seat)
    {
        // Only one profile card at a time; a second pick while one is open does nothing, and a
        // seat with no profile shows nothing.
        if (_profile == null && _source.ProfileOf(seat) is { } profile)
        {
            var view = _source.View;
            bool teammate = Seats.TeamOf(seat) == Seats.TeamOf(view.Me);
            bool mine = seat == view.Me;
            bool sampled = Launch.Said.Contains("--card-sample");
            // Outside sample mode the wire is null at a table that is not the house's, which withholds
            // reporting, badges and the report answer below.
            WiredTable? wire = sampled ? PlayerCard.Sample(Lines.Word(seat)) : _source is WiredTable { OfTheHouse: true } house ? house : null;
            // A picture of a given tab opens it.
            int pick = Array.IndexOf(_args, "--card-tab");
            // Without a tab given after the flag, or with the flag as the last argument, the card
            // opens on "record".
            string tab = pick >= 0 && pick + 1 < _args.Length ? _args[pick + 1] : "record";
            var card = new PlayerCard
            {
                Size = Size, Chair = seat, Called = profile.Name,
                // The face the plate is wearing: the profile card wears the same one.
                Face = _plates[(int)seat].Avatar ?? profile.Avatar, IsBot = profile.IsBot, Mine = mine,
                Seals = _source.SealsOf(seat),
                Wire = wire,
                Tonight = { ("rounds won", Words.N(teammate ? _source.ScoreUs : _source.ScoreThem)),
                            ("tricks this round",
                             Words.N(teammate ? view.TricksUs : view.TricksThem)) },
                Asks = sampled || wire is { OfTheHouse: true } && !profile.IsBot && Session.SignedIn,
                Opens = tab, Sampled = sampled,
                Reporting = sampled ? () => { }
                    : wire is { } w && w.CanReport(seat) ? () => w.Report(seat) : null,
                ReportAnswer = wire is { } rule ? () => rule.ReportSaid : null,
                TheirBadges = sampled ? () => { }
                    : wire is { } w2 && w2.CanReport(seat) ? () => ShowTheirSash(w2, seat, profile) : null,
                // Hearing is yours and nobody else's: never offered on your own card.
                Muted = mine ? null : () => _muted.Contains(seat),
                Mute = mine ? null : on => { if (on) { _muted.Add(seat); } else { _muted.Remove(seat); } },
            };
            // The field is cleared on close so the guard above allows the next card.
            card.Closed += () => { card.QueueFree(); _profile = null; };
            card.ZIndex = 40; AddChild(card); _profile = card;
        }
    }

    /// <summary>Another player's badge page, opened over the table.</summary>
    void ShowTheirSash(WiredTable wire, Seat seat, Profile profile)
    {
        if (_sash != null) { return; }
        // The badge page replaces an open profile card rather than stacking over it.
        _profile?.QueueFree(); _profile = null;
        var sash = new SashView
        {
            Size = Size, Whose = Lines.Word(seat), TheirSeat = seat, OfMe = seat == _source.View.Me,
            TheirName = profile.Name, TheirFace = _plates[(int)seat].Avatar ?? profile.Avatar, Wire = wire,
        };
        sash.Closed += () => { sash.QueueFree(); _sash = null; };
        LayTheSash(sash);
    }

    void LayTheSash(SashView sash)
    {
        sash.ZIndex = 40;
        AddChild(sash);
        _sash = sash;
        // The ribbon is set aside while the page is up and stood back in its corner once the page
        // closes; the close handler is added here so every way of opening a page restores it.
        SorushRibbon.Stand(0f, 1f, false);
        sash.Closed += () => SorushRibbon.Stand(0.01f, 0.46f, true);
    }

    /// <summary>
    /// Closing goes through the signal so every handler added in ShowTheirSash, ShowMySash and
    /// LayTheSash runs, freeing the page and leaving its wire.
    /// </summary>
    void CloseTheSash() => _sash?.EmitSignal(SashView.SignalName.Closed);

    void OnSealsPicked(int seat)
    {
        // An armed throwable turns a pick on the seals into a throw, as on the plate.
        if (_armed != null) { OnPlatePicked(seat); return; }
        if (_sash != null || JustThrew) { return; }
        var chair = (Seat)seat;
        if (_source.ProfileOf(chair) is not { } profile) { return; }
        if (_source is WiredTable wire) { ShowTheirSash(wire, chair, profile); return; }
        if (Launch.Said.Contains("--sash-sample"))
        {
            ShowTheirSash(SashView.Sample(Lines.Word(chair)), chair, profile);
            return;
        }
        if (chair == _source.View.Me) { ShowMySash(); return; }
        ShowProfile(chair);
    }

    /// <summary>Your own badge page, on a line of its own; without one the profile card stands in.</summary>
    void ShowMySash()
    {
        WiredTable wire;
        // Your own page needs its own connection; if that cannot be opened for any reason the
        // profile card stands in.
        try { wire = Keeper.Online(Session.Server, Session.Name, Session.Secret); }
        catch (Exception) { ShowProfile(_source.View.Me); return; }
        var sash = new SashView { Size = Size, BackLabel = "back", Wire = wire };
        // The page's own connection is left when it closes, and the field is cleared so
        // HangUpTheSash does not leave it twice.
        sash.Closed += () => { sash.QueueFree(); wire.Leave(); _sash = null; _sashWire = null; };
        LayTheSash(sash);
        _sashWire = wire;
    }

    void HangUpTheSash() { _sashWire?.Leave();  _sashWire = null; }

    public override void _Input(InputEvent @event)
    {
        // A consumed cut input stops here, before the table or the ask sees it.
        if (CutInput(@event)) { GetViewport().SetInputAsHandled(); return; }
        TableInput(@event);
    }

    void TableInput(InputEvent @event)
    {
        // A left press while the last trick waits for its tap collects it.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }
            && _source.AwaitingLastTap)
        {
            // Handled at once so the same press is not also read as a card pick.
            _source.CollectLast();
            GetViewport().SetInputAsHandled();
            return;
        }
        _ask.Input(@event);
    }

    /// <summary>The turn clock on each plate, and its ticking when the turn is yours.</summary>
    void RunTheClock()
    {
        var view = _source.View;
        double spent = _source.TurnElapsed;
        // The clock only runs during trumping or play, while no deal, ceremony or hand ending is
        // on, and before the fourth card is down; a negative elapsed time means no turn is being
        // timed.
        bool ticking = spent >= 0 && !_dealing && !_ceremony.Running && _source.OnTable.Count < 4
            && _source.HandJustOver == null && !_source.GameOver
            && view.Phase is DealPhase.NamingTrump or DealPhase.Playing;
        foreach (Seat seat in Seats.All)
        {
            SeatPlate plate = _plates[(int)seat];
            float? left = ticking && view.Turn == seat
                ? Mathf.Clamp(1f - (float)(spent / _source.TurnSeconds), 0f, 1f) : null;
            int seconds = left == null ? -1 : Mathf.CeilToInt((float)(_source.TurnSeconds - spent));
            // Plates that had no clock and still have none are not redrawn every frame.
            if (left == null && plate.Clock == null) { continue; }
            plate.Clock = left;
            // Seconds are shown rounded up and never below zero.
            plate.ClockSeconds = Mathf.Max(seconds, 0);
            plate.QueueRedraw();
        }
        bool mine = ticking && view.Turn == view.Me && !_source.SatOut(view.Me);
        // The alert sounds only on the frame your turn begins, not every frame of it.
        if (mine && !_myTurn)
        {
            Sound.Play("clock", 0f);
            Sound.Later("clock", 0.3, 0f);
            // At a wired table a badge page open over the hand is closed when your turn comes.
            if (_source is WiredTable) { CloseTheSash(); }
        }
        _myTurn = mine;
        double rest = _source.TurnSeconds - spent;
        // The last five seconds each tick once, as the rounded-up count changes; the final second
        // is louder.
        int tick = mine && rest > 0 && rest <= 5 ? Mathf.CeilToInt((float)rest) : 0;
        if (tick > 0 && tick != _tick) { Sound.Play("clock", tick == 1 ? 3f : 0f); }
        _tick = tick;
    }

    /// <summary>Other players' rearranged piles, glided to where they were set down.</summary>
    void DrainArranged()
    {
        var view = _source.View;
        while (_source.TryTakeArranged(out Arranged arranged))
        {
            // Your own rearrangements are already on screen and are skipped.
            if (arranged.Keeper == view.Me) { continue; }
            var key = (Seats.TeamOf(arranged.Keeper), arranged.Index);
            // A placed pile at 0,0 counts as put back to its home spot.
            bool home = arranged.Placed && arranged.Across == 0 && arranged.Down == 0;
            Vector2? spot = home ? null
                : arranged.Placed ? new Vector2(arranged.Across, arranged.Down) / 1000f
                : _kept.TryGetValue(key, out var kept) ? kept.Item1 : null;
            // A pile home and in its default turn is forgotten rather than kept as an override.
            if (home && arranged.Turns == (TableLayout.PileTurned(arranged.Index) ? 1 : 0)) { _kept.Remove(key); }
            else { _kept[key] = (spot, arranged.Turns); }
            // A fresh placement drops the cached cleared centre so it is worked out again.
            if (arranged.Placed) { _lain.Remove(key); }
            if (!_pileOf.TryGetValue(key, out var pile) || !GodotObject.IsInstanceValid(pile.Item1)
                || pile.Item1.IsQueuedForDeletion()) { continue; }
            CardSlot slot = pile.Item1;
            Vector2 goal = pile.Item2.Position;
            if (spot is { } at)
            {
                // An odd number of quarter turns swaps width and height for clearing space.
                Vector2 size = arranged.Turns % 2 == 1 ? new Vector2(slot.Size.Y, slot.Size.X) : slot.Size;
                if (!_lain.TryGetValue(key, out Vector2 centre))
                {
                    // The cleared centre is cached per pile so repeated updates do not nudge it
                    // about.
                    centre = _lain[key] = CardSlot.Clear(OnTable(at, pile.Item3), size, TableWhole, Barred(),
                        slot.Position + slot.Size / 2f);
                }
                goal = centre - slot.Size / 2f;
            }
            slot.ZIndex = arranged.Carried ? 2 : 0;
            slot.GlideTo(goal, CardSlot.Clockwise(slot.Rotation, arranged.Turns), arranged.Carried ? 0.1 : 0.14, false);
        }
    }

    /// <summary>Phrases said, things thrown and moods worn since the last frame.</summary>
    void DrainGestures()
    {
        while (_source.TryTakeGesture(out Gesture gesture))
        {
            // Everything from a muted seat is dropped, phrase and throw alike.
            if (gesture.From is { } from && _muted.Contains(from)) { continue; }
            // Unknown phrases are ignored rather than shown raw.
            if (gesture.Phrase is { } phrase && gesture.From is { } speaker && Phrases.Knows(phrase))
            {
                _plates[(int)speaker].Say(Phrases.TextOf(phrase), 2.6);
            }
            if (gesture.Thing is { } thing && gesture.At is { } at) { ThrowThing(thing, at); }
        }
        while (_source.TryTakeMood(out Mood mood)) { Wear(mood); }
    }

    void Wear(Mood mood)
    {
        mood = mood with { Thing = Throwables.Shown(mood.Thing) };
        var worn = _moods[(int)mood.Seat];
        // A mood only ever rises; a level at or below the one worn is ignored.
        if (worn.GetValueOrDefault(mood.Thing) >= mood.Level) { return; }
        worn[mood.Thing] = mood.Level;
        var plate = _plates[(int)mood.Seat];
        plate.Moods = worn;
        // A still mood is redrawn without the shake.
        if (mood.Still) { plate.QueueRedraw(); return; }
        plate.Shake();
    }

    void WashTheFaces()
    {
        foreach (var worn in _moods) { worn.Clear(); }
        foreach (SeatPlate plate in _plates) { plate.Moods = null; plate.QueueRedraw(); }
    }

    Vector2 PlateCentre(Seat seat)
    {
        SeatPlate plate = _plates[(int)seat];
        if (plate.Visible) { return plate.Position + plate.Size / 2f; }
        // A hidden plate stands in at the bottom middle, 30 above the edge.
        return new Vector2(_layout.Width / 2f, _layout.Height - 30f);
    }

    /// <summary>A throwable flies from the table's middle: at your own seat it lands on the glass
    /// over your hand, at anyone else's on their plate.</summary>
    void ThrowThing(string thing, Seat at)
    {
        GuideNotes("throw");
        thing = Throwables.Shown(thing);
        Vector2 middle = _layout.TableCentre;
        if (at == _source.View.Me)
        {
            _over.AddChild(new Glass
            {
                Thing = thing, Middle = middle, HandTop = _layout.MyCard(0, 13).Position.Y - 12f,
                MyTurn = () => _source.View.Turn == _source.View.Me
                    && _source.View.Phase is DealPhase.NamingTrump or DealPhase.Playing,
                Thump = ShakeScreen, Size = new Vector2(_layout.Width, _layout.Height),
            });
            return;
        }
        SeatPlate plate = _plates[(int)at];
        Vector2 half = plate.Visible ? plate.Size / 2f : new Vector2(30f, 30f);
        _over.AddChild(new Toss
        {
            Thing = thing, Middle = middle, Target = PlateCentre(at), Half = half,
            Unit = Mathf.Clamp(Mathf.Min(half.X, half.Y) * 1.2f, 48f, 110f),
            Size = new Vector2(_layout.Width, _layout.Height),
        });
    }

    void ShakeScreen() => ShakeScreen([(9f, -6f), (-7f, 5f), (5f, -3f), (-2f, 2f)]);

    void ShakeScreen((float x, float y)[] steps)
    {
        // The resting position is taken once, before any shake, so a shake started during another
        // returns to the true rest, not a shaken one.
        _still ??= Position;
        // Killing the running shake keeps two tweens from fighting over the position.
        _shaking?.Kill();
        _shaking = CreateTween();
        Vector2 rest = _still.Value;
        foreach (var (x, y) in steps)
        {
            _shaking.TweenProperty(this, "position", rest + new Vector2(x, y), 0.045);
        }
        _shaking.TweenProperty(this, "position", rest, 0.06);
    }

    /// <summary>A cut lands hard: the screen jolts and every other card lying still on the
    /// table wobbles, alternating sides.</summary>
    void Jolt(double after, CardPlay cutter)
    {
        GetTree().CreateTimer(after, true, false).Timeout += () =>
        {
            // The view may be gone by the time the timer fires.
            if (!IsInstanceValid(this)) { return; }
            ShakeScreen([(0f, 11f), (-6f, -7f), (5f, 4f), (-3f, -2f), (1f, 1f)]);
            float side = 1f;
            foreach (var (play, slot) in _onTable)
            {
                // The cutter itself, freed slots and cards still in flight do not wobble.
                if (play == cutter || !IsInstanceValid(slot) || StillFlying(play) != null) { continue; }
                Vector2 home = slot.Position;
                Tween wobble = slot.CreateTween();
                foreach (var (x, y) in new[] { (4f, -3f), (-4f, 2f), (3f, -1f), (-1f, 1f) })
                {
                    wobble.TweenProperty(slot, "position", home + new Vector2(x * side, y), 0.04);
                }
                wobble.TweenProperty(slot, "position", home, 0.05);
                // Alternate cards wobble to opposite sides.
                side = -side;
            }
        };
    }

    /// <summary>Warms the art of every flourish the seats wear, once per change of what they wear.</summary>
    void WarmTheFlourishes()
    {
        if (Flourishes.Trial is { } trial)
        {
            // A trial of "all" warms nothing here.
            if (trial != "all") { FlourishArt.Warm(trial); }
            return;
        }
        foreach (Seat seat in Seats.All)
        {
            var worn = _source.FlourishesOf(seat);
            // Same list object with the same count is taken as unchanged; a list edited in place
            // to the same length is not warmed again.
            if (ReferenceEquals(worn, _wornWarmed[(int)seat]) && worn.Count == _wornCounted[(int)seat]) { continue; }
            _wornWarmed[(int)seat] = worn;
            _wornCounted[(int)seat] = worn.Count;
            foreach (WornCard card in worn)
            {
                foreach (string family in card.Families) { FlourishArt.Warm(family); }
            }
        }
    }

    FlourishTrick Flourishing()
    {
        // Built once; the layout values below are refreshed on every call because the layout can
        // change size.
        _flourishes ??= new FlourishTrick
        {
            Beneath = _under, Over = _flourishOver ?? _over,
            Wears = (by, number) => Flourishes.Family(_source.FlourishesOf(by.Seat), by.Card, number),
            Lying = play => Lies(play).Item1,
            Leaning = play => Lies(play).Item2,
            Veiled = (play, hidden) =>
            {
                // Veiled plays are remembered so cards drawn later can be veiled too.
                if (hidden) { _veiled.Add(play); } else { _veiled.Remove(play); }
                foreach (var (each, slot) in _onTable)
                {
                    if (each == play && IsInstanceValid(slot)) { slot.FaceVeiled = hidden; }
                }
            },
        };
        _flourishes.Middle = _layout.TableCentre;
        _flourishes.Axes = _layout.TableAxes;
        _flourishes.Size = new Vector2(_layout.Width, _layout.Height);
        return _flourishes;
    }

    /// <summary>Which trick of the game this is, and whether it takes the hand: 0 not, 1 taken,
    /// 2 taken without the other side winning a trick.</summary>
    (int, int) Reckon(SeatView view, CardPlay taker, bool counted)
    {
        bool ours = Seats.TeamOf(taker.Seat) == Seats.TeamOf(view.Me);
        int won = ours ? view.TricksUs : view.TricksThem;
        int lost = ours ? view.TricksThem : view.TricksUs;
        // When the trick is not yet counted in the view, the taker's side is credited with it
        // here.
        if (!counted) { won++; }
        // For example with 7 to win, a side reaching 7 while the other has 0 gives 2, with 3 it
        // gives 1, and at 6 it gives 0.
        int taking = won != view.TricksToWinHand ? 0 : lost == 0 ? 2 : 1;
        // The game's trick number, counting seven per hand already scored; with scores 1 and 2 and
        // 4 tricks counted this trick, it is 3 + 21 = 24.
        return (view.TricksUs + view.TricksThem - (counted ? 1 : 0) + 7 * (_source.ScoreUs + _source.ScoreThem), taking);
    }

    void FlourishTheTrick(SeatView view, IReadOnlyList<CardPlay> trick, CardPlay best)
    {
        Rect2 lies = Lies(best).Item1;
        // The flourish area is the card's rectangle grown by 12% about its centre.
        var around = new Rect2(lies.GetCenter() - lies.Size * 0.56f, lies.Size * 1.12f);
        // Your own card still in the air holds the flourish back a moment.
        double wait = trick.Any(play => play.Seat == view.Me && _flying == play.Card) ? 0.3 : 0;
        var (number, taking) = Reckon(view, best, true);
        Flourishing().Taken(trick, best, number, taking, around, wait);
    }


    public override void _UnhandledInput(InputEvent @event)
    {
        // Only handled when the back step took something.
        if (@event.IsActionPressed("ui_cancel") && GoBack.Step(false))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Notification(int what)
    {
        // The phone's system back gesture arrives as a notification and never reaches the
        // viewport as an input event, and a sleeping device is a background the same way.
        if (what == NotificationWMGoBackRequest)
        { GoBack.Step(true); }
        else if (what == NotificationApplicationPaused)
        { _pausedAt = Time.GetTicksMsec(); }
        else if (what == NotificationApplicationResumed)
        { Resumed(); }
    }

    /// <summary>After a long enough gap in the background the live table is taken afresh
    /// rather than waited on.</summary>
    void Resumed()
    {
        // A pause of 0 means no pause was recorded, so the time away counts as nothing.
        double away = _pausedAt == 0 ? 0 : (Time.GetTicksMsec() - _pausedAt) / 1000.0;
        _pausedAt = 0;
        // Only a live house table still in play is refreshed on return.
        if (_source is not WiredTable { OfTheHouse: true, InPlay: true } live) { return; }
        if (away >= AwayTooLong) { _afresh = true; }
        _sinceLetGo = 3;
    }

    void WayOut()
    {
        if (_source is SoloTable solo && solo.InSchool) { School.Back(GetTree()); return; }
        // Offline the game rides a file that is the single copy, so leaving asks whether to
        // keep it for later or drop it for good.
        if (_source is SoloTable offline && !offline.GameOver)
        {
            AddChild(new Choice("Leave the table?",
                "keep this game to carry on later, or leave it for good and start afresh next time",
                ("keep it for later", () => GetTree().ChangeSceneToFile("res://scenes/Door.tscn")),
                ("leave for good", () => { Session.SoloGame = ""; GetTree().ChangeSceneToFile("res://scenes/Door.tscn"); })) { Kinds = [Kit.Kind.Main, Kit.Kind.Danger] });
            return;
        }
        if (_source is WiredTable exposed && exposed.InPlay && !Lost)
        {
            // The question already open over the hand is not asked twice.
            if (_asking != null && GodotObject.IsInstanceValid(_asking) && !_asking.IsQueuedForDeletion()) { return; }
            _asking = new Choice("Leave the table?", exposed.ForCoins
                ? "a stand-in plays your cards to the end, and your coins go with your side. leave for good and the ladder counts it a loss twice over"
                : "a stand-in plays your cards to the end",
                ("stay", () => { }), ("leave the table", Leave)) { ZIndex = 80, Kinds = [Kit.Kind.Main, Kit.Kind.Danger] };
            AddChild(_asking);
            return;
        }
        Leave();
    }

    /// <summary>Leaving your own seat, stepping away where the live table allows it.</summary>
    void Leave()
    {
        // A pending comeback connection is dropped before leaving.
        _comeback?.Leave();  _comeback = null;
        // Where stepping away is allowed the connection is kept and the table is not left.
        if (_source is WiredTable live && live.InPlay && !Lost && LiveTables.StepAway(live))
        { ToTheDoor(); return; }
        (_source as WiredTable)?.Leave();
        ToTheDoor();
    }
}
