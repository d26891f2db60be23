/*
 * Builds the main card shown for one cup and supplies the text and layout helpers it paints with.
 * MainBill picks one body for the card: a night score table, a round's table draw, a bracket
 * circle for a cup being played, or, when none of these apply, the reward steps with hidden tap
 * buttons over them. The buttons sit in `_stepTaps`, indexed by step slot: MainBill clears and
 * refills that array, and LayTap later sizes and shows each button once its step has been drawn.
 * WriteStep, WordsOver and Stacked share one measure, so the height that is checked is the height
 * that gets drawn. Under and Foot turn a cup's figures and state into the prize lines and the
 * status footer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class CupsView : Control
{
	/// <summary>
	/// Draws a step's two texts inside `face`. When Stacked reports that both fit on one line each,
	/// they are written at fixed fractions of the face height. Otherwise they are drawn as wrapped
	/// paragraphs at Stacked's sizes, with the block centred vertically.
	/// </summary>
	private void WriteStep(CanvasItem on, Rect2 face, CupsView.Step step, bool middle, bool drawn)
	{
		var (pad, big, small) = this.StepType(middle, drawn);
		var inset = face.Position.X + pad;
		var width = Mathf.Max(1f, face.Size.X - pad * 2f); // not below one pixel
		var faint = Kit.OnNavy;
		faint.A = 0.92f;
		// The room Stacked may fill is the face height less a margin of 1.2% of H.
		var stack = Stacked(step, width, big, small, face.Size.Y - this.H * 0.012f);
		if (stack is not (int g, int s, float blocked))
		{
			Write(on, Look.Bold, step.Big, big, Kit.OnNavy, inset, width,
				face.Position.Y + face.Size.Y * (middle ? (drawn ? 0.46f : 0.42f) : drawn ? 0.50f : 0.47f), HorizontalAlignment.Center);
			Write(on, Look.Serif, step.Small, small, faint, inset, width, face.Position.Y + face.Size.Y * (middle ? (drawn ? 0.78f : 0.72f) : drawn ? 0.82f : 0.78f), HorizontalAlignment.Center);
			return;
		}

		var before = Laid(Look.Bold, step.Big, g, width);
		var note = Laid(Look.Serif, step.Small, s, width);
		// Centres the block: with a face height of 100 and a block height of 80, the top edge sits
		// 10 below the face's top.
		var top = face.Position.Y + (face.Size.Y - blocked) / 2f;
		before.Draw(on.GetCanvasItem(), new Vector2(inset, top), Kit.OnNavy);
		// The gap of `s * 0.15` matches the gap in Stacked's Tall, so the drawn block is exactly
		// as high as the measured one.
		note.Draw(on.GetCanvasItem(), new Vector2(inset, top + before.GetSize().Y + s * 0.15f), faint);
	}

	/// <summary>
	/// Returns how many pixels the stacked step text runs past the face's usable height. It
	/// measures with the non-drawn sizes and unlimited room, so the size loops never shrink to make
	/// the text fit.
	/// </summary>
	private float WordsOver(CupsView.Step step, Rect2 face, bool middle)
	{
		var (pad, big, small) = this.StepType(middle, false);
		var stack = Stacked(step, Mathf.Max(1f, face.Size.X - pad * 2f), big, small, float.MaxValue);
		if (stack is not (_, _, float blocked))
		{
			return 0f; // nothing had to grow past the card's own floors
		}
		return Mathf.Max(0f, blocked - (face.Size.Y - this.H * 0.012f));
	}

	/// <summary>
	/// Returns the padding, big font size and small font size. For example, with H = 1000, a
	/// middle, non-drawn step gets (18, 58, 20).
	/// </summary>
	private (float, int, int) StepType(bool middle, bool drawn) => (this.H * (drawn ? 0.012f : 0.018f), Mathf.RoundToInt(this.H * (middle ? 0.058f : 0.042f)), Mathf.RoundToInt(this.H * 0.020f));

	/// <summary>
	/// Returns null when the big text fits on one line at Look.Fits's size and the small text fits
	/// at its floor size. Otherwise it picks the big and small sizes and returns them with their
	/// total height, which can still exceed `room` once both sizes reach their floors.
	/// </summary>
	private static (int, int, float)? Stacked(CupsView.Step step, float width, int big, int small, float room)
	{
		// Same sum that WriteStep draws: the big paragraph, a gap of 15% of the small size, then
		// the small paragraph.
		float Tall(int g, int s) => Laid(Look.Bold, step.Big, g, width).GetSize().Y + s * 0.15f + Laid(Look.Serif, step.Small, s, width).GetSize().Y;
		// The small text never drops below 85% of its size or below 8: a small size of 20 gives a
		// floor of 17.
		int floor = Mathf.Max(8, Mathf.RoundToInt(small * 0.85f));
		if (Laid(Look.Bold, step.Big, Look.Fits(Look.Bold, step.Big, big, width), width).GetLineCount() <= 1
			&& Look.Serif.GetStringSize(step.Small, HorizontalAlignment.Left, -1f, floor).X <= width)
		{
			// met flat: the line below centres
			return null;
		}

		// The big text never drops below 115% of the small size, so with a small size of 20 the
		// floor is 23.
		int bigFloor = Mathf.RoundToInt(small * 1.15f);

		var full = Look.Bold.GetStringSize(step.Big, HorizontalAlignment.Left, -1f, big).X;
		// The big size scales down to fit the width: big 58, full width 290 and width 200 give
		// floor(58*200/290) = 40, then max(23, 40) = 40.
		var need = full <= width ? big : Mathf.Max(bigFloor, Mathf.FloorToInt(big * width / full));
		var quiet = small;
		// The big text shrinks first. The small text only shrinks after the big text reaches its
		// floor and the block is still too tall.
		while (Tall(need, quiet) > room && need > bigFloor)
		{
			need--;
		}
		while (Tall(need, quiet) > room && quiet > floor)
		{
			quiet--;
		}

		return (need, quiet, Tall(need, quiet));
	}

	/// <summary>
	/// Each call builds a new paragraph that wraps at `width`, centred, in the direction Words.Rtl
	/// sets. Stacked measures by building several of these.
	/// </summary>
	private static TextParagraph Laid(Font font, string text, int size, float width)
	{
		var laid = new TextParagraph
		{
			Direction = Words.Rtl ? TextServer.Direction.Rtl : TextServer.Direction.Ltr, Width = width, Alignment = HorizontalAlignment.Center,
		};
		laid.AddString(text, font, size);
		return laid;
	}

	/// <summary>
	/// Moves a step's hidden tap button over the rect where the step was drawn and shows it. It
	/// does nothing for a negative slot, an empty slot or a freed button, or when the button
	/// already shows at this rect.
	/// </summary>
	private void LayTap(int slot, Rect2 at)
	{
		if (slot < 0 || _stepTaps[slot] is not { } tap || !GodotObject.IsInstanceValid(tap))
		{
			return;
		}
		if (tap.Visible && tap.Position == at.Position && tap.Size == at.Size)
		{
			return; // unchanged since the last draw
		}

		// The move runs through a deferred call, so it lands after the current draw rather than
		// inside it. Validity is checked again because the button can be freed before the call
		// runs.
		Callable.From(() =>
		{
			if (!GodotObject.IsInstanceValid(tap))
			{
				return;
			}

			tap.Position = at.Position;
			tap.Size = at.Size;
			tap.Visible = true;
		}).CallDeferred();
	}

	/// <summary>
	/// Maps a step to what tapping it does. Back and table steps only get an action when their Good
	/// resolves to a code, and any other thing or a null step gives null, so no tap button is made
	/// for it.
	/// </summary>
	private Action? Opens(Step? step) => step switch
	{
		{ Thing: Thing.Back } when Backs.Of(step.Value.Good) is { } code => () => this.AddChild(CardPage.OfBack(code)),
		{ Thing: Thing.Table } when Tables.Of(step.Value.Good) is { } code => () => TablePage.Open(this, code),
		{ Thing: Thing.Crowned } => () => this.OpenBadge("champion"),
		{ Thing: Thing.Finalist } => () => this.OpenBadge("finalist"),
		_ => null,
	};

	/// <summary>
	/// Stores the badge to show. The sash request only goes out when the session is signed in.
	/// </summary>
	private void OpenBadge(string badge)
	{
		this._badge = badge;

		if (Session.SignedIn)
		{
			this.Wire?.AskSash();
		}

		this.Again();
	}

	/// <summary>
	/// Builds the card as a pass-through control. The score table, the round draw and the circle
	/// shut each other out, and the step taps are only made when none of them is shown.
	/// </summary>
	private Godot.Control MainBill(CupSaid cup)
	{
		var card = this.Bill;
		var h = this.H;
		var w = card.Size.X;
		var ht = card.Size.Y;
		var pad = h * 0.05f;
		// A past entry is only looked up in the past view and for non-night cups. The cast to a
		// nullable makes FirstOrDefault yield null when no id matches.
		var past = this._past && !cup.IsNight
			? this.Wire?.Past.Where(p => p.Id == cup.Id).Select(p => (PastCup?)p).FirstOrDefault()
			: null;
		var night = cup.IsNight && cup.State is "playing" or "done" && this.Wire?.NightScores(cup.Id) is { Rows.Count: > 0 } scores
			? scores
			: null;
		var draw = !cup.IsNight && !this._past && this._drawOf == cup.Id && this.Wire?.DrawOf(cup.Id) is { Tables.Count: > 0 } drawn
			? drawn
			: null;
		var circled = !cup.IsNight && !this._past && cup.State == "playing";
		var understand = !cup.IsNight && !circled && (cup.State == "done" || this._past);
		// A cup being played shows its bracket circle instead, even when a draw was found.
		if (circled)
		{
			draw = null;
		}

		// The body area sits inside the side padding, between a header of 17.5% of H and a footer
		// of 22.3% of H.
		var room = new Rect2(pad, h * 0.175f, w - pad * 2f, ht - h * 0.175f - h * 0.223f);
		var name = Mathf.RoundToInt(h * 0.066f);
		// The title size starts at 6.6% of H and drops by 2 while it is wider than the card less
		// its padding, stopping once it is at or below 4.4% of H. With H = 1000 it goes 66, 64, …
		// and stops by 44 at the latest.
		while (name > h * 0.044f && Look.Title(name).GetStringSize(cup.Shown, HorizontalAlignment.Left, -1f, name).X > w - pad * 2f)
		{
			name -= 2;
		}

		var foyer = new Control { Position = card.Position, Size = card.Size, MouseFilter = MouseFilterEnum.Pass };

		var art = new Drawn { Size = card.Size, MouseFilter = MouseFilterEnum.Ignore };
		var prizeMark = cup.Prize;
		if (prizeMark is not null && Tables.Of(prizeMark.Good) is { } careerTable)
		{
			Brought.For(art, Tables.Fetch(careerTable));
		}

		// The card's face is painted by its own painter, which holds what the card was built from.
		var face = new hv { drz = this, wire = this.Wire, cup = cup, past = past, scores = night, draw = draw, circled = circled, room = room, h = h, pad = pad, name = name };
		art.Paint = face.DrawFlowLine;

		foyer.AddChild(art);

		// The share button sits in the top corner, on the right under RTL and on the left
		// otherwise.
		if (this.Shareable(cup))
		{
			var dia = h * 0.08f;
			var roundId = cup.Id;
			foyer.AddChild(Round("share", "share this tournament", dia, new Vector2((Words.Rtl ? w - h * 0.055f : h * 0.055f) - dia / 2f, h * 0.05f - dia / 2f), new ShareToggle { id = roundId, card = face }.Toggle));
		}

		this.AddLeave(foyer, cup, w);

		// Clearing drops buttons from the previous build, so LayTap never places them. Slots 0, 1
		// and 2 match the pay, before and prize steps.
		Array.Clear(this._stepTaps);
		if (past is null && night is null && draw is null && !circled)
		{
			var (pay, before, prize) = Steps(cup);
			var opens = new[] { this.Opens(pay), this.Opens(before), this.Opens(prize) };
			for (var i = 0; i < opens.Length; i++)
			{
				if (opens[i] is not { } opener)
				{
					continue;
				}

				// Each button starts hidden with zero size. LayTap gives it its rect once the step
				// is painted.
				var tap = Bare(new Rect2(Vector2.Zero, Vector2.Zero));
				tap.Visible = false;
				tap.Pressed += () =>
				{
					opener();
				};
				foyer.AddChild(tap);
				this._stepTaps[i] = tap;
			}
		}

		if (night is not null)
		{
			foyer.AddChild(this.ScoreRows(cup, night, room));
		}
		else if (draw is not null)
		{
			foyer.AddChild(this.RoundRows(draw, room));
		}
		else if (circled)
		{
			var bill = Mathf.Min(room.Size.X, room.Size.Y);
			foyer.AddChild(new CupCircle { Mini = true, Position = room.Position + (room.Size - new Vector2(bill, bill)) / 2f, Size = new Vector2(bill, bill), H = h, Cup = cup,
				Bracket = this.Wire?.BracketOf(cup.Id), State = this.CircleOf(cup.Id), Opened = new CircleOpener { id = cup.Id, card = face }.Open });
		}

		// A finished cup, or any cup in the past view, gets a "bracket" pill at the top of the
		// body area: at its left edge under RTL, at its right edge otherwise.
		if (understand)
		{
			var bracketId = cup.Id;
			var dia = h * 0.052f;
			var wide = h * 0.17f;
			var chart = Bare(new Rect2(new Vector2(Words.Rtl ? room.Position.X : room.End.X - wide, room.Position.Y), new Vector2(wide, dia)));
			var chartWords = Words.T("bracket");
			var chartSize = Mathf.RoundToInt(h * 0.026f);
			var pill = new CirclePill { says = chartWords, size = chartSize, id = bracketId, card = face };
			chart.AddChild(new Drawn { Size = chart.Size, MouseFilter = MouseFilterEnum.Ignore, Paint = pill.DrawPill });
			chart.Pressed += pill.Open;
			foyer.AddChild(chart);
		}

		// The bottom strip starts 14% of H above the card's bottom. The dial fills one half, a
		// 1-pixel painter marks the centre, and the action fills the other half, mirrored under
		// RTL.
		var y = ht - h * 0.14f;
		var right = w * 0.47f;
		var inset = pad * 1.3f;
		var placing = new Drawn { Position = new Vector2(Words.Rtl ? w - right : inset, y), Size = new Vector2(right - inset, h * 0.1f), MouseFilter = MouseFilterEnum.Ignore };
		placing.Paint = face.DrawDial;
		foyer.AddChild(placing);
		this._ticking.Add(placing);

		var middle = new Drawn { Position = new Vector2(w / 2f, y), Size = new Vector2(1f, h * 0.1f), MouseFilter = MouseFilterEnum.Ignore };
		middle.Paint = face.DrawWire;
		foyer.AddChild(middle);
		var across = right - inset - pad * 0.3f;
		var ask = new Rect2(Words.Rtl ? inset : w - inset - across, y, across, h * 0.1f);
		// While a push request is pending for this cup, its prompt takes the action button's
		// place.
		if (this._askPush == cup.Id)
		{
			this.AddAskPush(foyer, ask);
		}
		else
		{
			this.AddAction(foyer, ask, cup.IsNight ? this.NightAction(cup) : this.Action(cup));
		}

		return foyer;
	}

	/// <summary>
	/// Draws the crown at 36% of the area's height and the winners line at 82%. A "-" for either
	/// winner gives a plain "finished", and only the named line is passed to Write with fitting
	/// turned on.
	/// </summary>
	private void DrawTaken(CanvasItem on, Rect2 room, PastCup past)
	{
		var across = room.Position.X + room.Size.X / 2f;
		DrawCrownPiece(on, new Vector2(across, room.Position.Y + room.Size.Y * 0.36f), this.H * 0.2f, 1f);
		var unnamed = past.First == "-" || past.Second == "-";
		var says = unnamed ? Words.T("finished") : Words.T("{0} and {1} won it", past.First, past.Second);
		PatoqView.Write(on, Look.Bold, says, Mathf.RoundToInt(this.H * 0.036f), Kit.PaperInk, room.Position.X, room.Size.X, room.Position.Y + room.Size.Y * 0.82f, HorizontalAlignment.Center, !unnamed);
	}

	/// <summary>
	/// Returns a headline and a detail line. A past run returns the played and place figures with
	/// an empty detail.
	/// </summary>
	private (string, string) Under(CupSaid cup, PastCup? past, bool played)
	{
		if (past is { } run)
		{
			return (Words.T("{0} played, {1} a place", run.Played, run.Entry), string.Empty);
		}

		var night = cup.IsNight;
		var empty = night ? cup.Entered < 8 : cup.Plays == 0;
		// An empty cup counts at its cap. A night cup is empty below 8 entries and any other cup
		// with no plays, so an entry of 100 with a cap of 16 and no plays gives a pot of 1600.
		var counted = night ? (empty ? cup.Cap : cup.Entered) : (empty ? cup.Cap : cup.Plays);
		var pot = Words.T("a prize pot of {0}", (long)cup.Entry * counted);
		var head = cup.Farr > 0 ? Words.T("{0} · {1}", pot, Words.T("a farr pool of {0} for everyone who plays", cup.Farr)) : pot;
		var lines = new List<string>();
		if (played)
		{
			if (!night)
			{
				lines.Add(cup.Takes(counted));
			}
			else
			{
				var shares = NightPay.Shares(counted);
				// Each share is a percentage of the whole plus what JarTo adds for it: a whole of
				// 1600 and a share of 50 give 800 plus the jar part. The line only appears when at
				// least three places are paid.
				var whole = (long)cup.Entry * counted;
				if (shares.Count > 2)
				{
					lines.Add(Words.T("the first takes {0}, the second {1}, the third {2}",
						whole * shares[0] / 100L + cup.JarTo(shares[0]),
						whole * shares[1] / 100L + cup.JarTo(shares[1]),
						whole * shares[2] / 100L + cup.JarTo(shares[2])));
				}
			}
		}

		var prize = cup.Prize;
		if (prize is not null)
		{
			lines.Add(night
				? Words.T("numbers {0} and {1} of {2} for its first and second, if {3} enter", prize.Low, prize.High, PrizeName(prize.Good), prize.Least)
				: prize.Table
					? Words.T("{0}, numbered, for each of the four at the final table, if {1} play", PrizeName(prize.Good), prize.Least)
					: Words.T("the numbered prize is given if {0} play", prize.Least));
		}

		if (cup.Prize is { Next: { Length: > 0 } } later)
		{
			lines.Add(Words.T("the nights after: {0}", string.Join(Words.T(", "), later.Next.Select(PrizeName))));
		}

		if (empty && cup.State is "soon" or "open")
		{
			lines.Add(Words.T("the prizes of a full one"));
		}

		if (cup.FromJar > 0L)
		{
			lines.Add(Words.T("{0} from the jar, shared like the pot", Words.N(cup.FromJar)));
		}

		if (night)
		{
			var paid = NightPay.Shares(counted).Count;
			if (paid > 3)
			{
				lines.Add(Words.T("{0} more places are paid", paid - 3));
			}
			if (!played)
			{
				lines.Add(Words.T("nobody is knocked out: play table after table until the window closes"));
			}
		}
		else
		{
			if (cup.Jar)
			{
				lines.Add(Words.T("its champions take the weekly jar as well"));
			}
			if (cup.Stays && !this.Shelem)
			{
				lines.Add(Words.T("partners are drawn in round one and stay together to the final"));
			}
			if (cup.Naras)
			{
				lines.Add(Words.T("its tables play naras and saras: the hakem may call a round with no hokm"));
			}
			if (this.Shelem)
			{
				var to = cup.TablesTo == cup.FinalTo
					? Words.T("every game to {0} points", cup.TablesTo)
					: Words.T("tables to {0} points, the final to {1}", cup.TablesTo, cup.FinalTo);
				// Under Shelem the points line goes first, and the partners line is put second
				// here because the earlier partners line is skipped for Shelem.
				lines.Insert(0, cup.Jokers ? to + "  ·  " + Words.T("with jokers") : to);
				if (cup.Stays)
				{
					lines.Insert(1, Words.T("partners are drawn in round one and stay together to the final"));
				}
			}
			else if (cup.Hands > 0)
			{
				lines.Add(Words.T("games are played to {0}", cup.Hands));
			}

			if (this.Pasur)
			{
				lines.Add(Words.T("one against one, to 62 a table; {0} tables in the first round, halving to the final", Math.Max(1, cup.Cap / 2)));
			}
			else if (this.Khabis)
			{
				lines.Add(cup.Rounds == 1
					? Words.T("one table of four, each alone: the final is the whole of it")
					: Words.T("tables of four, each alone; only each table's winner goes on; {0} tables in the first round", Math.Max(1, cup.Cap / 4)));
			}
			else
			{
				lines.Add(cup.Rounds == 1
					? Words.T("one table of four: the final is the whole of it")
					: Words.T("{0} tables in the first round, halving to the final", Math.Max(1, cup.Cap / 4)));
			}
		}

		// Only the first two lines are kept, so the order lines are added in decides which show.
		return (head, string.Join("  ·  ", lines.Take(2)));
	}

	/// <summary>
	/// True when the text, at the size Look.Fits picks for it, is no wider than `width`, with half
	/// a pixel of slack.
	/// </summary>
	private static bool OneLine(string text, int size, float width) =>
		Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, Look.Fits(Look.Bold, text, size, width)).X <= width + 0.5f;

	/// <summary>
	/// Returns a heading, the big text and a side text. The checks run in order: the past view
	/// first, then a rest entry for this cup, then the cup's state, and any unlisted state reads
	/// "called off".
	/// </summary>
	private (string, string, string) Foot(CupSaid cup)
	{
		var now = DateTime.UtcNow;
		var inCount = Words.T("{0} of {1} in", cup.Entered, cup.Cap);
		if (this._past)
		{
			return (string.Empty, Words.T("finished"), MyClock.Day(DateOnly.FromDateTime(MyClock.There(cup.Starts)), false));
		}

		if (CupRest.Now is { } rest && rest.Cup == cup.Id)
		{
			return (CupRest.Heading(rest), CupRest.Big(rest), inCount);
		}

		switch (cup.State)
		{
			case "soon":
				return (Words.T("entries open in"), Span(cup.Opens - now), inCount);
			case "open":
				if (!cup.Fills)
				{
					return cup.Starts > now
						? (Words.T("starts in"), Span(cup.Starts - now), inCount)
						: (string.Empty, Words.T("starting"), inCount);
				}
				// A cup that fills shows its entry count in the big slot and says "starting" once
				// no free places remain.
				return (string.Empty, inCount, cup.Free <= 0 ? Words.T("starting") : Words.T("starts when {0} more are in", cup.Free));
			case "playing":
				return cup.IsNight && cup.Closes > now
					? (Words.T("closes in"), Span(cup.Closes - now), inCount)
					: (string.Empty, Words.T("being played"), inCount);
			case "done":
				return (string.Empty, Words.T("finished"), inCount);
			default:
				return (string.Empty, Words.T("called off"), inCount);
		}
	}

	/// <summary>
	/// Rows that fit below a heading of 5% of H at 3.5% of H each, never fewer than 3. With H =
	/// 1000 and a height of 400, that is floor(350/35) = 10.
	/// </summary>
	private int RowsIn(Rect2 room) => Math.Max(3, Mathf.FloorToInt((room.Size.Y - this.H * 0.05f) / (this.H * 0.035f)));

	/// <summary>
	/// Tables are sorted by BenchOrder, then by number, and cut to what fits. The row height is the
	/// smaller of 4.3% of H and an even share of the space left.
	/// </summary>
	private Godot.Control RoundRows(WiredTable.RoundDraw draw, Rect2 room)
	{
		var me = Lines.Handle(Session.Name);
		var shown = draw.Tables
			.OrderBy(bench => BenchOrder(bench, me))
			.ThenBy(bench => bench.Number)
			.Take(this.RowsIn(room))
			.ToList();
		var h = this.H;
		var head = h * 0.05f;
		var high = Mathf.Min(h * 0.043f, (room.Size.Y - head) / shown.Count);
		return new Drawn
		{
			Position = room.Position, Size = room.Size, MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, size) => PaintRounds(on, size, draw, me, shown, head, high),
		};
	}

	private Godot.Control ScoreRows(CupSaid cup, WiredTable.NightTable table, Rect2 room)
	{
		var me = Lines.Handle(Session.Name);
		var shown = table.Rows.Take(this.RowsIn(room)).ToList();
		var mine = table.Rows.FirstOrDefault(row => row.Handle == me);
		// A placed player outside the cut replaces the last shown row. With no row of their own,
		// `mine` has Place 0 and nothing is swapped.
		if (mine.Place > 0 && !shown.Contains(mine))
		{
			shown[shown.Count - 1] = mine;
		}

		var h = this.H;
		var head = h * 0.05f;
		var high = Mathf.Min(h * 0.043f, (room.Size.Y - head) / shown.Count);
		var rows = new Drawn { Position = room.Position, Size = room.Size, MouseFilter = MouseFilterEnum.Ignore };
		rows.Paint = (on, size) =>
		{
			var now = DateTime.UtcNow;
			// The title is rebuilt on every paint from the current time, so the closing countdown
			// stays up to date.
			var title = cup.State == "playing"
				? now < cup.Closes
					? Words.T("{0} · {1}", Words.T("table of scores"), Words.T("closes in {0}", Span(cup.Closes - now)))
					: Words.T("{0} · {1}", Words.T("table of scores"), Words.T("the last tables are being played"))
				: Words.T("table of scores");
			Write(on, Look.Bold, title, Mathf.RoundToInt(h * 0.026f), Tiles.Cobalt, 0f, size.X, head * 0.7f, HorizontalAlignment.Center);
			var big = Mathf.RoundToInt(high * 0.56f);
			var small = Mathf.RoundToInt(high * 0.44f);
			var place = size.X * 0.1f;
			var points = size.X * 0.14f;
			var games = size.X * 0.3f;
			// Place takes 10% of the width, points 14% and games 30%. The handle gets the rest,
			// less the MiddleTop fraction.
			var handle = size.X - place - points - games - size.X * MiddleTop;
			for (var r = 0; r < shown.Count; r++)
			{
				var row = shown[r];
				// An empty name never counts as the player's own row.
				var isMine = me.Length > 0 && row.Handle == me;
				var band = new Rect2(0f, head + high * r + high * 0.06f, size.X, high * 0.88f);
				// The player's row gets an 18% cobalt band, and other odd rows a faint 5% stripe.
				if (isMine)
				{
					var tint = Tiles.Cobalt;
					tint.A = 0.18f;
					on.DrawRect(band, tint);
				}
				else if (r % 2 == 1)
				{
					var tint = Tiles.Cobalt;
					tint.A = 0.05f;
					on.DrawRect(band, tint);
				}

				// Every cell in a row shares a baseline at 68% of the row height.
				var baseline = head + high * r + high * 0.68f;
				var ink = isMine ? Tiles.Cobalt : Tiles.Ink;
				Cell(Words.N(row.Place), Look.Bold, big, ink, 0f, place, HorizontalAlignment.Center, false);
				Cell(row.Handle, Look.Serif, big, ink, place, handle, HorizontalAlignment.Left, true);
				Cell(Words.T("{0} games, {1} won", row.Games, row.Won), Look.Serif, small, Tiles.InkSoft, place + handle, games, HorizontalAlignment.Right, false);
				Cell(Words.N(row.Points), Look.Bold, big, ink, size.X - points, points, HorizontalAlignment.Center, false);

				void Cell(string text, Font font, int fontSize, Color color, float x, float width, HorizontalAlignment align, bool fit) =>
					Write(on, font, text, fontSize, color, x, width, baseline, align, fit);
			}
		};
		this._ticking.Add(rows);
		return rows;
	}

	/// <summary>How a round's table sorts for the player: see <see cref="TablesShelf.Order"/>.</summary>
	private static int BenchOrder(Bench bench, string me) => new TablesShelf { me = me }.Order(bench);

	/// <summary>Paints a round's tables through <see cref="TablesShelf.DrawShelf"/>.</summary>
	private void PaintRounds(CanvasItem on, Vector2 size, WiredTable.RoundDraw draw, string me, List<Bench> shown, float head, float high) =>
		new TablesShelf { me = me, draw = draw, h = this.H, head = head, high = high, shown = shown }.DrawShelf(on, size);
}
