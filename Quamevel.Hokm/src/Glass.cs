using Godot;

namespace Quamevel.Hokm;

/// A thing someone threw, wherever they are. Alone in the middle, it
/// comes in, holds a moment, and dies away. At a seat it lands pressed to
/// the glass and slides down; tea comes in steaming
/// and brings the steam down with it; a mark that hits stays stuck (a splat
/// has no "wrong side up").
/// Each view's own words, read aloud on landing and carried by a
/// thing wherever it goes, so the bot's mark and a throw in progress are
/// one contract.
public partial class Glass : Control
{
    public string Thing { get; init; } = "tomato";
    /// Where a thing the bot threw comes in from (the seat across).
    public Vector2 Middle { get; init; }
    /// The line the hand's glass begins at — where a thing lands hangs above it.
    public float HandTop { get; init; }
    /// Who is playing right now: their glass dims so what they play under
    /// it still shows.
    public System.Func<bool>? MyTurn { get; init; }
    /// The glass striking (or the offering settling) — the table carries the
    /// thump; the shatter is the sample's.
    public System.Action? Thump { get; init; }
    private readonly RandomNumberGenerator _dice = new();
    private Flight _flight;
    private float _t;
    private float _come, _big, _spin;
    private Vector2 _at, _rest;
    private float _wiped = -1;
    private bool _landed;
    // The images arrive, hold for Hold, then die
    // away. A glass that is still read is what lets it be read.
    private const float Hold = 1.5f;
    private const float Fading = 0.4f;
    // The drawing dies quickly once it is wiped.
    private const float Wiping = 0.22f;
    private (float X, float From, float Len, float Spin, float Size)[] _rain = System.Array.Empty<(float, float, float, float, float)>();

    /// When the view has been struck flat — the moment to hang the thump and
    /// the glass shatter on: it has stopped arriving.
    private float Landed => _flight switch
    {
        Flight.Offering => 0.6f,
        Flight.Fall => 1.4f,
        Flight.Shower => 0f,
        _ => _come,
    };

    /// A shower is over at 2.3s, whatever the head.
    private float Total => _flight switch
    {
        Flight.Striker => _come + 0.75f,
        Flight.Shower => 2.3f,
        _ => Landed + Hold + Fading,
    };

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ZIndex = 22;
        _dice.Randomize();
        _flight = Throwables.FlightOf(Thing);
        float unit = Mathf.Min(Size.X, Size.Y);
        // Each flight's own size, a share of the shorter side.
        _big = unit * _flight switch
        {
            Flight.Burst => 0.50f,
            Flight.Striker => 0.42f,
            Flight.Offering => 0.30f,
            Flight.Fall => 0.30f,
            _ => 0.10f,
        };
        // The text comes in over the glass and settles on it.
        _come = 0.42f;
        _spin = _dice.Randf() < .5f ? -1 : 1;
        float fromTop = Mathf.Min(Size.Y * .55f, HandTop - _big * .6f);
        // The y is never above a fifth of the height; if HandTop is small enough that fromTop
        // falls below Size.Y * Wiping, RandfRange gets its bounds reversed and the Max still
        // floors the result.
        _at = new(Size.X * _dice.RandfRange(.32f, .68f), Mathf.Max(Size.Y * .2f, _dice.RandfRange(Size.Y * Wiping, fromTop)));
        _rest = new(Size.X * _dice.RandfRange(.38f, .62f), HandTop - _big * .55f);
        _rain = new (float, float, float, float, float)[28];
        for (int i = 0; i < _rain.Length; i++)
            _rain[i] = (_dice.RandfRange(.03f, .97f) * Size.X,    // the drop's x
                _dice.RandfRange(0f, .9f),
                _dice.RandfRange(.9f, 1.3f),
                _dice.RandfRange(-4f, 4f),
                _big * _dice.RandfRange(.8f, 1.4f));
        if (_flight is Flight.Striker or Flight.Offering)
            Sound.Later("glass", Landed);           // thump then shatter — guarded at play
        // Each flight's own sample, heard when it lands (at once for a shower).
        Sound.Later(Throwables.SoundOf(Thing), _flight == Flight.Shower ? .2f : Landed);
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        // A view the player has answered is gone: the text
        // wipes away. This is what lets the 1.5s Hold be a plateau rather
        // than a wait.
        if (_t >= Total || (_wiped >= 0 && _t - _wiped >= Wiping)) { QueueFree(); return; }
        if (!_landed && _t >= _come && _flight == Flight.Striker)
        {
            _landed = true;
            // The table's thump, on the landing frame.
            Thump?.Invoke();
        }
        QueueRedraw();
    }

    public override void _Input(InputEvent input)
    {
        // Before Landed a tap passes through to the table; once _wiped is set, later taps are
        // ignored so the wipe clock is never restarted.
        if (_wiped >= 0 || _t < Landed || _flight is Flight.Striker or Flight.Shower)
            return;                                 // the striker and the shower are not tangible
        Vector2? pointer = input switch
        {
            InputEventMouseButton m when m.Pressed && m.ButtonIndex == MouseButton.Left => m.Position,
            InputEventScreenTouch t when t.Pressed => t.Position,
            _ => null,
        };
        if (pointer is not { } at)
            return;
        // The iPad rim held the wipe past Ranges.TapSlop.
        var grip = _flight == Flight.Burst ? _at : _rest;
        // A Burst is gripped where it struck (_at) with a 0.75 * _big radius; the others rest at
        // _rest with 0.6 * _big, so a tap elsewhere reaches the table.
        if (at.DistanceTo(grip) > _big * (_flight == Flight.Burst ? .75f : .6f)) return;
        _wiped = _t;                                // the glare has one grip
        GetViewport().SetInputAsHandled();          // the table stays put
    }

    public override void _Draw()
    {
        switch (_flight)
        {
            case Flight.Striker: Striker(); break;
            case Flight.Burst: Burst(); break;
            case Flight.Offering: Offering(); break;
            case Flight.Fall: Fall(); break;
            default: Rain(); break;
        }
        // The draw helpers leave their own transform set; resetting it keeps the next frame's
        // drawing from inheriting it.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// How much of a landed glass remains, over the whole of its stay:
    /// dimmed on the player's turn, fading at the end of its stay, and gone
    /// quickly once wiped.
    private float Staying()
    {
        float a = (MyTurn?.Invoke() ?? false) ? .55f : 1f;
        // The fade runs over the last 0.4s of Total: with Total 2.5s, alpha is 1 until 2.1s and
        // reaches 0 at 2.5s.
        a *= Mathf.Clamp((Total - _t) / Fading, 0f, 1f);
        // Multiplying keeps the dim, the end fade and the wipe independent; a wipe halfway through
        // its 0.22s on the player's turn gives .55 * .5.
        if (_wiped >= 0) a *= 1f - Mathf.Clamp((_t - _wiped) / Wiping, 0f, 1f);
        return a;
    }

    private void Coming(string view, float turn)
    {
        // _come is never zero, so the division is safe; s runs 0 to 1 over the first 0.42s.
        float s = Mathf.Clamp(_t / _come, 0f, 1f);  // the text comes TO you
        // Size is divided by scale, so the thing starts at an eighth of _big and reaches _big as s
        // reaches 1.
        float scale = Mathf.Lerp(8f, 1f, s);     // starts small, lands full size

        DrawSetTransform(Middle.Lerp(_at, s), turn, Vector2.One);
        Throwables.Draw(this, Thing, view, Vector2.Zero, _big / scale, new Color(1, 1, 1, Mathf.Clamp(_t / .08f, 0f, 1f)));
    }

    /// The tomato. Comes in turning, squashes on the strike, and slides off
    /// down the glass.
    private void Striker()
    {
        if (_t < _come) { Coming("mark", _spin * .8f * _t / _come); return; }
        float rt = _t - _come;
        Vector2 scale = rt < .08f ? new(1.12f, .9f) : Vector2.One;   // the strike
        // After the strike it drifts sideways and falls faster and faster,
        // turning as it goes.
        Vector2 slide = new(_spin * rt * _big * .3f, 1300f * rt * rt);
        DrawSetTransform(_at + slide, _spin * (.8f + rt * 3f), scale);
        Throwables.Draw(this, Thing, "mark", Vector2.Zero, _big);
    }

    /// The splat: comes in wobbling, pops onto the glass, and stays
    /// stuck until it fades or is wiped.
    private void Burst()
    {
        if (_t < _come) { Coming("face", .25f * Mathf.Sin(_t * 18f)); return; }
        // The mark settles before it goes — a pop past 1.06,
        // back to rest, THEN the felt's remaining 1.9s. A wet thing lands
        // bigger than it flew (1.3x).
        float rt = _t - _come;
        // Scale rises from 0.6 to 1.06 over 0.07s, returns to 1 by 0.16s, then holds.
        float settle = rt < .07f ? Mathf.Lerp(.6f, 1.06f, rt / .07f)
            : rt < .16f ? Mathf.Lerp(1.06f, 1f, (rt - .07f) / .09f)
            : 1f;
        // Since Burst lives 2.32s in all and arrives at 0.42s, rt tops out near 1.9s, so t covers
        // the whole stay and is clamped only at the very end.
        float t = Mathf.Clamp(rt / 1.9f, 0f, 1f);       // the felt-mark's life
        // A wiped mark slides off sideways as it fades.
        Vector2 gone = _wiped >= 0 ? new((_t - _wiped) / Wiping * _big * .5f, 0) : Vector2.Zero;
        // Pressed to the glass so it breathes: it sinks a little and its
        // height grows by 0.08t.
        DrawSetTransform(_at + new Vector2(0, t * _big * .12f) + gone, 0f,
            new Vector2(settle, settle * (1f + .08f * t)));
        Throwables.Draw(this, Thing, "mark", Vector2.Zero, _big * 1.3f, new Color(1, 1, 1, Staying()));
    }

    /// The offering lands bowl-first on the glass: it eases in from
    /// the middle, wobbles to rest, holds, and — tea or coffee — steams.
    private void Offering()
    {
        float s = Mathf.Clamp(_t / Landed, 0f, 1f);
        // A cubic ease-out: at s = 0.5, e = 0.875, so most of the travel happens early.
        float e = 1f - (1f - s) * (1f - s) * (1f - s);       // an ease-out curve
        // Straight from the middle to its rest, eased.
        Vector2 to = Middle.Lerp(_rest, e);
        // The wobble swings three times a second and its amplitude decays to zero 0.45s after
        // landing.
        float settle = s >= 1 ? .06f * Mathf.Sin((_t - Landed) * Mathf.Pi * 6) * Mathf.Max(1 - (_t - Landed) / .45f, 0f) : 0;  // the settling wobble
        DrawSetTransform(to, settle, Vector2.One);
        // It grows in as it comes and fades in fast; once landed it stays
        // as long as Staying allows.
        float held = s >= 1 ? Staying() : Mathf.Clamp(_t / .1f, 0f, 1f);
        Throwables.Draw(this, Thing, "face", Vector2.Zero, _big * Mathf.Lerp(.3f, 1f, e), new Color(1, 1, 1, held));
        // Steam draws in control coordinates, so the transform is reset before it.
        DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        if ((Thing == "tea" || Thing == "coffee") && s >= 1)
            Steam(to + new Vector2(0, -_big * .45f), Staying());
    }

    /// A thing that falls: it arcs up over the middle and drops onto its
    /// rest, swaying as it goes.
    private void Fall()
    {
        float s = Mathf.Clamp(_t / Landed, 0f, 1f);
        // A quadratic ease-out along the Bezier: at s = 0.5, e = 0.75.
        float e = 1 - (1 - s) * (1 - s);
        // An ease-out along an arc, with a sway that dies as it lands.
        Vector2 apex = new(Mathf.Lerp(Middle.X, _rest.X, .5f) + _spin * _big * .5f, Mathf.Max(Mathf.Min(Middle.Y, _rest.Y) - _big * 1.1f, _big * .5f));
        // The sway term s * (1 - s) is zero at both ends, so it starts and lands exactly on Middle
        // and _rest.
        Vector2 to = Arc(Middle, apex, _rest, e) + new Vector2(Mathf.Sin(s * Mathf.Pi * 3) * _big * .3f * s * (1 - s), 0);
        // It rocks as it falls and is still when it lands.
        float spin = .35f * Mathf.Sin(s * Mathf.Pi * 3) * (1 - s);
        DrawSetTransform(to, spin, Vector2.One);
        Throwables.Draw(this, Thing, "face", Vector2.Zero, _big * Mathf.Lerp(.3f, 1f, Mathf.Min(s * 2f, 1f)), new Color(1, 1, 1, s >= 1 ? Staying() : Mathf.Clamp(_t / .15f, 0f, 1f)));
    }

    /// The shower: each drop arcs up out of the screen from the
    /// middle and comes down past the bottom edge at its own x.
    private void Rain()
    {
        foreach (var drop in _rain)
        {
            float s = (_t - drop.From) / drop.Len;
            // A drop outside its own window is skipped; From is at most 0.9s and Len at most 1.3s,
            // so every drop has ended by 2.2s, before Total of 2.3s.
            if (s is < 0 or > 1) continue;
            Vector2 from = new(Mathf.Lerp(Middle.X, drop.X, .6f), -Size.Y * (.25f + .05f * Mathf.Abs(drop.Spin)));
            // Ending one drop size below the bottom edge puts the whole drop off screen at s = 1.
            Vector2 at = Arc(Middle, from, new(drop.X, Size.Y + drop.Size), s);
            DrawSetTransform(at, drop.Spin * s, Vector2.One);
            // Each drop grows in from a third of its size and fades in very fast.
            Throwables.Draw(this, Thing, "mark", Vector2.Zero, drop.Size * Mathf.Lerp(.3f, 1f, Mathf.Min(s * 1.6f, 1f)), new Color(1, 1, 1, Mathf.Clamp(s / .08f, 0f, 1f)));
        }
    }

    /// <summary>
    /// A quadratic Bezier: from at s = 0, to at s = 1, pulled toward over in between.
    /// </summary>
    private static Vector2 Arc(Vector2 from, Vector2 over, Vector2 to, float s)
        => (1 - s) * (1 - s) * from + 2 * (1 - s) * s * over + s * s * to;

    /// Three wisps, a dark line under a light one for contrast.
    private void Steam(Vector2 from, float alpha)
    {
        float rt = _big * .6f;
        for (int i = 0; i < 3; i++)
        {
            // Each wisp is a third of a cycle behind the last, and one cycle takes about 1.8s.
            float s = (_t * .55f + i / 3f) % 1f;
            Vector2 at = from + new Vector2((i - 1) * rt * .14f, -s * rt * Fading);
            // A 7-point wavering line rising from the cup.
            var pts = new Vector2[7];
            for (int j = 0; j < pts.Length; j++)
                pts[j] = at + new Vector2(Mathf.Sin(j * .9f + _t * 3f + i) * rt * .05f, -j * rt * .07f);
            // Sin over 0..1 fades each wisp in and out, so the wrap back to 0 in the modulo is not
            // seen.
            float a = alpha * Mathf.Sin(s * Mathf.Pi);
            DrawPolyline(pts, new Color(.35f, .3f, .25f, .18f * a), rt * .07f, true);
            DrawPolyline(pts, new Color(1, 1, 1, .85f * a), rt * .035f, true);
        }
    }
}
