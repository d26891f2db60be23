using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>One played card’s flourish.
/// One family acts at one <see cref="Moment"/>: mystical was burst (and a launch and a fall);
/// rounded was a start and a close; angular is struck twice (start and close),
/// naval flies to its hand facing the way the card came. The card rides marked above the
/// cloth, the effect paints below; the card system holds the next card until
/// <see cref="Let"/> ends this. A play stands through the trick,
/// a hand card through the move, a rank animation (<see cref="Lingers"/>)
/// until the card needs the room. <see cref="Still"/> poses it at a progress
/// instead (<see cref="Head"/> stops at two thirds of its run, inside the cloth).</summary>
public partial class Flourish : Control
{
    private bool _held;

    /// <summary>A lent card paints its face up close — bigger than anything it
    /// was drawn at, which is what lets the eye follow a card as small as a play
    /// button.</summary>
    private SubViewport _portrait;

    /// <summary>The drawing passes stand where the card stands now; these are how
    /// far they stand from the card’s slot and how far it has turned — so a card in
    /// the air carries its strokes with it, and where the player puts the cards out
    /// the strokes are out too.</summary>
    private Vector2 _shift;
    private float _turn;

    /// <summary>Where the strokes sit now at the card’s starting slot — around the
    /// seat it came from — and how far that slot is turned: the same ride as the
    /// card, underneath it.</summary>
    private Rect2 _from;
    private float _fromLean;
    private Vector2 _middle;

    /// <summary>The card’s ride from one slot to the next (<see cref="Follow"/>),
    /// killed before a new one flies and when this is let go.</summary>
    private Tween _following;

    /// <summary>The lit edge reads off the card’s own pixels (its alpha), so the glow
    /// hugs whatever shape the art gives it — rounded corners, a drawn rank.</summary>
    private static Shader _cardEdge;

    private Stroke _stroke;
    private Pass _under, _mark, _paint, _light;
    private ShaderMaterial _edge;
    private float _length;
    private double _t;
    private bool _letting;

    // Reading
    /// <summary>The play this is made from.</summary>
    public Moment Moment { get; init; }
    /// <summary>The card’s slot now — units for the fire’s strips, the reach
    /// for the cross, the centre for the naval trail and the glyph.</summary>
    public Rect2 Card { get; init; }
    /// <summary>Where the card comes from and where it lands — naval reads these
    /// for its wake, mystical and rounded find their own from their card.</summary>
    public Rect2 From { get; private set; }
    public Vector2 Middle { get; private set; }
    /// <summary>What the dragon’s bar forms on — the centre for one play, the
    /// play button for one in the hand, the place it is played to (or that
    /// seat’s light) otherwise: a leap starts at the card, the slash meets
    /// this.</summary>
    public Vector2 Axes { get; init; }
    /// <summary>How big this card is — the rank, dealt from the engine.</summary>
    public int Grand { get; init; }
    /// <summary>One of many at once, or lost behind the sweep: a smaller form.</summary>
    public bool Calm { get; init; }
    /// <summary>The seconds before the run begins.</summary>
    public double Wait { get; init; }
    /// <summary>Runs on until told to stop: the state holds it for as long as the
    /// card stands (a shown last trick), the game lets it go.</summary>
    public bool Loops { get; init; }
    /// <summary>Held still at that share of the time it runs, for market cards and their kin;
    /// overrides <see cref="Loops"/> when both are set.</summary>
    public float? Still { get; init; }
    /// <summary>The cloth’s seat: what the card froze is sitting on, and
    /// what is over the table during it (null and the table, in the harness).</summary>
    public Control Beneath { get; init; }
    /// <summary>The rotation a card is in its seat as where it stands’ reading
    /// runs up (zero for a card played from the hand) — the marked and effect
    /// layers turn with it; a lifted card does not.</summary>
    public int Turn { get; init; }
    /// <summary>Its mate stood where it did, facing the way it did — the mated
    /// daggers that part and come together again.</summary>
    public bool Paired { get; init; }
    /// <summary>It plays and then waits: runs on to its end and holds it,
    /// until the card needs the room (a lifted card leaving the fan); its mate
    /// stays (a daggers’ far blow).</summary>
    public bool Lingers { get; init; }
    /// <summary>It can leave a pulse as it rides the card (the arc).</summary>
    public bool Friend { get; init; }
    /// <summary>The card itself, where the family draws its face.</summary>
    public Quamevel.Cards.Card? Which { get; init; }
    /// <summary>Holds or releases the card’s face.</summary>
    public System.Action<bool> Veil { get; init; }

    /// <summary>The card’s face stands blank while the flourish plays —
    /// what hides it is the caller’s table mark, counted here.</summary>
    public void Hold()
    {
        // Veil is called at most once per hold; a second Hold, or one with no Veil, changes
        // nothing.
        if (_held || Veil == null) return;
        _held = true;
        Veil(true);
    }

    private void Release()
    {
        // Release only undoes a Hold, so running it from both Let and _ExitTree calls Veil(false)
        // once.
        if (!_held) return;
        _held = false;
        Veil?.Invoke(false);
    }

    /// <summary>What a lent card paints its face with: the card itself,
    /// pixels from the viewport it faces out from. Null off the card.</summary>
    public Texture2D Portrait()
    {
        if (Which is not { } card) return null;
        if (_portrait != null) return _portrait.GetTexture();

        // The portrait renders at twice the slot size, rounded up; for a 96 by 134 slot that gives
        // a 192 by 268 target.
        var size = (Vector2I)(Card.Size * 2).Ceil();
        // UpdateMode.Once draws the face a single time; every later call reuses that texture.
        _portrait = new SubViewport { Size = size, TransparentBg = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once };
        _portrait.AddChild(new Pass { Size = size, SelfModulate = Night.Cards,
            Material = Look.RoundedMaterial(size, size.X * 0.06f), Draws = pen =>
        {
            var face = new Rect2(Vector2.Zero, size);
            var art = CardArt.Face(card);
            if (art != null) pen.DrawTextureRect(art, face, false);
            else if (Tiles.On && Tiles.NumberCards) Tiles.DrawNumberCard(pen, size, card);
            else pen.DrawRect(face, Tiles.Cream);
        }});
        AddChild(_portrait);
        // The first call returns null because the viewport has not rendered yet; callers read it
        // again on a later frame to get the texture.
        return null;
    }

    // Drawing pens read these
    public Vector2 At => Card.GetCenter();
    public float Unit => Card.Size.X;
    /// <summary>How big the card is, as a whole: from its own size
    /// to nearly twice.</summary>
    public float Big => (Grand switch { 0 => 1f, 1 => 1.4f, _ => 1.75f }) * (Calm ? 0.72f : 1);
    /// <summary>How big the marking is: held short of what a run’s swells carry it to.</summary>
    public float BigSign => Mathf.Min(Big, 1.3f);

    // Timing
    public float T { get; private set; }
    public float Seconds { get; private set; }
    /// <summary>A rank’s extra strokes: a small scene is quick.</summary>
    public int Many(int few) => Mathf.Max(1,
        Mathf.RoundToInt(few * (Calm ? 0.5f : 1f) * (Grand > 0 ? 1.4f : 1)));

    /// <summary>The amount a thing fades at once, measured above; one that lingers
    /// stands through the run like a held seal.</summary>
    public float Fades(float from) => Lingers ? 1 : 1 - Brush.Span(T, from);

    // Colour: the game’s suit palette, in game light — the preview’s pastel
    // does not carry to the real table. The face fills the slot so a pen
    // laid over it lands where a pen laid over the art does.
    public Rect2 Face => new(Vector2.Zero, Card.Size);
    /// <summary>The game’s composed faces where the family has them.</summary>
    public Texture2D[] Art { get; private set; }


    /// <summary>Where a corner mark stands: where its pips are drawn, fading
    /// into the middle where they meet.</summary>
    public Vector2 Crest(float size) => new(
        Card.End.X - Unit * 0.08f,
        Card.Position.Y + Mathf.Max(-Unit * 0.06f, size * 0.5f - Unit * 0.4f));
    /// <summary>Where a stroke ended when its slot stood somewhere else: the whole
    /// frame as it was, the same way round — the sweeps between the cloth and the
    /// seats are read at their near ends.</summary>
    public Vector2 FromPoint(Vector2 point) =>
        From.GetCenter() + (point - From.GetCenter()).Rotated(_fromLean - _turn);
    public string Family { get; init; } = "fire";
    /// <summary>The ranks read this of the card; it does not change with the ride.</summary>
    public ulong Seed { get; init; } = 1;
    /// <summary>Every card the flourish stands on, passed to the file alongside
    /// the target: a flourish that names a second one draws it beneath like this,
    /// the note inside the note.</summary>
    public Rect2[] Beaten { get; private set; } = [];
    private Rect2[] _beaten = [];

    /// <summary>
    /// Rebuilds From, Middle and Beaten from the stored slots by undoing the current ride: each
    /// point loses _shift, then turns by -_turn about the card's centre, so pens that draw inside
    /// the turned passes land on the stored places.
    /// </summary>
    private void Frame()
    {
        var from = Card.GetCenter();
        Vector2 Into(Vector2 point) => from + (point - _shift - from).Rotated(-_turn);
        Rect2 About(Rect2 was) =>
            new(Into(was.GetCenter()) - was.Size / 2, was.Size);

        From = About(_from);
        Middle = Into(_middle);
        // Beaten is only reallocated when the count differs, so a pen holding the array from an
        // earlier frame sees updated values in place.
        if (Beaten.Length != _beaten.Length) Beaten = new Rect2[_beaten.Length];
        for (int i = 0; i < _beaten.Length; i++)
            Beaten[i] = About(_beaten[i]);
    }

    private void Place()
    {
        Frame();
        var pivot = Card.GetCenter();
        // The drawing passes ride with the ride and turn like the card’s lift.
        // The marked layer places itself at the card’s slot and draws its centre
        // at the origin (see its Draws), so the pivot sits at the card’s angles.
        foreach (var pass in new[] { _under, _paint, _light })
            if (GodotObject.IsInstanceValid(pass))
            {
                pass.PivotOffset = pivot;
                pass.Rotation = _turn;
                pass.Position = _shift;
            }
        _mark.PivotOffset = Card.Size / 2;
        _mark.Rotation = _turn;
        _mark.Position = Card.Position + _shift;
        // The edge shader compares canvas positions, so the card's centre and turn are read after
        // the mark has been placed, through its full canvas transform; set before Position and
        // Rotation, the glow would trim against last frame's card.
        var glow = _mark.GetGlobalTransformWithCanvas();
        _edge.SetShaderParameter("centre", glow * (Card.Size / 2));
        _edge.SetShaderParameter("turn", glow.Rotation);
    }

    /// <summary>The ride this moved the two passes over: the card’s slot and turn,
    /// the cloth card it starts at, and the ones it stands on, changed together.
    /// It runs on the run’s clock so it ends where the answer begins, and
    /// kills whatever the last one began.</summary>
    public void Follow(Rect2 lies, float lean, Rect2 from, float fromLean,
                       IReadOnlyList<Rect2> beaten, double over)
    {
        // An established flourish takes the interval between what it was told and now
        // and spreads it over the run it has left, and asked for the same thing again
        // changes nothing and leaves it running.
        if (!IsInsideTree() || _letting) return;
        var shift = lies.GetCenter() - Card.GetCenter();
        var shiftWas = _shift; var turnWas = _turn;
        var fromWas = _from; var fromLeanWas = _fromLean;
        // A copy is needed: the tween below writes into _beaten every frame, and the lerp must
        // start from the values at the moment of the call.
        var beatenWas = (Rect2[])_beaten.Clone();
        // Where the told-to things now stand, aligned to the card they were told about:
        // the side told to keeps its place down the list whatever the other did.
        static Rect2 Onto(Rect2 was, Rect2 now) => new(now.GetCenter() - was.Size / 2, was.Size);
        var fromNow = Onto(_from, from);
        // Extra incoming slots are ignored and missing ones keep their old place, so the array
        // length never changes here.
        var beatenNow = beatenWas.Select((was, i) =>
            i < beaten.Count ? Onto(was, beaten[i]) : was).ToArray();
        // A repeat call with the same target returns before the running tween is killed, so a
        // steady stream of identical calls does not restart the ride.
        if (shift.IsEqualApprox(shiftWas) && Mathf.IsEqualApprox(lean, turnWas) &&
            fromNow.IsEqualApprox(fromWas) && Mathf.IsEqualApprox(fromLean, fromLeanWas)
            && beatenNow.Zip(beatenWas).All(pair => pair.First.IsEqualApprox(pair.Second)))
            return;

        // Only one ride runs at a time; a new target starts from wherever the last ride reached,
        // not from its end.
        _following?.Kill();
        _following = CreateTween();
        _following.TweenMethod(Callable.From<float>(t =>
        {
            _shift = shiftWas.Lerp(shift, t);
            _turn = Mathf.Lerp(turnWas, lean, t);
            // Start and stand-on slots lerp by position only; their sizes stay as they were.
            _from = new Rect2(fromWas.Position.Lerp(fromNow.Position, t), fromWas.Size);
            _fromLean = Mathf.Lerp(fromLeanWas, fromLean, t);
            for (int i = 0; i < _beaten.Length; i++)
                _beaten[i] = new Rect2(beatenWas[i].Position.Lerp(beatenNow[i].Position, t),
                    beatenWas[i].Size);
            Place();
        }), 0f, 1f, over).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// The shader is built once and shared by every flourish; each instance has its own
    /// ShaderMaterial for its own parameters.
    /// </summary>
    private static Shader CardEdge => _cardEdge ??= new Shader
    {
        Code = """

            shader_type canvas_item;
            uniform vec2 centre = vec2(0.0, 0.0);
            uniform float turn = 0.0;
            uniform vec2 size = vec2(96.0, 134.0);
            uniform float radius = 6.0;
            varying vec2 local;
            void vertex() {
                vec2 off = (MODEL_MATRIX * vec4(VERTEX, 0.0, 1.0)).xy - centre;
                float c = cos(turn);
                float s = sin(turn);
                local = vec2(c * off.x + s * off.y, c * off.y - s * off.x) + size * 0.5;
            }
            void fragment() {
                vec2 half_size = size * 0.5;
                vec2 q = abs(local - half_size) - (half_size - vec2(radius));
                float d = length(max(q, vec2(0.0))) + min(max(q.x, q.y), 0.0) - radius;
                COLOR.a *= clamp(0.6 - d, 0.0, 1.0);
            }
            """
    };

    public float Length => _length;

    /// <summary>Starts a flourish; mounts under <paramref name="over"/> and frees itself.</summary>
    public static Flourish Play(Control beneath, Control over, string family, Moment moment,
        Rect2 card, Rect2 from, Vector2 middle, Vector2 axes, Vector2 size,
        int grand = 0, double wait = 0, ulong seed = 1, bool loops = false,
        float? still = null, Rect2[] beaten = null, int turn = 0, bool paired = false,
        bool lingers = false, bool friend = false, float lean = 0, float fromLean = 0,
        Quamevel.Cards.Card? which = null, System.Action<bool> veil = null)
    {
        var stroke = Flourishes.Make(family);
        // Null when the family is unknown or has nothing for this moment, and also for a friend
        // pulse the family cannot give; callers must allow for no flourish.
        if (stroke == null || !stroke.Has(moment)) return null;
        if (friend && !stroke.Befriends) return null;
        var fl = new Flourish
        {
            Family = family, Moment = moment, Card = card, _turn = lean,
            _from = from, _fromLean = fromLean, _middle = middle,
            _beaten = (beaten ?? [card]).Clone() as Rect2[],
            Axes = axes, Size = size, Grand = Flourishes.GrandTrial ?? grand,
            Calm = Flourishes.Calm, Wait = wait, Seed = seed, Loops = loops, Still = still,
            Beneath = beneath, Turn = turn, Paired = paired, Lingers = lingers,
            Friend = friend, Which = which, Veil = veil,
            _stroke = stroke
        };
        // Frame runs before the node enters the tree, so From, Middle and Beaten are ready for Lay
        // in _Ready.
        fl.Frame();
        over.AddChild(fl);
        return fl;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 21;   // over the cards, under the dock and the title
        Art = FlourishArt.Of(Family, Moment);
        // The same seed lays the same strokes each time.
        var ordinal = new RandomNumberGenerator { Seed = Seed };
        // The stroke's layout depends only on Seed, so the same seed lays out the same strokes
        // again.
        _stroke.Lay(this, ordinal);

        // Only a family that stretches the moment grows with rank: by 1.2 at rank 1 and 1.35
        // above, so a 1 second run lasts 1.35 seconds at rank 2.
        _length = _stroke.Lasts(Moment) * (_stroke.Stretches(Moment)
            ? (Grand switch { 0 => 1f, 1 => 1.2f, _ => 1.35f }) : 1);

        // Marked above the cloth, the effect below it; the card between them
        // (the card system’s slot; mounted where there is none, off-game).
        _under = new Pass { Size = Size, Draws = pen => _stroke.Under(this, pen) };
        _edge = new ShaderMaterial { Shader = CardEdge };
        _edge.SetShaderParameter("size", Card.Size);
        _edge.SetShaderParameter("radius", Card.Size.X * 0.06f);
        _mark = new Pass { Position = Card.Position, Size = Card.Size,
                           Material = _edge,
                           Draws = pen => _stroke.Mark(this, pen) };
        _paint = new Pass { Size = Size, Draws = pen => _stroke.Paint(this, pen) };
        _light = new Pass { Size = Size, Draws = pen => _stroke.Light(this, pen) };
        (Beneath ?? this).AddChild(_under);
        AddChild(_mark);
        AddChild(_paint);
        AddChild(_light);
        Place();

        var cue = Family + "-" + Moment.ToString().ToLowerInvariant();
        // A frozen pose never plays a sound; a moving one schedules its cue after the same Wait as
        // the run.
        if (!Still.HasValue && Sound.Has(cue)) Sound.Later(cue, Wait);
        // It comes to scene before the run, so the first frame lands with it
        // (_Draw then clears the whole target first).
        Seen(false);
        Step(0);
    }

    public override void _Process(double delta) => Step(delta);

    private void Step(double delta)
    {
        // Still skips the clock entirely, Loops and Lingers included; values outside 0 to 1 are
        // clamped.
        if (Still is { } held)
        {
            T = Mathf.Clamp(held, 0, 1);
            Seconds = T * _length;
            Seen(true);
            Redraw();
            return;
        }
        _t += delta;
        var elapsed = _t - Wait;
        // During Wait all four passes stay hidden and nothing is redrawn.
        if (elapsed < 0) { Seen(false); return; }
        // A rank animation keeps the card going on its last state: it plays
        // and then waits, until the card leaves.
        if (elapsed >= _length && Lingers && !Loops)
        {
            // Seconds keeps counting past the length while T stays at 1, so anything read from
            // Seconds still moves while the last frame holds.
            Seconds = (float)elapsed;
            T = 1;
            Seen(true);
            Redraw();
            return;
        }
        if (elapsed >= _length)
        {
            // A plain run frees itself at its end; _ExitTree then releases the card's face.
            if (!Loops) { QueueFree(); return; }
            // Between runs it stays hidden for 0.7 seconds before the next.
            if (elapsed < _length + 0.7) { Seen(false); return; }
            // Resetting _t to Wait makes the next run start at elapsed zero, with no new wait
            // before it.
            _t = Wait;
            elapsed = 0;
        }
        Seconds = (float)elapsed;
        T = Mathf.Clamp(Seconds / _length, 0, 1);
        Seen(true);
        Redraw();
    }

    private void Seen(bool shown)
    {
        // _under may stand under another parent, so all four are shown and hidden together rather
        // than through this node's own visibility.
        _under.Visible = _mark.Visible = _paint.Visible = _light.Visible = shown;
    }

    private void Redraw()
    {
        _under.QueueRedraw();
        _mark.QueueRedraw();
        _paint.QueueRedraw();
        _light.QueueRedraw();
    }

    private partial class Pass : Control
    {
        public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;
        public System.Action<CanvasItem> Draws { get; init; }
        public override void _Draw() => Draws?.Invoke(this);
    }

    /// <summary>Fades the marked card and the effect under it, then removes them,
    /// after <paramref name="after"/> more seconds. Pay off a held run’s shown
    /// sweep the way the card's playing does: the damage lands, then the card
    /// leaves, and only then is the play finished.</summary>
    public void Let(double after = 0, double over = 0.18)
    {
        // A second Let does nothing, so the fade and free are queued once.
        if (!IsInsideTree() || _letting) return;
        _letting = true;
        // The face is handed back at once, before the delay and fade, so the card shows under the
        // fading effect.
        Release();
        var tween = CreateTween();
        tween.TweenInterval(after);
        // Fading this node's alpha covers the three passes that are its children; _under may live
        // elsewhere and needs its own tween, run in parallel.
        tween.TweenProperty(this, "modulate:a", 0f, over);
        if (GodotObject.IsInstanceValid(_under))
            tween.Parallel().TweenProperty(_under, "modulate:a", 0f, over);
        tween.TweenCallback(Callable.From(QueueFree));
    }

    public override void _ExitTree()
    {
        Release();
        // When _under was mounted under Beaten's parent instead of here, it would outlive this
        // node unless freed here.
        if (GodotObject.IsInstanceValid(_under) && _under.GetParent() != this)
            _under.QueueFree();
    }
}
