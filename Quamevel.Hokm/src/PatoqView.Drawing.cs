using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The box of a table you are sitting at: who is at it, how it is going, and in it
/// writing to the players.</summary>
public partial class PatoqView : Control
{
    public WiredTable? Wire
    {
        get => _wire;
        set
        {
            _wire = value;
            // -1 forces the next _Process to rebuild against the new wire instead of keeping what
            // the old one drew.
            _drawn = -1;
            // Ask for the patoqs right away rather than waiting for the first tick.
            _wire?.AskPatoqs();
            // Opening the box starts the talk for a signed-in player, and asks for the
            // lists the friends page shows.
            if (_wire is not null && Session.SignedIn && !_sample)
            {
                if (!_wire.Listening)
                    _wire.ListenForTalk(true);
                // Asked once here; every change after this arrives over the same socket.
                _wire.AskFriends();
                _wire.AskChats();
                _wire.AskInvites();
                _wire.AskBids();
                // An invite waiting under a code is claimed as soon as the box opens.
                if (Session.PendingInvite is { } promise)
                    _wire.ClaimInvite(promise.Code, promise.How, promise.From);
            }
            // Choosing the open table again asks the new wire for its board and what it shows.
            if (_chosen is { } open)
                Choose(open);
            // The ask above just happened, so the timer starts over from zero.
            _sinceAsked = 0;
        }
    }

    /// <summary>Open at the friends page rather than the table box: where the account
    /// chip's friends tile and the account page's message button aim this view.</summary>
    public static bool FriendsFirst { get; set; }

    /// <summary>True: the screen stops behind itself, shelf and all.</summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this, whole: true);
        GoBack.On(this, () => { Leave(); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        // The way back is set in that moment and nowhere else: a table not entered by the
        // circle's 'to a table' carries none, and the box keeps home as its default.
        Session.BackToCircle = null;
        // _sample must be known before Wire is set, because the setter skips the signed-in asks
        // for a sample.
        _sample = System.Array.IndexOf(Launch.Said, "--patoq-sample") >= 0;
        // Your friends page is home for your own messages, so a signed-in session opens at
        // it when something needs them: unread messages, or a friend request waiting; the
        // '--friends' argument opens it here too. A guest, and one with nothing to do, go
        // where the box always put them.
        _friendsShown = Session.SignedIn && (Session.TalkUnread > 0
            || Session.FriendInvite is not null || FriendsFirst);
        // This is a one-shot request: it is cleared so that a later opening goes back to the table
        // box unless someone sets it again.
        FriendsFirst = false;
        int asked = System.Array.IndexOf(Launch.Said, "--friends");
        if (asked >= 0)
        {
            _friendsShown = true;
            // Bounds check before reading the word after '--friends'. Without it, a trailing
            // '--friends' would index past the end.
            if (asked + 1 < Launch.Said.Length && Launch.Said[asked + 1] == "messages")
                _friendsTab = "messages";
        }
        if (_sample)
            Wire = Sample();
        // A sample run without '--friends-sample' never shows the friends page, even if the flags
        // above asked for it.
        if (_sample && System.Array.IndexOf(Launch.Said, "--friends-sample") >= 0)
            SampleFriends(Wire!);
        else if (_sample)
            _friendsShown = false;
        // The panels are built in pixels, so a new size redraws them.
        Resized += () => { _drawn = -1; };
    }

    /// <summary>Asks afresh every so often, and rebuilds when the patoqs or the talk moved.</summary>
    public override void _Process(double delta)
    {
        if (Wire is null)
            return;
        _sinceAsked += delta;
        if (_sinceAsked >= AskEvery)
        {
            _sinceAsked = 0;
            Wire.AskPatoqs();
            // The chosen table's board is asked for only while not in a lobby.
            if (_chosen is { } chosen && Wire.Lobby is null)
            {
                Wire.AskBoard(chosen);
                AskShown(chosen);
            }
        }
        // Rebuilding happens only when the patoqs or the talk moved, so a quiet frame costs
        // nothing.
        if (Wire.PatoqVersion == _drawn && Wire.TalkVersion == _drawnTalk)
            return;
        _drawn = Wire.PatoqVersion;
        _drawnTalk = Wire.TalkVersion;
        Build();
    }

    public override void _Draw() => Kit.DrawGround(this, Size, "circle");

    /// <summary>The table's felt: its green, the noise over it, the darkening at the rim,
    /// and the night's veil.</summary>
    internal static void DrawFelt(CanvasItem on, Vector2 size)
    {
        on.DrawRect(new Rect2(Vector2.Zero, size), FeltGreen);
        if (Felt(on) is { } felt)
            on.DrawTextureRect(felt, new Rect2(Vector2.Zero, size), true);
        on.DrawTextureRect(Shade, new Rect2(Vector2.Zero, size), false);
        Night.DrawVeil(on, size, false);
    }

    /// <summary>The felt's noise, made once; a canvas drawing it is redrawn when the noise
    /// has been generated.</summary>
    private static Texture2D? Felt(CanvasItem on)
    {
        if (_felt is null)
        {
            var ramp = new Gradient();
            ramp.SetColor(0, new Color("1a5c2d"));
            ramp.SetColor(1, new Color("24793d"));
            _felt = new NoiseTexture2D
            {
                Width = 256,
                Height = 256,
                Seamless = true,
                ColorRamp = ramp,
                Noise = new FastNoiseLite
                {
                    NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex,
                    Frequency = 0.35f,
                    FractalOctaves = 3
                }
            };
        }
        // The noise texture is shared by every canvas, and its pixels may arrive after the first
        // draw. Painted keeps this to one Changed handler per canvas. The validity check matters
        // because the static texture outlives any canvas that gets freed.
        if (Painted.Add(on.GetInstanceId()))
            _felt.Changed += () =>
            {
                if (GodotObject.IsInstanceValid(on))
                    on.QueueRedraw();
            };
        return _felt;
    }

    /// <summary>The felt's darkening at the rim, which is what puts the table in the room
    /// rather than a green rectangle in it.</summary>
    private static GradientTexture2D Shade => _shade ??= new GradientTexture2D
    {
        Width = 128,
        Height = 128,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(1.1f, 1.1f),
        Gradient = new Gradient
        {
            Colors = [new Color(0, 0, 0, 0), new Color(0, 0, 0, 0.42f)],
            Offsets = [0.35f, 1f]
        }
    };

    /// <summary>A framed card: the paper with its shadow, the frame laid over it in nine
    /// slices so its corners keep their shape, and a gold ring when it is lit.</summary>
    private static void DrawFrame(CanvasItem on, Texture2D frame, Rect2 rect, float unit, bool lit, float shadow)
    {
        int radius = Mathf.RoundToInt(unit * 0.7f);
        var paper = new StyleBoxFlat
        {
            BgColor = Paper,
            ShadowColor = new Color(0, 0, 0, 0.3f),
            ShadowSize = Mathf.RoundToInt(shadow),
            ShadowOffset = new Vector2(0, shadow * 0.45f),
            AntiAliasing = true
        };
        paper.SetCornerRadiusAll(radius);
        // The paper is inset by a fifth of a unit so its edge stays under the frame.
        on.DrawStyleBox(paper, rect.Grow(-unit * 0.2f));
        Vector2 source = frame.GetSize();
        // The source corner is a quarter of the frame's width; the middle slices stretch, and the
        // corners keep their shape.
        float corner = Mathf.Round(source.X * 0.25f);
        // The drawn corner is capped at six units and at 45% of the shorter side, so two corners
        // (90% together) never overlap. For example, unit 10 on a 200×100 rect gives min(60, 45) =
        // 45.
        float drawn = Mathf.Min(unit * 6, Mathf.Min(rect.Size.X, rect.Size.Y) * 0.45f);
        float[] fromX = [0, corner, source.X - corner, source.X];
        float[] fromY = [0, corner, source.Y - corner, source.Y];
        float[] toX = [rect.Position.X, rect.Position.X + drawn, rect.End.X - drawn, rect.End.X];
        float[] toY = [rect.Position.Y, rect.Position.Y + drawn, rect.End.Y - drawn, rect.End.Y];
        for (int row = 0; row < 3; row++)
            for (int col = 0; col < 3; col++)
                on.DrawTextureRectRegion(frame,
                    new Rect2(toX[col], toY[row], toX[col + 1] - toX[col], toY[row + 1] - toY[row]),
                    new Rect2(fromX[col], fromY[row], fromX[col + 1] - fromX[col], fromY[row + 1] - fromY[row]),
                    null, false, true);
        if (lit)
            on.DrawStyleBox(Look.Ring(Tiles.Gold, Mathf.Max(2, unit * 0.35f), radius, 0),
                rect.Grow(unit * 0.12f));
    }

    /// <summary>A tile of the circle's paper: framed when the frame art is there, else the
    /// punchboard's card. unit is the frame's measure, 0.009 of the height.</summary>
    internal static void DrawTile(CanvasItem on, Rect2 rect, float unit, bool lit)
    {
        if (Tiles.Patoq("frame") is { } frame)
            DrawFrame(on, frame, rect, unit, lit, unit * 0.6f);
        else
            Kit.DrawCard(on, rect, unit / 0.009f, lit);
    }

    /// <summary>A corner ornament: a curved cobalt wedge from the corner at, running dx and
    /// dy, with a red and gold dot in it.</summary>
    private static void DrawSpandrel(CanvasItem on, Vector2 at, float dx, float dy, float size)
    {
        // The wedge runs from the corner along x, through nine points of a quarter curve, and back
        // along y. DrawColoredPolygon needs the points in this order around the edge.
        var points = new List<Vector2> { at, at + new Vector2(dx * size, 0) };
        for (int i = 1; i < 10; i++)
        {
            float t = i / 10f;
            float angle = Mathf.Pi / 2 * t;
            points.Add(at + new Vector2(dx * size * (1 - Mathf.Sin(angle)) * 0.98f,
                    dy * size * (1 - Mathf.Cos(angle)) * 0.98f) * 0.62f
                + new Vector2(dx * size * 0.38f * (1 - t), dy * size * 0.38f * t));
        }
        points.Add(at + new Vector2(0, dy * size));
        on.DrawColoredPolygon(points.ToArray(), Tiles.DayCobalt);
        Vector2 dot = at + new Vector2(dx * size * 0.24f, dy * size * 0.24f);
        on.DrawCircle(dot, size * 0.14f, Tiles.RankRed, true, -1, true);
        on.DrawCircle(dot, size * 0.06f, Tiles.Gold, true, -1, true);
    }

    private void AddBoard(Rect2 where)
    {
        float h = H;
        AddChild(new Drawn
        {
            Position = where.Position,
            Size = where.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), h, 0.11f)
        });
    }

    /// <summary>The metal of a place: gold, silver and bronze for the first three, cobalt
    /// for the rest, and a plain stone for no place.</summary>
    internal static Color Metal(int? place) => place switch
    {
        null => new Color("b9ad93"),
        1 => Tiles.Gold,
        2 => Silver,
        3 => Bronze,
        _ => Tiles.Cobalt,
    };

    private static Texture2D? PlaceDisc(int? place) => Tiles.Ladder(place switch
    {
        null => "place-none",
        1 => "place-1",
        2 => "place-2",
        3 => "place-3",
        _ => "place-rest",
    });

    /// <summary>A coin for a place, with its label on it when there is one.</summary>
    internal static void DrawCoin(CanvasItem on, Vector2 centre, float r, int? place = null, string? label = null)
    {
        // A coin without a label first tries the tiled coin and returns when that draws. Only a
        // label, or a failed tile, falls through to the drawn coin.
        if (label is null && Tiles.DrawCoin(on, centre, r * 2, 1))
            return;
        Color metal = Metal(place);
        // For a null place the lifted comparison is false, so "no place" counts as not past.
        bool past = place > 3;
        on.DrawCircle(centre + new Vector2(0, r * 0.12f), r, new Color(0, 0, 0, 0.25f), true, -1, true);
        bool light = past;
        if (label is not null && PlaceDisc(place) is { } disc)
        {
            // The bronze disc takes light text, just like the cobalt discs past third.
            light |= place == 3;
            // The disc is scaled so that 238 source pixels span the diameter. For example, r = 20
            // on a 238-high disc gives 40 tall, with the width kept in proportion.
            float tall = r * 2 * disc.GetHeight() / 238f;
            var span = new Vector2(tall * disc.GetWidth() / disc.GetHeight(), tall);
            on.DrawTextureRect(disc, new Rect2(centre - span / 2, span), false);
        }
        else
        {
            on.DrawCircle(centre, r, past ? Tiles.Gold : metal.Darkened(0.3f), true, -1, true);
            on.DrawCircle(centre, r * 0.86f, metal, true, -1, true);
            on.DrawCircle(centre + new Vector2(-r * 0.2f, -r * 0.22f), r * 0.48f,
                metal.Lightened(0.28f) with { A = 0.45f }, true, -1, true);
            on.DrawArc(centre, r * 0.7f, 0, Mathf.Tau, 40,
                (past ? Tiles.Gold : metal.Darkened(0.18f)) with { A = 0.7f },
                Mathf.Max(1, r * 0.05f), true);
        }
        if (label is null)
            return;
        int fontSize = Mathf.RoundToInt(r * 0.95f);
        var line = new TextLine { Width = r * 2, Alignment = HorizontalAlignment.Center };
        line.AddString(label, Look.Bold, fontSize);
        // The line is placed so its ascent and descent are centred on the coin's centre, nudged
        // down by 2% of r.
        line.Draw(on.GetCanvasItem(),
            new Vector2(centre.X - r, centre.Y - line.GetLineAscent() / 2 - line.GetLineDescent() / 2 + r * 0.02f),
            light ? Tiles.Cream : Tiles.Ink);
    }

    /// <summary>The shelf to the left of the box.</summary>
    private Rect2 Shelf => new(Safe + H * 0.03f, H * 0.15f,
        Mathf.Clamp(W * 0.3f, H * 0.52f, H * 0.66f), H * 0.82f + Extra);

    /// <summary>What the shelf leaves on the right.</summary>
    private Rect2 Side
    {
        get
        {
            // The side starts 0.06 units past the shelf's right edge and runs to the safe margin
            // on the right.
            float left = Shelf.End.X + H * 0.06f;
            return new Rect2(left, H * 0.13f, W - Safe - H * 0.045f - left, H * 0.85f + Extra);
        }
    }

    private int Small => Mathf.RoundToInt(H * 0.026f);

    private int Body => Mathf.RoundToInt(H * 0.03f);

    private int Tiny => Mathf.RoundToInt(H * 0.021f);

    private float W => Size.X;

    /// <summary>The unit everything is measured in: the height, and on a tall or narrow
    /// screen the width instead.</summary>
    private float H => Kit.Unit(Size);

    /// <summary>The length the screen grew by beyond the unit, which the shelf and the
    /// side take as extra height.</summary>
    private float Extra => Size.Y - H;

    /// <summary>The notch's breadth, which this whole screen measures from: so that box,
    /// seal and name keep off what the notch covers rather than sliding behind it.</summary>
    private float Safe => TableLayout.Of(this, false).Safe;

    /// <summary>One note in the talk: a sticker on its own, or the writer's handle, the
    /// words in a chip, its time under it, and its actions when opened.</summary>
    private Control Bubble(WiredTable wire, NoteSaid note, bool pair, bool sets, float wide)
    {
        // A taken-down note passes no text, so only a live note can become a sticker.
        string? sound = Emblem.Note(note.Down ? null : note.Text, note.Handle);
        if (sound is not null)
        {
            Label emoji = Cell(sound, Tiny, Tiles.InkSoft, Look.Serif, wide, name: true);
            emoji.HorizontalAlignment = HorizontalAlignment.Center;
            emoji.ClipText = false;
            Look.Fit(emoji, Look.Serif, Tiny, wide);
            emoji.Visible = sound.Length > 0;
            return emoji;
        }
        bool mine = note.From == wire.MyAccount;
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.003f));
        // In a group, another writer's note carries their handle above it.
        if (!pair && !mine)
        {
            Label who = Cell(note.Handle, Tiny, Tiles.Cobalt, Look.Bold, 0, name: true);
            stack.AddChild(Aligned(who, mine));
        }
        string words = note.Down ? Words.T("this message was taken down") : note.Text;
        Color ink = mine ? Paper : Tiles.Ink;
        // The bubble's own width, capped at seven tenths of the column.
        var says = new Label
        {
            Text = words,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            AutoTranslateMode = AutoTranslateModeEnum.Disabled,
            CustomMinimumSize = new Vector2(Mathf.Min(wide * 0.7f, Mathf.Max(H * 0.1f,
                Look.Serif.GetStringSize(words, HorizontalAlignment.Left, -1, Small)
                    .X + H * 0.04f)), 0)
        };
        says.AddThemeFontOverride("font", note.Down ? Look.Serif : Look.Serif);
        says.AddThemeFontSizeOverride("font_size", Small);
        says.AddThemeColorOverride("font_color", !note.Down
            ? ink : mine ? Paper with { A = 0.7f } : Tiles.InkSoft);
        var chip = new StyleBoxFlat
        {
            BgColor = mine ? Kit.Navy : Kit.CardPaper
        };
        chip.BorderColor = mine ? Kit.Navy : Kit.Navy with { A = 0.30f };
        chip.AntiAliasing = true;
        chip.SetBorderWidthAll(1);
        chip.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.018f));
        chip.SetContentMarginAll(H * 0.012f);
        chip.ContentMarginLeft = chip.ContentMarginRight = H * 0.02f;
        var bubble = new PanelContainer();
        bubble.AddThemeStyleboxOverride("panel", chip);
        bubble.AddChild(says);
        // Another account's live note opens its actions with a click, and closes them
        // with another.
        if (mine is false && !note.Down)
        {
            bubble.MouseFilter = MouseFilterEnum.Stop;
            bubble.MouseDefaultCursorShape = CursorShape.PointingHand;
            bubble.GuiInput += input =>
            {
                if (input is not InputEventMouseButton press || !press.Pressed
                    || press.ButtonIndex != MouseButton.Left) return;
                // Clicking the same note again closes its actions. Clicking another note moves
                // them there, since only one note's actions are open at a time.
                _noteActions = _noteActions == note.Id ? null : note.Id;
                _drawn = -1;
            };
        }
        stack.AddChild(Aligned(bubble, mine));
        stack.AddChild(Aligned(Cell(Stamp(note.At), Tiny, Tiles.InkSoft, Look.Serif, 0,
            name: false), mine));
        // The note's actions: the report, and in a group the reader runs, the removal
        // and the mute.
        if (_noteActions == note.Id)
        {
            var act = Row();
            act.AddChild(Simple("report", Kind.Danger, () =>
            {
                wire.ReportNote(note.Id, null);
                // Every action closes the row, so the next build drops it.
                _noteActions = null;
                _drawn = -1;
            }));
            // Removal and mute are offered only in a group, only when sets is true, and only while
            // a pot is open. The mute is addressed to that pot's Other.
            if (!pair && sets && Wire?.Open is { } pot)
            {
                act.AddChild(Simple("take it down", Kind.Plain, () =>
                {
                    wire.TakeDown(note.Id);
                    _noteActions = null;
                }));
                act.AddChild(Simple("stop them writing", Kind.Plain, () =>
                {
                    wire.MuteMember(pot.Other, note.From, on: true);
                    _noteActions = null;
                }));
            }
            stack.AddChild(Aligned(act, mine));
        }
        return stack;
    }

    /// <summary>A line set to one edge: a chip keeps its own width, mine to the right and
    /// everyone else's to the left.</summary>
    private static Control Aligned(Control what, bool mine)
    {
        var holder = new HBoxContainer();
        var pad = new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        what.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        if (mine)
            holder.AddChild(pad);
        holder.AddChild(what);
        if (!mine)
            holder.AddChild(pad);
        return holder;
    }

    /// <summary>One instant in a chat line, set in our clock.</summary>
    private static string Stamp(DateTime at) => MyClock.Stamp(at);

    /// <summary>Adding a friend by code, asked in this box: the field, what the last send
    /// said or the code a friend's link brought, and the buttons to close or add.</summary>
    private void AddFriendAsking(WiredTable wire)
    {
        // Once the friend is listed, the field and the asking clear here.
        if (_friendSent && !wire.TalkAsked && wire.TalkTrouble is null)
        {
            _friendSent = false;
            _friendCodeTyped = string.Empty;
            Session.FriendInvite = null;
            _asking = null;
            wire.TalkNews = "you are friends now";
            _drawn = -1;
            return;
        }
        // The veil covers the whole screen and stops the mouse, so nothing behind the sheet takes
        // a click while it is open.
        var hush = new ColorRect { Color = new Color(0, 0, 0, 0.45f), Size = Size,
            MouseFilter = MouseFilterEnum.Stop };
        hush.GuiInput += _ => { };
        AddChild(hush);
        // The sheet keeps clear of the notch on both sides, up to 0.7 units wide.
        float w = Mathf.Min(W - Safe * 2 - H * 0.1f, H * 0.7f), h = H * 0.4f;
        var at = new Vector2((W - w) / 2, (H - h) / 2 - H * 0.04f);
        AddChild(Kit.Sheet(new Rect2(at, new Vector2(w, h)), H));
        float pad = H * 0.07f, text = w - pad * 2;
        AddChild(Look.Text("add with a code",
            new Rect2(at.X + pad, at.Y + H * 0.045f, text, Body * 1.5f), Body,
            Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold));
        var field = Kit.Field(Words.T("a friend's code"), H, Body, maxLength: 12);
        field.Text = _friendCodeTyped;
        field.Position = new Vector2(at.X + pad, at.Y + H * 0.11f);
        field.Size = new Vector2(text, H * 0.07f);
        // A code is not translated.
        field.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        field.TextChanged += t => { _friendCodeTyped = t; _drawn = -1; };
        field.TextSubmitted += _ => Add();
        AddChild(field);
        // Focus is taken deferred, once this build settles. Once a request is sent, focus is left
        // alone.
        Callable.From(() => { if (!_friendSent) field.GrabFocus(); }).CallDeferred();
        void Add()
        {
            _friendSent = true;
            string code = field.Text.Trim();
            // A positive number is sent as an account; anything else goes to the house as a code,
            // as typed, trimmed.
            if (long.TryParse(code, out long to) && to > 0) wire.FriendDeed("ask", to);
            else wire.AddFriend(code);
            if (DisplayServer.VirtualKeyboardGetHeight() > 0) DisplayServer.VirtualKeyboardHide();
        }
        // The trouble of a sent request, or the code a friend's link brought.
        string? word = _friendSent ? wire.TalkTrouble : null;
        // The link's note shows only while the field still holds that same code, compared ignoring
        // case.
        bool brought = word is null && Session.FriendInvite is { } invite
            && invite.Equals(_friendCodeTyped.Trim(), System.StringComparison.OrdinalIgnoreCase);
        if (word is not null || brought)
            AddChild(Look.Text(word
                ?? "a friend's link brought this code: add them with it",
                new Rect2(at.X + pad, at.Y + H * 0.19f, text, Small * 1.5f), Small,
                word is null ? Tiles.Cobalt : Tiles.RedInk,
                HorizontalAlignment.Center, VerticalAlignment.Top));
        float half = (text - H * 0.02f) / 2;
        AddRow([Simple("close", Kind.Plain, () => { _friendSent = false; _asking = null; _friendCodeTyped = string.Empty; Fresh(); }, half, null, false, false, false),
            Simple("add", Kind.Main, Add, half, "plus", wire.TalkAsked, false, false)],
            new Vector2(at.X + pad, at.Y + h - H * 0.13f), new Vector2(text, H * 0.07f));
    }

    /// <summary>The page a friend's link carries its code to.</summary>
    private const string FriendAt = "https://cardhouse.example/friend/";

    /// <summary>Opens a link that sends the friend code: through is the address up to the
    /// message, which is appended escaped.</summary>
    private void SendFriendCode(string through, string code)
    {
        string message = Words.T("be my friend in Quamevel hokm: {0}", FriendAt + code);
        // The message is escaped so its spaces and punctuation survive inside the address.
        _ = OS.ShellOpen(through + System.Uri.EscapeDataString(message));
    }

    /// <summary>Puts the friend link on the clipboard for them to send by what app they
    /// like, and says so.</summary>
    private void CopyFriendCode(string code)
    {
        DisplayServer.ClipboardSet(Words.T("be my friend in Quamevel hokm: {0}", FriendAt + code));
        if (Wire is { } wire)
        {
            wire.TalkNews = "your friend link is copied";
            _drawn = -1;
        }
    }

    /// <summary>Every sample friends-page answer, set as the door would have sent them:
    /// friends, requests, chats, invites, and on asking a conversation, the emoji picker
    /// or the add-by-code sheet.</summary>
    private void SampleFriends(WiredTable test)
    {
        // Sample times sit forty minutes back, so the stamps and the two-day-old chat show
        // different ages.
        DateTime earlier = DateTime.UtcNow.AddMinutes(-40);
        // Each line stands for the door's bytes, so the sample goes through the same
        // reading as a live answer.
        test.Overhear(TalkLines.FriendList("K7QM3R", false, 41, 4, 1, 1, 0));
        test.Overhear(TalkLines.FriendLine("friend", 42, "table", "hokm", earlier, "Sara"));
        test.Overhear(TalkLines.FriendLine("friend", 43, "door", "hokm", earlier, "Reza"));
        test.Overhear(TalkLines.FriendLine("friend", 44, "away", null, earlier, "Omid"));
        test.Overhear(TalkLines.FriendLine("friend", 45, "door", "nard", earlier, "Neda"));
        test.Overhear(TalkLines.FriendLine("askin", 47, null, null, earlier, "Babak"));
        test.Overhear(TalkLines.FriendLine("askout", 48, null, null, earlier, "Leila"));
        test.Overhear(TalkLines.TalkList(3));
        test.Overhear(TalkLines.TalkLine(12, true, 42, 2, earlier.AddMinutes(30), "Sara", "emshab miay?"));
        test.Overhear(TalkLines.TalkLine(13, false, 3, 5, earlier.AddMinutes(20), "Friday nights", "Reza: kot khordim!"));
        test.Overhear(TalkLines.TalkLine(14, true, 43, 0, earlier.AddDays(-2), "Reza", "merci"));
        // The last table gives the invite lists names to offer.
        Session.LastTable =
        [
            (Seat.East, "Hamid"),
            (Seat.North, "Sara"),
            (Seat.West, "Kaveh"),
        ];
        test.Overhear(InviteLines.List(came: 3, earned: 1, lines: 3));
        test.Overhear(InviteLines.Line(true, 7, earlier, "Kaveh"));
        test.Overhear(InviteLines.Line(false, 8, earlier, "Mina"));
        test.Overhear(InviteLines.Line(false, 9, earlier, "Arash"));
        var argv = Launch.Said;
        _friendsShown = true;
        int ask = System.Array.IndexOf(argv, "--friends-tab");
        // The word after '--friends-tab' is used only when it exists.
        if (ask >= 0 && ask + 1 < argv.Length)
            _friendsTab = argv[ask + 1];
        // --friends-chat shows a conversation on the messages tab, and --friends-emoji its
        // picker open.
        if (argv.Contains("--friends-chat"))
        {
            _friendsTab = "messages";
            _chatOn = (true, 42, "Sara");
            test.OpenChat(pair: true, other: 42);
            test.Overhear(TalkLines.Page(12, pair: true, other: 42,
                muted: false, many: 4));
            test.Overhear(TalkLines.Message(12, 1, from: 42,
                earlier, false, "Sara", "salam! bazi emshab?"));
            test.Overhear(TalkLines.Message(12, 2, from: 41,
                earlier.AddMinutes(2), false, Session.Name, "salam, are. saat 9?"));
            test.Overhear(TalkLines.Message(12, 3, from: 42,
                earlier.AddMinutes(3), false, "Sara", "aali. Reza ham miad"));
            test.Overhear(TalkLines.Message(12, 4, from: 42,
                earlier.AddMinutes(30), false, "Sara", "emshab miay?"));
        }
        if (argv.Contains("--friends-emoji"))
        {
            _emojiOpen = true;
            _chatTyped = "see you at nine 👑";
        }
        if (argv.Contains("--friends-ask"))
        {
            _asking = "friend";
            _friendCodeTyped = "Q8XW2M";
        }
    }
}
