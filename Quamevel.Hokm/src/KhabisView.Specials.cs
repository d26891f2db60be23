/*
 * Animates what the special ranks do during play and shows each seat's tally of hands won. Cards
 * owed by a seat pile up face down beside a red glow and a "+N" label. Those cards are then paid
 * one at a time into a hand, or cleared all at once. Seat plates shake, shrink and grow back, a
 * ring and arrows turn, a compass spins to a named suit, and seals are stamped onto plates. The
 * shared state lives in _owed, the lazily built _owedGlow and _owedCount, _shrunk, _againSeat with
 * _knot, and _shownWins. FurnishWins has to run before PlaceWins, because PlaceWins reads the
 * plaques it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

public partial class KhabisView
{
    /// <summary>
    /// The glow and the count label are built only on the first call, so the methods that touch
    /// them later must tolerate null. Each new card glides from the pack to its own owed spot, and
    /// its duration grows by 0.1 s per card so the cards land one after another: three cards take
    /// 0.35, 0.45 and 0.55 s. Calling with zero cards still refreshes the label and pulses the
    /// glow.
    /// </summary>
    private void Owe(int cards)
    {
        if (_owedGlow is null)
        {
            _owedGlow = new Drawn { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 26 };
            _owedGlow.SetAnchorsPreset(LayoutPreset.FullRect);
            // Nothing is painted while no cards are owed, so a redraw after the list empties hides
            // the glow. Five rings of radius 0.16 × OwedSize.Y × ring are drawn outermost first,
            // so a height of 100 gives radii 80 down to 16. Their 0.08 alphas overlap and build a
            // deeper red toward the centre.
            _owedGlow.Paint = (on, _) =>
            {
                if (_owed.Count is 0)
                {
                    return;
                }
                var centre = OwedSpot + OwedSize / 2f;
                for (var ring = 5; ring >= 1; ring--)
                {
                    on.DrawCircle(centre, OwedSize.Y * 0.16f * ring, Tiles.RankRed with { A = 0.08f });
                }
            };
            _cards.AddChild(_owedGlow);
            _owedCount = Look.Text(string.Empty, new Rect2(0, 0, 10, 10), Mathf.RoundToInt(H * 0.06f), Tiles.RankRed, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
            _owedCount.AddThemeColorOverride("font_outline_color", Kit.CardPaper);
            _owedCount.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(H * 0.01f));
            _owedCount.ZIndex = PileZ;
            _top.AddChild(_owedCount);
        }
        for (var i = 0; i < cards; i++)
        {
            var face = NewCard(default, OwedSize, true, false);
            // Stacking from 27 upward keeps every new card above the older ones and above the glow
            // at 26.
            face.ZIndex = 27 + _owed.Count;
            face.Position = PackHome;
            // OwedAt is read before the Add, so the index is this card's own slot, and the tilt
            // alternates between −3° and +3° by that slot.
            face.GlideTo(OwedAt(_owed.Count), Mathf.DegToRad(_owed.Count % 2 == 0 ? -3f : 3f), 0.35 + 0.1 * i);
            _owed.Add(face);
        }
        ShowOwedCount();
        _owedGlow.QueueRedraw();
        // The glow dims to half and back twice, at 0.25 s per step, so the pulse lasts one second.
        var pulse = _owedGlow.CreateTween().SetLoops(2);
        pulse.TweenProperty(_owedGlow, "modulate:a", 0.5f, 0.25);
        pulse.TweenProperty(_owedGlow, "modulate:a", 1f, 0.25);
    }

    /// <summary>
    /// Returns early until Owe has created the label, and shows nothing when the count is zero.
    /// </summary>
    private void ShowOwedCount()
    {
        if (_owedCount is null)
        {
            return;
        }
        _owedCount.Text = _owed.Count > 0 ? Words.T("+{0}", _owed.Count) : string.Empty;
        _owedCount.Size = new Vector2(OwedSize.X * 1.4f, H * 0.08f);
        // The label rises 2 px for each owed card, so four cards lift it by 8 px to stay above the
        // taller stack.
        _owedCount.Position = OwedSpot + new Vector2(OwedSize.X / 2f - _owedCount.Size.X / 2f, OwedSize.Y / 2f - H * 0.04f - _owed.Count * 2f);
    }

    /// <summary>
    /// Each drawn card takes the place of the top owed card, which is the last one in the list, and
    /// starts from that card's position. Once the owed cards run out, the rest start from the pack.
    /// Only the player's own cards are flipped face up, and 0.42 s passes between cards. Any owed
    /// cards left when more were owed than drawn are cleared by PayOwed at the end.
    /// </summary>
    private async Task PayIntoHand(int seat, IReadOnlyList<Card> drawn)
    {
        foreach (var card in drawn)
        {
            // The position is read before QueueFree and removal take the node away.
            var from = _owed.Count > 0 ? _owed[^1].Position : PackHome;
            if (_owed.Count > 0)
            {
                _owed[^1].QueueFree();
                _owed.RemoveAt(_owed.Count - 1);
            }
            ShowOwedCount();
            var face = seat == Game.Me ? IntoMyHand(card, true) : IntoTheirHand(seat);
            face.Position = from;
            RedTrail(face, 0);
            Sound.Play("deal");
            Settle(0.3);
            if (seat == Game.Me)
            {
                face.Flip(0.22, true, 0.24);
            }
            await Seconds(0.42);
        }
        PayOwed();
        Settle(0.15);
    }

    /// <summary>
    /// Snapshots the positions before freeing the cards so a caller could animate from them;
    /// PayIntoHand discards the result. The redraw lets the glow's paint see the empty list and
    /// draw nothing.
    /// </summary>
    private Vector2[] PayOwed()
    {
        var from = _owed.Select(card => card.Position).ToArray();
        foreach (var card in _owed)
        {
            card.QueueFree();
        }
        _owed.Clear();
        _owedGlow?.QueueRedraw();
        ShowOwedCount();
        return from;
    }

    /// <summary>
    /// Runs once a timer of `after` seconds fires, and the validity check covers the view being
    /// freed in the meantime. Every other pile card, except the played seven and any freed card,
    /// shakes through four offsets and back over 0.21 s (4 × 0.04 + 0.05).
    /// </summary>
    private void Jolt(double after, CardSlot seven) =>
        GetTree().CreateTimer(after).Timeout += () =>
        {
            if (!IsInstanceValid(this))
            {
                return;
            }
            ShakeScreen([(0, 11), (-6, -7), (5, 4), (-3, -2), (1, 1)]);
            var side = 1f;
            foreach (var card in _pile)
            {
                if (ReferenceEquals(card, seven) || !IsInstanceValid(card))
                {
                    continue;
                }
                // The rest position is taken when the timer fires, so each card ends exactly where
                // it was at that moment.
                var rest = card.Position;
                var shake = card.CreateTween();
                foreach (var (dx, dy) in new[] { (4f, -3f), (-4f, 2f), (3f, -1f), (-1f, 1f) })
                {
                    shake.TweenProperty(card, "position", rest + new Vector2(dx * side, dy), 0.04);
                }
                shake.TweenProperty(card, "position", rest, 0.05);
                // Flipping the sign for each card makes neighbouring cards shake in opposite
                // horizontal directions.
                side = -side;
            }
        };

    private async Task SevenOn(int seat)
    {
        var plank = PlateOf(seat);
        var plate = _plates[seat];
        plate.Shake();
        // The tint tween runs alongside the awaited stamp: red within 0.12 s, held for 0.5 s, then
        // back to white over 0.4 s.
        var shade = plate.CreateTween();
        shade.TweenProperty(plate, "modulate", new Color(1f, 0.5f, 0.5f), 0.12);
        shade.TweenInterval(0.5);
        shade.TweenProperty(plate, "modulate", Colors.White, 0.4);
        await Stamp(SealOf(Rank.Seven), plank.GetCenter(), Mathf.Min(plank.Size.X, plank.Size.Y) * 0.36f, null, 0.45);
    }

    /// <summary>
    /// EndAgain runs first, so the previous knot is freed and only one exists at a time.
    /// </summary>
    private void PlaysAgain(int seat, CardSlot eight)
    {
        EndAgain();
        _againSeat = seat;
        var plank = PlateOf(seat);
        var size = Mathf.Min(plank.Size.X, plank.Size.Y) * 0.36f;
        // The knot's x of End.X − 0.7 × size leaves 0.3 of it past the plate's right edge, and it
        // rises 0.2 of its size above the top.
        _knot = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(size, size),
            Position = new Vector2(plank.End.X - size * 0.7f, plank.Position.Y - size * 0.2f),
            ZIndex = 4,
        };
        _knot.Paint = (on, s) => DrawSeal(on, SealOf(Rank.Eight), new Rect2(Vector2.Zero, s));
        _top.AddChild(_knot);
        Cue("khabis-bell", "tap");
        // The second bell follows 0.22 s later, making a double ring.
        GetTree().CreateTimer(0.22).Timeout += () => Cue("khabis-bell", "tap");
    }

    private void EndAgain()
    {
        _againSeat = null;
        // The null-conditional lets this run when no knot exists.
        _knot?.QueueFree();
        _knot = null;
    }

    /// <summary>
    /// The pivots are set to the centre first so rotation and scale happen around the middle. The
    /// ring tilts 0.05 rad against the sign of the old direction, swings 0.08 rad the other way,
    /// and settles at zero with an overshoot, taking 0.83 s in total.
    /// </summary>
    private void TurnTheRing(int oldDirection)
    {
        Cue("khabis-whoosh", "shuffle");
        var ring = _ring;
        if (ring is not null)
        {
            ring.PivotOffset = ring.Size / 2f;
            var drop = oldDirection > 0 ? -1f : 1f;
            var ride = ring.CreateTween();
            ride.TweenProperty(ring, "rotation", drop * 0.05f, 0.18).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
            ride.TweenInterval(0.08);
            ride.TweenProperty(ring, "rotation", -drop * 0.08f, 0.22).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
            ride.TweenProperty(ring, "rotation", 0f, 0.35).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        _arrows.PivotOffset = _arrows.Size / 2f;
        var spin = _arrows.CreateTween();
        spin.TweenProperty(_arrows, "scale", new Vector2(0.02f, 1f), 0.18).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        // The arrows are redrawn while squeezed to 2 % width, so any change in what they paint
        // appears while they are nearly edge-on.
        spin.TweenCallback(Callable.From(_arrows.QueueRedraw));
        spin.TweenProperty(_arrows, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
    }

    private async Task Shrink(int seat)
    {
        // Remembering the seat is what lets GrowBack later find the plate to restore.
        _shrunk = seat;
        var plate = _plates[seat];
        plate.PivotOffset = plate.Size / 2f;
        Cue("khabis-thud", "cut");
        // The parallel tween halves the plate and greys it over 0.25 s while the ace seal is
        // stamped at 0.3 of its smaller side.
        var step = plate.CreateTween().SetParallel();
        step.TweenProperty(plate, "scale", Vector2.One * 0.5f, 0.25).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.In);
        step.TweenProperty(plate, "modulate", new Color(0.45f, 0.45f, 0.5f), 0.25);
        var plank = PlateOf(seat);
        await Stamp(SealOf(Rank.Ace), plank.GetCenter(), Mathf.Min(plank.Size.X, plank.Size.Y) * 0.3f, null, 0.6);
    }

    private void GrowBack()
    {
        // Returns when no seat is shrunk or its plate is missing.
        if (_shrunk is not { } seat || _plates[seat] is not { } plate)
        {
            return;
        }
        // Clearing the seat before the tween makes a repeated call do nothing.
        _shrunk = null;
        var reset = plate.CreateTween().SetParallel();
        reset.TweenProperty(plate, "scale", Vector2.One, 0.3).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        reset.TweenProperty(plate, "modulate", Colors.White, 0.3);
    }

    // Which way up each suit sits on the compass face, so the arrow                 lands on it.
    private static float CompassPoint(Suit suit) => suit switch
    {
        Suit.Spades => 0f,
        Suit.Hearts => MathF.PI / 2f,
        Suit.Clubs => MathF.PI,
        _ => 3f * MathF.PI / 2f,
    };

    // The big compass rising out of the pile, spinning until its arrow                 stops on the suit named, that suit's seal then landing beside                 the pile.
    private async Task SpinTheCompass(Suit named)
    {
        // `size` is half the compass width; the pivot sits at the middle so the node is centred on
        // the pile.
        var size = PileSize.X * 0.55f;
        var centre = PileHome + PileSize / 2f;
        var compass = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(size, size) * 2f,
            Position = centre - new Vector2(size, size),
            PivotOffset = new Vector2(size, size),
            Scale = Vector2.One * 2f,
            Modulate = new Color(1f, 1f, 1f, 0f),
            ZIndex = 6,
        };
        compass.Paint = (on, s) => DrawSeal(on, SealOf(Rank.Jack), new Rect2(Vector2.Zero, s));
        _top.AddChild(compass);
        // The compass starts at double scale and transparent, then drops to normal scale and fades
        // in over 0.15 s.
        var pop = compass.CreateTween().SetParallel();
        pop.TweenProperty(compass, "scale", Vector2.One, 0.15).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        pop.TweenProperty(compass, "modulate:a", 1f, 0.1);
        await Seconds(0.15);
        Sound.Play("cut");
        var spin = compass.CreateTween();
        // Turns two full turns past the named suit's point in the negative direction: for Clubs
        // the target is −(4π + π) = −5π. The Quart ease-out slows the spin sharply near the end.
        spin.TweenProperty(compass, "rotation", -(4f * MathF.PI + CompassPoint(named)), 1.0).SetTrans(Tween.TransitionType.Quart).SetEase(Tween.EaseType.Out);
        Cue("khabis-spin", "shuffle");
        await Seconds(1.0);
        Cue("khabis-click", "tap");
        var seal = H * 0.11f;
        // The suit seal appears at the pile centre at 1.6 scale and travels to BesideThePile while
        // shrinking to normal, as the compass fades and frees itself.
        var suitSeal = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(seal, seal),
            Position = centre - new Vector2(seal, seal) / 2f,
            PivotOffset = new Vector2(seal, seal) / 2f,
            Scale = Vector2.One * 1.6f,
            ZIndex = 7,
        };
        suitSeal.Paint = (on, s) => DrawSeal(on, SuitSeal(named), new Rect2(Vector2.Zero, s));
        _top.AddChild(suitSeal);
        var land = suitSeal.CreateTween().SetParallel();
        land.TweenProperty(suitSeal, "position", BesideThePile - new Vector2(seal, seal) / 2f, 0.4).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        land.TweenProperty(suitSeal, "scale", Vector2.One, 0.4);
        var vanish = compass.CreateTween();
        vanish.TweenProperty(compass, "modulate:a", 0f, 0.3);
        vanish.TweenCallback(Callable.From(compass.QueueFree));
        await Seconds(0.4);
        // The signs are redrawn at the same moment the flying seal is removed.
        _signs.QueueRedraw();
        suitSeal.QueueFree();
    }

    // The cracked seal stamps down where the seat sits, with the count                 of cards in red on it.
    private Task CrackedOn(int seat, int cards)
    {
        var plank = PlateOf(seat);
        // The overlay draws "+N" in rank red over a cracked seal sized 0.4 of the plate's smaller
        // side.
        return Stamp(CrackedSeal, plank.GetCenter(), Mathf.Min(plank.Size.X, plank.Size.Y) * 0.4f, (on, s) =>
            DrawSealWord(on, s, Words.T("+{0}", cards), Tiles.RankRed), 0.7);
    }

    // The word in ink, centred on the stamp.
    private static void DrawSealWord(CanvasItem on, Vector2 s, string word, Color ink)
    {
        // Look.Fits is passed a size of 0.3 of the stamp height and a width of half the stamp.
        var size = Look.Fits(Look.Bold, word, Mathf.RoundToInt(s.Y * 0.3f), s.X * 0.5f);
        // The baseline sits at the centre plus half of ascent minus descent, which centres the
        // glyphs vertically. For height 100, ascent 24 and descent 6, it lands at 59.
        var at = s.Y / 2f + (Look.Bold.GetAscent(size) - Look.Bold.GetDescent(size)) / 2f;
        on.DrawString(Look.Bold, new Vector2(0f, at), word, HorizontalAlignment.Center, width: s.X, fontSize: size, modulate: ink);
    }

    // A short-lived streak in the card's own red — what it leaves as it is                 carried.
    private void RedTrail(CardSlot card, double after)
    {
        var streak = new Drawn { MouseFilter = MouseFilterEnum.Ignore, ZIndex = 3 };
        streak.SetAnchorsPreset(LayoutPreset.FullRect);
        var been = new List<Vector2>();
        var fade = 1f;
        // Segments are fainter and thinner toward the oldest point. With 12 points, segment 6 has
        // left = 0.5, so its alpha is 0.375 × fade, and its width never drops below 1.5.
        streak.Paint = (on, _) =>
        {
            for (var step = 1; step < been.Count; step++)
            {
                var left = (float)step / been.Count;
                on.DrawLine(been[step - 1], been[step], Tiles.RankRed with { A = left * 0.75f * fade }, Mathf.Max(1.5f, H * 0.022f * left), true);
            }
        };
        _top.AddChild(streak);
        var pull = streak.CreateTween();
        // Sampling starts after `after` seconds, recording the card's centre on each tween step
        // for 0.45 s.
        pull.TweenInterval(after);
        pull.TweenMethod(Callable.From<float>(_ =>
        {
            // If the card is freed, no points are added, but the tween still fades the streak and
            // frees it.
            if (!IsInstanceValid(card))
            {
                return;
            }
            been.Add(card.Position + card.Size / 2);
            // Only the newest 12 points are kept, so the streak trails a fixed number of samples
            // behind the card.
            if (been.Count > 12)
            {
                been.RemoveAt(0);
            }
            streak.QueueRedraw();
        }), 0f, 1f, 0.45);
        pull.TweenMethod(Callable.From<float>(left =>
        {
            // The fade over 0.25 s scales every segment's alpha down to zero before the streak is
            // freed.
            fade = 1f - left;
            streak.QueueRedraw();
        }), 0f, 1f, 0.25);
        pull.TweenCallback(Callable.From(streak.QueueFree));
    }

    /// <summary>
    /// The art is looked up on each access: index 0 is the plaque of three, 1 the plaque of five
    /// and 2 the seal, as DrawWins uses them.
    /// </summary>
    private static Texture2D[]? Wins => FlourishArt.Named("khabis-wins");

    /// <summary>
    /// Plaques are painted only when the art exists and the match is to three or five hands, the
    /// two layouts Socket handles.
    /// </summary>
    private bool PaintedWins => Wins is not null && Game.Rules.HandsToWin is 3 or 5;

    private bool OfThree => Game.Rules.HandsToWin is 3;

    private Rect2 PlaqueRegion => OfThree ? PlaqueOfThree : PlaqueOfFive;

    private bool Upright(int seat) => true;

    /// <summary>
    /// The plaque's length is 0.42 or 0.52 of the plate height, and its thickness keeps the art
    /// region's aspect. A board 200 high with a region twice as wide as tall gives 84 by 42 for a
    /// match of three.
    /// </summary>
    private Vector2 WinsSize(int seat)
    {
        var board = PlateOf(seat);
        var plaque = PlaqueRegion;
        var length = Upright(seat) ? board.Size.Y * (OfThree ? 0.42f : 0.52f) : board.Size.X * (OfThree ? 0.7f : 0.82f);
        return new Vector2(length, length * plaque.Size.Y / plaque.Size.X);
    }

    private Vector2 WinsMiddle(int seat)
    {
        var board = PlateOf(seat);
        var size = WinsSize(seat);
        if (!Upright(seat))
        {
            return new Vector2(board.GetCenter().X, board.End.Y + H * 0.008f + size.Y / 2f);
        }
        // The gap from the plate is wider, 0.19 of its width, for the hakem's plate.
        var inset = board.Size.X * (_plates[seat]?.IsHakem == true ? 0.19f : 0.04f) + H * 0.01f;
        // Places 0 and 3 put the plaque to the right of the plate, others to the left. size.Y is
        // used as the half-width because the plaque is drawn turned on its side.
        var outward = Place(seat) is 0 or 3;
        return new Vector2(outward ? board.End.X + inset + size.Y / 2f : board.Position.X - inset - size.Y / 2f, board.Position.Y + board.Size.Y * 0.55f);
    }

    private Rect2 WinsBounds(int seat)
    {
        var size = WinsSize(seat);
        // Width and height are swapped for an upright plaque, giving its rectangle on screen after
        // the quarter turn.
        var stood = Upright(seat) ? new Vector2(size.Y, size.X) : size;
        return new Rect2(WinsMiddle(seat) - stood / 2f, stood);
    }

    private void FurnishWins()
    {
        for (var seat = 0; seat < Players; seat++)
        {
            // The copy gives each paint closure its own seat; capturing the shared for-loop
            // variable would leave every closure seeing Players.
            var me = seat;
            var plaque = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            plaque.Paint = (on, size) => DrawWins(on, size, me);
            _winsPlaques[seat] = plaque;
            _ground.AddChild(plaque);
        }
    }

    // The seat's plaque, cut from its art, with a seal in each socket won so far.
    private void DrawWins(CanvasItem on, Vector2 size, int seat)
    {
        if (Wins is not { } art) return;
        var plate = art[OfThree ? 0 : 1];
        var region = PlaqueRegion;
        var whole = plate.GetSize();
        // The region is stored as fractions of the texture, so it is multiplied by the texture
        // size to get pixels.
        on.DrawTextureRectRegion(plate, new Rect2(Vector2.Zero, size), new Rect2(region.Position * whole, region.Size * whole));
        // The count is capped at HandsToWin so extra wins never index past the socket list.
        for (var i = 0; i < Math.Min(_shownWins[seat], Game.Rules.HandsToWin); i++)
        {
            var (inside, half) = Socket(i, size);
            DrawWinSeal(on, art[2], new Rect2(inside - new Vector2(half, half), new Vector2(half, half) * 2f));
        }
    }

    // One won seal, filling its square.
    private static void DrawWinSeal(CanvasItem on, Texture2D seal, Rect2 rect) => on.DrawTextureRect(seal, rect, false);

    private void PlaceWins()
    {
        for (var seat = 0; seat < Players; seat++)
        {
            var plaque = _winsPlaques[seat];
            // Plaques are hidden while the art or layout is missing and while reseating is under
            // way.
            plaque.Visible = PaintedWins && !_reseating;
            var size = WinsSize(seat);
            plaque.Size = size;
            plaque.PivotOffset = size / 2f;
            plaque.Position = WinsMiddle(seat) - size / 2f;
            // The quarter turn about the centre pivot is why WinsMiddle and SocketOnScreen work in
            // the plaque's unrotated frame.
            plaque.Rotation = Upright(seat) ? -MathF.PI / 2f : 0f;
            plaque.QueueRedraw();
        }
    }

    /// <summary>
    /// The socket's offset from the plaque centre is rotated by the same −90° as the plaque, so a
    /// seal placed at the result lands on that socket on screen.
    /// </summary>
    private Vector2 SocketOnScreen(int seat, int i, out float half)
    {
        var size = WinsSize(seat);
        var (inside, radius) = Socket(i, size);
        var offset = inside - size / 2f;
        if (Upright(seat))
        {
            offset = offset.Rotated(-MathF.PI / 2f);
        }
        half = radius;
        return WinsMiddle(seat) + offset;
    }

    // Where one socket sits on the plaque and how wide its seal is.
    private (Vector2 Inside, float Radius) Socket(int i, Vector2 size)
    {
        var plaque = PlaqueRegion;
        var slot = (OfThree ? SocketsOfThree : SocketsOfFive)[i];
        // Converts the socket's texture fraction into plaque pixels: with region x 0.1, width 0.8,
        // a slot at 0.5 and size.X 160, inside.X = 0.4 / 0.8 × 160 = 80.
        var inside = new Vector2((slot - plaque.Position.X) / plaque.Size.X * size.X, (SocketMiddle - plaque.Position.Y) / plaque.Size.Y * size.Y);
        // The seal radius is a fixed fraction of the texture width, rescaled to the plaque the
        // same way.
        var half = (OfThree ? 0.092f : 0.082f) / plaque.Size.X * size.X;
        return (inside, half);
    }

    // A seal dropping into the next socket of the seat's plaque, and the                 plaque showing it once the seal is down.
    private async Task StampWin(int seat)
    {
        if (!PaintedWins || Wins is not { } art)
        {
            return;
        }
        // This is the next empty socket, clamped to the last one so wins beyond the total never
        // index past the list.
        var which = Math.Min(_shownWins[seat], Game.Rules.HandsToWin - 1);
        var target = SocketOnScreen(seat, which, out var half);
        var seal = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(half, half) * 2f,
            Position = target - new Vector2(half, half),
            PivotOffset = new Vector2(half, half),
            Scale = Vector2.One * 3f,
            Modulate = new Color(1f, 1f, 1f, 0f),
            ZIndex = 6,
        };
        seal.Paint = (on, s) => DrawWinSeal(on, art[2], new Rect2(Vector2.Zero, s));
        _top.AddChild(seal);
        var fall = seal.CreateTween().SetParallel();
        fall.TweenProperty(seal, "scale", Vector2.One, 0.22).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        fall.TweenProperty(seal, "modulate:a", 1f, 0.12);
        await Seconds(0.22);
        Sound.Play("cut");
        // The count rises only after the 0.22 s fall, so the plaque shows its own seal as the
        // flying one lands. The flying seal then bounces, fades and frees itself on top.
        _shownWins[seat]++;
        _winsPlaques[seat]?.QueueRedraw();
        var grow = seal.CreateTween();
        grow.TweenProperty(seal, "scale", Vector2.One * 1.25f, 0.1);
        grow.TweenProperty(seal, "scale", Vector2.One, 0.12);
        grow.TweenProperty(seal, "modulate:a", 0f, 0.2);
        grow.TweenCallback(Callable.From(seal.QueueFree));
        await Seconds(0.35);
    }

    // The seal of a khabis rank, pinned to the corner of the card that                 carries it.
    private void Badge(CardSlot slot, Card card, bool onPile = false)
    {
        // Ranks that the rules do not mark as special get no badge.
        if (!Game.Rules.IsKhabis(card.Rank))
        {
            return;
        }
        // Pile cards use the pile size, so the badge stays 0.3 of whichever face width it sits on.
        var face = onPile ? PileSize : CardSize;
        var side = face.X * 0.3f;
        var badge = new Drawn
        {
            Name = "KhabisBadge",
            MouseFilter = MouseFilterEnum.Ignore,
            Size = new Vector2(side, side),
            Position = new Vector2(face.X * 0.03f, face.Y * 0.22f),
        };
        var rank = card.Rank;
        badge.Paint = (on, s) => DrawSeal(on, SealOf(rank), new Rect2(Vector2.Zero, s));
        slot.AddChild(badge);
    }

    private static void Unbadge(CardSlot slot)
    {
        var badge = slot.GetNodeOrNull("KhabisBadge");
        if (badge is null)
        {
            return;
        }
        // The renaming matters because a queued node stays in the tree until the frame ends.
        // Renaming it keeps a lookup from finding the dying badge and leaves the name free for a
        // new one.
        badge.Name = "KhabisBadgeGone";
        badge.QueueFree();
    }

    /// <summary>Stamped when the app leaves the foreground, read when it                 comes back.</summary>
    public override void _Notification(int what)
    {
        switch ((long)what)
        {
            case NotificationApplicationPaused:
                _pausedAt = Godot.Time.GetTicksMsec();
                break;
            case NotificationApplicationResumed:
                // Time away is in seconds, or zero when no pause was recorded: pausing at 10 000
                // ms and resuming at 70 000 ms gives 60.
                var away = _pausedAt == 0 ? 0.0 : (Godot.Time.GetTicksMsec() - _pausedAt) / 1000.0;
                // Resetting keeps a later resume from measuring against the same pause.
                _pausedAt = 0;
                // The hand is marked to start afresh only in a wired game that has no winner yet
                // and after at least AwayTooLong seconds away.
                if (Game is KhabisWired { Winner: null } && away >= AwayTooLong)
                {
                    _afresh = true;
                }
                _sinceLetGo = 3.0;
                break;
        }
    }

    /// <summary>How a wired table opens: who is away, who is a robot in                 another person's place, and the hand starting over if it was                 abandoned while the app was away.</summary>
    private void ShowWire()
    {
        // Does nothing for a game that is not wired; otherwise seats, return, sat-out state and
        // gestures are shown in that order.
        if (Game is not KhabisWired wired)
        {
            return;
        }
        ShowChairs(wired);
        ComeBack(wired);
        ShowSatOut(wired);
        ShowGestures(wired);
    }

    // Who is a robot in it, and who is away — both read off the wire.
    private void ShowChairs(KhabisWired wired)
    {
        for (var seat = 0; seat < Players; seat++)
        {
            // Seats without a plate are skipped.
            if (_plates[seat] is not { } plate)
            {
                continue;
            }
            var bot = wired.IsBot(seat);
            var away = wired.SatOut(seat);
            // A plate is only updated and redrawn when its robot or away flag actually changed.
            if (plate.IsBot != bot || plate.SatOut != away)
            {
                plate.IsBot = bot;
                plate.SatOut = away;
                plate.QueueRedraw();
            }
        }
    }
}
