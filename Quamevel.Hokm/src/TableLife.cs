using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// ------------ Live desk ------------
/// The motif keeps turning: the desk's pieces turn, the fire breathes, the rubies flare in turn,
/// glints and sheens ride the ring, ripples run out from the middle, dust drifts and the moons
/// ride their band. Theme-gated: --still draws them as they stood, for the stills.
/// </summary>
public partial class TableLife : Control
{
    private string _table = string.Empty;

    /// <summary>
    /// Seconds of animation since the first processed frame. It never advances while processing is
    /// off, so under --still every motion is drawn at time zero.
    /// </summary>
    private double _t;
    private Vector2[] _band;   // the ring (window pixels)
    private Vector2[] _rim;    // the ring's other edge (the saves' step)
    private Vector2[] _outer;  // the teeth's pitch lines: at the ring's outer edge
    private Vector2[] _inner;  // and beside its inner one
    private Rect2 _bandFor;    // the ring the lines are fit to
    private float _toothOut = 1f; // the step the pitch lines stand out from the ring by
    private readonly Dictionary<Vector2[], float[]> _lengths = new(); // a window's running length

    /// <summary>
    /// Only these themes get animated decorations. Any other table draws nothing and never turns
    /// processing on.
    /// </summary>
    private static readonly HashSet<string> Alive = new()
    {
        "ostorlab", "aineh", "azar", "simorgh", "jam", "daryaenur", "zomorrod",
        "chehelsotun", "derafsh", "ganj", "saat", "keyvan", "zahhak",
    };
    /// <summary>
    /// Read once, when the class is first used. Themes opened later in the same run cannot change
    /// it.
    /// </summary>
    private static readonly bool Still = System.Array.Exists(Launch.Said, a => a == "--still");

    public System.Func<TableLayout> Layout { get; set; }

    public override void _Ready()
    {
        // This layer only draws, so clicks pass through it to the table beneath.
        MouseFilter = MouseFilterEnum.Ignore;
        // _table is still empty here unless Wear ran first, so processing starts off until a theme
        // is worn.
        SetProcess(!Still && Alive.Contains(_table));
    }

    /// <summary>
    /// The desk's wear changed: the ring's lines are worn again.
    /// </summary>
    public void Wear(string table)
    {
        _table = table;
        // The cached lines come from the old theme's window, so they must be refit. Band also
        // refits them when the ring rect changes.
        _band = _rim = _outer = _inner = null;
        SetProcess(!Still && Alive.Contains(table));
        QueueRedraw();
    }

    /// <summary>
    /// This runs only while processing is on. With --still there is no per-frame redraw, so the
    /// frame drawn once at t = 0 stays on screen.
    /// </summary>
    public override void _Process(double delta)
    {
        _t += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        // A frozen frame is drawn only for toothed themes. Other themes show nothing at all under
        // --still.
        if (Still && !Tables.Toothed(_table))
        {
            return;
        }

        if (!Alive.Contains(_table))
        {
            return;
        }

        TableLayout l = Layout?.Invoke();
        if (l is null)
        {
            return;
        }

        Rect2 ring = l.RingRect;
        Vector2 c = l.TableCentre;

        // The table's own angle: the tilt's turn of a step right of the ring's centre.
        float tableAngle = (l.Tilt(ring.GetCenter() + Vector2.Right) - l.Tilt(ring.GetCenter())).Angle();
        // Every decoration size is scaled from this. For example, a ring 500 px tall gives a medal
        // of 110 px.
        float medal = ring.Size.Y * 0.22f;

        if (_table == "ostorlab")
        {
            // This turns 0.1 rad/s, so one full turn takes about 63 s.
            Turning("turn", c, medal * 0.97f, tableAngle + (float)_t * 0.1f);
        }
        if (_table == "jam")
        {
            Turning("turn", c, medal * 0.58f, tableAngle + (float)_t * 0.16f);
        }

        float t = (float)_t;

        if (_table == "azar" || _table == "zahhak")
        {
            Flame(c, medal, tableAngle, t);
        }

        if (_table == "aineh")
        {
            // Points along the ring catch the light in turn.
            Glints(l, ring, t, 7, new Color(1f, 1f, 1f), 0.9f);
        }

        // Sea of Light — glints along the ring and one facet flaring near the middle.
        if (_table == "daryaenur")
        {
            Glints(l, ring, t, 8, new Color(1f, 0.98f, 1f), 1f);
            // The hop target changes every 1.7 s, the same beat the pulse uses. Each flare
            // therefore lands in a new spot within ±25% of the medal from the centre.
            Glint(c + Hop(0, (int)(t / 1.7f)) * medal * 0.25f, medal * 0.2f, Pulse(t / 1.7f),
                new Color(1f, 0.92f, 0.96f));
        }
        if (_table == "zomorrod")
        {
            Glints(l, ring, t, 6, new Color(0.8f, 1f, 0.86f), 0.8f);
            Glint(c + Hop(1, (int)(t / 2.3f)) * medal * 0.2f, medal * 0.22f, Pulse(t / 2.3f),
                new Color(0.8f, 1f, 0.86f));
        }
        if (_table == "derafsh")
        {
            Rubies(c, medal, tableAngle, t);
            Glints(l, ring, t, 4, new Color(1f, 0.95f, 0.9f), 0.7f);
        }
        if (_table == "simorgh")
        {
            Sheen(l, ring, t);
        }
        if (_table == "chehelsotun")
        {
            Ripples(c, medal, ring, t);
        }
        if (_table == "ganj")
        {
            Dust(t);
        }

        // The clock keeps only its wooden star, rocking to and fro.
        if (_table == "saat")
        {
            // This rocks ±2.2 rad around the table angle, with one full swing every 2 s.
            Turning("turn", c, medal * 0.62f,
                tableAngle + 2.2f * Mathf.Sin(t * Mathf.Tau * 0.5f));
        }

        // Sun Table, the Map of the Realm — the motifs keep moving for good.
        if (_table == "keyvan")
        {
            Turning("medal", c, medal, tableAngle + t * 0.05f);
            Moons(l, ring, t);
        }

        // Drawing helpers leave their own transform set. This resets it so the next draw starts
        // from identity.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// <summary>One of the piece's mounts, turned and never away from its seat.</summary>
    private void Turning(string piece, Vector2 centre, float across, float angle)
    {
        Texture2D mount = Tiles.RingPiece(_table, piece);
        if (mount is null)
        {
            return;
        }
        // The texture is scaled so its longer side equals across, keeping its aspect. For example,
        // 200×100 with across 50 becomes 50×25, centred on the seat.
        Vector2 at = new(mount.GetWidth(), mount.GetHeight());
        at *= across / Mathf.Max(at.X, at.Y);
        DrawSetTransform(centre, angle, Vector2.One);
        DrawTextureRect(mount, new Rect2(-at / 2, at), false);
    }

    /// <summary>
    /// The ring's teeth: two rows of them, one outside the ring and one just inside, standing
    /// out and sinking back together.
    /// </summary>
    private void Teeth(TableLayout l, Rect2 ring, float t)
    {
        Texture2D tooth = Tiles.RingPiece(_table, "tooth");
        if (tooth is null)
        {
            return;
        }

        Band(l, ring); // the ring's lines
        float high = ring.Size.Y * 0.0235f;
        float wide = high * tooth.GetWidth() / tooth.GetHeight();
        float pitch = ring.Size.Y * 0.0612f;

        _outer ??= Beside(l, ring, 0.137f); // the outer row: the ring's edge, one step out
        _inner ??= Beside(l, ring, 0.016f); // the inner row: just beside the ring
        // This swings between 0.3 and 1 with a period of about 7 s. Under --still the teeth stand
        // at full height.
        _toothOut = Still ? 1f : 0.3f + 0.7f * (0.5f + 0.5f * Mathf.Sin(t * 0.9f));
        Vector2 centre = l.Tilt(ring.GetCenter());
        Row(tooth, _outer, wide, high, pitch, 0.5f, centre, true);
        Row(tooth, _inner, wide, high, pitch, 0.5f, centre, false);
    }

    /// <summary>
    /// One line's run of teeth: evenly spaced along the line, each standing across the line's
    /// own turn, facing out or in.
    /// </summary>
    private void Row(Texture2D tooth, Vector2[] line, float wide, float high,
        float pitch, float phase, Vector2 centre, bool outward)
    {
        int n = line.Length;
        // Lines with fewer than 8 points are too short to place teeth on. Beside returns an empty
        // array for them.
        if (n < 8)
        {
            return;
        }

        // at[i] is the running length to point i. at[n] closes the loop back to point 0.
        float[] at = new float[n + 1];
        for (int i = 0; i < n; i++)
        {
            at[i + 1] = at[i] + line[i].DistanceTo(line[(i + 1) % n]);
        }

        float span = at[n]; // the window's length, cap to cap and back
        if (span < pitch)
        {
            return;
        }

        // The spacing is evened so the teeth meet round the loop. For example, span 1000 with
        // pitch 61 gives 16 teeth at a gap of 62.5.
        int count = Mathf.Max(1, Mathf.RoundToInt(span / pitch));
        float gap = span / count;
        float height = _toothOut;
        // Only the bottom share of the texture is cropped, so a tooth rises out of the ring rather
        // than shrinking.
        Rect2 crop = new(0, 0, tooth.GetWidth(), tooth.GetHeight() * height);

        // Only the fractional part of the phase is kept, so marks stay within one loop.
        phase -= Mathf.Floor(phase);
        int side = 0;
        for (int k = 0; k < count; k++)
        {
            float mark = (k + phase) * gap;
            // Marks grow with k, so the segment search only moves forward.
            while (side < n - 1 && at[side + 1] < mark)
            {
                side++;
            }

            // the seat: along the window, evened to its own step's slant, at its distance
            Vector2 from = line[side], to = line[(side + 1) % n];
            float along = at[side + 1] - at[side];
            float eased = along > 0f ? (mark - at[side]) / along : 0f;
            Vector2 seat = from.Lerp(to, eased);
            // The tangent comes from the neighbours one before and two after, which smooths out
            // kinks at sample points.
            Vector2 across = (line[(side + 2) % n] - line[(side + n - 1) % n]).Normalized();
            Vector2 side2 = across.Orthogonal(); // to the ring, whatever the turn is this way
            // The normal is flipped to face outward or inward as asked, whichever way the line
            // winds.
            if (side2.Dot(seat - centre) > 0f != outward)
            {
                side2 = -side2;
            }
            // stand along the ring, the rock across it
            DrawSetTransformMatrix(new Transform2D(across, -side2, seat));
            DrawTextureRectRegion(tooth,
                new Rect2(-wide / 2, -high * height, wide, high * height), crop, default, false, true);
        }
    }

    /// <summary>
    /// A window's line, resampled evenly and set a constant step's width outside it, the step
    /// across stretched by the end piece's own proportion.
    /// </summary>
    private Vector2[] Beside(TableLayout l, Rect2 ring, float reach)
    {
        Vector2[] line = Tables.Window(_table, ring);
        if (line is null || line.Length < 8)
        {
            return System.Array.Empty<Vector2>();
        }

        int n = line.Length;
        float middle = ring.GetCenter().X;
        for (int i = 0; i < n; i++)
        {
            // Points in the first half are kept left of the ring's middle and points in the second
            // half right of it. This keeps the two halves from crossing over.
            line[i] = new Vector2(i < n / 2 ? Mathf.Min(line[i].X, middle) : Mathf.Max(line[i].X, middle), line[i].Y);
        }

        // the window, resampled evenly round itself
        float[] at = new float[n + 1];
        for (int i = 0; i < n; i++)
        {
            at[i + 1] = at[i] + line[i].DistanceTo(line[(i + 1) % n]);
        }
        float whole = at[n];
        // Samples are about 1.2% of the ring height apart, clamped to 32–720 points so tiny or
        // huge rings stay usable.
        int count = Mathf.Clamp(Mathf.RoundToInt(whole / (ring.Size.Y * 0.012f)), 32, 720);
        Vector2[] resampled = new Vector2[count];
        int seg = 0;
        for (int i = 0; i < count; i++)
        {
            float mark = whole * i / count;
            while (seg < n - 1 && at[seg + 1] < mark)
            {
                seg++;
            }
            float span = at[seg + 1] - at[seg];
            resampled[i] = line[seg].Lerp(line[(seg + 1) % n], span > 0f ? (mark - at[seg]) / span : 0f);
        }

        // the end piece's proportion stretches the step across
        float echo = 1f;
        Texture2D end = Tiles.RingPiece(_table, "end");
        if (end is not null)
        {
            // This is how much wider the ring is than two end pieces at ring height, clamped to
            // 0.5–1.5. It scales only the sideways part of the offset.
            echo = Mathf.Clamp(ring.Size.X / (2f * end.GetWidth() * ring.Size.Y / end.GetHeight()),
                0.5f, 1.5f);
        }

        Vector2 centre = ring.GetCenter();
        float offstep = ring.Size.Y * reach;
        Vector2[] jut = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            // A tangent spanning two samples on each side gives steadier normals on the evenly
            // spaced line.
            Vector2 along = resampled[(i + 2) % count] - resampled[(i + count - 2) % count];
            Vector2 side = along.Orthogonal().Normalized();
            if (side.Dot(resampled[i] - centre) < 0f) // toward the ring's outside
            {
                side = -side;
            }

            // The offset is taken in flat ring space and then tilted, so the step stays constant
            // before perspective.
            jut[i] = l.Tilt(resampled[i] + new Vector2(side.X * echo, side.Y) * offstep);
        }
        return jut;
    }

    /// <summary>
    /// The full moons — three carved round marks riding the band in turn, each at its own
    /// speed; the third rides the ring's other edge where there is one.
    /// </summary>
    private void Moons(TableLayout l, Rect2 ring, float t)
    {
        Vector2[] band = Band(l, ring);
        Vector2[] rim = Rim(l, ring);
        if (band.Length == 0)
        {
            return;
        }

        // the marks are a step target, drawn without the tilt like the saves' points
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        float points = ring.Size.Y * 0.075f;
        (Texture2D end, Texture2D cut, _) = Tables.Pieces(_table);
        // This falls back to an unscaled step when either piece texture is missing.
        float off = end is null || cut is null ? 1f : Racetrack.Ease(end, cut, ring);
        float step = Mathf.Min(points, ring.Size.Y * 0.09f * off);

        for (int i = 0; i < 3; i++)
        {
            Texture2D mark = Tiles.RingPiece(_table, "moon" + (i + 1));
            if (mark is null)
            {
                continue;
            }

            Vector2[] line = i == 2 && rim.Length > 0 ? rim : band;
            float grow = i == 2 ? step : points;
            // Each moon laps the line in 95, 135 or 175 s, starting 0.37 of the way apart, so they
            // rarely bunch up.
            float share = t / (95f + 40f * i) + i * 0.37f;
            Vector2 at = Along(line, share - Mathf.Floor(share));
            DrawTextureRect(mark, new Rect2(at - new Vector2(grow, grow) / 2, new Vector2(grow, grow)), false);
        }
    }

    /// <summary>
    /// Where a share of the way round a line lands. The line's running lengths are cached.
    /// </summary>
    private Vector2 Along(Vector2[] line, float share)
    {
        int n = line.Length;
        // The cache is keyed by the array instance. A refit line is a new array and is measured
        // afresh.
        if (!_lengths.TryGetValue(line, out float[] at))
        {
            at = new float[n + 1];
            for (int i = 0; i < n; i++)
            {
                at[i + 1] = at[i] + line[i].DistanceTo(line[(i + 1) % n]);
            }

            // Old entries pile up as lines are refit, so the cache is emptied once it passes four.
            if (_lengths.Count > 4)
            {
                _lengths.Clear();
            }
            _lengths[line] = at;
        }

        // share is expected in [0,1). The search finds the last point whose running length is at
        // or below the mark, which always lies in 0..n-1.
        float mark = share * at[n];
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            // Rounding up moves lo forward every step, so the loop always ends.
            int mid = (lo + hi + 1) / 2;
            if (at[mid] <= mark)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }

        float span = at[lo + 1] - at[lo];
        return line[lo].Lerp(line[(lo + 1) % n], span > 0f ? (mark - at[lo]) / span : 0f);
    }

    /// <summary>Dervish's Cabinet: the fire turns with its cut and breathes over the hazel.</summary>
    private void Flame(Vector2 centre, float medal, float turned, float t)
    {
        Texture2D mark = Tiles.RingPiece(_table, "flame");
        if (mark is null)
        {
            return;
        }

        // The flame height breathes between about 0.89 and 1.11 times its size, mixing two
        // frequencies so it never looks periodic.
        float breath = 1f + 0.07f * Mathf.Sin(t * 9.1f) + 0.04f * Mathf.Sin(t * 17.3f + 1.2f);
        // The flame sways at most about ±0.08 rad.
        float sway = 0.05f * Mathf.Sin(t * 5.3f) + 0.03f * Mathf.Sin(t * 11.7f);
        float across = medal * 0.5f;
        float high = across * mark.GetHeight() / mark.GetWidth() * breath;

        // a hearth under it first, the fire over the coals
        DrawSetTransform(centre, turned, Vector2.One);
        // Glow circles are drawn largest first so the smaller, later ones stack toward the core.
        // The outer radius is 0.62 medal.
        for (int i = 3; i >= 1; i--)
        {
            DrawCircle(Vector2.Zero, medal * (0.2f + 0.14f * i) * breath,
                new Color(1f, 0.55f, 0.15f, 0.07f));
        }

        // The base sits 0.12 medal down in the table's own frame, and the flame grows upward from
        // it.
        DrawSetTransform(centre + new Vector2(0, medal * 0.12f).Rotated(turned), turned + sway, Vector2.One);
        DrawTextureRect(mark,
            new Rect2(-across / 2, -high, across, high), false);
    }

    // ------------ The least ------------

    /// <summary>The ring's line, fit once per ring; a new ring drops the other lines too.</summary>
    private Vector2[] Band(TableLayout l, Rect2 ring)
    {
        // Rect equality decides reuse. Any move or resize of the ring refits every line.
        if (_band != null && _bandFor == ring)
        {
            return _band;
        }

        // The other lines depend on the same ring, so they are dropped with it and refit lazily.
        _rim = _outer = _inner = null;
        _bandFor = ring;
        return _band = Round(l, ring, 0.045f);
    }

    private Vector2[] Rim(TableLayout l, Rect2 ring)
    {
        Band(l, ring);
        return _rim ??= Round(l, ring, 0.12f);
    }

    /// <summary>
    /// A window's line at a constant step's width outside it, the normals read in Racetrack's
    /// eased measure.
    /// </summary>
    private Vector2[] Round(TableLayout l, Rect2 ring, float reach)
    {
        Vector2[] window = Tables.Window(_table, ring);
        if (window is null || window.Length < 8)
        {
            return System.Array.Empty<Vector2>();
        }

        Vector2 centre = ring.GetCenter();
        float offstep = ring.Size.Y * reach;
        (Texture2D end, Texture2D cut, _) = Tables.Pieces(_table);
        float ease = end is null || cut is null ? 1f : Racetrack.Ease(end, cut, ring);

        int n = window.Length;
        Vector2[] round = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 along = window[(i + 1) % n] - window[(i + n - 1) % n];
            // The normal is taken in eased space, with x divided by ease and multiplied back on
            // the offset, so the step follows the ring's stretched curve.
            Vector2 side = new Vector2(along.X / ease, along.Y).Orthogonal().Normalized();
            if (side.Dot(window[i] - centre) < 0f) // toward the ring's outside
            {
                side = -side;
            }

            round[i] = l.Tilt(window[i] + new Vector2(side.X * ease, side.Y) * offstep);
        }
        return round;
    }

    private void Glints(TableLayout l, Rect2 ring, float t, int many, Color colour, float strength)
    {
        Vector2[] line = Band(l, ring);
        if (line.Length == 0)
        {
            return;
        }

        for (int g = 0; g < many; g++)
        {
            // Each glint blinks on its own period of 1.9 s plus 0.37 s per index, with staggered
            // starts.
            float beat = t / (1.9f + 0.37f * g) + g * 0.61f; // off in turn, through their blinks
            int round = Mathf.FloorToInt(beat);
            // A new random seat is picked once per blink. The % keeps the index within the line.
            int seat = (int)(Chance(g, round) * line.Length) % line.Length; // each round its facet
            Glint(line[seat], ring.Size.Y * 0.05f, Pulse(beat) * strength, colour);
        }
    }
    private void Glint(Vector2 at, float reach, float light, Color colour)
    {
        // Nearly dark glints are skipped to save draw calls.
        if (light <= 0.02f)
        {
            return;
        }

        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        float arm = reach * (0.4f + 0.6f * light);
        Color ray = new(colour, 0.85f * light);
        DrawLine(at - new Vector2(arm, 0), at + new Vector2(arm, 0), ray, 1.4f, true);
        DrawLine(at - new Vector2(0, arm), at + new Vector2(0, arm), ray, 1.4f, true);
        DrawCircle(at, reach * 0.3f, new Color(colour, 0.22f * light));
        DrawCircle(at, reach * 0.12f, new Color(colour, 0.9f * light));
    }

    /// <summary>The rubies flare in turn: first the middle one, then the four round it.</summary>
    private void Rubies(Vector2 centre, float medal, float turned, float t)
    {
        // Five flares of 0.8 s make a 4 s cycle. Flare 0 is the centre, and flares 1–4 go
        // clockwise from the top at a quarter medal out.
        float beat = t / 0.8f;
        int round = Mathf.FloorToInt(beat) % 5;
        float light = Pulse(beat);
        Vector2 place = round == 0 ? Vector2.Zero
            : Vector2.Up.Rotated(Mathf.Tau * (round - 1) / 4f) * medal * 0.25f;

        DrawSetTransform(centre, turned, Vector2.One);
        float reach = medal * (round == 0 ? 0.16f : 0.1f);
        DrawCircle(place, reach * 1.9f, new Color(1f, 0.35f, 0.3f, 0.16f * light));
        DrawCircle(place, reach * 1.2f, new Color(1f, 0.5f, 0.4f, 0.26f * light));
        DrawCircle(place - new Vector2(reach, reach) * 0.25f, reach * 0.3f,
            new Color(1f, 0.95f, 0.9f, 0.8f * light));
    }

    /// <summary>
    /// Three soft streaks sliding round the ring, each blending slowly between two of three hues.
    /// </summary>
    private void Sheen(TableLayout l, Rect2 ring, float t)
    {
        Vector2[] line = Band(l, ring);
        if (line.Length == 0)
        {
            return;
        }

        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        Color[] hues = { new(0.5f, 1f, 0.95f), new(1f, 0.9f, 0.5f), new(1f, 0.6f, 0.6f) };
        float a = ring.Size.Y * 0.05f;
        for (int i = 0; i < 3; i++)
        {
            // Each streak laps the line in 14 s, a third of a lap apart. Its head is a sample
            // index, not a distance, so the speed follows sample density.
            float head = Mathf.PosMod(t / 14f + i / 3f, 1f) * line.Length;
            Color gem = hues[i].Lerp(hues[(i + 1) % 3], 0.5f + 0.5f * Mathf.Sin(t * 0.7f + i));
            for (int k = -9; k <= 9; k++)
            {
                Vector2 at = line[Mathf.PosMod(Mathf.FloorToInt(head) + k, line.Length)];
                // The 19 dots fade from 1 at the head to 0.1 at the tails.
                float fade = 1f - Mathf.Abs(k) / 10f;
                DrawCircle(at, a * (0.5f + 0.5f * fade), new Color(gem, 0.07f * fade));
            }
        }
    }

    /// <summary>The dervish's: three rings running outward from the fire, dying as they run.</summary>
    private void Ripples(Vector2 centre, float medal, Rect2 ring, float t)
    {
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        float far = ring.Size.Y * 0.4f;
        for (int i = 0; i < 3; i++)
        {
            // Each ring takes 6 s to run out, and the three are spaced 2 s apart.
            float beat = Mathf.PosMod(t / 6f + i / 3f, 1f);
            float grown = medal * 0.5f + beat * (far - medal * 0.5f);
            // Alpha is zero at birth, rises over the first sixth of the run, then fades to zero at
            // the far edge.
            float ash = 0.3f * (1f - beat) * Mathf.Min(1f, beat * 6f);
            DrawArc(centre, grown, 0, Mathf.Tau, 72, new Color(0.85f, 1f, 1f, ash), 1.6f, true);
            DrawArc(centre, grown + 3, 0, Mathf.Tau, 72, new Color(0f, 0.12f, 0.15f, ash * 0.6f), 1.2f, true);
        }
    }

    /// <summary>
    /// The Mine: a fine sand of motes drifting the one way at different speeds, each twinkling
    /// at its own pace.
    /// </summary>
    private void Dust(float t)
    {
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        for (int i = 0; i < 60; i++)
        {
            // Each mote drifts at 6–16 px/s, fixed per index so it stays the same from frame to
            // frame.
            float speed = 6f + 10f * Chance(i, 3);
            // PosMod wraps motes across the control's edges, so the dust never runs out.
            float x = Mathf.PosMod(Chance(i, 1) * Size.X + t * speed, Size.X);
            float y = Mathf.PosMod(
                Chance(i, 2) * Size.Y + Mathf.Sin(t * 0.3f + i) * 12f - t * speed * 0.25f, Size.Y);
            float shine = 0.25f + 0.55f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(t * (0.8f + Chance(i, 4)) + i * 2.1f), 3f);
            DrawCircle(new Vector2(x, y), 0.9f + 1.3f * Chance(i, 5), new Color(1f, 0.82f, 0.4f, shine));
        }
    }

    private static float Pulse(float beat)
    {
        // Only the first half of each beat is lit. For example, beat 1.25 gives sin²(π/2) = 1,
        // while beat 1.6 is dark.
        float step = Mathf.PosMod(beat, 1f) * 2f; // one grown-and-decayed turn of the wick
        return step >= 1f ? 0f : Mathf.Pow(Mathf.Sin(step * Mathf.Pi), 2f);
    }

    /// <summary>
    /// This is a repeatable pseudo-random value in [0,1) for each (a, b) pair, so the pattern is
    /// the same on every frame.
    /// </summary>
    private static float Chance(int a, int b) => Mathf.PosMod(Mathf.Sin(a * 127.1f + b * 311.7f) * 43758.547f, 1f);
    /// <summary>
    /// Each component lies in [-1,1). Offsetting a by 7 decorrelates y from x.
    /// </summary>
    private static Vector2 Hop(int a, int b) => new(Chance(a, b) * 2f - 1f, Chance(a + 7, b) * 2f - 1f);
}
