using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Card pictures, where they're available.
/// </summary>
public static class CardArt
{
    /// <summary>
    /// Cache of every picture asked for by path, a miss stored as null so a missing file is looked
    /// up once per run; entries are never dropped, even when the skin changes.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Loaded = new();

    /// <summary>
    /// The plain wear: the skin flag or the session's choice. Empty means the plain skin.
    /// </summary>
    private static string? _skin;

    /// <summary>
    /// The look's wood-and-felt -- read from the skin's folder unless the
    /// skin's config names another; null until asked.
    /// </summary>
    private static string? _look;

    /// <summary>
    /// Each skin's resolved pack, kept for the whole run; an empty value means the skin's pictures
    /// come from the plain card folder.
    /// </summary>
    private static readonly Dictionary<string, string> Packs = new();

    /// <summary>
    /// Skins missing from this table cost nothing, because PriceOf falls back to the default of
    /// zero.
    /// </summary>
    private static readonly Dictionary<string, int> TokenPrice = new()
    {
        ["cartoon"] = 1,
    };

    /// <summary>Whether a skin's card table wears all four corners; null until asked.</summary>
    private static bool? _bothCorners;

    /// <summary>
    /// The skin's colours, read once; null until asked.
    /// </summary>
    private static Palette? _palette;

    /// <summary>
    /// What this session wears, else what it dealt.
    /// </summary>
    public static string Skin => _dealt ?? Own;

    /// <summary>
    /// What to wear: the deck's own word, read the once, else the single flag.
    /// </summary>
    private static string? _worn;

    /// <summary>
    /// The single flag, read the once, else the session's skin.
    /// </summary>
    private static string Plain => _skin ??= Defaulted(Clean(Flag("--skin") ?? Session.Skin));

    /// <summary>
    /// The plain skin ships no cards, so a bare wear deals the fereydun
    /// pictures when they are there. A skin with a pack of its own, or a
    /// build with the classic back, keeps the skin.
    /// </summary>
    private static string Defaulted(string skin)
    {
        // Without the fereydun back in the build there is nothing to swap in, so the asked-for
        // skin stays as it is.
        if (!ResourceLoader.Exists("res://assets/skins/fereydun/back.jpg"))
        {
            return skin;
        }

        // An empty name is the plain skin, which ships no card faces of its own.
        if (skin.Length == 0)
        {
            return "fereydun";
        }

        // A skin keeps its own name if it has a pack, or if the plain card folder carries a back;
        // otherwise it would show no pictures, so fereydun is used.
        return PackOf(skin).Length != 0 || ResourceLoader.Exists("res://assets/cards/back.jpg")
            ? skin
            : "fereydun";
    }

    /// <summary>What to wear: the deck's own word, read the once, else the single flag.</summary>
    private static string Own => _worn ??= WornNow();

    /// <summary>
    /// The deck is worn only when its name is already clean, since Clean lower-cases and trims, and
    /// its folder has a back; "Red" or " red" falls through to Plain.
    /// </summary>
    private static string WornNow()
    {
        var worn = Flag("--deck") ?? Decks.Mine;
        return worn.Length > 0 && Clean(worn) == worn && ResourceLoader.Exists($"res://assets/skins/{worn}/back.jpg")
            ? worn
            : Plain;
    }

    /// <summary>
    /// What the houses wear: the deck you wear when it differs from the plain
    /// wear, else the look.
    /// </summary>
    public static string Houses => Own != Plain ? Own : Look;

    /// <summary>
    /// Forget the worn deck; unless a deal is on, the look, corners and
    /// colours are read again too.
    /// </summary>
    public static void Rewear()
    {
        // A deal fixes the wear, so the look, corners and palette cached for it stay put until
        // Deal(null).
        _worn = null;
        if (_dealt != null) return;
        _look = null; _bothCorners = null; _palette = null;
    }

    private static string? _dealt;

    /// <summary>
    /// While a deal is on, every wear reads the deck the deal wrote down; a
    /// null deck ends the deal. Returns whether the wear changed.
    /// </summary>
    public static bool Deal(string? deck)
    {
        // A null deck ends the deal. An empty, fereydun, unclean or missing deck becomes Plain, so
        // a deal may pin the plain wear while it runs.
        var worn = deck is null
            ? null
            : deck.Length == 0 || deck == "fereydun"
                || Clean(deck) != deck || !ResourceLoader.Exists($"res://assets/skins/{deck}/back.jpg")
                ? Plain
                : deck;

        // Writing down the same deck again keeps the caches and reports no change.
        if (worn == _dealt)
        {
            return false;
        }

        _dealt = worn;
        // the cloth and the colours follow the wear: drop the cached reads.
        _look = null;
        _bothCorners = null;
        _palette = null;
        return true;
    }

    /// <summary>
    /// Read from Skin, so it follows the deal while one is on.
    /// </summary>
    public static Palette Palette => _palette ??= Palette.Of(Skin);

    /// <summary>
    /// The look: the skin's own word ([look] of=), else the skin itself.
    /// </summary>
    public static string Look => _look ??= LookOf(Skin);

    /// <summary>
    /// Whether the skin's pack asks for corners on both ends ([cards] corners=both).
    /// </summary>
    public static bool BothCorners
    {
        // Uses the skin's pack, not the skin's own folder, so a skin naming another pack takes
        // that pack's corner setting.
        get => _bothCorners ??= Setting(PackOf(Skin), "cards", "corners") == "both";
    }

    /// <summary>
    /// Wear a skin for now, without saving it to the session.
    /// </summary>
    public static void Borrow(string skin)
    {
        // Unlike Choose, this leaves Session alone, so the next run returns to the saved skin.
        _skin = Clean(skin);
        _worn = null;
        _look = null;
        _bothCorners = null;
        _palette = null;
    }

    /// <summary>
    /// Wear a skin and save it to the session.
    /// </summary>
    public static void Choose(string skin)
    {
        // Every cache derived from the skin is cleared before the session saves it, so nothing
        // stays tied to the old skin.
        _skin = Clean(skin);
        _worn = null;
        _look = null;
        _bothCorners = null;
        _palette = null;
        Session.Skin = _skin;
    }

    /// <summary>The mirror pack this skin's look has, or empty.</summary>
    private static string MirrorPack => Look.Length != 0 ? Look + "-mirror" : string.Empty;

    /// <summary>Whether the look brings a mirrored sibling.</summary>
    public static bool HasMirror => MirrorPack.Length > 0 && ResourceLoader.Exists($"res://assets/skins/{MirrorPack}/back.jpg");

    /// <summary>Whether you wear the mirror pack.</summary>
    public static bool Mirrored => Skin.Length != 0 && Skin == MirrorPack;

    /// <summary>
    /// Wear the mirror (or the original, when off) of the look you wear.
    /// A no-op without a look.
    /// </summary>
    public static void Mirror(bool on)
    {
        // Choose saves the mirror to the session, so it lasts past this run.
        if (Look.Length == 0) return;
        Choose(on ? $"{Look}-mirror" : Look);
    }

    /// <summary>Every skin folder that could be worn -- the plain skin first.</summary>
    public static IReadOnlyList<string> Skins()
    {
        // The empty entry stands for the plain skin and always comes first, even when the skins
        // folder can't be opened.
        var found = new List<string> { string.Empty };
        using var dir = DirAccess.Open("res://assets/skins");
        if (dir is null)
        {
            return found;
        }

        foreach (var folder in dir.GetDirectories().Order())
        {
            // Folders whose names Clean would change are left out, for example ones with capitals,
            // spaces or dots.
            if (folder.Length > 0 && Clean(folder) == folder)
            {
                found.Add(folder);
            }
        }

        return found;
    }

    /// <summary>
    /// A skin's price in tokens. Free is what isn't listed.
    /// </summary>
    public static int PriceOf(string skin) =>
        TokenPrice.GetValueOrDefault(skin);

    /// <summary>Priced and not bought.</summary>
    public static bool Locked(string skin) => PriceOf(skin) > 0 && !Session.OwnsSkin(skin);

    /// <summary>A picture in the worn skin, or empty.</summary>
    public static Texture2D? Face(Quamevel.Cards.Card card) => Face(card, Skin);

    /// <summary>
    /// What a card can be asked: its court picture as a request; any other
    /// card asks nothing.
    /// </summary>
    public static Fetch Fetch(Quamevel.Cards.Card card)
    {
        if (!IsCourt(card.Rank))
        {
            return default;
        }

        // Only court cards have a picture file. The path is built from the skin worn now, while
        // the loader runs Face later and reads Skin at that moment.
        return new Fetch(
            new[] { $"{RootOf(Skin)}/{Folder(card.Suit)}/{RankFile(card.Rank)}.jpg" },
            () => Face(card),
            null, null);
    }

    public static Texture2D? Face(Quamevel.Cards.Card card, string skin)
    {
        if (card.IsJoker)
        {
            return Load($"{RootOf(skin)}/{JokerFile(card)}");
        }

        // Number cards have no picture and return null, so the caller draws them some other way.
        return IsCourt(card.Rank)
            ? Load($"{RootOf(skin)}/{Folder(card.Suit)}/{RankFile(card.Rank)}.jpg")
            : null;
    }

    /// <summary>A skin's joker: joker pictures live at the skin's root, not beside suits.</summary>
    public static string JokerFile(Quamevel.Cards.Card card) =>
        card.IsRedJoker ? "jokers/red.jpg" : "jokers/black.jpg";

    /// <summary>The back of the card on the table.</summary>
    public static Texture2D? Back() => Back(Backs.OnTheTable);

    /// <summary>
    /// The back a worn name asks for, else the look's back, else the skin's.
    /// </summary>
    public static Texture2D? Back(string? worn) =>
        Backs.Picture(worn)
        ?? Load($"{RootOf(Look)}/back.jpg") // the look's ground first
        ?? Load($"{RootOf(Skin)}/back.jpg");

    /// <summary>
    /// The cloth the cards are dealt onto: the look's own table picture,
    /// else the default one.
    /// </summary>
    public static Texture2D? Table() => Table(Look);

    public static Texture2D? Table(string skin)
    {
        // The plain skin has no folder, so it goes straight to the default cloth.
        var own = skin.Length == 0 ? null : Load($"res://assets/skins/{skin}/table.jpg");
        return own ?? Load("res://assets/table/default.jpg");
    }

    /// <summary>The window's ground: the hour's door, the skin's own first.</summary>
    /// <remarks>
    /// A ground given on the command line wins outright. Otherwise the hour
    /// (or the time flag) picks the look's door picture, then the look's
    /// plain door, then the default door for the hour, then the default door.
    /// </remarks>
    public static Texture2D? Door()
    {
        var ground = Flag("--ground");
        if (ground is not null)
        {
            return FromDisk(ground);
        }

        var during = Flag("--time") ?? Hour();
        var own = Look.Length == 0 ? null : $"res://assets/skins/{Look}/door";
        // Order of lookup: the look's door for this part of the day, then its plain door. For
        // example, at hour 18 the first try is door-dusk.jpg.
        var door = own is null ? null : Load($"{own}-{during}.jpg") ?? Load($"{own}.jpg");
        return door ?? Load($"res://assets/door/default-{during}.jpg") ?? Load("res://assets/door/default.jpg");
    }

    /// <summary>The part of the day by the local hour: dawn, day, dusk or night.</summary>
    private static string Hour()
    {
        // The boundaries are 0–4 night, 5–7 dawn, 8–16 day, 17–19 dusk and 20–23 night.
        var hour = Time.GetDatetimeDictFromSystem()["hour"].AsInt32();
        return hour switch
        {
            < 5 => "night",
            < 8 => "dawn",
            < 17 => "day",
            < 20 => "dusk",
            _ => "night",
        };
    }

    private static Texture2D? FromDisk(string file)
    {
        if (Loaded.TryGetValue(file, out var found))
        {
            return found;
        }

        // The user's own bytes, raw: no import.
        var image = Image.LoadFromFile(file);
        Texture2D? texture = null;
        if (image is not null && !image.IsEmpty())
        {
            // Mipmaps keep a large user picture from shimmering when drawn scaled down.
            image.GenerateMipmaps();
            texture = ImageTexture.CreateFromImage(image);
        }

        // A door that won't load is remembered as none: the night, not a crash.
        Loaded[file] = texture;
        return texture;
    }

    /// <summary>
    /// The ace counts as a court card here because it has its own picture like J, Q and K.
    /// </summary>
    public static bool IsCourt(Rank rank) => rank is Rank.Jack or Rank.Queen or Rank.King or Rank.Ace;

    /// <summary>
    /// Any other Suit value falls back to spades, so a path is always built.
    /// </summary>
    public static string Folder(Suit suit) => suit switch
    {
        Suit.Clubs => "clubs",
        Suit.Diamonds => "diamonds",
        Suit.Hearts => "hearts",
        Suit.Spades => "spades",
        _ => "spades",
    };

    private static string RankFile(Rank rank) => rank switch
    {
        Rank.Ace => "ace",
        Rank.King => "king",
        Rank.Queen => "queen",
        Rank.Jack => "jack",
        _ => ((int)rank).ToString(),
    };

    /// <summary>Which folder holds a skin's pictures.</summary>
    /// <remarks>
    /// A skin whose folder brings pictures is its own pack; else its config
    /// names the source ([cards] pack=); else the fallback pack (empty).
    /// </remarks>
    private static string PackOf(string skin)
    {
        if (Packs.TryGetValue(skin, out var found))
        {
            return found;
        }

        // The skin's own folder comes first; failing that, the pack its config names, once cleaned
        // and shown to have a back; otherwise empty, which means the plain card folder.
        var brought = Brings(skin) ? skin : Named(skin) is var named && Clean(named) is { Length: > 0 } pack && Brings(pack) ? pack : string.Empty;

        // The answer is cached without expiry, so a pack that appears later in the run goes
        // unseen.
        return Packs[skin] = brought;
    }

    /// <summary>Whether a folder brings pictures: its back loads.</summary>
    private static bool Brings(string skin) =>
        skin.Length == 0 || Load($"res://assets/skins/{skin}/back.jpg") is not null;

    private static string Named(string skin) => Setting(skin, "cards", "pack");

    /// <summary>
    /// The look's own word: [look] of= -- empty means the look is the skin's own.
    /// </summary>
    private static string LookOf(string skin)
    {
        // Cleaned before use, because the value builds resource paths.
        var say = Clean(Setting(skin, "look", "of"));
        return say.Length > 0 ? say : skin;
    }

    /// <summary>
    /// A value from a skin's palette.cfg, else empty.
    /// </summary>
    private static string Setting(string skin, string section, string key)
    {
        if (skin.Length == 0)
        {
            return string.Empty;
        }

        var config = new ConfigFile();
        // A missing or unparsable config returns empty, the same as an absent key.
        return config.Load($"res://assets/skins/{skin}/palette.cfg") != Error.Ok
            ? string.Empty
            : config.GetValue(section, key, string.Empty).AsString();
    }

    private static string RootOf(string skin)
    {
        var pack = PackOf(skin);
        return pack.Length != 0 ? $"res://assets/skins/{pack}" : "res://assets/cards";
    }

    /// <summary>
    /// How many pictures the skin should have and how many load.
    /// </summary>
    public static string Report()
    {
        var ok = 0;
        var want = 0;
        foreach (var suit in new[] { Suit.Clubs, Suit.Diamonds, Suit.Hearts, Suit.Spades })
        {
            foreach (var rank in new[] { Rank.Jack, Rank.Queen, Rank.King, Rank.Ace })
            {
                want++;
                if (Face(new Quamevel.Cards.Card(suit, rank)) is not null)
                {
                    ok++;
                }
            }
        }

        // The back counts as one extra picture: 16 court faces plus 1 back makes 17 wanted.
        want++;
        if (Back() is not null)
        {
            ok++;
        }

        var whose = Skin.Length == 0 ? "the pack" : $"the {Skin} skin";
        var family = PackOf(Skin);
        // When the pack is the skin itself, no pack note is added; an empty pack means the
        // built-in painted cards.
        var borrowed = family == Skin ? string.Empty : family.Length == 0 ? ", on the painted pack" : $", on the {family} pack";
        return ok == want
            ? $"{whose} is all here: {ok} pictures{borrowed}"
            : $"{whose} is short: {ok} of {want} pictures{borrowed}. Open the project in Godot once so it imports them.";
    }

    /// <summary>A skin name that touches no file it doesn't own.</summary>
    private static string Clean(string skin)
    {
        skin = skin.Trim().ToLowerInvariant();
        // Only ASCII letters, digits and '-' pass, so no '/' or ".." can reach a path. Any other
        // character blanks the whole name and leaves the plain skin.
        return skin.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? skin : string.Empty;
    }

    /// <summary>A flag's word from argv, if it was given.</summary>
    private static string? Flag(string name)
    {
        var args = Launch.Said;
        // The last argument is never matched, because a flag needs a following word.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == name)
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>A picture, or empty when it isn't there. Never crashes.</summary>
    private static Texture2D? Load(string path)
    {
        if (Loaded.TryGetValue(path, out var found))
        {
            return found;
        }

        // Checking Exists first means a missing path gives null instead of a loader error.
        Texture2D? texture = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        Loaded[path] = texture; // empty, and remembered: one miss asks once
        return texture;
    }
}
