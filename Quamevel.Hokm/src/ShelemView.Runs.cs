using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm;

public partial class ShelemView
{
    static void DrawLast(CanvasItem on, Vector2 size)
    {
        var gap = new Vector2(size.X * 0.2f, size.Y * 0.28f);
        float inset = size.X * 0.14f;
        foreach (var dir in new[] { Vector2.Up, Vector2.Right, Vector2.Down, Vector2.Left })
        {
            var at = new Rect2(size / 2 + dir * inset - gap / 2, gap);
            on.DrawRect(at, Kit.CardPaper);
            on.DrawRect(at, Kit.PaperInk, false, Mathf.Max(1f, size.X * 0.012f), true);
        }
    }

    // Lays the hand back out in sorted order and settles the cards into
    // their new places; the round itself goes on the way it was.
    void SortHand()
    {
        _handSorted = true;
        Sound.Play("tap");
        Settle(0.25);
    }

    /// <summary>
    /// _shownCall is null before a call is shown, and then sorting uses Call.Hokm.
    /// </summary>
    List<Card> Sorted(IEnumerable<Card> cards) => Session.Sorting.Sort(cards, _shownTrump, JewelOf(_shownCall ?? Quamevel.Shelem.Core.Call.Hokm));

    void OnSortInput(InputEvent input)
    {
        // A left press starts the hold that HoldSort watches; a right press
        // opens the panel at once.
        if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
        {
            _sortPressedAt = Time.GetTicksMsec();
            _sortHeld = false;
        }
        else if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right })
        {
            OpenSortPanel();
            // The right press is accepted here, so the button does not handle it as well.
            _sort!.AcceptEvent();
        }
    }

    // A left press held long enough on the sort button opens the panel.
    void HoldSort()
    {
        if (_sortPressedAt == 0 || _sortHeld)
        {
            return;
        }
        // If the pointer has left a button that is no longer pressed, or the button is released,
        // the hold is dropped, so a press that strays away never opens the panel.
        if (!_sort!.ButtonPressed && !_sort.IsHovered())
        {
            _sortPressedAt = 0;
            return;
        }
        if (!Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _sortPressedAt = 0;
            return;
        }
        // 450 ms counts as a long press. A shorter hold leaves _sortPressedAt set, so the check
        // runs again on the next call.
        if (Time.GetTicksMsec() - _sortPressedAt < 450)
        {
            return;
        }
        _sortHeld = true;
        _sortPressedAt = 0;
        OpenSortPanel();
    }

    void OpenSortPanel()
    {
        // The panel is never opened twice; while one is still alive, a second press does nothing.
        if (GodotObject.IsInstanceValid(_sortPanel))
        {
            return;
        }
        Guide.Meet("sort");
        _sortPanel = new SortPanel(Size, new Rect2(_sort!.Position, _sort.Size), Session.Sorting,
            prefs =>
            {
                Session.Sorting = prefs;
                SortHand();
            });
        _sortPanel.ZIndex = 10;
        _top!.AddChild(_sortPanel);
    }

    internal static void DrawSort(CanvasItem on, Vector2 size)
    {
        float s = size.X;
        float w = Mathf.Max(1.5f, s * 0.045f);
        float baseY = s * 0.7f;
        for (int i = 0; i < 3; i++)
        {
            float h = s * (0.2f + 0.1f * i);
            on.DrawRect(new Rect2(s * (0.27f + 0.16f * i), baseY - h, s * 0.14f, h), Tiles.Cream, false, w);
        }
    }

    void FurnishRun()
    {
        _runLead = new RunLeadButton(_top!, _layout!.Height, () =>
        {
            _runPicking = !_runPicking;
            _lifted = null;
            Settle(0.12);
        }, () => Session.ShelemRunTold, () => Session.ShelemRunTold = true);
    }

    void PlaceRun() => _runLead!.Place(_layout!, Enumerable.Range(0, 12).Min(i => _layout!.MyCard(i, 12).Position.Y));

    // The run button shows only on this seat's turn before anything of the
    // trick is played. On autoplay, --run leads the longest run at once and
    // --run-pick opens the pick.
    void UpdateRun()
    {
        var view = V;
        bool demo = _table.Autoplay && (Launch.Said.Contains("--run") || Launch.Said.Contains("--run-pick"));
        // On autoplay the seat never gets MyTurn, so in the demo the turn is read off the view
        // itself: an opening phase, this seat to play, and nothing early or pending.
        bool mine = MyTurn ||
            (demo && !_busy && !_table.Pending && view.Phase == Phase.Playing && view.Turn == _table.Me &&
             view.Early is null && view.RunNext is null && !_table.Answered);
        // The run is offered only before the trick has any card, while no run is already sent and
        // no sheet is shown. If any of these fails, an open pick is closed below.
        bool ready = mine && view.CanLeadRun && _thisTrick.Count == 0 && _runSent is null && _sheet is null;
        PlaceRun();
        _runLead!.Show(ready, _runPicking);
        if (!ready)
        {
            if (_runPicking)
            {
                _runPicking = false;
                Settle(0.12);
            }
            return;
        }
        if (Launch.Said.Contains("--run") &&
            view.Runs.MaxBy(run => run.Count) is { } full)
        {
            LeadMyRun(full);
        }
        else if (Launch.Said.Contains("--run-pick") && !_runPicking)
        {
            _runPicking = true;
            Settle(0.12);
        }
    }

    // Whether a press on a card belongs to the run: while picking, any card
    // of an offered run does; otherwise only a card of the run just sent.
    bool RunPicked(Card card)
    {
        if (!_runPicking || !V.Runs.Any(run => run.Contains(card)))
        {
            // When no pick is open, or no offered run holds the card, a press still belongs to the
            // run only if the card is in the run just sent and waiting on the table.
            return _runSent is { } sent && sent.Contains(card);
        }
        return true;
    }

    // The picked card cuts the run that holds it: a trump run in a game
    // without a call plays through the picked card, two cards at the least;
    // any other run goes whole.
    bool PickRun(Card card)
    {
        if (!_runPicking)
        {
            return false;
        }
        var view = V;
        var run = view.Runs.FirstOrDefault(each => each.Contains(card));
        if (run is null)
        {
            // No offered run holds the card: the pick closes.
            _runPicking = false;
            Settle(0.12);
            return false;
        }
        // In a game without a call, a trump run is cut after the picked card but never below two
        // cards: picking the first card of a five-card run keeps 2, picking the fourth keeps 4.
        // Any other run is always led whole.
        int keep = view.Call == Quamevel.Shelem.Core.Call.Hokm && Tricks.IsTrump(run[0], view.Trump)
            ? Math.Max(2, run.ToList().IndexOf(card) + 1)
            : run.Count;
        LeadMyRun(run.Take(keep).ToArray());
        return true;
    }

    void LeadMyRun(IReadOnlyList<Card> cards)
    {
        _runPicking = false;
        _lifted = null;
        _runSent = cards;
        GD.Print($"led a run: {string.Join(' ', cards)} at {Time.GetTicksMsec() / 1000.0:0.0} s");
        HideLast();
        _table.LeadRun(cards);
        // LeadRun either leaves the table waiting or has it answer at once; when neither holds
        // afterwards, the run is treated as refused and _runSent is cleared so the button can show
        // again.
        if (!_table.Pending && !_table.Answered)
        {
            // The table neither waits on the run nor has answered it: the
            // lead was refused, so the offer is open again.
            _runSent = null;
        }
        Sound.Play("deal");
        Settle(0.12);
    }

    // A run was led: its cards are laid out in front of the seat that led it.
    async void Ran(int seat, IReadOnlyList<Card> cards)
    {
        _busy = true;
        _runSent = null;
        _runPicking = false;
        _lifted = null;
        GD.Print($"a run lies in front of {_table.NameOf(seat)}: {string.Join(' ', cards)} at {Time.GetTicksMsec() / 1000.0:0.0} s");
        LayRun(seat, cards, true);
        Settle(0.15);
        await Seconds(0.36 + (cards.Count - 1) * SweepTurnStep);
        if (Away)
        {
            return;
        }
        _busy = false;
        Settle(0.1);
    }

    // Lays a whole run out as a row in front of the seat, taking each card
    // off the hand or the fan it came from; flying cards slide from where
    // they sat into the row.
    void LayRun(int seat, IReadOnlyList<Card> cards, bool flying)
    {
        // Only one run lies on the table at a time; laying a new one frees what is left of the old
        // row first.
        ForgetTheRun();
        _runSeat = seat;
        int place = Place(seat);
        for (int i = 0; i < cards.Count; i++)
        {
            var card = cards[i];
            var at = RunRow.InFront(_layout!, place, i, cards.Count);
            var landed = NewCard(card, at.Size, false, false);
            landed.ZIndex = 4;
            _runSlots[card] = landed;
            _runOrder.Add(card);
            CardSlot? from = null;
            if (seat == _table.Me)
            {
                // Only this seat's cards can be told apart in hand. Another seat's fan shows backs
                // only, so its last card is taken from the end.
                if (_mine.Remove(card, out var slot))
                {
                    from = slot;
                }
            }
            else if (_theirs[seat] is { Count: > 0 } fan)
            {
                from = fan[^1];
                fan.RemoveAt(fan.Count - 1);
            }
            // If a card has no source slot, for example because an opponent's fan is empty, it is
            // placed straight in the row and nothing flies.
            if (!flying || from is null)
            {
                landed.Position = at.Position;
                from?.QueueFree();
                continue;
            }
            landed.Size = from.Size;
            landed.PivotOffset = from.Size / 2;
            landed.Position = from.Position;
            landed.Rotation = from.Rotation;
            from.QueueFree();
            RunRow.LayIn(landed, at, i, seat != _table.Me, () => { });
        }
    }

    // Takes a card's slot off the run row and closes the row up behind it;
    // the caller gets the slot.
    CardSlot? TakeOffTheRow(Card card)
    {
        // A card that is not on the row gives null, and the row is left as it was.
        if (!_runSlots.Remove(card, out var twin))
        {
            return null;
        }
        _runOrder.Remove(card);
        if (_runSeat is { } seat)
        {
            // Every card still on the row is moved to its place for the smaller count, so the row
            // stays centred with no gap.
            for (int i = 0; i < _runOrder.Count; i++)
            {
                var at = RunRow.InFront(_layout!, Place(seat), i, _runOrder.Count);
                RunRow.Close(_runSlots[_runOrder[i]], at.Position, () => { });
            }
        }
        return twin;
    }

    // Cut down: the whole run goes back into the hand or the fan of the
    // seat that led it, and the row dissolves.
    async Task SendRunHome()
    {
        // With no seat or an empty row there is nothing to send back, and the method returns at
        // once.
        if (_runSeat is not { } seat || _runOrder.Count == 0)
        {
            return;
        }
        bool mine = seat == _table.Me;
        var back = _runOrder.ToList();
        GD.Print($"a run cut: {string.Join(' ', back)} go back at {Time.GetTicksMsec() / 1000.0:0.0} s");
        var shown = MyShown;
        if (mine)
        {
            shown.AddRange(back);
            if (_handSorted)
            {
                // Sorting the hand again after the run is added back means the cards fly straight
                // to their sorted places.
                shown = Sorted(shown);
            }
        }
        var fan = _theirs[seat];
        for (int i = 0; i < back.Count; i++)
        {
            var slot = _runSlots[back[i]];
            if (mine)
            {
                int at = shown.IndexOf(back[i]);
                var rect = _layout!.MyCard(at, shown.Count);
                RunRow.GoHome(slot, i, rect.Position, rect.Size,
                    _layout.MyCardAngle(at, shown.Count), false);
            }
            else
            {
                // The cards go back behind whatever already sits in the fan.
                int total = fan.Count + back.Count;
                int slot2 = fan.Count + i;
                RunRow.GoHome(slot, i, TheirHome(seat, slot2, total), BackSize(seat),
                    _layout!.TheirCardAngle(Place(seat), slot2, total), true);
            }
        }
        await Seconds(RunRow.HomeTime(back.Count));
        if (Away)
        {
            return;
        }
        // Cards already taken off the row while the flight was on are skipped.
        foreach (var card in back)
        {
            if (!_runSlots.Remove(card, out var slot))
            {
                continue;
            }
            var twin = mine ? NewCard(card, CardSize, false, true) : NewCard(default, BackSize(seat), true, false);
            twin.Position = slot.Position;
            twin.Rotation = slot.Rotation;
            if (mine)
            {
                _mine[card] = twin;
            }
            else
            {
                fan.Add(twin);
            }
            slot.QueueFree();
        }
        _runOrder.Clear();
        _runSeat = null;
        Settle(0.0);
    }

    // Frees whatever is left of the run row; the view no longer holds a run.
    void ForgetTheRun()
    {
        foreach (var slot in _runSlots.Values)
        {
            if (GodotObject.IsInstanceValid(slot))
            {
                slot.QueueFree();
            }
        }
        _runSlots.Clear();
        _runOrder.Clear();
        _runSeat = null;
    }

    void Took(int taker, int best)
    {
        // A negative or out-of-range index records nothing.
        if (best >= 0 && best < _thisTrick.Count)
        {
            _taken.Add((ShelemRules.TeamOf(taker), _thisTrick[best].Card));
        }
    }

    async void RoundOver(RoundResult round)
    {
        if (round.Sweep && !Launch.Said.Contains("--no-sweep"))
        {
            _busy = true;
            await Sweep(round);
            if (Away)
            {
                return;
            }
        }
        ShowSheet(round);
    }

    /// <summary>
    /// The sheet after a round: the bid, what each side took and the scores. Next plays on
    /// (online the house deals, so it only closes); once the game is decided it offers again,
    /// the door or the tournament. A solo round is kept here for the rounds list. With tiles on,
    /// a decided game opens the book instead; the school's round ends on the sheet, with its words.
    /// </summary>
    void ShowSheet(RoundResult round)
    {
        if (_table is not ShelemWired) _rounds.Add(round);
        if (_table.Winner is not null && Tiles.On && !_school) { ShowBook(round); return; }
        _sheet = new ShelemSheet
        {
            Round = round, MyTeam = _table.MyTeam, Winner = _table.Winner, GameTo = _table.GameTo,
            DeclarerName = _table.NameOf(round.Declarer), Mark = ShelemRounds.JewelOf(round),
            AllPoints = _table.Rules.AllPoints, Online = _table.Online,
        };
        _sheet.SetAnchorsPreset(LayoutPreset.FullRect);
        _sheet.Next += () =>
        {
            _sheet?.QueueFree();
            _sheet = null;
            _busy = false;
            _table.NextRound();
        };
        // The school's "another" is another practice round against the teacher.
        if (_school) _sheet.Again += () => ShelemSchool.PlayTheRound(GetTree());
        else _sheet.Again += PlayAgain;
        _sheet.Door += ToTheDoor;
        _sheet.Cups += ToTheCup;
        if (_school && _table.Winner is { } winner) ShelemSchool.Ended(_sheet, winner == _table.MyTeam);
        _top!.AddChild(_sheet);
        Sound.Play("page", 0f);
    }

    // `--shelem-sweep [seconds]` plays the sweep with twelve set taken cards
    // that many seconds after launch (six when none are given): the pile
    // fades, the dozen cards arc out to a ring, turn face up, gather and
    // ride into the declarer's plate.
    void SweepFromTheCommandLine()
    {
        int index = Array.IndexOf(Launch.Said, "--shelem-sweep");
        if (index < 0)
        {
            return;
        }
        // The delay is read with invariant culture, so "2.5" parses the same in every locale. A
        // missing or unparsable value gives 6 s.
        double after = index + 1 < Launch.Said.Length &&
                       double.TryParse(Launch.Said[index + 1], System.Globalization.NumberStyles.Float,
                           System.Globalization.CultureInfo.InvariantCulture, out var given)
                       ? given : 6;
        GetTree().CreateTimer(after).Timeout += async () =>
        {
            if (Away)
            {
                return;
            }
            int me = _table.Me, side = ShelemRules.TeamOf(me);
            _taken.Clear();
            string[] boxed = ["AS", "KS", "AH", "10H", "AD", "QS", "AC", "KH", "JS", "10D", "KC", "10S"];
            foreach (var code in boxed)
            {
                _taken.Add((side, Card.Parse(code)));
            }
            // Top the side's pile up so the sweep has a pile to fly from.
            while (_piles[side].Count < 13)
            {
                Pile(me);
            }
            Settle(0.0);
            var face = new[] { 0, 0 };
            var late = new RoundResult(1, me, me, 165, Quamevel.Shelem.Core.Call.Hokm, Suit.Clubs, Array.Empty<Card>(), face,
                new[] { 12, 12 }, face, face);
            _busy = true;
            await Sweep(late);
            if (Away)
            {
                return;
            }
            _busy = false;
        };
    }

    async Task Sweep(RoundResult round)
    {
        int side = round.DeclarerTeam;
        var ring = _layout!.RingRect;
        var center = ring.GetCenter();
        var size = CardSize * 0.6f;
        // What each card the side took was, in the order taken; the missing
        // ones at the front stay face down.
        var known = _taken.Where(one => one.Team == side).Select(one => (Card?)one.Card).ToList();
        while (known.Count < 12)
        {
            known.Insert(0, null);
        }
        var ours = _piles[side];
        var from = ours.Count > 0 ? ours[^1].GetRect().GetCenter() : Middle;
        foreach (var slot in ours)
        {
            var gone = CreateTween();
            gone.TweenProperty(slot, "modulate:a", 0.0f, 0.2);
            gone.TweenCallback(Callable.From(() => slot.Visible = false));
        }

        var fan = new List<CardSlot>();
        float rx = ring.Size.X * 0.36f, ry = ring.Size.Y * 0.33f;
        for (int i = 0; i < 12; i++)
        {
            // The angle starts at -π/2, so card 0 sits at the top of the ellipse and the others
            // follow clockwise, 30° apart.
            float angle = -Mathf.Pi / 2 + Mathf.Tau * i / 12;
            var spot = center + new Vector2(Mathf.Cos(angle) * rx, Mathf.Sin(angle) * ry);
            var card = NewCard(known[i] ?? default, size, true, false);
            card.Position = from - size / 2;
            card.Scale = Vector2.One * 0.55f;
            card.Rotation = 0;
            card.ZIndex = 40 + i;
            card.Shadow = true;
            fan.Add(card);
            var travel = card.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            double delay = 0.12 + SweepOutStep * i;
            travel.TweenProperty(card, "position", spot - size / 2, SweepOut).SetDelay(delay);
            travel.TweenProperty(card, "scale", Vector2.One, SweepOut).SetDelay(delay);
            travel.TweenProperty(card, "rotation", angle + Mathf.Pi / 2, SweepOut).SetDelay(delay);
            card.Hop(SweepOut, delay, 0.5f, 1f);
            if (i % 2 == 0)
            {
                Sound.Later("deal", delay + SweepOut * 0.7, -6);
            }
        }
        // This waits for the last card of the ring to land: it starts at 0.12 + SweepOutStep * 11
        // and then flies for SweepOut, with 0.1 s added before the flips begin.
        await Seconds(0.12 + SweepOutStep * 11 + SweepOut + 0.1);
        if (Away)
        {
            return;
        }

        for (int i = 0; i < 12; i++)
        {
            if (known[i] is { } one)
            {
                var slot = fan[i];
                double delay = SweepTurnStep * i;
                slot.Flip(SweepTurn, true, delay);
                Sound.Later("lift", delay + SweepTurn / 2, -8);
                // The timer fires halfway through the flip, when the card stands edge-on, so the
                // Won look is painted just as the face turns into view. The card may already be
                // freed by then, which is why it is checked first.
                GetTree().CreateTimer(delay + SweepTurn / 2).Timeout += () =>
                {
                    if (!GodotObject.IsInstanceValid(slot))
                    {
                        return;
                    }
                    slot.Won = true;
                    slot.Repaint();
                };
            }
        }
        // The last flip starts at SweepTurnStep * 11 and lasts SweepTurn; the extra 0.55 s holds
        // the faces before the ring gathers.
        await Seconds(SweepTurnStep * 11 + SweepTurn + 0.55);
        if (Away)
        {
            return;
        }

        for (int i = 0; i < 12; i++)
        {
            var slot = fan[i];
            var settle = slot.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
            double delay = 0.015 * i;
            // Each card is lifted 1.2 px more than the one before it, so the gathered stack shows
            // a slight edge; card 11 sits 13.2 px up.
            var nudge = new Vector2(0, -i * 1.2f);
            settle.TweenProperty(slot, "position", center - size / 2 + nudge, 0.3).SetDelay(delay);
            settle.TweenProperty(slot, "rotation", 0.0f, 0.3).SetDelay(delay);
        }
        Sound.Later("riffle", 0.12, -4);
        await Seconds(0.3 + 0.015 * 12);
        if (Away)
        {
            return;
        }

        var into = _layout.PlateDrawn(_layout.Plate(Place(round.Declarer)));
        var aim = into.GetCenter();
        foreach (var slot in fan)
        {
            var home = slot.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
            home.TweenProperty(slot, "position", aim - size / 2, 0.42);
            home.TweenProperty(slot, "scale", Vector2.One * 0.35f, 0.42);
            home.TweenProperty(slot, "modulate:a", 0.0f, 0.16).SetDelay(0.3);
            home.Chain().TweenCallback(Callable.From(slot.QueueFree));
        }
        _plates[round.Declarer]?.Say(Words.T("Shelem!"), 2.2);
        await RisePlaque(this, _top!, _layout.RingRect, round.DeclarerTeam == _table.MyTeam,
            () => ShakeScreen(Knock));
    }
}
