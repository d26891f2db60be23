/*
 * Sets up and runs the hokm table screen. _Ready takes a source from Session, or starts one with
 * Keeper from the launch arguments, and registers it with LiveTables. It then reads many
 * command-line flags to set the static TableLayout modes and to add overlay views, sample views or
 * timed test events, and finally refreshes and starts sound. _Process updates the source every
 * frame, keeps the Reach focus set in step with what can be chosen, and ticks plates, deal, sort,
 * clock and cut ceremony. It calls Refresh only when the source Version differs from _drawn; a
 * resize sets _drawn to -1 and queues a redraw.
 */
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
	public override void _Ready()
	{
		Kit.DressScrollbars();
		var said = Launch.Said;
		// Session.Source is used once and then cleared, so a later table starts its own source
		// through Keeper.
		_source = Session.Source ?? Keeper.Start(said);
		Session.Source = null;
		Session.LastGame = "hokm";
		LiveTables.Showing(_source, this);
		var onScreen = _source;
		// The handler captures a local copy, so it unregisters the source shown here even if
		// _source is reassigned.
		TreeExiting += () => { LiveTables.Hidden(onScreen); TableTabs.Room = null; };
		Seat itsOwn = default;
		// "--their-sash SEAT SECONDS" needs both values after the flag. The timer fires only if
		// the source is then a WiredTable with a profile for that seat.
		var echoesAt = System.Array.IndexOf(said, "--their-sash");
		if (echoesAt >= 0 && echoesAt + 2 < said.Length
				&& Lines.ReadSeat(said[echoesAt + 1], out itsOwn)
				&& double.TryParse(said[echoesAt + 2], out var laterBy))
		{
			// processAlways: true keeps the timer counting while the tree is paused.
			GetTree().CreateTimer(laterBy, processAlways: true).Timeout += () =>
			{
				if (_source is WiredTable echoes && _source.ProfileOf(itsOwn) is { } mine)
				{
					ShowTheirSash(echoes, itsOwn, mine);
				}
			};
		}
		_returning = _source is WiredTable rejoined && rejoined.BackAtTable;
		_relaid = Session.Relaid;
		Session.Relaid = false;
		// Session.Relaid is read and reset so the flag counts once. A relaid table skips the
		// ceremony, starts _flipsShown at the current flip count, and counts as returning if a
		// hand is already held.
		if (_relaid)
		{
			_source.Ceremonial = false;
			_flipsShown = _source.Flips.Count;
			if (_source.View.Hand.Count > 0)
			{
				_returning = true;
			}
		}
		Seat whoseCard = default;
		var itsNumber = System.Array.IndexOf(said, "--their-card");
		if (itsNumber >= 0 && itsNumber + 2 < said.Length
				&& Lines.ReadSeat(said[itsNumber + 1], out whoseCard)
				&& double.TryParse(said[itsNumber + 2], out var openedBy))
		{
			GetTree().CreateTimer(openedBy, processAlways: true).Timeout += () => ShowProfile(whoseCard);
		}
		GoBack.On(this, StepBack);
		GoBack.Rehearse(this);
		Rehearse();
		NoticeBar.Ensure(this);
		_args = said;
		// Cloth is forced by tiles, a SoloTable or "--cloth". People needs no cloth and either the
		// rooftop skin or "--people". All these static flags are set before TableLayout.Of builds
		// _layout.
		TableLayout.Tiles = Tiles.On;
		TableLayout.Cloth = TableLayout.Tiles || _source is SoloTable || System.Array.IndexOf(said, "--cloth") >= 0;
		var skinned = !TableLayout.Cloth && CardArt.Skin == "rooftop";
		TableLayout.Rooftop = skinned || System.Array.IndexOf(said, "--rooftop") >= 0;
		TableLayout.People = !TableLayout.Cloth && (skinned || System.Array.IndexOf(said, "--people") >= 0);
		var head = System.Array.IndexOf(said, "--corners") >= 0;
		var across = System.Array.IndexOf(said, "--across") >= 0;
		var fromTheChair = System.Array.IndexOf(said, "--chair") >= 0;
		// Example with tiles on: "--across" gives Corners and Seated, not chaired. "--chair" gives
		// Corners and chaired, not Seated. "--sides" turns off Corners, so Seated and chaired are
		// false too. With no flags, the Session settings decide.
		TableLayout.Corners = TableLayout.Tiles && System.Array.IndexOf(said, "--sides") < 0
				&& (Session.TableCorners || head || across || fromTheChair);
		TableLayout.Seated = TableLayout.Corners && !fromTheChair
				&& (across || (!head && Session.TableSeated));
		var chaired = TableLayout.Corners && !TableLayout.Seated && (fromTheChair || !head && !across && Session.TableFromChair);
		TableLayout.FromChair = chaired;
		var aimAt = System.Array.IndexOf(said, "--aim");
		// "--aim 50" clamps to 30; a missing or unparsable value gives 5.
		TableLayout.Aim = aimAt >= 0 && aimAt + 1 < said.Length && int.TryParse(said[aimAt + 1], out var aimBy)
				? Godot.Mathf.Clamp(aimBy, 0, 30)
				: 5;
		var farAt = System.Array.IndexOf(said, "--far");
		// "--far 85" gives 0.85, "--far 20" clamps to 0.5; the default is 0.7.
		TableLayout.Far = farAt >= 0 && farAt + 1 < said.Length && int.TryParse(said[farAt + 1], out var farBy)
				? Godot.Mathf.Clamp(farBy, 50, 100) / 100f
				: 0.7f;
		GD.Print(CardArt.Report());
		_layout = TableLayout.Of(this, frame: true);
		BuildChrome();
		// The chair view wraps the layer controls plus a new flourish layer and wears the current
		// dress.
		if (chaired)
		{
			_flourishOver = Layer();
			_fromMyChair = new FromMyChair(this, new Control[] { _ground, _people, _wood, _under, _fore, _cards, _flourishOver });
			AddChild(_fromMyChair);
			_fromMyChair.Wear(_dressed);
		}
		Refresh();
		// Overlays are ordered by ZIndex, so a higher value draws above a lower one.
		if (_source is SoloTable { RoadGame: > 0 } trail && TableLayout.Tiles)
		{
			AddChild(new RoadView(trail, () => _layout, () => _hand) { ZIndex = 40 });
		}
		if (_source is SoloTable { InSchool: true } school)
		{
			AddChild(new SchoolRound(school, () => _layout, () => _hand) { ZIndex = 40 });
		}
		var asked = System.Array.IndexOf(said, "--tea-sample");
		// A live ask view is added only when no tea sample is requested. With a sample on a wired
		// table, TeaView is kept and the sample replaces the live ask view.
		if (_source is WiredTable once && TableLayout.Tiles)
		{
			AddChild(new TeaView(once, () => _layout) { ZIndex = 35 });
			if (asked < 0)
			{
				AddChild(new TeaAskView(once, () => _layout) { ZIndex = 35 });
			}
		}
		if (asked >= 0)
		{
			AddChild(new TeaAskView(new SampleTea(_source, asked + 1 < said.Length ? said[asked + 1] : string.Empty), () => _layout) { ZIndex = 35 });
		}
		AddChild(new NarasVoteView(_source, () => _layout) { ZIndex = 44 });
		AddChild(_narasTold = new NarasToldView(_source, () => _layout) { ZIndex = 43 });
		AddChild(_crownTold = new CrownToldView(_source, () => _layout) { ZIndex = 43 });
		// "--crown-told" fakes a left press and release on a crown at 14 and 15.5 seconds. It
		// targets my plate with "--crowns", otherwise the hakem's plate. It skips a tick if the
		// crown view is open or the plate has no crown rect. The rect is local to the plate, hence
		// the added GlobalPosition.
		if (System.MemoryExtensions.Contains(Launch.Said, "--crown-told"))
		{
			foreach (var after in new[] { 14.0, 15.5 })
			{
				GetTree().CreateTimer(after, processAlways: true).Timeout += () =>
				{
					var plate = _plates[(int)(System.MemoryExtensions.Contains(Launch.Said, "--crowns") ? _source.View.Me : _source.View.Hakem)];
					if (!_crownTold.IsOpen && plate.CrownAt is { } rect)
					{
						var air = plate.GlobalPosition + rect.GetCenter();
						foreach (var down in new[] { true, false })
						{
							Godot.Input.ParseInputEvent(new InputEventMouseButton { Position = air, GlobalPosition = air, ButtonIndex = MouseButton.Left, Pressed = down });
						}
					}
				};
			}
		}
		if (System.MemoryExtensions.Contains(Launch.Said, "--told"))
		{
			// Unlike the crown case, this sends only a press, at the hokm plate centre.
			GetTree().CreateTimer(14.0, processAlways: true).Timeout += () =>
			{
				var mark = new InputEventMouseButton { Position = _layout.HokmPlate.GetCenter(), GlobalPosition = _layout.HokmPlate.GetCenter(), ButtonIndex = MouseButton.Left, Pressed = true };
				Godot.Input.ParseInputEvent(mark);
			};
		}
		// A sample flag overrides the live view. Its optional next argument defaults to an empty
		// string.
		var callSampled = System.Array.IndexOf(said, "--calloff-sample");
		if (callSampled >= 0)
		{
			AddChild(new CallOffView(new SampleCalling(_source, callSampled + 1 < said.Length ? said[callSampled + 1] : string.Empty), () => _layout) { ZIndex = 45 });
		}
		else if (_source is WiredTable callDrove && callDrove.Started is not null)
		{
			AddChild(new CallOffView(callDrove, () => _layout) { ZIndex = 36 });
		}
		var handoverSampled = System.Array.IndexOf(said, "--handover-sample");
		if (handoverSampled >= 0)
		{
			AddChild(new HandoverView(new SampleHandover(handoverSampled + 1 < said.Length ? said[handoverSampled + 1] : "phone Samsung Galaxy"), () => _layout) { ZIndex = 46 });
		}
		else if (_source is WiredTable handoverDrove && handoverDrove.OfTheHouse)
		{
			AddChild(new HandoverView(handoverDrove, () => _layout) { ZIndex = 46 });
		}
		var talkIs = System.Array.IndexOf(said, "--talk-sample");
		if (talkIs >= 0)
		{
			var drawer = TalkDrawer.Sample(() => _layout, open: talkIs + 1 < said.Length && said[talkIs + 1] == "open");
			drawer.ZIndex = 37;
			AddChild(drawer);
		}
		else if (_source is WiredTable talks && talks.Started is not null && talks.StartedFor is { } asAt)
		{
			AddChild(new TalkDrawer(talks, () => _layout, asAt) { ZIndex = 37 });
		}
		AddChild(new TableMusic(() => _layout, () => _exit is { Visible: true } && _dim is not { Visible: true })
		{
			ZIndex = 34,
			Opened = System.MemoryExtensions.Contains(said, "--music-open"),
		});
		if (System.Array.IndexOf(said, "--result") >= 0)
		{
			_looking = true;
			_dim.Visible = true;
			ShowAccount(_source.View);
		}
		var pageAt = System.Array.IndexOf(said, "--page");
		if (pageAt >= 0 && pageAt + 1 < said.Length)
		{
			var back = said[pageAt + 1] == "back";
			// The page argument is either "back" or a card ordinal. Nothing is added when no lore
			// reading exists.
			var card = back ? default(Card) : Card.FromOrdinal(int.Parse(said[pageAt + 1]));
			var reading = back ? CardLore.BackOf(Backs.Worn(Backs.Mine), Backs.WornNo(Backs.Mine, Backs.MyNo)) : CardLore.For(card);
			if (reading is not null)
			{
				CallDeferred(Node.MethodName.AddChild, [back ? CardPage.OfBack(Backs.Worn(Backs.Mine), 40, Backs.WornNo(Backs.Mine, Backs.MyNo)) : new CardPage(card, reading) { ZIndex = 40 }]);
			}
		}
		var tossAt = System.Array.IndexOf(said, "--toss");
		var tableTakes = System.MemoryExtensions.Contains(said, "--toss-table");
		var tossFrom = System.Array.IndexOf(said, "--toss-from");
		// "--toss-from" is parsed with the invariant culture; the default start is 2 seconds.
		double beginAt = tossFrom >= 0 && tossFrom + 1 < said.Length && double.TryParse(said[tossFrom + 1], System.Globalization.CultureInfo.InvariantCulture, out var since) ? since : 2.0;
		if (tossAt >= 0 && tossAt + 1 < said.Length)
		{
			string[] items;
			// "all" takes Tray.FirstFour and "every" takes every throwable. Otherwise a Flight
			// name, with a trailing 's' allowed, selects by flight, and anything else is a comma
			// list of names.
			switch (said[tossAt + 1])
			{
				case "all":
					items = Tray.FirstFour;
					break;
				case "every":
					items = [.. Throwables.All.Select(t => t.Name)];
					break;
				default:
					if (System.Enum.TryParse<Flight>(said[tossAt + 1].TrimEnd('s'), ignoreCase: true, out var fliesIs))
					{
						items = [.. Throwables.All.Where(t => t.Flight == fliesIs).Select(t => t.Name)];
					}
					else
					{
						items = said[tossAt + 1].Split(',');
					}
					break;
			}
			var three = items;
			var aimed = System.Array.IndexOf(said, "--toss-at");
			var target = aimed >= 0 && aimed + 1 < said.Length ? said[aimed + 1] : "round";
			for (var i = 0; i < three.Length; i++)
			{
				var thing = three[i];
				// "me" targets my own seat. "others" cycles the steps 1, 2, 3, 1. The default goes
				// round the table: with Me at seat 2, i=1 gives step 2 and seat (2+2)%4 = 0, and
				// i=3 comes back to Me.
				var step = target switch { "me" => 0, "others" => 1 + (i % 3), _ => 1 + i };
				// Items fire 3.2 seconds apart, for example at 2, 5.2 and 8.4 with the default
				// start. "--toss-table" routes the throw through the source instead of the local
				// ThrowThing.
				GetTree().CreateTimer(beginAt + (i * 3.2), processAlways: true).Timeout += () =>
				{
					var chose = (Seat)(((int)_source.View.Me + step) % 4);
					if (tableTakes)
					{
						_source.Throw(thing, chose);
					}
					else
					{
						ThrowThing(thing, chose);
					}
				};
			}
		}
		var moods = System.Array.IndexOf(said, "--moods");
		// "--moods N" makes each of the four seats, counted from Me, wear turns 1 to N after 2
		// seconds.
		if (moods >= 0 && moods + 1 < said.Length && int.TryParse(said[moods + 1], out var shown))
		{
			GetTree().CreateTimer(2.0, processAlways: true).Timeout += () =>
			{
				for (var seat = 0; seat < 4; seat++)
				{
					for (var turn = 1; turn <= shown; turn++)
					{
						Wear(new Mood((Seat)(((int)_source.View.Me + seat) % 4), Tray.FirstFour[seat], turn));
					}
				}
			};
		}
		TrayFromTheCommandLine(said);
		// Setting _drawn to -1 makes the next version check in _Process call Refresh again.
		Resized += () =>
		{
			_drawn = -1;
			QueueRedraw();
		};
		StartTheGuide();
		Shot.Take(this, said);
		Sound.Wake();
		Frames.Wake(this);
		if (InSchool)
		{
			Sound.Music(null);
		}
		else
		{
			MusicPlayer.Begin(MusicPlayer.Place.Table);
		}
	}

	private bool InSchool => _source is SoloTable { InSchool: true };

	/// <summary>
	/// The Frames.Step calls label timing points between stages of the frame.
	/// </summary>
	public override void _Process(double delta)
	{
		Frames.Begin();
		_source.Update(delta);
		var cutting = CutIsMine;
		if (cutting)
		{
			var pack = _ceremony.PackBefore;
			_cutSpot.Position = pack.Position;
			_cutSpot.Size = pack.Size;
		}
		_cutSpot.Visible = cutting;
		// Priority is cut, then a visible chooser, then an armed throw. Reach.Among is rebuilt
		// only when this level changes; level 3 offers every plate except my own.
		var reach = cutting ? 1 : _chooser.Visible ? 2 : _armed is not null ? 3 : 0;
		if (reach != _reachLocked)
		{
			_reachLocked = reach;
			var mine = (int)_source.View.Me;
			Reach.Among = reach switch
			{
				1 => [_cutSpot],
				2 => [.. _chooser.FindChildren("*", nameof(BaseButton), true, false).OfType<Control>()],
				3 => [.. _plates.Where((_, seat) => seat != mine)],
				_ => null,
			};
		}
		// The hand is relaid only when the reached slot changes by reference.
		var stood = Reach.On ? _hand.FirstOrDefault(slot => Reach.Stands(slot)) : null;
		if (!ReferenceEquals(stood, _reachStood))
		{
			_reachStood = stood;
			LayHand(false);
		}
		Frames.Step("source.Update");
		_sashWire?.Update(delta);
		ComeBack(delta);
		WatchTheCup(delta);
		ShowSatOut();
		DrainGestures();
		Frames.Step("gestures");
		DrainArranged();
		ShowPilesHome();
		ShowGlance();
		HearMore();
		if (_source.TryTakeSquared())
		{
			SquareTheTrick();
		}
		_ask.Tick();

		// An armed throw is dropped once the tray no longer holds anything.
		if (_armed is not null && _tray.Holding is null)
		{
			_armed = null;
		}

		SeatPlate.Aim(_plates, (int)_source.View.Me, _armed is not null);
		foreach (var plate in _plates)
		{
			plate.Tick(delta);
		}
		Frames.Step("plates.Tick");
		RunTheDeal(delta);
		Frames.Step("RunTheDeal");
		HoldSort();
		BeatTheSort(delta);
		FollowTheCarry();
		RunTheClock();
		GuideAtTheTable();
		Frames.Step("clock+guide");

		RunTheCut(delta);
		// When the ceremony finishes, the pack is marked stood, ceremonial mode ends, _drawn syncs
		// to Version and the frame ends after one Refresh. While it runs, Refresh is held back
		// entirely.
		if (_ceremony.Tick(delta))
		{
			_packStood = true;
			_source.Ceremonial = false;
			_drawn = _source.Version;
			Refresh();
			return;
		}
		if (_ceremony.Running)
		{
			return;
		}
		if (_source.Version == _drawn)
		{
			return;
		}

		_drawn = _source.Version;
		Refresh();
	}

	/// <summary>
	/// The cloth is drawn before the vignette so the vignette sits over it.
	/// </summary>
	public override void _Draw()
	{
		Look.DrawCloth(this, Size);
		Look.DrawVignette(this, Size);
	}
}
