/*
 * Runs an interactive pasur tutorial: Begin loads a lesson's steps, Show lays out each step's
 * cards and has the tutor speak its line, and taps, clicks and throws all lead into Try, which
 * asks the step's Judge for a Verdict. A right verdict plays the move out, and Rest then schedules
 * Advance, which shows the next step or, after the last, calls Next to record the lesson and open
 * the following one (or the game scene after lesson nine). The step index, the lifted card, the
 * picked floor cards, the resting flag and the _demo counter are shared by all of these. Every
 * Show bumps _demo, so timers started by an earlier step see they are stale and do nothing. One
 * overlay, _ink, paints the speech bubble, sorting targets, point captions, lesson marks and the
 * opening banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Pasur.Core;
using Takes = Quamevel.Pasur.Core.Takes;

namespace Quamevel.Hokm;

/// <summary>
/// The pasur school: nine short lessons played with the cards face up, a tutor's line for each step.
/// </summary>
public partial class PasurSchoolView : Control
{
    /// <summary>
    /// Outcome of judging one attempted move. Right accepts it. Wait means the selection is
    /// incomplete, so the player keeps picking with no complaint. Anything else carries a format
    /// line and its arguments, shown as a correction.
    /// </summary>
    readonly record struct Verdict(bool Right, bool Wait, string? Line = null, object[]? Args = null)
    {
        public static Verdict Yes => new(true, false);
        public static Verdict Hold => new(false, true);
        public static Verdict No(string line, params object[] args) => new(false, false, line, args);
    }

    /// <summary>
    /// One stage of a lesson. Line and Args are spoken and drawn in the bubble, and Lay puts the
    /// step's cards out when it is shown. Judge decides moves. Plays marks a step that expects
    /// action without a judge: the sorting step and the answer buttons. A step with neither
    /// advances on any tap or click.
    /// </summary>
    sealed class Step
    {
        public string Line = string.Empty;
        public object[] Args = Array.Empty<object>();
        /// <summary>
        /// Called with the held card and the floor cards it would take; null taken means the card
        /// is laid on open floor.
        /// </summary>
        public Func<Card, IReadOnlyList<Card>?, Verdict>? Judge;
        public bool Plays;
        public Action? Lay;
    }

    float W => Size.X;
    float H => Size.Y;
    /// <summary>
    /// Floor cards are 90% and pile or score cards 55% of the hand card size, all read live from
    /// the current layout.
    /// </summary>
    Godot.Vector2 CardSize => _layout.Card;
    Godot.Vector2 FloorSize => _layout.Card * 0.9f;
    Godot.Vector2 SmallSize => _layout.Card * 0.55f;

    /// <summary>
    /// Rebuilt on every resize, so every size and position derived from it follows the window.
    /// </summary>
    TableLayout _layout;
    Control _cards;
    Control _top;
    Drawn _ink;
    Button _key;
    /// <summary>
    /// Stays null when tiles are off, which is why LayOut checks it before positioning.
    /// </summary>
    Drawn? _ring;
    readonly SeatPlate[] _plates = new SeatPlate[2];
    /// <summary>
    /// Lesson number 1-9; DrawTitle and DrawBanner index PasurSchool.Lessons with _lesson - 1, so
    /// it must be set before the first draw.
    /// </summary>
    int _lesson;
    List<Step> _steps = [];
    /// <summary>
    /// Index into _steps; once it reaches the count, Current is null.
    /// </summary>
    int _at;
    /// <summary>
    /// The hand card last tapped or thrown; Settle raises it and Try clears it after a right move.
    /// </summary>
    CardSlot? _lifted;
    /// <summary>
    /// A correction that replaces the tutor's line in the bubble until _asideLeft runs out and the
    /// voice has stopped.
    /// </summary>
    string? _aside;
    double _asideLeft;
    /// <summary>
    /// Set by Rest while a finished move plays out; blocks all input until the next Show.
    /// </summary>
    bool _resting;
    /// <summary>
    /// Seconds left on the opening banner; DrawBanner fades it over its last 0.4 s.
    /// </summary>
    double _banner;
    Rect2 _numbersPile;
    Rect2 _facesPile;
    /// <summary>
    /// Counts cards dropped on the sorting piles so each new one draws above the last; Clear resets
    /// it.
    /// </summary>
    int _pileCount;
    CardSlot? _surMark;
    /// <summary>
    /// Generation counter bumped by each Show. Timers in Demo and Rest capture it and do nothing if
    /// it has moved.
    /// </summary>
    int _demo;

    /// <summary>
    /// Which lesson (1-9) to open the school at; read once, then cleared.
    /// </summary>
    public static int Opening { get; set; }

    /// <summary>
    /// Card nodes by role. _gone holds cards played out of hand and floor but still on screen until
    /// Clear frees them. _pile is the lesson-nine scoring row, _laid the answer buttons, _picked
    /// the floor cards selected so far, and _counts the captions DrawCounts paints.
    /// </summary>
    readonly List<CardSlot> _hand = [];
    readonly List<CardSlot> _floor = [];
    readonly List<CardSlot> _gone = [];
    readonly List<CardSlot> _pile = [];
    readonly List<Control> _laid = [];
    readonly List<CardSlot> _picked = [];
    readonly List<(Vector2 At, string Text)> _counts = [];

    /// <summary>
    /// Two lesson-nine piles as space-separated codes for Card.Parse: the first is counted with the
    /// player, the second is asked about.
    /// </summary>
    const string TaughtPile = "2C 3C 5C 6C 8C 9C KC 10D AS JH 4H 7D";
    const string AskedPile = "4C 6C 9C QC AC 10D AD JS 3H 8S 5H KD";

    /// <summary>
    /// Order matters. The TableLayout flags are set before TableLayout.Of reads them. Dress adds
    /// the backdrop layer before the card layer so it draws beneath. _top gets ZIndex 30 so
    /// buttons, plates and the overlay stay above cards.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Corners = false;
        _layout = TableLayout.Of(this, false);

        Dress();
        _cards = Layer();
        _top = Layer();
        _top.ZIndex = 30;

        _ink = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Paint = (on, _) => DrawOver(on) };
        _ink.SetAnchorsPreset(LayoutPreset.FullRect);
        _top.AddChild(_ink);

        _key = PasurVoice.Of.Key();
        _top.AddChild(_key);

        Furnish();
        // Furnish adds its buttons after the key, so the key is moved back to the end to draw
        // above them.
        _top.MoveChild(_key, -1);

        // The lesson comes from Opening, overridden by a number after "--pasur-school" on the
        // command line. A value outside 1-9, or none at all (0), falls back to PasurSchool.Next();
        // for example "--pasur-school 12" opens whatever Next() returns. Opening is cleared so a
        // later visit doesn't reuse it.
        var start = Opening;
        var said = System.Array.IndexOf(Launch.Said, "--pasur-school");
        if (said >= 0 && said + 1 < Launch.Said.Length && int.TryParse(Launch.Said[said + 1], out var chosen)) start = chosen;
        Opening = 0;
        Begin(start is >= 1 and <= 9 ? start : PasurSchool.Next());

        // Capture tooling may jump to a step (--step N, 1-based). Ordinary runs never use it.
        var at = System.Array.IndexOf(Launch.Said, "--step");
        // Only a step within 1..count is accepted; it replaces the first step that Begin has
        // already shown.
        if (at >= 0 && at + 1 < Launch.Said.Length && int.TryParse(Launch.Said[at + 1], out var step) && step >= 1 && step <= _steps.Count)
        {
            _at = step - 1;
            _banner = 0; // straight to the lesson; the banner would block the screenshot
            Show();
        }

        // On resize, rebuild the layout and snap everything to the new positions without
        // animation.
        Resized += () =>
        {
            _layout = TableLayout.Of(this, false);
            LayOut();
        };
        GoBack.On(this, () => { Leave(); return true; }); // Android back = the human's cancel
        Shot.Take(this, Launch.Said);
        Sound.Wake();
        Sound.Music(null);
        TreeExiting += PasurVoice.Hush;
    }

    /// <summary>
    /// A full-screen, mouse-ignoring container. Children draw in the order they are added, so later
    /// layers sit above earlier ones.
    /// </summary>
    Control Layer()
    {
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    // ----- the room -----

    void Dress()
    {
        // The layer is added before the early return, so with tiles off it still exists and stays
        // beneath the card layer.
        var layer = Layer();
        if (!Tiles.On) return;
        var floor = Tables.Ground("tile");
        if (floor != null)
            layer.AddChild(new TextureRect
            {
                Texture = floor,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                AnchorRight = 1, AnchorBottom = 1,
            });
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        // Painted at the ring control's own size, which LayOut sets from RingRect.
        _ring.Paint = (p, s) => Tables.DrawRing(p, "tile", new Rect2(Godot.Vector2.Zero, s), null, null, true);
        layer.AddChild(_ring);
    }

    public override void _Draw()
    {
        // The cloth behind the table, drawn only with tiles off.
        if (Tiles.On) return;
        Look.DrawCloth(this, Size);
        Look.DrawVignette(this, Size);
    }

    /// <summary>The felt's ring, enlarged about its centre.</summary>
    Rect2 RingRect
    {
        get
        {
            var felt = _layout.RingRect;
            var size = felt.Size * 1.15f;
            return new Rect2(felt.GetCenter() - size / 2f, size);
        }
    }

    /// <summary>
    /// Adds the exit button, the "next lesson" button and two seat plates. Index 0 is the human at
    /// South and index 1 the tutor at North, matching the seat order LayOut assumes.
    /// </summary>
    void Furnish()
    {
        var back = Tiles.RoundPiece("button", H * 0.085f, Tiles.DrawExit);
        back.Position = new Godot.Vector2(_layout.Safe + H * 0.03f, H * 0.03f);
        back.Pressed += Leave;
        _top.AddChild(back);

        var next = Kit.Button("next lesson", new Godot.Vector2(H * 0.3f, H * 0.065f), Mathf.RoundToInt(H * 0.027f), Kit.Kind.Plain);
        next.Position = new Godot.Vector2(W - _layout.Safe - H * 0.33f, H - H * 0.095f);
        // Calls Next without finish, so skipping ahead does not record the lesson as done.
        next.Pressed += () => Next();
        _top.AddChild(next);

        for (var i = 0; i < 2; i++)
        {
            var mine = i == 0;
            var name = mine ? Session.Name : "Fereydun";
            var plate = new SeatPlate { Seat = mine ? Seat.South : Seat.North, IsMe = mine, PlayerName = name, OnTiles = TableLayout.Tiles, OnCloth = TableLayout.Cloth, MouseFilter = MouseFilterEnum.Ignore, Avatar = mine ? FaceArt.Of(FaceArt.Mine) : FaceArt.Of(School.KingName(Suit.Spades)) };
            _plates[i] = plate;
            _top.AddChild(plate);
        }
        LayOut();
    }

    /// <summary>
    /// Repositions everything that depends on the window: ring, plates, the two sorting targets,
    /// and every card via Settle(0), which places them without animation.
    /// </summary>
    void LayOut()
    {
        if (_ring != null)
        {
            _ring.Position = RingRect.Position;
            _ring.Size = RingRect.Size;
            _ring.QueueRedraw();
        }
        for (var i = 0; i < 2; i++)
        {
            var seat = i == 0 ? Seat.South : Seat.North;
            var plate = _layout.Plate(seat);
            _plates[i].Position = plate.Position;
            _plates[i].Size = plate.Size;
            _plates[i].QueueRedraw();
        }
        var centre = RingRect.GetCenter();
        // Each sorting target is 2.4 small-card widths by 2 small-card heights, centred a quarter
        // of the ring's width left or right of the ring centre and nudged down by H*0.04.
        var pile = new Godot.Vector2(SmallSize.X * 2.4f, SmallSize.Y * 2f);
        _numbersPile = new Rect2(centre + new Godot.Vector2(-RingRect.Size.X * 0.25f - pile.X / 2f, -pile.Y / 2f + H * 0.04f), pile);
        _facesPile = new Rect2(centre + new Godot.Vector2(RingRect.Size.X * 0.25f - pile.X / 2f, -pile.Y / 2f + H * 0.04f), pile);
        Settle(0);
        _ink.QueueRedraw();
    }

    /// <summary>The human's card at its home in the hand.</summary>
    Godot.Vector2 HandHome(int i, int count)
    {
        var card = _layout.MyCard(i, count);
        return card.Position;
    }

    float HandAngle(int i, int count) => _layout.MyCardAngle(i, count);

    /// <summary>
    /// Lays floor cards in one row centred on the ring, 1.1 floor widths apart. With 3 cards the
    /// offsets are -1, 0 and +1 steps; with 4 they are -1.5, -0.5, 0.5 and 1.5.
    /// </summary>
    Godot.Vector2 FloorHome(int i, int count)
    {
        var step = FloorSize.X * 1.1f;
        var centre = RingRect.GetCenter() + new Godot.Vector2(0, H * 0.03f);
        return new Godot.Vector2(centre.X + (i - (count - 1) / 2f) * step - FloorSize.X / 2f, centre.Y - FloorSize.Y / 2f);
    }

    Godot.Vector2 PileHome => new(W - _layout.Safe - W * 0.12f, H * 0.62f);

    // Lifted = this card was last tapped in hand.
    void Settle(double seconds)
    {
        for (var i = 0; i < _hand.Count; i++)
        {
            var card = _hand[i];
            var at = HandHome(i, _hand.Count);
            if (card == _lifted) at.Y -= CardSize.Y * 0.2f;
            card.Home = at;
            card.HomeAngle = HandAngle(i, _hand.Count);
            if (!card.Dragging) Glide(card, at, seconds, card.HomeAngle);
        }
        for (var i = 0; i < _floor.Count; i++)
        {
            var card = _floor[i];
            var at = FloorHome(i, _floor.Count);
            if (_picked.Contains(card)) at.Y -= FloorSize.Y * 0.12f;
            card.Home = at;
            Glide(card, at, seconds);
        }
        // Floor cards light up when the lifted card can take them.
        var lifted = _lifted?.Card;
        // Floor cards light up when they belong to any capture option Takes.Options finds for the
        // lifted card with target 11; a jack instead lights every floor card but kings and queens.
        // Nothing lights while no judge is active or during a rest.
        var yes = lifted != null && Judging
            ? Takes.Options(lifted.Value, Floor, 11).SelectMany(option => option).ToHashSet()
            : new HashSet<Card>();
        if (lifted is { Rank: Rank.Jack } && Judging)
            yes = Floor.Where(c => c.Rank is not (Rank.King or Rank.Queen)).ToHashSet();
        foreach (var card in _hand)
        {
            // Hand cards look playable only while a judge is active or during the sorting step.
            card.Playable = Judging || CarryStep;
            card.Lifted = card == _lifted;
            card.Repaint();
        }
        foreach (var card in _floor)
        {
            card.Playable = yes.Contains(card.Card);
            card.Lifted = _picked.Contains(card);
            card.Repaint();
        }
    }

    /// Glide, or - asked for no time at all - settle silently in the same call.
    static void Glide(CardSlot slot, Godot.Vector2 to, double seconds, float angle = 0f)
    {
        if (seconds <= 0) { slot.Settle(); slot.Position = to; slot.Rotation = angle; return; }
        slot.GlideTo(to, angle, seconds);
    }

    /// <summary>
    /// Builds a new list of the floor's cards on each read, so callers can filter it freely.
    /// </summary>
    IReadOnlyList<Card> Floor => _floor.Select(slot => slot.Card).ToList();
    Step? Current => _at < _steps.Count ? _steps[_at] : null;
    /// <summary>
    /// False during a rest, so highlights and floor judging stop while a finished move plays out.
    /// </summary>
    bool Judging => Current?.Judge != null && !_resting;
    /// <summary>
    /// True only for lesson one's sorting step, where cards are carried onto piles rather than
    /// judged.
    /// </summary>
    bool CarryStep => _lesson == 1 && Current?.Plays == true && !_resting;

    /// <summary>Start lesson 1-9: its own hand, its own floor, the judging that goes with it.</summary>
    void Begin(int lesson)
    {
        _lesson = lesson;
        _steps = Lesson(lesson);
        _at = 0;
        _banner = 2.2;
        Sound.Play("page");
        Show();
    }

    /// <summary>The current step: put its cards out, say its line, take its answer.</summary>
    void Show()
    {
        _aside = null;
        _resting = false;
        _lifted = null;
        _picked.Clear();
        _counts.Clear();
        _demo++;
        Current?.Lay?.Invoke();
        if (Current is { } step) PasurVoice.Say(step.Line, step.Args);
        Settle(0.25);
        _ink.QueueRedraw();
    }

    /// <summary>Move to the next step, or finish the lesson when there are no more.</summary>
    void Advance()
    {
        _at++;
        if (_at >= _steps.Count) Next(true);
        else Show();
    }

    /// <summary>Finish: save the lesson, then lead into its game - the game itself, or the next lesson.</summary>
    void Next(bool finish = false)
    {
        if (finish) PasurSchool.Finish(_lesson);
        if (_lesson >= 9)
        {
            PasurView.Next = PasurSolo.School();
            GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
        }
        else Begin(_lesson + 1);
    }

    void Leave() => GetTree().ChangeSceneToFile("res://scenes/Door.tscn");

    static Card C(string text) => Card.Parse(text);

    // ----- the table -----

    void Deal(string hand, string floor)
    {
        Clear();
        foreach (var text in hand.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            _hand.Add(NewCard(C(text), CardSize, mine: true));
        foreach (var text in floor.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            _floor.Add(NewCard(C(text), FloorSize, mine: false));
        Settle(0);
        // Cards fade in and slide up to their places.
        foreach (var card in _hand.Concat(_floor))
        {
            var home = card.Home;
            card.Position = home + new Godot.Vector2(0, H * 0.04f);
            card.Modulate = new Color(1, 1, 1, 0);
            var tween = card.CreateTween();
            tween.TweenProperty(card, "modulate:a", 1f, 0.2);
            tween.Parallel().TweenProperty(card, "position", home, 0.25).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
        Sound.Play("deal");
    }

    /// <summary>A taken card makes for the score pile and is no longer part of the table.</summary>
    static void Away(CardSlot one, Godot.Vector2 to)
    {
        one.MouseFilter = MouseFilterEnum.Ignore;
        one.Playable = false;
        one.Home = to;
        one.Repaint();
        one.GlideTo(to, 0, 0.35);
    }

    /// <summary>The tutor shows a move: the cards light up, then - if shown - the card is played.</summary>
    void Demo(string card, string? taken, bool show = true)
    {
        var token = _demo;
        var held = _hand.FirstOrDefault(slot => slot.Card == C(card));
        if (held == null) return;
        var takes = taken == null
            ? new List<CardSlot>()
            : taken.Split(' ').Select(text => _floor.FirstOrDefault(slot => slot.Card == C(text))).OfType<CardSlot>().ToList();
        GetTree().CreateTimer(0.9).Timeout += () =>
        {
            if (token != _demo || !IsInstanceValid(held)) return;
            foreach (var one in takes.Append(held)) { one.Won = true; one.Repaint(); }
            Sound.Play("lift");
        };
        if (!show) return;
        GetTree().CreateTimer(2.2).Timeout += () =>
        {
            if (token != _demo || !IsInstanceValid(held)) return;
            Sound.Play("play");
            _hand.Remove(held);
            // With nothing taken, the card joins the floor row, shrinks to floor size, and Settle
            // makes room for it.
            if (takes.Count == 0)
            {
                _floor.Add(held);
                held.CreateTween().TweenProperty(held, "scale", FloorSize / held.Size, 0.3);
                Settle(0.3);
                return;
            }
            // The held card glides onto the first taken card, offset and tilted 0.12 rad. After
            // 0.8 s every card of the capture shrinks and flies to the score pile.
            held.GlideTo(takes[0].Position + new Godot.Vector2(FloorSize.X * 0.18f, -FloorSize.Y * 0.1f), 0.12f, 0.3);
            var to = PileHome;
            foreach (var one in takes.Append(held))
            {
                _floor.Remove(one);
                _gone.Add(one);
                var slot = one;
                var tween = slot.CreateTween();
                tween.TweenInterval(0.8);
                // The unscaled rect is positioned so its centre lands at PileHome plus half a
                // small card. With the pivot at the centre (set in NewCard), the shrunk card then
                // fills exactly the small-card spot at PileHome.
                tween.TweenCallback(Callable.From(() => Away(slot, to + SmallSize / 2f - slot.Size / 2f)));
                tween.Parallel().TweenProperty(slot, "scale", SmallSize / slot.Size, 0.35).SetDelay(0.8);
            }
        };
    }

    /// <summary>Takes every card, pile card, answer button and sur mark off the table.</summary>
    void Clear()
    {
        foreach (var slot in _hand.Concat(_floor).Concat(_gone)) slot.QueueFree();
        _hand.Clear();
        _floor.Clear();
        _gone.Clear();
        foreach (var slot in _pile) slot.QueueFree();
        _pile.Clear();
        foreach (var control in _laid) control.QueueFree();
        _laid.Clear();
        _surMark?.QueueFree();
        _surMark = null;
        _pileCount = 0;
    }

    /// <summary>
    /// The pivot is the card's centre so scale tweens shrink it in place. Only hand cards get the
    /// throw handler; floor cards answer to taps alone.
    /// </summary>
    CardSlot NewCard(Card card, Godot.Vector2 size, bool mine)
    {
        var slot = new CardSlot { Card = card, Size = size, PivotOffset = size / 2f };
        slot.Tapped += _ => OnTapped(slot);
        if (mine) slot.Thrown += (_, carry, velocity) => OnThrown(slot, carry, velocity);
        _cards.AddChild(slot);
        return slot;
    }

    // ----- the lessons -----

    List<Step> Lesson(int lesson) => lesson switch
    {
        1 => new List<Step>
        {
            new() { Line = "In pasur every card has a number. The ace is one, and the others are the number on them.",
                Lay = () => Deal(string.Empty, "AS 2H 5C 9D 10S") },
            new() { Line = "The king, the queen and the jack have no number. Each of them plays its own way, and you'll see how.",
                Lay = () => Deal(string.Empty, "KC QH JS") },
            new() { Line = "Drag each card onto its pile: numbers on one side, faces on the other.", Plays = true,
                Lay = () => Deal("AH 7S KD 4C QS JD", string.Empty) },
        },
        2 => new List<Step>
        {
            new() { Line = "Here's the heart of the game: your card and the cards you take have to add up to eleven.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "You have a 7 and there's a 4 on the floor. Seven and four make eleven, so your 7 takes the 4.",
                Lay = () => { Deal("7H", "4C"); Demo("7H", "4C"); } },
            new() { Line = "Which floor card can your {0} take? Tap your card, then tap that one.", Args = new object[] { 8 },
                Lay = () => Deal("8S", "5C 3H 9D"),
                Judge = (held, taken) => SumJudge(held, taken, [C("3H")], "{0} and {1} make {2}, not eleven.") },
        },
        3 => new List<Step>
        {
            new() { Line = "One card can take several at once, as long as they all add up to eleven together.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "A 5 takes a 2 and a 4 together, because five and two and four make eleven.",
                Lay = () => { Deal("5D", "2S 4H"); Demo("5D", "2S 4H"); } },
            new() { Line = "Take as many cards as you can with your {0}.", Args = new object[] { 5 },
                Lay = () => Deal("5C", "2D 9C 4S"),
                Judge = (held, taken) => SumJudge(held, taken, [C("2D"), C("4S")], "Those add up to {0}. With your card it has to come to eleven.") },
        },
        4 => new List<Step>
        {
            new() { Line = "Sometimes there's more than one way to make eleven. You choose which cards to take.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Take the way with better cards. Clubs are worth a lot at the end.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Your {0} has two ways. Take the one with the club in it.", Args = new object[] { 6 },
                Lay = () => Deal("6H", "2D 5C 9H 3S"),
                Judge = (held, taken) =>
                {
                    // Tapping the card twice with no capture hands in null; Hold leaves the step
                    // waiting rather than scolding.
                    if (taken == null) return Verdict.Hold;
                    // The ! assumes the held card has a number, which holds for the 6 dealt in
                    // this step.
                    var total = Takes.Value(held)!.Value + taken.Sum(card => Takes.Value(card) ?? 0);
                    // Below eleven the player may still be picking, so Hold keeps the selection;
                    // for example 6 + 2 = 8 waits for the 3.
                    if (total < 11) return Verdict.Hold;
                    // Here {0} is the held value and {1} the picks; for example 6 with the 9 gives
                    // "6 and 9 make 15, not eleven."
                    if (total > 11) return Verdict.No("{0} and {1} make {2}, not eleven.", Takes.Value(held)!.Value, taken.Sum(card => Takes.Value(card) ?? 0), total);
                    // Exactly eleven: 6 + 5 of clubs passes, while 6 + 2 + 3 is a valid take with
                    // no club and gets the gentle correction.
                    return taken.Any(card => card.Suit == Suit.Clubs)
                        ? Verdict.Yes
                        : Verdict.No("That works too, but the other way has a club in it.");
                } },
        },
        5 => new List<Step>
        {
            new() { Line = "The jack is the broom. It takes everything on the floor, except the kings and the queens.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Keep your jack for when the floor is full.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Sweep the floor with your jack. Tap it twice.",
                Lay = () => Deal("JS", "3H KD 8C QS 6D"),
                Judge = (_, taken) => taken == null ? Verdict.No("Sweep the floor with your jack. Tap it twice.") : Verdict.Yes },
            new() { Line = "See? The king and the queen stayed where they were." },
        },
        6 => new List<Step>
        {
            new() { Line = "A king takes only a king, and a queen only a queen. One at a time.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Take the queen with your queen.",
                Lay = () => Deal("QH", "KS 5D QC"),
                Judge = (_, taken) => taken == null
                    ? Verdict.No("Take the queen with your queen.")
                    : taken.All(card => card.Rank == Rank.Queen) ? Verdict.Yes : Verdict.No("A queen can only take a queen.") },
        },
        7 => new List<Step>
        {
            new() { Line = "When your card can take nothing, you lay it on the floor.",
                Lay = () => { Deal("3D", "KC 9S"); Demo("3D", null); } },
            new() { Line = "Even when it can take, you may lay it instead. Sometimes that's the smarter move.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Take the 6 here and only the 5 is left on the floor. Then a 6 in my hand clears it.",
                Lay = () => { Deal("5C", "6S 5H"); Demo("5C", "6S", show: false); } },
            new() { Line = "Lay your {0} on the floor: tap your card, then an empty spot on the floor.", Args = new object[] { 5 },
                Lay = () => Deal("5C", "6S 5H"),
                Judge = (_, taken) => taken == null ? Verdict.Yes : Verdict.No("Take the 6 here and only the 5 is left on the floor. Then a 6 in my hand clears it.") },
        },
        8 => new List<Step>
        {
            new() { Line = "Take every card on the floor at once and that's a sur. A sur is worth five points.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "A jack never makes a sur, and there's no sur in the last deal.",
                Lay = () => Deal(string.Empty, string.Empty) },
            new() { Line = "Clear the floor and make a sur.",
                Lay = () => Deal("9D", "AC AH"),
                Judge = (held, taken) => SumJudge(held, taken, [C("AC"), C("AH")], "{0} and {1} make {2}, not eleven.") },
            new() { Line = "Sur! It lies crosswise on your pile so everyone can see it.", Lay = MarkSur },
        },
        _ => new List<Step> // counting a named pile
        {
            new() { Line = "When the pack runs out, we count what each of us took.", Lay = () => LayPile(TaughtPile) },
            new() { Line = "Seven clubs or more: seven points.", Lay = () => { LayPile(TaughtPile); CountOn(TaughtPile, clubs: true); } },
            new() { Line = "The ten of diamonds: three. The two of clubs: two.", Lay = () => { LayPile(TaughtPile); CountOn(TaughtPile, clubs: true, tens: true); } },
            new() { Line = "Every ace and every jack: one each. And five for every sur.", Lay = () => { LayPile(TaughtPile); CountOn(TaughtPile, clubs: true, tens: true, ones: true); } },
            new() { Line = "So this pile is seven, three, two, one and one: fourteen.", Lay = () => { LayPile(TaughtPile); CountOn(TaughtPile, clubs: true, tens: true, ones: true); } },
            new() { Line = "Now you count this one. How many points is it worth?", Plays = true,
                Lay = () => { LayPile(AskedPile); Answers(AskedPile, 6, 8, 13); } },
            new() { Line = "The first to sixty-two wins the game.", Lay = () => { LayPile(AskedPile); CountOn(AskedPile, clubs: true, tens: true, ones: true); } },
        },
    };

    /// <summary>
    /// Puts a quarter-turned small 9 of diamonds on the score pile as the sur marker, replacing any
    /// earlier one. Clear frees it.
    /// </summary>
    void MarkSur()
    {
        _surMark?.QueueFree();
        _surMark = new CardSlot { Card = C("9D"), Size = SmallSize, PivotOffset = SmallSize / 2f, MouseFilter = MouseFilterEnum.Ignore };
        _surMark.Position = PileHome + new Godot.Vector2(SmallSize.X * 0.3f, -SmallSize.Y * 0.2f);
        _surMark.Rotation = Mathf.Pi / 2;
        _cards.AddChild(_surMark);
    }

    /// <summary>
    /// When the same pile is already laid in the same order, only the highlights are reset, so
    /// consecutive lesson-nine steps keep their nodes. Both sides are compared through the parsed
    /// cards' own text. Otherwise the table is cleared and the pile is laid in a centred row, 0.72
    /// small widths apart so the cards overlap.
    /// </summary>
    void LayPile(string pile)
    {
        var texts = pile.Split(' ');
        if (_pile.Count == texts.Length && _pile.Select(slot => slot.Card.ToString()).SequenceEqual(texts.Select(text => C(text).ToString())))
        {
            foreach (var slot in _pile) { slot.Won = false; slot.Repaint(); }
            return;
        }
        Clear();
        foreach (var text in texts)
        {
            var slot = new CardSlot { Card = C(text), Size = SmallSize, PivotOffset = SmallSize / 2f, MouseFilter = MouseFilterEnum.Ignore };
            _cards.AddChild(slot);
            _pile.Add(slot);
        }
        var step = SmallSize.X * 0.72f;
        var centre = RingRect.GetCenter() + new Godot.Vector2(0, H * 0.03f);
        for (var i = 0; i < _pile.Count; i++)
            _pile[i].Position = new Godot.Vector2(centre.X + (i - (_pile.Count - 1) / 2f) * step - SmallSize.X / 2f, centre.Y - SmallSize.Y / 2f);
    }

    /// <summary>Light the cards that score and state their points; with every rule shown, the total too.</summary>
    void CountOn(string pile, bool clubs = false, bool tens = false, bool ones = false)
    {
        _counts.Clear();
        var rules = PasurRules.House;
        var lit = new HashSet<CardSlot>();

        // The highlight and the caption travel together: no caption without cards to light.
        void Over(IEnumerable<CardSlot> slots, string text)
        {
            var mine = slots.ToList();
            if (mine.Count == 0) return;
            foreach (var slot in mine) lit.Add(slot);
            var left = mine.Min(slot => slot.Position.X);
            var right = mine.Max(slot => slot.Position.X) + SmallSize.X;
            _counts.Add((new Godot.Vector2((left + right) / 2, mine[0].Position.Y - H * 0.025f), text));
        }

        var total = 0;
        if (clubs)
        {
            var clubSlots = _pile.Where(slot => slot.Card.Suit == Suit.Clubs).ToList();
            // All clubs are lit either way; the caption shows the club points only when the count
            // reaches rules.ClubsNeeded, and otherwise shows zero and adds nothing.
            var earns = clubSlots.Count >= rules.ClubsNeeded;
            Over(clubSlots, earns ? "+" + Words.N(rules.ClubsPoints) : Words.N(0));
            if (earns) total += rules.ClubsPoints;
        }
        if (tens)
        {
            // The ten of diamonds scores once per copy in the pile. The two of clubs gets its
            // caption below the card and is not added to lit itself.
            var tenSlots = _pile.Where(slot => slot.Card == C("10D")).ToList();
            Over(tenSlots, "+" + Words.N(rules.TenOfDiamondsPoints));
            total += tenSlots.Count * rules.TenOfDiamondsPoints;
            var two = _pile.FirstOrDefault(slot => slot.Card == C("2C"));
            if (two != null)
            {
                _counts.Add((new Godot.Vector2(two.Position.X + SmallSize.X / 2, two.Position.Y + SmallSize.Y + H * 0.045f), "+" + Words.N(rules.TwoOfClubsPoints)));
                total += rules.TwoOfClubsPoints;
            }
        }
        if (ones)
        {
            // Every jack and every ace gets its own "+1" caption and adds one to the total.
            foreach (var slot in _pile.Where(slot => slot.Card.Rank is Rank.Jack or Rank.Ace))
            {
                Over([slot], "+" + Words.N(1));
                total++;
            }
        }
        // Exactly the cards in some caption group stay lit; every other pile card is unlit.
        foreach (var slot in _pile) { slot.Won = lit.Contains(slot); slot.Repaint(); }
        if (clubs && tens && ones)
        {
            var below = RingRect.GetCenter() + new Godot.Vector2(0, H * 0.03f + SmallSize.Y * 1.25f);
            _counts.Add((below, "= " + Words.N(total)));
        }
        _ink.QueueRedraw();
    }

    /// <summary>
    /// The right answer for the question buttons comes from SideTally with the house rules,
    /// computed separately from the total CountOn shows.
    /// </summary>
    static int PointsOf(string pile) => SideTally.Of(0, pile.Split(' ').Select(C).ToArray(), 0, PasurRules.House).Points;

    /// <summary>Answer buttons: any press counts the pile, and a wrong one is corrected.</summary>
    void Answers(string pile, params int[] options)
    {
        var right = PointsOf(pile);
        var size = new Godot.Vector2(H * 0.16f, H * 0.075f);
        var centre = RingRect.GetCenter();
        for (var i = 0; i < options.Length; i++)
        {
            var points = options[i];
            var button = Kit.Button(Words.N(points), size, Mathf.RoundToInt(H * 0.036f), Kit.Kind.Main);
            button.Position = new Godot.Vector2(centre.X + (i - (options.Length - 1) / 2f) * size.X * 1.25f - size.X / 2f,
                centre.Y + SmallSize.Y * 0.9f);
            button.Pressed += () =>
            {
                if (_resting) return;
                foreach (var control in _laid) control.Visible = false;
                CountOn(pile, clubs: true, tens: true, ones: true);
                if (points != right) Wrong(null, "Count again. It's {0}.", right);
                Rest(2.6);
            };
            _top.AddChild(button);
            _laid.Add(button);
        }
    }

    /// <summary>A tap: the first tap on your own card lifts it; a floor card tapped after it is judged.</summary>
    void OnTapped(CardSlot slot)
    {
        if (_resting) return;
        var step = Current;
        if (step == null) return;

        // A step with nothing to answer advances on the human's own tap.
        if (step.Judge == null && !step.Plays) { Advance(); return; }

        if (_hand.Contains(slot))
        {
            if (_lifted == slot) SecondTap(slot);
            else
            {
                _lifted = slot;
                _picked.Clear();
                Sound.Play("lift");
                Settle(0.15);
            }
            return;
        }

        if (_floor.Contains(slot) && _lifted != null)
        {
            if (step.Judge == null) return;
            var card = _lifted.Card;
            // A jack always offers the whole floor but kings and queens, whichever card was
            // tapped. A king or queen offers just the tapped card. A number card toggles the
            // tapped card in _picked and judges the whole selection, so Hold lets picks build up
            // one tap at a time.
            if (card.Rank == Rank.Jack) Try(_lifted, Floor.Where(c => c.Rank is not (Rank.King or Rank.Queen)).ToList());
            else if (card.Rank is Rank.King or Rank.Queen) Try(_lifted, new[] { slot.Card });
            else
            {
                if (_picked.Contains(slot)) _picked.Remove(slot);
                else _picked.Add(slot);
                Try(_lifted, _picked.Select(one => one.Card).ToList());
            }
        }
    }

    /// <summary>A second tap on the lifted card plays it: the jack sweeps, a lone capture takes, a card that takes nothing is laid.</summary>
    void SecondTap(CardSlot slot)
    {
        if (CarryStep) return;
        if (slot.Card.Rank == Rank.Jack)
        {
            Try(slot, Floor.Where(c => c.Rank is not (Rank.King or Rank.Queen)).ToList());
            return;
        }
        var options = Takes.Options(slot.Card, Floor, 11);
        if (options.Count == 1) Try(slot, options[0]);
        else if (options.Count == 0) Try(slot, null);
    }

    /// <summary>
    /// Handles left-button releases on the view itself and consumes them.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } click) return;
        AcceptEvent();
        if (_resting || Current is not { } step) return;

        // On a narration step, a click anywhere advances.
        if (step.Judge == null && !step.Plays) { Advance(); return; }

        // Lesson one: a carried card falls on one of the two piles.
        if (CarryStep && _lifted is { } carried)
        {
            // The targets are grown by H*0.03 so a click just outside still counts.
            if (_numbersPile.Grow(H * 0.03f).HasPoint(click.Position)) ToPile(carried, numbers: true);
            else if (_facesPile.Grow(H * 0.03f).HasPoint(click.Position)) ToPile(carried, numbers: false);
            return;
        }

        // A click above the hand takes the nearest floor card, or lays the lifted card on open floor.
        if (step.Judge == null || _lifted == null || click.Position.Y > HandHome(0, 1).Y - CardSize.Y * 0.25f) return;
        var near = Near(click.Position);
        if (near != null) OnTapped(near);
        else Try(_lifted, null);
    }

    /// <summary>
    /// A released drag. Sorting accepts a card overlapping either grown target and otherwise sends
    /// it home. In a judged step the card must travel more than 40 units upward (carry.Y below
    /// -40); otherwise it flies home.
    /// </summary>
    void OnThrown(CardSlot slot, Godot.Vector2 carry, Godot.Vector2 velocity)
    {
        if (_resting || Current is not { } step) { slot.FlyHome(); return; }
        var here = new Rect2(slot.Position, slot.Size);
        var centre = here.GetCenter();

        // Lesson one: the throw itself is the answer, and either pile takes the card.
        if (CarryStep)
        {
            if (here.Intersects(_numbersPile.Grow(H * 0.03f))) ToPile(slot, numbers: true);
            else if (here.Intersects(_facesPile.Grow(H * 0.03f))) ToPile(slot, numbers: false);
            else slot.FlyHome();
            return;
        }

        if (step.Judge == null || carry.Y > -40) { slot.FlyHome(); return; }
        _lifted = slot;
        _picked.Clear();

        // A throw onto the floor acts as a tap on the nearest card; a throw to open floor lays the card.
        var near = Near(centre);
        // After the tap, a selection still waiting leaves the step active, so Settle pulls the
        // thrown card back to its lifted spot.
        if (near != null) { OnTapped(near); if (!_resting) Settle(0.15); }
        else Try(slot, null);
    }

    /// <summary>The floor card closest to a drop, within a generous reach of the whole floor.</summary>
    CardSlot? Near(Godot.Vector2 at)
    {
        if (_floor.Count == 0) return null;
        var extent = _floor.Select(slot => new Rect2(slot.Position, slot.Size)).Aggregate((all, one) => all.Merge(one));
        if (!extent.Grow(FloorSize.X * 0.6f).HasPoint(at)) return null;
        return _floor.OrderBy(slot => new Rect2(slot.Position, slot.Size).GetCenter().DistanceSquaredTo(at)).First();
    }

    /// <summary>
    /// A Wait verdict resettles and keeps the picks. A wrong one speaks its reason, shakes the card
    /// and drops the picks. A right one moves the card out of the hand. A laid card (null taken)
    /// joins the floor. A capture lights the taken cards and the held card, then after 1.1 s sends
    /// them to the pile one by one, 0.04 s apart. Rest then waits 1.3 s for a lay or 2.4 s for a
    /// capture.
    /// </summary>
    void Try(CardSlot held, IReadOnlyList<Card>? taken)
    {
        var judge = Current?.Judge;
        if (judge == null) return;
        var verdict = judge(held.Card, taken);
        if (verdict.Wait) { Settle(0.12); return; }
        if (!verdict.Right)
        {
            Wrong(held, verdict.Line ?? string.Empty, verdict.Args ?? Array.Empty<object>());
            _picked.Clear();
            Settle(0.15);
            return;
        }
        _hand.Remove(held);
        _gone.Add(held);
        held.Playable = false;
        held.Lifted = false;
        held.Repaint();
        Sound.Play("play");
        if (taken == null)
        {
            _floor.Add(held);
            // A laid card stays part of the table, so it leaves _gone again and Settle places it
            // in the floor row.
            _gone.Remove(held);
            var scale = FloorSize / held.Size;
            held.CreateTween().TweenProperty(held, "scale", scale, 0.3);
        }
        else
        {
            // The taken floor cards and the card that took them light up, then make for the pile.
            var ones = _floor.Where(slot => taken.Contains(slot.Card)).ToList();
            foreach (var one in ones) { _floor.Remove(one); _gone.Add(one); }
            var pile = PileHome;
            var delay = 0.0;
            foreach (var one in ones.Append(held)) { one.Won = true; one.Repaint(); }
            foreach (var one in ones.Append(held))
            {
                var slot = one;
                var tween = slot.CreateTween();
                tween.TweenInterval(1.1 + delay);
                tween.TweenCallback(Callable.From(() => Away(slot, pile + SmallSize / 2 - slot.Size / 2)));
                tween.Parallel().TweenProperty(slot, "scale", SmallSize / slot.Size, 0.35).SetDelay(1.1 + delay);
                delay += 0.04;
            }
            if (ones.Count > 0)
                held.GlideTo(ones[0].Position + new Godot.Vector2(FloorSize.X * 0.18f, -FloorSize.Y * 0.1f), 0.12f, 0.3);
        }
        _lifted = null;
        _picked.Clear();
        // A capture earns more time to watch than a card laid.
        Rest(taken == null ? 1.3 : 2.4);
        Settle(0.3);
    }

    /// <summary>
    /// Any rank other than queen or king yields "jack"; ToPile calls it only for cards without a
    /// number.
    /// </summary>
    static string RankWord(Rank rank) => rank == Rank.Queen ? "queen" : rank == Rank.King ? "king" : "jack";

    /// <summary>
    /// A take judged by what it adds up to: short of eleven it waits for more picks, and past it,
    /// or with other cards than the wanted ones, the line says so. In the line {0} is what the
    /// taken cards add up to, {1} the held card and {2} the whole.
    /// </summary>
    Verdict SumJudge(Card held, IReadOnlyList<Card>? taken, IReadOnlyList<Card> wanted, string line)
    {
        if (taken == null) return Verdict.Hold;
        var sum = taken.Sum(card => Takes.Value(card) ?? 0);
        var own = Takes.Value(held) ?? 0;
        if (own + sum < 11) return Verdict.Hold;
        return own + sum == 11 && taken.OrderBy(card => card).SequenceEqual(wanted.OrderBy(card => card))
            ? Verdict.Yes
            : Verdict.No(line, sum, own, own + sum);
    }

    /// <summary>
    /// Lesson one: a card dropped on a pile. The right pile takes it, the wrong one says why and
    /// the card shakes back home; the step is done once the hand is empty.
    /// </summary>
    void ToPile(CardSlot slot, bool numbers)
    {
        var value = Takes.Value(slot.Card);
        if (value.HasValue != numbers)
        {
            if (value is { } counts) Wrong(slot, PasurSchool.ValuesIsNumber, counts);
            else Wrong(slot, PasurSchool.ValuesIsFace, RankWord(slot.Card.Rank));
            return;
        }
        var pile = numbers ? _numbersPile : _facesPile;
        _hand.Remove(slot);
        _gone.Add(slot);
        _lifted = null;
        slot.Playable = false;
        slot.Lifted = false;
        slot.Repaint();
        // Each card lands on top of the ones piled before it.
        slot.ZIndex = 10 + _pileCount++;
        Sound.Play("play");
        // The card is centred on the target at full size, then shrinks about its centre to small
        // size over the same 0.3 s.
        slot.GlideTo(pile.GetCenter() - slot.Size / 2f, 0, 0.3, true);
        slot.CreateTween().TweenProperty(slot, "scale", SmallSize / slot.Size, 0.3);
        // Emptying the hand ends the step via the default 1.3 s rest.
        if (_hand.Count == 0) Rest();
        else Settle(0.15);
    }

    /// <summary>A wrong move is spoken and shown with its reason, and the card shakes at its home.</summary>
    void Wrong(CardSlot? slot, string line, params object[] args)
    {
        PasurVoice.Say(line, args);
        _aside = args.Length > 0 ? Words.T(line, args) : Words.T(line);
        _asideLeft = 2.8;
        if (slot != null)
        {
            var home = slot.Home;
            var tween = CreateTween();
            tween.TweenProperty(slot, "position", home + new Godot.Vector2(-6, 0), 0.05);
            tween.TweenProperty(slot, "position", home + new Godot.Vector2(6, 0), 0.05);
            tween.TweenProperty(slot, "position", home, 0.05);
        }
        _ink.QueueRedraw();
    }

    /// <summary>
    /// With a correction showing, the wait is at least 2.4 s. The timer advances only if the view
    /// is still in the tree and no Show has happened since; for example, pressing "next lesson"
    /// during the wait bumps _demo and the timer does nothing.
    /// </summary>
    void Rest(double seconds = 1.3)
    {
        _resting = true;
        var token = _demo;
        var wait = _aside != null ? Math.Max(2.4, seconds) : seconds;
        GetTree().CreateTimer(wait).Timeout += () =>
        {
            if (IsInsideTree() && token == _demo) Advance();
        };
    }

    /// <summary>
    /// Ticks the plates and the voice. The banner and the correction count down while redrawing.
    /// The correction clears only once its time is up and the voice has stopped, after which the
    /// step's own line is handed back to the voice. The key is placed beside the bubble, using the
    /// same box DrawBubble draws.
    /// </summary>
    public override void _Process(double delta)
    {
        foreach (var plate in _plates) plate.Tick(delta);
        PasurVoice.Tick();
        if (_banner > 0)
        {
            _banner -= delta;
            _ink.QueueRedraw();
        }
        if (_aside != null)
        {
            _asideLeft -= delta;
            if (_asideLeft <= 0 && !PasurVoice.Of.Speaking)
            {
                _aside = null;
                if (!_resting && Current is { } step) PasurVoice.Of.Rest(step.Line, step.Args);
            }
            _ink.QueueRedraw();
        }
        if (PasurVoice.Of.Has) _ink.QueueRedraw();
        // Talk has a place: beside the speech it belongs to, never covering either.
        PasurVoice.Of.Place(_key, Current == null ? default : BubbleBox(BubbleText(Current), BubbleWaits(Current)).Box, Mathf.RoundToInt(H * 0.03f), Current != null);
    }

    /// <summary>The tutor's words for this step: the correction standing in, or the line and its numbers.</summary>
    string BubbleText(Step step) =>
        _aside ?? (step.Args.Length > 0
            ? Words.T(step.Line, step.Args.Select(arg => arg is string text ? Words.T(text) : arg).ToArray())
            : Words.T(step.Line));

    /// <summary>
    /// The "tap to go on" hint shows only on narration steps, and not while a correction is up.
    /// </summary>
    bool BubbleWaits(Step step) => step.Judge == null && !step.Plays && _aside == null;

    /// <summary>
    /// The banner is drawn last so it covers everything else while it fades.
    /// </summary>
    void DrawOver(CanvasItem on)
    {
        if (Current is { } step) DrawBubble(on, BubbleText(step), BubbleWaits(step));

        if (_lesson == 1 && Current?.Plays == true)
        {
            DrawPile(on, _numbersPile, "numbers");
            DrawPile(on, _facesPile, "face cards");
        }
        DrawCounts(on);
        DrawTitle(on);
        if (_banner > 0) DrawBanner(on);
    }

    /// <summary>
    /// Each caption sits on a rounded dark pill, its width the text width plus one font size of
    /// padding, centred on its point.
    /// </summary>
    void DrawCounts(CanvasItem on)
    {
        var size = Mathf.RoundToInt(H * 0.03f);
        foreach (var (at, text) in _counts)
        {
            var width = Look.Bold.GetStringSize(text, HorizontalAlignment.Center, -1, size).X + size * 1;
            var place = new Rect2(at.X - width / 2, at.Y - size * 1.05f, width, size * 1.35f);
            var plate = new StyleBoxFlat { BgColor = new Color(0.06f, 0.08f, 0.16f, 0.85f), AntiAliasing = true };
            plate.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.6f));
            on.DrawStyleBox(plate, place);
            on.DrawString(Look.Bold, new Godot.Vector2(place.Position.X, at.Y), text, HorizontalAlignment.Center, width, size, Look.GoldBright);
        }
    }

    /// <summary>A drop target for the sorting lesson, named with its word.</summary>
    void DrawPile(CanvasItem on, Rect2 where, string word)
    {
        Kit.DrawCard(on, where, H, true);
        var label = Words.T(word);
        var size = Look.Fits(Look.Bold, label, Mathf.RoundToInt(H * 0.032f), where.Size.X * 0.9f);
        on.DrawString(Look.Bold, new Godot.Vector2(where.Position.X, where.Position.Y + where.Size.Y * 0.18f), label, HorizontalAlignment.Center, where.Size.X, size, Kit.PaperInk);
    }

    void DrawTitle(CanvasItem on)
    {
        var size = Mathf.RoundToInt(H * 0.03f);
        var left = _layout.Safe + H * 0.14f;
        var at = H * 0.07f;
        // The title is the current lesson's name, capped at 30% of the width.
        on.DrawString(Look.Bold, new Godot.Vector2(left, at), Words.T(PasurSchool.Lessons[_lesson - 1]), HorizontalAlignment.Left, W * 0.3f, size, Tiles.Cream);

        // One mark per lesson: filled when done, ringed bold for this one.
        var gap = H * 0.011f;
        // Marks are spaced three gaps apart, each with radius gap; a done lesson is filled gold.
        for (var i = 1; i <= PasurSchool.Lessons.Length; i++)
        {
            var mark = new Godot.Vector2(left + gap + (i - 1) * gap * 3f, at + H * 0.03f);
            var done = PasurSchool.Done(i);
            on.DrawCircle(mark, gap, done ? Tiles.Gold : new Color(0, 0, 0, 0.30f), true, -1f, true);
            on.DrawArc(mark, gap, 0, Mathf.Tau, 20, Tiles.Cream, i == _lesson ? 2.5f : 1f, true);
        }
    }

    /// <summary>The drop-down roll: the school's name before each lesson takes a hand.</summary>
    void DrawBanner(CanvasItem on)
    {
        var alpha = (float)Mathf.Clamp(_banner / 0.4, 0, 1);
        var frame = new Godot.Vector2(Mathf.Min(W * 0.6f, H * 1.0f), H * 0.2f);
        var origin = RingRect.GetCenter() - frame / 2;
        on.DrawSetTransform(origin, 0, null);
        Tiles.DrawPanel(on, frame);
        on.DrawSetTransform(Godot.Vector2.Zero, 0, null);
        on.DrawString(Look.Serif, new Godot.Vector2(origin.X, origin.Y + frame.Y * 0.30f), Words.T("The school"), HorizontalAlignment.Center, frame.X,
            Mathf.RoundToInt(H * 0.028f), new Color(Tiles.InkSoft, alpha));
        on.DrawString(Look.Bold, new Godot.Vector2(origin.X, origin.Y + frame.Y * 0.68f), Words.T(PasurSchool.Lessons[_lesson - 1]), HorizontalAlignment.Center, frame.X,
            Mathf.RoundToInt(H * 0.052f), new Color(Tiles.Cobalt, alpha));
    }

    /// <summary>
    /// The tail runs from the bubble's left edge toward the right end of the tutor's plate. The
    /// border turns red while a correction is showing.
    /// </summary>
    void DrawBubble(CanvasItem on, string text, bool waits)
    {
        var plate = _layout.Plate(Seat.North);
        var (box, size) = BubbleBox(text, waits);
        var tail = new Godot.Vector2(plate.End.X - size * 0.2f, plate.Position.Y + plate.Size.Y * 0.35f);
        var start = new Godot.Vector2(box.Position.X + size, box.Position.Y + size * 1.4f);
        on.DrawColoredPolygon(new[] { start + new Godot.Vector2(0, -size * 0.55f), start + new Godot.Vector2(0, size * 0.55f), tail }, Tiles.Plaque);

        var frame = new StyleBoxFlat { BgColor = Tiles.Plaque, BorderColor = _aside != null ? Tiles.RankRed : Tiles.Cobalt, ShadowColor = new Color(0, 0, 0, 0.35f), ShadowSize = 10, ShadowOffset = new Godot.Vector2(0, 4), AntiAliasing = true };
        frame.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(size * 0.12f)));
        frame.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.5f));
        on.DrawStyleBox(frame, box);

        var pad = size * 0.8f;
        var y = box.Position.Y + pad;
        on.DrawString(Look.Bold, new Godot.Vector2(box.Position.X + pad, y + size * 0.8f), Words.T(School.Speaker), Words.Along(HorizontalAlignment.Left), box.Size.X - pad * 2, Mathf.RoundToInt(size * 0.8f), Tiles.RedInk);
        y += size * 1.1f;

        PasurVoice.Of.DrawSaid(on, Look.Serif, new Godot.Vector2(box.Position.X + pad, y + size * 0.9f), text, Words.Along(HorizontalAlignment.Left), box.Size.X - pad * 2, size, Tiles.Ink);
        if (waits) on.DrawString(Look.Serif, new Godot.Vector2(box.Position.X, box.End.Y - size * 0.5f), Words.T("tap to go on"), Words.Along(HorizontalAlignment.Right), box.Size.X - pad, Mathf.RoundToInt(size * 0.7f), Tiles.InkSoft);
    }

    (Rect2 Box, int Size) BubbleBox(string text, bool waits)
    {
        var size = Mathf.RoundToInt(H * 0.03f);
        var plate = _layout.Plate(Seat.North);
        var left = plate.End.X + size * 1.2f;
        var width = Mathf.Min(W - _layout.Safe - size - left, H * 0.95f);
        var height = Look.Serif.GetMultilineStringSize(text, HorizontalAlignment.Left, width - size * 1.6f, size).Y + size * 2.9f + (waits ? size * 1.1f : 0);
        return (new Rect2(left, Mathf.Max(H * 0.025f, plate.Position.Y), width, height), size);
    }
}
