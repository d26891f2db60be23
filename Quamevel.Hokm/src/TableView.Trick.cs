using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
    /// <summary>True when the player's own order has stopped being what Sort would make it.
    /// The answer is kept against a key of the hand, the trump and the call, and against the
    /// Sort preference it was read with, so a switch of preference answers afresh.</summary>
    private bool Unsorted()
    {
        SeatView view = _source.View;
        SortPrefs sorting = Session.Sorting;
        var hash = new HashCode();
        foreach (Card card in _order)
            hash.Add(card);
        hash.Add(view.Trump);
        hash.Add(view.Call);
        int key = hash.ToHashCode();
        // The cache answers only when the key matches and the Sort preference is the very same
        // object, compared by reference, so a new preference object always reads afresh.
        if (key == _sortMark && ReferenceEquals(sorting, _sortMarked)) return _unsorted;

        _sortMark = key;
        _sortMarked = sorting;
        // A hand of zero or one card is never unsorted, and Sort is not called for it.
        _unsorted = _order.Count > 1
            && !sorting.Sort(_order, view.Trump, view.Call).SequenceEqual(_order);
        return _unsorted;
    }

    /// <summary>A soft round of gold breathing behind the player's cards, turned from clear to
    /// bright and back once every <see cref="SortBeat"/> seconds.
    /// `size` is the hand's own square.</summary>
    private void DrawSortHalo(CanvasItem on, Vector2 size)
    {
        Vector2 centre = size / 2f;
        float radius = size.X / 4f;
        // lit runs 0 to 1 and back. It is 0 at the start of a beat and 1 at half a beat.
        float lit = 0.5f - 0.5f * Mathf.Cos(Mathf.Tau * _sortBeat / SortBeat);
        Color gold = new(1.0f, 0.8f, 0.3f, 1f);

        // The radius breathes from 1.9 to 2.05 times a quarter of the width, and the alpha from
        // 0.4 to 0.8.
        Brush.Glow(on, centre, radius * (1.9f + 0.15f * lit), new Color(gold, 0.4f + 0.4f * lit));
    }

    /// <summary>Three outlined bars stepping up from the left, sized to the square.</summary>
    private static void DrawSort(CanvasItem on, Vector2 size)
    {
        float px = size.X;
        Color glyph = Tiles.Cream;
        // The stroke is never thinner than 1.5 px. A 40 px square gives 1.8 px.
        float stroke = Mathf.Max(1.5f, px * 0.045f);
        float bottom = px * 0.70f;
        for (int rung = 0; rung < 3; rung++)
        {
            float height = px * (0.20f + 0.10f * rung);
            // Bars are 0.14 wide and start 0.16 apart, at 0.27, 0.43 and 0.59, leaving a 0.02 gap.
            // Their heights are 0.2, 0.3 and 0.4 of the square, all standing on 0.70.
            Rect2 bar = new(px * (0.27f + 0.16f * rung), bottom - height, px * 0.14f, height);
            on.DrawRect(bar, glyph, false, stroke);
        }
    }

    /// <summary>Makes the other seats' face-down hands match the view's counts. Under the tile
    /// rule each seat's fan is trimmed to what it still shows and synced; otherwise every card
    /// is built afresh, and the first rebuild of a fresh round deals them in.</summary>
    private void RebuildTheirs(SeatView view)
    {
        if (TableLayout.Tiles)
        {
            foreach (Seat seat in Seats.All)
            {
                if (seat == view.Me || _leftUp) continue;
                // Cards already on their way out of the hand are not shown in it.
                int middle = seat == Seats.Partner(view.Hakem) && MiddleAway(view) ? 1 : 0;
                // Min means a sync here only ever lowers the shown count. Cards already in the
                // middle, played early, or taken in a run are held out of the fan.
                _shown[(int)seat] = Mathf.Min(
                    _shown[(int)seat],
                    view.CardsLeft[(int)seat] - middle - (EarlyAway(view, seat) ? 1 : 0)
                        - RunAway(view, seat));
                SyncFan(view, seat, arriving: false);
            }
            return;
        }

        foreach (CardSlot card in _theirs) card.QueueFree();
        _theirs.Clear();

        // The first rebuild for a fresh round is a deal: the other seats held no cards before
        // and now hold some.
        int theirTotal = 0;
        foreach (Seat seat in Seats.All)
            if (seat != view.Me) theirTotal += view.CardsLeft[(int)seat];
        // It is a deal only when the other seats held nothing on the previous rebuild. The total
        // is stored on every rebuild, so only that first rebuild deals.
        bool dealing = _theirsBefore == 0 && theirTotal > 0;
        _theirsBefore = theirTotal;

        int coming = 0;
        foreach (Seat seat in Seats.All)
        {
            if (seat == view.Me) continue;
            int place = TableLayout.PlaceFromMe(seat, view.Me, view.Direction);
            int face = view.CardsLeft[(int)seat] - (EarlyAway(view, seat) ? 1 : 0) - RunAway(view, seat);
            for (int card = 0; card < face; card++)
            {
                Rect2 placed = _layout.TheirCard(place, card, face);
                var slot = new CardSlot
                {
                    Size = placed.Size,
                    Position = placed.Position,
                    FaceDown = true,
                    MouseFilter = MouseFilterEnum.Ignore,
                    PivotOffset = placed.Size / 2f,
                };
                _cards.AddChild(slot);
                _theirs.Add(slot);
                if (dealing)
                {
                    // Each card flies in from where the deal comes from, a beat after the one
                    // before it.
                    slot.Position = DealtFrom(view) - placed.Size / 2f;
                    CreateTween().TweenProperty(slot, "position", placed.Position, 0.3)
                        .SetDelay(coming++ * 0.02)
                        .SetTrans(Tween.TransitionType.Cubic)
                        .SetEase(Tween.EaseType.Out);
                }
            }
        }
    }

    /// <summary>Makes a seat's face-down fan hold as many cards as it shows, each at its place
    /// and angle in the fan. New cards are dealt in when arriving, cards still landing have
    /// their home booked, and the rest glide or snap into place.</summary>
    private void SyncFan(SeatView view, Seat seat, bool arriving)
    {
        List<CardSlot> slide = _fans[(int)seat];
        int shown = _shown[(int)seat];

        int place = TableLayout.PlaceFromMe(seat, view.Me, view.Direction);
        // Cards the seat no longer shows go from the back.
        while (slide.Count > shown)
        {
            // Removing from the end keeps the indices, and therefore the fan places, of the
            // remaining cards unchanged.
            slide[^1].QueueFree();
            slide.RemoveAt(slide.Count - 1);
        }
        // Only slots from this index onward are new, and only those are dealt in when arriving.
        int before = slide.Count;
        while (slide.Count < shown)
        {
            Vector2 size = _layout.TheirCard(place, 0, shown).Size;
            var slot = new CardSlot { Size = size, PivotOffset = size / 2f, FaceDown = true, MouseFilter = MouseFilterEnum.Ignore };
            _cards.AddChild(slot);
            slide.Add(slot);
        }

        for (int index = 0; index < slide.Count; index++)
        {
            CardSlot card = slide[index];
            Rect2 placed = _layout.TheirCard(place, index, shown);
            float angle = _layout.TheirCardAngle(place, index, shown);
            card.Size = placed.Size;
            card.PivotOffset = placed.Size / 2f;
            if (index >= before && arriving)
                DealIn(card, placed.Position, angle);
            else if (card.Landing)
            {
                // A card still settling in: book where it is headed instead of moving it.
                card.Home = placed.Position;
                card.HomeAngle = angle;
            }
            else if (arriving)
            {
                Tween land = CreateTween();
                land.TweenProperty(card, "position", placed.Position, 0.18).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                land.Parallel().TweenProperty(card, "rotation", angle, 0.18);
            }
            else
            {
                card.Position = placed.Position;
                card.Rotation = angle;
            }
        }
    }

    /// <summary>The banner the seats' left cards are laid out in at the centre of the table,
    /// sized from the table's height.</summary>
    private Vector2 TileBanner => new(_layout.Height * 0.3f * 1.86f, _layout.Height * 0.3f);

    /// <summary>Once the cards every other seat has left are known under the tile rule, each
    /// seat's fan is replaced by those cards, which travel to the banner at the table's
    /// centre one after another and turn face up.</summary>
    private void SyncLeft(SeatView view)
    {
        // Lays out the left cards once per round. Setting _leftUp blocks further runs, and fan
        // trimming in RebuildTheirs, until ForgetTheLeft clears it. The layout also waits out any
        // deal or ceremony still running.
        if (!TableLayout.Tiles || _leftUp || _dealing || _ceremony.Running) return;
        Seat[] seats = Seats.All.Where(seat => seat != view.Me).ToArray();
        // Nothing is laid out until every other seat's left cards are known.
        if (seats.Any(seat => _source.LeftOf(seat) == null)) return;
        _leftUp = true;

        // The banner sits dead centre.
        var banner = new Rect2(_layout.TableCentre - TileBanner / 2f, TileBanner);
        foreach (Seat seat in seats)
        {
            int place = TableLayout.PlaceFromMe(seat, view.Me, view.Direction);
            // Trump first, then by suit, highest first within each.
            Card[] mine = _source.LeftOf(seat)!
                .OrderBy(card => card.Suit == view.Trump ? 0 : 1)
                .ThenBy(card => card.Suit).ThenByDescending(card => card.Rank).ToArray();

            // Each card starts where its fan card stood, or at the fan's corner.
            List<CardSlot> fan = _fans[(int)seat];
            for (int index = 0; index < mine.Length; index++)
            {
                Rect2 angled = _layout.TheirCard(place, 0, 1);
                Vector2 from = index < fan.Count
                    ? fan[index].Position + fan[index].Size / 2f : angled.GetCenter();
                float angle = index < fan.Count ? fan[index].Rotation
                    : _layout.TheirCardAngle(place, 0, 1);

                Rect2 destination = _layout.LeftCard(place, index, mine.Length, banner);
                // The slot is built at banner size and scaled down to the fan card's width, so it
                // starts looking like the fan card and grows to scale 1.
                float shrink = angled.Size.X / destination.Size.X;
                var slot = new CardSlot
                {
                    Card = mine[index],
                    Size = destination.Size,
                    PivotOffset = destination.Size / 2f,
                    Position = from - destination.Size / 2f,
                    Rotation = Mathf.Wrap(angle, -Mathf.Pi, Mathf.Pi),
                    Scale = new Vector2(shrink, shrink),
                    FaceDown = true,
                    MouseFilter = MouseFilterEnum.Ignore,
                    ZIndex = 4,
                };
                _cards.AddChild(slot);
                _left.Add(slot);

                // The cards go a beat apart, each straightening and growing as it travels.
                double delay = index * 0.05;
                Tween tween = CreateTween().SetParallel(true);
                tween.TweenProperty(slot, "position", destination.Position, 0.4).SetDelay(delay)
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                tween.TweenProperty(slot, "rotation", 0f, 0.4).SetDelay(delay)
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                tween.TweenProperty(slot, "scale", Vector2.One, 0.4).SetDelay(delay)
                    .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                slot.Flip(0.32, turnUp: true, delay: delay);
            }
            // The fan is freed only after its positions and rotations have been read for the new
            // slots.
            foreach (CardSlot leaving in fan) leaving.QueueFree();
            fan.Clear();
        }
    }

    /// <summary>The round is over and the leftovers are being swept: the laid-out cards go too.</summary>
    private void ForgetTheLeft()
    {
        foreach (CardSlot slot in _left)
            if (GodotObject.IsInstanceValid(slot)) slot.QueueFree();
        _left.Clear();
        _leftUp = false;
    }

    /// <summary>Lays out the cards on the table the way the server said, keeping the same
    /// CardSlots across views, only adding or removing the ones that came or went.</summary>
    private void RebuildOnTable(SeatView view)
    {
        IReadOnlyList<CardPlay> now = _source.OnTable;

        // A full trick the table has moved on from is swept into the winner's pile.
        bool clean = _tableBefore.Count == 4 &&
            (now.Count == 0 || !now.SequenceEqual(_tableBefore));
        // The pile gathers whenever the earlier table is no longer a prefix of what lies now,
        // including when the table empties.
        if (_tableBefore.Count > 0 && (now.Count < _tableBefore.Count ||
            !now.Take(_tableBefore.Count).SequenceEqual(_tableBefore)))
            _flourishes?.Gather();

        var existing = new Dictionary<CardPlay, CardSlot>();
        // Veiled faces are forgotten only when a full trick is swept.
        if (clean) _veiled.Clear();

        if (clean)
            Sweep(view);
        else
        {
            foreach ((CardPlay play, CardSlot slot) in _onTable)
            {
                // A slot that Godot has already freed is dropped rather than reused.
                if (now.Contains(play) && GodotObject.IsInstanceValid(slot)) existing[play] = slot;
                else slot.QueueFree();
            }
        }
        _onTable.Clear();
        // The keys are copied before removing, since a dictionary cannot be changed while its keys
        // are being enumerated.
        foreach (CardPlay gone in _landsAt.Keys.Where(play => !now.Contains(play)).ToArray())
            _landsAt.Remove(gone);
        _straight.RemoveWhere(play => !now.Contains(play));

        // How long each card still has before it lands, for the light on the leader.
        var landing = new Dictionary<CardPlay, double>();

        foreach (CardPlay play in now)
        {
            // Your own card in flight is left to the flight.
            if (play.Seat == view.Me && _flying is { } flying && play.Card == flying)
                continue;

            int place = TableLayout.PlaceFromMe(play.Seat, view.Me, view.Direction);
            Rect2 placed = _layout.TrickCard(place);
            (Vector2 lie, float angle) = Lie(play, place, placed);

            if (existing.TryGetValue(play, out CardSlot? slot))
            {
                // A card already down moves to the top, so the trick's order is the one the
                // cards arrived in.
                _cards.MoveChild(slot, -1);

                _onTable.Add((play, slot));
                slot.Leading = false;
                // A card still in flight keeps its landing time.
                if (StillFlying(play) is { } stillFlying)
                    landing[play] = stillFlying;
                else
                {
                    // Only once the card has landed: a card in flight owns its slot, and
                    // restating it here would cancel the travel.
                    slot.Size = placed.Size;
                    slot.PivotOffset = placed.Size / 2f;
                    slot.Position = lie;
                    slot.Rotation = angle;
                    slot.FaceVeiled = _veiled.Contains(play);
                }
            }
            else
            {
                // A new play walks in from its seat's edge of the table rather than
                // appearing in place, unless it was already on the table before.
                var card = new CardSlot
                {
                    Card = play.Card, Size = placed.Size, Position = lie, Rotation = angle,
                    MouseFilter = MouseFilterEnum.Ignore, ZIndex = 3,
                    FaceVeiled = _veiled.Contains(play),
                };
                _cards.AddChild(card);
                AddSquareTap(card);

                _onTable.Add((play, card));
                if (!_tableBefore.Contains(play))
                {
                    // A new card starts at its seat's edge; the cases below may move that start to
                    // where the card already was.
                    card.Position = _layout.SeatEdge(place);

                    // The seat's figure plays its throw.
                    if (place is >= 1 and <= 3 && _seats[place] is { } thrower)
                        thrower.Play("playing");
                    bool middled = _middleIntoTrick is { } middle && play.Card == middle;
                    if (middled)
                    {
                        _middleIntoTrick = null;
                        card.Position = placed.Position;
                        card.PivotOffset = placed.Size / 2f;
                        card.Rotation = MiddleTilt;
                    }
                    bool spread = _earlyIntoTrick[(int)play.Seat];
                    if (spread)
                    {
                        _earlyIntoTrick[(int)play.Seat] = false;
                        EarlyCard.TurnUp(card, placed);
                    }
                    bool taken = _runIntoTrick.Remove(play.Card, out (Vector2 Position, float Rotation) run);
                    if (taken)
                    {
                        card.Position = run.Position;
                        card.PivotOffset = placed.Size / 2f;
                        card.Rotation = run.Rotation;
                    }

                    // The ceremonial throw is used only under the tile rule, and only for cards
                    // not already starting from the middle, an early spread, or a run.
                    bool ceremonious = TableLayout.Tiles && !(middled || spread || taken);
                    const double Spring = 0.34;
                    double walk = ceremonious ? ThrowIn(card, play, place, lie, angle)
                        : TableLayout.Tiles ? Spring : 0.2;
                    landing[play] = walk;
                    if (!ceremonious)
                    {
                        Tween enter = CreateTween();
                        enter.TweenProperty(card, "position", lie, walk)
                            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                        if (middled || spread || taken)
                        {
                            enter.Parallel().TweenProperty(card, "rotation", angle, walk);
                        }
                        // When the card is due to land, so cardplay waits for the square to
                        // finish landing.
                        _landsAt[play] = Time.GetTicksMsec()
                            + (ulong)(walk * 1000);
                    }

                    // The trick as it stands with this card down.
                    var played = now.TakeWhile(one => one != play).Append(play).ToArray();
                    CardPlay[] trick = played;
                    // With no trump, the suit that was led stands in for it when judging the best
                    // card.
                    CardPlay best = TrickRules.Best(trick, view.Trump ?? trick[0].Card.Suit, view.Call);
                    // A cut is a trump played onto a non-trump lead that currently stands as the
                    // best card.
                    bool cut = view.Trump is { } cutting && play.Card.Suit == cutting
                        && trick[0].Card.Suit != cutting && best == play;
                    // The sound lands partway through the walk: at 55% of a ceremonial throw, 80%
                    // otherwise.
                    Sound.Later(cut ? "cut" : "play", walk * (ceremonious ? 0.55f : 0.8), -3f);
                    if (cut) Jolt(walk * (ceremonious ? 0.55f : 0.8), play);
                    // The pile's flourish, by what the count standing now says was won.
                    (int home, int away) = Reckon(view, best, LyingCounted(view));
                    Flourishing().Landed(played, play,
                        view.Trump, home, away, walk);
                }
            }
        }

        LightTheLeader(view, now, landing);

        // After the slots have taken their places this sync, so what is repainted is what
        // the player sees.
        foreach ((_, CardSlot slot) in _onTable)
            slot.Repaint();

        // Once the server names the winner of a full trick, the winning card scales up. The
        // first sync to name it waits until every card has landed, then the winner's plate
        // speaks and the trick's flourish plays.
        if (now.Count == 4 && view.Named)
        {
            CardPlay best = TrickRules.Best(now, view.Trump, view.Call);
            // Steady means this exact four-card trick was already announced on an earlier sync, so
            // a repeat sync does not announce it a second time.
            bool steady = _announced.Count == 4 && _announced.SequenceEqual(now);
            foreach ((CardPlay play, CardSlot slot) in _onTable)
            {
                if (play != best) continue;

                slot.PivotOffset = slot.Size / 2f;
                slot.ZIndex = 10;
                if (steady)
                {
                    // A finish already named on an earlier sync: the winner is shown at once,
                    // once it has landed.
                    if (StillFlying(play) == null)
                    {
                        slot.Won = true;
                        slot.Scale = new Vector2(1.12f, 1.12f);
                    }
                }
                else
                {
                    _announced = now.ToArray();
                    IReadOnlyList<CardPlay> lying = _announced;
                    Tween announce = CreateTween();
                    // Waits for the last card to land plus 0.04 s, but never less than 0.36 s. For
                    // example, a latest landing of 0.5 s gives 0.54 s; with no cards in flight the
                    // wait is 0.36 s.
                    announce.TweenInterval(Math.Max(0.36, landing.Values.DefaultIfEmpty(0).Max() + 0.04));
                    announce.TweenCallback(Callable.From(() =>
                    {
                        if (GodotObject.IsInstanceValid(slot))
                        {
                            slot.Won = true;
                            slot.Repaint();
                        }
                        // The announcement stands only if the table still holds this same trick
                        // when the delay runs out. If the trick was swept or changed in the
                        // meantime, the card is still marked won, but no plate speaks and no
                        // flourish plays.
                        if (!_tableBefore.SequenceEqual(lying)) return;

                        _plates[(int)best.Seat].Say(WonSaying(view, best.Seat), 1.55);
                        FlourishTheTrick(view, lying, best);
                    }));
                    announce.TweenProperty(slot, "scale", new Vector2(1.12f, 1.12f), 0.18)
                        .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
                }
            }
        }

        // This is recorded only after the comparisons above and the announcement check, which all
        // read the previous table.
        _tableBefore = now.ToArray();

        // The lead marker sits beside the first card of the trick, on a side set by its
        // place; with no card down it is hidden.
        _lead.Visible = now.Count > 0;
        if (now.Count > 0)
        {
            int place = TableLayout.PlaceFromMe(now[0].Seat, view.Me, view.Direction);
            Rect2 placed = _layout.TrickCard(place);
            const float Gap = 8f;
            // Places 1 to 3 get their own side; place 0 and any other value put the marker below
            // the card.
            _lead.Position = place switch
            {
                1 => new Vector2(placed.End.X + Gap, placed.Position.Y + placed.Size.Y / 2f - 5f),
                2 => new Vector2(placed.Position.X + placed.Size.X / 2f - 5f, placed.Position.Y - 18f),
                3 => new Vector2(placed.Position.X - 18f, placed.Position.Y + placed.Size.Y / 2f - 5f),
                _ => new Vector2(placed.Position.X + placed.Size.X / 2f - 5f, placed.End.Y + Gap),
            };
        }
    }

    /// <summary>The whole trick flies to the winner's pile as one: every card shrinks to the
    /// pile's size, turns the way the pile lies, and is freed on arrival.</summary>
    private void Sweep(SeatView view)
    {
        Seat? winner = _source.LastTrickWinner;
        // With no winner recorded, the trick goes to whichever team holds at least as many tricks,
        // and a tie goes to the player's side.
        bool wonByUs = winner is { } seat ? Seats.TeamOf(seat) == Seats.TeamOf(view.Me)
                                          : view.TricksUs >= view.TricksThem;
        int count = wonByUs ? view.TricksUs : view.TricksThem;
        // The count already holds this trick, so it lands on the cell after the ones before it.
        int existing = Mathf.Max(0, count - 1);
        Rect2 cell = _layout.TrickPile(PileCorner(view, wonByUs), existing, Mathf.Max(1, count));
        bool corner = TableLayout.PileTurned(existing);
        // This ratio shrinks a table card to pile size. Scale is used instead of Size so the tween
        // can animate it.
        float scale = _layout.PileSize.X / _layout.TableCard.X;

        foreach ((CardPlay play, CardSlot slot) in _onTable)
        {
            slot.PivotOffset = slot.Size / 2f;
            Tween gather = CreateTween();
            gather.TweenProperty(slot, "position", cell.GetCenter() - slot.Size / 2f, 0.32)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            gather.Parallel().TweenProperty(slot, "scale", new Vector2(scale, scale), 0.32)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            // Cells that PileTurned marks lie a quarter turn round.
            gather.Parallel().TweenProperty(slot, "rotation", corner ? Mathf.Pi / 2f : 0f, 0.32);
            // The callback runs after the parallel tweens, so each slot is freed only on arrival.
            gather.TweenCallback(Callable.From(slot.QueueFree));

            // Under the tile rule the cards hop and turn face down on the way.
            if (TableLayout.Tiles)
            {
                slot.Hop(0.32, 0, 0.5f, 1f);
                slot.Flip(0.26, turnUp: false);
            }
        }
    }

    /// <summary>
    /// Lights the card taking the trick so far and puts out the rest; a leader still in the air
    /// is lit when it lands.
    /// </summary>
    private void LightTheLeader(SeatView view, IReadOnlyList<CardPlay> now, Dictionary<CardPlay, double> landing)
    {
        if (now.Count == 0) return;
        CardPlay best = TrickRules.Best(now, view.Trump ?? now[0].Card.Suit, view.Call);
        foreach ((CardPlay play, CardSlot slot) in _onTable)
        {
            if (play != best) { slot.Leading = false; continue; }
            if (landing.TryGetValue(play, out var wait) && wait > 0)
                GetTree().CreateTimer(wait).Timeout += () => { if (GodotObject.IsInstanceValid(slot)) slot.Leading = true; };
            else
                slot.Leading = true;
        }
    }
}
