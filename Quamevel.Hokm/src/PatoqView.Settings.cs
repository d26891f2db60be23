using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;
using static Quamevel.Hokm.Look;
using static Quamevel.Hokm.Net.Lines;

namespace Quamevel.Hokm;

/// <summary>A circle, read: its people and their standing there; for the owner, its settings
/// (who sits as owner again, who runs an evening, who is put out); and the invite for people
/// who are not in yet.</summary>
public partial class PatoqView : Control
{
	/// <summary>A member's row: the name, the role, and what they score in that circle.</summary>
	private Control MemberRow(WiredTable wire, CircleSaid circle, BoardSaid? board, MemberSaid member, bool owner, bool sets, float wide)
	{
		HBoxContainer row = Row();
		bool us = member.Handle == Session.Name;
		row.AddChild(Sashed(Cell(member.Handle, Small, us ? Tiles.Cobalt : Tiles.Ink, us ? Bold : Serif, wide * 0.3f, true),
			member.AccountId, member.Handle));
		row.AddChild(Cell(Words.T(member.Role), Small, Tiles.InkSoft, Serif, wide * 0.13f));
		string who = member.AccountId.ToString(CultureInfo.InvariantCulture);
		// The board keys its rows by the account id as invariant-culture text, so the id is
		// formatted that way to match. The cast to a nullable value lets FirstOrDefault return
		// null when the member has no score, rather than an empty row.
		PatoqRow? scored = board?.Rows.Where(each => each.Who == who).Select(each => (PatoqRow?)each).FirstOrDefault();
		row.AddChild(Cell(scored is { } got ? Words.T("{0} points", Points(got)) : string.Empty, Small, Tiles.InkSoft, Serif, wide * 0.14f));
		// Nobody is offered buttons against themselves or against the owner.
		if (us || member.Role == "owner") return row;
		if (owner)
		{
			bool deputy = member.Role == "deputy";
			row.AddChild(Simple(deputy ? "not a deputy" : "make a deputy", Kind.Plain, () => wire.MakeDeputy(circle.Id, member.AccountId, !deputy),
				wide * 0.2f, null, wire.PatoqAsked, true, false));
		}
		// Someone who may change settings but is not the owner can put out plain members only,
		// never a deputy; the owner can put out anyone shown here.
		if (sets && (owner || member.Role == "member"))
			row.AddChild(Simple("put out", Kind.Danger, () => wire.PutOut(circle.Id, member.AccountId),
				wide * 0.14f, null, wire.PatoqAsked, true, false));
		return row;
	}

	/// <summary>The owner's part of a circle: the picture and name, the room to press the table
	/// on, its clock, its code, and the people in it.</summary>
	private void AddSettings(VBoxContainer column, WiredTable wire, CircleSaid circle, float wide)
	{
		float label = Mathf.Min(wide * 0.24f, H * 0.24f);
		int chip = Mathf.RoundToInt(H * 0.022f);
		float high = H * 0.055f;
		// One setting's row: its name in the label's width, then what it holds.
		HBoxContainer Setting(string english)
		{
			HBoxContainer row = Row();
			Label named = Cell(Words.T(english), Small, Tiles.InkSoft, Serif, label);
			named.SizeFlagsVertical = SizeFlags.ShrinkCenter;
			row.AddChild(named);
			column.AddChild(row);
			return row;
		}
		// The rule under a setting.
		void SettingsRow() => Rule(column, wide);
		// A chip of a setting: the chosen one lit and not pressed again.
		Button Chip(string english, bool on, Action press)
		{
			string text = Words.T(english);
			return Pill(text, on, new Vector2(Bold.GetStringSize(text, HorizontalAlignment.Left, -1, chip).X + H * 0.05f, high),
				chip, press);
		}
		// A name is saved as typed, less its edges; an empty one is not sent.
		void Save()
		{
			if (_renaming is { } field && field.Text.Trim() is { Length: > 0 } typed)
				wire.SetPatoq(circle.Id, "name", typed);
		}
		// A name typed but not saved survives a redraw only when it was typed for this same circle
		// and differs from the name it started from; otherwise the field starts again from the
		// circle's current name.
		string? name = _renameFrom is (var which, var from) && which == circle.Id && _renameText is { } said && said != from
			? said : null;
		// Recorded before the new field is built, so the next redraw can tell whether the text in
		// the field was edited since this one.
		_renameFrom = (circle.Id, circle.Name);
		_renaming = Kit.Field(Words.T("the circle's name"), H, Small, 24);
		_renaming.Text = name ?? circle.Name;
		_renaming.CustomMinimumSize = new Vector2(Mathf.Min(wide - label - H * 0.2f, H * 0.5f), high);
		_renaming.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		_renaming.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
		HBoxContainer naming = Setting("name");
		naming.AddChild(_renaming);
		naming.AddChild(Chip("save", false, Save));
		SettingsRow();
		string? emblem = wire.Emblems.GetValueOrDefault(circle.Id);
		if (emblem != null)
		{
			string called = circle.Name;
			Drawn picture = new()
			{
				MouseFilter = MouseFilterEnum.Ignore,
				CustomMinimumSize = new Vector2(high * 1.15f, high * 1.15f),
				SizeFlagsVertical = SizeFlags.ShrinkCenter,
				Paint = (on, size) => Emblem.Draw(on, size / 2, size.X / 2, emblem, called),
			};
			HBoxContainer emblemRow = Setting("emblem");
			emblemRow.AddChild(picture);
			emblemRow.AddChild(Chip("change", false, () => OpenPicture(circle)));
			SettingsRow();
		}
		HBoxContainer plays = Setting("table bot");
		foreach (string level in new[] { "simple", "ordinary", "strong" })
		{
			// Copied into the loop so that each chip's lambda keeps its own level.
			string picked = level;
			plays.AddChild(Chip(level, level == circle.Bot,
				() => wire.SetPatoq(circle.Id, "bot", picked)));
		}
		SettingsRow();
		HBoxContainer titled = Setting("titles");
		titled.AddChild(Chip("people only", !circle.BotTitles,
			() => wire.SetPatoq(circle.Id, "titles", "off")));
		titled.AddChild(Chip("bots too", circle.BotTitles,
			() => wire.SetPatoq(circle.Id, "titles", "on")));
		SettingsRow();
		bool talk = wire.TalkLocks.GetValueOrDefault(circle.Id);
		HBoxContainer chats = Setting("messages at our table");
		chats.AddChild(Chip("allowed", !talk,
			() => wire.SetPatoq(circle.Id, "talk", "off")));
		chats.AddChild(Chip("not while we play", talk,
			() => wire.SetPatoq(circle.Id, "talk", "on")));
		SettingsRow();
		// A circle with no recorded end of night is shown as ending at 6:00.
		int hour = wire.NightEnds.GetValueOrDefault(circle.Id, 6);
		HBoxContainer night = Setting("end of night");
		Label when = Cell(Words.Digits($"{hour}:00") + "  ·  " + MyClock.Place(circle.Clock), Small, Tiles.Ink, Bold);
		when.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		night.AddChild(when);
		// The chip's own action is empty; the toggle is attached to Pressed below instead, so it
		// can change the page's state rather than call the server.
		Button change = Chip(_nightOpen == circle.Id ? "close" : "change", false,
			() => { });
		change.Pressed += () =>
		{
			// Pressing toggles: the hour list opens for this circle, or closes if it was already
			// open (0 means none is open). Setting _drawn to -1 asks for the page to be drawn
			// again.
			_nightReveal = _nightOpen != circle.Id;
			_nightOpen = _nightReveal ? circle.Id : 0;
			_nightShown = null;
			_drawn = -1;
		};
		night.AddChild(change);
		if (Zone() is { } here && here != circle.Clock)
			night.AddChild(Chip("use my clock", false, () => wire.SetPatoq(circle.Id, "clock", MyClock.In(here))));
		if (_nightOpen == circle.Id)
			AddNight(column, wire, circle, hour, wide, Chip);
		// Only on the redraw right after opening is the row remembered, and the flag is cleared
		// straight after, so later redraws do not keep pointing at it.
		if (_nightOpen == circle.Id && _nightReveal) _nightShown = night;
		_nightReveal = false;
		SettingsRow();
		HBoxContainer code = Setting("invite code");
		Label invite = Cell(circle.Code, Body, Tiles.Cobalt, Bold, 0, true);
		invite.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		code.AddChild(invite);
		code.AddChild(Chip("a new code", false, () => wire.NewCode(circle.Id)));
		column.AddChild(Label("the old code stops working; everybody in stays in", Mathf.RoundToInt(H * 0.021f), Tiles.InkSoft, Serif, wide));
	}

	/// <summary>Opens the emblem sheet for a circle, at the emblem it wears when it has one.</summary>
	private void OpenPicture(CircleSaid circle)
	{
		if (Emblem.Read(Wire?.Emblems.GetValueOrDefault(circle.Id) ?? string.Empty, out int frame, out int symbol, out string ground))
			_emblemPick = (frame, symbol, ground);
		_asking = "emblem";
		Fresh();
	}

	/// <summary>The emblem sheet: the emblem as picked, its frame and symbol a step either way,
	/// its ground from the stock colours, and the buttons to close or to save it.</summary>
	private void AddEmblemAsking(WiredTable wire, CircleSaid circle)
	{
		ColorRect veil = new() { Color = new Color(0, 0, 0, 0.45f), Size = Size, MouseFilter = MouseFilterEnum.Stop };
		AddChild(veil);
		float w = Mathf.Min(W - Safe * 2 - H * 0.1f, H * 0.8f), h = H * 0.62f;
		Vector2 at = new((W - w) / 2, (H - h) / 2);
		AddChild(Kit.Sheet(new Rect2(at, new Vector2(w, h)), H));
		float pad = H * 0.06f, inner = w - pad * 2;
		AddChild(Look.Text("the circle's emblem", new Rect2(at.X + pad, at.Y + H * 0.04f, inner, Body * 1.5f), Body,
			Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Top, Bold));
		(int frame, int symbol, string ground) = _emblemPick;
		string word = Emblem.Word(frame, symbol, ground);
		string called = circle.Name;
		float face = H * 0.07f;
		AddChild(new Drawn
		{
			Position = new Vector2(at.X + w / 2 - face, at.Y + H * 0.1f),
			Size = new Vector2(face * 2, face * 2),
			MouseFilter = MouseFilterEnum.Ignore,
			Paint = (on, size) => Emblem.Draw(on, size / 2, face, word, called),
		});
		int chip = Mathf.RoundToInt(H * 0.022f);
		Vector2 step = new(H * 0.07f, H * 0.05f);
		int frames = Mathf.Max(1, Emblem.Frames);
		// A step either way through the frames or the symbols, round from the last to the first.
		void Stepper(string english, float y, int count, int now, Action<int> set)
		{
			AddRow([Pill("‹", false, step, chip, () => { set(Mathf.PosMod(now - 2, count) + 1); Fresh(); }),
					Pill(Words.T(english), true, new Vector2(H * 0.2f, step.Y), chip, () => { }),
					Pill("›", false, step, chip, () => { set(Mathf.PosMod(now, count) + 1); Fresh(); })],
				new Vector2(at.X + pad, y), new Vector2(inner, step.Y));
		}
		Stepper("frame", at.Y + H * 0.26f, frames, frame, picked => _emblemPick = (picked, symbol, ground));
		Stepper("symbol", at.Y + H * 0.32f, Emblem.Symbols, symbol, picked => _emblemPick = (frame, picked, ground));
		HBoxContainer grounds = new() { Position = new Vector2(at.X + pad, at.Y + H * 0.39f), Size = new Vector2(inner, step.Y),
			Alignment = BoxContainer.AlignmentMode.Center };
		grounds.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.008f));
		for (int i = 0; i < Emblem.Grounds.Length; i++)
		{
			string stock = (i + 1).ToString(CultureInfo.InvariantCulture);
			Color colour = Emblem.Grounds[i];
			bool on = Emblem.Ground(ground) == colour;
			Button swatch = new() { CustomMinimumSize = new Vector2(step.Y, step.Y), FocusMode = FocusModeEnum.None,
				MouseDefaultCursorShape = CursorShape.PointingHand };
			StyleBoxEmpty bare = new();
			foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
				swatch.AddThemeStyleboxOverride(state, bare);
			swatch.AddChild(new Drawn
			{
				Size = swatch.CustomMinimumSize,
				MouseFilter = MouseFilterEnum.Ignore,
				Paint = (canvas, s) =>
				{
					canvas.DrawCircle(s / 2, s.X * 0.42f, colour, true, -1, true);
					if (on) canvas.DrawArc(s / 2, s.X * 0.48f, 0, Mathf.Tau, 32, Tiles.Gold, 2f, true);
				},
			});
			swatch.Pressed += () => { _emblemPick = (frame, symbol, stock); Fresh(); };
			grounds.AddChild(swatch);
		}
		AddChild(grounds);
		float half = (inner - H * 0.02f) / 2;
		AddRow([Simple("close", Kind.Plain, () => { _asking = null; Fresh(); }, half),
				Simple("save", Kind.Main, () => { wire.SetPatoq(circle.Id, "emblem", word); _asking = null; Fresh(); }, half, null,
					wire.PatoqAsked)],
			new Vector2(at.X + pad, at.Y + h - H * 0.11f), new Vector2(inner, H * 0.07f));
	}

	/// <summary>The hour the night ends, a tap apart, and the city the clock is set by.</summary>
	private void AddNight(VBoxContainer column, WiredTable wire, CircleSaid circle, int hour, float wide,
		Func<string, bool, Action, Button> said)
	{
		int hint = Mathf.RoundToInt(H * 0.021f);
		column.AddChild(Label("the hour the night ends", hint, Tiles.InkSoft, Serif, wide));
		HFlowContainer row = RunningRow();
		for (int at = 0; at < 24; at++)
		{
			// A copy per pass; the lambda would otherwise capture the loop counter.
			int hout = at;
			row.AddChild(said(Words.Digits($"{hout}:00"), hout == hour,
				() => wire.SetPatoq(circle.Id, "night", hout.ToString(CultureInfo.InvariantCulture))));
		}
		column.AddChild(row);
		column.AddChild(Label("by the clock of this city", hint, Tiles.InkSoft, Serif, wide));
		LineEdit field = Kit.Field(Words.T("write a city's name"), H, Small, 24);
		field.CustomMinimumSize = new Vector2(Mathf.Min(wide, H * 0.6f), H * 0.055f);
		field.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
		field.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
		field.Alignment = Words.Along(HorizontalAlignment.Left);
		field.SetMeta(Lift.Under, H * 0.14f);
		column.AddChild(field);
		FlowContainer cities = RunningRow();
		column.AddChild(cities);
		field.TextChanged += text => ListCities(cities, field, text,
			city => wire.SetPatoq(circle.Id, "clock", MyClock.In(city)));
		field.TextSubmitted += _ =>
		{
			// Submitting with Enter takes the first city currently listed, and does nothing when
			// the list is empty.
			string? city = cities.GetChildOrNull<Button>(0)?.Text;
			if (city != null) wire.SetPatoq(circle.Id, "clock", MyClock.In(city));
		};
		// Filled once with empty text so the list shows before anything is typed.
		ListCities(cities, field, string.Empty,
			city => wire.SetPatoq(circle.Id, "clock", MyClock.In(city)));
	}

	/// <summary>A row that runs on to the next line when it is full.</summary>
	private HFlowContainer RunningRow()
	{
		HFlowContainer row = new();
		row.AddThemeConstantOverride("h_separation", Mathf.RoundToInt(H * 0.01f));
		row.AddThemeConstantOverride("v_separation", Mathf.RoundToInt(H * 0.01f));
		return row;
	}

	/// <summary>The cities the typed text reaches, a chip each, the one pressed handed to pick by
	/// its zone.</summary>
	private void ListCities(FlowContainer cities, LineEdit field, string text, Action<string> pick)
	{
		foreach (Node child in cities.GetChildren())
			child.QueueFree();
		int size = Mathf.RoundToInt(H * 0.021f);
		foreach (string zone in MyClock.Found(text).Take(8))
		{
			string city = MyClock.Place(zone);
			Button chip = Pill(city, false, new Vector2(Bold.GetStringSize(city, HorizontalAlignment.Left, -1, size).X + H * 0.05f,
				H * 0.05f), size, () => pick(zone));
			chip.Text = city; // read back when the field is submitted
			chip.SelfModulate = Colors.Transparent; // the pill draws its own words
			cities.AddChild(chip);
		}
	}

	/// <summary>A line of words across the side, centred, at y.</summary>
	private void AddWords(string text, float y, int size, Color ink, Font font)
	{
		Rect2 side = Side;
		Label words = Look.Text(text, new Rect2(side.Position.X + H * 0.04f, y, side.Size.X - H * 0.08f, size * 1.5f), size, ink,
			HorizontalAlignment.Center, VerticalAlignment.Top, font);
		words.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		AddChild(words);
	}

	/// <summary>The circle's invite, until somebody uses it: where it is, and the ways to carry
	/// it to somebody outside.</summary>
	private void AddLobby(WiredTable wire, LobbySaid lobby)
	{
		Rect2 side = Side;
		// The first person sitting is the host; an empty table has no host.
		bool host = lobby.Sitting.Count > 0 && lobby.Sitting[0] == Session.Name;
		int large = Mathf.RoundToInt(H * 0.045f);
		string circleName = wire.Patoqs.FirstOrDefault(patoq => patoq.Id == lobby.Patoq)?.Name ?? string.Empty;
		AddBoard(new Rect2(side.Position.X - H * 0.015f, H * 0.11f, side.Size.X + H * 0.015f, H * 0.8f));
		AddWords(Words.T("a table for {0}", circleName), H * 0.14f, large, Tiles.Cobalt, Title(large));
		AddWords("the code", H * 0.23f, Small, Tiles.InkSoft, Serif);
		int picked = Mathf.RoundToInt(H * 0.07f);
		AddWords(lobby.Code, H * 0.26f, picked, Tiles.Ink, Title(picked));

		Vector2 seatSize = new(side.Size.X * 0.2f, H * 0.14f);
		// Four seats each a fifth of the width leave one fifth, split into five equal gaps: the
		// two edges and the three between the seats.
		float gap = (side.Size.X - seatSize.X * 4) / 5;
		for (int at = 0; at < 4; at++)
		{
			string? name = at < lobby.Sitting.Count ? lobby.Sitting[at] : null;
			// Where words read right to left, seat 0 is drawn in the rightmost slot.
			int slot = Words.Rtl ? 3 - at : at;
			bool host0 = at == 0;
			float h = H;
			Drawn seat = new()
			{
				Position = new Vector2(side.Position.X + gap + slot * (seatSize.X + gap), H * 0.4f),
				Size = seatSize,
				MouseFilter = MouseFilterEnum.Ignore,
				Paint = (on, size) => DrawChair(on, size, name, host0, h),
			};
			AddChild(seat);
		}
		// Fewer than two people: the host cannot start, and the start button is disabled.
		bool few = lobby.Sitting.Count < 2;
		AddWords(host && few
				? "a circle's table needs two people at it: send the code to a friend"
				: host
					? "start when everybody is here: the empty chairs get the circle's bot, and the draw decides who partners whom"
					: "the host starts the table when everybody is here",
			H * 0.555f, Small, Tiles.InkSoft, Serif);
		if (host)
		{
			List<Button> buttons = new();
			// The offered lengths are the short games with 7 added at the end.
			foreach (int length in Quamevel.Hokm.Net.Lines.ShortGames.Append(7))
			{
				int wanted = length;
				bool chosen = wire.LobbyRounds == wanted;
				Button choice = Simple(Words.T("{0} rounds", wanted), chosen ? Kind.Main : Kind.Plain, () => wire.SetRounds(wanted),
					side.Size.X * 0.17f, null, false, true, false);
				// The length already chosen ignores the pointer, so it cannot be pressed again.
				if (chosen) choice.MouseFilter = MouseFilterEnum.Ignore;
				buttons.Add(choice);
			}

			AddRow(buttons, new Vector2(side.Position.X, H * 0.655f), new(side.Size.X, H * 0.046f));
		}
		else
		{
			AddWords(Words.T("a game to {0} rounds", wire.LobbyRounds), H * 0.658f, Small, Tiles.Ink, Bold);
		}

		List<Button> row = new();
		if (host)
			row.Add(Simple("start", Kind.Main, wire.StartTable, side.Size.X * 0.24f, "play",
				wire.PatoqAsked || few, false, false));
		row.Add(Simple(host ? "close the table" : "get up", Kind.Plain, wire.GetUp, side.Size.X * 0.24f, "leave", false, false, false));
		AddRow(row, new Vector2(side.Position.X, H * 0.725f), new(side.Size.X, H * 0.06f));

		float ticked = H * 0.068f;
		AddRow([IconButton("whatsapp", "send on WhatsApp", ticked, () => Send("whatsapp://send?text=", lobby.Code)),
				IconButton("telegram", "Telegram", ticked, () => Send("tg://msg?text=", lobby.Code))],
			new Vector2(side.Position.X, H * 0.81f), new(side.Size.X, ticked));
	}

	/// <summary>A row of buttons across the page, with the mirrored order where the words read
	/// backwards.</summary>
	private void AddRow(List<Button> buttons, Vector2 at, Vector2 size)
	{
		HBoxContainer drawn = new() { Position = at, Size = size, Alignment = BoxContainer.AlignmentMode.Center };
		drawn.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.02f));
		// The list passed in is reversed in place.
		if (Words.Rtl) buttons.Reverse();
		foreach (Button each in buttons) drawn.AddChild(each);
		AddChild(drawn);
	}

	/// <summary>
	/// A taken seat is drawn as a card; an empty one is a faint outline with the bot's words in
	/// smaller, softer type.
	/// </summary>
	private static void DrawChair(CanvasItem on, Vector2 size, string? name, bool host, float h)
	{
		if (name != null) Kit.DrawCard(on, new Rect2(Vector2.Zero, size).Grow(-2), h, lit: true);
		else
		{
			StyleBoxFlat box = new()
			{
				BgColor = new Color(1, 1, 1, 0),
				BorderColor = Kit.Navy with { A = 0.3f },
				AntiAliasing = true,
			};
			box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.0018f)));
			box.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
			on.DrawStyleBox(box, new Rect2(Vector2.Zero, size).Grow(-2));
		}
		string text = name ?? Words.T("a bot sits here");
		Color ink = name == null ? Tiles.InkSoft : Tiles.Ink;
		Write(on, name == null ? Serif : Bold, text, Mathf.RoundToInt(size.Y * (name == null ? 0.16f : 0.2f)),
			ink, size.Y * 0.1f, size.X - size.Y * 0.2f, size.Y * 0.55f, HorizontalAlignment.Center);
		if (host)
			Write(on, Serif, Words.T("the host"), Mathf.RoundToInt(size.Y * 0.14f), Tiles.InkSoft,
				size.Y * 0.1f, size.X - size.Y * 0.2f, size.Y * 0.82f, HorizontalAlignment.Center);
	}

	/// <summary>Open a messaging app with the circle stated, the code last, in a form with no
	/// link in it for an application that would turn one into a preview it cannot build.</summary>
	private void Send(string through, string code)
	{
		// The invite text is escaped as a whole so that the link and its query survive as the
		// value of the app's text parameter.
		string text = Words.T("come to our circle in Quamevel hokm: {0}", CircleLink(code));
		OS.ShellOpen(through + Uri.EscapeDataString(text));
	}

	/// <summary>The circle's invite: the page that carries the link in, and the friend's code
	/// if this phone has one, so the circle the person joins knows whose doing it was.</summary>
	private const string InviteAt = "https://cardhouse.example/circle/";

	private string CircleLink(string code)
		=> InviteAt + code + (Wire?.FriendCode is { Length: > 0 } mine ? "?from=" + mine : string.Empty);

	/// <summary>Open a messaging app with the table stated, so it can be sat at without
	/// going round.</summary>
	private void SendTable(string through, string code)
	{
		string text = Words.T("sit at our hokm table: open Quamevel hokm, Circle, and sit with the code {0}", code);
		OS.ShellOpen(through + Uri.EscapeDataString(text));
	}

	/// <summary>Copy the invite, for the messages that cannot be written to from outside.</summary>
	private void Copy(string code)
	{
		DisplayServer.ClipboardSet(Words.T("come to our circle in Quamevel hokm: {0}", CircleLink(code)));
		// The news line tells the person the copy worked, and setting _drawn to -1 redraws the
		// page so the line is shown.
		if (Wire != null) { Wire.PatoqNews = "the invite is copied: paste it in the group"; _drawn = -1; }
	}

	private HBoxContainer Row()
	{
		HBoxContainer row = new();
		row.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.015f));
		return row;
	}

	internal static Label Label(string text, int size, Color ink, Font font, float wide)
	{
		Label label = Look.Text(text, new(0, 0, wide, size * 1.5f), size, ink, font: font);
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		// the edge the words start from is a page matter, so the directions do not mirror it.
		label.HorizontalAlignment = HorizontalAlignment.Left;
		label.CustomMinimumSize = new Vector2(wide, 0);
		return label;
	}

	/// <summary>A member's name, and tapping it opens the card of how they play.</summary>
	private Label Sashed(Label name, long account, string handle)
	{
		// An account of zero or below gets a plain name that cannot be tapped.
		if (account <= 0) return name;
		name.MouseFilter = MouseFilterEnum.Stop;
		name.MouseDefaultCursorShape = CursorShape.PointingHand;
		name.TooltipText = Words.T("their card");
		bool down = false;
		name.GuiInput += input =>
		{
			// A card opens only on a left press followed by a left release that lands inside the
			// name, so a press that is dragged off does nothing.
			if (input is InputEventMouseButton pressed && pressed.Pressed && pressed.ButtonIndex == MouseButton.Left)
				down = true;
			else if (input is InputEventMouseButton let && !let.Pressed
					 && let.ButtonIndex == MouseButton.Left && down)
			{
				down = false;
				if (new Rect2(Vector2.Zero, name.Size).HasPoint(let.Position))
					ShowTheirCard(account, handle);
			}
		};
		return name;
	}

	/// <summary>The card of somebody not at our table — over the open table and the circle, where
	/// the name is.</summary>
	private void ShowTheirCard(long account, string handle)
	{
		if (Wire == null) return;
		int at = Array.IndexOf(Launch.Said, "--card-tab");
		// The tab comes from a launch argument only when the flag has a value after it, and it is
		// used only in sample mode; otherwise the record tab opens.
		string tab = at >= 0 && at + 1 < Launch.Said.Length ? Launch.Said[at + 1] : "record";
		PlayerCard.Over(this, Wire, account, handle, handle == Session.Name, _sample,
			null, null, _sample ? tab : "record");
	}

	private static Label Cell(string text, int size, Color ink, Font font, float wide = 0, bool name = false)
	{
		// Given at least one pixel of width; wide 0 means no fixed width, and then the text is not
		// clipped.
		Label label = Look.Text(text, new(0, 0, Mathf.Max(wide, 1), size * 1.5f), size, ink,
			HorizontalAlignment.Left, VerticalAlignment.Center, font);
		label.CustomMinimumSize = new(wide, size * 1.5f);
		label.AutowrapMode = TextServer.AutowrapMode.Off;
		label.HorizontalAlignment = HorizontalAlignment.Left; // the column's start, whatever the quarter is
		label.ClipText = wide > 0;
		// their own spelling, where Farsi runs the same application's words as Latin do.
		if (name) label.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
		return label;
	}

	/// <summary>The page's button: the picture written before the words, both centred, on a
	/// face the size of the words themselves and not the button's.</summary>
	private Button Simple(string text, Kind kind, Action press, float wide = 0, string? icon = null, bool busy = false, bool small = false,
		bool inPage = false)
	{
		float high = H * (small ? 0.056f : 0.072f);
		int writing = Mathf.RoundToInt(H * (small ? 0.021f : 0.027f));
		Kit.Kind into = kind switch { Kind.Main => Kit.Kind.Main, Kind.Danger => Kit.Kind.Danger, _ => Kit.Kind.Plain };
		Color ink = kind switch
		{
			Kind.Main => Kit.OnNavy,
			Kind.Danger => Kit.Crimson,
			_ => Kit.PaperInk,
		};
		int picture = Mathf.RoundToInt(writing * 1.05f);
		int gap = Mathf.RoundToInt(H * 0.01f);
		float wordWide = Bold.GetStringSize(Words.T(text), HorizontalAlignment.Left, -1, writing).X;
		float edges = high * 0.6f;
		// A button is never narrower than its words, with margins of 0.6 of its height on each
		// side, plus the icon and gap when there is one.
		float offered = Mathf.Max(wide, wordWide + edges * 2 + (icon == null ? 0 : picture + gap));
		Button button = Kit.Button(text, new(offered, high), writing, into);
		button.SizeFlagsVertical = SizeFlags.ShrinkCenter;
		if (icon != null)
		{
			button.Icon = Icon(icon, ink, picture);
			button.AddThemeConstantOverride("icon_max_width", picture);
			button.AddThemeConstantOverride("h_separation", gap);
			// on the right only where the words read backwards and the button is not on a
			// page's flowing line; the words follow the picture's side.
			button.IconAlignment = Words.Rtl && !inPage ? HorizontalAlignment.Right : HorizontalAlignment.Left;
			button.Alignment = button.IconAlignment;
			// the content is a word and a picture, and is not centred in their own sum unless
			// the empty measure is a match on each side of it: the two margins are set, and
			// the button's centring with them.
			float spare = Mathf.Max(0, (offered - wordWide - picture - gap) / 2);
			foreach (string state in new[] { "normal", "hover", "disabled", "pressed" })
				if (button.GetThemeStylebox(state) is KitBox box)
				{
					// Copied before the margins change, so the theme's shared style box is left
					// untouched.
					KitBox set = box.Copy();
					set.ContentMarginLeft = set.ContentMarginRight = spare;
					button.AddThemeStyleboxOverride(state, set);
				}
		}
		if (busy)
		{
			// A busy button is disabled and never connected to its action.
			button.Disabled = true;
			button.Modulate = new(1, 1, 1, .5f);
			// the pointer passing over it leaves it faded, so it shows it cannot be pressed.
			button.MouseEntered += () => button.Modulate = new(1, 1, 1, .5f);
			button.MouseExited += () => button.Modulate = new(1, 1, 1, .5f);
		}
		else
		{
			button.MouseDefaultCursorShape = CursorShape.PointingHand;
			button.Pressed += press;
		}
		return button;
	}

	/// <summary>A picture with no button face: a platform's own mark, which people know by sight,
	/// lifting a little when the pointer is over it.</summary>
	private Button IconButton(string icon, string tip, float diameter, Action press)
	{
		Vector2 side = new(diameter, diameter);
		Button button = new()
		{
			CustomMinimumSize = side, Size = side,
			FocusMode = Control.FocusModeEnum.None,
			TooltipText = tip,
			MouseDefaultCursorShape = CursorShape.PointingHand,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		// One empty style box is shared by every state, so nothing but the drawn picture shows.
		StyleBoxEmpty flat = new();
		foreach (string look in new[] { "normal", "hover", "pressed", "focus", "disabled" })
			button.AddThemeStyleboxOverride(look, flat);
		Texture2D picture = Icon(icon, Night.Pick(Tiles.DayCobalt, Kit.Navy), Mathf.RoundToInt(diameter));
		// The face ignores the mouse so that hover and press reach the button underneath.
		Drawn face = new() { MouseFilter = MouseFilterEnum.Ignore, Size = side };
		face.Paint = (on, s) => on.DrawTextureRect(picture, new Rect2(Vector2.Zero, s), false);
		button.AddChild(face);
		button.MouseEntered += () => face.Position = new Vector2(0, -diameter * 0.05f);
		button.MouseExited += () => face.Position = Vector2.Zero;
		button.Pressed += press;
		return button;
	}

	/// <summary>A logo's mark in the ink it is drawn in, cut at the pixel size it will be drawn
	/// at — a font's cut, so its lines curve where the mark does instead of keeping the corners a
	/// viewbox of the size it was authored at had.</summary>
	internal static Texture2D Icon(string name, Color ink, int px)
	{
		string lit = "#" + ink.ToHtml(false);
		// The cache key holds name, ink and pixel size, because one mark in two inks or two sizes
		// is two different textures.
		string key = $"{name}|{lit}|{px}";
		if (Icons.TryGetValue(key, out Texture2D? done)) return done;
		Image read = new();
		// The SVG is rasterised at three times the wanted size (px / 24 * 3, so 24 px draws at
		// scale 3) and the texture is then told its size is a third of that; a 24 px icon is drawn
		// from a 72 px image, which keeps curves smooth when it is scaled down through the
		// mipmaps.
		read.LoadSvgFromString(IconSvg(name).Replace("INK", lit), px / 24f * 3);
		Vector2I real = new(Mathf.RoundToInt(read.GetWidth() / 3f), Mathf.RoundToInt(read.GetHeight() / 3f));
		read.FixAlphaEdges();
		read.GenerateMipmaps();
		ImageTexture texture = ImageTexture.CreateFromImage(read);
		texture.SetSizeOverride(real);
		return Icons[key] = texture;
	}
}
