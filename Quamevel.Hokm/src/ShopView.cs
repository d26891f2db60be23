using System;
using System.Linq;
using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.Cards;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// The bazaar: shelves of goods under a row of tabs, with the purse above
/// them and a footer line below.
/// </summary>
public partial class ShopView : Control
{
    /// <summary>The window closed.</summary>
    [Signal] public delegate void ClosedEventHandler();
    /// <summary>Sign in, before buying.</summary>
    [Signal] public delegate void SignInEventHandler();
    /// <summary>The wearer's own cards, where those are also worn: go to them to wear what was bought.</summary>
    [Signal] public delegate void MyCardsEventHandler();

    private ChestOpening? _opening;
    private FlourishShowing? _showing;
    /// <summary>Once per run.</summary>
    private static bool _offerPlayed;
    /// <summary>The chest being looked at, by id.</summary>
    private string? _looking;
    private bool _sample;
    private static bool _shelfFromTheCommandLine;
    private ScrollContainer? _rows;
    private string? _rowsShelf;
    private (string Said, Func<WiredTable, bool> Done)? _paying;
    private (string Said, ulong At)? _cheered;
    private Button? _payButton;
    private static bool _boughtFromTheCommandLine;
    private bool _openedFromTheCommandLine;
    private const double MarketEvery = 20d;
    private ulong _marketAsked;
    private bool _storyFlagTaken;
    private bool _marketMine;
    private bool _marketCheap;
    private bool _marketTyping;
    private AuctionSaid? _reading;
    private WiredTable? _wire;
    private string? _arming;

    private float W => Size.X;
    private float H => Kit.Unit(Size);
    private float Extra => Size.Y - H;
    private float Safe => TableLayout.Of(this).Safe;

    /// <summary>Which shelf each good stands on, picked out by kind.</summary>
    private static bool OnShelf(Sold good, string shelf) => shelf switch
    {
        "backs" => good.Kind is "back" or "deck",
        "tables" => good.Kind == "table",
        "thrones" => good.Kind == "throne",
        "throws" => good.Kind == "throwables" && !IsModern(good),
        "modern" => good.Kind == "throwables" && IsModern(good),
        "coins" => good.Kind == "bundle",
        _ => false,
    };

    private static bool IsModern(Sold good)
    {
        var thing = ThrowLines.ThingOf(good.Id);
        return thing is not null && Throwables.IsModern(thing);
    }

    /// <summary>
    /// Which shelves hold anything on offer.
    /// </summary>
    private static bool ShelfStands(WiredTable wire, string shelf)
    {
        switch (shelf)
        {
            case "chests":
            case "coins":
                return wire.MoneyOpen;
            case "modern":
                // No access at all would leave the shelf standing over nothing.
                return wire.Goods.Any(good => Sells(wire, good) && OnShelf(good, shelf));
            default:
                return true;
        }
    }

    /// <summary>A good that may be offered at all: not an unshipped site kind, and,
    /// while the market is shut, one that does not need the bank's number.</summary>
    internal static bool Sells(WiredTable wire, Sold good)
        => !Withheld(wire, good.Id) && (wire.MoneyOpen || good.ForCoins || !good.ForMoney);

    /// <summary>Kinds no launched site can face yet stay off the shelves, so nobody is
    /// charged for something that cannot be worn where the cards are shown.</summary>
    internal static bool Withheld(WiredTable wire, string id)
    {
        var kind = wire.Goods.FirstOrDefault(good => good.Id == id).Kind;
        return (kind == "throwables" || (kind == null && id.StartsWith("hokm.throw.", StringComparison.Ordinal)))
            && ThrowLines.ThingOf(id) is { } thing && Throwables.IsWithheld(thing);
    }

    // ----- EL BAZAAR ---------------------------------------------------

    private void DrawBazaar() => Kit.DrawGround(this, Size, "bazaar");

    /// <summary>The row of stands the market standing sits on.</summary>
    private Rect2 Panel
    {
        get
        {
            float top = H * 0.285f;
            float left = Safe + H * 0.045f;
            return new Rect2(left, top, W - Safe - H * 0.045f - left, H * 0.955f + Extra - top);
        }
    }

    // ----- The purse ----------------------------------------------------

    /// <summary>The purse at the <i>end</i> of a row, where the eye starts again:
    /// the right in Persian, the left elsewhere.</summary>
    private float PlusSide => H * 0.07f;

    private bool HasPlus => Wire is { MoneyOpen: true };

    private Rect2 PurseRect => Kit.PurseRect(H, W, Safe, Session.Purse, HasPlus);

    // ----- EL BAZAAR ---------------------------------------------------

    // The stands are carpentry's, not the carpet's: tiles, and the noise they
    // need to hold a running hand of prices under the old carved sign.
    private void BuildBazaar()
    {
        var wire = Wire!;
        ShelfFromTheCommandLine();
        AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed), "the door"), false, Node.InternalMode.Disabled);
        AddChild(Kit.Title("Bazaar", H, Safe), false, Node.InternalMode.Disabled);
        AddChild(Kit.Purse(H, W, Safe, Session.Purse, () => { if (HasPlus) Open("coins"); }, HasPlus), false, Node.InternalMode.Disabled);
        if (!Session.SignedIn && !_sample)
        {
            var inn = Kit.Fitting("sign in", H, H * 0.16f, Kit.Kind.Main);
            inn.Position = new Vector2(PurseRect.Position.X - H * 0.02f - inn.Size.X,
                PurseRect.Position.Y + (PurseRect.Size.Y - inn.Size.Y) / 2f);
            inn.Pressed += () => EmitSignal(SignalName.SignIn);
            AddChild(inn, false, Node.InternalMode.Disabled);
        }
        if (wire is not { ShopOpen: true })
        {
            var waiting = wire?.ShopTrouble
                ?? ((wire?.Unreached ?? false) ? "the house did not answer" : "opening the bazaar…");
            // A closed shelf says itself: a bare null carved no sign and placed no wares, so a
            // last page of the ring came up with nothing in it and nothing to read.
            AddChild(Look.Text(waiting, new Rect2(0, H * 0.45f, W, H * 0.05f), Mathf.RoundToInt(H * 0.03f), PatoqView.Paper), false, Node.InternalMode.Disabled);
            return;
        }
        _chestButtons.Clear();
        _chestAt.Clear();
        _pills.Clear();
        _payButton = null;
        if (!_sample && _marketAsked == 0)
        {
            _marketAsked = Math.Max(1, Time.GetTicksMsec());
            wire.AskMarket();
        }
        var shown = Shelves.Where(shelf => ShelfStands(wire, shelf.Key)).ToArray();
        if (shown.All(shelf => shelf.Key != _shelf)) _shelf = shown[0].Key;
        BuildTabs(wire, shown);
        switch (_shelf)
        {
            case "faces": ShelfFaces(wire); break;
            case "flourishes": ShelfFlourishes(wire); break;
            case "coins": ShelfCoins(wire); break;
            case "backs": ShelfBackOffers(wire); break;
            case "tables": ShelfTableOffers(wire); break;
            case "thrones": ShelfThroneOffers(wire); break;
            case "throws" or "modern": ShelfGoods(wire, _shelf); break;
            case "auctions": ShelfAuctions(wire); break;
            default: ShelfChests(wire); break;
        }
        Footer(wire);
        Cheer(wire);
        if (_looking is not null && wire.MoneyOpen)
        {
            var chest = wire.Chests.FirstOrDefault(c => c.Id == _looking);
            if (chest.Id is { Length: > 0 } && chest.ForMoney && _opening is null) BuildCard(wire, chest);
            else _looking = null;
        }
        else _looking = null;
        if (_opening is null && !wire.Opening && wire.ShopHeard && wire.Unwatched.Count > 0)
            Replay(wire, wire.Unwatched[0]);
        OpenFromTheCommandLine();
        BuyFromTheCommandLine();
        // Above the shelves.
        if (_opening is not null) MoveChild(_opening, -1);
        if (_showing is not null) MoveChild(_showing, -1);
    }

    /// <summary>Turns to another shelf and builds the bazaar afresh.</summary>
    private void Open(string shelf)
    {
        _shelf = shelf;
        _looking = null;
        _arming = null;
        Build();
    }

    /// <summary>Asked for once, so turning pages afterwards is not undone.</summary>
    private void ShelfFromTheCommandLine()
    {
        if (_shelfFromTheCommandLine) return;
        _shelfFromTheCommandLine = true;
        var at = Array.IndexOf(Launch.Said, "--bazaar-tab");
        var wanted = at >= 0 ? Launch.Said.ElementAtOrDefault(at + 1) : null;
        if (wanted is not null && Shelves.Any(shelf => shelf.Key == wanted)) _shelf = wanted;
    }

    /// <summary>Wares live on stands side by side, whatever's on them.</summary>
    private void BuildTabs(WiredTable wire, (string Key, string Name)[] shelves)
    {
        var strip = Panel;
        float gap = H * 0.018f;
        float becomes = Mathf.Min(H * 0.13f, (strip.Size.X * 0.75f - gap * (shelves.Length - 1)) / shelves.Length);
        float higher = becomes * 1.36f;
        float width = becomes * shelves.Length + gap * (shelves.Length - 1);
        float start = H * 0.035f;
        float left = Words.Rtl ? strip.End.X - start - width : strip.Position.X + start;
        // One size for every stand: the longest name sets it, so no single label
        // shrinks on its own.
        float widest = shelves.Max(shelf => Look.Bold.GetStringSize(Words.T(shelf.Name), fontSize: Mathf.RoundToInt(H * 0.024f)).X);
        int labelSize = Mathf.Max(Mathf.RoundToInt(H * 0.016f),
            Mathf.Min(Mathf.RoundToInt(H * 0.024f), Mathf.FloorToInt(H * 0.024f * becomes * 0.8f / widest)));
        Button? foremost = null;
        for (var i = 0; i < shelves.Length; i++)
        {
            var (key, name) = shelves[i];
            float place = Words.Rtl ? left + width - becomes - i * (becomes + gap) : left + i * (becomes + gap);
            var on = key == _shelf;
            var stand = ShelfTab(key, Words.T(name), on, key == "auctions" && AuctionsShut(wire),
                new Vector2(becomes, higher), labelSize, () => Open(key));
            stand.Position = new Vector2(place, strip.Position.Y - higher + H * 0.04f);
            if (on)
            {
                stand.PivotOffset = new Vector2(becomes / 2f, higher);
                stand.Scale = new Vector2(1.1f, 1.1f);
                stand.Position -= new Vector2(0f, H * 0.025f);
                stand.RotationDegrees = Words.Rtl ? 4f : -4f;
                foremost = stand;
            }
            else AddChild(stand, false, Node.InternalMode.Disabled);
        }
        // The strip goes over the tabs behind it; the chosen tab goes over the strip.
        var finery = H;
        AddChild(new Drawn
        {
            Position = strip.Position, Size = strip.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), finery, 0.11f),
        }, false, Node.InternalMode.Disabled);
        if (foremost is not null) AddChild(foremost, false, Node.InternalMode.Disabled);
    }

    private static Button ShelfTab(string key, string name, bool on, bool locked, Vector2 size, int fontSize, Action press)
    {
        var stand = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None };
        var clear = new StyleBoxEmpty();
        foreach (var state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            stand.AddThemeStyleboxOverride(state, clear);
        // The face lifts when you touch it, so the face is a child that rises,
        // not the button (whose own geometry the press needs where it was).
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        if (!on)
        {
            stand.MouseDefaultCursorShape = CursorShape.PointingHand;
            stand.Pressed += press;
            stand.MouseEntered += () => face.Position = new Vector2(0, -size.Y * 0.06f);
            stand.MouseExited += () => face.Position = Vector2.Zero;
        }
        var picture = key switch
        {
            "chests" => Tiles.Bazaar("box"),
            "faces" => Tiles.Bazaar("goods/faces"),
            "flourishes" => FlourishArt.Of("mace", Moment.Win)?[0],
            "backs" => Tiles.Bazaar("goods/back"),
            "tables" => Tiles.Bazaar("goods/table"),
            "thrones" => Thrones.Throne("mace", false)?.Picture,
            "throws" => Tiles.Bazaar("goods/tomato"),
            "modern" => Throwables.Art("soda", "face"),
            "coins" => Tiles.Bazaar("coin"),
            "auctions" => Tiles.Piece("crown"),
            _ => null,
        };
        face.Paint = (canvas, s) =>
        {
            float pad = s.X * 0.05f;
            Kit.DrawTab(canvas, s, on);
            // The wares come first, the name under them.
            var middle = new Vector2(s.X / 2f, s.Y * 0.33f);
            float radius = Mathf.Min(s.X * 0.36f, s.Y * 0.21f);
            if (picture is not null) DrawFitted(canvas, picture, new Rect2(middle - new Vector2(radius, radius) * 0.7f, new Vector2(radius, radius) * 1.4f));
            PatoqView.Write(canvas, on ? Look.Bold : Look.Serif, name, fontSize,
                on ? Kit.PaperInk : Tiles.Ink, pad, s.X - pad * 2, s.Y * 0.66f, HorizontalAlignment.Center);
        };
        stand.AddChild(face, false, Node.InternalMode.Disabled);
        if (locked)
        {
            // The padlock rises with the tab it locks.
            if (!on) face.Modulate = new Color(1, 1, 1, 0.55f);
            var padlock = new Drawn
            {
                Size = size, MouseFilter = MouseFilterEnum.Ignore,
                Paint = (canvas, s) => DoorView.DrawLock(canvas, new Vector2(s.X / 2f, s.Y * 0.33f), s.X * 0.16f),
            };
            stand.AddChild(padlock, false, Node.InternalMode.Disabled);
            if (!on)
            {
                stand.MouseEntered += () => padlock.Position = new Vector2(0, -size.Y * 0.06f);
                stand.MouseExited += () => padlock.Position = Vector2.Zero;
            }
        }
        return stand;
    }

    /// <summary>A shelf's own heading: its name over, when it has one, a line
    /// of what is on it.</summary>
    /// <returns>Where the shelf's goods may begin below the heading.</returns>
    private float Heading(string line, string? under = null)
    {
        var panel = Panel;
        int size = Mathf.RoundToInt(H * 0.034f);
        int small = Mathf.RoundToInt(H * 0.024f);
        float baseline = panel.Position.Y + H * 0.065f;
        float room = panel.Size.X * 0.72f;
        // A rule either side of the name fits the line it sits under.
        float wide = Mathf.Min(room, Look.Serif.GetStringSize(line, fontSize: size).X);
        var ink = Tiles.Ink;
        AddChild(new Drawn
        {
            Position = panel.Position, Size = panel.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                // The rules go inside the panel.
                float rule = baseline - panel.Position.Y - size * 0.34f;
                float mid = s.X / 2;
                float inner = s.X * 0.4f;
                foreach (var (from, to) in new[] { (mid - wide / 2 - size * 0.8f, mid - inner), (mid + wide / 2 + size * 0.8f, mid + inner) })
                    if (Mathf.Abs(to - from) >= size)
                    {
                        on.DrawLine(new Vector2(from, rule), new Vector2(to, rule), WrittenGold, Mathf.Max(1.2f, size * 0.06f), true);
                        // A diamond at the outer end of the rule.
                        float p = size * 0.18f;
                        on.DrawColoredPolygon(new[] { new Vector2(to, rule - p), new Vector2(to + p, rule), new Vector2(to, rule + p), new Vector2(to - p, rule) }, WrittenGold);
                    }
                PatoqView.Write(on, Look.Serif, line, size, ink, mid - room / 2, room, baseline - panel.Position.Y, HorizontalAlignment.Center);
                if (under is { Length: > 0 })
                    PatoqView.Write(on, Look.Serif, under, small, Tiles.InkSoft, mid - room / 2, room, baseline - panel.Position.Y + size * 1.05f, HorizontalAlignment.Center);
            },
        }, false, Node.InternalMode.Disabled);
        return under is { Length: > 0 } ? panel.Position.Y + H * 0.14f : panel.Position.Y + H * 0.11f;
    }

    private void Footer(WiredTable wire)
    {
        var free = wire.Chests.Any(c => c.ForMoney);
        var store = wire.Stores.FirstOrDefault();
        string? line = wire.ShopTrouble ??
            ((wire.LastGot is { } fresh && !Withheld(wire, fresh)
                ? Words.T("{0} is yours", NameFor(wire, fresh))
                : null)
            ?? (wire.LastLimited is { } limited ? Words.T("{0} is yours, No. {1}", Backs.Called(limited.Item1), limited.Item2) : null)
            ?? (wire.LastSpill is { } spill && _opening is null ? Held(wire, spill) : null)
            ?? (_shelf switch
                {
                    "chests" => free && store is null ? Words.T("buying opens when the store does") : Words.T("free chests wait for you at the door"),
                    "faces" => Words.T("faces also come out of the chests"),
                    "flourishes" => Words.T("flourishes also come out of the chests"),
                    "coins" => store is null ? Words.T("buying opens when the store does") : null,
                    _ => null,
                }));
        if (!Session.SignedIn && !_sample && wire.ShopTrouble is null)
            line = line is null ? Words.T("sign in to keep what you buy") : line + " · " + Words.T("sign in to keep what you buy");
        if (line is null) return;
        var panel = Panel;
        var colour = wire.ShopTrouble is null ? Tiles.InkSoft : Tiles.RedInk;
        var footer = Look.Text(line, new Rect2(panel.Position.X + H * 0.05f, panel.End.Y - H * 0.062f,
            panel.Size.X - H * 0.1f, H * 0.04f), Mathf.RoundToInt(H * 0.026f), colour);
        footer.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
        AddChild(footer, false, Node.InternalMode.Disabled);
    }

    // ----- The shelves' cards ---------------------------------------------

    /// <summary>The room the shelves hang from and the footer leaves, so a full
    /// hand of faces can wrap into a second row before it outgrows the strip.</summary>
    private float CardsBottom => Panel.End.Y - H * 0.075f;

    /// <summary>Goods laid out in rows, each card <paramref name="make"/> builds —
    /// faces, chests, whatever the shelf sells.</summary>
    private void Cards(int many, float top, Func<int, Vector2, Control> make)
    {
        if (many <= 0) return;
        var stage = Panel;
        float width = stage.Size.X - H * 0.12f;
        float span = CardsBottom - top;
        float gap = H * 0.035f;
        int perRow = Math.Min(many, 5);
        int rows = (many + perRow - 1) / perRow;
        float word = Mathf.Min(span * 0.92f, (width - gap * (perRow - 1)) / perRow);
        // The cap is the band's own height, so the cards never run past the
        // bottom of the strip.
        float stride = rows == 1 ? span : Mathf.Min(span, word * 1.25f);
        float rowLeft = stage.Position.X + (stage.Size.X - (word * perRow + gap * (perRow - 1))) / 2;
        Control home = this;
        Vector2 nothing = new(0, top);
        if (rows > 1)
        {
            var scroll = new ScrollContainer
            {
                Position = new Vector2(stage.Position.X + H * 0.02f, top),
                Size = new(stage.Size.X - H * 0.04f, span),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            };
            var holder = new Control
            {
                CustomMinimumSize = new(stage.Size.X - H * 0.06f, rows * stride + (rows - 1) * gap),
                MouseFilter = MouseFilterEnum.Pass,
            };
            scroll.AddChild(holder, false, Node.InternalMode.Disabled);
            AddChild(scroll, false, Node.InternalMode.Disabled);
            // A turn of the screen rebuilds the shelves; the new reel starts
            // where the last was read, not a full hand of faces away from it.
            var scrolled = _rowsShelf == _shelf && _rows is not null && GodotObject.IsInstanceValid(_rows) ? _rows.ScrollVertical : 0;
            _rows = scroll;
            _rowsShelf = _shelf;
            Callable.From(() => { if (GodotObject.IsInstanceValid(scroll)) scroll.ScrollVertical = scrolled; }).CallDeferred();
            home = holder;
            nothing = Vector2.Zero;
            rowLeft -= stage.Position.X + H * 0.02f;
        }
        for (var i = 0; i < many; i++)
        {
            int row = i / perRow;
            int column = i % perRow;
            int rowCount = Math.Min(perRow, many - row * perRow);
            float offset = (perRow - rowCount) * (word + gap) / 2;
            int shown = Words.Rtl ? rowCount - 1 - column : column;
            var card = make(i, new Vector2(word, stride));
            card.Position = new Vector2(rowLeft + offset + shown * (word + gap), nothing.Y + row * (stride + gap));
            home.AddChild(card, false, Node.InternalMode.Disabled);
        }
    }

    /// <summary>The tallest a tag under a card will be; shrunk to the card it ties.</summary>
    private float PillHigh(Vector2 card) => Mathf.Min(Kit.Tall(H) * 0.9f, card.Y * 0.16f);

    /// <summary>The tag tied to a card's foot — a door that may be opened, coins it
    /// needs, or a closed door — or a tap's own plate, which eats its taps like one.
    /// The shop's own tags (pay, mine, plain, off) are painted whole by <see cref="PillPaint"/>,
    /// body and words; the card-face kinds keep the drawing below.</summary>
    private Godot.Button PillButton(Vector2 size, Pill kind, string text, bool coins, Action press = null)
    {
        Action<CanvasItem, Vector2> face = (on, s) =>
        {
            switch (kind)
            {
                case Pill.Mine: Tiles.DrawMine(on, s / 2); break;
                case Pill.Off: DoorView.DrawLock(on, s / 2, s.Y * 0.5f); break;
                case Pill.Tap: DrawCard(on, s); break;
                case Pill.DrawFace: DrawCard(on, s); break;
            }
            if (kind != Pill.Mine && kind != Pill.Off && kind != Pill.Tap)
            {
                float pad = s.X * 0.04f;
                // A loaded card is no longer the door, so its tag says so.
                bool dealt = kind == Pill.Loaded;
                if (dealt || kind == Pill.Worn)
                    PatoqView.Write(on, Look.Bold, Words.T(dealt ? "dealt" : "worn"),
                        Mathf.RoundToInt(s.Y * 0.32f), PatoqView.Paper, pad, s.X - pad * 2, s.Y * 0.42f, HorizontalAlignment.Center);
                else if (coins)
                {
                    // The coins ride on their own line above the word, so
                    // the word runs the whole tag and both stay legible.
                    var band = Mathf.RoundToInt(s.Y * 0.3f);
                    int top = band * 3 / 10;
                    int tall = (int)(band * 0.92f);
                    // Centred as one line, coins and all: the coins sit with
                    // the word rather than off to the side of it.
                    float run = tall + pad / 3 + Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1f, band).X;
                    float left = (s.X - run) / 2;
                    DrawCoinMark(on, new Vector2(left + tall / 2f, s.Y * 0.08f + band / 2f), tall);
                    on.DrawString(Look.Bold, new Vector2(left + tall + pad / 3, s.Y * 0.08f + top + Look.Bold.GetAscent(band) * 0.7f), text,
                        HorizontalAlignment.Left, -1f, band, PatoqView.Paper);
                }
                else
                    PatoqView.Write(on, Look.Bold, Words.T(text), Mathf.RoundToInt(s.Y * 0.3f), PatoqView.Paper,
                        pad, s.X - pad * 2, s.Y * 0.32f, HorizontalAlignment.Center);
            }
        };
        var pill = Plate(size, kind <= Pill.Off ? new PillPaint { kind = kind, text = text, coins = coins }.Paint : face);
        if (press is null || kind is Pill.Mine or Pill.Off) { pill.Disabled = true; Pointer.Still(pill); }
        else pill.Pressed += press;
        return pill;
    }

    /// <summary>A good's face: the paper a card or a chest is sold on, with its own
    /// rendering where there is one.</summary>
    private static Drawn CardFace(Vector2 size, Late art, float pictureShare, Action<CanvasItem, Vector2>? more = null)
        => CardFace(size, art?.Fetch ?? default, pictureShare, (on, s) =>
        {
            float pad = s.X * 0.08f;
            if (art?.Now is { } picture)
                DrawFitted(on, picture, new Rect2(pad, s.Y * 0.06f, s.X - pad * 2, s.Y * pictureShare));
            more?.Invoke(on, s);
        });

    /// <summary>A good's face whose art is brought by <paramref name="brings"/>.</summary>
    private static Drawn CardFace(Vector2 size, Fetch brings, float pictureShare, Action<CanvasItem, Vector2>? more = null)
    {
        var drawn = new Drawn { Size = size, MouseFilter = MouseFilterEnum.Ignore, Paint = (on, s) => { DrawCard(on, s); more?.Invoke(on, s); } };
        Brought.For(drawn, brings);
        return drawn;
    }

    /// <summary>Art from the bazaar's own tiles, asked for when somebody holds it.</summary>
    private static Late Shelved(string name)
        => new($"bazaar {name}", () => Tiles.Bazaar(name));

    /// <summary>Art a good can bring itself, by its id and kind.</summary>
    private static Late Good(string id, string kind)
        => new($"good {kind} {id}", () => GoodArt(id, kind));

    /// <summary>The paper a good is sold on.</summary>
    private static void DrawCard(CanvasItem on, Vector2 s)
        => Kit.DrawCard(on, new Rect2(Vector2.Zero, s), Mathf.Max(s.X, s.Y) * 2.2f);

    private static void DrawRoundFace(CanvasItem on, Texture2D? art, Rect2 room)
    {
        float radius = Mathf.Min(room.Size.X, room.Size.Y) / 2;
        var mid = room.GetCenter();
        var half = new Vector2(radius, radius);
        // A face is the window it is worn at, so it meets that window's own edge.
        if (art is not null) Tiles.DrawInOval(on, art, mid, half);
        else on.DrawCircle(mid, radius, Tiles.Cream, antialiased: true);
        Tiles.DrawWindowEdge(on, mid, half);
    }

    private Button Priced(string key, Button pill)
        => _pills[key] = pill;

    /// <summary>Yours now, said over the tag its purchase was paid in, once the
    /// store is heard saying so; a trouble in the shop drops the wait.</summary>
    private void Cheer(WiredTable wire)
    {
        if (_paying is { } paid)
            if (wire.ShopTrouble is not null) _paying = null;
            else if (paid.Done(wire))
            {
                _paying = null;
                _cheered = (paid.Said, Time.GetTicksMsec());
                Sound.Play(Sound.Has("bought") ? "bought" : "coins", 0);
            }
        if (_cheered is { } note && _pills.TryGetValue(note.Said, out var where))
            BuyCheer.On(where, note.At);
    }
}
