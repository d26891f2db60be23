using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// One player's name and avatar: bone on green, a crown before the name when the player is
/// the current hakem, a "bot" chip after it for a bot. Lays out its own size ([Measure]), so
/// [Table] just packs rows.
///
/// On the tiles theme it draws the portrait frame instead: the picture in its window, the
/// name plaque under it, and, for the hakem on a court, the throne with its crown.
/// </summary>
public partial class SeatPlate : Control
{
    [Signal]
    public delegate void PickedEventHandler(int seat);
    [Signal]
    public delegate void SealsPickedEventHandler(int seat);
    [Signal]
    public delegate void CrownPickedEventHandler(int seat);

    public const float Height = 50;

    /// <summary>How long the standing bubble has left.</summary>
    double _bubbleLeft;

    private const float FaceCloser = 1.3f;
    private const float BlinkEvery = 1.1f;
    private const int BlinkHurries = 10;
    private const float BlinkLift = 0.5f;

    public Seat Seat { get; set; }
    public string PlayerName { get; set; } = string.Empty;
    public bool IsMe { get; set; }
    /// <summary>Your own seat drawn upright rather than in the round frame.</summary>
    public bool Upright { get; set; }
    private bool Round => IsMe && !Upright;
    public bool IsBot { get; set; }
    public bool IsHakem { get; set; }
    public bool IsTurn { get; set; }
    public bool SatOut { get; set; }
    /// <summary>The plate is on a table the player is watching: a trick mark rides beside
    /// the name.</summary>
    public bool Glancing { get; set; }
    /// <summary>The line under the name: what holds the seat.</summary>
    private string? Under => SatOut && !IsEmpty ? "sitting out" : House;
    /// <summary>The seconds on the timer's clock while the move is this one's to make, or null
    /// when the clock is down.</summary>
    public float? Clock { get; set; }
    public int ClockSeconds { get; set; }
    /// <summary>A held glow while it is this seat's turn and no clock is shown.</summary>
    private bool Glows => IsTurn && Shown is null;
    private bool Blinks => IsMe && IsTurn && Clock is not null && !SatOut && !IsEmpty;

    private double _blink;
    private float _lit;
    private Rect2 _reachFrame;
    private readonly StyleBoxFlat _glow = new() { BgColor = new Color(0, 0, 0, 0), AntiAliasing = true };

    /// <summary>
    /// A --blink launch value pins the lift on your own seat and blanks it on others, for viewing a
    /// fixed brightness.
    /// </summary>
    private float Lit => BlinkSaid > 0 ? (IsMe ? BlinkSaid : 0) : _lit;

    private void Blink(double delta)
    {
        if (Blinks)
        {
            var period = ClockSeconds <= BlinkHurries ? 0.55f : BlinkEvery;
            _blink += delta * Math.Tau / period;
            // A cosine from 0 to 1 that starts dark at _blink 0. The period is 1.1 s, or 0.55 s
            // once ten or fewer seconds remain.
            _lit = 0.5f - Mathf.Cos((float)_blink) * 0.5f;
            QueueRedraw();
        }
        else if (_lit > 0)
        {
            _blink = 0;
            // Off the turn, the lift fades at 5 per second, so from full it is gone in 0.2 s.
            // _blink is reset, so the next blink starts dark.
            _lit = Mathf.MoveToward(_lit, 0, (float)delta * 5);
            QueueRedraw();
        }
    }

    private Color Lifted(float alpha = 1)
    {
        var lift = 1 + BlinkLift * Lit;
        return new Color(lift, lift, lift, alpha);
    }

    private void DrawTheGlow(Rect2 frame, float corner)
    {
        if (Shown is not null && ShownSeconds is >= 0 and <= BlinkHurries)
        {
            // A 0.5 s red pulse once the shown clock is within BlinkHurries seconds. ShownSeconds
            // below 0 (no clock yet) skips it.
            var pulse = 0.5f + 0.5f * Mathf.Sin((float)Time.GetTicksMsec() / 1000 * (float)Math.Tau / 0.5f);
            _glow.ShadowColor = new Color(new Color("ff4a2a"), 0.45f + 0.4f * pulse);
            _glow.ShadowSize = 16 + Mathf.RoundToInt((0.08f + 0.08f * pulse) * frame.Size.X);
            _glow.SetCornerRadiusAll(Mathf.RoundToInt(corner));
            DrawStyleBox(_glow, frame.Grow(-frame.Size.X * 0.04f));
            return;
        }
        // The steady turn glow is 0.55. The blink's Lit replaces it only when brighter, and the
        // glow never dims below the steady level while it is this seat's turn.
        var makesGlow = Mathf.Max(Glows ? 0.55f : 0f, Lit);
        if (makesGlow <= 0)
        {
            return;
        }

        _glow.ShadowColor = new Color(Look.GoldBright, makesGlow);
        _glow.ShadowSize = 14 + Mathf.RoundToInt(Lit * frame.Size.X * 0.1f);
        _glow.SetCornerRadiusAll(Mathf.RoundToInt(corner));
        DrawStyleBox(_glow, frame.Grow(-frame.Size.X * 0.04f));
    }

    /// <summary>The timer's ring as it is drawn -- the live second, or the one a launch
    /// speaks for.</summary>
    private float? Shown => ClockSaid > 0 ? ClockSaid : Clock;
    /// <summary>The whole second the ring shows -- the live one, or the spoken one.</summary>
    private int ShownSeconds => ClockSaid > 0 ? Mathf.CeilToInt(ClockSaid * 30) : ClockSeconds;

    /// <summary>The timer's ring: an arc round the seat's oval for the share of the turn still
    /// left, from the top, red once the turn hurries.</summary>
    private void DrawClock(Vector2 centre, Vector2 radii, float size, float left, float? thickness = null)
    {
        var width = thickness ?? Mathf.Max(2f, size * 0.04f);
        var colour = ShownSeconds <= BlinkHurries ? new Color("ff4a2a") : Look.GoldBright;
        const int Steps = 64;
        var sweep = Mathf.Tau * Mathf.Clamp(left, 0f, 1f);
        var points = new Vector2[Steps + 1];
        for (var i = 0; i <= Steps; i++)
        {
            var angle = -Mathf.Pi / 2 + sweep * i / Steps;
            points[i] = centre + new Vector2(Mathf.Cos(angle) * radii.X, Mathf.Sin(angle) * radii.Y);
        }
        DrawPolyline(points, colour, width, true);
    }

    public bool IsEmpty { get; set; }
    public Texture2D? Avatar { get; set; }
    public IReadOnlyList<(string, int)> Seals { get; set; } = Array.Empty<(string, int)>();
    /// <summary>Whether the badges ride on the left of the frame rather than the right.</summary>
    public bool SealsOnLeft { get; set; }
    public const int SealsShown = 3;
    private readonly List<Vector2> _sealsAt = new();
    private float _sealRadius;
    /// <summary>How much of the plaque's own length its frame gives -- 1 is fitted to the
    /// frame alone.</summary>
    public float PlaqueGrown { get; set; } = 1;
    /// <summary>How much of the window the face draws in.</summary>
    public float FaceKept { get; set; } = 0.75f;
    public string? Standing { get; set; }
    public string? Bubble { get; private set; }
    /// <summary>The letter size a said phrase is drawn at.</summary>
    public int SaidLetters { get; set; } = 17;
    /// <summary>Where a said phrase goes and which way its tail leans, asked of the table.
    /// Where no one answers, the bubble falls back to the notice [DrawBubble] draws.</summary>
    public Func<Vector2, (Rect2 at, float tailAt, bool tailUnder)>? SaidAt { get; set; }
    /// <summary>The last mood each part of the rider showed, keyed by the part's name.</summary>
    public IReadOnlyDictionary<string, int>? Moods { get; set; }
    /// <summary>The bubble is painted on a layer of its own, over the table.</summary>
    public bool SaysOnTop { get; set; }
    /// <summary>
    /// With more than one live table, bubbles always go on their own layer, as if SaysOnTop were
    /// set.
    /// </summary>
    private bool SaysOver => SaysOnTop || LiveTables.All.Count > 1;
    /// <summary>The drawing on the table's top layer a bubble is painted on.</summary>
    private Drawn? _saidOver;
    private readonly Queue<(string, double)> _toSay = new();
    private const double SaidComes = 0.24;
    private const double SaidGoes = 0.28;
    private double _bubbleAge;
    private const float SaidLeading = 1.25f;

    private Vector2 Shaken => _shaking > 0
        ? new Vector2(Mathf.Sin((float)_shaking * 70) * Size.X * 0.035f * (float)(_shaking / 0.45), 0)
        : Vector2.Zero;
    private double _shaking;
    /// <summary>This seat is the one a launch aims at: a bright ring breathes around it.</summary>
    public bool Aimed { get; set; }
    private double _aimBeat;
    private float _aimShown;

    private const float AimBreathes = 1.6f;
    private const float AimBreath = 0.07f;

    private ReachSpot _crownSpot = null!;
    private Thrones.Piece? _throne;
    private bool _enthroned;
    private float _crown;
    private double _waited;

    private const float PlaqueEnds = 0.24f;
    private const float CreamHigh = 0.75f;
    private const float OwnWidest = 1f;
    private static Texture2D? _paintedSun;
    private const string SunPath = "res://assets/skins/fereydun/clock/sun.png";

    private static readonly Color Dimmed = new(0.03f, 0.05f, 0.08f, 0.6f);
    private static readonly Color Cut = new(0.3f, 0.19f, 0.06f, 0.92f);
    /// <summary>
    /// Launch flags are read once at type load, so changing Launch.Said later has no effect.
    /// </summary>
    private static readonly bool AllCrowned = ((ReadOnlySpan<string>)Launch.Said).Contains("--crowns");
    private static readonly float Passing = SaidSeconds("--passing");
    private static readonly Color Spent = new(0.17f, 0.2f, 0.26f, 0.94f);
    private static readonly Color Remaining = new("ecd27c");
    private static readonly float ClockSaid = Mathf.Clamp(SaidSeconds("--clock"), 0f, 1f);
    private static readonly float BlinkSaid = Mathf.Clamp(SaidSeconds("--blink"), 0f, 1f);
    private static readonly bool Logged = ((ReadOnlySpan<string>)Launch.Said).Contains("--crown-log");

    public static void Aim(IReadOnlyList<SeatPlate> plates, int me, bool on)
    {
        for (var i = 0; i < plates.Count; i++)
        {
            var plate = plates[i];
            if (plate is not null)
            {
                // Your own seat and empty seats are never aimed at, whether found by index or by
                // the plate's flags. Null slots are skipped.
                plate.Aimed = on && i != me && !plate.IsMe && !plate.IsEmpty;
            }
        }
    }

    private void BreatheTheAim(double delta)
    {
        var want = Aimed ? 1f : 0f;
        // When idle and fully faded, nothing animates and no redraw is queued.
        if (_aimShown == want && !Aimed) return;
        // The ring fades in or out over 0.18 s.
        _aimShown = Mathf.MoveToward(_aimShown, want, (float)delta / 0.18f);
        _aimBeat = (_aimBeat + delta * Math.Tau / AimBreathes) % Math.Tau;
        QueueRedraw();
    }

    private void DrawTheAim(Vector2 centre, Vector2 radii)
    {
        if (_aimShown <= 0)
            return;
        var shown = _aimShown;
        var small = Mathf.Min(radii.X, radii.Y);
        var beat = 1f + AimBreath * Mathf.Sin((float)_aimBeat);
        // The ring sits at 0.62 of the smaller radius, breathing ±7% on a 1.6 s period and growing
        // from 80% to full size as it fades in.
        var ring = small * 0.62f * beat * (0.8f + 0.2f * shown);

        void Stroke(Color ink, float wide)
        {
            // A ring around the face with four tick marks standing out across it.
            DrawArc(centre, ring, 0, Mathf.Tau, 48, ink, wide, true);
            for (var i = 0; i < 4; i++)
            {
                var dir = Vector2.Right.Rotated(i * (float)Math.Tau / 4);
                DrawLine(centre + dir * ring * 0.45f, centre + dir * ring * 1.32f, ink, wide, true);
            }
            DrawCircle(centre, wide * 0.9f, ink);
        }
        var wideMark = Mathf.Max(2f, small * AimBreath);

        // A dark mark of aim first, then the crimson one over it.
        Stroke(new Color(0.05f, 0.03f, 0.02f, 0.55f * shown), wideMark + Mathf.Max(2f, wideMark * 0.6f));
        Stroke(new Color(new Color("e8382a"), shown), wideMark);
    }

    public void Shake()
    {
        _shaking = 0.45;
        QueueRedraw();
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        // The crown's hit spot is a hidden child, shown and moved by MarkTheCrown while the crown
        // rests.
        AddChild(_crownSpot = new ReachSpot { Visible = false });
    }

    public void Say(string text, double seconds = 2.6)
    {
        // An empty text is ignored outright and does not cut a standing bubble short.
        if (text.Length == 0)
        {
            return;
        }

        if (Bubble is not null)
        {
            // A bubble already stands: the new words wait behind it (at most two do), and
            // the standing one is cut short.
            if (_toSay.Count < 2)
                _toSay.Enqueue((text, seconds));
            // Waiting words shorten the standing bubble to at most 0.78 s left: 0.28 s of that is
            // the fade, so the new bubble follows promptly. With two already waiting, the extra
            // text is dropped.
            _bubbleLeft = Math.Min(_bubbleLeft, 0.78);
            return;
        }

        Bubble = text;
        // The top layer is created once, on the first bubble said while SaidAt is set and bubbles
        // go over the table.
        if (SaidAt is not null && SaysOver) SayOverTheFan();
        _bubbleLeft = seconds;
        _bubbleAge = 0;
        QueueRedraw();
    }

    /// <summary>How tall the bubble stands: a spring to its size as the words come.</summary>
    private float SaidScale
    {
        get
        {
            // t runs from −1 to 0 over SaidComes. 1 + 2.4t³ + 1.4t² starts at 0, overshoots to
            // about 1.13 near t = −0.39, and settles at 1.
            var t = (float)Math.Clamp(_bubbleAge / SaidComes, 0, 1) - 1;
            return 1 + 2.4f * t * t * t + 1.4f * t * t;
        }
    }

    /// <summary>How much the bubble shows: it comes in over a tenth of a second and goes out
    /// over its last moments.</summary>
    private float SaidShown => (float)(Math.Clamp(_bubbleAge / 0.1, 0, 1) * Math.Clamp(_bubbleLeft / SaidGoes, 0, 1));

    /// <summary>Brings the throne and its crown in after the seat has held the hokm a moment,
    /// and takes them away again when it is lost.</summary>
    private void HaulTheCrown(double delta)
    {
        var ruling = IsHakem || AllCrowned;
        if (Passing > 0)
            ruling = (int)((float)Time.GetTicksMsec() / 1000 / Passing) % 4 == (int)Seat;
        Note(ruling);
        if (!ruling)
        {
            _waited = 0;
        }
        else if (!_enthroned)
        {
            _waited += delta;
            // The throne waits 0.75 s of continuous rule before it comes in. Losing the hokm
            // inside that time resets the wait, so a brief flicker of hakem never raises it.
            if (_waited < 0.75)
                return;
            _enthroned = true;
            // The court is fixed at enthronement, so a Court change while the throne stands does
            // not swap the picture mid-animation. Sat reads _throneOf until the crown has fully
            // left.
            _throneOf = Court;
            _crown = 0;
            QueueRedraw();
        }
        if (!_enthroned)
            return;
        var target = ruling ? 1f : 0f;
        if (_crown == target)
            return;
        // The crown moves at 1/0.75 per second, so it takes 0.75 s to come fully in or go fully
        // out.
        _crown = Mathf.MoveToward(_crown, target, (float)delta / 0.75f);
        // _enthroned is cleared only once the crown has fully gone. A throne that loses the hokm
        // therefore still draws while it fades.
        if (!ruling && _crown <= 0)
            _enthroned = false;
        QueueRedraw();
    }

    public void Tick(double delta)
    {
        HaulTheCrown(delta);
        Blink(delta);
        BreatheTheAim(delta);
        if (_shaking > 0)
            _shaking = Math.Max(0, _shaking - delta);
        if (_shaking > 0 || Moods is { Count: > 0 })
            QueueRedraw();
        if (_enthroned && OnTiles && (Thrones.Stars(Sat).Count > 0 || Thrones.Movers(Sat).Count > 0))
            QueueRedraw();
        if (Bubble is null)
            return;
        _bubbleLeft -= delta;
        _bubbleAge += delta;
        QueueRedraw();
        if (_bubbleLeft > 0)
            return;
        Bubble = null;
        // The overlay is redrawn once more so the spent bubble is cleared from the top layer.
        _saidOver?.QueueRedraw();
        // The next queued phrase starts only after the current bubble is fully gone, so two
        // bubbles never show at once.
        if (_toSay.TryDequeue(out var next))
            Say(next.Item1, next.Item2);
    }

    public Vector2 Measure()
    {
        var name = Look.Serif.GetStringSize(PlayerName, HorizontalAlignment.Left, -1, 20).X;
        // Width adds up as: 60 for the avatar, the name at size 20, 26 for a crown, 46 for the bot
        // chip, and 16 of margin. It never goes below 120. A standing line raises the height to
        // 64.
        var wide = 60 + name + (IsHakem ? 26 : 0) + (IsBot ? 46 : 0) + 16;
        if (Standing is not null)
            wide = Mathf.Max(wide, 60 + Look.Serif.GetStringSize(Standing, HorizontalAlignment.Left, -1, 13).X + 16);
        return new Vector2(Mathf.Max(wide, 120), Standing is null ? Height : 64);
    }

    private bool _notedRuling;
    private bool _notedDown;
    private bool _notedTurn;

    private void Note(bool ruling)
    {
        if (!Logged)
            return;
        var now = (float)Time.GetTicksMsec() / 1000;
        if (ruling != _notedRuling)
        {
            _notedRuling = ruling;
            _notedDown = false;
            GD.Print($"[crown] {now:F2} {Seat} {(ruling ? "is given the hokm" : "loses the hokm")}");
        }
        if (ruling && !_notedDown && _enthroned && _crown >= 1f)
        {
            _notedDown = true;
            GD.Print($"[crown] {now:F2} {Seat} the crown is down");
        }
        var turn = ruling && IsTurn;
        if (turn && !_notedTurn)
            GD.Print($"[crown] {now:F2} {Seat} the hakem's turn begins, crown {_crown:F2}");
        _notedTurn = turn;
    }

    /// <summary>A launch flag's number as seconds, or 0 where it has none.</summary>
    private static float SaidSeconds(string flag)
    {
        var said = Launch.Said;
        var at = Array.IndexOf(said, flag);
        return at >= 0 && at + 1 < said.Length
               && float.TryParse(said[at + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                   ? seconds
                   : 0;
    }

    /// <summary>The largest size, down to 9, at which the text fits the width.</summary>
    private static int Fit(string english, float width, int size)
    {
        var text = Words.T(english);
        // Shrinks one size at a time, and never below 9, even if the text still overflows.
        while (size > 9 && Look.Serif.GetStringSize(text, HorizontalAlignment.Left, -1, size).X > width)
        {
            size--;
        }
        return size;
    }

    /// <summary>Draws a said phrase in its bubble, with its tail leaning toward the point it
    /// comes from.</summary>
    public static void DrawSaid(CanvasItem on, Rect2 box, float tailAt, bool under, string text, int size,
        float shown = 1)
    {
        var line = Mathf.Max(2, Mathf.RoundToInt(size * 0.12f));
        var half = size * 0.45f; var reach = SaidTail(size);

        // The tail is kept at least one letter size in from either end, so it never leaves the
        // bubble's rounded corners.
        var middle = Mathf.Clamp(tailAt, box.Position.X + size, box.End.X - size);
        var foot = under ? box.Position.Y : box.End.Y;
        var way = under ? -1f : 1f;

        Color Presence(Color colour, float much = 1) =>
            new(colour, colour.A * much * shown);

        Vector2[] Wedge(float inset) => new[]
        {
            new Vector2(middle - half + inset, foot - way * (line + 1)),
            new Vector2(middle + half - inset, foot - way * (line + 1)),
            new Vector2(middle, foot + way * (reach - inset * AimBreathes)),
        };

        var face = new StyleBoxFlat
        {
            BgColor = Presence(Colors.Black, 0.22f),
            ShadowColor = Presence(Colors.Black, 0.3f),
            ShadowSize = Mathf.RoundToInt(size * 0.4f),
            ShadowOffset = new Vector2(0, size * 0.14f),
            AntiAliasing = true,
        };

        var picture = Tiles.Piece("said");
        var corner = picture is null ? size * 0.6f : Mathf.Min(size, box.Size.Y / 2);
        face.SetCornerRadiusAll(Mathf.RoundToInt(corner));

        // The shade under the raised bubble.
        on.DrawStyleBox(face, box.Grow(-line));

        var edge = picture is null
            ? Tiles.DayCobalt
            : Tiles.DayCobalt * Night.Painted;
        var paper = picture is null
            ? Tiles.Cream
            : new Color("f8e6ac") * Night.Painted;

        on.DrawColoredPolygon(Wedge(0), Presence(edge));

        if (picture is not null)
        {
            DrawNine(on, picture, box, corner, Presence(Night.Painted));
        }
        else
        {
            var body = new StyleBoxFlat
            {
                BgColor = Presence(Tiles.Cream),
                BorderColor = Presence(Tiles.DayCobalt),
                AntiAliasing = true,
            };
            body.SetBorderWidthAll(line);
            body.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.6f));
            on.DrawStyleBox(body, box);
            var rule = new StyleBoxFlat
            {
                DrawCenter = false,
                BorderColor = Presence(Look.Gold, 0.85f),
                AntiAliasing = true,
            };
            rule.SetBorderWidthAll(Mathf.Max(1, line / 2));
            rule.SetCornerRadiusAll(Mathf.RoundToInt(size * 0.6f - line * AimBreathes));
            on.DrawStyleBox(rule, box.Grow(-line * AimBreathes));
        }

        on.DrawColoredPolygon(Wedge(line), Presence(paper));

        // A picture phrase is an emoji, which carries colour and outline of its own.
        if (Phrases.IsPicture(text))
        {
            var glyph = Mathf.RoundToInt(size * 1.65f);
            on.DrawString(Look.Serif, new Vector2(box.Position.X, box.GetCenter().Y + glyph * 0.36f), text,
                HorizontalAlignment.Center, box.Size.X, glyph, Presence(Colors.White));
            return;
        }
        var lines = SaidLines(text, size);
        for (var n = 0; n < lines.Length; n++)
            on.DrawString(Look.Serif, new Vector2(box.Position.X, box.Position.Y + size * 1.35f + n * size * SaidLeading), lines[n], HorizontalAlignment.Center, box.Size.X, size, Presence(Tiles.DayInk));
    }

    /// <summary>How far out a said phrase's tail stands.</summary>
    public static float SaidTail(int size) => size * 0.6f;

    /// <summary>A phrase's words on one line, or on two, split at the space nearest the
    /// middle, when one would run too long.</summary>
    private static string[] SaidLines(string text, int size)
    {
        // One line fits up to 11 letter sizes wide. Beyond that the text is split once at the
        // space nearest the middle; text with no space stays on one long line.
        if (Look.Serif.GetStringSize(text, HorizontalAlignment.Left, -1, size).X <= size * 11f)
            return new[] { text };
        var middle = -1;
        for (var at = text.IndexOf(' '); at >= 0; at = text.IndexOf(' ', at + 1))
            if (middle < 0 || Math.Abs(at - text.Length / 2) < Math.Abs(middle - text.Length / 2))
                middle = at;
        return middle >= 0 ? new[] { text.Substring(0, middle), text[(middle + 1)..] } : new[] { text };
    }

    private static void DrawNine(CanvasItem on, Texture2D picture, Rect2 box, float corner, Color tint)
    {
        var width = (float)picture.GetWidth();
        var height = (float)picture.GetHeight();
        // The corner band is 48% of the picture's height, taken from both axes, so the corners
        // stay square in the source. The box corners are set by corner instead, and the edges and
        // middle stretch between them.
        var band = height * 0.48f;
        var fromSource = new[] { 0, band, width - band, width };
        var fromBox = new[] { box.Position.X, box.Position.X + corner, box.End.X - corner, box.End.X };
        var fromSourceY = new[] { 0, band, height - band, height };
        var fromBoxY = new[] { box.Position.Y, box.Position.Y + corner, box.End.Y - corner, box.End.Y };

        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
                on.DrawTextureRectRegion(picture,
                    new Rect2(fromBox[column], fromBoxY[row],
                        fromBox[column + 1] - fromBox[column], fromBoxY[row + 1] - fromBoxY[row]),
                    new Rect2(fromSource[column], fromSourceY[row],
                        fromSource[column + 1] - fromSource[column], fromSourceY[row + 1] - fromSourceY[row]),
                    tint);
    }

    /// <summary>The size of a said phrase's bubble: the words over one or two lines.</summary>
    public static Vector2 SaidPlate(string text, int size)
    {
        if (Phrases.IsPicture(text))
            return new Vector2(size * 3.0f, size * 2.4f);
        var lines = SaidLines(text, size);
        return new Vector2(lines.Max(line => Look.Serif.GetStringSize(line, HorizontalAlignment.Left, -1, size).X)
            + size * 1.8f, size * 2f + (lines.Length - 1) * size * SaidLeading);
    }

    /// <summary>Sets up the layer of its own a bubble is painted on, over the table.</summary>
    private void SayOverTheFan()
    {
        if (_saidOver is not null) return;
        var layer = new CanvasLayer { Layer = 10 };
        AddChild(layer);
        _saidOver = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _saidOver.SetAnchorsPreset(LayoutPreset.FullRect);
        _saidOver.Paint = PaintSaidOver;
        layer.AddChild(_saidOver);
    }

    private void PaintSaidOver(CanvasItem on, Vector2 _)
    {
        if (Bubble is not { } english || SaidAt is not { } said) return;
        var text = Words.T(english);
        var size = SaidLetters;
        var (at, tailAt, under) = said(SaidPlate(text, size));
        var slip = new Vector2(tailAt, under ? at.Position.Y - SaidTail(size) : at.End.Y + SaidTail(size));
        var scale = SaidScale;
        // The scale is applied about the tail's tip: offset = slip·(1−scale) keeps that point
        // fixed, so the bubble springs out from the speaker.
        on.DrawSetTransform(slip * (1 - scale), 0, new Vector2(scale, scale));
        DrawSaid(on, at, tailAt, under, text, size, SaidShown);
        on.DrawSetTransform(Vector2.Zero, 0, Vector2.One);
    }

    /// <summary>The bubble a rider shows: where the table places it, or a plain notice above
    /// the plate where no one answers.</summary>
    private void DrawBubble(string english)
    {
        // While the overlay handles the bubble, the plate only asks it to repaint and draws
        // nothing itself.
        if (_saidOver is not null && SaysOver)
        {
            _saidOver.QueueRedraw();
            return;
        }
        if (SaidAt is { } said)
        {
            var text = Words.T(english);
            var size = SaidLetters;
            var (at, tailAt, under) = said(SaidPlate(text, size));
            // SaidAt answers in table coordinates. They are shifted into the plate's own space by
            // subtracting Position.
            var local = new Rect2(at.Position - Position, at.Size);
            var slip = new Vector2(tailAt - Position.X, under ? local.Position.Y - SaidTail(size) : local.End.Y + SaidTail(size));
            var scale = SaidScale;
            DrawSetTransform(slip * (1 - scale), 0, new Vector2(scale, scale));   // the spring, played where the words came
            DrawSaid(this, local, tailAt - Position.X, under, text, size, SaidShown);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            return;
        }
        var words = Words.T(english);
        var wide = Look.Serif.GetStringSize(words, HorizontalAlignment.Left, -1, 17).X + 24;
        var box = new Rect2(new Vector2(8, -46), new Vector2(wide, 34));
        DrawStyleBox(Look.PaperBox(), box);
        DrawColoredPolygon(new[] { box.Position + new Vector2(16, 33), box.Position + new Vector2(30, 33),
            box.Position + new Vector2(20, 42) }, Look.Paper);
        DrawString(Look.Serif, box.Position + new Vector2(12, 23), Words.T(words), HorizontalAlignment.Left, -1, 17, Look.Ink);
    }

    /// <summary>This seat's crown, where it shows.</summary>
    public Rect2? CrownAt { get; private set; }

    /// <summary>Whether the pointer falls on this seat's crown.</summary>
    private bool OnCrown(Vector2 point) =>
        CrownAt is { } mark && mark.Grow(mark.Size.Y * 0.12f).HasPoint(point);

    /// <summary>Marks where the crown stands, moving the crown's own hit spot with it.</summary>
    private void MarkTheCrown(Rect2? at)
    {
        CrownAt = at;
        _crownSpot.Visible = at is not null;
        if (at is not { } mark)
            return;
        // Position and Size are set only when they change, avoiding layout work on every frame.
        if (_crownSpot.Position != mark.Position)
            _crownSpot.Position = mark.Position;
        if (_crownSpot.Size != mark.Size)
            _crownSpot.Size = mark.Size;
    }

    /// <summary>Whether the pointer falls on one of this seat's badges.</summary>
    private bool OnSeals(Vector2 point)
    {
        foreach (var at in _sealsAt)
            if (point.DistanceTo(at) <= _sealRadius * 1.15f)
                return true;
        return false;
    }

    /// <summary>This seat lies on the felt rather than in a row.</summary>
    public bool OnCloth { get; set; }
    /// <summary>This seat is drawn in the tiles theme's portrait frame.</summary>
    public bool OnTiles { get; set; }
    /// <summary>The line that names how the seat is held, under the player's name.</summary>
    public string? House { get; set; }
    /// <summary>The suit of the court the seated figure wears.</summary>
    public string? Wears { get; set; }

    /// <summary>The court the figure is set against when this seat is the hakem.</summary>
    public string Court { get; set; } = "curtain";
    /// <summary>The ordinal drawn on the throne; zero where the court's own is used.</summary>
    public int CourtNo { get; set; }
    /// <summary>The court a throne rests in while it stands; it follows [Court] whenever no
    /// throne rests.</summary>
    private string _throneOf = "curtain";
    private string Sat => _enthroned ? _throneOf : Court;

    public override void _Draw()
    {
        var shaken = _shaking > 0;
        if (shaken)
            DrawSetTransform(Shaken);
        // A draw that no longer marks the crown clears the old mark.
        var then = CrownAt;
        CrownAt = null;
        try
        {
            DrawThePlate();
        }
        finally
        {
            // This runs in finally so a throw mid-draw still hides a stale crown hit spot.
            if (CrownAt is null && then is not null)
                MarkTheCrown(null);
        }
    }

    /// <summary>The body proper. [_Draw] brackets it in the shake's transform, so the
    /// branches below return without each needing to undo it.</summary>
    private void DrawThePlate()
    {
        if (OnTiles)
        {
            DrawOnTiles();
            return;
        }
        if (OnCloth)
        {
            DrawOnCloth();
            return;
        }
        var rect = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(Look.Plate(IsTurn, 10, IsEmpty), rect);
        // An open seat is muted whole, the name line too.
        var content = IsEmpty ? Look.BoneDim : Look.Bone;
        var at = 12f;
        var mid = Standing is null ? Size.Y / 2 : 26;
        Look.DrawAvatar(this, new Vector2(at + 18, mid), 18,
            PlayerName, Avatar, IsEmpty);
        at += 48;
        if (IsHakem)
        {
            Look.DrawCrown(this, new Vector2(at + 9, mid - 1), 20, Look.GoldBright);
            at += 26;
        }
        var name = Look.Serif;

        DrawString(name, new Vector2(at, mid + 7), Words.T(PlayerName), HorizontalAlignment.Left, -1, 20, content);
        at += Look.Serif.GetStringSize(PlayerName, HorizontalAlignment.Left, -1, 20).X + 10;
        if (IsBot)
        {
            var tag = new Rect2(at, mid - 9, 38, 18);
            DrawStyleBox(Look.Ring(new Color(Look.BoneDim, 0.5f), 1, 4, 0), tag);
            Look.DrawCaps(this, "bot", new Vector2(tag.Position.X, tag.Position.Y + 13), 10,
                Look.BoneDim, HorizontalAlignment.Center, tag.Size.X);
        }
        if (Standing is not null)
        {
            DrawString(Look.Serif, new Vector2(60, Size.Y - 12), Words.T(Standing),
                HorizontalAlignment.Left, -1, 13, Look.BoneDim);
        }
        DrawTheAim(new Vector2(30, mid), new Vector2(18, 18));
        if (Bubble is not null)
        {
            DrawBubble(Bubble);
        }
    }

    private void DrawOnCloth()
    {
        var center = new Vector2(Size.X / 2, Size.Y * 0.4715f);
        var band = Size.X * 0.195f;
        Look.DrawAvatar(this, center, band, PlayerName, Avatar, IsEmpty);
        if (Glows)
        {
            DrawArc(center, band + 5, 0, Mathf.Tau, 48, Look.GoldBright, 3, true);
        }
        else if (Lit > 0)
        {
            DrawArc(center, band + 5, 0, Mathf.Tau, 48, new Color(Look.GoldBright, Lit), 3, true);
        }
        if (Shown is { } seconds)
        {
            DrawClock(center, new Vector2(band + 7, band + 7), band * 2, seconds);
        }
        if (IsHakem)
        {
            Look.DrawCrown(this, new Vector2(Size.X / 2, Size.Y * 0.085f), 26, Look.GoldBright);
        }
        if (!IsMe)
        {
            DrawString(Look.Serif, new Vector2(0, Size.Y * 0.815f), Words.T(PlayerName),
                HorizontalAlignment.Center, Size.X, Mathf.RoundToInt(Size.Y * 0.075f), Look.Ink);
        }
        DrawTheAim(center, new Vector2(band, band));
        if (Bubble is not null)
        {
            DrawBubble(Bubble);
        }
    }

    private void DrawOnTiles()
    {
        var frame = Tiles.Piece(Round ? "round-frame" : "portrait-frame");
        var plaque = Tiles.Piece(Round ? "my-plaque" : "name-plaque");
        // If the theme lacks either piece, the plate is drawn in the cloth style instead.
        if (frame is null || plaque is null)
        {
            DrawOnCloth();
            return;
        }
        // The frame keeps its ratio, and the name plaque hangs from its foot.
        var frameRatio = (float)frame.GetWidth() / frame.GetHeight();
        var plaqueRatio = (float)plaque.GetWidth() / plaque.GetHeight();
        // Frame width that fits both the frame and the plaque hanging below it. The total height
        // is the frame's height plus 60% of the plaque's height, the plaque being band = 0.82
        // (0.85 round) of the width. For example, with frame ratio 1 and plaque ratio 4, the
        // height-per-width is 1 + 0.82·0.6/4 ≈ 1.123, so a 112-high box allows a frame about 100
        // wide.
        var cardWidth = Mathf.Min(Size.X, Size.Y / (1 / frameRatio + (Round ? 0.85f : 0.82f) * 0.6f / plaqueRatio));
        var cardHeight = cardWidth / frameRatio;
        var band = cardWidth * (Round ? 0.85f : 0.82f);
        var high = band / plaqueRatio;
        var topLeft = new Vector2((Size.X - cardWidth) / 2, 0);
        var cardRect = new Rect2(topLeft, cardWidth, cardHeight);
        // The plaque overlaps the frame's foot by 40% of its own height.
        var plaqueRect = new Rect2((Size.X - band) / 2, cardHeight - high * 0.4f, band, high);
        // Meta is written only when the frame moves, so readers of Reach.Frame see a change only
        // on real layout shifts.
        if (_reachFrame != cardRect)
        {
            _reachFrame = cardRect;
            SetMeta(Reach.Frame, cardRect);
            SetMeta(Reach.Corner, Round ? cardWidth / 2 : cardWidth * 0.06f);
        }
        // A player seated on a court holds that figure in the court's own frame.
        if (Seated() is { } seated)
        {
            DrawInCourt(seated, cardRect, plaque, plaqueRect);
            return;
        }
        DrawTheGlow(cardRect, Round ? cardWidth / 2 : cardWidth * 0.06f);
        DrawTextureRect(frame, cardRect, false, Lifted(IsEmpty ? 0.6f : 1f) * Night.Painted);
        var centre = topLeft + (Round ? Tiles.RoundWindowCentre : Tiles.TallWindowCentre) * new Vector2(cardWidth, cardHeight);
        var radii = Round
            ? new Vector2(cardWidth, cardWidth) * 0.455f
            : Tiles.TallWindowRadii * new Vector2(cardWidth, cardHeight);

        if (Avatar is not null)
            Tiles.DrawInOval(this, Avatar, centre, radii, FaceCloser);
        else
            Tiles.DrawInitial(this, centre, radii, PlayerName, IsEmpty);
        if (SatOut)
            Tiles.DrawOval(this, centre, radii, Dimmed);
        Tiles.DrawWindowEdge(this, centre, radii);
        // The window wears the rider's face over the picture.
        if (Moods is { Count: > 0 })
            Faces.Draw(this, Avatar, centre, radii, FaceCloser, Moods, (float)Time.GetTicksMsec() / 1000, Shaken);
        if (Shown is { } seconds)
            DrawClock(centre, radii * 1.07f, cardWidth, seconds);
        plaqueRect = Grown(Widened(plaqueRect, cardWidth));
        DrawPlaque(plaque, plaqueRect);
        DrawTheNames(plaqueRect, PlaqueRoom(plaque, plaqueRect));
        DrawSeals(cardRect, centre);
        if (IsHakem || AllCrowned)
        {
            // The crown, over the frame's own top.
            var sign = Tiles.Piece("crown");
            if (sign is not null)
            {
                var crownWide = cardWidth * (Round ? 0.46f : 0.5f);
                var crownHigh = crownWide * sign.GetHeight() / sign.GetWidth();
                DrawTextureRect(sign, new Rect2(topLeft.X + (cardWidth - crownWide) / 2, topLeft.Y - crownHigh * 0.9f, crownWide, crownHigh), false);
            }
        }
        DrawTheAim(centre, radii);
        if (Bubble is not null)
        {
            DrawBubble(Bubble);
        }
    }

    /// <summary>Draws the badges beside the frame, stacked about the window's middle.</summary>
    private void DrawSeals(Rect2 frame, Vector2 window)
    {
        // Hit points are rebuilt on every draw, so none survive for an empty seat or an unbadged
        // one.
        _sealsAt.Clear();
        var count = Math.Min(Seals.Count, SealsShown);
        if (count == 0 || IsEmpty)
            return;
        // Badges are sized from the viewport, 3% of its height per radius, not from the plate.
        // They stack 2.14 radii apart, centred on the window.
        var band = GetViewportRect().Size.Y * 0.03f;
        var spacing = band * 2.14f;
        var x = SealsOnLeft ? frame.Position.X - band * 0.25f : frame.End.X + band * 0.25f;
        _sealRadius = band;
        for (var n = 0; n < count; n++)
        {
            var at = new Vector2(x, window.Y + (n - (count - 1) / 2f) * spacing);
            _sealsAt.Add(at);
            DrawCircle(at + new Vector2(0, band * 0.08f), band * 1.02f, new Color(0, 0, 0, 0.28f));
            BadgeArt.Draw(this, at, band, Seals[n].Item1, Seals[n].Item2);
        }
    }

    /// <summary>The plaque stretched to the frame's width, where the frame is the wider.</summary>
    private static Rect2 Widened(Rect2 plaqueRect, float frameWide)
    {
        var wide = Mathf.Max(plaqueRect.Size.X, frameWide * 0.98f);
        return new Rect2(plaqueRect.GetCenter().X - wide / 2, plaqueRect.Position.Y, wide, plaqueRect.Size.Y);
    }

    /// <summary>The plaque grown by [PlaqueGrown] about its middle.</summary>
    private Rect2 Grown(Rect2 plaqueRect)
    {
        return new Rect2(
            plaqueRect.GetCenter().X - plaqueRect.Size.X * PlaqueGrown / 2,
            plaqueRect.Position.Y,
            plaqueRect.Size * PlaqueGrown
        );
    }

    private static readonly Dictionary<Texture2D, BandBox> Plaques = new();
    private void DrawPlaque(Texture2D plaque, Rect2 rect)
    {
        // One BandBox per plaque texture, shared by all plates. It is remade if the old one was
        // freed.
        if (!Plaques.TryGetValue(plaque, out var box) || !GodotObject.IsInstanceValid(box))
            Plaques[plaque] = box = new BandBox { Texture = plaque, Ends = PlaqueEnds };
        // Tint is set on every draw because the box is shared and Night.Painted can change.
        box.Tint = Night.Painted;
        DrawStyleBox(box, rect);
    }

    /// <summary>A court's own plaque: its frame centred on the given place, the cream sill
    /// the name goes on, and the room across it.</summary>
    private static (Rect2 frame, Rect2 sill, float wide) OwnPlaque(Thrones.Plaque own, Rect2 at)
    {
        // The scale fits the sill's cream field to 75% of the given height, and the picture to the
        // given width, whichever is tighter. The returned sill is the field grown back to the full
        // height, so names centre as on the theme plaque.
        var wide = Mathf.Min(at.Size.Y * CreamHigh / own.Field.Size.Y, at.Size.X * OwnWidest / own.Picture.GetWidth());
        var frame = new Rect2(at.GetCenter() - own.Field.GetCenter() * wide, own.Picture.GetSize() * wide);
        var sill = new Rect2(frame.Position + own.Field.Position * wide, own.Field.Size * wide);
        var high = sill.Size.Y / CreamHigh;
        return (frame, new Rect2(sill.Position.X, sill.GetCenter().Y - high / 2, sill.Size.X, high), sill.Size.X * 0.88f);
    }

    /// <summary>The name's room across a plaque, short of its ends.</summary>
    private static float PlaqueRoom(Texture2D plaque, Rect2 rect) =>
        rect.Size.X - 0.48f * plaque.GetWidth() * rect.Size.Y / plaque.GetHeight() * 0.8f;

    private static Texture2D? PaintedSun =>
        _paintedSun ??= ResourceLoader.Exists(SunPath) ? GD.Load<Texture2D>(SunPath) : null;

    /// <summary>The piece this seat is drawn in on a court: the throne while it is held, the
    /// court's frame for the suit it wears otherwise.</summary>
    private Thrones.Piece? Seated()
    {
        if (!Thrones.Has(Sat))
            return null;
        if (_enthroned)
            return Thrones.Throne(Sat, Round, Wears);
        return Wears is null ? null : Thrones.Frame(Sat, Wears, Round);
    }

    /// <summary>Drawn in the court's frame when the seat sits on a court: the avatar sized to
    /// the face's measure and the frame over it.</summary>
    private void DrawInCourt(Thrones.Piece seated, Rect2 old, Texture2D plaque, Rect2 plaqueRect)
    {
        var wide = (Round ? 0.455f : Tiles.TallWindowRadii.X) * old.Size.X * FaceKept;
        // The proportions are always taken from the "Iraj" frame, so the face window and plaque
        // line up the same whatever suit or throne is drawn over it.
        var frame = Thrones.Frame(Sat, "Iraj", Round);
        var scale = wide / (frame.Window.Size.X / 2);
        var centre = new Vector2(old.Position.X + old.Size.X / 2,
            old.End.Y - (frame.Picture.GetHeight() - frame.Window.GetCenter().Y) * scale);
        // The throne stands clear of the plaque below it.
        var lay = Thrones.LaidOut(Sat, Round);
        if (lay?.Plate is { } aimg)
        {
            var throne = Thrones.Throne(Sat, Round);
            if (throne is not null)
            {
                var step = wide / (throne.Window.Size.X / 2);
                // Bottom of the throne's plate row in plate coordinates, plus 20% of the row's
                // height as a margin. If it would reach below the top of the name sill, the whole
                // figure is lifted by the overlap.
                var under = centre.Y + (aimg.End.Y - throne.Window.GetCenter().Y) * step + aimg.Size.Y * step * 0.2f;
                var began = Grown(Widened(plaqueRect, frame.Picture.GetWidth() * scale));
                var theirs = Thrones.PlaqueOf(Sat, Round);
                var top = theirs is null ? began.Position.Y : OwnPlaque(theirs, began).sill.Position.Y;
                if (under > top)
                    centre.Y -= under - top;
            }
        }
        var pictured = seated.Window;
        var seatScale = wide / (pictured.Size.X / 2);
        var seat = pictured.Size / 2 * seatScale;
        var seatRect = new Rect2(centre - pictured.GetCenter() * seatScale, seated.Picture.GetSize() * seatScale);
        DrawTheGlow(seatRect, seatRect.Size.X * 0.04f);
        var head = seat * 1.03f;
        if (Avatar is not null)
            Tiles.DrawInOval(this, Avatar, centre, head, FaceCloser);
        else
            Tiles.DrawInitial(this, centre, head, PlayerName, IsEmpty);
        if (Moods is { Count: > 0 })
            Faces.Draw(this, Avatar, centre, head, FaceCloser, Moods, (float)Time.GetTicksMsec() / 1000, Shaken);
        if (SatOut)
            Tiles.DrawOval(this, centre, head, Dimmed);
        // While the throne comes in, the frame of the suit worn stays under it.
        var crowned = _enthroned ? Mathf.Clamp(_crown * 2.5f, 0, 1) : 1;
        if (crowned < 1 && Wears is not null)
        {
            var standing = Thrones.Frame(Sat, Wears, Round);
            if (standing is not null)
            {
                var step = wide / (standing.Window.Size.X / 2);
                DrawTheFrame(standing, new Rect2(centre - standing.Window.GetCenter() * step, standing.Picture.GetSize() * step), centre, 1f);
            }
        }
        var frames = new Rect2(centre - frame.Window.GetCenter() * scale, frame.Picture.GetSize() * scale);
        plaqueRect = Grown(Widened(plaqueRect, frames.Size.X));
        // The court's own plaque, where it has one; the theme's plaque otherwise.
        var own = Thrones.PlaqueOf(Sat, Round);
        var laid = own is null
            ? default
            : OwnPlaque(own, plaqueRect);
        // With a laid-out plate row, the court's plaque is drawn before the throne so the throne
        // sits over it. Otherwise it is drawn after, at the matching check below. The two
        // conditions must stay the same, or the plaque is drawn twice or not at all.
        if (own is not null && _enthroned && Thrones.LaidOut(Sat, Round) is { Plate: not null })
            DrawTextureRect(own.Picture, laid.frame, false, Night.Painted);
        if (_enthroned)
        {
            DrawTextureRect(seated.Picture, seatRect, false, Lifted(crowned));
        }
        else
        {
            DrawTheFrame(seated, seatRect, centre, IsEmpty ? 0.6f : 1f);
        }
        var band = seat.X * 0.14f;
        if (Shown is { } seconds)
        {
            DrawClock(centre, seat + new Vector2(band, band) / 2, old.Size.X, seconds, band * 1.15f);
        }
        if (_enthroned)
        {
            // DrawTheNumber and DrawTheCrown read _throne to scale the lay's rows, so it must be
            // set before they run.
            _throne = seated;
            DrawTheStars(centre, seat, band);
            DrawTheMovers(seatRect);
            DrawTheCrown(seatRect, centre, seat, band);
            DrawTheNumber(seatRect);
        }
        if (own is not null)
        {
            // The same condition as above, negated, so exactly one of the two draws runs.
            if (!(_enthroned && Thrones.LaidOut(Sat, Round) is { Plate: not null }))
                DrawTextureRect(own.Picture, laid.frame, false, Night.Painted);
            DrawTheNames(laid.sill, laid.wide);
        }
        else
        {
            DrawPlaque(plaque, plaqueRect);
            DrawTheNames(plaqueRect, PlaqueRoom(plaque, plaqueRect));
        }
        DrawSeals(frames, centre);
        DrawTheAim(centre, head);
        if (Bubble is not null)
            DrawBubble(Bubble);
    }

    /// <summary>One of the court's frames, with the mark of the suit it wears at its top.</summary>
    private void DrawTheFrame(Thrones.Piece frame, Rect2 rect, Vector2 centre, float alpha)
    {
        var tint = Lifted(alpha);
        DrawTextureRect(frame.Picture, rect, false, tint);
        if (Wears is null || Tiles.Mark(Thrones.SuitOf(Wears)) is not { } mark) return;
        var size = rect.Size.X * 0.15f;
        var wide = size * mark.GetWidth() / mark.GetHeight();
        var at = new Vector2(centre.X - wide / 2, rect.Position.Y + rect.Size.X * 0.132f - size / 2);
        DrawTextureRect(mark, new Rect2(at, wide, size), false, tint);
    }

    /// <summary>The court's stars over the throne, each pulsing on its own clock, with a
    /// glint at full brightness.</summary>
    private void DrawTheStars(Vector2 centre, Vector2 radii, float band)
    {
        var set = Thrones.Stars(Sat);
        if (set.Count == 0) return;
        var now = (float)Time.GetTicksMsec() / 1000;
        var top = centre.Y - radii.Y - band;
        var shown = Mathf.Clamp(_crown * 2, 0, 1);
        foreach (var star in set)
        {
            if (Thrones.Moving(Sat, star.Picture) is not { } polaris) continue;
            var pulse = 0.5f + 0.5f * Mathf.Sin(now * (float)Math.Tau / star.Period + star.Phase);
            var at = new Vector2(centre.X + star.Across * radii.X, top - star.Up * radii.X);
            var wide = star.Wide * radii.X * (0.85f + 0.15f * pulse);
            var high = wide * polaris.GetHeight() / polaris.GetWidth();
            DrawTextureRect(polaris, new Rect2(at - new Vector2(wide, high) / 2, wide, high), false, new Color(1, 1, 1, shown * (0.4f + 0.6f * pulse)));
            // The glint at full brightness.
            var burst = Mathf.Clamp((pulse - 0.9f) * 10, 0, 1);
            if (burst <= 0) continue;
            if (Thrones.Moving(Sat, "glint") is not { } glint) continue;
            var spark = star.Wide * radii.X * (1.2f + 0.8f * burst);
            DrawTextureRect(glint, new Rect2(at - new Vector2(spark, spark) / 2, spark, spark), false, new Color(1, 1, 1, shown * burst));
        }
    }

    /// <summary>The court's moving pictures, placed in fractions of the throne's width and
    /// each moved the way its court asks.</summary>
    private void DrawTheMovers(Rect2 throne)
    {
        var backdrop = Thrones.Movers(Sat);
        if (backdrop.Count == 0) return;
        var now = (float)Time.GetTicksMsec() / 1000;
        var unit = throne.Size.X;

        float Down(float fraction, bool foot) => foot
            ? throne.End.Y - fraction * unit
            : throne.Position.Y + fraction * unit;

        var shown = Mathf.Clamp(_crown * 2, 0, 1);
        foreach (var mover in backdrop)
        {
            // A mover with a series of frames steps through them on the seat's clock.
            var named = mover.Frames > 1
                ? mover.Picture + (1 + (int)(now / mover.Period + mover.Phase) % mover.Frames)
                : mover.Picture;
            if (Thrones.Moving(Sat, named) is not { } picture) continue;
            var wide = mover.Wide * unit;
            var high = wide * picture.GetHeight() / picture.GetWidth();
            var pixel = new Vector2(throne.Position.X + mover.X * unit, Down(mover.Y, mover.Foot));
            var tint = new Color(1, 1, 1, shown);
            var phase = Mathf.Sin(now * (float)Math.Tau / Mathf.Max(mover.Period, 0.01f) + mover.Phase);
            switch (mover.How)
            {
                case Thrones.Motion.Hang:
                    DrawSetTransform(pixel, mover.Much * phase);
                    DrawTextureRect(picture, new Rect2(-wide / 2, 0, wide, high), false, tint);
                    break;
                case Thrones.Motion.Sway:
                    DrawSetTransform(pixel, mover.Much * phase);
                    DrawTextureRect(picture, new Rect2(-wide / 2, -high, wide, high), false, tint);
                    break;
                case Thrones.Motion.Flame:
                    var flicker = 1 + mover.Much * Mathf.Sin(now * 13 + mover.Phase * 3);
                    DrawSetTransform(pixel, 0, new Vector2(1, flicker));
                    DrawTextureRect(picture, new Rect2(-wide / 2, -high, wide, high), false, tint);
                    break;
                case Thrones.Motion.Spin:
                    DrawSetTransform(pixel, now * mover.Much);
                    DrawTextureRect(picture, new Rect2(-wide / 2, -high / 2, wide, high), false, tint);
                    break;
                case Thrones.Motion.Twinkle:
                    // The star shows only on the upper 45% of its sine. At phase 1 bright is 1;
                    // below a sine level of 0.55 it is hidden and nothing is drawn.
                    var bright = Mathf.Clamp((0.5f + 0.5f * phase - 0.55f) / 0.45f, 0, 1);
                    if (bright <= 0) break;
                    var grow = 0.55f + 0.45f * bright;
                    DrawSetTransform(pixel, 0, new Vector2(grow, grow));
                    DrawTextureRect(picture, new Rect2(-wide / 2, -high / 2, wide, high), false, new Color(1, 1, 1, shown * bright));
                    break;
                case Thrones.Motion.Travel:
                {
                    // head runs 0 to 1 once per Period and wraps. The alpha factor sin(head·π)·3
                    // is 0 at both ends and full once head is past about 0.11, so the jump back to
                    // the start is never seen.
                    var head = Mathf.PosMod(now / mover.Period + mover.Phase, 1f);
                    var toY = Down(mover.To, mover.ToFoot);
                    DrawSetTransform(new Vector2(pixel.X, Mathf.Lerp(pixel.Y, toY, head)), 0);
                    DrawTextureRect(picture, new Rect2(-wide / 2, -high / 2, wide, high), false, new Color(1, 1, 1, shown * Mathf.Clamp(Mathf.Sin(head * MathF.PI) * 3, 0, 1)));
                    break;   // invisible at either end of its way
                }
                case Thrones.Motion.Stream:
                {
                    // Stream works in plate coordinates. This clears any rotation or scale left by
                    // the mover drawn before it.
                    DrawSetTransform(Vector2.Zero, 0);
                    var down = Down(mover.To, mover.ToFoot);
                    // Stream tiles the picture down from pixel.Y to the To line. offset slides the
                    // tiles by Much·unit pixels per second and wraps at one picture height, so the
                    // column scrolls endlessly.
                    var offset = Mathf.PosMod(now * mover.Much * unit + mover.Phase * high, high);
                    var at = pixel.Y - high + offset;
                    while (at < down)
                    {
                        // Each tile is cut to the visible band. The source region below takes the
                        // same fraction of the texture's height, so the cut tile is clipped rather
                        // than squeezed.
                        var visibleTop = Mathf.Max(at, pixel.Y);
                        var hidden = Mathf.Min(at + high, down);
                        if (hidden > visibleTop)
                        {
                            var from = (visibleTop - at) / high * picture.GetHeight();
                            var to = (hidden - visibleTop) / high * picture.GetHeight();
                            DrawTextureRectRegion(picture,
                                new Rect2(pixel.X - wide / 2, visibleTop, wide, hidden - visibleTop),
                                new Rect2(0, from, picture.GetWidth(), to),
                                new Color(1, 1, 1, shown * 0.9f), false);
                        }
                        at += high;
                    }
                    break;
                }
            }
        }
        // The cases above leave their own transform set. This resets it so the crown and numbers
        // drawn next land untransformed.
        DrawSetTransform(Vector2.Zero, 0);
    }

    /// <summary>The court's number on the throne's own row, as figures over a hundred, or as
    /// words where the figures would not fit.</summary>
    private void DrawTheNumber(Rect2 throne)
    {
        // A court number of its own wins over the global flag. Zero or less draws no number.
        var n = CourtNo > 0 ? CourtNo : Thrones.FlagNo;
        if (n <= 0) return;
        if (Thrones.LaidOut(Sat, Round) is not { } lay || lay.Plate is not { } row) return;
        if (_throne is null) return;
        var scale = throne.Size.Y / _throne.Picture.GetHeight();
        var at = new Rect2(throne.Position + row.Position * scale, row.Size * scale);
        var tallest = Mathf.RoundToInt(at.Size.Y * 0.66f);
        var room = at.Size.X * 0.82f;
        const string mark = "/";
        var figures = Words.N(n) + mark + Words.N(100);
        var font = Look.Bold;
        int Sized(string text)
        {
            var rising = Mathf.Max(1, tallest);
            while (rising > 1 && font.GetStringSize(text, HorizontalAlignment.Left, -1, rising).X > room)
            {
                rising--;
            }
            return rising;
        }
        var amperHigh = Sized(figures);
        var shown = figures;
        // Falls back to words only when the figures would be shrunk under 80% of the row's full
        // letter size.
        if (amperHigh < tallest * 0.8f)
        {
            // The words only when the figures would come out too small.
            var worded = Words.N(n);
            amperHigh = Sized(Words.N(n));
            shown = worded;
        }
        if (amperHigh < 6) return;   // the row too slim for even the words; it stays blank
        // Half the glyph's visual height, so the text is centred vertically in the row.
        var half = (font.GetAscent(amperHigh) - font.GetDescent(amperHigh)) / 2;
        DrawString(font, new Vector2(at.Position.X, at.GetCenter().Y + half), shown, HorizontalAlignment.Center, at.Size.X, amperHigh, new Color(Cut, Cut.A * Mathf.Clamp(_crown * 2.5f, 0, 1)));
    }

    /// <summary>The hakem's crown, let down on its chain from where it is fastened to its rest
    /// above the figure, and marked for clicks once it is there.</summary>
    private void DrawTheCrown(Rect2 throne, Vector2 centre, Vector2 radii, float band)
    {
        var sign = Thrones.Crown(Sat);
        if (sign is null || Thrones.Chain(Sat) is not { } chain) return;
        var wide = radii.X * 2 * 0.56f;
        var cutAt = Thrones.ChainsEndOf(Sat);
        var fastened = throne.Position.Y + throne.Size.Y * Thrones.Fastened(Sat);
        if (Thrones.LaidOut(Sat, Round) is { } figures && _throne is not null)
        {
            // Fitted into the room the throne's lay leaves for it.
            var scale = throne.Size.Y / _throne.Picture.GetHeight();
            fastened = throne.Position.Y + figures.RoomTop * scale;
            var roomHigh = (figures.RoomBottom - figures.RoomTop) * scale;
            // Height-to-width ratio of the crown as drawn, with the chain rows counted at 0.4. The
            // width is then capped so the whole piece, plus 6% clearance, fills at most 94% of the
            // room the lay leaves.
            var sized = sign.GetHeight() * (cutAt * 0.4f + 1 - cutAt) / sign.GetWidth();
            wide = Mathf.Min(wide, roomHigh * 0.94f / (sized * 1.06f));
        }
        var signScale = wide / sign.GetWidth();
        // The picture's top cutAt share holds the chain's rows. On screen that share is squeezed
        // to 0.4 of its height, so the crown body below it keeps its full proportion.
        var chainRows = sign.GetHeight() * cutAt;            // the chain's rows within the picture
        var chainHigh = chainRows * signScale * 0.4f;
        var crownHigh = (sign.GetHeight() - chainRows) * signScale;  // the crown itself
        var chained = chainHigh + crownHigh;
        var rest = centre.Y - radii.Y - band - chained * 1.06f;
        // Smoothstep of the crown's progress, 3t² − 2t³, so the crown eases out from its fastening
        // and eases into its rest. At _crown 0.5 it has come exactly halfway; at 0.9 it has come
        // 0.972 of the way.
        var arrived = _crown * _crown * (3 - 2 * _crown);
        // The crown starts a little above its fastening, by 0.35 of its chained height, so it
        // drops in from out of view rather than appearing at the chain's root.
        var y = Mathf.Lerp(fastened - chained * 0.35f, rest, arrived);
        var shown = new Color(1, 1, 1, Mathf.Clamp(_crown * 3, 0, 1));
        var length = y - fastened;
        if (length > 0)
        {
            // The chain is drawn only as long as the gap between fastening and crown, capped at
            // the texture's own height. Its rows are taken from the texture's foot, so the links
            // nearest the crown stay the same as it descends.
            var pixels = Mathf.Min(length / signScale, chain.GetHeight());
            var pixel = chain.GetWidth() * signScale;
            DrawTextureRectRegion(chain, new Rect2(centre.X - pixel / 2, y - pixels * signScale, pixel, pixels * signScale), new Rect2(0, chain.GetHeight() - pixels, chain.GetWidth(), pixels), shown, false);
        }
        DrawTextureRectRegion(sign, new Rect2(centre.X - wide / 2, y, wide, chainHigh), new Rect2(0, 0, sign.GetWidth(), chainRows), shown, false);
        DrawTextureRectRegion(sign, new Rect2(centre.X - wide / 2, y + chainHigh, wide, crownHigh), new Rect2(0, chainRows, sign.GetWidth(), sign.GetHeight() - chainRows), shown, false);
        // Clickable once it has nearly come to rest.
        if (_crown >= 0.9f)
            MarkTheCrown(new Rect2(centre.X - wide / 2, y + chainHigh, wide, crownHigh));
    }

    /// <summary>The player's name over the plaque, and the line under it where there is one.
    /// [room] is how wide the name may run.</summary>
    private void DrawTheNames(Rect2 plaqueRect, float room)
    {
        var wide = plaqueRect.Size.X;
        var high = plaqueRect.Size.Y;
        // The name is smaller when a line sits under it, 0.38 rather than 0.42 of the plaque
        // height, to leave room for that line.
        var size = Fit(PlayerName, room, Mathf.RoundToInt(high * (Under is null ? 0.42f : 0.38f)));
        var baseY = Under is null ? plaqueRect.Position.Y + high * 0.5f + size * 0.34f : plaqueRect.Position.Y + high * 0.47f;
        DrawString(Look.Serif, new Vector2(plaqueRect.Position.X, baseY), Words.T(PlayerName),
            HorizontalAlignment.Center, wide, size, IsEmpty ? Tiles.DayInkSoft : Tiles.DayInk);
        // The trick mark of a watched table rides at the plaque's right corner.
        if (Glancing && !IsEmpty)
        {
            var markRadius = high * 0.4f;
            var at = new Vector2(plaqueRect.End.X - markRadius * 0.7f, plaqueRect.Position.Y + markRadius * 0.25f);
            DrawCircle(at, markRadius + Mathf.Max(1.5f, markRadius * 0.12f), Tiles.Gold);
            DrawCircle(at, markRadius, Kit.EnamelNavy);
            TableView.DrawTrickMark(this, at, markRadius * 1.5f);
        }
        if (Under is not { } line)
        {
            return;
        }
        var lowered = Fit(line, room, Mathf.RoundToInt(high * 0.26f));
        DrawString(Look.Serif, new Vector2(plaqueRect.Position.X, plaqueRect.Position.Y + high * 0.76f), Words.T(line),
            HorizontalAlignment.Center, wide, lowered, Tiles.DayInkSoft);
    }

    /// <summary>
    /// The hit area extends beyond the plate rectangle to badges and a crown that stick out, so
    /// clicks on them reach _GuiInput.
    /// </summary>
    public override bool _HasPoint(Vector2 point) =>
           new Rect2(Vector2.Zero, Size).HasPoint(point)
        || OnSeals(point) || OnCrown(point);

    // The [Table] is told once the plate is released, where the press began.
    private Vector2? _down;

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } press)
            return;
        if (press.Pressed)
            _down = press.Position;
        else if (_down is { } at)
        {
            // Clearing the press start means a release without a matching press on this plate
            // emits nothing.
            _down = default;
            if (_HasPoint(press.Position))
                EmitSignal(OnSeals(at) ? SignalName.SealsPicked : OnCrown(at) ? SignalName.CrownPicked : SignalName.Picked, (int)Seat);
        }
    }
}
