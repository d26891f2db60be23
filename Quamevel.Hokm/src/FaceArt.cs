using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// Paintings of notable people, by name.
/// </summary>
public static class FaceArt
{
    public static readonly string[] All =
    [
        "warrior", "general", "spearman", "bannerman",
        "queen", "prince", "poet", "lutanist",
        "merchant", "treasurer", "lady", "scribe",
        "falconer", "archer", "houndsman", "rider",
    ];

    // THE MACHINES: the faces a bot wears when no look is dealt to it.
    public static readonly string[] Machines = ["bolt", "gear", "chip", "spring"];

    // ONE TEXTURE PER FACE, for the whole session.
    private readonly static Dictionary<string, Godot.Texture2D> Loaded = new();

    // THE PATHS THAT EXIST, found ONCE per skin and face.
    private readonly static Dictionary<string, string[]> Found = new();

    // The houses whose world faces are animals.
    private readonly static HashSet<string> Animals = new(StringComparer.Ordinal)
    {
        "predators", "fliers", "garden", "hills", "house", "caravan", "water",
        "night", "fareast", "farwest", "reptiles", "small",
    };

    // ONE LOOK PER BOT, per skin.
    private readonly static Dictionary<string, string> Handed = new();

    private readonly static Random Chance = new();

    /// <summary>A face counts as painted when it is a look, a king, or has a file in this skin or the common set.</summary>
    private static bool Painted(string face) =>
        IsName(face) && (Wearing.IsLook(face) || School.KingOf(face) is not null || Files(face).Length > 0);

    /// <summary>THE WHOLE FACE REPORT, ONE LINE: N OF M.</summary>
    public static string Report() => Here.Count == 0 ? "no faces painted yet" : $"{Here.Count} of {All.Length} faces are here";

    /// <summary>
    /// The painting for a face: a look, a king, or a file from this skin, then the common set.
    /// </summary>
    public static Godot.Texture2D Of(string face)
    {
        // The null check must come first because IsName reads face.Length.
        if (string.IsNullOrWhiteSpace(face) || !IsName(face)) return null;
        // While listing, only record the files this face would read and hand back whatever is
        // already cached, so a walk never loads a texture. Files is resolved against CardArt.Look
        // while the cache key uses CardArt.Skin.
        if (Listing.On) { foreach (var file in Files(face)) Listing.Saw(file); return Loaded.GetValueOrDefault(CardArt.Skin + "/" + face); } // no file reads while listing
        if (Wearing.IsLook(face)) return Portraits.Of(Wearing.Read(face), 320);
        if (School.KingOf(face) is { } kingSuit) return School.KingFace(kingSuit);
        {
        var key = CardArt.Skin + "/" + face;
        if (Loaded.TryGetValue(key, out var cached)) return cached; // every bot repeats at every turn
        // A null result is stored as well, so a face with no file is searched only once per skin
        // and later calls return null from the cache.
        return Loaded[key] = Skinned(face) // /skins FIRST
            ?? Load("res://assets/avatars/" + face + ".png")
            ?? Load("res://assets/avatars/" + face + ".jpg")
            ?? Load("res://assets/avatars/bots/" + face + ".jpg");
        }
    }

    static Godot.Texture2D Skinned(string face)
    {
        var skin = CardArt.Look;
        if (skin.Length == 0) return null;
        return Load($"res://assets/skins/{skin}/avatars/{face}.png")
            ?? Load($"res://assets/skins/{skin}/avatars/{face}.jpg")
            ?? Load($"res://assets/skins/{skin}/avatars/bots/{face}.jpg");
    }

    // A NAME MUST BE ASCII LETTERS, DIGITS, SPACE, '-', '_' OR '|', OR IT IS NO NAME.
    public static bool IsName(string face) => face.Length <= 160 && face.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is ' ' or '-' or '_' or '|');

    static Godot.Texture2D Load(string path)
    {
        // Reuse shares the engine's own copy with any other loader of the same path.
        if (Godot.ResourceLoader.Exists(path)) return Godot.ResourceLoader.Load<Godot.Texture2D>(path, cacheMode: Godot.ResourceLoader.CacheMode.Reuse);
        // NOT IMPORTED YET is not ABSENT: read the raw file.
        if (!Godot.FileAccess.FileExists(path)) return null;
        var image = Godot.Image.LoadFromFile(Godot.ProjectSettings.GlobalizePath(path));
        if (image is null || image.IsEmpty()) return null;
        // Mipmaps let the raw image scale down cleanly, like an imported one.
        image.GenerateMipmaps(false);
        return Godot.ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// With tiles on, the list is dealt portraits plus owned faces, which may include duplicates.
    /// Otherwise it is the fixed list. Either way only painted faces count.
    /// </summary>
    public static IReadOnlyList<string> Here => (Tiles.On ? System.Linq.Enumerable.Concat(Tiles.Portraits, Session.OwnedFaces) : All).Where(Painted).ToArray();

    // Every file the walk reads for this face; EMPTY for looks and kings.
    public static Fetch Fetch(string face) => new(Files(face), () => { Of(face); }, null, "face " + CardArt.Skin + "/" + face);

    // ONE PATH PER FACE AND SKIN, found once.
    static string[] Files(string face) => IsName(face) && !Wearing.IsLook(face) && School.KingOf(face) is null
        ? Found.TryGetValue(CardArt.Look + "/" + face, out var cached) ? cached : Found[CardArt.Look + "/" + face] = Find(face, CardArt.Look)
        : Array.Empty<string>();

    static string[] Find(string face, string skin)
    {
        var roads = new List<string>();
        if (skin.Length > 0) roads.AddRange([$"res://assets/skins/{skin}/avatars/{face}.png", $"res://assets/skins/{skin}/avatars/{face}.jpg", $"res://assets/skins/{skin}/avatars/bots/{face}.jpg"]); // /skins FIRST
        roads.AddRange(["res://assets/avatars/" + face + ".png", "res://assets/avatars/" + face + ".jpg", "res://assets/avatars/bots/" + face + ".jpg"]);
        // Only the first existing path is returned, so this order matches the fallback order in Of
        // and Skinned.
        foreach (var path in roads) if (Godot.ResourceLoader.Exists(path) || Godot.FileAccess.FileExists(path)) return new[] { path };
        return Array.Empty<string>();
    }

    // THE PLAYER'S OWN PAINTING, or the dealt one when tiles are on and the chosen face is not owned.
    public static string Mine => Tiles.On && Array.IndexOf(Tiles.Portraits, Session.Face) < 0 && !Session.OwnedFaces.Contains(Session.Face)
        ? Unchosen()
        : Session.Face;

    static string Unchosen()
    {
        // A first face that is still among the dealt portraits is kept, so the player's picture
        // stays steady.
        if (Array.IndexOf(Tiles.Portraits, Session.FirstFace) >= 0) return Session.FirstFace;
        var face = Tiles.PortraitFor(Session.SignedIn ? Session.SignedInAs : Session.Name);
        // The dealt face is remembered only for a known session; otherwise it is worked out again
        // on each call.
        if (Session.Known) Session.FirstFace = face;
        return face;
    }

    /// <summary>A world face: lowercase letters, digits and at least one '-', 4 to 24 long.</summary>
    public static bool IsWorld(string face) =>
        face.Length > 3 && face.Length <= 24 && face.Contains('-')
        && face.All(letter => char.IsAsciiLetterLower(letter) || char.IsAsciiDigit(letter) || letter == '-');

    public static bool IsWoman(string face) => Sex(face) == 'w';

    public static bool IsMan(string face) => Sex(face) == 'm';

    static char Sex(string face)
    {
        // Tile portraits carry the sex in their first letter, 'w' or 'm'.
        if (Array.IndexOf(Tiles.Portraits, face) >= 0) return face[0];
        if (!IsWorld(face) || IsLegend(face)) return ' ';
        if (face.StartsWith("card-", StringComparison.Ordinal)) return face.EndsWith("-bibi", StringComparison.Ordinal) ? 'w' : 'm';
        // Card faces are settled above because their tail is a word, not a number. Any other world
        // face without a numeric tail is sexless.
        if (!int.TryParse(face.Substring(face.LastIndexOf('-') + 1), out var number)) return ' ';
        if (face.StartsWith("month-", StringComparison.Ordinal)) return number % 2 == 1 ? 'w' : 'm';
        if (face.StartsWith("shab-", StringComparison.Ordinal) || face.StartsWith("pari-", StringComparison.Ordinal)) return number <= 4 ? 'w' : 'm';
        // divan-1 is a woman, divan-2 is neither, and every other number is a man.
        if (face.StartsWith("divan-", StringComparison.Ordinal)) return number switch { 2 => ' ', 1 => 'w', _ => 'm' };
        // For example, fliers-3 is 'w' and fliers-7 is 'm'.
        return number >= 1 && number <= 5 ? 'w' : 'm';
    }

    /// <summary>
    /// The house is everything before the last '-', so fliers-3 gives fliers.
    /// </summary>
    public static bool IsAnimal(string face) => IsWorld(face) && Animals.Contains(face.Substring(0, face.LastIndexOf('-')));

    public static bool IsLegend(string face) => IsWorld(face) && face.StartsWith("legend-", StringComparison.Ordinal);

    public static void Choose(string face)
    {
        Session.Face = face;
        Session.FaceUntold = true;
        // Counts every pick made this session, repeats included.
        Chosen++;
    }

    public static int Chosen { get; private set; }

    /// <summary>The face a bot wears: a dealt look when heads are on, else one of the machines.</summary>
    public static string ForBot(string name)
    {
        if (name.Length == 0) return string.Empty;
        var bot = name.ToLowerInvariant();
        var key = CardArt.Skin + "/" + bot;
        // The key holds the skin, so changing skin deals every bot a fresh look, while within one
        // skin a seat keeps its look.
        if (Handed.TryGetValue(key, out var dealt)) return dealt; // ONE LINE PER SEAT
        if (!Tiles.On && Rig.Options("heads").Length > 0)
        {
            var mine = Wearing.IsLook(Mine) ? Wearing.Read(Mine) : (Wearing?)null;
            var dressed = Wearing.Anyone(Chance);
            // Redraw up to 12 times to avoid a head already handed to another bot or worn by the
            // player. After the twelfth try a repeat is accepted, so this never loops forever.
            for (var tries = 0; tries < 12 && (Handed.Values.Any(line => Wearing.Read(line).Head == dressed.Head) || mine?.Head == dressed.Head); tries++)
                dressed = Wearing.Anyone(Chance);
            return Handed[key] = dressed.Line;
        }
        foreach (var machine in Machines) if (bot == machine) return machine;
        // The hash uses the usual unchecked int wraparound, so it can turn negative; Abs keeps the
        // index in range. The same name always maps to the same machine.
        var hash = 0; foreach (var letter in bot) hash = hash * 31 + letter;
        return Machines[Godot.Mathf.Abs(hash) % Machines.Length];
    }
}
