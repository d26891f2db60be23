/*
 * Shows a modal overlay that edits a copy of a six-place tray of throwable names and calls the
 * keep callback only if the copy ends up different from the tray it was given. Place tiles on one
 * side show the draft. Grid tiles list the throwables, with non-modern ones first and modern ones
 * on a row below a labelled divider. Tapping a place sets the chosen index, and tapping a grid
 * tile writes that name there and moves the index on. Done emits Closed and frees the node; the
 * back action, a left click on the dimmed backdrop and the done button all lead to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// The tray picker: six places on one side, every throwable tile in a grid beside them. A tile is put down
/// on a PLACE, and closing the picker hands the new tray back if it changed.
/// </summary>
public partial class TrayPicker : Control
{
    [Signal] public delegate void ClosedEventHandler();

    readonly Tray.Counting _mode;
    /// <summary>
    /// Working copy edited by Put. Put grows it only by appending and never past six entries.
    /// </summary>
    readonly List<string> _draft;
    /// <summary>
    /// Snapshot of the incoming tray, compared with the draft in Done to decide whether anything
    /// changed.
    /// </summary>
    readonly IReadOnlyList<string> _before;
    readonly Action<IReadOnlyList<string>> _keep;

    Label _hint;

    const float Cell = 64;
    const float CellTall = 80;
    const float Across = 8;
    const float Gap = 6;

    const float Pad = 24; // text inset from the panel

    const float Side = 140; // the places' column

    /// <summary>
    /// Either -1 (no place chosen yet) or an index Choose or Put has clamped to the draft's length,
    /// so it points at a filled place or the first empty one.
    /// </summary>
    int _chosen = -1;
    readonly List<Tray.Place> _all = new();  // every shoe
    int _stockSeen = -1;
    readonly List<Tray.Place> _places = new();

    public TrayPicker(Tray.Counting mode, IReadOnlyList<string> tray, Action<IReadOnlyList<string>> keep)
    {
        _mode = mode;
        // Both are fresh collections, so editing the draft leaves the caller's tray and the
        // snapshot untouched.
        _before = tray.ToArray();
        _draft = tray.ToList();
        _keep = keep;
    }

    public override void _Ready()
    {
        GoBack.On(this, () => { Done(); return true; });

        MouseFilter = MouseFilterEnum.Stop;
        var screen = GetParent<Control>().Size;
        Size = screen;

        var dim = new ColorRect
        {
            Color = new Color(0, 0, 0, 0.6f),
            Size = screen,
            MouseFilter = MouseFilterEnum.Stop,
        };
        // The sheet sits above this and also stops the mouse, so only clicks outside the panel
        // reach here and close it.
        dim.GuiInput += e =>
        {
            if (e is InputEventMouseButton b && b.Pressed && b.ButtonIndex == MouseButton.Left)
            {
                Done();
            }
        };
        AddChild(dim);

        var throwa = Throwables.All.Where(t => !t.Modern).Select(t => t.Name).ToArray();
        var modern = Throwables.All.Where(t => t.Modern).Select(t => t.Name).ToArray();

        // Across is a float, so this rounds up: 13 tiles give 13 / 8 = 1.625, which is 2 rows.
        var rows = (int)Mathf.Ceil(throwa.Length / Across);
        // 70 is a 64-wide cell plus a 6 gap, so eight columns span 560 - 6 = 554.
        const float gridWide = Across * 70 - Gap;

        // The kind divider is part of what the grid is, so it is part of the height too.
        const float between = 30;
        // Each row is 86 (80 tall plus 6), and the modern row is added after the divider: 2 rows
        // give 172 + 30 + 80 = 282.
        float grid = rows * 86 + between + CellTall;

        // With the constants this comes to 24 + 140 + 24 + 554 + 24 = 766.
        var wide = Pad + Side + Pad + gridWide + Pad;
        float head = 92, high = head + grid + Pad;
        var box = new Rect2((screen - new Vector2(wide, high)) / 2, new Vector2(wide, high));

        // Mirrors a span inside the panel when the layout is right-to-left: x 24, width 140
        // becomes 766 - 24 - 140 = 602.
        float Rtl(float x, float w) => Words.Rtl ? wide - x - w : x;

        var sheet = new Drawn
        {
            Position = box.Position,
            Size = box.Size,
            MouseFilter = MouseFilterEnum.Stop,
            Paint = (on, s) =>
            {
                Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), screen.Y, 0.11f);

                // The seam where the modern tiles start.
                float y = head + rows * 86 + between / 2 - 2;
                // 188 is Pad + Side + Pad, the grid's left edge before mirroring.
                float x = Rtl(188, gridWide);
                string label = Words.T("Modern");
                int fs = 14;
                // The extra 20 leaves a gap on each side where the line breaks around the label.
                float lw = Look.Serif.GetStringSize(label, HorizontalAlignment.Left, -1, fs).X + 20;
                float mid = x + gridWide / 2;
                on.DrawLine(new Vector2(x, y), new Vector2(mid - lw / 2, y), Kit.Edge, 1, true);
                on.DrawLine(new Vector2(mid + lw / 2, y), new Vector2(x + gridWide, y), Kit.Edge, 1, true);
                PatoqView.Write(on, Look.Serif, label, fs,
                    Tiles.InkSoft, mid - lw / 2, lw, y + fs * 0.36f, HorizontalAlignment.Center);
            },
        };
        AddChild(sheet);

        var title = Look.Text("Within reach", new Rect2(Rtl(Pad, wide - Pad * 2), 14, wide - Pad * 2, 36), 26, Kit.PaperInk, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Title(26));
        sheet.AddChild(title);

        string said = _mode switch
        {
            Tray.Counting.Free => "tap a place, then what goes there. Here every one is free and nothing is used up",
            Tray.Counting.Guest => "tap a place, then what goes there. At the house's tables you need to sign in",
            _ => "tap a place, then what goes there. The number is how many you have left",
        };
        var hint = Look.Text(said, new Rect2(Pad, 50, wide - Pad * 2, 24), 15, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top);
        Look.Fit(hint, Look.Serif, 15, wide - Pad * 2);
        sheet.AddChild(hint);

        // Six places, two to a row.
        for (var p = 0; p < 6; p++)
        {
            var at = p;
            // Two columns 76 apart and rows 92 apart: p = 3 sits in column 1 at head + 92. The
            // last row ends at head + 268, which is why the done button starts at head + 284.
            var place = new Tray.Place
            {
                Mode = _mode,
                Size = new Vector2(Cell, 84),
                Position = new Vector2(Rtl(Pad, Side) + (Words.Rtl ? 1 - p % 2 : p % 2) * 76, head + p / 2 * 92),
                Lit = i => at == _chosen,
                Tap = i => Choose(at),
            };
            sheet.AddChild(place);
            _places.Add(place);
        }

        var done = Kit.Button("done", new Vector2(Side, 46), 19, Kit.Kind.Main);
        done.Size = new Vector2(Side, 46);
        done.Position = new Vector2(Rtl(Pad, Side), head + 276 + 8);
        done.Pressed += Done;
        sheet.AddChild(done);

        // Holds the refusal text from Put. Choose and a successful Put clear it.
        _hint = Look.Text(string.Empty, new Rect2(Rtl(Pad, Side), done.Position.Y + 52, Side, 90), 14, Kit.Crimson, HorizontalAlignment.Center, VerticalAlignment.Top);
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hint.AutoTranslateMode = AutoTranslateModeEnum.Disabled;
        _hint.VerticalAlignment = VerticalAlignment.Top;
        sheet.AddChild(_hint);

        for (var i = 0; i < throwa.Length + modern.Length; i++)
        {
            // Modern names come after the others in one index range. They restart k at zero and
            // sit on the row after the last non-modern row, shifted down by the divider's height.
            var worthless = i >= throwa.Length;
            var k = worthless ? i - throwa.Length : i;
            var row = worthless ? rows : k / (int)Across;
            var col = k % Across;

            if (Words.Rtl)
            {
                // The column is mirrored here and the grid's start through Rtl, so the first tile
                // ends up at the right.
                col = Across - 1 - col;
            }

            var cell = new Tray.Place
            {
                Thing = worthless ? modern[k] : throwa[k],
                Mode = _mode,
                NameSize = 11,
                Size = new Vector2(Cell, CellTall),
                Position = new Vector2(Rtl(Pad + Side + Pad, gridWide) + col * 70, head + row * 86 + (worthless ? between : 0)),
                Lit = ll => _draft.Contains(ll.Thing),
                Tap = ll => Put(ll.Thing),
            };
            sheet.AddChild(cell);
            _all.Add(cell);
        }

        ShowDraft();
    }

    // The stock can change while this is open, so the tiles are redrawn whenever its version moves.
    public override void _Process(double delta)
    {
        // Redraws only when the session's stock version moves, not every frame.
        if (Session.StockVersion == _stockSeen) return;
        _stockSeen = Session.StockVersion;

        foreach (var place in _all) place.QueueRedraw();
        foreach (var place in _places) place.QueueRedraw();
    }

    /// <summary>
    /// Only Free and Counted with stock left allow a tile. Guest and any other mode refuse it.
    /// </summary>
    bool Usable(string thing) => _mode switch
    {
        Tray.Counting.Free => true,
        Tray.Counting.Counted => Session.StockOf(thing) > 0,
        _ => false,
    };

    void Choose(int place)
    {
        // A tap past the first empty place lands on it instead: with two names down, tapping place
        // 4 chooses 2.
        _chosen = Math.Min(place, _draft.Count);

        if (_chosen >= 6)
        {
            _chosen = 5;
        }

        Hint(null);
        ShowDraft();
    }

    void Put(string thing)
    {
        if (!Usable(thing))
        {
            Hint(Words.T(_mode switch
            {
                Tray.Counting.Guest => "sign in after the game to throw things",
                _ => "you have none: buy some in the bazaar after the game",
            }));
            return;
        }

        Hint(null);

        var had = _draft.IndexOf(thing);

        // Nothing chosen yet: put it at the next free place, because that is what a picker does.
        if (_chosen < 0)
        {
            // With nothing chosen and a full tray, a new name is ignored.
            if (had < 0 && _draft.Count >= 6)
            {
                return;
            }

            _chosen = _draft.Count;
        }

        if (_chosen >= _draft.Count)
        {
            if (had >= 0)
            {
                // Already down: choose its place instead of adding a second of the same thing.
                _chosen = had;
                ShowDraft();

                return;
            }

            _draft.Add(thing);
        }
        else
        {
            if (had >= 0)
            {
                // The thing moves from its old place to this one, and the place left behind takes the
                // displaced thing.
                (_draft[had], _draft[_chosen]) = (_draft[_chosen], _draft[had]);
            }
            else
            {
                _draft[_chosen] = thing;
            }
        }

        // Move on to the next place, wrapping around, so tapping along the row builds the whole tray.
        _chosen = Math.Min((_chosen + 1) % 6, _draft.Count);
        ShowDraft();
    }

    void ShowDraft()
    {
        for (int i = 0; i < _places.Count; i++)
        {
            // Places beyond the draft are shown empty.
            _places[i].Thing = i < _draft.Count ? _draft[i] : string.Empty;
            _places[i].QueueRedraw();
        }

        foreach (var place in _all)
        {
            place.QueueRedraw();
        }
    }

    void Hint(string line) => _hint.Text = line ?? string.Empty;

    void Done()
    {
        // The comparison is order-sensitive, so a reordering counts as a change. An unchanged tray
        // is not reported.
        if (!_draft.SequenceEqual(_before))
        {
            // Hands over a copy, not the draft list itself.
            _keep(_draft.ToArray());
        }

        // Closed fires whether or not the tray was kept.
        EmitSignal(SignalName.Closed);
        QueueFree();
    }
}
