/*
 * Shows the end-of-hand or end-of-match sheet as a dimmed full-screen layer with a centred panel
 * whose contents are drawn by the Paint callback. _Ready sizes everything from the viewport height
 * and adds the buttons: a single next-hand button while Winner is null, otherwise an again or
 * tournament button plus a door button, each raising one of the four signals. _Process advances
 * _age, rebuilds the again button when Cup flips, and redraws the panel each frame so the player
 * rows fade in one after another. All properties must be set before the node enters the tree,
 * because _Ready reads them once to size the panel.
 */
using System;
using Godot;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The sheet shown over the table when a hand or the whole match ends.
/// </summary>
public partial class KhabisSheet : Control
{
    /// <summary>
    /// One row per name; Wins and Hand.CardsLeft are indexed by the same seat index, so they must
    /// be at least this long.
    /// </summary>
    public string[] Names { get; set; } = System.Array.Empty<string>();

    /// <summary>When set, the again button leads to the tournament instead.</summary>
    public bool Cup { get; set; }

    /// <summary>Line at the top once the match is decided; nothing is
    /// drawn when it is null or empty.</summary>
    public string? CupSaid { get; set; }
    public int[] Wins { get; set; } = System.Array.Empty<int>();
    public int HandsToWin { get; set; } = 3;
    public HandResult Hand { get; set; }
    /// <summary>
    /// Null means the match is still going; otherwise this is the seat index of the match winner.
    /// </summary>
    public int? Winner { get; set; }
    /// <summary>
    /// Seat index of the local player, compared with winners to choose the "You" wording.
    /// </summary>
    public int Me { get; set; }

    /// <summary>Line drawn below the table; room is made for it only when set.</summary>
    public string? Saying { get; set; }

    /// <summary>Draws a seal beside the saying.</summary>
    public bool Seal { get; set; }

    [Signal] public delegate void NextEventHandler();
    [Signal] public delegate void AgainEventHandler();
    [Signal] public delegate void DoorEventHandler();
    [Signal] public delegate void CupsEventHandler();

    /// <summary>
    /// Null on a hand-end sheet, which keeps _Process from ever rebuilding the again button.
    /// </summary>
    Button? _again;
    Drawn? _paper;
    /// <summary>
    /// Seconds since the sheet started processing; drives the row fade-in.
    /// </summary>
    double _age;

    /// <summary>
    /// Stored by _Ready so LayAgain can rebuild the button in the same place and size.
    /// </summary>
    Vector2 _againAt,
            _button;
    int _letters;
    /// <summary>
    /// The Cup value the current button was built for.
    /// </summary>
    bool _againForTheCup;

    /// <summary>Room for her line at the bottom; nothing where there is none.</summary>
    float SayingRoom(float h) => Saying != null ? h * 0.12f : 0f;

    public override void _Ready()
    {
        // She is meant to be read first; you are not meant to keep playing.
        MouseFilter = MouseFilterEnum.Stop;
        float h = GetViewportRect().Size.Y,
              w = GetViewportRect().Size.X;
        var shade = new ColorRect
        {
            Color       = new Color(0, 0, 0, 0.45f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        shade.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(shade);

        // With h = 1000, four names and a saying, the panel is 950 wide and 1000 * (0.36 + 0.24) +
        // 120 = 720 tall.
        var size = new Vector2(h * 0.95f, h * (0.36f + 0.06f * Names.Length) + SayingRoom(h));
        var pos  = new Vector2((w - size.X) / 2, (h - size.Y) / 2);
        _paper = new Drawn
        {
            Position    = pos,
            Size        = size,
            MouseFilter = MouseFilterEnum.Ignore,
            Paint       = Paint,
        };
        AddChild(_paper);

        var btn    = new Vector2(size.X * 0.36f, h * 0.075f);
        int letter = Mathf.RoundToInt(h * 0.032f);
        // Keeps the button row inside the panel, a small margin above its bottom edge.
        float rowY = pos.Y + size.Y - btn.Y - h * 0.035f;
        if (Winner == null)
        {
            var next = Kit.Button("next hand", btn, letter, Kit.Kind.Main);
            next.Position = new(pos.X + (size.X - btn.X) / 2, rowY);
            next.Pressed += () => EmitSignal(SignalName.Next);
            AddChild(next);
            // The remaining layout fields stay unset on this path, so LayAgain is never called.
            return;
        }

        // Places the two buttons either side of the panel centre with a gap of 0.03h between them.
        _againAt  = new(pos.X + size.X / 2 - btn.X - h * 0.015f, rowY);
        _button   = btn;
        _letters  = letter;
        LayAgain();
        var open = Kit.Button("the door", btn, letter, Kit.Kind.Plain);
        open.Position = new(pos.X + size.X / 2 + h * 0.015f, rowY);
        open.Pressed += () => EmitSignal(SignalName.Door);
        AddChild(open);
    }

    /// <summary>Rebuilt whenever Cup changes.</summary>
    void LayAgain()
    {
        // Frees the old button before a new one takes its place; on the first call there is none.
        _again?.QueueFree();
        _againForTheCup = Cup;
        _again = Cup
            ? Kit.Button("go to the tournament", _button, _letters, Kit.Kind.Main)
            : Kit.Button("again", _button, _letters, Kit.Kind.Main);
        _again.Position = _againAt;
        // Cup is read when the button is pressed, not when the handler is attached.
        _again.Pressed += () => EmitSignal(Cup ? SignalName.Cups : SignalName.Again);
        AddChild(_again);
    }

    public override void _Process(double delta)
    {
        _age += delta;
        if (_again != null && Cup != _againForTheCup)
            LayAgain();
        // Paint depends on _age, so the panel is redrawn every frame.
        _paper?.QueueRedraw();
    }

    void Paint(CanvasItem on, Vector2 size)
    {
        float h = GetViewportRect().Size.Y;
        Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f);
        var dark  = Kit.PaperInk;
        var faded = dark with { A = 0.7f };

        // The match winner takes precedence; otherwise the heading names whoever went out first
        // this hand.
        string head = Winner is { } w
            ? (w == Me ? Words.T("You won") : Words.T("{0} won", Names[w]))
            : (Hand.Winner == Me ? Words.T("You went out first") : Words.T("{0} went out first", Names[Hand.Winner]));
        int titleSize = Mathf.RoundToInt(h * 0.05f);
        on.DrawString(Look.Bold, new Vector2(0, h * 0.075f), head,
            HorizontalAlignment.Center, size.X, titleSize, dark);

        string says = HandsToWin == 1
            ? Words.T("one hand decides it")
            : Words.T("hand {0}, first to win {1} hands", Hand.Number, HandsToWin);
        // What is said is made to fit.
        if (Winner != null && CupSaid is { Length: > 0 } date)
        {
            const float pad = 0.92f;
            float daw  = size.X * pad;
            int   dacz = Look.Fits(Look.Bold, date, Mathf.RoundToInt(h * 0.028f), daw);
            on.DrawString(Look.Bold, new Vector2((size.X - daw) / 2, h * 0.115f), date,
                HorizontalAlignment.Center, daw, dacz, dark);
        }
        else
            on.DrawString(Look.Serif, new Vector2(0, h * 0.115f), says,
                HorizontalAlignment.Center, size.X, Mathf.RoundToInt(h * 0.026f), faded);

        int sc      = Mathf.RoundToInt(h * 0.03f);
        float nameX = size.X * 0.08f,
              leftX = size.X * 0.50f,
              winsX = size.X * 0.72f,
              numW  = size.X * 0.24f;
        float y = h * 0.19f;
        on.DrawString(Look.Serif, new Vector2(leftX - numW / 2, y), Words.T("cards left"),
            HorizontalAlignment.Center, numW, sc, faded);
        on.DrawString(Look.Serif, new Vector2(winsX - numW / 2, y), Words.T("hands won"),
            HorizontalAlignment.Center, numW, sc, faded);
        y += sc * 1.7f;

        for (int i = 0; i < Names.Length; i++)
        {
            // Row i starts fading in after i / 5 seconds and is fully shown 0.2 seconds later; at
            // _age = 0.5, rows 0 and 1 are full, row 2 is half shown, and row 3 stops the loop.
            float shown = Mathf.Clamp((float)(_age * 5 - i), 0, 1);
            if (shown <= 0) break;
            bool isWinner = i == Hand.Winner;
            var ink       = (isWinner ? dark : faded) with { A = shown };
            var nameSize  = isWinner ? Look.Bold : Look.Serif;
            int namePx    = Look.Fits(nameSize, Names[i], sc, leftX - numW / 2 - nameX);
            on.DrawString(nameSize, new Vector2(nameX, y), Names[i],
                HorizontalAlignment.Left, leftX - numW / 2 - nameX, namePx, ink);
            // The hand winner has no cards left, so a dash stands in for the count.
            on.DrawString(nameSize, new Vector2(leftX - numW / 2, y), isWinner ? "-" : Words.N(Hand.CardsLeft[i]),
                HorizontalAlignment.Center, numW, sc, ink);

            float dot      = sc * 0.36f, step = dot * 2.8f;
            // Centres the dots on winsX: with three hands to win they fall at winsX - step, winsX
            // and winsX + step.
            float start    = winsX - step * (HandsToWin - 1) / 2;
            for (int d = 0; d < HandsToWin; d++)
            {
                var at = new Vector2(start + d * step, y - sc * 0.35f);
                // Filled gold for each hand won; every dot also gets an outline.
                if (d < Wins[i])
                    on.DrawCircle(at, dot, Look.GoldBright with { A = shown });
                on.DrawArc(at, dot, 0, Mathf.Tau, 24, faded with { A = shown }, 1.5f, true);
            }
            y += sc * 1.7f;
        }

        // The saying appears only after every row has started; with four names that is after 0.8
        // seconds.
        if (Saying != null && _age * 5 > Names.Length)
        {
            // With a seal, the text is pushed right to leave room for it.
            float inset = Seal ? h * 0.1f : 0;
            int sz = Mathf.RoundToInt(h * 0.027f);
            float top = y - sc * 0.6f;
            if (Seal)
                KhabisSchool.DrawSeal(on, new Vector2(nameX + inset * 0.45f, top + inset * 0.4f), inset * 0.42f);
            // Wraps within the panel's side margins and the seal inset, up to three lines.
            on.DrawMultilineString(Look.Serif, new Vector2(nameX + inset, top + sz),
                Saying, Words.Along(HorizontalAlignment.Left), size.X - nameX * 2 - inset,
                sz, 3, dark);
        }
    }
}
