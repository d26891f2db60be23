using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The school round's voice and most of its manners. Explains itself as it
/// happens, marks the card to play with a star above the child's own hand,
/// waits for the child's tap between sentences, hints after a silence, and
/// offers the ways on once the round is over.
///
/// He moves no card of his own: here he only watches the hand so he knows
/// when to give his advice and when the round is over.
/// </summary>
public partial class SchoolRound : Control
{
    private readonly SoloTable _source;
    private readonly Func<TableLayout> _layout;
    private readonly Func<IEnumerable<CardSlot>> _hand;

    /// <summary>Whatever is waiting to be said; the child's tap ends it.</summary>
    private readonly Queue<(string, bool)> _queue = new();
    private (string text, bool seal)? _modal;

    /// <summary>Holds the table's ceremonial pause for as long as the story runs.</summary>
    private bool _holding;
    private bool _started, _starTold, _endTold;
    private Card? _star;
    private readonly IPlayerBrain _hint = Brains.Star();

    // The answers at the end, the key beside the bubble, and the nudge after
    // a silence.
    private Control? _answers;
    private readonly Button _key;
    private Rect2 _bubble;
    private double _idle;
    private double _idleFor = 7;

    public SchoolRound(SoloTable source, Func<TableLayout> layout, Func<IEnumerable<CardSlot>> hand)
    {
        _source = source;
        _layout = layout;
        _hand = hand;
        MouseFilter = MouseFilterEnum.Ignore;
        // A priority below the default 0 makes this overlay process before nodes left at 0.
        ProcessPriority = -1;
        _key = SchoolVoice.Key();
        // Positioned and shown from _Process below.
        AddChild(_key);
    }

    public override void _Process(double delta)
    {
        // The screen can turn mid-lesson; the overlay turns with it.
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        QueueRedraw();

        // The key appears only while a story is open and the bubble has been measured. _bubble is
        // set in _Draw, so it can lag the story by a frame.
        SchoolVoice.Place(_key, _bubble, Mathf.RoundToInt(_layout().Height * 0.03f), _modal is not null && _bubble.HasArea());
        // The silence clock runs only while a story sits open and the voice has stopped. The first
        // nudge comes after 7 seconds and later ones every 15. Open resets the clock to 7 for each
        // new story.
        if (_modal is null || SchoolVoice.Speaking) _idle = 0;
        else if ((_idle += delta) >= _idleFor)
        {
            _idle = 0;
            _idleFor = 15;
            SchoolVoice.Hint();
        }

        // An open story blocks everything below it, including the star and end-of-round checks,
        // until it is tapped away.
        if (_modal is not null) return;

        // Anything queued is told first, one tap at a time.
        if (_queue.Count > 0)
        {
            Open(_queue.Dequeue());
            return;
        }

        // While the table holds for a ceremony, nothing new is said.
        if (_source.Ceremonial) return;

        var view = _source.View;
        if (!_started)
        {
            // Nothing is said until the hand has been dealt.
            if (view.Hand.Count == 0) return;
            _started = true;
            _queue.Enqueue(("Now a whole little game. Five cards each, and the first side to take three tricks wins.", false));
            return;
        }
        // Game over is checked before the star, so no advice is given on a finished round.
        if (_source.GameOver) { End(); return; }

        // The card is recomputed each frame, and only while the table waits on the child's card.
        // At any other time the star is cleared.
        _star = _source.WaitingOnMyCard ? _hint.ChooseCard(view) : null;
        // The star is explained only the first time it appears.
        if (_star is not null && !_starTold)
        {
            _starTold = true;
            _queue.Enqueue(("The star shows the card I'd play if I were you. You don't have to follow it.", false));
        }
    }

    /// <summary>
    /// The round is over. Tells what happened and, after a win, marks the
    /// lesson finished and hands over the seal once.
    /// </summary>
    private void End()
    {
        _star = null;
        // End runs on every frame once the game is over. This guard makes the closing lines,
        // School.Finish and the seal happen only once.
        if (_endTold) return;
        _endTold = true;
        _queue.Enqueue((_source.WeWon
            ? "We won! You know hokm now."
            : "They got this one. Shall we play another?", false));
        if (!_source.WeWon) return;

        School.Finish(9);
        // The seal is offered once.
        if (!Session.HasSeal)
        {
            Session.HasSeal = true;
            _queue.Enqueue(("Here's my seal. You've earned it. Now come and play a real game.", true));
        }
    }

    /// <summary>Shows a story and stops everything else until the child taps it off.</summary>
    private void Open((string text, bool seal) shown)
    {
        _modal = shown;
        if (shown.seal) Sound.Play("school-seal");
        SchoolVoice.Say(shown.text, []);
        _idle = 0;
        _idleFor = 7;

        MouseFilter = MouseFilterEnum.Stop;
        // The hold is taken only if the table isn't already holding. _holding records that this
        // overlay took it, so Close releases only its own hold and never ends a ceremony the table
        // started.
        if (!_source.Ceremonial && !_source.GameOver)
        {
            // The table holds still while the story is told.
            _source.Ceremonial = true;
            _holding = true;
        }
    }

    /// <summary>
    /// The tap. Swallowed here so nothing under it plays a card, and the
    /// lesson goes back to the table.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (_modal is null) return;
        // Only a release counts as the tap. A press does not close the story.
        if (@event is not (InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }
            or InputEventScreenTouch { Pressed: false })) return;

        AcceptEvent();
        Close();
    }

    private void Close()
    {
        _modal = null;
        SchoolVoice.Hush();

        // Whatever else is queued waits its own tap.
        if (_queue.Count > 0)
        {
            // The next story opens before the hold is released, so the table stays still through a
            // whole run of queued stories.
            Open(_queue.Dequeue());
            return;
        }

        MouseFilter = MouseFilterEnum.Ignore;
        // The hold is released only after the queue is empty.
        if (_holding) _source.Ceremonial = false;
        _holding = false;
        // The end buttons appear only once the last story after game over has been tapped away.
        if (_source.GameOver) Answers();
    }

    /// <summary>
    /// What can be done from the end of a lesson. The child is never left
    /// staring at a table with nothing to press; the door back to the
    /// school is here too.
    /// </summary>
    private void Answers()
    {
        // The buttons are built once. Later calls keep the existing set.
        if (_answers is not null) return;

        var layout = _layout();
        float plate = layout.Height;
        _answers = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = Size };
        AddChild(_answers);

        var answers = new (string label, Action go)[]
        {
            ("another game", () =>
            {
                Session.Source = School.SmallGame();
                GetTree().ReloadCurrentScene();
            }),
            ("a real game", () =>
            {
                Session.Source = Keeper.Alone();
                GetTree().ReloadCurrentScene();
            }),
            ("the door", () => School.Back(GetTree())),
        };

        var size = new Vector2(plate * 0.3f, plate * 0.08f);
        float gap = plate * 0.03f;
        // The row of buttons is centred. With a height of 1000, each button is 300 wide with a 30
        // gap, so three buttons span 960 and x0 is half the width minus 480.
        float x0 = layout.Width / 2f - (size.X * answers.Length + gap * (answers.Length - 1)) / 2f;
        for (int i = 0; i < answers.Length; i++)
        {
            var (label, go) = answers[i];
            var button = Kit.Button(label, size, Mathf.RoundToInt(plate * 0.03f),
                i == 0 ? Kit.Kind.Main : Kit.Kind.Plain);
            button.Position = new Vector2(x0 + i * (size.X + gap), layout.TableCentre.Y + plate * 0.12f);
            button.Pressed += go;
            _answers.AddChild(button);
        }
    }

    public override void _Draw()
    {
        var layout = _layout();
        DrawStar(layout);
        if (_modal is not ({ } shown)) return;

        // A light wash, for readability.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.2f));

        int pad = Mathf.RoundToInt(layout.Height * 0.03f);
        float width = Mathf.Min(layout.Height * 0.8f, layout.Width * 0.5f);
        string text = Words.T(shown.text);
        // Measured over several lines, since the text wraps within the plaque.
        var lines = Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, width - pad * 1.6f,
            pad, brkFlags: TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound);
        float seal = shown.seal ? layout.Height * 0.09f : 0;
        // The height fits the speaker line, the wrapped text and padding. With a seal, it also
        // holds 2.3 seal radii.
        float plaqueHeight = lines.Y + pad * 4 + seal * 2.3f;

        // Directly under the plate.
        var plate = layout.Plate(2);
        var rect = new Rect2(new Vector2(layout.Width / 2f - width / 2f, plate.End.Y + pad), width, plaqueHeight);
        _bubble = rect;
        // The plaque's frame is kept as meta, updated only when it moves.
        if (HasMeta(Reach.Frame))
        {
            var was = (Rect2)GetMeta(Reach.Frame);
            if (was != rect) SetMeta(Reach.Frame, rect);
        }
        else SetMeta(Reach.Frame, rect);

        // The tail reaches up to the bottom edge of the plate.
        var from = new Vector2(plate.GetCenter().X, plate.End.Y);
        var to = rect.GetCenter();
        var along = (from - to).Normalized();
        var across = new Vector2(-along.Y, along.X) * pad * 0.6f;
        // The tail's base sits 45% of the plaque's shorter side from its centre, towards the
        // plate, so the wide end starts inside the box and is covered by it.
        var tail = to + along * Mathf.Min(rect.Size.X, rect.Size.Y) * 0.45f;
        // The tip stops 0.3 pad short of the plate's bottom edge.
        DrawColoredPolygon(new[] { tail + across, tail - across, from - along * pad * 0.3f }, Tiles.Plaque);

        var box = new StyleBoxFlat
        {
            BgColor = Tiles.Plaque,
            BorderColor = Tiles.Cobalt,
            ShadowColor = new Color(0, 0, 0, 0.35f),
            ShadowSize = 10,
            ShadowOffset = new Vector2(0, 4),
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(pad * 0.12f)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(pad * 0.5f));
        DrawStyleBox(box, rect);

        float inner = pad * 0.8f;
        float y = rect.Position.Y + inner;
        DrawString(Look.Bold, new Vector2(rect.Position.X + inner, y + pad * 0.8f), Words.T(School.Speaker),
            Words.Along(HorizontalAlignment.Left), rect.Size.X - inner * 2, Mathf.RoundToInt(pad * 0.8f), Tiles.RedInk);
        y += pad * 1.1f;
        SchoolVoice.DrawSaid(this, Look.Serif, new Vector2(rect.Position.X + inner, y + pad * 0.9f), text,
            Words.Along(HorizontalAlignment.Left), rect.Size.X - inner * 2, pad, Tiles.Ink);
        if (shown.seal)
        {
            var center = new Vector2(rect.GetCenter().X, y + lines.Y + pad * 0.8f + seal);
            School.DrawSeal(this, center, seal);
        }

        DrawString(Look.Serif, new Vector2(rect.Position.X, rect.End.Y - pad * 0.5f), Words.T("tap to go on"),
            Words.Along(HorizontalAlignment.Right), rect.Size.X - inner, Mathf.RoundToInt(pad * 0.7f), Tiles.InkSoft);
    }

    /// <summary>
    /// A filled star hanging just above the card he would play in the
    /// child's hand, gently turning a shade brighter and dimmer so it keeps
    /// catching the child's eye. Shown only while no story is open.
    /// </summary>
    private void DrawStar(TableLayout layout)
    {
        if (_star is not { } star || _modal is not null) return;

        // Slots can be freed while the hand changes, so freed ones are skipped. If the starred
        // card has no live slot, no star is drawn.
        var slot = _hand().FirstOrDefault(slot => slot.Card == star && GodotObject.IsInstanceValid(slot));
        if (slot is null) return;

        // This converts the slot's top-centre from global space into this overlay's local space.
        var point = GetGlobalTransform().AffineInverse()
            * (slot.GlobalPosition + new Vector2(slot.Size.X / 2f, 0));

        // The pulse runs from 0 to 1 with a period of about 2.1 seconds (2π/3). The radius swings
        // between 2.2% and 2.6% of the layout height.
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.GetTicksMsec() / 1000f * 3f);
        float r = layout.Height * (0.022f + 0.004f * pulse);
        // The star hangs 1.6 radii above the card's top edge.
        var tip = point - new Vector2(0, r * 1.6f);
        var points = new Vector2[16];
        for (int i = 0; i < 16; i++)
        {
            // The 16 points step 22.5° apart, starting straight up. Even points use the full
            // radius and odd points 0.45 of it, which makes an eight-pointed star.
            float angle = float.Pi * i / 8f - float.Pi / 2f;
            points[i] = tip + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (i % 2 == 0 ? r : r * 0.45f);
        }

        DrawCircle(tip, r * 1.5f, new Color(Tiles.Gold, 0.25f + 0.2f * pulse));
        DrawColoredPolygon(points, Tiles.Gold);
        // The first point is repeated so the outline closes.
        DrawPolyline(points.Append(points[0]).ToArray(), Tiles.Ink, 1.5f, true);
    }
}
