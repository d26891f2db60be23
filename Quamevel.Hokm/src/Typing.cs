using Godot;

namespace Quamevel.Hokm;

/// A keyboard. There isn't a system keyboard on the Steam Deck, and with a
/// controller the on-screen one can't actually be used - it doesn't take focus,
/// the way OSK.cs explains. So this raises its own.
///
/// Every key inside it is a Button, and a Button is what a controller lands on.
/// So font, spacing and focus come out right without knowing a thing about this.
internal partial class Typing : Control
{
    private static Typing _one;

    public static bool Shown => _one is { Visible: true };

    private LineEdit _field;

    private static readonly string[] Latin =
    [
        "1234567890", "qwertyuiop", "asdfghjkl@", "zxcvbnm._-",
    ];

    private static readonly string[] Persian =
    [
        "1234567890", "ضصثقفغعهخحجچ", "شسیبلاتنمکگ", "ظطزرذدپوژآئ",
    ];

    private static readonly string[] Digits = ["123", "456", "789", "0"];

    private bool _persian;
    private bool _capitals;
    private bool _digits;
    private Label _line;
    private Control _keys;
    private float _h;

    public override void _Ready()
    {
        _one = this;
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop; // a tap while it's up doesn't reach the field behind.
        _persian = Words.Rtl;
    }

    /// <summary>
    /// Calling it again for the field that is already up does nothing, so the layout and shift
    /// state are not rebuilt under the writer.
    /// </summary>
    public static void For(LineEdit field)
    {
        var one = _one;
        if (one is null || (one._field == field && one.Visible)) return;

        one._field = field;
        one._digits = field.VirtualKeyboardType is LineEdit.VirtualKeyboardTypeEnum.Number
            or LineEdit.VirtualKeyboardTypeEnum.NumberDecimal
            or LineEdit.VirtualKeyboardTypeEnum.Phone;
        one._capitals = false;
        // Build sets Size, so Lift.Ours has to be read after it; read before, it would be the
        // previous layout's height.
        one.Build();
        one.Visible = true;
        Reach.Scope = one;
        Lift.Ours = one.Size.Y;
    }

    public static void Away()
    {
        var one = _one;
        if (one is null || !one.Visible) return;

        one.Visible = false;
        one._field = null;
        if (Reach.Scope == one) Reach.Scope = null;
        Lift.Ours = 0f;
    }

    /// Done, from the controller: give the field back, and the keyboard with it.
    public static void Close()
    {
        var field = _one?._field;
        if (field is not null && GodotObject.IsInstanceValid(field)) field.ReleaseFocus();
        Away();
    }

    // The line carries what's being written, because the field's own text isn't
    // shown: the field is down where the keyboard is, behind it. Secret fields
    // keep to dots, the OS keyboard does the same.
    public override void _Process(double delta)
    {
        if (!Visible) return;

        // A field freed, hidden, or gone from the tree takes the keyboard down with it, on the
        // next frame.
        if (_field is null || !GodotObject.IsInstanceValid(_field) || !_field.IsVisibleInTree())
        {
            Away();
            return;
        }

        var shown = _field.Secret ? new string('•', _field.Text.Length) : _field.Text;
        // An empty field shows its placeholder instead, so the line is never blank while there is
        // one.
        _line.Text = shown.Length > 0 ? shown : _field.PlaceholderText;
        _line.Modulate = shown.Length > 0 ? Colors.White : new Color(1f, 1f, 1f, 0.5f); // the placeholder, faded.
    }

    // ---- panel ---------------------------------------------------------------
    // It sits along the bottom edge, where a phone's keyboard goes: a slab of
    // paper with a border and a faint shadow along its top.
    public override void _Draw()
    {
        var all = new Rect2(Vector2.Zero, Size);
        DrawRect(all, Kit.Paper);
        DrawLine(Vector2.Zero, new Vector2(Size.X, 0f), Kit.Edge, _h * 0.006f); // its border.
        DrawRect(new Rect2(0f, 0f, Size.X, _h * 0.004f), new Color(0f, 0f, 0f, 0.12f)); // its shadow.
    }

    // ---- keys ----------------------------------------------------------------
    private void Build()
    {
        // QueueFree waits for the end of the frame, so the old keys stay children until then; the
        // new ones are added beside them.
        foreach (var child in GetChildren()) child.QueueFree();

        var width = GetViewportRect().Size.X;
        _h = GetViewportRect().Size.Y;

        var rows = _digits ? Digits : _persian ? Persian : Latin;
        var key = _h * 0.082f;
        var gap = _h * 0.012f;
        var bar = _h * 0.085f; // the line it's writing, above the keys.
        // The rows, plus the bottom row, each take a key and a gap, with the bar above and one
        // more gap below. With a 800 tall view and four rows: 68 + 5 × (65.6 + 9.6) + 9.6, about
        // 454.
        var height = bar + (rows.Length + 1) * (key + gap) + gap;

        Size = new Vector2(width, height);
        Position = new Vector2(0f, GetViewportRect().Size.Y - height);
        QueueRedraw();

        // Twelve is the longest Persian row; Latin rows of ten are narrower and so get wider keys.
        var span = _digits ? 3 : 12;
        // Keys are at most 1.25 key heights wide, and the whole span never passes 86% of the
        // width.
        var line = Mathf.Min(width * 0.86f, span * (key * 1.25f + gap));
        var left = (width - line) / 2f;

        _line = new Label
        {
            Position = new Vector2(left, gap),
            Size = new Vector2(line, bar - gap),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _line.AddThemeFontOverride("font", Look.Serif);
        _line.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(_h * 0.04f));
        _line.AddThemeColorOverride("font_color", Kit.PaperInk);
        AddChild(_line);

        _keys = new Control { MouseFilter = MouseFilterEnum.Ignore }; // the panel beneath catches taps too.
        AddChild(_keys);

        var y = bar; // the keys start where the line ends.

        foreach (var row in rows)
        {
            // Digit keys all keep one size, so a row with fewer of them isn't
            // stretched across the span.
            var unit = (line - gap * (row.Length - 1)) / row.Length;
            if (_digits) unit = (line - gap * (span - 1)) / span;

            // A row that doesn't fill the span sits centred on it, not on the left.
            var at = left + (line - (unit * row.Length + gap * (row.Length - 1))) / 2f;

            // What each key sends, as the OS keyboard would: the printed letter,
            // in whichever case it's in.
            foreach (var letter in row)
            {
                // The letter is captured per key, so each closure sends the case it was drawn
                // with.
                var written = _capitals && !_persian ? char.ToUpperInvariant(letter) : letter;
                Key(written.ToString(), new Rect2(at, y, unit, key), false, () => Write(written));
                at += unit + gap;
            }

            y += key + gap;
        }

        // The bottom row, sized so that it's the same width as the ones above.
        var units = _digits ? 2 : 9;
        var unit2 = (line - gap * (units - 1)) / units;
        var at2 = left;

        // A key on the bottom row, some units wide, placed after the one before it.
        Button Bottom(string word, float units, bool main, System.Action press)
        {
            // A key several units wide also swallows the gaps between them, so its edges line up
            // with the rows above.
            var w = unit2 * units + gap * (units - 1);
            var button = Key(word, new Rect2(at2, y, w, key), main, press);
            at2 += w + gap;
            return button;
        }

        if (_digits)
        {
            Reach.Bind(Bottom("⌫", 1f, false, () => Send(Godot.Key.Backspace)), Godot.Key.None, JoyButton.X);
            Reach.Bind(Bottom(Words.T("done"), 1f, true, Done), Godot.Key.None, JoyButton.Start);
            return;
        }

        // The flip rebuilds straight away, and Build frees the key that was pressed during its own
        // Pressed signal; QueueFree keeps it alive until the frame ends.
        Reach.Bind(Bottom(_persian ? "EN" : "فا", 1f, false, () => { _persian = !_persian; Build(); }), Godot.Key.None, JoyButton.RightShoulder);
        var shift = Bottom("⇧", 1f, _capitals, () => { _capitals = !_capitals; Build(); });
        if (_persian) shift.Disabled = true; // Persian has no separate capitals to give way to.
        else Reach.Bind(shift, Godot.Key.None, JoyButton.LeftShoulder);
        Reach.Bind(Bottom("␣", 3.5f, false, () => Write(' ')), Godot.Key.None, JoyButton.Y);
        Reach.Bind(Bottom("⌫", 1.5f, false, () => Send(Godot.Key.Backspace)), Godot.Key.None, JoyButton.X);
        Reach.Bind(Bottom(Words.T("done"), 2f, true, Done), Godot.Key.None, JoyButton.Start);
    }

    private Button Key(string word, Rect2 where, bool main, System.Action press)
    {
        var button = new Button
        {
            Text = word,
            Position = where.Position,
            Size = where.Size,
            FocusMode = FocusModeEnum.None, // the field keeps it, so its caret and selection stay where the writer left them.
            ClipText = true,
        };

        var style = new StyleBoxFlat
        {
            BgColor = main ? Kit.Navy : Kit.CardPaper,
            BorderColor = Kit.Edge,
            AntiAliasing = true,
        };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(Mathf.RoundToInt(_h * 0.014f));

        var lit = (StyleBoxFlat)style.Duplicate();
        lit.BgColor = main ? Kit.Navy.Lightened(0.12f) : Kit.TabPaper;
        var pressed = (StyleBoxFlat)style.Duplicate();
        pressed.BgColor = main ? Kit.Navy.Darkened(0.15f) : Kit.Edge with { A = 0.45f };

        button.AddThemeStyleboxOverride("normal", style);
        button.AddThemeStyleboxOverride("hover", lit);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeStyleboxOverride("disabled", style);        // a key with nothing on it still looks like one.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());

        var ink = main ? Kit.OnNavy : Kit.PaperInk;
        foreach (var state in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
            button.AddThemeColorOverride(state, ink);
        button.AddThemeColorOverride("font_disabled_color", ink with { A = 0.3f });
        button.AddThemeFontOverride("font", Look.Serif);
        button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(_h * 0.04f));

        button.Pressed += press;
        _keys.AddChild(button);
        return button;
    }

    private void Write(char letter)
    {
        // Only Unicode is set, so the field inserts the character with no keycode attached.
        Tap(new InputEventKey { Unicode = letter });

        // One capital then back to lower case, like the sentence case of the OS
        // keyboard - but Persian letters have no case.
        if (_capitals && !_persian && char.IsLetter(letter))
        {
            _capitals = false;
            // Deferred, because Write runs inside a key's Pressed signal and Build frees every
            // key.
            Callable.From(Build).CallDeferred();
        }
    }

    /// Backspace, enter - the keys a field acts on.
    private static void Send(Key key)
    {
        // Both keycodes are set so that checks on either the logical or the physical key match it.
        Tap(new InputEventKey { Keycode = key, PhysicalKeycode = key });
    }

    /// A press and its release, fed in as if typed.
    private static void Tap(InputEventKey key)
    {
        key.Pressed = true;
        Input.ParseInputEvent(key);

        // The release is a copy, so the press that was already parsed is not changed after the
        // fact.
        var up = (InputEventKey)key.Duplicate();
        up.Pressed = false;
        Input.ParseInputEvent(up);
    }

    private void Done()
    {
        Send(Godot.Key.Enter); // LineEdit submits, and the screens take that as Send.

        // Its own focus goes back with it: nothing is in the field after that,
        // and an open field is what OSK.cs sets the OS keyboard up for.
        var field = _field;
        // The delay lets the Enter fed above be handled first, while the field still holds focus;
        // the field is checked again, since it may have gone or lost focus in the meantime.
        GetTree().CreateTimer(0.12).Timeout += () =>
        {
            if (field is not null && GodotObject.IsInstanceValid(field) && field.HasFocus())
                field.ReleaseFocus();
        };
    }
}
