namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Lines = Quamevel.Hokm.Net.Lines;
using Suit = Quamevel.Cards.Suit;

public static class Thrones
{
	public readonly record struct Set(string Folder, string Name, string Rarity);

	public static readonly Set[] All =
	[
		new("curtain", "the curtain", "common"),
		new("iwan", "the iwan", "common"),
		new("quiet", "the quiet arch", "common"),
		new("muqarnas", "the muqarnas", "common"),
		new("persepolis", "the lion throne", "rare"),
		new("sun", "the sun", "rare"),
		new("wings", "the wings", "rare"),
		new("banner", "the banner", "epic"),
		new("mace", "the mace", "epic"),
		new("taqdis", "the sky throne", "legendary"),
		new("salsabil", "the water stair", "limited"),
		new("atash", "the fire altar", "limited"),
		new("zanjir", "the chain of justice", "limited"),
		new("sarv", "the cypress", "limited"),
		new("anar", "the pomegranate", "limited"),
		new("ostorlab", "the astrolabe", "limited"),
		new("ayneh", "the mirror hall", "limited"),
		new("firuzeh", "the turquoise", "limited"),
		new("morvarid", "the pearls", "limited"),
		new("jam", "Jamshid's cup", "limited"),
		new("kadoo", "the pumpkin lanterns", "common"),
		new("mehtab", "the moonlit birches", "rare"),
		new("marsar", "the serpent throne", "epic"),
		new("divsepid", "the White Div's seat", "limited"),
	];

	// A set's display name, or the folder itself when the set is unknown.
	public static string Called(string set) => All.FirstOrDefault(known => known.Folder == set).Name ?? set;

	// Whether a set comes from a limited run.
	public static bool IsLimited(string set) => Array.Exists(All, known => known.Folder == set && known.Rarity == Limited);

	// The sets whose pictures are all on disk.
	public static IReadOnlyList<Set> Here => All.Where(set => Has(set.Folder)).ToArray();

	// The default set is everyone's, the launch flag owns them all, else the session says.
	public static bool Owns(string set) => set == Default || OwnsAll || Session.OwnsThrone(set);

	// The chosen set, or the default when it is not owned or not on disk.
	public static string Mine
	{
		get
		{
			string chosen = Session.Throne;
			// An empty choice means the default, which is how Choose saves it.
			return chosen.Length > 0 && Owns(chosen) && Has(chosen) ? chosen : Default;
		}
	}

	// Chooses an owned set that is on disk; the default is saved as no choice.
	public static void Choose(string set)
	{
		if (!Owns(set) || !Has(set))
			return;
		// Choosing the default saves an empty choice, so Mine falls back to whatever the default
		// is.
		Session.Throne = set == Default ? string.Empty : set;
		Session.ThroneUntold = true;
	}

	// The player's number in a limited set, the launch flag's when the session has none but the set is owned.
	public static int NoOf(string set)
	{
		if (!IsLimited(set))
			return 0;
		int no = Session.ThroneNo(set);
		if (no != 0)
			return no;
		// The flag's number is given only when the session has no number of its own but the set is
		// owned.
		return Owns(set) ? FlagNo : 0;
	}

	public static int MyNo => NoOf(Mine);

	// Pictures already loaded, by relative path.
	private static readonly Dictionary<string, Texture2D?> Pictures = [];

	// A launch flag that owns every set.
	private static readonly bool OwnsAll = Array.IndexOf(Launch.Said, "--own-thrones") >= 0;

	// The handed-out numbers of each limited set, by set.
	private static readonly Dictionary<string, int[]> Numbers = [];

	// Records which numbers of a limited set have been handed out.
	public static void Hold(string good, IReadOnlyList<int> numbers)
	{
		// Only goods named "throne." followed by a set are kept; duplicates are dropped and the
		// numbers sorted.
		if (good.StartsWith("throne.", StringComparison.Ordinal) && good.Length > "throne.".Length)
			Numbers[good["throne.".Length..]] = numbers.Distinct().Order().ToArray();
	}

	// The handed-out numbers of a set in ascending order, from the launch line when it names this court, empty when fewer than two are known.
	public static IReadOnlyList<int> NumbersOf(string set)
	{
		var said = Launch.Said;
		int flat = Array.IndexOf(said, "--thronenos"), court = Array.IndexOf(said, "--court");
		// The flat list only applies when the launch line also names this set as the court.
		// Unreadable entries read as 0 by Lines.BackNo and are dropped.
		if (flat >= 0 && flat + 1 < said.Length && court >= 0 && court + 1 < said.Length && said[court + 1] == set)
			return said[flat + 1].Split(',').Select(Lines.BackNo).Where(no => no != 0).Distinct().Order().ToArray();
		// A single known number is treated as none, so nothing is shown for a run of one.
		if (!Numbers.TryGetValue(set, out var all) || all.Length <= 1)
			return [];
		return all;
	}

	// The player's number of an owned limited set in words, absent for any other set.
	public static string? Numbered(string set) =>
		IsLimited(set) && Owns(set) ? Backs.Numbered(NumbersOf(set), NoOf(set)) : null;

	// The number of the limited set worn at the table: the flag's when the launch line names this court, the ruler's when it is the ruler's own set.
	public static int WornNo(string hakems, int hakemsNo)
	{
		string worn = Worn(hakems);
		if (!IsLimited(worn))
			return 0;
		var said = Launch.Said;
		int at = Array.IndexOf(said, "--court");
		// The flag's number wins only when the launch line's court is the set worn.
		if (at >= 0 && at + 1 < said.Length && said[at + 1] == worn)
			return FlagNo;
		return worn == hakems ? hakemsNo : 0;
	}

	// Unlocks the set that a held good names.
	public static void Held(string good, bool fresh = false)
	{
		if (good.StartsWith("throne.", StringComparison.Ordinal) && good.Length > "throne.".Length)
			Session.UnlockThrone(good["throne.".Length..], fresh);
	}

	// The set on the table: the launch line's court, else the ruler's, else the default.
	public static string Worn(string hakems)
	{
		var said = Launch.Said;
		int at = Array.IndexOf(said, "--court");
		// The launch line's court is only used when its pictures are all on disk.
		if (at >= 0 && at + 1 < said.Length && Has(said[at + 1]))
			return said[at + 1];
		return hakems.Length > 0 && Has(hakems) ? hakems : Default;
	}

	// A set's throne in one shape.
	public static Piece Throne(string set, bool round) => Of(set + "/throne-" + Shape(round));

	// The same throne with its blue cloth recoloured for a house, kept once made.
	public static Piece Throne(string set, bool round, string? house)
	{
		if (house == null)
			return Throne(set, round);
		// Houses share a key by colour only, so two red houses use one recoloured picture.
		string key = $"{set}/throne-{Shape(round)}/{(IsRed(house) ? "red" : "black")}";
		if (Pieces.TryGetValue(key, out var made))
			return made;
		var plain = Throne(set, round);
		var cloth = plain == null ? null : Housed(plain.Picture, IsRed(house) ? RedField : BlackField);
		// A recolouring that fails keeps the plain throne under the house key, so it is not tried
		// again until the pieces are let go. A missing plain throne stores null here despite the
		// type.
		return Pieces[key] = cloth == null ? plain! : new(cloth, plain!.Window);
	}

	private static readonly Color RedField = new(0.7f, 0.09f, 0.01f, 1f);
	private static readonly Color BlackField = new(0.09f, 0.08f, 0.06f, 1f);

	// Repaints the blue of a picture in the house's field colour, keeping its shading.
	private static Texture2D? Housed(Texture2D picture, Color field)
	{
		var image = picture.GetImage();
		if (image == null || image.IsEmpty())
			return null;
		if (image.IsCompressed() && image.Decompress() != Error.Ok)
			return null;
		// Mipmaps are cleared so the data holds only the base level and the loop walks exactly
		// width times height pixels.
		image.ClearMipmaps();
		image.Convert(Image.Format.Rgba8);
		var data = image.GetData();
		byte Byte(float share) => (byte)Mathf.RoundToInt(Mathf.Clamp(share, 0f, 1f) * 255f);
		// Rgba8 puts four bytes per pixel, so i steps by four and stops before a partial pixel.
		for (int i = 0; i + 3 < data.Length; i += 4)
		{
			float r = data[i] / 255f, g = data[i + 1] / 255f, b = data[i + 2] / 255f;
			// Near-black pixels are skipped before the ramps, which divide by blue.
			if (b <= 0.02f)
				continue;
			// The blue mask is the product of four ramps, each 0 to 1: blue well above red, green
			// a little above red, blue above green, and green well under blue. Any ramp at zero
			// leaves the pixel untouched, so gold, cream and grey never shift.
			float ruby = Mathf.Clamp(((b - r) / b - 0.25f) / 0.25f, 0f, 1f) *
				Mathf.Clamp((g - r + 0.02f) / 0.06f, 0f, 1f) * Mathf.Clamp((b - g) / 0.08f, 0f, 1f) *
				Mathf.Clamp((b * 0.72f - g) / (b * 0.12f), 0f, 1f);
			if (ruby <= 0f)
				continue;
			// Shading follows the source blue, with a blue of 0.5 giving the field colour itself;
			// a blue of 0.25 gives half the field's brightness and 0.75 gives one and a half times
			// it, clamped to 255 when written back.
			float darkness = b / 0.5f;
			data[i] = Byte(Mathf.Lerp(r, field.R * darkness, ruby));
			data[i + 1] = Byte(Mathf.Lerp(g, field.G * darkness, ruby));
			data[i + 2] = Byte(Mathf.Lerp(b, field.B * darkness, ruby));
		}
		var cloth = Image.CreateFromData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgba8, data);
		cloth.GenerateMipmaps(false);
		return ImageTexture.CreateFromImage(cloth);
	}

	// A set's frame in a house's colour and one shape.
	public static Piece? Frame(string set, string house, bool round) =>
		Of($"{set}/{(IsRed(house) ? "red" : "black")}-{Shape(round)}");

	public sealed record Plaque(Texture2D Picture, Rect2 Field);

	private static readonly Dictionary<string, Plaque?> Plaques = [];

	// The plate under a throne, the player's own or a name plate, with its cream field measured, absent when the set carries none.
	public static Plaque? PlaqueOf(string set, bool round)
	{
		string key = set + "/" + (round ? "my-plaque" : "name-plaque");
		if (Plaques.TryGetValue(key, out var made))
			return made;
		var picture = Picture(key);
		return Plaques[key] = picture == null ? null : new(picture, Cream(picture));
	}

	// A plate's cream field: the longest cream run down the middle column, then the run of like colour across its middle row, the whole picture when there is no run to speak of.
	private static Rect2 Cream(Texture2D picture)
	{
		bool IsCream(Color sample) => sample.A > 0.9f && sample.R > 0.85f && sample.G > Haul && sample.B > 0.45f && sample.R - sample.B > 0.1f;
		bool Near(Color sample, Color seed) => sample.A > 0.9f &&
			Mathf.Abs(sample.R - seed.R) + Mathf.Abs(sample.G - seed.G) + Mathf.Abs(sample.B - seed.B) < 0.2f;
		var whole = new Rect2(0, 0, picture.GetWidth(), picture.GetHeight());
		var image = picture.GetImage();
		if (image == null || image.IsEmpty())
			return whole;
		if (image.IsCompressed() && image.Decompress() != Error.Ok)
			return whole;
		int width = image.GetWidth(), height = image.GetHeight(), centre = width / 2;
		int best = 0, beginning = 0, run = 0, start = 0;
		for (int y = 0; y < height; y++)
		{
			if (!IsCream(image.GetPixel(centre, y)))
			{
				run = 0;
				continue;
			}
			if (run == 0)
				start = y;
			if (++run > best)
			{
				best = run;
				beginning = start;
			}
		}
		// A cream run shorter than a sixth of the height counts as none; a 120-pixel plate needs
		// at least 20 cream rows.
		if (best < height / 6)
			return whole;
		int middle = beginning + best / 2;
		var seed = image.GetPixel(centre, middle);
		int left = centre, right = centre;
		while (left > 0 && Near(image.GetPixel(left - 1, middle), seed))
			left--;
		while (right < width - 1 && Near(image.GetPixel(right + 1, middle), seed))
			right++;
		// The image can be smaller than the texture it came from, so pixel positions are scaled
		// back to texture units; a 256-wide texture read as 128 pixels gives a factor of 2.
		var transform = new Vector2((float)picture.GetWidth() / width, (float)picture.GetHeight() / height);
		return new(left * transform.X, beginning * transform.Y, (right - left + 1) * transform.X, best * transform.Y);
	}

	// The hanging crown, a limited set's own picture when it carries one.
	public static Texture2D? Crown(string set) =>
		(IsLimited(set) ? Picture(set + "/crown-hung") : null) ?? Picture("crown-hung");

	// The chain, a limited set's own picture when it carries one, and where the chains end on a limited set's own hanging crown, as a share of its height.
	public static Texture2D? Chain(string set) =>
		(IsLimited(set) ? Picture(set + "/chain") : null) ?? Picture("chain");
	public static float ChainsEndOf(string set)
	{
		if (!IsLimited(set) || Picture(set + "/crown-hung") is not { } said || Picture(set + "/crown") is not { } caught)
			return ChainsEnd;
		// The plain crown's height scaled to the hung crown's width; what is left of the hung
		// picture above it is where the chains end. For a hung crown 200 wide and 300 tall and a
		// plain crown 100 wide and 60 tall, 120 is taken away and the share is 0.6, kept between
		// 0.1 and 0.7.
		float transform = caught.GetHeight() * (float)said.GetWidth() / caught.GetWidth();
		return Mathf.Clamp((said.GetHeight() - transform) / said.GetHeight(), 0.1f, 0.7f);
	}

	private static readonly Dictionary<string, Lay?> Lays = [];

	// The blue room above a limited set's window and the cream plate below it, measured from the throne's own picture.
	public static Lay? LaidOut(string set, bool round)
	{
		if (!IsLimited(set))
			return null;
		string key = set + "/" + Shape(round);
		if (Lays.TryGetValue(key, out var made))
			return made;
		var throne = Throne(set, round);
		return Lays[key] = throne == null ? null : Survey(throne);
	}

	private static Lay? Survey(Piece throne)
	{
		bool Cobalt(Color colour) => colour.A >= 0.95f && colour.G > colour.R && colour.B > 0.3f &&
			colour.B > colour.R * 1.6f && colour.B > colour.G * 1.3f;
		bool Cream(Color colour) => colour.A >= 0.5f && colour.R > 0.85f && colour.G > 0.8f &&
			colour.B > 0.55f && colour.B < colour.R;
		var image = throne.Picture.GetImage();
		if (image == null || image.IsEmpty())
			return null;
		if (image.IsCompressed() && image.Decompress() != Error.Ok)
			return null;
		int width = image.GetWidth(), height = image.GetHeight(), centre = width / 2;
		var transform = new Vector2((float)throne.Picture.GetWidth() / width, (float)throne.Picture.GetHeight() / height);
		int windowTop = Mathf.RoundToInt(throne.Window.Position.Y / transform.Y);
		int windowBottom = Mathf.RoundToInt(throne.Window.End.Y / transform.Y);
		// The search for the blue room starts on the row just above the window and walks upward to
		// the first blue pixel down the centre column, then on to the top of that blue run.
		int bottom = Mathf.Clamp(windowTop - 1, 0, height - 1);
		while (bottom > 0 && !Cobalt(image.GetPixel(centre, bottom)))
			bottom--;
		int top = bottom;
		while (bottom > 0 && Cobalt(image.GetPixel(centre, bottom - 1)))
			bottom--;
		// A blue run of fewer than five rows is taken as no room, and the whole layout is absent.
		if (top - bottom < 4)
			return null;
		float RoomTop = bottom * transform.Y, RoomBottom = (top + 1) * transform.Y;
		Rect2? plate = null;
		// The plate is looked for below the window; cream runs of eight rows or fewer are passed
		// over and the search goes on beneath them.
		int rule = Mathf.Clamp(windowBottom + 1, 0, height - 1), plateTop = rule;
		int plateBottom = plateTop;
		while (plateTop < height)
		{
			while (plateTop < height && !Cream(image.GetPixel(centre, plateTop)))
				plateTop++;
			plateBottom = plateTop;
			while (plateBottom < height - 1 && Cream(image.GetPixel(centre, plateBottom + 1)))
				plateBottom++;
			if (plateBottom - plateTop >= 8)
				break;
			plateTop = plateBottom + 1;
		}
		// When the scan runs off the bottom without a long enough run the plate stays absent while
		// the room is still returned.
		if (plateTop < height && plateBottom - plateTop >= 8)
		{
			// The plate's width is the cream run around the centre on its middle row.
			int middle = (plateTop + plateBottom) / 2, left = centre, right = centre;
			while (left > 0 && Cream(image.GetPixel(left - 1, middle)))
				left--;
			while (right < width - 1 && Cream(image.GetPixel(right + 1, middle)))
				right++;
			plate = new(left * transform.X, plateTop * transform.Y, (right - left + 1) * transform.X, (plateBottom - plateTop + 1) * transform.Y);
		}
		return new(RoomTop, RoomBottom, plate);
	}

	// One picture's own programme of motion, keyed by set, absent for a set that moves nothing of its own.
	public static IReadOnlyList<Mover> Movers(string set)
	{
		if (!Moves.TryGetValue(set, out var all))
			return [];
		// When the first mover's picture is missing the set stays still.
		var first = all[0];
		// Framed movers are looked for by their first frame, whose name ends in 1.
		return Picture(set + "/" + first.Picture + (first.Frames > 1 ? "1" : string.Empty)) == null ? [] : all;
	}

	public enum Motion
	{
		Hang,
		Sway,
		Flame,
		Spin,
		Twinkle,
		Travel,
		Stream,
	}

	// One moving picture of a set, placed and timed as shares of the throne.
	public readonly record struct Mover(Motion How, string Picture, float X, float Y, float Wide, float Much, float Period,
		float Phase = 0f, bool Foot = false, float To = 0f, bool ToFoot = false, int Frames = 1);

	private static readonly Dictionary<string, Mover[]> Moves = new()
	{
		["salsabil"] =
		[
			new(Motion.Stream, "stream", 0.125f, 0.16f, 0.115f, 0.3f, 0f, 0f, false, 0.165f, true),
			new(Motion.Stream, "stream", 0.875f, 0.16f, 0.115f, 0.3f, 0f, 0.37f, false, 0.165f, true),
			new(Motion.Hang, "spill", 0.125f, 0.135f, 0.125f, 0f, 1f),
			new(Motion.Hang, "spill", 0.875f, 0.135f, 0.125f, 0f, 1f),
			new(Motion.Flame, "foam-", 0.125f, 0.135f, 0.17f, 0.06f, 0.45f, 0f, true, Frames: 2),
			new(Motion.Flame, "foam-", 0.875f, 0.135f, 0.17f, 0.06f, 0.45f, 0.5f, true, Frames: 2),
		],
		["atash"] =
		[
			new(Motion.Flame, "flame-", 0.12f, 0.055f, 0.095f, 0.09f, 0.14f, Frames: 3),
			new(Motion.Flame, "flame-", 0.88f, 0.055f, 0.095f, 0.09f, 0.14f, 1.4f, Frames: 3),
		],
		["zanjir"] =
		[
			new(Motion.Hang, "bell-large", 0.17f, 0.215f, 0.15f, 0.2f, 2.6f),
			new(Motion.Hang, "bell-small", 0.83f, 0.215f, 0.125f, 0.26f, 2.1f, 1.9f),
		],
		["sarv"] =
		[
			new(Motion.Sway, "cypress-1", 0.105f, 0.17f, 0.18f, 0.035f, 4.2f, 0f, true),
			new(Motion.Sway, "cypress-2", 0.895f, 0.17f, 0.18f, 0.035f, 4.9f, 2.1f, true),
		],
		["anar"] =
		[
			new(Motion.Twinkle, "glint", 0.22f, 0.215f, 0.13f, 0f, 3f),
			new(Motion.Twinkle, "glint", 0.5f, 0.175f, 0.15f, 0f, 3f, 2.1f),
			new(Motion.Twinkle, "glint", 0.79f, 0.215f, 0.13f, 0f, 3f, 4.2f),
			new(Motion.Travel, "seed-small", 0.135f, 0.36f, 0.035f, 0f, 3.4f, 0f, false, 0.3f, true),
			new(Motion.Travel, "seed-large", 0.865f, 0.36f, 0.042f, 0f, 4.3f, 0.55f, false, 0.3f, true),
		],
		["ostorlab"] =
		[
			new(Motion.Spin, "rete", 0.5f, 0.215f, 0.25f, 0.22f, 0f),
			new(Motion.Spin, "rule", 0.5f, 0.215f, 0.27f, -0.55f, 0f),
		],
		["ayneh"] =
		[
			new(Motion.Twinkle, "sparkle-large", 0.105f, 0.27f, 0.12f, 0f, 2.6f),
			new(Motion.Twinkle, "sparkle-small", 0.895f, 0.42f, 0.09f, 0f, 2.2f, 1.3f),
			new(Motion.Twinkle, "sparkle-small", 0.105f, 0.62f, 0.09f, 0f, 3.1f, 2.9f),
			new(Motion.Twinkle, "sparkle-large", 0.895f, 0.8f, 0.12f, 0f, 2.8f, 4f),
			new(Motion.Twinkle, "sparkle-small", 0.35f, 0.085f, 0.08f, 0f, 2.4f, 5.1f),
			new(Motion.Twinkle, "sparkle-small", 0.66f, 0.085f, 0.08f, 0f, 3.3f, 0.7f),
			new(Motion.Travel, "streak", 0.105f, 0.16f, 0.045f, 0f, 3.2f, 0f, false, 0.32f, true),
			new(Motion.Travel, "streak", 0.895f, 0.16f, 0.045f, 0f, 3.2f, 0.5f, false, 0.32f, true),
		],
		["firuzeh"] =
		[
			new(Motion.Travel, "gleam", 0.085f, 0.22f, 0.03f, 0f, 3.8f, 0f, false, 0.26f, true),
			new(Motion.Travel, "gleam", 0.875f, 0.22f, 0.03f, 0f, 3.8f, 0.5f, false, 0.26f, true),
			new(Motion.Twinkle, "sparkle", 0.53f, 0.12f, 0.12f, 0f, 3.2f),
			new(Motion.Twinkle, "sparkle", 0.25f, 0.15f, 0.07f, 0f, 2.7f, 2.2f),
			new(Motion.Twinkle, "sparkle", 0.77f, 0.15f, 0.07f, 0f, 2.9f, 4.1f),
		],
		["morvarid"] =
		[
			new(Motion.Hang, "string-long", 0.165f, 0.228f, 0.042f, 0.1f, 3.4f),
			new(Motion.Hang, "string-middle", 0.232f, 0.228f, 0.049f, 0.13f, 2.9f, 1.1f),
			new(Motion.Hang, "string-short", 0.298f, 0.228f, 0.049f, 0.16f, 2.4f, 2.3f),
			new(Motion.Hang, "string-short", 0.702f, 0.228f, 0.049f, 0.16f, 2.5f, 3.6f),
			new(Motion.Hang, "string-middle", 0.768f, 0.228f, 0.049f, 0.13f, 3f, 4.4f),
			new(Motion.Hang, "string-long", 0.835f, 0.228f, 0.042f, 0.1f, 3.5f, 5.2f),
		],
		["jam"] =
		[
			new(Motion.Spin, "orb", 0.5f, 0.035f, 0.115f, 0.5f, 0f),
			new(Motion.Twinkle, "sparkle", 0.53f, 0.01f, 0.07f, 0f, 2.8f),
		],
		["divsepid"] =
		[
			new(Motion.Twinkle, "glint-1", 0.33f, 0.2f, 0.09f, 0f, 3.4f),
			new(Motion.Twinkle, "glint-2", 0.67f, 0.2f, 0.07f, 0f, 3.4f, 0.25f),
			new(Motion.Twinkle, "mist-1", 0.3f, 0.14f, 0.34f, 0f, 6f, 0f, true),
			new(Motion.Twinkle, "mist-2", 0.72f, 0.12f, 0.24f, 0f, 7f, 3.1f, true),
		],
	};

	// One star drifting in the sky throne's background.
	public readonly record struct Star(string Picture, float Across, float Up, float Wide, float Period, float Phase);

	private static readonly Star[] Sky =
	[
		new("star-1", 0.8f, 0.62f, 0.34f, 3.1f, 0f),
		new("star-3", 0.3f, 1.12f, 0.2f, 2.3f, 1.7f),
		new("star-3", -0.34f, 1.1f, 0.16f, 2.9f, 3.9f),
		new("star-2", -0.98f, 0.16f, 0.24f, 3.7f, 2.6f),
		new("star-3", 1.02f, 0.1f, 0.17f, 2.6f, 4.8f),
		new("star-3", -0.86f, 0.98f, 0.13f, 3.4f, 0.9f),
	];

	// The sky throne's stars, none for any other set or when their pictures are missing.
	public static IReadOnlyList<Star> Stars(string set) =>
		set == "taqdis" && Picture("taqdis/star-1") != null ? Sky : [];

	// One picture of a set's movers.
	public static Texture2D? Moving(string set, string name) => Picture(set + "/" + name);

	// Lets go of every loaded picture and piece.
	public static void LetGo()
	{
		// Layouts, plates and the on-disk answers are not cleared here.
		Pictures.Clear();
		Pieces.Clear();
	}

	// Drops what was found missing, so it is looked for again.
	public static void Forget()
	{
		// Only missing results are dropped; found ones and their pictures stay loaded.
		foreach (string kept in Whole.Where(kept => !kept.Value).Select(kept => kept.Key).ToArray())
			Whole.Remove(kept);
		foreach (string kept in Pictures.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray())
			Pictures.Remove(kept);
		foreach (string kept in Pieces.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray())
			Pieces.Remove(kept);
		foreach (string kept in Lays.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray())
			Lays.Remove(kept);
	}

	// Whether every picture a set needs is on disk, remembered per set.
	private static readonly Dictionary<string, bool> Whole = [];
	public static bool Has(string set)
	{
		// Answers are kept, missing included, until Forget drops the missing ones.
		if (Whole.TryGetValue(set, out bool whole))
			return whole;
		bool limited = IsLimited(set);
		// A limited set may carry its own crown and chain in place of the shared ones; every other
		// set needs the shared pictures. All six throne and frame pictures must be there in both
		// shapes.
		return Whole[set] =
			(Cut("crown-hung") || limited && Cut(set + "/crown-hung")) &&
			(Cut("chain") || limited && Cut(set + "/chain")) &&
			(
				Cut(set + "/throne-tall") && Cut(set + "/throne-round") &&
				Cut(set + "/red-tall") && Cut(set + "/red-round") && Cut(set + "/black-tall")
			) &&
			Cut(set + "/black-round");
	}

	// Whether one picture is there, as an imported resource or as a plain file.
	private static bool Cut(string name)
	{
		string cut = Root + "/" + name + ".png";
		return ResourceLoader.Exists(cut) || Godot.FileAccess.FileExists(cut);
	}

	// A loading job for one set's throne picture.
	public static Fetch Fetch(string set, bool round = false) =>
		new([$"{Root}/{set}/throne-{Shape(round)}.png"], () => Throne(set, round), null, null);

	// Fereydun and Iraj wear red, the others black, and each house has its own suit.
	public static bool IsRed(string house) => house is "Fereydun" or "Iraj";
	/// <summary>
	/// Every house other than those named falls to spades.
	/// </summary>
	public static Suit SuitOf(string house) => house switch
	{
		"Fereydun" => Suit.Hearts,
		"Iraj" => Suit.Diamonds,
		"Tur" => Suit.Clubs,
		_ => Suit.Spades,
	};

	// Each set's fastening inset, as a share of the picture.
	public static float Fastened(string set) => set switch
	{
		Default => 0.045f,
		"iwan" => 0.075f,
		"quiet" => 0.07f,
		"persepolis" => 0.1f,
		"sun" => 0.04f,
		"wings" => 0.05f,
		"banner" => 0.06f,
		"mace" => 0.14f,
		"taqdis" => 0.08f,
		"divsepid" => 0.09f,
		_ => 0.05f,
	};

	private static readonly System.Collections.Generic.Dictionary<string, Piece> Pieces = [];

	// How much a set's throne must shrink to stand as tall as the curtain's, counting what its movers raise above the picture.
	public static float Fits(string set)
	{
		// The curtain itself, or a missing picture on either side, leaves the size unchanged.
		if (set == Default || Throne(Default, false) is not { } first || Throne(set, false) is not { } second)
			return 1f;
		float frame = first.Picture.GetHeight() / first.Window.Size.X;
		// Movers rising above the picture, and a further 0.08 for every limited set, are added as
		// shares of the width, and heights are compared per unit of window width. A set whose
		// story is already shorter than the curtain's keeps a factor of 1, since nothing is ever
		// enlarged.
		float story = (second.Picture.GetHeight() + (Over(set) + (IsLimited(set) ? .08f : 0f)) * second.Picture.GetWidth()) / second.Window.Size.X;
		return Mathf.Min(1f, frame / story);
	}

	private static float Over(string set)
	{
		float above = 0f;
		foreach (var mover in Movers(set))
		{
			// Pictures standing on the foot of the throne never rise above its top.
			if (mover.Foot)
				continue;
			var picture = Moving(set, mover.Picture + (mover.Frames > 1 ? "1" : string.Empty));
			if (picture == null)
				continue;
			// A mover's height comes from its picture's own proportions and its width share; a
			// picture twice as tall as wide with Wide 0.1 stands 0.2 high.
			float height = mover.Wide * picture.GetHeight() / picture.GetWidth();
			// Swaying and flaming pictures stand on their point and rise above it by their height
			// plus their swing; spinning and twinkling ones are centred on it. Any other motion
			// hangs down from its point and raises nothing.
			float top = mover.How switch
			{
				Motion.Sway or Motion.Flame => mover.Y - height * (1f + mover.Much),
				Motion.Spin or Motion.Twinkle => mover.Y - Mathf.Max(height, mover.Wide) / 2f,
				_ => mover.Y,
			};
			// Only what reaches above the picture's top, a negative top, counts; the largest reach
			// wins.
			above = Mathf.Max(above, -top);
		}
		return above;
	}

	private static string Shape(bool round) => round ? "round" : "tall";

	private static Piece? Of(string name)
	{
		if (Pieces.TryGetValue(name, out var made))
			return made;
		var picture = Picture(name);
		var piece = picture == null ? null : new Piece(picture, Measure(picture));
		Pieces[name] = piece;
		return piece;
	}

	// The transparent window in a throne's picture: the longest clear run down the middle column, then the clear run across its middle row, the whole picture when there is no run to speak of.
	private static Rect2 Measure(Texture2D picture)
	{
		var whole = new Rect2(0, 0, picture.GetWidth(), picture.GetHeight());
		var image = picture.GetImage();
		if (image == null)
			return whole;
		if (image.IsCompressed() && image.Decompress() != Error.Ok)
			return whole;
		int width = image.GetWidth(), height = image.GetHeight();
		int mid = width / 2;
		int best = 0, beginning = 0, run = 0, start = 0;
		for (int y = 0; y < height; y++)
		{
			// Pixels at least half opaque end the run; only clearer ones count as window.
			if (image.GetPixel(mid, y).A >= 0.5f)
			{
				run = 0;
				continue;
			}
			if (run == 0)
				start = y;
			if (++run > best)
			{
				best = run;
				beginning = start;
			}
		}
		// A clear run shorter than a fifth of the height counts as no window, and the whole
		// picture is returned.
		if (best < height / 5)
			return whole;
		int middle = beginning + best / 2;
		int left = mid, right = mid;
		while (left > 0 && image.GetPixel(left - 1, middle).A < 0.5f)
			left--;
		while (right < width - 1 && image.GetPixel(right + 1, middle).A < 0.5f)
			right++;
		var transform = new Vector2((float)picture.GetWidth() / width, (float)picture.GetHeight() / height);
		return new(left * transform.X, beginning * transform.Y,
			(right - left + 1) * transform.X, best * transform.Y);
	}

	// One picture by relative path, an imported resource or else a plain file, remembered even when missing.
	private static Texture2D? Picture(string name)
	{
		if (Pictures.TryGetValue(name, out var known))
			return known;
		string path = Root + "/" + name + ".png";
		Texture2D? picture = null;
		// An imported resource is preferred; a plain file is read from its real path on disk and
		// given mipmaps.
		if (ResourceLoader.Exists(path))
			picture = GD.Load<Texture2D>(path);
		else if (Godot.FileAccess.FileExists(path))
		{
			var image = Image.LoadFromFile(ProjectSettings.GlobalizePath(path));
			if (image != null && !image.IsEmpty())
			{
				image.GenerateMipmaps(false);
				picture = ImageTexture.CreateFromImage(image);
			}
		}
		// Missing pictures are stored as null so they are not looked for again until Forget.
		Pictures[name] = picture;
		return picture;
	}

	// A throne's picture together with its transparent window.
	public sealed record Piece(Godot.Texture2D Picture, Godot.Rect2 Window);

	// Where the blue room above the window and the cream plate below it sit in a throne's picture.
	public sealed record Lay(float RoomTop, float RoomBottom, Rect2? Plate);

	// The number a launch flag gives a limited set, from one to a hundred, else none.
	public static int FlagNo
	{
		get
		{
			var said = Launch.Said;
			int at = Array.IndexOf(said, "--throneno");
			// Anything that does not parse, or lies outside 1 to 100, gives 0.
			return at >= 0 && at + 1 < said.Length && int.TryParse(said[at + 1], out int no) && no >= 1 && no <= 100 ? no : 0;
		}
	}
	private const float CobaltLight = 0.5f;

	public const string Default = "curtain";

	// The rarity of sets from a limited run.
	public const string Limited = "limited";
	public const float CrownWide = 0.56f;

	private const string Root = "res://assets/skins/fereydun/thrones";

	// Where the chains end on the shared hanging crown, as a share of its height.
	public const float ChainsEnd = 0.44f;

	public const float ChainsKept = 0.4f;

	public const float Haul = .75f;
}
