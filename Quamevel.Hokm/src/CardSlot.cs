using System;
using System.Collections.Generic;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// One card on a table: its face or its back, drawn with CardArt and SuitArt,
/// lying, lifted, thick as a pack, shadowed, won, barred. It flips, hops,
/// glides and flies home on its own; a card of my hand can be tapped, picked
/// up, carried and thrown, and a card of a pile I keep can be carried across
/// the table and turned a quarter at a time.
public partial class CardSlot : Control
{
    /// How far the pointer must travel from the press before a card is picked up.
    const float PickUpReach = 8f;

    /// How much larger a card looks at the top of its hop.
    const float AirGrows = 0.12f;

    Card _card;
    bool _faceDown;

    /// The card shown; a face-down card may hold the default card it never shows.
    public Card Card { get => _card; set { _card = value; QueueRedraw(); } }

    /// Shows the back.
    public bool FaceDown { get => _faceDown; set { _faceDown = value; QueueRedraw(); } }

    /// Where the card belongs and at what angle: where it flies home to.
    public Vector2 Home { get; set; }
    public float HomeAngle { get; set; }

    /// May be played now.
    public bool Playable { get; set; }

    /// Picked in the hand: the caller raises it by HandLift.
    public bool Lifted { get; set; }

    /// Won its trick: lit gold.
    public bool Won { get; set; }

    /// Takes the trick so far.
    public bool Leading { get; set; }

    /// Shaded: waiting on me, but not a card I may play.
    public bool Muted { get; set; }

    /// Drops a shadow on the cloth; the cards stacked on a pack's bottom card do not.
    public bool Shadow { get; set; } = true;

    /// My own card lying face down, its corner turned up so I can read it.
    public bool Peek { get; set; }

    /// The face is hidden under a flourish that is playing over it.
    public bool FaceVeiled { get; set; }

    /// Lies on the floor (Pasur), not in a hand.
    public bool OnTheFloor { get; set; }

    /// How thick the card stands, in pixels: its edge shows below it.
    public float Thick { get; set; }

    /// How high the card is off the cloth: 0 lying, 1 a full hop.
    public float Air { get => _air; set { _air = value; QueueRedraw(); } }
    float _air;

    /// How far the card bows while it is riffled: 0 flat, 1 a full arch, which looks shorter from above.
    public float Bend { get => _bend; set { _bend = value; QueueRedraw(); } }
    float _bend;

    /// The back worn, by name; null wears the back on the table.
    public string? Wears { get; set; }

    /// Which copy of a numbered back this one is; 0 for none.
    public int WearsNo { get; set; }

    /// The flourish family the card was spent as: its seal is pressed on the face.
    public string? Seal { get; set; }

    /// The sand of an hourglass back, which runs as the card is turned.
    public Hourglass.Sand? Sand { get => _sand; set { _sand = value; SetProcess(value != null); } }
    Hourglass.Sand? _sand;

    /// A band of a side's colour across a pile card.
    public Color? Band { get; set; }

    /// The caller's own number for the card: a pile card's place in its pile.
    public int Tag { get; set; }

    /// How many quarter turns clockwise a kept pile card has been given.
    public int Quarters { get; set; }

    /// Where a card of a pile I keep may be carried; null for a card that stays put.
    public Rect2? Keep { get; set; }

    /// The rects a kept card set down keeps clear of.
    public Func<IReadOnlyList<Rect2>>? Barred { get; set; }

    /// A kept card has been set down somewhere new.
    public Action<CardSlot>? Kept { get; set; }

    /// A kept card has been turned a quarter.
    public Action<CardSlot>? KeptTurned { get; set; }

    /// A kept card is being carried: called at every move.
    public Action<CardSlot>? Carried { get; set; }

    /// A card of my hand was tapped: its ordinal.
    public event Action<int>? Tapped;

    /// A card of my hand was picked up to be carried: its ordinal.
    public event Action<int>? PickedUp;

    /// A carried card was let go: its ordinal, how far it was carried from home and how fast it went.
    public event Action<int, Vector2, Vector2>? Thrown;

    /// The pointer is pressed on the card, or it is being carried.
    public bool Held { get; private set; }

    /// A card of my hand or a kept card following the pointer.
    public bool Dragging { get; private set; }

    /// On its way somewhere: a glide, a flight home or a hop is still running.
    public bool Landing => _glide?.IsRunning() == true || _hop?.IsRunning() == true;

    /// Carried by a rehearsal rather than a hand: it answers no pointer.
    public bool Rehearsed { get; set; }

    /// A card of my hand: one that answers taps and throws.
    public bool InMyHand => Tapped != null || Thrown != null || PickedUp != null;

    Tween? _glide, _hop, _flip, _large;
    Vector2 _glideTo;
    float _glideAngle;

    /// How far through a flip the card is drawn: 1 flat, 0 edge-on.
    float _width = 1f;

    Vector2 _pressedAt, _grip, _velocity;
    int _zBefore;
    Vector2 _scaleBefore = Vector2.One;

    public CardSlot()
    {
        SetProcess(false);
    }

    /// Draw again after a change to what the card shows.
    public void Repaint() => QueueRedraw();

    /// Rises off the cloth and comes down: to <paramref name="rise"/> at the top,
    /// touching down after <paramref name="touchdown"/> of the time.
    public void Hop(double seconds = 0.36, double delay = 0, float rise = 0.5f, float touchdown = 1f)
    {
        _hop?.Kill();
        double up = Math.Max(0.01, seconds * Mathf.Clamp(touchdown, 0.05f, 1f));
        _hop = CreateTween();
        if (delay > 0) _hop.TweenInterval(delay);
        _hop.TweenMethod(Callable.From<float>(t => Air = rise * Mathf.Sin(Mathf.Pi * t)), 0f, 1f, up);
        _hop.TweenCallback(Callable.From(() => Air = 0f));
    }

    /// Glides to <paramref name="to"/> turned to <paramref name="angle"/> (as it is turned now without one);
    /// a persisting glide makes that its home.
    public void GlideTo(Vector2 to, float? angle = null, double seconds = 0.3, bool persist = false)
    {
        float turn = angle ?? Rotation;
        if (persist) { Home = to; HomeAngle = turn; }
        _glide?.Kill();
        if (seconds <= 0)
        {
            Position = to;
            Rotation = turn;
            return;
        }
        _glideTo = to;
        _glideAngle = turn;
        _glide = CreateTween();
        _glide.TweenProperty(this, "position", to, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _glide.Parallel().TweenProperty(this, "rotation", turn, seconds).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// Takes a new home and goes there; a glide already on its way there is left to finish.
    public void MoveTo(Vector2 to, float angle, double seconds)
    {
        Home = to;
        HomeAngle = angle;
        if (_glide?.IsRunning() == true && _glideTo == to && Mathf.IsEqualApprox(_glideAngle, angle)) return;
        if (Position == to && Mathf.IsEqualApprox(Rotation, angle)) return;
        if (seconds <= 0) Settle();
        GlideTo(to, angle, seconds);
    }

    /// Goes back to its home.
    public void FlyHome(double seconds = 0.25) => GlideTo(Home, HomeAngle, seconds);

    /// Turns the card over: face up, or down, edge-on half way through.
    public void Flip(double seconds = 0.3, bool turnUp = true, double delay = 0)
    {
        _flip?.Kill();
        _flip = CreateTween();
        if (delay > 0) _flip.TweenInterval(delay);
        double half = Math.Max(0.01, seconds / 2);
        _flip.TweenMethod(Callable.From<float>(SetWidth), _width, 0f, half).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        _flip.TweenCallback(Callable.From(() => FaceDown = !turnUp));
        _flip.TweenMethod(Callable.From<float>(SetWidth), 0f, 1f, half).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }

    void SetWidth(float width)
    {
        _width = width;
        QueueRedraw();
    }

    /// Stops whatever is moving it: the card stays where it is, lying, its flip done.
    public void Settle()
    {
        _glide?.Kill();
        _glide = null;
        _hop?.Kill();
        _hop = null;
        Air = 0f;
        if (_flip?.IsRunning() == true)
        {
            _flip.CustomStep(1e6);
            _flip.Kill();
        }
        _flip = null;
        SetWidth(1f);
    }

    /// Shown large where it lies, while a finger holds it; or back to its size.
    public void ShowLarge(bool large)
    {
        _large?.Kill();
        if (large) { _zBefore = ZIndex; _scaleBefore = Scale; ZIndex = 30; }
        else ZIndex = _zBefore;
        PivotOffset = Size / 2f;
        _large = CreateTween();
        _large.TweenProperty(this, "scale", large ? _scaleBefore * 2f : _scaleBefore, 0.14)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// Picked up, carried <paramref name="carry"/> and thrown, as a finger would.
    public void Rehearse(Vector2 carry)
    {
        if (!InMyHand) return;
        Settle();
        Dragging = Held = true;
        PickedUp?.Invoke(Card.Ordinal);
        const double seconds = 0.25;
        var from = Position;
        var carrying = CreateTween();
        carrying.TweenProperty(this, "position", from + carry, seconds).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        carrying.TweenCallback(Callable.From(() =>
        {
            Dragging = Held = false;
            Thrown?.Invoke(Card.Ordinal, Position - Home, carry / (float)seconds);
        }));
    }

    /// A tap, as a finger would: a card of my hand says so, a kept card turns.
    public void RehearseTap() => Tap();

    /// Lets go of it without a throw: whatever held it holds it no longer.
    public void LetGo()
    {
        Held = false;
        Dragging = false;
    }

    public override void _GuiInput(InputEvent @event)
    {
        bool answers = !Rehearsed && (InMyHand || Keep.HasValue);
        if (!answers) return;
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
        {
            if (button.Pressed)
            {
                Held = true;
                _pressedAt = button.GlobalPosition;
                _grip = button.GlobalPosition - GlobalPosition;
                _velocity = Vector2.Zero;
                AcceptEvent();
            }
            else if (Held)
            {
                AcceptEvent();
                bool carried = Dragging;
                LetGo();
                if (carried) SetDown();
                else Tap();
            }
            return;
        }
        if (@event is InputEventMouseMotion motion && Held)
        {
            AcceptEvent();
            _velocity = motion.Velocity;
            if (!Dragging)
            {
                if (motion.GlobalPosition.DistanceTo(_pressedAt) < PickUpReach) return;
                Settle();
                Dragging = true;
                if (InMyHand) PickedUp?.Invoke(Card.Ordinal);
            }
            Follow(motion.GlobalPosition);
        }
    }

    /// The card under the pointer, the grip it was picked up by kept.
    void Follow(Vector2 pointer)
    {
        GlobalPosition = pointer - _grip;
        if (Keep is { } keep)
        {
            Position = Position.Clamp(keep.Position, keep.End - Size);
            Carried?.Invoke(this);
        }
    }

    void Tap()
    {
        if (InMyHand)
        {
            Tapped?.Invoke(Card.Ordinal);
            return;
        }
        if (!Keep.HasValue) return;
        Quarters = (Quarters + 1) % 4;
        GlideTo(Position, Clockwise(Rotation, Quarters), 0.14);
        KeptTurned?.Invoke(this);
    }

    /// A carried card let go: a card of my hand is thrown, a kept card is put down clear of the rest.
    void SetDown()
    {
        if (InMyHand)
        {
            Thrown?.Invoke(Card.Ordinal, Position - Home, _velocity);
            return;
        }
        if (Keep is not { } keep) return;
        var covers = Quarters % 2 == 1 ? new Vector2(Size.Y, Size.X) : Size;
        var centre = Position + Size / 2;
        var clear = Clear(centre, covers, keep, Barred?.Invoke() ?? Array.Empty<Rect2>(), centre);
        Position = clear - Size / 2;
        Kept?.Invoke(this);
    }

    public override void _Process(double delta)
    {
        if (_sand is not { } sand) return;
        sand.Pass(delta, Rotation);
        if (sand.Running) QueueRedraw();
    }

    /// The angle <paramref name="quarters"/> quarter turns clockwise from upright, taken the short way from <paramref name="rotation"/>.
    public static float Clockwise(float rotation, int quarters)
    {
        float turn = Mathf.PosMod(quarters, 4) * Mathf.Pi / 2;
        return turn + Mathf.Round((rotation - turn) / Mathf.Tau) * Mathf.Tau;
    }

    /// Where a card covering <paramref name="covers"/> can lie near <paramref name="wanted"/>: inside
    /// <paramref name="keep"/> and over none of <paramref name="barred"/>. The nearest clear spot on
    /// widening rings; where none is clear, back to <paramref name="from"/>.
    public static Vector2 Clear(Vector2 wanted, Vector2 covers, Rect2 keep, IReadOnlyList<Rect2> barred, Vector2 from)
    {
        Vector2 Inside(Vector2 centre) => keep.Size.X < covers.X || keep.Size.Y < covers.Y
            ? centre
            : centre.Clamp(keep.Position + covers / 2, keep.End - covers / 2);
        bool Free(Vector2 centre)
        {
            var rect = new Rect2(centre - covers / 2, covers);
            foreach (var bar in barred) if (bar.Intersects(rect)) return false;
            return true;
        }

        var start = Inside(wanted);
        if (Free(start)) return start;
        float step = Mathf.Max(covers.X, covers.Y) * 0.25f;
        for (int ring = 1; ring <= 24; ring++)
        {
            for (int k = 0; k < 16; k++)
            {
                var at = Inside(wanted + Vector2.FromAngle(Mathf.Tau * k / 16) * step * ring);
                if (Free(at)) return at;
            }
        }
        return from;
    }

    /// A tick as a counted card lands, a louder one for the last.
    public static void Tick(bool final, double delay, double seconds) =>
        Sound.Later("tap", delay + seconds, final ? 0f : -6f);

    /// The plate a card's corner index is printed on, for a card of <paramref name="size"/>.
    public static Rect2 IndexPlate(Vector2 size) => new(size.X * 0.03f, size.Y * 0.025f, size.X * 0.28f, size.Y * 0.26f);

    public override void _Draw()
    {
        var size = Size;
        if (size.X <= 0 || size.Y <= 0) return;
        float radius = size.X * 0.06f;
        float lift = 1f + AirGrows * _air;

        if (Shadow)
        {
            var fall = new Vector2(size.X * 0.02f, size.X * 0.03f) * (1f + 4f * _air);
            DrawStyleBox(Rounded(new Color(0, 0, 0, 0.28f - 0.1f * Mathf.Clamp(_air, 0f, 1f)), radius),
                new Rect2(fall + (size - size * lift) / 2, size * lift));
        }
        if (Thick > 0)
            DrawStyleBox(Rounded(SuitArt.Paper.Darkened(0.2f), radius), new Rect2(new Vector2(0, Thick), size));

        var middle = size / 2;
        float bowed = 1f - 0.1f * Mathf.Clamp(_bend, 0f, 1f);
        DrawSetTransformMatrix(new Transform2D(0f, new Vector2(Mathf.Max(0.001f, _width) * lift, lift * bowed), 0f, middle)
            * Transform2D.Identity.Translated(-middle));

        var whole = new Rect2(Vector2.Zero, size);
        if (_faceDown) DrawBack(whole, radius);
        else DrawFace(whole, radius);

        if (Band is { } band)
            DrawRect(new Rect2(0, size.Y * 0.42f, size.X, size.Y * 0.16f), new Color(band, 0.85f));
        if (!_faceDown && !FaceVeiled && Seal is { Length: > 0 } seal)
            FlourishSeal.Draw(this, FlourishSeal.On(size), seal);
        if (Won)
        {
            DrawStyleBox(Ring(new Color(Look.GoldBright, 0.35f), size.X * 0.06f, radius), whole.Grow(size.X * 0.03f));
            DrawStyleBox(Ring(Look.GoldBright, size.X * 0.025f, radius), whole);
        }
        else if (Leading) DrawStyleBox(Ring(Look.Gold, size.X * 0.02f, radius), whole);
        if (Muted) DrawStyleBox(Rounded(new Color(0, 0, 0, 0.28f), radius), whole);
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    void DrawFace(Rect2 whole, float radius)
    {
        var size = whole.Size;
        DrawStyleBox(Rounded(SuitArt.Paper, radius), whole);
        if (FaceVeiled) return;
        if (CardArt.Face(_card) is { } face)
        {
            DrawTextureRect(face, whole, false);
            return;
        }
        if (!_card.IsJoker && !CardArt.IsCourt(_card.Rank) && Tiles.NumberCards)
        {
            Tiles.DrawNumberCard(this, size, _card);
            return;
        }
        DrawIndex(size);
        var pip = _card.IsJoker ? (Suit?)null : _card.Suit;
        if (pip is { } suit) SuitArt.Draw(this, suit, size / 2 + new Vector2(0, size.Y * 0.06f), size.Y * 0.36f, SuitArt.ColourOf(suit), false);
        else DrawString(Look.Bold, new Vector2(0, size.Y * 0.58f), "★", HorizontalAlignment.Center, size.X, Mathf.RoundToInt(size.Y * 0.3f), SuitArt.ColourOf(_card.Suit));
    }

    /// The rank and the suit on the corner plate.
    void DrawIndex(Vector2 size)
    {
        var plate = IndexPlate(size);
        var ink = SuitArt.ColourOf(_card.Suit);
        int font = Mathf.Max(6, Mathf.RoundToInt(plate.Size.Y * 0.5f));
        var word = _card.IsJoker ? "J" : Card.RankText(_card.Rank);
        DrawString(Look.Bold, new Vector2(plate.Position.X, plate.Position.Y + plate.Size.Y * 0.5f), word,
            HorizontalAlignment.Center, plate.Size.X, font, ink);
        if (!_card.IsJoker)
            SuitArt.Draw(this, _card.Suit, new Vector2(plate.GetCenter().X, plate.Position.Y + plate.Size.Y * 0.76f), plate.Size.Y * 0.38f, ink, false);
    }

    void DrawBack(Rect2 whole, float radius)
    {
        var size = whole.Size;
        if (CardArt.Back(Wears ?? Backs.OnTheTable) is { } back)
            DrawTextureRect(back, whole, false);
        else
        {
            DrawStyleBox(Rounded(Kit.EnamelNavy, radius), whole);
            var inside = whole.Grow(-size.X * 0.07f);
            DrawRect(inside, Look.Gold, false, Mathf.Max(1f, size.X * 0.015f));
            for (float x = inside.Position.X - inside.Size.Y; x < inside.End.X; x += size.X * 0.14f)
            {
                var a = new Vector2(x, inside.Position.Y);
                var b = new Vector2(x + inside.Size.Y, inside.End.Y);
                DrawLine(a.Clamp(inside.Position, inside.End), b.Clamp(inside.Position, inside.End), new Color(Look.Gold, 0.25f), 1f);
            }
        }
        if (WearsNo > 0 && Backs.Numbered(WearsNo) is { } number)
        {
            int font = Mathf.Max(6, Mathf.RoundToInt(size.Y * 0.055f));
            DrawString(Look.Bold, new Vector2(0, size.Y * 0.95f), number, HorizontalAlignment.Center, size.X, font, Kit.OnNavy);
        }
        if (Peek && !_card.Equals(default(Card)))
        {
            // The corner turned up: the paper and its index, over the back.
            var plate = IndexPlate(size).Grow(size.X * 0.02f);
            DrawStyleBox(Rounded(SuitArt.Paper, radius * 0.5f), plate);
            DrawIndex(size);
        }
    }

    static StyleBoxFlat Rounded(Color colour, float radius)
    {
        var box = new StyleBoxFlat { BgColor = colour, AntiAliasing = true };
        box.SetCornerRadiusAll(Mathf.RoundToInt(radius));
        return box;
    }

    static StyleBoxFlat Ring(Color colour, float width, float radius)
    {
        var box = new StyleBoxFlat { DrawCenter = false, BorderColor = colour, AntiAliasing = true };
        box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(width)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(radius));
        return box;
    }
}
