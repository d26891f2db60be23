using System;
using System.Collections.Generic;
using System.Linq;

using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The table cloths: which this install carries (a ground and its ring pieces under
/// skins/fereydun/tables), which of them the player owns, the one worn, and the one the table
/// shows. The priced rooms are tables too, each laid in its place's own cloth.
/// </summary>
public static class Tables
{
	/// <summary>Everybody's table, the house's tile: always owned, drawn from the shared ring pieces.</summary>
	public const string Default = Quamevel.Accounts.Contract.Tables.Everybodys;

	/// <summary>The prefix a good carries when it is a table.</summary>
	private const string Good = Quamevel.Accounts.Contract.Tables.Prefix;

	/// <summary>The rarity a Limited table carries.</summary>
	public const string Limited = "limited";

	private const string Root = "res://assets/skins/fereydun/tables";

	/// <summary>One table: its id, its caption and its rarity.</summary>
	public readonly record struct Table(string Name, string Called, string Rarity);

	/// <summary>Every table a player may own, in catalogue order (TableLore tells each).</summary>
	public static readonly Table[] All =
	[
		new("carpet", "the Persian carpet", "common"),
		new("khatam", "khatam", "common"),
		new("qalamkar", "qalamkar", "common"),
		new("copper", "the copper tray", "common"),
		new("turquoise", "the turquoise tiles", "rare"),
		new("manuscript", "the king's book", "rare"),
		new("termeh", "termeh", "rare"),
		new("stone", "Persepolis stone", "rare"),
		new("garden", "the Persian garden", "epic"),
		new("night", "the miniature's night", "legendary"),
		// Themed tables
		new("hashtpa", "the octopus", "epic"),
		new("gharch", "the fairy ring", "epic"),
		new("kavir", "the salt desert", "epic"),
		new("kimia", "the alchemist's table", "epic"),
		new("charkhofalak", "the carousel", "epic"),
		new("yakh", "the frozen lake", "epic"),
		new("narenj", "the orange", "epic"),
		new("chai", "the glass of tea", "epic"),
		new("daf", "the daf", "epic"),
		new("sabzeh", "the haft-sin cloth", "epic"),
		new("tavus", "the peacock's train", "epic"),
		new("gorbeh", "the sleeping cat", "epic"),
		new("pixel", "the eight-bit game", "epic"),
		new("kooki", "the tin railway", "epic"),
		new("parvaneh", "the moths and the candle", "epic"),
		new("hendeseh", "the impossible triangle", "epic"),
		new("ezhdeha", "the dragon", "epic"),
		new("geode", "the geode", "epic"),
		new("bisheh", "the moonlit forest", "rare"),
		new("ghar", "the White Div's cave", "epic"),
		// LIMITED tables: the living ones (TableLife)
		new("ostorlab", "the astrolabe", Limited),
		new("aineh", "the mirror hall", Limited),
		new("azar", "the fire bowl", Limited),
		new("simorgh", "the simurgh's feathers", Limited),
		new("jam", "Jamshid's cup", Limited),
		new("daryaenur", "the Sea of Light", Limited),
		new("zomorrod", "the emerald", Limited),
		new("chehelsotun", "the palace pool", Limited),
		new("derafsh", "the Kaviani banner", Limited),
		new("ganj", "the treasure", Limited),
		new("saat", "the watch", Limited),
		new("keyvan", "Saturn", Limited),
		new("zahhak", "Zahhak's serpents", Limited),
	];

	/// <summary>The priced rooms' places, cheapest first: the room at each price is laid in the place at its rank.</summary>
	private static readonly Table[] Places =
	[
		new("place-rah", "the road", "place"),
		new("place-ghahvekhaneh", "the coffeehouse", "place"),
		new("place-karvansara", "the caravanserai", "place"),
		new("place-hojreh", "the chamber", "place"),
		new("place-kooshk", "the pavilion", "place"),
		new("place-emarat", "the mansion", "place"),
		new("place-ghasr", "the palace", "place"),
		new("place-takht", "the throne room", "place"),
	];

	/// <summary>The tables whose glass comes smoked, and how much, when the player has set none.</summary>
	private static readonly Dictionary<string, int> Smoked = new() { ["stone"] = 40 };

	/// <summary>A launch flag that owns every table.</summary>
	private static readonly bool OwnsAll = Array.IndexOf(Launch.Said, "--own-tables") >= 0;

	/// <summary>The numbers held of each limited table, by table.</summary>
	private static readonly Dictionary<string, int[]> Numbers = [];

	/// <summary>Every table whose ground this build carries, in catalogue order.</summary>
	public static IReadOnlyList<Table> Here => All.Where(table => Has(table.Name)).ToArray();

	/// <summary>Whether this game holds <paramref name="table"/>: everybody's, every one by the launch's flag, or the session's own.</summary>
	public static bool Owns(string table) => table == Default || OwnsAll || Session.OwnsTable(table);

	/// <summary>The table this player wears: one both owned and carried, or everybody's.</summary>
	public static string Mine =>
		Session.Table is var chosen && chosen.Length > 0 && Owns(chosen) && Has(chosen) ? chosen : Default;

	/// <summary>The copy of the worn table this player holds, or zero.</summary>
	public static int MyNo => NoOf(Mine);

	/// <summary>How smoked the glass over the worn table is, 0 to 100.</summary>
	public static int MySmoke => SmokeOf(Mine);

	/// <summary>Whether the player wears anything of their own to tell the table: a table, or a smoke of their choosing.</summary>
	public static bool Dressed => Mine != Default || Session.SmokeOf(Mine) >= 0;

	/// <summary>Wear <paramref name="table"/>, unless it is not owned or not carried; everybody's is kept as no choice.</summary>
	public static void Choose(string table)
	{
		if (!Owns(table) || table != Default && !Has(table)) return;
		Session.Table = table == Default ? string.Empty : table;
		// Set on every choice, so the house hears of it again.
		Session.TableUntold = true;
	}

	/// <summary>The player's own copy of a limited table, the launch flag's when the session has none but the table is owned.</summary>
	public static int NoOf(string table) =>
		!IsLimited(table) ? 0 :
		Session.TableNo(table) is var no and not 0 ? no :
		Owns(table) ? LinePlates.No : 0;

	/// <summary>How smoked the glass over <paramref name="table"/> is: the player's setting, else the table's own.</summary>
	public static int SmokeOf(string table) =>
		Session.SmokeOf(table) is var smoke and >= 0 ? smoke : Smoked.GetValueOrDefault(table);

	/// <summary>Keep how smoked the glass over <paramref name="table"/> is.</summary>
	public static void SetSmoke(string table, int smoke) => Session.SetSmoke(table, Mathf.Clamp(smoke, 0, 100));

	/// <summary>The smoke the table is drawn with: the one said (0 to 100), else the table's own.</summary>
	public static int Drawn(string table, int smoke) => smoke is >= 0 and <= 100 ? smoke : SmokeOf(table);

	/// <summary>The table the game is laid on: a priced room's place when it is carried, else <paramref name="hakems"/> when carried, else everybody's.</summary>
	public static string Worn(string hakems, string place = "") =>
		place.Length > 0 && Has(place) ? place :
		hakems.Length > 0 && Has(hakems) ? hakems : Default;

	/// <summary>Which copy of the worn table the game shows: the hakem's own number, only on the hakem's own limited table.</summary>
	public static int WornNo(string hakems, int hakemsNo, string place = "")
	{
		string worn = Worn(hakems, place);
		return IsLimited(worn) && worn == hakems ? hakemsNo : 0;
	}

	/// <summary>The table currently shown.</summary>
	public static string OnTheTable { get; private set; } = Default;

	/// <summary>Which copy of <see cref="OnTheTable"/> is shown.</summary>
	public static int OnTheTableNo { get; private set; }

	/// <summary>Show <paramref name="table"/> and its copy numbered <paramref name="no"/>; false when exactly that is shown already.</summary>
	public static bool Dress(string table, int no = 0)
	{
		if (table == OnTheTable && no == OnTheTableNo) return false;
		(OnTheTable, OnTheTableNo) = (table, no);
		return true;
	}

	/// <summary>The copy number shown on <paramref name="table"/>: its number when it is the one shown, else none.</summary>
	public static int NoOnTheTable(string table) => table == OnTheTable ? OnTheTableNo : 0;

	/// <summary>The place a priced room is laid in: the room's rank among <paramref name="rooms"/>; none off the rooms or where the place is not carried.</summary>
	public static Table? PlaceAt(int? entry, IReadOnlyList<int> rooms)
	{
		int at = entry is { } price ? rooms.ToList().IndexOf(price) : -1;
		return at >= 0 && at < Places.Length && Has(Places[at].Name) ? Places[at] : null;
	}

	/// <summary>Record the numbers held of a table good, each once and in order.</summary>
	public static void Hold(string good, IReadOnlyList<int> numbers)
	{
		if (Of(good) is { } table) Numbers[table] = numbers.Distinct().Order().ToArray();
	}

	/// <summary>The copies of <paramref name="table"/> held, none when fewer than two are known.</summary>
	private static IReadOnlyList<int> NumbersOf(string table) =>
		Numbers.TryGetValue(table, out var numbers) && numbers.Length > 1 ? numbers : [];

	/// <summary>The player's copy of an owned limited table in words, none for any other table.</summary>
	public static string Numbered(string table) =>
		IsLimited(table) && Owns(table) ? Backs.Numbered(NumbersOf(table), NoOf(table)) : null;

	/// <summary>Record that a good which is a table has been unlocked; <paramref name="fresh"/> marks this session's drop.</summary>
	public static void Held(string good, bool fresh = false)
	{
		if (Of(good) is { } table) Session.UnlockTable(table, fresh);
	}

	/// <summary>The table a good names, or null when it is no table.</summary>
	public static string Of(string good) =>
		good.StartsWith(Good, StringComparison.Ordinal) && good.Length > Good.Length ? good[Good.Length..] : null;

	/// <summary>Whether this table is a limited one.</summary>
	public static bool IsLimited(string table) => RarityOf(table) == Limited;

	/// <summary>A table's rarity, common for any id the catalogue lacks.</summary>
	public static string RarityOf(string table) =>
		Array.Find(All, one => one.Name == table) is { Name: not null } found ? found.Rarity : "common";

	/// <summary>A table's caption: everybody's own, a place's, or the id itself when the catalogue has none.</summary>
	public static string Called(string table) =>
		table == Default ? "the house's tile" :
		All.Concat(Places).FirstOrDefault(one => one.Name == table) is { Name: not null } found ? found.Called : table;

	/// <summary>Whether this install carries a table's ground; everybody's needs none of its own.</summary>
	public static bool Has(string table)
	{
		if (table == Default) return true;
		if (!Quamevel.Accounts.Contract.Tables.Fine(table)) return false;
		string path = $"{Root}/{table}-ground.jpg";
		return ResourceLoader.Exists(path) || Godot.FileAccess.FileExists(path);
	}

	/// <summary>A table's ground picture, the shared ground for everybody's.</summary>
	public static Texture2D Ground(string table) => table == Default ? Tiles.Ground() : Tiles.TableGround(table);

	/// <summary>The veil laid over a table's ground: the night's, by night.</summary>
	public static Color? Veil(string table) => Night.On ? Night.TableVeil : null;

	/// <summary>A table's ring pieces: its end, the run repeated between the ends, and its medal.</summary>
	public static (Texture2D End, Texture2D Run, Texture2D Medal) Pieces(string table)
	{
		string slug = table == Default ? null : table;
		return (Tiles.RingPiece(slug, "end"), Tiles.RingPiece(slug, "run"), Tiles.RingPiece(slug, "medal"));
	}

	/// <summary>Whether a table's ring carries teeth.</summary>
	public static bool Toothed(string table) => Tiles.RingPiece(table == Default ? null : table, "tooth") is not null;

	/// <summary>The window inside a table's ring drawn in <paramref name="ring"/>, as a closed outline; null when its pieces cannot be measured.</summary>
	public static Vector2[] Window(string table, Rect2 ring)
	{
		var (end, run, _) = Pieces(table);
		return end is null || run is null ? null : Racetrack.Inside(end, run, ring);
	}

	/// <summary>Bringing a table's ground and ring in before it is shown.</summary>
	public static Fetch Fetch(string table) =>
		new(Tiles.TableFiles(table == Default ? null : table), () => Ground(table));

	/// <summary>
	/// Draws a table's ring within <paramref name="rect"/>: its own pieces, else the shared flat
	/// ring; <paramref name="onCard"/> bends it as the seated table does. Readable, it carries the
	/// copy numbered <paramref name="existing"/> in its plate's cartouche.
	/// </summary>
	public static void DrawRing(CanvasItem on, string table, Rect2 rect, Func<Vector2, Vector2> onCard = null, Transform2D? transform = null, bool readable = false, int existing = 0)
	{
		var (end, run, medal) = Pieces(table);
		if (end is null || run is null || medal is null || !Racetrack.Draw(on, end, run, medal, rect, transform, onCard))
		{
			// A table without its own pieces keeps the shared flat ring.
			if (Tiles.Piece("ring") is { } ring) Racetrack.Draw(on, ring, rect, transform, onCard);
		}
		if (!readable || existing <= 0 || LinePlates.Of(table) is not { Numbered: true } plate) return;
		var cartouche = new Rect2(rect.Position + plate.Cartouche.Position * rect.Size, plate.Cartouche.Size * rect.Size);
		Vector2 centre = onCard?.Invoke(cartouche.GetCenter()) ?? cartouche.GetCenter();
		var font = ThemeDB.FallbackFont;
		int size = Mathf.Max(1, Mathf.RoundToInt(cartouche.Size.Y * 0.7f));
		string said = Words.N(existing);
		// The number stands upright whatever the ring's bend, so it can be read.
		on.DrawString(font, centre + new Vector2(-cartouche.Size.X / 2f, font.GetAscent(size) / 2f - font.GetDescent(size) / 2f),
			said, HorizontalAlignment.Center, cartouche.Size.X, size, Tiles.Ink);
	}

	/// <summary>A table in small: its ground covering <paramref name="rect"/>, its ring laid within it.</summary>
	public static void DrawSmall(CanvasItem on, string table, Rect2 rect, bool readable = false, Func<Vector2, Vector2> onCard = null, Transform2D? transform = null, int existing = 0)
	{
		if (transform is { } turned) on.DrawSetTransformMatrix(turned);
		if (Ground(table) is { } ground)
		{
			// Cover fit: the ground's middle, cropped to the rect's proportions.
			Vector2 picture = ground.GetSize();
			float scale = Mathf.Min(picture.X / rect.Size.X, picture.Y / rect.Size.Y);
			Vector2 crop = rect.Size * scale;
			on.DrawTextureRectRegion(ground, rect, new Rect2((picture - crop) / 2f, crop));
		}
		else on.DrawRect(rect, Tiles.Cream);
		if (Veil(table) is { } veil) on.DrawRect(rect, veil);
		// The ring sits inside the ground as it does on the table, a margin all round.
		var ringRect = rect.Grow(-Mathf.Min(rect.Size.X, rect.Size.Y) * 0.08f);
		DrawRing(on, table, ringRect, onCard, transform, readable, existing);
		if (transform is not null) on.DrawSetTransformMatrix(Transform2D.Identity);
	}
}
