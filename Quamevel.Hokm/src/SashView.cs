/*
 * Shows one player's badges, their own or someone else's, as a Godot control: a card on the left
 * with their face and worn badges, and a tabbed page on the right with a grid of earned badges.
 * The view does not update in place. Each time the wire's HonourVersion moves, or a tap, resize or
 * card close sets `_drawn` back to -1, `_process` frees every child and `Build` lays the whole
 * view out again from `Shown`. A `WiredTable` must be assigned through `Wire` before anything is
 * drawn, and `_Ready` reads the launch arguments before a sample wire is handed in. For someone
 * else's sash, `Whose` must be set. `TheirSeat` or `TheirAccount` decides how their sash is asked
 * for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

// A player's badge sash.
public partial class SashView : Control
{
    /// <summary>
    /// Raised by the drawn back button and by the back handler registered in `_Ready`. The view
    /// never removes itself, so whoever listens to this signal does.
    /// </summary>
    [Signal] public delegate void ClosedEventHandler();

    /// <summary>
    /// Seconds, compared against the frame deltas summed in `_sinceAsked`.
    /// </summary>
    private const double AskEvery = 30;

    /// <summary>
    /// The HonourVersion the children were last built for. Every state change writes -1 here so
    /// that the next `_Process` sees a mismatch and calls `Build`.
    /// </summary>
    private int _drawn = -1;
    public bool OfMe { get; init; }
    /// <summary>
    /// Picks the "your" wording over "their" wording, either for the local player's own sash or
    /// when the opener marks it as theirs through `OfMe`.
    /// </summary>
    private bool Yours => Mine || OfMe;

    public WiredTable Wire
    {
        get => _wire;
        // Replacing the wire discards the drawn version and restarts the 30-second re-ask clock,
        // so a new wire is always rebuilt on the next frame.
        set
        {
            _wire = value;
            _drawn = -1;
            // No sample off the door, but the card still asks at once: a badge the
            // house just struck is not owed a half-minute.
            if (!Sampled) Ask(value);
            _sinceAsked = 0;
        }
    }
    private WiredTable _wire;
    private double _sinceAsked;

    // UI evidence: the player's view laid out with a canned tally, so the
    // sash can be pixel-shot where nobody is playing. Set where _Ready looks at
    // the arguments.
    public bool Sampled { get; private set; }

    /// <summary>
    /// A missing `Whose` is what makes this the local player's sash. Asking, the re-ask timer, the
    /// name and the change pill all branch on it.
    /// </summary>
    private bool Mine => Whose == null;

    public string? Whose { get; init; }
    public Seat? TheirSeat { get; init; }
    public long? TheirAccount { get; init; }
    public string TheirName { get; init; } = string.Empty;
    public string BackLabel { get; init; } = "the door";

    // The badge whose card is open.
    private string? _open;

    /// <summary>
    /// Null until the house has answered, and null whenever `_wire` is unset. `AddMe` and `AddPage`
    /// both treat null as still asking or unanswered.
    /// </summary>
    private SashSaid? Shown => Mine ? _wire?.Sash : _wire?.TheirSash(Whose!);

    public Texture2D TheirFace { get; init; }

    /// <summary>
    /// Medal faces that carry a chest. `_Process` redraws these every frame even when nothing else
    /// changed, and `Build` empties the list before the new medals are made.
    /// </summary>
    private readonly List<Drawn> _glowing = new();
    /// <summary>
    /// Key of the open group tab, matched against both `BadgeArt.Groups` keys and each row's
    /// `Group`.
    /// </summary>
    private string? _tab = "table";
    /// <summary>
    /// A one-off note shown under the page when the house reports no trouble. Switching tabs clears
    /// it.
    /// </summary>
    private string? _hint;

    private float W => Size.X;
    /// <summary>
    /// Every size below is a fraction of this unit rather than of the raw height. Any surplus
    /// height lands in `Extra` and only stretches the tall panels.
    /// </summary>
    private float H => Kit.Unit(Size);
    private float Extra => Size.Y - H;
    private float Safe => TableLayout.Of(this, false).Safe;
    private int Small => Mathf.RoundToInt(H * 0.024f);

    /// <summary>
    /// The left column holding the holder's card. For example, with H 1000, W 2000 and Safe 0 it
    /// starts at x 30 and y 150, its width is 0.27W = 540 (kept between 480 and 600), and its
    /// height is 820 plus Extra.
    /// </summary>
    private Rect2 Shelf => new(
        Safe + H * 0.03f,
        H * 0.15f,
        Mathf.Clamp(W * 0.27f, H * 0.48f, H * 0.6f),
        H * 0.82f + Extra);
    /// <summary>
    /// The right column starts 0.05H after the shelf ends and runs to the right margin. Continuing
    /// the example, x = 570 + 50 = 620 and the width is 2000 - 45 - 620 = 1335.
    /// </summary>
    private Rect2 Side { get
    {
        var x = Shelf.End.X + H * 0.05f;
        return new(x, H * 0.13f, W - Safe - H * 0.045f - x, H * 0.85f + Extra);
    } }

    /// <summary>
    /// Own sashes are asked plainly. Others are asked by seat when one is given, otherwise by
    /// account. With neither set, nothing is sent and the view keeps saying it is asking.
    /// </summary>
    private void Ask(WiredTable wire)
    {
        if (wire is null) return;
        if (Mine) wire.AskSash();
        else if (TheirSeat is { } seat) wire.AskSashOf(seat);
        else if (TheirAccount is { } account) wire.AskSashOf(account);
    }

    /// <summary>
    /// Claims every point, even outside the rect. Together with the Stop filter set in `_Ready`,
    /// this keeps clicks from reaching controls behind the sash.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this, true);
        GoBack.On(this, () =>
        {
            // Back closes the sash, the same as its own back button.
            EmitSignal(SignalName.Closed);
            return true;
        });
        MouseFilter = MouseFilterEnum.Stop;

        // `Sampled` must be known before a wire arrives, because the `Wire` setter and `_Process`
        // both skip asking a sample.
        Sampled = Launch.Said.Contains("--sash-sample");
        var open = Array.IndexOf(Launch.Said, "--sash-open");
        // The bounds check keeps a trailing `--sash-open` with no badge id after it from indexing
        // past the arguments.
        if (open >= 0 && open + 1 < Launch.Said.Length) _open = Launch.Said[open + 1];

        // Layout depends on Size throughout, so a resize forces a full rebuild.
        Resized += () => { _drawn = -1; };
    }

    public override void _Process(double delta)
    {
        // Nothing is drawn or asked until a wire is set.
        if (_wire is null) return;

        _sinceAsked += delta;
        // Only the local player's sash is re-asked on a timer. Someone else's sash is asked once,
        // when the wire is assigned.
        if (_sinceAsked >= AskEvery && !Sampled && Mine)
        {
            _sinceAsked = 0;
            _wire.AskSash();
        }

        // Unchanged data: only the chest medals repaint, keeping their glow moving without
        // rebuilding the page.
        if (_wire.HonourVersion == _drawn)
        {
            foreach (var button in _glowing) button.QueueRedraw();
            return;
        }

        _drawn = _wire.HonourVersion;
        Build();
    }

    public override void _Draw() => Kit.DrawGround(this, Size, "badges");

    private void Build()
    {
        // `QueueFree` removes the old children at the end of the frame, so for one frame the old
        // and new children both exist. `_glowing` is cleared so stale faces are not redrawn.
        foreach (var child in GetChildren()) child.QueueFree();
        _glowing.Clear();
        QueueRedraw();
        // On the own sash the back button names where it returns to, taken from `BackLabel`.
        // Someone else's sash just says back.
        AddChild(Kit.Back(H, Safe, () => EmitSignal(SignalName.Closed),
            english: (Mine ? BackLabel : "back")));

        var sash = Shelf;
        // The title fills the gap between the back button's right edge and the shelf's end, less a
        // small margin.
        AddChild(Kit.Title("Badges", H, Safe,
            sash.End.X - Kit.BackAt(H, Safe).X - Kit.BackSize(H).X - H * 0.04f));
        var shown = Shown;
        // The card is 0.03H narrower than the shelf, leaving a gutter before the page.
        AddMe(shown, new(sash.Position.X, sash.Position.Y, sash.Size.X - H * 0.03f, sash.Size.Y));

        AddPage(shown);

        var trouble = _wire?.HonourTrouble;
        // A trouble message from the house outranks the local hint, and only trouble turns the
        // note red.
        var note = !string.IsNullOrEmpty(trouble) ? Words.T(trouble) : _hint;
        if (!string.IsNullOrEmpty(note))
        {
            var text = note!;
            var bad = !string.IsNullOrEmpty(_wire?.HonourTrouble);
            var label = Look.Text(text, new(0, 0, 1, 1), Small, bad ? Tiles.RedInk : Tiles.Cobalt);
            label.AutowrapMode = TextServer.AutowrapMode.Off;
            var line = new StyleBoxFlat { BgColor = Kit.Paper with { A = 0.95f },
                BorderColor = Kit.Edge, AntiAliasing = true };
            line.SetBorderWidthAll(1);
            line.SetCornerRadiusAll(Mathf.RoundToInt(H * 0.02f));
            line.SetContentMarginAll(H * 0.008f);
            line.ContentMarginLeft = line.ContentMarginRight = H * 0.025f;
            label.AddThemeStyleboxOverride("normal", line);
            // The note is as wide as its text plus padding, capped at the page width, then centred
            // under the page near the bottom edge.
            var width = Mathf.Min(Side.Size.X,
                Look.Serif.GetStringSize(text, HorizontalAlignment.Left, -1, Small).X + H * 0.06f);
            label.Size = new(width, H * 0.045f);
            label.Position = new(Side.Position.X + (Side.Size.X - width) / 2, H * 0.945f + Extra);
            AddChild(label);
        }

        // The badge asked for opens its card on top of the page.
        if (_open is { } badge &&
            shown?.Badges.FirstOrDefault(b => b.Id == badge) is { Id: not null, Step: > 0 } earned)
        {
            // Only a badge the holder has earned, with a step above zero, gets a card. For any
            // other id, `_open` stays set but no card shows.
            var card = new BadgeCard { Position = Kit.Page(Size).Position, Size = Kit.Page(Size).Size,
                Badge = earned.Id, Step = earned.Step,
                Whose = Whose, Wire = _wire };
            // `_Process` only rebuilds the sash while the server's answer
            // version moves: closing the card has to redo the page under it.
            card.Closed += () => { _open = null; _drawn = -1; };
            AddChild(card);
        }
    }

    // The counter's own card: who holds the sash, what they are worn, and how
    // many they hold.
    private void AddMe(SashSaid? sash, Rect2 where)
    {
        var paper = H;
        var small = Small;
        var worn = sash?.Worn;
        IReadOnlyList<BadgeRow> wears = sash?.Wears ?? Array.Empty<BadgeRow>();
        var mine = Mine;
        var name = mine ? Session.Name : TheirName;
        var picture = mine ? FaceArt.Of(FaceArt.Mine) : TheirFace;
        var card = new Drawn { Position = where.Position, Size = where.Size, MouseFilter = MouseFilterEnum.Ignore };
        // Several worn badges fetch art for each. With one or none listed in `Wears`, only the
        // single `Worn` badge, if any, is fetched. The Paint branches below index `brings` on the
        // same cases.
        var brings = wears.Count > 1 ? wears.Select(each => BadgeArt.Fetch(each.Id, each.Step)).ToArray()
            : worn is { } one ? new[] { BadgeArt.Fetch(one.Id, one.Step) }
            : Array.Empty<Fetch>();
        foreach (var fetch in brings) Brought.For(card, fetch);
        card.Paint = (on, size) =>
        {
            Kit.DrawPanel(on, new(Vector2.Zero, size), paper, 0.11f);
            var pad = paper * 0.04f;
            var across = size.X - pad * 2;
            var face = Mathf.Min(size.X * 0.2f, paper * 0.085f);
            // The face sits 0.04H below the card's top. Its radius is the smaller of 20% of the
            // card width and 0.085H.
            var centre = new Vector2(size.X / 2, paper * 0.04f + face);
            on.DrawCircle(centre, face * 1.1f, Tiles.Gold, antialiased: true);
            if (picture != null) Tiles.DrawInOval(on, picture, centre, new(face, face), 1f);
            else Tiles.DrawInitial(on, centre, new(face, face), name, false);
            Tiles.DrawFaceRim(on, centre, face, face * 1.1f, Tiles.Gold);
            on.DrawArc(centre, face * 1.1f, 0, Mathf.Tau, 48, Tiles.Ink with { A = 0.6f }, 1.5f, true);

            var nameSize = Mathf.RoundToInt(paper * 0.032f);
            PatoqView.Write(on, Look.Bold, name, nameSize, Tiles.Ink, pad, across,
                centre.Y + face * 1.1f + nameSize * 1.2f, HorizontalAlignment.Center, true);
            var top = centre.Y + face * 1.1f + nameSize * 1.8f;
            var big = Mathf.Min(size.X * 0.24f, paper * 0.1f);
            var medal = new Vector2(size.X / 2, top + big);
            // The three branches are several worn badges drawn small in a row, one worn badge
            // drawn large with its name and value, or an empty ring with a status line. A medal is
            // skipped until its art has been brought.
            if (wears.Count > 1)
            {
                for (var i = 0; i < wears.Count; i++)
                    if (Brought.Has(brings[i]))
                        BadgeArt.Draw(on, new(WornAt(size.X, wears.Count, i, big), medal.Y),
                            WornSize(across, wears.Count, big), wears[i].Id, wears[i].Step, null);
                PatoqView.Write(on, Look.Serif,
                    Words.T(Yours ? "worn beside your name" : "worn beside their name"),
                    small, Tiles.InkSoft, pad, across, medal.Y + big + small * 1.6f, HorizontalAlignment.Center);
            }
            else if (worn is { } badge)
            {
                // `brings[0]` exists here because a non-null `worn` with fewer than two wears
                // always fetches exactly one art.
                if (Brought.Has(brings[0])) BadgeArt.Draw(on, medal, big, badge.Id, badge.Step, badge.Value);
                var titleSize = Mathf.RoundToInt(paper * 0.034f);
                PatoqView.Write(on, Look.Bold, BadgeArt.Name(badge.Id), titleSize, Tiles.Cobalt, pad, across,
                    medal.Y + big + titleSize * 1.2f, HorizontalAlignment.Center);
                PatoqView.Write(on, Look.Serif,
                    Words.T(Yours ? "worn beside your name" : "worn beside their name"),
                    small, Tiles.InkSoft, pad, across, medal.Y + big + titleSize * 1.2f + small * 1.4f,
                    HorizontalAlignment.Center);
            }
            else
            {
                on.DrawCircle(medal, big, Tiles.InkSoft with { A = 0.12f }, antialiased: true);
                on.DrawArc(medal, big, 0, Mathf.Tau, 48, Tiles.InkSoft with { A = 0.4f }, 2f, true);
                // A known sash with nothing worn means no badge yet. A missing sash is either an
                // unanswered house, when the wire hung up or could not be reached, or a request
                // still pending.
                var empty = sash is not null
                    ? Words.T(Yours ? "no badge yet: your first game gives one" : "no badge yet")
                    : Words.T(_wire?.HungUp == true || _wire?.Unreached == true
                        ? "the house did not answer"
                        : Yours ? "asking the house for your badges" : "asking the house for their badges");
                PatoqView.Write(on, Look.Serif, empty, small, Tiles.InkSoft, pad, across,
                    medal.Y + big + small * 1.6f, HorizontalAlignment.Center);
            }

            // The total is drawn only once an answer exists, with the singular wording for exactly
            // one badge.
            if (sash is not null)
                PatoqView.Write(on, Look.Serif, Words.T(sash.Reached == 1 ? "1 badge" : "{0} badges", sash.Reached),
                    small, Tiles.Ink, pad, across, size.Y - paper * 0.035f, HorizontalAlignment.Center);
        };
        AddChild(card);

        // Each worn badge is a button over its medal that opens its card.
        for (var i = 0; i < wears.Count; i++)
        {
            var tapped = wears[i];
            // These repeat the Paint lambda's measurements in card space. `top` equals the face
            // centre (0.04H + face) plus 1.1 face plus 1.8 name sizes. Any layout change in the
            // lambda must be copied here, or the buttons drift off their medals.
            var face = Mathf.Min(where.Size.X * 0.2f, paper * 0.085f);
            var big = Mathf.Min(where.Size.X * 0.24f, paper * 0.1f);
            var top = paper * 0.04f + face * 2.1f + Mathf.RoundToInt(paper * 0.032f) * 1.8f;
            // The width passed to `WornSize` matches the padded `across` used in Paint. A single
            // worn badge gets a button the size of the large medal, centred on the card.
            var radius = wears.Count > 1 ? WornSize(where.Size.X - paper * 0.08f, wears.Count, big) : big;
            var x = wears.Count > 1 ? WornAt(where.Size.X, wears.Count, i, big) : where.Size.X / 2;
            var tap = new Button { Size = new(radius * 2, radius * 2), FocusMode = FocusModeEnum.None,
                MouseDefaultCursorShape = CursorShape.PointingHand, TooltipText = BadgeArt.Name(tapped.Id) };
            var flat = new StyleBoxEmpty();
            foreach (var look in new[] { "normal", "hover", "pressed", "focus" }) tap.AddThemeStyleboxOverride(look, flat);
            tap.Position = where.Position + new Vector2(x - radius, top + big - radius);
            tap.Pressed += () => { _open = tapped.Id; _drawn = -1; };
            AddChild(tap);
        }

        // The change pill appears only on the local player's own sash, and only while a badge is
        // worn. It does not swap badges; it shows a hint saying how to.
        if (worn is null || !mine) return;
        var change = Pill("change", new(Mathf.Min(where.Size.X * 0.7f, paper * 0.3f), Kit.Tall(paper) * 0.85f));
        change.Position = new(where.Position.X + (where.Size.X - change.Size.X) / 2, where.End.Y - paper * 0.15f);
        change.Pressed += () =>
        {
            _hint = Words.T("open a badge and choose to wear it beside your name");
            _drawn = -1;
        };
        AddChild(change);
    }

    /// <summary>
    /// The medal radius, the smaller of 70% of the full medal and the width shared over `count`
    /// slots of 2.25 radii each. For example, with big 100, wide 460 and count 3, 460 / 6.75 ≈ 68.1
    /// beats 70.
    /// </summary>
    private static float WornSize(float wide, int count, float big)
        => Mathf.Min(big * 0.7f, wide / (count * 2.25f));

    // Where one of a group's badges goes when there is more than one: the group
    // centred on the page, in the order they are worn.
    private float WornAt(float across, int count, int i, float big)
    {
        // Slots are 2.25 radii apart, using the same padded width as the drawn size, so the medals
        // keep a quarter-radius gap.
        var step = WornSize(across - H * 0.08f, count, big) * 2.25f;
        // Right-to-left layouts mirror the order, so the first worn badge sits at the right.
        var drawn = Words.Rtl ? count - 1 - i : i;
        // Offsets the slots around the centre. For example, with across 540, count 3 and a step of
        // about 153, slot 0 is at 117, slot 1 at 270 and slot 2 at 423.
        return across / 2 + (drawn - (count - 1) / 2f) * step;
    }

    // Tabs on the page's edge, the open one standing leaned, like the cards a
    // hand is.
    private void AddPage(SashSaid? sash)
    {
        var page = Side;
        var lean = H * 0.015f;
        var top = H * 0.25f;
        // The body reaches `lean` left of the page column and stops 0.055H short of its bottom,
        // leaving room for the note.
        var body = new Rect2(page.Position.X - lean, top, page.Size.X + lean,
            page.End.Y - H * 0.055f - top);

        var groups = BadgeArt.Groups;
        var gap = H * 0.014f;
        // Tabs share 80% of the body width after the gaps, capped at 0.125H each.
        var tabW = Mathf.Min(H * 0.125f, (body.Size.X * 0.8f - gap * (groups.Length - 1)) / groups.Length);
        var tabPad = H * 0.035f;
        var longest = groups.Max(g => Look.Bold
            .GetStringSize(Words.T(g.Item2), HorizontalAlignment.Left, -1, Small).X);
        // Scales the font so the longest label (measured at Small) fits 80% of a tab, kept between
        // 0.016H and 0.022H. For example, with H 1000, a tab 125 wide and a longest label of 150,
        // floor(22 × 100 / 150) = 14 is raised to 16.
        var tabSize = Mathf.Max(Mathf.RoundToInt(H * 0.016f),
            Mathf.Min(Mathf.RoundToInt(H * 0.022f), Mathf.FloorToInt(H * 0.022f * tabW * 0.8f / longest)));
        Button active = null;
        for (var i = 0; i < groups.Length; i++)
        {
            var (key, label, picture) = groups[i];
            // Left-to-right layouts lay tabs out from the body's left edge, while right-to-left
            // layouts lay them out from its right.
            var x = Words.Rtl ? body.End.X - tabPad - tabW - i * (tabW + gap)
                : body.Position.X + tabPad + i * (tabW + gap);
            var tab = GroupTab(Words.T(label), picture, key == _tab, new(tabW, tabW * 1.36f), tabSize, () => { _tab = key; _hint = null; _drawn = -1; });
            tab.Position = new(x, top - H * .13f);
            if (key == _tab)
            {
                // The open one stands over the edge of the page and leans inward,
                // so it reads as a card that has been taken out while the rest
                // are still in it.
                tab.PivotOffset = new(tabW / 2, tabW * 1.36f);
                tab.Scale = new(1.1f, 1.1f);
                tab.Position -= new Vector2(0, H * .025f);
                tab.RotationDegrees = Words.Rtl ? 4 : -4;
                active = tab;
            }
            else AddChild(tab);
        }

        var paper = H;
        // Closed tabs were added before this panel and the open tab after it. Godot draws later
        // children on top, so the page hides the lower part of closed tabs while the open one
        // overlaps the page.
        AddChild(new Drawn { Position = body.Position, Size = body.Size, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) => Kit.DrawPanel(on, new(Vector2.Zero, size), paper, 0.11f) });
        if (active != null) AddChild(active);
        var hPad = H * 0.07f;
        var listTop = top + H * 0.05f;
        var listBottom = body.End.Y - H * 0.035f;
        var list = new ScrollContainer
        {
            Position = new(body.Position.X + hPad, listTop),
            Size = new(body.Size.X - hPad * 2, listBottom - listTop),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        // Across the page's content, less the rule it always reserved at the
        // bottom: what the scroll's children stand on.
        var width = list.Size.X - paper * 0.02f;
        AddChild(list);
        // With no sash yet, the list shows the same status wording as the card and nothing else.
        if (sash is null)
        {
            list.AddChild(PatoqView.Label(_wire?.HungUp == true || _wire?.Unreached == true
                    ? "the house did not answer"
                    : Yours ? "asking the house for your badges" : "asking the house for their badges",
                Mathf.RoundToInt(H * 0.03f), Tiles.InkSoft, Look.Serif, width));
            return;
        }

        // Only earned badges in the open group are listed. Unearned rows in the data never appear
        // on the page.
        var badges = sash.Badges.Where(b => b.Group == _tab && b.Step > 0).ToList();
        if (badges.Count == 0)
        {
            list.AddChild(PatoqView.Label(Yours
                    ? "no badge in this group yet: each one shows here once you earn it"
                    : "no badge in this group yet",
                Mathf.RoundToInt(H * 0.03f), Tiles.InkSoft, Look.Serif, width));
            return;
        }

        // A grid, four to a row.
        const int Across = 4;
        var cell = new Vector2(width / Across, H * 0.25f);
        // Chests waiting to be taken are only ever shown on your own sash.
        var chests = Yours ? Session.BadgeChestsAsked
            : Array.Empty<(string, int)>();
        // The grid has no container layout, so its minimum height is set by hand for the scroll
        // container to measure. For example, ten badges make ceil(10 / 4) = 3 rows of 0.25H.
        var grid = new Control
        {
            CustomMinimumSize = new(width, cell.Y * Mathf.CeilToInt((float)badges.Count / Across)),
            MouseFilter = MouseFilterEnum.Pass,
        };
        list.AddChild(grid);
        for (var i = 0; i < badges.Count; i++)
        {
            var badge = badges[i];
            var column = i % Across;
            // Right-to-left layouts fill each row from the right.
            var x = (Words.Rtl ? Across - 1 - column : column) * cell.X;
            // `chests` is empty for someone else's sash, so their medals get no chest.
            var medal = Medal(badge, sash.ChestToTake(badge.Id, chests), cell, list);
            medal.Position = new(x, i / Across * cell.Y);
            grid.AddChild(medal);
        }
    }

    // A medal on a page: the badge's art, its name, where they stand toward
    // its next step, and the figure for that. Tapped, the badge's card opens.
    private Control Medal(BadgeRow badge, int? chest, Vector2 cell, ScrollContainer page)
    {
        var paper = H;
        var small = Small;
        // The whole cell the button: clicks land on the medal rather than on the
        // strip of cell below it.
        var tap = new Button { Size = cell, CustomMinimumSize = cell, FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand, TooltipText = BadgeArt.Name(badge.Id),
            MouseFilter = MouseFilterEnum.Pass };
        // An empty stylebox in every state leaves only the drawn face visible.
        var flat = new StyleBoxEmpty();
        foreach (var look in new[] { "normal", "hover", "pressed", "focus" }) tap.AddThemeStyleboxOverride(look, flat);
        // A tap that scrolled is a swipe, not a badge asked for.
        var downAt = 0;
        // Pass lets the drag still reach the scroll container. The scroll offset at press-down is
        // kept so a swipe can be told apart from a tap.
        tap.ButtonDown += () => downAt = page.ScrollVertical;
        tap.Pressed += () =>
        {
            // If the list scrolled between press and release, the press is treated as a swipe and
            // ignored.
            if (page.ScrollVertical != downAt) return;
            _open = badge.Id;
            _drawn = -1;
        };

        // The two thresholds the bar and the figure measure progress between.
        var (from, to) = Between(badge);
        var brings = BadgeArt.Fetch(badge.Id, badge.Step);
        Brought.For(tap, brings);
        var face = new Drawn { Size = cell, MouseFilter = MouseFilterEnum.Ignore,
            Paint = (on, size) =>
        {
            var art = Mathf.Min(size.X * .3f, size.Y * .28f);
            var at = new Vector2(size.X / 2, size.Y * .06f + art);
            // The glow goes first so the medal art paints over it.
            if (chest != null) BadgeArt.DrawChestGlow(on, at, art);
            if (Brought.Has(brings)) BadgeArt.Draw(on, at, art, badge.Id, badge.Step, badge.Value);
            // A chest to take, beside the medal, with its label.
            if (chest != null)
            {
                var tin = Tiles.Bazaar("tin");
                var center = new Vector2(at.X + art * .55f, at.Y + art * .55f);
                var boxW = art * .8f;
                if (tin != null)
                {
                    // Keeps the tin picture's aspect ratio at 0.8 art width. Without the picture,
                    // a plain brown box of the same width stands in.
                    var boxH = boxW * tin.GetHeight() / tin.GetWidth();
                    on.DrawTextureRect(tin, new(center - new Vector2(boxW / 2, boxH / 2),
                        boxW, boxH), false);
                }
                else on.DrawRect(new(center - new Vector2(boxW / 2, boxW * .35f), boxW, boxW * .7f),
                    new("8a5a2b"));
                var asked = Words.T("take");
                var pillSize = Mathf.RoundToInt(small * .8f);
                // The pill is as wide as its label plus one font size, giving half a font size of
                // padding on each side.
                var pillW = Look.Bold.GetStringSize(asked, HorizontalAlignment.Left, -1, pillSize).X + pillSize;
                var pill = new Rect2(center.X + boxW * .2f, center.Y + boxW * .1f, pillW, pillSize * 1.4f);
                var stamp = new StyleBoxFlat { BgColor = Kit.Navy, AntiAliasing = true };
                stamp.SetCornerRadiusAll(Mathf.RoundToInt(pill.Size.Y / 2));
                on.DrawStyleBox(stamp, pill);
                on.DrawString(Look.Bold, new(pill.Position.X, pill.Position.Y + pill.Size.Y * 0.5f + pillSize * .36f),
                    asked, HorizontalAlignment.Center, pill.Size.X, pillSize, Kit.OnNavy);
            }
            var title = at.Y + art + small * 1.3f;
            PatoqView.Write(on, Look.Bold, BadgeArt.Name(badge.Id), small,
                badge.Step > 0 ? Tiles.Ink : Tiles.InkSoft, size.X * .04f, size.X * .92f,
                title, HorizontalAlignment.Center);

            // The bar the medal's progress toward its next step is measured with.
            var bar = new Rect2(size.X * .18f, title + small * .55f, size.X * .64f, paper * .012f);
            // When there is no range left (to ≤ from, as at the top step), the bar is full. For
            // example, victor at value 134 is at step 2, between 100 and 500, so the bar fills
            // (134 - 100) / 400 = 0.085 and the figure under it reads "134 / 500".
            var progress = to <= from ? 1f
                : Math.Clamp((float)(badge.Value - from) / (to - from), 0f, 1f);
            LadderView.DrawBar(on, bar, progress);

            // The number under it.
            var figure = badge.Step >= 4 ? Words.N(badge.Value) : Words.T("{0} / {1}", badge.Value, to);
            PatoqView.Write(on, Look.Serif, figure, Mathf.RoundToInt(small * .85f), Tiles.InkSoft,
                0, size.X, bar.End.Y + small * 1.05f, HorizontalAlignment.Center);
        } };
        tap.AddChild(face);
        // Registered so that `_Process` keeps redrawing this face while nothing else rebuilds.
        if (chest != null) _glowing.Add(face);
        return tap;
    }

    /// <summary>
    /// From is the threshold already passed, or 0 before the first step, and To is the next
    /// threshold. With fewer than four steps it returns (0, 1), and only the first four steps are
    /// ever read.
    /// </summary>
    private static (long From, long To) Between(BadgeRow badge)
    {
        var steps = badge.Steps;
        if (steps.Length < 4) return (0, 1);
        var at = Math.Clamp(badge.Step, 0, 4);
        // At step 4 both ends are the last threshold, which the bar treats as full and the figure
        // replaces with the bare value.
        return at == 4 ? (steps[3], steps[3]) : (at == 0 ? 0 : steps[at - 1], steps[at]);
    }

    // A tab of the badge shelf: its group's art above its name, Cobalt when it is
    // the one open.
    private Button GroupTab(string name, string picture, bool on, Vector2 size, int fontSize,
        System.Action press)
    {
        var tab = new Button { CustomMinimumSize = size, Size = size, FocusMode = FocusModeEnum.None };
        var flat = new StyleBoxEmpty();
        foreach (var look in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            tab.AddThemeStyleboxOverride(look, flat);
        var face = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = size };
        // The open tab gets no press handler and no hover lift, so tapping it does nothing.
        if (!on)
        {
            // Only the tab you can still open moves when the mouse comes over
            // it: the open one is already where you would send it.
            tab.MouseDefaultCursorShape = CursorShape.PointingHand;
            tab.Pressed += press;
            // Hover raises only the drawn face by 6% of the tab height. The button itself stays
            // put, so its hit area does not move.
            tab.MouseEntered += () => face.Position = new(0, -size.Y * .06f);
            tab.MouseExited += () => face.Position = Vector2.Zero;
        }
        // The motif art is loaded lazily and drawn only once `Now` has a texture. Until then the
        // tab shows its name alone.
        var motif = new Late("badge motif " + picture, () => BadgeArt.Motif(picture));
        Brought.For(tab, motif.Fetch);
        face.Paint = (canvas, s) =>
        {
            var lean = s.X * .05f;
            Kit.DrawTab(canvas, s, on);
            var centre = new Vector2(s.X / 2, s.Y * .36f);
            var art = Mathf.Min(s.X * .36f, s.Y * .24f);
            if (motif.Now is { } shown)
                canvas.DrawTextureRect(shown, new(centre - new Vector2(art, art) * .82f,
                    art * 1.64f, art * 1.64f), false);
            PatoqView.Write(canvas, on ? Look.Bold : Look.Serif, name, fontSize,
                on ? Tiles.Cobalt : Tiles.Ink, lean, s.X - lean * 2, s.Y * .72f,
                HorizontalAlignment.Center);
        };
        tab.AddChild(face);
        return tab;
    }

    // A button the paper is printed with. A panel without the kit keeps the
    // flat outline it always had.
    private Button Pill(string text, Vector2 size, bool main = false)
    {
        // When the kit's plain button art is available, the kit button is used. Its width grows to
        // the label's width plus 1.3 times the height if the requested width is too small.
        if (Tiles.Kit("button-plain") is not null)
        {
            var fontSize = Mathf.RoundToInt(H * .028f);
            // The kit's ends are a fixed taper, so a label left to its own width
            // draws past them: sized to fit the way the other buttons are.
            var fit = Look.Bold.GetStringSize(Words.T(text), HorizontalAlignment.Left, -1,
                fontSize).X + size.Y * 1.3f;
            var kit = Kit.Button(text, new(Mathf.Max(size.X, fit), size.Y), fontSize,
                main ? Kit.Kind.Main : Kit.Kind.Plain);
            kit.MouseDefaultCursorShape = CursorShape.PointingHand;
            return kit;
        }

        var button = new Button { Text = text, Size = size, CustomMinimumSize = size,
            FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        var face = new StyleBoxFlat { BgColor = PatoqView.Paper, BorderColor = Tiles.Gold,
            AntiAliasing = true };
        face.SetBorderWidthAll(2);
        // A radius of half the height rounds the ends fully.
        face.SetCornerRadiusAll(Mathf.RoundToInt(size.Y / 2));
        foreach (var look in new[] { "normal", "hover", "pressed", "focus" })
            button.AddThemeStyleboxOverride(look, face);
        button.AddThemeFontOverride("font", Look.Serif);
        button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(size.Y * 0.46f));
        button.AddThemeColorOverride("font_color", Tiles.Cobalt);
        button.AddThemeColorOverride("font_hover_color", Tiles.Ink);
        return button;
    }

    // A canned sash, handed to the view instead of asked of a live house: your
    // own with two chests waiting, or someone else's when `whose` is given.
    internal static WiredTable Sample(string? whose = null)
    {
        // The cord task comes from a TaskCompletionSource that is dropped at once, so it never
        // completes. All data reaches the wire through `Overhear` below.
        var wire = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample", HokmRules.Standard, null);
        (string Id, string Group, long[] Steps, long Value)[] rows =
        {
            ("victor", "table", new long[] { 10, 100, 500, 2000 }, 134),
            ("hakem", "table", new long[] { 10, 100, 500, 2000 }, 212),
            ("court", "table", new long[] { 1, 10, 50, 250 }, 57),
            ("hakem-kot", "table", new long[] { 1, 10, 50, 200 }, 18),
            ("hakem-breaker", "table", new long[] { 1, 10, 50, 200 }, 6),
            ("empty-handed", "table", new long[] { 1, 5, 25, 100 }, 0),
            ("brave-two", "table", new long[] { 1, 5, 25, 100 }, 5),
            ("blind", "table", new long[] { 1, 10, 50, 200 }, 0),
            ("ashes", "table", new long[] { 1, 3, 10, 25 }, 2),
            ("player", "table", new long[] { 10, 100, 1000, 5000 }, 386),
            ("trick-taker", "table", new long[] { 100, 1000, 5000, 20000 }, 4210),
            ("ace-cutter", "table", new long[] { 1, 10, 100, 500 }, 612),
            ("under-ten", "table", new long[] { 1, 5, 25, 100 }, 3),
            ("clutch", "table", new long[] { 1, 10, 50, 200 }, 27),
            ("long-reign", "table", new long[] { 1, 3, 10, 25 }, 0),
            ("bare-hand", "table", new long[] { 1, 5, 25, 100 }, 9),
            ("king-hunt", "table", new long[] { 1, 10, 50, 200 }, 11),
            ("partners-middle", "table", new long[] { 1, 10, 50, 200 }, 0),
            ("champion", "table", new long[] { 1, 5, 25, 100 }, 2),
            ("finalist", "table", new long[] { 1, 10, 50, 200 }, 12),
            ("cave-companion", "friends", new long[] { 10, 50, 200, 1000 }, 71),
            ("well-travelled", "friends", new long[] { 10, 100, 500, 2000 }, 240),
            ("regular", "friends", new long[] { 5, 50, 200, 1000 }, 44),
            ("revenge", "friends", new long[] { 1, 5, 25, 100 }, 1),
            ("host", "friends", new long[] { 1, 3, 10, 25 }, 0),
            ("flower-giver", "friends", new long[] { 10, 100, 500, 2000 }, 128),
            ("scholar", "cupboard", new long[] { 1, 3, 6, 9 }, 9),
            ("voyager", "cupboard", new long[] { 10, 30, 60, 120 }, 14),
            ("enthroned", "cupboard", new long[] { 2, 4, 7, 10 }, 3),
            ("treasurer", "cupboard", new long[] { 10, 50, 200, 1000 }, 61),
            ("tomato-eater", "jokes", new long[] { 10, 100, 500, 2000 }, 167),
            ("slipper-struck", "jokes", new long[] { 10, 100, 500, 2000 }, 45),
            ("beloved", "jokes", new long[] { 10, 100, 500, 2000 }, 22),
            ("kotted", "jokes", new long[] { 5, 50, 200, 1000 }, 31),
            ("one-step-short", "jokes", new long[] { 1, 10, 50, 200 }, 8),
            ("tea-lover", "jokes", new long[] { 5, 50, 200, 1000 }, 210),
            ("trick-giver", "jokes", new long[] { 100, 1000, 5000, 20000 }, 3900),
            ("spectator", "jokes", new long[] { 1, 10, 50, 200 }, 12),
            ("ace-cut", "jokes", new long[] { 10, 100, 500, 2000 }, 380),
            ("three-suits", "luck", new long[] { 10, 100, 500, 2000 }, 96),
            ("two-suits", "luck", new long[] { 1, 2, 5, 10 }, 0),
            ("four-aces", "luck", new long[] { 1, 5, 25, 100 }, 4),
        };
        (string Id, int Count)[] chests = { ("court", 3), ("ace-cutter", 4) };
        // Feeds the wire the same lines it would hear from the house. The own sample heads with
        // its worn badges and chest count, while the other player's sample names `whose` and wears
        // a different pair.
        wire.Overhear(whose == null
            ? HonourLines.SashHead(rows.Length, chests.Length, new[] { "court", "ace-cutter", "brave-two" }, 612)
            : HonourLines.TheirSashHead(whose, rows.Length, new[] { "tomato-eater", "scholar" }, 612));
        // Each row's step is worked out with `StepOf`, which counts the thresholds reached. For
        // example, scholar at 9 against 1, 3, 6, 9 reaches step 4, and any value 0 against
        // thresholds starting at 1 gives step 0, so those rows stay off the page.
        foreach (var row in rows)
            wire.Overhear(HonourLines.Badge(new BadgeRow(row.Id, row.Group, StepOf(row.Value, row.Steps), row.Value,
                row.Group == "cupboard" && row.Id != "treasurer", row.Steps)));
        // The waiting chests are heard only on the own sample, matching `AddPage`, which shows
        // chests only on your own sash.
        if (whose == null)
            foreach (var (id, count) in chests) wire.Overhear(HonourLines.Waiting(id, count));
        return wire;
    }

    // How many of a badge's steps a value has reached.
    internal static int StepOf(long value, long[] steps) => steps.Count(step => value >= step);
}
