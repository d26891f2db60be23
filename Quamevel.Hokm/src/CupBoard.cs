using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The board listing the tournaments the player may see, drawn over the lantern
/// cabinet picture. The cup the player is resting in comes first, then those filling, then the
/// rest by when they start. Rebuilt at most every half second, and only when what it shows has
/// changed.</summary>
public partial class CupBoard : Control
{
    /// <summary>Lay the board picture over the control: the top and the foot are drawn whole at
    /// scale, the middle is stretched, and the two side strips are repeated in rungs so their
    /// pattern keeps its shape. Pure mapping, no game state.</summary>
    private static void DrawTheBoard(CanvasItem on, Texture2D board, Vector2 s)
    {
        int sheetWide = board.GetWidth();
        float scale = s.X / Wide;
        // Turns the board's own 1000-wide units into pixels of the sheet actually loaded. A
        // 2000-pixel-wide sheet gives 2, so every slice rectangle below can stay in board units.
        float back = sheetWide / Wide;
        void Lay(Rect2 where, float x, float y, float wide, float high) =>
            on.DrawTextureRectRegion(board, where,
                new Rect2(x * back, y * back, wide * back, high * back));
        float sliceFoot = 188f * scale;
        float repeats = s.Y - SliceTop * scale - sliceFoot;
        Lay(new Rect2(0, 0, s.X, SliceTop * scale), 0, 0, Wide, SliceTop);
        // The foot is cut from y 415 with height 188, which ends at 603, the full picture height.
        Lay(new Rect2(0, s.Y - sliceFoot, s.X, sliceFoot), 0, SliceFoot, Wide, 188f);
        // The middle is cut 880 wide from x 60, leaving the 60-wide strips at 0 and 940 for the
        // sides (60 + 880 + 60 = 1000).
        Lay(new Rect2(Side * scale, SliceTop * scale, s.X - Side * scale * 2, repeats),
            Side, SliceTop, 880, 244);
        // Rounding the rung count keeps each repeated side strip near its drawn height of 244. At
        // scale 1 with 500 left to fill, 500/244 rounds to 2 rungs of 250 each, so each rung is
        // stretched slightly, never cut. At least one rung is drawn even when the space is shorter
        // than one strip.
        int rungs = Mathf.Max(1, Mathf.RoundToInt(repeats / (244 * scale)));
        float rung = repeats / rungs;
        for (int i = 0; i < rungs; i++)
        {
            float top = SliceTop * scale + i * rung;
            Lay(new Rect2(0, top, Side * scale, rung), 0, SliceTop, Side, 244);
            Lay(new Rect2(s.X - Side * scale, top, Side * scale, rung), 940, SliceTop, Side, 244);
        }
    }

    /// <summary>What rebuilds the board. Game tells whether the player is alone, seated or
    /// schooling; OpenAll opens the whole list, OpenOne one tournament, and SignIn sends a
    /// signed-out player to his account.</summary>
    public Func<(bool Alone, bool Seated, bool Schooling)> Game { get; init; }
    public Func<WiredTable> Wire { get; init; }
    public Action OpenAll { get; init; }
    public Action<long> OpenOne { get; init; }
    public Action SignIn { get; init; }

    /// <summary>One entry row's height at the hall's scale; how many fit is the Mathf.FloorToInt
    /// of the field's height over it, kept between three and six.</summary>
    private const float RowHigh = 58;
    private const int FewestRows = 3;
    private const int MostRows = 6;

    /// <summary>The lantern cabinet picture's own size, and where its slices are cut.</summary>
    private const float Wide = 1000, High = 603;
    private const float SliceTop = 171, SliceFoot = 415, Side = 60;

    /// <summary>Where the artist's own rows carry nothing: the strip between the neon bar and
    /// the foot brass, at x 61..939, left as the wood behind. The plaque is the name on a steel
    /// plate above it, its middle at 104.8 in the board's own pixels.</summary>
    private const float FieldTop = 142, FieldFoot = 550, FieldSide = 61;
    private const float PlaqueMiddle = 104.8f;
    private static readonly Color Ink = Kit.EnamelNavy, Soft = new(0.33f, 0.24f, 0.14f, 1f),
        Rule = new(0.6f, 0.42f, 0.14f, 0.55f),
        Late = new Color("c4161e");

    /// <summary>
    /// "\n" marks nothing drawn yet. A built key always starts with the words of three bools, so it
    /// can never equal this.
    /// </summary>
    private string _drawn = "\n";
    private double _since;
    private Button _restRow;
    private string _restSaid;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        CupRest.Rehearse();
        Build();
    }

    /// <summary>Rebuild what is drawn even if the directory says it has not moved; joining a
    /// tournament answers to the last thing the screen still believes about the hall.</summary>
    public void Again() => _drawn = "\n";

    public override void _Process(double delta)
    {
        CupRest.Tick();
        CupRest.Break nowResting = CupRest.Now;
        if (nowResting is not null)
        {
            string said = CupRest.OneLine(nowResting);
            if (said != _restSaid)
            {
                _restSaid = said;
                // A changed rest line only repaints its own row. The row reads CupRest.Now at
                // paint time, so no rebuild is needed.
                _restRow?.QueueRedraw();
            }
        }
        _since += delta;
        // While nothing is drawn, the half-second wait is skipped, so the first build or a call to
        // Again happens on the next frame.
        if (_since < 0.5 && _drawn != "\n") return;
        _since = 0;
        Build();
    }

    /// <summary>The field lines live under the neon bar and above the foot brass.</summary>
    private Rect2 Field
    {
        get
        {
            float scale = Size.X / Wide, unit = Size.X / 376;
            float top = FieldTop * scale + 14 * unit;
            return new Rect2(FieldSide * scale + 4 * unit, top,
                Size.X - (FieldSide * scale + 4 * unit) * 2, Size.Y - 53 * scale - 6 * unit - top);
        }
    }
    /// <summary>
    /// 376 is the width that all sizes in "unit" are laid out against. The row count is clamped to
    /// three through six whatever the field's height.
    /// </summary>
    private int RowsHere => Mathf.Clamp(Mathf.FloorToInt(Field.Size.Y / (RowHigh * Size.X / 376)),
        FewestRows, MostRows);

    /// <summary>The active cups this seat may see, the one the player rests in first, then those
    /// filling, then by start; as many as the field holds. Null while the house has not yet
    /// answered.</summary>
    private IReadOnlyList<CupSaid> Cups()
    {
        WiredTable wire = Wire?.Invoke();
        // Null here means the house has not answered yet. This is distinct from an empty list,
        // which means there are no tournaments.
        if (wire is null || !wire.CupsHeard) return null;
        (bool alone, bool seated, bool schooling) = Game?.Invoke() ?? (false, false, false);
        IEnumerable<CupSaid> chosen = wire.CupsOf(alone, seated, schooling);
        long? resting = CupRest.Now?.Cup;
        return wire.Cups
            .Where(cup => cup.Active && ((cup.Id == resting) || chosen.Contains(cup)))
            .OrderBy(cup => cup.Id == resting ? 0 : 1).ThenBy(cup => cup.Filling ? DateTime.MinValue : cup.Starts)
            .Take(RowsHere).ToList();
    }

    /// <summary>Whyever the directory could not be read, the field says so in so many words; a
    /// signed-out player is sent to sign in rather than told to wait.</summary>
    private void Build()
    {
        WiredTable wire = Wire?.Invoke();
        IReadOnlyList<CupSaid> rows = Cups();
        (bool alone, bool seated, bool schooling) = Game?.Invoke() ?? (false, false, false);
        // The key holds everything a row shows. The clock, kept to the minute, makes start times
        // and rest lines move without other news. If the key is unchanged, the build is skipped.
        string key = $"{alone}{seated}{schooling}{wire?.CupsVersion}{wire?.CupAsked}{Session.Purse}{Session.SignedIn}{MyClock.Now:HHmm}{CupRest.Now?.Cup}"
            + string.Join('+', rows?.Select(cup => $"{cup.Id}.{cup.State}.{cup.Mine}.{cup.Entered}") ?? []);
        if (key == _drawn) return;
        _drawn = key;
        // The old row is freed below, so it must not be repainted through this reference.
        _restRow = null;
        // QueueFree is deferred, so old children stay until the frame ends. New ones are added
        // alongside them meanwhile.
        foreach (Node spent in GetChildren()) spent.QueueFree();
        float unit = Size.X / 376;

        Texture2D board = DoorView.DoorPicture("res://assets/door/lantern/cups-board.png");
        AddChild(new Drawn { Size = Size, MouseFilter = MouseFilterEnum.Ignore, Paint = (on, s) =>
        {
            if (board is not null) DrawTheBoard(on, board, s);
        } });

        Texture2D gold = DoorView.DoorPicture("res://assets/door/lantern/plaque.png");
        string word = Words.T("Tournaments");
        Vector2 headPad = new Vector2(196, 44) * unit;
        int headSize = Look.Fits(Look.Bold, word, Mathf.RoundToInt(27 * unit), headPad.X * 0.7f);
        Button head = DoorView.Bare(headPad, (on, s) =>
        {
            if (gold is not null) on.DrawTextureRect(gold, new Rect2(Vector2.Zero, s), false);
            // The baseline is set so the text's ascent and descent sit evenly about the plaque's
            // middle.
            float base2 = (s.Y + Look.Bold.GetAscent(headSize) - Look.Bold.GetDescent(headSize)) / 2;
            on.DrawString(Look.Bold, new Vector2(0, base2), word, HorizontalAlignment.Center,
                s.X, headSize, Ink);
        });
        // The plaque's middle is given in board pixels, scaled by width like the rest of the
        // picture.
        head.Position = new Vector2(Size.X / 2, PlaqueMiddle * Size.X / Wide + 2 * unit) - headPad / 2;
        head.Pressed += () => OpenAll?.Invoke();
        AddChild(head);

        Rect2 field = Field;
        if (!Session.SignedIn || wire is null)
        {
            if (Session.SignedIn)
            {
                Say("the house did not answer", field, unit);
            }
            else
            {
                // A signed-out player gets a button in place of a message, whether or not the wire
                // answered.
                Button inside = Kit.Button("sign in to enter", new Vector2(field.Size.X - 24 * unit, 50 * unit),
                    Mathf.RoundToInt(23 * unit), Kit.Kind.Main);
                inside.Position = field.GetCenter() - inside.Size / 2;
                inside.Pressed += () => SignIn?.Invoke();
                AddChild(inside);
            }
        }
        else if (rows is null)
        {
            // While signed in and wired, an unheard list reads as waiting unless the line has hung
            // up.
            Say(wire.HungUp ? "the house did not answer" : "asking the house about its tournaments", field, unit);
        }
        else if (rows.Count == 0)
        {
            Say("no tournament right now. the house sets them, and they show here", field, unit);
        }
        else
        {
            // Dividing by at least three keeps one or two rows at normal height instead of
            // stretching them over the field. Dividing by at most RowsHere matches what Cups took.
            float rowHigh = field.Size.Y / Mathf.Clamp(rows.Count, FewestRows, RowsHere);
            for (int i = 0; i < rows.Count; i++)
                AddRow(rows[i], wire, new Rect2(field.Position + new Vector2(0, i * rowHigh), field.Size.X, rowHigh), unit, i > 0);
        }
    }

    private void Say(string line, Rect2 field, float unit)
    {
        Label why = Look.Text(line, field.Grow(-10 * unit), Mathf.RoundToInt(22 * unit), Soft,
            HorizontalAlignment.Center, VerticalAlignment.Center);
        AddChild(why);
        why.Size = field.Grow(-10 * unit).Size;
    }

    /// <summary>One tournament: its name, and under it when entries open when it is coming,
    /// that it is playing, how many are in while it fills, or when it starts. Entering is offered
    /// only while the player can afford it or holds a ticket; the cup the player is already in
    /// is named and opens its own page. The cup the player rests in shows its rest line instead
    /// of a button.</summary>
    private void AddRow(CupSaid cup, WiredTable wire, Rect2 where, float unit, bool rule)
    {
        bool asking = wire.CupAsked == cup.Id;
        // With no purse known, the entry cost is compared with itself, so the player counts as
        // able to pay.
        bool can = (Session.Purse is long has ? has : cup.Entry) >= cup.Entry;
        bool resting = CupRest.Now?.Cup == cup.Id;
        (string said, bool mine, bool may) = resting ? ("", false, false) : cup.State switch
        {
            "open" when asking => ("asking the house", false, false),
            "open" when cup.Mine => ("you are in", true, false),
            "open" when cup.Ticket => ("enter with your ticket", false, true),
            "open" => (Words.T("enter for {0}", Words.Grouped(cup.Entry)), false, can),
            "playing" when cup.Mine => ("you are in", true, false),
            _ => ("", false, false),
        };

        float pad = 10 * unit;
        // A row with nothing to say gets no button at all, and its text takes the full width.
        float stake = said.Length > 0 ? 142 * unit : 0;
        string under = cup.State switch
        {
            "soon" => Words.T("entries open {0}", CupsView.Clock(cup.Opens)),
            "playing" => Words.T("playing now"),
            _ when !cup.Filling => CupsView.Clock(cup.Starts),
            _ => Words.T("{0} of {1} in", Words.N(cup.Entered), Words.N(cup.Cap)),
        };
        string name = cup.Shown;
        float textWide = where.Size.X - pad * 2 - stake - (stake > 0 ? 8 * unit : 0);
        int nameSize = Look.Fits(Look.Bold, name, Mathf.RoundToInt(22 * unit), textWide);
        HorizontalAlignment align = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // Right-to-left text starts after the button, which then sits at the left edge.
        float textX = Words.Rtl ? pad + (stake > 0 ? stake + 8 * unit : 0) : pad;
        Button listed = DoorView.Bare(where.Size, (on, s) =>
        {
            if (rule) on.DrawRect(new Rect2(pad, 0, s.X - pad * 2, Mathf.Max(1, 1.5f * unit)), Rule);
            on.DrawString(Look.Bold, new Vector2(textX, s.Y * 0.46f),
                name, align, textWide, nameSize, Ink);
            CupRest.Break row = CupRest.Now;
            // Read at paint time, so the rest line and its late colour follow CupRest without a
            // rebuild.
            CupRest.Break broken = row is not null && row.Cup == cup.Id ? row : null;
            string line = broken is null ? under : CupRest.OneLine(broken);
            int underSize = Look.Fits(Look.Serif, line, Mathf.RoundToInt(18 * unit), textWide);
            on.DrawString(Look.Serif, new Vector2(textX, s.Y * 0.84f), line, align, textWide,
                underSize, broken is not null && CupRest.Late(broken) ? Late : Soft);
        });
        listed.Position = where.Position;
        listed.Pressed += () => OpenOne?.Invoke(cup.Id);
        AddChild(listed);
        if (resting) _restRow = listed;
        if (stake <= 0) return;
        Button seat = Kit.Button("", new Vector2(stake, Mathf.Min(where.Size.Y * 0.74f, 42 * unit)),
            Mathf.RoundToInt(18 * unit), may ? Kit.Kind.Main : Kit.Kind.Plain);
        string said2 = Words.T(said);
        int seatSize = Look.Fits(Look.Bold, said2, Mathf.RoundToInt(18 * unit), stake * 0.82f);
        seat.AddChild(new Drawn { Size = seat.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => on.DrawString(Look.Bold,
                new Vector2(0, s.Y / 2 + (Look.Bold.GetAscent(seatSize) - Look.Bold.GetDescent(seatSize)) / 2),
                said2, HorizontalAlignment.Center, s.X, seatSize,
                may ? Kit.OnNavy : mine ? Tiles.Cobalt : Tiles.InkSoft) });
        seat.Position = where.Position + new Vector2(Words.Rtl ? pad : where.Size.X - pad - stake,
            (where.Size.Y - seat.Size.Y) / 2);
        // While the wire is hung up, an enter press opens the tournament's page rather than
        // sending a request that cannot go out.
        if (may) seat.Pressed += () => { if (wire.HungUp) OpenOne?.Invoke(cup.Id); else wire.EnterCup(cup.Id); };
        else if (mine) seat.Pressed += () => OpenOne?.Invoke(cup.Id);
        else Pointer.Still(seat);
        AddChild(seat);
    }
}
