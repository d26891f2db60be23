/*
 * Drives several table behaviours: the guide's tips, leading a run, animating run cards out to a
 * row and back into the hand, the sat-out overlay, and where played cards come to rest on the
 * trick. UpdateRun shows the run button and cancels picking, PickRun or LeadMyRun hands the chosen
 * cards to _source, and SyncRun matches the run slots against view.RunLeft on each pass. Cards cut
 * from a run go to SendRunHome, and LandRunHome frees them once the home tween ends. The shared
 * state is _runSlots, _runHome, _runMoving, _runStood, _runPlace and _runPicking; ForgetTheRun
 * wipes all of it.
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
    private void GuideAtTheTable()
    {
        if (!_guideSpeaks || !Guide.On || _sash != null)
            return;
        // The sum of both scores changes whenever a round is scored, so Guide.Visit runs once per
        // change rather than on every pass.
        var round = _source.ScoreUs + _source.ScoreThem;
        if (round != _guideRound)
        {
            _guideRound = round;
            Guide.Visit();
        }
        var view = _source.View;
        if (SatOut)
        {
            Guide.Say(this, "sitout");
            return;
        }
        if (_source.GameOver)
        {
            // The badge tip is tried only once per game, and only when the book holds at least one
            // badge.
            if (!_guideBadgeTried && _book is { Badges.Count: > 0 })
            {
                _guideBadgeTried = true;
                Guide.Visit();
                Guide.Say(this, "badge");
            }
            return;
        }
        if (_source.WaitingOnMyHokm)
            GuideNotes(Guide.Met("hakem") && view.CanCallMiddle ? "middle" : "hakem");
        if (view.EarlyOffered)
            GuideNotes("early");
        if (_source is WiredTable my && my.MyGlasses > 0)
            GuideNotes("tea");
        if (_source is WiredTable sorting && sorting.OfTheHouse && _sort.Visible && !Guide.Met("sort"))
        {
            // When sorting already happens after the deal, the sort tip is marked met without
            // being said.
            if (Session.Sorting.AfterDeal) Guide.Meet("sort");
            else _guideNoted = "sort";
        }
        // Only one pending tip is held in _guideNoted, and it is cleared once met or once actually
        // said.
        var note = _guideNoted;
        if (note == null) return;
        if (Guide.Met(note)) { _guideNoted = null; return; }
        // Because && binds tighter than ||, cards on the table hold back every tip except "sort".
        // Dealing, a ceremony or a drag holds back all of them.
        if (_source.OnTable.Count > 0 && note != "sort" || _dealing || _ceremony.Running || _dragged != null) return;
        // Guide.Say reports whether it spoke, so a tip that could not be shown stays queued for a
        // later pass.
        if (note == "sort" ? Guide.Say(this, note, "show me", OpenSortPanel) : Guide.Say(this, note))
            _guideNoted = null;
    }

    private void BuildRun()
    {
        // The button toggles picking mode and also drops any lifted card and resets _drawn.
        _runLead = new RunLeadButton(_over, _layout.Height, () =>
        {
            _runPicking = !_runPicking;
            _lifted = null;
            _drawn = -1;
        });
    }

    private void PlaceRun(TableLayout l)
    {
        // The button sits relative to the highest point of a full 13-card fan, whatever the
        // current hand size.
        _runLead.Place(l, Enumerable.Range(0, 13).Min(i => l.MyCard(i, 13).Position.Y));
    }

    private void UpdateRun(SeatView view, bool waiting)
    {
        bool shown = !waiting && _source.WaitingOnMyCard && view.CanLeadRun && _source.OnTable.Count == 0 && !_source.GameOver && !_dealing && !_ceremony.Running;
        _runLead.Show(shown, _runPicking, _guideSpeaks ? () => Guide.Say(this, "run") : null);
        if (!shown)
        {
            // Hiding the button also ends picking mode, so a stale pick cannot survive into
            // another trick.
            if (_runPicking) { _runPicking = false; _drawn = -1; }
            return;
        }
        // The runpick tip is shown only in a trump game, and only when some run of trumps has more
        // than two cards.
        if (_runPicking && _guideSpeaks && Guide.On && !Guide.Met("runpick") && !view.NoHokm &&
            view.Runs.Any(run => run[0].Suit == view.Trump && run.Count > 2))
        {
            Guide.Visit();
            SorushRibbon.Hush();
            Guide.Say(this, "runpick");
        }
        if (_args.Contains("--run"))
        {
            // With the --run argument the longest run is led at once; MaxBy yields null when there
            // are no runs.
            var long_ = view.Runs.MaxBy(run => run.Count);
            if (long_ != null)
            {
                LeadMyRun(long_);
                return;
            }
        }
        if (_args.Contains("--run-pick") && !_runPicking) { _runPicking = true; _drawn = -1; }
    }

    /// <summary>
    /// A null Runs list makes the comparison with true fail, so the result is false.
    /// </summary>
    private bool RunPicked(SeatView view, Card card) { return _runPicking && view.Runs?.Any(run => run.Contains(card)) == true; }

    private bool PickRun(CardSlot slot)
    {
        if (!_runPicking) return false;
        var view = _source.View;
        var run = view.Runs?.FirstOrDefault(each => each.Contains(slot.Card));
        // A tap outside every run ends picking and returns false.
        if (run == null) { _runPicking = false; _drawn = -1; return false; }
        // A trump run can be cut at the tapped card, but never below two cards. For a five-card
        // trump run, tapping the third card leads three cards and tapping the first leads two; any
        // other run is led whole.
        int count = view.NoHokm || run[0].Suit != view.Trump ? run.Count : Mathf.Max(2, run.ToList().IndexOf(slot.Card) + 1);
        LeadMyRun(run.Take(count).ToArray());
        return true;
    }

    private void LeadMyRun(IReadOnlyList<Card> cards)
    {
        // Picking state is cleared before _source.LeadRun, so the update that follows sees a
        // settled view.
        _runPicking = false;
        _lifted = null;
        GD.Print("led a run: " + string.Join(" ", cards));
        CloseGlance();
        _source.LeadRun(cards);
        Sound.Play("deal");
        _drawn = -1;
    }

    private bool MyRunCard(SeatView view, Card card)
    {
        return (view.RunBy == view.Me && view.RunLeft.Contains(card)) || _runSlots.ContainsKey(card) || (_runPlace == 0 && _runHome.ContainsKey(card));
    }

    // Off the table by now.
    private int RunAway(SeatView view, Seat seat)
    {
        // The leader is missing its remaining run cards. Another seat is missing only the cards
        // still flying home to its place, and my own seat never counts here.
        if (view.RunBy == seat) return view.RunLeft.Count;
        return seat != view.Me && TableLayout.PlaceFromMe(seat, view.Me, view.Direction) == _runPlace ? _runHome.Count : 0;
    }

    private Rect2 RunSpot(int place, int index, int count) { return RunRow.Spot(_layout, place, index, count); }

    // The run leaving the table: whoever still shows a card falls home to the trick row, and whatever is left
    // of it comes back into the open fan right where the first of its cards was.
    private void SyncRun(SeatView view)
    {
        var onTable = _source.OnTable;
        var left = view.RunBy == null ? Array.Empty<Card>() : view.RunLeft;
        bool moving = !_dealing && !_ceremony.Running;
        var back = new List<Card>();
        // The loop walks a copy because entries are removed from _runSlots inside it.
        foreach (var (card, slot) in _runSlots.ToArray())
        {
            if (left.Contains(card)) continue;
            _runSlots.Remove(card);
            // A card that reached the trick leaves its position and rotation in _runIntoTrick and
            // its run slot is freed.
            if (onTable.Any(play => play.Card == card))
            {
                _runIntoTrick[card] = (slot.Position, slot.Rotation);
                slot.QueueFree();
            }
            else if (moving && view.Phase == DealPhase.Playing && !_runMoving.Contains(card)) { _runHome[card] = slot; back.Add(card); }
            else slot.QueueFree();
            _runMoving.Remove(card);
        }
        if (back.Count > 0) SendRunHome(view, back);
        if (view.RunBy is not Seat seat || left.Count == 0) return;
        int place = TableLayout.PlaceFromMe(seat, view.Me, view.Direction);
        // When the run moves to another place, cards still headed to the old place land at once.
        if (place != _runPlace) LandRunHome();
        _runPlace = place;
        // An empty row means a new run, so the recorded hand positions from the last one are
        // dropped.
        if (_runSlots.Count == 0) _runStood.Clear();
        for (int i = 0; i < left.Count; i++)
        {
            Card card = left[i];
            var spot = RunSpot(place, i, left.Count);
            if (_runSlots.TryGetValue(card, out var slot))
            {
                // Slots more than half a pixel off their spot slide over, once per move, guarded
                // by _runMoving.
                if (!_runMoving.Contains(card) && slot.Position.DistanceTo(spot.Position) >= 0.5f)
                {
                    _runMoving.Add(card);
                    RunRow.Close(slot, spot.Position, () => _runMoving.Remove(card));
                }
            }
            else
            {
                slot = new CardSlot { Card = card, Size = spot.Size, PivotOffset = spot.Size / 2, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 4 };
                _cards.AddChild(slot);
                _runSlots[card] = slot;
                // _runStood keeps where each of my cards stood in the hand order, so
                // HandWithRunBack can return it there.
                if (seat == view.Me) _runStood[card] = _order.IndexOf(card);
                if (!moving) slot.Position = spot.Position;
                else
                {
                    // My own cards start from their hand slot; another seat's cards start from its
                    // seat edge.
                    var was = seat == view.Me ? _hand.FirstOrDefault(each => each.Card == card) : null;
                    slot.Position = was?.Position ?? _layout.SeatEdge(place);
                    if (was != null) { slot.Size = was.Size; slot.Rotation = was.Rotation; }
                    _runMoving.Add(card);
                    RunRow.LayIn(slot, spot, i, was == null, () => _runMoving.Remove(card));
                }
            }
        }
    }

    private void SendRunHome(SeatView view, List<Card> back)
    {
        // Only cards returning to my place get fan positions; other cards fly to the seat edge.
        var stood = _runPlace == 0 ? HandWithRunBack(view, back) : null;
        GD.Print("a run cut: " + string.Join(" ", back) + " go back");
        for (int i = 0; i < back.Count; i++)
        {
            var slot = _runHome[back[i]];
            var at = _layout.SeatEdge(_runPlace);
            var size = slot.Size;
            float angle = 0;
            bool home = stood != null && stood.IndexOf(back[i]) >= 0;
            if (home)
            {
                int place = stood.IndexOf(back[i]);
                var card = _layout.MyCard(place, stood.Count);
                at = card.Position; size = card.Size; angle = _layout.MyCardAngle(place, stood.Count);
            }
            RunRow.GoHome(slot, i, at, size, angle, !home);
        }
        // After the return animations finish, LandRunHome frees the slots.
        var landing = CreateTween();
        landing.TweenInterval(RunRow.HomeTime(back.Count));
        landing.TweenCallback(Callable.From(LandRunHome));
    }

    private void LandRunHome()
    {
        // LandRunHome can be reached both from the tween and from SyncRun, so the empty check
        // makes a second call do nothing.
        if (_runHome.Count == 0) return;
        // In the tiles layout my hand order is rebuilt with the returned cards back in their old
        // places.
        if (_runPlace == 0 && TableLayout.Tiles)
        {
            var stood = HandWithRunBack(_source.View, _runHome.Keys.ToList());
            _order.Clear();
            _order.AddRange(stood);
        }
        // Slots may already be freed, hence the validity check.
        foreach (var slot in _runHome.Values) if (GodotObject.IsInstanceValid(slot)) slot.QueueFree();
        _runHome.Clear();
        _drawn = -1;
    }

    // My other cards in the order they were standing, with the run's cards put back where they stood.
    private List<Card> HandWithRunBack(SeatView view, IReadOnlyList<Card> back)
    {
        // A card in flight and my early card are left out of the hand.
        var others = view.Hand.Where(card => card != _flying && card != MyEarlyCard(view)).ToList();
        if (!TableLayout.Tiles) return others;
        // Outside tiles the view's hand order is returned as is.
        var order = _order.Where(card => !back.Contains(card)).ToList();
        // Cards are inserted in the order they stood, and cards with no record are appended at the
        // end.
        foreach (var card in back.Where(others.Contains).OrderBy(card => _runStood.GetValueOrDefault(card, -1)))
        {
            int stood = _runStood.GetValueOrDefault(card, -1);
            // Run cards that stood earlier but are gone shift the target left. Say the hand was
            // [x,A,y,B,z] with A at 1 and B at 3, and A was played: B goes to 3−1=2, giving
            // [x,y,B,z].
            int before = _runStood.Count(each => each.Value >= 0 && each.Value < stood && !order.Contains(each.Key));
            order.Insert(stood < 0 ? order.Count : Mathf.Clamp(stood - before, 0, order.Count), card);
        }
        return order;
    }

    // A new table is dealt without carrying a run over.
    private void ForgetTheRun()
    {
        // Every slot is freed and every map cleared, so nothing from the last run reaches the new
        // deal.
        foreach (var slot in _runSlots.Values) slot.QueueFree();
        foreach (var slot in _runHome.Values) if (GodotObject.IsInstanceValid(slot)) slot.QueueFree();
        _runHome.Clear(); _runStood.Clear(); _runSlots.Clear(); _runMoving.Clear(); _runIntoTrick.Clear();
        _runPicking = false;
    }

    /// <summary>
    /// The overlay is never shown while the waiting screen is up, after game over, or once lost.
    /// </summary>
    private bool SatOut { get { return !_waiting.Visible && !_source.GameOver && !Lost && _source.SatOut(_source.View.Me); } }

    // While the table plays my cards this overlay is the way back,
    // and both the rehearsal switch and the button sit me in again.
    private void ShowSatOut()
    {
        if (!SatOut)
        {
            if (_satOut == null) return;
            GD.Print("back at my cards");
            _satOut.QueueFree();
            _satOut = null;
            return;
        }
        // An existing overlay is kept unless the control has been resized, in which case it is
        // rebuilt.
        if (_satOut != null && _satOut.Size == Size) return;
        if (_satOut == null) GD.Print("sat out: the table plays my cards");
        _satOut?.QueueFree();
        // "--sit-in" followed by a number of seconds presses the way back once, after that delay.
        int a = Array.IndexOf(Launch.Said, "--sit-in");
        if (!_sitInRehearsed && a >= 0 && a + 1 < Launch.Said.Length && double.TryParse(Launch.Said[a + 1], out var after))
        {
            _sitInRehearsed = true;
            GetTree().CreateTimer(after, true, false, false).Timeout += () => { GD.Print("the way back is pressed"); _source.SitIn(); };
        }
        float rail = Size.Y;
        _satOut = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 34 };
        AddChild(_satOut);
        // The band runs from just above my hand to the bottom edge, with 16% of the width left
        // clear on each side.
        float top = _layout.MyCard(0, 1).Position.Y - rail * 0.02f, side = Size.X * 0.16f;
        var band = new Rect2(side, top, Size.X - 2 * side, rail - top);
        var frame = new StyleBoxFlat { BgColor = Kit.Paper with { A = 0.94f }, BorderColor = Kit.Edge, BorderWidthTop = 2, BorderWidthLeft = 2, BorderWidthRight = 2, AntiAliasing = true };
        int corners = Mathf.RoundToInt(rail * 0.03f);
        frame.CornerRadiusTopLeft = frame.CornerRadiusTopRight = corners;
        // The overlay root lets clicks through, but the panel stops them, blocking my hand beneath
        // it.
        var panel = new Panel { Position = band.Position, Size = band.Size, MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", frame);
        _satOut.AddChild(panel);
        _satOut.AddChild(Look.Text("you are sitting out, and the table plays your cards",
            new Rect2(band.Position.X + band.Size.X * 0.06f, band.Position.Y + rail * 0.015f, band.Size.X * 0.88f, rail * 0.085f),
            Mathf.RoundToInt(rail * 0.032f), Tiles.Ink, HorizontalAlignment.Center, VerticalAlignment.Center));
        var size = new Vector2(rail * 0.30f, rail * 0.075f);
        var back = Tiles.On ? Kit.Button("I am back", size, Mathf.RoundToInt(rail * 0.032f), Kit.Kind.Plain) : Look.Ghost("I am back", Mathf.RoundToInt(rail * 0.028f), false);
        back.Size = size;
        back.Position = new Vector2((Size.X - size.X) / 2, band.Position.Y + rail * 0.11f);
        back.Pressed += () => _source.SitIn();
        _satOut.AddChild(back);
    }

    // Where a flung card comes to rest and what angle it comes to rest at, kept clear of the cards
    // played before it and of the empty places.
    private (Vector2 Position, float Angle) Lie(CardPlay play, int place, Rect2 rect)
    {
        float angle = CardThrow.Squared(_layout, place);
        // A card squared up by a tap rests straight in its square.
        if (_straight.Contains(play)) return (rect.Position, angle);
        // A card still being thrown keeps its first landing spot, so the place it is aiming for
        // stays fixed.
        var found = CardThrow.Lie(_layout, play.Card, (int)play.Seat, place, rect, _thrown is (var thrown, var first) && thrown == play.Card ? first : null);
        // Corner layouts and layouts without tiles skip the overlap check.
        if (TableLayout.Corners || !TableLayout.Tiles) return found;
        var view = _source.View;
        var onTable = _source.OnTable;
        int index = -1;
        // A play not found on the table treats every card there as earlier.
        for (int i = 0; i < onTable.Count && index < 0; i++)
            if (onTable[i] == play) index = i;
        var earlier = index >= 0 ? onTable.Take(index).ToArray() : onTable.ToArray();
        var taken = new List<(Rect2, float)>();
        var places = new HashSet<int> { place };
        foreach (var other in earlier)
        {
            int at = TableLayout.PlaceFromMe(other.Seat, view.Me, view.Direction);
            var square = _layout.TrickCard(at);
            // Each earlier card's resting rect is found by the same method, so the trick is laid
            // out in play order. Both its resting rect and its square count as taken.
            var (position, tilt) = Lie(other, at, square);
            taken.Add((new Rect2(position, square.Size), tilt));
            taken.Add((square, CardThrow.Squared(_layout, at)));
            places.Add(at);
        }
        // Squares of empty places are reserved too, so a card cannot drift into another seat's
        // spot.
        for (int empty = 0; empty < 4; empty++)
            if (!places.Contains(empty)) taken.Add((_layout.TrickCard(empty), CardThrow.Squared(_layout, empty)));
        return CardThrow.Clear(rect, found, angle, taken);
    }

    // The rect and angle a played card rests at on the trick.
    private (Rect2 Rect, float Angle) Lies(CardPlay play)
    {
        var view = _source.View;
        int place = TableLayout.PlaceFromMe(play.Seat, view.Me, view.Direction);
        var rect = _layout.TrickCard(place);
        var (position, angle) = Lie(play, place, rect);
        return (new Rect2(position, rect.Size), angle);
    }

    // A tap on a trick card squares the trick up.
    void AddSquareTap(CardSlot slot) { CardThrow.AddSquareTap(slot, () => { if (SquareTheTrick()) _source.Square(); }); }

    bool SquareTheTrick()
    {
        var view = _source.View;
        bool squared = false;
        foreach (var (play, slot) in _onTable)
        {
            if (!GodotObject.IsInstanceValid(slot) || _straight.Contains(play)) continue;
            // A card still in the air is left to land first.
            if (StillFlying(play) != null) continue;
            _straight.Add(play); squared = true;
            int place = TableLayout.PlaceFromMe(play.Seat, view.Me, view.Direction);
            CardThrow.Square(this, slot, _layout.TrickCard(place), CardThrow.Squared(_layout, place));
            // Squared cards count as in the air for 220 ms, matching the 0.22 seconds passed to
            // Moved.
            _landsAt[play] = Time.GetTicksMsec() + 220;
        }
        if (squared) _flourishes?.Moved(0.22);
        if (squared) Sound.Play("deal", -6);
        return squared;
    }

    // How long a card has left in the air, if it has not landed yet.
    private double? StillFlying(CardPlay play)
    {
        if (!_landsAt.TryGetValue(play, out var lands)) return null;
        var now = Time.GetTicksMsec();
        // Remaining time is given in seconds, or null once the landing time has passed.
        return lands <= now ? null : (lands - now) / 1000.0;
    }

    private double ThrowIn(CardSlot slot, CardPlay play, int place, Vector2 rest, float angle)
    {
        double duration = CardThrow.ThrowIn(this, slot, _layout, play.Card, (int)play.Seat, place, rest, angle);
        // The landing time is recorded in milliseconds so StillFlying can check it later.
        _landsAt[play] = Time.GetTicksMsec() + (ulong)(duration * 1000);
        return duration;
    }

    /// <summary>
    /// The status size is 3% of the layout height with tiles, or a fixed 20 otherwise.
    /// </summary>
    private int StatusSize { get { return TableLayout.Tiles ? Mathf.RoundToInt(_layout.Height * 0.03f) : 20; } }
}
