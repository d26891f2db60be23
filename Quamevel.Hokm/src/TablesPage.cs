using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>
/// The tables the player owns, one shown at a time. An arrow or a swipe changes the wanted one:
/// its look is fetched, and once it is in, its ground fades in over the old one, the ring and the
/// glass follow and the trick on the table hops. The plaque names it, wears it and sets its glass;
/// the glass of the worn table is sent to the wired table 0.6 seconds after the slider stops.
/// </summary>
public partial class TablesPage : Control
{
    [Signal] public delegate void ClosedEventHandler();

    public string BackTo { get; set; } = "back";

    private readonly System.Collections.Generic.List<string> _tables = new();
    private static readonly Card[] Trick =
    [
        new(Suit.Spades, Rank.Ace), new(Suit.Clubs, Rank.King), new(Suit.Hearts, Rank.Queen), new(Suit.Diamonds, Rank.Jack),
    ];
    private static readonly float[] Turned = [-3, 5, 2, -6];
    private static readonly Vector2[] Apart = [new(0, .128f), new(.21f, 0), new(0, -.128f), new(-.21f, 0)];
    private string? _shown;
    private System.Collections.Generic.HashSet<string> _fresh = new();
    private string _wanted = "tile";
    private TableLayout _layout = null!;
    private Control _grounds = null!, _cards = null!, _bringing = null!, _over = null!;
    private Drawn _ring = null!;
    private GlassPane _glass = null!;
    private TableLife _life = null!;
    private Vector2? _pressAt;
    int _glassTold;
    float W => Size.X;
    float H => Size.Y;
    float Safe => _layout.Safe;
    private WiredTable? _wire;
    public WiredTable? Wire
    {
        get => _wire;
        set => _wire = value;
    }

    /// <summary>
    /// Claims every point so swipes are caught anywhere on the page, not just over child controls.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this, false);
        GoBack.On(this, () => { EmitSignal(SignalName.Closed); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.Rooftop = false;
        TableLayout.Corners = false;
        TableLayout.Seated = false;
        TableLayout.People = false;
        // Whatever lit up since this was last on screen.
        _fresh = Session.NewLooksOf("table").ToHashSet();
        Session.LooksSeen("table");
        // Which table opens on: the first new one, else the worn one; `--tables-show` picks one by name.
        _tables.Add("tile");
        // "tile" always comes first, so the list is never empty and IndexOf on the wanted table
        // has a place to land.
        _tables.AddRange(Tables.Here.Where(one => Tables.Owns(one.Name)).Select(one => one.Name));
        // Falls back to the worn table when nothing is new; the worn one is assumed to be in the
        // list.
        _wanted = _tables.FirstOrDefault(_fresh.Contains) ?? Tables.Mine;
        var said = Launch.Said;
        int at = System.Array.IndexOf(said, "--tables-show");
        // The name after the flag is used only when there is one and the player owns that table.
        if (at >= 0 && at + 1 < said.Length && _tables.Contains(said[at + 1])) _wanted = said[at + 1];

        _grounds = Layer();                       // the grounds, each fading in over the last
        _glass = new GlassPane(() => _cards.GetChildren().OfType<CardSlot>());
        AddChild(_glass);
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false, Paint = (on, size) =>
        {
            if (_shown != null) Tables.DrawRing(on, _shown, new Rect2(Vector2.Zero, size), null, null, true, Tables.NoOf(_shown));
        } };
        AddChild(_ring);
        _life = new TableLife { Layout = () => _layout };
        _life.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_life);
        _cards = Layer();                         // the trick on the table
        _bringing = Layer();
        _over = Layer();

        // Lay also calls Ask and BuildOver, so a resize refetches and rebuilds the whole overlay.
        Resized += Lay;
        Lay();
    }

    private Control Layer()
    {
        var layer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(layer);
        return layer;
    }

    public override void _Draw()
    {
        Kit.DrawGround(this, Size, "me");
    }

    public override void _Process(double delta)
    {
        // The wanted table is dressed as soon as its look has been brought in.
        if (_wanted != _shown && Brought.Has(Tables.Fetch(_wanted)))
        {
            Dress(_wanted);
        }
    }

    private void Lay()
    {
        _layout = TableLayout.Of(this);
        var ring = _layout.RingRect;
        _ring.Position = ring.Position; _ring.Size = ring.Size; _ring.QueueRedraw();
        _glass.Position = ring.Position; _glass.Size = ring.Size;
        // The cards are rebuilt on every resize because their size and spread follow the height.
        foreach (var old in _cards.GetChildren()) old.QueueFree();
        for (int at = 0; at < Trick.Length; at++)
        {
            var size = new Vector2(H * .1f, H * .14f);
            // The spread is scaled by the height, so with H = 1000 the top card sits 128 pixels
            // above the centre and the side cards 210 pixels to either side.
            var place = new Rect2(_layout.TableCentre + Apart[at] * H - size / 2, size);
            _cards.AddChild(new CardSlot
            {
                Card = Trick[at], Position = place.Position, Size = place.Size, PivotOffset = place.Size / 2,
                RotationDegrees = Turned[at], MouseFilter = MouseFilterEnum.Ignore, Visible = _shown != null
            });
        }
        Ask();
        BuildOver();
    }

    // Fetches the look of the wanted table and of the ones before and after it, where they are not in yet.
    private void Ask()
    {
        foreach (var old in _bringing.GetChildren()) old.QueueFree();
        int at = _tables.IndexOf(_wanted);
        foreach (var reach in new[] { 0, 1, -1 })
        {
            // Wraps the index into range even when at + reach is -1; C#'s % keeps the sign of the
            // left side, so the extra + Count and second % are needed. With 5 tables and at 0,
            // reach -1 gives ((-1 % 5) + 5) % 5 = 4, the last table.
            var one = _tables[((at + reach) % _tables.Count + _tables.Count) % _tables.Count];
            // Brought nodes only pull looks in; size one keeps them out of sight.
            if (!Brought.Has(Tables.Fetch(one))) _bringing.AddChild(new Brought { What = Tables.Fetch(one), Size = Vector2.One, MouseFilter = MouseFilterEnum.Ignore });
        }
    }

    /// <summary>
    /// Shows a table: its ground fades in over the old one, then the ring, the glass and the
    /// cloth follow, and the cards hop unless this is the first table shown.
    /// </summary>
    private void Dress(string table)
    {
        bool first = _shown == null;
        _shown = table;
        var above = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        above.SetAnchorsPreset(LayoutPreset.FullRect);
        above.Paint = (on, s) =>
        {
            var whole = Kit.Whole(on, s);
            var picture = Tables.Ground(table);
            if (picture != null)
            {
                // Takes the larger of the two scales so the picture covers the whole area,
                // cropping one side: a 1000×500 picture on a 1600×900 area scales by 1.8 to
                // 1800×900, cropping 100 pixels off each side.
                float cover = Mathf.Max(whole.Size.X / picture.GetWidth(), whole.Size.Y / picture.GetHeight());
                var size = picture.GetSize() * cover;
                on.DrawTextureRect(picture, new Rect2(whole.Position + (whole.Size - size) / 2, size), false, null, false);
            }
            else
            {
                on.DrawRect(whole, Tiles.Cream);
            }
            var veil = Tables.Veil(table);
            if (veil is { } tint) on.DrawRect(whole, tint);
        };
        // Taken before the new ground is added, so this is the one it covers; it is freed once the
        // fade ends, keeping only the newest ground and leaving nothing behind it.
        var under = _grounds.GetChildren().OfType<Drawn>().LastOrDefault();
        _grounds.AddChild(above);
        above.Modulate = new Color(1, 1, 1, 0);
        var fade = above.CreateTween();
        // The first table fades in faster, since there is no older ground beneath it to cross
        // from.
        fade.TweenProperty(above, "modulate:a", 1f, first ? 0.2 : 0.4).SetTrans(Tween.TransitionType.Sine);
        if (under != null) fade.TweenCallback(Callable.From(under.QueueFree));

        _ring.Visible = true;
        _ring.QueueRedraw();
        _ring.Modulate = new Color(1, 1, 1, 0);
        _ring.CreateTween().TweenProperty(_ring, "modulate:a", 1f, 0.3);

        _glass.Lay(table, Tables.SmokeOf(table));
        _life.Wear(table);
        int at = 0;
        foreach (var card in _cards.GetChildren().OfType<CardSlot>())
        {
            card.Visible = true;
            // Each card starts 0.04 seconds after the one before, so the four hop in turn.
            if (!first) card.Hop(0.4, at * 0.04, 0.35f, 1.0f);
            at++;
        }
        BuildOver();
    }

    private void Show(string table)
    {
        // Asking for the table already wanted does nothing, which avoids rebuilding the overlay.
        if (table == _wanted) return;
        _wanted = table;
        Ask();
        BuildOver();
    }

    private void Step(int by)
    {
        // With a single table, stepping has nowhere to go.
        if (_tables.Count < 2) return;
        // The same double modulo as in Ask lets stepping back from the first table land on the
        // last one.
        Show(_tables[(((_tables.IndexOf(_wanted) + by) % _tables.Count) + _tables.Count) % _tables.Count]);
    }

    /// <summary>Wears the table through the wired table when there is one, else here.</summary>
    private void Wear(string table)
    {
        var wire = _wire;
        // When connected, wearing goes through the wired table instead of being chosen here.
        if (wire != null) wire.WearTable(table);
        else Tables.Choose(table);
        BuildOver();
    }

    public override void _GuiInput(InputEvent input)
    {
        if (input is not InputEventMouseButton click || click.ButtonIndex != MouseButton.Left) return;
        // The press spot is kept so the release can measure the drag; a release with no press seen
        // here is ignored.
        if (click.Pressed) { _pressAt = click.Position; return; }
        if (_pressAt is not { } start) return;
        _pressAt = null;

        var drag = click.Position - start;
        // A release counts as a swipe only when it moved sideways by at least 9% of the height and
        // at least 1.5 times as far sideways as up or down; anything else is left as a tap.
        if (Mathf.Abs(drag.X) < H * .09f || Mathf.Abs(drag.X) < Mathf.Abs(drag.Y) * 1.5f) return;
        // A leftward drag steps forward in left-to-right reading and back in right-to-left,
        // matching the way the arrows face.
        Step(drag.X < 0 == !Words.Rtl ? 1 : -1);
    }

    private Rect2 Plaque
    {
        get
        {
            // The plaque is at most 1.5 heights wide and always keeps clear of the safe margins on
            // both sides.
            float width = Mathf.Min(W - Safe * 2 - H * .06f, H * 1.5f);
            return new Rect2((W - width) / 2, H * .805f, width, H * .175f);
        }
    }

    internal static string GlassWord(int smoke) => smoke != 0 ? "glass" : "no glass";

    private void BuildOver()
    {
        foreach (var old in _over.GetChildren()) old.QueueFree();
        float h = H;
        string table = _wanted;
        _over.AddChild(Kit.Back(h, Safe, () => EmitSignal(SignalName.Closed), BackTo));
        _over.AddChild(Kit.Title("Tables", h, Safe));
        // The two arrows: nothing to page through when there is only the one table.
        if (_tables.Count > 1)
        {
            float size = h * .1f;
            foreach (int way in new[] { -1, 1 })
            {
                var arrow = Kit.Round(size, false, (on, s) => BacksPage.Chevron(on, s, way));
                arrow.MouseDefaultCursorShape = CursorShape.PointingHand;
                arrow.Position = new Vector2(way < 0 ? Safe + h * .03f : W - Safe - h * .03f - size, h * .5f - size / 2);
                arrow.Pressed += () => Step(Words.Rtl ? -way : way);
                _over.AddChild(arrow);
            }
        }

        var rect = Plaque;
        var plaque = new Drawn { Position = rect.Position, Size = rect.Size, MouseFilter = MouseFilterEnum.Stop };
        bool worn = table == Tables.Mine;
        // "tile" has no rarity of its own and is shown as common.
        string rarity = table == "tile" ? "common" : Tables.RarityOf(table);
        float pad = h * .04f, nameWide = rect.Size.X * .26f;
        plaque.Paint = (on, s) =>
        {
            Kit.DrawCard(on, new Rect2(Vector2.Zero, s), h, false);
            string name = Words.T(Tables.Called(table));
            // The name sits on the reading side.
            float x = Words.Rtl ? s.X - pad - nameWide : pad;
            var align = Words.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            PatoqView.Write(on, Look.Bold, name, Look.Fits(Look.Bold, name, Mathf.RoundToInt(h * .04f), nameWide),
                Tiles.Cobalt, x, nameWide, s.Y * .44f, align);
            PatoqView.Write(on, Look.Serif, Tables.Numbered(table) ?? Words.T(rarity), Mathf.RoundToInt(h * .024f), rarity switch
            {
                "legendary" => new Color("a8741a"),
                "limited" => ShopView.LimitedColour,
                _ => Tiles.InkSoft,
            }, x, nameWide, s.Y * .44f + h * .036f, align);
        };
        _over.AddChild(plaque);
        var wear = Kit.Fitting(worn ? "worn" : "wear it", h, h * .24f, worn ? Kit.Kind.Quiet : Kit.Kind.Main);
        float lineY = rect.Size.Y - h * .05f;
        wear.Position = new Vector2(Words.Rtl ? pad : rect.Size.X - pad - wear.Size.X,
            (lineY - wear.Size.Y) / 2 + h * .008f);
        // The worn table's button is shown but cannot be pressed again.
        if (worn) { wear.Disabled = true; Pointer.Still(wear); }
        else wear.Pressed += () => Wear(table);
        plaque.AddChild(wear);
        // The glass: its word, then a slider from 0 to 100 in steps of 5, between the name and the button.
        float from = pad + nameWide + h * .03f;
        // Room left between the name and the button; the glass word takes at most 32% of it and
        // the slider gets the rest.
        float room = rect.Size.X - pad * 2 - nameWide - wear.Size.X - h * .06f;
        float wordWide = Mathf.Min(h * .17f, room * .32f);
        var barSize = new Vector2(room - wordWide, h * .05f);
        float barY = wear.Position.Y + (wear.Size.Y - barSize.Y) / 2;
        int wordPx = Mathf.RoundToInt(h * .026f);
        var whole = new Rect2(Vector2.Zero, rect.Size);
        var word = Look.Text(GlassWord(Tables.SmokeOf(table)), new Rect2(Kit.Along(whole, from, wordWide), barY, wordWide, barSize.Y),
            wordPx, Tiles.Cobalt, HorizontalAlignment.Center, VerticalAlignment.Center, Look.Bold);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        plaque.AddChild(word);
        var bar = Kit.Slider(h, barSize, 100, 5, Tables.SmokeOf(table));
        bar.Position = new Vector2(Kit.Along(whole, from + wordWide, barSize.X), barY);
        bar.ValueChanged += value =>
        {
            int smoke = Mathf.RoundToInt(value);
            Tables.SetSmoke(table, smoke);
            word.Text = GlassWord(smoke);
            // The live glass is only redrawn when the slider belongs to the table on screen, since
            // the wanted one may still be loading.
            if (_shown == table) _glass.Lay(table, smoke);
            // Only the last value is sent, once the slider has rested.
            int ticket = ++_glassTold;
            GetTree().CreateTimer(0.6).Timeout += () =>
            {
                // The page may be freed before the timer fires, and the table may no longer be the
                // worn one by then; either way nothing is sent.
                if (ticket == _glassTold && IsInstanceValid(this) && table == Tables.Mine) _wire?.WearTable(table);
            };
        };
        plaque.AddChild(bar);
        int hintPx = Mathf.RoundToInt(h * .021f);
        var hint = Look.Text("everyone plays on it in the rounds where you are hakem",
            new Rect2(pad, rect.Size.Y - h * .052f, rect.Size.X - pad * 2, hintPx * 1.5f), hintPx, Tiles.InkSoft,
            HorizontalAlignment.Center, VerticalAlignment.Center, null);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.AutowrapMode = TextServer.AutowrapMode.Off;
        Look.Fit(hint, Look.Serif, hintPx, rect.Size.X - pad * 2);
        plaque.AddChild(hint);
        // A dot for each table: the wanted one gold, the worn one ringed, new ones marked.
        if (_tables.Count < 2) return;
        // The dot spacing shrinks to fit when the tables would not fit at 4% of the height each.
        float r = h * .009f, step = Mathf.Min(h * .04f, rect.Size.X / _tables.Count);
        var strip = new Drawn
        {
            Position = new Vector2(rect.Position.X, rect.Position.Y - h * .05f), Size = new Vector2(rect.Size.X, h * .04f), MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, s) =>
            {
                float start = (s.X - (_tables.Count - 1) * step) / 2;
                for (int at = 0; at < _tables.Count; at++)
                {
                    // Right to left: the first table leads at the right end of the strip.
                    var centre = new Vector2(start + (Words.Rtl ? _tables.Count - 1 - at : at) * step, s.Y / 2);
                    var one = _tables[at];
                    on.DrawCircle(centre, r * 1.45f, Kit.TitleEdge with { A = 0.55f }, true, -1f, true);
                    if (one == table) on.DrawCircle(centre, r * 1.25f, Tiles.Gold, true, -1f, true);
                    else if (one == Tables.Mine) Kit.DrawWorn(on, centre, r * 1.25f);
                    else if (_fresh.Contains(one)) MyPage.DrawNew(on, centre, r * .9f);
                    else on.DrawCircle(centre, r * .85f, Kit.OnNavy with { A = 0.85f }, true, -1f, true);
                }
            },
        };
        _over.AddChild(strip);
    }
}
