/*
 * Shows one player's card as a dimmed overlay with a centred sheet, which Build lays out again
 * from nothing each time it runs. The sheet gets its data from the wire's CardOf. _Ready asks the
 * house for the card when the wire has none yet, and _Process rebuilds the sheet whenever the
 * wire's ProfileVersion or the answer to a report or befriending changes. Tabs and foot buttons
 * each change a field and call Build again. Over opens a card that frees itself on Closed. Sample
 * and SampleLines feed a wire the same lines a house would send, so a card can be shown without
 * one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// A player's card, opened over a page or the table: the face, the name and motto, where they
/// stand, and the card's tabs — the record, the showcase, and at a table the game tonight — with
/// what may be done about them: report, their badges, mute, ask to be friends, close.
/// </summary>
public partial class PlayerCard : Control
{
    /// <summary>
    /// Raised by a left press outside the sheet or by the close button; Over ties it to QueueFree,
    /// and any other caller must free the card itself.
    /// </summary>
    [Signal] public delegate void ClosedEventHandler();

    /// <summary>The seat the card is of, at a table; none for a card of an account.</summary>
    public Seat? Chair { get; init; }
    /// <summary>The account the card is of, away from a table.</summary>
    public long Account { get; init; }
    /// <summary>
    /// When empty, Build falls back to the name in the card's head, and then to an empty string.
    /// </summary>
    public string Called { get; init; } = string.Empty;
    public Texture2D? Face { get; init; }
    public bool IsBot { get; init; }
    /// <summary>
    /// On one's own card, report, mute and ask to be friends are left off the foot, and the
    /// showcase draws a "+" in each empty place.
    /// </summary>
    public bool Mine { get; init; }
    /// <summary>The seals the seat wears: each badge and its step.</summary>
    public IReadOnlyList<(string Badge, int Step)> Seals { get; init; } = [];
    /// <summary>
    /// Without a wire the standing line is empty, and only the tonight tab is offered, and only at
    /// a table.
    /// </summary>
    public WiredTable? Wire { get; init; }
    /// <summary>How the seat is doing at this table tonight, a word and its value each.</summary>
    public List<(string Word, string Value)> Tonight { get; } = new();
    /// <summary>Whether the card offers to ask the player to be friends.</summary>
    public bool Asks { get; init; }
    /// <summary>The tab the card opens on.</summary>
    public string Opens { get; init; } = "record";
    /// <summary>The game whose card it is; none for the house's own.</summary>
    public string? Game { get; init; }
    /// <summary>
    /// When set, _Ready asks the house for nothing, since a sample wire has already overheard its
    /// lines.
    /// </summary>
    public bool Sampled { get; init; }
    /// <summary>
    /// Over leaves this null on one's own card; pressing report runs it, then marks the card
    /// reported so Answer starts reading ReportAnswer.
    /// </summary>
    public Action? Reporting { get; init; }
    /// <summary>
    /// Read only after report has been pressed, through Answer, both when laying the foot and in
    /// each _Process check.
    /// </summary>
    public Func<string?>? ReportAnswer { get; init; }
    public Action? TheirBadges { get; init; }
    /// <summary>
    /// Read each time the foot is laid, so the button reads "hear them" or "mute them" to match;
    /// with no Muted, the player counts as not muted.
    /// </summary>
    public Func<bool>? Muted { get; init; }
    public Action<bool>? Mute { get; init; }

    /// <summary>
    /// Their order is the order of the tab buttons from the left; an Opens value not listed here
    /// falls back to "record".
    /// </summary>
    private static readonly string[] Tabs = ["record", "shown", "tonight"];
    private static Font? _slanted;
    private string _tab = "record";
    /// <summary>
    /// The ProfileVersion the sheet was last laid at, set by each Build; _Process rebuilds when the
    /// wire's version moves away from it.
    /// </summary>
    private int _heard = -1;
    /// <summary>
    /// The answer shown at the last lay, compared the same way so a late reply from the house
    /// appears without a press.
    /// </summary>
    private string? _saidHeard;
    /// <summary>
    /// Once set these are never cleared, so Answer keeps showing the house's reply for as long as
    /// the card is open.
    /// </summary>
    private bool _reported, _befriended;
    /// <summary>
    /// The sheet now on screen; each Build frees it and adds a fresh one.
    /// </summary>
    private Control? _sheet;

    /// <summary>The serif face, leaning: for a Latin motto.</summary>
    public static Font Slanted => _slanted ??= new FontVariation { BaseFont = Look.Serif, VariationTransform = new Transform2D(1f, 0f, 0.2f, 1f, 0f, 0f) };

    /// <summary>The mottos the house may offer, as the words' keys.</summary>
    public static readonly string[] MottoLines =
    [
        "motto.hokm", "motto.patience", "motto.luck", "motto.partner", "motto.trumps", "motto.seven",
        "motto.tea", "motto.friends", "motto.quiet", "motto.bold", "motto.again", "motto.fair",
        "motto.kot", "motto.ace", "motto.ashes", "motto.champion", "motto.reign", "motto.brave",
        "motto.clutch", "motto.tomato", "motto.kotted", "motto.flower", "motto.scholar", "motto.king",
    ];

    /// <summary>A motto's words: the language's own, else the id said plainly.</summary>
    public static string Motto(string id) =>
        Words.T("motto." + id) is var said && said != "motto." + id ? said : id.Replace('-', ' ');

    /// <summary>Open the card of <paramref name="account"/> over <paramref name="on"/>.</summary>
    public static void Over(Control on, WiredTable wire, long account, string name, bool mine, bool sampled,
        Action? report = null, Func<string?>? reportSaid = null, string back = "record", string? game = null)
    {
        // The card takes the size of the control it covers; report is dropped on one's own card
        // whatever the caller passes.
        var card = new PlayerCard
        {
            Size = on.Size, Account = account, Called = name, Mine = mine, Wire = wire, Sampled = sampled,
            Reporting = mine ? null : report, ReportAnswer = reportSaid, Opens = back, Game = game,
        };
        card.Closed += card.QueueFree;
        // A z index of 40 draws it over siblings with a lower z.
        card.ZIndex = 40;
        on.AddChild(card);
    }

    /// <summary>A wire holding a sample card for <paramref name="whose"/>, for looking at the card without a house.</summary>
    public static WiredTable Sample(string whose)
    {
        var wire = SashView.Sample(whose);
        // Each line goes in as if the house had said it, so CardOf on this wire finds a filled
        // card for whose.
        foreach (string line in SampleLines(whose, 4100L, "Reza")) wire.Overhear(line);
        return wire;
    }

    /// <summary>The lines a house would tell of a sample card.</summary>
    public static IEnumerable<string> SampleLines(string whose, long account, string name)
    {
        // Head comes first and End last. In between come the standing, the record, the players
        // most beside and most against, and showcase places 0 to 2 only.
        yield return ProfileLines.Head(new ProfileHead(whose, account, name, "2024-03", "IR", "kot", "-"));
        yield return ProfileLines.Standing(whose, new ProfileRank(7, 2450, 12, 9, [("hakem-kot", 2), ("champion", 1)]));
        yield return ProfileLines.Record(whose, new ProfileRecord(412, 233, 31, 12, 140, 88, 3, 9, 14, 3));
        yield return ProfileLines.Beside(whose, new ProfileNear(105, "Reza", 96));
        yield return ProfileLines.Rival(whose, new ProfileNear(102, "Neda", 41));
        yield return ProfileLines.Shown(whose, new ProfileShown(0, "back", "sky.stars"));
        yield return ProfileLines.Shown(whose, new ProfileShown(1, "table", "turquoise"));
        yield return ProfileLines.Shown(whose, new ProfileShown(2, "badge", "hakem-kot"));
        yield return ProfileLines.End(whose);
    }

    /// <summary>
    /// The seat's word at a table, else the account number written with invariant digits so the
    /// text doesn't vary by locale.
    /// </summary>
    private string Whose => Chair is { } seat ? Lines.Word(seat) : Account.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Null without a wire. Otherwise the card is looked up by seat first, then by account and
    /// game, then by account alone, the same order _Ready uses when asking for it.
    /// </summary>
    private CardSaid? Card =>
        Wire is not { } wire ? null :
        Chair is { } seat ? wire.CardOf(seat) :
        Game is { } game ? wire.CardOf(Account, game) : wire.CardOf(Account);

    public override void _Ready()
    {
        Position = Vector2.Zero;
        // Stop keeps presses from reaching whatever lies under the overlay, and _GuiInput gets
        // them instead.
        MouseFilter = MouseFilterEnum.Stop;
        _tab = Array.IndexOf(Tabs, Opens) >= 0 ? Opens : "record";
        // With no wire there is no house to ask: the card is tonight's alone.
        if (Wire is null && Chair is not null) _tab = "tonight";
        // Ask only when the card isn't held yet; the answer arrives later as a new ProfileVersion,
        // which _Process catches.
        if (Card is null && !Sampled && Wire is { } wire)
        {
            if (Chair is { } seat) wire.AskCard(seat);
            else if (Game is { } game) wire.AskCard(Account, game);
            else wire.AskCard(Account);
        }
        Build();
    }

    public override void _Process(double delta)
    {
        // The card is laid again each time the house tells more of any card, or answers a report or a befriending.
        if (Wire is { } wire && (wire.ProfileVersion != _heard || Answer != _saidHeard)) Build();
    }

    /// <summary>What the house said of this card's report, or of its asking to be friends.</summary>
    private string? Answer => (_reported ? ReportAnswer?.Invoke() : null) ?? (_befriended ? Wire?.BefriendSaid : null);

    public override void _GuiInput(InputEvent input)
    {
        // A press beside the card closes it.
        if (input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } press && !Sheet.HasPoint(press.Position))
            EmitSignal(SignalName.Closed);
    }

    private float H => Size.Y;

    private Rect2 Sheet
    {
        get
        {
            // The sheet is 90% of the width but no wider than 1.1 times the height, and 84% high,
            // centred. At 1920×1080 it is min(1728, 1188) = 1188 wide and 907.2 high, placed at
            // (366, 86.4).
            var size = new Vector2(Mathf.Min(Size.X * 0.9f, H * 1.1f), H * 0.84f);
            return new Rect2((Size - size) / 2f, size);
        }
    }

    /// <summary>
    /// Dims everything behind the sheet at half opacity.
    /// </summary>
    public override void _Draw() => DrawRect(new Rect2(Vector2.Zero, Size), new Color(0f, 0f, 0f, 0.5f));

    private void Build()
    {
        // Recorded first, so _Process sees the sheet as current; with no wire this is 0.
        _heard = Wire?.ProfileVersion ?? 0;
        _saidHeard = Answer;
        // QueueFree is deferred, so the old sheet goes at the frame's end while the new one is
        // added now.
        _sheet?.QueueFree();
        Rect2 sheet = Sheet;
        var card = Card;
        _sheet = new Control { Position = sheet.Position, Size = sheet.Size, MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_sheet);
        float h = H, pad = h * 0.03f;
        string name = Called.Length > 0 ? Called : card?.Head.Name ?? string.Empty;
        // The head paints the whole sheet's paper and gold frame as well as the face, name,
        // standing and motto, so it is added first and stays underneath.
        var head = new Drawn { Size = sheet.Size, MouseFilter = MouseFilterEnum.Ignore };
        head.Paint = (on, s) =>
        {
            var box = new StyleBoxFlat { BgColor = Kit.Paper, BorderColor = Tiles.Gold, AntiAliasing = true };
            box.SetBorderWidthAll(Mathf.Max(2, Mathf.RoundToInt(h * 0.004f)));
            box.SetCornerRadiusAll(Mathf.RoundToInt(h * 0.02f));
            on.DrawStyleBox(box, new Rect2(Vector2.Zero, s));
            // With h = 1080, pad is 32.4 and the face is 129.6 across, centred at (97.2, 97.2);
            // the text starts at 194.4 from the sheet's left edge.
            float face = h * 0.12f;
            var centre = new Vector2(pad + face / 2f, pad + face / 2f);
            on.DrawCircle(centre, face / 2f, Tiles.Cream);
            // The picture is stretched over the cream disc's square, and the disc shows alone when
            // there is no face.
            if (Face is { } picture) on.DrawTextureRect(picture, new Rect2(centre - Vector2.One * face / 2f, Vector2.One * face), false);
            on.DrawArc(centre, face / 2f, 0f, Mathf.Tau, 48, Tiles.Gold, Mathf.Max(2f, h * 0.004f), true);
            float left = pad * 2f + face, wide = s.X - left - pad;
            int big = Mathf.RoundToInt(h * 0.042f), small = Mathf.RoundToInt(h * 0.026f);
            on.DrawString(Look.Bold, new Vector2(left, pad + Look.Bold.GetAscent(big)), name, HorizontalAlignment.Left, wide, big, Tiles.Cobalt);
            // Bots read "a bot". A ranked card shows its step's name, or "not ranked yet", with
            // its farr. With no wire the line is empty; otherwise it shows the house's trouble or
            // that the card is being asked for.
            string standing = IsBot ? Words.T("a bot") :
                card?.Rank is { } rank ? Words.T("{0} · {1} farr", rank.Step is { } step ? RankMark.RankName(step) : Words.T("not ranked yet"), Words.N(rank.Farr)) :
                Wire is null ? string.Empty : Words.T(Wire.ProfileTrouble ?? "asking the house for the card");
            on.DrawString(Look.Serif, new Vector2(left, pad + big * 1.1f + Look.Serif.GetAscent(small)), standing, HorizontalAlignment.Left, wide, small, Tiles.InkSoft);
            // Right-to-left languages get the upright serif, since the slant leans the Latin way.
            if (card?.Head.Motto is { Length: > 0 } motto)
                on.DrawString(Words.Rtl ? Look.Serif : Slanted, new Vector2(left, pad + big * 1.1f + small * 2.4f), Motto(motto), HorizontalAlignment.Left, wide, small, Tiles.Ink);
        };
        _sheet.AddChild(head);

        // The tabs under the head: tonight only at a table, the record and the showcase only with a house to ask.
        float tabTop = pad * 2f + h * 0.12f;
        // A filter over Tabs, so the buttons keep their fixed order with any unmet tab simply left
        // out.
        var shown = Tabs.Where(tab => tab == "tonight" ? Chair is not null : Wire is not null).ToArray();
        var tabSize = new Vector2(h * 0.16f, h * 0.05f);
        for (int i = 0; i < shown.Length; i++)
        {
            string tab = shown[i];
            var button = Plain(Words.T(tab), tabSize, tab == _tab);
            // Tabs sit side by side, half a pad apart, just under the face.
            button.Position = new Vector2(pad + i * (tabSize.X + pad / 2f), tabTop);
            // Each press lays the whole sheet again with the chosen tab.
            button.Pressed += () => { _tab = tab; Build(); };
            _sheet.AddChild(button);
        }

        float footHigh = h * 0.06f;
        // The room runs from under the tabs down to a pad above the foot.
        var room = new Rect2(pad, tabTop + tabSize.Y + pad, sheet.Size.X - pad * 2f, sheet.Size.Y - tabTop - tabSize.Y - pad * 3f - footHigh);
        // A missing or bare card covers the record and the showcase with a message; tonight needs
        // no house card, and lists the Tonight lines followed by each seal's badge name and metal.
        if ((card is null || card.Bare) && _tab != "tonight")
            _sheet.AddChild(Said(Words.T(Wire?.ProfileTrouble ?? "asking the house for the card"), room, Mathf.RoundToInt(h * 0.028f)));
        else if (_tab == "record")
        {
            // Card can't be null here, as that case took the first branch. Tiles open nothing, so
            // all of them are disabled; the near players open a new card over this card's parent,
            // or over this card when the parent isn't a Control.
            if (card.Record.HasValue)
                LayRecord(_sheet, room, card, h, (account, called) => { if (Wire is { } wire) Over(GetParent() as Control ?? this, wire, account, called, false, Sampled, null, null, "record", Game); }, _ => null, Game);
        }
        else if (_tab == "shown")
        {
            // Six places, three across and two down, a pad apart.
            var tile = new Vector2((room.Size.X - pad * 2f) / 3f, (room.Size.Y - pad) / 2f);
            for (int place = 0; place < 6; place++)
            {
                // Places the card doesn't fill come back null and are drawn empty.
                ProfileShown? one = card.At(place);
                var face = new Drawn { Size = tile, MouseFilter = MouseFilterEnum.Ignore,
                    Position = room.Position + new Vector2(place % 3 * (tile.X + pad), place / 3 * (tile.Y + pad)) };
                face.Paint = (on, s) => DrawShown(on, new Rect2(Vector2.Zero, s), one, h, Mine);
                _sheet.AddChild(face);
            }
        }
        else
            _sheet.AddChild(Said(string.Join("\n", Tonight.Select(line => Words.T(line.Word) + " · " + line.Value)
                .Concat(Seals.Select(seal => BadgeArt.Name(seal.Badge) + " · " + BadgeArt.Metal(seal.Step)))), room, Mathf.RoundToInt(h * 0.028f)));

        // The foot runs across the bottom of the sheet, a pad in from its edges.
        LayFoot(new Rect2(pad, sheet.Size.Y - pad - footHigh, sheet.Size.X - pad * 2f, footHigh));
    }

    /// <summary>What may be done about the player, along the card's foot.</summary>
    private void LayFoot(Rect2 foot)
    {
        // Close is always first, and being first gives it the chosen colour.
        var deeds = new List<(string Word, Action Deed)> { ("close", () => EmitSignal(SignalName.Closed)) };
        // The rebuild right after reporting brings up the house's answer as soon as there is one.
        if (!Mine && Reporting is { } report) deeds.Add(("report", () => { report(); _reported = true; Build(); }));
        if (TheirBadges is { } badges) deeds.Add(("their badges", badges));
        if (!Mine && Mute is { } mute)
        {
            bool muted = Muted?.Invoke() ?? false;
            // Mute gets the opposite of the current state, and the rebuild flips the button's
            // word.
            deeds.Add((muted ? "hear them" : "mute them", () => { mute(!muted); Build(); }));
        }
        // Offered only at a table, and only while the card shows no bond or a bond of "none".
        if (Asks && !Mine && Chair is { } seat && Wire is { } wire && Card?.Bond is null or "none")
            deeds.Add(("ask to be friends", () => { wire.AskBySeat(seat); _befriended = true; Build(); }));
        // The buttons share the width equally with gaps between them. A foot 800 wide and 60 high
        // with 3 buttons gives gaps of 18 and buttons (800 − 36) / 3 ≈ 254.7 wide.
        float gap = foot.Size.Y * 0.3f, wide = (foot.Size.X - gap * (deeds.Count - 1)) / deeds.Count;
        for (int i = 0; i < deeds.Count; i++)
        {
            var (word, deed) = deeds[i];
            var button = Plain(Words.T(word), new Vector2(wide, foot.Size.Y), i == 0);
            button.Position = foot.Position + new Vector2(i * (wide + gap), 0f);
            button.Pressed += deed;
            _sheet!.AddChild(button);
        }
        // What the house said of a report, or of asking to be friends, above the foot.
        string? said = Answer;
        // The answer sits in a band the foot's height just above the foot.
        if (said is { Length: > 0 })
            _sheet!.AddChild(Said(Words.T(said), new Rect2(foot.Position - new Vector2(0f, foot.Size.Y), foot.Size), Mathf.RoundToInt(foot.Size.Y * 0.4f)));
    }

    /// <summary>
    /// Lays a card's record into <paramref name="room"/> of <paramref name="on"/>: a tile a number,
    /// a tile pressed where <paramref name="tileOpens"/> gives it something to open, then the
    /// player most beside and most against, each opening their own card.
    /// </summary>
    public static void LayRecord(Control on, Rect2 room, CardSaid card, float h, Action<long, string> open, Func<int, Action?> tileOpens, string? game)
    {
        // With no record, nothing is laid, not even the near players.
        if (card.Record is not { } record) return;
        (string Word, int Count)[] tiles = game is null or "hokm"
            ?
            [
                ("games", record.Games), ("won", record.Won), ("kots given", record.KotsGiven), ("kots taken", record.KotsTaken),
                ("rounds as hakem", record.Hakem), ("hakem held", record.Held), ("wins in a row", record.Run), ("best run", record.Best),
                ("cups", record.Cups), ("cups won", record.CupsWon),
            ]
            : [("games", record.Games), ("won", record.Won), ("cups", record.Cups), ("cups won", record.CupsWon)];
        // Hokm, or no game at all, gets ten tiles; any other game gets four.
        float gap = h * 0.012f;
        // Rows round up: ten tiles make 3 rows of 4, and four tiles make 1.
        int across = 4, rows = (tiles.Length + across - 1) / across;
        float nearHigh = h * 0.06f;
        // Height is 11% of h at most, less if the rows and both near lines wouldn't fit. With h =
        // 1080 and a room 500 high, ten tiles get min(118.8, (500 − 129.6 − 51.84) / 3) ≈ 106.2.
        var size = new Vector2((room.Size.X - gap * (across - 1)) / across, Mathf.Min(h * 0.11f, (room.Size.Y - nearHigh * 2f - gap * (rows + 1)) / rows));
        for (int i = 0; i < tiles.Length; i++)
        {
            var (word, count) = tiles[i];
            var button = new Button { Size = size, Flat = true, FocusMode = FocusModeEnum.None, MouseFilter = MouseFilterEnum.Stop,
                Position = room.Position + new Vector2(i % across * (size.X + gap), i / across * (size.Y + gap)) };
            // A tile is pressable only when tileOpens gives it an action; the rest are disabled.
            if (tileOpens(i) is { } opens) button.Pressed += opens;
            else button.Disabled = true;
            button.AddChild(new Drawn { Size = size, MouseFilter = MouseFilterEnum.Ignore, Paint = (canvas, s) =>
            {
                canvas.DrawRect(new Rect2(Vector2.Zero, s), Tiles.Cream);
                canvas.DrawRect(new Rect2(Vector2.Zero, s), Tiles.Gold, false, Mathf.Max(1f, h * 0.002f));
                int big = Mathf.RoundToInt(s.Y * 0.42f), small = Mathf.RoundToInt(s.Y * 0.2f);
                canvas.DrawString(Look.Bold, new Vector2(0f, s.Y * 0.52f), Words.N(count), HorizontalAlignment.Center, s.X, big, Tiles.Cobalt);
                canvas.DrawString(Look.Serif, new Vector2(0f, s.Y * 0.84f), Words.T(word), HorizontalAlignment.Center, s.X, small, Tiles.InkSoft);
            } });
            on.AddChild(button);
        }
        // The near lines start one gap below the last row of tiles.
        float y = room.Position.Y + rows * (size.Y + gap) + gap;
        // Beside comes before rival; a missing one is skipped and leaves no blank line.
        foreach ((string word, ProfileNear? near) in new[] { ("most often beside", card.Beside), ("most often against", card.Rival) })
        {
            if (near is not { } one) continue;
            var line = new Button { Text = Words.T("{0}: {1} · {2} games", Words.T(word), one.Name, Words.N(one.Games)), Flat = true,
                Position = new Vector2(room.Position.X, y), Size = new Vector2(room.Size.X, nearHigh), FocusMode = FocusModeEnum.None };
            line.AddThemeFontOverride("font", Look.Serif);
            line.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(nearHigh * 0.45f));
            line.AddThemeColorOverride("font_color", Tiles.Cobalt);
            line.Pressed += () => open(one.Account, one.Name);
            on.AddChild(line);
            y += nearHigh;
        }
    }

    /// <summary>One place of a showcase: what stands there, drawn to fit, with its kind under it; an empty place framed, inviting only on one's own card.</summary>
    public static void DrawShown(CanvasItem on, Rect2 rect, ProfileShown? shown, float h, bool mine)
    {
        on.DrawRect(rect, Tiles.Cream);
        on.DrawRect(rect, Tiles.Gold, false, Mathf.Max(1f, h * 0.002f));
        // The kind's label is a tenth of the place's height.
        int small = Mathf.RoundToInt(rect.Size.Y * 0.1f);
        // The art takes the middle 80% across and 70% down, starting 8% from the top, and leaves
        // the foot of the place for the label.
        var art = new Rect2(rect.Position + rect.Size * new Vector2(0.1f, 0.08f), rect.Size * new Vector2(0.8f, 0.7f));
        if (shown is not { } one)
        {
            // An empty place gets a "+" only on one's own card; others see a bare frame.
            if (mine) on.DrawString(Look.Bold, new Vector2(rect.Position.X, art.GetCenter().Y + small), "+", HorizontalAlignment.Center, rect.Size.X, small * 3, Tiles.InkSoft);
            return;
        }
        // Backs and thrones draw only when their lookup finds a picture. Any other kind draws no
        // art, but still gets a label from the switch below.
        switch (one.Kind)
        {
            case "back" when Backs.Picture(one.Name) is { } back:
                Fitted(on, back, art);
                break;
            case "throne" when Thrones.Throne(one.Name, false) is { } throne:
                Fitted(on, throne.Picture, art);
                break;
            case "table":
                Tables.DrawSmall(on, one.Name, ShopView.TableRoom(art));
                break;
            case "badge":
                BadgeArt.Draw(on, art.GetCenter(), Mathf.Min(art.Size.X, art.Size.Y) * 0.45f, one.Name, 0);
                break;
        }
        // Unknown kinds fall through to a badge name, like badges.
        string called = one.Kind switch
        {
            "back" => Backs.Called(one.Name),
            "throne" => Thrones.Called(one.Name),
            "table" => Tables.Called(one.Name),
            _ => BadgeArt.Name(one.Name),
        };
        on.DrawString(Look.Serif, new Vector2(rect.Position.X, rect.End.Y - small * 0.8f), Words.T(called), HorizontalAlignment.Center, rect.Size.X, small, Tiles.Ink);
    }

    private static void Fitted(CanvasItem on, Texture2D picture, Rect2 room)
    {
        // The smaller ratio keeps the aspect: a 200×100 picture in a 100×100 room scales by 0.5 to
        // 100×50, centred with 25 above and below.
        float scale = Mathf.Min(room.Size.X / picture.GetWidth(), room.Size.Y / picture.GetHeight());
        Vector2 size = picture.GetSize() * scale;
        on.DrawTextureRect(picture, new Rect2(room.GetCenter() - size / 2f, size), false);
    }

    private static Button Plain(string text, Vector2 size, bool chosen)
    {
        var button = new Button { Text = text, Size = size, FocusMode = FocusModeEnum.None, ToggleMode = false };
        button.AddThemeFontOverride("font", Look.Bold);
        button.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(size.Y * 0.42f));
        // The chosen tab, or the first foot button, is cobalt; the rest are soft ink.
        button.AddThemeColorOverride("font_color", chosen ? Tiles.Cobalt : Tiles.InkSoft);
        return button;
    }

    private static Label Said(string text, Rect2 room, int size)
    {
        // Ignore lets presses fall through to the card, which doesn't close, since they land
        // inside the sheet.
        var label = new Label { Text = text, Position = room.Position, Size = room.Size, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", Look.Serif);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", Tiles.Ink);
        return label;
    }
}
