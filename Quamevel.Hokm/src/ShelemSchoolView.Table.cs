using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Cards;
using Godot;

namespace Quamevel.Hokm;

public partial class ShelemSchoolView : Control
{
    private bool Worth(Card card) => Rules.Worth(card) > 0;

    private static IEnumerable<string> Row(Call call) =>
        Calls.Down(call).Select(rank => new Card(Suit.Spades, rank).ToString());

    /// <summary>
    /// Only a Choose act is judged. Any other act is ignored, not counted wrong.
    /// </summary>
    private static Func<Act, Verdict> Number(int right, string wrong) =>
        act => act.What != Doing.Choose ? Verdict.Ignore : act.Number == right ? Verdict.Yes : Verdict.No(wrong);

    /// <summary>
    /// Only a Pick act is judged, by the exact card.
    /// </summary>
    private static Func<Act, Verdict> OneCard(string right, string wrong) =>
        act => act.What != Doing.Pick
            ? Verdict.Ignore
            : act.Card == C(right) ? Verdict.Yes : Verdict.No(wrong);

    private void PointCard(double when, string text, float i = 0) =>
        Later(when, () =>
        {
            var card = C(text);
            // With i from 0 to 2, the cards sit 1.6 card widths apart, centred on the middle for i
            // = 1.
            var slot = Spreads(card, Middle + new Vector2((i - 1) * CardSize.X * 1.6f - CardSize.X / 2, -CardSize.Y * 0.62f), CardSize);
            LabelOn(slot, Words.N(Rules.Worth(card)));
            Sound.Play("lift", 0);
        });

    // The four places used to fan cards out side by side.
    private (Vector2 At, Vector2 Size, float Step) FanAt(int place)
    {
        var size = CardSize * 0.72f;
        float step = size.X * 0.3f;
        // A place is far enough apart from the next one that the
        // cards and their names fit between them. So that is the
        // room we give each one.
        float layby = _layout.TableAxes.X * 2 * 0.82f / 4;
        // Places 0 to 3 sit at -1.5 to 1.5 widths from the middle, so the four are centred as a
        // group.
        return (Middle + new Vector2((place - 1.5f) * layby - size.X * 0.95f, -size.Y * 0.8f), size, step);
    }

    private void Family(string cards, int place, int worth)
    {
        var (at, size, step) = FanAt(place);
        var parts = cards.Split(' ');
        for (int i = 0; i < parts.Length; i++)
        {
            Spreads(C(parts[i]), at + new Vector2(i * step, 0), size).ZIndex = i;
        }
        _labels.Add((at + new Vector2((size.X + step * (parts.Length - 1)) / 2, size.Y + H * 0.032f), Words.N(worth)));
        Sound.Play("lift", 0);
    }

    private void Tricks()
    {
        // Thirteen cards would never fit in the width a quarter of
        // the space has, so they overlap, and the number tells you
        // how many there are.
        var (at, size, step) = FanAt(3);
        // Thirteen cards share the width that three steps take in an ordinary fan, split over
        // twelve gaps. With a step of 30 pixels, each gap is 7.5 and the whole run spans 90.
        step = step * 3 / 12;
        for (int i = 0; i < 13; i++)
        {
            Spreads(null, at + new Vector2(i * step, 0), size).ZIndex = i;
        }
        // The label is centred under the run, which spans one card plus twelve gaps.
        _labels.Add((at + new Vector2((size.X + step * 12) / 2, size.Y + H * 0.032f), Words.N(65)));
        Sound.Play("deal", 0);
    }

    // Counting shows the trick, and under each card the points it
    // is worth.
    private void TrickCounted()
    {
        _labels.Clear();
        foreach (var (place, slot) in _trick)
        {
            int worth = Rules.Worth(slot.Card);
            if (worth > 0)
            {
                // Place 2 is the seat across the table.
                if (place == 2)
                {
                    // The top card is covered by the one in front
                    // of it, so the number goes beside the card
                    // instead of below it where it would land on
                    // top of the card in front.
                    _labels.Add((slot.Position + new Vector2(-H * 0.065f, slot.Size.Y / 2), Words.N(worth)));
                }
                else
                {
                    LabelOn(slot, Words.N(worth));
                }
            }
        }
        _labels.Add((Middle + new Vector2(_layout.TableAxes.X * 0.6f, 0), "+" + Words.N(Rules.TrickPoints)));
    }

    // A card where it is, not coming from anywhere, for when a whole
    // family is put on the table at once.
    private CardSlot Spreads(Card? card, Vector2 at, Vector2 size)
    {
        // A null card is drawn face down, using the default card only as a placeholder.
        var slot = NewCard(card ?? default, size, false, card == null);
        slot.Position = at;
        slot.Home = at;
        slot.Scale = new Vector2(0.8f, 0.8f);
        // The card starts small and transparent, then grows and fades in. The fade is shorter than
        // the grow, so it is fully shown before it settles.
        slot.Modulate = new Color(1, 1, 1, 0);
        var grow = slot.CreateTween().SetParallel(true);
        grow.TweenProperty(slot, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        grow.TweenProperty(slot, "modulate:a", 1f, 0.16);
        _spread.Add(slot);
        return slot;
    }

    // A number under a card, where the card is not going anywhere.
    private void LabelOn(CardSlot slot, string word, bool above = false)
    {
        float at = above ? slot.Position.Y - H * 0.04f : slot.Position.Y + slot.Size.Y + H * 0.032f;
        _labels.Add((new Vector2(slot.Position.X + slot.Size.X / 2, at), word));
    }

    private void ClearSpread()
    {
        foreach (var slot in _spread)
        {
            slot.QueueFree();
        }
        _spread.Clear();
        _labels.Clear();
    }

    private void Keep(int tricks)
    {
        for (int i = 0; i < tricks; i++)
        {
            KeepOne(i);
        }
    }

    private Vector2 KeptHome(int index)
    {
        var card = _layout.PileSize;
        float left = Seat(0).End.X + H * 0.05f;
        float room = _layout.MyCard(0, 1).Position.X - H * 0.04f - card.X - left;
        return new Vector2(
            left + index * Mathf.Min(card.X * 0.8f, room / 12),
            _layout.MyCard(0, 1).Position.Y + (CardSize.Y - card.Y) / 2);
    }

    private CardSlot KeepOne(int index)
    {
        var slot = NewCard(default, _layout.PileSize, false, true);
        slot.Position = KeptHome(index);
        // Turned on its side like the other piles, so that you can
        // see that it is a heap and not just another card.
        slot.Rotation = TableLayout.PileTurned(index) ? Mathf.Pi / 2 : 0;
        slot.ZIndex = index;
        _kept.Add(slot);
        return slot;
    }

    // A trick that was won does not stay on the table. Its cards go
    // where the pile will be, so that the pile that is growing along
    // the wall is the same trick that was just won.
    private void TakenToThePile()
    {
        // The pile index is taken before the trick is cleared and before the count grows, so the
        // flying cards land exactly where the new pile will appear.
        int index = _kept.Count;
        var at = KeptHome(index);
        foreach (var (_, slot) in _trick)
        {
            var fly = slot.CreateTween().SetParallel(true);
            fly.TweenProperty(slot, "position", at, 0.3).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            fly.TweenProperty(slot, "scale", _layout.PileSize / slot.Size, 0.3);
            fly.Chain().TweenCallback(Callable.From(slot.QueueFree));
        }
        _trick.Clear();
        _taken[0]++;
        // It is already as big as the piles along the wall, so it
        // settles there instead of growing all over again.
        GetTree().CreateTimer(0.3).Timeout += () =>
        {
            if (IsInsideTree()) KeepOne(index).Hop();
        };
        _turn = 0;
        Sound.Play("deal", 0);
    }

    private void Shows(int bid, int us, int them)
    {
        Deal(string.Empty, 0);
        _board = (bid, us, them);
        _bid = bid;
        Scored(0, 0);
    }

    private void Scored(int us, int them)
    {
        _points[0] = us;
        _points[1] = them;
    }

    private void Called(Core.Call round)
    {
        // Calling the same round again does not make the score shine again.
        if (_round == round)
        {
            return;
        }
        _round = round;
        _score.Shine();
    }

    private void Asks(int low)
    {
        _lowest = low;
        _asking = low;
    }

    // A shake back and forth of the whole view.
    private void Knock()
    {
        var home = Position;
        var wobble = CreateTween();
        foreach (var (x, y) in ShelemView.Knock)
        {
            wobble.TweenProperty(this, "position", home + new Vector2(x, y), 0.045);
        }
        // The view always returns to where it started, whatever the offsets add up to.
        wobble.TweenProperty(this, "position", home, 0.06);
    }

    // A step of the script runs after a pause, but only if no new
    // demonstration has begun by then and the view is still shown.
    private void Later(double seconds, Action then)
    {
        // The demonstration counter is captured now. If it has moved on by the time the timer
        // fires, this step belongs to an older run and is dropped.
        int token = _demo;
        GetTree().CreateTimer(seconds).Timeout += () =>
        {
            if (token != _demo || !IsInsideTree()) return;
            then();
            Settle(0.2);
        };
    }

    private void LightLater(string cards)
    {
        var wanted = cards.Split(' ').Select(C).ToHashSet();
        Later(0.9, () =>
        {
            foreach (var slot in _hand.Where(slot => wanted.Contains(slot.Card)))
            {
                slot.Won = true;
                slot.Repaint();
            }
            Sound.Play("lift", 0);
        });
    }

    private CardSlot OnTheTable(int place, string text, bool mine = false)
    {
        var rect = _layout.TrickCard(place);
        var card = NewCard(C(text), rect.Size, mine, false);
        card.Position = rect.Position;
        card.Home = rect.Position;
        card.Rotation = Mathf.DegToRad((float)GD.RandRange(-5d, 5d));
        card.ZIndex = 10 + _trick.Count;
        _trick.Add((place, card));
        return card;
    }

    private void Pickable(int place, string text) => OnTheTable(place, text, true).Playable = true;

    private void IPlay(Card card)
    {
        var slot = _hand.FirstOrDefault(slot => slot.Card == card);
        if (slot == null)
        {
            return;
        }

        _hand.Remove(slot);
        var rect = _layout.TrickCard(0);
        var played = NewCard(card, rect.Size, false, false);
        played.Position = slot.Position;
        slot.QueueFree();

        played.ZIndex = 10 + _trick.Count;
        played.GlideTo(rect.Position, Mathf.DegToRad((float)GD.RandRange(-6d, 6d)));
        _trick.Add((0, played));
        _lifted = null;
        Sound.Play("play", 0);
    }

    private void TheyPlay(int place, string text)
    {
        var row = _theirs[place];
        // The last card standing in that player's row is the one that is played. With no row left,
        // the card starts from the seat's centre.
        CardSlot? stands = row.Count > 0 ? row[^1] : null;
        if (stands != null)
        {
            row.RemoveAt(row.Count - 1);
        }

        var rect = _layout.TrickCard(place);
        var played = NewCard(C(text), rect.Size, false, false);
        played.Position = stands?.Position ?? Seat(place).GetCenter();
        stands?.QueueFree();

        played.ZIndex = 10 + _trick.Count;
        played.GlideTo(rect.Position, Mathf.DegToRad((float)GD.RandRange(-6d, 6d)));
        _trick.Add((place, played));
        Sound.Play("play", 0);
    }

    private void Taken(int place)
    {
        var at = Seat(place).GetCenter();
        foreach (var (_, slot) in _trick)
        {
            var fly = slot.CreateTween().SetParallel(true);
            fly.TweenProperty(slot, "position", at - slot.Size / 2, 0.3).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
            fly.TweenProperty(slot, "modulate:a", 0f, 0.3);
            fly.Chain().TweenCallback(Callable.From(slot.QueueFree));
        }
        _trick.Clear();
        // The winner of the trick leads next.
        _turn = place;
        // Seats with the same parity share a count. Seats 0 and 2 add to slot 0, and seats 1 and 3
        // add to slot 1.
        _taken[place % 2]++;
        Sound.Play("deal", 0);
    }

    private void Word(int place, string word, int next)
    {
        _said[place] = word;
        _turn = next;
        Sound.Play("tap", 0);
    }

    private void Bids(int place, int amount, int next)
    {
        Word(place, Words.N(amount), next);
        _bid = amount;
    }

    // The widow lies face down until it is taken.
    private void LayWidow()
    {
        for (int i = 0; i < Rules.WidowSize; i++)
        {
            var slot = NewCard(default, WidowCard, false, true);
            slot.Position = WidowHome(i);
            _widow.Add(slot);
        }
    }

    private void TakeWidow(string cards)
    {
        var taken = cards.Split(' ').Select(C).ToArray();
        // Only as many cards as both lists hold are placed. Extra names or extra widow slots are
        // ignored.
        for (int i = 0; i < taken.Length && i < _widow.Count; i++)
        {
            var slot = NewCard(taken[i], CardSize, true, false);
            slot.Position = _widow[i].Position;
            _hand.Add(slot);
        }
        foreach (var slot in _widow)
        {
            slot.QueueFree();
        }
        _widow.Clear();
        Sound.Play("deal", 0);
    }

    private void LiftAll(string cards)
    {
        var wanted = cards.Split(' ').Select(C).ToHashSet();
        foreach (var slot in _hand.Where(slot => wanted.Contains(slot.Card)))
        {
            _layingDown.Add(slot);
        }
        Sound.Play("lift", 0);
    }

    private void LayThemDown()
    {
        foreach (var slot in _layingDown)
        {
            _hand.Remove(slot);
            var laid = NewCard(default, _layout.PileSize, false, true);
            laid.Position = slot.Position;
            _laid.Add(laid);
            slot.QueueFree();
        }
        _layingDown.Clear();
        Sound.Play("deal", 0);
        // The face-down cards stay where the hand was for a moment before they become one pile.
        Later(0.35, PileTheLaid);
    }

    private void PileTheLaid()
    {
        // Nothing is kept when nothing was laid, so a second call adds no extra pile.
        if (_laid.Count == 0)
        {
            return;
        }
        foreach (var slot in _laid)
        {
            slot.QueueFree();
        }
        _laid.Clear();
        KeepOne(_kept.Count);
    }

    private void OnTapped(CardSlot slot)
    {
        // Taps are ignored while resting or when there is no step.
        if (_resting || Current is not { } step)
        {
            return;
        }
        // A step with no judge is only talk, so any tap moves on.
        if (step.Judge == null)
        {
            Advance();
            return;
        }
        if (step.Numbers != null || step.Bidding)
        {
            return; // an answer, not a card
        }
        if (step.Picks)
        {
            Try(new Act(Doing.Pick, slot.Card), slot);
        }
        else if (_hand.Contains(slot))
        {
            // The first tap lifts a card and a second tap on the same card plays it.
            if (_lifted == slot)
            {
                Try(new Act(Doing.Play, slot.Card), slot);
            }
            else
            {
                _lifted = slot;
                Sound.Play("lift", 0);
                Settle(0.15);
            }
        }
    }

    private void OnThrown(CardSlot slot, Vector2 carry, Vector2 velocity)
    {
        // A card counts as thrown if it was carried more than 60 pixels upward, released moving up
        // faster than 650 pixels a second, or flicked faster than 900 in any direction after at
        // least 15 pixels of upward travel. Y grows downward, so upward is negative.
        bool fling = carry.Y < -60 || velocity.Y < -650 || (velocity.Length() > 900 && carry.Y < -15);
        // Any drop that is not a throw, or that comes while resting or on a step that wants picks,
        // bids or numbers, sends the card back home without judging it.
        if (_resting || Current?.Judge is null || Current.Picks || Current.Bidding || Current.Numbers != null || !fling)
        {
            slot.FlyHome(0.18); // not thrown, or nothing to throw: on its way back
            return;
        }

        Try(new Act(Doing.Play, slot.Card), slot);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only the release of the left button counts, so one click advances once.
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false })
        {
            return;
        }

        // The event is consumed even when it does not advance, so it goes no further.
        AcceptEvent();
        if (!_resting && Current is { Judge: null })
        {
            Advance();
        }
    }

    private void Try(Act act, CardSlot? slot = null, Control? pressed = null)
    {
        if (_resting || Current?.Judge is not { } judge)
        {
            return;
        }

        // The judge's verdict decides the path. Wait with a line is ignored, wrong plays the miss
        // feedback, Wait alone acts without moving on, and anything else is right and moves on.
        var verdict = judge(act);

        // A verdict that waits and still has something to say is
        // not acted on at all.
        if (verdict.Wait && verdict.Line != null)
        {
            return; 
        }

        // On a wrong move nothing is done to the table. The card flies home and any lifted card
        // drops, so the learner tries again from the same state.
        if (!verdict.Right && !verdict.Wait)
        {
            Sound.Play("school-wrong", 0);
            Wrong(slot, verdict.Line ?? string.Empty);
            if (pressed != null) Shake(pressed);
            Current?.Missed?.Invoke();
            if (slot != null && _hand.Contains(slot)) slot.FlyHome(0.18);
            _lifted = null;
            Settle(0.15);
            return;
        }

        // The move is carried out before the step is finished, so the table already shows it when
        // the right feedback plays.
        Do(act, slot, pressed);

        // A step that needs more than one move stays where it is
        // until the judge is satisfied.
        if (verdict.Wait)
        {
            // While laying down, each tap only toggles a card, so it gets no right sound until the
            // whole set is judged.
            if (act.What == Doing.Pick && Current?.Laying != true)
            {
                Sound.Play("school-right", 0);
            }
            Settle(0.15);
            return;
        }

        Right(act, slot, pressed);
        // Rest sets the resting flag, which blocks further taps and throws until Advance runs when
        // the pause ends.
        Rest(Current.Rests);
        Current?.After?.Invoke();
        Settle(0.25);
    }

    // What the table does, without caring whether it was asked for
    // or replayed, so that a demonstration is the same action with
    // nothing said about it.
    private void Do(Act act, CardSlot? slot = null, Control? pressed = null)
    {
        switch (act.What)
        {
            case Doing.Play:
                IPlay(act.Card!.Value);
                break;
            case Doing.Pick:
                if (slot == null) break;
                if (Current?.Laying == true)
                {
                    // A tapped card comes up, or goes back down if
                    // it was already up.
                    if (!_layingDown.Remove(slot) && _layingDown.Count < Rules.WidowSize)
                    {
                        _layingDown.Add(slot);
                    }
                    Sound.Play("lift", 0);
                    LayRow(Current);
                    break;
                }
                slot.Won = true;
                slot.Repaint();
                slot.Hop();
                int worth = Rules.Worth(slot.Card);
                if (worth > 0 && _hand.Contains(slot))
                {
                    // In the hand the number sits above the card.
                    LabelOn(slot, Words.N(worth), above: true);
                }
                break;
            case Doing.Lay:
                // If nothing was chosen when laying down is asked for, the cards in LaidForMe are
                // lifted so that something is still laid.
                if (_layingDown.Count == 0)
                {
                    LiftAll(LaidForMe);
                }
                LayThemDown();
                _lay?.QueueFree();
                _lay = null;
                break;
            case Doing.Choose:
            case Doing.Bid:
            case Doing.Pass:
                // Only a demonstration, with no button pressed, hides the row here. A pressed
                // button's row is hidden by Swell after its animation.
                if (pressed == null)
                {
                    _row.Visible = false;
                }
                break;
            default:
                break;
        }
    }

    private void Right(Act act, CardSlot? slot, Control? pressed)
    {
        Sound.Play("school-right", 0);
        _aside = null;
        // One of the buttons got it right, so the others would
        // only show options that were not chosen.
        if (pressed != null)
        {
            Swell(pressed);
        }
        // The last card played into the trick is the one that is
        // lit up.
        if (act.What == Doing.Play && _trick.Count > 0)
        {
            _trick[^1].Item2.Won = true;
            _trick[^1].Item2.Repaint();
            _trick[^1].Item2.Hop();
        }
        if (act.What == Doing.Lay)
        {
            foreach (var laid in _laid)
            {
                laid.Hop();
            }
        }
    }

    private void Swell(Control pressed)
    {
        foreach (var sibling in _row.GetChildren(false).OfType<Control>())
        {
            if (sibling != pressed)
            {
                sibling.Visible = false;
            }
        }
        // The chosen button stops taking input, so it cannot be pressed twice while it swells.
        pressed.MouseFilter = MouseFilterEnum.Ignore;
        pressed.PivotOffset = pressed.Size / 2;
        var swell = pressed.CreateTween();
        swell.TweenProperty(pressed, "scale", new Vector2(1.18f, 1.18f), 0.16).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        swell.Parallel().TweenProperty(pressed, "modulate", new Color(1.35f, 1.2f, 0.75f, 1), 0.16);
        swell.TweenProperty(pressed, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Quad);
        swell.TweenInterval(0.5);
        swell.TweenCallback(Callable.From(() => _row.Visible = false));
    }

    private void Shake(Control pressed)
    {
        var resting = pressed.Position;
        var shake = pressed.CreateTween();
        shake.TweenProperty(pressed, "position", resting + new Vector2(-6, 0), 0.05);
        shake.TweenProperty(pressed, "position", resting + new Vector2(6, 0), 0.05);
        shake.TweenProperty(pressed, "position", resting, 0.05);
    }

    private void Wrong(CardSlot? slot, string line)
    {
        ShelemVoice.Say(line);
        _aside = Words.T(line);
        _asideLeft = 2.8;

        if (slot != null && _hand.Contains(slot))
        {
            // The shake is around the card's home, not where it is now, so a card still flying
            // back ends at rest.
            var resting = slot.Home;
            var shake = CreateTween();
            shake.TweenProperty(slot, "position", resting + new Vector2(-6, 0), 0.05);
            shake.TweenProperty(slot, "position", resting + new Vector2(6, 0), 0.05);
            shake.TweenProperty(slot, "position", resting, 0.05);
        }
        _ink.QueueRedraw();
    }

    private void Rest(double seconds)
    {
        _resting = true;
        // The same counter guard as Later, so that an old pause cannot advance a newer
        // demonstration.
        int token = _demo;
        GetTree().CreateTimer(seconds).Timeout += () =>
        {
            if (token != _demo || !IsInsideTree()) return;
            Advance();
        };
    }

    public override void _Process(double delta)
    {
        foreach (var plate in _plates)
        {
            plate.Tick(delta);
        }
        ShelemVoice.Tick();
        _ink.QueueRedraw();

        if (_banner > 0) _banner -= delta;

        if (_aside != null)
        {
            _asideLeft -= delta;
            // The written aside stays until both its time is up and the voice has finished. Then
            // the step's own line is spoken again.
            if (_asideLeft <= 0 && !ShelemVoice.Of.Speaking)
            {
                _aside = null;
                if (!_resting && Current is { } step)
                {
                    ShelemVoice.Of.Rest(step.Line);
                }
            }
        }

        var voice = ShelemVoice.Of;
        var key = _key;
        Rect2 words = default;
        if (_lesson != 0 && Current is { } shown)
        {
            words = BubbleBox(_aside ?? Words.T(shown.Line), shown.Judge == null && _aside == null).Item1;
        }
        voice.Place(key, words, Mathf.RoundToInt(H * 0.03f), _lesson != 0 && Current != null);
    }
}
