/*
 * Shows one suit's house as a full-screen overlay. On entering the tree it sizes itself to the
 * viewport and lays out the four court cards in a two-by-two grid beside a panel holding the
 * house's title, short line and tale, all scaled from the viewport height, then fades in. A click
 * on a card that has lore opens a CardPage on the parent. Any other click, any key press or the
 * back action fades the page out and frees it.
 */
using System.Collections.Generic;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>One of the four houses: its court cards and its part of the
/// tale of Fereydun and his sons, on a page of its own.</summary>
public partial class HousePage : Control
{
    /// <summary>The court cards shown, in the order they are laid out.</summary>
    private static readonly Rank[] Court = [Rank.King, Rank.Queen, Rank.Jack, Rank.Ace];

    private readonly Suit _suit;
    private readonly List<CardSlot> _cards = [];
    /// <summary>
    /// Set by the first Close so that later clicks, keys or back presses start no second fade or
    /// QueueFree.
    /// </summary>
    private bool _closing;

    public HousePage(Suit suit) => _suit = suit;

    /// <summary>The two tellings of a house: a short line and its tale.</summary>
    public static (string Speaks, string Tells) Of(Suit suit) => suit switch
    {
        Suit.Diamonds => ("diamonds  ·  the red side, with Iraj", "The old king's own house. Fereydun freed the world from Zahhak with Kaveh's banner at his back, and in his old age divided it between his three sons. When they quarrelled, he stood with the youngest."),
        Suit.Hearts => ("hearts  ·  the red side, with Fereydun", "The youngest son's house, and Iran's. Iraj was given the heart of the world, and his brothers never forgave him for it. He answered them with peace."),
        Suit.Spades => ("spades  ·  the black side, with Salm", "The second son's house: Turan, China and the riders of the steppe. Tur was given the east, and it was never enough for him."),
        _ => ("clubs  ·  the black side, with Tur", "The eldest son's house: Rum and the west. Salm wanted the middle of the world for himself, and wrote to his father to say so."),
    };

    public override void _Ready()
    {
        GoBack.On(this, () => { Close(); return true; });
        Position = Vector2.Zero;
        // The page covers the whole viewport, and Stop keeps clicks from reaching the controls
        // beneath it.
        Size = GetViewportRect().Size;
        MouseFilter = MouseFilterEnum.Stop;
        var s = Size;
        // Every measure scales from the height, so at d = 1000 a card is 200 by 280 with a gap of
        // 25.
        var d = s.Y;

        // The four court cards in a two-by-two grid, the panel beside them.
        var card = new Vector2(d * 0.2f, d * 0.28f);
        var gap = d * 0.025f;
        // Two cards plus one gap each way, so 425 by 585 at d = 1000.
        var courtSize = new Vector2(card.X * 2 + gap, card.Y * 2 + gap);
        var drawnSize = new Vector2(Mathf.Min(d * 0.8f, s.X * 0.5f), d * 0.5f);
        var between = d * 0.06f;
        // Centres the grid, the space between and the panel as one row: at 1920 by 1000 the panel
        // is min(800, 960) = 800 wide, so left = (1920 - 425 - 60 - 800) / 2 = 317.5.
        var left = (s.X - courtSize.X - between - drawnSize.X) / 2;
        var top = (d - courtSize.Y) / 2;

        for (var i = 0; i < Court.Length; i++)
        {
            // Column is i % 2 and row is i / 2, so King and Queen sit on top and Jack and Ace
            // below. Slots ignore the mouse because _GuiInput hit-tests them itself.
            var slot = new CardSlot
            {
                Card = new Card(_suit, Court[i]),
                Wears = Backs.Worn(Backs.Mine),
                WearsNo = Backs.WornNo(Backs.Mine, Backs.MyNo),
                Size = card,
                Position = new Vector2(left + (i % 2) * (card.X + gap), top + (i / 2) * (card.Y + gap)),
                MouseFilter = MouseFilterEnum.Ignore,
            };
            AddChild(slot);
            _cards.Add(slot);

            // Each card starts face down, hops in and turns over, one
            // after another.
            slot.FaceDown = true;
            // The delay grows by 0.07 per card, so the last card hops at 0.21 and turns at 0.26.
            slot.Hop(0.45, i * 0.07);
            slot.Flip(0.40, true, i * 0.07 + 0.05);
        }

        var panel = new Drawn
        {
            Size = drawnSize,
            Position = new Vector2(left + courtSize.X + between, (d - drawnSize.Y) / 2),
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = Tiles.DrawPanel,
        };
        AddChild(panel);

        var (speaks, tells) = Of(_suit);
        var pad = drawnSize.X * 0.08f;
        var inner = drawnSize.X - pad * 2;
        var y = drawnSize.Y * 0.09f;
        // The method Words hides the Words type inside this class, so the type needs its full
        // global name here.
        panel.AddChild(Words(global::Quamevel.Hokm.Words.T("House of {0}", CardLore.House(_suit)), Look.Bold, Mathf.RoundToInt(d * 0.055f), Tiles.Ink, new Vector2(pad, y), inner));
        panel.AddChild(Words(speaks, Look.Serif, Mathf.RoundToInt(d * 0.028f), Tiles.InkSoft, new Vector2(pad, y + d * 0.075f), inner));
        var tale = Words(tells, Look.Serif, Mathf.RoundToInt(d * 0.031f), Tiles.Ink, new Vector2(pad, y + d * 0.14f), inner, wrap: true);
        // Words gives every label the height of one line, so the wrapping tale is given 62% of the
        // panel height.
        tale.Size = new Vector2(inner, drawnSize.Y * 0.62f);
        panel.AddChild(tale);
        panel.AddChild(Words("press a card to meet them", Look.Serif, Mathf.RoundToInt(d * 0.024f), Tiles.InkSoft, new Vector2(pad, drawnSize.Y - pad * 0.55f - d * 0.035f), inner));

        // The page starts fully transparent and fades to opaque in 0.15 seconds.
        Modulate = new Color(1, 1, 1, 0);
        CreateTween().TweenProperty(this, "modulate", Colors.White, 0.15);
    }

    /// <summary>
    /// Builds a label that ignores the mouse and is one line tall, at 1.4 times the font size, so a
    /// size of 55 gives a height of 77.
    /// </summary>
    private static Label Words(string text, Font font, int size, Color colour, Vector2 at, float width, bool wrap = false)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = wrap ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off,
            Position = at,
            Size = new Vector2(width, size * 1.4f),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", colour);
        return label;
    }

    public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.05f, 0.04f, 0.02f, 0.55f));

    public override void _GuiInput(InputEvent @event)
    {
        // Every event is taken here, motion included, so none passes to controls under the page.
        AcceptEvent();
        if (@event is not InputEventMouseButton { Pressed: true } mb) return;

        foreach (var slot in _cards)
        {
            // The slots are direct children, so their rects share this control's coordinates with
            // the click.
            if (new Rect2(slot.Position, slot.Size).HasPoint(mb.Position))
            {
                var entry = CardLore.For(slot.Card);
                // A card with no lore takes the click and leaves the page open. The new page goes
                // on the parent, after this one.
                if (entry is not null) GetParent().AddChild(new CardPage(slot.Card, entry));
                return;
            }
        }
        // A click outside every card closes the page.
        Close();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true }) Close();
    }

    private void Close()
    {
        if (_closing) return;
        _closing = true;
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), 0.12);
        tween.TweenCallback(Callable.From(QueueFree));
    }
}
