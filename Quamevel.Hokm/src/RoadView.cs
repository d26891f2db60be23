using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>Teaches the game as it is played. It changes nothing in the game: it speaks when a call or a
/// card is asked of the human, when tricks have been taken and when the hand ends, and it tells the
/// story's chapters. It <i>saves its place</i>, so what has been taught is taught once, and not again
/// after the next deal.</summary>
public partial class RoadView : Control
{
    private readonly SoloTable _source;
    private readonly System.Func<TableLayout> _layout;
    private readonly System.Func<IEnumerable<CardSlot>> _hand;
    private readonly int _game;
    private readonly bool _iraj;
    private readonly IPlayerBrain _hint = Brains.Star();
    private Shown? _modal;
    private bool _holding;
    private Shown? _passing;
    private System.Func<bool>? _passingGone;
    private double _passingLeft;
    private readonly Queue<Shown> _queue = new();
    private readonly HashSet<Road.Moment> _taught;
    private bool _started, _firstHand = true, _middleTold, _endTold;
    private int _handsSeen, _playedSeen;
    private Card? _star;
    private double _autoLeft;
    private Rect2 _enough;

    public RoadView(SoloTable source, System.Func<TableLayout> layout, System.Func<IEnumerable<CardSlot>> hand)
    {
        (_source, _layout, _hand) = (source, layout, hand);
        _game = source.RoadGame;
        _iraj = _game == 1;
        // The saved list is comma-separated moment names. Words that no longer parse as a
        // Road.Moment are dropped rather than failing, and duplicates collapse into the set.
        _taught = Session.Taught.Split(',', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(word => System.Enum.TryParse<Road.Moment>(word, out var moment) ? (Road.Moment?)moment : null)
            .OfType<Road.Moment>().ToHashSet();
        MouseFilter = MouseFilterEnum.Ignore;
        // Processed ahead of default-priority nodes
        ProcessPriority = -1;
        if (source.Resumed)
        {
            // A resumed game has already been opened: hands already scored count as seen, and a score
            // already at four has had its middle chapter
            _started = true;
            // When resuming, the first-hand state holds only if no hand has been scored yet. With
            // scores of 2 and 1, _handsSeen starts at 3, and HandOver waits for the total to reach
            // 4.
            _firstHand = source.ScoreUs + source.ScoreThem == 0;
            _middleTold = System.Math.Max(source.ScoreUs, source.ScoreThem) >= 4;
            _handsSeen = source.ScoreUs + source.ScoreThem;
        }
    }

    public override void _Process(double delta)
    {
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        QueueRedraw();
        // _autoLeft is set to 3 in Open, so under an automated run each plate closes after about
        // three seconds of frames.
        if (_modal is not null && _source.Auto is not null)
        {
            // Under an automated run a modal closes itself after a few seconds
            if ((_autoLeft -= delta) <= 0)
                Close();
        }
        if (_modal is not null)
            return; // One plate at a time; the rest keeps until it is spoken
        // Queued plates go before the passing line is aged, so a passing line does not count down
        // while plates are waiting.
        if (_queue.Count > 0)
        {
            Open(_queue.Dequeue());
            return;
        }
        // A passing line goes when its time is up, or as soon as what it was about is gone
        if (_passing is not null)
        {
            _passingLeft -= delta;
            // The passing line's condition is checked only while no plate is open, because Open
            // clears _passing anyway.
            if (_passingLeft <= 0 || _passingGone?.Invoke() == true)
                _passing = null;
        }

        // Nothing to teach while the table holds a ceremony
        if (_source.Ceremonial)
            return;

        var view = _source.View;
        if (!_started)
            Start(view);
        else if (_source.GameOver)
            End();
        else if (_source.HandJustOver is { } over)
            HandOver(view, over);
        else
            Watch(view);
        // Opening again in the same frame means a plate queued by Start, HandOver or End shows
        // without a frame's gap. That also lets Open hold the table before play can move.
        if (_queue.Count > 0)
            Open(_queue.Dequeue());
    }

    // --- what happens, as it happens ---

    private void Start(SeatView view)
    {
        if (view.Phase == DealPhase.NamingTrump || view.Hand.Count == 0)
            return;
        _started = true;
        if (Session.TellsTheStory && Road.StartChapter(_game) is { } open)
            _queue.Enqueue(new(Words.T(Road.ChapterLine(open)), Chapter: open));
        var hakem = Tiles.FirstHakem(_source.Flips);
        if (_iraj)
        {
            // Every house is introduced by its own line
            foreach (var word in new[] { "Fereydun", "Iraj", "Salm", "Tur" })
                _queue.Enqueue(new(Words.T(Road.HouseLine(word)), Place: 2, Speaker: Partner(view)));
        }
        else if (Tiles.House(view.Me, hakem, view.Direction) is { } mine)
            _queue.Enqueue(new(Words.T(Road.WearingLine(mine)), Place: 2, Speaker: Partner(view)));
    }

    /// <summary>The partner's house name, shown as the speaker of a plate; null when the partner has
    /// no house.</summary>
    private string? Partner(SeatView view)
    {
        var house = Tiles.House(view.Partner, Tiles.FirstHakem(_source.Flips), view.Direction);
        return house is null ? null : Words.T(house.ToUpperInvariant());
    }

    private void Watch(SeatView view)
    {
        // A call's moment is while it is asked
        if (_source.WaitingOnMyHokm)
        {
            var lines = new List<string>();
            if (Teach(Road.Moment.Hokm) is { } called)
                lines.Add(called);
            if (view.CanCallMiddle && Teach(Road.Moment.Middle) is { } middling)
                lines.Add(middling);
            if (lines.Count > 0)
                Say(string.Join("\n", lines), () => !_source.WaitingOnMyHokm);
            return;
        }

        // On the first hand the card the hint brain would play is marked with a star
        _star = _iraj && _firstHand && _source.WaitingOnMyCard
            ? _hint.ChooseCard(view) : null;

        // Read off the count of played cards: one teaching line per beat
        if (view.Played.Count != _playedSeen)
        {
            var from = _playedSeen;
            // The count is taken before any lesson is taught, so each change in the played cards
            // is read once. If several cards land between frames, the jump is still read as a
            // single beat.
            _playedSeen = view.Played.Count;
            var lines = new List<string>();
            var beat = _source.OnTable;
            if (view.Trump is { } trump)
            {
                // A trick led in another suit has been cut with trump
                if (beat.Count > 1 && beat[0].Card.Suit != trump
                    && beat.Skip(1).Any(play => play.Card.Suit == trump)
                    && Teach(Road.Moment.Trump) is { } cut)
                    lines.Add(cut);
            }
            // The fourth card played
            if (view.Played.Count >= 4 && from < 4 && Teach(Road.Moment.Taken) is { } taken)
                lines.Add(taken);
            if (lines.Count > 0)
                Say(string.Join("\n", lines), null, 4.5);
        }

        // From here the human is asked for a card, and the line waits until a card is played
        if (!_source.WaitingOnMyCard)
            return;
        var lines2 = new List<string>();
        if (_star is not null && Teach(Road.Moment.Glow) is { } star)
            lines2.Add(star);
        if (view.LedSuit is { } led)
        {
            if (view.Hand.Any(card => card.Suit == led))
            {
                // Follow is taught only when following suit is a real choice, that is, when the
                // hand holds both the led suit and another suit.
                if (view.Hand.Any(card => card.Suit != led) && Teach(Road.Moment.Follow) is { } follow)
                    lines2.Add(follow);
            }
            else if (view.PartnerIsWinning)
            {
                // When the partner is winning and the human holds no card of the led suit, the
                // Partner lesson applies only if trump is in hand. Otherwise nothing is taught for
                // this case.
                if (view.Trump is { } trump && view.Hand.Any(card => card.Suit == trump)
                    && Teach(Road.Moment.Partner) is { } held)
                    lines2.Add(held);
            }
            else if (Teach(Road.Moment.Void) is { } freer)
                lines2.Add(freer);
        }
        else if (Teach(Road.Moment.Lead) is { } lead)
            lines2.Add(lead);
        if (lines2.Count > 0)
            Say(string.Join("\n", lines2), () => !_source.WaitingOnMyCard);
    }

    private void HandOver(SeatView view, HandResult over)
    {
        var handsNow = _source.ScoreUs + _source.ScoreThem;
        // HandJustOver can stay set across many frames. The running total of both scores tells
        // whether this hand has already been handled, so the hand-end plate is queued only once
        // per hand.
        if (handsNow == _handsSeen)
            return;
        _handsSeen = handsNow;
        _star = null; // The hand is over: the star has nothing left to point at
        _passing = null; // A line from the hand just ended is not carried into the next
        var ours = over.Winner == Seats.TeamOf(view.Me);
        // A kot is taught in place of the plain win; the other beats of the hand follow on the same plate
        var lines = new List<string>();
        if (over.Kot && Teach(Road.Moment.Kot) is { } kot)
            lines.Add(kot);
        else if (ours && Teach(Road.Moment.Seven) is { } sevened)
        {
            lines.Add(sevened);
            // A won hand keeps the hokm with the team that held it
            if (_iraj && Seats.TeamOf(over.Hakem) == Seats.TeamOf(view.Me))
                lines.Add(Words.T("We won, so the hokm stays with you."));
        }
        // A hand won by the side without the hakem passes the hokm to the next seat in the table's
        // direction. That seat's house name is used if it has one, otherwise its seat name.
        if (over.Winner != Seats.TeamOf(over.Hakem)
            && Teach(Road.Moment.Passes, passesTo: Tiles.House(Seats.Next(over.Hakem, view.Direction),
                    Tiles.FirstHakem(_source.Flips), view.Direction) ?? _source.NameOf(Seats.Next(over.Hakem, view.Direction)),
                  ourHakem: Seats.TeamOf(over.Hakem) == Seats.TeamOf(view.Me)) is { } next)
            lines.Add(next);
        if (_iraj)
        {
            // A tip for the next hand, on the same plate
            lines.Add(Road.Tip(view));
        }
        if (lines.Count > 0)
            _queue.Enqueue(new(string.Join("\n", lines), Place: 2, Speaker: Partner(view)));
        // Any hand end, taught or not, ends the first hand. From then on the star is no longer
        // offered.
        _firstHand = false;

        // The middle chapter is told once, the first time either score reaches four
        if (!_middleTold && System.Math.Max(_source.ScoreUs, _source.ScoreThem) >= 4
            && Road.MiddleChapter(_game) is { } middle)
        {
            _middleTold = true;
            if (Session.TellsTheStory)
                _queue.Enqueue(new(Words.T(Road.ChapterLine(middle)), Chapter: middle));
        }
    }

    private void End()
    {
        // GameOver stays true across frames, and this guard runs Road.Finished and the last
        // chapter only once.
        if (_endTold)
            return;
        _endTold = true;
        _star = null;
        _passing = null;
        Road.Finished(_source.Seed);
        if (Session.TellsTheStory && Road.LastChapter(_game) is { } last)
            _queue.Enqueue(new(Words.T(Road.ChapterLine(last)), Chapter: last));
    }

    // --- the examples book ---

    /// <summary>The line for this lesson, or null when it has been taught already. A lesson taught is
    /// saved in the session so that it is taught <i>once</i>.</summary>
    private string? Teach(Road.Moment moment, string? passesTo = null, bool ourHakem = true)
    {
        // HashSet.Add returns false for a lesson already in the set, so a moment yields its line
        // at most once. The set is written back to the session at once, so the lesson stays taught
        // after the next deal and across views built from the same session.
        if (!_taught.Add(moment))
            return null;
        Session.Taught = string.Join(',', _taught);
        var note = Road.Line(moment, ourHakem, passesTo);
        return _iraj ? Words.T(note) : Words.Tu(note);
    }

    private void Say(string text, System.Func<bool>? gone, double seconds = 600)
    {
        _passing = new(text, Place: 2, Speaker: Partner(_source.View));
        _passingGone = gone;
        _passingLeft = seconds;
    }

    private void Open(Shown shown)
    {
        _modal = shown;
        _autoLeft = 3;
        _passing = null;
        // The modal takes the taps itself while it is open
        MouseFilter = MouseFilterEnum.Stop;
        // A modal holds the WHOLE table until it is tapped through
        if (!_source.Ceremonial)
        {
            // The table is held only if it was free. _holding records that this view took it, so
            // Close releases only a hold this view made and never one a ceremony already had.
            _source.Ceremonial = true;
            _holding = true;
        }
    }

    private void Close()
    {
        _modal = null;
        _enough = default;
        // Chaining straight into the next queued plate keeps the table held and the taps captured.
        // Releasing here would let play move on between two plates.
        if (_queue.Count > 0)
        {
            Open(_queue.Dequeue());
            return;
        }
        MouseFilter = MouseFilterEnum.Ignore;
        // The hold is released only after the queue is empty. _holding is cleared either way, so a
        // later Open can take the table again.
        if (_holding)
            _source.Ceremonial = false;
        _holding = false;
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A modal's taps are handled here and nowhere else
        if (_modal is null)
            return;

        var tap = @event is InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }
            || @event is InputEventScreenTouch { Pressed: false };
        if (!tap)
            return;
        AcceptEvent();
        // A tap on "no more story" under a chapter turns the story off
        var pos = @event is InputEventMouseButton m ? m.Position
            : ((InputEventScreenTouch)@event).Position;
        // _enough is set only while a chapter is drawn and is reset in Close. A tap on a plain
        // plate, or before the first draw, therefore cannot turn the story off. The 8-pixel growth
        // makes the small underlined words easier to hit.
        if (_modal.Chapter > 0 && _enough.HasArea() && _enough.Grow(8).HasPoint(pos))
        {
            Session.TellsTheStory = false;
            // Every chapter still waiting is dropped; the other plates keep their order
            var kept = _queue.Where(shown => shown.Chapter == 0).ToArray();
            _queue.Clear();
            foreach (var shown in kept)
                _queue.Enqueue(shown);
        }
        Close();
    }

    // --- the paintings ---

    public override void _Draw()
    {
        var layout = _layout();
        DrawStar(layout); // Under every plate: it points AT a card, it never speaks
        if (_modal is { } shown)
        {
            // A chapter darkens the table more than a plate does
            DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, shown.Chapter > 0 ? 0.45f : 0.2f));
            if (shown.Chapter > 0)
                DrawChapter(layout, shown);
            else
                DrawLine(layout, shown, waits: true);
        }
        else if (_passing is { } passing)
        {
            DrawLine(layout, passing, waits: false);
        }
    }

    /// <summary>A pulsing star over the card the human is pointed to. It shows where, and nothing
    /// more: the plate beside says why.</summary>
    private void DrawStar(TableLayout layout)
    {
        // The star is hidden while any plate is open, since the darkened plate is drawn over the
        // table.
        if (_star is not Card star || _modal is not null)
            return;
        // A slot freed by the engine may still be listed, so only live instances are matched.
        var slot = _hand().FirstOrDefault(slot => slot.Card == star && GodotObject.IsInstanceValid(slot));
        if (slot is null)
            return; // The card is no longer in the hand: the star has nothing to point at
        var at = GetGlobalTransform().AffineInverse() * (slot.GlobalPosition + new Vector2(slot.Size.X / 2f, 0));
        // beat runs from 0 to 1. At 3 radians per second one pulse lasts about 2.1 seconds, and
        // the radius swings between 2.2% and 2.6% of the layout height.
        var beat = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 3f);
        var radius = layout.Height * (0.022f + 0.004f * beat);
        var centre = at - new Vector2(0, radius * 1.6f); // Just above the card
        var points = new Vector2[16];
        for (var i = 0; i < points.Length; i++)
        {
            // Sixteen points step by π/8, starting straight up. Even points sit on the outer
            // radius and odd points at 45% of it, which makes an eight-pointed star.
            var angle = Mathf.Pi * i / (points.Length / 2) - Mathf.Pi / 2;
            points[i] = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? radius : radius * 0.45f);
        }
        DrawCircle(centre, radius * 1.5f, new Color(Tiles.Gold, 0.25f + 0.2f * beat));
        DrawColoredPolygon(points, Tiles.Gold);
        // Appending the first point closes the outline, because DrawPolyline does not join its
        // ends.
        DrawPolyline(points.Append(points[0]).ToArray(), Tiles.Ink, 1.5f, antialiased: true);
    }

    private void DrawChapter(TableLayout layout, Shown shown)
    {
        var band = layout.Height * 0.5f;
        // The picture is capped at 70% of the width and its height is then fitted to keep 3:2.
        // With a height of 1000 and a width of 800, band starts at 500, wide is min(750, 560) =
        // 560, and band becomes about 373.
        var wide = Mathf.Min(band * 1.5f, layout.Width * 0.7f); // A 3:2 picture
        band = wide / 1.5f;
        // The picture sits 62% of its height above the table centre, leaving room for the plate
        // beneath it.
        var box = new Rect2(layout.TableCentre - new Vector2(wide / 2, band * 0.62f), wide, band);
        if (Tiles.Chapter(shown.Chapter) is { } painting)
        {
            // The painting sits in a dark frame with its own shadow
            var frame = new StyleBoxFlat { BgColor = Tiles.DayCobalt, ShadowColor = new Color(0, 0, 0, 0.45f), ShadowSize = 16 };
            DrawStyleBox(frame, box.Grow(layout.Height * 0.008f));
            DrawTextureRect(painting, box, false);
        }
        // ONE type size for the whole of this: the lines and the refusal beside them
        var letters = FontSize(layout);
        var wide2 = TableLayout.Corners && layout.Narrow
            ? Mathf.Min(wide, layout.Width - 2 * layout.BesideChairs) : wide;
        var high = Look.Serif.GetMultilineStringSize(shown.Text, HorizontalAlignment.Left, wide2 - letters * 1.6f, letters).Y;
        var plate = new Rect2(box.Position.X + (wide - wide2) / 2, box.End.Y + layout.Height * 0.02f, wide2, high + letters * 2.9f);
        DrawPlate(plate, shown.Text, null, layout, Words.T("tap to go on"));
        var sized = Mathf.RoundToInt(letters * 0.7f);
        var refuse = Words.T("no more story");
        var width = Look.Serif.GetStringSize(refuse, HorizontalAlignment.Left, -1, sized).X;
        // The tap area is stored during drawing, so _GuiInput hit-tests where the refusal was last
        // painted.
        _enough = new Rect2(plate.Position.X + letters * 0.8f, plate.End.Y - letters * 1.2f, width, letters);
        DrawString(Look.Serif, new Vector2(_enough.Position.X, plate.End.Y - letters * 0.5f), refuse, HorizontalAlignment.Left, -1, sized, Tiles.RedInk);
        DrawLine(new Vector2(_enough.Position.X, plate.End.Y - letters * 0.38f),
            new Vector2(_enough.End.X, plate.End.Y - letters * 0.38f), new Color(Tiles.RedInk, 0.6f), 1f);
    }

    private void DrawLine(TableLayout layout, Shown shown, bool waits)
    {
        var letters = FontSize(layout);
        // The width a plate wants, and the height it takes at a size
        var wide = Mathf.Min(layout.Height * 0.72f, layout.Width * 0.46f);
        float High(int letters) =>
            Look.Serif.GetMultilineStringSize(shown.Text, HorizontalAlignment.Left, wide - letters * 1.6f, letters).Y
            + letters * (shown.Speaker != null ? 2.9f : 1.8f) + (waits ? letters * 1.1f : 0);
        // On a narrow corners table a plate at a side seat is fitted to the room beside it, and its
        // type shrinks until it clears the neighbouring plate
        var beside = TableLayout.Corners && layout.Narrow && shown.Place is 2 or 3;
        if (beside)
        {
            var cardLeft = layout.TableCentre.X;
            var cardRight = layout.Width - cardLeft;
            var room = (shown.Place == 2 ? cardRight : cardLeft) - layout.Safe - letters
                - layout.Chooser.X / 2 - layout.Height * 0.015f;
            // If the room beside the seat is less than 26% of the height, the plate is not fitted
            // there and goes back to its seat's normal placement.
            beside = room >= layout.Height * 0.26f; // Below this, a plate keeps its usual place
            if (beside)
            {
                wide = Mathf.Min(wide, room);
                var neighbour = layout.PlateDrawn(layout.Plate(shown.Place == 2 ? 1 : 0));
                var ceiling = neighbour.Position.Y - layout.Height * 0.01f;
                // Type shrinks one size at a time but never below 72% of normal, so 28 stops at
                // 20. At that floor the plate may still overlap its neighbour.
                var least = Mathf.RoundToInt(letters * 0.72f);
                while (letters > least)
                {
                    var own = layout.Plate(shown.Place);
                    if (own.End.Y + letters + High(letters) <= ceiling)
                        break;
                    letters--;
                }
            }
        }
        var high = High(letters);
        Vector2 cap = Vector2.Zero;
        Rect2 box;
        if (shown.Place >= 0)
        {
            var seat = layout.Plate(shown.Place);
            var at = shown.Place switch
            {
                2 => new Vector2(seat.GetCenter().X - wide / 2, seat.End.Y + letters),
                1 => new Vector2(seat.Position.X - wide - letters, seat.GetCenter().Y - high / 2),
                3 => new Vector2(seat.End.X + letters, seat.GetCenter().Y - high / 2),
                _ => new Vector2(seat.End.X + letters, seat.Position.Y - high * 0.6f),
            };
            // Fitted beside a side seat, the plate goes BELOW that seat's plate
            if (beside)
                at = new Vector2(seat.GetCenter().X - wide / 2, seat.End.Y + letters);
            box = new Rect2(at, wide, high);
            cap = shown.Place switch
            {
                _ when beside => new Vector2(seat.GetCenter().X, seat.End.Y),
                2 => new Vector2(seat.GetCenter().X, seat.End.Y),
                1 => new Vector2(seat.Position.X, seat.GetCenter().Y),
                3 => new Vector2(seat.End.X, seat.GetCenter().Y),
                _ => new Vector2(seat.End.X, seat.GetCenter().Y),
            };
        }
        else
        {
            var floor = layout.Width / 2 - wide / 2;
            var status = layout.Status; // A plate sits just above the table's own message
            box = new Rect2(new Vector2(floor, status.Position.Y - high - letters), wide, high);
        }
        // A seat's own plate must not run off-screen next to it
        var edge = layout.Safe + letters;
        // Clamping keeps the plate inside the safe margin on every side.
        box.Position = new Vector2(Mathf.Clamp(box.Position.X, edge, Size.X - edge - box.Size.X),
            Mathf.Clamp(box.Position.Y, edge, Size.Y - edge - box.Size.Y));
        // A plate with no seat keeps cap at zero and draws no pointer.
        if (cap != Vector2.Zero) // Which seat it is: the plate's mouth points at it
        {
            var midpoint = box.GetCenter();
            var toward = (cap - midpoint).Normalized();
            var across = new Vector2(-toward.Y, toward.X) * letters * 0.6f;
            // The pointer's base sits 45% of the shorter side from the centre, inside the plate,
            // and its tip stops 0.3 type sizes short of the seat.
            var join = midpoint + toward * Mathf.Min(box.Size.X, box.Size.Y) * 0.45f;
            DrawColoredPolygon(new[] { join + across, join - across, cap - toward * letters * 0.3f }, Tiles.Plaque);
        }
        DrawPlate(box, shown.Text, shown.Speaker, layout, waits ? Words.T("tap to go on") : null, letters);
    }

    /// <summary>THE ONE READING PLATE: every beat that says something to be read is this plate. The
    /// speaker's NAME is set in bold in its own colour; the words underneath are the same serif
    /// everywhere.</summary>
    private void DrawPlate(Rect2 box, string text, string? speaker, TableLayout layout, string? foot, int? size = null)
    {
        // A plate that waits for a tap stores where it stands, and stores it again whenever it moves
        if (foot is not null && (!HasMeta(Reach.Frame) || GetMeta(Reach.Frame).AsRect2() != box))
            SetMeta(Reach.Frame, box);
        var letters = size ?? FontSize(layout);
        var frame = new StyleBoxFlat
        {
            BgColor = Tiles.Plaque, BorderColor = Tiles.Cobalt,
            ShadowColor = new Color(0f, 0f, 0f, 0.35f), ShadowSize = 10, ShadowOffset = new Vector2(0, 4),
            AntiAliasing = true
        };
        // The border is at least 2 pixels thick, so it stays visible at small type sizes.
        frame.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(letters * 0.12f)));
        frame.SetCornerRadiusAll(Mathf.RoundToInt(letters * 0.5f));
        DrawStyleBox(frame, box);
        var y = box.Position.Y + letters * 0.8f;
        if (speaker is not null)
        {
            var text1 = speaker;
            DrawString(Look.Bold, new Vector2(box.Position.X + letters * 0.8f, y + letters * 0.8f),
                text1, Words.Along(HorizontalAlignment.Left),
                box.Size.X - letters * 1.6f, Mathf.RoundToInt(letters * 0.8f), Tiles.RedInk);
            y += letters * 1.1f;
        }
        DrawMultilineString(Look.Serif, new Vector2(box.Position.X + letters * 0.8f, y + letters * 0.9f),
            text, Words.Along(HorizontalAlignment.Left), box.Size.X - letters * 1.6f, letters, -1, Tiles.Ink);
        if (foot is not null)
            DrawString(Look.Serif, new Vector2(box.Position.X, box.End.Y - letters * 0.5f), foot,
                HorizontalAlignment.Right, box.Size.X - letters * 0.8f, Mathf.RoundToInt(letters * 0.7f), Tiles.InkSoft);
    }

    /// <summary>
    /// The type size is 2.8% of the layout height. A height of 1000 gives 28.
    /// </summary>
    private static int FontSize(TableLayout layout) => Mathf.RoundToInt(layout.Height * 0.028f);

    /// <summary>What it paints. <see cref="Place"/> is the seat its plate's cap points at, or -1 for a
    /// plate with no seat. A chapter is <b>narrated</b> and holds the table; a moment is shown and waits.</summary>
    private sealed record Shown(string Text, int Chapter = 0, int Place = -1, string? Speaker = null);
}
