using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// Shuffle, draw, gather and cut, played between deals as each moment reaches
/// the other seats.
///
/// Every table runs this exact sequence, so it lives here once rather than
/// beside each screen. It is choreography, not play: nothing in it is saved
/// and the rules never see it.
///
/// The quick cut is part of the shuffle. The held cut instead waits for the
/// player, which is why its cue is <see cref="AwaitingCut"/> rather than the
/// end of the piece.
/// </summary>
public sealed class Ceremony
{
    /// <summary>
    /// The number of cards the shuffle plays with. Stacks larger than this are squeezed into the
    /// same 24 levels by Level.
    /// </summary>
    const int Deep = 24;
    const double DrawSeconds = 2.6;
    const double WashHeld = 0.28;
    const double WashOpens = 0.42;
    const double WashGathers = 1.95;
    const double WashEnds = 2.4;
    const float WashTurns = 0.9f;
    const int ArchRounds = 2;
    const double ArchParting = 0.20;
    const double ArchRiffling = 0.34;
    const double ArchDrops = 0.08;
    const double ArchPushedAt = 0.68;
    const double ArchPushing = 0.28;
    const double ArchCloses = 0.005;
    const double ArchRound = 1.1;
    const double ArchTurning = 0.20;
    const float ArchSlope = 0.13f;
    /// <summary>
    /// The riffle Shuffle plays flat on the table. Its fields follow Riffling's order: two rounds,
    /// halves half a card apart, a 0.05 rad lean, the timings, -3 dB quiet and hop height.
    /// </summary>
    static readonly Riffling OnTheTable = new(2, 0.50f, 0.05f, 0.16, 0.22, 0.20, 0.62, -3f, 0.25f);

    /// <summary>
    /// How a riffle on the table is played: its rounds, how far the halves
    /// part and lean, its timings, its loudness and how high the cards hop.
    /// </summary>
    readonly record struct Riffling(
        int Rounds,
        float Apart,
        float Lean,
        double Parting,
        double Falling,
        double Landing,
        double Round,
        float Quiet,
        float Held);

    readonly Control _layer;
    readonly System.Collections.Generic.List<CardSlot> _cards = new();
    double _left;
    Vector2 _before;
    Vector2 _home;

    /// <summary>
    /// The size a card of the ceremony is drawn at.
    /// </summary>
    Vector2 _size = TableLayout.SmallCard;
    Tween? _washing;
    /// <summary>
    /// Bumped by Clear and Rest. Every delayed callback captures it first and does nothing if it
    /// has changed, so a stale tween cannot move cards of a newer ceremony.
    /// </summary>
    int _run;
    /// <summary>
    /// Height of one level of the stack. Play and Stand keep it at least WashTurns, so a small card
    /// still shows a visible stack.
    /// </summary>
    float _rise;

    /// <summary>
    /// How high a card at <paramref name="level"/> sits above the bottom of
    /// the stack.
    /// </summary>
    Vector2 Up(float level) => new(0, -_rise * level);

    /// <summary>
    /// The level of card <paramref name="i"/>: a stack larger than the
    /// shuffled pack is spread over the same height.
    /// </summary>
    float Level(int i) => _cards.Count > Deep ? i * 23f / (_cards.Count - 1) : i;

    /// <summary>
    /// Rotation in radians of the cut packet while it lies beside the pack.
    /// </summary>
    const float Askew = 0.07f;
    Words _words;
    Vector2 _drawnOut;
    const double SlidesOut = 0.35;
    const double LiesThere = 0.40;
    /// <summary>
    /// Delay per level between cards in Slide, so the stack moves as a trailing ribbon rather than
    /// a block.
    /// </summary>
    const double Trails = 0.003;

    public Ceremony(Control layer) => _layer = layer;
    /// <summary>
    /// HoldOut sets _left to double.MaxValue, so a held cut stays Running until CutNow gives it a
    /// real end time.
    /// </summary>
    public bool Running => _left > 0;

    /// <summary>
    /// The words the ceremony speaks for this game. Each game supplies
    /// <paramref name="Say"/> to show or announce them; the ceremony never
    /// knows which.
    ///
    /// <paramref name="Revealed"/> is called once the drawn cards are shown,
    /// and <paramref name="ChairsMove"/> is the time the dealing needs after
    /// the cards are gathered.
    /// </summary>
    public readonly record struct Words(
        string Shuffling,
        string Turning,
        string Drawn,
        string Dealing,
        double ChairsMove,
        System.Action<string> Say,
        System.Action Revealed);

    /// <summary>
    /// Called once per frame by the screen, not by the scene tree.
    ///
    /// Most of a ceremony is <see cref="Godot.Tween"/>s and they finish on
    /// their own, but a held cut waits for the player indefinitely. Returns
    /// true on the frame the ceremony ends.
    /// </summary>
    public bool Tick(double delta)
    {
        // Already finished or never started. This keeps the true return to the single frame the
        // countdown crosses zero.
        if (_left <= 0)
            return false;

        _left -= delta;
        if (_left > 0)
            return false;

        // On Tiles the stack stays squared on screen between hands. Otherwise it is removed.
        if (TableLayout.Tiles) Rest();
        else Clear();
        return true;
    }

    /// <summary>
    /// Called as the hand is left. Ends the ceremony outright: a card tweening
    /// on after its screen is gone is worse than one that stops.
    /// </summary>
    public void Clear()
    {
        foreach (var card in _cards)
            card.QueueFree();
        _cards.Clear();
        _left = 0;
        AwaitingCut = false;
        // Invalidates every pending callback that captured the old run.
        _run++;
        _washing?.Kill();
        _washing = null;
    }

    /// <summary>
    /// Plays the ceremony and returns when the chairs may move and when the
    /// dealing may begin.
    ///
    /// <paramref name="flips"/> is every card drawn to choose the dealer, in
    /// order and with the seat that drew it.
    ///
    /// Without a <paramref name="cutter"/> the pack is cut quickly as part of
    /// the shuffle. With one, the pack is held out to that seat and the
    /// ceremony waits for <see cref="CutNow"/>.
    /// </summary>
    public Timing Play(
        TableLayout layout,
        int dealer,
        System.Collections.Generic.IReadOnlyList<(int Seat, Card Card)> flips,
        Words words,
        int? cutter = null)
    {
        // Starts from an empty stack and a new run, so callbacks from a ceremony cut short cannot
        // touch this one.
        Clear();
        _size = TableLayout.Tiles ? layout.Card : TableLayout.SmallCard;
        // _rise must be set before Shuffle creates cards, because New uses it for each card's
        // thickness.
        _rise = Mathf.Max(WashTurns, _size.Y * 0.00825f);

        var pack = layout.PackAt(dealer);
        // Recorded so a later Stand call can tell whether the place has changed.
        _stands = pack - _size / 2;
        // The quick cut is played only when no seat will hold a cut.
        double t = Shuffle(layout, pack, TableLayout.Tiles ? Vector2.Right : TableLayout.PackSideways(dealer), cutter == null);

        Say(0, words, words.Shuffling);

        if (flips.Count == 0)
        {
            // With no draw for dealer, a held cut follows the shuffle directly.
            if (cutter is { } who)
                return HoldOut(layout, pack, who, t, words);

            // With neither a draw nor a held cut, "Dealing" is said 0.2 s before the end, and
            // chairs and dealing share one time.
            t += 0.3;
            Say(t - 0.2, words, words.Dealing);
            _left = t;
            return new Timing(t, t);
        }

        Say(t, words, words.Turning);
        t = Draw(layout, pack, flips, t);

        Say(t, words, words.Drawn);
        At(t, words.Revealed);
        t += 0.7;

        // Gather uses the final order of _cards, which now holds the 24 pack cards followed by one
        // card per flip.
        Gather(pack, t);
        t += 0.45;
        double chairs = t;
        Say(t, words, words.Dealing);

        if (cutter is { } cut)
        {
            // The cut is offered only after the chairs have had ChairsMove to move. The returned
            // Chairs time is still when they may start.
            var timing = HoldOut(layout, pack, cut, t + words.ChairsMove, words);
            return timing with { Chairs = chairs };
        }

        _left = t + words.ChairsMove;
        return new Timing(chairs, _left);
    }

    /// <summary>
    /// Returns the time at which the shuffle ends, counted from the start of the ceremony.
    /// </summary>
    double Shuffle(TableLayout layout, Vector2 pack, Vector2 sideways, bool cut)
    {
        var home = pack - _size / 2;
        for (int i = 0; i < Deep; i++)
            New(_size);

        // Only Wash starts at zero. Each later step begins at the time the previous one returns,
        // plus a short gap.
        double t = Wash(layout, pack);
        t = Bridge(home, sideways, t + 0.1, OnTheTable);
        t = Arch(home, sideways, t + 0.08);
        return cut ? Cut(home, sideways, t) : t;
    }

    /// <summary>
    /// Spreads the pack face down over the table, swirls it and gathers it
    /// back onto the pack.
    /// </summary>
    double Wash(TableLayout layout, Vector2 pack)
    {
        var size = _size;
        var centre = layout.TableCentre;
        var cards = _cards.ToArray();
        // Captured so the tween body can detect that Clear or Rest has ended this ceremony.
        int run = _run;
        var axes = layout.RingAxes;
        // The swirl's half-widths. Each is clamped from below so a small table ring still spreads
        // the cards at least a card wide and a little tall.
        var reach = new Vector2(
            Mathf.Max(axes.X * 0.82f - size.X * 0.5f, size.X),
            Mathf.Max(axes.Y * 0.8f - size.Y * 0.45f, size.Y * 0.12f));

        var angles = new float[Deep];
        var rims = new float[Deep];
        var lies = new float[Deep];
        var spins = new float[Deep];
        var sways = new float[Deep];
        for (int i = 0; i < Deep; i++)
        {
            // 11 shares no factor with 24, so spot runs through every value 0..23 exactly once.
            int spot = i * 11 % Deep;
            // Consecutive spots turn by about 2.4 rad, and the radius grows with the square root
            // of the spot. Together this spreads the cards evenly over the oval instead of
            // bunching them at the middle.
            angles[i] = spot * 2.39996f;
            rims[i] = Mathf.Sqrt((spot + 0.5f) / Deep) * 0.82f;
            // Chance is a fixed function of its arguments, so every wash plays the same scatter.
            lies[i] = (Chance(i, 1) - 0.5f) * Mathf.Tau;
            // Alternate cards spin in opposite directions, each by 0.35 to 0.95 of a turn.
            spins[i] = (i % 2 == 0 ? 1f : -1f) * (0.35f + 0.6f * Chance(i, 2)) * Mathf.Tau;
            sways[i] = Chance(i, 3);
            cards[i].Position = pack - size / 2 + Up(i);
            cards[i].Modulate = new Color(1f, 1f, 1f, 0f);
            _layer.CreateTween().TweenProperty(cards[i], "modulate:a", 1f, 0.15);
        }

        bool packed = false;
        _washing = _layer.CreateTween();
        _washing.TweenMethod(Callable.From<float>(t =>
        {
            if (run != _run)
                return;

            float gathered = Eased((t - WashGathers) / (WashEnds - WashGathers));
            // Once the cards are mostly gathered, every shadow but the bottom card's is dropped.
            // The stack then throws one shadow, as in Gather and Square.
            if (gathered > 0.7f && !packed)
            {
                packed = true;
                for (int i = 1; i < Deep; i++)
                    Shadowed(cards[i], false);
            }

            float swirl = (float)Mathf.Clamp((t - WashHeld) / 2.12, 0, 1);
            float turn = 5.6548667f * (0.5f - 0.5f * Mathf.Cos(Mathf.Pi * swirl));
            float spun = (float)Mathf.Clamp((t - WashHeld) / 1.67, 0, 1);

            for (int k = 0; k < Deep; k++)
            {
                // Each card starts to open 4 ms after the one below it. The cubic ease-out makes
                // the spread fast at first.
                float opened = 1f - Mathf.Pow(1f - (float)Mathf.Clamp((t - WashHeld - k * 0.004) / WashOpens, 0, 1), 3f);
                float spread = opened * (1f - gathered);
                float rim = rims[k] * (1f + 0.15f * Mathf.Sin(Mathf.Tau * (0.8f * t + sways[k]))) * spread;
                float angle = angles[k] + turn * (1.3f - 0.6f * rims[k]);
                // Lerps between the pack (spread 0) and a point on the oval around the table
                // centre (spread 1). The stack offset Up(k) fades out as the cards spread.
                cards[k].Position = pack + (centre - pack) * spread
                    + new Vector2(Mathf.Cos(angle) * reach.X, Mathf.Sin(angle) * reach.Y) * rim
                    + Up(k) * (1f - spread) - size / 2;
                cards[k].Air = 0.3f * spread * (0.5f + 0.5f * Mathf.Sin(Mathf.Tau * (1.1f * t + sways[k])));
                // While gathering, the rotation is wrapped into [-pi, pi] before it eases to zero,
                // so each card unwinds the short way instead of spinning back through its whole
                // turn.
                cards[k].Rotation = t < WashGathers
                    ? (lies[k] + spins[k] * spun) * opened
                    : Mathf.Wrap(lies[k] + spins[k], -Mathf.Pi, Mathf.Pi) * (1f - gathered);
            }
        }), 0.0, WashEnds, WashEnds);
        // Runs when the wash ends and snaps every card exactly onto the pack, leaving no float
        // error before the riffle.
        _washing.TweenCallback(Callable.From(() =>
        {
            if (run != _run)
                return;
            for (int i = 0; i < Deep; i++)
            {
                cards[i].Position = pack - size / 2 + Up(i);
                cards[i].Rotation = 0f;
                cards[i].Air = 0f;
            }
        }));

        // If there is no dedicated wash sound, six soft deal sounds are played in its place,
        // alternating between -8 and -10 dB.
        if (Sound.Has("wash"))
        {
            Sound.Later("wash", WashHeld, 0f);
        }
        else
        {
            for (int i = 0; i < 6; i++)
                Sound.Later("deal", 0.32 + i * 0.27, -8f - i % 2 * 2f);
        }

        return WashEnds;
    }

    /// <summary>
    /// Riffles the two halves of the pack into each other flat on the table.
    /// </summary>
    double Bridge(Vector2 home, Vector2 sideways, double at, Riffling how)
    {
        // Without Tiles the card size is not used. 46 px is scaled so that an Apart of 0.62 gives
        // exactly 46 px.
        float apart = TableLayout.Tiles ? _size.X * how.Apart : 46f * how.Apart / 0.62f;
        // The falls are spread over Falling in Riffle order. With Falling 0.22, each slot is about
        // 9 ms after the one before.
        double drop = how.Falling / Deep;
        for (int round = 0; round < how.Rounds; round++)
        {
            Sound.Later("shuffle", at, how.Quiet);
            Sound.Later("riffle", at + how.Parting + how.Falling * 0.6, how.Quiet);

            // The bottom card of the upper half is the lowest card once the halves part, so it
            // throws the shadow for the round.
            var upper = _cards[12];
            At(at, () => Shadowed(upper, true));
            At(at + how.Round - 0.05, () => Shadowed(upper, false));

            for (int i = 0; i < Deep; i++)
            {
                var slot = _cards[i];
                float side = i < 12 ? 1f : -1f;
                // Both halves stand at levels 0..11, side by side.
                var half = home + sideways * (side * apart) + Up(i % 12);
                double falls = Riffle(i) * drop;
                // The hop lasts through the parting, the wait for this card's turn and its
                // landing.
                slot.Hop(how.Parting + falls + how.Landing, at, how.Held);

                var tween = _layer.CreateTween();
                tween.TweenProperty(slot, "position", half, how.Parting)
                    .SetDelay(at).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                tween.Parallel().TweenProperty(slot, "rotation", side * how.Lean, how.Parting)
                    .SetDelay(at).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
                // Chained after the parting, so SetDelay(falls) counts from the end of the
                // parting. Cards drop back in Riffle order to level i.
                tween.TweenProperty(slot, "position", home + Up(i), how.Landing)
                    .SetDelay(falls).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
                tween.Parallel().TweenProperty(slot, "rotation", 0f, how.Landing)
                    .SetDelay(falls).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.In);
            }

            at += how.Round;
        }
        return at;
    }

    /// <summary>
    /// Riffles the halves in the air, bent into an arch, and pushes them
    /// together.
    /// </summary>
    double Arch(Vector2 home, Vector2 sideways, double at)
    {
        float tall = _size.Y;
        var across_ = new Vector2(-sideways.Y, sideways.X);
        float facing = sideways.Angle();
        int run = _run;

        for (int round = 0; round < ArchRounds; round++)
        {
            // The order is recomputed each round, because _cards is replaced with the woven order
            // at the end of the round.
            var cards = _cards.Take(Deep).ToArray();
            var woven = new CardSlot[Deep];
            // woven is bottom-to-top in the order the cards land.
            for (int i = 0; i < Deep; i++)
                woven[Riffle(i)] = cards[i];

            Sound.Later("shuffle", at, 0f);
            Sound.Later("riffle", at + ArchParting, 0f);
            Sound.Later("deal", at + ArchPushedAt, -7f);

            var upper = cards[12];
            At(at, () => Shadowed(upper, true));
            At(at + ArchPushedAt + ArchPushing, () => Shadowed(upper, false));
            // The scene order is fixed just before the first card drops. This way later cards draw
            // over earlier ones as they land. The woven order reuses the children positions the 24
            // cards already hold.
            At(at + ArchParting - 0.01, () =>
            {
                if (run != _run)
                    return;
                int lowest = cards.Min(card => card.GetIndex());
                for (int i = 0; i < Deep; i++)
                    _layer.MoveChild(woven[i], lowest + i);
            });

            for (int i = 0; i < Deep; i++)
            {
                var slot = cards[i];
                float side = i < 12 ? 1f : -1f;
                int lands = Riffle(i);
                float tilt = facing - side * 1.4407964f;
                float across = facing - side * Mathf.Pi / 2f;
                var bent = Vector2.Down.Rotated(tilt);
                var half = home + sideways * (side * tall * 0.37f) + across_ * (tall * 0.04f);
                double drops = at + ArchParting + lands * (ArchRiffling / Deep);

                // From the second round on, each card snaps to the facing the previous push left
                // it at before it parts again.
                if (round > 0)
                {
                    At(at, () =>
                    {
                        if (run == _run && GodotObject.IsInstanceValid(slot))
                            slot.Rotation = across;
                    });
                }

                Move(slot, "position", half + bent * (tall * ArchSlope) + Up(i % 12), ArchParting, at + 0.01, Tween.EaseType.Out);
                Move(slot, "rotation", tilt, ArchParting, at + 0.01, Tween.EaseType.Out);
                Raise(slot, 0f, 0.85f, ArchParting, at);
                Bow(slot, 0f, 1f, ArchParting, at);

                // Each card drops to its woven level in turn, ArchRiffling / Deep apart.
                Move(slot, "position", half + Up(lands), ArchDrops, drops, Tween.EaseType.In);
                Raise(slot, 0.85f, 0f, ArchDrops, drops);
                Bow(slot, 1f, 0.45f, ArchDrops, drops);

                // Cards are pushed together from the bottom up, ArchCloses apart.
                double pushed = at + ArchPushedAt + lands * ArchCloses;
                Bow(slot, 0.45f, 1f, 0.07, at + ArchPushedAt - ArchDrops);
                Move(slot, "position", home + Up(lands), ArchPushing, pushed, Tween.EaseType.InOut);
                Move(slot, "rotation", across, ArchPushing, pushed, Tween.EaseType.InOut);
                Bow(slot, 1f, 0f, ArchPushing, pushed);
                slot.Hop(ArchPushing, pushed, 0.7f);
            }

            // Only the first 24 entries are rewritten. The order of any cards past them is left as
            // it was.
            for (int i = 0; i < Deep; i++)
                _cards[i] = woven[i];
            at += ArchRound;
        }

        // After pushing, the cards lie along the facing turned a quarter turn. If that is not a
        // multiple of half a turn, they are turned back to 0 over ArchTurning.
        float turned = facing - Mathf.Pi / 2f;
        // A wrap into [-pi/2, pi/2) that comes out as zero means 0 and pi. A card turned by half a
        // turn looks the same, so it is simply set to 0 without a tween.
        bool turns = !Mathf.IsZeroApprox(Mathf.Wrap(turned, -Mathf.Pi / 2f, Mathf.Pi / 2f));
        foreach (var slot in _cards.Take(Deep))
        {
            At(at, () =>
            {
                if (run == _run && GodotObject.IsInstanceValid(slot))
                    slot.Rotation = turns ? turned : 0f;
            });
            if (turns)
                Move(slot, "rotation", 0f, ArchTurning - 0.02, at + 0.01, Tween.EaseType.InOut);
        }

        return at + ArchTurning;
    }

    /// <summary>
    /// True while the pack is held out and waits for the player to cut.
    /// </summary>
    public bool AwaitingCut { get; private set; }

    /// <summary>
    /// Where the pack rests before a held cut, for a button that ought to be
    /// where it is.
    /// </summary>
    public Rect2 PackBefore => new(_before, _size);

    /// <summary>
    /// Slides the pack to the cutter's drawn-card place and waits there. The ceremony ends only
    /// through CutNow, Clear or Rest.
    /// </summary>
    Timing HoldOut(TableLayout layout, Vector2 pack, int cutter, double at, Words words)
    {
        _home = pack - _size / 2;
        _before = layout.DrawnCard(cutter) - _size / 2;
        _words = words;
        var onto = layout.DrawnCard(cutter) - layout.TableCentre;
        // Seat 0, and any place at the table centre itself, push the packet straight down. This
        // also avoids normalizing a zero vector.
        _drawnOut = cutter == 0 || onto.LengthSquared() < 1
            ? Vector2.Down
            : onto.Normalized();

        Slide(_before, at, SlidesOut);
        Sound.Later("deal", at, -6);

        int run = _run;
        // The count-out waits until the slide has settled. Only then can Lift and CutNow act.
        At(at + SlidesOut + 0.069 + 0.05, () =>
        {
            if (run != _run)
                return;
            CountOut();
            AwaitingCut = true;
        });
        // Keeps Running true and Tick from ending the ceremony while the player decides.
        _left = double.MaxValue;
        return new Timing(at, _left);
    }

    /// <summary>
    /// Slides every level to <paramref name="to"/>, each a little after the
    /// one below it.
    /// </summary>
    void Slide(Vector2 to, double at, double seconds)
    {
        for (int i = 0; i < _cards.Count; i++)
            _layer.CreateTween().TweenProperty(_cards[i], "position", to + Up(Level(i)), seconds)
                .SetDelay(at + Trails * Level(i)).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.InOut);
    }

    /// <summary>
    /// Lays the fifty-two back on an exact count of fifty-two.
    /// </summary>
    void CountOut()
    {
        while (_cards.Count > 52)
        {
            _cards[^1].QueueFree();
            _cards.RemoveAt(_cards.Count - 1);
        }
        while (_cards.Count < 52)
            New(_size);

        for (int i = 0; i < _cards.Count; i++)
        {
            var card = _cards[i];
            card.Position = _before + Up(Level(i));
            card.Rotation = 0f;
            card.FaceDown = true;
            // Every card takes the thickness of one level of the squeezed stack, 23 / 51 of _rise.
            card.Thick = _rise * Level(1);
            card.Shadow = i == 0;
            card.Repaint();
        }
    }

    /// <summary>
    /// Where the cut packet lies: just past the pack, away from the middle
    /// of the table.
    /// </summary>
    Vector2 DrawnPile => _before + _drawnOut * (_size.Y * 1.04f);

    /// <summary>
    /// How many of the cards on the table a packet of <paramref name="cards"/>
    /// out of fifty-two is.
    ///
    /// Kept to between two and all but two.
    /// </summary>
    int PacketOf(int cards) =>
        Mathf.Clamp(Mathf.RoundToInt(cards * _cards.Count / 52f), 2, _cards.Count - 2);

    /// <summary>
    /// Lifts a packet of <paramref name="cards"/> toward the cut pile while
    /// the player drags, with the cards partly lifted easing in between.
    /// </summary>
    public void Lift(float cards)
    {
        // Ignored outside a held cut, so stray drags after CutNow do nothing.
        if (!AwaitingCut)
            return;
        // Fractional, so the top partly lifted card can sit between the pack and the pile.
        float held = Mathf.Clamp(cards * _cards.Count / 52f, 0, _cards.Count - 2f);
        int whole = Mathf.CeilToInt(held);
        var pile = DrawnPile;
        for (int i = 0; i < _cards.Count; i++)
        {
            if (i < whole)
            {
                float part = Mathf.Clamp(held - i, 0, 1);
                // The smoothstep eases each partly lifted card in and out of the pile. For
                // example, held 3.5 moves cards 0..2 fully and card 3 halfway.
                _cards[i].Position = _before.Lerp(pile + Up(Level(i)), part * part * (3 - 2 * part));
            }
            else
            {
                // The remaining cards drop by the height of the cards lifted away.
                _cards[i].Position = _before + Up(Level(i) - Level(1) * held);
            }

            // Shadows go on the bottom card and on the first card left behind, since each of them
            // now starts a stack.
            bool opens = i == 0 || (whole > 0 && i == whole);
            if (_cards[i].Shadow != opens)
                Shadowed(_cards[i], opens);
        }
    }

    /// <summary>
    /// Carries the cut out: a packet of <paramref name="cards"/> leaves the
    /// pack and is put back on top of the rest.
    /// </summary>
    public void CutNow(int cards)
    {
        // Only the first call during a held cut acts. AwaitingCut is cleared at once, so a
        // repeated call does nothing.
        if (!AwaitingCut)
            return;
        AwaitingCut = false;
        int run = _run;

        double ceremonyEnds;
        // Exactly zero is a cut of nothing. Any other count, even 1, is clamped by PacketOf to at
        // least 2.
        if (cards == 0)
        {
            // A cut of nothing: the pack squares up and is tapped twice.
            for (int i = 0; i < _cards.Count; i++)
                _cards[i].Position = _before + Up(Level(i));
            for (int strike = 0; strike < 2; strike++)
            {
                Sound.Later("tap", 0.10 + strike * 0.30, -2);
                foreach (var card in _cards)
                {
                    // Scales about the card's centre, so the tap shrinks the card in place.
                    card.PivotOffset = _size / 2;
                    var shake = _layer.CreateTween();
                    shake.TweenProperty(card, "scale", new Vector2(0.86f, 0.86f), 0.10)
                        .SetDelay(0.10 + strike * 0.30);
                    shake.TweenProperty(card, "scale", Vector2.One, 0.14);
                }
            }
            ceremonyEnds = 0.85;
        }
        else
        {
            // The packet comes off the front of the list and ends up at its
            // back, above the rest.
            var packet = _cards.Take(PacketOf(cards)).ToArray();
            var rest = _cards.Skip(packet.Length).ToArray();
            var pile = DrawnPile;

            Shadowed(packet[0], true);
            // PacketOf leaves at least two cards, so rest[0] exists.
            Shadowed(rest[0], true);

            Sound.Later("cut", 0, 0);
            for (int i = 0; i < packet.Length; i++)
            {
                Move(packet[i], "position", pile + Up(Level(i)), 0.26, i * 0.004, Tween.EaseType.Out);
                Move(packet[i], "rotation", Askew, 0.26, i * 0.004, Tween.EaseType.Out);
            }

            // What is left settles down to the bottom of the pack.
            for (int i = 0; i < rest.Length; i++)
                _layer.CreateTween().TweenProperty(rest[i], "position", _before + Up(Level(i)), 0.14)
                    .SetDelay(0.16).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);

            Sound.Later("deal", 0.28, -10);
            // Before the packet slides back, it is moved to the end of the layer's children so it
            // draws above the rest.
            At(0.36, () =>
            {
                if (run != _run)
                    return;
                foreach (var was in packet)
                    _layer.MoveChild(was, -1);
            });

            // The list order is changed now, so the later tweens index levels against the new
            // order.
            _cards.Clear();
            _cards.AddRange(rest);
            _cards.AddRange(packet);

            for (int i = 0; i < packet.Length; i++)
            {
                var slide = _layer.CreateTween();
                slide.TweenProperty(packet[i], "position", _before + Up(Level(rest.Length + i)), 0.36)
                    .SetDelay(0.38).SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.InOut);
                slide.Parallel().TweenProperty(packet[i], "rotation", 0f, 0.36)
                    .SetDelay(0.38).SetTrans(Tween.TransitionType.Cubic)
                    .SetEase(Tween.EaseType.InOut);
                packet[i].Hop(0.36, 0.38, 0.6f);
            }

            // The packet is back on the pack, and the whole pack is tapped square.
            At(0.74, () => Shadowed(packet[0], false));
            Sound.Later("tap", 0.72, -9);
            foreach (var card in _cards)
            {
                card.PivotOffset = _size / 2;
                var shake = _layer.CreateTween();
                shake.TweenProperty(card, "scale", new Vector2(0.965f, 0.965f), 0.07).SetDelay(0.73);
                shake.TweenProperty(card, "scale", Vector2.One, 0.12);
            }

            ceremonyEnds = 1.05;
        }

        // After the cut, the stack trails back to the pack's place beside the dealer.
        Slide(_home, ceremonyEnds, LiesThere);

        ceremonyEnds += 0.7;
        // "Dealing" is said 0.2 s before the end, as in Play.
        Say(ceremonyEnds - 0.2, _words, _words.Dealing);
        _left = ceremonyEnds;
    }

    /// <summary>
    /// How many cards of the stack lie on the table, or <c>0</c> while the
    /// ceremony is running.
    /// </summary>
    public int Lying => Running ? 0 : _cards.Count;

    /// <summary>
    /// How much of each card shows above the one below it in a stack of
    /// fifty-two.
    /// </summary>
    float Leaf => _rise * 23f / 51f;

    /// <summary>
    /// Stops whatever is still animating and squares the whole pack where it
    /// stands.
    /// </summary>
    void Rest()
    {
        // Same teardown as Clear, but the cards are kept and squared instead of freed.
        _left = 0;
        AwaitingCut = false;
        _run++;
        _washing?.Kill();
        _washing = null;
        Square(52);
    }

    /// <summary>
    /// Lays the stack out at the pack's place on <paramref name="layout"/>,
    /// at <paramref name="cards"/> cards or at its present count.
    /// </summary>
    public void Stand(TableLayout layout, int? cards = null)
    {
        // Never moves cards mid-ceremony. With nothing on the table and no count requested, there
        // is nothing to lay out.
        if (Running || (cards == null && _cards.Count == 0))
            return;
        var size = layout.Card;
        // The stack stands at seat 0's pack place, not the last dealer's.
        var stands = layout.PackAt(0) - size / 2;
        // Nothing to do when neither the size nor the place has changed.
        if (cards == null && _size == size && _stands.IsEqualApprox(stands))
            return;

        _size = size;
        _rise = Mathf.Max(WashTurns, size.Y * 0.00825f);
        _stands = stands;

        // An explicit count always re-lays the stack, even when the place has not changed.
        Square(cards ?? _cards.Count);
    }

    Vector2 _stands;

    /// <summary>
    /// Lays out <paramref name="count"/> cards face down as one square stack
    /// at the pack's place.
    /// </summary>
    void Square(int count)
    {
        while (_cards.Count > count)
        {
            _cards[^1].QueueFree();
            _cards.RemoveAt(_cards.Count - 1);
        }

        while (_cards.Count < count)
            New(_size);

        for (int i = 0; i < _cards.Count; i++)
        {
            var card = _cards[i];
            card.Size = _size;
            // Uses the fixed Leaf spacing rather than Level, so any count keeps the 52-card
            // spacing.
            card.Position = _stands + new Vector2(0, -Leaf * i);
            card.Rotation = 0;
            card.Scale = Vector2.One;
            card.Modulate = Colors.White;
            card.Visible = true;
            card.Air = 0f;
            card.Bend = 0f;
            card.FaceDown = true;
            card.Thick = Leaf;
            card.Shadow = i == 0;
            card.Repaint();
        }
    }

    /// <summary>
    /// Takes the top card off the stack.
    /// </summary>
    /// <returns>
    /// The middle of the card taken, or nothing while the ceremony runs or
    /// the stack is empty.
    /// </returns>
    public Vector2? TakeTop()
    {
        // The top of the stack is the last entry in _cards.
        if (Running || _cards.Count == 0)
            return null;
        var was = _cards[^1];
        _cards.RemoveAt(_cards.Count - 1);
        var center = was.Position + _size / 2;
        was.QueueFree();
        return center;
    }

    /// <summary>
    /// Fades the stack out.
    /// </summary>
    public void PutAway()
    {
        if (Running) return;
        foreach (var card in _cards)
        {
            var fade = _layer.CreateTween();
            fade.TweenProperty(card, "modulate:a", 0f, 0.25);
            fade.TweenCallback(Callable.From(card.QueueFree));
        }
        _cards.Clear();
    }

    /// <summary>
    /// Moves the stack as one pile onto <paramref name="to"/> at
    /// <paramref name="size"/>, then calls <paramref name="landed"/> and
    /// frees the cards.
    /// </summary>
    public void PutAway(Vector2 to, Vector2 size, double seconds, System.Action landed)
    {
        if (Running || _cards.Count == 0)
        {
            landed();
            return;
        }

        var scale = size / _size;
        // _cards is emptied before the tween, so Stand, TakeTop and Lying no longer see these
        // cards while they fly. They are freed only after landed runs.
        var gone = _cards.ToArray();
        // They are out of the pack's keeping from the instant they move.
        _cards.Clear();
        var tween = _layer.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.InOut);
        for (int i = 0; i < gone.Length; i++)
        {
            // The top card lands at to. Lower cards sit below it by one _rise each, scaled to the
            // new size.
            float level = (gone.Length - 1 - i) * _rise * scale.Y;
            tween.TweenProperty(gone[i], "position", to + new Vector2(0, level), seconds);
            tween.TweenProperty(gone[i], "scale", scale, seconds);
            tween.TweenProperty(gone[i], "rotation", 0f, seconds);
        }
        tween.Chain().TweenCallback(Callable.From(() =>
        {
            landed();
            foreach (var card in gone)
                card.QueueFree();
        }));
    }

    /// <summary>
    /// Checks the slot first, because delayed callers can run after the slot has been freed.
    /// </summary>
    static void Shadowed(CardSlot slot, bool throws)
    {
        if (!GodotObject.IsInstanceValid(slot))
            return;

        slot.Shadow = throws;
        slot.QueueRedraw();
    }

    static float Chance(int i, int which)
    {
        // A sine hash returns a fixed value in [0, 1) for each pair of arguments.
        float n = Mathf.Sin(i * 12.9898f + which * 78.233f) * 43758.545f;
        return n - Mathf.Floor(n);
    }

    static float Eased(double along)
    {
        float t = (float)Mathf.Clamp(along, 0, 1);
        // Cubic ease-in-out: slow at both ends, with 0.5 mapping to 0.5.
        return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
    }

    double Draw(TableLayout layout, Vector2 pack, System.Collections.Generic.IReadOnlyList<(int Seat, Card Card)> flips, double at)
    {
        var card = _size;
        // For example, 4 flips would give 0.65 s each and are clamped to 0.17, while 30 flips give
        // about 0.087.
        var pause = Mathf.Clamp(DrawSeconds / flips.Count, 0.07, 0.17);

        // How many cards each seat has drawn so far.
        var heaps = new int[4];

        for (int n = 0; n < flips.Count; n++)
        {
            var (seat, held) = flips[n];

            // A fresh slot for each flip, starting on top of the pack.
            var slot = New(card);
            slot.Card = held;
            slot.Position = pack - card / 2 + Up(Deep - 1);

            int depth = heaps[seat]++;
            // Each further card a seat draws is offset a little along that seat's side. A small
            // fixed jitter, from -2 to 2 hundredths of a card width, keeps the pile from looking
            // machine-stacked.
            var lay = TableLayout.PackSideways(seat) * (card.X * 0.035f * depth)
                + new Vector2((n * 5 + seat) % 5 - 2, (n * 3 + seat) % 5 - 2) * (card.X * 0.01f);
            var rests = layout.DrawnCard(seat) + lay - card / 2;
            // A fixed tilt in 1.6-degree steps, between -8 and +8 degrees.
            float turned = Mathf.DegToRad(((n * 7 + seat * 3) % 11 - 5) * 1.6f);

            double when = at + n * pause;
            // Hidden until its turn, so the card does not sit on the pack before it is drawn.
            slot.Visible = false;
            At(when, () => slot.Visible = true);

            var out_ = _layer.CreateTween();
            out_.TweenProperty(slot, "position", rests, pause * 1.7)
                .SetDelay(when).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);
            out_.Parallel().TweenProperty(slot, "rotation", turned, pause * 1.7)
                .SetDelay(when).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.Out);

            // The card folds to an edge, turns face up, and unfolds.
            var flip = _layer.CreateTween();
            // The face is swapped while the card is edge-on, at 0.04 width, so the swap is not
            // seen.
            flip.TweenProperty(slot, "scale", new Vector2(0.04f, 1f), 0.09).SetDelay(when + pause * 1.1);
            flip.TweenCallback(Callable.From(() =>
            {
                slot.FaceDown = false;
                slot.Repaint();
            }));
            flip.TweenProperty(slot, "scale", Vector2.One, 0.11);
        }

        // Ends LiesThere after the last flip starts, leaving the drawn cards visible for a moment.
        return at + (flips.Count - 1) * pause + LiesThere;
    }

    void Move(CardSlot slot, string what, Variant to, double seconds, double at, Tween.EaseType ease)
    {
        _layer.CreateTween().TweenProperty(slot, what, to, seconds).SetDelay(at)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(ease);
    }

    void Bow(CardSlot slot, float from, float to, double seconds, double at)
    {
        _layer.CreateTween().TweenMethod(Callable.From<float>(bend =>
        {
            if (GodotObject.IsInstanceValid(slot))
                slot.Bend = bend;
        }), from, to, seconds).SetDelay(at);
    }

    void Raise(CardSlot slot, float from, float to, double seconds, double at)
    {
        _layer.CreateTween().TweenMethod(Callable.From<float>(air =>
        {
            if (GodotObject.IsInstanceValid(slot))
                slot.Air = air;
        }), from, to, seconds).SetDelay(at);
    }

    /// <summary>
    /// Bottom to top: upper halves on the odd, lower halves on the even.
    /// </summary>
    static int Riffle(int i) => i >= 12 ? (i - 12) * 2 + 1 : i * 2;

    /// <summary>
    /// The quick cut. It reorders _cards so the former upper half is now at the bottom.
    /// </summary>
    double Cut(Vector2 home, Vector2 sideways, double at)
    {
        var pile = home + sideways * (_size.X * 1.08f);
        int run = _run;

        // The upper twelve are taken off to the side, and the lower twelve
        // are then put on top of them.
        var lower = _cards.Take(12).ToArray();
        var upper = _cards.Skip(12).Take(12).ToArray();

        Sound.Later("shuffle", at, -4f);
        At(at, () => Shadowed(upper[0], true));
        for (int i = 0; i < upper.Length; i++)
            _layer.CreateTween().TweenProperty(upper[i], "position", pile + Up(i), 0.2)
                .SetDelay(at).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);

        _cards.Clear();
        _cards.AddRange(upper);
        _cards.AddRange(lower);

        At(at + 0.22, () =>
        {
            if (run != _run)
                return;
            // Runs after the upper half has slid clear. The upper cards are placed in the children
            // order where the lower half began, so they draw beneath it.
            int index = lower[0].GetIndex();
            for (int i = 0; i < upper.Length; i++)
                _layer.MoveChild(upper[i], index + i);
        });

        for (int i = 0; i < lower.Length; i++)
        {
            _layer.CreateTween().TweenProperty(lower[i], "position", pile + Up(12 + i), 0.22)
                .SetDelay(at + 0.24).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.InOut);
            lower[i].Hop(0.22, at + 0.24, 0.45f);
        }

        At(at + 0.46, () => Shadowed(lower[0], false));

        for (int i = 0; i < _cards.Count; i++)
            _layer.CreateTween().TweenProperty(_cards[i], "position", home + Up(i), 0.2)
                .SetDelay(at + 0.5).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.InOut);
        // Ends when the final slide back to home is finished.
        return at + 0.5 + 0.22;
    }

    void Gather(Vector2 pack, double at)
    {
        var card = _size;
        var bottom = _cards[0];
        // Gathers every card, the flipped ones included, into one stack.
        for (int i = 0; i < _cards.Count; i++)
        {
            var slot = _cards[i];
            var gather = _layer.CreateTween();
            gather.TweenProperty(slot, "position", pack - card / 2 + Up(Level(i)), 0.3)
                .SetDelay(at).SetTrans(Tween.TransitionType.Cubic)
                .SetEase(Tween.EaseType.InOut);
            // Runs in parallel with the move. The scale tween is the shorter of the two, so the
            // card is edge-on when the callback turns it face down.
            gather.Parallel().TweenProperty(slot, "scale", new Vector2(0.04f, 1f), 0.22).SetDelay(at);
            gather.Parallel().TweenProperty(slot, "rotation", 0f, 0.3).SetDelay(at);
            gather.TweenCallback(Callable.From(() =>
            {
                slot.FaceDown = true;
                // Only the bottom card draws the pack's shadow.
                slot.Shadow = slot == bottom;
                slot.Repaint();
            }));
            gather.TweenProperty(slot, "scale", Vector2.One, 0.1);
        }
    }

    void Say(double at, Words words, string line) => At(at, () => words.Say(line));

    void At(double when, System.Action what)
    {
        var tween = _layer.CreateTween();
        // Zero or negative times skip the interval, and the action runs on the tween's first step.
        if (when > 0)
            tween.TweenInterval(when);
        tween.TweenCallback(Callable.From(what));
    }

    CardSlot New(Vector2 size)
    {
        // Ignores the mouse, so the ceremony's cards never block input on the table beneath them.
        var card = new CardSlot { Size = size, FaceDown = true, Thick = _rise, MouseFilter = Control.MouseFilterEnum.Ignore };
        _layer.AddChild(card);
        _cards.Add(card);
        return card;
    }
}
