/*
 * Builds the table's on-screen dressing for TableView and the helpers it leans on. BuildChrome
 * stacks a fixed series of full-size layers, fills them according to whichever TableLayout mode is
 * on (tiles, cloth or rooftop), then adds the seat plates, figures, score and hokm plates, the
 * round buttons with their key and pad bindings, and the panels on the top layer. Roof and Felt
 * find pictures, Lay spreads one over a layer, and DressTable swaps the table's ground, either at
 * once or by a fade. BuildChooser makes the panel for naming the hokm, and ChooseView reloads the
 * whole scene with a new seating.
 */
using Godot;

using Quamevel.Cards;
using Quamevel.Hokm.Core;

using System;


using System.Linq;

namespace Quamevel.Hokm
{
	public partial class TableView : Control
	{
		/// <summary>
		/// Runs the whole build in one pass; because Godot draws later siblings above earlier ones,
		/// the order of every AddChild and MoveChild below decides what covers what.
		/// </summary>
		void BuildChrome()
		{
			// The table is drawn in layers, each over the last, so the pieces telling "who holds this"
			// always reach over the cloth to the seat: the dish coat, the badge ring and the resting
			// cards on the mat, the figures and their plates, then all of that flung or lifted above
			// them so it crosses every seat on its way, and the chrome over everything.
			_ground = Layer();
			_people = Layer();
			_wood = Layer();
			_under = Layer();
			_fore = Layer();
			_cards = Layer();
			_over = Layer();
			_top = Layer();
			// A ZIndex of 30 keeps this layer above anything added to the view later, such as
			// _cutSpot; the view chooser uses 80 to rise above it in turn.
			_top.ZIndex = 30;
			_ask = new CardAsk(this, _piles.Contains, _cards);
			_ceremony = new Ceremony(_cards);

			// This is the drawn fallback table; each mode below hides it once it has laid a
			// picture of its own.
			_table = new TableTop { MouseFilter = MouseFilterEnum.Ignore };
			_under.AddChild(_table);
			// A hidden 10 by 10 dot whose Paint fills its whole width with a gold circle, so
			// resizing it resizes the dot.
			_lead = new Drawn { Size = new Vector2(10, 10), Visible = false, MouseFilter = MouseFilterEnum.Ignore };
			_lead.Paint = (on, size) =>
			{
				on.DrawCircle(size / 2f, size.X / 2f, Look.Gold);
			};
			_under.AddChild(_lead);

			// Four plates, one at each foot. A plate names its own seat.
			for (int seat = 0; seat < 4; seat++)
			{
				// Plates go on _over, so they sit above the figures in _people and the resting
				// cards in _cards.
				var plate = new SeatPlate { Seat = (Seat)seat };
				plate.Picked += OnPlatePicked;
				plate.SealsPicked += OnSealsPicked;
				plate.CrownPicked += OnCrownPicked;
				_plates[seat] = plate;
				_over.AddChild(plate);
			}
			if (TableLayout.Tiles)
			{
				_ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
				_ring.Paint = (on, size) =>
				{
					// The ground art is placed by TableWhere for the current size, and each
					// piece's rect is given in that art's own pixels and then mapped into the
					// placed table.
					var table = new Rect2(TableLayout.TableWhere(size), TableGround.Dimensions);
					on.DrawTexture(Tiles.Piece("table-underneath"), TableLayout.TableWhere(table, new Rect2(70, 92, 1876, 582)));
					on.DrawTexture(TableGround.Badge, TableLayout.TableWhere(table, TableGround.At(740, 34, 440, 68)));
				};
				if (TableLayout.Seated)
				{
					_ring.Material = new ShaderMaterial { Shader = Racetrack.SoftEdge };
				}
				_under.AddChild(_ring);
				// Trace of the moves, starting from [_table, _lead]: the ring goes to 0, glass
				// goes to 0 and pushes the ring to 1, life goes to 2, leaving glass, ring, life,
				// _table, _lead from bottom to top.
				_under.MoveChild(_ring, 0);
				_glass = new GlassPane(() => CardSlots());
				_under.AddChild(_glass);
				_under.MoveChild(_glass, 0);
				_life = new TableLife { Layout = () => _layout };
				_life.SetAnchorsPreset(LayoutPreset.FullRect);
				_under.AddChild(_life);
				_under.MoveChild(_life, 2);
				_table.Visible = false;
				// The wood and cloth the game opens in.
				var kit = Tables.Worn(InSchool ? "turquoise" : string.Empty, _source.Place);
				// No dress is worn yet, so DressTable returns before its fade check and the false
				// has no effect on this first call.
				DressTable(kit, Tables.Drawn(kit, -1), Tables.WornNo(string.Empty, 0, _source.Place), false);
			}
			else if (TableLayout.Cloth)
			{
				// The old hall-cloth of players, laid down whole.
				var picture = Roof("alone");
				// When the picture is missing, _table stays visible as the fallback.
				if (picture != null)
				{
					Lay(picture, _ground);
					_table.Visible = false;
				}
			}
			else if (TableLayout.Rooftop)
			{
				// A felt handed in on the command line, else the rooftop's layered pictures, else the whole one.
				bool papered = false;
				var felt = Felt();
				if (felt != null)
				{
					Lay(felt, _ground);
					papered = true;
				}
				else
				{
					// Far and near both land on _ground, far first so near draws over it; the null
					// layer maps to the fore picture on _fore. Any layer without a picture is
					// skipped.
					foreach (var (layer, on) in new (string, Control)[] { ("far", _ground), ("near", _ground), ("table", _wood), (null, _fore) })
					{
						var picture = Roof(layer);
						if (picture != null)
						{
							Lay(picture, on);
							papered = true;
						}
					}
					// The whole picture is tried only when not one layer was found.
					if (!papered)
					{
						var whole = Roof("");
						if (whole != null)
						{
							Lay(whole, _ground);
							papered = true;
						}
					}
				}
				_table.Visible = !papered;
			}
			// The seats' figures, behind the plates.
			if (TableLayout.People)
			{
				// Rows are for seats 1 to 3, read as seats[seat - 1]; seat 0 has no figure, and an
				// empty string leaves that piece off.
				string[][] seats =
				{
					new[] { "lined", "grey", "shirt", "moustache", "", "flat" },
					new[] { "fair", "bun", "blouse", "", "chain", "" },
					new[] { "olive", "curls", "polo", "stubble", "round", "" },
				};
				for (int seat = 1; seat <= 3; seat++)
				{
					var figure = new Figure();
					_people.AddChild(figure);
					var r = _layout.SeatFigure(seat);
					figure.Size = r.Size.X;
					figure.Position = r.Position;
					var read = seats[seat - 1];
					figure.DressAs(read[0], read[1], read[2], read[3], read[4], read[5]);
					_seats[seat] = figure;
				}
				// Seat 2 is the figure across from seat 0 in the ring of four.
				_partner = _seats[2];
			}
			// A dish under each plate.
			if (TableLayout.Cloth && !TableLayout.Tiles)
			{
				// A missing texture leaves every dish out and _dishes unfilled.
				var dish = GD.Load<Texture2D>("res://assets/skins/rooftop/rig/pieces/plate.png");
				if (dish != null)
				{
					for (int seat = 0; seat < 4; seat++)
					{
						var r = _layout.Plate(seat);
						var spot = new TextureRect
						{
							Texture = dish,
							StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
							ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
							MouseFilter = MouseFilterEnum.Ignore,
							Position = r.Position,
							Size = r.Size
						};
						_people.AddChild(spot);
						_dishes[seat] = spot;
					}
				}
			}
			// The thing leaning by the playing space wears the running total.
			_sheet = new ScoreSheet { Size = _layout.ScoreSheet.Size, OnTiles = TableLayout.Tiles };
			_over.AddChild(_sheet);
			_hokm = new HokmPlate { Size = _layout.HokmPlate.Size, OnTiles = TableLayout.Tiles };
			_over.AddChild(_hokm);

			// The centre sign: the game's length on a plaque, with the naras mark when naras is
			// offered; tapping it tells what the calls without a hokm are.
			_narasSign = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
			_narasSign.Paint = DrawSign;
			_over.AddChild(_narasSign);
			// Its own tap; one handler for both the sign and the tap.
			_narasTap = new Control { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand, Visible = false };
			// The sign and the tap share one handler, so a left press on either opens or closes
			// the naras told and is taken, and neither does it twice.
			foreach (var tapped in new Control[] { _narasSign, _narasTap })
			{
				tapped.GuiInput += (InputEvent e) =>
				{
					if (e is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left && button.Pressed)
					{
						_narasTold.Toggle();
						tapped.AcceptEvent();
					}
				};
			}
			// Added after the sign, so the tap area lies above it on _over.
			_over.AddChild(_narasTap);
			_status = Look.Text(string.Empty, _layout.Status, StatusSize, TableLayout.Tiles ? Tiles.Cream : Look.GoldBright, HorizontalAlignment.Center, VerticalAlignment.Center);
			_status.AddThemeStyleboxOverride("normal", TableLayout.Tiles ? Tiles.Band("status-band", 0.22f) : Look.Plate(false, 15));
			_over.AddChild(_status);
			// The 10 by 10 rect is only a starting size; the note starts empty at 70 percent
			// opacity.
			_note = Look.Text(string.Empty, new Rect2(0, 0, 10, 10), GlanceOver, new Color(Look.BoneDim, 0.7f), HorizontalAlignment.Center, VerticalAlignment.Center);
			_over.AddChild(_note);

			_purse = Look.Text(string.Empty, _layout.PurseLeft, 20, Look.Bone, HorizontalAlignment.Left, VerticalAlignment.Center);
			_purse.Visible = false;
			_over.AddChild(_purse);
			// The font follows the screen: at a layout height of 1080, 1080 × 0.036 = 38.88 rounds
			// to 39.
			_myName = Look.Text(string.Empty, _layout.MyName, Mathf.RoundToInt(_layout.Height * 0.036f), Look.Bone, HorizontalAlignment.Center, VerticalAlignment.Center);
			_myName.AddThemeStyleboxOverride("normal", Look.Plate(false, 14));
			_myName.Visible = false;
			_over.AddChild(_myName);
			// Each round button uses tile art in tiles mode and a drawn symbol otherwise.
			_say = TableLayout.Tiles
				? Tiles.RoundPiece("button-speech", _layout.RoundButton)
				: Look.Round(_layout.RoundButton, (on, at) => Look.DrawSpeech(on, at, 26f, Look.Gold));
			_say.Pressed += TogglePhrases;
			_over.AddChild(_say);
			_throw = TableLayout.Tiles
				? Tiles.RoundPiece("button-throw", _layout.RoundButton)
				: Look.Round(_layout.RoundButton, (on, at) => Tray.DrawThing(on, "tomato", at, 30f));
			_throw.Pressed += ToggleTray;
			_over.AddChild(_throw);
			// In tiles mode its own piece is used when present, else the plain "button" piece with
			// DrawSort on it; outside tiles mode the symbol is drawn through at * 2.
			_sort = TableLayout.Tiles
				? (Tiles.Piece("button-sort") != null
					? Tiles.RoundPiece("button-sort", _layout.SortButton.Size.X)
					: Tiles.RoundPiece("button", _layout.SortButton.Size.X, DrawSort))
				: Look.Round(_layout.SortButton.Size.X, (on, at) => DrawSort(on, at * 2));
			_sort.Pressed += () =>
			{
				// The tap sorts, unless the phrases are open; then it only closes them.
				if (_phrases.Visible) _phrases.Hide();
				else SortHand();
			};
			_sort.GuiInput += OnSortInput;
			_sort.Visible = false;
			// A ring under the sort tile.
			_sortHalo = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false, Paint = DrawSortHalo };
			// Added before _sort, so the halo draws beneath the tile.
			_over.AddChild(_sortHalo);
			_over.AddChild(_sort);
			BuildRun();
			_exit = TableLayout.Tiles
				? Tiles.RoundPiece("button", _layout.ExitButton.Size.X, Tiles.DrawExit)
				: Look.Round(_layout.ExitButton.Size.X, (on, at) => Tiles.DrawExit(on, at * 2));
			_exit.TooltipText = "leave the table";
			_exit.Pressed += WayOut;
			_over.AddChild(_exit);
			// Where the table is drawn from.
			_view = TableLayout.Tiles
				? (Tiles.Piece("button-view") != null
					? Tiles.RoundPiece("button-view", _layout.ViewButton.Size.X)
					: Tiles.RoundPiece("button", _layout.ViewButton.Size.X, DrawView))
				: Look.Round(_layout.ViewButton.Size.X, (on, at) => DrawView(on, at * 2));
			_view.TooltipText = "the view";
			_view.Pressed += ChooseView;
			_over.AddChild(_view);
			_pilesHome = TableLayout.Tiles
				? (Tiles.Piece("button-piles-home") != null
					? Tiles.RoundPiece("button-piles-home", _layout.PilesHomeButton.Size.X)
					: Tiles.RoundPiece("button", _layout.PilesHomeButton.Size.X, DrawPilesHome))
				: Look.Round(_layout.PilesHomeButton.Size.X, (on, at) => DrawPilesHome(on, at * 2));
			_pilesHome.Pressed += PilesHome;
			_pilesHome.Visible = false;
			_over.AddChild(_pilesHome);
			BuildGlance();

			// _leftOnce keeps the timer from being scheduled twice by this view.
			if (!_leftOnce && Launch.Said.Contains("--leave"))
			{
				_leftOnce = true;
				int at = System.Array.IndexOf(Launch.Said, "--leave");
				// The argument after the flag gives the delay: "--leave 5" waits 5 seconds, while
				// a flag given last or followed by a non-number waits 3.
				double seconds = at + 1 < Launch.Said.Length && double.TryParse(Launch.Said[at + 1], out double given) ? given : 3;
				GetTree().CreateTimer(seconds).Timeout += () => WayOut();
			}
			// Mode is Counted when a wired table counts and the player is signed in, Guest when it
			// counts and they are not, and Free for any other source.
			var wired = _source as WiredTable;
			_tray = new Tray
			{
				Visible = false,
				Mode = wired != null && wired.Counts
					? (Session.SignedIn ? Tray.Counting.Counted : Tray.Counting.Guest)
					: Tray.Counting.Free
			};
			_tray.ChangeAsked += PickTheTray;
			_tray.MoreAsked += MoreOf;
			_tray.Armed += Arm;
			_top.AddChild(_tray);
			_phrases = new Phrases { Visible = false };
			_phrases.Chosen += SayPhrase;
			_top.AddChild(_phrases);
			Reach.Open(this);
			AddChild(_cutSpot);
			Reach.Quiet(this);
			Reach.Bind(_say, Key.T, JoyButton.Y, _phrases);
			Reach.Bind(_throw, Key.R, JoyButton.RightShoulder, _tray);
			Reach.Bind(_sort, Key.S, JoyButton.X, null);
			Reach.Bind(_pilesHome, Key.H, JoyButton.LeftShoulder, null);
			Reach.Bind(_glance, Key.L, JoyButton.Back, null);
			// Key.None leaves the exit reachable from the pad's Start button and by pointer, with
			// no key.
			Reach.Bind(_exit, Key.None, JoyButton.Start, null);
			_chooser = BuildChooser();
			_top.AddChild(_chooser);
			_middle = BuildMiddle();
			_top.AddChild(_middle);
			_banner = new Banner { Visible = false, OnTiles = TableLayout.Tiles };
			_top.AddChild(_banner);
			_waiting = BuildWaiting();
			_top.AddChild(_waiting);
			// MouseFilter Stop means that while the dim is shown it takes every click meant for
			// the controls beneath it.
			_dim = new ColorRect { Color = new Color(0.016f, 0.055f, 0.035f, SignWords), Visible = false, MouseFilter = MouseFilterEnum.Stop };
			_top.AddChild(_dim);
		}

		// The felt a player handed in on the command line, or none.
		Texture2D Felt()
		{
			// Stopping one short of the end keeps i + 1 in range, so a "--felt" given last is
			// ignored; the first "--felt" found wins.
			for (int i = 0; i < _args.Length - 1; i++)
			{
				if (_args[i] != "--felt") continue;
				var image = Image.LoadFromFile(_args[i + 1]);
				// A file that fails to load yields null, and the caller then falls back to the
				// rooftop pictures.
				return image == null ? null : ImageTexture.CreateFromImage(image);
			}
			return null;
		}

		// A rooftop picture, by its layer.
		static Texture2D Roof(string layer)
		{
			// For example, "far" maps to "table-dusk-far", null to the fore picture and "" to the
			// whole dusk picture.
			string stem = layer switch { null => "table-fore", "" => "table-dusk", "alone" => "table-alone", _ => "table-dusk-" + layer };
			// The png is tried before the jpg; when neither exists, the result is null.
			foreach (string ext in new[] { ".png", ".jpg" })
			{
				string path = "res://assets/skins/rooftop/" + stem + ext;
				if (ResourceLoader.Exists(path)) return GD.Load<Texture2D>(path);
			}
			return null;
		}

		// A picture laid over a layer, covering it.
		static void Lay(Texture2D picture, Control on)
		{
			// KeepAspectCovered fills the layer and crops the overflow, and IgnoreSize lets the
			// rect shrink below the texture's own size.
			var layer = new TextureRect
			{
				Texture = picture,
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
				MouseFilter = MouseFilterEnum.Ignore
			};
			layer.SetAnchorsPreset(LayoutPreset.FullRect);
			on.AddChild(layer);
		}

		// The table where the player asks, and how it is drawn.
		void ChooseView()
		{
			var choices = new[]
			{
				(corners: false, seated: false, chair: false, name: "at the sides"),
				(corners: true, seated: false, chair: false, name: "four corners"),
				(corners: true, seated: true, chair: false, name: "partner across"),
				(corners: true, seated: false, chair: true, name: "from my chair"),
			};
			// The current row is read from the layout flags, and the chair view is known only by
			// _fromMyChair being set: corners off gives 0, seated gives 2, a chair view gives 3,
			// and anything else gives 1.
			int now = !TableLayout.Corners ? 0 : TableLayout.Seated ? 2 : _fromMyChair != null ? 3 : 1;
			var rows = new (string, System.Action)[choices.Length];
			var kinds = new Kit.Kind[choices.Length];
			for (int i = 0; i < choices.Length; i++)
			{
				var (corners, seated, chair, name) = choices[i];
				bool chosen = i == now;
				kinds[i] = chosen ? Kit.Kind.Main : Kit.Kind.Quiet;
				rows[i] = (name, () =>
				{
					// Picking the row already in use does nothing.
					if (chosen) return;
					Session.TableCorners = corners;
					// Seated is written only for corner views, so "at the sides" keeps whatever
					// seated value was there, while the chair flag is always written.
					if (corners) Session.TableSeated = seated;
					Session.TableFromChair = chair;
					// The same source is handed to the reloaded scene, so the game carries on
					// under the new layout instead of starting over.
					Session.Source = _source;
					Session.Relaid = true;
					GetTree().ChangeSceneToFile("res://scenes/Table.tscn");
				});
			}
			AddChild(new Choice("the view", "where everyone sits at the table", rows) { ZIndex = 80, Kinds = kinds });
		}

		static void DrawView(CanvasItem on, Vector2 size)
		{
			// size.X is used as the unit for every point; the line width is at least 2, so at a
			// size of 40, 40 × 0.06 = 2.4.
			float radius = size.X;
			var mark = Tiles.Cream;
			float width = Mathf.Max(2f, radius * 0.06f);
			// The table, seen from the side, and the oval of its top.
			var table = new[]
			{
				new Vector2(radius * 0.36f, radius * 0.33f), new Vector2(radius * 0.64f, radius * 0.33f),
				new Vector2(radius * 0.76f, radius * 0.68f), new Vector2(radius * 0.24f, radius * 0.68f),
				new Vector2(radius * 0.36f, radius * 0.33f),
			};
			on.DrawPolyline(table, mark, width, true);
			// With 33 points, the last angle is Tau × 32 / 32, which repeats the first point and
			// closes the oval.
			var diamond = new Vector2[33];
			for (int i = 0; i < diamond.Length; i++)
			{
				float a = Mathf.Tau * i / (diamond.Length - 1);
				diamond[i] = new Vector2(radius * 0.5f + Mathf.Cos(a) * radius * 0.13f, radius * 0.515f + Mathf.Sin(a) * radius * 0.075f);
			}
			on.DrawPolyline(diamond, mark, width * 0.8f, true);
		}

		// Puts a table's ground and veil on, taking the one worn before off, at once or by a fade.
		void DressTable(string table, int smoke, int no, bool fade)
		{
			// The name is recorded even when Tables.Dress reports no change.
			_dressed = table;
			if (Tables.Dress(table, no))
			{
				// Resetting _drawn to -1 marks the cached drawing as stale before the redraw.
				_drawn = -1;
				QueueRedraw();
				_hokm?.QueueRedraw();
			}
			_ring?.QueueRedraw();
			_glass?.Lay(table, smoke);
			_life?.Wear(table);
			_fromMyChair?.Wear(table);
			// Each call adds a fresh dress control to _ground above the one before, so the new
			// ground covers the old.
			var dress = new Control { MouseFilter = MouseFilterEnum.Ignore };
			dress.SetAnchorsPreset(LayoutPreset.FullRect);
			_ground.AddChild(dress);
			var ground = Tables.Ground(table);
			if (ground != null) Lay(ground, dress);
			var veil = Tables.Veil(table);
			if (veil.HasValue)
			{
				var cover = new ColorRect { Color = veil.Value, MouseFilter = MouseFilterEnum.Ignore };
				cover.SetAnchorsPreset(LayoutPreset.FullRect);
				dress.AddChild(cover);
			}
			var worn = _dress;
			_dress = dress;
			// On the first dressing, nothing needs taking off.
			if (worn == null) return;
			if (!fade)
			{
				worn.QueueFree();
				return;
			}
			// The new dress starts transparent and fades in over 0.45 seconds while the old one
			// shows through beneath; the old one is freed only once the fade is done.
			dress.Modulate = new Color(1f, 1f, 1f, 0f);
			var tween = dress.CreateTween();
			tween.TweenProperty(dress, "modulate:a", 1f, 0.45).SetTrans(Tween.TransitionType.Sine);
			tween.TweenCallback(Callable.From(worn.QueueFree));
		}

		Control Layer()
		{
			var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
			layer.SetAnchorsPreset(LayoutPreset.FullRect);
			AddChild(layer);
			return layer;
		}

		// The panel the hakem names the hokm on.
		Control BuildChooser()
		{
			// Tiles mode builds a panel of its own; the code below is the drawn one.
			if (TableLayout.Tiles) return BuildTileChooser();
			var panel = new Drawn { Size = new Vector2(480, 200), Visible = false, MouseFilter = MouseFilterEnum.Stop };
			panel.Paint = (on, size) => on.DrawStyleBox(Look.Plate(false, 14), new Rect2(Vector2.Zero, size));
			panel.AddChild(Look.Text("name the hokm", new Rect2(0, 18, 480, 34), 27, Look.GoldBright, HorizontalAlignment.Center, VerticalAlignment.Top));
			panel.AddChild(Look.Text("you are hakem this round. these are your first five.", new Rect2(0, 52, 480, 24), 16, Look.BoneDim, HorizontalAlignment.Center, VerticalAlignment.Top));
			Suit[] suits = { Suit.Spades, Suit.Hearts, Suit.Diamonds, Suit.Clubs };
			for (int i = 0; i < suits.Length; i++)
			{
				var suit = suits[i];
				// Tiles stand 112 apart from x = 24, at 24, 136, 248 and 360; the last ends at
				// 456, inside the panel's 480.
				var tile = new SuitTile { Suit = suit, Position = new Vector2(24 + i * 112, 88), Size = new Vector2(96, 96) };
				tile.Pressed += () => _source.NameHokm(suit);
				panel.AddChild(tile);
			}
			_chooserShort = panel.Size;
			// The tall size adds 56 to make room for the middle-call button at y 198, which is 40
			// high and so ends at 238.
			_chooserTall = panel.Size + new Vector2(0, 56);
			_middleCall = Look.Ghost("partner's middle", 18, false);
			_middleCall.Position = new Vector2(130, 198);
			_middleCall.Size = new Vector2(220, 40);
			_middleCall.Visible = false;
			_middleCall.Pressed += () => _source.CallMiddle();
			panel.AddChild(_middleCall);
			// The no-hokm buttons stand 148 apart and are each 136 wide, on a row starting at y
			// 244.
			_noHokmRow = new Control { Position = new Vector2(0, 244), Size = new Vector2(480, 40), Visible = false };
			for (int i = 0; i < Calls.NoHokm.Count; i++)
			{
				var call = Calls.NoHokm[i];
				var button = Look.Ghost(HokmPlate.NameOf(call), 18, false);
				button.Position = new Vector2(24 + i * 148, 0);
				button.Size = new Vector2(136, 40);
				Jewelled(button, call, 28f);
				button.Pressed += () => _source.CallNoHokm(call);
				_noHokmRow.AddChild(button);
			}
			panel.AddChild(_noHokmRow);
			_noHokmRise = 50f;
			return panel;
		}

		// Sets a call's jewel on its button, where there is one.
		static void Jewelled(Button button, Call call, float side)
		{
			var jewel = Tiles.Jewel(call);
			// A call without a jewel leaves its button unchanged.
			if (jewel == null) return;
			button.Icon = jewel;
			button.ExpandIcon = true;
			button.AddThemeConstantOverride("icon_max_width", Mathf.RoundToInt(side));
			// The gap is a tenth of the icon side, rounded, so a side of 28 gives 2.8, which
			// rounds to 3.
			button.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(side * 0.1f));
			// In right-to-left text, the icon moves to the right-hand side.
			button.IconAlignment = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
		}

		// How many rounds the game runs to, as a line of words.
		string SignLine
		{
			get
			{
				int at = System.Array.IndexOf(Launch.Said, "--line-to");
				// "--line-to N" overrides the source's length; a missing or non-numeric value
				// falls back to _source.GameTo.
				int to = at >= 0 && at + 1 < Launch.Said.Length
					&& int.TryParse(Launch.Said[at + 1], out int given) ? given : _source.GameTo;
				// Zero or a negative count shows 7, so "--line-to 0" reads "7 rounds".
				return Words.T("{0} rounds", to > 0 ? to : 7);
			}
		}
	}
}
