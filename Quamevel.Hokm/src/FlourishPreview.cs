/*
 * A Godot control that loops an animated sample trick. Four card slots slide in face down from
 * beyond the edges, flip and settle at their seats one after another, then the winning card is
 * lifted and enlarged, and finally all are gathered and faded before the round restarts. Again
 * builds each round, and every tween callback checks the run number it captured, so a newer round
 * or leaving the tree silences older callbacks. Three stacked full-size layers hold the trick's
 * under-effects, the slots and the over-effects, while a FlourishTrick receives the landing and
 * taking events. Setting the card or the families, or resizing, restarts the round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// The flourish square as a stage: the felt oval, and a sample trick played onto it card by
/// card, the winning card lifted at the end. Each round shows the next of the families, then
/// the trick is gathered and played again.
/// </summary>
public partial class FlourishPreview : Control
{
    /// <summary>
    /// Its suit is used as the trump of the trick.
    /// </summary>
    private Card _card = new(Suit.Diamonds, Rank.Ace);
    private IReadOnlyList<string> _families = Array.Empty<string>();
    /// <summary>
    /// Seconds each card travels from the edge to its seat; Between is the gap between card starts,
    /// and Called is the pause after the last card settles before the winner is lifted.
    /// </summary>
    private const double Flight = 0.3;
    private const double Between = 0.55;
    private const double Called = 0.36;
    private Control _beneath;
    private Control _cards;
    private Control _over;
    private FlourishTrick _trick;
    /// <summary>
    /// Bumped by every Again and by leaving the tree; callbacks whose captured value differs return
    /// without acting.
    /// </summary>
    private int _run;
    /// <summary>
    /// Rounds shown so far; taken modulo the family count to pick the family.
    /// </summary>
    private int _next;
    /// <summary>
    /// Set only once the layers exist, so Again called earlier does nothing.
    /// </summary>
    private bool _ready;

    public Card Card
    {
        get => _card;
        set
        {
            _card = value;
            Again();
        }
    }

    /// <summary>The families to show, one per round, in the order they are shown in.</summary>
    public IReadOnlyList<string> Families
    {
        get => _families;
        set
        {
            // Copied with ToArray and reset to First, so later changes to the caller's list have
            // no effect.
            _families = value.ToArray();
            _next = First;
            Again();
        }
    }

    /// <summary>The family shown first once the families are set.</summary>
    public int First { get; set; }

    /// <summary>Called with the index of the family each round shows.</summary>
    public Action<int> Turned { get; set; }

    public bool Ring { get; set; } = true;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Clipping hides the slots while they still sit beyond the edges at their starting
        // positions.
        ClipContents = true;
        // Creation order is draw order: later children draw on top, so effects beneath, then
        // cards, then effects over.
        _beneath = Layer();
        _cards = Layer();
        _over = Layer();
        _ready = true;
        // Every position derives from Size, so a resize rebuilds the round.
        Resized += Again;
        Again();
    }

    public override void _ExitTree()
    {
        _run++;
        _trick?.Gather();
    }

    private Control Layer()
    {
        Control c = new() { MouseFilter = MouseFilterEnum.Ignore };
        c.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(c);
        return c;
    }

    /// <summary>The biggest card with a card's proportions that fits a box this size.</summary>
    public static Vector2 CardIn(Vector2 box)
    {
        // The height is capped by 28% of the box height and by the height whose 0.7 width fills
        // 25% of the box width; for a 400x300 box that is min(84, 142.9) = 84, giving 58.8x84.
        float height = Mathf.Min(box.Y * 0.28f, box.X * 0.25f / 0.7f);
        return new Vector2(height * 0.7f, height);
    }

    private Vector2 CardSize => CardIn(Size);

    /// <summary>A card lying where that seat's card lies, north at the top.</summary>
    public static Rect2 LyingIn(Vector2 box, Seat seat)
    {
        Vector2 size = CardIn(box);
        float across = size.X * 1.3f;
        float down = size.Y * 0.66f;
        Vector2 step = seat switch
        {
            Seat.East => new Vector2(across, 0f),
            Seat.North => new Vector2(0f, -down),
            Seat.West => new Vector2(-across, 0f),
            _ => new Vector2(0f, down)
        };
        // Centres the card on the box centre plus the seat's step; for the 400x300 box, East is
        // stepped 76.44 right, giving position (247.04, 108).
        return new Rect2(box / 2 + step - size / 2, size);
    }

    private Vector2 Middle => Size / 2;
    private float Across => CardSize.X * 1.3f;
    private float Down => CardSize.Y * 0.66f;
    /// <summary>
    /// Oval half-widths reach a little past the outer cards, but never beyond 48% of the control on
    /// either axis.
    /// </summary>
    private Vector2 Axes => new(Mathf.Min(Size.X * 0.48f, Across + CardSize.X * 1.05f), Mathf.Min(Size.Y * 0.48f, Down + CardSize.Y * 0.85f));

    private Rect2 Lying(Seat seat) => LyingIn(Size, seat);

    private Vector2 Edge(Seat seat)
    {
        // Starts a full card beyond the control's edge on the seat's side, so the card appears to
        // enter from off-stage.
        Vector2 lay = Middle - CardSize / 2;
        Vector2 side = seat switch
        {
            Seat.East => new Vector2(Size.X * 0.5f + CardSize.X, 0f),
            Seat.North => new Vector2(0f, -Size.Y * 0.5f - CardSize.Y),
            Seat.West => new Vector2(-Size.X * 0.5f - CardSize.X, 0f),
            _ => new Vector2(0f, Size.Y * 0.5f + CardSize.Y)
        };
        return lay + side;
    }

    public override void _Draw()
    {
        if (!Ring)
        {
            return;
        }

        Rect2 r = new(Middle - Axes, Axes * 2);
        Texture2D tile = Tiles.Piece("ring");
        if (tile != null)
        {
            DrawTextureRect(tile, r, false);
            return;
        }
        // Scales Y by the axis ratio so a circle of radius Axes.X becomes the oval; Max guards
        // against dividing by zero.
        DrawSetTransform(Middle, 0f, new Vector2(1f, Axes.Y / Mathf.Max(Axes.X, 1f)));
        DrawCircle(Vector2.Zero, Axes.X, Look.Cloth);
        DrawArc(Vector2.Zero, Axes.X, 0f, Mathf.Tau, 64, Tiles.Gold, 2f);
        DrawSetTransform(Vector2.Zero, 0f, default);
    }

    /// <summary>The sample trick: three cards of another suit led from West, and the given
    /// card played last from South.</summary>
    public static CardPlay[] Trick(Card mine)
    {
        // Hearts unless the given card is a heart, in which case Spades, so the three led cards
        // never share its suit.
        Suit suit = mine.Suit == Suit.Hearts ? Suit.Spades : Suit.Hearts;
        return new[]
        {
            new CardPlay(Seat.West, new Card(suit, Rank.Nine)),
            new CardPlay(Seat.North, new Card(suit, Rank.Ace)),
            new CardPlay(Seat.East, new Card(suit, Rank.Queen)),
            new CardPlay(Seat.South, mine)
        };
    }

    private CardPlay[] Plays() => Trick(_card);

    private void Again()
    {
        // Nothing is built before _Ready or while either side is under 4 pixels.
        if (!_ready || Size.X < 4 || Size.Y < 4)
        {
            return;
        }
        int run = ++_run;
        QueueRedraw();
        _trick?.Gather();
        foreach (Control layer in new[] { _beneath, _cards, _over })
        {
            foreach (Node n in layer.GetChildren())
            {
                n.QueueFree();
            }
        }
        string family = null;
        if (_families.Count > 0)
        {
            // With three families and First at 1, rounds show families 1, 2, 0, 1 and so on.
            int which = _next++ % _families.Count;
            family = _families[which];
            Turned?.Invoke(which);
        }

        Suit hokm = _card.Suit;
        CardPlay[] plays = Plays();
        List<CardSlot> slots = [];
        _trick = new FlourishTrick
        {
            Beneath = _beneath,
            Over = _over,
            Wears = (by, _) => by.Seat == Seat.South ? family : null,
            Lying = play => Lying(play.Seat),
            Veiled = (play, hidden) =>
            {
                // Finds the play's slot by its index, skipping slots that are gone or not yet
                // added.
                int i = Array.IndexOf(plays, play);
                if (i >= 0 && i < slots.Count && GodotObject.IsInstanceValid(slots[i]))
                {
                    slots[i].FaceVeiled = hidden;
                }
            },
            Middle = Middle,
            Axes = Axes,
            Size = Size
        };
        // Callbacks hold this round's trick even after _trick is replaced by a later round.
        FlourishTrick trick = _trick;
        for (int i = 0; i < plays.Length; i++)
        {
            CardPlay play = plays[i];
            // The plays up to and including this one, handed to Landed.
            CardPlay[] sofar = plays.Take(i + 1).ToArray();
            Rect2 lays = Lying(play.Seat);
            CardSlot slot = new()
            {
                Card = play.Card,
                Size = lays.Size,
                Position = Edge(play.Seat),
                FaceDown = true,
                Visible = false,
                MouseFilter = MouseFilterEnum.Ignore
            };
            _cards.AddChild(slot);
            slots.Add(slot);
            // Cards start at 0.15, 0.70, 1.25 and 1.80 seconds.
            double at = 0.15 + i * Between;
            Tween t = CreateTween();
            t.TweenInterval(at);
            t.TweenCallback(Callable.From(() =>
            {
                if (run != _run || !GodotObject.IsInstanceValid(slot))
                {
                    return;
                }
                slot.Visible = true;
                slot.Hop(Flight, 0, 0.8f);
                slot.Flip(Flight * 0.75, true);
                trick.Landed(sofar, play, hokm, 0, 0, Flight);
            }));
            // After the callback reveals the slot, it slides from its edge position to its seat.
            t.TweenProperty(slot, "position", lays.Position, Flight)
                .SetTrans(Tween.TransitionType.Sine)
                .SetEase(Tween.EaseType.Out);
        }
        // With four plays this is 0.15 + 3*0.55 + 0.3 = 2.1 seconds, so the winner is lifted at
        // 2.46.
        double settled = 0.15 + (plays.Length - 1) * Between + Flight;
        CardPlay best = TrickRules.Best(plays, hokm, Core.Call.Hokm);
        CardSlot taker = slots[Array.IndexOf(plays, best)];
        Tween held = CreateTween();
        held.TweenInterval(settled + Called);
        held.TweenCallback(Callable.From(() =>
        {
            if (run != _run || !GodotObject.IsInstanceValid(taker))
            {
                return;
            }
            taker.Won = true;
            taker.ZIndex = 10;
            taker.PivotOffset = taker.Size / 2;
            taker.Repaint();
            taker.CreateTween().TweenProperty(taker, "scale", new Vector2(1.12f, 1.12f), 0.18)
                .SetTrans(Tween.TransitionType.Back)
                .SetEase(Tween.EaseType.Out);
            Rect2 lays = Lying(best.Seat);
            Vector2 size = lays.Size * 1.12f;
            // The rect grows the seat's rect by 1.12 about its centre, matching the slot's scale
            // tween.
            trick.Taken(plays, best, 0, 0, new Rect2(lays.GetCenter() - lays.Size * 0.56f, size), 0);
        }));
        // The winner stays lifted for 2.24 seconds, then the effects are gathered and the slots
        // fade over Flight.
        held.TweenInterval(2.24);
        held.TweenCallback(Callable.From(() =>
        {
            if (run != _run)
            {
                return;
            }
            trick.Gather();
            foreach (CardSlot slot in slots)
            {
                if (GodotObject.IsInstanceValid(slot))
                {
                    slot.CreateTween().TweenProperty(slot, "modulate:a", 0f, Flight);
                }
            }
        }));
        held.TweenInterval(0.4);
        held.TweenCallback(Callable.From(() =>
        {
            // Only the current round restarts, so a round already replaced by a property change or
            // resize does not start a second loop.
            if (run == _run)
            {
                Again();
            }
        }));
    }
}
