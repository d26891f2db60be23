using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Bots;
using Quamevel.Accounts.Contract;
using Quamevel.Cards;
using Card = Quamevel.Cards.Card;
using Quamevel.Pasur.Bots;
using Quamevel.Shelem.Bots;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
    private void PlanDeal(SeatView view)
    {
        // At the tah-bor the seat over is free to set another table going,
        // and the cards it was pitching can no longer be the deal's (notes/big-picture/16).
        if (_source is WiredTable aside && aside.SittingBack)
        {
            return;
        }
        // Cards of ours this deal that we have not yet met, in a reshuffled order: the order the
        // server knows is not the order we hold them in.
        var mine = view.Hand.Where(card => !_seenMine.Contains(card))
            .OrderBy(card => (card.Ordinal * 7919 + _dealNumber * 104729 + _seenMine.Count * 31) % 9973).ToList();
        // Recorded as met before planning, so a later call does not reshuffle or deal these cards
        // again; the shuffle key also mixes in how many were met, so each batch gets its own
        // order.
        _seenMine.AddRange(mine);

        // How many each of them will have in all - the deal runs to there.
        var hakem = Seats.Partner(view.Hakem);
        var middleAway = MiddleAway(view);
        var middleWait = middleAway && view.Named && _middleState == MiddleState.None;

        // toSay is the target per seat: our visible hand minus cards in flight, played early or
        // run away; for others, the wire's count minus run-away and early cards, and the hakem's
        // partner one fewer while the middle card goes to it.
        var toSay = new int[4];     // cards each seat holds at the end of this deal
        var heldNow = new int[4];
        foreach (var seat in Seats.All)
        {
            // Our own hand's size is what we hold; other seats' is what the wire tells us they have left.
            toSay[(int)seat] = seat == view.Me
                ? view.Hand.Count(card => card != _flying && card != MyEarlyCard(view)
                    && !MyRunCard(view, card))
                : view.CardsLeft[(int)seat];
            if (seat != view.Me)
            {
                toSay[(int)seat] -= RunAway(view, seat);
            }
            if (seat != view.Me && EarlyAway(view, seat))
            {
                toSay[(int)seat]--;
            }
            if (middleAway && seat == hakem)
            {
                toSay[(int)seat]--;
            }
            if (seat != view.Me)
            {
                // Never promise more cards than the hand still holds.
                _shown[(int)seat] = Mathf.Min(_shown[(int)seat], toSay[(int)seat]);
            }
            // heldNow counts what is already shown plus what is queued to fly there, so a second
            // plan only adds the difference; middle launches are left out because toSay already
            // took that card off.
            heldNow[(int)seat] = (seat == view.Me ? _order.Count : _shown[(int)seat])
                + _launches.Count(going => going.seat == seat && !going.middle);
        }

        // Seats in asking order, starting at the hakem and going round in the table's direction;
        // the later rounds deal in this order.
        var seatsAsked = new List<Seat>();
        var seat_ = view.Hakem;
        while (seatsAsked.Count < 4)
        {
            seatsAsked.Add(seat_);
            seat_ = Seats.Next(seat_, view.Direction);
        }
        var named = view.Named;
        // The hakem alone gets five first; only once a hokm is named do the others get five, then
        // everyone goes to nine and thirteen. Sizes are running totals per seat, not cards per
        // round.
        var rounds = new List<(int size, Seat[] seats)> { (5, new[] { view.Hakem }) };
        if (named)
        {
            rounds.Add((5, seatsAsked.Skip(1).ToArray()));
            rounds.Add((9, seatsAsked.ToArray()));
            rounds.Add((13, seatsAsked.ToArray()));
        }

        var dealt = new int[4];
        foreach (var seat in Seats.All)
        {
            dealt[(int)seat] = seat == view.Me ? view.Hand.Count : view.CardsLeft[(int)seat];
        }
        // Only on a game's first deal with no card played yet may a lagging seat hold things up;
        // later deals never wait.
        var deferFirst = named && view.Played.Count == 0;
        _dealWaits = false;

        // Continuing what was in the air keeps the board's own beat: the next card waits out the
        // rest of the interval from the last launch.
        var inTrickTail = _launches.Count > 0;

        // The first launch is at least 0.15 s ahead of the clock, and when cards are still queued
        // it is at least 0.13 s after the last one, so a replan keeps the same spacing.
        var at = Math.Max(_clock + 0.15, inTrickTail ? _launches[^1].at + 0.13 : 0);
        var hokmLitPitch = false;     // this pitch's own first card has been planned
        var lastPitch = inTrickTail ? _roundPlanned : -1;
        var gotFirst = _laying;      // continuing a stood pack: no flights, the cards are filled in
        _laying = false;
        // Stops at the first round that has to wait; the loop runs again on the next call, when
        // the wire has caught up.
        for (var ri = 0; ri < rounds.Count && !_dealWaits; ri++)
        {
            var (size, roundSeats) = rounds[ri];
            foreach (var seat in roundSeats)
            {
                // On the opening deal, a seat behind the others holds the deal up.
                if (deferFirst && dealt[(int)seat] < size
                    && dealt[(int)seat] < dealt.Max())
                {
                    _dealWaits = true;
                    break;
                }
                // While the middle card is still to go, the hakem's partner stops one short,
                // because the middle fills that place. Example: size 5, target 13, holding 2 gives
                // 5 - 1 - 2 = 2 flights.
                var count = Math.Min(middleWait && seat == hakem ? size - 1 : size, toSay[(int)seat])
                    - heldNow[(int)seat];
                if (count > 0)
                {
                    // With a stood pack the cards are counted straight into the hand with no
                    // flight or timing, and the hokm beat is left alone.
                    if (gotFirst)
                    {
                        // The pack is already dealt: fill the cards in, undealt.
                        for (var i = 0; i < count; i++)
                        {
                            if (seat != view.Me)
                            {
                                _shown[(int)seat]++;
                            }
                            else if (NextOfMine(view) is { } fill)
                            {
                                _order.Add(fill);
                            }
                        }

                        heldNow[(int)seat] += count;
                        continue;
                    }
                    // When the first card after the opening round is due, open a beat for reading
                    // the hokm; otherwise a short pause between seats and rounds.
                    if (ri > 0 && !_hokmLit && !_restBegun && _hokmAt < 0)
                    {
                        _restBegun = true;
                        var after = Math.Max(Math.Max(at, _dealEnds), _middleUntil);
                        // The middle is still to reach the hakem's partner: the hokm waits for it.
                        if (middleWait)
                        {
                            // The hokm time is not set here; the middle card's launch below sets
                            // it 0.42 s after that launch.
                            at = after + 0.2;
                        }
                        else
                        {
                            _hokmAt = after;
                            at = _hokmAt + 0.9;
                        }
                    }
                    else if (hokmLitPitch || inTrickTail)
                    {
                        // Between seats of the same round the gap is 0.2 s; a new round gets 0.3
                        // s. The very first pitch of a plan adds nothing and starts at the time
                        // set above.
                        at += ri == lastPitch ? 0.2 : 0.3;
                    }

                    for (var i = 0; i < count; i++)
                    {
                        // The middle card flies as the third card of the second round.
                        if (middleWait && seat == hakem && ri == 1 && heldNow[(int)seat] + i == 2)
                        {
                            // Middle launches carry the flag true, so heldNow and RunTheDeal treat
                            // them apart from hand cards.
                            _launches.Add((seat, view.Middle, at, true));
                            _middleState = MiddleState.OnItsWay;
                            middleWait = false;
                            _hokmAt = at + 0.42;
                            at += 0.26;
                        }

                        _launches.Add((seat, seat == view.Me ? NextOfMine(view) : null, at, false));
                        // Opening-round cards are spaced 0.2 s apart, later ones 0.13 s.
                        at += ri == 0 ? 0.2 : 0.13;
                    }

                    heldNow[(int)seat] += count;
                    hokmLitPitch = true;
                    lastPitch = ri;
                    _roundPlanned = ri;
                }
            }
        }

        // A hand filled in from a stood pack is sorted at once when the player's settings ask for it.
        if (gotFirst && named && Session.Sorting.AfterDeal && _order.Count > 1)
        {
            var fanned = Session.Sorting.Sort(_order, view.Trump, view.Call);
            _order.Clear();
            _order.AddRange(fanned);
        }

        // Nothing was planned, nothing is in the air and no hokm time is set, so the reveal is
        // already past and is marked lit so it never shines.
        if (named && !hokmLitPitch && _launches.Count == 0 && _hokmAt < 0)
        {
            _hokmLit = true;     // a hand dealt after the reveal: nothing more to light
        }
        // The rest began but the hokm had to wait for the middle, which never got a time; light it
        // when the last queued card lands.
        if (named && _restBegun && !_hokmLit && _hokmAt < 0)
        {
            _hokmAt = at;        // the queued cards are in the air: lit as the last one lands
        }
        if (!hokmLitPitch)
        {
            return;
        }

        // 0.42 s after the last launch matches the flight time, so the deal ends once the last
        // card has landed.
        _dealEnds = _launches[^1].at + 0.42;
        if (_dealing)
        {
            return;
        }

        _dealing = true;
        // Set only on the change from not dealing to dealing; RunTheDeal clears it when the deal
        // ends and the ceremony is idle.
        _source.Ceremonial = true;    // overlapping calls to the bots must not ask again mid-deal
    }

    private void StandThePack(SeatView view)
    {
        // The pack is stood with its real size only once the deal state is known; until then Stand
        // is called without a count, and the stood flag stays unset so a later call can still
        // place it properly.
        var settled = !view.Named || _dealing || _launches.Count > 0 || _dealWaits;
        if (_packStood || !settled)
        {
            _ceremony.Stand(_layout);
            return;
        }
        if (_ceremony.Running)
        {
            return;
        }
        // Laid exactly where the table is: one card per card already delivered, and the middle
        // when it has come. An empty table has no cards to lay.
        var amount = _order.Count + (MiddleAway(view) && _middleState != MiddleState.None ? 1 : 0);
        foreach (var seat in Seats.All)
        {
            if (seat != view.Me)
            {
                amount += _shown[(int)seat];
            }
        }
        if (amount == 0 && _launches.Count == 0)
        {
            return;
        }
        _packStood = true;
        // The pack shows what is left of 52 after the cards already placed.
        _ceremony.Stand(_layout, 52 - amount);
    }

    private Card? NextOfMine(SeatView view)
    {
        // Cards we have in our hand but whose flight has not begun.
        foreach (var card in _seenMine)
        {
            // Goes in _seenMine order, so our cards fly in the shuffled order from PlanDeal. The
            // middle is skipped while it is headed to the partner.
            if (!_order.Contains(card) && card != _flying && view.Hand.Contains(card)
                && !_launches.Any(going => going.card == card) && (card != view.Middle || !MiddleAway(view)))
            {
                return card;
            }
        }
        return null;
    }

    private void RunTheDeal(double delta)
    {
        _clock += delta;
        // The hokm plate is told the hakem and the hokm as the view names them, each hand; the tiled
        // look names the hokm only once it has lit it (below).
        var named = _source.View;
        var hakem = _hidingHakem ? string.Empty : HakemName(named);
        var (trump, call) = !TableLayout.Tiles || _hokmLit ? (named.Trump, named.Call) : (null, Core.Call.Hokm);
        if (_hokm.Trump != trump || _hokm.Round != call || _hokm.Hakem != hakem)
        {
            (_hokm.Trump, _hokm.Round, _hokm.Hakem) = (trump, call, hakem);
            _hokm.QueueRedraw();
        }
        // The headless client never builds slots.
        if (!TableLayout.Tiles) return;
        var view = _source.View;

        // Every launch that is due is handled in one frame; fans are synced once per seat
        // afterwards, not once per card.
        if (_launches.Count > 0 && _launches[0].at <= _clock)
        {
            var fannedOut = new HashSet<Seat>();
            while (_launches.Count > 0 && _launches[0].at <= _clock)
            {
                var (seat, card, _, middle) = _launches[0];
                _launches.RemoveAt(0);
                // The launch point is the top of the pack the card leaves.
                _dealtFrom = _ceremony.TakeTop();
                if (_args.Contains("--deal-said"))
                {
                    GD.Print($"[deal] {_clock:0.00} {seat}{(seat == view.Me ? " (me)" : "")}{(seat == view.Hakem ? " hakem" : "")}{(middle ? " middle" : "")}");
                }
                if (middle)
                {
                    if (card != null)
                    {
                        LayMiddle(card.Value, view, true);
                    }
                }
                else if (seat != view.Me)
                {
                    // Capped at the wire's count, so a late launch never shows more cards than the
                    // seat holds.
                    _shown[(int)seat] = Mathf.Min(_shown[(int)seat] + 1, view.CardsLeft[(int)seat]);
                    fannedOut.Add(seat);
                }
                else if (card is { } mine && view.Hand.Contains(mine) && !_order.Contains(mine)
                    && mine != _flying)
                {
                    _order.Add(mine);
                    Arrive(mine, view);
                }
            }
            foreach (var seat in fannedOut)
            {
                SyncFan(view, seat, true);
            }
            _dealtFrom = null;
        }

        if (!_hokmLit && _hokmAt >= 0 && _clock >= _hokmAt)
        {
            _hokmLit = true;
            _hokm.Trump = view.Trump;
            _hokm.Round = view.Call;
            _hokm.Shine();
            Sound.Play("hokm", 0);
        }

        if (_dealing && _launches.Count == 0 && _clock >= _dealEnds)
        {
            _dealing = false;
            if (!_ceremony.Running)
            {
                _source.Ceremonial = false;
            }
            if (view.Named && !_dealWaits)
            {
                _ceremony.PutAway();
            }
            // Sort only once the whole deal is in.
            if (view.Named && !_dealWaits || view.Hand.Count == 0)
            {
                if (Session.Sorting.AfterDeal || _args.Contains("--sort"))
                {
                    SortHand();
                }
                if (_args.Contains("--sort-panel"))
                {
                    OpenSortPanel();
                }
            }
            _drawn = -1;     // the pitch is out: the hand follows the wire again
        }
    }

    private void Arrive(Card card, SeatView view)
    {
        var slot = MakeHandSlot(card, view);
        LayHand(false);
        DealIn(slot, slot.Home, slot.HomeAngle, true);
    }

    // Flies a slot in from where the deal left the pack, or from the table's centre.
    private void DealIn(CardSlot slot, Vector2 home, float angle, bool reveal = false)
        => DealFlight.Toss(slot, _dealtFrom ?? _layout.TableCentre, _dealtFrom != null ? _layout.Card : null, home, angle, reveal);

    private CardSlot MakeHandSlot(Card card, SeatView view, CardSlot carried = null)
    {
        var away = _source.WaitingOnMyCard;
        var playable = away && view.Legal.Contains(card);
        // A dragged slot is reused for its own card so that the drag is not broken by a rebuild.
        var kept = carried != null && carried.Card == card ? carried
            : _handKept.GetValueOrDefault(card);
        if (kept != null)
        {
            kept.Playable = playable;
            kept.Muted = away && !playable;
            kept.Lifted = _lifted == card || RunPicked(view, card);
            kept.Seal = SealOf(card, view);
            _hand.Add(kept);
            return kept;
        }
        var slot = new CardSlot
        {
            Card = card,
            Size = _layout.Card,
            Playable = playable,
            Muted = away && !playable,
            Lifted = _lifted == card || RunPicked(view, card),
            Seal = SealOf(card, view),
        };
        slot.Tapped += OnTapped;
        slot.Thrown += OnThrown;
        slot.PickedUp += OnPickedUp;
        slot.SetMeta(Reach.Mark, true);
        _cards.AddChild(slot);
        _hand.Add(slot);
        return slot;
    }

    private string SealOf(Card card, SeatView view)
    {
        // Each point scored weighs seven tricks in the value passed to Flourishes.Family, so the
        // seal can change as the game goes on.
        var score = view.TricksUs + view.TricksThem + 7 * (_source.ScoreUs + _source.ScoreThem);
        return Flourishes.Family(_source.FlourishesOf(view.Me), card, score);
    }

    private void RebuildHand(SeatView view)
    {
        // The slot under the finger is kept through the rebuild, and dropped afterwards only if
        // its card has left the hand.
        CardSlot carried = _dragged is { Dragging: true } kept && _hand.Contains(kept)
            ? kept
            : null;
        var before = _hand.ToArray();
        _hand.Clear();

        var away = _source.WaitingOnMyCard;
        var middleAway = MiddleAway(view);
        var early = MyEarlyCard(view);
        var cards = view.Hand.Where(card => card != _flying && card != early
                && !MyRunCard(view, card)
                && (!middleAway || card != view.Middle))
            .ToList();
        if (_lifted is { } lifted && !(away ? view.Legal : view.EarlyLegal).Contains(lifted))
        {
            _lifted = null;   // gone: played (from another device), trumped, withdrawn
        }
        var startOfGame = _handBefore == 0 && cards.Count > 0;
        var empty = view.Hand.Count == 0;
        // -1 marks a hand that holds only cards that are away, so its return is not taken as the
        // start of a game.
        _handBefore = cards.Count == 0 && !empty ? -1 : cards.Count;
        if (empty && !(view.Phase == default && _source.TahBor is not null))
        {
            _opened = false;
        }

        if (TableLayout.Tiles)
        {
            // Existing order is kept and only cards that are gone are removed; new cards are added
            // at the end, in the order they were met.
            _order.RemoveAll(card => !cards.Contains(card));
            // Cards join the hand only when no deal is running and the seat is not waiting on one;
            // a card still flying toward our hand would double up.
            var waitOnSeat = (!view.Named && view.Hakem != view.Me) || _dealWaits;
            if (!_dealing && !_ceremony.Running && !waitOnSeat)
            {
                foreach (var card in _seenMine.Concat(cards).Distinct())
                {
                    if (cards.Contains(card) && !_order.Contains(card)
                        && !_launches.Any(going => going.card == card))
                    {
                        _order.Add(card);
                    }
                }
            }
            KeepTheHand(before, _order, carried);
            foreach (var card in _order)
            {
                MakeHandSlot(card, view, carried);
            }

            _handKept.Clear();
            DropTheCarried(carried);
            LayHand(true);
            return;
        }

        KeepTheHand(before, cards, carried);
        foreach (var card in cards)
        {
            MakeHandSlot(card, view, carried);
        }
        _handKept.Clear();
        DropTheCarried(carried);
        LayHand(!startOfGame);
        if (startOfGame)
        {
            for (var i = 0; i < _hand.Count; i++)
            {
                var slot = _hand[i];
                slot.Position = DealtFrom(view) - slot.Size / 2;
                slot.Rotation = 0;
                var tween = CreateTween();
                tween.TweenProperty(slot, "position", slot.Home, 0.3)
                    .SetDelay(i * 0.04).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                tween.Parallel().TweenProperty(slot, "rotation", slot.HomeAngle, 0.3).SetDelay(i * 0.04);
            }
        }
    }

    // Sizes within a pixel of each other count as the same.
    private static bool SameSize(Vector2 one, Vector2 other)
        => Mathf.Abs(one.X - other.X) < 1 && Mathf.Abs(one.Y - other.Y) < 1;

    // Keeps the slots the new hand can reuse, by card, and frees the rest.
    private void KeepTheHand(CardSlot[] before, IReadOnlyList<Card> now, CardSlot carried)
    {
        _handKept.Clear();
        var size = now.Count > 0 ? _layout.MyCard(0, now.Count).Size : Vector2.Zero;
        // The same cards in the same order count as a resize only, so slots can always be reused
        // then; otherwise they are reused only with tiles outside a deal.
        var onlyResizing = before.Length == now.Count;
        for (var i = 0; onlyResizing && i < before.Length; i++)
        {
            onlyResizing = before[i].Card == now[i];
        }
        var reusable = onlyResizing || (TableLayout.Tiles && !_dealing && !_ceremony.Running);
        foreach (var slot in before)
        {
            if (slot != carried)
            {
                if (!reusable || !GodotObject.IsInstanceValid(slot) || slot.IsQueuedForDeletion()
                    || !SameSize(slot.Size, size) || !now.Contains(slot.Card) || !_handKept.TryAdd(slot.Card, slot))
                {
                    slot.QueueFree();
                }
            }
        }
    }

    private void DropTheCarried(CardSlot carried)
    {
        if (carried == null || _hand.Contains(carried))
        {
            return;
        }
        carried.LetGo();
        carried.QueueFree();
        _dragged = null;
    }

    private void LayHand(bool snap)
    {
        for (var i = 0; i < _hand.Count; i++)
        {
            var slot = _hand[i];
            var slotted = _layout.MyCard(i, _hand.Count);
            var stands = Reach.Stands(slot);
            var lift = HandLift.Of(slot);
            var to = slotted.Position - new Vector2(0, lift);
            var angle = _layout.MyCardAngle(i, _hand.Count);
            // Checked before the fields are overwritten, so a snap only moves slots whose place
            // actually changed and leaves a settled slot alone.
            var rests = slot.Home == to && slot.HomeAngle == angle && SameSize(slot.Size, slotted.Size);
            slot.Size = slotted.Size;
            slot.Home = to;
            slot.HomeAngle = angle;
            // The dragged card is drawn above a standing card, and a standing card above the rest.
            slot.ZIndex = slot.Dragging ? 20 : (stands ? 10 : 0);
            slot.Repaint();
            if (!slot.Dragging && !slot.Landing)
            {
                if (snap)
                {
                    if (!rests)
                    {
                        slot.Settle();
                        slot.Position = slot.Home;
                        slot.Rotation = slot.HomeAngle;
                    }
                    continue;
                }

                slot.GlideTo(slot.Home, slot.HomeAngle, 0.16, true);
            }
        }

        for (var i = 0; i < _hand.Count; i++)
        {
            // Moving each slot to the end in hand order leaves tree order left to right, so later
            // cards overlap earlier ones.
            _cards.MoveChild(_hand[i], -1);      // front-most
        }
    }

    // While a card is dragged across the others, the hand slides over to the spot it is hovering.
    private void FollowTheCarry()
    {
        if (_dragged is not { Dragging: true } slot || !_hand.Contains(slot) || _hand.Count < 2)
        {
            return;
        }
        var row = _layout.MyCard(0, _hand.Count);
        // If the card's centre is more than a tenth of a card height above the hand row, it is on
        // the table.
        if (slot.Position.Y + slot.Size.Y * 0.5f < row.Position.Y - _layout.Card.Y * 0.1f)
        {
            return;   // up on the table: leave the hand where it is
        }

        var centre = slot.Position.X + slot.Size.X / 2;
        // The target index is the number of other cards whose centres are left of the dragged
        // card's centre.
        var toSlot = _hand.Count(other => other != slot
            && centre > other.Home.X + other.Size.X / 2);
        var fromSlot = _hand.IndexOf(slot);
        if (toSlot == fromSlot)
        {
            return;
        }
        _hand.RemoveAt(fromSlot);
        _hand.Insert(toSlot, slot);
        _order.Remove(slot.Card);
        // Clamped so that a hand longer than _order never inserts past its end.
        _order.Insert(Mathf.Min(toSlot, _order.Count), slot.Card);
        LayHand(false);
    }

    /// <summary>Whether the middle card lies away from the hakem's partner's hand.</summary>
    private static bool MiddleAway(SeatView view) => view.MiddleLying;

    private void SortHand()
    {
        if (_hand.Count < 2)
        {
            return;
        }
        var fanned = Session.Sorting.Sort(_order, _source.View.Trump, _source.View.Call);
        _order.Clear();
        _order.AddRange(fanned);
        // Slots follow the new order by card; a card missing from _order gets index -1 and goes
        // first.
        _hand.Sort((a, b) => _order.IndexOf(a.Card).CompareTo(_order.IndexOf(b.Card)));
        LayHand(false);
    }

    private void OnSortInput(InputEvent input)
    {
        // Right button opens the panel at once; the left button opens it when held.
        if (input is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            OpenSortPanel();
            _sort.AcceptEvent();
            return;
        }
        if (input is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mouse)
        {
            return;
        }
        if (mouse.Pressed)
        {
            _sortPressedAt = Godot.Time.GetTicksMsec();
            _sortHeld = false;
        }
    }

    private void HoldSort()
    {
        // Zero means no press is pending, and _sortHeld means the hold already opened the panel;
        // either way nothing happens until the next press.
        if (_sortPressedAt == 0 || _sortHeld)
        {
            return;
        }
        // A press dragged away off the button cancels: no ordering from a stray drag.
        if (!_sort.ButtonPressed && !_sort.IsHovered())
        {
            _sortPressedAt = 0;
            return;
        }
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _sortPressedAt = 0;
            return;
        }
        // A hold of 450 ms opens the panel; a shorter press is left to the button's own click.
        if (Godot.Time.GetTicksMsec() - _sortPressedAt < 450)
        {
            return;
        }
        _sortHeld = true;
        _sortPressedAt = 0;
        OpenSortPanel();
    }

    private void OpenSortPanel()
    {
        // Only one panel at a time; a second hold does nothing while the first is open.
        if (GodotObject.IsInstanceValid(_sortPanel))
        {
            return;
        }
        Guide.Meet("sort");
        _sortPanel = new SortPanel(Size, new Rect2(_sort.Position, _sort.Size), Session.Sorting, prefs =>
        {
            Session.Sorting = prefs;
            SortHand();
        });
        _sortPanel.ZIndex = 10;
        _top.AddChild(_sortPanel);
    }

    private void BeatTheSort(double delta)
    {
        // Only over a hand that can be sorted now: not mid-deal, nothing in the air.
        var shine = _sort.Visible && !_dealing && !_ceremony.Running
            && _launches.Count == 0 && Unsorted();
        // The beat restarts at zero each time the halo appears.
        if (shine != _sortHalo.Visible)
        {
            _sortHalo.Visible = shine;
            _sortBeat = 0;
        }
        if (!shine)
        {
            return;
        }
        _sortBeat += (float)delta;
        _sortHalo.QueueRedraw();
    }
}
