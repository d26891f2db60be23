using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using Quamevel.Cards;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// Card flourishes - strokes that ride a card from the moment it is
/// played until it has won its trick.
///
/// Nothing in here carries the game on its own: the card and its colours are
/// complete without them. Flourish art comes from `FlourishArt`; when the set
/// is missing - and under `--flat` - the card keeps its plain legend instead.
///
/// A Stroke is a flourish's behaviour and nothing else: the Flourish it is
/// handed carries the art, the moment and the timing, and each override draws
/// its part of the moment with the pen it is given.
public abstract class Stroke
{
    public abstract string Name { get; }

    /// Whether art should be drawn for the moment at all.
    public virtual bool Has(Moment moment) => true;

    /// How long the moment lasts, in seconds.
    public virtual float Lasts(Moment moment) => moment switch
    {
        Moment.Cut => 0.6f,
        Moment.Win => 1.15f,
        _ => 0.8f,
    };

    /// How a moment plays out: against the moment's own duration - the default
    /// - or cut at its last frame.
    public virtual bool Stretches(Moment moment) => true;

    /// Whether `Paint` takes over the face's own picture.
    public virtual bool Befriends => false;

    /// Marks for a moment's strike: in the card's space, over its face art.
    public virtual void Lay(Flourish on, RandomNumberGenerator dice) { }

    /// Work behind the face.
    public virtual void Under(Flourish on, CanvasItem pen) { }

    /// Marks left over the face.
    public virtual void Mark(Flourish on, CanvasItem pen) { }

    /// Art that fills the face.
    public virtual void Paint(Flourish on, CanvasItem pen) { }

    /// Art in the face's light, over it.
    public virtual void Light(Flourish on, CanvasItem pen) { }
}

/// Drawing helpers shared by every stroke: glows, marks, art placement and
/// timing curves.
public static class Brush
{
    static GradientTexture2D _soft;

    /// A fuzzy ball of light - the point a lamp is held in, and the glow
    /// laid around marks drawn too plainly to read from across a room.
    public static Texture2D Soft => _soft ??= new GradientTexture2D
    {
        Width = 128,
        Height = 128,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.35f, 1f],
            Colors = [new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.55f),
                      new Color(1, 1, 1, 0f)],
        },
    };

    /// A circular glow laid under a point in its own light.
    public static void Glow(CanvasItem pen, Vector2 at, float radius, Color colour)
    {
        if (colour.A <= 0.003f || radius <= 0.5f) return;
        pen.DrawTextureRect(Soft, new Rect2(at - new Vector2(radius, radius),
            new Vector2(radius * 2f, radius * 2f)), false, colour);
    }

    /// A glow spread wider than it is tall, for lying down.
    public static void Glow(CanvasItem pen, Vector2 at, Vector2 radii, Color colour)
    {
        if (colour.A <= 0.003f) return;
        pen.DrawTextureRect(Soft, new Rect2(at - radii, radii * 2f), false, colour);
    }

    /// A circular line - a ripple, a ring of wind.
    public static void Ring(CanvasItem pen, Vector2 at, float radius, float width, Color colour)
    {
        if (colour.A <= 0.003f || radius <= 0.5f) return;
        pen.DrawArc(at, radius, 0f, Mathf.Tau, 48, colour, Mathf.Max(1f, width), true);
    }

    // ---- Marks ----------------------------------------------------------

    /// A filled quad between two points - a bolt, a flame's side.
    public static void Spark(CanvasItem pen, Vector2 from, Vector2 to, float width, Color colour)
    {
        Vector2 span = to - from;
        // Spans under about 0.7 px have no usable direction to normalise.
        if (span.LengthSquared() < 0.5f || colour.A <= 0.003f) return;
        // The normal is perpendicular to the span, so the quad is a diamond widest at the middle
        // and pointed at both ends.
        Vector2 across = new Vector2(-span.Y, span.X).Normalized() * width * 0.5f;
        Vector2 middle = from.Lerp(to, 0.5f);
        pen.DrawColoredPolygon([from, middle + across, to, middle - across], colour);
    }

    /// A filled quad between two points, edged by one a step larger than it
    /// and fainter.
    public static void Spark(CanvasItem pen, Vector2 from, Vector2 to, float width, Color colour, Color edge)
    {
        Vector2 span = to - from;
        if (span.LengthSquared() < 0.5f || colour.A <= 0.003f) return;
        Vector2 along = span.Normalized();
        // The edge is drawn first, 2 px longer at each end and 3 px wider, so the core covers it
        // and only a rim shows; its alpha is scaled by the core's so the two fade together.
        Spark(pen, from - along * 2f, to + along * 2f, width + 3f, new Color(edge, edge.A * colour.A));
        Spark(pen, from, to, width, colour);
    }

    /// A ring with its edge held a step out past it and fainter - the same rule
    /// as the spark.
    public static void Ring(CanvasItem pen, Vector2 at, float radius, float width, Color colour, Color edge)
    {
        // As with the spark, the wider edge goes down first and the core over it.
        Ring(pen, at, radius, width + 2.5f, new Color(edge, edge.A * colour.A));
        Ring(pen, at, radius, width, colour);
    }

    /// A star fanned on its points, turned by `turn`.
    public static void Star(CanvasItem pen, Vector2 at, float outer, float inner,
        int points, float turn, Color colour)
    {
        if (colour.A <= 0.003f || outer <= 0.5f) return;
        float step = Mathf.Tau / points;
        var spokes = new Vector2[points];
        for (int i = 0; i < points; i++)
        {
            float angle = turn + step * i;
            // Each point is a triangle from the inner circle out to the tip, half a step either
            // side; the trailing inner points then make the polygon that fills the middle.
            Vector2 trailing = at + new Vector2(Mathf.Cos(angle - step / 2f), Mathf.Sin(angle - step / 2f)) * inner;
            Vector2 leading = at + new Vector2(Mathf.Cos(angle + step / 2f), Mathf.Sin(angle + step / 2f)) * inner;
            Vector2 tip = at + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * outer;
            pen.DrawColoredPolygon([trailing, tip, leading], colour);
            spokes[i] = trailing;
        }
        // Needs at least three points to fill; with five points the step is 72 degrees and the tip
        // sits between inner points 36 degrees either side.
        pen.DrawColoredPolygon(spokes, colour);
    }

    /// A round tongue of flame rising off `foot` along `up`, narrowing to the
    /// tip, leaning across by `lean`. `width` is at the foot; `height` is the
    /// whole flame's reach.
    public static void Flame(CanvasItem pen, Vector2 foot, Vector2 up, float height, float width,
        float lean, Color colour)
    {
        if (colour.A <= 0.003f || height <= 0.5f) return;
        Vector2 across = new Vector2(-up.Y, up.X);
        Vector2 tip = foot + up * height + across * lean * height;
        var side = new Vector2[]
        {
            foot - across * width * 0.5f,
            foot - across * width * 0.62f + up * height * 0.28f,
            foot - across * width * 0.3f + up * height * 0.62f + across * lean * height * 0.4f,
            tip,
            foot + across * width * 0.3f + up * height * 0.62f + across * lean * height * 0.5f,
            foot + across * width * 0.62f + up * height * 0.28f,
            foot + across * width * 0.5f,
        };
        pen.DrawColoredPolygon(side, colour);
    }

    /// A band of fill between two polylines.
    public static void Band(CanvasItem pen, Vector2[] one, Vector2[] other, Color colour)
    {
        if (colour.A <= 0.003f) return;
        // Quads are taken pairwise along `one`, so `other` must have at least as many points.
        for (int i = 0; i + 1 < one.Length; i++)
        {
            var quad = new Vector2[] { one[i], one[i + 1], other[i + 1], other[i] };
            // A quad with no area cannot be filled as a polygon.
            if (!Flat(quad)) pen.DrawColoredPolygon(quad, colour);
        }
    }

    /// Whether a quad has next to no area (a shoelace sum near nil).
    static bool Flat(Vector2[] piece)
    {
        float turns = 0f;
        for (int i = 0; i < piece.Length; i++)
        {
            Vector2 now = piece[i], next = piece[(i + 1) % piece.Length];
            // Twice the signed area; under 0.5 means a quad of less than a quarter square pixel.
            turns += now.X * next.Y - next.X * now.Y;
        }
        return Mathf.Abs(turns) < 0.5f;
    }

    /// The points of an ellipse, turned by `turn`.
    public static Vector2[] Oval(Vector2 at, float across, float down, float turn = 0f, int points = 24)
    {
        var ring = new Vector2[points];
        for (int i = 0; i < points; i++)
        {
            float angle = Mathf.Tau * i / points;
            ring[i] = at + new Vector2(Mathf.Cos(angle) * across,
                Mathf.Sin(angle) * down).Rotated(turn);
        }
        return ring;
    }

    /// The point and outward normal a fraction of the way round a card's rim,
    /// starting at its top left and walking clockwise.
    public static (Vector2 At, Vector2 Outward) Around(Rect2 card, float along)
    {
        // PosMod wraps any fraction, including negatives, into [0, 1): -0.25 lands at 0.75, the
        // left edge.
        along = Mathf.PosMod(along, 1f);
        // On a 100 by 150 card the girth is 500, so along 0.3 walks 150: 100 across the top and 50
        // down the right side.
        float girth = 2f * (card.Size.X + card.Size.Y);
        float walked = along * girth;
        if (walked < card.Size.X) return (card.Position + new Vector2(walked, 0), Vector2.Up);
        walked -= card.Size.X;
        if (walked < card.Size.Y) return (card.Position + new Vector2(card.Size.X, walked), Vector2.Right);
        walked -= card.Size.Y;
        // The bottom is walked right to left from the card's far corner, keeping the walk
        // clockwise.
        if (walked < card.Size.X) return (card.End - new Vector2(walked, 0), Vector2.Down);
        walked -= card.Size.X;
        // Whatever remains is the left edge, climbing back toward the top left corner.
        return (card.Position + new Vector2(0, card.Size.Y - walked), Vector2.Left);
    }

    // ---- Art -------------------------------------------------------------

    /// White at the given opacity, clamped to [0, 1]: the tint art is drawn with.
    static Color Thin(float alpha) => new Color(1f, 1f, 1f, Mathf.Clamp(alpha, 0f, 1f));

    /// The art at its own proportions, centred on `middle` and turned about
    /// it. `width` ours; its height follows the art.
    public static void Picture(CanvasItem pen, Texture2D picture, Vector2 middle, float width,
        float turn = 0f, float alpha = 1f)
    {
        Picture(pen, picture, middle,
            new Vector2(width, width * picture.GetHeight() / Mathf.Max(picture.GetWidth(), 1)), turn, alpha);
    }

    /// The art at a chosen size, centred on `middle` and turned about it.
    public static void Picture(CanvasItem pen, Texture2D picture, Vector2 middle, Vector2 size,
        float turn = 0f, float alpha = 1f)
    {
        if (alpha <= 0.003f || size.X <= 0.5f || size.Y <= 0.5f) return;
        pen.DrawSetTransform(middle, turn, Vector2.One);
        pen.DrawTextureRect(picture, new Rect2(-size / 2f, size), false, Thin(alpha));
        // Each helper restores the identity transform so the pen's later draws are not turned or
        // moved.
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// A figure set on its soles - `up` its outward normal, `foot` where its
    /// soles rest, at its own proportions.
    public static void Standing(CanvasItem pen, Texture2D picture, Vector2 foot, Vector2 up,
        float height, float alpha = 1f)
    {
        if (alpha <= 0.003f || height <= 0.5f) return;
        float width = height * picture.GetWidth() / Mathf.Max(picture.GetHeight(), 1);
        // Adding a quarter turn lines the art's up, which is -Y, with `up`; Vector2.Up gives zero
        // turn.
        pen.DrawSetTransform(foot, up.Angle() + Mathf.Pi / 2f, Vector2.One);
        pen.DrawTextureRect(picture, new Rect2(-width / 2f, -height, width, height), false, Thin(alpha));
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// A strip of art stretched from `from` to `to`, `width` across.
    public static void Down(CanvasItem pen, Texture2D picture, Vector2 from, Vector2 to, float width,
        float alpha = 1f)
    {
        Vector2 span = to - from;
        if (alpha <= 0.003f || span.LengthSquared() < 1f) return;
        // Less a quarter turn, so the strip's +Y runs from `from` toward `to`.
        pen.DrawSetTransform(from, span.Angle() - Mathf.Pi / 2f, Vector2.One);
        pen.DrawTextureRect(picture, new Rect2(-width / 2f, 0, width, span.Length()), false, Thin(alpha));
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// A long, low piece of art laid along a line; a negative `height`
    /// mirrors it across the line.
    public static void Across(CanvasItem pen, Texture2D picture, Vector2 from, Vector2 to, float height,
        float alpha = 1f)
    {
        Vector2 span = to - from;
        if (alpha <= 0.003f || span.LengthSquared() < 1f) return;
        // A Y scale of -1 mirrors the art across the line; a zero height gives a zero scale and
        // nothing shows.
        pen.DrawSetTransform(from, span.Angle(), new Vector2(1, Mathf.Sign(height)));
        height = Mathf.Abs(height);
        pen.DrawTextureRect(picture, new Rect2(0, -height / 2f, span.Length(), height), false, Thin(alpha));
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// Art repeated along a line rather than one stretched picture: each
    /// piece keeping its aspect and the last clipped at the end of the line.
    public static void Strip(CanvasItem pen, Texture2D picture, Vector2 from, Vector2 to, float height,
        float alpha = 1f)
    {
        Vector2 span = to - from;
        float length = span.Length();
        if (alpha <= 0.003f || length < 1f || height <= 0.5f) return;
        // One repeat is as long as the art is wide at the given height: 64 by 32 art at height 16
        // gives rungs of 32.
        float rung = height * picture.GetWidth() / Mathf.Max(picture.GetHeight(), 1);
        pen.DrawSetTransform(from, span.Angle(), Vector2.One);
        for (float walked = 0f; walked < length; walked += rung)
        {
            float bit = Mathf.Min(rung, length - walked);
            // The last piece takes only the matching share of the source, so it is clipped and not
            // squeezed.
            var cut = new Rect2(0, 0, picture.GetWidth() * bit / rung, picture.GetHeight());
            pen.DrawTextureRectRegion(picture, new Rect2(walked, -height / 2f, bit, height), cut, Thin(alpha));
        }
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// Art hung from a point by its top, turned by `swing`, at its own proportions.
    public static void Hanging(CanvasItem pen, Texture2D picture, Vector2 from, float height,
        float swing = 0f, float alpha = 1f)
    {
        if (alpha <= 0.003f || height <= 0.5f) return;
        float width = height * picture.GetWidth() / Mathf.Max(picture.GetHeight(), 1);
        pen.DrawSetTransform(from, swing, Vector2.One);
        pen.DrawTextureRect(picture, new Rect2(-width / 2f, 0, width, height), false, Thin(alpha));
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// Art set on its foot, leaning by `lean`, optionally mirrored.
    public static void Planted(CanvasItem pen, Texture2D picture, Vector2 foot, float height,
        float lean = 0f, bool mirrored = false, float footAcross = 0.5f, float alpha = 1f)
    {
        if (alpha <= 0.003f || height <= 0.5f) return;
        float width = height * picture.GetWidth() / Mathf.Max(picture.GetHeight(), 1);
        pen.DrawSetTransform(foot, lean, new Vector2(mirrored ? -1 : 1, 1));
        // `footAcross` is the fraction of the width left of the foot: 0.5 centres it, 0 puts the
        // foot at the art's left edge.
        pen.DrawTextureRect(picture, new Rect2(-width * footAcross, -height, width, height), false, Thin(alpha));
        pen.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    /// Art stretched over a region, whatever that region's size.
    public static void Over(CanvasItem pen, Texture2D picture, Rect2 where, float alpha = 1f)
    {
        if (alpha <= 0.003f) return;
        pen.DrawTextureRect(picture, where, false, Thin(alpha));
    }

    /// The frame of a four-frame loop playing at `rate` frames a second.
    public static int Loop(float seconds, float rate, int shift = 0) =>
        Mathf.PosMod(Mathf.FloorToInt(seconds * rate) + shift, 4);

    /// A fraction of a moment, as an index into the four frames.
    public static int Course(float t) => Mathf.Clamp(Mathf.FloorToInt(t * 4f), 0, 3);

    // ---- Timing ---------------------------------------------------------

    // `t` is always the progress through a moment, kept by the caller.

    public static float Out(float t) => 1f - (1f - t) * (1f - t);

    public static float In(float t) => t * t;

    /// Up and down again through a moment.
    public static float Bell(float t) => Mathf.Sin(Mathf.Pi * Mathf.Clamp(t, 0f, 1f));

    /// <summary>
    /// Overshoots before settling: it starts at 0, peaks above 1 near two thirds through and ends
    /// at exactly 1.
    /// </summary>
    public static float Pop(float t)
    {
        t = Mathf.Clamp(t, 0f, 1f) - 1f;
        return 1f + 2.4f * t * t * t + 1.4f * t * t;
    }

    /// Progress through one span of a moment: 0 before it opens, 1 once
    /// closed.
    public static float Span(float t, float from, float to = 1f) =>
        Mathf.Clamp((t - from) / Mathf.Max(to - from, 0.0001f), 0f, 1f);

    /// Level through a moment: fades in by `comes`, holds, and fades out over
    /// the last `goes`.
    public static float Stay(float t, float comes = 0.15f, float goes = 0.25f) =>
        Mathf.Min(Span(t, 0f, comes), 1f - Span(t, 1f - goes, 1f));

    /// A steady pseudo-random fraction in [0, 1) for a mark `which` at `step`.
    public static float Chance(int which, float step)
    {
        // Depends only on its inputs, so the same mark at the same step lands in the same place
        // every frame.
        float wave = Mathf.Sin(which * 12.9898f + step * 78.233f) * 43758.547f;
        return wave - Mathf.Floor(wave);
    }
}

/// Where a flourish's art lives: the hand-drawn library under
/// `res://assets/skins/fereydun/flourishes`. Under `--flat` no set is fetched
/// or drawn.
public static class FlourishArt
{
    /// --flat games fetch, decode and draw no flourish art at all: the card
    /// keeps its plain legend.
    public static bool Flat { get; set; } = Launch.Said.Contains("--flat");

    const string Root = "res://assets/skins/fereydun/flourishes";

    /// Art loaded once and kept for the life of the game; a missing set is
    /// kept as null.
    static readonly Dictionary<string, Texture2D[]> Kept = new();

    /// <summary>
    /// Paths with a background load requested and not yet collected.
    /// </summary>
    static readonly HashSet<string> Asked = new();

    /// Families whose whole set has already been asked for.
    static readonly HashSet<string> Warmed = new();

    /// A fetch that loads one family's art for a moment.
    public static Fetch Fetch(string family, Moment moment)
    {
        // Flat or nameless families get the default Fetch, so callers must take that as nothing to
        // load.
        if (family.Length == 0 || Flat) return default;
        return new Fetch(null, () => Of(family, moment), null,
            $"flourish {family} {moment}");
    }

    /// A family's four frames for a moment, or null when there are none.
    public static Texture2D[] Of(string family, Moment moment)
    {
        if (Flat) return null;
        return Named(family + "-" + moment.ToString().ToLowerInvariant());
    }

    /// Four frames of the stroke called by `name` exactly as the library
    /// files it, or null when any of them is missing.
    public static Texture2D[] Named(string name)
    {
        if (Kept.TryGetValue(name, out Texture2D[] ready)) return ready;
        var art = new Texture2D[4];
        for (int i = 0; i < art.Length; i++)
        {
            Texture2D piece = Load($"{Root}/{name}-{i + 1}.png");
            // One missing frame makes the whole set null, and the null is kept too, so a family
            // with a gap is never half drawn and never probed again.
            if (piece == null) { Kept[name] = null; return null; }
            art[i] = piece;
        }
        Kept[name] = art;
        return art;
    }

    /// Asks in the background for every frame of a family's three moments,
    /// so none of them waits when it is first drawn.
    public static void Warm(string family)
    {
        // Warmed.Add is false on a repeat, so each family is warmed once until Forget clears it.
        if (Flat || !Warmed.Add(family)) return;
        foreach (Moment moment in new[] { Moment.Cut, Moment.Win, Moment.Loss })
        {
            string name = family + "-" + moment.ToString().ToLowerInvariant();
            // A name already kept, including one kept as missing, needs no background request.
            if (Kept.ContainsKey(name)) continue;
            for (int frame = 1; frame <= 4; frame++)
            {
                string path = $"{Root}/{name}-{frame}.png";
                if (!ResourceLoader.Exists(path) || Asked.Contains(path)) continue;
                // Only a request the loader accepted is recorded, so Load never waits on a thread
                // that was never started.
                if (ResourceLoader.LoadThreadedRequest(path) == Error.Ok) Asked.Add(path);
            }
        }
    }

    /// Forgets every art this host has kept.
    public static void Forget()
    {
        // Asked is left alone: a background request still in flight is collected by the next Load
        // of its path.
        Kept.Clear();
        Warmed.Clear();
    }

    static Texture2D Load(string path)
    {
        if (ResourceLoader.Exists(path))
        {
            // A path asked for in the background has to be collected with LoadThreadedGet, and
            // only once: removing it from Asked first means a later load of the same path goes
            // through GD.Load instead.
            if (Asked.Remove(path)) return ResourceLoader.LoadThreadedGet(path) as Texture2D;
            return GD.Load<Texture2D>(path);
        }
        // Files outside the imported resources, such as art dropped in after export, are read as
        // plain images and given mipmaps so they still scale down smoothly.
        if (!FileAccess.FileExists(path)) return null;
        var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
        if (image == null || image.IsEmpty()) return null;
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}

/// How a flourish is named and told, and how a card carrying one is drawn.
/// A name with no flourish behind it falls back to the bare name.
public static class FlourishCard
{
    /// When a flourish plays.
    public const string Plays = "when it takes the trick, and on the cards it beats";

    public static string Name(string family) => family switch
    {
        "mace" => "the ox-head mace",
        "banner" => "Kaveh's banner",
        "fire" => "fire",
        "bolt" => "the thunderbolt",
        "slipper" => "the slipper",
        "steam" => "tea steam",
        "dragon" => "the dragon",
        "chains" => "the chains of Damavand",
        "arrow" => "Arash's arrow",
        "snakes" => "Zahhak's snakes",
        "wave" => "the wave of the Arvand",
        "frost" => "frost",
        "whirlwind" => "the whirlwind",
        "fan" => "the fan and the cold sweat",
        "flag" => "the white flag",
        "espand" => "espand and the evil eye",
        "ink" => "the reed pen and ink",
        "hammer" => "Kaveh's hammer",
        "simurgh" => "the simurgh",
        "quake" => "the earthquake",
        "sun" => "the sun and the eclipse",
        "meteor" => "the shooting star",
        "dice" => "the dice",
        "scissors" => "the scissors",
        "candle" => "the candle",
        "kadoo" => "the carved pumpkin",
        "web" => "the spider's web",
        "gold" => "the illuminator's gold",
        _ => family,
    };

    public static string When(string moment) => moment switch
    {
        "cut" => "when it cuts",
        "win" => "when it takes the trick",
        _ => "on the cards it beats",
    };

    public static Moment MomentOf(string moment) =>
        moment switch { "cut" => Moment.Cut, "win" => Moment.Win, _ => Moment.Loss };

    // ---- Drawing --------------------------------------------------------

    /// The card's face in its own shape, centred in `into`, with the
    /// flourish's art for `moment` over or behind it. `faded` washes the face
    /// over with paper. Without art the flourish's name is written across it.
    public static void Draw(CanvasItem on, Rect2 into, Card card, string family, string moment, bool faded = false)
    {
        Color ink = Colors.White;
        var face = CardArt.Face(card);
        // A card with no face is laid out at 0.7 width to height.
        float width = face is null ? 0.7f : (float)face.GetWidth() / Mathf.Max(face.GetHeight(), 1);
        // The largest height that fits both sides of `into` at that ratio.
        float height = Mathf.Min(into.Size.Y, into.Size.X / width);
        var drawn = new Rect2(into.GetCenter() - new Vector2(height * width, height) / 2f,
            new Vector2(height * width, height));
        Texture2D[] art = family.Length == 0 ? null : FlourishArt.Of(family, MomentOf(moment));
        if (art != null && moment == "cut")
        {
            // The cut's art sits behind the face, larger than it.
            Fitted(on, art[2], new Rect2(drawn.GetCenter() - drawn.Size * 0.8f, drawn.Size * 1.6f), ink);
        }
        if (face is not null) on.DrawTextureRect(face, drawn, false);
        else if (Tiles.On && Tiles.NumberCards)
        {
            on.DrawSetTransform(drawn.Position, 0f, Vector2.One);
            Tiles.DrawNumberCard(on, drawn.Size, card);
            on.DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
        else on.DrawRect(drawn, Tiles.Cream);
        // The night wash goes under the faded paper and the art, so only the face is darkened.
        if (Night.On) on.DrawRect(drawn, new Color(0.09f, 0.07f, 0.04f, 0.22f));
        if (faded)
        {
            on.DrawRect(drawn,
                Night.Pick(new Color(Tiles.Cream, 0.6f), new Color(Kit.CardPaper, 0.6f)));
        }
        // With no family there is no art and no legend: the plain card is all.
        if (family.Length == 0) return;
        if (art is null)
        {
            // --flat, or no art for this family at all: the flourish's own
            // name is written over its card.
            int legend = Mathf.Max(10, Mathf.RoundToInt(drawn.Size.X * 0.13f));
            var middle = new Rect2(drawn.Position.X, drawn.GetCenter().Y - legend,
                drawn.Size.X, legend * 2f);
            // Veiled inside the frame rather than edge to edge over it, so
            // the corners stay visible around the name.
            float veil = Tiles.NumberCards ? Tiles.Frame * 3.2f : 0f;
            on.DrawRect(new Rect2(drawn.Position + new Vector2(veil, veil),
                drawn.Size - new Vector2(2 * veil, 2 * veil)),
                Night.Pick(new Color(Tiles.DayCobalt, 0.85f * ink.A),
                    new Color(Kit.PaperInk, 0.85f * ink.A)));
            on.DrawString(Look.Title(legend), new Vector2(middle.Position.X,
                middle.GetCenter().Y + legend * 0.35f), Words.T(Name(family)),
                HorizontalAlignment.Center, middle.Size.X, legend,
                Night.Pick(new Color(Tiles.Cream, ink.A), new Color(Kit.CardPaper, ink.A)));
            return;
        }
        switch (moment)
        {
            case "win":
            {
                // Kept whole, whatever the flourish's proportions are: the art
                // is never stretched.
                Texture2D mark = art[0];
                float edge = drawn.Size.X * 0.62f;
                // The win mark sits at the top right, 0.62 of the face wide, jutting about a fifth
                // of its size past the right and top edges.
                var at = new Rect2(drawn.End.X - edge * 0.78f,
                    drawn.Position.Y - edge * 0.28f, edge, edge);
                Fitted(on, mark, at, ink);
                break;
            }
            case "cut":
                // Its art was already drawn behind the face.
                break;
            default:
                // Any other moment, the beaten cards, is stretched over the whole face.
                Fitted(on, art[2], drawn, ink, fill: true);
                break;
        }
    }

    /// `picture` over `into`: contained in it and centred at its own
    /// proportions, or stretched to fill it when `fill` is set or the picture
    /// has no size.
    static void Fitted(CanvasItem on, Texture2D picture, Rect2 into, Color tint, bool fill = false)
    {
        int width = picture.GetWidth(), height = picture.GetHeight();
        // A sizeless picture cannot be contained, so it is stretched instead.
        if (fill || width <= 0 || height <= 0)
        {
            on.DrawTextureRect(picture, into, false, tint);
            return;
        }
        // The smaller scale keeps the whole picture inside `into`.
        float size = Mathf.Min(into.Size.X / width, into.Size.Y / height);
        var drawn = new Vector2(width, height) * size;
        on.DrawTextureRect(picture, new Rect2(into.GetCenter() - drawn / 2f, drawn), false, tint);
    }
}

/// The carved pumpkin: it grows in and plays its frames through on a cut,
/// glows as a candle beside the card on a win, and lies over the face of the
/// cards it beats.
public sealed class KadooStroke : Stroke
{
    public override string Name => "kadoo";

    public override void Paint(Flourish on, CanvasItem pen)
    {
        var art = on.Art;
        if (art == null) return;
        switch (on.Moment)
        {
            case Moment.Cut:
                // The pumpkin pops in and plays its frames through once.
                float grown = on.Unit * 1.1f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.2f));
                Brush.Picture(pen, art[Brush.Course(Brush.Span(on.T, 0.1f, 0.85f))],
                    on.At, grown, 0f, on.Fades(0.85f));
                break;
            case Moment.Win:
                // The glowing candle, looping beside the card.
                float candle = on.Unit * 0.72f * on.BigSign * Brush.Pop(Brush.Span(on.T, 0f, 0.25f));
                Vector2 flame = on.At + new Vector2(on.Unit * 0.42f, -on.Unit * 0.66f);
                // Loops at 6 frames a second on wall time, not the moment's progress, so it
                // flickers at the same speed however long the moment lasts.
                Brush.Picture(pen, art[Brush.Loop(on.Seconds, 6f)],
                    flame, candle, 0f, Brush.Stay(on.T, 0.08f, 0.25f));
                break;
        }
    }

    public override void Mark(Flourish on, CanvasItem pen)
    {
        // Only the beaten cards carry the pumpkin over their face.
        if (on.Moment != Moment.Loss || on.Art == null) return;
        Brush.Over(pen, on.Art[Brush.Course(Brush.Span(on.T, 0.05f, 0.6f))], on.Face, 0.85f * on.Fades(0.9f));
    }
}
