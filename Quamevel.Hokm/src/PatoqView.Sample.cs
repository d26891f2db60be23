/*
 * Builds parts of a Godot control's interface: SVG icon markup with a placeholder colour for
 * tinting, pill buttons drawn by a child node, and text that shrinks and then wraps to fit its
 * box. Without a server, Sample fills a WiredTable by feeding it protocol lines through Overhear,
 * in the order the table reads them: emblems, circle list, circle, members, board, titles, coins,
 * cups and optional lobby and chat. It then reads launch flags that set the view's starting page
 * and other fields, and marks the sample circle as chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Godot;

namespace Quamevel.Hokm;

public partial class PatoqView : Control
{
	/// A monoline icon as an inline SVG: stroke INK, which the tint
	/// replaces.
	private static string IconSvg(string name)
	{
		// Tintable icons use this literal as their stroke or fill colour; the two icons with fixed
		// colours are plain strings that never include it.
		const string glyph = "INK";
		// Names match exactly; any other name returns an empty 24 by 24 svg rather than failing.
		return name switch
		{
			"plus" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><path d=\"M12 4.5v15M4.5 12h15\" fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2.6\"/></svg>",
			"join" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><g fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M14 3h4.5A2.5 2.5 0 0 1 21 5.5v13a2.5 2.5 0 0 1-2.5 2.5H14\"/><path d=\"M9.5 16.5 14 12 9.5 7.5\"/><path d=\"M14 12H3\"/></g></svg>",
			"leave" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><g fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M10 3H5.5A2.5 2.5 0 0 0 3 5.5v13A2.5 2.5 0 0 0 5.5 21H10\"/><path d=\"M16 16.5 20.5 12 16 7.5\"/><path d=\"M20.5 12H9\"/></g></svg>",
			"back" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><g fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M20 12H4.5\"/><path d=\"M10.5 18l-6-6 6-6\"/></g></svg>",
			"play" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><path d=\"M7 4.8v14.4L19 12z\" fill=\"{glyph}\" stroke=\"{glyph}\" stroke-width=\"1.6\" stroke-linejoin=\"round\"/></svg>",
			"send" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><g fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M21 3 10 14\"/><path d=\"M21 3 14.5 21l-4.5-7-7-4.5z\"/></g></svg>",
			"smile" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"><g fill=\"none\" stroke=\"{glyph}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><circle cx=\"12\" cy=\"12\" r=\"9.2\"/><path d=\"M7.9 14a4.8 4.8 0 0 0 8.2 0\"/><path d=\"M9 9.4v.6M15 9.4v.6\" stroke-width=\"2.8\"/></g></svg>",
			"whatsapp" => "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 48 48\"><circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"#25d366\"/><path d=\"M14.04 31.36A13 13 0 1 1 18.5 34.8L11 37.5z\" fill=\"none\" stroke=\"#fff\" stroke-width=\"2.8\" stroke-linejoin=\"round\"/><path d=\"M18.9 17.6c-1.4 1.7-1.2 4.8 1.5 8s5.8 4.7 7.8 3.6\" fill=\"none\" stroke=\"#fff\" stroke-width=\"3.4\" stroke-linecap=\"round\"/><circle cx=\"19.3\" cy=\"17.4\" r=\"2.3\" fill=\"#fff\"/><circle cx=\"28.4\" cy=\"28.9\" r=\"2.3\" fill=\"#fff\"/></svg>",
			"telegram" => "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 48 48\"><circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"#29a9eb\"/><path d=\"M10.5 23.3l21.6-8.4c1-.4 1.9.2 1.6 1.7l-3.7 17.3c-.3 1.2-1 1.5-2 .9l-5.5-4.1-2.7 2.6c-.3.3-.5.5-1.1.5l.4-5.6 10.2-9.2c.4-.4-.1-.6-.7-.2l-12.6 7.9-5.4-1.7c-1.2-.4-1.2-1.2.2-1.7z\" fill=\"#fff\"/></svg>",
			"copy" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 48 48\"><circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"{glyph}\"/><g fill=\"none\" stroke=\"#f7ecd2\" stroke-width=\"2.6\" stroke-linejoin=\"round\" stroke-linecap=\"round\"><rect x=\"19.5\" y=\"18.5\" width=\"13\" height=\"15.5\" rx=\"2.5\"/><path d=\"M15.5 29.5V16.5A2.5 2.5 0 0 1 18 14h10\"/></g></svg>",
			"share" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 48 48\"><circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"{glyph}\"/><g fill=\"none\" stroke=\"#f7ecd2\" stroke-width=\"2.6\" stroke-linejoin=\"round\" stroke-linecap=\"round\"><circle cx=\"30.5\" cy=\"15\" r=\"3.8\"/><circle cx=\"17\" cy=\"24\" r=\"3.8\"/><circle cx=\"30.5\" cy=\"33\" r=\"3.8\"/><path d=\"M20.4 22.2l6.8-4.9M20.4 25.8l6.8 4.9\"/></g></svg>",
			"leaving" => $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 48 48\"><circle cx=\"24\" cy=\"24\" r=\"24\" fill=\"{glyph}\"/><g fill=\"none\" stroke=\"#f7ecd2\" stroke-width=\"2.6\" stroke-linejoin=\"round\" stroke-linecap=\"round\"><path d=\"M22 13h-6.5a2.5 2.5 0 0 0-2.5 2.5v17a2.5 2.5 0 0 0 2.5 2.5H22\"/><path d=\"M29 29.5 34.5 24 29 18.5\"/><path d=\"M34.5 24H20\"/></g></svg>",
			_ => "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\"></svg>",
		};
	}

	/// A pill button: the current page is drawn as the filled main
	/// button and can't be pressed; the others are the plain one, and
	/// the tint fades a little when the pointer is on them.
	Button Pill(string text, bool on, Vector2 size, int fontSize, Action press)
	{
		// With focus off, keyboard focus never lands on the pill, so no focus ring can appear over
		// the drawn art.
		var pill = new Button { CustomMinimumSize = size, FocusMode = FocusModeEnum.None };
		// One empty box shared by all five states stops the theme from drawing a background, so
		// the child art is the only thing visible in every state.
		var bare = new StyleBoxEmpty();
		foreach (var box in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			pill.AddThemeStyleboxOverride(box, bare);
		// The current page's pill gets no Pressed handler, no hand cursor and no hover tint, so
		// pressing it does nothing.
		if (!on)
		{
			pill.MouseDefaultCursorShape = CursorShape.PointingHand;
			pill.Pressed += press;
			// Modulate tints the button and its child art together, so the whole pill fades on
			// hover and returns to white on exit.
			pill.MouseEntered += () => pill.Modulate = Kit.Hover;
			pill.MouseExited += () => pill.Modulate = Colors.White;
		}
		// Without the kit's art: on, the dark cobalt button with the gold
		// line; off, the plaque with a faint cobalt line.
		var h = H;
		// The art ignores the mouse so clicks reach the button underneath; Paint receives the size
		// at draw time rather than this initial one.
		var art = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
		art.Paint = (canvas, s) =>
		{
			// The texture is looked up each time Paint runs, so the fallback below is used only
			// while no kit art is found.
			var texture = Tiles.Kit(on ? "button-main" : "button-plain");
			if (texture is not null)
			{
				// The text box is inset by 0.4 of the height on each side: a 200 by 50 pill gives
				// left 20 and width 160, and with a 20-point font the baseline is 25 + 7.2 = 32.2.
				new KitBox { Texture = texture }.Draw(canvas.GetCanvasItem(), new Rect2(Vector2.Zero, s));
				Write(canvas, Look.Bold, text, fontSize, on ? Kit.OnNavy : Kit.PaperInk,
					s.Y * 0.4f, s.X - s.Y * 0.8f, s.Y * 0.5f + fontSize * 0.36f, HorizontalAlignment.Center);
				return;
			}
			// Fallback when the kit has no art: a flat rounded box.
			var box = new StyleBoxFlat
			{
				BgColor = on ? Tiles.DayCobalt : Tiles.Plaque with { A = 0.92f },
				BorderColor = on ? Tiles.Gold : Tiles.Cobalt with { A = 0.5f },
				ShadowColor = new(0, 0, 0, on ? .25f : .12f),
				ShadowSize = on ? 5 : 2, ShadowOffset = new(0f, 2f), AntiAliasing = true,
			};
			// Border width scales with h but has a floor of 2 when on and 1 when off; for h = 2000
			// that gives 6 and 3.
			box.SetBorderWidthAll(Mathf.Max(on ? 2 : 1, Mathf.RoundToInt(h * (on ? 0.003f : 0.0015f))));
			// A corner radius of half the height makes both ends fully round.
			box.SetCornerRadiusAll(Mathf.RoundToInt(s.Y * 0.5f));
			// Shrinking the rectangle by one pixel on each side keeps the border and its
			// antialiasing inside the control.
			canvas.DrawStyleBox(box, new Rect2(Vector2.Zero, s).Grow(-1));
			// The fallback insets the text by only 0.22 of the height per side, leaving the word
			// more room than the kit art does.
			Write(canvas, on ? Look.Bold : Look.Serif, text, fontSize, on ? Tiles.Cream : Tiles.Ink,
				s.Y * 0.22f, s.X - s.Y * 0.44f, s.Y * 0.5f + fontSize * 0.36f, HorizontalAlignment.Center);
		};
		pill.AddChild(art);
		return pill;
	}

	// ══════════════ appliqué typing ══════════════

	/// A word set as its whole with the Farr emblem beside it; without
	/// the emblem, just the word.
	internal static void WriteFarr(CanvasItem on, Font font, string text, int size,
		Color colour, float left, float width, float baseline, HorizontalAlignment align)
	{
		// When no emblem texture is available, the word is drawn alone with the caller's arguments
		// unchanged.
		var farr = Tiles.Farr();
		if (farr is null) { Write(on, font, text, size, colour, left, width, baseline, align); return; }
		// The emblem is 1.3 times the font size tall and keeps its aspect ratio: at size 20 a 100
		// by 50 image is 26 tall and 52 wide, and the gap becomes 52 + 5 = 57.
		var anchor = size * 1.3f;
		var emblem = anchor * farr.GetWidth() / farr.GetHeight();
		var gap = emblem + size * 0.25f;
		// The font size is chosen to fit the width left after the emblem and gap, and that width
		// is held at 1 or more.
		var shrink = Look.Fits(font, text, size, Mathf.Max(1, width - gap));
		// The measured word is capped at the remaining width, so the span never exceeds the full
		// width.
		var wordWidth = Mathf.Min(font.GetStringSize(text, HorizontalAlignment.Left, -1, shrink).X, width - gap);
		var span = gap + wordWidth;
		// Alignment places the emblem and the word together as one span inside the box.
		var start = align switch
		{
			HorizontalAlignment.Center => left + (width - span) / 2,
			HorizontalAlignment.Right => left + width - span,
			_ => left,
		};
		// The emblem's centre goes at the right end of the span in right-to-left text and at the
		// left end otherwise.
		var mark = Words.Rtl ? start + span - emblem / 2 : start + emblem / 2;
		// The emblem scales in step with the shrunk font, anchor * shrink / size, and is lifted by
		// 0.36 of the shrunk size to sit against the baseline.
		Tiles.DrawFarr(on, new Vector2(mark, baseline - shrink * 0.36f), anchor * shrink / size);
		// The word gets one extra pixel of width; it starts at the span's left in right-to-left
		// text and after the gap otherwise.
		Write(on, font, text, shrink, colour, Words.Rtl ? start : start + gap, wordWidth + 1, baseline, HorizontalAlignment.Center);
	}

	/// One line, one font, shrunk until it fits: the reason the pills and
	/// the badges never run off themselves.
	internal static void Write(CanvasItem on, Font font, string text, int size, Color colour,
		float left, float width, float baseline, HorizontalAlignment align, bool theirs = false)
	{
		// Width is held at 1 or more so the text line and paragraph always get a positive width.
		width = Mathf.Max(1, width);
		// With theirs set, direction comes from the text itself; otherwise it follows the
		// interface language's direction.
		var dir = theirs ? TextServer.Direction.Auto : Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr;
		var shrink = Look.Fits(font, text, size, width);
		// TextLine, not the one-shot, so the chosen direction reaches the
		// drawn glyphs; never trimmed.
		var line = new TextLine { Direction = dir, Width = width, Alignment = align,
			TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming };
		line.AddString(text, font, shrink);
		// Half a pixel of slack avoids wrapping a line that only overshoots by rounding.
		if (line.GetLineWidth() <= width + 0.5f)
		{
			// TextLine draws from its top, so the baseline is converted by subtracting the ascent.
			line.Draw(on.GetCanvasItem(), new Vector2(left, baseline - line.GetLineAscent()), colour);
			return;
		}
		// Too long for one line: wrapped as a paragraph, centred on where
		// the line would have been. Nothing is trimmed.
		var paragraph = new TextParagraph { Direction = dir, Width = width, Alignment = align };
		paragraph.AddString(text, font, shrink);
		// The paragraph is raised by half its extra height: with ascent 16, descent 4 and a
		// two-line height of 40, the top moves up 10 from where the single line would start.
		var natural = line.GetLineAscent() + line.GetLineDescent();
		paragraph.Draw(on.GetCanvasItem(),
			new Vector2(left, baseline - line.GetLineAscent() - (paragraph.GetSize().Y - natural) / 2), colour);
	}

	/// Opened without a server: the same wire the live table is read
	/// through, carrying this player's own name and a sample circle.
	WiredTable Sample()
	{
		// Nothing keeps the completion source, so the connection task never completes and every
		// line in the table comes from Overhear below.
		var table = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample",
			HokmRules.Standard, null);
		// A purse that is already set is kept; the sample amount is used only when none is set.
		if (Session.Purse is null) Session.Purse = 1_840;
		var me = Session.Name;
		// The same id is used for the first emblem, the first list line, the circle line and every
		// header below, tying them together.
		const long circle = 3;
		// The emblems come first.
		table.Overhear(PatoqLines.Emblem(3, "1.1.9"));
		table.Overhear(PatoqLines.Emblem(4, "2.14.3"));
		table.Overhear(PatoqLines.Emblem(5, "3.20.9e4a1c"));
		table.Overhear(PatoqLines.Emblem(9, "4.7.2"));
		// The list header's number matches the three lines that follow; BidList, BoardHead,
		// CoinsHead and CupsHead below likewise announce their row counts.
		table.Overhear(PatoqLines.List(3));
		table.Overhear(PatoqLines.Line(circle, "owner", 6, "Friday nights"));
		table.Overhear(PatoqLines.Line(4, "member", 14, "The Mohammadi family"));
		table.Overhear(PatoqLines.Line(5, "deputy", 2, "Us two"));
		// A sample with a bid just made.
		if (Launch.Said.Contains("--bids-sample"))
		{
			table.Overhear(PatoqLines.BidList(1));
			table.Overhear(PatoqLines.BidRow(new PatoqBid(9, "The chess club", 8, 88, "Sara", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "")));
		}
		table.Overhear(PatoqLines.Circle(circle, "K7QM3R", "Europe/London", "ordinary",
			true, 6, "Friday nights"));
		// Member ids 41 to 46 reappear as strings in the board rows and titles, and as numbers in
		// the coin and cup rows; the player's own name sits on id 41.
		table.Overhear(PatoqLines.Member(41, "owner", me));
		table.Overhear(PatoqLines.Member(42, "deputy", "Sara"));
		table.Overhear(PatoqLines.Member(43, "member", "Reza"));
		table.Overhear(PatoqLines.Member(44, "member", "Omid"));
		table.Overhear(PatoqLines.Member(45, "member", "Neda"));
		table.Overhear(PatoqLines.Member(46, "member", "Babak"));
		table.Overhear(PatoqLines.BoardHead(circle, 7, 4));
		table.Overhear(PatoqLines.Row(new PatoqRow("42", "Sara", 31, 19, 160, 118, 6, 2, 1, 0, 40, 61)));
		table.Overhear(PatoqLines.Row(new PatoqRow("41", me, 35, 18, 171, 150, 4, 3, 0, 1, 52, 70)));
		// One board row has a non-numeric id, beside the member rows.
		table.Overhear(PatoqLines.Row(new PatoqRow("bot-ordinary", "bot-1", 22, 12, 110, 96, 3, 2, 0, 0, 30, 44)));
		table.Overhear(PatoqLines.Row(new PatoqRow("43", "Reza", 24, 10, 98, 104, 2, 5, 0, 1, 20, 38)));
		table.Overhear(PatoqLines.Row(new PatoqRow("44", "Omid", 12, 4, 44, 60, 0, 4, 0, 0, 9, 20)));
		table.Overhear(PatoqLines.Row(new PatoqRow("45", "Neda", 6, 2, 25, 30, 1, 1, 0, 0, 5, 9)));
		table.Overhear(PatoqLines.Row(new PatoqRow("46", "Babak", 3, 1, 10, 14, 0, 1, 0, 0, 2, 4)));
		// Titles given to members of this sample.
		table.Overhear(PatoqLines.Title("shah", ["42"]));
		table.Overhear(PatoqLines.Title("kotkhor", ["43"]));
		table.Overhear(PatoqLines.Title("pair", ["41", "42"]));
		table.Overhear(PatoqLines.Title("hakem", ["41"]));
		// The recurring date.
		table.Overhear(PatoqLines.Night("2026-09-25", 7, "42", "44"));
		table.Overhear(PatoqLines.CoinsHead(circle, 5));
		table.Overhear(PatoqLines.CoinRow(new CircleCoinRow(1, 43, 11, 412, 231, 3120, 288, "Reza")));
		table.Overhear(PatoqLines.CoinRow(new CircleCoinRow(2, 42, 9, 260, 151, 2080, 1204, "Sara")));
		table.Overhear(PatoqLines.CoinRow(new CircleCoinRow(3, 41, 7, 187, 99, 1310, 5873, me)));
		table.Overhear(PatoqLines.CoinRow(new CircleCoinRow(4, 44, 4, 66, 30, 610, 21950, "Omid")));
		table.Overhear(PatoqLines.CoinRow(new CircleCoinRow(5, 46, 0, 3, 1, 40, 80412, "Babak")));
		table.Overhear(PatoqLines.CupsHead(circle, 4));
		table.Overhear(PatoqLines.CupRow(new CircleCupRow(1, 42, 14, 2, 3, 0, "Sara")));
		table.Overhear(PatoqLines.CupRow(new CircleCupRow(2, 41, 9, 1, 1, 0, me)));
		table.Overhear(PatoqLines.CupRow(new CircleCupRow(3, 43, 21, 0, 2, 0, "Reza")));
		table.Overhear(PatoqLines.CupRow(new CircleCupRow(4, 45, 2, 0, 0, 2, "Neda")));
		// A lobby is added only with this flag; the argument after it, if it is exactly "alone",
		// seats just the player.
		var lobby = Array.IndexOf(Launch.Said, "--patoq-lobby");
		if (lobby >= 0)
		{
			var alone = lobby + 1 < Launch.Said.Length && Launch.Said[lobby + 1] == "alone";
			table.Overhear(PatoqLines.Lobby("PQ4ZT", circle,
				alone ? [me] : (IReadOnlyList<string>)[me, "Sara"]));
			// Rounds are read only when a lobby exists, and a value that does not parse as an
			// integer is ignored.
			var rounds = Array.IndexOf(Launch.Said, "--patoq-rounds");
			if (rounds >= 0 && rounds + 1 < Launch.Said.Length
				&& int.TryParse(Launch.Said[rounds + 1], out var r))
				table.Overhear(PatoqLines.LobbyRounds(r));
		}
		// Opened on one of the pages.
		var said = Launch.Said;
		var at = Array.IndexOf(said, "--patoq-tab");
		// A flag given as the last argument, with no value after it, is ignored; the same rule
		// holds for the flags below.
		if (at >= 0 && at + 1 < said.Length) _tab = said[at + 1];
		// Opened on the talk page, with the club's thread.
		if (_tab == "talk")
		{
			// The thread's times are offsets from three hours before now, so the messages keep
			// their order and spacing on any run.
			var t0 = DateTime.UtcNow.AddHours(-3);
			// The row and the bell the server keeps current — set before
			// the room opens.
			table.Overhear(TalkLines.FriendList("K7QM3R", false, 41, 0, 0, 0, 0));
			table.OpenChat(false, circle);
			table.Overhear(TalkLines.Page(13, false, circle, false, 6));
			table.Overhear(TalkLines.Message(13, 7, 43, t0, false, "Reza", "bache ha emshab kot khordim 😅"));
			table.Overhear(TalkLines.Message(13, 8, 42, t0.AddMinutes(4), false, "Sara", "taghsire hakem bood"));
			// This message is sent with the flag set and an empty text.
			table.Overhear(TalkLines.Message(13, 9, 44, t0.AddMinutes(5), true, "Omid", ""));
			table.Overhear(TalkLines.Message(13, 10, 41, t0.AddMinutes(9), false, me, "jome saat 9, hame biayn"));
			table.Overhear(TalkLines.Message(13, 11, 45, t0.AddMinutes(12), false, "Neda", "man hastam"));
			// Its time offset uses AskEvery as a number of minutes.
			table.Overhear(TalkLines.Message(13, 12, 42, t0.AddMinutes(AskEvery), false, "Sara",
				"\u2063emblem"));
		}
		// The is var pattern always matches; it only binds the index so the bounds check can
		// follow on the same line.
		if (Array.IndexOf(said, "--patoq-rank") is var ri && ri >= 0 && ri + 1 < said.Length)
			_ranking = said[ri + 1];
		if (Array.IndexOf(said, "--patoq-board") is var bi && bi >= 0 && bi + 1 < said.Length)
			_board = said[bi + 1];
		if (Array.IndexOf(said, "--patoq-ask") is var qi && qi >= 0 && qi + 1 < said.Length)
			_asking = said[qi + 1];
		// This flag needs no value; it sets the night fields directly.
		if (said.Contains("--patoq-night")) { _nightOpen = 3; _nightReveal = true; }
		// An emblem already in the hand, shown without touching the disk.
		if (Array.IndexOf(said, "--patoq-emblem") is var ei && ei >= 0 && ei + 1 < said.Length
			&& Emblem.Read(said[ei + 1], out var tag, out var piece, out var name))
		{
			table.Overhear(PatoqLines.Emblem(circle, said[ei + 1]));
			_emblemPick = (tag, piece, name);
		}
		_chosen = circle; // shown as seated, so the buttons read as buttons
		return table;
	}
}
