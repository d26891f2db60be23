using System;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;
using static Quamevel.Hokm.Words;

namespace Quamevel.Hokm;

public partial class CupsView : Control
{
	private Sift _sift;
	private int _slid;
	private Vector2? _pressAt;
	private bool _swiped;
	private string _badge;
	private long? _sharing;
	private bool _copied;

	/// <summary>Where a night's shared link points.</summary>
	public const string CupAt = "https://cups.example/cup/";

	/// <summary>The proportions behind every card - all of them read off the height.</summary>
	private const float MiddleFace = 0.185f, MiddleTop = 0.04f, SideFace = 0.39f, SideTop = 0.26f, PodiumFoot = 0.975f, BandFrom = 0.55f, BandTo = 0.75f;

	/// <summary>The night a push notification is to be asked for.</summary>
	private long? _askPush;

	/// <summary>Whether the push ask has already been set up.</summary>
	private bool _askShown;
	private const double AskEvery = 20d;
	private WiredTable _wire;
	private long? _chosen;
	private double _sinceAsked;
	private long? _scoresOf, _drawOf;
	private double _sinceDraw;

	/// <summary>The night whose own page is open over the bills.</summary>
	private long? _circleOpen;

	/// <summary>Seconds between two asks for a night's bracket.</summary>
	private const double DrawEvery = 5d;

	/// <summary>Whether the past nights are shown rather than the current ones.</summary>
	private bool _past;
	private double _sinceTick;
	private int? _restLeft;

	/// <summary>Whether the night named on the command line has already been entered.</summary>
	private bool _enteredFromTheCommandLine;

	private float BillTop => H * MiddleFace;
	private float BillHigh => H * 0.72f + Extra;
	/// <summary>
	/// The middle bill takes about half the width but never less than 0.8 of the height nor more
	/// than the full height, so it keeps a card shape on both narrow and wide screens.
	/// </summary>
	private float BillWide => Mathf.Clamp(W * 0.48f, H * 0.8f, H);
	private float SideWide => BillWide * 0.6f;
	private float Between => H * 0.035f;
	private Rect2 Bill => new((W - BillWide) / 2f, BillTop, BillWide, BillHigh);
	private Rect2 Side(int places)
	{
		var side = BillHigh * 0.9f;
		// The distance from the centre to a side bill's centre: half the middle bill, one gap,
		// half a side bill, then one more side width and gap for each place beyond the first. So
		// places ±1 sit beside the middle bill and ±2 one slot further out.
		var across = BillWide / 2f + Between + SideWide / 2f + (Math.Abs(places) - 1) * (SideWide + Between);
		// The sign of places picks the side and is flipped for right-to-left, so the next night
		// always lies on the reading-forward side. Side bills are 90% of the middle one's height
		// and centred on it vertically.
		return new Rect2(W / 2f + Math.Sign(places) * (Rtl ? -1 : 1) * across - SideWide / 2f, BillTop + (BillHigh - side) / 2f, SideWide, side);
	}

	/// <summary>Marks the page as out of date, so it is built again from what the wire already holds.</summary>
	private void Again()
	{
		// Setting the drawn mark one below the wire's version makes the two differ, so the next
		// check treats the page as stale and builds it again without asking the house for anything
		// new.
		if (Wire is { } w) _drawn = w.CupsVersion - 1;
	}

	private void Build()
	{
		Lay();
		if (_circleOpen is { } circled && Wire is { } w)
		{
			// A past night arrives in another shape, so it is turned into a CupSaid through Said
			// before its page can be opened.
			var cup = w.Cups.FirstOrDefault(cup => cup.Id == circled) ?? w.Past.Where(each => each.Id == circled).Select(Said).FirstOrDefault();
			if (cup is not null)
				AddChild(new CupCircle
				{
					Size = Size,
					H = H,
					Safe = Safe,
					Cup = cup,
					Bracket = w.BracketOf(circled),
					State = CircleOf(circled),
					Closed = () => { _circleOpen = null; Again(); },
				});
		}
		// an honour's own page, on top of the night it came from:
		if (_badge is { } id)
		{
			var badge = Wire?.Sash?.Badges.FirstOrDefault(badge => badge.Id == id);
			// A badge not found in the sash falls back to the seals worn this session, and to the
			// default step when neither has it.
			var step = badge is { Id: not null } row ? row.Step : Session.SealsWorn.Where(seal => seal.Name == id).Select(seal => seal.No).FirstOrDefault();
			var card = new BadgeCard { Position = Kit.Page(Size).Position, Size = Kit.Page(Size).Size, Badge = id, Step = step, Wire = Wire };
			card.Closed += () => { _badge = null; Again(); };
			AddChild(card);
		}
	}

	/// <summary>Clear everything and lay the page out again.</summary>
	private void Lay()
	{
		// Every child is freed, so nothing built earlier may be kept by reference across a
		// rebuild; the tickers are cleared with them.
		foreach (Node child in GetChildren()) child.QueueFree();
		_ticking.Clear();
		QueueRedraw();
		AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed), "the door"));
		AddChild(Kit.Purse(H, W, Safe, Session.Purse, () => EmitSignal(SignalName.Purse), true));
		var left = Kit.BackAt(H, Safe).X + Kit.BackSize(H).X;
		AddChild(Kit.Title("Tournaments", H, Safe, Kit.PurseRect(H, W, Safe, Session.Purse, true).Position.X - left - H * 0.08f));
		AddChips();
		AddJar();
		var wire = Wire;
		// nothing heard yet - or the house could not be reached:
		if (wire is not { CupsHeard: true })
		{
			Quiet(wire?.HungUp == true || wire?.Unreached == true ? "the house did not answer" : "asking the house about its tournaments");
			return;
		}
		// Current nights put the active ones first, then filling ones ahead of all timed ones
		// (MinValue sorts first), then by start time.
		var night = _past ? wire.Past.Select(Said).ToList() : wire.CupsOf(Pasur, Khabis, Shelem).OrderBy(cup => cup.Active ? 0 : 1).ThenBy(cup => cup.Filling ? DateTime.MinValue : cup.Starts).ToList();
		// --cups-enter <id> - how a run with no player at it still puts one in, for two machines to meet in:
		var args = Launch.Said;
		var enter = Array.IndexOf(args, "--cups-enter");
		// The entry happens at most once per page and only for an open night the player is not
		// already in, so rebuilds cannot enter it twice.
		if (!_enteredFromTheCommandLine && enter >= 0 && enter + 1 < args.Length && long.TryParse(args[enter + 1], out var wanted) && wire.Cups.Any(cup => cup.Id == wanted && cup.State == "open" && !cup.Mine))
		{
			_enteredFromTheCommandLine = true;
			_chosen = wanted;
			wire.EnterCup(wanted);
		}
		// --ask-push - how a run with no human at it still asks the house to message one, for tests of the push to use:
		if (!_askShown && args.Contains("--ask-push"))
		{
			var soon = night.FirstOrDefault(cup => cup is { State: "open", IsNight: false, Filling: false });
			if (soon is not null) { _askShown = true; _chosen = soon.Id; _askPush = soon.Id; }
		}
		// a night asked for from outside the page, such as by a shared link:
		if (Ask is { } opened)
		{
			// The filter is reset to all so the night asked for is not hidden by the chip that is
			// lit.
			if (night.Any(cup => cup.Id == opened)) { _chosen = opened; _sift = Sift.All; }
			// The ask is used up even when no such night is listed, so it never lingers to take
			// hold on a later build.
			Ask = null;
		}
		var shown = _past ? night : night.Where(Sifted).ToList();
		if (shown.Count == 0)
		{
			// With nothing shown, the bracket and score asks are let go, so a night that reappears
			// is asked about afresh.
			_scoresOf = null;
			_drawOf = null;
			_order.Clear();
			// definitively empty - not merely unheard, which is a question the house was never asked:
			Quiet(_past ? wire.PastHeard ? "no tournament has finished yet" : "asking the house about its tournaments" : _sift != Sift.All ? "no tournament like that right now" : "no tournament right now. the house sets them, and they show here");
			return;
		}
		// keep the chosen night while it is still shown, otherwise pick again:
		if (_chosen is null || shown.All(cup => cup.Id != _chosen))
		{
			// the first night entered already, else the first open one, else the first of all:
			_chosen = (shown.FirstOrDefault(cup => cup.Mine && cup.Active) ?? shown.FirstOrDefault(cup => cup.State == "open") ?? shown[0]).Id;
		}
		// The order is what Go and Choose step through; it must match the shown list exactly, or a
		// swipe lands on the wrong night.
		_order = [.. shown.Select(cup => cup.Id)];
		var i = shown.FindIndex(cup => cup.Id == _chosen);
		var looked = shown[i];
		// a bracket is asked for once for a playing tournament that is not a points night:
		if (looked is { IsNight: false, State: "playing" } && !_past)
		{
			if (_drawOf != looked.Id)
			{
				// a fresh night starts from nothing and counts again from zero - never the old one's left-overs:
				_drawOf = looked.Id;
				_sinceDraw = 0;
				wire.AskBracket(looked.Id);
			}
		}
		else _drawOf = null;
		if (looked.IsNight && !_past)
		{
			// Scores are asked once per night looked at; building again for the same night does
			// not ask again.
			if (_scoresOf != looked.Id) { _scoresOf = looked.Id; wire.AskScores(looked.Id); }
		}
		else _scoresOf = null;
		var stack = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore };
		AddChild(stack);
		// the bills either side first, below the one that's looked at:
		for (var off = -2; off <= 2; off++) if (off != 0 && i + off >= 0 && i + off < shown.Count)
				stack.AddChild(SideBill(shown[i + off], Side(off)));
		stack.AddChild(MainBill(looked));
		// the sheet goes over the bill it was asked for from - taken away the moment there's nothing to put in it:
		if (_sharing is { } sharedId && sharedId == looked.Id && Shareable(looked)) AddChild(ShareSheet(looked));
		else _sharing = null;
		if (_slid != 0)
		{
			// The stack starts 45% of a bill's width off to the side it came from, at 40% opacity,
			// then eases back to place, giving a slide-in.
			stack.Position = new Vector2(_slid * (Rtl ? -1 : 1) * BillWide * 0.45f, 0);
			stack.Modulate = new Color(1, 1, 1, 0.4f);
			var settle = stack.CreateTween().SetParallel();
			settle.TweenProperty(stack, "position:x", 0f, 0.24).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
			settle.TweenProperty(stack, "modulate:a", 1f, 0.18);
			// Clearing the slide here keeps a later rebuild that does not come from a move from
			// sliding again.
			_slid = 0;
		}
		AddDots(shown.Count, i);
	}

	private bool Sifted(CupSaid cup) => _sift switch
	{
		Sift.Soon => cup.State == "open" && (cup.Fills || cup.Starts - DateTime.UtcNow < TimeSpan.FromHours(1)),
		Sift.Mine => cup.Mine,
		Sift.Special => cup.Prize != null,
		_ => cup.Active,
	};

	private void Quiet(string words)
	{
		var card = Bill;
		var h = H;
		AddChild(new Drawn
		{
			Position = card.Position,
			Size = card.Size,
			MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, s) =>
			{
				Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f);
				DrawCrownPiece(on, new Vector2(s.X / 2f, s.Y * 0.36f), h * 0.2f, 0.45f);
			},
		});
		AddChild(Look.Text(words, new Rect2(card.Position.X + H * 0.06f, card.Position.Y + card.Size.Y * 0.5f, card.Size.X - H * 0.12f, H * 0.14f), Mathf.RoundToInt(H * 0.028f), Tiles.InkSoft));
	}

	/// <summary>Moves the given number of nights along.</summary>
	private void Go(int places)
	{
		var at = _chosen is { } id ? _order.IndexOf(id) : -1;
		// A step that would run off either end is ignored rather than wrapping round.
		if (at < 0 || at + places < 0 || at + places >= _order.Count) return;
		Choose(_order[at + places]);
	}

	/// <summary>Looks at another night, sliding in from the side it lies on.</summary>
	private void Choose(long id)
	{
		var from = _chosen is { } old ? _order.IndexOf(old) : -1;
		var into = _order.IndexOf(id);
		// The slide only has a direction when both nights are in the current order; otherwise
		// there is no slide.
		_slid = from < 0 || into < 0 ? 0 : Math.Sign(into - from);
		_chosen = id;
		Again();
	}

	/// <summary>A horizontal swipe over the bills moves to the next or previous night.</summary>
	public override void _Input(InputEvent input)
	{
		// Swipes are ignored while a night's own page is open over the bills.
		if (input is not InputEventMouseButton { ButtonIndex: MouseButton.Left } tap || !IsVisibleInTree() || _circleOpen is not null) return;
		var point = tap.GlobalPosition - GlobalPosition;
		if (tap.Pressed)
		{
			// remember where the press began, when it is on the bills:
			_swiped = false;
			// A press outside the band of the bills leaves no start, so the release that follows
			// cannot count as a swipe.
			_pressAt = point.Y >= BillTop && point.Y <= BillTop + BillHigh ? point : null;
			return;
		}
		if (_pressAt is not { } start) return;
		_pressAt = null;
		var end = point - start;
		// A swipe must travel at least 0.09 of the height across and be at least 1.5 times wider
		// than tall; for example, at a height of 1000 it needs 90 across, and a move of 100 across
		// by 80 down does not count.
		if (Mathf.Abs(end.X) < H * 0.09f || Mathf.Abs(end.X) < Mathf.Abs(end.Y) * 1.5f || _order.Count < 2) return;
		_swiped = true;
		// Swiping left goes forward, and the direction is reversed for right-to-left.
		Go((end.X < 0 ? 1 : -1) * (Rtl ? -1 : 1));
	}

	/// <summary>The filter chips above the bills.</summary>
	private void AddChips()
	{
		(string Word, bool Lit, Action Pressed)[] sifts =
		[
			("all", !_past && _sift == Sift.All, () => Turn(Sift.All)),
			("starting soon", !_past && _sift == Sift.Soon, () => Turn(Sift.Soon)),
			("I am in", !_past && _sift == Sift.Mine, () => Turn(Sift.Mine)),
			("special", !_past && _sift == Sift.Special, () => Turn(Sift.Special)),
			("past", _past, () => { if (_past) return; _past = true; _chosen = null; _slid = 0; Wire?.AskPast(); Again(); }),
		];
		var font = Mathf.RoundToInt(H * 0.025f);
		var h = H * 0.056f;
		var gap = H * 0.014f;
		var at = Kit.BackAt(H, Safe).X;
		var y = H * 0.118f;
		// laid out from the start side, mirrored for right-to-left:
		foreach (var (words, lit, pressed) in sifts)
		{
			var says = T(words);
			var width = Look.Serif.GetStringSize(says, HorizontalAlignment.Left, -1, font).X + H * 0.075f;
			var button = Bare(new Rect2(Rtl ? W - at - width : at, y, width, h));
			button.Pressed += pressed;
			var chip = new Drawn { Size = button.Size, MouseFilter = MouseFilterEnum.Ignore };
			chip.Paint = (on, s) =>
			{
				var face = new StyleBoxFlat
				{
					BgColor = lit ? Tiles.Cream : Kit.EnamelNavy with { A = 0.72f },
					BorderColor = Tiles.Gold,
					AntiAliasing = true,
				};
				face.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(s.Y * 0.05f)));
				face.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2));
				on.DrawStyleBox(face, new Rect2(Vector2.Zero, s));
				Write(on, lit ? Look.Bold : Look.Serif, says, font, lit ? Kit.EnamelNavy : Kit.OnNavy, s.Y * 0.3f, s.X - s.Y * 0.6f, s.Y * 0.66f, HorizontalAlignment.Center);
			};
			button.AddChild(chip);
			AddChild(button);
			at += width + gap;
		}
	}

	/// <summary>The jar's chip - how much it holds, when there is anything in it.</summary>
	private void AddJar()
	{
		// The jar chip is left out for past nights and whenever the jar holds nothing or has not
		// been heard.
		if (_past || Wire?.JarFree is not { } free || free <= 0) return;
		var number = N(free);
		var label = T("the jar");
		var font = Mathf.RoundToInt(H * 0.026f);
		var small = Mathf.RoundToInt(H * 0.016f);
		var h = H * 0.056f;
		var y = H * 0.118f;
		var width = Mathf.Max(Look.Bold.GetStringSize(number, HorizontalAlignment.Left, -1, font).X, Look.Serif.GetStringSize(label, HorizontalAlignment.Left, -1, small).X);
		// The chip width is the picture (about its own height), the wider of the number and the
		// label, and some padding.
		var full = h * 1.05f + width + H * MiddleTop;
		var at = Rtl ? Safe + H * 0.03f : W - Safe - H * 0.03f - full;
		var jar = Tiles.Cups("jar");
		var chip = new Drawn { Position = new Vector2(at, y), Size = new Vector2(full, h), MouseFilter = MouseFilterEnum.Ignore };
		chip.Paint = (on, s) =>
		{
			var face = new StyleBoxFlat
			{
				BgColor = Kit.EnamelNavy with { A = 0.72f },
				BorderColor = Tiles.Gold,
				AntiAliasing = true,
			};
			face.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(s.Y * 0.05f)));
			face.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2));
			on.DrawStyleBox(face, new Rect2(Vector2.Zero, s));
			var pot = s.Y * 0.86f;
			var pict = Rtl ? s.X - s.Y * 0.3f - pot : s.Y * 0.3f;
			if (jar is { })
			{
				var wide = pot * jar.GetWidth() / jar.GetHeight();
				on.DrawTextureRect(jar, new Rect2(pict + (pot - wide) / 2, (s.Y - pot) / 2, wide, pot), false);
			}
			var text = Rtl ? s.Y * 0.3f : pict + pot + H * 0.008f;
			var room = s.X - pot - s.Y * 0.6f - H * 0.008f;
			Write(on, Look.Bold, number, font, Tiles.Gold, text, room, s.Y * 0.52f, Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left);
			Write(on, Look.Serif, label, small, Kit.OnNavy, text, room, s.Y * 0.86f, Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left);
		};
		AddChild(chip);
	}

	/// <summary>Switches to another filter and starts again from its first night.</summary>
	private void Turn(Sift sift)
	{
		// Pressing the lit chip again does nothing; from the past view, any chip returns to the
		// current nights.
		if (!_past && _sift == sift) return;
		_past = false;
		_sift = sift;
		_chosen = null;
		_slid = 0;
		Again();
	}

	/// <summary>A button with no look of its own; what it shows is drawn over it.</summary>
	private static Button Bare(Rect2 where)
	{
		var button = new Button { Position = where.Position, Size = where.Size, FocusMode = FocusModeEnum.None };
		var nothing = new StyleBoxEmpty();
		// Every state gets the empty style, so the button never draws itself over the chip painted
		// beneath it.
		foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" }) button.AddThemeStyleboxOverride(state, nothing);
		button.MouseDefaultCursorShape = CursorShape.PointingHand;
		return button;
	}

	/// <summary>The words and colour of a night's band.</summary>
	private static (string Text, Color On) Band(CupSaid cup)
	{
		// The checks run in order, and only the first that matches is used, so a called-off
		// special shows as called off.
		if (cup.State == "off") return (T("called off"), new Color("6b6257"));
		if (cup.State == "done") return (T("finished"), new Color("6b6257"));
		if (cup.Prize is not null) return (T("special"), Kit.EnamelCrimson);
		if (cup.Tickets is not null) return (T("satellite"), new Color("1f6f6b"));
		if (cup.IsNight) return (T("points night"), new Color("4a2f7a"));
		if (cup.Fills) return (T("quick"), new Color("8a5312"));
		if (cup.FromJar > 0) return (T("the jar"), new Color("1f5a33"));
		if (cup.Jar) return (T("weekly jar"), new Color("1f5a33"));
		var there = MyClock.There(cup.Starts);
		// Days are counted on the player's own clock, so tonight and tomorrow follow local
		// midnight; from 18:00 today reads as tonight.
		var word = (there.Date - MyClock.Now.Date).Days switch
		{
			0 => there.Hour >= 18 ? T("tonight") : T("today"),
			1 => T("tomorrow"),
			_ => MyClock.Day(DateOnly.FromDateTime(there), false),
		};
		return (word, Kit.EnamelNavy);
	}

	/// <summary>Draws a night's band, with a sparkle either side, or a crown on one side for a special one.</summary>
	private void DrawBand(CanvasItem on, Rect2 band, CupSaid cup, int size)
	{
		var (words, colour) = Band(cup);
		band = band.GrowIndividual(-H * 0.066f, 0, -H * 0.066f, 0);
		var face = new StyleBoxFlat
		{
			BgColor = colour,
			BorderColor = Tiles.Gold,
			AntiAliasing = true,
		};
		face.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(H * 0.002f)));
		face.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.012f));
		on.DrawStyleBox(face, band);
		var width = Look.Serif.GetStringSize(words, HorizontalAlignment.Left, -1, size).X;
		var middle = band.Position + band.Size / 2f;
		Write(on, Look.Serif, words, size, Kit.OnNavy, band.Position.X, band.Size.X, middle.Y + size * 0.34f, HorizontalAlignment.Center);
		var length = width / 2 + band.Size.Y * 0.6f;
		DrawSparkle(on, middle + new Vector2(length, 0), band.Size.Y * 0.2f, Tiles.Gold);
		if (cup.Prize is not null) DrawCrownPiece(on, middle - new Vector2(length + band.Size.Y * 0.25f, 0), band.Size.Y * 0.95f, 1f);
		else DrawSparkle(on, middle - new Vector2(length, 0), band.Size.Y * 0.2f, Tiles.Gold);
	}
}
