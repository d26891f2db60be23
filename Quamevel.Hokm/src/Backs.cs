using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

using Quamevel.Hokm.Net;
using FileAccess = Godot.FileAccess;

namespace Quamevel.Hokm;

/// <summary>The cards' pictures on the table.</summary>
public static class Backs
{
	/// <summary>What the table shows when the player's own back is held nowhere — close to every game's stock back.</summary>
	public const string Default = "banner";

	/// <summary>The prefix a good carries when it is a back of its own.</summary>
	public const string Good = "back.";

	/// <summary>The rarity a Limited back carries.</summary>
	public const string Limited = "limited";

	/// <summary>How many numbered copies each limited back is cut in.</summary>
	public const int Edition = 100;

	private const string Root = "res://assets/backs";

	/// <summary>
	/// The number after "--backno" goes through Lines.BackNo. With no flag, or a flag that is the
	/// last argument, the result is 0, meaning no number.
	/// </summary>
	private static int FlagNo =>
		Launch.Said is var argv && Array.IndexOf(argv, "--backno") is var at and >= 0 && at + 1 < argv.Length ?
			Lines.BackNo(argv[at + 1]) :
			0;

	/// <summary>What <b>this</b> id shows the world of its own back — its own number, or zero.</summary>
	public static int NoOf(string back) =>
		!IsLimited(back) ? 0 :
		Session.BackNo(back) is var no and not 0 ? no :
		!Owns(back) ? 0 :
		FlagNo;

	/// <summary>What this hand says of the back it goes home to.</summary>
	public static int MyNo => NoOf(Mine);

	/// <summary>Every back whose picture this build carries, in catalogue order.</summary>
	public static IReadOnlyList<Back> Here => All.Where(back => Has(back.Name)).ToArray();

	/// <summary>Whether this game holds <paramref name="back"/> — the stock one, every one by the launch's flag, or the session's own.</summary>
	public static bool Owns(string back) => back == Default || OwnsAll || Session.OwnsBack(back);

	/// <summary>The back this player wears — one both owned and pictured, or the default.</summary>
	public static string Mine =>
		Session.Back is var hae && hae.Length > 0 && Owns(hae) && Has(hae) ? hae : Default;

	/// <summary>Wear <paramref name="back"/> — unless it is not owned or its picture is missing, in which case nothing changes.</summary>
	public static void Choose(string back) => Choose(back, 0);

	/// <summary>Wear <paramref name="back"/> <b>as number <paramref name="no"/> of its copies</b>.</summary>
	public static void Choose(string back, int no) {
		// The default back needs no picture and is always owned, so it passes; any other back must
		// be both owned and pictured. For example, an owned back whose file is gone is refused,
		// and the session keeps the back it had.
		if (!Owns(back) || back != Default && !Has(back)) return;
		//. The number is recorded only when it is one of this back's own copies.
		if (no != 0 && NumbersOf(back).Contains(no)) Session.SetBackNo(back, no);
		// The default is stored as an empty string, and Mine turns an empty string back into
		// Default. So "banner" itself never reaches the session.
		Session.Back = back == Default ? "" : back;
		// Set on every successful choice, even when the back is the same as before, so whatever
		// reads this flag hears of the choice again.
		Session.BackUntold = true;
	}

	/// <summary>Whether this player owns any Limited back, throne set or table.</summary>
	public static bool HoldALimited =>
		Array.Exists(All, one => one.Rarity == Limited && Owns(one.Name)) ||
		Thrones.Here.Any(set => Thrones.IsLimited(set.Folder) && Thrones.Owns(set.Folder)) ||
		Tables.Here.Any(table => Tables.IsLimited(table.Name) && Tables.Owns(table.Name));

	/// <summary>Record the numbers held of one good, each once and in order — for backs, thrones and tables alike.</summary>
	public static void Hold(string good, IReadOnlyList<int> numbers) {
		// Only goods named "back.<id>" land here, stored under the bare id, sorted and without
		// repeats: [7, 3, 7] becomes [3, 7]. Thrones and Tables get the same list whatever its
		// prefix and make their own choice.
		if (Of(good) is {} back) Numbers[back] = [.. numbers.Distinct().Order()];
		Thrones.Hold(good, numbers);
		Tables.Hold(good, numbers);
	}

	/// <summary>Which of a back's copies this one is — <c>1/100</c> — or <c>null</c> with none attached (ADR 35).</summary>
	/// <remarks>One reading of the number, shared with every line and heading which shows it, so the table can never say a different thing to review and shelf.</remarks>
	public static string Numbered(int no) =>
		no is >= 1 and <= 999 ? $"{Words.N(no)}/{Words.N(Edition)}" : null;

	/// <summary>The one copy shown, or — seen for <b>duplicates</b> — every copy held, joined.</summary>
	public static string Numbered(IReadOnlyList<int> held, int one) =>
		held.Count < 2 ?
			Numbered(one) :
			string.Join(" · ", held.Select(Numbered).OfType<string>());

	/// <summary>Which copies of <paramref name="back"/> this hand holds — several only when it wears a DUPLICATE pair.</summary>
	public static IReadOnlyList<int> NumbersOf(string back) =>
		Launch.Said is var argv &&
		Array.IndexOf(argv, "--backnos") is var at and >= 0 && at + 1 < argv.Length &&
		Array.IndexOf(argv, "--cardback") is var face and >= 0 && face + 1 < argv.Length && argv[face + 1] == back ?
			argv[at + 1].Split(',').Select(Lines.BackNo).Where(no => no != 0).Distinct().Order().ToArray() :
			Numbers.TryGetValue(back, out var numbers) && numbers.Length > 1 ?
				numbers :
				[];

	/// <summary>Record that a good which is a back of its own has been unlocked ; <paramref name="fresh"/> marks this session's drop.</summary>
	public static void Held(string good, bool fresh = false) {
		// A bare "back." carries no id, so it unlocks nothing.
		if (good.StartsWith(Good, StringComparison.Ordinal) && good.Length > Good.Length) Session.UnlockBack(good[Good.Length..], fresh);
	}

	/// <summary>The back a good wears when it has one of its own, or null when it is only ever worn on a surface.</summary>
	public static string Of(string good) => good.StartsWith(Good, StringComparison.Ordinal) && good.Length > Good.Length ? good[Good.Length..] : null;

	/// <summary>The back that goes on the table — the launch's <c>--cardback</c> when it has a picture, else <paramref name="hakems"/>, else the default.</summary>
	public static string Worn(string hakems) =>
		Launch.Said is var argv && Array.IndexOf(argv, "--cardback") is var at and >= 0 && at + 1 < argv.Length && Has(argv[at + 1]) ?
			argv[at + 1] :
			hakems.Length > 0 && Has(hakems) ? hakems : Default;

	/// <summary>Which copy of the worn back goes on the TABLE — so a <e>duplicate</e> back shows which of its pair it is (ADR 29, EAR-107).</summary>
	public static int WornNo(string hakems, int hakemsNo) {
		// Resolves the worn back first, so its copy number is only ever taken for the back
		// actually on the table.
		string worn = Worn(hakems);
		// Only Limited backs carry numbers. The launch flag's number wins when the flag names this
		// back; otherwise the number given in is kept only if it belongs to the worn back, which
		// stops a number from hakems showing on a back it does not belong to.
		return !IsLimited(worn) ? 0 :
			Launch.Said is var argv && Array.IndexOf(argv, "--cardback") is var at and >= 0 && at + 1 < argv.Length && argv[at + 1] == worn ? FlagNo :
			worn == hakems ? hakemsNo : 0;
	}

	/// <summary>The back the table currently shows — the launch's own until a surface wears another.</summary>
	public static string OnTheTable { get; private set; } = Default;

	/// <summary>Which copy of <see cref="OnTheTable"/> the table shows — so two copies of one back do not hang one seal each (ADR 29, EAR-107).</summary>
	public static int OnTheTableNo { get; private set; } = 0;

	/// <summary>Put <paramref name="back"/> — and the copy of it numbered — on the table atop every deck ; false when the table already shows exactly that.</summary>
	public static bool Dress(string back, int no = 0) {
		// Returns false only when both the back and its copy number are unchanged. Changing only
		// the number still redresses the table, so two copies of one back stay apart.
		if (back == OnTheTable && no == OnTheTableNo) return false;
		(OnTheTable, OnTheTableNo) = (back, no);
		// The caller learns that the table changed and can redraw.
		return true;
	}

	/// <summary>
	/// The argument list is read once, when the type first initializes, so a later change to
	/// Launch.Said does not reach ownership.
	/// </summary>
	private static readonly bool OwnsAll = ((ReadOnlySpan<string>)Launch.Said).Contains("--own-backs");

	/// <summary>
	/// Filled only by Hold, keyed by the bare back id. NumbersOf ignores a list of one, so a single
	/// copy reads as none here.
	/// </summary>
	private static readonly Dictionary<string, int[]> Numbers = [];

	/// <summary>
	/// Holds still pictures keyed by back id and moving pictures keyed by path. A null value marks
	/// a load that failed.
	/// </summary>
	private static readonly Dictionary<string, Texture2D> Pictures = [];

	/// <summary>One back : its id, its caption and its rarity.</summary>
	public readonly record struct Back(string Name, string Called, string Rarity);

	/// <summary>EVERY back in the game — id, caption, rarity — FIX-1754, EAR-104.</summary>
	public static readonly Back[] All =
	[
		new("fereydun.mace", "the ox-headed mace", "common"),
		new("fereydun.crown", "the Kiani crown", "common"),
		new("fereydun.barmayeh", "Barmayeh", "rare"),
		new("fereydun.damavand", "Damavand", "epic"),
		new("fereydun.arvand", "the Arvand", "legendary"),
		new("carpet.heris", "Heris", "common"),
		new("carpet.gabbeh", "gabbeh", "common"),
		new("carpet.garden", "the garden carpet", "rare"),
		new("carpet.vase", "the vase carpet", "rare"),
		new("carpet.ardabil", "Ardabil", "epic"),
		new("tile.girih", "girih", "common"),
		new("tile.haftrang", "seven colours", "common"),
		new("tile.bannai", "banna'i", "common"),
		new("tile.dome", "the dome", "rare"),
		new("tile.muqarnas", "muqarnas", "epic"),
		new("crafts.qalamkar", "qalamkar", "common"),
		new("crafts.termeh", "termeh", "common"),
		new("crafts.khatam", "khatam", "rare"),
		new("crafts.minakari", "minakari", "rare"),
		new("crafts.gol-o-bolbol", "the rose and the nightingale", "epic"),
		new("sky.stars", "the stars", "common"),
		new("sky.moon", "the moon's month", "common"),
		new("sky.pisces", "the Fishes", "rare"),
		new("sky.astrolabe", "the astrolabe", "epic"),
		new("sky.spheres", "the turning sky", "legendary"),
		new("china.porcelain", "blue and white", "common"),
		new("china.ruyi", "ruyi clouds", "common"),
		new("china.papercut", "the paper-cut", "common"),
		new("china.cranes", "cranes and pines", "rare"),
		new("china.pearl", "the dragons' pearl", "epic"),
		new("japan.seigaiha", "seigaiha", "common"),
		new("japan.asanoha", "asanoha", "common"),
		new("japan.shippo", "shippo", "common"),
		new("japan.koi", "koi", "rare"),
		new("japan.wave", "the great wave", "epic"),
		new("andalus.zellige", "zellige", "common"),
		new("andalus.iznik", "Iznik", "common"),
		new("andalus.ebru", "ebru", "common"),
		new("andalus.polo", "the polo sticks", "rare"),
		new("andalus.lions", "the Court of the Lions", "rare"),
		new("mughal.jali", "jali", "common"),
		new("mughal.sanganer", "Sanganer", "common"),
		new("mughal.peacocks", "the peacocks", "rare"),
		new("mughal.ganjifa", "ganjifa", "rare"),
		new("mughal.pietra-dura", "pietra dura", "epic"),
		new("europe.victorian", "the Victorian back", "common"),
		new("europe.delft", "Delft", "common"),
		new("europe.morris", "thrushes and strawberries", "common"),
		new("europe.nouveau", "irises and lilies", "rare"),
		new("europe.velvet", "pomegranate velvet", "rare"),
		new("africa.kente", "kente", "common"),
		new("africa.bogolan", "bogolan", "common"),
		new("africa.ndebele", "Ndebele", "rare"),
		new("africa.tingatinga", "Tingatinga", "rare"),
		new("africa.nile", "the Nile", "epic"),
		new("latam.talavera", "Talavera", "common"),
		new("latam.tenango", "Tenango", "common"),
		new("latam.andes", "the Andes", "rare"),
		new("latam.amate", "amate", "rare"),
		new("latam.quetzal", "the quetzals", "epic"),
		// NAFIS — the sixth panel
		new("nafis.oxus", "Oxus griffins", "rare"),
		new("nafis.darya", "Sea of Light", "rare"),
		new("nafis.malileh", "Zanjan filigree", "rare"),
		new("nafis.zardozi", "Gold-thread pomegranate", "rare"),
		new("nafis.ur", "Goats of Ur", "rare"),
		new("nafis.egg", "Jewelled egg", "rare"),
		new("nafis.songbird", "Singing-bird box", "rare"),
		new("nafis.dragonfly", "Opal dragonflies", "rare"),
		new("nafis.deco", "Deco gazelles", "rare"),
		new("nafis.wisteria", "Glass wisteria", "rare"),
		new("nafis.rococo", "Rococo mirror", "rare"),
		new("nafis.millefiori", "Millefiori", "rare"),
		new("nafis.coral", "Coral rose", "rare"),
		new("nafis.makie", "Gold lacquer moon", "rare"),
		new("nafis.kintsugi", "Mended in gold", "rare"),
		new("nafis.cloisonne", "Cloisonne phoenixes", "rare"),
		new("nafis.celadon", "Celadon ducks", "rare"),
		new("nafis.sarpech", "Mughal sarpech", "rare"),
		new("nafis.stag", "Steppe gold stags", "rare"),
		new("nafis.sadaf", "Mother-of-pearl star", "rare"),
		// LIMITED backs
		new("limited.shamseh", "Shamseh", "limited"),
		new("limited.hourglass", "Ruby hourglass", "limited"),
		new("limited.fanus", "Golden lantern", "limited"),
		new("limited.tavus", "Peacock automaton", "limited"),
		new("limited.lotus", "Enamel lotus", "limited"),
		new("limited.zahhak", "Zahhak's gate", "limited"),
		// Themed panels
		new("ocean.nautilus", "Nautilus", "common"),
		new("ocean.starfish", "Starfish beach", "common"),
		new("ocean.jelly", "Deep-sea jellies", "rare"),
		new("ocean.octopus", "The octopus", "rare"),
		new("ocean.whale", "The whale and the moon", "epic"),
		new("forest.ferns", "Ferns", "common"),
		new("forest.toadstool", "The toadstool", "common"),
		new("forest.owls", "The owls", "rare"),
		new("forest.foxes", "The foxes", "rare"),
		new("forest.hart", "The hart of the forest", "epic"),
		new("desert.dunes", "The dunes", "common"),
		new("desert.cactus", "Cacti in flower", "common"),
		new("desert.caravan", "The night caravan", "rare"),
		new("desert.oasis", "The oasis", "rare"),
		new("desert.mirage", "The mirage", "epic"),
		new("clock.gears", "Brass gears", "common"),
		new("clock.pocket", "Pocket watches", "common"),
		new("clock.cuckoo", "The cuckoo clock", "rare"),
		new("clock.dial", "The astronomical dial", "rare"),
		new("clock.works", "The clockwork", "legendary"),
		new("alchemy.alembic", "The alembic", "common"),
		new("alchemy.serpent", "The ouroboros", "common"),
		new("alchemy.phoenix", "The phoenix", "rare"),
		new("alchemy.salamander", "The salamander", "rare"),
		new("alchemy.arbor", "The philosophers' tree", "epic"),
		new("fair.tent", "The big top", "common"),
		new("fair.balloons", "Hot-air balloons", "common"),
		new("fair.carousel", "The carousel", "rare"),
		new("fair.ferris", "The Ferris wheel", "rare"),
		new("fair.fireworks", "Fireworks", "epic"),
		new("winter.snowflake", "Snowflakes", "common"),
		new("winter.frost", "Frost ferns", "common"),
		new("winter.knit", "The Nordic sweater", "rare"),
		new("winter.robins", "Robins in the snow", "rare"),
		new("winter.aurora", "The northern lights", "legendary"),
		new("fruit.anar", "Pomegranates", "common"),
		new("fruit.melon", "Watermelon", "common"),
		new("fruit.citrus", "Citrus", "rare"),
		new("fruit.grapes", "The vine", "rare"),
		new("fruit.orchard", "The tree of every fruit", "epic"),
		new("teahouse.estekan", "Tea glasses", "common"),
		new("teahouse.samovar", "The samovar", "common"),
		new("teahouse.sofreh", "The tea cloth", "rare"),
		new("teahouse.nabat", "Saffron rock candy", "rare"),
		new("teahouse.ghahveh", "The coffeehouse wall", "epic"),
		new("music.daf", "The daf", "common"),
		new("music.ney", "The ney", "common"),
		new("music.tar", "The tar", "rare"),
		new("music.santur", "The santur", "rare"),
		new("music.majles", "The gathering", "epic"),
		new("nowruz.sabzeh", "Sabzeh", "common"),
		new("nowruz.tokhm", "Painted eggs", "common"),
		new("nowruz.goldfish", "The goldfish bowl", "rare"),
		new("nowruz.sonbol", "Hyacinth and narcissus", "rare"),
		new("nowruz.haftsin", "The haft-sin", "epic"),
		new("birds.swallows", "Swallows", "common"),
		new("birds.hoopoe", "The hoopoe", "common"),
		new("birds.humming", "Hummingbirds", "rare"),
		new("birds.flamingo", "Flamingos", "rare"),
		new("birds.simurgh", "The simurgh", "epic"),
		new("cats.asleep", "Sleeping cats", "common"),
		new("cats.yarn", "Kittens and yarn", "common"),
		new("cats.persian", "The Persian cat", "rare"),
		new("cats.shabgard", "Cats on the roof", "rare"),
		new("cats.court", "The court of cats", "epic"),
		new("games.dice", "Dice", "common"),
		new("games.domino", "Dominoes", "common"),
		new("games.chess", "Chess", "rare"),
		new("games.kites", "A sky of kites", "epic"),
		new("tin.robots", "Tin robots", "common"),
		new("tin.keys", "Wind-up keys", "common"),
		new("tin.rocket", "The tin rocket", "rare"),
		new("tin.airship", "The airships", "rare"),
		new("tin.train", "The tin train", "epic"),
		new("night.moths", "Moths", "common"),
		new("night.jasmine", "Night jasmine", "common"),
		new("night.chiragh", "Paper lanterns", "rare"),
		new("night.wolves", "Wolves and the moon", "rare"),
		new("night.fireflies", "Fireflies", "legendary"),
		// GEOMETRY and after — the seventh panel
		new("geometry.hex", "The honeycomb", "common"),
		new("geometry.chevron", "Bent stripes", "common"),
		new("geometry.tessera", "Fish into birds", "rare"),
		new("geometry.penrose", "The five-fold tiling", "rare"),
		new("geometry.mandala", "The mandala", "epic"),
		new("beasts.unicorn", "Unicorns", "common"),
		new("beasts.wyrm", "Heraldic dragons", "common"),
		new("beasts.kirin", "The kirin", "rare"),
		new("beasts.kraken", "The kraken", "rare"),
		new("beasts.bestiary", "The bestiary", "epic"),
		new("stone.malachite", "Malachite", "common"),
		new("stone.marble", "Marble and gold", "common"),
		new("stone.agate", "The agate slice", "rare"),
		new("stone.geode", "The geode", "rare"),
		new("stone.gems", "The jeweller's tray", "epic"),
		new("space.planets", "Planets", "common"),
		new("space.craters", "The moon's face", "common"),
		new("space.saturn", "Saturn", "rare"),
		new("space.comets", "Comets", "rare"),
		new("space.orrery", "The orrery", "legendary"),
		new("divan.kadoo", "Carved pumpkins", "common"),
		new("divan.mehtab", "Moonlit forest", "rare"),
		new("divan.ghar", "The White Div's cave", "epic")
	];

	/// <summary>Whether this back is ADR 10's <b>Limited</b> class.</summary>
	public static bool IsLimited(string back) => RarityOf(back) == Limited;

	//. Fixed RARITIES, never rolled per launch (ADR-16 exclusive) : a rarity a tester cannot reproduce is no rarity at all.
	public static bool Shines(string back) => RarityOf(back) is "legendary" or Limited;

	/// <summary>Looks a back's rarity up by its persisted ID — <c>common</c> for any id the catalogue lacks. Never throws, never asserts.</summary>
	public static string RarityOf(string back) {
		// Back is a struct, so a miss returns the default value, whose Name is null. That null is
		// the test for "not found", since there is no null record to check.
		var found = Array.Find(All, one => one.Name == back);
		// An unknown or retired id reads as common, so it never shines and is never treated as
		// Limited.
		return found.Name is not null ? found.Rarity : "common";
	}

	/// <summary>A back's caption — the default back's own, or the id itself when the catalogue has none. Never throws, never asserts.</summary>
	public static string Called(string back) =>
		back == Default ? "Kaveh's banner" : Array.Find(All, one => one.Name == back) is { Name: not null } found ? found.Called : back;

	private const string MovingRoot = "res://assets/backs/moving/";

	/// <summary>The back's animated companion — a talking back — or none at all. FIX-1768, finishing the seam.</summary>
	public static Texture2D Moving(string back) {
		// Same guard as Picture, so the default and malformed ids never form a path.
		if (back == Default || back.Length == 0 || !Contract(back)) return null;
		// The dot in an id becomes a dash in the file name: "sky.moon" becomes "sky-moon.png".
		var path = $"{MovingRoot}{back.Replace('.', '-')}.png";
		// Moving pictures are cached under their full path, not the bare id as still pictures are,
		// so the two never share a key in the one dictionary.
		if (Pictures.TryGetValue(path, out var held)) return held;
		var picture = Load(path);
		Pictures[path] = picture;
		return picture;
	}

	/// <summary>Returns the back's picture — or nothing, so the table draws its own intact, unmarked card ; a missing picture never becomes a grey rectangle or a letter.</summary>
	public static Texture2D Picture(string back) {
		// The default and any malformed id never reach the loader. A null return lets the table
		// draw its stock card.
		if (back == Default || back.Length == 0 || !Contract(back)) return null;
		// A failed load is cached as null too, so a missing picture is looked for once until
		// Forget clears it.
		if (Pictures.TryGetValue(back, out var held)) return held;
		//. Listed rather than loaded.
		if (Listing.On) {
			// While listing, the path is only recorded. Nothing is loaded or cached, so a later
			// call outside listing still loads it.
			Listing.Saw(PathOf(back));
			return null;
		}
		var picture = Load(PathOf(back));
		Pictures[back] = picture;
		return picture;
	}

	/// <summary>
	/// This answers without loading, so it may say true for a file that later fails to decode.
	/// Picture then returns null.
	/// </summary>
	public static bool Has(string back) {
		// The default is drawn by the table itself, so it needs no file.
		if (back == Default) return true;
		//. A picture sits at the one place the contract names, or it is nobody's back.
		if (back.Length == 0 || !Contract(back)) return false;
		var path = PathOf(back);
		//. An imported picture is a resource ; a loose one is only a file.
		return ResourceLoader.Exists(path) || Godot.FileAccess.FileExists(path);
	}

	private static string PathOf(string back) => $"res://assets/backs/{back.Replace('.', '-')}.jpg";

	/// <summary>Prefetching a picture which is gone is not an error — the back falls back to the stock one, whole and legible.</summary>
	public static Fetch Fetch(string back) => back != Default && back.Length != 0 && Contract(back) ? new([PathOf(back)], () => Picture(back)) : default;

	/// <summary>Drops every picture which failed to load, so the next ask tries again.</summary>
	public static void Forget() {
		// The keys are copied to an array first, because removing from a dictionary while
		// enumerating it throws.
		foreach (var key in Pictures.Where(kept => kept.Value is null).Select(kept => kept.Key).ToArray())
			Pictures.Remove(key);
	}

	/// <summary>Drops every picture held.</summary>
	public static void LetGo() => Pictures.Clear();

	/// <summary>Loads a picture as an imported resource, or else straight from its file — null when there is none.</summary>
	private static Texture2D Load(string path) {
		// CacheMode.Reuse shares Godot's own cached copy, so this dictionary and the resource
		// cache point at one texture rather than two.
		if (ResourceLoader.Exists(path)) return ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
		if (!Godot.FileAccess.FileExists(path)) return null;
		var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
		if (image is null || image.IsEmpty()) return null;
		// Mipmaps are built here because a texture made from a raw image has none, and a shrunken
		// card back would shimmer without them.
		image.GenerateMipmaps(false);
		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>Whether <paramref name="back"/> is a well-formed id : at most 40 lowercase letters, digits and dashes, with exactly one dot.</summary>
	private static bool Contract(string back) =>
		back.Length <= 40 && back.Count(letter => letter == '.') == 1 && back.All(letter => letter is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.');
}
