/*
 * Draws one always-on overlay, on its own canvas layer, that shows the tables you sit at as a fan
 * of rotated button tabs and opens a table when its tab is tapped. Each frame it first pumps the
 * live tables. It rebuilds the fan only when the tables' version, the screen size, the room or the
 * home changes, and it redraws every tab so their lift and turn clock animate. Outside a room the
 * fan can be carried with the pointer; it is kept on screen, and its place is stored in the
 * session as a share of the screen, which the next layout reuses. The overlay also shows short
 * timed notes when a tournament starts or is near. Launch flags drive a set of testing aids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Core;
using Quamevel.Pasur.Core;
using Timer = Godot.Timer;

namespace Quamevel.Hokm;

/// <summary>The tables you are sitting at, as a fan of tabs: one to a table,
/// carrying that game's name and the score. While a table waits on your move the
/// tab wears a gold clock around its edge, and it is marked when you sat out of
/// that hand. Tapping one opens that table.</summary>
public partial class TableTabs : Control
{
    /// <summary>
    /// The single instance; Ensure builds a new one only when this is null or freed.
    /// </summary>
    private static TableTabs _one;

    /// <summary>The tables' version it was last laid out for.</summary>
    private int _laid = -1;

    /// <summary>The screen it was last laid out for: laying out costs, so it lays
    /// out again only when the screen, the tables or the room have changed.</summary>
    private Vector2 _size;
    /// <summary>
    /// The tab controls of the current layout; each Lay frees and clears them before building new
    /// ones.
    /// </summary>
    private readonly System.Collections.Generic.List<Control> _tabs =
        new System.Collections.Generic.List<Control>();

    /// <summary>The note on screen, if any, and how long it still stays.</summary>
    private Control _note;
    /// <summary>
    /// Counted down by _Process from NoteStays; the note is freed when it reaches zero.
    /// </summary>
    private double _noteLeft;
    private const double NoteStays = 6.0;

    /// <summary>When the game was put away, so that a short glance aside does not
    /// refresh the tables when it comes back.</summary>
    private ulong _pausedAt;

    /// <summary>The room and the home it was last laid out under.</summary>
    private Rect2? _room;
    private Rect2? _home;

    /// <summary>
    /// The fan's centre in screen pixels: Lay places it and _Input moves it while the fan is
    /// carried.
    /// </summary>
    private Vector2 _middle;
    /// <summary>
    /// The pointer and the fan's middle at the moment a tab was pressed; null while nothing is
    /// held.
    /// </summary>
    private (Vector2 Pointer, Vector2 Middle)? _held;
    /// <summary>
    /// Set once the pointer has moved far enough. It is cleared only in _Process, so it is still
    /// set when the tab's Pressed fires on release, and a carry does not also open a table.
    /// </summary>
    private bool _carried;
    private Vector2 _pointer;
    /// <summary>
    /// The last CupSoon pair that was noted, so the same pair is never said twice.
    /// </summary>
    private (long, int)? _soonSeen;

#region Testing - pretend tables (--door-tables), shots of the screen at an interval
    // (--shots prefix seconds), opening a tab (--open-tab index seconds), carrying the
    // fan (--carry-fan x y seconds) and the window's size (--window WxH).

    /// <summary>Pretend tables, shown instead of the real ones; tapping them opens
    /// nothing.</summary>
    private static readonly (LiveTable table, string game)[] Samples =
        System.Linq.Enumerable.Contains(Launch.Said, "--door-tables") ? new[]
        {
            (new LiveTable(null) { Score = "5 : 3" }, "Hokm"),
            (new LiveTable(7L) { Score = "42 : 38", MyTurn = true,
                ClockGone = 0.4, ClockLeft = 18.0 }, "Pasur"),
            (new LiveTable(null) { Score = "2 : 1" }, "Haft Khabis"),
        } : null;
#endregion

    /// <summary>
    /// The new layer at level 9 draws above lower canvas layers. It is added to the root deferred,
    /// so this can run while the tree is busy. The handler reads _one when the cup event fires, not
    /// when it subscribes.
    /// </summary>
    public static void Ensure(Node from)
    {
        if (_one != null && IsInstanceValid(_one)) return;
        _one = new TableTabs { Name = "TableTabs" };
        var layer = new CanvasLayer { Layer = 9, Name = "Tables" };
        layer.AddChild(_one);
        from.GetTree().Root.CallDeferred(Node.MethodName.AddChild, layer);
        LiveTables.CupCame += _ => _one?.CupCame();
    }

    public override void _Ready()
    {
        // Ignoring the mouse lets taps pass through this full-screen control to what lies beneath,
        // except where a tab catches them; Always keeps it running while the tree is paused.
        MouseFilter = MouseFilterEnum.Ignore;
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        Rehearse();
    }

    /// <summary>
    /// Reads the testing flags from the launch arguments; a flag that is absent or cannot be parsed
    /// adds nothing.
    /// </summary>
    private void Rehearse()
    {
        var said = Launch.Said;

        // For example "--window 1280x720" switches the window to windowed mode at 1280 by 720 once
        // setup is done.
        var window = Array.IndexOf(said, "--window");
        if (window >= 0 && window + 1 < said.Length
            && said[window + 1].Split('x') is [var wideText, var highText]
            && int.TryParse(wideText, out var wide) && int.TryParse(highText, out var high))
            Callable.From(() =>
            {
                var shown = GetWindow();
                shown.Mode = Window.ModeEnum.Windowed;
                shown.Size = new Vector2I(wide, high);
            }).CallDeferred();

        // Every given number of seconds, saves the screen as prefix-1.png, prefix-2.png and so on,
        // and prints the state of every table.
        var shots = Array.IndexOf(said, "--shots");
        if (shots >= 0 && shots + 2 < said.Length
            && double.TryParse(said[shots + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var every))
        {
            var prefix = said[shots + 1];
            var n = 0;
            var timer = new Timer { WaitTime = every, Autostart = true, ProcessMode = ProcessModeEnum.Always };
            timer.Timeout += () =>
            {
                n++;
                var file = $"{prefix}-{n}.png";
                GetViewport().GetTexture().GetImage().SavePng(file);
                var shownCup = LiveTables.Shown?.Cup?.ToString() ?? (LiveTables.Shown == null ? "none" : "own");
                GD.Print($"shot {file} at {GetViewportRect().Size}: {LiveTables.All.Count} tables, shown {shownCup}");
                foreach (var table in LiveTables.All)
                    GD.Print(table.Pasur is not { } pasur
                        ? $"  hokm {table.Cup?.ToString() ?? "own"}: mine {table.MyTurn} out {table.SatOut} over {table.Over} dialling {table.Dialling != null}"
                        : $"  pasur {table.Cup}: round {pasur.Mirror.Round} hand {pasur.Mirror.Hand.Count} floor {pasur.Mirror.Floor.Count} stock {pasur.Mirror.Stock} turn {pasur.Mirror.Turn} me {pasur.Mirror.Me} mine {table.MyTurn} out {table.SatOut} over {table.Over} lost {pasur.Lost} pending {pasur.Pending}");
            };
            AddChild(timer);
        }

        // --open-tab may appear many times; each one opens the tab at that index among tables that
        // have a Source after its delay, and an index past the end is only printed.
        for (var at = Array.IndexOf(said, "--open-tab"); at >= 0 && at + 2 < said.Length;
             at = Array.IndexOf(said, "--open-tab", at + 1))
            if (int.TryParse(said[at + 1], out var index)
                && double.TryParse(said[at + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var after))
                GetTree().CreateTimer(after).Timeout += () =>
                {
                    var tables = LiveTables.All.Where(table => table.Source != null).ToList();
                    GD.Print($"open tab {index} of {tables.Count}");
                    if (index < tables.Count) LiveTables.Open(tables[index], GetTree());
                };

        // The x and y are shares of the screen, so "0.5 0.5" carries the fan to the centre.
        var carry = Array.IndexOf(said, "--carry-fan");
        if (carry >= 0 && carry + 3 < said.Length)
        {
            var invariant = CultureInfo.InvariantCulture;
            var share = new Vector2(float.Parse(said[carry + 1], invariant), float.Parse(said[carry + 2], invariant));
            GetTree().CreateTimer(double.Parse(said[carry + 3], invariant)).Timeout += () => Drag(share);
        }
    }

    /// <summary>Carries the fan to a share of the screen the way a finger would.</summary>
    private async void Drag(Vector2 share)
    {
        // Presses at the fan's centre, then moves to the target in twelve equal steps one frame
        // apart, so _Input sees a real carry pass its threshold.
        var from = Fan.GetCenter();
        var to = share * GetViewportRect().Size;
        Push(new InputEventMouseButton
        {
            ButtonIndex = MouseButton.Left, Pressed = true, Position = from, ButtonMask = MouseButtonMask.Left,
        });
        for (var at = 1; at <= 12; at++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            Push(new InputEventMouseMotion { Position = from.Lerp(to, at / 12f), ButtonMask = MouseButtonMask.Left });
        }
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Push(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to });
        GD.Print($"carried the fan from {from} to {Fan.GetCenter()}: kept {Session.DoorFan}, tables {LiveTables.All.Count}, shown {LiveTables.Shown != null}");
    }

    /// <summary>
    /// The true argument makes the viewport take the event's position in its own coordinates.
    /// </summary>
    private void Push(InputEvent said) => GetViewport().PushInput(said, true);

    public override void _Notification(int what)
    {
        // Keeps the pause time in milliseconds; resuming then turns the gap into seconds.
        if (what == NotificationApplicationPaused)
        {
            _pausedAt = Time.GetTicksMsec();
            return;
        }
        if (what == NotificationApplicationResumed)
        {
            // For example, paused at 5000 ms and resumed at 17000 ms gives 12 s away, so the
            // tables are refreshed; a resume with no recorded pause counts as zero.
            var away = _pausedAt == 0 ? 0 : (Time.GetTicksMsec() - _pausedAt) / 1000d;
            _pausedAt = 0;
            if (away >= 10) LiveTables.Afresh();
        }
    }

    /// <summary>Each frame: keeps the tables going, lays the fan out again when the
    /// tables, the screen or the room changed, and lets the note run out.</summary>
    public override void _Process(double delta)
    {
        // Pumping first lets the version check below see changes made in this very frame.
        LiveTables.Pump(delta);
        if (!_held.HasValue) _carried = false;

        var watch = GetViewportRect().Size;
        if (_laid != LiveTables.Version
            || _size != watch
            || _room != Room || _home != DoorHome)
            Lay(watch);
        // Every tab is redrawn each frame because its draw eases the lift and pulses the clock.
        foreach (var t in _tabs) t.QueueRedraw();
        WatchSoon();
        if (_note != null)
        {
            _noteLeft -= delta;
            if (_noteLeft <= 0)
            {
                _note.QueueFree();
                _note = null;
            }
        }
    }

    private static bool AtATable => LiveTables.Shown != null;

    /// <summary>
    /// When set, the fan sits in this rect and cannot be carried, and finished tables stay in it.
    /// </summary>
    public static Rect2? Room { get; set; }

    /// <summary>
    /// The fan's home when there is no room; with neither set, Lay uses a rect near the screen's
    /// right edge.
    /// </summary>
    public static Rect2? DoorHome { get; set; }

    private void Lay(Vector2 screen)
    {
        _laid = LiveTables.Version;
        _size = screen;
        _room = Room;
        _home = DoorHome;
        foreach (var t in _tabs) t.QueueFree();
        _tabs.Clear();
        // Cleared first so that an empty fan reports a zero rect.
        Fan = default;
        if (!LiveTables.AnyAway && Samples == null) return;

        // Outside a room, finished tables drop out of the fan.
        var tables = Samples?.Select(sample => sample.table).ToList()
            ?? LiveTables.All.Where(table => table.Source != null && (Room.HasValue || !table.Over)).ToList();
        var count = tables.Count;
        if (count == 0) return;

        // On a 1920 by 1080 screen the fallback rect starts at (1628.4, 496.8) and is 270 by 216.
        var room = Room ?? DoorHome
            ?? new Rect2(screen.X - screen.Y * 0.27f, screen.Y * 0.46f, screen.Y * 0.25f, screen.Y * 0.2f);
        // Tab height is 15% of the screen height, clamped to 70..190 and kept to at most 88% of
        // the room's height: at 1080 that is 162, so the width is 116.64 and the radius 421.2.
        var high = Mathf.Min(Mathf.Clamp(screen.Y * 0.15f, 70f, 190f), room.Size.Y * 0.88f);
        var wide = high * 0.72f;
        var radius = high * 2.6f;
        // With only a home, the widest step is the angle whose sine puts neighbouring tabs 1.02
        // tab widths apart on the radius (about 16.4° with the numbers above); otherwise it is
        // 14°. Forty-four degrees are then shared between the gaps, so three tables get min(14,
        // 22) = 14°.
        var most = Room == null && DoorHome != null ? Mathf.RadToDeg(Mathf.Asin(wide * 1.02f / radius)) : 14f;
        var step = count > 1 ? Mathf.DegToRad(Mathf.Min(most, 44f / (count - 1))) : 0f;

        // The fan's width: the chord between the two outer tab centres plus 0.6 of a tab width on
        // each side; a single tab gives 1.2 widths.
        float Span() => 2f * (radius * Mathf.Sin(step * (count - 1) / 2f) + wide * 0.6f);

        while (count > 1 && Span() > room.Size.X && step > 0.02f) step *= 0.85f;
        // With three tabs at 14° the span is about 344 against a room 270 wide; three 15% cuts
        // bring the step to 0.150 rad and the span to about 266, which fits. If it still would not
        // fit, everything is scaled down until the span equals the room's width.
        if (Span() > room.Size.X)
        {
            var shrink = room.Size.X / Span();
            high *= shrink;
            wide *= shrink;
            radius *= shrink;
        }

        // The fan's middle sits horizontally at the room's centre, with its bottom on the room's
        // bottom.
        var whole = new Vector2(Span(), high * 1.3f);
        _middle = new Vector2(room.GetCenter().X, room.End.Y - whole.Y / 2f);
        // Outside a room the kept share is used, but not while a tab is held, so a layout during a
        // carry does not make the fan jump; either way the fan is then clamped onto the screen.
        if (Room == null)
            _middle = OnTheScreen(
                _held.HasValue ? _middle : Session.DoorFan is { } kept ? kept * screen : _middle,
                whole, screen);
        // The circle's centre lies one radius below an unrotated tab's top, which sits 1.06 tab
        // heights above the fan's bottom.
        var pivot = new Vector2(_middle.X, _middle.Y + whole.Y / 2f - high * 1.06f + radius);
        Fan = new Rect2(_middle - whole / 2f, whole);

        var at = 0;
        foreach (var table in tables)
        {
            // A sample carries its own name; otherwise the game is found by which game object is
            // set, tried as Pasur, then Haft Khabis, then Shelem, and Hokm when none is.
            var game = Samples?.FirstOrDefault(sample => sample.table == table).game
                ?? (table.Pasur != null ? "Pasur"
                    : table.Khabis != null ? "Haft Khabis"
                    : table.Shelem != null ? "Shelem" : "Hokm");
            var name = Words.T(game);
            if (Samples == null && table.Shelem?.Rules is { Jokers: true })
                name += " · " + Words.T("with jokers");

            var tab = new Tab(table, name);
            // A tap does nothing after a carry, on pretend tables, or on the table already shown.
            tab.Pressed += () =>
            {
                if (_carried || Samples != null || LiveTables.Shown == table) return;
                LiveTables.Open(table, GetTree());
            };
            // The fan can be carried only outside a room.
            if (Room == null) tab.ButtonDown += Take;
            tab.Size = new Vector2(wide, high);
            tab.Position = new Vector2(pivot.X - wide / 2f, pivot.Y - radius);
            // Every tab turns about the same point, the circle's centre, one radius below its top
            // middle.
            tab.PivotOffset = new Vector2(wide / 2f, radius);
            // Angles are centred on zero: three tabs get -step, 0 and +step.
            tab.Rotation = (at - (count - 1) / 2f) * step;
            AddChild(tab);
            _tabs.Add(tab);
            at++;
        }
        // Keeps a note that is on screen above the new tabs.
        if (_note != null) MoveChild(_note, -1);
    }

    /// <summary>
    /// The fan's whole rect on screen, zero when it is empty; the carry clamps and shifts it.
    /// </summary>
    public static Rect2 Fan { get; private set; }

    private void Take()
    {
        // _pointer already holds the press position, because _Input sees the press before the
        // button does.
        _held = (_pointer, _middle);
        _carried = false;
    }

    /// <summary>Carrying the fan: once a tab was taken and the pointer moved far
    /// enough, the fan follows it, and where it was left is kept.</summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is not InputEventMouse mouse) return;
        _pointer = mouse.Position;
        if (_held is not { } held) return;
        // On release the hold ends, and the place is kept as a share of the screen only if the fan
        // was really carried.
        if (!mouse.ButtonMask.HasFlag(MouseButtonMask.Left))
        {
            _held = null;
            if (_carried) Session.DoorFan = _middle / GetViewportRect().Size;
            return;
        }

        // The carry starts only after motion of 2% of the screen height from the press (21.6 px at
        // 1080); after that, every motion follows.
        var delta = mouse.Position - held.Pointer;
        if (@event is not InputEventMouseMotion
            || (!_carried && delta.Length() < GetViewportRect().Size.Y * 0.02f)) return;
        _carried = true;
        // The fan is clamped from the held middle plus the whole offset rather than step by step,
        // and the tabs are shifted by the same amount instead of being laid out again.
        var moved = OnTheScreen(held.Middle + delta, Fan.Size, GetViewportRect().Size) - _middle;
        _middle += moved;
        Fan = new Rect2(Fan.Position + moved, Fan.Size);
        foreach (var t in _tabs) t.Position += moved;
    }

    /// <summary>Where the fan's middle has to be put for the whole of it to fit on
    /// the screen.</summary>
    private static Vector2 OnTheScreen(Vector2 middle, Vector2 whole, Vector2 screen) =>
         middle.Clamp(whole / 2f, screen - whole / 2f);

    private void CupCame()
    {
        Note(Words.T("your tournament has started"), Words.T("its table is in the cards over your face"));
        Sound.Play("tour-start");
    }

    /// <summary>Says once when a tournament of yours is about to start.</summary>
    private void WatchSoon()
    {
        // Only the shown table's games are asked, in the order Pasur, Haft Khabis, Shelem.
        var soon = LiveTables.Shown?.Pasur?.CupSoon
            ?? LiveTables.Shown?.Khabis?.CupSoon
            ?? LiveTables.Shown?.Shelem?.CupSoon;
        // A new note comes only when the pair changes, as when the minutes count down.
        if (soon == null || Equals(soon, _soonSeen)) return;
        _soonSeen = soon;
        Note(soon.Value.Minutes <= 1 ? Words.T("your tournament starts in a minute")
            : Words.T("your tournament starts in {0} minutes", soon.Value.Minutes), null);
    }

    /// <summary>Says something across the screen for a while, taking the place of
    /// one still on.</summary>
    private void Note(string said, string under)
    {
        _note?.QueueFree();
        var view = GetViewportRect().Size;
        var high = view.Y;
        // The note is 40% of the screen wide but at most 75% of its height, is taller when it has
        // a second line, and sits centred 20% down the screen.
        var wide = Mathf.Min(view.X * 0.4f, high * 0.75f);
        var tall = high * (under == null ? 0.09f : 0.15f);
        _note = new Panel
        {
            Position = new Vector2((view.X - wide) / 2f, high * 0.2f),
            Size = new Vector2(wide, tall),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var paper = Kit.Paper;
        // Color is a struct, so setting the alpha changes only this copy.
        paper.A = 0.97f;
        var box = new StyleBoxFlat { BgColor = paper, BorderColor = Kit.Edge, AntiAliasing = true };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(Mathf.RoundToInt(high * 0.02f));
        _note.AddThemeStyleboxOverride("panel", box);
        // Alone, the line fills the whole box; with a second line it takes the top part and the
        // second line takes the lower part.
        var line = under == null
            ? new Rect2(wide * 0.05f, 0f, wide * 0.9f, tall)
            : new Rect2(wide * 0.05f, tall * 0.08f, wide * 0.9f, tall * 0.45f);
        _note.AddChild(Look.Text(said, line, Mathf.RoundToInt(high * 0.034f), Tiles.Ink,
            HorizontalAlignment.Center, VerticalAlignment.Center, null));
        if (under != null)
            _note.AddChild(Look.Text(under, new Rect2(wide * 0.05f, tall * 0.5f, wide * 0.9f, tall * 0.42f),
                Mathf.RoundToInt(high * 0.027f), Tiles.InkSoft,
                HorizontalAlignment.Center, VerticalAlignment.Center, null));
        AddChild(_note);
        _noteLeft = NoteStays;
    }

    /// <summary>One table's tab.</summary>
    private sealed partial class Tab : Button
    {
        /// <summary>
        /// A null table draws only the name, with no score, no dot and no clock.
        /// </summary>
        private readonly LiveTable _table;
        private readonly string _game;

        /// <summary>How far it is lifted.</summary>
        private float _lift;
        private bool _over;

        public Tab(LiveTable table, string game)
        {
            _table = table;
            _game = game;
            // Flat leaves all drawing to _Draw, and unclipped contents let the lift, the shadow
            // and the clock reach past the tab's rect.
            Flat = true;
            FocusMode = FocusModeEnum.None;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            ClipContents = false;
        }

        public override void _Ready()
        {
            MouseEntered += () => _over = true;
            MouseExited += () => _over = false;
        }

        public override void _Draw()
        {
            var size = Size;
            var shown = _table != null && LiveTables.Shown == _table;
            var over = _table?.Over ?? false;
            var round = size.X * 0.1f;
            // The target lift is 12% of the height for the shown table and 8% under the pointer.
            // Each draw moves a quarter of the way, so a 162-high tab being shown rises 4.86, then
            // 8.51, toward 19.44.
            var lift = shown ? size.Y * 0.12f : _over ? size.Y * 0.08f : 0f;
            _lift = Mathf.Lerp(_lift, lift, 0.25f);
            DrawSetTransform(new Vector2(0f, -_lift));

            var box = new StyleBoxFlat
            {
                BgColor = shown ? Kit.Navy : Kit.CardPaper,
                BorderColor = shown ? Tiles.Gold : Kit.Edge,
                AntiAliasing = true,
                ShadowColor = new Color(0f, 0f, 0f, 0.35f),
                ShadowSize = Mathf.RoundToInt(size.X * 0.06f),
            };
            box.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(size.X * 0.025f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(round));
            // Finished tables are drawn at 0.6 alpha.
            if (over)
            {
                var dim = box.BgColor;
                dim.A = 0.6f;
                box.BgColor = dim;
            }
            DrawStyleBox(box, new Rect2(Vector2.Zero, size));

            var ink = shown ? Kit.OnNavy : Tiles.Ink;
            if (over) ink.A = 0.6f;
            var font = GetThemeDefaultFont();
            var margin = size.X * 0.06f;
            var room = size.X - 2f * margin;

            // The shown tab gets a gold band across its top, just inside the border.
            if (shown)
            {
                var gold = Tiles.Gold;
                gold.A = over ? 0.5f : 0.95f;
                var band = new StyleBoxFlat { BgColor = gold, AntiAliasing = true };
                band.CornerRadiusTopLeft = band.CornerRadiusTopRight = Mathf.RoundToInt(round);
                var edge = Mathf.Max(2, Mathf.RoundToInt(size.X * 0.025f));
                DrawStyleBox(band, new Rect2(edge, edge, size.X - 2f * edge, size.Y * 0.1f));
            }

            // Tabs under 110 px high use a larger relative font and lower text positions.
            var small = size.Y < 110f;
            var fontSize = Mathf.RoundToInt(size.X * (small ? 0.24f : 0.19f));
            var length = font.GetStringSize(_game, HorizontalAlignment.Left, -1f, fontSize).X;
            // With room 100, a name 120 long still fits on one line once the font is cut to 83%. A
            // name 150 long would overflow even at 72%, so the font stops at 72% and the name
            // wraps to two lines.
            var twoLines = length * 0.72f > room;
            if (length > room)
                fontSize = Mathf.Max(Mathf.RoundToInt(fontSize * 0.72f), Mathf.FloorToInt(fontSize * room / length));
            var at = new Vector2(margin, size.Y * (small ? 0.22f : 0.17f));
            if (twoLines)
                DrawMultilineString(font, at, _game, HorizontalAlignment.Left, room, fontSize, -1, ink);
            else
                DrawString(font, at, _game, HorizontalAlignment.Left, room, fontSize, ink);

            // The score drops lower when the name took two lines, and is sized to fit the room.
            var score = _table?.Score;
            if (!string.IsNullOrEmpty(score))
                DrawString(font,
                    new Vector2(margin, size.Y * (twoLines ? small ? 0.68f : 0.6f : small ? 0.5f : 0.45f)),
                    score, HorizontalAlignment.Left, room,
                    Look.Fits(font, score, Mathf.RoundToInt(size.X * (small ? 0.26f : 0.2f)), room), ink);

            // The corner picture is "cups" for a tournament table and "online" otherwise; nothing
            // is drawn when no texture is found.
            var way = Tiles.Way(_table?.Cup != null ? "cups" : "online");
            if (way != null)
            {
                var side = size.X * 0.38f;
                var tint = Colors.White;
                tint.A = over ? 0.6f : 1f;
                DrawTextureRect(way, new Rect2(size.X - side - margin, size.Y - side - margin, side, side), false, tint);
            }
            // A red dot at the top right marks a table you sat out, unless that table is finished.
            if ((_table?.SatOut ?? false) && !over)
                DrawCircle(new Vector2(size.X - size.X * 0.14f, size.X * 0.14f), size.X * 0.06f, Kit.Crimson);

            // The clock is drawn only on other tables that are waiting on your move.
            if (_table is not { MyTurn: true } table || shown) return;
            var left = 1f - (float)table.ClockGone;
            // At ten seconds or less the clock turns crimson and pulses twice as fast; the pulse
            // keeps alpha between 0.6 and 1.
            var hurry = table.ClockLeft <= 10d;
            var colour = hurry ? Kit.Crimson : Tiles.Gold;
            var pulse = 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 1000f * MathF.PI * (hurry ? 2.4f : 1.2f)));
            var width = Mathf.Max(3f, size.X * 0.06f);
            // The outline is inset by half the stroke so the stroke lies inside the edge, and it
            // is cut to the share of time left, starting at the top middle.
            var clock = Cut(Outline(size, round, width * 0.5f), left);
            if (clock.Length >= 2)
            {
                colour.A = pulse;
                DrawPolyline(clock, colour, width, true);
            }
        }

        /// <summary>The first share of a line's length.</summary>
        private static Vector2[] Cut(Vector2[] points, float share)
        {
            // Walks the segments until the wanted length is used up and interpolates the last one.
            // A share of 0 leaves only the first point, which _Draw skips, and a share of 1 keeps
            // the whole line. The Max guards a zero-length segment.
            var total = 0f;
            for (var i = 1; i < points.Length; i++) total += points[i - 1].DistanceTo(points[i]);
            var left = total * Mathf.Clamp(share, 0f, 1f);
            var kept = new List<Vector2> { points[0] };
            for (var i = 1; i < points.Length && left > 0f; i++)
            {
                var piece = points[i - 1].DistanceTo(points[i]);
                if (piece >= left)
                {
                    kept.Add(points[i - 1].Lerp(points[i], left / Mathf.Max(piece, 0.0001f)));
                    break;
                }
                kept.Add(points[i]);
                left -= piece;
            }
            return kept.ToArray();
        }

        /// <summary>The tab's rounded edge, clockwise from the middle of its top.</summary>
        private static Vector2[] Outline(Vector2 size, float round, float inset)
        {
            var points = new List<Vector2>();
            // The corner radius shrinks by the inset so the stroke follows the box's corner, and
            // it never drops below 1.
            var r = Mathf.Max(1f, round - inset);

            void Corner(Vector2 centre, float from)
            {
                // Seven points, 15° apart, sweep a quarter turn. With y pointing down, starting at
                // -π/2 runs clockwise on screen.
                for (var i = 0; i <= 6; i++)
                {
                    var angle = from + i * (MathF.PI / 2f) / 6f;
                    points.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * r);
                }
            }

            var left = inset;
            var top = inset;
            var right = size.X - inset;
            var bottom = size.Y - inset;
            // The outline starts and ends at the top middle, so it has 30 points: two ends and 28
            // corner points.
            points.Add(new Vector2(size.X / 2f, top));
            Corner(new Vector2(right - r, top + r), -MathF.PI / 2f);
            Corner(new Vector2(right - r, bottom - r), 0f);
            Corner(new Vector2(left + r, bottom - r), MathF.PI / 2f);
            Corner(new Vector2(left + r, top + r), MathF.PI);
            points.Add(new Vector2(size.X / 2f, top));
            return points.ToArray();
        }
    }
}
