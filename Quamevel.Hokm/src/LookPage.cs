/*
 * Builds a live preview of the card table so the player can see and change what they wear: the
 * ground, ring and glass, three face-down fans, a sample trick or flourish preview in the middle,
 * a 13-card hand, four seat plates, and a row of round buttons along the top. Tapping a round
 * opens a side drawer of choosable tiles, and the stage scales aside to make room, while the
 * "cards" round raises MyCards instead. Build is the one rebuild path, and _Process runs it
 * whenever the wire's shop version or sash object differs from what Build last recorded. Each tile
 * press records a choice and calls Build again. Told and the glass timer store the wire's version
 * after telling it, so a version they have already read does not trigger another rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Core;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Godot;

namespace Quamevel.Hokm;

/// <summary>A table painted as itself, choosable the way the shop is chosen.</summary>
public partial class LookPage : Control
{
    /// <summary>
    /// Raised by the back round, the back action or Leave, and only when no drawer is open; with a
    /// drawer open those close it instead.
    /// </summary>
    [Signal]
    public delegate void ClosedEventHandler();

    /// <summary>
    /// Raised when the "cards" round is tapped, after any open drawer has been closed.
    /// </summary>
    [Signal]
    public delegate void MyCardsEventHandler();

    public static readonly string[] PageLines = { "At the table", "see it at the table", "tap one to change it", "back", "face", "the throne", "the card back", "the table", "the card pack", "my cards", "the badge", "glass", "no glass", "no badge yet", "common" };
    /// <summary>
    /// The house worn by the player's own plate (place 0); every other seat wears its own name as
    /// its house.
    /// </summary>
    private const string MyHouse = "Fereydun";
    /// <summary>The things to tap, in order.</summary>
    private static readonly string[] Kinds = { "face", "throne", "back", "table", "pack", "cards", "badge" };
    /// <summary>Every kind that opens a drawer — everything but "my cards".</summary>
    private static readonly string[] Drawers = { "face", "throne", "back", "table", "pack", "badge" };

    /// <summary>
    /// The three other seats in place order 1 to 3, because Chair reads Others[place - 1]. Each
    /// Face is passed to FaceArt.Of, so it can be a king name from School or a plain face key.
    /// </summary>
    private static readonly (string Name, string Face)[] Others =
    {
        ("Tur", School.KingName(Suit.Spades)),
        ("Iraj", "iraj"),
        ("Salm", School.KingName(Suit.Clubs)),
    };

    /// <summary>
    /// Thirteen cards that form the base of the shown hand. Hand drops any of them that the middle
    /// trick lays down, so no card appears both in hand and in the middle.
    /// </summary>
    private static readonly Card[] Sample =
    {
        new Card(Suit.Spades, Rank.Ace),
        new Card(Suit.Spades, Rank.King),
        new Card(Suit.Spades, Rank.Queen),
        new Card(Suit.Spades, Rank.Jack),
        new Card(Suit.Spades, Rank.Ten),
        new Card(Suit.Spades, Rank.Seven),
        new Card(Suit.Hearts, Rank.Ace),
        new Card(Suit.Hearts, Rank.King),
        new Card(Suit.Hearts, Rank.Queen),
        new Card(Suit.Clubs, Rank.Ace),
        new Card(Suit.Clubs, Rank.Nine),
        new Card(Suit.Diamonds, Rank.King),
        new Card(Suit.Diamonds, Rank.Jack),
    };

    /// <summary>
    /// Eights and sixes, none of which are in Sample, used in this order to refill the hand back up
    /// to 13 after the middle trick's cards are removed.
    /// </summary>
    private static readonly Card[] Spare =
    {
        new Card(Suit.Spades, Rank.Eight),
        new Card(Suit.Hearts, Rank.Eight),
        new Card(Suit.Clubs, Rank.Eight),
        new Card(Suit.Diamonds, Rank.Eight),
        new Card(Suit.Spades, Rank.Six),
        new Card(Suit.Hearts, Rank.Six),
        new Card(Suit.Clubs, Rank.Six),
        new Card(Suit.Diamonds, Rank.Six),
    };

    /// <summary>
    /// Sets which suit Dressed searches first and the suit order the hand is sorted in.
    /// </summary>
    private static readonly Suit[] SuitOrder = { Suit.Spades, Suit.Hearts, Suit.Clubs, Suit.Diamonds };

    /// <summary>
    /// Set by Lay, which _Ready calls before any Build, so the null-forgiving reads of the layout
    /// below hold once the page is ready.
    /// </summary>
    private TableLayout? _layout;
    private Control _grounds = null!;
    private Control _stage = null!;
    private GlassPane _glass = null!;
    private Drawn _ring = null!;
    private TableLife _life = null!;
    private Control _fans = null!;
    private Control _middle = null!;
    private Control _chairs = null!;
    private Control _hand = null!;
    private Control _over = null!;
    private Control _drawerLayer = null!;
    private Control _things = null!;
    private Control _bringing = null!;
    /// <summary>What this page set out to show, and what is on screen.</summary>
    private string _wanted = "tile";
    /// <summary>
    /// Null until Dress first runs. Until then the ring paints nothing and Build does not relay the
    /// glass.
    /// </summary>
    private string? _shown;
    /// <summary>The drawer open, if one is.</summary>
    private string? _drawer;
    /// <summary>A drawer's list, kept so the place it was at is kept when the same drawer is rebuilt.</summary>
    private ScrollContainer? _list;
    /// <summary>
    /// The drawer kind that _list was built for. BuildDrawer only carries the scroll offset over
    /// when this matches the drawer being rebuilt.
    /// </summary>
    private string? _listKind;
    /// <summary>The page stepping aside for a drawer, if it is mid-way.</summary>
    private Tween? _aside;
    /// <summary>
    /// Set by Toggle when a drawer opens from none and cleared by BuildDrawer after the slide-in.
    /// Rebuilding an open drawer, or switching straight to another one, therefore does not replay
    /// the animation.
    /// </summary>
    private bool _opening;
    /// <summary>What the fans and the middle are laid out for — rebuilt only when one of these has changed.</summary>
    private string? _fanned;
    /// <summary>
    /// Holds the dressed card and its family list. A matching key makes BuildMiddle return early.
    /// </summary>
    private string? _playing;
    /// <summary>
    /// The right edge of the title plus a gap, written by BuildOver. ThingsRoom starts here, so
    /// BuildOver must run before BuildThings, as it does in Build.
    /// </summary>
    private float _titleEnd;
    /// <summary>Counts the glass slider's moves, so only the last is sent once it settles.</summary>
    private int _glassTold;
    /// <summary>The shop version this page was last built for.</summary>
    private int _drawn = -1;
    /// <summary>
    /// Compared by reference in _Process, so a new sash object triggers a rebuild even if its
    /// contents are equal.
    /// </summary>
    private object? _sashSeen;
    /// <summary>Whether the badges have been asked for.</summary>
    private bool _sashAsked;
    private WiredTable? _wire;

    /// <summary>
    /// Setting the wire resets _drawn to -1, so the next _Process sees a version mismatch and
    /// rebuilds against the new wire. With no wire, the compared version is 0.
    /// </summary>
    public WiredTable? Wire
    {
        get => _wire;
        set { _wire = value; _drawn = -1; }
    }

    /// <summary>Where this page returns to.</summary>
    public string BackTo { get; set; } = "back";

    private float W => Size.X;
    private float H => Size.Y;
    /// <summary>
    /// Read through _layout, so it is only valid after Lay has run.
    /// </summary>
    private float Safe => _layout!.Safe;

    /// <summary>
    /// Lets Backs and Thrones release what they hold as the page leaves the tree, then runs the
    /// base exit.
    /// </summary>
    public override void _ExitTree()
    {
        Backs.LetGo();
        Thrones.LetGo();
        base._ExitTree();
    }

    /// <summary>
    /// Counts every point as inside the control. Together with MouseFilter Stop set in _Ready, the
    /// page takes pointer input anywhere and nothing behind it receives it.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    /// <summary>
    /// Sets up input handling and the TableLayout switches, opens a drawer named on the command
    /// line, creates the layers in drawing order and lays them out once.
    /// </summary>
    public override void _Ready()
    {
        Kit.Seat(this, false);
        // The back action closes an open drawer before it closes the page. Returning true reports
        // the action as handled in both cases.
        GoBack.On(this, () =>
        {
            if (_drawer != null)
                CloseDrawer();
            else
                EmitSignal(SignalName.Closed);
            return true;
        });
        MouseFilter = MouseFilterEnum.Stop;
        // These static switches are set before Lay, so TableLayout.Of computes the layout under
        // this page's settings.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Rooftop = false;
        TableLayout.People = false;
        TableLayout.Corners = true;
        TableLayout.Seated = false;
        TableLayout.FromChair = false;
        _wanted = Tables.Mine;

        // "--look-drawer face" opens the face drawer on start. The kind must be in Drawers, so
        // "cards" cannot be opened this way, and a flag with no following value is ignored.
        // _opening stays false, so the drawer appears without sliding in.
        string[] said = Launch.Said;
        int at = Array.IndexOf(said, "--look-drawer");
        if (at >= 0 && at + 1 < said.Length && Drawers.Contains(said[at + 1]))
            _drawer = said[at + 1];

        // Children added later draw on top, so the order is ground, stage, over, drawer layer,
        // rounds, then loaders. The rounds sit above the drawer layer so they stay tappable over
        // its full-screen catcher and sheet.
        _grounds = Layer();
        _stage = Layer();
        _glass = new GlassPane(OnTheGlass);
        _stage.AddChild(_glass);
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        // The ring is painted for the table actually shown, not the one wanted, so it never runs
        // ahead of the ground.
        _ring.Paint = (on, size) =>
        {
            string? shown = _shown;
            if (shown != null)
                Tables.DrawRing(on, shown, new Rect2(Vector2.Zero, size), null, null, true, Tables.NoOf(shown));
        };
        _stage.AddChild(_ring);
        // TableLife reads the layout through a delegate, so it always sees the latest _layout
        // after each Lay.
        _life = new TableLife { Layout = () => _layout! };
        _life.SetAnchorsPreset(LayoutPreset.FullRect);
        _stage.AddChild(_life);
        _fans = Layer(_stage);
        _middle = Layer(_stage);
        _chairs = Layer(_stage);
        _hand = Layer(_stage);
        _over = Layer();
        _drawerLayer = Layer();
        _things = Layer();
        _bringing = Layer();
        // Every resize recomputes the layout and rebuilds. The direct call after it covers the
        // first size.
        Resized += Lay;
        Lay();
    }

    /// <summary>
    /// Makes a full-rect container that ignores the mouse, so clicks pass through to its children
    /// and to layers below. It is attached to the page unless a parent is given.
    /// </summary>
    private Control Layer(Control? on = null)
    {
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        (on ?? this).AddChild(layer);
        return layer;
    }

    public override void _Draw()
    {
        Kit.DrawGround(this, Size, "me");
    }

    /// <summary>
    /// Per frame, this dresses the wanted table once Brought reports its fetch present, advances
    /// each seat plate, and rebuilds when the wire's shop version or sash object has changed since
    /// the last Build.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_wanted != _shown && Brought.Has(Tables.Fetch(_wanted)))
            Dress(_wanted);
        foreach (var plate in _chairs.GetChildren().OfType<SeatPlate>())
            plate.Tick(delta);
        if ((_wire?.ShopVersion ?? 0) != _drawn || !ReferenceEquals(_wire?.Sash, _sashSeen))
            Build();
    }

    /// <summary>
    /// Lists the card slots the glass pane covers: slots placed directly in the middle, plus slots
    /// two levels down inside a FlourishPreview (children of its children). Fan and hand cards are
    /// not included.
    /// </summary>
    private IEnumerable<CardSlot> OnTheGlass()
    {
        foreach (Node child in _middle.GetChildren())
        {
            if (child is CardSlot slot)
                yield return slot;
            if (child is FlourishPreview preview)
            {
                foreach (Node part in preview.GetChildren())
                {
                    foreach (var inner in part.GetChildren().OfType<CardSlot>())
                        yield return inner;
                }
            }
        }
    }

    /// <summary>
    /// Public entry for forcing a full rebuild.
    /// </summary>
    public void Fresh()
    {
        Build();
    }

    /// <summary>
    /// Recomputes the layout and snaps the stage scale, fits the ring and glass to the ring rect,
    /// then clears the fan and middle keys so they rebuild at the new sizes before Ask and Build.
    /// </summary>
    private void Lay()
    {
        _layout = TableLayout.Of(this, false);
        StepAside(true);
        Rect2 ring = _layout.RingRect;
        _ring.Position = ring.Position;
        _ring.Size = ring.Size;
        _ring.QueueRedraw();
        _glass.Position = ring.Position;
        _glass.Size = ring.Size;
        _fanned = null;
        _playing = null;
        Ask();
        Build();
    }

    /// <summary>
    /// The drawer panel width is 36% of the width, clamped between 0.56H and 0.72H (0.9H on touch).
    /// At 1920x1080 without touch, 691.2 lies inside 604.8–777.6, so it stays 691.2.
    /// </summary>
    private float PanelWide => Mathf.Clamp(W * 0.36f, H * 0.56f, H * (_layout!.Touch ? 0.9f : 0.72f));
    /// <summary>
    /// The panel is right-aligned, inset by 1.5% of height plus the safe margin, and is 97% of the
    /// height tall.
    /// </summary>
    private Rect2 PanelRect => new Rect2(W - PanelWide - H * 0.015f - Safe, H * 0.015f, PanelWide, H * 0.97f);
    private float PanelPad => H * 0.018f;
    /// <summary>
    /// Fits seven rounds across the panel's inner width. Dividing by 7.4 rather than 7 leaves 0.4
    /// of a round for the six gaps, which BuildThings spreads evenly. At a width of 691.2 and a pad
    /// of 19.44, each round is about 88.1 and each gap about 5.9.
    /// </summary>
    private float PanelThing => (PanelWide - PanelPad * 2f) / 7.4f;

    /// <summary>
    /// Scales the stage about its left-middle pivot so it shrinks toward the left and fits beside
    /// the open panel. It never grows above 1. At 1920x1080 the panel starts at 1212.6, giving
    /// (1212.6 - 16.2) / 1920 ≈ 0.62. Any running tween is killed first, so an open and a close do
    /// not fight each other.
    /// </summary>
    private void StepAside(bool now = false)
    {
        float room = (PanelRect.Position.X - H * 0.015f) / W;
        Vector2 scale = Vector2.One * (_drawer == null ? 1f : Mathf.Min(1f, room));
        _stage.PivotOffset = new Vector2(0f, H / 2f);
        _aside?.Kill();
        if (now)
        {
            _stage.Scale = scale;
            return;
        }
        _aside = _stage.CreateTween();
        _aside.TweenProperty(_stage, "scale", scale, 0.22).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
    }

    /// <summary>
    /// Drops any pending loader, then adds a Brought carrying the wanted table's fetch, unless
    /// Brought already has it. _Process keeps polling Brought.Has and dresses the table once it
    /// reports true.
    /// </summary>
    private void Ask()
    {
        foreach (Node node in _bringing.GetChildren())
            node.QueueFree();
        if (Brought.Has(Tables.Fetch(_wanted)))
            return;
        _bringing.AddChild(new Brought { What = Tables.Fetch(_wanted), Size = Vector2.One, MouseFilter = MouseFilterEnum.Ignore });
    }

    /// <summary>
    /// Puts the given table's ground over the current one. The new ground fades in over 0.2 seconds
    /// the first time and 0.4 seconds afterwards, and the previous ground is freed when the fade
    /// ends. The ring fades back in and the glass and table life switch to the same table.
    /// </summary>
    private void Dress(string table)
    {
        bool first = _shown == null;
        _shown = table;
        var ground = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        ground.SetAnchorsPreset(LayoutPreset.FullRect);
        ground.Paint = (on, s) =>
        {
            Rect2 whole = Kit.Whole(on, s);
            Texture2D? picture = Tables.Ground(table);
            if (picture != null)
            {
                // Scales the picture to cover the whole area, centred and cropped. A 1000x1000
                // picture on 1920x1080 takes scale max(1.92, 1.08) = 1.92, becoming 1920x1920 and
                // placed 420 above the top.
                float scale = Mathf.Max(whole.Size.X / picture.GetWidth(), whole.Size.Y / picture.GetHeight());
                Vector2 size = picture.GetSize() * scale;
                on.DrawTextureRect(picture, new Rect2(whole.Position + (whole.Size - size) / 2f, size), false, null, false);
            }
            else
            {
                on.DrawRect(whole, Tiles.Cream, true, -1f, false);
            }
            // An optional veil colour is washed over the ground or the cream fallback.
            Color? veil = Tables.Veil(table);
            if (veil.HasValue)
                on.DrawRect(whole, veil.Value, true, -1f, false);
        };
        // Taken before the new ground is added, so this is the ground currently on screen.
        var old = _grounds.GetChildren().OfType<Drawn>().LastOrDefault();
        _grounds.AddChild(ground);
        ground.Modulate = new Color(1f, 1f, 1f, 0f);
        Tween fade = ground.CreateTween();
        fade.TweenProperty(ground, "modulate:a", 1f, first ? 0.2 : 0.4).SetTrans(Tween.TransitionType.Sine);
        if (old != null)
            fade.TweenCallback(Callable.From(new Action(old.QueueFree)));
        _ring.Visible = true;
        _ring.QueueRedraw();
        _ring.Modulate = new Color(1f, 1f, 1f, 0f);
        _ring.CreateTween().TweenProperty(_ring, "modulate:a", 1f, 0.3);
        _glass.Lay(table, Tables.SmokeOf(table));
        _life.Wear(table);
    }

    /// <summary>
    /// Records the version and sash first, so _Process stops asking for a rebuild. If the chosen
    /// table has changed, Build only asks for it, and the actual dress happens later in _Process.
    /// Otherwise it relays the glass with the table's current smoke. Every part of the page is then
    /// rebuilt, with BuildOver before BuildThings.
    /// </summary>
    private void Build()
    {
        _drawn = _wire?.ShopVersion ?? 0;
        _sashSeen = _wire?.Sash;
        if (Tables.Mine != _wanted)
        {
            _wanted = Tables.Mine;
            Ask();
        }
        else
        {
            string? shown = _shown;
            if (shown != null)
                _glass.Lay(shown, Tables.SmokeOf(shown));
        }
        BuildChairs();
        BuildFans();
        BuildMiddle();
        BuildHand();
        BuildOver();
        BuildThings();
        BuildDrawer();
    }

    /// <summary>
    /// Place 0 is the player, with their own name, face and MyHouse. Places 1 to 3 come from
    /// Others, and each of them uses its name as its house.
    /// </summary>
    private static (string Name, string Face, string House) Chair(int place)
    {
        if (place == 0)
            return (Session.Name, FaceArt.Mine, MyHouse);
        var (name, face) = Others[place - 1];
        return (name, face, name);
    }

    /// <summary>
    /// Recreates the four seat plates at the layout's plate rects. All plates share the player's
    /// court, but only place 0 gets the court number, the worn seals and the hakem mark.
    /// </summary>
    private void BuildChairs()
    {
        foreach (Node node in _chairs.GetChildren())
            node.QueueFree();
        string court = Thrones.Mine;
        IReadOnlyList<(string, int)> seals = Session.SealsWorn;
        for (int place = 0; place < 4; place++)
        {
            Rect2 rect = _layout!.Plate(place);
            var (name, face, house) = Chair(place);
            var plate = new SeatPlate
            {
                Seat = (Seat)place,
                Position = rect.Position,
                Size = rect.Size,
                MouseFilter = MouseFilterEnum.Ignore,
                IsMe = place == 0,
                Upright = true,
                OnCloth = true,
                OnTiles = TableLayout.Tiles,
                PlaqueGrown = 1.35f,
                PlayerName = name,
            };
            // When the face key has no art and tiles are on, the portrait for the name is tried
            // instead.
            plate.Avatar = FaceArt.Of(face) ?? (TableLayout.Tiles ? FaceArt.Of(Tiles.PortraitFor(name)) : null);
            plate.IsHakem = place == 0;
            // House is left null whenever it equals the player name, which is the case for every
            // other seat here.
            plate.House = house == name ? null : house;
            plate.Wears = house;
            plate.Court = court;
            plate.CourtNo = place == 0 ? Thrones.MyNo : 0;
            plate.Seals = place == 0 ? seals : Array.Empty<(string, int)>();
            plate.FaceKept = 1f * Thrones.Fits(court);
            // Seals go on the left for plates whose centre lies past 60% of the layout width.
            plate.SealsOnLeft = plate.Position.X + plate.Size.X / 2f > _layout.Width * 0.6f;
            _chairs.AddChild(plate);
            // On top of the per-frame ticks from _Process, the player's plate is advanced by 0.75
            // seconds at once when it is built.
            if (place == 0)
                plate.Tick(0.75);
        }
    }

    /// <summary>
    /// Lays 13 face-down cards in each of the three other seats' fans, 39 in all, wearing the
    /// chosen back. The rebuild is skipped unless the back or its number has changed, or Lay has
    /// cleared the key.
    /// </summary>
    private void BuildFans()
    {
        string fanned = $"{Backs.Mine}:{Backs.MyNo}";
        if (fanned == _fanned)
            return;
        _fanned = fanned;
        foreach (Node node in _fans.GetChildren())
            node.QueueFree();
        for (int seat = 1; seat < 4; seat++)
        {
            for (int card = 0; card < 13; card++)
            {
                Rect2 rect = _layout!.TheirCard(seat, card, 13);
                _fans.AddChild(new CardSlot
                {
                    FaceDown = true,
                    Position = rect.Position,
                    Size = rect.Size,
                    PivotOffset = rect.Size / 2f,
                    Rotation = _layout.TheirCardAngle(seat, card, 13),
                    Wears = Backs.Mine,
                    WearsNo = Backs.MyNo,
                    MouseFilter = MouseFilterEnum.Ignore,
                });
            }
        }
    }

    /// <summary>
    /// Fills the table's middle within the ellipse's bounding box, centre minus the axes with twice
    /// the axes as size. With no families, the trick's cards are placed as plain slots. Otherwise a
    /// FlourishPreview is shown. OnTheGlass relies on these being direct children of _middle.
    /// </summary>
    private void BuildMiddle()
    {
        Card card = Dressed;
        IReadOnlyList<string> families = Families(card);
        var room = new Rect2(_layout!.TableCentre - _layout.TableAxes, _layout.TableAxes * 2f);
        string playing = $"{card}:{string.Join('+', families)}";
        if (playing == _playing)
            return;
        _playing = playing;
        foreach (Node node in _middle.GetChildren())
            node.QueueFree();
        if (families.Count == 0)
        {
            foreach (CardPlay play in FlourishPreview.Trick(card))
            {
                Rect2 lying = FlourishPreview.LyingIn(room.Size, play.Seat);
                _middle.AddChild(new CardSlot { Card = play.Card, Position = room.Position + lying.Position, Size = lying.Size, MouseFilter = MouseFilterEnum.Ignore });
            }
            return;
        }
        var preview = new FlourishPreview { Position = room.Position, Size = room.Size, Ring = false };
        _middle.AddChild(preview);
        preview.Card = card;
        preview.Families = families;
    }

    /// <summary>
    /// Rebuilt on every Build without a key, so seal changes on hand cards always show.
    /// </summary>
    private void BuildHand()
    {
        foreach (Node node in _hand.GetChildren())
            node.QueueFree();
        IReadOnlyList<Card> hand = Hand(Dressed);
        for (int i = 0; i < hand.Count; i++)
        {
            Rect2 rect = _layout!.MyCard(i, hand.Count);
            _hand.AddChild(new CardSlot
            {
                Card = hand[i],
                Position = rect.Position,
                Size = rect.Size,
                PivotOffset = rect.Size / 2f,
                Rotation = _layout.MyCardAngle(i, hand.Count),
                Seal = SealOn(hand[i]),
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
    }

    /// <summary>
    /// Replaces the back round and the title. The title's width sets _titleEnd for ThingsRoom.
    /// </summary>
    private void BuildOver()
    {
        foreach (Node node in _over.GetChildren())
            node.QueueFree();
        _over.AddChild(Kit.Back(H, Safe, Leave, BackTo, null, null));
        Label title = Kit.Title("At the table", H, Safe, -1f);
        _over.AddChild(title);
        _titleEnd = title.Position.X + title.Size.X + H * 0.03f;
    }

    private void Leave()
    {
        if (_drawer != null)
        {
            CloseDrawer();
            return;
        }
        EmitSignal(SignalName.Closed);
    }

    /// <summary>
    /// Picks the card to show off: searching spades, hearts, clubs, diamonds in turn, and within
    /// each suit by descending Rank value, it returns the first card that has a chosen flourish and
    /// at least one owned one. The ace of spades is used when none qualify.
    /// </summary>
    private static Card Dressed
    {
        get
        {
            foreach (Suit suit in SuitOrder)
            {
                foreach (Rank rank in Thirteen.Ranks.OrderByDescending(rank => rank))
                {
                    var card = new Card(suit, rank);
                    if (Flourishes.Chosen(card).Length > 0 && Flourishes.OwnedOn(card).Count > 0)
                        return card;
                }
            }
            return new Card(Suit.Spades, Rank.Ace);
        }
    }

    /// <summary>
    /// "*" means every owned family. Otherwise the result is the chosen family only if it is owned,
    /// and empty if not. With owned [a, b], "b" gives [b], while "c" or an empty choice gives [].
    /// </summary>
    private static IReadOnlyList<string> Families(Card card)
    {
        IReadOnlyList<string> owned = Flourishes.OwnedOn(card);
        string chosen = Flourishes.Chosen(card);
        if (chosen == "*")
            return owned;
        return chosen.Length > 0 && owned.Contains(chosen) ? new[] { chosen } : Array.Empty<string>();
    }

    /// <summary>
    /// Removes the trick's cards from Sample, tops up from Spare in order until 13, then sorts by
    /// SuitOrder and descending rank. If the trick takes four Sample cards, nine remain and the
    /// four eights bring the hand back to 13.
    /// </summary>
    private static IReadOnlyList<Card> Hand(Card dressed)
    {
        var laid = FlourishPreview.Trick(dressed).Select(play => play.Card).ToHashSet();
        var hand = Sample.Where(card => !laid.Contains(card)).ToList();
        foreach (Card card in Spare)
        {
            if (hand.Count >= 13)
                break;
            if (!laid.Contains(card) && !hand.Contains(card))
                hand.Add(card);
        }
        return hand.OrderBy(card => Array.IndexOf(SuitOrder, card.Suit)).ThenByDescending(card => card.Rank).ToList();
    }

    private static string? SealOn(Card card) => Flourishes.Family(Flourishes.MyWorn, card, 0);

    /// <summary>
    /// The first non-null seal across the sorted shown hand. The "cards" round draws it in the
    /// king's corner.
    /// </summary>
    private static string? FirstSeal => Hand(Dressed).Select(SealOn).FirstOrDefault(seal => seal != null);

    /// <summary>
    /// Anything not listed, "badge" included, maps to "the badge". The English result is then
    /// passed through Words.T by callers.
    /// </summary>
    private static string KindName(string kind) => kind switch
    {
        "face" => "face",
        "throne" => "the throne",
        "back" => "the card back",
        "table" => "the table",
        "pack" => "the card pack",
        "cards" => "my cards",
        _ => "the badge",
    };

    /// <summary>
    /// Text of the current choice for the drawer head. The face kind and unknown kinds give an
    /// empty string, which leaves the head with just the kind name.
    /// </summary>
    private static string NowSaid(string kind)
    {
        switch (kind)
        {
            case "throne":
                // If no throne matches, the default entry has a null Name and the text is empty.
                var throne = Thrones.All.FirstOrDefault(one => one.Folder == Thrones.Mine);
                return throne.Name != null ? WithNo(Words.T(throne.Name), Thrones.MyNo) : string.Empty;
            case "back":
                return WithNo(Words.T(Backs.Called(Backs.Mine)), Backs.MyNo);
            case "table":
                return WithNo(Words.T(Tables.Called(Tables.Mine)), Tables.MyNo);
            case "pack":
                return Words.T(MyPage.DeckName(Decks.Mine));
            case "badge":
                IReadOnlyList<(string, int)> seals = Session.SealsWorn;
                // All worn badge names are joined with " · ".
                return seals != null && seals.Count > 0
                    ? string.Join(" · ", seals.Select(seal => BadgeArt.Name(seal.Item1)))
                    : Words.T("no badge yet");
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Appends the numbered form of no when Backs.Numbered gives one. It is used for thrones and
    /// tables as well as backs.
    /// </summary>
    private static string WithNo(string name, int no)
    {
        string? numbered = Backs.Numbered(no);
        if (numbered == null)
            return name;
        return name + " " + numbered;
    }

    /// <summary>
    /// Runs from the title's end to 2% of height before the drawn plate of seat 2. It is at least
    /// 0.3H wide and 0.16H tall.
    /// </summary>
    private Rect2 ThingsRoom
    {
        get
        {
            float end = _layout!.PlateDrawn(_layout.Plate(2)).Position.X - H * 0.02f;
            return new Rect2(_titleEnd, 0f, Mathf.Max(H * 0.3f, end - _titleEnd), H * 0.16f);
        }
    }

    /// <summary>
    /// Places the seven rounds. With no drawer they are centred in ThingsRoom, each at most 0.096H
    /// wide, and a hint pill sits beneath them. With a drawer open they move to the top of the
    /// panel, PanelThing wide and spread across its inner width. At H = 1080 with a room 1000 wide,
    /// the gap is 15.12, the fit is 129.9 and the size is 103.68, so the row is 816.48 wide and
    /// starts 91.76 in.
    /// </summary>
    private void BuildThings()
    {
        foreach (Node node in _things.GetChildren())
            node.QueueFree();
        float h = H;
        Rect2 room = ThingsRoom;
        float gap = h * 0.014f;
        float size = Mathf.Min(h * 0.096f, (room.Size.X - gap * (Kinds.Length - 1)) / Kinds.Length);
        float wide = size * Kinds.Length + gap * (Kinds.Length - 1);
        float left = room.Position.X + (room.Size.X - wide) / 2f;
        float top = h * 0.016f;
        if (_drawer != null)
        {
            Rect2 panel = PanelRect;
            size = PanelThing;
            gap = (panel.Size.X - PanelPad * 2f - size * Kinds.Length) / (Kinds.Length - 1);
            left = panel.Position.X + PanelPad;
            top = panel.Position.Y + h * 0.01f;
        }
        for (int i = 0; i < Kinds.Length; i++)
        {
            string kind = Kinds[i];
            bool open = kind == _drawer;
            // The round's picture fills its middle 60%, and the open kind gets a gold ring.
            Button round = Kit.Round(size, false, (on, s) =>
            {
                Picture(on, kind, new Rect2(s * 0.2f, s * 0.6f));
                if (open)
                    on.DrawArc(s / 2f, s.X * 0.46f, 0f, Mathf.Tau, 64, Tiles.Gold, Mathf.Max(2f, h * 0.004f), true);
            });
            round.TooltipText = Words.T(KindName(kind));
            round.MouseDefaultCursorShape = CursorShape.PointingHand;
            // In right-to-left text the slot order is mirrored, so the first kind sits rightmost.
            int slot = Words.Rtl ? Kinds.Length - 1 - i : i;
            round.Position = new Vector2(left + slot * (size + gap), top);
            // Each handler captures its own kind, because kind is declared inside the loop body.
            round.Pressed += () => Toggle(kind);
            _things.AddChild(round);
        }
        if (_drawer != null)
            return;

        int hintSize = Mathf.RoundToInt(h * 0.022f);
        string said = Words.T("tap one to change it");
        float saidWide = Look.Serif.GetStringSize(said, HorizontalAlignment.Left, -1f, hintSize).X;
        // The hint is as wide as its text plus 0.06H, but no more than 0.4H or the room less
        // 0.02H.
        float hintWide = Mathf.Min(Mathf.Min(h * 0.4f, room.Size.X - h * 0.02f), saidWide + h * 0.06f);
        var hintRect = new Rect2(room.Position.X + (room.Size.X - hintWide) / 2f, top + size + h * 0.008f, hintWide, hintSize * 1.4f);
        var hint = new Drawn { Position = hintRect.Position, Size = hintRect.Size, MouseFilter = MouseFilterEnum.Ignore };
        hint.Paint = (on, s) =>
        {
            Color navy = Kit.EnamelNavy;
            navy.A = 0.72f;
            var box = new StyleBoxFlat { BgColor = navy, AntiAliasing = true };
            // A corner radius of half the height makes the hint a pill.
            box.SetCornerRadiusAll(Mathf.RoundToInt(s.Y / 2f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, s));
            int fits = Look.Fits(Look.Serif, said, hintSize, s.X - h * 0.03f);
            PatoqView.Write(on, Look.Serif, said, fits, Kit.OnNavy, h * 0.015f, s.X - h * 0.03f, s.Y / 2f + fits * 0.36f, HorizontalAlignment.Center, false);
        };
        _things.AddChild(hint);
    }

    /// <summary>
    /// Draws the current choice for a kind into box. Any kind not listed draws the single worn
    /// badge, or an empty badge id with step 0 when none is worn.
    /// </summary>
    private static void Picture(CanvasItem on, string kind, Rect2 box)
    {
        Vector2 centre = box.GetCenter();
        var king = new Card(Suit.Hearts, Rank.King);
        switch (kind)
        {
            case "face":
            {
                // The radius leaves a 10% band, which the gold disc fills to form the rim.
                float radius = Mathf.Min(box.Size.X, box.Size.Y) / 2f / 1.1f;
                on.DrawCircle(centre, radius * 1.1f, Tiles.Gold, true, -1f, true);
                Texture2D? face = FaceArt.Of(FaceArt.Mine);
                if (face != null)
                    Tiles.DrawInOval(on, face, centre, new Vector2(radius, radius), 1f);
                else
                    Tiles.DrawInitial(on, centre, new Vector2(radius, radius), Session.Name, false);
                Tiles.DrawFaceRim(on, centre, radius, radius * 1.1f, Tiles.Gold);
                Color ink = Tiles.Ink;
                ink.A = 0.6f;
                on.DrawArc(centre, radius * 1.1f, 0f, Mathf.Tau, 48, ink, 1.5f, true);
                return;
            }
            case "throne":
            {
                var throne = Thrones.Throne(Thrones.Mine, false);
                if (throne != null)
                    MyPage.Fit(on, throne.Picture, centre, box.Size.X, box.Size.Y, false, null);
                return;
            }
            case "back":
            {
                Texture2D? back = Backs.Picture(Backs.Mine) ?? CardArt.Back();
                if (back != null)
                    BackPlates.Engrave(on, Backs.Mine, Backs.MyNo, MyPage.Fit(on, back, centre, box.Size.X, box.Size.Y, true, null));
                return;
            }
            case "table":
                Tables.DrawSmall(on, Tables.Mine, ShopView.TableRoom(box), false, null, null, 0);
                return;
            case "pack":
            {
                Texture2D? pack = CardArt.Face(king, MyPage.PackOf(Decks.Mine));
                if (pack != null)
                    MyPage.Fit(on, pack, centre, box.Size.X, box.Size.Y, true, null);
                return;
            }
            case "cards":
            {
                Texture2D? face = CardArt.Face(king);
                if (face == null)
                    return;
                Rect2 drawn = MyPage.Fit(on, face, centre, box.Size.X, box.Size.Y, true, null);
                string? seal = FirstSeal;
                if (seal == null)
                    return;
                float side = drawn.Size.X * 0.44f;
                FlourishSeal.Draw(on, new Rect2(drawn.Position.X + drawn.Size.X * 0.06f, drawn.End.Y - side - drawn.Size.Y * 0.04f, side, side), seal);
                return;
            }
            default:
            {
                (string, int)? worn = Session.SealWorn;
                BadgeArt.Draw(on, centre, Mathf.Min(box.Size.X, box.Size.Y) / 2f * 0.95f, worn?.Item1 ?? string.Empty, worn?.Item2 ?? 0, null);
                return;
            }
        }
    }

    /// <summary>
    /// "cards" never opens a drawer. Tapping the open kind closes it, and tapping another kind
    /// switches to it. _opening is true only when no drawer was open, so only a fresh open slides
    /// in. The rounds are rebuilt first so they move into the panel, then the drawer, then the
    /// stage tweens aside.
    /// </summary>
    private void Toggle(string kind)
    {
        if (kind == "cards")
        {
            CloseDrawer();
            EmitSignal(SignalName.MyCards);
            return;
        }
        _opening = _drawer == null;
        _drawer = _drawer == kind ? null : kind;
        BuildThings();
        BuildDrawer();
        StepAside(false);
    }

    /// <summary>
    /// Runs the same three steps even when no drawer is open, rebuilding the rounds in the top row
    /// and tweening the scale back to 1.
    /// </summary>
    private void CloseDrawer()
    {
        _drawer = null;
        BuildThings();
        BuildDrawer();
        StepAside(false);
    }

    private static string GlassSaid(int smoke) => smoke != 0 ? "glass" : "no glass";

    /// <summary>
    /// Rebuilds the open drawer. It keeps the old scroll offset only when the same drawer is
    /// rebuilt and its list still exists, and otherwise scrolls to the current choice. With no
    /// drawer it only clears the layer.
    /// </summary>
    private void BuildDrawer()
    {
        int? keptScroll = _listKind == _drawer && _list != null && IsInstanceValid(_list) ? _list.ScrollVertical : null;
        foreach (Node node in _drawerLayer.GetChildren())
            node.QueueFree();
        _list = null;
        _listKind = _drawer;
        string? kind = _drawer;
        if (kind == null)
            return;
        float h = H;
        if (kind == "badge")
        {
            WiredTable? asking = _wire;
            // Badges are requested at most once per page, and only when a wire exists and has no
            // sash yet.
            if (asking != null && asking.Sash == null && !_sashAsked)
            {
                _sashAsked = true;
                asking.AskSash();
            }
        }

        // A full-screen catcher under the sheet. Any press outside the sheet is consumed and
        // closes the drawer, and the sheet stops presses inside it from reaching the catcher.
        var off = new Control { MouseFilter = MouseFilterEnum.Stop };
        off.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, LayoutPresetMode.Minsize, 0);
        off.GuiInput += input =>
        {
            bool down = input is InputEventMouseButton { Pressed: true } || input is InputEventScreenTouch { Pressed: true };
            if (!down)
                return;
            off.AcceptEvent();
            CloseDrawer();
        };
        _drawerLayer.AddChild(off);

        Rect2 panel = PanelRect;
        var sheet = new Drawn { Position = panel.Position, Size = panel.Size, MouseFilter = MouseFilterEnum.Stop };
        sheet.Paint = (on, s) =>
        {
            Color edge = Kit.PaperInk;
            edge.A = 0.35f;
            var box = new StyleBoxFlat
            {
                BgColor = Kit.CardPaper,
                BorderColor = edge,
                ShadowColor = new Color(0f, 0f, 0f, 0.4f),
                ShadowSize = Mathf.Max(4, Mathf.RoundToInt(h * 0.018f)),
                ShadowOffset = new Vector2(0f, h * 0.006f),
                AntiAliasing = true,
            };
            box.SetBorderWidthAll(Mathf.Max(1, Mathf.RoundToInt(h * 0.0018f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.018f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, s));
        };
        _drawerLayer.AddChild(sheet);
        // A fresh open starts 0.05H to the right and transparent, then slides and fades in
        // together over 0.22 seconds.
        if (_opening)
        {
            _opening = false;
            Vector2 rest = sheet.Position;
            sheet.Position = rest + new Vector2(h * 0.05f, 0f);
            sheet.Modulate = new Color(1f, 1f, 1f, 0f);
            Tween slide = sheet.CreateTween().SetParallel(true).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
            slide.TweenProperty(sheet, "position", rest, 0.22);
            slide.TweenProperty(sheet, "modulate:a", 1f, 0.22);
        }

        // The top pad leaves room for the rounds row in the panel (PanelThing plus 0.02H), and the
        // head comes below it.
        var pad = new Vector2(PanelPad, PanelThing + h * 0.02f);
        float headHigh = h * 0.06f;
        float close = h * 0.05f;
        int kindSize = Mathf.RoundToInt(h * 0.034f);
        int nowSize = Mathf.RoundToInt(h * 0.026f);
        float inner = panel.Size.X - pad.X * 2f;
        // Reserves the close button's width plus a gap on the side where it sits, which is the
        // left in right-to-left text and the right otherwise.
        var textRoom = new Rect2(Words.Rtl ? pad.X + close + h * 0.03f : pad.X, 0f, inner - close - h * 0.03f, 0f);
        string kindSaid = Words.T(KindName(kind));
        string nowSaid = NowSaid(kind);
        HorizontalAlignment align = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var head = new Drawn { Size = new Vector2(panel.Size.X, pad.Y + headHigh), MouseFilter = MouseFilterEnum.Ignore };
        head.Paint = (on, s) =>
        {
            // The kind name is written first, capped at the text room. The current choice follows
            // it only if at least 0.05H of width is left.
            float baseline = pad.Y + headHigh / 2f + kindSize * 0.36f;
            float kindWide = Mathf.Min(textRoom.Size.X, Look.Bold.GetStringSize(kindSaid, HorizontalAlignment.Left, -1f, kindSize).X + h * 0.004f);
            PatoqView.Write(on, Look.Bold, kindSaid, kindSize, Tiles.Cobalt, Kit.Along(textRoom, 0f, kindWide), kindWide, baseline, align, false);
            float rest = textRoom.Size.X - kindWide - h * 0.02f;
            if (nowSaid.Length == 0 || rest < h * 0.05f)
                return;
            PatoqView.Write(on, Look.Serif, nowSaid, Look.Fits(Look.Serif, nowSaid, nowSize, rest), Tiles.InkSoft, Kit.Along(textRoom, kindWide + h * 0.02f, rest), rest, baseline, align, false);
        };
        sheet.AddChild(head);

        Button shut = Bare(new Vector2(close, close));
        shut.Position = new Vector2(Words.Rtl ? pad.X * 0.6f : panel.Size.X - pad.X * 0.6f - close, pad.Y + (headHigh - close) / 2f);
        shut.TooltipText = Words.T("back");
        var cross = new Drawn { Size = shut.Size, MouseFilter = MouseFilterEnum.Ignore };
        cross.Paint = (on, s) =>
        {
            Color wash = Kit.EnamelNavy;
            wash.A = 0.08f;
            on.DrawCircle(s / 2f, s.X / 2f, wash, true, -1f, true);
            float arm = s.X * 0.24f;
            float width = Mathf.Max(2f, h * 0.003f);
            on.DrawLine(s / 2f + new Vector2(-arm, -arm), s / 2f + new Vector2(arm, arm), Tiles.InkSoft, width, true);
            on.DrawLine(s / 2f + new Vector2(-arm, arm), s / 2f + new Vector2(arm, -arm), Tiles.InkSoft, width, true);
        };
        shut.AddChild(cross);
        shut.Pressed += CloseDrawer;
        sheet.AddChild(shut);

        // The table drawer reserves a 0.06H foot for the glass slider, so the list ends above it.
        float listTop = pad.Y + headHigh;
        float foot = kind == "table" ? h * 0.06f : 0f;
        float listHigh = panel.Size.Y - listTop - h * 0.018f - foot;
        var scroll = new ScrollContainer
        {
            Position = new Vector2(pad.X, listTop),
            Size = new Vector2(inner, listHigh),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        sheet.AddChild(scroll);
        _list = scroll;

        float gap = h * 0.012f;
        float margin = h * 0.008f;
        float bar = h * 0.012f;
        // Three tiles across on touch and four otherwise, with one more for faces. Faces are
        // square and other tiles are 4:3 tall. In a 652.32-wide inner area at H = 1080 with four
        // across: (652.32 - 12.96 - 17.28 - 38.88) / 4 = 145.8.
        int across = (_layout!.Touch ? 3 : 4) + (kind == "face" ? 1 : 0);
        float tileWide = (inner - bar - margin * 2f - gap * (across - 1)) / across;
        var tiles = TilesOf(kind, new Vector2(tileWide, kind == "face" ? tileWide : tileWide * 4f / 3f));
        var grid = new Control { MouseFilter = MouseFilterEnum.Ignore };
        if (tiles.Count == 0)
        {
            // The message depends on whether a wire exists and its sash has not arrived yet.
            WiredTable? waiting = _wire;
            Label empty = Look.Text(waiting != null && waiting.Sash == null ? "asking the house for your card" : "no badge yet",
                new Rect2(0f, 0f, scroll.Size.X, listHigh), Mathf.RoundToInt(h * 0.028f), Tiles.InkSoft,
                HorizontalAlignment.Center, VerticalAlignment.Center, null);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            grid.CustomMinimumSize = new Vector2(scroll.Size.X, listHigh);
            grid.AddChild(empty);
            scroll.AddChild(grid);
        }
        else
        {
            // All tiles share one size, so the first tile gives the step. The row count is the
            // integer ceiling of count / across: 10 tiles at 4 across makes (10 + 3) / 4 = 3 rows,
            // so the height is 3 × step - gap + 2 × margin.
            Vector2 step = tiles[0].Tile.Size + new Vector2(gap, gap);
            float high = (tiles.Count + across - 1) / across * step.Y - gap + margin * 2f;
            grid.CustomMinimumSize = new Vector2(inner - bar, high);
            float mineAt = -1f;
            for (int i = 0; i < tiles.Count; i++)
            {
                var (tile, mine) = tiles[i];
                float x = margin + i % across * step.X;
                // In right-to-left text, x is mirrored within the grid width less the scrollbar.
                var place = new Vector2(Words.Rtl ? inner - bar - x - tileWide : x, margin + i / across * step.Y);
                tile.Position = place;
                // Records the vertical centre of the first current-choice tile.
                if (mine && mineAt < 0f)
                    mineAt = place.Y + tile.Size.Y / 2f;
                grid.AddChild(tile);
            }
            scroll.AddChild(grid);
            // Without a kept offset, the first chosen tile is centred, clamped to 0..high -
            // listHigh. With none chosen, mineAt stays -1 and the clamp gives 0. The scroll is set
            // deferred, after the grid is added, and the callback checks that the container was
            // not freed by a later rebuild.
            int to = keptScroll ?? Mathf.RoundToInt(Mathf.Clamp(mineAt - listHigh / 2f, 0f, Mathf.Max(0f, high - listHigh)));
            Callable.From(() =>
            {
                if (IsInstanceValid(scroll))
                    scroll.ScrollVertical = to;
            }).CallDeferred();
        }

        // Only the table drawer has the glass foot: a word showing whether glass is on, and a
        // slider for the current table's smoke.
        if (kind != "table")
            return;
        string table = Tables.Mine;
        float footTop = panel.Size.Y - h * 0.018f - foot;
        float wordWide = h * 0.14f;
        var sliderSize = new Vector2(Mathf.Min(h * 0.7f, inner - wordWide - h * 0.03f), h * 0.05f);
        float sliderTop = footTop + (foot - sliderSize.Y) / 2f;
        var row = new Rect2(pad.X, 0f, inner, 0f);
        Label word = Look.Text(GlassSaid(Tables.SmokeOf(table)), new Rect2(Kit.Along(row, 0f, wordWide), sliderTop, wordWide, sliderSize.Y),
            Mathf.RoundToInt(h * 0.026f), Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        sheet.AddChild(word);
        HSlider slider = Kit.Slider(h, sliderSize, 100d, 5d, Tables.SmokeOf(table));
        slider.Position = new Vector2(Kit.Along(row, wordWide + h * 0.015f, sliderSize.X), sliderTop);
        // Each move saves the smoke locally, updates the word and relays the glass if this table
        // is on screen. Only the last move is sent: each move takes a new ticket, and a 0.6-second
        // timer wears the table on the wire only if no later move has taken another ticket and the
        // page still exists. It then records the wire's version.
        slider.ValueChanged += value =>
        {
            int smoke = Mathf.RoundToInt(value);
            Tables.SetSmoke(table, smoke);
            word.Text = GlassSaid(smoke);
            if (_shown == table)
                _glass.Lay(table, smoke);
            int ticket = ++_glassTold;
            GetTree().CreateTimer(0.6, true, false, false).Timeout += () =>
            {
                if (ticket != _glassTold || !IsInstanceValid(this))
                    return;
                WiredTable? wire = _wire;
                if (wire == null)
                    return;
                wire.WearTable(table);
                _drawn = wire.ShopVersion;
            };
        };
        sheet.AddChild(slider);
    }

    /// <summary>
    /// Builds one tile per choice for a kind, each flagged if it is the current choice. Faces list
    /// everything in FaceArt.Here. Thrones, backs, tables and packs list owned items, with "banner"
    /// and "tile" always first for backs and tables. Badges come from the sash when present, and
    /// from the worn list with null values otherwise.
    /// </summary>
    private List<(Button Tile, bool Mine)> TilesOf(string kind, Vector2 size)
    {
        var king = new Card(Suit.Hearts, Rank.King);
        var tiles = new List<(Button Tile, bool Mine)>();
        switch (kind)
        {
            case "face":
                foreach (string face in FaceArt.Here)
                {
                    bool mine = face == FaceArt.Mine;
                    tiles.Add((Tile(size, mine, string.Empty, string.Empty, string.Empty, (on, box) =>
                    {
                        float radius = Mathf.Min(box.Size.X, box.Size.Y) / 2f / 1.08f;
                        Color rim = mine ? Tiles.DayCobalt : Tiles.Gold;
                        on.DrawCircle(box.GetCenter(), radius * 1.08f - 1f, rim, true, -1f, true);
                        Texture2D? picture = FaceArt.Of(face);
                        if (picture != null)
                            Tiles.DrawInOval(on, picture, box.GetCenter(), new Vector2(radius, radius), 1f);
                        Tiles.DrawFaceRim(on, box.GetCenter(), radius, radius * 1.08f - 1f, rim);
                    }, () =>
                    {
                        // Faces are chosen locally only and are not told to the wire here.
                        FaceArt.Choose(face);
                        Build();
                    }, FaceArt.Fetch(face), false), mine));
                }
                break;
            case "throne":
                foreach (var set in Thrones.Here.Where(one => Thrones.Owns(one.Folder)))
                {
                    string folder = set.Folder;
                    bool mine = folder == Thrones.Mine;
                    tiles.Add((Tile(size, mine, Words.T(set.Name), Thrones.Numbered(folder) ?? Words.T(set.Rarity), set.Rarity, (on, box) =>
                    {
                        var throne = Thrones.Throne(folder, false);
                        if (throne != null)
                            MyPage.Fit(on, throne.Picture, box.GetCenter(), box.Size.X, box.Size.Y, false, null);
                    }, () =>
                    {
                        Thrones.Choose(folder);
                        Build();
                    }, Thrones.Fetch(folder, false), false), mine));
                }
                break;
            case "back":
                foreach (string back in new[] { "banner" }.Concat(Backs.Here.Where(one => Backs.Owns(one.Name)).Select(one => one.Name)))
                {
                    IReadOnlyList<int> numbers = Backs.NumbersOf(back);
                    // A back with several numbers gets one tile per number. Otherwise a single
                    // tile uses its current number.
                    IReadOnlyList<int> nos = numbers.Count <= 1 ? new[] { Backs.NoOf(back) } : numbers;
                    foreach (int no in nos)
                    {
                        bool mine = back == Backs.Mine && no == Backs.MyNo;
                        string rarity = back == "banner" ? "common" : Backs.RarityOf(back);
                        tiles.Add((Tile(size, mine, Words.T(Backs.Called(back)), Backs.Numbered(no) ?? Words.T(rarity), rarity, (on, box) =>
                        {
                            Texture2D? picture = Backs.Picture(back) ?? CardArt.Back();
                            if (picture != null)
                                BackPlates.Engrave(on, back, no, MyPage.Fit(on, picture, box.GetCenter(), box.Size.X, box.Size.Y, true, null));
                        }, () =>
                        {
                            // Backs are chosen locally and also told to the wire. Told does
                            // nothing without a wire.
                            Backs.Choose(back, no);
                            Told(wire => wire.WearBack(back));
                            Build();
                        }, Backs.Fetch(back), false), mine));
                    }
                }
                break;
            case "table":
                foreach (string table in new[] { "tile" }.Concat(Tables.Here.Where(one => Tables.Owns(one.Name)).Select(one => one.Name)))
                {
                    bool mine = table == Tables.Mine;
                    string rarity = table == "tile" ? "common" : Tables.RarityOf(table);
                    tiles.Add((Tile(size, mine, Words.T(Tables.Called(table)), Tables.Numbered(table) ?? Words.T(rarity), rarity,
                        (on, box) => Tables.DrawSmall(on, table, ShopView.TableRoom(box), false, null, null, Tables.NoOf(table)),
                        () =>
                        {
                            // With a wire, the table choice is only told to the wire. Without one,
                            // it is chosen locally.
                            WiredTable? wire = _wire;
                            if (wire != null)
                                Told(_ => wire.WearTable(table));
                            else
                                Tables.Choose(table);
                            Build();
                        }, Tables.Fetch(table), false), mine));
                }
                break;
            case "pack":
                foreach (string deck in Decks.Owned())
                {
                    bool mine = deck == Decks.Mine;
                    tiles.Add((Tile(size, mine, Words.T(MyPage.DeckName(deck)), string.Empty, string.Empty, (on, box) =>
                    {
                        Texture2D? face = CardArt.Face(king, MyPage.PackOf(deck));
                        if (face != null)
                            MyPage.Fit(on, face, box.GetCenter(), box.Size.X, box.Size.Y, true, null);
                    }, () =>
                    {
                        // Packs follow the same rule as tables: wire if present, local choice
                        // otherwise.
                        WiredTable? wire = _wire;
                        if (wire != null)
                            Told(_ => wire.WearDeck(deck));
                        else
                            Decks.Choose(deck, null);
                        Build();
                    }, default, false), mine));
                }
                break;
            default:
                List<string> wears = Session.SealsWorn.Select(seal => seal.Item1).ToList();
                SashSaid? sash = _wire?.Sash;
                // Only badges reached past step 0 are listed. Worn ones come first in wear order,
                // and the rest get int.MaxValue, so both groups are then ordered by step,
                // descending.
                List<(string Badge, int Reached, long? Value)> rows = sash != null
                    ? sash.Badges
                        .Where(row => row.Step > 0)
                        .OrderBy(row =>
                        {
                            int at = wears.IndexOf(row.Id);
                            return at < 0 ? int.MaxValue : at;
                        })
                        .ThenByDescending(row => row.Step)
                        .Select(row => (row.Id, row.Step, (long?)row.Value))
                        .ToList()
                    : Session.SealsWorn.Select(seal => (seal.Item1, seal.Item2, (long?)null)).ToList();
                foreach (var (badge, reached, value) in rows)
                {
                    bool mine = wears.Contains(badge);
                    Button tile = Tile(size, mine, BadgeArt.Name(badge), string.Empty, string.Empty,
                        (on, box) => BadgeArt.Draw(on, box.GetCenter(), Mathf.Min(box.Size.X, box.Size.Y) / 2f * 0.92f, badge, reached, value),
                        () => ToggleBadge(badge, reached), BadgeArt.Fetch(badge, reached), true);
                    // The last worn badge cannot be removed by ToggleBadge, so when only one is
                    // worn its tile is marked still.
                    if (mine && wears.Count == 1)
                        Pointer.Still(tile);
                    tiles.Add((tile, mine));
                }
                break;
        }
        return tiles;
    }

    /// <summary>
    /// A bare button with a Brought face that draws the card, a gold ring for the current choice,
    /// the picture (only once the fetch is present) and up to two text lines stacked from the
    /// bottom. The face lifts by 0.006H on hover. The press runs only when always is set or the
    /// tile is not the current choice; otherwise the tile is marked still.
    /// </summary>
    private Button Tile(Vector2 size, bool mine, string name, string under, string rarity, Action<CanvasItem, Rect2> picture, Action press, Fetch what = default, bool always = false)
    {
        float h = H;
        Button tile = Bare(size);
        var face = new Brought { MouseFilter = MouseFilterEnum.Ignore, Size = size, What = what };
        face.Paint = (on, s) =>
        {
            int nameSize = Mathf.RoundToInt(h * 0.022f);
            int underSize = Mathf.RoundToInt(h * 0.018f);
            // Height reserved for the text lines below the picture, 1.3 × the font size for each
            // line shown.
            float words = (name.Length > 0 ? nameSize * 1.3f : 0f) + (under.Length > 0 ? underSize * 1.3f : 0f);
            Rect2 card = new Rect2(Vector2.Zero, s).Grow(-1f);
            Kit.DrawCard(on, card, h, mine);
            if (mine)
                on.DrawStyleBox(Look.Ring(Tiles.Gold, Mathf.Max(2f, h * 0.004f), h * 0.018f, 0f), card);
            float inset = h * 0.012f;
            if (face.Here)
                picture(on, new Rect2(inset, inset, s.X - inset * 2f, s.Y - inset * 2f - words));
            float line = s.Y - inset;
            if (under.Length > 0)
            {
                // The under-line colour follows the rarity string, with soft ink for anything
                // other than the two named rarities.
                Color colour = rarity switch
                {
                    "legendary" => new Color("a8741a"),
                    "limited" => ShopView.LimitedColour,
                    _ => Tiles.InkSoft,
                };
                PatoqView.Write(on, Look.Serif, under, underSize, colour, inset, s.X - inset * 2f, line - underSize * 0.3f, HorizontalAlignment.Center, false);
                line -= underSize * 1.3f;
            }
            if (name.Length > 0)
                PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, nameSize, s.X - inset * 2f), Tiles.Ink, inset, s.X - inset * 2f, line - nameSize * 0.3f, HorizontalAlignment.Center, false);
            if (!mine)
                return;
            float worn = h * 0.018f;
            Kit.DrawWorn(on, new Vector2(Words.Rtl ? worn * 1.6f : s.X - worn * 1.6f, worn * 1.6f), worn);
        };
        tile.AddChild(face);
        tile.MouseEntered += () => face.Position = new Vector2(0f, -h * 0.006f);
        tile.MouseExited += () => face.Position = Vector2.Zero;
        if (always || !mine)
            tile.Pressed += press;
        else
            Pointer.Still(tile);
        return tile;
    }

    /// <summary>
    /// Removes a worn badge unless it is the only one, or adds a new one at the end. If three are
    /// already worn, the last is dropped first, so [a, b, c] plus d becomes [a, b, d]. The list is
    /// saved, its ids are sent to the wire if there is one, and the page is rebuilt.
    /// </summary>
    private void ToggleBadge(string badge, int step)
    {
        List<(string, int)> worn = Session.SealsWorn.ToList();
        if (worn.Any(one => one.Item1 == badge))
        {
            if (worn.Count == 1)
                return;
            worn.RemoveAll(one => one.Item1 == badge);
        }
        else
        {
            if (worn.Count >= 3)
                worn.RemoveAt(worn.Count - 1);
            worn.Add((badge, step));
        }
        Session.SealsWorn = worn;
        _wire?.Wear(worn.Select(one => one.Item1).ToArray());
        Build();
    }

    /// <summary>
    /// Does nothing without a wire. Otherwise it runs the action and records the wire's current
    /// version, so a version already read here does not trigger another rebuild in _Process.
    /// </summary>
    private void Told(Action<WiredTable> tell)
    {
        WiredTable? wire = _wire;
        if (wire == null)
            return;
        tell(wire);
        _drawn = wire.ShopVersion;
    }

    /// <summary>
    /// A button with no focus and empty styles in all five states, so only its children are drawn.
    /// </summary>
    private static Button Bare(Vector2 size)
    {
        var button = new Button
        {
            CustomMinimumSize = size,
            Size = size,
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand,
        };
        var empty = new StyleBoxEmpty();
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            button.AddThemeStyleboxOverride(state, empty);
        return button;
    }
}
