/*
 * Turns the round's state and its incoming ShelemEvents into cards, piles, plates and controls on
 * the Godot table. LayAsItStands rebuilds the whole scene at once from the view V for a round
 * already under way. After that, Show dispatches each event to a handler that animates it. The
 * async handlers set _busy while their animations run and check Away after every await, so they
 * stop once the view is leaving. Most steps end with Settle and a delay in seconds. LayWord builds
 * the bidding strip or the lay-down button, and their presses go back to _table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The round, on a green table.</summary>
public partial class ShelemView : Control
{
    /// <summary>The hand laid out where it stands.</summary>
    private void LayAsItStands()
    {
        // Both flags are set here because the hand appears in one step, without the Wash and
        // Reseat path that otherwise sets _seated.
        _seated = true;
        _handSorted = true;
        var view = V;
        // When the table names no hakem yet, the seat after the dealer (ShelemRules.Next) is worn
        // instead.
        _hakem = _table.Hakem ?? ShelemRules.Next(view.Dealer);
        Wear(_hakem.Value);

        foreach (var card in view.Hand)
        {
            _mine[card] = NewCard(card, CardSize, faceDown: false, mine: true);
        }
        // Each other seat gets one face-down back per card in HandCounts, all starting at Middle.
        for (int seat = 0; seat < 4; seat++)
        {
            if (seat == _table.Me) continue;
            for (int i = 0; i < view.HandCounts[seat]; i++)
            {
                var slot = NewCard(default, BackSize(seat), faceDown: true, mine: false);
                slot.Position = Middle;
                _theirs[seat].Add(slot);
            }
        }

        for (int seat = 0; seat < 4; seat++)
        {
            // A bid shows as its number and a pass as the word; a seat that has not spoken gets
            // null.
            _said[seat] = view.Bids[seat] is { } bid ? Words.N(bid) : view.Passed[seat] ? Words.T("pass") : null;
        }

        _shownDeclarer = view.Declarer;
        // Trick cards are put straight at rest with no flight. ZIndex is 10 plus their order, so
        // the third card gets 12 and draws over the first two.
        if (view.Phase == Phase.Playing)
        {
            _shownCall = view.Call;
            _shownTrump = view.Trump;
            foreach (var play in view.Trick)
            {
                var where = _layout.TrickCard(Place(play.Seat));
                var slot = NewCard(play.Card, where.Size, faceDown: false, mine: false);
                (slot.Home, slot.HomeAngle) = Lie(play.Card, play.Seat, where);
                slot.Position = slot.Home;
                slot.Rotation = slot.HomeAngle;
                slot.ZIndex = 10 + _trick.Count;
                CardThrow.AddSquareTap(slot, SquareTapped);
                _trick.Add(slot);
            }
            // An unfinished run is laid out in place, without flying.
            if (view.RunBy is { } runner && view.RunLeft.Count > 0) LayRun(runner, view.RunLeft, flying: false);
        }
        else if (view.Phase == Phase.Bidding)
        {
            // While bidding, the widow is still WidowSize face-down backs, one at each
            // WidowHome(i).
            for (int i = 0; i < _table.Rules.WidowSize; i++)
            {
                var slot = NewCard(default, WidowCard, faceDown: true, mine: false);
                slot.Position = WidowHome(i);
                _widow.Add(slot);
            }
        }

        // The declarer gets one pile for the laid-down cards, as Laid does live. Then each team
        // gets one more pile per trick it has won.
        if (view.Phase == Phase.Playing && view.Declarer is { } declarer) Pile(declarer);
        for (int team = 0; team < 2; team++)
        {
            _shownTricks[team] = view.TricksWon[team];
            for (int count = 0; count < view.TricksWon[team]; count++) Pile(team);
        }
        // _thisTrick mirrors the trick as (seat, card) pairs, which TakingNow and Tricks.Led read.
        foreach (var play in view.Trick) _thisTrick.Add((play.Seat, play.Card));

        _asking = view.NextBid; // the bidding strip opens where the round stands
        _busy = false;
        // Early cards are synced without flight and the layout settles at once.
        SyncEarly(flying: false);
        Settle(0);
    }

    /// <summary>Tosses a card in from the top of the pack, or from the middle of the felt when
    /// the pack has no top to give.</summary>
    private void OffThePack(CardSlot slot, bool reveal)
    {
        // TakeTop gives null when the pack has no top. The toss then starts at Middle with no
        // start size, and subtracting half the slot size centres the card on that point.
        var top = _ceremony.TakeTop();
        var from = top ?? Middle;
        DealFlight.Toss(slot, from, top.HasValue ? CardSize : (Vector2?)null, from - slot.Size / 2, 0, reveal);
        Settle(0.16);
    }

    private async Task Wash(bool draw)
    {
        _washing = true;
        // Only a draw passes the table's flips and starts from place 0; a plain wash starts at the
        // dealer's place.
        var flips = draw ? _table.Flips.ToArray() : Array.Empty<(int, Card)>();
        var timing = _ceremony.Play(_layout, draw ? 0 : Place(V.Dealer), flips,
            new Ceremony.Words("the cards are being shuffled", "", "", "dealing", 0, _ => { }, () => { }), null);
        // Waits out the ceremony plus 0.15 s. The Away checks stop the rest from running on a view
        // that is leaving.
        await Seconds(timing.Total + 0.15);
        if (Away) return;
        // After a draw, the plates move to their seats before the ceremony stands.
        if (draw) await Reseat();
        if (Away) return;
        _ceremony.Stand(_layout);
        _washing = false;
    }

    /// <summary>Moves the plates onto their seats at the hakem's table, position and size
    /// together.</summary>
    private async Task Reseat()
    {
        _seated = true;
        _reseating = true;
        for (int seat = 0; seat < 4; seat++)
        {
            var plate = _plates[seat];
            var rest = _layout.Plate(Place(seat));
            // Position and size tween together over 0.7 s, and the 0.75 s wait covers that before
            // _reseating clears.
            var tween = plate.CreateTween().SetParallel()
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            tween.TweenProperty(plate, "position", rest.Position, 0.7);
            tween.TweenProperty(plate, "size", rest.Size, 0.7);
        }
        Sound.Play("shuffle");
        await Seconds(0.75);
        if (Away) return;
        _reseating = false;
        Settle(0);
    }

    /// <summary>Plays one thing that happened at the wire.</summary>
    private void Show(ShelemEvent happened)
    {
        // Kinds not listed here are ignored. A Ran event with no run is shown with an empty array.
        switch (happened.What)
        {
            case ShelemEvent.Kind.Dealt:
                DrawSayings();
                DealIn(happened.CaughtUp);
                break;
            case ShelemEvent.Kind.Spoke:
                Spoken(happened.Seat, happened.Bid);
                break;
            case ShelemEvent.Kind.AllPassed:
                AllPassed();
                break;
            case ShelemEvent.Kind.Won:
                WidowTaken(happened.Seat);
                break;
            case ShelemEvent.Kind.Laid:
                Laid(happened.Seat, happened.Call);
                break;
            case ShelemEvent.Kind.Ran:
                Ran(happened.Seat, happened.Run ?? Array.Empty<Card>());
                break;
            case ShelemEvent.Kind.Played:
                Played(happened);
                break;
            case ShelemEvent.Kind.RoundOver:
                RoundOver(happened.Round);
                break;
        }
    }

    private void Spoken(int seat, int? bid)
    {
        _said[seat] = bid is { } amount ? Words.N(amount) : Words.T("pass");
        Sound.Play("tap");
        // While bidding goes on, the strip's amount moves to the next allowed bid; once bidding
        // ends it resets to 0.
        _asking = V.Phase == Phase.Bidding ? V.NextBid : 0;
        Settle(0.1);
    }

    private async void AllPassed()
    {
        _busy = true;
        // Only a 0.9 s pause with _busy set; nothing is drawn for it.
        await Seconds(0.9);
        if (Away) return;
        _busy = false;
    }

    private async void WidowTaken(int declarer)
    {
        _busy = true;
        _shownDeclarer = declarer;
        _hakem = declarer;
        Wear(declarer);
        Settle(0.1);
        await Seconds(0.5);
        if (Away) return;

        // For me, the new cards are the ones in V.Hand not yet in _mine. taken[i] starts at
        // _widow[i]'s position, so each card rises from a widow card.
        if (declarer == _table.Me)
        {
            var taken = V.Hand.Where(card => !_mine.ContainsKey(card)).ToArray();
            for (int i = 0; i < taken.Length; i++)
            {
                var slot = NewCard(taken[i], CardSize, faceDown: false, mine: true);
                slot.Position = _widow[i].Position;
                _mine[taken[i]] = slot;
            }
        }
        else
        {
            // For another seat, one back per widow card joins that seat's fan, centred on Middle.
            foreach (var _ in _widow)
            {
                var slot = NewCard(default, BackSize(declarer), faceDown: true, mine: false);
                slot.Position = Middle - BackSize(declarer) / 2;
                _theirs[declarer].Add(slot);
            }
        }
        // The widow slots are freed only after their positions have been read above.
        foreach (var slot in _widow) slot.QueueFree();
        _widow.Clear();
        Sound.Play("deal");
        _busy = false;
        Settle(0.35);
    }

    private async void Laid(int seat, Call call)
    {
        _busy = true;
        _shownCall = call;
        _score.Shine(); Sound.Play("hokm");
        if (seat == _table.Me)
        {
            // Each laid card still in _mine is freed and replaced by a pile-sized back at its
            // spot. If that removal left the hand empty, the back starts at Middle instead.
            foreach (var card in V.LaidDown)
            {
                if (_mine.Remove(card, out var slot))
                {
                    slot.QueueFree();
                    _laid.Add(LaidBack(_mine.Count == 0 ? Middle : slot.Position));
                }
            }
        }
        else
        {
            // The cards they lifted for the call, when the seat sent them.
            var fan = _theirs[seat];
            // _theyLift holds the fan indexes this seat already showed raised. Indexes past the
            // fan's end are dropped.
            var chosen = _theyLift is { } lift && lift.seat == seat ? lift.who : [];
            var four = chosen.Where(i => i < fan.Count).ToList();
            int need = _table.Rules.WidowSize;
            if (four.Count < need)
            {
                // Not sent: pick them the same way in every process.
                int step = Math.Max(1, fan.Count / need);
                var extra = new List<int>();
                for (int i = seat % step; four.Count + extra.Count < need && i < fan.Count; i += step)
                    if (!four.Contains(i)) extra.Add(i);
                // If the stepped walk found too few, the rest are taken from the end of the fan.
                for (int i = fan.Count - 1; four.Count + extra.Count < need && i >= 0; i--)
                    if (!four.Contains(i) && !extra.Contains(i)) extra.Add(i);
                // They lift them one at a time before any leaves the fan.
                foreach (var index in extra)
                {
                    four.Add(index);
                    // _theyLift is republished after each added index, so every Settle shows one
                    // more card raised, 0.3 s apart.
                    _theyLift = (seat, four.ToArray());
                    Sound.Play("lift");
                    Settle(0.15);
                    await Seconds(0.3);
                    if (Away) return;
                }
                await Seconds(0.45);
                if (Away) return;
            }
            // Removing the highest index first keeps the lower indexes valid while the list
            // shrinks.
            foreach (var index in four.OrderByDescending(i => i))
            {
                if (index < fan.Count)
                {
                    var slot = fan[index];
                    fan.RemoveAt(index);
                    _laid.Add(LaidBack(slot.Position));
                    slot.QueueFree();
                }
            }
        }
        // Clears the lift, the call panel and the lay-down selection. The laid backs stay 0.45 s,
        // then give way to the seat's pile.
        _theyLift = null;
        _calling = false;
        _calls.Visible = false;
        _layingDown.Clear();
        Sound.Play("deal");
        Settle(0.3);
        await Seconds(0.45);
        if (Away) return;
        foreach (var slot in _laid) slot.QueueFree();
        _laid.Clear();
        Pile(seat);
        _busy = false;
        Settle(0);
    }

    /// <summary>
    /// Makes a pile-sized face-down card at the given point, used by Laid for the cards going to
    /// the pile.
    /// </summary>
    private CardSlot LaidBack(Vector2 from)
    {
        var slot = NewCard(default, _layout.PileSize, faceDown: true, mine: false);
        slot.Position = from;
        return slot;
    }

    /// <summary>
    /// The trick card's origin is chosen in order: my card already in flight, this seat's early
    /// card if it is not still going, a card in the row, then my hand or the seat's fan. Each
    /// branch sets flight and soundAt.
    /// </summary>
    private async void Played(ShelemEvent played)
    {
        _busy = true;
        int seat = played.Seat;
        bool mine = seat == _table.Me;
        if (mine) _lifted = null;
        int place = Place(seat);
        var where = _layout.TrickCard(place);
        var (rest, lean) = Lie(played.Card, seat, where);
        var slot = NewCard(played.Card, where.Size, faceDown: false, mine: false);
        // 10 plus the trick's count puts the new card above those already played.
        slot.ZIndex = 10 + _trick.Count;
        (slot.Home, slot.HomeAngle) = (rest, lean);
        CardThrow.AddSquareTap(slot, SquareTapped);
        float volume = -3f;
        double flight;
        double soundAt;

        var flown = mine ? _flying : null;
        // My card is already flying, so the real slot waits hidden at rest and is shown when the
        // flight ends, when the flying copy is freed. The sound comes 45% of _flyingFor before
        // landing at 0 dB: flight 0.3 with _flyingFor 0.5 gives 0.075.
        if (flown != null && flown.Card == played.Card)
        {
            // your own card, already on its way: it lands where it was going
            _flying = null;
            slot.Position = rest;
            slot.Rotation = lean;
            slot.Visible = false;
            flight = StillFlying(played.Card) ?? 0;
            soundAt = Math.Max(0, flight - _flyingFor * 0.45f);
            volume = 0f;
            GetTree().CreateTimer(flight).Timeout += () =>
            {
                // IsInstanceValid guards each node, since either may be freed before the timer
                // fires.
                if (GodotObject.IsInstanceValid(flown)) flown.QueueFree();
                if (GodotObject.IsInstanceValid(slot)) slot.Visible = true;
            };
        }
        else if (_earlySlots[seat] is { } early && !_earlyGoing[seat])
        {
            _earlySlots[seat] = null;
            _earlyLanding[seat] = false;
            early.QueueFree();
            EarlyCard.TurnUp(slot, where);
            flight = OnTheTableFlight;
            soundAt = flight * 0.8;
            OntoItsPlace(slot, rest, lean, flight);
        }
        else if (TakeOffTheRow(played.Card) is { } row)
        {
            slot.Position = row.Position;
            slot.Rotation = row.Rotation;
            row.QueueFree();
            flight = OnTheTableFlight;
            soundAt = flight * 0.8;
            OntoItsPlace(slot, rest, lean, flight);
        }
        else
        {
            // My card leaves _mine. For another seat the last back of its fan goes, and the throw
            // starts from that seat's home rect. ThrowIn returns the flight time, and the sound
            // comes at 55% of it.
            Rect2? cameFrom = null;
            if (mine && _mine.Remove(played.Card, out var held))
            {
                held.QueueFree();
            }
            else if (!mine)
            {
                cameFrom = new Rect2(TheirHome(seat, 0, 1), BackSize(seat));
                var fan = _theirs[seat];
                if (fan.Count > 0)
                {
                    fan[fan.Count - 1].QueueFree();
                    fan.RemoveAt(fan.Count - 1);
                }
            }
            flight = CardThrow.ThrowIn(this, slot, _layout, played.Card, seat, place, rest, lean, cameFrom);
            soundAt = flight * 0.55f;
        }

        Lands(played.Card, flight);
        // Both lists grow before TakingNow runs, so the new card is counted.
        _trick.Add(slot);
        _thisTrick.Add((seat, played.Card));
        if (played.HokmNamed is { } named)
        {
            _shownTrump = named;
            _score.Shine();
            Sound.Play("hokm");
        }

        int taking = TakingNow();
        var led = Tricks.Led(ThisTrick, _shownTrump);
        // A cut is a trump played to a trick led in another suit that is now taking it. It sounds
        // "cut" and jolts the card at soundAt instead of "play".
        bool cut = _shownTrump is { } trump
            && Tricks.IsTrump(played.Card, trump)
            && led != trump
            && _thisTrick[taking].Item2 == played.Card;
        Sound.Later(cut ? "cut" : "play", soundAt, volume);
        if (cut) Jolt(soundAt, slot);
        Settle(0.15);
        FlourishLanded(flight);
        await Seconds(flight);
        if (Away) return;

        // Once the card has landed, only the taking card is marked Leading.
        for (int i = 0; i < _trick.Count; i++)
        {
            _trick[i].Leading = i == taking;
            _trick[i].Repaint();
        }

        // The winning card grows to 1.12 and is marked Won. The wait brings the time since landing
        // began to about 2 s: a flight of 0.5 waits 1.5, and a flight above 1.9 waits 0.1.
        if (played.TrickTakenBy is { } taker)
        {
            var best = _trick[taking];
            best.Leading = false;
            best.Won = true;
            best.Repaint();
            best.PivotOffset = best.Size / 2;
            best.ZIndex = 20;
            best.CreateTween().TweenProperty(best, "scale", new Vector2(1.12f, 1.12f), 0.18)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            FlourishTaken(taking);
            _plates[taker]?.Say(Words.T(taker == KeeperOf(ShelemRules.TeamOf(taker)) ? "I'll gather it" : "gather the trick"), 1.55);
            await Seconds(Math.Max(0.1, 2 - flight));
            if (Away) return;

            FlourishGathered();
            int team = ShelemRules.TeamOf(taker);
            _shownTricks[team]++;
            _lastTrick = _thisTrick.ToList();
            Took(taker, taking);
            HideLast();
            _thisTrick.Clear();

            // The pile spot uses the current pile count. shrink scales trick-sized cards to pile
            // width, and a quarter turn is added when PileTurned says so for this count. Each card
            // flies 0.32 s, flips down and frees itself when its tween ends.
            int count = _piles[team].Count;
            var pile = _layout.TrickPile(PileCorner(team), count, count + 1);
            float shrink = _layout.PileSize.X / where.Size.X;
            float turn = TableLayout.PileTurned(count) ? Mathf.Pi / 2 : 0f;
            foreach (var card in _trick)
            {
                card.PivotOffset = card.Size / 2;
                var tween = card.CreateTween().SetParallel()
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
                tween.TweenProperty(card, "position", pile.GetCenter() - card.Size / 2, 0.32);
                tween.TweenProperty(card, "scale", new Vector2(shrink, shrink), 0.32);
                tween.TweenProperty(card, "rotation", turn, 0.32);
                card.Flip(0.2, false, 0);
                tween.Chain().TweenCallback(Callable.From(card.QueueFree));
            }
            // The lists are cleared now, while the running tweens still hold the nodes.
            _trick.Clear();
            _landsAt.Clear();
            _straight.Clear();
            await Seconds(0.32);
            if (Away) return;

            Pile(taker);
            Settle(0);
            // Once V shows the run no longer belongs to _runSeat, any cards left in the run go
            // home before _runSeat clears.
            if (_runSeat is { } runner && V.RunBy != runner)
            {
                if (_runOrder.Count > 0) await SendRunHome();
                if (Away) return;
                _runSeat = null;
            }
        }
        _busy = false;
        Settle(0.1);
    }

    /// <summary>
    /// Position eases out cubically while rotation runs in parallel, both over the same flight
    /// time.
    /// </summary>
    private void OntoItsPlace(CardSlot slot, Vector2 rest, float lean, double flight)
    {
        var tween = CreateTween();
        tween.TweenProperty(slot, "position", rest, flight)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(slot, "rotation", lean, flight);
    }

    /// <summary>
    /// Builds a new array of Play records on each read.
    /// </summary>
    private IReadOnlyList<Play> ThisTrick =>
        _thisTrick.Select(play => new Play(play.Item1, play.Item2)).ToArray();

    /// <summary>Which card of the trick so far is taking it.</summary>
    private int TakingNow()
    {
        var call = _shownCall.GetValueOrDefault();
        var led = Tricks.Led(ThisTrick, _shownTrump);
        int best = 0;
        for (int i = 1; i < _thisTrick.Count; i++)
        {
            if (Tricks.Strength(_thisTrick[i].Item2, led, _shownTrump, call) > Tricks.Strength(_thisTrick[best].Item2, led, _shownTrump, call))
                best = i;
        }
        return best;
    }

    /// <summary>The seat that gathers the tricks for a side.</summary>
    private int KeeperOf(int side)
    {
        int seat = _shownDeclarer ?? _table.Me;
        return ShelemRules.TeamOf(seat) != side ? ShelemRules.Next(seat) : seat;
    }

    private void WatchTheCup(double delta)
    {
        // KeepBook runs on every call. The rest runs only when a sheet or book exists, no move is
        // under way, and the wired table has a cup end with a cup and a winner.
        KeepBook();
        if (_cupGoing || (_sheet == null && _book == null)) return;
        if (_table is not ShelemWired wired || wired.CupEnd is not { } end || !end.Cup.HasValue || !_table.Winner.HasValue) return;

        if (_sheet != null)
        {
            _sheet.Cup = true;
            _sheet.CupSaid = end.Said;
        }
        if (_book != null && end.Said is { Length: > 0 } said) _book.Plaque = (said, null);
        if (!end.Onward) return;
        // With Onward set, frame deltas add up, and the move happens once 4 seconds have passed.
        _cupOverFor += delta;
        if (_cupOverFor >= 4) ToTheCup();
    }

    private void ToTheCup()
    {
        // _cupGoing makes later calls return at once, so the move to the door happens once.
        if (_cupGoing) return;
        _cupGoing = true;
        GD.Print("to the tournament");
        Session.CupsOpen = (_table as ShelemWired)?.CupEnd.Cup;
        ToTheDoor();
    }

    /// <summary>The asking strip while it is your word, or the lay-down button while you lay down.</summary>
    private void LayWord()
    {
        // The strip is rebuilt from scratch on each call: old children are freed and _lay is
        // dropped.
        foreach (var child in _word.GetChildren()) child.QueueFree();
        _word.Visible = MyWord;
        _lay?.QueueFree();
        _lay = null;

        if (_word.Visible)
        {
            int least = V.NextBid;
            // _asking is raised to NextBid and capped at MaxBid: with least 100, max 165 and
            // asking 80, it becomes 100.
            _asking = Mathf.Clamp(_asking < least ? least : _asking, least, _table.Rules.MaxBid);
            int font = Mathf.RoundToInt(H * 0.036f);
            var sayingSize = new Vector2(H * 0.24f, H * 0.085f);
            float round = H * 0.085f;
            float gap = H * 0.016f;
            var passSize = new Vector2(H * 0.18f, H * 0.085f);
            // Two round buttons, the saying, the pass button and three gaps, centred just below
            // the status.
            float width = round * 2 + sayingSize.X + passSize.X + gap * 3;
            float x = (Size.X - width) / 2;
            float y = _status.Position.Y + _status.Size.Y + H * 0.008f;

            var less = Kit.Round(round, false, (on, size) => DrawSign(on, size, false));
            less.Position = new Vector2(x, y);
            // The minus is disabled at the lowest allowed bid and the plus at MaxBid; the clamp
            // above catches any step past them.
            less.Disabled = _asking <= least;
            less.Pressed += () => Step(-_table.Rules.BidStep);
            _word.AddChild(less);
            x += round + gap;

            var saying = Kit.Button(Words.N(_asking), sayingSize, font, Kit.Kind.Main);
            saying.Position = new Vector2(x, y);
            saying.Pressed += () => Say(_asking);
            _word.AddChild(saying);
            x += sayingSize.X + gap;

            var more = Kit.Round(round, false, (on, size) => DrawSign(on, size, true));
            more.Position = new Vector2(x, y);
            more.Disabled = _asking >= _table.Rules.MaxBid;
            more.Pressed += () => Step(_table.Rules.BidStep);
            _word.AddChild(more);
            x += round + gap;

            var pass = Kit.Button("pass", passSize, font, Kit.Kind.Plain);
            pass.Position = new Vector2(x, y);
            pass.Pressed += () => Say(null);
            _word.AddChild(pass);
            return;
        }

        // The lay button shows only while laying and not yet calling. It is enabled only when
        // exactly WidowSize cards are chosen.
        if (MyLaying && !_calling)
        {
            var size = new Vector2(H * 0.34f, H * 0.085f);
            _lay = Kit.Button(Words.T("lay down {0} of {1}", _layingDown.Count, _table.Rules.WidowSize), size, Mathf.RoundToInt(H * 0.032f), Kit.Kind.Main);
            _lay.Position = new Vector2((Size.X - size.X) / 2, _status.Position.Y + _status.Size.Y + H * 0.008f);
            _lay.Disabled = _layingDown.Count != _table.Rules.WidowSize;
            _lay.Pressed += ToTheCall;
            _top.AddChild(_lay);
        }
    }

    /// <summary>A minus, or a plus, in the middle of a round button.</summary>
    internal static void DrawSign(CanvasItem on, Vector2 size, bool plus)
    {
        var middle = size / 2;
        // The arm is 20% of the button width and the stroke 7.5%. The plus adds a vertical bar on
        // the same centre.
        float arm = size.X * 0.2f;
        float width = size.X * 0.075f;
        var ink = Kit.PaperInk;
        on.DrawLine(middle - new Vector2(arm, 0), middle + new Vector2(arm, 0), ink, width, true);
        if (plus) on.DrawLine(middle - new Vector2(0, arm), middle + new Vector2(0, arm), ink, width, true);
    }

    private void Step(int by)
    {
        _asking += by;
        Sound.Play("tap");
        // Settle runs deferred, after the press handler has returned.
        Callable.From(() => Settle(0)).CallDeferred();
    }

    private void Say(int? amount)
    {
        // A press that comes when it is no longer my word sends nothing.
        if (!MyWord) return;
        _table.Say(amount);
        Callable.From(() => Settle(0)).CallDeferred();
    }

    private void ToTheCall()
    {
        // Checks the same count as the button. Setting _calling keeps LayWord from showing the lay
        // button again, and the call panel opens deferred.
        if (!MyLaying || _layingDown.Count != _table.Rules.WidowSize) return;
        _calling = true;
        Sound.Play("tap");
        Callable.From(() =>
        {
            LayCalls();
            Settle(0.1);
        }).CallDeferred();
    }
}
