/*
 * Runs a scripted four-card trick over and over so a chosen flourish family can be watched, with
 * on-screen buttons for the family, the play pattern, the size, the taker and two toggles. Startup
 * reads launch flags, saves the global flourish settings and builds four stacked layers. Lay and
 * Choose both end in Play, which rebuilds the trick and its tweens. A run counter shared by every
 * queued callback makes only the newest Play take effect. The saved settings are written back when
 * the node leaves the tree.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The Flourish Ground: a small ground where the flourishes run on a fixed
/// hand, chosen by family, size, taker and kind of trick. It leaves the
/// flourish settings as it found them when it closes.
/// </summary>
public partial class FlourishGround : Control
{
    /// <summary>
    /// Display labels for the family buttons, matched by index; a family past the end of this array
    /// shows its raw family name instead.
    /// </summary>
    static readonly string[] Named = {
        "گرز گاوسر", "درفش کاویان", "آتش", "آذرخش", "دمپایی",
        "بخار چای", "اژدها", "زنجیر دماوند", "تیر آرش", "مارهای ضحاک",
        "موج اروند", "یخ", "گردباد", "بادبزن", "پرچم سفید",
        "اسپند", "قلم و مرکب", "پتک کاوه", "سیمرغ", "زمین‌لرزه",
        "خورشید", "شهاب", "تاس", "قیچی", "شمع",
        "تار عنکبوت", "تذهیب" };

    static readonly string[] Sizes = { "دست معمولی", "دست آخرِ دور", "کُت" };
    static readonly string[] Takers = { "من", "راست", "روبه‌رو", "چپ" };

    /// <summary>
    /// Seconds: Flight is each card's travel time, Called the pause before the winner is marked,
    /// and Between the spacing between card starts.
    /// </summary>
    const double Flight = 0.34, Called = 0.36, Between = 1.1;

    Control _beneath, _cards, _over, _top;
    TextureRect _ring;
    TableLayout _layout;
    int _family, _grand, _taker;
    bool _calm;
    bool _again = true;
    string _playing = "cut";
    /// <summary>
    /// Bumped by every Play; each queued callback compares its captured copy to this so callbacks
    /// from earlier runs do nothing.
    /// </summary>
    int _run;
    FlourishTrick _trick;
    bool _calmBefore;
    /// <summary>
    /// Global settings as found at startup, written back in _ExitTree.
    /// </summary>
    int? _grandBefore;

    public override void _Ready()
    {
        // Flags are read as flag/value pairs; the bound i + 1 < Length ensures a value follows
        // each flag.
        string[] said = Launch.Said;
        for (int i = 0; i + 1 < said.Length; i++)
        {
            // An unknown family name gives IndexOf -1, which Math.Max clamps to the first family.
            if (said[i] == "--family")
                _family = Math.Max(0, Flourishes.Families.ToList().IndexOf(said[i + 1]));
            else if (said[i] == "--taker" && int.TryParse(said[i + 1], out int t))
                _taker = Godot.Mathf.PosMod(t, 4);
            else if (said[i] == "--play")
                _playing = said[i + 1];
        }
        _calmBefore = Flourishes.Calm;
        _grandBefore = Flourishes.GrandTrial;
        _calm = _calmBefore;
        // With no saved trial size the size buttons start on index 0.
        _grand = _grandBefore ?? 0;
        // Nothing is left armed here for the next test to ride.
        Flourishes.GrandTrial = null;

        // These static table settings must be in place before Lay calls TableLayout.Of.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Rooftop = false;
        TableLayout.Corners = false;
        TableLayout.Seated = false;
        TableLayout.People = false;

        // Without a ground texture a flat cloth-coloured rect fills the view instead.
        Texture2D ground = Tiles.Ground();
        if (ground != null)
        {
            TextureRect back = new TextureRect { Texture = ground, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
                MouseFilter = MouseFilterEnum.Ignore };
            back.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(back);
        }
        else
        {
            ColorRect back = new ColorRect { Color = Look.Cloth, MouseFilter = MouseFilterEnum.Ignore };
            back.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            AddChild(back);
        }

        // Children draw in the order added, so cards sit above the beneath layer and the over
        // layer above the cards; _top's ZIndex also lifts the buttons above everything.
        _beneath = Layer();
        _cards = Layer();
        _over = Layer();
        _top = Layer();
        _top.ZIndex = 30;
        Texture2D ring = Tiles.Piece("ring");
        if (ring != null)
        {
            _ring = new TextureRect { Texture = ring, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore };
            _beneath.AddChild(_ring);
        }
        // Lay is called again on each resize, which rebuilds the buttons and restarts the trick.
        Lay();
        Resized += Lay;
        Shot.Take(this, said);
    }

    public override void _ExitTree()
    {
        Flourishes.Calm = _calmBefore;
        Flourishes.GrandTrial = _grandBefore;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
            Leave();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMGoBackRequest)
            Leave();
    }

    void Leave() => GetTree().ChangeSceneToFile("res://scenes/Door.tscn");

    Control Layer()
    {
        Control layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    void Lay()
    {
        _layout = TableLayout.Of(this);
        if (_ring != null)
        {
            // The ring spans the table ellipse's bounding box: centre minus the half-axes, twice
            // the half-axes wide.
            _ring.Position = _layout.TableCentre - _layout.TableAxes;
            _ring.Size = _layout.TableAxes * 2f;
        }
        Buttons();
        Play();
    }

    void Buttons()
    {
        // QueueFree removes the old buttons at frame end, so the new set is added alongside them
        // until then.
        foreach (Node art in _top.GetChildren())
            art.QueueFree();
        float h = _layout.Height;
        float w = _layout.Width;
        Vector2 plaque = new Vector2(h * 0.30f, h * 0.068f);
        float gap = h * 0.012f;
        int font = Mathf.RoundToInt(h * 0.030f);
        float left = _layout.Safe + h * 0.03f;
        float right = w - _layout.Safe - h * 0.03f - plaque.X;
        float y = h * 0.03f;

        // The font scales with the box height relative to the standard plaque, and Look.Fits is
        // given 62% of the box width.
        Godot.Button Choice(string text, Vector2 at, bool chosen, Action pressed, Vector2? size = null)
        {
            Vector2 box = size ?? plaque;
            Godot.Button b = Tiles.PlaqueButton(text, box,
                Look.Fits(Look.Serif, text, Mathf.RoundToInt(font * box.Y / plaque.Y), box.X * 0.62f), !chosen);
            b.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            b.Position = at;
            b.FocusMode = FocusModeEnum.None;
            b.MouseDefaultCursorShape = CursorShape.PointingHand;
            b.Pressed += pressed;
            _top.AddChild(b);
            return b;
        }

        void Small(string text, Vector2 at)
        {
            Label label = Look.Text(text, new Rect2(at, new Vector2(plaque.X, h * 0.045f)), Mathf.RoundToInt(h * 0.026f),
                Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
            label.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            _top.AddChild(label);
        }

        Choice("درگاه", new Vector2(left, y), true, Leave);
        y += plaque.Y + gap * 2;

        Small("خانواده", new Vector2(left, y));
        y += h * 0.05f;
        Vector2 small = new Vector2(h * 0.14f, h * 0.06f);
        // Families are laid out in three columns filled top to bottom; with 7 families rows is 3,
        // so index 4 sits in column 1, row 1.
        int rows = Mathf.CeilToInt(Flourishes.Families.Count / 3f);
        for (int i = 0; i < Flourishes.Families.Count; i++)
        {
            // Copied per iteration so each lambda captures its own index.
            int which = i;
            Vector2 at = new Vector2(left + (which / rows) * (small.X + gap), y + (which % rows) * (small.Y + gap * 0.6f));
            Choice(which < Named.Length ? Named[which] : Flourishes.Families[which], at, _family == which,
                () => Choose(() => _family = which), small);
        }

        y = h * 0.03f;
        Small("چه بازی شود", new Vector2(right, y));
        y += h * 0.05f;
        foreach ((string what, string text) in new[] { ("cut", "بُرش"), ("over", "بُرش روی بُرش"), ("plain", "بی‌بُرش") })
        {
            Choice(text, new Vector2(right, y), _playing == what, () => Choose(() => _playing = what));
            y += plaque.Y + gap;
        }
        y += gap;
        Small("اندازه", new Vector2(right, y));
        y += h * 0.05f;
        for (int i = 0; i < Sizes.Length; i++)
        {
            int which = i;
            Choice(Sizes[which], new Vector2(right, y), _grand == which, () => Choose(() => _grand = which));
            y += plaque.Y + gap;
        }
        y += gap;
        // Each press advances the taker one seat, wrapping 3 back to 0.
        Choice($"برنده: {Takers[_taker]}", new Vector2(right, y), false, () => Choose(() => _taker = (_taker + 1) % 4));
        y += plaque.Y + gap;
        Choice(_calm ? "آرام: روشن" : "آرام: خاموش", new Vector2(right, y), _calm,
            () => Choose(() => _calm = !_calm));
        y += plaque.Y + gap;
        Choice(_again ? "تکرار: روشن" : "تکرار: خاموش", new Vector2(right, y), _again,
            () => Choose(() => _again = !_again));

        Godot.Button again = Choice("دوباره", new Vector2((w - plaque.X) / 2, h - plaque.Y - h * 0.03f), false, Play);
        again.Size = plaque;
    }

    /// <summary>
    /// Applies a setting, redraws the buttons so the highlight follows, then restarts the trick.
    /// </summary>
    void Choose(Action change)
    {
        change();
        Buttons();
        Play();
    }

    (int at, Card card)[] Plays()
    {
        // Each entry is a seat offset from the taker and the card played there; any value other
        // than over or plain uses the cut pattern.
        return _playing switch
        {
            "over" => new[] { (3, new Card(Suit.Spades, Rank.Nine)), (0, new Card(Suit.Hearts, Rank.Ten)),
                (1, new Card(Suit.Hearts, Rank.King)), (2, new Card(Suit.Spades, Rank.Four)) },
            "plain" => new[] { (1, new Card(Suit.Spades, Rank.Nine)), (2, new Card(Suit.Spades, Rank.Four)),
                (3, new Card(Suit.Spades, Rank.Queen)), (0, new Card(Suit.Spades, Rank.Ace)) },
            _ => new[] { (3, new Card(Suit.Spades, Rank.Nine)), (0, new Card(Suit.Hearts, Rank.Ten)),
                (1, new Card(Suit.Spades, Rank.Queen)), (2, new Card(Suit.Spades, Rank.Four)) },
        };
    }

    void Play()
    {
        // The captured run lets every callback below tell whether a newer Play has started.
        int run = ++_run;
        // The previous trick is gathered before its nodes are freed.
        _trick?.Gather();
        foreach (Node node in new Node[] { _cards, _over })
            foreach (Node child in node.GetChildren())
                child.QueueFree();
        // The ring is kept; anything else in the beneath layer is from the last trick.
        foreach (Node child in _beneath.GetChildren())
            if (child != _ring)
                child.QueueFree();
        Flourishes.Calm = _calm;
        string family = Flourishes.Families[_family];
        // Offsets become real seats, so with taker 2 an offset of 3 lands on seat 1.
        CardPlay[] plays = Plays().Select(one => new CardPlay((Seat)Godot.Mathf.PosMod(_taker + one.at, 4), one.card)).ToArray();
        List<CardSlot> slots = new List<CardSlot>();
        _trick = new FlourishTrick
        {
            Beneath = _beneath, Over = _over,
            Wears = (_, _) => family,
            Lying = play => _layout.TrickCard((int)play.Seat),
            Veiled = (play, hidden) =>
            {
                // The play's position in plays picks the matching slot; the guards cover a slot
                // not yet created or already freed.
                int i = Array.IndexOf(plays, play);
                if (i >= 0 && i < slots.Count && GodotObject.IsInstanceValid(slots[i]))
                    slots[i].FaceVeiled = hidden;
            },
            Middle = _layout.TableCentre,
            Axes = _layout.TableAxes,
            Size = new Vector2(_layout.Width, _layout.Height),
        };
        // Callbacks capture this local so a later Play replacing _trick does not redirect them.
        FlourishTrick trick = _trick;

        for (int i = 0; i < plays.Length; i++)
        {
            CardPlay play = plays[i];
            // Landed receives the cards played so far, this one included.
            CardPlay[] sofar = plays.Take(i + 1).ToArray();
            Rect2 at = _layout.TrickCard((int)play.Seat);
            // Each card starts hidden and face down at its seat edge and is moved to its trick
            // position later.
            CardSlot slot = new CardSlot
            {
                Card = play.Card, Size = at.Size, Position = _layout.SeatEdge((int)play.Seat),
                FaceDown = true, Visible = false, MouseFilter = MouseFilterEnum.Ignore,
            };
            _cards.AddChild(slot);
            slots.Add(slot);
            double when = 0.4 + i * Between;
            // Card i waits 0.4 + i × 1.1 s, shows and hops, then slides over Flight; card 3 starts
            // at 3.7 s.
            Tween stage = CreateTween();
            stage.TweenInterval(when);
            stage.TweenCallback(Callable.From(() =>
            {
                if (run != _run || !GodotObject.IsInstanceValid(slot))
                    return;
                slot.Visible = true;
                slot.Hop(Flight, 0, 0.8f);
                slot.Flip(0.255, true);
                trick.Landed(sofar, play, Suit.Hearts, 0, _grand, Flight);
            }));
            stage.TweenProperty(slot, "position", at.Position, Flight)
                .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }

        // Time the last card settles: 0.4 + 3 × 1.1 + 0.34 = 4.04 s for four cards, so the winner
        // is marked at 4.40 s.
        double played = 0.4 + (plays.Length - 1) * Between + Flight;
        // TrickRules.Best chooses the winning play, given Suit.Hearts, and its slot is found by
        // the same index.
        CardPlay best = TrickRules.Best(plays, Suit.Hearts);
        CardSlot taker = slots[Array.IndexOf(plays, best)];
        Tween end = CreateTween();
        end.TweenInterval(played + Called);
        end.TweenCallback(Callable.From(() =>
        {
            if (run != _run || !GodotObject.IsInstanceValid(taker))
                return;
            taker.Won = true;
            taker.ZIndex = 10;
            taker.PivotOffset = taker.Size / 2;
            taker.Repaint();
            taker.CreateTween().TweenProperty(taker, "scale", new Vector2(1.12f, 1.12f), 0.18)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            Rect2 at = _layout.TrickCard((int)best.Seat);
            // The goal rect is the trick spot grown by 1.12 about its centre, matching the
            // winner's scale tween; a 100×140 spot becomes 112×156.8.
            Rect2 goal = new Rect2(at.GetCenter() - at.Size * 0.56f, at.Size * 1.12f);
            trick.Taken(plays, best, 0, _grand, goal);
        }));
        // The trick is gathered and the cards faded 1.64 s after the winner is marked.
        end.TweenInterval(1.64);
        end.TweenCallback(Callable.From(() =>
        {
            if (run != _run)
                return;
            trick.Gather();
            foreach (CardSlot slot in slots)
                if (GodotObject.IsInstanceValid(slot))
                    slot.CreateTween().TweenProperty(slot, "modulate:a", 0f, 0.30);
        }));
        // With repeat on, a fresh Play starts 0.8 s after the fade, unless a newer run has already
        // replaced this one.
        if (_again)
        {
            end.TweenInterval(0.8);
            end.TweenCallback(Callable.From(() => { if (run == _run) Play(); }));
        }
    }
}
