/*
 * Runs the Shelem table screen. It picks or deals the table, builds the layered controls, and
 * drives the game each frame. It also raises the "Shelem" plaque animation over the trick ring,
 * and tracks thrown cards from flight to landing to squaring. _Ready reads the one-shot statics
 * Next and SchoolRound and resets them, then shows the first event. _Process ticks plates, clocks
 * and the table, shows each queued event, and re-lays the hand when the set of moves open to us
 * changes. Fly records a landing time per card in _landsAt, SquareTheTrick straightens only cards
 * that have landed, and ForgetTheThrow clears that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using Quamevel.Shelem.Core;

namespace Quamevel.Hokm;

/// <summary>The Shelem table.</summary>
public partial class ShelemView : Control
{
    /// <summary>Next table to show. The lobby seats a wire game, the menu a dealt one.</summary>
    public static IShelemTable Next { get; set; }

    /// <summary>The round is a lesson. Set by the school, taken by the table it opens.</summary>
    public static bool SchoolRound { get; set; }
    private Quamevel.Shelem.Core.SeatView V => _table.View;
    private float H => Size.Y;
    private Vector2 CardSize => _layout.Card;
    /// <summary>
    /// With tiles on, the table's middle is the ring's centre; otherwise it is the centre of the
    /// whole control.
    /// </summary>
    private Vector2 Middle => Tiles.On ? _layout.RingRect.GetCenter() : Size / 2f;
    private bool MyWord => Mine(Quamevel.Shelem.Core.Phase.Bidding);
    private bool MyLaying => Mine(Quamevel.Shelem.Core.Phase.Laying);
    /// <summary>
    /// A play turn is also closed while the view holds an Early or RunNext value.
    /// </summary>
    private bool MyTurn => Mine(Quamevel.Shelem.Core.Phase.Playing) && !V.Early.HasValue && !V.RunNext.HasValue;

    /// <summary>
    /// True only when nothing is busy, pending, answered or on autoplay, a view exists, its phase
    /// matches, and the turn is our seat.
    /// </summary>
    private bool Mine(Quamevel.Shelem.Core.Phase phase) =>
        !_busy && !_table.Pending && !_table.Answered && !_table.Autoplay
        && V is { } view && view.Phase == phase && view.Turn == _table.Me;

    /// <summary>Raises the plaque a take makes over <paramref name="ring"/>: the painted
    /// picture with the word set into it, or a medallion when there is no painting.</summary>
    internal static async Task RisePlaque(Control host, Control top, Rect2 ring, bool ours, Action knock)
    {
        var centre = ring.GetCenter();
        // The plaque is a square 62% of the ring width, capped by the ring height; a 1000x400 ring
        // gives min(620, 400) = 400.
        var side = Mathf.Min(ring.Size.X * 0.62f, ring.Size.Y);
        // Outline flash over the whole ring. It starts fully transparent and stays unseen until
        // the strike fades it in and out, then frees it.
        var flash = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = ring.Position,
            Size = ring.Size,
            Modulate = new Color(1f, 1f, 1f, 0f),
        };
        flash.Paint = (on, s) => DrawShelemFlash(on, s);
        top.AddChild(flash);
        // Either art set may be null. painted is indexed by shine, and burstFrames by step.
        var painted = FlourishArt.Named("shelem-plaque");
        var burstFrames = FlourishArt.Named("shelem-burst");
        // shine is captured by the Paint closure below and advanced by the gleam tween, so each
        // redraw shows the current frame.
        var shine = 0;
        // The plaque starts invisible at 30% scale, sitting 8% of the ring height below its
        // resting spot; the centred pivot makes it grow from its middle.
        var plaque = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(side, side),
            Position = centre - new Vector2(side, side) / 2f + new Vector2(0f, ring.Size.Y * 0.08f),
            PivotOffset = new Vector2(side, side) / 2f,
            Scale = Vector2.One * 0.3f,
            Modulate = new Color(1f, 1f, 1f, 0f),
            ZIndex = 23,
        };
        plaque.Paint = (on, s) => DrawShelemPlaque(on, s, painted?[shine]);
        top.AddChild(plaque);
        var step = 0;
        var reach = side * 1.45f;
        // The frame burst is built only when burst art exists, and the drawn sparks only when it
        // does not, so exactly one of them plays.
        var burst = burstFrames == null ? null : new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(reach, reach),
            Position = centre - new Vector2(reach, reach) / 2f,
            Visible = false,
            ZIndex = 22,
        };
        if (burst != null)
        {
            burst.Paint = (on, s) => on.DrawTextureRect(burstFrames[step], new Rect2(Vector2.Zero, s), false);
            top.AddChild(burst);
        }
        var sparks = burst != null ? null : new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Position = centre - new Vector2(reach, reach) / 2f,
            Size = new Vector2(reach, reach),
            ZIndex = 22,
        };
        var spread = 0f;
        if (sparks != null)
        {
            sparks.Paint = (on, s) => DrawShelemSparks(on, s, spread);
            top.AddChild(sparks);
        }

        // The host can be freed during any wait; each await is followed by this check so the
        // sequence stops instead of touching a dead host.
        bool Gone() => !GodotObject.IsInstanceValid(host);
        // The timer's timeout is awaited as a signal on the host.
        SignalAwaiter Wait(double seconds) =>
            host.ToSignal(host.GetTree().CreateTimer(seconds), SceneTreeTimer.SignalName.Timeout);

        // Parallel rise over OnTheTableFlight: scale overshoots with Back easing, the plaque
        // slides up to the ring centre, and alpha reaches 1 within 0.12 s.
        var rise = plaque.CreateTween().SetParallel(true);
        rise.TweenProperty(plaque, "scale", Vector2.One, OnTheTableFlight)
            .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        rise.TweenProperty(plaque, "position:y", centre.Y - side / 2f, OnTheTableFlight)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        rise.TweenProperty(plaque, "modulate:a", 1f, 0.12);
        // The plaque hangs for SweepTurn seconds before the strike: sounds, flash, knock and burst
        // all start together after this wait.
        await Wait(SweepTurn);
        if (Gone())
        {
            return;
        }
        Sound.Play(ours ? "kot-won" : "kot-lost", 0f);
        Sound.Play("cut", 0f);
        // Sequential tween: the flash brightens in 0.1 s, fades over 0.8 s, then frees itself.
        var fade = flash.CreateTween();
        fade.TweenProperty(flash, "modulate:a", 1f, 0.1);
        fade.TweenProperty(flash, "modulate:a", 0f, 0.8)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        fade.TweenCallback(Callable.From(flash.QueueFree));
        knock();
        if (burst != null)
        {
            burst.Visible = true;
            var pop = burst.CreateTween();
            // Sweeping 0 to 3.99 over 0.5 s and truncating gives frames 0 to 3, about an eighth of
            // a second each; f = 2.7 shows frame 2, and the end value never reaches index 4.
            pop.TweenMethod(Callable.From<float>(f =>
            {
                step = (int)f;
                burst.QueueRedraw();
            }), 0f, 3.99f, 0.5);
            pop.TweenCallback(Callable.From(burst.QueueFree));
        }
        if (sparks != null)
        {
            var fly = sparks.CreateTween();
            // spread runs 0 to 1 over 0.6 s with ease-out, pushing the sparks outward and fading
            // them before they are freed.
            fly.TweenMethod(Callable.From<float>(f =>
            {
                spread = f;
                sparks.QueueRedraw();
            }), 0f, 1f, 0.6).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
            fly.TweenCallback(Callable.From(sparks.QueueFree));
        }
        if (painted != null)
        {
            // After a 0.15 s pause, shine steps through frames 1 to 8 over 0.9 s and stays on 8;
            // frame 0 is shown until then.
            var gleam = plaque.CreateTween();
            gleam.TweenInterval(0.15);
            gleam.TweenMethod(Callable.From<float>(f =>
            {
                shine = (int)f;
                plaque.QueueRedraw();
            }), 1f, 8.99f, 0.9);
        }
        // The plaque holds for 1.45 s after the strike before leaving.
        await Wait(1.45);
        if (Gone())
        {
            return;
        }
        // The exit fades the plaque, grows it to 110% and drifts it up by 5% of the ring height
        // over 0.32 s; Chain runs the free after those parallel steps.
        var leave = plaque.CreateTween().SetParallel(true);
        leave.TweenProperty(plaque, "modulate:a", 0f, 0.32);
        leave.TweenProperty(plaque, "scale", Vector2.One * 1.1f, 0.32);
        leave.TweenProperty(plaque, "position:y", plaque.Position.Y - ring.Size.Y * 0.05f, 0.32);
        leave.Chain().TweenCallback(Callable.From(plaque.QueueFree));
        // Returns about when the exit fade ends; the plaque frees itself from its own tween.
        await Wait(0.3);
    }

    /// <summary>
    /// Sizes follow the control width: a 400-wide plaque gives wide 344 and tall 160. A painting is
    /// scaled to that width with its aspect kept, and the word is set at its centre.
    /// </summary>
    internal static void DrawShelemPlaque(CanvasItem on, Vector2 size, Texture2D painted)
    {
        var mid = size / 2f;
        var wide = size.X * 0.86f;
        var tall = size.X * 0.4f;
        if (painted != null)
        {
            // The Max(1, ...) keeps a zero-width texture from dividing by zero.
            var high = wide * painted.GetHeight() / Mathf.Max(1f, (float)painted.GetWidth());
            on.DrawTextureRect(painted, new Rect2(mid - new Vector2(wide, high) / 2f, new Vector2(wide, high)), false);
            DrawShelemWord(on, mid, wide * 0.5f, high * 0.34f);
            return;
        }
        // Drop shadow: the same outline at 28% black, nudged slightly down.
        on.DrawColoredPolygon(Medallion(mid + new Vector2(0f, tall * 0.06f), wide, tall, 1f), new Color(0f, 0f, 0f, 0.28f));
        // The bands are full medallions stacked from largest k to smallest, so each visible ring
        // is the gap between two polygons: dark rim, gold, beads, dark, enamel, dark, gold, then
        // the field.
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 1f), PlaqueDark);
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.95f), PlaqueGold);
        // 36 evenly spaced beads sit on the 0.885 outline, between the gold band and the inner
        // dark line.
        for (var i = 0; i < 36; i++)
        {
            var t = Mathf.Tau * i / 36f;
            on.DrawCircle(mid + MedallionPoint(t, wide, tall, 0.885f), tall * 0.026f, PlaqueLight);
        }
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.82f), PlaqueDark);
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.8f), PlaqueEnamel);
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.71f), PlaqueDark);
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.69f), PlaqueGold);
        on.DrawColoredPolygon(Medallion(mid, wide, tall, 0.64f), PlaqueField);
        // Translucent highlight, smaller and shifted up-left, suggests light on the field.
        on.DrawColoredPolygon(Medallion(mid - new Vector2(wide * 0.06f, tall * 0.08f), wide * 0.8f, tall * 0.7f, 0.5f),
            new Color(PlaqueLight, 0.35f));
        DrawShelemWord(on, mid, wide * 0.52f, tall * 0.36f);
    }

    private static void DrawShelemWord(CanvasItem on, Vector2 centre, float widest, float tall)
    {
        // The translated word loses any trailing ASCII or full-width exclamation marks.
        var word = Words.T("Shelem!").TrimEnd('!', '！');
        var font = Look.Bold;
        // The font size starts at the allowed height and shrinks in proportion if the word is too
        // wide: px 60 measuring 300 against widest 200 becomes 40.
        var px = (int)tall;
        var width = font.GetStringSize(word, HorizontalAlignment.Left, -1f, px).X;
        if (width > widest)
        {
            px = (int)(px * widest / width);
        }
        var measured = font.GetStringSize(word, HorizontalAlignment.Left, -1f, px);
        // The baseline goes at centre.Y + (ascent - descent) / 2, which centres the glyph body
        // vertically on the point.
        var at = new Vector2(centre.X - measured.X / 2f, centre.Y + font.GetAscent(px) / 2f - font.GetDescent(px) / 2f);
        // The outline is drawn first, px/8 thick but at least 2, so the ink fill lies over it.
        on.DrawStringOutline(font, at, word, HorizontalAlignment.Left, -1f, px, Mathf.Max(2, px / 8), new Color(PlaqueLight, 0.85f));
        on.DrawString(font, at, word, HorizontalAlignment.Left, -1f, px, PlaqueInk);
    }

    private static Vector2[] Medallion(Vector2 c, float w, float h, float k)
    {
        // 96 points trace the medallion; the polygon closes itself.
        var points = new Vector2[96];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = c + MedallionPoint(Mathf.Tau * i / points.Length, w, h, k);
        }
        return points;
    }

    /// <summary>
    /// Ellipse point at angle t, scaled by k. pinch is 1 at the top and bottom and 0 where |cos| is
    /// 1, so the sides taper to points. scallop adds 24 bumps of 3.5% that also fade toward those
    /// tips. At t = 0 the point is (k*w/2, 0).
    /// </summary>
    private static Vector2 MedallionPoint(float t, float w, float h, float k)
    {
        var cos = Mathf.Cos(t);
        var sin = Mathf.Sin(t);
        var pinch = Mathf.Pow(1f - Mathf.Pow(Mathf.Abs(cos), 3f), 0.55f);
        var scallop = 1f + 0.035f * Mathf.Cos(t * 24f) * pinch;
        return new Vector2(cos * w / 2f, sin * h / 2f * pinch) * k * scallop;
    }

    private static void DrawShelemFlash(CanvasItem on, Vector2 size)
    {
        // 73 points with a divisor of 72 make the last point equal the first, closing the
        // polyline.
        var points = new Vector2[73];
        var mid = size / 2f;
        for (var i = 0; i < points.Length; i++)
        {
            var t = Mathf.Tau * i / (points.Length - 1);
            points[i] = mid + new Vector2(Mathf.Cos(t) * size.X * 0.47f, Mathf.Sin(t) * size.Y * 0.46f);
        }
        // A wide soft glow first, then a thin bright gold line on top.
        on.DrawPolyline(points, new Color(PlaqueLight, 0.4f), size.Y * 0.08f, true);
        on.DrawPolyline(points, new Color(PlaqueGold, 0.95f), size.Y * 0.028f, true);
    }

    private static void DrawShelemSparks(CanvasItem on, Vector2 size, float f)
    {
        var mid = size / 2f;
        var alpha = 1f - f;
        for (var i = 0; i < 24; i++)
        {
            // Odd sparks are turned 0.13 rad off the even spacing, and reach varies with i % 3 so
            // the ring looks ragged; the y term is squashed to 0.62.
            var t = Mathf.Tau * i / 24f + i % 2 * 0.13f;
            // At f = 0 the tips sit at 26–32% of the width out from the middle; at f = 1 they sit
            // at 46–52%.
            var reach = (0.26f + 0.2f * f + i % 3 * 0.03f) * size.X;
            var way = new Vector2(Mathf.Cos(t), Mathf.Sin(t) * 0.62f);
            var tip = mid + way * reach;
            // The tail runs from 78% to 98% of reach, so each streak shrinks from 22% of its reach
            // to 2% as it flies out.
            var tail = mid + way * reach * (0.78f + 0.2f * f);
            // A dark underline with a lighter core; both fade to transparent as f reaches 1.
            on.DrawLine(tail, tip, new Color(PlaqueDark, alpha), size.X * 0.011f, true);
            on.DrawLine(tail, tip, new Color(i % 2 == 0 ? PlaqueLight : PlaqueGold, alpha), size.X * 0.007f, true);
        }
    }

    /// <summary>Where and at what angle a played card lies in the trick: squared once
    /// straightened, else as thrown.</summary>
    private (Vector2, float) Lie(Quamevel.Cards.Card card, int seat, Rect2 rect)
    {
        // A card already straightened lies exactly in its trick rectangle at the seat's squared
        // angle.
        if (_straight.Contains(card))
        {
            return (rect.Position, CardThrow.Squared(_layout, Place(seat)));
        }
        // The throw side applies only to the card most recently thrown by us; any other card gets
        // null.
        float? side = _thrown is { } thrown && thrown.Item1 == card ? thrown.Item2 : null;
        return CardThrow.Lie(_layout, card, seat, Place(seat), rect, side);
    }

    /// <summary>How many seconds the card still has in the air, if any.</summary>
    private double? StillFlying(Quamevel.Cards.Card card)
    {
        // _landsAt holds engine milliseconds at which each card lands.
        if (!_landsAt.TryGetValue(card, out var lands))
        {
            return null;
        }
        var now = Time.GetTicksMsec();
        if (lands <= now)
        {
            return null;
        }
        // Landing at 5000 ms with now at 4200 ms gives 0.8 s left.
        return (lands - now) / 1000d;
    }

    private void Lands(Quamevel.Cards.Card card, double flight)
    {
        _landsAt[card] = Time.GetTicksMsec() + (ulong)(flight * 1000d);
    }

    /// <summary>
    /// The card leaves the hand and becomes unclickable, drawn above the others, and flies to our
    /// trick spot. Any previous flying slot is freed, so only one is tracked.
    /// </summary>
    private void Fly(CardSlot slot, Vector2 velocity)
    {
        _mine.Remove(slot.Card);
        _lifted = null;
        slot.Playable = false;
        slot.MouseFilter = MouseFilterEnum.Ignore;
        slot.ZIndex = 20;
        slot.Repaint();
        _flying?.QueueFree();
        _flying = slot;
        // A throw side is recorded only when CardThrow.Side reads one from the velocity; otherwise
        // the last recorded throw stays.
        if (CardThrow.Side(velocity) is { } side)
        {
            _thrown = (slot.Card, side);
        }
        var rect = _layout.TrickCard(Place(_table.Me));
        var (at, angle) = Lie(slot.Card, _table.Me, rect);
        // Only the flight duration is kept; it is stored for landing and in _flyingFor.
        var flight = CardThrow.Fly(this, slot, _layout, velocity, rect, at, angle).Item2;
        _flyingFor = flight;
        Lands(slot.Card, flight);
        Settle(0.15);
    }

    /// <summary>
    /// The table is told about a square only when at least one card actually moved.
    /// </summary>
    private void SquareTapped()
    {
        if (SquareTheTrick())
        {
            _table.Square();
        }
    }

    /// <summary>Straightens every landed card of the trick; true when any moved.</summary>
    private bool SquareTheTrick()
    {
        var squared = false;
        // Trick slots pair with _thisTrick entries by index, up to the shorter of the two lists.
        for (var i = 0; i < _trick.Count && i < _thisTrick.Count; i++)
        {
            var slot = _trick[i];
            var (seat, card) = _thisTrick[i];
            // Freed slots, cards already straight and cards still in the air are left alone, so
            // repeated calls are harmless.
            if (!IsInstanceValid(slot) || _straight.Contains(card) || StillFlying(card).HasValue)
            {
                continue;
            }
            _straight.Add(card);
            squared = true;
            var rect = _layout.TrickCard(Place(seat));
            var angle = CardThrow.Squared(_layout, Place(seat));
            CardThrow.Square(this, slot, rect, angle);
            // Home and HomeAngle are updated so later settling keeps the card square instead of
            // returning it to its thrown lie.
            slot.Home = rect.Position;
            slot.HomeAngle = angle;
            // The squaring move counts as a flight, so StillFlying reports the card as moving for
            // SweepTurn seconds.
            Lands(card, SweepTurn);
        }
        // Flourishes and the sound fire once per call, however many cards moved.
        if (squared)
        {
            _flourishes?.Moved(SweepTurn);
        }
        if (squared)
        {
            Sound.Play("deal", -6f);
        }
        return squared;
    }

    private void ForgetTheThrow()
    {
        // Clears all landing times and straightened marks so a new trick starts with every card
        // thrown fresh.
        _landsAt.Clear();
        _straight.Clear();
        if (IsInstanceValid(_flying))
        {
            _flying.QueueFree();
        }
        _flying = null;
    }

    private void SquareFromTheCommandLine()
    {
        // "--square 2.5" squares the trick 2.5 s after start; the call is skipped if the value
        // after the flag does not parse.
        var at = Array.IndexOf(Launch.Said, "--square");
        if (at >= 0 && double.TryParse(Launch.Said.ElementAtOrDefault(at + 1), out var delay))
        {
            GetTree().CreateTimer(delay).Timeout += () => SquareTheTrick();
        }
    }

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Without a handed-in table, a solo game is dealt from launch flags: target 200 or 505,
        // easy or hard, autoplay, seed, jokers.
        _table = Next ?? ShelemSolo.Deal(
            Launch.Said.Contains("--shelem-200") ? 200 : 505,
            Launch.Said.Contains("--shelem-easy") ? ShelemSolo.Level.Easy : ShelemSolo.Level.Hard,
            Launch.Said.Contains("--autoplay"),
            SaidSeed(),
            Launch.Said.Contains("--shelem-jokers"));
        // Both handoffs are consumed so the next opened table does not reuse them.
        Next = null;
        Session.LastGame = "shelem";
        _school = SchoolRound;
        SchoolRound = false;
        _seated = _table.InSchool;
        // A house wire table is registered with LiveTables while shown, and is unregistered with
        // the tab room cleared when the view leaves the tree.
        if (_table is ShelemWired { OfTheHouse: true } shown)
        {
            LiveTables.Showing(shown, this);
            TreeExiting += () =>
            {
                LiveTables.Hidden(shown);
                TableTabs.Room = null;
            };
        }
        // These static layout switches must be set before TableLayout.Of reads them.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Corners = Tiles.On;
        TableLayout.Seated = false;
        TableLayout.FromChair = false;
        _layout = TableLayout.Of(this, true);
        // Layers are children in this order, so later ones draw above; _over and _top also get
        // explicit ZIndex so flying or top-most nodes stay above.
        _ground = Layer();
        _under = Layer();
        _cards = Layer();
        _over = Layer();
        _over.ZIndex = 25;
        _top = Layer();
        _top.ZIndex = 30;
        // CardAsk is told a slot is in a pile when any pile contains it, and works over the card
        // and top layers.
        _ask = new CardAsk(this, slot => _piles.Any(pile => pile.Contains(slot)), new Node[] { _cards, _top });
        Dress();
        Furnish();
        FurnishPiles();
        FurnishGestures();
        FurnishRun();
        SquareFromTheCommandLine();
        SweepFromTheCommandLine();
        // Music controls show only outside school, while the exit is visible and no sheet or book
        // is open.
        AddChild(new TableMusic(() => _layout,
            () => !_school && _exit is { Visible: true } && _sheet == null && _book == null) { ZIndex = 34 });
        if (_school)
        {
            ShelemSchool.Opened(_plates[1], this);
        }
        if (_table.Rules.Jokers && !_school && !_table.Autoplay && !Session.ShelemJokersTold)
        {
            OfferTheJokersLesson();
        }
        var doubt = new DoubtLine(() => (_table as ShelemWired)?.Mirror.Doubt);
        AddChild(doubt);
        doubt.Lay(Size);
        // On resize the layout is rebuilt, the doubt line re-laid, and cards settled with no
        // animation time.
        Resized += () =>
        {
            _layout = TableLayout.Of(this, true);
            QueueRedraw();
            doubt.Lay(Size);
            Settle(0d);
        };
        GoBack.On(this, StepBack);
        Shot.Take(this, Launch.Said);
        Sound.Wake();
        MusicPlayer.Begin(MusicPlayer.Place.Table);
        // A zero-time update lets the table queue its opening event before the first TryNext.
        _table.Update(0d);
        if (_table.TryNext(out var first))
        {
            Show(first);
        }
    }

    private static ulong? SaidSeed()
    {
        var at = Array.IndexOf(Launch.Said, "--shelem-seed");
        // Null unless the flag is followed by a value that parses as an unsigned 64-bit number.
        if (at < 0 || at + 1 >= Launch.Said.Length || !ulong.TryParse(Launch.Said[at + 1], out var seed))
        {
            return null;
        }
        return seed;
    }

    public override void _Draw()
    {
        // With tiles on, the dressing and ring draw the ground, so the cloth and vignette are
        // skipped.
        if (Tiles.On)
        {
            return;
        }
        Look.DrawCloth(this, Size);
        Look.DrawVignette(this, Size);
    }

    public override void _Process(double delta)
    {
        AimTheFaces();
        foreach (var plate in _plates)
        {
            plate?.Tick(delta);
        }
        if (_school)
        {
            ShelemVoice.Tick();
        }
        // On a house wire table, the tab area is recomputed each frame as a strip on the left
        // between the plates, at least 0.1 of the height in each dimension.
        if (_table is ShelemWired { OfTheHouse: true })
        {
            var first = _layout.PlateDrawn(_layout.Plate(0));
            var last = _layout.PlateDrawn(_layout.Plate(3));
            var upper = TableLayout.Corners ? last.End.Y + H * 0.02f : first.Position.Y - H * 0.3f;
            var right = Mathf.Min(_layout.RingRect.Position.X, first.End.X + H * 0.3f) - H * 0.015f;
            var lower = first.Position.Y - H * 0.025f;
            TableTabs.Room = new Rect2(H * 0.02f, upper,
                Mathf.Max(H * 0.1f, right - H * 0.02f), Mathf.Max(H * 0.1f, lower - upper));
        }
        _ceremony.Tick(delta);
        HoldSort();
        _ask.Tick();
        _table.Clocks(delta);
        RunTheClock();
        ShowWire();
        WatchTheCup(delta);
        // When the table reports a square, the trick is straightened here as well.
        if (_table.TryTakeSquared())
        {
            SquareTheTrick();
        }
        SyncEarly(true);
        UpdateRun();
        // While busy, or while a sheet is open offline, the table does not advance; an online
        // table still gets zero-time updates so it stays current.
        if (_busy || _sheet != null && !_table.Online)
        {
            if (_table.Online)
            {
                _table.Update(0d);
            }
            return;
        }
        _table.Update(delta);
        if (_table.TryNext(out var next))
        {
            Show(next);
        }
        var open = (word: MyWord, laying: MyLaying, turn: MyTurn);
        // Online with a sheet open, the sheet is told to move on as soon as any move becomes ours.
        if (_sheet is { } sheet && _table.Online && !_table.Winner.HasValue
            && (open.word || open.laying || open.turn))
        {
            sheet.EmitSignal(ShelemSheet.SignalName.Next);
        }
        // Settle runs only when the word, laying or turn flags change, not every frame.
        if (open == _open)
        {
            return;
        }
        _open = open;
        Settle(0.1);
    }

    public override void _Input(InputEvent @event)
    {
        _ask.Input(@event);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Cancel is marked handled only when GoBack took a step.
        if (@event.IsActionPressed("ui_cancel") && GoBack.Step(false))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    private Control Layer()
    {
        // Each layer fills the view and ignores the mouse, so input passes to the cards inside.
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    private void Dress()
    {
        // Undress is hooked even without tiles, so leaving always restores the plain deck and
        // cloth.
        TreeExiting += Undress;
        if (!Tiles.On)
        {
            return;
        }
        _dressing = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _dressing.SetAnchorsPreset(LayoutPreset.FullRect);
        _ground.AddChild(_dressing);
        _glass = new GlassPane(Slots);
        _ground.AddChild(_glass);
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        _ring.Paint = DrawTheRing;
        _ground.AddChild(_ring);
        // Lays the cloth this place wears, using its first variant.
        LayTable(Tables.Worn(string.Empty, PricePlace), 0);
    }

    /// <summary>On the way out the back, the deck and the cloth go back to the plain ones the door shows.</summary>
    private void Undress()
    {
        Backs.Dress("banner", 0);
        CardArt.Deal(null);
        Tables.Dress("tile", 0);
    }

    /// <summary>Dresses the table in a place's cloth and lays its ground picture beneath.</summary>
    private void LayTable(string table, int no = 0)
    {
        _place = table;
        // The score is redrawn only when Dress reports a change of cloth.
        if (Tables.Dress(table, no))
        {
            _score?.QueueRedraw();
        }
        if (_dressing == null)
        {
            return;
        }
        // The previous ground picture is freed before the new one is added, so only one stays.
        foreach (var old in _dressing.GetChildren())
        {
            old.QueueFree();
        }
        if (Tables.Ground(table) is { } ground)
        {
            _dressing.AddChild(new TextureRect
            {
                Texture = ground,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore,
                AnchorRight = 1,
                AnchorBottom = 1,
            });
        }
        _ring?.QueueRedraw();
    }

    /// <summary>What this player wears.</summary>
    internal static Quamevel.Shelem.Net.ShelemDress MyDress => new(
        Thrones.Mine, Backs.Mine, Backs.MyNo == 0 ? null : Backs.MyNo, Decks.Mine,
        Tables.Mine, Tables.MySmoke,
        Thrones.MyNo == 0 ? null : Thrones.MyNo,
        Tables.MyNo == 0 ? null : Tables.MyNo);

    /// <summary>What <paramref name="seat"/> is dressed in: the server's word on a wire
    /// table, our own at our seat or in school, everybody's otherwise.</summary>
    private Quamevel.Shelem.Net.ShelemDress DressOf(int seat) => _table switch
    {
        ShelemWired { } wire => wire.DressOf(seat),
        _ when seat == _table.Me || _table.InSchool => MyDress,
        _ => Quamevel.Shelem.Net.ShelemDress.Everybodys,
    };
}
