using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using QuamevelCards = Quamevel.Cards;

namespace Quamevel.Hokm;

/// The classroom: lessons that teach the game step by step on a table.
public partial class SchoolView : Control
{
    /// The first lesson: how tricks add up to rounds and rounds to a whole game. The table of
    /// each step is laid by the score drill.
    private List<Step> Counting()
    {
        // Shuffled once, when the lesson is built, not each time the step is laid.
        var drill = new ScoreDrill { view = this, asks = Shuffled(new List<int> { 0, 3, 1 }) };
        var steps = new List<Step>
        {
            new Step { Line = "The first side to take seven tricks wins the round.", Lay = drill.ShowSevenFour },
            new Step { Line = "And the first side to win seven rounds wins the whole game.", Lay = drill.ShowRounds },
        };

        // A kot spelled out, the sort of thing a new player finds in the middle of their
        // first game. Just the one possible answer
        steps.Add(new Step { Line = "If one side takes seven tricks and the other takes none at all, that's called a kot. A kot counts as two rounds.",
            Lay = drill.ShowSevenNil, Named = word => Same(word, Term("kot")) ? LitTheirs : null });

        steps.Add(new Step { Line = "If the Hakem's side loses a round, somebody else becomes the Hakem.",
                Named = drill.FindHakem,
                Lay = drill.ShowHakemMove });

        steps.Add(new Step {
                Line = "Is this a kot?", Named = word => Same(word, Term("kot")) ? LitTheirs : null,
                Lay = drill.Ask,
                Tap = drill.Answer
            });

        return steps;
    }

    /// The score in the middle of the table: tricks taken while no round has been won yet,
    /// rounds after that.
    private void DrawTricks(CanvasItem on)
    {
        var pile = _layout.PileSize*1.2f;
        var centre = _layout.TableCentre;
        var size = Mathf.RoundToInt(_layout.Height*0.05f);

        void Row(int count, float middleX, Color band)
        {
            // Once rounds are being counted, an empty row says nothing.
            if (count == 0 && _roundsOurs + _roundsTheirs > 0) return;
            if (band == Tiles.RankBlack && Lit == LitTheirs) Halo(on, new Vector2(middleX, centre.Y - pile.Y*0.15f), pile.Y*0.95f);

            var step  = pile.X*0.55f;
            // With at least one card counted, width is (count − 1) steps plus one card; with none
            // it is one card's width, so the number stays centred.
            var width = (Mathf.Max(count, 1) - 1)*step + pile.X;
            var left  = middleX - width/2;

            for (var i = 0; i < count; i++)
            {
                var pad = new Rect2(left + i*step, centre.Y - pile.Y/2f, pile.X, pile.Y);
                var mat = new StyleBoxFlat { BgColor = Tiles.DayCobalt, BorderColor = band, ShadowColor = new Color(0, 0, 0, 0.3f), ShadowSize = 3 };
                mat.SetBorderWidthAll(2);
                mat.SetCornerRadiusAll(3);
                on.DrawStyleBox(mat, pad);
                on.DrawRect(pad.Grow(-pile.X*0.18f), new Color(Tiles.Gold, 0.5f), false, 1f);
            }

            on.DrawString(Look.Bold, new Vector2(middleX - size, centre.Y - pile.Y*0.8f), Words.N(count),
                HorizontalAlignment.Center, size*2, size, band == Tiles.RankBlack ? OnTable : band);
        }

        void Rounds(int won, float middleX, Color colour)
        {
            var step   = _layout.Height*0.018f;
            // Spacing is capped so that seven markers starting three steps left of middleX stay
            // clear of the table's centre line.
            var along  = MathF.Min(step*2.8f, (Mathf.Abs(middleX - centre.X) - step - _layout.Height*0.014f)/3f);
            var x      = middleX - along*3f;

            // Always seven markers, one per round needed to win the game; the first `won` are
            // filled and the rest faint.
            for (var i = 0; i < 7; i++)
            {
                var where = new Vector2(x + i*along, centre.Y);
                on.DrawCircle(where, step, i < won ? colour : new Color(colour, 0.15f), true, -1, true);
                on.DrawArc(where, step, 0, MathF.PI*2, 24, colour, 1.5f, true);
            }

            on.DrawString(Look.Bold, new Vector2(middleX - size, centre.Y - step*2.6f), Words.N(won),
                HorizontalAlignment.Center, size*2, size, colour);
        }

        // Tricks are shown until the first round is won by either side; after that only rounds.
        if (_roundsOurs + _roundsTheirs == 0)
        {
            Row(_ours, centre.X - _layout.TableAxes.X*0.45f, Tiles.RankRed);
            Row(_theirs, centre.X + _layout.TableAxes.X*0.45f, Tiles.RankBlack);
        }
        else
        {
            Rounds(_roundsOurs, centre.X - _layout.TableAxes.X*0.45f, Tiles.RankRed);
            Rounds(_roundsTheirs, centre.X + _layout.TableAxes.X*0.45f, OnTable);
        }
    }

    /// Empties the table, so each step is drawn over a table that holds nothing but what that
    /// step is about.
    private void Clear()
    {
        // Cards are freed and the list emptied together, so the list never holds freed nodes.
        foreach (var card in _cards) card.QueueFree(); _cards.Clear();
        _glowing.Clear();
        _swept.Clear(); _shownCards.Clear(); _shown = null; _asideNamed = null;
        foreach (var thing in _laid) thing.QueueFree();
        _laid.Clear();
        _discs.Clear();
        _green.Clear();
        _red.Clear();
        _carried = null;
        _extra = null;
        _trump = null;
        // Turn and Hakem marks are reset, since a step lays its own.
        foreach (var plate in _plates) { plate.IsTurn = false; plate.IsHakem = false; plate.QueueRedraw(); }
    }

    private CardSlot Lay(QuamevelCards.Card card, Vector2 at, float angle = 0)
    {
        var slot = new CardSlot { Card = card, Size = _layout.Card, Position = at, Home = at, Rotation = angle, MouseFilter = MouseFilterEnum.Ignore };
        _board.AddChild(slot);
        _cards.Add(slot);
        return slot;
    }

    /// One card into the trick from a seat. With a delay it fades in at the seat and flies to
    /// the pile; without one it is laid straight in the pile.
    private CardSlot Played(int place, QuamevelCards.Card card, double after)
    {
        var pile = _layout.TrickCard(place);
        var edge = Seat(place).GetCenter() - _layout.Card/2f;
        // With a delay the card starts at the seat; without one it is laid straight in the pile.
        var slot = Lay(card, after > 0 ? edge : pile.Position);
        if (after > 0)
        {
            // Starts invisible so it does not show at the seat before its delay runs out.
            slot.Modulate = new Color(1, 1, 1, 0);
            var tween = slot.CreateTween();
            tween.TweenInterval(after);
            tween.TweenProperty(slot, "modulate", Colors.White, 0.05);
            tween.Parallel().TweenProperty(slot, "position", pile.Position, 0.32).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            slot.Hop(0.32, after, 0.6f);
        }

        return slot;
    }

    /// A hand fanned along the bottom, one slot per card.
    private List<CardSlot> Hand(IReadOnlyList<QuamevelCards.Card> cards)
    {
        var made = new List<CardSlot>();

        for (var i = 0; i < cards.Count; i++)
        {
            var spot = _layout.MyCard(i, cards.Count);
            made.Add(Lay(cards[i], spot.Position, _layout.MyCardAngle(i, cards.Count)));
        }

        return made;
    }

    /// Where card i of n sits in a row across the table, between the side plates, at height y.
    private Vector2 InRow(int i, int n, float y, float spread)
    {
        var room  = _layout.Plate(1).Position.X - _layout.Plate(3).End.X - _layout.Card.X*0.3f;
        // Cards overlap at most by spread times the card width, and closer still when n cards
        // would not fit between the side plates. One card takes no step.
        var step  = n <= 1 ? 0 : Mathf.Min(_layout.Card.X*spread, (room - _layout.Card.X)/(n - 1));
        return new Vector2(_layout.Width/2f - ((n - 1)*step + _layout.Card.X)/2f + i*step, y);
    }

    /// Where a hand of a single card is laid.
    private Vector2 TheOne() => _layout.MyCard(0, 1).Position;

    /// Moves a card to a new home and angle.
    private void Fly(CardSlot slot, Vector2 to, float angle)
    {
        slot.Home = to;
        var tween = slot.CreateTween();
        tween.TweenProperty(slot, "position", to, 0.3).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(slot, "rotation", angle, 0.3);
        slot.Hop(0.3, 0, 0.5f);
        // Moved to the last child so the flying card is drawn over the rest.
        _board.MoveChild(slot, -1);
    }

    /// Up, golden, out of the line.
    private void Lift(CardSlot slot)
    {
        slot.Lifted = true;
        Glow(slot);
        slot.CreateTween().TweenProperty(slot, "position", slot.Home + new Vector2(0, -_layout.Height*0.035f), 0.15).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        slot.Repaint();
    }

    /// Shows the trump suit on the table.
    private void ShowHokm(QuamevelCards.Suit suit) { _trump = suit; _extra = DrawHokm; }

    private void DrawHokm(CanvasItem on)
    {
        if (_trump is not { } suit) return;
        var size   = _layout.Height*0.055f;
        var middle = new Vector2(_layout.Safe + _layout.Width*0.1f, _layout.Height*0.25f);
        if (Lit == LitHokm) Halo(on, middle, size*1.4f);
        PaintSuitDisc(on, new Rect2(middle - new Vector2(size, size), size*2, size*2), suit);
        var step = Mathf.RoundToInt(_layout.Height*0.03f);
        on.DrawString(Look.Bold, new Vector2(middle.X - size*2, middle.Y - size*1.25f),
            Words.T(LitHokm), HorizontalAlignment.Center, size*4, step, OnTable);
    }

    /// A suit on a cream disc: the suit's picture when there is one, otherwise drawn art in red
    /// or black.
    private static void PaintSuitDisc(CanvasItem on, Rect2 where, QuamevelCards.Suit suit)
    {
        var at     = where.GetCenter();
        var radius = where.Size.X/2;
        on.DrawCircle(at + new Vector2(0, radius*0.06f), radius, new Color(0, 0, 0, 0.25f), true, -1, true);
        on.DrawCircle(at, radius, Tiles.DayCobalt, true, -1, true);
        on.DrawCircle(at, radius*0.9f, Tiles.Cream, true, -1, true);
        on.DrawArc(at, radius*0.8f, 0, MathF.PI*2, 48, Tiles.Gold, Mathf.Max(1, radius*0.04f), true);

        if (Tiles.Mark(suit) is { } mark)
        {
            // The mark is one radius high, with its width kept to the texture's own proportions.
            var drawn = radius*1;
            var wide  = drawn*mark.GetWidth()/mark.GetHeight();
            on.DrawTextureRect(mark, new Rect2(at - new Vector2(wide, drawn)/2, wide, drawn), false);
            return;
        }
        SuitArt.Draw(on, suit, at, radius, suit is QuamevelCards.Suit.Hearts or QuamevelCards.Suit.Diamonds ? Tiles.RankRed : Tiles.RankBlack, false);
    }

    private static void PaintSpot(CanvasItem on, Rect2 where)
    {
        var mat = new StyleBoxFlat { BgColor = new Color(Tiles.Cream, 0.35f), BorderColor = new Color(Tiles.Cobalt, 0.5f) };
        mat.SetBorderWidthAll(2);
        mat.SetCornerRadiusAll(Mathf.RoundToInt(where.Size.X*0.06f));
        on.DrawStyleBox(mat, where);
    }

    private void Wrong(CardSlot slot, string line, params object[] args)
    {
        Aside(line, args);
        var tween = slot.CreateTween();
        // The shake is taken from the card's current angle and returns to it, so a fanned card
        // keeps its tilt.
        var level = slot.Rotation;
        for (var i = 0; i < 3; i++)
        {
            tween.TweenProperty(slot, "rotation", level + 0.08f, 0.05);
            tween.TweenProperty(slot, "rotation", level - 0.08f, 0.05);
        }
        tween.TweenProperty(slot, "rotation", level, 0.05);
    }

    /// Says something beside the step's own line, held for at least four seconds.
    private void Aside(string line, params object[] args)
    {
        // A new aside replaces any pointer left by the one before.
        Unshow();
        _asideNamed = null;
        _aside = School.Capital(Words.T(line, args));
        _asideLeft = 4d;
        SchoolVoice.Say(line, args, 0.35);
        QueueRedraw();
    }

    private static void Pale(CardSlot slot) => slot.Modulate = new Color(1, 1, 1, 0.4f);

    private void Glow(CardSlot slot) => _glowing.Add(slot);

    /// Shakes a seat's plate for a moment.
    private void Shake(int place) => _shaking[place] = 0.45;

    /// A right answer: a sound, a glow and a hop.
    private void Right(CardSlot slot)
    {
        Sound.Play("school-right");
        Glow(slot);
        slot.Hop(0.4, 0, 1.1f);
        slot.Repaint();
        Unsay();
    }

    private void Unsay()
    {
        if (_aside == null) return;
        _aside = null;
        _asideNamed = null;
        Unshow();
        // Once the aside is over, the step's own line is spoken again.
        if (_at >= 0 && _at < _steps.Count) SchoolVoice.Rest(_steps[_at].Line, _steps[_at].Args);
    }

    /// Waits a moment before going on.
    private void Later(Action then, double seconds = 0.9)
    {
        _pause = seconds;
        _afterPause = then;
    }

    private void Judge(Hit hit)
    {
        // Nothing is judged while a pause is running, so a second tap during the one-second wait
        // after a right answer cannot skip a step.
        if (_at < 0 || _at >= _steps.Count || _pause > 0) return;
        var step = _steps[_at];
        // A step with no tap rule treats any touch at all as "go on".
        if (step.Tap == null)
        {
            NextStep();
            return;
        }

        var verdict = step.Tap(hit);
        if (verdict == Verdict.Wrong) Sound.Play("school-wrong");
        // Anything other than Done, including a wrong answer, leaves the step where it is.
        if (verdict != Verdict.Done) return;
        Sound.Play("school-right");
        Unsay();
        Later(NextStep, 1);
    }

    // --- Touch ------------------------------------------------------------------

    /// Drags a carried card, or judges a tap on a disc, a card, a plate or the bare table.
    public override void _GuiInput(InputEvent @event)
    {
        // A carried card follows the pointer by the offset it was gripped at, so it does not jump
        // to centre itself under the finger.
        if (@event is InputEventMouseMotion motion && _carried is { } held) { AcceptEvent(); held.Position = motion.Position - _grip; return; }
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } click) return;
        AcceptEvent();
        Stirred();
        var at = click.Position;
        // A press only picks up a card; judging waits for the release, so a drag and a tap both
        // end in one place.
        if (click.Pressed) { TakeHold(at); return; }
        // Releasing a carried card always drops it, even when it lands nowhere; the drop decides
        // whether it is judged or sent home.
        if (_carried is { } card) { _carried = null; Drop(card, at); return; }
        if (_wordsOpen) { _wordsOpen = false; QueueRedraw(); return; }
        if (_lesson == 0) return;
        // Discs are checked before cards, cards before plates, and the bare table last, so
        // whatever is on top of the pile of hit areas wins.
        foreach (var (rect, id, _) in _discs) if (rect.HasPoint(at)) { Judge(new Hit(null, -1, id)); return; }
        if (TopCard(at) is { } pressed) { Judge(new Hit(pressed, -1, -1)); return; }
        for (var i = 0; i < 4; i++) if (_plates[i].Visible && new Rect2(_plates[i].Position, _plates[i].Size).HasPoint(at)) {Judge(new Hit(null, i, -1)); return;}
        Judge(new Hit(null, -1, -1));
    }

    /// The topmost dealt card under this point.
    private CardSlot TopCard(Vector2 at)
    {
        // Children are walked from last to first because the last child is drawn on top; only
        // cards this view dealt count, not other children of the board.
        for (var i = _board.GetChildCount() - 1; i >= 0; i--)
            if (_board.GetChild(i) is CardSlot slot && _cards.Contains(slot) && new Rect2(slot.Position, slot.Size).HasPoint(at)) return slot;
        return null;
    }

    /// With --carry right (or anything else) on the command line, drags the step's card onto a
    /// disc of its own suit (or of another), as a test would.
    private void CarryFromTheCommandLine(double delta)
    {
        // Runs at most once per lesson run, and only on a step that lets cards be carried.
        if (_carryDone || _at < 0 || _at >= _steps.Count || _steps[_at].Carries is not { } carries || _pause > 0) return;
        var said = Launch.Said;
        var end  = Array.IndexOf(said, "--carry");
        if (end < 0 || end + 1 >= said.Length) return;
        // Waits 0.8 seconds into the step, so the card has been laid before it is picked up.
        if ((_carryWait += delta) < 0.8) return;

        _carryDone  = true;
        var card = _cards.FirstOrDefault(carries);
        if (card == null) return;
        var right = said[end + 1] == "right";
        // "right" picks a disc of the card's own suit, anything else a disc of another suit; only
        // disc ids 0 to 3 index Families. First throws if no such disc exists.
        var disc = _discs.First(d => d.Item2 >= 0 && d.Item2 < 4 && (Families[d.Item2] == card.Card.Suit) == right);
        TakeHold(card.Position + card.Size/2);
        card.Position = disc.Item1.GetCenter() - card.Size/2;
        // TakeHold set the card as carried; it is cleared here so the next motion event does not
        // drag it back.
        _carried = null;
        Drop(card, disc.Item1.GetCenter());
    }

    private void TakeHold(Vector2 at)
    {
        // A card can be picked up only when no pause or open word list is in the way and the
        // step's carry rule accepts that card.
        if (_wordsOpen || _pause > 0 || _at < 0 || _at >= _steps.Count || _steps[_at].Carries is not { } carries
            || TopCard(at) is not { } card || !carries(card)) return;

        _carried = card;
        _grip = at - card.Position;
        Sound.Play("lift");
        // Moved to the last child so it is drawn over the other cards while carried.
        _board.MoveChild(card, -1);
        card.Air = 0.6f;
    }

    /// The disc under wherever the card was let go, if there is one there at all.
    private void Drop(CardSlot card, Vector2 at)
    {
        card.Air = 0f;
        foreach (var (rect, id, _) in _discs)
            if (rect.Grow(rect.Size.X*0.35f).HasPoint(at))
            {
                Sound.Play("play");
                Judge(new Hit(card, -1, id));
                return;
            }

        // A drop on no disc sends the card back and is never judged.
        Home(card);
    }

    /// Back to where the card was dealt.
    private static void Home(CardSlot card)
    {
        var tween = card.CreateTween();
        tween.TweenProperty(card, "position", card.Home, 0.25).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.Parallel().TweenProperty(card, "rotation", 0f, 0.25);
    }

    /// A disc ringed red or green after an answer, and haloed while it is being named.
    private void Tint(CanvasItem on, Rect2 where, int id)
    {
        if (Lit == LitPile(id)) Halo(on, where.GetCenter(), where.Size.X*0.66f);
        // Red rings last while their timer runs in _process; green ones stay until the table is
        // cleared.
        var colour = _red.ContainsKey(id) ? Tiles.RankRed : _green.Contains(id) ? new Color("2e8b3a") : null as Color?;
        if (colour is not {} c) return;
        var middle = where.GetCenter();
        var radius = where.Size.X/2;
        on.DrawCircle(middle, radius*1.22f, new Color(c, 0.3f), true, -1, true);
        on.DrawArc(middle, radius*1.04f, 0, MathF.PI*2, 48, c, Mathf.Max(3, radius*0.14f), true);
    }

    public override void _Process(double delta)
    {
        foreach (var plate in _plates) plate.Tick(delta);

        // One reach spot over each disc.
        while (_reachDiscs.Count < _discs.Count) { var spot = new ReachSpot(); AddChild(spot); _reachDiscs.Add(spot); }
        for (var i = 0; i < _reachDiscs.Count; i++)
        {
            _reachDiscs[i].Visible = i < _discs.Count && Reach.On;
            if (i < _discs.Count)
            {
                _reachDiscs[i].Position = _discs[i].Item1.Position;
                _reachDiscs[i].Size     = _discs[i].Item1.Size;
            }
        }
        if (_banner > 0) _banner -= delta;
        _again.Visible = !_wordsOpen && _lesson is >= 1 and <=8;
        _skip.Visible  = _again.Visible && School.Done(_lesson);
        CarryFromTheCommandLine(delta);

        // Keys are copied first because entries are removed while the loop runs.
        foreach (var key in _red.Keys.ToArray()) if ((_red[key] -= delta) <= 0) _red.Remove(key);
        // The aside stays up until both its four seconds have run out and the voice has stopped
        // speaking, so a long line is never cut off mid-sentence.
        if (_asideLeft > 0) _asideLeft -= delta;
        if (_aside != null && _asideLeft <= 0 && !SchoolVoice.Speaking) Unsay();
        var aside = Said();
        var guide = _key;
        var where = aside.HasValue ? BubbleBox(aside.Value.Item1, aside.Value.Item2) : new Rect2();
        SchoolVoice.Place(guide, where, FontSize, aside.HasValue && !_wordsOpen && !_leaving);
        Nudge(delta, aside.HasValue ? aside.Value.Item1 : null);
        Point(aside.HasValue ? aside.Value.Item1 : null);
        if (_pause > 0)
        {
            _pause -= delta;
            // The pending action is cleared before it runs, so it may start another pause.
            if (_pause <= 0 && _afterPause is { } then) { _afterPause = null; then(); }
        }

        var view = GetViewportRect().Size;
        if (Size != view)
        {
            Size = view;
            _board.Size  = Size;
            _ink.Size    = Size;
            _layout      = TableLayout.Of(this, false);
            // The layout is rebuilt and the current step laid again, because every position comes
            // from the old size.
            if (_at >= 0 && _at < _steps.Count) _steps[_at].Lay?.Invoke(); // Re-lay the step for the new size.
        }

        // Plates follow their seats, shaken while they are being pointed at.
        for (var i = 0; i < 4; i++)
        {
            var spot  = Seat(i);
            var shove = 0f;
            if (_shaking[i] > 0)
            {
                _shaking[i] = Math.Max(0, _shaking[i] - delta);
                // The shake narrows as its 0.45-second timer runs down, moving at most 5% of the
                // seat's width.
                shove = Mathf.Sin((float)_shaking[i]*70)*spot.Size.X*0.05f*(float)(_shaking[i]/0.45);
            }

            _plates[i].Position = spot.Position + new Vector2(shove, 0);
            _plates[i].Size     = spot.Size;
        }

        QueueRedraw();
        _ink.QueueRedraw();
    }

    public override void _Draw()
    {
        DrawGround();
        if (_lesson == 0) return;
        if (TableLayout.Tiles) Tables.DrawRing(this,
                                                  Tables.Worn("turquoise", ""), new Rect2(_layout.TableCentre - _layout.TableAxes, _layout.TableAxes*2f),
                                                  null, null, true, 0);
        foreach (var (rect, id, paint) in _discs) { Tint(this, rect, id); paint(this, rect); }
        _extra?.Invoke(this);
        // Glowing cards may have been freed since they were added, so each is checked before it is
        // drawn.
        foreach (var card in _glowing)
            if (GodotObject.IsInstanceValid(card))
            {
                var bar = new StyleBoxFlat { BgColor = new Color(Tiles.Gold, 0.9f), ShadowColor = new Color(Look.GoldBright, 0.7f), ShadowSize = 16, AntiAliasing = true };
                bar.SetCornerRadiusAll(Mathf.RoundToInt(card.Size.X*0.08f));
                // The transform is set to the card's centre and angle so the glow turns with the
                // card, then reset for whatever is drawn next.
                DrawSetTransform(card.Position + card.Size/2, card.Rotation);
                DrawStyleBox(bar, new Rect2(-card.Size/2, card.Size).Grow(card.Size.X*0.05f));
                DrawSetTransform(Vector2.Zero);
            }
    }

    private static string LitPile(int id) => $"pile:{id}";

    /// The name of what is being pointed at, when it is a name.
    private string Lit => _shown as string;

    /// Whether a spoken word is this name, ignoring Persian vowel marks, the tatweel and a
    /// trailing 's.
    private static bool Same(string said, string name)
    {
        // Drops Arabic harakat (U+064B to U+0652) and the tatweel, so a word matches with or
        // without its vowel marks.
        static string Bare(string word) => new(word.Where(c => c is not (>= '\u064b' and <= '\u0652') and not '\u0640').ToArray());
        said = Bare(said);
        // Both a straight and a curly apostrophe are accepted.
        if (said.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || said.EndsWith("’s", StringComparison.OrdinalIgnoreCase)) said = said[..^2];
        return string.Equals(said, Bare(name), StringComparison.OrdinalIgnoreCase);
    }

    /// What the glossary calls one by its English name, so a prompt in its own terms matches in
    /// either.
    private static string Term(string english)
    {
        var entry = School.Glossary.FirstOrDefault(entry => entry.StartsWith(english + ":", StringComparison.Ordinal));
        // Without a glossary entry, the English word itself is used.
        return entry == null ? english : Words.T(entry).Split(':')[0].Trim();
    }

    /// Where the Hakem is sitting, if the step has put him anywhere.
    private object HakemSeat()
    {
        for (var i = 0; i < 4; i++) if (_plates[i].IsHakem) return i;
        return null;
    }

    /// Points at a seat, a name or some cards: a seat's plate lights up and shakes, cards glow
    /// and hop.
    private void Show(object thing)
    {
        // An empty list of cards counts as pointing at nothing.
        if (thing is IReadOnlyList<CardSlot> { Count: 0 }) thing = null;
        // Any list of cards is treated as the same as another, so a list already shown is not
        // replaced while it glows.
        if (Equals(thing, _shown) || (thing is IReadOnlyList<CardSlot> && _shown is IReadOnlyList<CardSlot>)) return;

        // While the voice is still speaking, a fresh pointer is not cleared straight away.
        if ((Time.GetTicksMsec() - _shownAt)/1000.0 < 1.2 && thing == null && SchoolVoice.Speaking) return;
        _shownAt = Time.GetTicksMsec();
        Unshow();
        _shown = thing;
        if (thing is int id)
        {
            // The seat's own turn mark is kept so that clearing the pointer can restore it.
            _shownWasTurn = _plates[id].IsTurn;
            _plates[id].IsTurn = true;
            _plates[id].QueueRedraw();
            Shake(id);
        }
        else if (thing is IReadOnlyList<CardSlot> cards)
        {
            foreach (var card in cards)
                if (GodotObject.IsInstanceValid(card) && _glowing.Add(card))
                {
                    _shownCards.Add(card);
                    card.Hop(0.3, 0, 0.6f);
                }
        }
    }
}
