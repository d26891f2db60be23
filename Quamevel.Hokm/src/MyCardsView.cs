using System.Linq;

using Godot;

using Thirteen = Quamevel.Hokm.Core.Thirteen;
using Quamevel.Cards;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>the page of one's own cards and their flourishes: it owns its children and rebuilds whenever the shop's version moves</summary>
public partial class MyCardsView : Control
{
    [Signal] public delegate void ClosedEventHandler();

    /// <summary>the label on the way back</summary>
    public string BackTo { get; set; } = "the door";
    private int _drawn = -1;
    public WiredTable? Wire
    {
        get => _wire;
        set { _wire = value; _drawn = -1; }
    }
    private WiredTable? _wire;
    private bool _sample;
    /// <summary>the suit the pack is showing</summary>
    private static Suit _suit = Suit.Spades;
    private static readonly Suit[] Suits = [Suit.Spades, Suit.Hearts, Suit.Diamonds, Suit.Clubs];
    /// <summary>the card the sheet is dressing: the whole point of this page, so it stays through a rebuild</summary>
    private static Card? _picked;
    /// <summary>the draw of a shared "*" the preview starts from, remembered between rebuilds</summary>
    private static int _turn;
    /// <summary>the lines this page shows, for the translations</summary>
    public static readonly string[] PageLines =
    [
        "My cards",
        "the door",
        "the bazaar",
        "none",
        "all",
        "my cards",
        "{0} flourishes",
        "when it takes the trick, and on the cards it beats",
        "nothing yet: flourishes come out of the chests and the day's offers",
        "each trick, the next one",
        "back",
    ];
    private float W => Size.X;
    private float H => Size.Y;
    /// <summary>a rect along the script direction: measured from the right edge under RTL, like everything that is laid out leftward</summary>
    private static float Along(float from, float stretch, float at, float wide) =>
        Words.Rtl ? from + stretch - (at - from) - wide : at;
    private float Safe => TableLayout.Of(this).Safe;
    public override bool _HasPoint(Vector2 point) => true; // the backdrop is painted here: nothing reaches past the page
    public override void _Ready()
    {
        Kit.Seat(this);
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        Resized += () => _drawn = -1;
        // The pick is static and survives a reopened page. It is kept only when it still belongs
        // to the shown suit; otherwise the suit's first dressed card is picked, or its ace.
        if (_picked is not { } here || here.Suit != _suit) _picked = FirstDressed(_suit) ?? new Card(_suit, Rank.Ace);
        if (Launch.Said.Contains("--my-cards-sample")) Sample();
    }
    public override void _Process(double delta)
    {
        // With no wire the version reads as 0, and _drawn starts at -1, so the first frame always
        // builds once. Setting Wire or resizing resets _drawn to -1, which forces another build.
        var shop = _wire?.ShopVersion ?? 0;
        if (shop == _drawn) return;
        _drawn = shop;
        Build();
    }
    public override void _Draw() => Kit.DrawGround(this, Size, "cards");
    /// <summary>the pack: the colour's thirteen cards, every worn one with its badge; a tap picks it up for the sheet</summary>
    private Rect2 Pack => new(Safe + H * 0.03f, H * 0.28f, W * 0.56f - Safe, H * 0.68f);

    /// <summary>the right: the card's own name, its flourishes and what they do</summary>
    private Rect2 Sheet
    {
        get
        {
            var beam = Pack.End.X + H * 0.04f;
            return new Rect2(beam, H * 0.13f, W - Safe - H * 0.03f - beam, H * 0.83f);
        }
    }
    private Rect2 SheetRoom
    {
        get
        {
            var sheet = Sheet;
            var side = H * 0.07f;
            return new Rect2(sheet.Position.X + side, sheet.Position.Y + H * 0.035f, sheet.Size.X - side * 2f, sheet.Size.Y - H * 0.07f);
        }
    }

    /// <summary>rebuilds the pack, the suit tabs and the sheet of the card picked</summary>
    private void Build()
    {
        // QueueFree removes the old children only at the end of the frame. The new children are
        // added beside them until then, and nothing may look up children by index in between.
        foreach (var child in GetChildren()) child.QueueFree();
        QueueRedraw();
        AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed), BackTo));
        var titleSpace = Kit.BackAt(H, Safe).X + Kit.BackSize(H).X + H * 0.04f; // the door's own width and a gap: the title ends where the pack does
        AddChild(Kit.Title("My cards", H, Safe, Pack.End.X - titleSpace));
        var raised = BuildSuits();
        BuildPack();
        // The raised tab is added after the pack so it is drawn over the pack's top edge. Drawing
        // it earlier would let the panel paint over its tilted foot.
        if (raised != null) AddChild(raised);
        BuildSheet();
    }
    // ---- the suits: one tab per colour along the pack's top edge; the picked one stands raised ---------------

    /// <summary>the colours raised along the pack's edge: the picked one stands taller</summary>
    private Button? BuildSuits()
    {
        var gap = H * 0.016f;
        // A tab is at most 0.125 of the height. It shrinks so that the four tabs and their gaps
        // fit within three quarters of the pack's width.
        var tab = Mathf.Min(H * 0.125f, (Pack.Size.X * 0.75f - gap * (Suits.Length - 1)) / Suits.Length);
        var size = new Vector2(tab, tab * 1.36f);
        var inset = H * 0.035f;
        Button? picked = null;
        for (var index = 0; index < Suits.Length; index++)
        {
            var suit = Suits[index];
            var on = suit == _suit;
            // A tab's badge counts the suit's cards that own at least one flourish but wear none.
            // Cards already wearing something, and cards owning nothing, are not counted.
            var dressed = Thirteen.Ranks.Select(rank => new Card(suit, rank))
                .Count(one => Flourishes.OwnedOn(one).Count > 0 && Flourishes.Chosen(one).Length == 0); // owned but bare: the badge counts what is still to wear
            var tile = SuitTab(suit, on, dressed, size, () =>
            {
                _suit = suit;
                _picked = FirstDressed(suit) ?? new Card(suit, Rank.Ace);
                Build();
            });
            // Under RTL the tabs run leftward from the pack's right edge, in the same index order.
            var from = Words.Rtl ? Pack.End.X - inset - tab - index * (tab + gap) : Pack.Position.X + inset + index * (tab + gap);
            tile.Position = new Vector2(from, Pack.Position.Y - size.Y + H * 0.04f);
            if (on)
            {
                // The pivot sits at the bottom centre, so the raised tab grows and tilts around
                // its foot, which stays on the pack's edge.
                tile.PivotOffset = new Vector2(tab / 2, size.Y);
                tile.Scale = new Vector2(1.1f, 1.1f);
                tile.Position -= new Vector2(0, H * 0.025f);
                tile.RotationDegrees = Words.Rtl ? 4f : -4f;
                picked = tile;
            }
            else AddChild(tile);
        }
        return picked;
    }

    private static Button SuitTab(Suit suit, bool on, int badge, Vector2 size, System.Action press)
    {
        var tab = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" }) tab.AddThemeStyleboxOverride(state, empty);
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        // The picked tab gets no press handler and no hover lift, so tapping the current suit does
        // nothing.
        if (!on)
        {
            tab.MouseDefaultCursorShape = CursorShape.PointingHand;
            tab.Pressed += press;
            tab.MouseEntered += () => face.Position = new Vector2(0, -size.Y * 0.06f);
            tab.MouseExited += () => face.Position = Vector2.Zero;
        }
        face.Paint = (canvas, _) =>
        {
            Kit.DrawTab(canvas, size, on);
            var at = new Vector2(size.X / 2, size.Y * 0.36f);
            var wide = Mathf.Min(size.X * 0.5f, size.Y * 0.36f);
            if (Tiles.Mark(suit) is { } mark)
            {
                // The width is scaled by the mark's aspect ratio so it is not stretched. For
                // example, a 200x100 mark with wide = 30 is drawn 60 wide by 30 high.
                var high = wide * mark.GetWidth() / mark.GetHeight();
                canvas.DrawTextureRect(mark, new Rect2(at - new Vector2(high, wide) / 2, high, wide), false);
            }
            else SuitArt.Draw(canvas, suit, at, wide, SuitArt.ColourOf(suit));
            if (badge > 0) PatoqView.Write(canvas, on ? Look.Bold : Look.Serif, Words.N(badge), Mathf.RoundToInt(size.Y * 0.17f),
                on ? Kit.PaperInk : Tiles.Ink, size.X * 0.05f, size.X * 0.9f, size.Y * 0.7f, HorizontalAlignment.Center);
        };
        tab.AddChild(face);
        return tab;
    }

    /// <summary>the thirteen on a panel, in two rows: the picked card framed, a pin under each worn one, a ring under each owned one</summary>
    private void BuildPack()
    {
        var height = H;
        var lay = new Drawn { Position = Pack.Position, Size = Pack.Size, MouseFilter = MouseFilterEnum.Ignore };
        lay.Paint = (canvas, size) => Kit.DrawPanel(canvas, new Rect2(Vector2.Zero, size), height, 0.11f);
        AddChild(lay);
        var order = Thirteen.Ranks.OrderByDescending(rank => rank).ToArray(); // the ace leads the pack
        var inset = H * 0.065f;
        // Seven slots go across. The second row holds the remaining six and is centred by the
        // (Pack width - inset*2 - inRow*slot)/2 offset, so its first card starts half a slot in.
        var slot = (Pack.Size.X - inset * 2) / 7;
        var row = (Pack.Size.Y - H * 0.08f) / 2;
        for (var index = 0; index < order.Length; index++)
        {
            var card = new Card(_suit, order[index]);
            // Indices 0 to 6 fill the top row and 7 to 12 the bottom row.
            var rowIndex = index / 7;
            var inRow = rowIndex == 0 ? 7 : order.Length - 7;
            var slotX = Pack.Position.X + inset + (Pack.Size.X - inset * 2 - inRow * slot) / 2 + index % 7 * slot;
            var picked = _picked == card;
            var any = Flourishes.OwnedOn(card).Count > 0;
            var worn = Flourishes.Chosen(card).Length > 0;
            var brings = CardArt.Fetch(card);
            var face = Plate(new Vector2(slot, row), (canvas, size) =>
            {
                var draw = new Rect2(size.X * 0.08f, size.Y * 0.04f, size.X * 0.84f, size.Y * 0.78f);
                if (picked) // the pick's own border
                {
                    var frame = new StyleBoxFlat { BgColor = Kit.Navy with { A = 0.08f }, BorderColor = Kit.Navy, AntiAliasing = true };
                    frame.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(height * 0.004f)));
                    frame.SetCornerRadiusAll(Mathf.RoundToInt(height * 0.012f));
                    canvas.DrawStyleBox(frame, draw.Grow(size.X * 0.05f));
                }
                // Art is drawn only once Brought reports it fetched. Brought.For redraws the face
                // when the art arrives.
                if (Brought.Has(brings)) FlourishCard.Draw(canvas, draw, card, string.Empty, "win", !any);
                var mark = size.X * 0.07f;
                var at = new Vector2(size.X / 2, size.Y * 0.9f);
                if (worn) canvas.DrawCircle(at, mark, Kit.Navy, true, -1f, true);
                if (any) canvas.DrawArc(at, mark, 0, Mathf.Tau, 20, worn ? Kit.Navy : Tiles.InkSoft, Mathf.Max(1f, mark * 0.3f), true); // owned-but-bare is a ring, worn a full pin
            });
            Brought.For(face, brings);
            var spotX = Along(Pack.Position.X, Pack.Size.X, slotX, slot);
            face.Position = new Vector2(spotX, Pack.Position.Y + H * 0.04f + rowIndex * row);
            face.TooltipText = Words.Card(card);
            // A copy is taken for the handler, so each press picks its own card.
            var turn = card;
            face.Pressed += () => { _picked = turn; Build(); };
            AddChild(face);
        }
    }

    /// <summary>the right: the card's own name, its flourishes (one to wear, or any the trick decides) and what they do</summary>
    private void BuildSheet()
    {
        if (_picked is not { } card) return;
        // the sheet is one object rather than four floating cutouts: a sheet behind it
        AddChild(Kit.Sheet(Sheet, H));
        var room = SheetRoom;
        var small = Mathf.RoundToInt(H * 0.026f);
        var title = Mathf.RoundToInt(H * 0.03f);
        var head = Look.Text(Words.Card(card), new Rect2(room.Position.X, room.Position.Y, room.Size.X, title * 1.4f), title, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold); // the card's name in cobalt
        // The card's name is already localised by Words.Card, so auto-translation is turned off to
        // stop it being translated a second time.
        head.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(head);
        var owned = Flourishes.OwnedOn(card);
        var wearing = Flourishes.Chosen(card);
        var width = room.Size.X;
        var left = room.Position.X;
        var top = room.Position.Y + title * 1.8f;
        var line = H * 0.06f;
        if (owned.Count == 0)
        {
            AddChild(Look.Text("nothing yet: flourishes come out of the chests and the day's offers", new Rect2(left, top, width, line * 1.6f), small, Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top));
            top += line * 1.8f;
        }
        else
        {
            // The empty key means "none". It always comes first, so a card can always be stripped
            // of its flourish.
            var choices = new System.Collections.Generic.List<(string Key, string Words)> { (string.Empty, Words.T("none")) };
            // "all" is offered only when at least two families are owned. With one family it would
            // be the same as wearing that family.
            if (owned.Count > 1) choices.Add(("*", Words.T("all")));
            choices.AddRange(owned.Select(family => (family, Words.T(FlourishCard.Name(family)))));
            var at = left;
            foreach (var (choice, label) in choices)
            {
                // The chip matching the current choice is drawn as pressed and has no handler, so
                // the same choice is never sent twice.
                var on = choice == wearing;
                var tileWide = Look.Bold.GetStringSize(label, HorizontalAlignment.Left, -1, small).X + line * 1.5f;
                // When a chip would pass the right edge it wraps to a new line. A chip that is
                // first on its line never wraps, even if it is too wide, so it cannot loop
                // forever.
                if (at + tileWide > room.End.X && at > left) { at = left; top += line * 1.2f; }
                var chip = Plate(new Vector2(tileWide, line), (canvas, size) =>
                {
                    var kit = Tiles.Kit(on ? "button-main" : "button-plain");
                    if (kit != null)
                    {
                        new KitBox { Texture = kit }.Draw(canvas.GetCanvasItem(), new Rect2(Vector2.Zero, size));
                    }
                    else
                    {
                        var frame = new StyleBoxFlat { BgColor = on ? Tiles.DayCobalt : Tiles.Plaque, BorderColor = Tiles.Gold, AntiAliasing = true };
                        frame.SetBorderWidthAll(on ? 2 : 1);
                        frame.SetCornerRadiusAll(Mathf.RoundToInt(size.Y / 2));
                        canvas.DrawStyleBox(frame, new Rect2(Vector2.Zero, size));
                    }
                    canvas.DrawString(Look.Bold, new Vector2(0, size.Y / 2 + small * 0.36f), label, HorizontalAlignment.Center, size.X, small, on ? Kit.OnNavy : Kit.PaperInk);
                });
                chip.Position = new Vector2(Along(left, width, at, tileWide), top);
                if (!on)
                {
                    var family = choice;
                    chip.Pressed += () => Choose(card, family);
                }
                AddChild(chip);
                at += tileWide + line * 0.25f;
            }
            top += line * 1.25f;
            if (wearing == "*") // a soft line under the picker: "each trick, the next one"
            {
                AddChild(Look.Text("each trick, the next one", new Rect2(left, top, width, small * 1.3f), small, Tiles.InkSoft, HorizontalAlignment.Left, VerticalAlignment.Top));
                top += small * 1.6f;
            }
        }
        // suited lists the families the preview shows: every owned family for "*", the worn family
        // alone, or none.
        var suited = wearing == "*" ? owned : wearing.Length > 0 ? new[] { wearing } : [];
        var caption = small * 2f; // room for the caption under the preview
        var square = new Rect2(left, top, width, room.End.Y - top - caption);
        // The early return leaves no caption, since that caption describes a worn flourish.
        if (suited.Count == 0) // nothing worn: one still of the card behind the caption, not an empty well
        {
            var backing = new Drawn { Position = square.Position, Size = square.Size, MouseFilter = MouseFilterEnum.Ignore };
            backing.Paint = (canvas, size) =>
            {
                var bit = Mathf.Min(size.X * 0.4f, size.Y * 0.5f);
                FlourishCard.Draw(canvas, new Rect2((size.X - bit) / 2, size.Y * 0.15f, bit, size.Y * 0.7f), card, string.Empty, "win", owned.Count == 0);
            };
            AddChild(backing);
            return;
        }
        // Each family's art is warmed before the preview is given its families.
        foreach (var family in suited) FlourishArt.Warm(family);
        var art = new FlourishPreview { Position = square.Position, Size = square.Size };
        AddChild(art);
        // Card is set after AddChild, so the preview is already in the tree when its properties
        // arrive.
        art.Card = card;
        if (wearing == "*") // "each trick, the next one": the preview turns through the families the way the tricks do
        {
            art.First = _turn;
            // The preview reports each turn back into the static _turn. A rebuild then resumes
            // from the same family instead of restarting.
            art.Turned = turn => _turn = turn;
        }
        art.Families = suited;
        var says = Words.T("when it takes the trick, and on the cards it beats");
        AddChild(Look.Text(says, new Rect2(left, square.End.Y, width, caption), Look.Fits(Look.Serif, says, small, width * 0.96f), Tiles.InkSoft, HorizontalAlignment.Center, VerticalAlignment.Top));
    }

    private void Choose(Card card, string choice)
    {
        // Switching to "*" starts the preview one past the family worn until now, or at 0 when
        // nothing was worn, because IndexOf gives -1. For example, with owned [fire, mace, dragon]
        // and "mace" worn, _turn becomes 2.
        if (choice == "*") _turn = Flourishes.OwnedOn(card).ToList().IndexOf(Flourishes.Chosen(card)) + 1; // the preview starts from the family worn until now (1-based)
        // at the table the request travels and the host's word comes back; off the table the choice is kept here
        if (_wire is { } wire && !_sample) wire.Wear(card, choice);
        else
        {
            Flourishes.Choose(card, choice);
            // Untold is set only for real local choices. The sample's choices stay out of whatever
            // Untold feeds.
            if (!_sample) Flourishes.Untold = true;
        }
        Build();
    }

    /// <summary>the first of a suit's thirteen carrying a flourish, from the ace down: the pick follows the suit along</summary>
    private static Card? FirstDressed(Suit suit)
    {
        // The search runs from the ace down, matching the pack order, so the default pick is the
        // first dressed card shown.
        foreach (var rank in Thirteen.Ranks.OrderByDescending(value => value))
        {
            var card = new Card(suit, rank);
            if (Flourishes.OwnedOn(card).Count > 0) return card;
        }
        return null;
    }

    private static Button Plate(Vector2 size, System.Action<CanvasItem, Vector2> paint)
    {
        var button = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        var empty = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" }) button.AddThemeStyleboxOverride(state, empty);
        var face = new Drawn { Size = size, MouseFilter = MouseFilterEnum.Ignore, Paint = paint };
        button.AddChild(face);
        button.MouseEntered += () => face.Modulate = new Color(1.08f, 1.08f, 1.08f);
        button.MouseExited += () => face.Modulate = Colors.White;
        return button;
    }

    /// <summary>a filled-in page for one screenshot: flourishes owned on the spades, one card wearing all of its own and one wearing one; the choices stay local and untold</summary>
    private void Sample()
    {
        _sample = true;
        // The owned list is replaced and every worn choice is cleared. This runs only when
        // launched with --my-cards-sample.
        Flourishes.Owned = ["flourish.fire@AS", "flourish.mace@AS", "flourish.dragon@AS", "flourish.steam@KS", "flourish.slipper@QS", "flourish.banner@10S", "flourish.fire@AH", "flourish.bolt@7H"];
        Flourishes.MyWorn = [];
        Flourishes.Choose(new Card(Suit.Spades, Rank.Ace), "*");
        Flourishes.Choose(new Card(Suit.Spades, Rank.King), "steam");
        _suit = Suit.Spades;
        _picked = new Card(Suit.Spades, Rank.Ace);
    }
}
