using Godot;

namespace Quamevel.Hokm;

// One transient in flight: what the thing is, where it leaves, where it lands.
// The caller sizes it and sets Middle and Target; it frees itself once Total
// passes.
public partial class Toss : Control {
  public string Thing { get; init; } = "tomato";
  public Vector2 Middle { get; init; }
  public Vector2 Target { get; init; }
  public Vector2 Half { get; init; } = new(40, 40);
  public float Unit { get; init; } = 48;

  private readonly RandomNumberGenerator _dice = new();
  private Flight _flight;
  private float _fall, _hop, _fly, _after;
  private float _drop, _hopHeight, _peak, _arrive;
  private float _spin;
  private Vector2 _toward, _side, _hit, _stop;
  private float _t;
  private Vector2 _ground;
  private float _height, _turn;
  private float _over;
  private const float Lying = 2;
  private const float OverAtRest = 6 * Mathf.Pi;
  private const float OverPerTurn = 0.9f;
  private const float OverOnArrival = 14.844026f;
  private const float Fading = 0.45f;
  private const float Spring = 0.6f;
  private Vector2 _squash = Vector2.One;
  private float _burst = -1;
  private Vector2[] _blob = System.Array.Empty<Vector2>();
  private (Vector2 at, float reach, float size)[] _drops = System.Array.Empty<(Vector2, float, float)>();
  private (Vector2 at, float angle)[] _petals = System.Array.Empty<(Vector2, float)>();
  private (Vector2 at, float when, float spin, float size)[] _rain = System.Array.Empty<(Vector2, float, float, float)>();

  private float Total => _fall + _hop + _fly + _after + Lying + Fading;
  private float Arrived => _fall + _hop + _fly;

  public override void _Ready() {
    MouseFilter = MouseFilterEnum.Ignore;
    ZIndex = 21;
    _dice.Randomize();
    _flight = Throwables.FlightOf(Thing);
    var gap = Target - Middle;
    _toward = gap.Normalized();
    _side = new Vector2(-_toward.Y, _toward.X);
    // Spin direction is a coin flip, so the turning sign differs from throw to throw.
    _spin = _dice.Randf() < 0.5f ? -1 : 1;
    // How far the edge of the target card reaches toward the throw.
    var front = Mathf.Abs(_toward.X) * Half.X + Mathf.Abs(_toward.Y) * Half.Y;
    var edge = Mathf.Min(Half.X, Half.Y);
    var aside = _side * _dice.RandfRange(-0.2f, 0.2f) * edge;
    // Volleys and strikers hit the card itself, only half as far aside; the rest stop short of its
    // front edge by Spring units plus the edge depth.
    _hit = _flight is Flight.Burst or Flight.Striker
      ? Target + aside * 0.5f
      : Target - _toward * (front + Unit * Spring) + aside;
    _stop = Target - _toward * (front + Unit * 0.5f) + _side * _dice.RandfRange(-0.3f, 0.3f) * edge;
    // Flight time grows with how far the hit point is, measured in heights of this control; Max
    // keeps a zero height from dividing by zero.
    var run = (_hit - Middle).Length() / Mathf.Max(Size.Y, 1);
    var spread = _dice.RandfRange(0.85f, 1.15f);
    (_fall, _hop, _fly, _after, _drop, _hopHeight, _peak, _arrive) = _flight switch {
      Flight.Striker =>  (0.3f, 0.16f, 0.3f + 0.3f * run, 0.42f, 1.6f, 0.14f, 0.55f * spread, 0.3f),
      Flight.Offering => (Fading, 0.2f, Spring + 0.5f * run, Fading, 0.9f, 0f, 0f, 0f),
      Flight.Fall =>     (0.55f, 0.18f, 0.55f + Fading * run, 0.2f, 1.4f, 0.06f, 0.9f * spread, 0f),
      Flight.Shower =>   (0, 0, 1.2f, 0.3f, 0, 0, 0, 0),
      _ =>               (0.3f, 0.14f, 0.34f + 0.32f * run, 0.35f, 1.6f, 0.1f, 0.5f * spread, 0.25f),
    };
    // The shapes a throw may need later: a splat outline, its drops, four
    // petals and a sixteen-piece rain.
    _blob = new Vector2[16];
    for (var i = 0; i < _blob.Length; i++) {
      var angle = 2 * Mathf.Pi * i / _blob.Length;
      _blob[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.8f) * Unit * _dice.RandfRange(0.34f, 0.52f);
    }
    _drops = new (Vector2, float, float)[7];
    for (var i = 0; i < _drops.Length; i++) {
      var angle = 2 * Mathf.Pi * (i + _dice.Randf() * 0.6f) / _drops.Length;
      _drops[i] = (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), Unit * _dice.RandfRange(0.55f, 1.2f),
        Unit * _dice.RandfRange(0.04f, 0.08f));
    }
    _petals = new (Vector2, float)[4];
    for (var i = 0; i < _petals.Length; i++) {
      var angle = 2 * Mathf.Pi * (i + _dice.Randf() * 0.5f) / _petals.Length;
      _petals[i] = (new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)), _dice.RandfRange(0, 2 * Mathf.Pi));
    }
    _rain = new (Vector2, float, float, float)[16];
    for (var i = 0; i < _rain.Length; i++) {
      var spot = Target + new Vector2(_dice.RandfRange(-1.3f, 1.3f) * Half.X,
        _dice.RandfRange(-1.1f, 1.1f) * Half.Y);
      if (i >= _rain.Length / 2) spot = spot.Lerp(_stop, Spring); // half land nearer the rest spot
      // Each piece starts at a random time up to Spring seconds before the flight ends, so its
      // Spring-long fall can finish within the flight; with _fly at 1.2 that is up to 0.6.
      _rain[i] = (spot, _dice.RandfRange(0, _fly - Spring), _dice.RandfRange(-3, 3),
        Unit * _dice.RandfRange(0.28f, 0.4f));
    }
    // A shower never calls Fall, Hop, Fly or After, so its ground stays at the resting spot set
    // here.
    _ground = _flight == Flight.Shower ? _stop : Middle;
    _height = _drop;
    // The landing thud is timed to the end of the drop; an offered thing and a shower make no
    // landing sound.
    if (_flight != Flight.Offering && _flight != Flight.Shower) Sound.Later("toss-land", _fall);
    // A shower sounds early, at a quarter second; everything else sounds when it arrives at the
    // hit point.
    Sound.Later(Throwables.SoundOf(Thing), _flight == Flight.Shower ? 0.25f : Arrived);
  }

  public override void _Process(double delta) {
    _t += (float)delta;
    // Freed once the whole run has played: drop, hop, flight, after, Lying seconds at rest and the
    // Fading tail.
    if (_t >= Total) { QueueFree(); return; }
    _squash = Vector2.One;
    if (_flight != Flight.Shower) {
      var seconds = _t;
      // Each stage takes its own 0 to 1 fraction; the time left is cut down stage by stage, and
      // After gets seconds, not a fraction.
      if (seconds < _fall) Fall(seconds / _fall);
      else if ((seconds -= _fall) < _hop) Hop(seconds / _hop);
      else if ((seconds -= _hop) < _fly) Fly(seconds / _fly);
      else After(seconds - _fly);
      // While in the air, how far it has turned over follows its spin.
      if (_t < Arrived) _over = _turn * OverPerTurn;
    }
    // Rain shows at once; a single thing fades in.
    var fade = _flight == Flight.Shower ? 1f : Mathf.Clamp(_t / 0.12f, 0f, 1f);
    // Alpha falls from 1 to 0 over the last Fading seconds before Total.
    var fading = Mathf.Clamp((Total - _t) / Fading, 0f, 1f);
    Modulate = new Color(1, 1, 1, fade * fading);
    QueueRedraw();
  }

  // First the thing drops in where it leaves from. A falling one sways and
  // turns as it comes down; an offered one is set down, quick and light.
  private void Fall(float s) {
    _ground = Middle;
    switch (_flight) {
      case Flight.Offering:
        _height = _drop * (1 - s) * (1 - s);
        _turn = 0;
        break;
      case Flight.Fall:
        _height = _drop * (1 - s);
        _turn = 0.35f * Mathf.Sin(s * Mathf.Pi * 3);
        _ground = Middle + _side * Mathf.Sin(s * Mathf.Pi * 2) * Unit * 0.3f * (1 - s);
        break;
      default:
        _height = _drop * (1 - s * s);
        _turn = _flight == Flight.Burst ? _spin * Mathf.Pi * s : 0;
        break;
    }
  }

  // A small hop where it came down, squashing as it pushes off; an offered one
  // only sways.
  private void Hop(float s) {
    _ground = Middle;
    if (_flight == Flight.Offering) {
      _height = 0;
      _turn = 0.12f * Mathf.Sin(s * Mathf.Pi * 3) * (1 - s);
      return;
    }
    // A parabola 4s(1-s) peaks at _hopHeight halfway, at s = 0.5.
    _height = _hopHeight * 4 * s * (1 - s);
    if (_flight == Flight.Burst) _turn = _spin * Mathf.Pi * (1 + 0.25f * s);
    // The push-off squash is strongest at the start, 22 percent wide and short, and gone by s =
    // 0.3.
    var push = Mathf.Clamp(1 - s / 0.3f, 0f, 1f) * 0.22f;
    _squash = new Vector2(1 + push, 1 - push);
  }

  // Across the table to the hit point: an offered thing slides and settles, a
  // falling one sways along its arc, a striker spins as it rises, and the rest
  // arc over.
  private void Fly(float u) {
    switch (_flight) {
      case Flight.Offering:
        // Ease-out: at u = 0.5 it has covered three quarters of the way.
        _ground = Middle.Lerp(_hit, 1 - (1 - u) * (1 - u)); // to the player's front, settling
        _height = 0;
        _turn = 0;
        break;
      case Flight.Fall:
        _ground = Middle.Lerp(_hit, u)
          + _side * Mathf.Sin(u * Mathf.Pi * 2) * Unit * 0.35f * (1 - u);
        _height = 4 * _peak * u * (1 - u);
        _turn = 0.4f * Mathf.Sin(u * Mathf.Pi * 2.5f);
        break;
      case Flight.Striker:
        _ground = Middle.Lerp(_hit, u); // straight, spinning as it rises to the hit
        // Height runs from zero up to _arrive at the hit, with an arc of _peak on top; at u = 0.5
        // that is _arrive/2 + _peak.
        _height = _arrive * u + 4 * _peak * u * (1 - u);
        _turn = _spin * (Mathf.Pi * 1.25f + 4 * Mathf.Pi * u);
        break;
      default:
        _ground = Middle.Lerp(_hit, u); // across the middle, to the target
        _height = _arrive * u + 4 * _peak * u * (1 - u);
        _turn = 0.3f * Mathf.Sin(u * Mathf.Pi * 3);
        break;
    }
  }

  // Once there: a striker bounces off to its resting spot and turns over, a
  // bursting thing splats where it hit, an offered one rocks and sits, and the
  // rest bounce once.
  private void After(float a) {
    switch (_flight) {
      case Flight.Striker:
        // The bounce to the resting spot takes 0.32 seconds; later, t stays at 1 and the thing
        // holds still.
        var t = Mathf.Min(a / 0.32f, 1);
        var eased = 1 - (1 - t) * (1 - t);
        _ground = _hit.Lerp(_stop, eased);
        _height = _arrive * (1 - t) + 4 * 0.12f * t * (1 - t);
        // Starts from where Fly left the turn at u = 1, 1.25π + 4π, so the spin carries on without
        // a jump.
        _turn = _spin * (4 * Mathf.Pi + Mathf.Pi * 1.25f + Mathf.Pi * eased);
        // The turn-over eases from its arrival value to OverAtRest, 6π, whose cosine is 1, so it
        // ends face up.
        _over = Mathf.Lerp(OverOnArrival, OverAtRest, eased);
        if (a < 0.06f) _squash = new Vector2(0.8f, 1.15f);
        else if (t >= 1 && a < 0.4f) _squash = new Vector2(1.12f, 0.9f);
        break;
      case Flight.Burst:
        // Storing the time since impact switches _Draw from the flying thing to the splat.
        _burst = a;
        _ground = _hit;
        _height = 0;
        break;
      case Flight.Offering:
        _ground = _hit; // rocks a little, then sits
        _turn = 0.14f * Mathf.Sin(a * Mathf.Pi * 6) * Mathf.Max(1 - a / Fading, 0f);
        break;
      default:
        _ground = _hit; // one small bounce as it settles
        var t2 = Mathf.Min(a / 0.2f, 1);
        _height = 0.2f * t2 * (1 - t2);
        _turn = 0.1f * (1 - t2);
        break;
    }
  }

  public override void _Draw() {
    if (_flight == Flight.Shower) { Rain(); return; }
    var per = Unit * OverPerTurn; // how far it lifts per unit of its height
    // An offered thing leaves its mark growing in front of it once it has arrived.
    if (_flight == Flight.Offering && _t >= Arrived && Throwables.Art(Thing, "mark") != null) {
      var grow = Mathf.Clamp((_t - Arrived) / 0.3f, 0f, 1f);
      Throwables.Draw(this, Thing, "mark", _ground + _toward * Unit * 0.35f
        + new Vector2(0, Unit * 0.2f), Unit * 0.8f * (Spring + 0.4f * grow),
        new Color(1, 1, 1, 0.85f * grow));
    }
    if (_burst < 0) {
      // At height 0 the shadow radius is 0.42 Unit; at height 1 it is about 0.29 Unit.
      var shadow = Unit * 0.42f / (1 + 0.45f * _height); // smaller, fainter, the higher it is
      DrawSetTransform(_ground + new Vector2(0, Unit * 0.12f), 0, new Vector2(1, 0.55f));
      DrawCircle(Vector2.Zero, shadow, new Color(0, 0, 0, 0.3f / (1 + 0.8f * _height)));
      var side = "top";
      var scale = _squash * (1 + 0.35f * _height);
      if (_flight == Flight.Burst && Throwables.Art(Thing, "mark") != null) {
        // Cosine of the turn-over picks the face: top while positive, mark when turned away.
        var facing = Mathf.Cos(_over);
        side = facing >= 0 ? "top" : "mark";
        // The 0.18 floor keeps it from thinning to an invisible line when seen edge on.
        scale.Y *= Mathf.Max(Mathf.Abs(facing), 0.18f); // edge on as it turns away
      }
      // Height lifts it straight up on screen by per pixels for each unit of height.
      DrawSetTransform(_ground - new Vector2(0, per * _height), _turn, scale);
      Throwables.Draw(this, Thing, side, Vector2.Zero, Unit * 1.1f);
      // Resets the transform so later drawing is not scaled or turned.
      DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    } else {
      Burst();
    }
    // After landing, a fallen flower spreads its petals and a hot drink steams.
    if (_flight == Flight.Fall && _t >= Arrived) Petals(_t - Arrived);
    if (Thing is "tea" or "coffee" && _t >= Arrived) Steam(_t - Arrived);
  }

  // On impact it splats: a blob with a few seeds, drops flying off it. A thing
  // with its own splat art shows that instead, growing in.
  private void Burst() {
    // The splat reaches full size in 0.07 seconds.
    var t = Mathf.Min(_burst / 0.07f, 1);
    if (Throwables.Art(Thing, "mark") != null) {
      DrawSetTransform(_hit, 0, Vector2.One * (0.55f + Fading * t));
      Throwables.Draw(this, Thing, "mark", Vector2.Zero, Unit * 1.5f);
      DrawSetTransform(Vector2.Zero, 0, Vector2.One);
      return;
    }
    var ring = new Vector2[_blob.Length];
    var fill = new Vector2[_blob.Length];
    for (var i = 0; i < _blob.Length; i++) {
      ring[i] = _hit + _blob[i] * (0.5f + 0.5f * t);
      fill[i] = _hit + _blob[i] * (0.3f + 0.25f * t);
    }
    DrawColoredPolygon(ring, new Color("b02a20"));
    DrawColoredPolygon(fill, new Color("d8453a"));
    DrawCircle(_hit + new Vector2(-0.1f, -0.06f) * Unit, Unit * 0.035f, new Color("f0d27a"));
    DrawCircle(_hit + new Vector2(0.08f, 0.04f) * Unit, Unit * 0.03f, new Color("f0d27a"));
    // Drops fly out over 0.3 seconds, then rest at their full reach.
    var spilled = Mathf.Min(_burst / 0.3f, 1);
    foreach (var (dir, reach, size) in _drops) {
      var height = Spring * spilled * (1 - spilled) * Unit; // each drop pops up and comes back
      DrawCircle(_hit + dir * reach * spilled - new Vector2(0, height), size, new Color("b02a20"));
    }
  }

  // Petals spread out from a fallen flower and drift as they settle.
  private void Petals(float a) {
    var open = Mathf.Min(a / 1.6f, 1);
    var real = Throwables.Art(Thing, "mark") != null;
    foreach (var (dir, angle) in _petals) {
      var spot = _ground + dir * Unit * 0.7f * (1 - (1 - open) * (1 - open))
        + _side * Mathf.Sin(angle + a * 5) * Unit * 0.08f
        - new Vector2(0, Unit * 0.25f * (1 - open));
      if (real) {
        DrawSetTransform(spot, angle + a * 2, Vector2.One);
        Throwables.Draw(this, Thing, "mark", Vector2.Zero, Unit * 0.32f,
          new Color(1, 1, 1, 1 - open * 0.4f));
      } else {
        DrawSetTransform(spot, angle + a * 2, new Vector2(1, 0.6f));
        DrawCircle(Vector2.Zero, Unit * 0.09f, new Color(Look.Crimson, 1 - open * 0.6f));
      }
    }
    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
  }

  // A shower: small pieces rain down around the target while the thing itself
  // grows in at the resting spot.
  private void Rain() {
    // The thing grows in from 55 percent of the flight time, reaching full at 55 plus 45 percent,
    // so at the end of the flight.
    var fading = Mathf.Clamp((_t - _fly * 0.55f) / (_fly * Fading), 0f, 1f);
    if (fading > 0) {
      DrawSetTransform(_stop, 0, Vector2.One * (0.6f + 0.4f * fading));
      Throwables.Draw(this, Thing, "top", Vector2.Zero, Unit * 1.15f, new Color(1, 1, 1, fading));
      DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }
    foreach (var (at, when, spun, wide) in _rain) {
      // Each piece falls over Spring seconds; fall above 1 is the bounce after landing.
      var fall = (_t - when) / Spring; // each piece in turn
      if (fall < 0) continue;
      var u = Mathf.Min(fall, 1);
      var bounce = Mathf.Clamp((fall - 1) * 2, 0f, 1f); // one small second fall at the end
      var height = fall < 1 ? 4 * u * (1 - u) * Unit * 2.4f : 0.48f * bounce * (1 - bounce) * Unit;
      // A piece fades in over its first 0.15 of the fall; after the flight ends it dims by up to
      // Spring over 0.3 seconds.
      var shown = (fall < 0.15f) ? (fall / 0.15f) : (1 - Mathf.Clamp((_t - _fly) / 0.3f, 0f, 1f) * Spring);
      DrawSetTransform(Middle.Lerp(at, u) - new Vector2(0, height), spun * u,
        Vector2.One * (1 + 0.3f * height / Unit));
      Throwables.Draw(this, Thing, "mark", Vector2.Zero, wide, new Color(1, 1, 1, shown));
    }
    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
  }

  // Three wisps of steam rise from a hot drink, each fading in and out as it goes.
  private void Steam(float a) {
    var on = Mathf.Min(a / 0.5f, 1);
    for (var i = 0; i < 3; i++) {
      // The three wisps are a third of a cycle apart, each cycle lasting about 1.8 seconds.
      var life = (_t * 0.55f + i / 3f) % 1f;
      var @base = _ground + new Vector2((i - 1) * Unit * 0.12f, -Unit * 0.42f - life * Unit * 0.35f);
      var pts = new Vector2[7];
      for (var k = 0; k < pts.Length; k++) {
        var through = -k * Unit * 0.06f;
        pts[k] = @base + new Vector2(Mathf.Sin(k * 0.9f + _t * 3 + i) * Unit * 0.05f, through);
      }
      // Sine of life makes each wisp fade in and out within its own cycle.
      var fade = on * Mathf.Sin(life * Mathf.Pi);
      // A dark wide line under a thin light one gives the wisp an outline.
      DrawPolyline(pts, new Color(0.35f, 0.3f, 0.25f, 0.18f * fade), Unit * 0.07f, true);
      DrawPolyline(pts, new Color(1, 1, 1, 0.85f * fade), Unit * 0.035f, true);
    }
  }
}
