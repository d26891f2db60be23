/*
 * Builds the profile page's tabbed board. AddPage lays card-shaped tabs over a drawn panel, adds a
 * one-line note picked from the current tab and the data it shows, then hands the space left below
 * to that tab's own builder. Turn clears the per-tab fields, then calls AskTheHouse and Build so
 * the page is drawn again from that state. The look tab is made of Thing entries that AddLook
 * collects, LayLook arranges in a centred grid and ThingCard paints. The fields _tab, _choosing
 * and _placing decide what every step draws, so they must be set before Build runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

public partial class MyPage : Control
{
	/// <summary>The board with its tabs laid over the top of it, the line under them that says what the tab is
	/// for, and whatever the tab holds.</summary>
	private void AddPage()
	{
		var side = Side;
		var lip = H * 0.015f;
		var top = H * 0.28f;
		// The board sticks out by lip past the left edge of Side and stops 0.055H above the bottom
		// of Side.
		var board = new Rect2(side.Position.X - lip, top, side.Size.X + lip, side.End.Y - H * 0.055f - top);
		var gap = H * 0.016f;
		var tabs = Standing;
		// Each tab takes an equal share of 60% of the board width after the gaps, but is never
		// wider than 0.125H. With H 1000, a board 800 wide, 5 tabs and a gap of 16, the share is
		// (480 - 64) / 5 = 83.2, so the width is 83.2.
		var width = Mathf.Min(H * 0.125f, (board.Size.X * 0.6f - gap * (tabs.Length - 1)) / tabs.Length);
		var inset = H * 0.035f;
		var widest = tabs.Max(tab => Look.Bold.GetStringSize(Words.T(tab.Say), fontSize: Small).X);
		// The font starts at 0.022H and shrinks in proportion to how 78% of the tab width compares
		// with the widest label measured at Small size, but never drops below 0.016H.
		var fontSize = Mathf.Max(Mathf.RoundToInt(H * 0.016f), Mathf.Min(Mathf.RoundToInt(H * 0.022f), Mathf.FloorToInt(H * 0.022f * width * 0.78f / widest)));
		Button lifted = null;
		for (var n = 0; n < tabs.Length; n++)
		{
			var (key, label) = tabs[n];
			// In right-to-left text the first tab sits at the right edge and later tabs step
			// leftward. Otherwise they step rightward from the left edge.
			var x = Words.Rtl ? board.End.X - inset - width - n * (width + gap) : board.Position.X + inset + n * (width + gap);
			var tab = CardTab(key, Words.T(label), key == _tab, new Vector2(width, width * 1.36f), fontSize, () => Turn(key));
			tab.Position = new Vector2(x, top - H * 0.13f);
			// The chosen tab is scaled up around its bottom centre, raised and tilted, and held
			// back. The other tabs are added before the board, so the board covers their lower
			// part.
			if (key == _tab)
			{
				tab.PivotOffset = new Vector2(width / 2, width * 1.36f);
				tab.Scale = new Vector2(1.1f, 1.1f);
				tab.Position -= new Vector2(0, H * 0.025f);
				tab.RotationDegrees = Words.Rtl ? 4 : -4;
				lifted = tab;
			}
			else
				AddChild(tab);
		}
		// The height is copied into a local so the paint lambda keeps the value from build time.
		var h = H;
		AddChild(new Drawn
		{
			Position = board.Position,
			Size = board.Size,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			Paint = (on, s) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f),
		});
		// The chosen tab is added after the board, so it is drawn on top of it.
		if (lifted != null)
			AddChild(lifted);
		var y = top + H * 0.05f;
		var says = "";
		// While a motto is being chosen, no note line is shown.
		if (_choosing != "motto")
		{
			switch (_tab)
			{
				case "badges":
					var sash = Session.SignedIn ? Wire?.Sash : null;
					// The badge count appears only when signed in and at least one badge is
					// reached. Otherwise the general phrase is used.
					says = sash is not null && sash.Reached > 0
						? Words.T(sash.Reached == 1 ? "1 badge" : "{0} badges", sash.Reached)
						: "worn beside your name";
					break;
				case "look":
					says = _choosing is null ? "what the table sees when you play" : "";
					break;
				case "showcase":
					// On the showcase tab the note appears only when nothing is being placed and
					// the card exists and is not bare.
					var card = _placing.HasValue ? null : Wire?.MyCard;
					if (card is not null && !card.Bare)
						says = "what others see on your card · tap a place to change it";
					break;
				case "games":
					var game = Wire?.CardGameOf(Session.DoorGame);
					// The count comes from the game being played if Wire finds one, and from the
					// overall list otherwise. A null count fails the check below, so no line is
					// added.
					var behind = game != null ? Wire.BehindAt(game)?.Count : Wire?.Behind?.Count;
					if (behind > 0)
						says = Words.T("your last {0} online games", behind.Value);
					break;
			}
		}
		// An empty note adds nothing and leaves y unchanged, so the tab content starts 0.05H below
		// the top of the board.
		if (says.Length > 0)
		{
			var line = new Rect2(board.Position.X + H * 0.12f, y - H * 0.01f, board.Size.X - H * 0.24f, Small * 1.5f);
			if (_tab == "look" && _choosing is null)
			{
				var font = Mathf.RoundToInt(H * 0.025f);
				var see = Kit.Button("see it at the table", new Vector2(Look.Bold.GetStringSize(Words.T("see it at the table"), fontSize: font).X + H * 0.09f, H * 0.056f), font, Kit.Kind.Main);
				var between = H * 0.024f;
				var wide = Mathf.Min(line.Size.X - between - see.Size.X, Look.Serif.GetStringSize(Words.T(says), fontSize: Small).X + H * 0.01f);
				var from = (line.Size.X - wide - between - see.Size.X) / 2;
				var text = Look.Text(says, new Rect2(Kit.Along(line, from, wide), line.Position.Y, wide, line.Size.Y), Small, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top, null);
				text.HorizontalAlignment = HorizontalAlignment.Center;
				text.AutowrapMode = TextServer.AutowrapMode.Off;
				Look.Fit(text, Look.Serif, Small, wide);
				AddChild(text);
				see.Position = new Vector2(Kit.Along(line, from + wide + between, see.Size.X), line.GetCenter().Y - see.Size.Y / 2);
				see.Pressed += () => EmitSignal(SignalName.MyTableLook);
				AddChild(see);
				// y also moves down by the half of the button that stands out past the line, so
				// the content starts below the button.
				y += Small * 1.5f + (see.Size.Y - line.Size.Y) / 2;
			}
			else
			{
				var text = Look.Text(says, line, Small, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top, null);
				text.HorizontalAlignment = HorizontalAlignment.Center;
				AddChild(text);
				y += Small * 1.5f;
			}
		}
		// The content area is inset 0.09H on both sides and ends 0.05H above the bottom of the
		// board.
		var room = new Rect2(board.Position.X + H * 0.09f, y, board.Size.X - H * 0.18f, board.End.Y - H * 0.05f - y);
		// Choosing a motto replaces every tab's content.
		if (_choosing == "motto")
		{
			AddMottos(room);
			return;
		}
		switch (_tab)
		{
			case "badges":
				AddBadges(room);
				break;
			case "record":
				AddRecord(room);
				break;
			case "games":
				AddMyGames(room);
				break;
			case "showcase":
				if (_placing is { } placing)
					AddPlacing(room, placing);
				else
					AddShowcase(room);
				break;
			case "settings":
				AddSettings(room);
				break;
			// The default case covers the look tab and any key not listed, and shows a chooser
			// instead of the summary when one is open.
			default:
				if (_choosing != null)
					AddChoice(room, _choosing);
				else
					AddLook(room);
				break;
		}
	}

	private void AddHead(Rect2 room)
	{
		// The record and settings tabs get no line under the header.
		var soon = _tab switch { "badges" => "worn beside your name", "record" => "", "settings" => "", _ => "what the table sees when you play" };
		var size = Mathf.RoundToInt(H * 0.042f);
		var plaque = new VBoxContainer { Position = room.Position, Size = room.Size, Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
		plaque.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.004f));
		// First throws if _tab is not one of the ids in Tabs.
		var header = PatoqView.Label(Words.T(Tabs.First(one => one.id == _tab).label), size, PatoqView.Paper, Look.Title(size), room.Size.X);
		header.AutowrapMode = TextServer.AutowrapMode.Off;
		header.AddThemeColorOverride("font_outline_color", Kit.TitleEdge);
		header.AddThemeConstantOverride("outline_size", Mathf.Max(3, size / 12));
		header.HorizontalAlignment = HorizontalAlignment.Center;
		plaque.AddChild(header);
		if (soon.Length > 0)
		{
			var line = PatoqView.Label(soon, Small, new Color(PatoqView.Paper, 0.85f), Look.Serif, room.Size.X);
			line.AutowrapMode = TextServer.AutowrapMode.Off;
			Look.Fit(line, Look.Serif, Small, room.Size.X);
			line.HorizontalAlignment = HorizontalAlignment.Center;
			plaque.AddChild(line);
		}
		AddChild(plaque);
	}

	/// <summary>Turns to another tab, forgetting whatever the last one was asking.</summary>
	private void Turn(string key)
	{
		// Every field a tab can leave set is cleared here, so the new tab opens fresh with its
		// game list back to the first GamesAtATime.
		_tab = key; _clocks = false; _choosing = null; _badge = null; _seal = false; _placing = null; _group = null; _games = null; _scrolled = 0; _shown = GamesAtATime;
		_drawn = -1;
		// AskTheHouse runs before Build, which then draws the page from the new state.
		AskTheHouse();
		Build();
	}

	/// <summary>A tab made as another card lying over the plank.</summary>
	private Button CardTab(string key, string name, bool chosen, Vector2 size, int fontSize, Action press)
	{
		// The button is the part that can be clicked. The face lies over it and ignores the mouse,
		// so a press always reaches the button.
		var tab = Bare(size);
		var face = new Drawn { MouseFilter = Control.MouseFilterEnum.Ignore, Size = size };
		// The face of the badges tab is kept in _badgesTab.
		if (key == "badges")
			_badgesTab = face;
		// Only tabs that are not chosen react to a press and lift slightly under the pointer.
		if (!chosen)
		{
			tab.Pressed += press;
			tab.MouseEntered += () => face.Position = new Vector2(0, -H * 0.006f);
			tab.MouseExited += () => face.Position = Vector2.Zero;
		}
		else
		{
			Pointer.Still(tab);
		}
		face.Paint = (on, size) =>
		{
			Kit.DrawCard(on, new Rect2(Vector2.Zero, size), H);
			var bar = H * 0.012f;
			on.DrawCircle(new Vector2(size.X / 2, bar + H * 0.056f / 2), H * 0.056f * 0.3f, PatoqView.Paper, true, -1, true);
			PatoqView.Write(on, Look.Serif, Words.T(name), fontSize, Tiles.Ink,
				0, size.X, bar + H * 0.005f, HorizontalAlignment.Center);
			// The badges tab is marked while a chest waits to be taken.
			if (key == "badges" && ChestsWait)
				DrawNew(on, new Vector2(Words.Rtl ? H * 0.012f * 1.6f : size.X - H * 0.012f * 1.6f, H * 0.012f * 1.6f), H * 0.011f);
		};
		tab.AddChild(face);
		return tab;
	}

	/// <summary>
	/// Draws a red dot with a ring 1.28 times its radius.
	/// </summary>
	public static void DrawNew(CanvasItem on, Vector2 at, float r)
	{
		on.DrawCircle(at, r * 1.28f, Kit.OnNavy, true, -1, true);
		on.DrawCircle(at, r, Tiles.RankRed, true, -1, true);
	}

	private void AddLook(Rect2 room)
	{
		_freshOf = null;
		var waiting = Session.NewLooks;
		// A card is marked new when its key is in Session.NewLooks, taken once when this method
		// runs.
		bool IsNew(string look) => waiting.Contains(look);
		const string fresh = "change";
		var things = new List<Thing>
		{
			new("face", "", fresh, (on, box) =>
			{
				var radius = Mathf.Min(box.Size.X, box.Size.Y) / 2 / 1.1f;
				var at = box.GetCenter();
				on.DrawCircle(at, radius * 1.1f, Tiles.Gold, true, -1, true);
				var pick = FaceArt.Of(FaceArt.Mine);
				if (pick != null)
					Tiles.DrawInOval(on, pick, at, new Vector2(radius, radius), 1f);
				else
					Tiles.DrawInitial(on, at, new Vector2(radius, radius), Session.Name, false);
				Tiles.DrawFaceRim(on, at, radius, radius * 1.1f, Tiles.Gold);
				on.DrawArc(at, radius * 1.1f, 0, Mathf.Tau, 48, new Color(Tiles.Ink, 0.6f), 1.5f, true);
			}, () => Choose("face"), null, IsNew("face")),
		};
		// Signed out, only the face card is shown, placed in a grid of 2 rows by 3.
		if (!Session.SignedIn)
		{
			LayLook(room, things, 2, 3);
			return;
		}
		if (Thrones.Has("curtain"))
		{
			// First throws if no throne set has the folder Thrones.Mine.
			var seat = Thrones.All.First(set => set.Folder == Thrones.Mine);
			things.Add(new Thing("the throne", seat.Name, fresh, (on, box) =>
			{
				var piece = Thrones.Throne(seat.Folder, false);
				if (piece != null)
					Fit(on, piece.Picture, box.GetCenter(), box.Size.X, box.Size.Y);
			}, () => Choose("throne"), null, IsNew("throne")));
		}
		things.Add(new Thing("the card back", Backs.Called(Backs.Mine), fresh, (on, box) =>
		{
			var face = Backs.Picture(Backs.Mine) ?? CardArt.Back();
			if (face != null)
				BackPlates.Engrave(on, Backs.Mine, Backs.MyNo, Fit(on, face, box.GetCenter(), box.Size.X, box.Size.Y, true));
		}, () => EmitSignal(SignalName.MyBacks), Backs.Mine, IsNew("back")));
		things.Add(new Thing("the table", Tables.Called(Tables.Mine), fresh, (on, box) =>
			Tables.DrawSmall(on, Tables.Mine, ShopView.TableRoom(box), false, null, null, Tables.MyNo), () => EmitSignal(SignalName.MyTables), null, IsNew("table")));
		things.Add(new Thing("the card pack", DeckName(Decks.Mine), fresh, (on, box) =>
		{
			var face = CardArt.Face(new Card(Suit.Spades, Rank.Ace), PackOf(Decks.Mine));
			if (face != null)
				Fit(on, face, box.GetCenter(), box.Size.X, box.Size.Y, true);
		}, () => Choose("pack"), null, false));
		things.Add(new Thing("my cards", Words.T("{0} flourishes", Flourishes.Owned.Count), fresh, (on, box) =>
		{
			var face = CardArt.Face(new Card(Suit.Spades, Rank.Ace));
			if (face != null)
				Fit(on, face, box.GetCenter(), box.Size.X, box.Size.Y, true);
		}, () => EmitSignal(SignalName.MyCards), null, false));
		var worn = Session.SealWorn;
		things.Add(new Thing("the badge", worn is null ? "no badge yet" : BadgeArt.Name(worn.Value.Name), fresh, (on, box) =>
		{
			// With no badge worn, the first group's badge is drawn as a preview.
			var award = worn?.Name ?? BadgeArt.Groups[0].Badge;
			on.DrawCircle(box.GetCenter(), box.Size.Y * 0.4f, Kit.WaxBurst, true, -1, true);
			Tiles.DrawFaceRim(on, box.GetCenter(), box.Size.Y * 0.4f * .92f, box.Size.Y * .44f, Tiles.Gold);
			if (BadgeArt.Motif(award) is { } sealed_)
				Fit(on, sealed_, box.GetCenter(), box.Size.Y * 0.84f, box.Size.Y * 0.84f);
		}, () => OpenBadge(), null, false));
		// More than six cards use 2 rows of 4. Otherwise 3 go across and rows are rounded up, so 6
		// cards give (6 + 2) / 3 = 2 rows and 4 cards also give 2.
		LayLook(room, things, things.Count > 6 ? 2 : (things.Count + 2) / 3, things.Count > 6 ? 4 : 3);
	}

	private void LayLook(Rect2 room, List<Thing> things, int rows, int across = 3)
	{
		var space = H * 0.022f;
		var top = room.Position.Y;
		// Every cell has the same size, found from the room with the gaps taken out.
		var size = new Vector2((room.Size.X - space * (across - 1)) / across, (room.End.Y - top - space * (rows - 1)) / rows);
		for (var n = 0; n < things.Count; n++)
		{
			var row = n / across;
			// The last row may be short. shown counts its cards, and width is the margin that
			// centres them. With 4 across and 7 cards, row 1 has 3 cards and a margin of (W - 3 *
			// cell - 2 * space) / 2.
			var shown = Mathf.Min(across, things.Count - row * across);
			var width = (room.Size.X - shown * size.X - (shown - 1) * space) / 2;
			var offset = Along(room.Size.X, width + n % across * (size.X + space), size.X);
			var card = ThingCard(things[n], size);
			card.Position = new Vector2(room.Position.X + offset, top + row * (size.Y + space));
			AddChild(card);
		}
	}

	private Button ThingCard(Thing thing, Vector2 size)
	{
		var h = H;
		var small = Mathf.RoundToInt(h * 0.02f);
		var bold = Mathf.RoundToInt(h * 0.024f);
		var card = Bare(size);
		var face = new Drawn { MouseFilter = Control.MouseFilterEnum.Ignore, Size = size };
		face.Paint = (on, size) =>
		{
			Kit.DrawCard(on, new Rect2(Vector2.Zero, size), h);
			var margin = h * 0.02f;
			var cap = new Rect2(size.X * 0.12f, size.Y - margin - h * 0.066f, size.X * 0.76f, h * 0.066f);
			// With no chosen name, the bold line is left out and the heading moves down toward the
			// button.
			var line = thing.Chosen.Length > 0;
			var caption = cap.Position.Y - h * 0.012f;
			var words = line ? caption - bold * 1.05f : caption - small * 0.2f;
			var now = margin * 0.6f;
			// The picture fills the space from just under the top margin to just above the
			// heading.
			var illustration = new Rect2(size.X * 0.06f, now, size.X * 0.88f, words - small * 1.15f - now);
			thing.Picture(on, illustration);
			PatoqView.Write(on, Look.Serif, Words.T(thing.Heading), small, Tiles.InkSoft,
				margin, size.X - margin * 2, words, HorizontalAlignment.Center, theirs: false);
			if (line)
				PatoqView.Write(on, Look.Bold, Words.T(thing.Chosen), bold, Tiles.Cobalt,
					margin, size.X - margin * 2, caption, HorizontalAlignment.Center, theirs: false);
			Kit.DrawButton(on, cap, Kit.Kind.Main, thing.Does, Mathf.RoundToInt(h * 0.027f));
			if (thing.New)
				DrawNew(on, new Vector2(Words.Rtl ? margin * 1.5f : size.X - margin * 1.5f, margin * 1.5f), h * 0.012f);
		};
		card.AddChild(face);
		card.MouseEntered += () => face.Position = new Vector2(0, -h * 0.006f);
		card.MouseExited += () => face.Position = Vector2.Zero;
		card.Pressed += thing.Press;
		// Only cards that carry a card-back key are also linked to BackPage.
		if (thing.Back is { } back)
			BackPage.On(card, back, Backs.NoOf(back));
		return card;
	}
}
