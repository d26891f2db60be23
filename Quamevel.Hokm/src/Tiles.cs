using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using CardRank = Quamevel.Cards.Rank;

namespace Quamevel.Hokm;

/// <summary>
/// Every bit of Fereydūn's staged stage: the artwork, the colours the page is written in, and the
/// shape of the number cards, so that the geometry sits where the artist drew it.
/// </summary>
/// <remarks>
/// A picture is only drawn if it is there: a piece that is missing loads as null, and the caller
/// falls back rather than standing up a page hung with empty brackets.  One place asks, instead of
/// every page picking at the artwork itself.
/// </remarks>
public static class Tiles
{
	private const string Root = "res://assets/skins/fereydun";

	/// <summary>The table's round rim against the quad's half-width: what the artist put inside the picture.</summary>
	public const float RoundWindowRadius = 0.455f;

	/// <summary>The widest a crop is kept, against its height.</summary>
	private const float KeepAcross = 0.62f;

	/// <summary>The lanes, left to right, and the rows they were drawn on, as shares of the card.</summary>
	private const float Left = 0.31f, Mid = 0.5f, Right = 0.69f, Top = 0.24f, Bottom = 0.8f;

	/// <summary>Drops the pieces found missing, so they are looked for again.</summary>
	public static void Forget()
	{
		// The keys are copied into an array before removal, since removing from a Dictionary while
		// enumerating it throws.
		foreach (var kept in Loaded.Where(kept => kept.Value == null).Select(kept => kept.Key).ToArray())
			Loaded.Remove(kept);
	}

	private static readonly Dictionary<string, Texture2D> Loaded = new();

	/// <summary>The Fereydun look is chosen and its pieces are there.</summary>
	public static bool On => CardArt.Look == "fereydun" && Piece("portrait-frame") != null;

	public static readonly Color DayCobalt = new("1f3f8f");
	public static readonly Color DayInk = new("2a1d10");
	public static readonly Color DayInkSoft = new("6b5332");

	/// <summary>The cobalt a name or a banner reads in: the film's own cobalt by day, a pale blue by night.</summary>
	public static Color Cobalt => Night.Pick(DayCobalt, new Color("9fb5ec"));
	/// <summary>The plaque's paper: the film's own, till the night.</summary>
	public static Color Plaque => Night.Pick(Cream, Quamevel.Hokm.Kit.CardPaper);
	/// <summary>The film's own dark ink by day, cream by night.</summary>
	public static Color Ink => Night.Pick(DayInk, new Color("f0e5c9"));
	public static Color InkSoft => Night.Pick(DayInkSoft, new Color("c2b28f"));
	/// <summary>What a red suit reads in: the film's red by day, a lighter red by night.</summary>
	public static Color RedInk => Night.Pick(RankRed, new Color("ff9a8a"));

	public static readonly Color Cream = new("f6e6c0");
	public static readonly Color Gold = new("e2b64a");
	public static readonly Color RankRed = new("bf2a26");
	public static readonly Color RankBlack = new("1c1712");
	/// <summary>The pale metal of a list's panel.</summary>
	public static readonly Color Titanium = new("e3e5e8");

	/// <summary>The gilt frame line of a numbered card, in pixels; what lies over the card keeps inside it.</summary>
	public const float Frame = 2f;

	/// <summary>The mark of what is yours already: a gold tick in a navy ring, centred on <paramref name="centre"/>.</summary>
	public static void DrawMine(CanvasItem on, Vector2 centre)
	{
		var r = centre.Y * 0.7f;
		on.DrawCircle(centre, r, Quamevel.Hokm.Kit.EnamelNavy, true, -1f, true);
		on.DrawArc(centre, r, 0f, Mathf.Tau, 32, Gold, Mathf.Max(1f, r * 0.12f), true);
		on.DrawPolyline([centre + new Vector2(-r * 0.45f, 0f), centre + new Vector2(-r * 0.1f, r * 0.35f), centre + new Vector2(r * 0.5f, -r * 0.4f)],
			Gold, Mathf.Max(1.5f, r * 0.18f), true);
	}

	/// <summary>A piece off the table sheets, png or jpg, or none if there is no such piece.</summary>
	public static Texture2D Piece(string name) =>
		Load($"res://assets/skins/fereydun/table/{name}.png")
		?? Load($"res://assets/skins/fereydun/table/{name}.jpg");

	/// <summary>A bazaar badge.</summary>
	public static Texture2D Bazaar(string name) =>
		Load($"res://assets/skins/fereydun/bazaar/{name}.png");

	/// <summary>A mouse pointer.</summary>
	public static Texture2D Cursor(string name) =>
		Load($"res://assets/skins/fereydun/cursor/{name}.png");

	/// <summary>A ladder medal or ribbon.</summary>
	public static Texture2D Ladder(string name) =>
		Load($"res://assets/skins/fereydun/ladder/{name}.png");

	/// <summary>An online-page arch or log.</summary>
	public static Texture2D Online(string name) =>
		Load($"res://assets/skins/fereydun/online/{name}.png");

	/// <summary>A tournament trophy.</summary>
	public static Texture2D Cups(string name) =>
		Load($"res://assets/skins/fereydun/cups/{name}.png");

	/// <summary>A Patoq desk mark or trophy.</summary>
	public static Texture2D Patoq(string name) =>
		Load($"res://assets/skins/fereydun/patoq/{name}.png");

	/// <summary>An online-page way sign.</summary>
	public static Texture2D Way(string sign) =>
		Load($"res://assets/skins/fereydun/door/way-{sign}.png");

	/// <summary>A portrait, by name.</summary>
	public static Texture2D Me(string name) =>
		Load($"res://assets/skins/fereydun/me/{name}.png");

	/// <summary>A cut off the pairs film.</summary>
	public static Texture2D Pairs(string name) =>
		Load($"res://assets/skins/fereydun/pairs/{name}.png");

	/// <summary>The credit coin, where the arrangement carries one: a disc, judged by the height it is drawn at rather than by width.  False, and nothing done, where it does not.</summary>
	public static bool DrawCoin(CanvasItem on, Vector2 centre, float diameter, float squash = 1f)
	{
		var coin = Load("res://assets/skins/fereydun/coin/coin.png");
		if (coin == null) { return false; }
		// The height is scaled against 238, so a 238-pixel-high coin image fills the given
		// diameter exactly; for example, a 476-high image at diameter 40 draws 80 tall.
		var height = diameter * coin.GetHeight() / 238f;
		// Width follows the image's own aspect, then squash narrows only the width; squash 0.5 on
		// a square coin of height 40 gives 20 by 40.
		var extent = new Vector2(height * coin.GetWidth() / coin.GetHeight() * squash, height);
		on.DrawTextureRect(coin, new Rect2(centre - extent / 2, extent), false);
		return true;
	}

	/// <summary>The farr emblem.</summary>
	public static Texture2D Farr() => Load("res://assets/skins/fereydun/farr/farr.png");

	/// <summary>Draws the farr centred at the given height, keeping its own proportions.</summary>
	public static void DrawFarr(CanvasItem on, Vector2 centre, float tall)
	{
		var farr = Farr();
		if (farr == null) { return; }
		var extent = new Vector2(tall * farr.GetWidth() / farr.GetHeight(), tall);
		on.DrawTextureRect(farr, new Rect2(centre - extent / 2, extent), false);
	}

	/// <summary>The table's ground.</summary>
	public static Texture2D Ground() =>
		Load("res://assets/skins/fereydun/table/ground.jpg");

	/// <summary>The season's door picture, or null where the season names none or a path that climbs out.</summary>
	public static Texture2D SeasonDoor()
	{
		var door = SeasonNow.Door;
		// An empty door means no picture, and any ".." is refused so the name cannot step out of
		// the skin folder.
		if (door.Length == 0 || door.Contains("..", StringComparison.Ordinal)) { return null; }
		return Load($"res://assets/skins/fereydun/{door}.jpg")
			?? Load($"res://assets/skins/fereydun/{door}.png");
	}

	/// <summary>A table's ground, by its slug.</summary>
	public static Texture2D TableGround(string slug) =>
		Load($"res://assets/skins/fereydun/tables/{slug}-ground.jpg");

	/// <summary>The matching rim.</summary>
	public static Texture2D TableRing(string slug) =>
		Load($"res://assets/skins/fereydun/tables/{slug}-ring.png");

	/// <summary>The table's field.</summary>
	public static Texture2D TableField(string slug) =>
		Load($"res://assets/skins/fereydun/tables/{slug}-field.jpg");

	/// <summary>Whether the table has its own ground.</summary>
	public static bool TableCut(string slug) => ResourceLoader.Exists($"{Root}/tables/{slug}-ground.jpg");

	/// <summary>The paths a staged table loads off the disc.</summary>
	public static string[] TableFiles(string slug) => slug == null
		? new[] { $"{Root}/table/ground.jpg", $"{Root}/table/ring-end.png", $"{Root}/table/ring-run.png", $"{Root}/table/ring-medal.png" }
		: new[] { $"{Root}/tables/{slug}-ground.jpg", $"{Root}/tables/{slug}-end.png", $"{Root}/tables/{slug}-run.png", $"{Root}/tables/{slug}-medal.png" };

	/// <summary>A rim piece: end, run or medal, the slug's own, or the shared table's where there is no slug.</summary>
	public static Texture2D RingPiece(string slug, string piece) =>
		slug == null ? Piece("ring-" + piece) : Load($"{Root}/tables/{slug}-{piece}.png");

	/// <summary>A button, chip, round button or field off the kit sheet, enamelled for the night where it is one of the plain or main pieces.</summary>
	public static Texture2D Kit(string name)
	{
		var patterned = Load($"{Root}/kit/{name}.png");
		// By day, or when the piece is missing, the picture is returned as loaded; only at night
		// are the listed pieces enamelled.
		if (patterned == null || !Night.On) { return patterned; }
		// The bool picks the enamel variant: false only for the plain pieces and the field, true
		// for main, invite and round icon pieces; anything else stays as loaded.
		return name switch
		{
			"button-plain" or "button-plain-down" or "round-plain" or "field" => NightEnamel.Of(patterned, false),
			"button-main" or "button-main-down" or "round-main" => NightEnamel.Of(patterned, true),
			_ when name.StartsWith("invite-", StringComparison.Ordinal) => NightEnamel.Of(patterned, true),
			"round-gear" or "round-moon" or "round-sun" => NightEnamel.Of(patterned, true),
			_ => patterned,
		};
	}

	/// <summary>A divan piece off the kit sheet, enamelled for the divan; null where it is missing.</summary>
	public static Texture2D DivanKit(string name)
	{
		// Unlike Kit, this enamels whether or not the night is on.
		if (Load($"{Root}/kit/{name}.png") is not { } patterned) { return null; }
		return NightEnamel.Divan(patterned);
	}

	/// <summary>The paths of every page's own ground.</summary>
	public static IEnumerable<string> DoorsGrounds => new[] { "me", "bazaar", "badges", "cards", "ladder", "circle", "cups", "support" }.Select(page => $"{Root}/grounds/{page}.jpg");

	/// <summary>A page's own ground, where one was cast for it.</summary>
	public static Texture2D PageGround(string page) => Load($"{Root}/grounds/{page}.jpg");

	/// <summary>A chapter picture, by number.</summary>
	public static Texture2D Chapter(int n) => Load($"{Root}/chapters/chapter-{n}.jpg");

	/// <summary>The pip card's paper, the skin's own where it has one, the shared face where it has not.</summary>
	public static Texture2D PipFace() =>
		(CardArt.Skin.Length > 0 ? Load($"res://assets/skins/{CardArt.Skin}/pips/face.jpg") : null)
		?? Load($"{Root}/pips/face.jpg");

	/// <summary>A named plate: the pot banner, the turn band, the plaque, the clock frame, the hearth, the deal blason.</summary>
	public static Texture2D Plate(string name) => Load($"{Root}/table/{name}.png");

	/// <summary>The trump suit's jewel.</summary>
	public static Texture2D Jewel(Suit suit) => Load($"{Root}/table/jewel-{(suit switch
	{
		Suit.Hearts => "hearts",
		Suit.Diamonds => "diamonds",
		Suit.Clubs => "clubs",
		_ => "spades",
	})}.png");

	/// <summary>The jewel the pot banner shows for the contract; null where there is none and the wire's word stands.</summary>
	public static Texture2D Jewel(Call call) =>
		call == Call.Saras ? Load($"{Root}/table/jewel-saras.png")
		: call == Call.Naras ? Load($"{Root}/table/jewel-naras.png")
		: call == Call.TakNaras ? Load($"{Root}/table/jewel-tak-naras.png")
		: null;

	/// <summary>The Pasur jewel, where it is there; null where it is not.</summary>
	public static Texture2D PasurJewel() => DoorView.DoorPicture("res://assets/skins/fereydun/table/jewel-pasur.png");

	/// <summary>The Naras sign, where it is there; null where it is not.</summary>
	public static Texture2D NarasSign() => Load("res://assets/skins/fereydun/table/jewel-naras-sign.png");

	/// <summary>The suit mark on the numbered cards: upright on the paper.</summary>
	public static Texture2D Mark(Suit suit) => Load($"{Root}/pips/{(suit switch
	{
		Suit.Hearts => "heart",
		Suit.Diamonds => "diamond",
		Suit.Clubs => "club",
		_ => "spade",
	})}.png");

	/// <summary>The rank word, cut off the sheet.</summary>
	public static Texture2D Rank(Rank rank) => Load($"{Root}/pips/rank-{Card.RankText(rank)}.png");

	/// <summary>The paper and the marks are there, so number cards are drawn from them rather than from the painted fronts.</summary>
	public static bool NumberCards => PipFace() != null && Mark(Suit.Spades) != null && Rank(CardRank.Ten) != null;

	/// <summary>
	/// The name's own face, the same call every time it is drawn: the roster's painted twelve,
	/// six women and six men.
	/// </summary>
	public static string PortraitFor(string name)
	{
		// The hash is computed by hand rather than with string.GetHashCode, whose value changes
		// between runs in .NET, so a name keeps the same portrait across sessions.
		var hash = 0;
		// This may overflow; int arithmetic wraps unchecked by default, which is harmless here
		// because only the remainder is used.
		foreach (var character in name) { hash = hash * 31 + character; }
		// Mathf.Abs of int.MinValue stays negative, which would give a negative index; the modulo
		// of 12 then lies in -11..0. An empty name hashes to 0 and gets "w1".
		return Portraits[Mathf.Abs(hash) % Portraits.Length];
	}

	/// <summary>The gilt frame round the felt window, as shares of the plate.</summary>
	public static readonly Vector2 TallWindowCentre = new(0.5f, 0.497f), TallWindowRadii = new(0.448f, 0.468f);

	/// <summary>The round table's own window.</summary>
	public static readonly Vector2 RoundWindowCentre = new(0.5f, 0.462f);

	/// <summary>The portraits' names, six women and six men.</summary>
	public static readonly string[] Portraits = { "w1", "w2", "w3", "w4", "w5", "w6", "m1", "m2", "m3", "m4", "m5", "m6" };

	/// <summary>Where a portrait's head sits, as shares of the picture.</summary>
	private static readonly Vector2 Head = new(0.5f, 0.37f);

	/// <summary>The paper of the big index block.</summary>
	private static readonly Color BigPaper = new("f7e6c2");

	/// <summary>Around the window's own edge, in gilt over a dark "#3a2a12" seam.</summary>
	public static void DrawWindowEdge(CanvasItem on, Vector2 centre, Vector2 radii)
	{
		const int Facets = 72;
		// One extra point repeats the first so the polyline closes.
		var rim = new Vector2[Facets + 1];
		for (var k = 0; k <= Facets; k++)
		{
			var theta = Mathf.Tau * k / Facets;
			rim[k] = centre + new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * radii;
		}

		// The line is 4.5% of the shorter radius, at least 1.5 pixels; the seam is drawn first and
		// 1.5 wider so it shows as a dark edge on both sides of the gold.
		var line = Mathf.Max(1.5f, Mathf.Min(radii.X, radii.Y) * 0.045f);

		on.DrawPolyline(rim, new Color("3a2a12"), line + 1.5f, true);
		on.DrawPolyline(rim, Gold, line, true);
	}

	/// <summary>A ring from just inside <paramref name="r"/> out to <paramref name="outer"/>, in <paramref name="colour"/>.</summary>
	public static void DrawFaceRim(CanvasItem on, Vector2 centre, float r, float outer, Color colour)
	{
		// Starting one pixel inside r overlaps the face's edge so no gap shows between face and
		// ring.
		var inner = r - 1f;
		// DrawArc centres its width on the radius, so the midpoint radius with width outer - inner
		// fills exactly from inner to outer.
		on.DrawArc(centre, (inner + outer) / 2f, 0f, Mathf.Tau, 96, colour, outer - inner, true);
	}

	/// <summary>A filled oval in <paramref name="colour"/>.</summary>
	public static void DrawOval(CanvasItem on, Vector2 centre, Vector2 radii, Color colour)
	{
		var quilt = new Vector2[64];

		for (var i = 0; i < 64; i++)
		{
			var theta = Mathf.Tau * i / 64;
			quilt[i] = centre + new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * radii;
		}

		on.DrawColoredPolygon(quilt, colour);
	}

	/// <summary>A piece's width against its height, or 1 where the piece is missing.</summary>
	public static float Aspect(string piece)
	{
		var texture = Piece(piece);
		if (texture == null) { return 1f; }
		return (float)texture.GetWidth() / texture.GetHeight();
	}

	/// <summary>The part of a picture an oval shows round the head, as its origin and extent in shares of the picture; <paramref name="closer"/> zooms in, up to that much, where the crop is wider than is kept.</summary>
	public static (Vector2 Origin, Vector2 Extent) InOval(Vector2 size, Vector2 radii, float closer = 1f)
	{
		var oval = radii * 2f;
		// Taking the larger scale makes the picture cover the oval, so one axis is cropped and
		// neither is letterboxed.
		var scale = Mathf.Max(oval.X / size.X, oval.Y / size.Y);
		var extent = new Vector2(Mathf.Min(1f, oval.X / (size.X * scale)), Mathf.Min(1f, oval.Y / (size.Y * scale)));
		// The kept width is 0.62 of the height turned into a share of the width; for a 1000 by
		// 1000 picture that is 0.62, capped at 1 for tall pictures.
		var across = Mathf.Min(1f, KeepAcross * size.Y / size.X);
		// The crop is only narrowed when closer exceeds 1, and by at most closer; dividing both
		// axes keeps the crop's shape. With extent.X 0.9, across 0.6 and closer 2, the divisor is
		// 1.5, giving 0.6.
		if (closer > 1f) { extent /= Mathf.Clamp(extent.X / across, 1f, closer); }
		// The crop is centred on the head, then clamped so it never runs outside the picture.
		return (new Vector2(Mathf.Clamp(Head.X - extent.X / 2f, 0f, 1f - extent.X), Mathf.Clamp(Head.Y - extent.Y / 2f, 0f, 1f - extent.Y)), extent);
	}

	/// <summary>A picture drawn inside an oval, cropped round the head.</summary>
	public static void DrawInOval(CanvasItem on, Texture2D picture, Vector2 centre, Vector2 radii, float closer = 1f)
	{
		var oval = new Vector2[64];
		var uvs = new Vector2[64];
		// picture must not be null; callers are expected to check Piece or Me first.
		var (origin, extent) = InOval(picture.GetSize(), radii, closer);
		for (var i = 0; i < 64; i++)
		{
			var theta = Mathf.Tau * i / 64;
			var along = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta));
			oval[i] = centre + along * radii;
			// Each rim point maps from -1..1 to 0..1 and then into the crop, so the oval samples
			// only the chosen part of the picture.
			uvs[i] = origin + (along * 0.5f + new Vector2(0.5f, 0.5f)) * extent;
		}

		on.DrawColoredPolygon(oval, Colors.White, uvs, picture);
	}

	/// <summary>The name's initial: the plaque oval in the arrangement's paper with the display hand; <paramref name="empty"/> for the unplayed record's "?".</summary>
	public static void DrawInitial(CanvasItem on, Vector2 centre, Vector2 radii, string name, bool empty)
	{
		const int Facets = 48;
		// An empty name falls back to "?" before Substring, which would throw on an empty string;
		// a null name would still throw.
		var mark = empty || name.Length == 0 ? "?" : name.Substring(0, 1).ToUpperInvariant();
		var hand = Look.Bold;

		var plate = new Vector2[Facets];
		for (var i = 0; i < Facets; i++)
		{
			var theta = Mathf.Tau * i / Facets;
			plate[i] = centre + new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * radii;
		}
		on.DrawColoredPolygon(plate, Plaque);

		var size = Mathf.RoundToInt(Mathf.Min(radii.X, radii.Y) * 1.1f);
		// The string is laid across the oval's full width and centred; 0.36 of the font size below
		// centre sets the baseline so the letter sits roughly centred.
		on.DrawString(hand, new Vector2(centre.X - radii.X, centre.Y + size * 0.36f), mark, HorizontalAlignment.Center, radii.X * 2f, size, empty ? new Color(Cobalt, 0.35f) : Cobalt);
	}

	/// <summary>A page's panel: paper, edge and shadow, its corners and border sized to the panel.</summary>
	public static void DrawPanel(CanvasItem on, Vector2 size)
	{
		var bounds = new Rect2(Vector2.Zero, size);
		var round = (int)Mathf.Round(Mathf.Min(size.X, size.Y) * 0.04f);
		var quilt = new StyleBoxFlat
		{
			BgColor = Quamevel.Hokm.Kit.Paper,
			BorderColor = Quamevel.Hokm.Kit.Edge,
			ShadowColor = new Color(0f, 0f, 0f, 0.35f),
			ShadowSize = 14,
			ShadowOffset = new Vector2(0f, 5f),
			AntiAliasing = true,
		};
		// The border is 0.8% of the shorter side, never under 2 pixels; the corners are 4%, so a
		// 500 by 300 panel gets 2-pixel border and 12-pixel corners.
		quilt.SetBorderWidthAll(Mathf.Max(2, (int)Mathf.Round(Mathf.Min(size.X, size.Y) * 0.008f)));
		quilt.SetCornerRadiusAll(round);
		on.DrawStyleBox(quilt, bounds);
	}

	/// <summary>A round button with the <paramref name="piece"/> as its face; <paramref name="over"/> is a mark over the piece, drawn by the caller.</summary>
	public static Button RoundPiece(string piece, float diameter, Action<CanvasItem, Vector2> over = null)
	{
		var button = new RoundButton
		{
			CustomMinimumSize = new Vector2(diameter, diameter),
			Size = new Vector2(diameter, diameter),
			Face = (on, _) =>
			{
				if (on is not Control control) { return; }

				// A missing piece draws no face, but the overlay still draws.
				if (Tiles.Piece(piece) is { } carrying)
				{
					on.DrawTextureRect(carrying, new Rect2(Vector2.Zero, control.Size), false);
				}
				over?.Invoke(on, control.Size);
			},
		};
		var empty = new StyleBoxEmpty();
		// Every state is emptied so only the Face drawing shows, with no theme frame behind it.
		foreach (var kept in new[] { "normal", "hover", "pressed", "focus", "disabled" })
		{
			button.AddThemeStyleboxOverride(kept, empty);
		}
		// A modulate above 1 brightens the face on hover; leaving resets it to white.
		button.MouseEntered += () => button.Modulate = new Color(1.12f, 1.12f, 1.12f);
		button.MouseExited += () => button.Modulate = Colors.White;
		return button;
	}

	/// <summary>The plaque button, its own plate stretched as a band; <paramref name="forward"/> if it starts something, dark ink on the name plaque.</summary>
	public static Button PlaqueButton(string text, Vector2 size, int fontSize, bool forward)
	{
		var button = new Button { Text = text, Size = size, CustomMinimumSize = size };
		var band = new BandBox
		{
			Texture = Piece(forward ? "name-plaque" : "status-band"),
			Ends = forward ? 0.2f : 0.22f,
		};
		foreach (var kept in new[] { "normal", "hover", "pressed", "disabled" })
		{
			button.AddThemeStyleboxOverride(kept, band);
		}
		// Focus gets an empty box, so no focus frame is drawn over the band.
		button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		button.AddThemeFontOverride("font", Look.Serif);
		button.AddThemeFontSizeOverride("font_size", fontSize);
		var ink = forward ? DayInk : Cream;
		foreach (var kept in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
		{
			button.AddThemeColorOverride(kept, ink);
		}
		button.MouseEntered += () => button.Modulate = new Color(1.1f, 1.1f, 1.1f);
		button.MouseExited += () => button.Modulate = Colors.White;
		return button;
	}

	/// <summary>The door-and-arrow, in cream, drawn at the button's own size.</summary>
	public static void DrawExit(CanvasItem on, Vector2 size)
	{
		var span = size.X;
		var gilt = Cream;
		var line = Mathf.Max(2f, span * 0.06f);
		Vector2[] panel = [new Vector2(span * 0.52f, span * 0.30f), new Vector2(span * 0.34f, span * 0.30f), new Vector2(span * 0.34f, span * 0.70f), new Vector2(span * 0.52f, span * 0.70f)];
		on.DrawPolyline(panel, gilt, line, true);
		on.DrawLine(new Vector2(span * 0.44f, span * 0.50f), new Vector2(span * 0.72f, span * 0.50f), gilt, line, true);
		Vector2[] head = [new Vector2(span * 0.76f, span * 0.50f), new Vector2(span * 0.63f, span * 0.40f), new Vector2(span * 0.63f, span * 0.60f)];
		on.DrawColoredPolygon(head, gilt);
	}

	/// <summary>A piece as a stretching band, its ends kept whole.</summary>
	public static StyleBox Band(string piece, float ends = 0.22f) =>
		new BandBox { Texture = Piece(piece), Ends = ends, ContentMarginLeft = 30, ContentMarginRight = 30 };

	/// <summary>A numbered card, its paper and its corner-index marks; the marks sit where the pips do, on the lanes the card was drawn on.</summary>
	public static void DrawNumberCard(CanvasItem on, Vector2 size, Card card)
	{
		var bounds = new Rect2(Vector2.Zero, size);
		var face = PipFace();
		if (face != null)
		{
			on.DrawTextureRect(face, bounds, false);
		}
		else
		{
			on.DrawRect(bounds, Cream);
		}

		// A missing mark is not checked here, so DrawMark would fail; callers are expected to test
		// NumberCards first.
		var suit = Mark(card.Suit);
		var wide = Session.BigIndex;
		var height = size.Y * (wide ? 0.105f : 0.115f);
		foreach (var pip in Pips(card.Rank))
		{
			// In the big-index layout the pips are squeezed into 0.13..0.87 across and 0.16..0.96
			// down, clearing room for the larger corner blocks.
			var estate = wide ? new Vector2(0.13f + (pip.X * 0.74f), 0.16f + (pip.Y * 0.8f)) : pip;
			DrawMark(
				on,
				suit,
				new Vector2(estate.X * size.X, estate.Y * size.Y),
				height,
				pip.Y > Row(0.5f) + 0.01f);
		}

		if (wide)
		{
			DrawBigIndex(on, size, card);
			if (CardArt.BothCorners) { DrawBigIndex(on, size, card, true); }

			return;
		}

		DrawIndex(on, size, card);
		if (CardArt.BothCorners) { DrawIndex(on, size, card, true); }
	}

	/// <summary>One of the big index blocks in the card's corner: the rank word over the mark.</summary>
	public static void DrawBigIndex(CanvasItem on, Vector2 size, Card card, bool turned = false)
	{
		// Turning mirrors through the card's centre, so the opposite corner gets the same layout
		// rotated 180 degrees.
		Vector2 Turn(Vector2 at) => turned ? size - at : at;

		if (card.IsJoker) { JokerFace.Index(on, size, card, turned); return; }
		var plate = new Rect2(size.X * 0.03f, size.Y * 0.025f, size.X * 0.28f, size.Y * 0.26f);
		// The plate rectangle is mirrored by hand since Turn moves only a point, not a rectangle's
		// corner and size.
		if (turned) { plate.Position = size - plate.Position - plate.Size; }
		var line = 1f;
		on.DrawStyleBox(
			new StyleBoxFlat
			{
				BgColor = BigPaper,
				BorderColor = new Color(RankBlack, 0.12f),
				BorderWidthLeft = (int)Mathf.Ceil(line),
				BorderWidthTop = (int)Mathf.Ceil(line),
				BorderWidthRight = (int)Mathf.Ceil(line),
				BorderWidthBottom = (int)Mathf.Ceil(line),
				CornerRadiusTopLeft = (int)(plate.Size.X * 0.12f),
				CornerRadiusTopRight = (int)(plate.Size.X * 0.12f),
				CornerRadiusBottomLeft = (int)(plate.Size.X * 0.12f),
				CornerRadiusBottomRight = (int)(plate.Size.X * 0.12f),
				AntiAliasing = true,
			},
			plate);

		var ink = Names.IsRed(card.Suit) ? RankRed : RankBlack;

		var word = Rank(card.Rank);
		if (word != null)
		{
			// The word is capped both by 14% of the card height and by a width of Top (0.24) times
			// the card width, so long words shrink rather than overflow the plate.
			var height = Mathf.Min(size.Y * 0.14f, size.X * Top * word.GetHeight() / word.GetWidth());
			var extent = new Vector2(height * word.GetWidth() / word.GetHeight(), height);
			DrawPiece(on, word, Turn(new Vector2(size.X * 0.17f, size.Y * 0.115f)), extent, turned, ink);
		}

		var suit = Mark(card.Suit);
		if (suit != null)
		{
			DrawMark(on, suit, Turn(new Vector2(size.X * 0.17f, size.Y * 0.23f)), size.Y * 0.09f, turned);
		}
	}

	/// <summary>Where a row sits, as a share down the card, between the top and bottom rows.</summary>
	private static float Row(float share) => Top + ((Bottom - Top) * share);

	/// <summary>Where a rank's pips sit on the number card, as shares across and down the card.</summary>
	public static IReadOnlyList<Vector2> Pips(Rank rank) => rank switch
	{
		CardRank.Two => [P(Mid, 0f), P(Mid, 1f)],
		CardRank.Three => [P(Mid, 0f), P(Mid, 0.5f), P(Mid, 1f)],
		CardRank.Four => Corners(),
		CardRank.Five => [.. Corners(), P(Mid, 0.5f)],
		CardRank.Six => Sides(),
		CardRank.Seven => [.. Sides(), P(Mid, 0.25f)],
		CardRank.Eight => [.. Sides(), P(Mid, 0.25f), P(Mid, 0.75f)],
		CardRank.Nine => [.. Fours(), P(Mid, 0.5f)],
		CardRank.Ten => [.. Fours(), P(Mid, 1.0f / 6f), P(Mid, 5f / 6f)],
		_ => Array.Empty<Vector2>(),
	};

	/// <summary>A pip's place, a lane and a row.</summary>
	private static Vector2 P(float x, float row) => new(x, Row(row));

	/// <summary>The four corners of the lane grid.</summary>
	private static Vector2[] Corners() => [P(Left, 0f), P(Right, 0f), P(Left, 1f), P(Right, 1f)];

	/// <summary>The six of the spot grid, the outer pairs at the three heights.</summary>
	private static Vector2[] Sides() => [P(Left, 0f), P(Right, 0f), P(Left, 0.5f), P(Right, 0.5f), P(Left, 1f), P(Right, 1f)];

	/// <summary>The eight of the spot grid.</summary>
	private static Vector2[] Fours() => [P(Left, 0f), P(Right, 0f), P(Left, 1.0f / 3f), P(Right, 1.0f / 3f), P(Left, 2.0f / 3f), P(Right, 2.0f / 3f), P(Left, 1f), P(Right, 1f)];

	public static void DrawIndex(CanvasItem on, Vector2 size, Card card, bool turned = false)
	{
		// The marks are drawn upside down in the opposite corner, so the card reads either way up.
		Vector2 Turn(Vector2 at) => turned ? size - at : at;

		if (card.IsJoker) { JokerFace.Index(on, size, card, turned); return; }
		var ink = Names.IsRed(card.Suit) ? RankRed : RankBlack;

		var word = Rank(card.Rank);
		if (word != null)
		{
			var height = size.Y * 0.105f;
			var extent = new Vector2(height * word.GetWidth() / word.GetHeight(), height);
			DrawPiece(on, word, Turn(new Vector2(size.X * 0.13f, (size.Y * 0.045f) + (height / 2f))), extent, turned, ink);
		}

		var suit = Mark(card.Suit);
		if (suit != null)
		{
			DrawMark(on, suit, Turn(new Vector2(size.X * 0.13f, size.Y * 0.2f)), size.Y * 0.06f, turned);
		}
	}

	private static void DrawMark(CanvasItem on, Texture2D mark, Vector2 at, float tall, bool flipped) =>
		DrawPiece(on, mark, at, new Vector2(tall * mark.GetWidth() / mark.GetHeight(), tall), flipped, Colors.White);

	private static void DrawPiece(CanvasItem on, Texture2D piece, Vector2 at, Vector2 extent, bool flipped, Color ink)
	{
		var half = extent / 2f;
		if (!flipped)
		{
			// ink tints the texture; DrawMark passes white so marks keep their own colours.
			on.DrawTextureRect(piece, new Rect2(at - half, extent), false, ink);
			return;
		}

		// Flipping swaps both texture axes across the corners, turning the piece 180 degrees
		// rather than mirroring it.
		on.DrawColoredPolygon(
			[at - half, at + new Vector2(half.X, -half.Y), at + half, at + new Vector2(-half.X, half.Y)],
			ink,
			[new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(1f, 0f)],
			piece);
	}

	/// <summary>The house a seat is in, measured from the first hakem: the hakem is Fereydun, his partner Iraj, the next seat in the turn direction Tur, and the last Salm; null until a first hakem is known.</summary>
	public static string House(Seat seat, Seat? firstHakem, TurnDirection direction)
	{
		if (firstHakem is not { } hakem) { return null; }

		if (seat == hakem) { return "Fereydun"; }
		if (seat == Seats.Partner(hakem)) { return "Iraj"; }
		// Any seat that is neither the hakem, the partner nor the next seat is taken as the last
		// seat, Salm.
		if (seat != Seats.Next(hakem, direction)) { return "Salm"; }
		return "Tur";
	}

	/// <summary>The first seat to turn over an ace, or null until one shows.</summary>
	public static Seat? FirstHakem(IReadOnlyList<CardPlay> flips)
	{
		foreach (var flip in flips)
		{
			// Only the first ace in the given order counts; a later ace never changes the hakem.
			if (flip.Card.Rank == CardRank.Ace) { return flip.Seat; }
		}

		return null;
	}

	/// <summary>The side colour a roster row carries: red or black, cobalt while the side is not known.</summary>
	public static Color SideColour(bool? red) => red switch
	{
		true => RankRed,
		false => RankBlack,
		null => Cobalt,
	};

	/// <summary>A texture, or null where the pack does not have it: this is what keeps a page from drawing an empty bracket where a piece was planned and not made.</summary>
	private static Texture2D Load(string path)
	{
		// A path found missing is cached as null too, so a missing piece costs one disk check
		// until Forget clears it; a present piece is never reloaded.
		if (Loaded.TryGetValue(path, out var kept)) { return kept; }
		// While Listing is on, the path is only recorded and null returned without caching, so the
		// same path is recorded again next time and nothing is loaded.
		if (Listing.On) { Listing.Saw(path); return null; }
		// Exists is checked first so a missing file yields null rather than a load error; the
		// result, null or not, is stored under the exact path string.
		var loaded = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
		Loaded[path] = loaded;
		return loaded;
	}
}
