/*
 * Lays out the two face-down trick piles, passes this side's moved piles to the table source, and
 * runs the opening of each deal. RebuildPiles rebuilds the piles from the seat view whenever their
 * layout key or the kept places change. Dragged piles go through Remember and SayCarried into
 * `_kept` and `_source`, and PilesHome sends them back. StartCeremony sweeps every card to the
 * pack, swaps chairs when the turn-up picks a new seating, and plays the ceremony. RevealTheHakem
 * runs as the ceremony's callback and shows the hakem once the turn-up has found him.
 */
using System;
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
    /// <summary>Both trick piles laid again; nothing is done when nothing about them has changed.</summary>
    private void RebuildPiles(SeatView view)
    {
        // A pile the player is holding at this moment must survive the rebuild, so it is found
        // first and either reused or freed at the end.
        var held = _piles.FirstOrDefault(pile => pile.Held);
        var heldStays = false;

        // Clearing `_kept`, `_lain` and `_sand` here means the last deal's moved places, cached
        // centres and hourglasses never land on the new deal's piles.
        if (view.TricksUs == 0 && view.TricksThem == 0) // a fresh deal: nothing from the last one lies on it
        {
            _kept.Clear();
            _lain.Clear();
            _sand.Clear();
        }

        // `first` only feeds the layout key below, so revealing the hakem or switching to tiles
        // forces a fresh layout.
        Seat? first =
            TableLayout.Tiles && !_hidingHakem ? Tiles.FirstHakem(_source.Flips) : (Seat?)null;

        var corner = PileCorner(view, ours: true);
        var corner2 = PileCorner(view, ours: false);
        var (tricksUs, tricksThem) = TricksTaken(view);

        // Any change to these values (table size, corners, keeper places, counts, hakem or team)
        // counts as a new layout; the eighth element is nested because a flat tuple holds seven
        // items.
        var pilesLaid = (_layout.Width, _layout.Height, corner, corner2,
            KeeperPlace(view, true), KeeperPlace(view, false), tricksUs, (tricksThem, first, Seats.TeamOf(view.Me)));

        // Fast path, used only when nothing is held, the key and kept places match the last
        // rebuild, and every pile node is still alive. The piles are then just raised above the
        // other cards.
        if ((object?)held == null && _pilesLaid is { } laidOnIt && laidOnIt == pilesLaid
            && _kept.Count == _keptLaid.Count && _piles.Count == tricksUs + tricksThem
            && _piles.All(GodotObject.IsInstanceValid)
            && _kept.All(kept => _keptLaid.TryGetValue(kept.Key, out var was) && was == kept.Value))
        {
            foreach (var pile in _piles)
            {
                _cards.MoveChild(pile, -1);
            }
            return;
        }

        // Cached centres in `_lain` depend on table size and keeper place, so they are dropped
        // only when one of these changes. A change in trick count alone keeps them.
        if (_pilesLaid is not { } before || before.Width != pilesLaid.Width || before.Height != pilesLaid.Height
            || before.KeeperPlaceUs != pilesLaid.Item5 || before.KeeperPlaceThem != pilesLaid.Item6)
        {
            _lain.Clear();
        }

        // The key and a copy of `_kept` are stored now, so the next call can compare against what
        // is about to be laid.
        _pilesLaid = pilesLaid;
        _keptLaid.Clear();
        foreach (var (key, was) in _kept)
        {
            _keptLaid[key] = was;
        }

        // The held pile is spared here and either reused by Pile or freed after both sides are
        // laid.
        foreach (var pile in _piles)
        {
            if ((object?)pile != (object?)held)
            {
                pile.QueueFree();
            }
        }
        _piles.Clear();
        _pileOf.Clear();

        // `grew` is true when this side now has more tricks than at the last rebuild. Going from 2
        // to 3 makes the third card hop.
        Pile(KeeperPlace(view, true), corner, Seats.TeamOf(view.Me), tricksUs, tricksUs > _pilesUsBefore);
        Pile(KeeperPlace(view, false), corner2, Seats.Other(Seats.TeamOf(view.Me)), tricksThem,
            tricksThem > _pilesThemBefore);
        _pilesUsBefore = tricksUs;
        _pilesThemBefore = tricksThem;

        // `heldStays` is set inside Pile when the held card's tag matches one of our indices.
        // Otherwise the held card has no place any more and is freed.
        if (held != null && !heldStays)
        {
            held.QueueFree();
        }

        // One side's tricks, a face-down card each at the keeper's corner. A trick the table keeps
        // elsewhere lies where it was set down, turned as it was left; our own side's may be
        // carried and turned. The pile in hand stays in hand, and a newly won trick hops down.
        void Pile(int keeper, int corner, Team side, int tricks, bool grew)
        {
            // Only our side's cards take the mouse and get drag handlers. The other side's stay
            // where the table says.
            var ours = side == Seats.TeamOf(view.Me);
            for (var index = 0; index < tricks; index++)
            {
                var key = (side, index);
                var area = _layout.TrickPile(corner, index, tricks);
                CardSlot slot;
                // The held card is matched by its Tag, the trick's index within our pile, so
                // dragging continues without a new node.
                if (ours && held is { } inHand && inHand.Tag == index)
                {
                    slot = inHand;
                    heldStays = true;
                }
                else
                {
                    slot = new CardSlot
                    {
                        FaceDown = true, Size = area.Size, PivotOffset = area.Size / 2, Tag = index,
                        MouseFilter = ours ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore,
                    };
                    _cards.AddChild(slot);
                    // With nothing kept, a card uses the layout's default turn for its index and
                    // lies in its own area.
                    var turns = TableLayout.PileTurned(index) ? 1 : 0;
                    var at = area.Position;
                    if (_kept.TryGetValue(key, out var kept))
                    {
                        turns = kept.Item2;
                        if (kept.Item1 is { } share)
                        {
                            // An odd number of quarter turns swaps width and height, so the free
                            // spot is found for the footprint the card really covers.
                            var covers = turns % 2 == 1 ? new Vector2(area.Size.Y, area.Size.X) : area.Size;
                            // The free spot is worked out once per key and cached in `_lain`, so
                            // later rebuilds do not move a card that already found its place.
                            if (!_lain.TryGetValue(key, out var centre))
                                centre = _lain[key] = CardSlot.Clear(OnTable(share, keeper), covers, TableWhole, Barred(),
                                    area.GetCenter());
                            at = centre - area.Size / 2;
                        }
                    }
                    slot.Position = at;
                    slot.Quarters = turns;
                    slot.Rotation = CardSlot.Clockwise(0, turns);
                    if (ours)
                    {
                        slot.Keep = TableWhole;
                        slot.Barred = Barred;
                        slot.Kept = one => Remember(one, side);
                        slot.KeptTurned = one => Remember(one, side);
                        slot.Carried = SayCarried;
                    }
                    // Each pile card keeps its own hourglass for the whole deal. When ForAPile
                    // returns null, `sand` stays at its default.
                    if (!_sand.TryGetValue(key, out var sand) && Hourglass.ForAPile() is { } glass)
                        sand = _sand[key] = glass;
                    slot.Sand = sand;
                    if (grew && index == tricks - 1) slot.Hop();
                }
                _piles.Add(slot);
                _pileOf[key] = (slot, area, keeper);
            }
        }
    }

    /// <summary>The table's whole stage, its width and height.</summary>
    private Rect2 TableWhole => new(Vector2.Zero, new Vector2(_layout.Width, _layout.Height));

    /// <summary>Where a card lies as a share of the table's whole size, the same in thousandths each way,
    /// and its quarter turns.</summary>
    private (Vector2 Share, int X, int Y, int Quarters) PlaceOf(CardSlot slot)
    {
        // The card's centre as a fraction of the table. On an 800×600 table, a centre at (400,
        // 300) gives (0.5, 0.5), which becomes (500, 500) in thousandths.
        var share = (slot.Position + slot.Size / 2) / TableWhole.Size;
        // The clamp keeps a real place from reading 0,0, which is the pair PilesHome sends when a
        // pile goes back to its own place.
        return (share,
            Mathf.Clamp(Mathf.RoundToInt(share.X * 1000), 1, 1000),
            Mathf.Clamp(Mathf.RoundToInt(share.Y * 1000), 1, 1000),
            slot.Quarters);
    }

    /// <summary>Where a share of the table lands when the keeper's place turns the table round, a quarter
    /// turn at a time.</summary>
    private Vector2 OnTable(Vector2 share, int keeper)
    {
        // The share is rotated about the table's centre. Each quarter turn maps (x, y) to (y, −x),
        // and PosMod makes negative keepers wrap. With keeper 1, (0.75, 0.5) → (0.25, 0) → (0,
        // −0.25) → (0.5, 0.25) of the table size.
        var at = share - Vector2.One * 0.5f;
        for (var turn = 0; turn < Mathf.PosMod(keeper, 4); turn++)
        {
            at = new Vector2(at.Y, -at.X);
        }
        return (at + Vector2.One * 0.5f) * TableWhole.Size;
    }

    /// <summary>
    /// Builds the list of table areas a kept pile must avoid, in the card layer's own coordinates.
    /// </summary>
    private IReadOnlyList<Rect2> Barred()
    {
        // The list is rebuilt at most once per engine frame. Repeated calls while placing many
        // piles in one frame reuse `_barred`.
        var now = Engine.GetProcessFrames();
        if (now == _barredAt)
        {
            return _barred;
        }
        _barredAt = now;
        _barred.Clear();

        var into = _cards.GetGlobalTransform().AffineInverse();
        // A quarter of the table's area is handed to Barring with the transform into `_cards`
        // space.
        var standOut = TableWhole.Size.X * TableWhole.Size.Y * 0.25f;

        var reach = new Barring(into, standOut);
        // This control's children, both hands and every fan slot are passed to Barring, which
        // fills `_barred`.
        BarChildren(this, ref reach);
        foreach (var slot in _hand)
        {
            BarControl(slot, ref reach);
        }
        foreach (var slot in _theirs)
        {
            BarControl(slot, ref reach);
        }
        foreach (var fan in _fans)
        {
            foreach (var slot in fan)
            {
                BarControl(slot, ref reach);
            }
        }
        return _barred;
    }

    /// <summary>
    /// Stores where one of our pile cards was left and tells the table source, so RebuildPiles lays
    /// it there again.
    /// </summary>
    private void Remember(CardSlot slot, Team side)
    {
        var (share, x, y, quarters) = PlaceOf(slot);
        _kept[(side, slot.Tag)] = (share, quarters);
        _source.Arrange(slot.Tag, x, y, quarters);
    }

    /// <summary>Tells the table where a carried card is, no more often than every <see cref="ShoveEvery"/>
    /// milliseconds and only when it has moved.</summary>
    private void SayCarried(CardSlot slot)
    {
        var now = Time.GetTicksMsec();
        // Throttle first: within `ShoveEvery` milliseconds of the last shove, nothing is even
        // measured.
        if (now - _shovedAt < ShoveEvery)
        {
            return;
        }
        var (share, x, y, quarters) = PlaceOf(slot);
        // Only the tag and thousandths are compared, so a turn alone without a move is not sent.
        // `_shovedAt` is only reset when something is sent.
        if (_shovedTo == (slot.Tag, x, y))
        {
            return; // nothing moved this far
        }
        _shovedAt = now;
        _shovedTo = (slot.Tag, x, y);
        _source.Shove(slot.Tag, x, y, quarters);
    }

    /// <summary>Every pile the table is keeping is given back to its place — only this side's; the other
    /// side's are theirs to give.</summary>
    private void PilesHome()
    {
        var side = Seats.TeamOf(_source.View.Me);
        // ToList copies the keys before the loop, because entries are removed from `_kept` inside
        // it.
        foreach (var kept in _kept.Keys.Where(key => key.Side == side).ToList())
        {
            // Only cards that still exist and are being held away from home are sent back. Other
            // keys stay in `_kept`.
            if (_pileOf.TryGetValue(kept, out var maker) && GodotObject.IsInstanceValid(maker.Pile)
                && maker.Pile.Keep.HasValue)
            {
                var turns = TableLayout.PileTurned(kept.Tag) ? 1 : 0;
                _kept.Remove(kept);
                // 0,0 is the place PlaceOf can never produce, sent with the default turn for that
                // index.
                _source.Arrange(kept.Tag, 0, 0, turns);
                maker.Pile.ZIndex = 0;
                // The glide goes to the card's own area and turns it to the default from its
                // current rotation.
                maker.Pile.GlideTo(maker.Area.Position, CardSlot.Clockwise(maker.Pile.Rotation, turns), 0.22, true);
            }
        }
    }

    /// <summary>The tidy-up button is shown whenever the table is keeping one of this side's piles back.</summary>
    private void ShowPilesHome()
    {
        var side = Seats.TeamOf(_source.View.Me);
        // Both checks are needed: the button shows only when this side has a kept entry and some
        // laid pile is actually held away.
        _pilesHome.Visible = _kept.Keys.Any(key => key.Side == side)
            && _piles.Any(pile => pile.Keep.HasValue);
    }

    /// <summary>
    /// Draws the button's icon scaled to the button's width: two outlined rectangles, and an arc
    /// from −140° to 150° about the centre with a filled arrowhead at its start.
    /// </summary>
    private static void DrawPilesHome(CanvasItem on, Vector2 size)
    {
        var edge = size.X;
        var ink = Tiles.Cream;
        var width = Mathf.Max(1.5f, edge * 0.05f);
        on.DrawRect(new Rect2(edge * 0.36f, edge * 0.4f, edge * 0.13f, edge * 0.2f), ink, false, width);
        on.DrawRect(new Rect2(edge * 0.5f, edge * 0.47f, edge * 0.17f, edge * 0.13f), ink, false, width);
        var centre = new Vector2(edge * 0.5f, edge * 0.5f);
        var radius = edge * 0.29f;
        var start = Mathf.DegToRad(-140);
        on.DrawArc(centre, radius, start, Mathf.DegToRad(150), 28, ink, width, true);
        var tip = centre + Vector2.FromAngle(start) * radius;
        var along = Vector2.FromAngle(start - Mathf.Pi / 2);
        var across = Vector2.FromAngle(start);
        // The arrowhead's point is 0.1 of the width ahead along the arc's tangent, and its base is
        // 0.15 wide and set slightly behind the tip.
        on.DrawColoredPolygon(new[] { tip + along * edge * 0.1f, tip + across * edge * 0.075f - along * edge * 0.02f,
            tip - across * edge * 0.075f - along * edge * 0.02f }, ink);
    }

    /// <summary>
    /// The view may already count a trick whose four cards are still lying on the table. That trick
    /// is taken off the winning side's pile so it is not shown twice.
    /// </summary>
    private (int Us, int Them) TricksTaken(SeatView view)
    {
        var us = view.TricksUs;
        var them = view.TricksThem;
        var table = _source.OnTable;
        if (LyingCounted(view) && view.Named)
        {
            // The winner is worked out from the lying cards with trump and the led call. Max(0)
            // keeps a count of zero from going negative.
            if (Seats.TeamOf(TrickRules.Best(table, view.Trump, view.Call).Seat) == Seats.TeamOf(view.Me))
            {
                us = Mathf.Max(0, us - 1);
            }
            else
            {
                them = Mathf.Max(0, them - 1);
            }
        }
        return (us, them);
    }

    /// <summary>
    /// Four plays are still shown from the source while the view's current trick has fewer than
    /// four, meaning the view has moved on to the next trick.
    /// </summary>
    private bool LyingCounted(SeatView view) => _source.OnTable.Count == 4 && view.Trick.Count < 4;

    private static int KeeperPlace(SeatView view, bool ours)
    {
        var us = Seats.TeamOf(view.Me);
        // A side's pile corner is the table place of its keeper, counted from this seat in the
        // deal's direction.
        return TableLayout.PlaceFromMe(KeeperOf(view, ours ? us : Seats.Other(us)), view.Me, view.Direction);
    }

    /// <summary>Who keeps a side's tricks: the hakem for his own side, the seat after him for the other.</summary>
    private static Seat KeeperOf(SeatView view, Team side)
        => Seats.TeamOf(view.Hakem) == side ? view.Hakem : Seats.Next(view.Hakem, view.Direction);

    /// <summary>What the winner's seat says of a trick — the keeper gathers it, the other asks for it.</summary>
    private static string WonSaying(SeatView view, Seat winner) =>
        KeeperOf(view, Seats.TeamOf(winner)) == winner ? GathersIt : GatherIt;

    /// <summary>The corner the table keeps a side's tricks in now — the keeper's place, any deal.</summary>
    private static int PileCorner(SeatView view, bool ours) => KeeperPlace(view, ours);

    /// <summary>The table's one line of words, sized to fit its text.</summary>
    private void SetStatus(string line)
    {
        _status.Text = line;
        // The label is measured and placed while hidden; nothing here shows it again.
        _status.Visible = false;
        _status.AddThemeFontSizeOverride("font_size", StatusSize);
        // The width is the text's width at StatusSize plus padding: 16% of the table height for
        // tiles, or 40 otherwise. The label is then centred across the table.
        var width = Look.Serif.GetStringSize(
            line, HorizontalAlignment.Left, -1, StatusSize,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound)
            .X + (TableLayout.Tiles ? _layout.Height * 0.16f : 40);
        _status.Size = new Vector2(width, _layout.Status.Size.Y);
        _status.Position = new Vector2((_layout.Width - width) / 2, _layout.Status.Position.Y);
    }

    /// <summary>Where the pack holder's place is seen from here.</summary>
    private Vector2 DealtFrom(SeatView view)
        => _layout.PackAt(TableLayout.PlaceFromMe(_source.PackHolder, view.Me, view.Direction));

    /// <summary>Sets the ceremony's words and acts in motion and returns whether it was able to.</summary>
    private bool StartCeremony(SeatView view)
    {
        // The sum of both scores tells deals apart. It is 0 only before any hand has been scored.
        var total = _source.ScoreUs + _source.ScoreThem;
        // When returning to a table that is already dealt, no ceremony runs. The state is set as
        // if the deal had been shown, and the hand is relaid when the wired table gave it back or
        // `_relaid` is set.
        if (_returning)
        {
            if (view.Hand.Count == 0)
            {
                return false;
            }
            _returning = false;
            _laying = (_source as WiredTable)?.HandGivenBack == true || _relaid;
            if (_laying)
            {
                _handBefore = -1;
            }
            _flipsShown = _source.Flips.Count;
            _dealtAt = total;
            _opened = true;
            return false;
        }
        // The card offered while trump is being named (TahBor) only counts during the naming
        // phase.
        var tahBor = view.Phase != DealPhase.NamingTrump ? null : _source.TahBor;
        // A new score total during naming trump with something dealt marks a new deal, so
        // `_opened` and `_handBefore` are reset to let the deal run.
        if (total != _dealtAt && view.Phase == DealPhase.NamingTrump)
        {
            if (view.Hand.Count > 0 || tahBor != null)
            {
                _opened = false;
                _handBefore = 0;
            }
        }
        // A turn-up is shown only before the first deal is scored, before trump is named, and when
        // there are flips not yet shown.
        var flipping = _source.Flips.Count > 0 && _flipsShown != _source.Flips.Count
            && total == 0 && !view.Named;

        var dealt = (view.Hand.Count > 0 || tahBor != null) && _handBefore <= 0 && !_opened;
        if (!flipping && !dealt)
        {
            return false;
        }
        _dealtAt = total;
        // Chairs are swapped only during a turn-up, and flips and the pack are placed as seen from
        // the seat this player sat in before the swap.
        var chairs = flipping ? _source.Swapped : null;
        var me = Moved(view.Me, chairs);
        var flips = new List<(int Place, Card Card)>();
        if (flipping)
        {
            _flipsShown = _source.Flips.Count;
            foreach (var flip in _source.Flips)
            {
                flips.Add((TableLayout.PlaceFromMe(flip.Seat, me, view.Direction), flip.Card));
            }
        }
        var packAt = TableLayout.PlaceFromMe(_source.PackHolder, me, view.Direction);
        var pack = _layout.PackAt(packAt);
        // The sweep runs before any state is reset, because it frees every card still on the
        // table.
        SweepToPack(pack);
        _handBefore = 0;
        ForgetTheDeal();
        _theirsBefore = 0;
        _opened = true;
        // The hakem stays hidden until the ceremony calls RevealTheHakem through Words.
        _hidingHakem = flipping;
        UpdatePlates(view, false);
        var words = new Ceremony.Words("the cards are being shuffled", "turning up for the hakem", DrawnLine(view),
            "dealing", chairs == null ? 0d : 0.6, SetStatus, RevealTheHakem);
        var timing = _ceremony.Play(_layout, packAt, flips, words,
            tahBor is { } bor ? TableLayout.PlaceFromMe(bor.Item1, view.Me, view.Direction) : (int?)null);
        ForgetTheCut();
        if (chairs is { } then)
        {
            // The chairs start walking when the ceremony's timing says so, after the turn-up.
            MoveChairs(view, then, timing.Chairs);
        }
        // Tells the source a ceremony is under way; this file only sets the flag.
        _source.Ceremonial = true;
        return true;
    }

    /// <summary>The hakem is shown on the plates and the challenge once the turn-up has found him.</summary>
    private void RevealTheHakem()
    {
        _hidingHakem = false;
        var view = _source.View;
        foreach (var seat in Seats.All)
        {
            var plate = _plates[(int)seat];
            plate.IsHakem = view.Hakem == seat;
            plate.QueueRedraw();
        }
        _hokm.Hakem = HakemName(view);
        _hokm.QueueRedraw();
    }

    private string HakemName(SeatView view)
        => view.Hakem == view.Me ? "you" : _source.NameOf(view.Hakem) ?? string.Empty;

    /// <summary>The line naming the hakem and the partner across from him.</summary>
    private string DrawnLine(SeatView view)
    {
        // Falls back to neutral words when the source has no name for a seat.
        var with = Seats.Partner(view.Hakem) == view.Me
            ? "you"
            : _source.NameOf(Seats.Partner(view.Hakem)) ?? "the chair across";
        return view.Hakem == view.Me
            ? Words.T("you are the hakem, with {0}", with)
            : Words.T("{0} is the hakem, with {1}", _source.NameOf(view.Hakem) ?? "that chair", with);
    }

    /// <summary>Swapped chairs walk round the table to their places in the new hand; the chairs that are
    /// already where they belong do not move.</summary>
    private void MoveChairs(SeatView view, (Seat First, Seat ChairsTurn) chairs, double when)
    {
        // Plates start where the swap put them, counted from the pre-swap seat, and end where they
        // belong from this seat now.
        var first = Moved(view.Me, chairs);
        foreach (var seat in Seats.All)
        {
            var plate = _plates[(int)seat];
            if (!plate.Visible)
            {
                continue;
            }
            var from = _layout.SeatPlate(TableLayout.PlaceFromMe(Moved(seat, chairs), first, view.Direction), plate.Size).Position;
            var to = _layout.SeatPlate(TableLayout.PlaceFromMe(seat, view.Me, view.Direction), plate.Size).Position;
            if (from.IsEqualApprox(to))
            {
                continue;
            }
            // Each plate steps outward 90 pixels from the table centre at the midpoint, then comes
            // in to its new place. Plates that pass through the centre, like opposite seats, step
            // sideways instead, along the perpendicular of their path.
            var middle = (from + to) / 2 + plate.Size / 2;
            var step = middle - _layout.TableCentre;
            if (step.LengthSquared() < 1)
            {
                step = (to - from).Orthogonal();
            }
            var chair = middle + step.Normalized() * 90 - plate.Size / 2;
            plate.Position = from;
            var moving = CreateTween();
            // Two 0.3-second tweens run in sequence, outward after `when` and then inward. With
            // tiles the plate also grows from its old size to its new one over the same 0.6
            // seconds.
            moving.TweenProperty(plate, "position", chair, 0.3).SetDelay(when)
                .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
            moving.TweenProperty(plate, "position", to, 0.3).SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.In);
            if (TableLayout.Tiles)
            {
                var small = _layout.Plate(TableLayout.PlaceFromMe(Moved(seat, chairs), first, view.Direction)).Size;
                var big = _layout.Plate(TableLayout.PlaceFromMe(seat, view.Me, view.Direction)).Size;
                plate.Size = small;
                CreateTween().TweenProperty(plate, "size", big, 0.6).SetDelay(when)
                    .SetTrans(Tween.TransitionType.Sine);
            }
        }
    }

    /// <summary>Puts the plates where the swapped chairs had them before the walk.</summary>
    private void SeatAsBefore(SeatView view, (Seat First, Seat ChairsTurn) chairs)
    {
        var first = Moved(view.Me, chairs);
        foreach (var seat in Seats.All)
        {
            var plate = _plates[(int)seat];
            // Same start places as MoveChairs, set at once so the plates sit in their pre-swap
            // chairs until the walk begins.
            var at = TableLayout.PlaceFromMe(Moved(seat, chairs), first, view.Direction);
            if (TableLayout.Tiles)
            {
                plate.Size = _layout.Plate(at).Size;
            }
            plate.Position = _layout.SeatPlate(at, plate.Size).Position;
        }
    }

    /// <summary>The seat a swap puts in the given seat's place.</summary>
    private static Seat Moved(Seat seat, (Seat, Seat)? swap)
    {
        // A swap exchanges exactly two seats, and any other seat maps to itself. With the pair
        // (North, East), North gives East, East gives North, and South gives South.
        if (swap is not { } pair)
        {
            return seat;
        }
        if (seat == pair.Item1)
        {
            return pair.Item2;
        }
        if (seat == pair.Item2)
        {
            return pair.Item1;
        }
        return seat;
    }

    /// <summary>Every card on the table is swept back into the pack and everything kept of the hand is forgotten.</summary>
    private void SweepToPack(Vector2 pack)
    {
        // Every card slot in every collection is let go, made unclickable, slid to the pack while
        // its rotation goes to zero, and freed after.
        _dragged = null;
        foreach (var slot in _hand.Concat(_theirs).Concat(_fans.SelectMany(fan => fan)).Concat(_left).Concat(_piles)
            .Concat(_onTable.Select(on => on.Slot)))
        {
            slot.LetGo();
            slot.MouseFilter = MouseFilterEnum.Ignore;
            var sweep = CreateTween();
            sweep.TweenProperty(slot, "position", pack - slot.Size / 2, 0.3)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            sweep.Parallel().TweenProperty(slot, "rotation", 0f, 0.3);
            sweep.TweenCallback(Callable.From(slot.QueueFree));
            // With tiles, face-up cards are turned face down as they slide.
            if (TableLayout.Tiles && !slot.FaceDown)
            {
                slot.Flip(0.26, false, 0);
            }
        }
        _flourishes?.Gather();
        _hand.Clear();
        _theirs.Clear();
        foreach (var fan in _fans)
        {
            fan.Clear();
        }
        _left.Clear();
        _piles.Clear();
        _pileOf.Clear();
        _onTable.Clear();
        // The counters go back to zero so the next deal's first won trick counts as grown and
        // hops.
        _tableBefore = Array.Empty<CardPlay>();
        _pilesUsBefore = 0;
        _pilesThemBefore = 0;
        _lifted = null;
        _flying = null;
    }
}
