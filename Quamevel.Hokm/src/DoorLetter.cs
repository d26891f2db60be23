using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Core;   // HokmRules
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>
/// The King's letter: today's decrees, this week's, and those still to collect, each with
/// its progress and reward. The letter is asked of the house while it is open.
/// </summary>
public partial class DoorLetter : Control
{
    [Signal] public delegate void ClosedEventHandler();

    WiredTable? _wire;
    public WiredTable? Wire
    {
        get => _wire;
        set
        {
            _wire = value;
            _drawn = -1;
            // A new table resets _drawn to -1 so the next frame always builds, even if its version
            // matches the old one. A capture never asks the house.
            if (!Sampled) value?.AskLetter();
            _sinceAsked = 0;
        }
    }

    /// <summary>Ask the house again while the letter is open, so a heard-late paying shows up.</summary>
    const double AskEvery = 20;
    double _sinceAsked;

    /// <summary>Set for a capture: the letter is never asked of the house.</summary>
    public bool Sampled { get; private set; }
    int _drawn = -1;
    Rect2 _card;

    /// <summary>The column of decree rows, kept so its scroll survives a rebuild.</summary>
    ScrollContainer _page;

    /// <summary>Set once the page holds real decrees, so its scroll is worth keeping.</summary>
    bool _pageFilled;

    /// <summary>How far the page was scrolled, carried across the rebuild a repaint makes.</summary>
    int _scrolled;

    float W => Size.X;
    float H => Size.Y;

    /// <summary>An x along the card from its reading start, mirrored when the words run right to left.</summary>
    float Along(float x, float wide) => Words.Rtl ? _card.End.X - x - wide : _card.Position.X + x;

    public override void _Ready()
    {
        GoBack.On(this, () => { Close(); return true; });

        MouseFilter = MouseFilterEnum.Stop;
        Sampled = Launch.Said.Contains("--letter-sample");
        if (Launch.Said.Contains("--letter-foot"))
            _scrolled = int.MaxValue;   // the capture scrolled to the end of the letter
        // A resize forces a full rebuild, because every size below is derived from H and W when
        // Build runs.
        Resized += () => { _drawn = -1; };
    }

    public override void _Process(double delta)
    {
        if (Wire == null) return;

        // Ask again on a timer while the letter is open; the page only rebuilds when
        // the version it shows has moved.
        _sinceAsked += delta;
        // The timer keeps counting in a capture but never asks; the counter resets only when a
        // request is sent.
        if (_sinceAsked >= AskEvery && !Sampled)
        {
            _sinceAsked = 0;
            Wire.AskLetter();
        }

        // The page is rebuilt only when the version moves, which keeps the scroll and buttons
        // stable between polls. Changes that leave the version unchanged are not shown until the
        // next version change or a resize.
        if (Wire.HonourVersion == _drawn) return;
        _drawn = Wire.HonourVersion;
        Build();
    }

    /// <summary>
    /// A click that lands past the paper's edge means "I have read this", and the door closes.
    /// </summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton
            {
                Pressed: true, ButtonIndex: MouseButton.Left,
            } click && !_card.HasPoint(click.Position))
        {
            AcceptEvent();
            Close();
        }
    }

    void Close()
    {
        // This marks the payment as seen before the closing signal goes out, so the next opening
        // does not show the same "coins are in your purse" line.
        Wire?.DecreePaidSeen();
        EmitSignal(SignalName.Closed);
    }

    public override void _Draw()
    {
        // The table under it softens: the game stops being the subject for a moment.
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.016f, 0.055f, 0.035f, 0.55f));
    }

    /// <summary>
    /// Keeps the scroll only when the page held real decrees, so the "asking" placeholder never
    /// overwrites a saved position with its own zero. IsInstanceValid guards against a page already
    /// freed by an earlier rebuild.
    /// </summary>
    void Build()
    {
        if (_pageFilled && _page != null && GodotObject.IsInstanceValid(_page))
            _scrolled = _page.ScrollVertical;
        // QueueFree defers removal to the end of the frame, so the old children still exist while
        // the new ones are added. Nothing below looks them up by name.
        foreach (Node n in GetChildren(false)) n.QueueFree();
        QueueRedraw();

        float h = H;
        // About 62% of the screen, and the table shows behind the margins.
        float wide = Mathf.Min(W - h * 0.10f, Mathf.Max(h * 1.15f, W * 0.62f));
        _card = new Rect2((W - wide) / 2f, h * 0.05f, wide, h * 0.90f);
        Rect2 card = _card;

        // One paper, whole.
        AddChild(new Drawn
        {
            Position = card.Position, Size = card.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, size), h, 0.11f),
        });

        // A close button of its own, besides a click outside the paper.
        Button close = Kit.Back(h, 0, Close, "the door");
        close.Position = new Vector2(card.Position.X + h * 0.085f, card.Position.Y + h * 0.030f);
        AddChild(close);

        // ----------------------------------------------------------------------
        // The header band.
        // ----------------------------------------------------------------------
        Rect2 band = new(card.Position.X + h * 0.05f, card.Position.Y + h * 0.11f,
            card.Size.X - h * 0.10f, h * 0.13f);
        string title = Words.T("The King's Decrees");
        int heading = Mathf.RoundToInt(h * 0.05f);
        Texture2D banner = ResourceLoader.Exists("res://assets/skins/fereydun/letter/banner.png")
            ? GD.Load<Texture2D>("res://assets/skins/fereydun/letter/banner.png") : null;
        // A banner picture rises above the band; without one the band is drawn in place.
        float lift = banner == null ? 0f
            : band.Size.X * banner.GetHeight() / banner.GetWidth() * 0.26f;
        AddChild(new Drawn
        {
            Position = band.Position - new Vector2(0f, lift),
            Size = new Vector2(band.Size.X, band.Size.Y + lift),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                Vector2 p = new(size.X / 2f, lift);
                float R = band.Size.Y * 0.3f;
                if (banner != null)
                    on.DrawTextureRect(banner, new Rect2(0f, 0f, size.X,
                        size.X * banner.GetHeight() / banner.GetWidth()), false);
                else
                {
                    DrawParchment(on, new Rect2(0f, lift, size.X, band.Size.Y));
                    on.DrawCircle(p + new Vector2(0f, R * 0.1f), R * 1.05f,
                        new Color(0f, 0f, 0f, 0.25f));
                    on.DrawCircle(p, R, new Color("a3181a"));
                    on.DrawCircle(p - new Vector2(R * 0.2f, R * 0.25f), R * 0.5f,
                        new Color("c8352c") { A = 0.7f });
                    on.DrawArc(p, R * 0.62f, 0f, Mathf.Tau, 24, new Color("6e0d0f"),
                        Mathf.Max(1f, R * 0.1f), true);
                }
                PatoqView.Write(on, Look.Title(heading), title, heading, Tiles.DayCobalt,
                    band.Size.Y * 0.6f, size.X - band.Size.Y * 1.2f,
                    lift + band.Size.Y * 0.62f + heading * 0.34f, HorizontalAlignment.Center);
            },
        });

        // ----------------------------------------------------------------------
        // The page, between the banner and the line at the foot.
        // ----------------------------------------------------------------------
        LetterSaid book = Wire?.Decrees;
        float top = band.End.Y + h * 0.05f;
        float bottom = card.End.Y - h * 0.075f;     // above the line at the foot
        float wide2 = card.Size.X - h * 0.10f;
        // The page takes everything between the banner and the foot, and a long week
        // walks on its own scroll.
        ScrollContainer page = new()
        {
            Position = new Vector2(card.Position.X + h * 0.05f, top),
            Size = new Vector2(wide2, bottom - top),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        VBoxContainer list = new() { CustomMinimumSize = new Vector2(wide2 - h * 0.015f, 0f) };
        list.AddThemeConstantOverride("separation", Mathf.RoundToInt(h * 0.012f));
        page.AddChild(list);
        AddChild(page);
        _page = page;
        _pageFilled = book != null;

        // A rebuild lands where the page was, not at the top.
        int scrolled = _scrolled;
        // The scroll is set after a frame because the container has no content size until layout
        // runs. An earlier assignment would be clamped to zero, and int.MaxValue from
        // --letter-foot would land at the top instead of the end.
        if (_pageFilled) Callable.From(() =>
        {
            // The page may be freed by another rebuild before the deferred call runs.
            if (GodotObject.IsInstanceValid(page)) page.ScrollVertical = scrolled;
        }).CallDeferred();

        float width = list.CustomMinimumSize.X;
        int small = Mathf.RoundToInt(h * 0.026f);
        if (book == null)
        {
            // Either still asking, or the house did not answer.
            list.AddChild(PatoqView.Label(
                Wire?.HungUp == true || Wire?.Unreached == true
                    ? "the house did not answer"
                    : "asking the house for the letter",
                Mathf.RoundToInt(h * 0.030f), Tiles.InkSoft, Look.Serif, width));
        }
        else
        {
            list.AddChild(Heading("Today", width));
            foreach (DecreeRow row in book.Today)
                list.AddChild(Row(row, book.Swaps > 0, width));
            list.AddChild(Rule(width));
            list.AddChild(Heading("This week", width));
            foreach (DecreeRow row in book.ThisWeek)
                list.AddChild(Row(row, false, width));

            if (book.Left.Any())
            {
                list.AddChild(Rule(width));
                list.AddChild(Heading("Still to collect", width));
                foreach (DecreeRow row in book.Left)
                    list.AddChild(Row(row, false, width));
            }
        }

        // ----------------------------------------------------------------------
        // The line at the foot: trouble with the house, a payment, or the swaps left
        // and when new decrees come.
        // ----------------------------------------------------------------------
        string honour = Wire?.HonourTrouble;
        // Priority order: trouble with the house, then a fresh payment, then the swap count with
        // the time to reset. With no letter and no news the line stays empty.
        string news = honour is { Length: > 0 } ? Words.T(honour)
            : Wire?.DecreePaid is { } paid ? Words.T("{0} coins are in your purse", paid)
            : book != null
                ? Words.T(book.Swaps == 1 ? "1 swap left today · new decrees in {1}"
                                          : "{0} swaps left today · new decrees in {1}",
                    book.Swaps, TurnsIn())
                : "";
        // Only the trouble message is drawn in red ink.
        bool bad = Wire?.HonourTrouble is { Length: > 0 };
        AddChild(new Drawn
        {
            Position = new Vector2(card.Position.X, bottom),
            Size = new Vector2(card.Size.X, card.End.Y - bottom),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) => PatoqView.Write(on, Look.Serif, news, small,
                bad ? Tiles.RedInk : Tiles.InkSoft, h * 0.05f, size.X - h * 0.10f,
                size.Y * 0.45f + small * 0.34f, HorizontalAlignment.Center),
        });
    }

    /// <summary>
    /// How long today's decrees have: until midnight UTC, in hours and minutes, or in
    /// minutes once under the hour.
    /// </summary>
    static string TurnsIn()
    {
        DateTime now = DateTime.UtcNow;
        // Counts to the next midnight UTC, not local midnight. For example, at 22:35 UTC this
        // gives 1h 25m.
        TimeSpan left = now.Date.AddDays(1) - now;
        return left.TotalMinutes < 60
            ? Kiosk.Soon(Math.Max(1, (int)left.TotalMinutes))
            : Words.T("{0}h {1}m", (int)left.TotalHours, left.Minutes);
    }

    /// <summary>A title-font heading at the page's left edge.</summary>
    Control Heading(string text, float wide)
    {
        int size = Mathf.RoundToInt(H * 0.036f);
        // A heading keeps to one line.
        Label label = PatoqView.Label(text, size, Tiles.Cobalt, Look.Title(size), wide);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        return label;
    }

    /// <summary>A slim gold rule between two stories, with a red dot ringed in gold at its middle.</summary>
    Control Rule(float wide)
    {
        float h = H;
        return new Drawn
        {
            CustomMinimumSize = new Vector2(wide, h * 0.030f), MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
            {
                float y = size.Y / 2f;
                on.DrawLine(new Vector2(0f, y), new Vector2(size.X, y), Tiles.Gold, 1.5f, true);
                on.DrawCircle(new Vector2(size.X / 2f, y), h * 0.009f, Tiles.RankRed, true);
                on.DrawArc(new Vector2(size.X / 2f, y), h * 0.009f, 0f, Mathf.Tau, 16,
                    Tiles.Gold, 1.5f, true);
            },
        };
    }

    /// <summary>
    /// A decree with its picture, its ask and its progress; a done one gets a button to take
    /// its coins, and an open one of today's a button to swap it while swaps are left.
    /// </summary>
    Control Row(DecreeRow decree, bool swappable, float wide)
    {
        float h = H;
        float thickness = h * 0.085f;
        Control row = new Control
        {
            CustomMinimumSize = new Vector2(wide, thickness), MouseFilter = MouseFilterEnum.Ignore,
        };

        // The row mirrors when the words run right to left, so every offset below goes through Px.
        bool rtl = Words.Rtl;
        float Px(float x, float w) => rtl ? wide - x - w : x;
        // Any state other than "done" or "paid" is drawn as an open decree with its reward.
        bool done = decree.State == "done";
        bool paid = decree.State == "paid";
        string asks = BadgeArt.Decree(decree.Counter, decree.Target);
        string picture = BadgeArt.DecreePicture(decree.Counter);
        int small = Mathf.RoundToInt(h * 0.026f);
        int body = Mathf.RoundToInt(h * 0.030f);
        float endWide = h * 0.24f;
        void Paint(CanvasItem on, Vector2 size)
        {
            StyleBoxFlat box = new()
            {
                BgColor = Night.Pick(PatoqView.Paper, Kit.CardPaper), BorderColor = Tiles.Gold,
                AntiAliasing = true,
            };
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.002f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.012f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, size));

            // The decree's picture on a cream disc, ringed in cobalt.
            float R = size.Y * 0.36f;
            Vector2 glyphCentre = new(Px(size.Y * 0.14f, R * 2f) + R, size.Y / 2f);
            on.DrawCircle(glyphCentre, R, Tiles.Cream);
            Texture2D motif = BadgeArt.Motif(picture);
            if (motif != null)
                on.DrawTextureRect(motif,
                    new Rect2(glyphCentre - new Vector2(R * 0.86f, R * 0.86f),
                        R * 1.72f, R * 1.72f),
                    false, paid ? new Color(1f, 1f, 1f, 0.5f) : Colors.White);
            on.DrawArc(glyphCentre, R * 0.93f, 0f, Mathf.Tau, 40, Tiles.Cobalt,
                R * 0.14f, true);

            // The ask, then the bar and the count.
            float gap = size.Y * 0.14f + R * 2f + h * 0.022f;
            float text = size.X - gap - endWide - h * 0.020f;
            float askWide = text * 0.5f;
            PatoqView.Write(on, Look.Serif, asks, body, paid ? Tiles.InkSoft : Tiles.Ink,
                Px(gap, askWide), askWide, size.Y / 2f + body * 0.34f,
                rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            float barWide = text * 0.34f;
            LadderView.DrawBar(on, new Rect2(Px(gap + askWide + h * 0.015f, barWide),
                size.Y / 2f - h * 0.009f, barWide, h * 0.018f),
                decree.Target <= 0 ? 1f : (float)decree.Progress / decree.Target);
            // The count is capped at the target, so progress beyond it reads as, for example, 5 /
            // 5 and not 7 / 5.
            string progress = Words.T("{0} / {1}", Math.Min(decree.Progress, decree.Target), decree.Target);
            PatoqView.Write(on, Look.Serif, progress, small, Tiles.InkSoft,
                Px(gap + askWide + barWide + h * 0.025f, text * 0.14f), text * 0.14f,
                size.Y / 2f + small * 0.34f, HorizontalAlignment.Center);

            // A done decree has its Take button over this end.
            if (done)
                return;

            Rect2 endCap = new(Px(size.X - endWide - h * 0.015f, endWide), 0f, endWide, size.Y);
            if (paid)
            {
                PatoqView.Write(on, Look.Bold, Words.T("paid"), small, Tiles.InkSoft,
                    endCap.Position.X, endCap.Size.X, size.Y / 2f + small * 0.34f,
                    HorizontalAlignment.Center);
                return;
            }

            // The reward: its number beside a coin.
            string pays = Words.N(decree.Coins);
            float payWide = Look.Bold.GetStringSize(pays, HorizontalAlignment.Left, -1f, body).X;
            // When a swap button sits at the far end, the reward moves to 34% of the cap to stay
            // clear of it; otherwise it is centred.
            float at = swappable && decree.Kind == "today" ? 0.34f : 0.5f;
            float centre = rtl ? endCap.End.X - endCap.Size.X * at : endCap.Position.X + endCap.Size.X * at;
            float arrow = h * 0.032f;
            float group = payWide + h * 0.010f + arrow;
            float start = centre - group / 2f;
            // In right-to-left text the coin comes first and the number after it, mirroring the
            // left-to-right order of number then coin.
            float numStart = rtl ? start + arrow + h * 0.010f : start;
            Vector2 mid = new(rtl ? start + arrow / 2f : start + payWide + h * 0.010f + arrow / 2f,
                size.Y / 2f);
            on.DrawString(Look.Bold, new Vector2(numStart, mid.Y + body * 0.34f),
                pays, HorizontalAlignment.Left, -1f, body, Tiles.Cobalt);
            // Falls back to a plain gold disc when the coin art cannot be drawn.
            if (!Tiles.DrawCoin(on, mid, arrow, 1f))
                on.DrawCircle(mid, arrow / 2f, Tiles.Gold);
        }
        row.AddChild(new Drawn { Size = new Vector2(wide, thickness), MouseFilter = MouseFilterEnum.Ignore,
            Paint = Paint });

        if (done)
        {
            Button take = Kit.Button(Words.T("Take {0}", decree.Coins), new Vector2(endWide, thickness * 0.66f),
                body, Kit.Kind.Main);
            take.Size = new Vector2(endWide, thickness * 0.66f);
            // The button's height is 66% of the row's, and it sits 17% from the top, so it is
            // centred vertically.
            take.Position = new Vector2(Px(wide - endWide - h * 0.015f, endWide), thickness * 0.17f);
            // The decree's period and slot are captured in the closure. A click after a rebuild
            // still refers to the decree this row showed.
            take.Pressed += () => Wire?.TakeDecree(decree.Period, decree.Slot);
            row.AddChild(take);
        }
        else if (swappable && decree.Kind == "today" && decree.State == "open")
        {
            // One drawn glyph: two arrows chasing each other round a disc, meaning "replace this".
            float r = thickness * 0.30f;
            Button swap = new Button
            {
                FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand,
                TooltipText = Words.T("swap this decree for another"),
            };
            // The same empty style is shared across every state, so only the drawn glyph shows and
            // there is no theme frame on hover or press.
            StyleBoxEmpty _ = new StyleBoxEmpty();
            foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
                swap.AddThemeStyleboxOverride(state, _);
            swap.Size = new Vector2(r * 2f, r * 2f);
            swap.Position = new Vector2(Px(wide - h * 0.015f - r * 2.2f, r * 2f),
                thickness / 2f - r);
            swap.AddChild(new Drawn { Size = swap.Size, MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, size) => DrawSwap(on, size / 2f, size.X / 2f) });
            swap.Pressed += () => Wire?.SwapDecree(decree.Slot);
            row.AddChild(swap);
        }
        return row;
    }

    /// <summary>Two white arrows chasing each other round a cobalt disc ringed in gold.</summary>
    static void DrawSwap(CanvasItem on, Vector2 centre, float r)
    {
        on.DrawCircle(centre, r, Tiles.DayCobalt);
        on.DrawArc(centre, r, 0f, Mathf.Tau, 32, Tiles.Gold, Mathf.Max(1.5f, r * 0.1f), true);
        float arc = r * 0.52f;
        float thick = Mathf.Max(1.5f, r * 0.13f);
        // The two arcs start half a turn apart (−2.6 and 0.55 radians, 3.15 apart) and each spans
        // 2.1 radians. Each arrowhead sits at the end of its arc and points along the tangent.
        float[] starts = { -2.6f, 0.55f };
        foreach (float start in starts)
        {
            on.DrawArc(centre, arc, start, start + 2.1f, 16, Colors.White, thick, true);
            float tip = start + 2.1f;
            Vector2 tip2 = centre + new Vector2(Mathf.Cos(tip), Mathf.Sin(tip)) * arc;
            Vector2 tangent = new(-Mathf.Sin(tip), Mathf.Cos(tip));
            Vector2 outward = new(Mathf.Cos(tip), Mathf.Sin(tip));
            on.DrawColoredPolygon(new[]
            {
                tip2 + tangent * r * 0.22f,
                tip2 + outward * r * 0.18f - tangent * r * 0.05f,
                tip2 - outward * r * 0.18f - tangent * r * 0.05f,
            }, Colors.White);
        }
    }

    /// <summary>
    /// The banner drawn when the skin has no picture for it: a parchment strip between two
    /// rolled ends, each with a rosette.
    /// </summary>
    static void DrawParchment(CanvasItem on, Rect2 box)
    {
        // The outline takes the panel's ink at 70%.
        Color outline = Tiles.DayInk;
        outline.A = 0.7f;
        float w = box.Size.Y * 0.28f;
        Rect2 page = new(box.Position.X + w * 0.5f, box.Position.Y + box.Size.Y * 0.10f,
            box.Size.X - w, box.Size.Y * 0.80f);
        on.DrawRect(page, new Color("f1dfb2"));
        on.DrawRect(page, outline, false, 1.5f);
        for (int side = 0; side < 2; side++)
        {
            float x = side == 0 ? box.Position.X : box.End.X - w;
            Rect2 r = new(x, box.Position.Y, w, box.Size.Y);
            StyleBoxFlat band = new()
            {
                BgColor = new Color("e6cf98"), BorderColor = outline, AntiAliasing = true,
            };
            band.SetBorderWidthAll(1);
            band.SetCornerRadiusAll(Mathf.RoundToInt(w / 2f));
            on.DrawStyleBox(band, r);
            // A rosette near each end.
            Vector2 end = new(side == 0 ? page.Position.X + box.Size.Y * 0.35f
                : page.End.X - box.Size.Y * 0.35f, page.GetCenter().Y);
            for (int s = 0; s < 5; s++)
            {
                float a = s * Mathf.Tau / 5;
                on.DrawCircle(end + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * box.Size.Y * 0.08f,
                    box.Size.Y * 0.06f, Tiles.RankRed);
            }
            on.DrawCircle(end, box.Size.Y * 0.045f, Tiles.Gold);
        }
    }

    // ------------------------------------------------------------------------
    // Sample
    // ------------------------------------------------------------------------

    /// <summary>
    /// A table that never connects, fed a letter by hand, so a capture shows a filled page.
    /// </summary>
    internal static WiredTable Sample()
    {
        // The connection task never completes, so this table never connects. Its letter comes only
        // from the lines overheard below.
        WiredTable wire = new(new TaskCompletionSource<Cord>().Task, "sample",
            Quamevel.Hokm.Core.HokmRules.Standard, null);
        DecreeRow[] decrees =
        {
            new("d:2026-09-28", 1, "finish-two", "games", 2, 2, 10, "done", "today"),
            new("d:2026-09-28", 2, "five-aces", "tricks.ace", 5, 3, 10, "open", "today"),
            new("d:2026-09-28", 3, "three-flowers", "flowers.thrown", 3, 0, 10, "open", "today"),
            new("w:2026-09-28", 1, "win-ten", "won", 10, 4, 50, "open", "week"),
            new("w:2026-09-28", 2, "bring-a-friend", "brought.since", 1, 0, 200, "open", "week"),
            // Yesterday's decrees, done and waiting to be taken.
            new("d:2026-09-27", 1, "win-one", "won", 1, 1, 10, "done", "waiting"),
            new("d:2026-09-27", 2, "cut-three", "tricks.cut", 3, 3, 10, "done", "waiting"),
            new("d:2026-09-27", 3, "hakem-round", "rounds.hakem", 1, 1, 10, "done", "waiting"),
        };
        // The header line goes first with the number of decree lines that follow, before the
        // decrees themselves are fed.
        wire.Overhear(HonourLines.LetterHead("d:2026-09-28", "w:2026-09-28", 1, decrees.Length));
        foreach (DecreeRow row in decrees) wire.Overhear(HonourLines.Decree(row));
        return wire;
    }
}
