namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Core;
using Net;

// A drawer of chats over the table: the circle's and each pair's. The badge
// counts what is waiting to be read, in either.
public partial class TalkDrawer : Control {
    readonly WiredTable _wire;
    readonly Func<TableLayout> _layout;
    readonly long _patoq;
    Button _badge;
    Control _drawer;
    bool _open;
    string _typed = string.Empty, _drawn = string.Empty;
    // The open chat: whether it is a pair's, whose it is, and the name shown.
    (bool Pair, long Other, string Name)? _chat;
    // The note whose report button is showing, and whether the emoji tray
    // under the writing line is open.
    long? _noteActions;
    bool _emojiOpen;
    int _emojiRolled;
    // The newest note of the open drawing already sent back as read, so
    // a redraw of the same chat does not ask again.
    long _readSent;

    public TalkDrawer(WiredTable wire, Func<TableLayout> layout, long patoq) {
        _wire = wire; _layout = layout; _patoq = patoq;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    float H => Size.Y;
    public bool Opened { init { _open = value; } }

    public override void _Ready() {
        // Back closes the open chat first and the drawer only on a second press; returning false
        // when closed leaves the press to whatever else listens.
        GoBack.On(this, () => {
            if (!_open)
                return false;
            if (_chat != null) {
                _chat = null;
                _wire.CloseChat();
                // Leaving a chat asks for the list again, since its unread counts and last lines
                // may have moved while the chat was open.
                _wire.AskChats();
            }
            else
                _open = false;
            _drawn = string.Empty;
            return true;
        });
        _wire.AskChats();
        _wire.AskFriends();
    }

    // A drawer filled with sample chats and notes, for screenshot-check scenes only.
    public static TalkDrawer Sample(Func<TableLayout> layout, bool open) {
        WiredTable wire = new(new TaskCompletionSource<Transport.Cord>().Task, "sample", HokmRules.Standard);
        DateTime when = DateTime.UtcNow.AddMinutes(-20);
        wire.Overhear(TalkLines.FriendList("K7QM3R", false, 41, 0, 0, 0, 0));
        wire.Overhear(TalkLines.TalkList(2));
        wire.Overhear(TalkLines.TalkLine(13, false, 3, 2, when, "Friday nights", "kot nakhorim emshab"));
        wire.Overhear(TalkLines.TalkLine(12, true, 42, 0, when.AddMinutes(-60), "Sara", "merci"));
        TalkDrawer d = new(wire, layout, 3) { Opened = open };
        if (!open)
            return d;
        d._chat = (false, 3, "Friday nights");
        wire.OpenChat(false, 3);
        wire.Overhear(TalkLines.Page(13, false, 3, false, 3));
        wire.Overhear(TalkLines.Message(13, 7, 43, when, false, "Reza", "in dast hokm del bood?"));
        wire.Overhear(TalkLines.Message(13, 8, 41, when.AddMinutes(1), false, Session.Name, "are, Sara hakeme"));
        wire.Overhear(TalkLines.Message(13, 9, 42, when.AddMinutes(2), false, "Sara", "kot nakhorim emshab"));
        if (Launch.Said.Contains("--talk-report"))
            d._noteActions = 9;
        if (Launch.Said.Contains("--talk-emoji"))
            d._emojiOpen = true;
        return d;
    }

    public override void _Process(double delta) {
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        // The key gathers every input the drawing depends on; a change to any of them rebuilds
        // once on the next frame, and anything else leaves the tree alone. Clearing _drawn
        // elsewhere is how a handler forces a rebuild even when the key would match.
        string full = $"{_open}|{_chat}|{_wire.TalkVersion}|{_noteActions}|{_emojiOpen}|{Size}";
        if (full == _drawn)
            return;
        _drawn = full;
        // Build throws away every child and makes them again, so the handlers below capture values
        // from this drawing only, and any state that has to outlast a rebuild (the typed text, the
        // open note, the tray scroll) lives in fields rather than in the controls.
        Build();
    }

    void Build() {
        // QueueFree lets the old children go at the end of the frame, so for the rest of this one
        // the old and new children sit side by side; the two fields are cleared so nothing reaches
        // a freed control through them.
        foreach (Node child in GetChildren())
            child.QueueFree();
        _badge = null;
        _drawer = null;
        TableLayout room = _layout();
        Rect2 exit = room.ExitButton;
        // Read here, outside the paint callback, so the badge shows the count from the moment of
        // this build even if it is repainted later.
        int waiting = _wire.TalkUnread;
        _badge = Tiles.RoundPiece("button", exit.Size.X, (on, size) => {
            Look.DrawSpeech(on, size / 2, size.X * 0.42f, Tiles.Cream);
            if (waiting <= 0)
                return;
            Vector2 dot = new(size.X * 0.82f, size.Y * 0.2f);
            on.DrawCircle(dot, size.X * 0.2f, Tiles.RankRed);
            PatoqView.Write(on, Look.Bold, Words.N(waiting), Mathf.RoundToInt(size.X * 0.22f),
                Tiles.Cream, dot.X - size.X * 0.2f, size.X * 0.4f, dot.Y + size.X * 0.08f,
                HorizontalAlignment.Center);
        });
        _badge.Position = room.TalkAt;
        _badge.TooltipText = Words.T("talk");
        _badge.Pressed += () => {
            _open = !_open;
            // Opening the drawer asks for a fresh list; closing it asks for nothing.
            if (_open)
                _wire.AskChats();
            _drawn = string.Empty;
        };
        AddChild(_badge);
        if (!_open)
            return;
        // The drawer is at most 42% of the width and never wider than 95% of the height; on a
        // 1920x1080 view that is min(806, 1026) = 806.
        float width = Mathf.Min(Size.X * 0.42f, H * 0.95f);
        // It hugs the trailing edge: the left one on an RTL build, the right one otherwise, with a
        // gap of 2% of the height.
        Vector2 corner = new(Words.Rtl ? H * 0.02f : Size.X - width - H * 0.02f, H * 0.12f);
        float height = H * 0.62f;
        _drawer = new Control { Position = corner, Size = new Vector2(width, height),
            MouseFilter = MouseFilterEnum.Stop };
        _drawer.AddChild(new Drawn { Size = _drawer.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => PatoqView.DrawTile(on, new Rect2(Vector2.Zero, s), H * 0.009f, false) });
        AddChild(_drawer);
        float margin = H * 0.03f;
        Rect2 room2 = new(margin, margin, width - margin * 2, height - margin * 2);
        if (_chat == null)
            List(room2);
        else
            Chat(room2, _chat.Value.Pair, _chat.Value.Other, _chat.Value.Name);
    }

    // The circle's chat first, then each pair's.
    void List(Rect2 room) {
        _drawer.AddChild(Look.Text("talk", new Rect2(room.Position, new Vector2(room.Size.X, H * 0.05f)),
            Mathf.RoundToInt(H * 0.032f), Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold));
        ScrollContainer scroller = new() { Position = room.Position + new Vector2(0, H * 0.06f),
            Size = new Vector2(room.Size.X, room.Size.Y - H * 0.06f),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        VBoxContainer stack = new() { CustomMinimumSize = new Vector2(room.Size.X - H * 0.02f, 0) };
        stack.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.01f));
        scroller.AddChild(stack);
        _drawer.AddChild(scroller);
        // The circle's line is always there, whether or not it is in the chats list.
        ChatSaid pair = _wire.Chats.FirstOrDefault(each => !each.Pair && each.Other == _patoq);
        // The name prefers the circle member list, then the chat entry, then a translated
        // fallback.
        string name = _wire.Patoqs.FirstOrDefault(each => each.Id == _patoq)?.Name ?? pair?.Name
            ?? Words.T("the circle");
        stack.AddChild(Line(Words.T("{0} (circle)", name), pair?.Last ?? string.Empty,
            pair?.Unread ?? 0, () => Open(false, _patoq, name)));
        foreach (ChatSaid chat in _wire.Chats.Where(each => each.Pair)) {
            // Each press handler gets its own copy of the loop variable to open.
            ChatSaid shown = chat;
            stack.AddChild(Line(shown.Name, shown.Last, shown.Unread,
                () => Open(true, shown.Other, shown.Name)));
        }
    }

    Control Line(string name, string last, int unread, Action press) {
        Button line = new() { CustomMinimumSize = new Vector2(0, H * 0.075f),
            FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        StyleBoxEmpty none = new();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            line.AddThemeStyleboxOverride(state, none);
        line.Pressed += press;
        // The rectangle is drawn around the text, so it is redrawn when it is
        // sized rather than once at whatever size it guessed for itself.
        float height = H;
        Drawn face = new() { MouseFilter = MouseFilterEnum.Ignore };
        face.Resized += () => face.QueueRedraw();
        line.Resized += () => face.Size = line.Size;
        face.Paint = (on, s) => {
            StyleBoxFlat frame = new() { BgColor = Tiles.Plaque,
                BorderColor = unread > 0 ? Tiles.Gold : Tiles.Cobalt with { A = 0.35f } };
            frame.AntiAliasing = true;
            frame.SetBorderWidthAll(unread > 0 ? 2 : 1);
            frame.SetCornerRadiusAll(Mathf.RoundToInt(height * 0.012f));
            on.DrawStyleBox(frame, new Rect2(Vector2.Zero, s).Grow(-1));
            float pad = height * 0.02f;
            int font = Mathf.RoundToInt(height * 0.024f);
            PatoqView.Write(on, Look.Bold, name, font, Tiles.Cobalt, pad,
                s.X - pad * 2 - height * 0.05f, s.Y * 0.42f, Words.Along(HorizontalAlignment.Left));
            PatoqView.Write(on, Look.Serif, last.Replace('\n', ' '),
                Mathf.RoundToInt(height * 0.019f), Tiles.InkSoft, pad, s.X - pad * 2 - height * 0.05f,
                s.Y * 0.80f, Words.Along(HorizontalAlignment.Left));
            if (unread <= 0)
                return;
            // A numbered marker at the trailing end.
            Vector2 dot = new(Words.Rtl ? pad + height * 0.02f : s.X - pad - height * 0.02f, s.Y * 0.5f);
            on.DrawCircle(dot, height * 0.018f, Tiles.RankRed);
            PatoqView.Write(on, Look.Bold, Words.N(unread), Mathf.RoundToInt(height * 0.018f),
                Tiles.Cream, dot.X - height * 0.02f, height * 0.04f, dot.Y + height * 0.007f,
                HorizontalAlignment.Center);
        };
        line.AddChild(face);
        return line;
    }

    void Open(bool pair, long other, string name) {
        _chat = (pair, other, name);
        // A new chat starts with nothing sent back as read, so its first loaded drawing always
        // reports it read.
        _readSent = 0;
        _wire.OpenChat(pair, other);
        _drawn = string.Empty;
    }

    void Chat(Rect2 room, bool pair, long other, string name) {
        // Back to the list, the name of who is being written to, then the
        // notes in the height that is left.
        int font = Mathf.RoundToInt(H * 0.023f);
        Button back = Look.Ghost("back", font);
        back.Position = room.Position;
        back.Size = new Vector2(H * 0.14f, H * 0.05f);
        back.Pressed += () => {
            _chat = null;
            _wire.CloseChat();
            _wire.AskChats();
            _drawn = string.Empty;
        };
        _drawer.AddChild(back);
        // A name, not a key to translate.
        Label peer = Look.Text(name, new Rect2(room.Position + new Vector2(H * 0.16f, 0),
            new Vector2(room.Size.X - H * 0.16f, H * 0.05f)), font, Tiles.Cobalt,
            HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        peer.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        _drawer.AddChild(peer);
        ChatOpen open = _wire.Open;
        float lineHeight = H * 0.065f;
        // The tray only takes room while writing is allowed; a muted chat hides both the tray and
        // the writing line, so its space goes to the wall.
        float trayHeight = _emojiOpen && open is not { Muted: true } ? EmojiTray.Tall(H) + H * 0.01f : 0;
        ScrollContainer scroller = new() { Position = room.Position + new Vector2(0, H * 0.06f),
            Size = new Vector2(room.Size.X, room.Size.Y - H * 0.06f - lineHeight - H * 0.01f - trayHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        VBoxContainer wall = new() { CustomMinimumSize = new Vector2(room.Size.X - H * 0.02f, 0) };
        wall.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.006f));
        scroller.AddChild(wall);
        _drawer.AddChild(scroller);
        if (open is { Loaded: true }) {
            foreach (NoteSaid note in open.Notes)
                wall.AddChild(Bubble(note, pair, wall.CustomMinimumSize.X));
            // The newest note from someone else is told read, once.
            long newest = open.Notes.LastOrDefault(note => note.From != _wire.MyAccount)?.Id ?? 0;
            if (newest > _readSent) {
                _readSent = newest;
                _wire.ReadChat();
            }
        }
        // At the newest — the bubbles laid out above have to be measured
        // before the scroller can know how far down that is.
        Callable.From(() => {
            if (GodotObject.IsInstanceValid(scroller))
                scroller.ScrollVertical = (int)scroller.GetVScrollBar().MaxValue;
        }).CallDeferred();
        // The writing line under the wall.
        Rect2 field = new(room.Position.X, room.End.Y - lineHeight, room.Size.X, lineHeight);
        if (open is { Muted: true }) {
            _drawer.AddChild(Look.Text("the circle has stopped you writing in its group",
                field, font, Tiles.RedInk, HorizontalAlignment.Center));
            return;
        }
        float good = H * 0.14f;
        LineEdit type = Look.Field(Words.T(pair ? "write to {0}" : "write to the circle", name),
            font, 500);
        // The typed text is kept in a field, so a rebuild (such as a new note arriving) puts the
        // draft back in the box.
        type.Text = _typed;
        // The hint holds a name, so it is not translated again.
        type.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        float gap = H * 0.01f;
        // The field sits at the start side, which is the right one on an RTL build.
        type.Position = new Vector2(Words.Rtl ? field.Position.X + good + lineHeight + gap * 2 : field.Position.X, field.Position.Y);
        type.Size = new Vector2(field.Size.X - good - lineHeight - gap * 2, lineHeight);
        type.TextChanged += text => _typed = text;
        type.TextSubmitted += _ => Send();
        _drawer.AddChild(type);
        Button opener = EmojiTray.Opener(lineHeight, _emojiOpen, () => {
            _emojiOpen = !_emojiOpen;
            // The tray's scroll position starts over each time it is opened or closed; while it
            // stays open, the strip reports its position so a rebuild keeps it.
            _emojiRolled = 0;
        });
        opener.Position = new Vector2(Words.Rtl ? field.Position.X + good + gap : field.End.X - good - gap - lineHeight, field.Position.Y);
        _drawer.AddChild(opener);
        if (_emojiOpen) {
            _drawer.AddChild(EmojiTray.Strip(
                new Rect2(field.Position.X, field.Position.Y - trayHeight, field.Size.X, trayHeight - H * 0.01f),
                H, type, text => _typed = text, _emojiRolled, at => _emojiRolled = at));
        }
        Button send = Solid("send", font);
        send.Position = new Vector2(Words.Rtl ? field.Position.X : field.End.X - good, field.Position.Y);
        send.Size = new Vector2(good, lineHeight);
        send.Pressed += Send;
        _drawer.AddChild(send);
        // Trouble or news from the server, above the writing line.
        string line = _wire.TalkTrouble ?? _wire.TalkNews;
        if (line != null) {
            _drawer.AddChild(Look.Text(line, new Rect2(field.Position.X, field.Position.Y - trayHeight - H * 0.04f,
                field.Size.X, H * 0.035f), Mathf.RoundToInt(H * 0.019f),
                _wire.TalkTrouble == null ? Tiles.InkSoft : Tiles.RedInk, HorizontalAlignment.Center));
        }

        // Nothing is sent for an empty line, or while an earlier one is still asked.
        void Send() {
            string text = _typed.Trim();
            // TalkAsked holds off a second send until the first is answered; the draft is kept in
            // that case, so pressing again later still sends it.
            if (text.Length == 0 || _wire.TalkAsked)
                return;
            _wire.WriteChat(text);
            _typed = string.Empty;
            // Clearing the draft alone would not change the key, so the rebuild is forced here to
            // empty the box.
            _drawn = string.Empty;
        }
    }

    /// A filled main button; its place and size are set by the caller.
    static Button Solid(string english, int font) => Kit.Button(english, Vector2.Zero, font, Kit.Kind.Main);

    Control Bubble(NoteSaid note, bool pair, float wide) {
        // A marker note is a centered line between the bubbles, not a bubble.
        string marker = Emblem.Note(note.Down ? null : note.Text, note.Handle);
        if (marker is not null) {
            Label line = Look.Text(marker, new Rect2(0, 0, wide, 1),
                Mathf.RoundToInt(H * 0.017f), Tiles.InkSoft, HorizontalAlignment.Center,
                VerticalAlignment.Center);
            line.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            line.CustomMinimumSize = new Vector2(wide, H * 0.03f);
            Look.Fit(line, Look.Serif, Mathf.RoundToInt(H * 0.017f), wide);
            line.Visible = marker.Length > 0;
            return line;
        }
        bool mine = note.From == _wire.MyAccount;
        // In the circle, someone else's note carries their handle above it.
        int font = Mathf.RoundToInt(H * 0.022f);
        VBoxContainer cell = new();
        if (!pair && !mine) {
            Label who = Look.Text(note.Handle, new Rect2(0, 0, wide, font * 1.4f),
                Mathf.RoundToInt(H * 0.017f), Tiles.Cobalt,
                Words.Rtl == mine ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment.Center, Look.Bold);
            who.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            who.CustomMinimumSize = new Vector2(wide, font * 1.4f);
            cell.AddChild(who);
        }
        // A bubble is as wide as its words want to be, up to three quarters of
        // the wall.
        string said = note.Down ? Words.T("this message was taken down") : note.Text;
        Label words = new() { Text = said, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            CustomMinimumSize = new Vector2(Mathf.Min(wide * 0.75f,
                Look.Serif.GetStringSize(said, HorizontalAlignment.Left, -1, font).X + H * 0.03f), 0) };
        words.AddThemeFontOverride("font", Look.Serif);
        words.AddThemeFontSizeOverride("font_size", font);
        words.AddThemeColorOverride("font_color", mine ? PatoqView.Paper : note.Down ? Tiles.InkSoft : Tiles.Ink);
        StyleBoxFlat frame = new() { BgColor = mine ? Tiles.DayCobalt : Tiles.Plaque,
            BorderColor = mine ? Tiles.Gold : Tiles.DayCobalt with { A = 0.3f } };
        frame.AntiAliasing = true;
        frame.SetBorderWidthAll(1);
        frame.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.015f));
        frame.SetContentMarginAll(H * 0.009f);
        frame.ContentMarginLeft = frame.ContentMarginRight = H * 0.016f;
        PanelContainer bubble = new();
        bubble.AddThemeStyleboxOverride("panel", frame);
        bubble.AddChild(words);
        // Your own notes at the wall's trailing edge, which on an RTL build is
        // the left one.
        HBoxContainer row = new();
        Control pad = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // after is true when the padding comes after the bubble, pushing it to the start side.
        // This happens for someone else's note in a left-to-right layout, and for your own note on
        // an RTL build.
        bool after = mine == Words.Rtl;
        if (!after)
            row.AddChild(pad);
        row.AddChild(bubble);
        if (after)
            row.AddChild(pad);
        cell.AddChild(row);
        // Your own notes and taken-down ones have no report action and take no press.
        if (mine || note.Down)
            return cell;
        // Pressing someone else's note shows a report button under it.
        bubble.MouseFilter = MouseFilterEnum.Stop;
        bubble.MouseDefaultCursorShape = CursorShape.PointingHand;
        bubble.GuiInput += input => {
            if (input is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                return;
            // Pressing the same note again hides its button; pressing another moves the button
            // there. Only one note shows it at a time.
            _noteActions = _noteActions == note.Id ? null : note.Id;
        };
        if (_noteActions != note.Id)
            return cell;
        Button ask = Kit.Button("report", new Vector2(H * 0.16f, H * 0.05f),
            Mathf.RoundToInt(H * 0.02f), Kit.Kind.Danger);
        ask.CustomMinimumSize = ask.Size;
        ask.Pressed += () => {
            _wire.ReportNote(note.Id, null);
            // The report button hides right after the report is sent, whatever the server answers.
            _noteActions = null;
        };
        HBoxContainer action = new();
        Control fill = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        if (!after)
            action.AddChild(fill);
        action.AddChild(ask);
        if (after)
            action.AddChild(fill);
        cell.AddChild(action);
        return cell;
    }

    // A frame filled with the given color and edged in gold.
    internal static StyleBoxFlat GoldFrame(Color fill) {
        StyleBoxFlat frame = new() { BgColor = fill, BorderColor = Tiles.Gold, AntiAliasing = true };
        frame.SetBorderWidthAll(1);
        frame.SetCornerRadiusAll(10);
        return frame;
    }
}
