using System;
using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The look of an achievement. Only the shape of the thing. <see cref="Badge" /> and
/// <see cref="Counters" /> say what it means and how far along it is.
///
/// Every badge has its own word and its own plain drawing, so the badge still tells you what
/// it is named for with no picture there at all: the initial of its name inside a ring whose
/// colour walks the metal steps. A piece of a host's art is drawn instead the moment it is
/// on the disc, for the motif and for the ring alike.
///
/// One layout everywhere. The drawing fills 80% of the badge and leaves a ring round it,
/// untouched by the motif, where the metal of the step shows.
/// </summary>
public static class BadgeArt
{
    const string Root = "res://assets/skins/fereydun/badges";

    /// <summary>
    /// How much of the badge the drawing fills. The rest is the ring. One number for
    /// a live drawn badge, a snapshot, and the listing thumbnails, so they match.
    /// </summary>
    public const float MotifShare = 0.8f;

    /// <summary>The colours the rings run in, indexed by highest step: none, 1 ... 4.</summary>
    public static readonly string[] Metals = { "none", "copper", "silver", "gold", "turquoise" };
    /// <summary>
    /// Same order as Metals: grey for none, then copper, silver, gold, turquoise. Used only when a
    /// ring image is missing.
    /// </summary>
    static readonly Color[] Drawn = { new("a39c92"), new("b86b45"), new("c9ccd1"), new("e2b64a"), new("3fbfb8") };

    /// <summary>The rings, metal only: the badge itself is drawn by <see cref="Draw" />.</summary>
    public static Texture2D Ring(int step)
        => Load(Root.PathJoin("ring-" + Metals[Math.Clamp(step, 0, 4)] + ".png"));

    /// <summary>
    /// The badge's own art, or null when the host has not painted it: the plain drawing is
    /// then the whole badge. File names are the badge's own key.
    /// </summary>
    public static Texture2D Motif(string badge)
        => Load(Root.PathJoin(badge + ".png"));

    /// <summary>
    /// Everything <see cref="Draw" /> loads, named so the listing's own report can
    /// reproduce it instead of guessing: the ring per step and the motif.
    /// </summary>
    public static Fetch Fetch(string badge, int step)
    {
        void Go() { Motif(badge); Ring(step); }
        // The same Go is both listed and run, so the listing's report names exactly the paths Draw
        // would load. The step is clamped in the label just as Ring clamps it.
        return new Fetch(Listing.Of(Go), Go, null, $"badge {badge} {Math.Clamp(step, 0, 4)}");
    }

    static readonly Dictionary<string, Texture2D> Loaded = new();

    static Texture2D Load(string path)
    {
        // Every path is looked up once per process; textures stay in this dictionary and are never
        // evicted.
        if (Loaded.TryGetValue(path, out var texture))
            return texture;
        // While a listing runs, paths are only recorded and nothing is cached, so the listing pass
        // leaves no null entries behind for the real draw.
        if (Listing.On)
        {
            Listing.Saw(path);
            return null;
        }
        // A missing file is stored as null too, so later calls for the same path return null from
        // the cache without asking the resource loader again.
        var loaded = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        Loaded[path] = loaded;
        return loaded;
    }

    /// <summary>
    /// A pulsing gold glow round a chest, with a bright spark running round its rim.
    /// </summary>
    public static void DrawChestGlow(CanvasItem on, Vector2 centre, float r)
    {
        float seconds = Time.GetTicksMsec() / 1000f;
        // The pulse runs from 0 to 1, about every 2.6 seconds.
        float pulse = 0.5f + 0.5f * Mathf.Sin(seconds * 2.4f);
        float rim = r * 1.1f;
        // The halos go from the outermost inward, so the smaller, later circles stack their alpha
        // toward the rim.
        for (int halo = 4; halo >= 1; halo--)
            on.DrawCircle(centre, rim + r * halo * 0.06f, Tiles.Gold with { A = 0.06f + 0.08f * pulse }, true, -1f, true);
        float width = Mathf.Max(2.5f, r * 0.09f);
        on.DrawArc(centre, rim, 0, Mathf.Tau, 72, Tiles.Gold with { A = 0.45f + 0.45f * pulse }, width, true);
        // The spark goes once round the rim every two seconds.
        float head = seconds * Mathf.Pi;
        for (int i = 0; i < 8; i++)
        {
            // Eight short segments trail behind the head, each 0.2 radians long. Their alpha falls
            // off with the square of the fade and their width shrinks toward the tail.
            float fade = 1f - i / 8f;
            on.DrawArc(centre, rim, head - (i + 1) * 0.2f, head - i * 0.2f, 6,
                new Color(1f, 0.98f, 0.86f, fade * fade), width * (0.7f + 0.5f * fade), true);
        }
    }

    /// <summary>
    /// The badge. The ring is the badge's own colour, from the step. The motif is either
    /// the host's art, <see cref="Motif" />, or the initial of the badge's name written out,
    /// dimmed while no step is reached. At the highest step the badge also shows the count
    /// it was earned at: <paramref name="count" /> is that number, and only matters there.
    /// </summary>
    public static void Draw(CanvasItem on, Vector2 centre, float r, string badge, int step, long? count = null)
    {
        float motif = r * MotifShare;
        var reached = step > 0;
        // The cream disc is always drawn first, so transparent parts of the art and the plain
        // letter both sit on the same ground.
        on.DrawCircle(centre, motif, Tiles.Cream, true, -1f, true);
        var art = Motif(badge);
        if (art != null)
            on.DrawTextureRect(art, new Rect2(centre - new Vector2(motif, motif), motif * 2, motif * 2), false,
                reached ? Colors.White : new Color(0.82f, MotifShare, 0.76f, 0.42f));
        else
        {
            var name = Name(badge);
            // A null or empty name falls back to "?".
            var letter = name != null && name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";
            // The letter is a little taller than the drawing's radius and is lowered by about a
            // third of its size, so it sits near the middle of the cream disc.
            var size = Mathf.RoundToInt(motif * 1.10f);
            var olive = reached ? Tiles.Cobalt : Tiles.InkSoft with { A = 0.5f };
            on.DrawString(Look.Bold, new Vector2(centre.X - motif, centre.Y + size * 0.36f), letter,
                HorizontalAlignment.Center, motif * 2, size, olive);
        }
        // The ring is drawn after the motif and spans the full radius, so it covers anything on
        // the outer 20%.
        var ring = Ring(step);
        if (ring != null)
            on.DrawTextureRect(ring, new Rect2(centre - new Vector2(r, r), r * 2, r * 2), false);
        else
        {
            float band = r * (1 - MotifShare);
            // The band is the outer 20% of the radius; drawing the arc at its middle with the band
            // as width fills it exactly. For r = 50 the band is 10 wide, centred at radius 45.
            on.DrawArc(centre, r - band / 2, 0, Mathf.Tau, 64, Drawn[Math.Clamp(step, 0, 4)], band, true);
            // Thin dark edges on both sides of the band, at least one pixel wide even on small
            // badges.
            on.DrawArc(centre, r, 0, Mathf.Tau, 64, Tiles.Ink with { A = 0.7f }, Mathf.Max(1f, r * 0.03f), true);
            on.DrawArc(centre, r - band, 0, Mathf.Tau, 64, Tiles.Ink with { A = 0.7f }, Mathf.Max(1f, r * 0.03f), true);
        }
        // The count pill shows only at the top step, with a count given, and on badges of radius
        // 18 or more, where the text is still legible.
        if (step >= 4 && count is { } n && r >= 18)
        {
            var word = Words.N(n);
            int pips = Mathf.RoundToInt(r * 0.30f);
            // The pill is as wide as the number plus nearly one text height of padding. For r = 40
            // the text is 12 high and gets about 11 of padding.
            float width = Look.Bold.GetStringSize(word, HorizontalAlignment.Left, -1, pips).X + pips * 0.9f;
            var pill = new Rect2(centre.X - width / 2, centre.Y + r * 0.72f, width, pips * 1.3f);
            var box = new StyleBoxFlat { BgColor = Tiles.DayCobalt, BorderColor = Tiles.Gold, AntiAliasing = true };
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(pips * 0.10f)));
            // A corner radius of half the height gives the pill round ends.
            box.SetCornerRadiusAll(Mathf.RoundToInt(pill.Size.Y / 2));
            on.DrawStyleBox(box, pill);
            // The baseline sits about a third of the text height below the pill's centre, so the
            // digits look vertically centred.
            on.DrawString(Look.Bold, new Vector2(pill.Position.X, pill.Position.Y + pill.Size.Y * 0.5f + pips * 0.36f),
                word, HorizontalAlignment.Center, pill.Size.X, pips, Tiles.Cream);
        }
    }

    /// <summary>
    /// Which badge lives in which thematic group. Kept here so the skin's own words for
    /// the rest are in one place.
    /// </summary>
    public static readonly (string Group, string En, string Badge)[] Groups =
    {
        ("table", "At the table", "court"),
        ("friends", "Friends", "cave-companion"),
        ("cupboard", "Cupboard", "treasurer"),
        ("jokes", "Jokes", "tomato-eater"),
        ("luck", "Luck", "four-aces"),
    };

    /// <summary>
    /// Titles and needs are keyed by badge id and pass through Words.T. Any id not listed here is
    /// shown by its key with hyphens as spaces, and has an empty need.
    /// </summary>
    static readonly Dictionary<string, (string Name, string Need)> Known = new()
    {
        ["victor"] = ("Victor", "Games won."),
        ["hakem"] = ("Hakem", "Rounds won as the hakem."),
        ["court"] = ("Full Court", "Win a trick that holds the king, the queen and the jack of one suit."),
        ["hakem-kot"] = ("The Hakem's Kot", "Rounds where you were the hakem and gave the other side a kot."),
        ["hakem-breaker"] = ("Hakem-Breaker", "Rounds where you gave the other side a kot on their own hakem."),
        ["empty-handed"] = ("Empty-Handed", "Rounds won as the hakem with no trump in your first five cards."),
        ["brave-two"] = ("The Brave Two", "Tricks won with a two."),
        ["blind"] = ("Blind Hokm", "Blind hokms called and won, at a wild table."),
        ["ashes"] = ("From the Ashes", "Games won 7 to 6 after being 0 to 6 down."),
        ["player"] = ("Player", "Games played to the end."),
        ["trick-taker"] = ("Trick-Taker", "Tricks won."),
        ["ace-cutter"] = ("Ace-Cutter", "The other side's aces cut with trump."),
        ["under-ten"] = ("Under Ten", "Rounds won as the hakem when all your first five cards were under ten."),
        ["clutch"] = ("Clutch", "Games won 7 to 6."),
        ["long-reign"] = ("Long Reign", "Games won 7 to 0 as the hakem in every round."),
        ["bare-hand"] = ("Bare Hand", "Rounds won as the hakem with no ace and no king in your first five cards."),
        ["king-hunt"] = ("King Hunt", "The other side's king of trump taken with your ace of trump."),
        ["partners-middle"] = ("Partner's Middle", "Rounds won as the hakem after calling your partner's middle card."),
        ["cave-companion"] = ("Cave Companion", "The most games you have played with any one partner."),
        ["well-travelled"] = ("Well-Travelled", "Different people who have sat at a table with you."),
        ["regular"] = ("Regular", "Games at a table among friends."),
        ["revenge"] = ("Revenge", "Games won against your nemesis, at a public table."),
        ["host"] = ("Host", "Friends you brought who reached Footman 2."),
        ["flower-giver"] = ("Flower-Giver", "Flowers thrown."),
        ["scholar"] = ("Scholar", "Iraj's lessons finished."),
        ["voyager"] = ("Voyager", "Faces you own."),
        ["enthroned"] = ("Enthroned", "Thrones you own."),
        ["treasurer"] = ("Treasurer", "Chests opened."),
        ["tomato-eater"] = ("Tomato-Eater", "Tomatoes that hit you."),
        ["slipper-struck"] = ("Slipper-Struck", "Slippers that hit you."),
        ["beloved"] = ("Beloved", "Flowers thrown to you."),
        ["kotted"] = ("Kotted", "Rounds you were kotted in, at public tables."),
        ["one-step-short"] = ("One Step Short", "Games lost 6 to 7, at public tables."),
        ["tea-lover"] = ("Tea Lover", "Tea breaks taken."),
        ["trick-giver"] = ("Trick-Giver", "Tricks lost, at public tables."),
        ["spectator"] = ("Spectator", "Rounds your side won without you taking a trick, at public tables."),
        ["ace-cut"] = ("Ace Cut", "Your aces cut with trump, at public tables."),
        ["three-suits"] = ("Three Suits", "Hands of thirteen cards in three suits, one suit missing."),
        ["two-suits"] = ("Two Suits", "Hands of thirteen cards in two suits."),
        ["four-aces"] = ("Four Aces", "Hands with all four aces."),
        ["champion"] = ("Crowned", "Tournaments of eight or more won."),
        ["finalist"] = ("Finalist", "Final tables reached in tournaments of eight or more."),
    };

    /// <summary>The title a badge is called, whatever step it is lit in: it reads the same at
    /// every one, and only the metal and the progress to the next step differ. Voice lines and
    /// the word a held badge is named by read these, not the bare key.</summary>
    public static string Name(string badge)
        => Known.TryGetValue(badge, out var entry) ? Words.T(entry.Name) : badge.Replace('-', ' ');

    /// <summary>The sentence behind the badge. What the badge counts is one thing
    /// whatever the metal.</summary>
    public static string Counts(string badge)
        => Known.TryGetValue(badge, out var entry) ? Words.T(entry.Need) : string.Empty;

    /// <summary>The metal a step is lit in, said out where each one is printed.</summary>
    public static string Metal(int step)
        => step switch
        {
            1 => Words.T("copper"),
            2 => Words.T("silver"),
            3 => Words.T("gold"),
            4 => Words.T("turquoise"),
            _ => Words.T("not reached yet"),
        };

    /// <summary>Every counter the catalogue keys a decree on, with what it asks and who draws
    /// it: the wording for one, the wording for many, and the picture's own badge name.</summary>
    static readonly Dictionary<string, (string En, string EnNeed, string Picture)> Decrees = new()
    {
        ["games"] = ("Finish a game", "Finish {0} games", "player"),
        ["games.friend"] = ("Play a game with a friend", "Play {0} games with a friend", "cave-companion"),
        ["flowers.thrown"] = ("Throw a flower", "Throw {0} flowers", "beloved"),
        ["won"] = ("Win a game", "Win {0} games", "victor"),
        ["rounds.hakem"] = ("Win a round as the hakem", "Win {0} rounds as the hakem", "hakem"),
        ["tricks.ace"] = ("Win a trick with an ace", "Win {0} tricks with an ace", "four-aces"),
        ["tricks.cut"] = ("Cut a trick with trump", "Cut {0} tricks with trump", "ace-cutter"),
        ["rounds.row2"] = ("Win two rounds in a row", "Win two rounds in a row {0} times", "clutch"),
        ["cups"] = ("Sit in a tournament", "Sit in {0} tournaments", "enthroned"),
        ["court.or.kot"] = ("Take a full court or give a kot", "Take a full court or give a kot {0} times", "court"),
        ["partners"] = ("Play with a partner", "Play with {0} different partners", "well-travelled"),
        ["brought.since"] = ("Bring a friend to Footman 2", "Bring {0} friends to Footman 2", "host")
    };

    /// <summary>The decree for one catalogue counter: what it asks, for the target given.
    /// Translated through <see cref="Words" />. A counter without its own words is said
    /// by its key and the target.</summary>
    public static string Decree(string counter, long target)
    {
        // A target of exactly 1 uses the singular wording. Any other value, including 0 or a
        // negative, fills the {0} of the plural wording.
        if (Decrees.TryGetValue(counter, out var row))
            return target == 1 ? Words.T(row.En) : Words.T(row.EnNeed, target);
        // An unknown counter reads as its key with dots turned to spaces, then the target, for
        // example "rounds row3: 5".
        return Words.T("{0}: {1}", counter.Replace('.', ' '), target);
    }

    /// <summary>Which badge's art a counter's decree is drawn with: its id, which may be a
    /// fallback when the host's own art is missing.</summary>
    public static string DecreePicture(string counter)
    {
        // Counters with no row are drawn with the "player" art.
        if (!Decrees.TryGetValue(counter, out var row))
            return "player";
        // Only "host" has a fallback: with no host art it borrows "well-travelled". That lookup
        // also caches the host path through Load.
        return row.Picture == "host" && Motif("host") == null ? "well-travelled" : row.Picture;
    }
}
