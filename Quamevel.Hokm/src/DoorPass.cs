/*
 * Draws the season pass page as a Godot Control, fed either by a live WiredTable or by a sample
 * built from launch flags. _Process polls the wire every 30 seconds and calls Build whenever the
 * wire's PassVersion differs from the one last drawn. Build frees all children and lays out a
 * header, two lanes of lanterns on a horizontally scrolling strip, and a footer for the most
 * recently taken lantern. It keeps the previous row's scroll offset so a rebuild does not jump.
 * Textures come through one static cache that also remembers missing files, and closing the page
 * reports LanternShown before emitting Closed.
 */
namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Godot;
using Quamevel.Hokm.Net;

/// <summary>
/// The Ten Lanterns: a season's pass of gifts earned with flames. The lower lane is free to
/// all; the upper lane's gifts wait while that lane is still locked.
/// </summary>
public partial class DoorPass : Control
{
    /// <summary>
    /// Emitted by Close after the wire has been told, so listeners see the page closed only once
    /// the table knows.
    /// </summary>
    [Signal] public delegate void ClosedEventHandler();

    public static readonly Color Amber = new("ffb347");
    public static readonly Color Night = new("2a1440");
    public static readonly Color SilverInk = new("dfe5ee");
    public static readonly Color GoldInk = new("f2d58f");
    static readonly Color Bone = new("efe6d2");
    /// <summary>
    /// Seconds between pass requests while a live wire is attached.
    /// </summary>
    const double AskEvery = 30;
    /// <summary>
    /// Static and never cleared, keyed by resource path. A null value records a path that does not
    /// exist, so ResourceLoader.Exists is asked only once per path.
    /// </summary>
    static readonly Dictionary<string, Texture2D?> Pictures = new();

    /// <summary>A lantern piece from the season art, or null when it isn't shipped.</summary>
    public static Texture2D? Piece(string name) => Held($"res://assets/skins/fereydun/season/divan-lantern-{name}.png");

    /// <summary>A piece of the upper lane, falling back to the lantern piece unless it is the lock.</summary>
    public static Texture2D? UpperPiece(string name)
    {
        // Only "lock" stays null when there is no upper art. Any other missing upper piece, such
        // as "cord", falls back to the lantern piece.
        var own = Held($"res://assets/skins/fereydun/season/divan-upper-{name}.png");
        return own is null && name is not "lock" ? Piece(name) : own;
    }

    internal static Texture2D? Picture(string path) => Held(path);

    static Texture2D? Ground() => Held("res://assets/skins/fereydun/season/divan-ground.jpg");

    static Texture2D? Held(string path)
    {
        // A cached null returns at once, just like a cached texture.
        if (Pictures.TryGetValue(path, out var held)) return held;
        var texture = ResourceLoader.Exists(path)
            ? GD.Load<Texture2D>(path) : null;
        Pictures[path] = texture;
        return texture;
    }

    WiredTable? _wire;
    /// <summary>
    /// PassVersion last built. -1 forces a rebuild on the next frame; in sample mode 0 marks the
    /// single build as done.
    /// </summary>
    int _drawn = -1;
    /// <summary>
    /// Seconds since the last AskPass; it restarts from 0 at each ask and whenever Wire is set.
    /// </summary>
    double _sinceAsked;
    ScrollContainer? _row;
    /// <summary>
    /// Horizontal offset saved from the previous row. -1 means none yet, so Build scrolls to the
    /// opening night instead.
    /// </summary>
    int _scrolled = -1;
    (int No, bool Upper, string Thing, long Coins)? _revealed;
    /// <summary>
    /// Setting the wire forces a rebuild, asks for the pass at once and restarts the 30 second
    /// timer.
    /// </summary>
    public WiredTable? Wire { get => _wire; set { _wire = value; _drawn = -1; value?.AskPass(); _sinceAsked = 0; } }
    public bool Sampled { get; init; }
    /// <summary>
    /// In sample mode every read builds a fresh sample, with new times taken from the clock.
    /// </summary>
    PassSaid? Seen => Sampled ? Sample() : Wire?.Pass;

    /// <summary>The number following a launch flag, such as --flames N, or null when it is absent or not a number.</summary>
    internal static int? Pretended(string flag)
    {
        // For example, "--flames 12" gives 12, while a flag that is the last word or is followed
        // by "x" gives null.
        var said = Launch.Said;
        var at = Array.IndexOf(said, flag);
        return at < 0 || at + 1 >= said.Length || !int.TryParse(said[at + 1], out var n) ? null : n;
    }

    internal static PassSaid Sample()
    {
        // Defaults to 50 flames when the flag is absent or unreadable.
        var flames = Pretended("--flames") ?? 50;
        var upperOpen = !Launch.Said.Contains("--upper-locked");
        // Seventeen nights; lower and upper are indexed by the same position, so both must hold
        // exactly as many entries as needs.
        int[] needs = { 1, 8, 16, 25, 35, 45, 56, 67, 79, 91, 103, 116, 129, 142, 155, 168, 180 };
        var lower = new[] { "good:divan-01", "good:divan-02", "good:throne.kadoo", "coins:300",
            "good:table.bisheh", "good:shab-01,good:shab-02,good:flourish.kadoo@2345*", "chest:bronze",
            "good:throne.mehtab", "good:divan-03", "coins:500", "good:back.divan.kadoo", "good:divan-04,good:divan-08",
            "good:back.divan.mehtab", "chest:silver", "good:shab-03,good:shab-06",
            "good:pari-04,good:pari-05,good:flourish.kadoo@JQKA*", "coins:3000" };
        var upper = new[] { "good:deck.divan", "good:shab-04,good:shab-05", "coins:500",
            "good:throne.marsar", "good:pari-01,good:pari-02", "good:table.ghar", "good:divan-06",
            "chest:silver", "good:back.divan.ghar", "coins:1000", "good:divan-07",
            "good:shab-07,good:shab-08,good:flourish.kadoo@678910*", "good:divan-05", "chest:silver",
            "good:pari-06,good:pari-07", "good:pari-03,good:pari-08", "chest:gold" };

        // The first night is already taken; a night within the flames is ready, unless its upper lane is locked.
        PassLines.Stands Stands(int at, bool high) => at switch
        {
            0 => PassLines.Stands.Taken,
            _ when flames >= needs[at] => !high || upperOpen ? PassLines.Stands.Open : PassLines.Stands.Locked,
            _ => PassLines.Stands.Far,
        };

        // Night numbers are 1-based. With 50 flames, the night at index 5 (needs 45) is Open and
        // the night at index 6 (needs 56) is Far; with --upper-locked, the upper gift at index 5
        // becomes Locked instead.
        var steps = needs.Select((need, at) => new PassLines.Step(
            at + 1, need, lower[at],
            Stands(at, false), upper[at],
            Stands(at, true))).ToArray();
        // Both end times are counted from the current UTC time, 26 days 5 hours and 33 days ahead.
        var now = DateTime.UtcNow;
        return new PassSaid("divan", flames, 6, now.AddDays(26).AddHours(5), now.AddDays(33), upperOpen, steps);
    }

    /// <summary>The night the page opens on: the first ready to take, else the first still to reach, else the last.</summary>
    internal static int Opening(PassSaid pass)
    {
        // When nothing matches, FirstOrDefault yields an empty step whose No is 0; the No > 0 test
        // tells a real match from that.
        var ready = pass.Steps.FirstOrDefault(step => step.Lower == PassLines.Stands.Open || step.Upper == PassLines.Stands.Open);
        // With the default sample, night 1 is Taken and night 2 is Open, so the page opens on
        // night 2.
        if (ready.No > 0) return ready.No;
        var ahead = pass.Steps.FirstOrDefault(step => step.Lower == PassLines.Stands.Far || step.Upper == PassLines.Stands.Far);
        if (ahead.No > 0) return ahead.No;
        // Every night is taken or locked at this point; an empty pass gives 0, which Build treats
        // as no scroll target.
        return pass.Steps.Count > 0 ? pass.Steps[^1].No : 0;
    }

    public override void _Ready()
    {
        // The back gesture closes the page and reports that it was handled.
        GoBack.On(this, () => { Close(); return true; });
        // Stops mouse events here so they don't reach controls beneath the page.
        MouseFilter = MouseFilterEnum.Stop;
        // All layout is proportional to W and H, so a resize forces a full rebuild on the next
        // frame.
        Resized += () => _drawn = -1;
        // A sample can open the reveal of given gifts straight away.
        var at = Array.IndexOf(Launch.Said, "--reveal-sample");
        // The value after the flag is split on ';' into one reveal per gift, deferred until the
        // page is in the tree.
        if (at >= 0 && Launch.Said.ElementAtOrDefault(at + 1) is { } gifts)
            Callable.From(() => { foreach (var one in gifts.Split(';', StringSplitOptions.RemoveEmptyEntries)) GiftReveal.Show(this, one); }).CallDeferred();
    }

    public override void _Process(double delta)
    {
        // Sample mode builds once and never polls.
        if (Sampled) { if (_drawn < 0) { _drawn = 0; Build(); } return; }
        if (Wire is null) return;
        _sinceAsked += delta;
        // Asks again even when nothing changed, so the remaining time keeps moving.
        if (_sinceAsked >= AskEvery) { _sinceAsked = 0; Wire.AskPass(); }   // The night ticks while the picture is up.
        // Rebuild only when the wire reports a pass version not yet drawn.
        if (Wire.PassVersion == _drawn) return;
        _drawn = Wire.PassVersion;
        Build();
    }

    /// <summary>Closing the page tells the table the lanterns have been seen.</summary>
    void Close()
    {
        Wire?.LanternShown();
        EmitSignal(SignalName.Closed);
    }

    public override void _Draw()
    {
        // The base fill; with no ground art it is all that is painted.
        DrawRect(new Rect2(Vector2.Zero, Size), Night);
        if (Ground() is not { } ground) return;
        // Cover scaling takes the larger ratio so both axes are filled and the overflow is cropped
        // evenly. A 1920x1080 page over 1000x1000 art scales by 1.92 and draws 1920x1920 starting
        // at y = -420.
        var scale = Mathf.Max(W / ground.GetWidth(), H / ground.GetHeight());
        var wide = new Vector2(ground.GetWidth(), ground.GetHeight()) * scale;
        DrawTextureRect(ground, new Rect2((Size - wide) / 2f, wide), false);
    }

    float W => Size.X;
    float H => Size.Y;

    void Build()
    {
        // The offset is read before the old row is freed, so the rebuilt row can return to it.
        if (_row is not null && GodotObject.IsInstanceValid(_row)) _scrolled = _row.ScrollHorizontal;
        // QueueFree removes the old children at the end of the frame, while the new ones are added
        // now.
        foreach (var child in GetChildren()) child.QueueFree();
        _row = null;
        // The ground is repainted so it matches a possibly new size.
        QueueRedraw();
        // Every size and position below is a fraction of the page height.
        var h = H;
        var back = Kit.Back(h, 0, () => Close(), "the door",
            Tiles.DivanKit, GoldInk);
        back.Position = new Vector2(h * 0.04f, h * 0.04f);
        AddChild(back);
        var seen = Seen;
        var head = Mathf.RoundToInt(h * 0.06f);
        var small = Mathf.RoundToInt(h * 0.03f);
        Label(Words.T("Ten Lanterns"), new Vector2(0, h * 0.05f), new Vector2(W, head * 1.4f),
            head, Bone, Look.Bold);
        if (seen is null)
        {
            // Trouble text takes precedence; otherwise a "no pass" line appears only if the wire
            // knows there is none, else the label is empty.
            var why = Wire?.PassTrouble
                ?? ((Wire?.PassKnown ?? false) ? Words.T("There is no season's pass just now.") : string.Empty);
            Label(why, new Vector2(0, h * 0.45f), new Vector2(W, small * 2), small, Bone);
            return;
        }

        var now = DateTime.UtcNow;
        // While gathering, this counts down to Ends; afterwards it counts down to Closes, the time
        // left to take gifts.
        var running = seen.Gathering(now) ? Left(seen.Ends - now) : Words.T("Take your gifts: {0}", Left(seen.Closes - now));
        Label(Words.T("{0} · {1}", Flamed(seen.Flames), Words.T("{0} · {1}", running, Words.T("today: {0}", Flamed(seen.Today)))),
            new Vector2(0, h * 0.14f), new Vector2(W, small * 1.5f), small, Amber, Look.Bold);
        var note = Words.T("Flames come from online games: one for each game finished, one more for a win, and one for each decree done.");
        Label(note, new Vector2(W * 0.1f, h * 0.19f), new Vector2(W * 0.8f, small * 3),
            Mathf.RoundToInt(small * 0.85f), Bone with { A = 0.85f });

        var nights = seen.Steps.Count;
        if (nights == 0) return;
        var lane = Mathf.RoundToInt(h * 0.02f);
        var name = h * 0.20f;
        // With h = 1000 and W = 2400, 17 nights give (2400 - 200 - 80) / 17 ≈ 124.7, so the 200
        // floor wins and the strip scrolls; with W = 5000 the pitch is about 277.6.
        var pitch = Mathf.Max(h * 0.20f, (W - name - h * 0.08f) / nights);   // Few nights stretch to fill the page; many keep a fixed pitch and scroll.
        // The lantern is half a pitch wide but never taller than a tenth of the height: pitch 200
        // with h = 1000 gives 100.
        var cord = Mathf.Min(pitch * 0.5f, h * 0.1f);
        var top = h * 0.25f;
        var upper = h * 0.03f;
        // Both lane positions are measured inside the strip, which itself starts at a quarter of
        // the height.
        var loop = upper + h * 0.37f;
        var tall = h * 0.75f;
        var detail = h * 0.075f;

        var row = new ScrollContainer
        {
            Position = new Vector2(0, top), Size = new Vector2(W, tall),
            HorizontalScrollMode = ScrollContainer.ScrollMode.ShowNever,
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = MouseFilterEnum.Pass,      // Swipes go to the row; taps reach the lanterns still.
        };
        // The name column, one pitch per night and a right margin; the row scrolls when this
        // exceeds W.
        var width = name + pitch * nights + h * 0.08f;
        var strip = new Control { CustomMinimumSize = new Vector2(width, tall), Size = new Vector2(width, tall),
            MouseFilter = MouseFilterEnum.Pass };       // Pass so a swipe that begins on the ribbon still scrolls the row.
        row.AddChild(strip);
        AddChild(row);
        _row = row;
        void Notice(string said, float y, Color colour)
            => strip.AddChild(Text(said, new Vector2(h * 0.02f, y),
                new Vector2(name - h * 0.03f, lane * 3), lane, colour, Look.Bold));
        Notice(seen.UpperOpen ? Words.T("upper lane, open to all") : Words.T("upper lane, locked"), upper + cord * 0.3f, Amber);
        Notice(Words.T("free lane"), loop + cord * 0.3f, SilverInk);
        // Each rope starts after the name column and is a tenth of the lantern size thick.
        strip.AddChild(Cord(new Vector2(name, upper - cord * 0.04f), new Vector2(pitch * nights, cord * 0.1f), true));
        strip.AddChild(Cord(new Vector2(name, loop - cord * 0.04f), new Vector2(pitch * nights, cord * 0.1f), false));
        var opening = Opening(seen);
        // One opener is created on first use and shared by every gift spot.
        Action<string>? open = null;
        foreach (var step in seen.Steps)
        {
            // Centre of a night's column: night 1 with name 200 and pitch 200 sits at 300.
            var at = name + pitch * (step.No - 0.5f);
            foreach (var (high, y, gifts, stands) in new[] { (true, upper, step.UpperGift, step.Upper), (false, loop, step.LowerGift, step.Lower) })
            {
                var things = PassLines.Things(gifts);
                if (things.Count == 0) continue;             // Nothing there yet: no lantern or stand.
                var lantern = new StepLantern
                {
                    Stands = stands, Upper = high,
                    Position = new Vector2(at - cord / 2, y), Size = new Vector2(cord, cord * 1.3f),
                };
                // Only open lanterns respond to a tap, and in sample mode the tap does nothing.
                if (stands == PassLines.Stands.Open)
                    lantern.Take = () => { if (!Sampled) Wire?.TakeLantern(step.No, high); };
                strip.AddChild(lantern);
                var under = y + cord * 1.36f;
                var panel = new Vector2(at - pitch * 0.45f, under);
                var plaque = new Vector2(pitch * 0.9f, detail);
                var pieces = things.Count;
                // A gift ready to take breathes a halo; one already taken wears a seal.
                if (stands == PassLines.Stands.Open)
                    strip.AddChild(new Breathing { Position = panel, Size = plaque, MouseFilter = MouseFilterEnum.Ignore,
                        Paint = (on, s) => GiftLooks.DrawHalo(on, new Rect2(Vector2.Zero, s), pieces) });
                // The material follows the gift's state.
                strip.AddChild(new GiftSpot { Things = things, Position = panel, Size = plaque, Material = GiftLooks.For(stands),
                    Open = open ??= thing => GiftPage.Open(this, thing, Sampled ? null : Wire) });
                if (stands == PassLines.Stands.Taken)
                    strip.AddChild(new Drawn { Position = panel, Size = plaque, MouseFilter = MouseFilterEnum.Ignore,
                        Paint = (on, s) => GiftLooks.DrawSeal(on, new Rect2(Vector2.Zero, s), pieces) });
                var ink = high ? GoldInk : SilverInk;
                strip.AddChild(Text(GiftName(gifts, true), new Vector2(at - pitch * 0.48f, under + detail + h * 0.006f),
                    new Vector2(pitch * 0.96f, lane * 3.4f), lane,
                    stands switch { PassLines.Stands.Taken => ink with { A = 0.7f}, PassLines.Stands.Far or PassLines.Stands.Locked => ink with { A = 0.45f}, _ => ink }));
                if (stands == PassLines.Stands.Open)
                {
                    var pill = new Vector2(pitch * 0.36f, lane * 1.2f);
                    var take = GiftLooks.Pill(pill, Mathf.RoundToInt(lane * 0.78f), () => { if (!Sampled) Wire?.TakeLantern(step.No, high); });
                    take.Position = new Vector2(at - pill.X / 2, under + detail - pill.Y - lane * 0.4f);
                    strip.AddChild(take);
                }
                else if (stands == PassLines.Stands.Far)
                    strip.AddChild(Text(Words.T("{0} flames to go", Words.N(Math.Max(1, step.Flames - seen.Flames))),
                        new Vector2(at - pitch * 0.48f, under + detail * 0.5f - lane * 0.7f),
                        new Vector2(pitch * 0.96f, lane * 1.4f), lane, Amber, Look.Bold));
            }
            // The flame count sits just above the lower lane and dims while the lower gift is
            // still far.
            strip.AddChild(Text(Flamed(step.Flames), new Vector2(at - pitch / 2, loop - lane * 2.1f),
                new Vector2(pitch, lane * 1.4f), lane, step.Lower != PassLines.Stands.Far ? Amber : Amber with { A = 0.55f }, Look.Bold));
        }
        // Measured in page coordinates, midway between the two lanes, so the chevrons centre on
        // the ribbon as a whole.
        var feet = top + (upper + loop) / 2 + cord * 0.35f;        // The two strips read as one ribbon.
        var way = h * 0.085f;
        foreach (var step in new[] { -1, 1 })
        {
            var button = Kit.Round(way, false,
                (on, s) => BacksPage.Chevron(on, s, step));
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Position = new Vector2(step < 0 ? h * 0.015f : W - way - h * 0.015f, feet - way / 2);
            // Each press slides 70% of the width outside the name column, backwards for -1 and
            // forwards for 1.
            button.Pressed += () => Slide(row, step * (W - name) * 0.7f);
            AddChild(button);
        }
        // A finger dragged across the ribbon moves it the way it moves; a wheel click still steps, like the Shop's rows.
        strip.GuiInput += input =>
        {
            switch (input)
            {
                case InputEventMouseMotion { ButtonMask: MouseButtonMask.Left } drag:
                    // Subtracting the drag keeps the content under the finger.
                    row.ScrollHorizontal -= Mathf.RoundToInt(drag.Relative.X);
                    break;
                case InputEventScreenDrag live:
                    row.ScrollHorizontal -= Mathf.RoundToInt(live.Relative.X);
                    break;
                case InputEventMouseButton { Pressed: true } wheel:
                    // A wheel click moves exactly one night's pitch.
                    if (wheel.ButtonIndex is MouseButton.WheelDown or MouseButton.WheelRight) Slide(row, pitch);
                    else if (wheel.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelLeft) Slide(row, -pitch);
                    break;
            }
        };
        // Open on the night worth seeing first, or where the reader last left the row.
        var to = _scrolled >= 0 ? _scrolled : opening > 0
            ? Mathf.RoundToInt(Mathf.Max(0, name + pitch * (opening - 1) - W * 0.25f)) : 0;
        // Only on the first build: the flag sends the row to the strip's full width, past the last
        // night.
        if (_scrolled < 0 && Launch.Said.Contains("--pass-end")) to = Mathf.RoundToInt(width);
        // Deferred to idle time once the new row is in the tree. The validity check skips a row
        // already freed by a later rebuild.
        Callable.From(() => { if (GodotObject.IsInstanceValid(row)) row.ScrollHorizontal = to; }).CallDeferred();
        if (Wire?.LanternTaken is { } taken)
        {
            // Tuples compare by value, so an unchanged LanternTaken seen again on a rebuild is not
            // revealed twice.
            if (taken != _revealed)
            {
                _revealed = taken;
                var reveal = GiftReveal.Show(this, taken.Got, taken.Score);
                // Show can return null, and then no wire is attached.
                if (reveal is not null) reveal.Wire = Wire;
            }
            // A positive score on a gift that is not coins means it was already owned and was paid
            // out as coins instead.
            Label(taken.Score > 0 && !taken.Got.StartsWith("coins:", StringComparison.Ordinal)
                ? Words.T("You held {0} already: {1} coins instead.", GiftName(taken.Got), Words.Grouped(taken.Score))
                : Words.T("Taken: {0}", GiftName(taken.Got)), new Vector2(0, h * 0.95f), new Vector2(W, small * 1.5f), small, Bone);
            // Offered only when the taken gift includes the Divan deck, the deck is owned and it
            // is not the one currently worn.
            if (PassLines.Things(taken.Got).Contains("good:deck.divan") && Decks.Has("divan") && Decks.Mine != "divan")
            {
                var mine = Kit.Button("Wear it now", new Vector2(h * 0.30f, Kit.Tall(h) * 0.8f), Mathf.RoundToInt(h * 0.026f), Kit.Kind.Main);
                mine.Position = new Vector2(W - h * 0.34f, h * 0.90f);
                // Wearing the deck also reports the lanterns as seen.
                mine.Pressed += () => { Wire?.WearDeck("divan"); Wire?.LanternShown(); };
                AddChild(mine);
            }
        }
        else if (Wire?.PassTrouble is { } trouble)
            Label(trouble, new Vector2(0, h * 0.95f), new Vector2(W, small * 1.5f), small, Bone);
    }

    // The page's own step, settling like the backs chevrons.
    void Slide(ScrollContainer row, float by)
    {
        var bar = row.GetHScrollBar();
        // The furthest scroll is the bar's maximum minus one page, floored at 0 for a strip
        // narrower than the view.
        var top = Mathf.Max(0, (float)(bar.MaxValue - bar.Page));
        var to = Mathf.Clamp(row.ScrollHorizontal + by, 0, top);
        // Tweens the offset to an integer target over 0.28 seconds with a cubic ease-out.
        CreateTween().TweenProperty(row, @"scroll_horizontal", (int)to, 0.28)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    // One stretch of rope, tiled from the season's cord piece, or a plain line when there is none.
    static Control Cord(Vector2 at, Vector2 size, bool upper)
    {
        var cord = upper ? UpperPiece("cord") : Piece("cord");
        return new Drawn { Position = at, Size = size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, wide) =>
            {
                if (cord is null)
                {
                    // The plain cord: the Divan's own twilight violet.
                    on.DrawLine(new Vector2(0, wide.Y / 2), new Vector2(wide.X, wide.Y / 2),
                        new Color("4a2c6e"), Mathf.Max(2f, wide.Y * 0.4f), antialiased: true);
                    return;
                }
                // Each tile keeps the art's aspect ratio at the rope's height. Stepping by 98% of
                // a tile overlaps neighbours slightly, and the last tile is drawn only as wide as
                // what remains.
                var segment = new Vector2(wide.Y * cord.GetWidth() / cord.GetHeight(), wide.Y);
                for (var along = 0f; along < wide.X; along += segment.X * 0.98f)
                    on.DrawTextureRect(cord, new Rect2(along, 0, Mathf.Min(segment.X, wide.X - along), wide.Y), false);
            } };
    }

    // -> "17 days left" / "4 hours left" / "5 minutes left"
    internal static string Left(TimeSpan left)
    {
        // Values are truncated: 26 days 5 hours reads as 26 days, and 3 hours 59 minutes reads as
        // 3 hours.
        if (left.TotalDays >= 1) return Words.T("{0} days left", Words.N((int)left.TotalDays));
        if (left.TotalHours >= 1) return Words.T("{0} hours left", Words.N((int)left.TotalHours));
        // Under a minute, including negative time, still reads as 1 minute.
        return Words.T("{0} minutes left", Words.N(Math.Max(1, (int)left.TotalMinutes)));
    }

    /// <summary>
    /// Only exactly 1 takes the singular.
    /// </summary>
    internal static string Flamed(int flames) => flames == 1 ? Words.T("{0} flame", Words.N(flames)) : Words.T("{0} flames", Words.N(flames));

    // "one deck · one face · one jewel" reads better beside a lantern than four good: lines.
    internal static string GiftName(string gift, bool stacked = false)
        => PassLines.Things(gift).Select(ThingName).ToArray() switch
        {
            [] => string.Empty,
            [var one] => one,
            // Stacked names go one to a line rather than dotted.
            var many => stacked ? string.Join('\n', many)
                : many.Aggregate((one, next) => Words.T("{0} · {1}", one, next)),
        };

    // A readable name for one gift thing: coins counted, chests named, card flourishes by their ranks.
    static string ThingName(string thing)
    {
        // A thing that cannot be split into scheme and rest gets a generic name.
        if (!PassLines.ReadGift(thing, out var scheme, out var rest)) return Words.T("a gift");
        // Coins that fail to parse as a number fall through to the later checks.
        if (scheme == "coins" && long.TryParse(rest, out var coins)) return Words.T("{0} coins", Words.Grouped(coins));
        if (scheme == "chest") return rest switch { "bronze" => Words.T("a saddlebag"), "silver" => Words.T("a king's chest"), "gold" => Words.T("a crown's casket"), _ => Words.T("a gift") };
        // Item2 holds the ranks and Item3 the cards; a known good name wins over the pumpkin
        // flourish default.
        if (PassLines.Cards(rest) is { } dealt)
            return Words.T("{0} on the {1}", WiredTable.GoodNames.TryGetValue(rest, out var reading) && reading.Length > 0 ? reading : Words.T("the pumpkin flourish"), Ranked(dealt.Item2, dealt.Item3));
        // A name from the wire's table outranks every fallback below, except for card flourishes,
        // which are handled above.
        if (WiredTable.GoodNames.TryGetValue(rest, out var named) && named.Length > 0) return named;
        if (rest == "deck.divan") return Words.T("the Divan card pack");
        if (rest.StartsWith("throne.", StringComparison.Ordinal)) return Words.T("a throne");
        if (rest.StartsWith("table.", StringComparison.Ordinal)) return Words.T("a table");
        if (rest.StartsWith("back.", StringComparison.Ordinal)) return Words.T("a card back");
        if (rest.StartsWith("flourish.", StringComparison.Ordinal)) return Words.T("the pumpkin flourish");
        return Words.T("a face");
    }

    // "courts and aces", a running "7s to 10s", or the ranks dotted; card glyphs when no ranks are given.
    internal static string Ranked(IReadOnlyList<string> ranks, IReadOnlyList<string> cards)
    {
        // With no ranks, the cards themselves are shown as glyphs.
        if (ranks.Count == 0) return Glyphs(cards);
        if (ranks.SequenceEqual(new[] { "J", "Q", "K", "A" })) return Words.T("courts and aces");
        // A rank that is not a number becomes 0, which rules out the running form.
        var number = ranks.Select(rank => int.TryParse(rank, out var n) ? n : 0).ToArray();
        // "6" through "10" read as "6s to 10s", while "7", "9" are not consecutive and fall
        // through to "7s · 9s". A single rank never forms a run.
        if (number.Length > 1 && number.All(n => n > 0) && number.Zip(number.Skip(1)).All(pair => pair.Second == pair.First + 1))
            return Words.T("{0}s to {1}s", Words.N(number[0]), Words.N(number[^1]));
        return ranks.Select(rank => int.TryParse(rank, out var n) ? Words.T("{0}s", Words.N(n)) : rank)
            .Aggregate((one, next) => Words.T("{0} · {1}", one, next));
    }

    /// <summary>
    /// The last character is the suit, and anything other than C, D or H shows a spade: "10H"
    /// becomes "10♥". Cards are separated by two spaces.
    /// </summary>
    internal static string Glyphs(IEnumerable<string> cards)
        => string.Join("  ", cards.Select(card => card[..^1] + (card[^1] switch { 'C' => "♣", 'D' => "♦", 'H' => "♥", _ => "♠" })));

    void Label(string text, Vector2 at, Vector2 size, int fontSize, Color colour, Font? font = null)
        => AddChild(Text(text, at, size, fontSize, colour, font));

    // The size shrinks until every line fits the cell's width.
    static Label Text(string text, Vector2 at, Vector2 size, int fontSize, Color colour, Font? font = null)
    {
        // Serif unless a font is given.
        font ??= Look.Serif;
        // The smallest size any line allows wins; a zero width skips fitting.
        if (size.X > 0)
            foreach (var line in text.Split('\n'))
                fontSize = Mathf.Min(fontSize, Look.Fits(font, line, fontSize, size.X));
        var label = new Label
        {
            Text = text, Position = at, Size = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", colour);
        label.AddThemeColorOverride("font_outline_color", Night);
        // The outline is a sixth of the font size, but never under 2.
        label.AddThemeConstantOverride("outline_size", Mathf.Max(2, fontSize / 6));
        label.AddThemeFontOverride("font", font);
        // The cell's centre is kept, because the label's size can change once it has laid out its
        // own text.
        var middle = at.X + size.X / 2;                // Centred on its cell once the label has its own width.
        label.Ready += () => Callable.From(() => { if (GodotObject.IsInstanceValid(label)) label.Position = label.Position with { X = middle - label.Size.X / 2 }; }).CallDeferred();
        return label;
    }
}
