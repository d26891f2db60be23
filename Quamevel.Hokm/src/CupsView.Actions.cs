/*
 * Builds the controls on each cup's card and keeps the page current. The chosen card action comes
 * from Action or NightAction, depending on the cup's state, and AddAction draws it as a button or
 * a plain line. Alongside it go the share sheet with its outlets, the leave ring, the question
 * about a reminder after entering, and the dots for a night's tables. Presses change fields such
 * as _sharing, _copied and _askPush and then call Again. _Process polls the wire on several timers
 * and calls Build only when Wire.CupsVersion differs from _drawn.
 */
using System.Globalization;
using System.Linq;
using Godot;
namespace Quamevel.Hokm;

/// <summary>The cups: the tournaments that start on a clock. A card per cup and a button on
/// each: enter, leave (you keep your ticket), ask the house.</summary>
public partial class CupsView : Control
{
    /// <summary>
    /// A cup can be shared only when past cups are not being shown and its state is "soon" or
    /// "open". Every other state, playing included, returns false.
    /// </summary>
    private bool Shareable(CupSaid cup)
    {
        if (_past || cup.State is not ("soon" or "open"))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// The one message that both outlets and the copy button send. An entry of 0 reads as free, and
    /// the id is written in invariant digits so the link never takes the locale's numerals.
    /// </summary>
    private static string ShareText(CupSaid cup)
    {
        return Words.T("come to the tournament {0} in Quamevel hokm, {1}, {2}: {3}",
                       cup.Shown, ShareWhen(cup),
                       cup.Entry == 0 ? Words.T("free to enter") : Words.T("{0} to enter", cup.Entry),
                       CupAt + cup.Id.ToString(CultureInfo.InvariantCulture));
    }

    private static string ShareWhen(CupSaid cup)
    {
        if (cup.Fills)
        {
            return Words.T("starts when it is full");
        }
        string hour = MyClock.Hour(cup.Starts);
        System.DateTime there = MyClock.There(cup.Starts);
        // Whole calendar days between the start's date and today's date, not elapsed hours. A
        // start at 00:30 seen at 23:50 the day before counts as 1 and reads "tomorrow". Any other
        // count, negative ones included, falls to the dated form.
        int days = (there.Date - MyClock.Now.Date).Days;
        return days switch
        {
            0 => Words.T("today at {0}", hour),
            1 => Words.T("tomorrow at {0}", hour),
            _ => Words.T("on {0} at {1}", MyClock.Day(System.DateOnly.FromDateTime(there), false), hour),
        };
    }

    /// <summary>A sheet over a dimmed page with the two outlets and one for copying the link;
    /// a tap outside it closes it.</summary>
    private Control ShareSheet(CupSaid cup)
    {
        // The unit is read once, so every size in the sheet and its paint closures is fixed at
        // build time.
        float tall = H;
        // A full-page layer that stops the mouse, so taps meant for the sheet never reach the
        // cards underneath.
        var over = new Control { Size = Size, MouseFilter = MouseFilterEnum.Stop };
        over.AddChild(new Drawn
        {
            Size = Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) => on.DrawRect(new Rect2(Vector2.Zero, size),
                new Color(0, 0, 0, 0.35f), true, -1, false),
        });
        // An invisible full-page button behind the sheet. Pressing it clears the sharing and
        // copied flags, which closes the sheet. The sheet is added after it and also stops the
        // mouse, so presses on the sheet itself never reach it.
        var away = Bare(new Rect2(Vector2.Zero, Size));
        away.Pressed += () => { _sharing = null; _copied = false; Again(); };
        over.AddChild(away);
        Rect2 bill = Bill;
        // The width is 92% of the bill or 0.78 of the unit, whichever is less. With H 1000 and a
        // bill 600 wide that is min(552, 780) = 552, and the sheet is 360 tall.
        float width = Mathf.Min(bill.Size.X * 0.92f, tall * 0.78f), across = tall * 0.09f,
            gap = tall * 0.045f, height = tall * 0.36f;
        var share = new Control
        {
            Position = new Vector2(bill.Position.X + (bill.Size.X - width) / 2,
                                   bill.Position.Y + bill.Size.Y * 0.5f - height / 2),
            Size = new Vector2(width, height),
            MouseFilter = MouseFilterEnum.Stop,
        };
        string link = CupAt + cup.Id.ToString(CultureInfo.InvariantCulture);
        // The copied flag is captured at build time, so the note replaces the link only after Copy
        // sets the flag and calls Again.
        bool copied = _copied;
        share.AddChild(new Drawn
        {
            Size = share.Size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), tall, 0.11f);
                Write(on, Look.Bold, Words.T("share this tournament"),
                      Mathf.RoundToInt(tall * 0.034f), Kit.PaperInk,
                      tall * 0.08f, size.X - tall * 0.16f, size.Y * 0.24f, HorizontalAlignment.Center);
                Write(on, Look.Serif, copied ? Words.T("the link is copied") : link,
                      Mathf.RoundToInt(tall * 0.022f), copied ? Tiles.Cobalt : Tiles.InkSoft,
                      tall * 0.08f, size.X - tall * 0.16f, size.Y * 0.86f, HorizontalAlignment.Center);
            },
        });
        // Each outlet has an icon name, tooltip words and its press action. Two of them open a
        // share address with the message appended, and the third copies it.
        var outlets = new (string, string, System.Action)[]
        {
            ("whatsapp", "send on WhatsApp", () => Send("https://wa.me/?text=", cup)),
            ("telegram", "Telegram", () => Send("https://t.me/share/url?url=", cup)),
            ("copy", "copy the link", () => Copy(cup)),
        };
        // Left inset that centres the row. With width 552, across 90 and gap 45, the row is 3·90 +
        // 2·45 = 360, so the inset is (552 − 360) / 2 = 96.
        float into = (width - (outlets.Length * across + (outlets.Length - 1) * gap)) / 2;
        float at = height * 0.34f;
        for (int i = 0; i < outlets.Length; i++)
        {
            // In right-to-left text the slots are reversed, so the first outlet sits rightmost.
            int order = Words.Rtl ? outlets.Length - 1 - i : i;
            share.AddChild(Round(outlets[i].Item1, outlets[i].Item2, across,
                new Vector2(into + order * (across + gap), at), outlets[i].Item3));
        }
        over.AddChild(share);
        return over;
    }

    private static void Send(string through, CupSaid cup)
    {
        // The whole message is percent-encoded with EscapeDataString, so its spaces, colons and
        // slashes stay inside the query value. ShellOpen hands the finished address to the system.
        OS.ShellOpen(through + System.Uri.EscapeDataString(ShareText(cup)));
    }

    private void Copy(CupSaid cup)
    {
        // The clipboard gets the full message, not just the link. Setting _copied and calling
        // Again is what makes the sheet show the copied note.
        DisplayServer.ClipboardSet(ShareText(cup));
        _copied = true;
        Again();
    }

    /// <summary>A share outlet as a ring on the page: the mark standing up a touch when the
    /// pointer is over it.</summary>
    private static Button Round(string icon, string tip, float across, Vector2 at, System.Action press)
    {
        var size = new Vector2(across, across);
        var ring = new Button
        {
            Position = at,
            Size = size,
            FocusMode = FocusModeEnum.None,
            TooltipText = Words.T(tip),
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        // One empty style box for all five button states means the button draws nothing of its
        // own, and only the face below shows.
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
        {
            ring.AddThemeStyleboxOverride(state, empty);
        }
        // The icon texture is made at the ring's own pixel size, in one of two colours chosen
        // through Night.Pick.
        var picture = PatoqView.Icon(icon, Night.Pick(Tiles.DayCobalt, Kit.Navy), Mathf.RoundToInt(across));
        var face = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = size,
            Paint = (on, s) => on.DrawTextureRect(picture, new Rect2(Vector2.Zero, s), false),
        };
        ring.AddChild(face);
        // Hovering lifts the face by 5% of the ring, so a 90-pixel ring rises 4.5 pixels. Leaving
        // puts it back.
        ring.MouseEntered += () => face.Position = new Vector2(0, -across * 0.05f);
        ring.MouseExited += () => face.Position = Vector2.Zero;
        ring.Pressed += press;
        return ring;
    }

    /// <summary>What a cup's card offers: signing in, entering, or what it is waiting on.</summary>
    private (string Text, bool Work, bool Asked, System.Action Go) Action(CupSaid cup)
    {
        bool asked = Wire?.CupAsked == cup.Id;
        bool ticket = cup.Ticket;
        // Counts as short only when the purse is known and below the entry. An unknown purse is
        // never short.
        bool poor = Session.Purse is { } purse && purse < cup.Entry;
        if (_past)
        {
            return (string.Empty, true, false, null);
        }
        // The order of checks matters. Signing in comes before the "soon" note, a pending request
        // hides "you are in", and a ticket is offered before the purse is checked, so someone
        // holding a ticket can enter with an empty purse.
        switch (cup.State)
        {
            case "soon" or "open":
                if (!Session.SignedIn)
                {
                    return ("sign in to enter", true, true, () => EmitSignal(SignalName.SignIn));
                }
                if (cup.State == "soon")
                {
                    return (Words.T("entries open {0}", Clock(cup.Opens)), true, false, null);
                }
                if (asked)
                {
                    return ("asking the house", true, false, null);
                }
                if (cup.Mine)
                {
                    return ("you are in", true, false, null);
                }
                if (ticket)
                {
                    return ("enter with your ticket", true, true, () => Enter(cup));
                }
                if (poor)
                {
                    return ("not enough in the purse", true, false, null);
                }
                return (Words.T("enter for {0}", cup.Entry), true, true, () => Enter(cup));
            // A cup being played gives a note only to those in it. Everyone else, like done and
            // called-off cups, falls through to an empty action.
            case "playing":
                if (cup.Mine)
                {
                    return ("you are in it: you are called when your table sits down", true, false, null);
                }
                break;
        }
        return (string.Empty, true, false, null);
    }

    /// <summary>The night's own card actions: signing in, asking, standing up for the next
    /// table, waving it on while you can still be seated. A finished cup offers nothing.</summary>
    private (string Text, bool Work, bool Asked, System.Action Go) NightAction(CupSaid cup)
    {
        var wire = Wire;
        var now = System.DateTime.UtcNow;
        bool asked = wire?.CupAsked == cup.Id;
        bool poor = Session.Purse is { } purse && purse < cup.Entry;
        // Waiting players count only when the night-wait report names this cup. Otherwise the
        // count is 0.
        int waits = wire?.NightWaits is { } rests && rests.Id == cup.Id ? rests.Tables : 0;
        // Entries stay open while the night is played, up to its last entry time.
        bool open = cup.State == "open" || (cup.State == "playing" && now < cup.LastEntry);
        if (_past)
        {
            return (string.Empty, true, false, null);
        }
        // The first switch settles the states that need no further checks before a pending request
        // is looked at.
        switch (cup.State)
        {
            case "done" or "off":
                return (string.Empty, true, false, null);
            case "soon" when !Session.SignedIn:
                return ("sign in to enter", true, true, () => EmitSignal(SignalName.SignIn));
            case "soon":
                return (Words.T("entries open {0}", Clock(cup.Opens)), true, false, null);
        }
        if (asked)
        {
            return ("asking the house", true, false, null);
        }
        // For those already in, waiting players take precedence. That gives a Plain-styled button
        // that calls RestTable. Before LastTable the button asks for the next table, and after it
        // only a note remains.
        switch (cup.State)
        {
            case "open" when cup.Mine:
                return ("you are in", true, false, null);
            case "playing" when cup.Mine && waits > 0:
                return (Words.T("{0} of 4 are waiting: tap to stop", waits), false, true,
                        () => wire?.RestTable(cup.Id));
            case "playing" when cup.Mine && now < cup.LastTable:
                return ("next table", true, true, () => wire?.NextTable(cup.Id));
            case "playing" when cup.Mine:
                return ("the last tables are being played", true, false, null);
        }
        // Reached by cups you are not in. A night past LastEntry, or any state not handled above,
        // is reported closed before sign-in is checked. Unlike Action, no ticket path exists here.
        if (!open)
        {
            return ("entries are closed", true, false, null);
        }
        if (!Session.SignedIn)
        {
            return ("sign in to enter", true, true, () => EmitSignal(SignalName.SignIn));
        }
        if (poor)
        {
            return ("not enough in the purse", true, false, null);
        }
        return (Words.T("enter for {0}", cup.Entry), true, true, () => Enter(cup));
    }

    /// <summary>The way out of an open cup you are in: the entry or the ticket back, after a
    /// confirmation.</summary>
    private void AddLeave(Control bill, CupSaid cup, float wide)
    {
        // The ring appears only for an open cup you are in, while not showing past cups, with a
        // wire present and no request pending on that cup.
        if (_past || cup.State != "open" || !cup.Mine || Wire is not { } wire || wire.CupAsked == cup.Id)
        {
            return;
        }
        float across = H * 0.07f;
        long id = cup.Id;
        string name = cup.Shown;
        string what = cup.Ticket
            ? "leave, and keep your ticket"
            : Words.T("leave, and take {0} back", cup.Entry);
        // The ring's centre sits 5.5% of the unit in from the leading edge. In right-to-left text
        // it is measured from the right end of wide.
        float right = Words.Rtl ? wide - H * 0.055f : H * 0.055f;
        bill.AddChild(Round("leaving", what, across,
            new Vector2(right - across / 2, H * 0.142f - across / 2), () =>
        {
            // A press is ignored while _swiped is set.
            if (_swiped)
            {
                return;
            }
            // The confirmation is added to the parent. "stay" does nothing, and "leave" calls
            // LeaveCup with the captured id. Kinds styles the two choices in the same order.
            GetParent().AddChild(new Choice(name, what,
                new[] { ("stay", () => { }), ("leave", (System.Action)(() => wire.LeaveCup(id))) })
            { Kinds = new[] { Kit.Kind.Main, Kit.Kind.Danger } });
        }));
    }

    /// <summary>
    /// The entry request goes out first. The reminder question is recorded, by cup id, only when
    /// PushAsk.Due says it is time to ask.
    /// </summary>
    private void Enter(CupSaid cup)
    {
        Wire?.EnterCup(cup.Id);
        if (!PushAsk.Due)
        {
            return;
        }
        _askPush = cup.Id;
        Again();
    }

    /// <summary>
    /// The pending question is cleared before answering, so the rebuild that follows no longer
    /// shows it.
    /// </summary>
    private void AnswerPush(bool yes)
    {
        _askPush = null;
        if (yes)
        {
            PushAsk.Ask();
        }
        else
        {
            PushAsk.Decline();
        }
        Again();
    }

    /// <summary>A yes-or-not right after an entry, on the bill rather than the page's bottom:
    /// asking over the card is the one way to say which game it is about.</summary>
    private void AddAskPush(Control bill, Rect2 where)
    {
        // The font shrinks one point at a time until the question fits the width, but never below
        // 72% of the start. With H 1000 the start is 22 and the loop can stop as low as 15, so a
        // very narrow area may still overflow.
        int start = Mathf.RoundToInt(H * 0.022f);
        int size = start;
        while (size > start * 0.72f && Look.Serif.GetStringSize(
                   Words.T("Shall we tell you 5 minutes before it starts?"),
                   HorizontalAlignment.Left, -1, size).X > where.Size.X)
        {
            size--;
        }
        bill.AddChild(Look.Text("Shall we tell you 5 minutes before it starts?",
            new Rect2(where.Position.X, where.Position.Y, where.Size.X, where.Size.Y * 0.4f),
            size, Kit.PaperInk, HorizontalAlignment.Center, VerticalAlignment.Center));
        // Two equal buttons split the width less one gap. Their top sits at the area's bottom,
        // raised by the button height and by the MiddleTop share of the area.
        float tall = Kit.Tall(H) * 0.78f, gap = H * 0.015f, each = (where.Size.X - gap) / 2;
        float top = where.Position.Y + where.Size.Y - tall - where.Size.Y * MiddleTop;
        void Answer(string text, Kit.Kind kind, float left, bool yes)
        {
            int cap = Mathf.RoundToInt(H * 0.034f);
            // Each label shrinks from 3.4% toward 2.1% of the unit until it fits the button less
            // 0.13 of the unit for padding. With H 1000 that runs from 34 down to no less than 21.
            while (cap > H * 0.021f && Look.Bold.GetStringSize(Words.T(text),
                       HorizontalAlignment.Left, -1, cap).X > each - H * 0.13f)
            {
                cap--;
            }
            var button = Kit.Button(text, new Vector2(each, tall), cap, kind);
            button.Position = new Vector2(left, top);
            button.AddThemeFontOverride("font", Look.Bold);
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Pressed += () => { if (!_swiped) { AnswerPush(yes); } };
            bill.AddChild(button);
        }
        // In right-to-left text the two swap places, so "yes" stays on the leading side.
        Answer("yes", Kit.Kind.Main,
            Words.Rtl ? where.Position.X + each + gap : where.Position.X, true);
        Answer("not now", Kit.Kind.Plain,
            Words.Rtl ? where.Position.X : where.Position.X + each + gap, false);
    }

    /// <summary>A cup's one button on its card, named by what it needs. Anything that is not
    /// a button says what it is instead, and a cup with nothing to offer says nothing at all.</summary>
    private void AddAction(Control bill, Rect2 where, (string Text, bool Work, bool Asked, System.Action Go) action)
    {
        if (action.Text.Length == 0)
        {
            return;
        }
        // An action with no button becomes a centred line of soft ink in the same area.
        if (!action.Asked)
        {
            bill.AddChild(Look.Text(action.Text, where, Mathf.RoundToInt(H * 0.024f),
                Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center));
            return;
        }
        // The same shrinking as the reminder buttons, fitted to the whole area's width less
        // padding.
        int size = Mathf.RoundToInt(H * 0.034f);
        while (size > H * 0.021f && Look.Bold.GetStringSize(Words.T(action.Text),
                   HorizontalAlignment.Left, -1, size).X > where.Size.X - H * 0.13f)
        {
            size--;
        }
        float tall = Kit.Tall(H);
        var button = Kit.Button(action.Text, new Vector2(where.Size.X, tall), size,
            action.Work ? Kit.Kind.Main : Kit.Kind.Plain);
        button.Position = new Vector2(where.Position.X, where.Position.Y + (where.Size.Y - tall) / 2);
        button.AddThemeFontOverride("font", Look.Bold);
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        var press = action.Go;
        // A button with no action has no handler. A handler that exists still does nothing while
        // _swiped is set.
        if (press != null)
        {
            button.Pressed += () => { if (!_swiped) { press(); } };
        }
        bill.AddChild(button);
    }

    /// <summary>A dot per table of the night, lit for the one on now; a night of more than
    /// fourteen tables is counted in numbers instead.</summary>
    private void AddDots(int many, int at)
    {
        // A night of fewer than two tables gets no dots.
        if (many < 2)
        {
            return;
        }
        float tall = H;
        var dots = new Drawn
        {
            Position = new Vector2(0, H * 0.925f + Extra),
            Size = new Vector2(W, H * 0.05f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        dots.Paint = (on, size) =>
        {
            if (many > 14)
            {
                // Past fourteen tables a count is drawn instead, one-based. At 0 of 20 it reads "1
                // / 20".
                Write(on, Look.Serif, Words.Digits($"{at + 1} / {many}"),
                      Mathf.RoundToInt(tall * 0.024f), Kit.OnNavy, 0, size.X, size.Y * 0.7f, HorizontalAlignment.Center);
                return;
            }
            float gap = tall * 0.034f;
            for (int table = 0; table < many; table++)
            {
                // Offsets centre the row on the middle. Five tables give −2, −1, 0, 1, 2 times the
                // gap, and right-to-left text mirrors them so the first table is rightmost.
                float order = table - (many - 1) / 2f;
                var spot = new Vector2(size.X / 2 + order * gap * (Words.Rtl ? -1 : 1), size.Y / 2);
                // The current table is a larger gold dot. The rest are cream, faded by BandTo.
                on.DrawCircle(spot, tall * (table == at ? 0.0095f : 0.007f),
                    table == at ? Tiles.Gold : new Color(Tiles.Cream, BandTo), true, -1, true);
            }
        };
        AddChild(dots);
    }

    public bool Pasur { get; set; }
    public bool Khabis { get; set; }
    public bool Shelem { get; set; }

    public static long? Ask { get; set; }

    /// <summary>
    /// The control claims every point for input, whatever its rectangle.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;
    public override void _Ready()
    {
        Kit.Seat(this, true);
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        // A launch flag can swap in sample data for the wire. Another sets _past, which empties
        // every card action, the leave ring and sharing.
        if (Launch.Said.Contains("--cups-sample"))
        {
            Wire = Sample();
        }
        if (Launch.Said.Contains("--cups-past"))
        {
            _past = true;
        }
        // Setting _drawn to −1 makes the next _Process rebuild, unless the wire's version is
        // itself −1.
        Resized += () => _drawn = -1;
    }

    /// <summary>The wire the page draws from and asks on; setting it asks for the list and
    /// redraws.</summary>
    public WiredTable Wire
    {
        get => _wire;
        set
        {
            // Replacing the wire forces a rebuild, asks for the list at once and restarts the
            // polling timer.
            _wire = value;
            _drawn = -1;
            _wire?.AskCups();
            _sinceAsked = 0;
        }
    }

    private float W => Size.X;
    private float H => Kit.Unit(Size);
    /// <summary>
    /// H is the square unit from Kit.Unit, and Extra is whatever height the view has beyond it.
    /// </summary>
    private float Extra => Size.Y - H;
    private float Safe => TableLayout.Of(this, false).Safe;

    public static Texture2D ThronePicture(string good)
    {
        // Returns null unless the word starts with "throne." and Thrones knows the rest of it.
        if (!good.StartsWith("throne.", System.StringComparison.Ordinal) || !Thrones.Has(good["throne.".Length..]))
        {
            return null;
        }
        return Thrones.Throne(good["throne.".Length..], false)?.Picture;
    }

    /// <summary>The name a prize goes by on the page: a back's or a table's own first, and a
    /// throne's set's otherwise. A prize that is neither of these goes by its own word.</summary>
    public static string PrizeName(string good)
    {
        // The order sets precedence: back, then table, then throne set, then the raw word.
        string back = Backs.Of(good);
        if (back != null)
        {
            return Words.T(Backs.Called(back));
        }
        string table = Tables.Of(good);
        if (table != null)
        {
            return Words.T(Tables.Called(table));
        }
        if (good.StartsWith("throne.", System.StringComparison.Ordinal))
        {
            var found = System.Array.Find(Thrones.All, (Thrones.Set set) => set.Folder == good["throne.".Length..]);
            // A Set whose Folder is null is treated as no match.
            if (found.Folder != null)
            {
                return Words.T(found.Name);
            }
        }
        return good;
    }

    /// <summary>The state for a cup, made the first time it is asked of.</summary>
    private CircleState CircleOf(long cup)
    {
        // The state is made on first use and stored, so later calls for the same cup return the
        // same object.
        if (!_circles.TryGetValue(cup, out var state))
        {
            _circles[cup] = state = new CircleState { Cup = cup };
        }
        return state;
    }

    /// <summary>Open a cup's night and ask for the tables it has and the places at them.</summary>
    private void OpenCircle(long cup)
    {
        if (_swiped)
        {
            return;
        }
        // Records which cup's night is open, so _Process keeps refreshing its bracket.
        _circleOpen = cup;
        Wire?.AskBracket(cup);
        Again();
    }

    public override void _Process(double delta)
    {
        if (Wire is null)
        {
            return;
        }
        // Rings are redrawn only when the rest countdown's remaining value changes, not every
        // frame.
        var rest = CupRest.Now;
        if (rest is not null)
        {
            CupRest.Tick();
            if (CupRest.Left(rest) is { } left && left != _restLeft)
            {
                _restLeft = left;
                foreach (var ring in _ticking)
                {
                    if (IsInstanceValid(ring))
                    {
                        ring.QueueRedraw();
                    }
                }
            }
        }
        _sinceAsked += delta;
        // Every AskEvery seconds the list is asked for again. If a night's scores are being
        // followed and that cup is playing, its scores are asked for too.
        if (_sinceAsked >= AskEvery)
        {
            _sinceAsked = 0;
            Wire.AskCups();
            if (_scoresOf is { } night && Wire.Cups.Any(cup => cup.Id == night && cup.State == "playing"))
            {
                Wire.AskScores(night);
            }
        }
        _sinceDraw += delta;
        // Every five seconds while a draw or a night is open, its bracket is asked for again. The
        // open night is skipped when it is the same cup as the draw, or when its bracket's head is
        // done or called off. A night with no bracket yet is still asked.
        if (_sinceDraw >= 5 && (_drawOf is not null || _circleOpen is not null))
        {
            _sinceDraw = 0;
            if (_drawOf is { } on)
            {
                Wire.AskBracket(on);
            }
            if (_circleOpen is { } open && open != _drawOf && Wire.BracketOf(open)?.Head.State
                is not ("done" or "off"))
            {
                Wire.AskBracket(open);
            }
        }
        _sinceTick = _sinceTick + delta;
        _sinceStartAsk = _sinceStartAsk + delta;
        // Once a second the rings are redrawn. If a cup has passed its start or its opening time,
        // the list is asked for again so the new state arrives soon, at most every five seconds.
        // && binds tighter than || here.
        if (_sinceTick >= 1)
        {
            _sinceTick = 0;
            foreach (var ring in _ticking)
            {
                if (IsInstanceValid(ring))
                {
                    ring.QueueRedraw();
                }
            }
            var now = System.DateTime.UtcNow;
            if (_sinceStartAsk > 5 && Wire.Cups.Any((CupSaid cup) =>
                    cup.State == "open" && now >= cup.Starts || cup.State == "soon" && now >= cup.Opens))
            {
                _sinceStartAsk = 0;
                Wire.AskCups();
            }
        }
        // Nothing is rebuilt until the wire reports a new version of the list.
        if (Wire.CupsVersion == _drawn)
        {
            return;
        }
        _drawn = Wire.CupsVersion;
        Build();
    }

    public override void _Draw()
    {
        Kit.DrawGround(this, Size, "cups");
    }

    private static void Write(CanvasItem on, Font font, string text, int size, Color colour,
        float left, float width, float baseline, HorizontalAlignment align = HorizontalAlignment.Center, bool theirs = false) =>
        PatoqView.Write(on, font, text, size, colour, left, width, baseline, align, theirs);

    /// <summary>Where a cup stands, spelt out: how long until it begins, the night's own clock
    /// while it is running, or how it ended.</summary>
    private static string Where(CupSaid cup)
    {
        var now = System.DateTime.UtcNow;
        // A rest report for this cup takes precedence over the cup's state.
        if (CupRest.Now is { } ended && ended.Cup == cup.Id)
        {
            return CupRest.Said(ended);
        }
        switch (cup.State)
        {
            case "soon":
                return Words.T("entries open in {0}", Span(cup.Opens - now));
            // A cup that starts when full shows how many places remain, and "starting" once none
            // do.
            case "open" when cup.Fills && cup.Free > 0:
                return Words.T("starts when {0} more are in", cup.Free);
            case "open" when cup.Fills:
                return Words.T("starting");
            case "open" when now < cup.Starts:
                return Words.T("starts in {0}", Span(cup.Starts - now));
            case "open":
                return Words.T("starting");
            case "playing" when cup.IsNight && cup.Closes > now:
                return Words.T("closes in {0}", Span(cup.Closes - now));
            case "playing": return Words.T("being played");
            case "done": return Words.T("finished");
            default: break;
        }
        // "off" and any state not named above read as called off.
        return Words.T("called off");
    }

    /// <summary>A span as days and hours, or as a digital clock under a day.</summary>
    private static string Span(System.TimeSpan left)
    {
        // A time already passed is clamped, so it shows as 0:00:00.
        if (left < System.TimeSpan.Zero)
        {
            left = System.TimeSpan.Zero;
        }
        // One day and more shows days and hours, for example 1 day 5 h 20 min reads "1d 5h". Under
        // a day it is a clock, so 3 h 4 min 5 s reads "3:04:05".
        if (left.TotalDays >= 1)
        {
            return Words.T("{0}d {1}h", (int)left.TotalDays, left.Hours);
        }
        return Words.Digits($"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}");
    }
}
