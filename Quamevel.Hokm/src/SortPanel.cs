using System;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Where the cards sort themselves, from the button in the corner. The
/// suits come in an order you choose: tap two of them to swap, and the hand
/// re-sorts at once so you can watch. The four switches above it say how
/// the rest goes — the hokm first or in its place, the usual red-black
/// alternation or plain suit order, low to high or high to low, and
/// whether it tidies itself as each hand is dealt or waits until you ask.
/// Tap the dark, or go back, and it closes.
/// </summary>
public partial class SortPanel : Control
{
    // what a switch says when it's on, then what it says when it's off
    private static readonly (string, string)[] Says =
    {
        ("the hokm comes first", "the hokm keeps its place"),
        ("red and black take turns", "the suits in the order above"),
        ("from the ace down", "from the two up"),
        ("sorts itself after the deal", "I sort it myself"),
    };
    private readonly Action<SortPrefs> _changed;
    private readonly Drawn _panel;
    private readonly SuitTile[] _tiles = new SuitTile[4];
    private readonly Drawn[] _switches = new Drawn[4];
    private SortPrefs _prefs;
    private int _picked = -1;

    public override void _Ready()
    {
        GoBack.On(this, () =>
        {
            QueueFree();
            return true;
        });
    }

    public SortPanel(Vector2 screen, Rect2 button, SortPrefs prefs,
        Action<SortPrefs> changed)
    {
        _prefs = prefs;
        _changed = changed;
        Position = Vector2.Zero;
        Size = screen;
        // Stop makes the whole screen swallow taps while the panel is open, so nothing under it
        // reacts.
        MouseFilter = MouseFilterEnum.Stop;

        // On a tall screen the panel is 62% of the height; the 16 px cap leaves 8 px either side
        // when 62% would not fit. At 800 px high it is 496 by 595.2.
        float h = Mathf.Min(screen.Y * 0.62f, screen.Y - 16f);
        Vector2 ps = new(h * 1.2f, h);
        // The panel's right edge lines up with the button and it sits just above it, clamped to
        // stay 8 px inside the screen.
        Vector2 p = new(
            Mathf.Clamp(button.End.X - ps.X, 8, screen.X - ps.X - 8),
            Mathf.Clamp(button.Position.Y - ps.Y - screen.Y * 0.015f,
                8, screen.Y - ps.Y - 8));
        _panel = new Drawn
        {
            Position = p,
            Size = ps,
            MouseFilter = MouseFilterEnum.Stop,
            Paint = (s, v) =>
            {
                Tiles.DrawPanel(s, v);
                // the first pick stays lit while you look for the second
                if (_picked >= 0 && _tiles[_picked] is { } mine)
                {
                    Rect2 r = new Rect2(mine.Position, mine.Size)
                        .Grow(v.Y * 0.018f);
                    s.DrawStyleBox(Look.Ring(new Color(1f, 0.84f, 0.3f, 1f),
                        Mathf.Max(2f, v.Y * 0.012f), v.Y * 0.03f, 0), r);
                }
            },
        };
        AddChild(_panel);
        _panel.AddChild(Look.Text("sorting", new Rect2(0, h * 0.05f, ps.X,
            h * 0.08f), Mathf.RoundToInt(h * 0.07f), Tiles.Ink,
            HorizontalAlignment.Center, VerticalAlignment.Top));
        _panel.AddChild(Look.Text("tap two suits to swap them", new Rect2(
            0, h * 0.13f, ps.X, h * 0.06f), Mathf.RoundToInt(h * 0.038f),
            Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top));
        LayTiles();

        float ry = h * 0.022f;
        float rw = ps.X - h * 0.14f;
        float rh = h * 0.115f;
        float top = h * 0.42f;
        for (int i = 0; i < 4; i++)
        {
            // A copy per row, so each switch toggles its own setting.
            int which = i;
            Vector2 pos = new(h * 0.07f, top + i * (rh + ry));
            Drawn sw = new()
            {
                Position = pos,
                Size = new Vector2(rw, rh),
                MouseFilter = MouseFilterEnum.Stop,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                Paint = (s, v) => PaintSwitch(s, v, which),
            };
            sw.GuiInput += input =>
            {
                // Acts on the release, not the press, so the press never falls through to the
                // backdrop, which closes on any press.
                if (input is not InputEventMouseButton e
                    || e.ButtonIndex != MouseButton.Left || e.Pressed)
                    return;
                Toggle(which);
                // Keeps the release from reaching the backdrop below.
                sw.AcceptEvent();
            };
            _switches[i] = sw;
            _panel.AddChild(sw);
        }
    }

    public override void _GuiInput(InputEvent input)
    {
        // Any press that reaches the full-screen backdrop is outside the panel, since the panel
        // and its children stop their own mouse input.
        if (input is InputEventMouseButton mb && mb.Pressed)
        {
            QueueFree();
            AcceptEvent();
        }
    }

    private void LayTiles()
    {
        // Tiles are rebuilt from _prefs.Order after every swap, so the old four are freed first;
        // otherwise stale tiles would stack under the new ones and still answer taps.
        foreach (var old in _tiles) old?.QueueFree();
        float h = _panel.Size.Y;
        float t = h * 0.16f;
        float gap = t * 0.25f;
        // Centres four tiles with three gaps: each tile is 16% of the height and each gap a
        // quarter tile, so the row is 4.75 tiles wide.
        float x0 = (_panel.Size.X - 4 * t - 3 * gap) / 2f;
        for (int i = 0; i < 4; i++)
        {
            // Copied per pass so each tile's handler keeps its own slot, not the loop's final
            // value.
            int index = i;
            SuitTile tile = new()
            {
                Suit = _prefs.Order[i],
                OnTiles = true,
                Position = new Vector2(x0 + i * (t + gap), h * 0.21f),
                Size = new Vector2(t, t),
            };
            tile.Pressed += () => Pick(index);
            _tiles[i] = tile;
            _panel.AddChild(tile);
        }
    }

    private void Pick(int index)
    {
        // _picked is -1 when nothing is chosen; a second tap on the same tile returns it to -1
        // rather than swapping a suit with itself.
        if (_picked < 0 || _picked == index)
        {
            // first pick, or the same one twice, is a thought changed
            _picked = _picked == index ? -1 : index;
            _panel.QueueRedraw();
            return;
        }
        // The first pick is cleared before Change runs, so the ring is gone when the tiles are
        // laid again.
        int a = _picked;
        _picked = -1;
        Change(_prefs.Swap(a, index));
        LayTiles();
        _panel.QueueRedraw();
    }

    private void Toggle(int which)
    {
        // Rows 0 to 3 follow the order of Says; any other index falls to AfterDeal, both here and
        // in On.
        _prefs = which switch
        {
            0 => _prefs with { HokmFirst = !_prefs.HokmFirst },
            1 => _prefs with { Alternate = !_prefs.Alternate },
            2 => _prefs with { Descending = !_prefs.Descending },
            _ => _prefs with { AfterDeal = !_prefs.AfterDeal },
        };
        Change(_prefs);
        // Every row repaints, though only one changed, since each reads _prefs when it draws.
        foreach (var s in _switches) s.QueueRedraw();
    }

    private void Change(SortPrefs prefs)
    {
        // The stored prefs and what the listener receives never differ.
        _prefs = prefs;
        _changed(prefs);
    }

    private bool On(int which) => which switch
    {
        0 => _prefs.HokmFirst,
        1 => _prefs.Alternate,
        2 => _prefs.Descending,
        _ => _prefs.AfterDeal,
    };

    /// <summary>
    /// A row: what the switch does, then a pill that slides with the
    /// answer. The pill holds a round knob either way — on the right and
    /// gold when it's on, on the left and grey when it's off — so you know
    /// which you've got without reading the words.
    /// </summary>
    private void PaintSwitch(CanvasItem s, Vector2 v, int which)
    {
        bool on = On(which);
        StyleBoxFlat box = new()
        {
            BgColor = on
                ? Night.Pick(new Color(1, 0.94f, 0.76f, 1f), Kit.TabPaper)
                : Night.Pick(new Color(1, 0.97f, 0.9f, 0.7f), Kit.CardPaper),
            BorderColor = on
                ? new Color(Tiles.Gold, 0.9f)
                : new Color(Tiles.InkSoft, 0.3f),
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(v.Y * 0.035f)));
        box.SetCornerRadiusAll(Mathf.RoundToInt(v.Y * 0.25f));
        s.DrawStyleBox(box, new Rect2(Vector2.Zero, v));

        float pillH = v.Y * 0.5f;
        float pillW = pillH * 1.9f;
        Rect2 pill = new(v.X - v.Y * 0.25f - pillW, (v.Y - pillH) / 2f,
            pillW, pillH);
        StyleBoxFlat track = new()
        {
            BgColor = on ? Tiles.Gold : new Color(Tiles.InkSoft, 0.28f),
            BorderColor = on
                ? new Color(0.62f, 0.44f, 0.12f, 1f)
                : new Color(Tiles.InkSoft, 0.45f),
            AntiAliasing = true,
        };
        track.SetBorderWidthAll(
            Mathf.Max(1, Mathf.RoundToInt(pillH * 0.06f)));
        track.SetCornerRadiusAll(Mathf.RoundToInt(pillH / 2));
        s.DrawStyleBox(track, pill);
        float d = pillH * 0.4f;
        // The knob's centre sits half a pill height in from the pill's end, so the circle of 0.4
        // pill heights clears both ends.
        Vector2 c = new(on ? pill.End.X - pillH / 2f : pill.Position.X + pillH / 2f,
            pill.GetCenter().Y);
        // Drawn a little lower first, as a faint shadow beneath the knob.
        s.DrawCircle(c + new Vector2(0, d * 0.12f), d,
            new Color(0, 0, 0, 0.18f), true, -1f, true);
        s.DrawCircle(c, d, Night.Pick(new Color(1, 0.99f, 0.95f, 1f),
            new Color("e6dcc0")), true, -1f, true);

        string said = Words.T(on ? Says[which].Item1 : Says[which].Item2);
        float size = v.Y * 0.35f;
        // The text runs from its left inset up to a 0.2-row gap before the pill.
        float width = pill.Position.X - size - v.Y * 0.2f;
        int fontSize = Mathf.RoundToInt(v.Y * 0.38f);
        // the words shrink until they fit their line before the pill
        while (fontSize > 9 && Look.Serif.GetStringSize(said,
            HorizontalAlignment.Left, -1, fontSize).X > width)
            fontSize--;
        s.DrawString(Look.Serif,
            new Vector2(size, v.Y / 2f + fontSize * 0.35f), said,
            HorizontalAlignment.Left, width, fontSize,
            on ? Tiles.Ink : Tiles.InkSoft);
    }
}
