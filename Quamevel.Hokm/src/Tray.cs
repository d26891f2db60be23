using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A tray at the player's corner holding the throwable things in their
/// places, with a pen place at the end that asks for a change. A tap on
/// a thing arms it; a tap on the pen or an empty place asks for a change.
/// It is a Control so its places can take taps.
/// </summary>
public partial class Tray : Control
{
    public const float PlaceWide = 64f, PlaceTall = 84f;
    private const float Gap = 10f, Pad = 12f, HintTall = 30f;

    /// <summary>
    /// How the seat is counting. Free: things throw without a count.
    /// Counted: each place shows its stock, and an empty one asks for
    /// more. Guest: a tap says to sign in.
    /// </summary>
    public enum Counting { Free, Counted, Guest }

    /// <summary>
    /// Setting it lays the places again once the node is ready.
    /// </summary>
    private Counting _mode;
    public Counting Mode
    {
        get => _mode;
        // Before the node is ready, _Ready lays the places with whatever mode was set by then.
        set { _mode = value; if (IsNodeReady()) Lay(); }
    }

    public static readonly string[] FirstFour =
        Quamevel.Hokm.Net.ThrowLines.FirstFour.ToArray();

    /// <summary>
    /// What the tray shows instead of <see cref="Session.Tray"/>. Null
    /// shows the session's.
    /// </summary>
    public IReadOnlyList<string>? Sample { get; set; }

    public IReadOnlyList<string> Places => Sample ?? Session.Tray;
    public string? Holding { get; private set; }

    public static readonly Vector2 Extent = new Vector2(532, 108);

    private readonly List<Place> _places = new();
    /// <summary>
    /// The session's stock and tray versions the places were last drawn
    /// and laid for; polled every frame.
    /// </summary>
    private int _stockSeen = -1, _traySeen = -1;
    private string? _hint;
    private double _hintLeft;
    private Vector2 _corner;

    [Signal] public delegate void ArmedEventHandler(string thing);
    [Signal] public delegate void ChangeAskedEventHandler();
    [Signal] public delegate void MoreAskedEventHandler(string thing);

    public override void _Ready()
    {
        Size = Extent;
        MouseFilter = MouseFilterEnum.Stop;
        Lay();
    }

    public override void _Process(double delta)
    {
        // The tray or the sample changed and the places rebuild.
        if (Session.TrayVersion != _traySeen || !ReferenceEquals(Sample, _sampleSeen)) Lay();

        // The stock changed and every count redraws at once.
        if (Session.StockVersion != _stockSeen)
        {
            _stockSeen = Session.StockVersion;
            foreach (var p in _places) p.QueueRedraw();
        }
        // Without a hint the countdown never runs, so a hint only counts down its four seconds
        // while it is shown.
        if (_hint == null) return;
        _hintLeft -= delta;
        if (_hintLeft <= 0) Say(null);
    }

    private IReadOnlyList<string>? _sampleSeen;

    private void Lay()
    {
        // The seen versions are taken first, so the poll in _Process does not rebuild again next
        // frame for the same change.
        _traySeen = Session.TrayVersion;
        _sampleSeen = Sample;
        // QueueFree removes the old places only at the end of the frame. The list is cleared now,
        // so only the new places get taps and redraws.
        foreach (var p in _places) p.QueueFree();
        _places.Clear();
        var items = Places;
        // A held thing that is no longer in the list is dropped, so no place stays armed for a
        // thing that cannot be tapped.
        if (Holding != null && !items.Contains(Holding)) Holding = null;
        // Seven places are always laid: six for things, padded with empty ones when there are
        // fewer, and the pen last. Things past the sixth in the list get no place.
        for (var i = 0; i <= 6; i++)
        {
            var pen = i == 6;
            var p = new Place
            {
                Thing = pen ? "|pen" : i < items.Count ? items[i] : string.Empty,
                Mode = Mode,
                Lit = (place) => place.Thing == Holding,
                Tap = Tapped,
                Size = new Vector2(PlaceWide, PlaceTall),
            };
            AddChild(p);
            _places.Add(p);
        }
        Stand(_corner);
    }

    /// <summary>
    /// Place the tray so its bottom-right corner stands at the given point.
    /// </summary>
    public void Stand(Vector2 corner)
    {
        _corner = corner;
        // With a hint the tray is 108 + 30 = 138 tall and grows upward, since its bottom edge
        // stays at the corner.
        var h = Extent.Y + (_hint == null ? 0 : HintTall);
        Size = new Vector2(Extent.X, h);
        // The left edge is clamped at 8, so a corner nearer than 532 to the left side pushes the
        // tray right of the corner instead of off screen.
        Position = new Vector2(Mathf.Max(8, corner.X - Extent.X), corner.Y - h);
        for (var i = 0; i < _places.Count; i++)
        {
            // Right to left lays the places in reverse order.
            var slot = Words.Rtl ? _places.Count - 1 - i : i;
            // Slots step 74 apart, a place's 64 width plus the 10 gap, so seven slots span 12 +
            // 6*74 + 64 = 520 of the 532 width. The y offset keeps the row on the bottom edge
            // whether or not the hint line adds its 30.
            _places[i].Position = new Vector2(Pad + slot * 74f, h - Pad - PlaceTall);
        }
        QueueRedraw();
    }

    /// <summary>Drops whatever is held.</summary>
    public void Disarm()
    {
        Holding = null;
        Say(null);
        foreach (var p in _places) p.QueueRedraw();
    }

    /// <summary>
    /// Tap one thing's place by hand, as though it had been tapped.
    /// </summary>
    public void TapFor(string thing)
    {
        // Only the first place with a matching name is tapped. A name not in the tray does
        // nothing. Passing "|pen" or an empty string asks for a change.
        var p = _places.FirstOrDefault(place => place.Thing == thing);
        if (p != null) Tapped(p);
    }

    private void Tapped(Place place)
    {
        if (place.Thing == "|pen") { EmitSignal(SignalName.ChangeAsked); return; }
        // The empty-place check must come before the guest and stock checks, so a guest or an
        // empty stock can still ask for a change.
        if (place.Thing.Length == 0)
        {
            // An empty place asks for a change, like the pen.
            EmitSignal(SignalName.ChangeAsked);
            return;
        }
        // Guests get the sign-in line and nothing is armed.
        if (Mode == Counting.Guest) { Say(Words.T(SignInLine)); return; }
        // Counted mode with no stock asks for more and clears any hint. A nonzero stock falls
        // through to arming.
        if (Mode == Counting.Counted && Session.StockOf(place.Thing) <= 0)
        {
            Say(null);
            EmitSignal(SignalName.MoreAsked, place.Thing);
            return;
        }
        Pick(place.Thing);
    }

    public const string SignInLine = "sign in after the game to throw things";
    public const string BazaarLine = "you have none: buy some in the bazaar after the game";

    /// <summary>
    /// The hint line above the places, shown for four seconds.
    /// </summary>
    public void Say(string? line)
    {
        // Saying the same line again keeps the old countdown instead of restarting it, and skips
        // the relayout. Null when nothing is shown returns at once.
        if (line == _hint) return;
        _hint = line;
        // Clearing also resets the timer. That is harmless, since the countdown only runs while a
        // hint exists.
        _hintLeft = 4f;
        Stand(_corner); // The tray grows or shrinks under the words.
    }

    private void Pick(string thing)
    {
        // Tapping the held thing again drops it. Armed fires only when a thing becomes held, not
        // when it is dropped.
        Holding = Holding == thing ? null : thing;
        Say(null);
        foreach (var p in _places) p.QueueRedraw();
        if (Holding != null) EmitSignal(SignalName.Armed, Holding);
    }

    public override void _Draw()
    {
        // Card paper, the same surface as the rest of the table's furniture.
        DrawStyleBox(Kit.Slip(14f), new Rect2(Vector2.Zero, Size));
        if (_hint != null) PatoqView.Write(this, Look.Serif, _hint, 15, Kit.Crimson,
            Pad, Size.X - 24, 28, HorizontalAlignment.Center);
    }

    internal partial class Place : Control
    {
        /// <summary>"|pen" is the tray's own way of saying the pen.</summary>
        public string Thing { get; set; } = string.Empty;
        public Counting Mode { get; set; }
        public System.Func<Place, bool>? Lit { get; set; }
        public System.Action<Place>? Tap { get; set; }
        public int NameSize { get; set; } = 13;
        public override void _Ready() { MouseFilter = MouseFilterEnum.Stop; MouseDefaultCursorShape = CursorShape.PointingHand; }
        public const string Pen = "|pen";

        public override void _GuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton e && e.Pressed && e.ButtonIndex == MouseButton.Left)
            {
                // The event is taken so the tray under the place does not also receive the tap.
                AcceptEvent(); // The corner tap below us is not this place's to take.
                Tap?.Invoke(this);
            }
        }

        public override void _Draw()
            => DrawPlace(this, Size, Thing, Mode, Session.StockOf(Thing), Lit?.Invoke(this) ?? false, NameSize);
    }

    /// <summary>
    /// One place in the tray: a badge ring, the thing's face (or the pen,
    /// or a plus for an empty place), its count when counted, and its name.
    /// Static so other windows draw exactly the same places.
    /// </summary>
    internal static void DrawPlace(CanvasItem on, Vector2 size,
        string thing, Counting mode, int left, bool lit, int nameSize = 13)
    {
        // The radius is capped at 27. At the 64 width, 0.42 * 64 = 26.9 sets it, and the badge
        // centre sits at y 27.9.
        var r = Mathf.Min(27f, size.X * 0.42f);
        var badge = new Vector2(size.X / 2, r + 1);
        on.DrawCircle(badge, r, Kit.CardPaper, antialiased: true);
        on.DrawArc(badge, r, 0, Mathf.Tau, 48, lit ? Kit.PaperInk
            : Kit.PaperInk with { A = 0.35f }, lit ? 3 : 1, true);
        // The name's baseline falls under the ring. With r 26.9 and size 13 it sits at 27.9 + 26.9
        // + 16, about 60.8, within the 84 height.
        var cap = badge.Y + r + nameSize + 3;
        if (thing == "|pen")
        {
            DrawPen(on, badge, r * 0.62f);
            PatoqView.Write(on, Look.Serif, Words.T("change"), nameSize,
                Tiles.InkSoft, 0, size.X, cap, HorizontalAlignment.Center);
        }
        else if (thing.Length == 0)
            // An empty place: a quiet plus.
            DrawPlus(on, badge, r * 0.4f, Kit.PaperInk with { A = 0.55f }, null);
        else
        {
            Throwables.Draw(on, thing, "face", badge, r * 1.62f);
            // A thing is dimmed for guests, and in counted mode when none are left. A counted
            // stock of zero or less shows both the count badge and the buy plus.
            var off = mode == Counting.Guest || (mode == Counting.Counted && left <= 0);
            // The face fades out when it cannot be thrown.
            if (off) on.DrawCircle(badge, r - 0.5f, Kit.CardPaper with { A = 0.66f }, antialiased: true);
            if (mode == Counting.Counted)
                DrawCount(on, badge + new Vector2(r * 0.74f, r * 0.74f), left, nameSize);
            // The enamel plus that asks for more of this one.
            if (off) DrawPlus(on, badge + new Vector2(r * 0.74f, -r * 0.74f), r * 0.3f, Kit.EnamelNavy, Kit.OnNavy);
            PatoqView.Write(on, Look.Serif, Throwables.Called(thing), nameSize,
                lit ? Kit.PaperInk : off ? Tiles.InkSoft with { A = 0.6f } : Tiles.Ink,
                0, size.X, cap, HorizontalAlignment.Center);
        }
    }

    /// <summary>
    /// The count badge: a navy pill with the number, red when none are left.
    /// </summary>
    private static void DrawCount(CanvasItem on, Vector2 at, int left, int nameSize)
    {
        var text = Words.N(left);
        var fontSize = Mathf.Max(10, nameSize - 1);
        // The pill is never narrower than 1.5 times the font size, so a single digit still shows
        // as a round pill. At size 12 it is at least 18 by 18.
        var wide = Mathf.Max(fontSize * 1.5f,
            Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X + fontSize * 0.8f);
        var tall = fontSize * 1.5f;
        var box = new StyleBoxFlat
        {
            BgColor = Kit.EnamelNavy,
            BorderColor = Kit.OnNavy with { A = 0.7f },
            AntiAliasing = true,
        };
        box.SetBorderWidthAll(1);
        // A corner radius of half the height makes the ends fully round.
        box.SetCornerRadiusAll(Mathf.RoundToInt(tall / 2));
        var rect = new Rect2(at - new Vector2(wide, tall) / 2, new Vector2(wide, tall));
        on.DrawStyleBox(box, rect);
        on.DrawString(Look.Bold, new Vector2(rect.Position.X, at.Y + fontSize * 0.36f), text,
            HorizontalAlignment.Center, wide, fontSize,
            left > 0 ? Kit.OnNavy : new Color("ff9a8a"));
    }

    /// <summary>
    /// The enamel press site that buys another, bezel and mark both.
    /// </summary>
    internal static void DrawPlus(CanvasItem on, Vector2 at, float r, Color colour, Color? ink)
    {
        var mark = colour;
        // With an ink colour, a filled disc is drawn first and the mark takes the ink colour.
        // Without one, only the bare plus is drawn, in the given colour.
        if (ink is Color bezel) { on.DrawCircle(at, r, colour, antialiased: true); mark = bezel; }
        var arm = r * 0.55f;
        // The stroke is at least 1.8 wide, so small pluses stay visible.
        var w = Mathf.Max(1.8f, r * 0.24f);
        on.DrawLine(at - new Vector2(arm, 0), at + new Vector2(arm, 0), mark, w, true);
        on.DrawLine(at - new Vector2(0, arm), at + new Vector2(0, arm), mark, w, true);
    }

    /// <summary>
    /// The "change" key, drawn like a pen laid across the place: gold
    /// barrel, bone nib. A sprite when the tileset has one
    /// (<see cref="Tiles.Kit"/>), the drawn lines when it does not.
    /// </summary>
    private static void DrawPen(CanvasItem on, Vector2 at, float r)
    {
        var kit = Tiles.Kit("pen");
        if (kit != null)
        {
            // The sprite's square, fitted to the drawn box.
            var ks = kit.GetSize();
            // Scaling by the longer side keeps the sprite's proportions and fits it in a 2.1 * r
            // square. For example, a 64x32 sprite with r 10 becomes 21x10.5.
            var ps = ks * (r * 2.1f / Mathf.Max(ks.X, ks.Y));
            on.DrawTextureRect(kit, new Rect2(at - ps / 2, ps), false);
            return;
        }
        // "along" points up and right on screen, since y grows downward, so the nib p1 sits lower
        // left and the crimson cap upper right.
        var along = new Vector2(1, -1).Normalized();
        var across = new Vector2(1, 1).Normalized();
        var p1 = at - along * r * 0.95f;
        var p2 = at - along * r * 0.45f;
        var p3 = at + along * r * 0.95f;
        on.DrawLine(p2, p3, Look.Gold, r * 0.36f, antialiased: true);
        on.DrawLine(p3 - along * r * 0.18f, p3, Look.Crimson, r * 0.36f, antialiased: true);
        on.DrawColoredPolygon(new[]
        {
            p2 + across * r * 0.18f, p2 - across * r * 0.18f, p1,
        }, Look.Bone);
    }

    /// <summary>
    /// The thrown things, drawn by hand at any size.
    /// </summary>
    public static void DrawThing(CanvasItem on, string thing, Vector2 at, float size)
    {
        var s = size / 100f; // Drawn in a 100x100 box around at.
        // P maps a 0 to 100 design point to one centred on at. (50, 50) lands on at, and the box
        // spans the given size.
        Vector2 P(float x, float y) => at + new Vector2((x - 50) * s, (y - 50) * s);
        switch (thing)
        {
            case "tomato":
                on.DrawCircle(P(50, 58), 34 * s, new Color("c8362b"), antialiased: true);
                var leaf = new Color("3f7a3a");
                on.DrawColoredPolygon(new[] { P(50, 30), P(28, 18), P(42, 32) }, leaf);
                on.DrawColoredPolygon(new[] { P(50, 30), P(38, 10), P(56, 28) }, leaf);
                on.DrawColoredPolygon(new[] { P(50, 30), P(72, 18), P(58, 32) }, leaf);
                on.DrawCircle(P(38, 46), 6 * s, new Color(1, 0.55f, 0.48f, 0.55f), antialiased: true);
                break;
            case "slipper":
                on.DrawColoredPolygon(new[]
                {
                    P(16, 62), P(20, 44), P(38, 33), P(60, 32), P(80, 36),
                    P(88, 50), P(84, 64), P(70, 74), P(40, 75), P(20, 70),
                }, new Color("7a4a2c"));
                on.DrawColoredPolygon(new[]
                {
                    P(30, 50), P(42, 40), P(60, 38), P(72, 46), P(58, 52), P(40, 54),
                }, new Color("a81f1f"));
                break;
            case "tea":
                on.DrawColoredPolygon(new[]
                {
                    P(30, 20), P(70, 20), P(64, 74), P(50, 80), P(36, 74),
                }, new Color("b8552a"));
                on.DrawColoredPolygon(new[]
                {
                    P(34, 28), P(66, 28), P(61, 68), P(50, 73), P(39, 68),
                }, new Color("d9772f"));
                on.DrawRect(new Rect2(P(28, 16), new Vector2(44 * s, 6 * s)), Look.Paper);
                on.DrawColoredPolygon(Ellipse(P(50, 84), 30 * s, 7 * s), Look.Gold);
                break;
            // Any name not listed above draws this mark.
            default: // Five crimson circles around a gold centre.
                for (var i = 0; i < 5; i++)
                {
                    var a = -Mathf.Pi / 2 + Mathf.Tau * i / 5;
                    on.DrawCircle(P(50, 50) + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 24 * s, 14 * s, Look.Crimson, antialiased: true);
                }
                on.DrawCircle(P(50, 50), 11 * s, Look.GoldBright, antialiased: true);
                break;
        }
    }

    private static Vector2[] Ellipse(Vector2 at, float rx, float ry)
    {
        // The ellipse is a polygon of 32 points, fine enough at place sizes.
        var pts = new Vector2[32];
        for (var i = 0; i < 32; i++)
        {
            var a = Mathf.Tau * i / 32;
            pts[i] = at + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
        }
        return pts;
    }
}
