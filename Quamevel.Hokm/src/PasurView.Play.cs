using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Move = Quamevel.Pasur.Core.Move;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    // A thrown card counts when it crosses into the floor zone or leaves the
    // hand fast enough. Dropped near a floor card it may take, it takes what
    // holds that card — at once when there is one way, lifted for a choice
    // when there are several; otherwise it lays if it may, and a card that
    // can do neither flies home with a shake.
    void OnThrown(int ordinal, Vector2 carry, Vector2 velocity)
    {
        var card = Card.FromOrdinal(ordinal);
        if (!_mine.TryGetValue(card, out var slot)) return;
        // The drawn rect accounts for scale, so a card shrunk or grown while dragged is judged by
        // what the player sees, not by its layout size.
        var drawn = Drawn(slot);
        // The throw counts if the card overlaps the floor, was carried more than 60 up, flicked up
        // faster than 650, or moved faster than 900 overall while carried at least 15 up; a quick
        // sideways fling alone stays in the hand.
        var over = drawn.Intersects(FloorZone()) || carry.Y < -60 ||
                   velocity.Y < -650 || velocity.Length() > 900 && carry.Y < -15;
        // Off turn, or not thrown far enough, the card always returns to its slot and nothing is
        // sent.
        if (!MyTurn || !over) { slot.FlyHome(0.18); return; }
        var options = Takes.Options(card, Game.Floor, Game.Rules.Eleven);
        var takeable = options.SelectMany(o => o).ToHashSet();
        Card? hit = null;
        // Taking is only tried when the drop lands within the merged floor cards grown by 0.6 of a
        // floor card's width; farther out, a throw that could take still falls through to laying.
        if (takeable.Count > 0 && _floor.Count > 0 &&
            drawn.Intersects(_floor.Values.Select(Drawn).Aggregate((all, one) => all.Merge(one))
                .Grow(FloorSize.X * 0.6f)))
        {
            var middle = drawn.GetCenter();
            // Of the cards it may take, the one whose centre is nearest the dropped card's centre
            // is the one aimed at.
            hit = _floor.Where(pair => takeable.Contains(pair.Key))
                .OrderBy(pair => Drawn(pair.Value).GetCenter().DistanceSquaredTo(middle))
                .Select(pair => (Card?)pair.Key).FirstOrDefault();
        }
        // Only the options holding the aimed card are kept, so a drop picks among takes through
        // that card and not among all takes.
        var mine = hit is { } under
            ? options.Where(option => option.Contains(under)).ToList() : [];
        // With several takes through the aimed card, the card is lifted and the aimed card
        // pre-picked so the player finishes the choice by tapping.
        if (mine.Count == 1) Act(new(card, mine[0]));
        else if (mine.Count > 1) { Lift(card); _picked.Add(hit!.Value); Choose(card); }
        else
        {
            // With no take aimed at, laying is tried, and it is sent only if the game lists it
            // among legal moves.
            var down = Pasur.Core.Move.Lay(card);
            if (Game.Legal().Contains(down)) Act(down);
            else { slot.FlyHome(0.18); Shake(slot); }
        }
    }

    void LayLifted()
    {
        if (_lifted is not { } card) return;
        var down = Pasur.Core.Move.Lay(card);
        if (Game.Legal().Contains(down)) Act(down);
        else Shake(_mine[card]);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button release on my turn, with a card lifted and the tap above the top
        // quarter of my hand, counts here; lower taps are left to the hand's own pieces.
        if (@event is not InputEventMouseButton m || m.Pressed ||
            m.ButtonIndex != MouseButton.Left ||
            _ask.Spent || !MyTurn || _lifted is not { } card ||
            m.Position.Y > HandHome(0, 1).Y - CardSize.Y * 0.25f) return;
        // The event is accepted before acting so it does not reach controls beneath.
        AcceptEvent();
        // A tap near a lit floor card picks it; a tap elsewhere on the table lays the lifted card.
        if (NearestLit(card, m.Position) is { } lit) OnTapped(lit.Ordinal);
        else LayLifted();
    }

    Card? NearestLit(Card held, Vector2 at)
    {
        var lit = Lit(held);
        if (lit.Count == 0 || _floor.Count == 0) return null;
        var zone = _floor.Values.Select(Drawn).Aggregate((all, one) => all.Merge(one))
            .Grow(FloorSize.X * 0.6f);
        // The same grown floor zone as a throw is used, so a tap far from every floor card lays
        // rather than takes.
        return !zone.HasPoint(at) ? null :
            _floor.Where(pair => lit.Contains(pair.Key))
                .OrderBy(pair => Drawn(pair.Value).GetCenter().DistanceSquaredTo(at))
                .Select(pair => (Card?)pair.Key).FirstOrDefault();
    }

    static Rect2 Drawn(CardSlot slot)
    {
        var size = slot.Size * slot.Scale;
        return new(slot.Position + (slot.Size - size) / 2, size);
    }

    // Between the pack and the pile, from a fifth of the way down to just
    // above my hand.
    Rect2 FloorZone()
    {
        var left = PackHome.X + PackSize.X + W * 0.02f;
        var right = PileRect(0).Position.X - W * 0.02f;
        var top = H * 0.2f;
        var bottom = HandHome(0, 1).Y - CardSize.Y * 0.15f;
        return new(left, top, right - left, bottom - top);
    }

    void OnPickedUp(int ordinal)
    {
        // Picking up the already lifted card does nothing, so its picked cards are kept.
        if (!MyTurn || _lifted is { } held && held == Card.FromOrdinal(ordinal)) return;
        _lifted = Card.FromOrdinal(ordinal);
        _picked.Clear();         // a new card, a new taking
        Settle(0.12, true);      // the piece takes its place in the hand
    }

    void Lift(Card card)
    { _lifted = card; _picked.Clear(); Sound.Play("lift", 0); Settle(0.15, true); }

    /// <summary>What this card may do to the floor, as the rules put it.</summary>
    List<IReadOnlyList<Card>> Left(Card card) =>
        Takes.Options(card, Game.Floor, Game.Rules.Eleven).Where(option => option.All(c => NotWaiting(_floor.GetValueOrDefault(c))) && _picked.All(option.Contains)).ToList();

    HashSet<Card> Lit(Card card) => Left(card).SelectMany(o => o).ToHashSet();

    void Choose(Card card)    // what is being taken — alone or from a string of answers
    {
        var options = Left(card);
        // A single remaining option is sent at once; with none left the picks no longer lead
        // anywhere and are cleared.
        if (options.Count == 1) Act(new(card, options[0]));
        else { if (options.Count == 0) _picked.Clear(); Settle(0.12, true); }
    }

    void Light()
    {
        var mine = MyTurn;
        foreach (var (card, piece) in _mine)
        {
            piece.Playable = mine;
            piece.Lifted = _lifted == card;
            piece.Repaint();
        }
        // Floor cards light only on my turn and only for what the lifted card may take.
        var takeable = mine && _lifted is { } held ? Lit(held) : [];
        foreach (var (card, slot) in _floor)
        { slot.Playable = takeable.Contains(card); slot.Lifted = _picked.Contains(card); slot.Repaint(); }
        _sum.Text = mine && _lifted is { } srcard ? SumLine(srcard) : "";
    }

    string SumLine(Card card)     // the numbers when it is the lifted piece that goes
    {
        if (Takes.Value(card) is not { } first) return "";
        var option = Left(card);
        // With one way to take, the sum shows it; otherwise it shows the picks so far, and nothing
        // until there is one.
        var shown = option.Count == 1 ? option[0] :
            _picked.Count > 0 ? _picked.ToList() : null;
        if (shown is null) return "";
        // For a lifted 5 with picks of 4 and 2 the line reads the words for 5 + 4 + 2 = 11.
        var numbers = new[] { first }.Concat(shown.Select(c => Takes.Value(c).GetValueOrDefault()))
            .Select(n => Words.N(n));
        var total = first + shown.Sum(c => Takes.Value(c).GetValueOrDefault());
        return string.Join(" + ", numbers) + " = " + Words.N(total);
    }

    public override void _Process(double delta)
    {
        if (Game is PasurWired)
        {
            var plate = _layout.PlateDrawn(_layout.Plate(0));
            var gap = H * 0.02f;
            var viewTop = (TableLayout.Corners ? PackHome.Y + PackSize.Y
                : plate.Position.Y - H * 0.3f) + gap;
            var viewRight = RingRect.Position.X - H * 0.015f;
            var viewBottom = plate.Position.Y - H * 0.025f;
            TableTabs.Room = new Rect2(
                H * 0.02f, viewTop,
                Mathf.Max(H * 0.1f, viewRight - H * 0.02f),
                Mathf.Max(H * 0.1f, viewBottom - viewTop));
        }
        foreach (var plate in _plates) plate?.Tick(delta);
        _ask.Tick();
        if (Game.InSchool) PasurVoice.Tick();
        ShowGestures();
        _ceremony.Tick(delta);
        ShowChairs();
        ComeBack(delta);
        ShowSatOut();
        // A game that does not deal itself is updated every frame, even while a play is still
        // being shown.
        if (!Game.DealsItself) Game.Update(delta);
        // Once the house waits on the next deal, the sheet closes unless the game is won.
        if (_sheet is not null && Game.DealWaiting && Game.Winner is null) { _sheet.QueueFree(); _sheet = null; _busy = false; }
        WatchTheCup(delta);
        // While a play is animating no further event is taken, so events are shown one at a time
        // in order.
        if (_busy) return;
        if (Game.TryNext(out var happened)) { Show(happened); return; }
        // A game that deals itself only moves on once the shown events have been drained.
        if (Game.DealsItself) Game.Update(delta);
    }

    void Act(Pasur.Core.Move move)
    {
        if (!MyTurn) return;
        // Hand and pick state are cleared before sending so a second throw cannot send a second
        // move.
        _sent = true;
        _lifted = null;
        _picked.Clear();
        Game.Play(move);
        Settle(0.1, false);           // the open hand is out of it until theirs is
    }

    void Show(PasurEvent happened)
    {
        if (happened.What == PasurEvent.Kind.Dealt)
        {
            if (happened.Fresh) DrawSayings();   // before Settle lays their hand out
            DealIn(happened.Fresh, happened.CaughtUp);
        }
        else Played(happened.Seat, happened.Move, happened.Sur, happened.Round);
    }

    async void Played(int seat, Pasur.Core.Move move, bool sur, RoundResult? over)
    {
        _busy = true;
        if (seat == Game.Me)
        {
            _sent = false;
            _lifted = null;
            _picked.Clear();
        }
        var side = Game.Rules.SideOf(seat);
        CardSlot slot;
        // My own played card comes from my hand; another's comes from the last back in their hand,
        // or a fresh back at their home when their hand is empty.
        if (seat == Game.Me && _mine.TryGetValue(move.Card, out var mine))
        { slot = mine; _mine.Remove(move.Card); }
        else if (_theirs.Count > 0)
        { slot = _theirs[^1]; _theirs.RemoveAt(_theirs.Count - 1); }
        else { slot = NewCard(default, BackSize, true, false); slot.Position = TheirHome(0, 1); }
        var card = NewCard(move.Card, FloorSize, false, false);   // the face, where the played slot was
        card.Position = slot.Position + slot.Size / 2 - FloorSize / 2;
        // The face starts at the played slot's drawn width so the swap from slot to face does not
        // jump in size.
        card.Scale = Vector2.One * (slot.Size.X * slot.Scale.X / FloorSize.X);
        slot.QueueFree();
        card.ZIndex = 20;
        card.Playable = false;
        card.Lifted = false;
        card.Repaint();
        Settle(0.25, move.Lays);
        Sound.Play("play", 0);
        if (move.Lays)
        {
            _floor[move.Card] = card;
            // Set down at its place on the floor, shrinking to the size the
            // floor gives it.
            var home = FloorHome(_floor.Count - 1, _floor.Count, out var shown);
            card.GlideTo(home, 0, 0.3, true);
            card.CreateTween().TweenProperty(card, "scale", new Vector2(shown, shown), 0.3);
            await Seconds(0.4);
        }
        else
        {
            // The family this taking wears, if any; a sur or a card that
            // counts makes it full.
            var seals = Game.FlourishesOf(seat);
            var given = Flourishes.Family(seals, move.Card, _takes++);
            // A seal is full only when it is given and the take is a sur or holds a counting card.
            var clean = given is not null && (sur || Counts(move));
            if (given is not null) { card.Seal = given; card.Repaint(); }
            // Taken slots are looked up before they are removed from the floor.
            var taken = move.Taken.Select(c => _floor[c]).ToList();
            InTheBottomRow(card, 0.3);
            await Seconds(0.36);
            if (sur) await Sur(seat);
            foreach (var c in move.Taken) _floor.Remove(c);
            card.Won = true;
            card.Repaint();
            await Pick(sur, move, card, given, taken, clean);
            // On a sur the playing card does not join the stack; it is laid across it instead.
            if (!sur) taken.Insert(0, card);
            await ToThePile(taken, side, sur ? card : null);
        }
        Settle(0.25, true);
        if (over is not null) { await Sweep(over); ShowSheet(over); }
        else { _busy = false; Settle(0.15, true); }
    }

    // A taking that holds a counting card: a club, a jack, an ace or the ten
    // of diamonds.
    static bool Counts(Pasur.Core.Move move) => move.Taken.Append(move.Card)
        .Any(c => c.Suit == Suit.Clubs || c.Rank is Rank.Jack or Rank.Ace ||
                  c.Suit == Suit.Diamonds && c.Rank == Rank.Ten);

    // The floor laid out again with one more place, and the slot brought into
    // the last one.
    void InTheBottomRow(CardSlot slot, double seconds)
    {
        // Rows are compared on rounded Y so small float drift does not break row order.
        var rest = _floor.Values.OrderBy(one => Mathf.Round(one.Home.Y))
            .ThenBy(one => one.Home.X).ToList();
        var count = rest.Count + 1;
        for (var i = 0; i < rest.Count; i++)
        {
            var home = FloorHome(i, count, out var shown);
            rest[i].Home = home;
            Put(rest[i], home, 0, seconds);
            rest[i].CreateTween().TweenProperty(rest[i], "scale",
                new Vector2(shown, shown), seconds);
        }
        var place = FloorHome(count - 1, count, out var size);
        slot.Home = place;
        slot.GlideTo(place, 0, seconds, true);
        slot.CreateTween().TweenProperty(slot, "scale", new Vector2(size, size), seconds);
    }

    static Rect2 Lying(CardSlot slot)
    {
        var size = slot.Size * slot.Scale;
        return new(slot.Position + slot.PivotOffset - size / 2, size);
    }

    void WarmTheFlourishes()
    {
        if (Flourishes.Trial is { } one)
        {
            if (one != "all") FlourishArt.Warm(one);
            return;
        }
        for (var seat = 0; seat < 2; seat++)
            foreach (var family in Game.FlourishesOf(seat).SelectMany(card => card.Families).Distinct())
                FlourishArt.Warm(family);
    }

    async Task ToThePile(List<CardSlot> cards, int side, CardSlot sur = null)
    {
        var to = PileCard(side);
        foreach (var card in cards)
        {
            card.ZIndex = 15;
            Away(card, to + PileSize / 2 - card.Size / 2);
            card.CreateTween().TweenProperty(card, "scale", PileSize / card.Size, 0.35);
        }
        var across = default(Vector2);
        if (sur is not null)     // the sur card turns across the stack
        {
            // Each earlier sur mark on this side pushes the next one down by 0.12 of a pile
            // height, so marks step down the pile.
            across = to + new Vector2(0, _surMarks[side].Count * PileSize.Y * 0.12f);
            sur.ZIndex = 16;
            sur.MouseFilter = MouseFilterEnum.Ignore;
            sur.Playable = false;
            sur.Seal = null;
            sur.Won = false;
            sur.Repaint();
            sur.GlideTo(across + PileSize / 2 - sur.Size / 2, Mathf.Pi / 2, 0.75, true);
            sur.CreateTween().TweenProperty(sur, "scale", PileSize / sur.Size, 0.75)
               .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
        await Seconds(0.38);
        foreach (var card in cards) card.QueueFree();
        ShowPile(side);
        if (sur is null) return;
        await Seconds(0.42);
        var mark = new CardSlot
        {
            Card = sur.Card, Size = PileSize, PivotOffset = PileSize / 2, MouseFilter = MouseFilterEnum.Ignore,
        };
        _ground.AddChild(mark);
        mark.Position = across;
        // The mark is placed where the turned sur card ended and then replaces it, so the seal
        // cleared above never shows on the pile.
        mark.Rotation = Mathf.Pi / 2;    // across the stack, where the sur was made
        _surMarks[side].Add(mark);
        sur.QueueFree();
    }
}
