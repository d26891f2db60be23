using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Net;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// Pairs: the day's memory game. A tray of thirteen cards, a lantern for
/// each try and the pairs won so far along its top, the streak above it,
/// and a page below with what to do next and the price of three more tries.
/// </summary>
public partial class PairsView : Control
{
    [Signal] public delegate void ClosedEventHandler();
    [Signal] public delegate void SignInEventHandler();
    [Signal] public delegate void PurseEventHandler();
    [Signal] public delegate void PlayOnlineEventHandler();

    public WiredTable? Wire
    {
        get => _wire;
        set
        {
            _wire = value;
            _drawn = -1;
            // Setting a wire forces a redraw and counts every turn it already holds as played, so
            // turns reported before this view existed are never replayed as animations.
            _turnsPlayed = value?.PairsTurns ?? 0;
        }
    }
    private WiredTable? _wire;
    private int _drawn = -1;
    private int _turnsPlayed;
    private double _sinceTick;
    private readonly CardSlot?[] _cards = new CardSlot?[13];
    private (int Slot, string Face, int No)? _open;
    private bool _busy;
    private CardPage? _page;
    private PairsSample? _sample;
    private string? _dealt;
    private ulong _dealtAt;
    /// The last day this screen saw the board still in play.
    private string? _played;
    private string? _turnedOver;
    private static readonly Color Passed = new(0.6f, 0.6f, 0.6f);
    /// <summary>
    /// The gap between the two rows of cards, as a share of a card's height.
    /// </summary>
    private const float RowGap = 0.12f;

    private float H => Kit.Unit(Size);
    private float W => Size.X;
    private float Safe => TableLayout.Of(this).Safe;

    // Every point of the screen belongs to this view.
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this, true);
        GoBack.On(this, () =>
        {
            // While a card page is open, the back action is not taken here, so it goes to the page
            // instead of closing the screen.
            if (_page != null) return false;
            EmitSignal(SignalName.Closed);
            return true;
        });
        // The whole cloth is where a touch belongs, however small the screen.
        MouseFilter = MouseFilterEnum.Stop;
        Resized += () => _drawn = -1;
        // The sample flag swaps the live wire for a sample one and skips asking for the board.
        if (Launch.Said.Contains("--pairs-sample"))
        {
            _sample = PairsSample.Current;
            Wire = _sample.Wire;
            return;
        }
        Wire?.LookPairs();
    }

    public override void _Draw() => Kit.DrawGround(this, Size, "pairs");

    public override void _Process(double delta)
    {
        if (Wire == null) return;
        // A card page closed elsewhere leaves a freed object behind; seeing it gone clears the
        // page, unblocks turns and forces a redraw.
        if (_page != null && !GodotObject.IsInstanceValid(_page))
        {
            _page = null;
            _busy = false;
            _drawn = -1;
        }
        // A turn that lands while the last one is still being played is
        // waited on rather than dropped.
        if (!_busy && Wire.PairsTurns != _turnsPlayed && Wire.LastPairsTurn is { } last)
        {
            // The counter is taken before playing, so the same turn is played once even though the
            // wire keeps reporting it as the last turn.
            _turnsPlayed = Wire.PairsTurns;
            // Returning here skips the redraw this frame, so the board is not rebuilt under the
            // cards being flipped.
            Play(last.Item1, last.Item2, last.Item3);
            return;
        }
        if (!_busy && Wire.PairsVersion != _drawn)
        {
            _drawn = Wire.PairsVersion;
            Build();
        }
        _sinceTick += delta;
        if (_sinceTick >= 60)
        {
            _sinceTick = 0;
            // A finished board is redrawn once a minute so the countdown to the next board stays
            // current.
            if (Wire.Pairs is { Standing: "done" }) _drawn = -1;
        }
    }

    /// <summary>The tray the thirteen cards sit in, as wide as the screen
    /// allows up to one and a half heights.</summary>
    private Rect2 Tray
    {
        get
        {
            float width = Mathf.Min(W - Safe * 2 - H * 0.06f, H * 1.5f);
            return new Rect2((W - width) / 2, H * 0.2f, width, H * 0.61f);
        }
    }
    /// The tray's rim, a fixed share of its width.
    private float Rim => Tray.Size.X * 0.035f;
    /// <summary>The strip along the top of the tray that holds the lanterns
    /// and the pairs won.</summary>
    private Rect2 Head => new(Tray.Position.X + Rim, Tray.Position.Y + Rim, Tray.Size.X - Rim * 2, H * 0.065f);
    /// The felt the cards are laid on, narrower than the outer tray by the
    /// rim.
    private Rect2 Floor => new(Tray.Position.X + Rim, Head.End.Y, Tray.Size.X - Rim * 2,
        Tray.End.Y - Rim - Head.End.Y);
    /// The page under the tray: what to do next, and the price of buying
    /// three more tries.
    private Rect2 Foot => new(Safe + H * 0.06f, H * 0.83f, W - Safe * 2 - H * RowGap, H * 0.155f);
    /// As large as fits seven across and two rows down the floor, keeping
    /// a card's proportions.
    private Vector2 CardSize
    {
        get
        {
            var f = Floor;
            float byHeight = f.Size.Y * 0.05f;
            // Two card heights plus the gap between the rows, which is RowGap of one height: 2 +
            // 0.12 = 2.12.
            const float need = 2.12f;             // two rows and the gap between them
            float space = f.Size.Y - byHeight;
            // Seven cards and six gaps of 0.16 card widths: 7 + 6 × 0.16 = 7.96 widths, after a 4%
            // margin.
            float byWidth = (f.Size.X - f.Size.X * 0.04f) / 7.96f;
            // The narrower of the two limits wins, and the height is taken from that width at a
            // width to height ratio of 0.72.
            float width = Mathf.Min(byWidth, space / need * 0.72f);
            return new Vector2(width, width / 0.72f);
        }
    }
    /// <summary>
    /// Seven over six, both rows centred on the floor, a gap apart.
    /// </summary>
    private Vector2 CardAt(int slot)
    {
        var f = Floor;
        var size = CardSize;
        float gap = size.X * 0.16f;
        // Slots 0 to 6 make the top row and slots 7 to 12 the bottom row; a slot of 13 or more
        // would be placed off the end of the second row.
        int row = slot < 7 ? 0 : 1;
        int col = slot < 7 ? slot : slot - 7;
        int count = row == 0 ? 7 : 6;          // the second row holds six
        float width = count * size.X + (count - 1) * gap;
        float height = 2 * size.Y + size.Y * RowGap;
        float left = f.Position.X + (f.Size.X - width) / 2;
        float top = f.Position.Y + (f.Size.Y - height) / 2;
        return new Vector2(left + col * (size.X + gap), top + row * (size.Y + size.Y * RowGap));
    }
    /// <summary>Where the cards are dealt from: above the tray's right edge.</summary>
    private Vector2 PackAt => new(Tray.End.X - CardSize.X * 0.6f, Tray.Position.Y - CardSize.Y * 0.4f);

    /// <summary>The thirteen cards of the day's suit, one per rank, shuffled
    /// with a seed taken from the day alone, so the same day always lays
    /// them out the same way.</summary>
    private static Card[] Faces(PairsBoard board)
    {
        var suit = board.Suit switch
        {
            "clubs" => Suit.Clubs,
            "diamonds" => Suit.Diamonds,
            "spades" => Suit.Spades,
            _ => Suit.Hearts,
        };
        // Ranks 2 to 14, thirteen cards, one for each slot.
        var cards = Enumerable.Range(2, 13).Select(rank => new Card(suit, (Rank)rank)).ToArray();
        // The seed is a string hash of the day kept in a uint, so any overflow wraps the same way
        // on every run.
        uint seed = 17;
        foreach (char c in board.Day) seed = seed * 31 + c;
        var rng = new RandomNumberGenerator { Seed = seed };
        // A Fisher–Yates shuffle: each pass swaps position i with a random position from 0 to i.
        for (int i = cards.Length - 1; i > 0; i--)
        {
            int j = rng.RandiRange(0, i);
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }
        return cards;
    }

    private void Build()
    {
        // An open card page stays across redraws; everything else is built
        // anew.
        foreach (var child in GetChildren())
            if (child is not CardPage) child.QueueFree();
        // The old slots are queued for freeing, so they are cleared here and no stale slot is
        // flipped by a turn that comes later.
        Array.Fill(_cards, null);
        float h = H;
        AddChild(Kit.Back(h, Safe, () => EmitSignal(SignalName.Closed), "the door"));
        AddChild(Kit.Purse(h, W, Safe, Session.Purse, () => EmitSignal(SignalName.Purse), true));
        AddChild(Kit.Title("Pairs", h, Safe));
        if (Wire?.Pairs is not { } board)
        {
            Line(Words.T("one moment"), new Vector2(W / 2, H * 0.5f), Mathf.RoundToInt(h * 0.036f), Kit.OnNavy);
            return;
        }
        // The streak above the tray, a star for each day in a row, and the
        // day's terms under it.
        AddChild(new Stars(board.Streak) { Size = new Vector2(H * 0.42f, H * 0.055f), Position = new Vector2(W / 2 - H * 0.21f, H * 0.095f), MouseFilter = MouseFilterEnum.Ignore });
        Line(Words.T("day {0} · {1} tries · {2} pairs", board.Streak, board.Tries, board.ToWin), new Vector2(W / 2, H * 0.168f), Mathf.RoundToInt(h * 0.026f), Kit.OnNavy);

        var tray = Tray;
        AddChild(new Drawn { Size = tray.Size, Position = tray.Position, MouseFilter = MouseFilterEnum.Ignore, Paint = DrawTray });
        // Cards take a touch only while the board is open, a try is left and
        // no turn is on its way.
        bool locked = board.Standing == "locked";
        bool done = board.Standing == "done";
        // PairsAsking being true means a turn is already on its way, so no second tap is offered
        // until it comes back.
        bool touch = !locked && !done && board.Left > 0 && _wire?.PairsAsking != true;
        var head = Head;
        float chimey = head.Size.Y * 1.1f;
        float each = chimey * 0.62f;
        for (int t = 0; t < board.Tries; t++)
        {
            // Lanterns up to the tries left are lit, and none are lit while the board is locked.
            bool lit = t < board.Left && !locked;
            AddChild(new Drawn
            {
                Size = new Vector2(each, chimey),
                Position = new Vector2(head.Position.X + head.Size.X * 0.04f + t * each * 1.15f,
                    head.Position.Y + (head.Size.Y - chimey) / 2),
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, s) => DrawLantern(on, s, lit),
            });
        }
        Shelf(board, head);
        var faces = Faces(board);
        var size = CardSize;
        // The first time a day's board is drawn the cards fly in from the
        // pack one after another.
        bool laying = _dealt != board.Day;
        // The deal start time is kept, so a redraw during the deal picks up each card's flight
        // partway instead of starting over.
        if (laying) { _dealt = board.Day; _dealtAt = Time.GetTicksMsec(); }
        double dealt = (Time.GetTicksMsec() - _dealtAt) / 1000.0;
        var pack = PackAt;
        // This records that the board was seen in play today, so the hidden cards are revealed
        // with a flourish only to someone who played that day, not on a later visit to a finished
        // board.
        if (!done && !locked) _played = board.Day;
        // Once the day is done, the cards that stayed hidden, as the wire
        // reports them for that day.
        IReadOnlyList<PairsCard>? rest = done && _wire?.PairsRest is { } r && r.Item1 == board.Day ? r.Item2 : null;
        // The reveal plays once per day. _turnedOver is set right after, so later redraws show the
        // hidden cards already faded.
        bool fresh = rest != null && _turnedOver != board.Day && _played == board.Day;
        if (rest != null) _turnedOver = board.Day;
        if (fresh) Sound.Play("lift");
        int count = 0;
        for (int slot = 0; slot < 13; slot++)
        {
            var card = board.Cards[slot];
            bool formed = card.Face != null;
            (string Face, int No)? known = !formed && rest?.FirstOrDefault(other => other.Slot == slot) is { Face: { } face } one
                ? (face, one.No) : null;
            (string Face, int No)? opened = formed
                ? (card.Face, card.No)
                : _open is { } shown && shown.Slot == slot ? (shown.Face, shown.No) : known;
            var fade = known.HasValue ? Passed : Colors.White;
            var cardSlot = new CardSlot
            {
                Card = faces[slot],
                FaceDown = opened.HasValue && (!fresh || !known.HasValue),
                Wears = opened?.Face is "joker" or "coins" ? null : opened?.Face,
                WearsNo = opened?.No ?? 0,
                Size = size,
                Position = CardAt(slot),
                MouseFilter = MouseFilterEnum.Ignore,
                Muted = locked || formed && !done,
                Lifted = !formed && opened.HasValue && !known.HasValue,
                Won = formed && done,
                PivotOffset = size / 2,
                Modulate = fresh ? Colors.White : fade,
            };
            AddChild(cardSlot);
            _cards[slot] = cardSlot;
            Control? mark = null;
            if (opened?.Face is "joker" or "coins")
            {
                mark = Mark(opened.Value.Face, size);
                cardSlot.AddChild(mark);
            }
            // The page for a back is opened only from a matched card or a revealed card, and never
            // from a joker or a coin card.
            if ((formed || known.HasValue) && cardSlot.Wears is { } backed) BackPage.On(cardSlot, backed, opened?.No ?? 0);
            // The cards left hidden at the end of the day turn over one after
            // another the first time the finished board is shown.
            if (fresh && known.HasValue)
            {
                // Each revealed card starts 0.07 s after the one before it, in slot order,
                // beginning at 0.25 s.
                double climb = 0.25 + count++ * 0.07;
                cardSlot.Flip(0.4, false, climb);
                CreateTween().TweenProperty(cardSlot, "modulate", fade, 0.3).SetDelay(climb + 0.4);
                if (mark != null)
                {
                    mark.Visible = false;
                    // The mark is shown at the middle of the 0.4 s flip, so it does not appear
                    // before the card has turned.
                    GetTree().CreateTimer(climb + 0.2, true, false).Timeout += () =>
                    {
                        if (GodotObject.IsInstanceValid(mark)) mark.Visible = true;
                    };
                }
            }
            // A card still on its way starts from the pack, small and unseen,
            // and flies to its slot.
            double delay = 0.12 + slot * 0.07 - dealt;
            // A flight lasts 0.32 s, so a card whose flight has already ended is drawn in its slot
            // with no tween.
            if (delay + 0.32 > 0)
            {
                var slide = cardSlot.Position;
                // For a card already in flight, settle is how far along it is (0.17 / 0.32 ≈ 0.53
                // in the example), and it flies only the part that is left.
                float settle = delay < 0 ? (float)(-delay / 0.32) : 0f;
                double beat = Math.Max(delay, 0), glide = 0.32 * (1 - settle);
                cardSlot.Position = pack.Lerp(slide, settle);
                cardSlot.Scale = new Vector2(0.7f, 0.7f).Lerp(Vector2.One, settle);
                // A card that has not left yet is fully transparent until its flight begins.
                cardSlot.Modulate = fade with { A = settle > 0 ? 1 : 0 };
                var arriving = CreateTween().SetParallel();
                arriving.TweenProperty(cardSlot, "position", slide, glide).SetDelay(beat)
                    .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
                arriving.TweenProperty(cardSlot, "scale", Vector2.One, glide).SetDelay(beat)
                    .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
                arriving.TweenProperty(cardSlot, "modulate", fade, Math.Min(0.12, glide)).SetDelay(beat);
                // Only every third card makes a deal sound, and only on the first laying of the
                // day.
                if (laying && slot % 3 == 0)
                    GetTree().CreateTimer(delay, true, false).Timeout += () => Sound.Play("deal");
            }
            // Only cards that are not matched and not showing a back take a tap.
            if (touch && !formed && !opened.HasValue)
            {
                int at = slot;
                var tap = new Tap(cardSlot) { Size = size, Position = CardAt(slot), MouseDefaultCursorShape = CursorShape.PointingHand };
                tap.Tapped += () => Turn(at);
                AddChild(tap);
            }
        }
        Sheet(board);
    }

    private void DrawTray(CanvasItem on, Vector2 s) => Kit.DrawPanel(on, new Rect2(Vector2.Zero, s), H, 0.11f);

    /// <summary>
    /// One try's lantern, lit or out: the drawn tile when there is one, else
    /// a ring, a cap, the glass with its bars and a foot, with a flame inside
    /// when lit.
    /// </summary>
    private static void DrawLantern(CanvasItem on, Vector2 s, bool lit)
    {
        var bitten = Tiles.Pairs(lit ? "lantern-lit" : "lantern-out");
        if (bitten != null)
        {
            float side = Mathf.Min(s.X, s.Y * bitten.GetWidth() / bitten.GetHeight());
            float raised = side * bitten.GetHeight() / bitten.GetWidth();
            on.DrawTextureRect(bitten, new Rect2(new Vector2((s.X - side) / 2, (s.Y - raised) / 2), new Vector2(side, raised)), false, Night.Painted);
            return;
        }
        var ink = (lit ? Look.GoldBright : new Color(0.42f, 0.36f, 0.26f)) * Night.Painted;
        var o = new Vector2(s.X / 2, s.Y * 0.56f);
        var glass = new Vector2(s.X * 0.78f, s.Y * 0.56f);
        if (lit) on.DrawCircle(o, s.Y * 0.5f, new Color(1f, 0.78f, 0.3f, 0.22f), true, -1, true);
        on.DrawArc(new Vector2(s.X / 2, s.Y * 0.1f), s.Y * 0.07f, 0, Mathf.Tau, 16, ink, Mathf.Max(1.5f, s.Y * 0.03f), true);
        on.DrawRect(new Rect2(s.X * 0.25f, s.Y * 0.16f, s.X * 0.5f, s.Y * 0.1f), ink);
        on.DrawRect(new Rect2(o.X - glass.X / 2, o.Y - glass.Y / 2, glass.X, glass.Y), ink, false, Mathf.Max(1.5f, s.Y * 0.035f));
        on.DrawRect(new Rect2(s.X * 0.3f, s.Y * 0.86f, s.X * 0.4f, s.Y * 0.06f), ink);
        var well = new Rect2(o.X - glass.X / 2 + s.Y * 0.035f, o.Y - glass.Y / 2 + s.Y * 0.035f, glass.X - s.Y * 0.07f, glass.Y - s.Y * 0.07f);
        on.DrawRect(well, lit ? new Color(1f, 0.62f, 0.18f) : new Color(0.08f, 0.06f, 0.04f));
        if (lit)
        {
            on.DrawCircle(new Vector2(o.X, o.Y + glass.Y * 0.1f), glass.X * 0.16f, new Color(1f, 0.95f, 0.6f), true, -1, true);
            on.DrawCircle(new Vector2(o.X, o.Y - glass.Y * 0.05f), glass.X * 0.09f, Colors.White, true, -1, true);
        }
        for (int i = 1; i < 4; i++)
        {
            float x = well.Position.X + well.Size.X * i / 4;
            on.DrawLine(new Vector2(x, well.Position.Y), new Vector2(x, well.End.Y), ink, Mathf.Max(1f, s.Y * 0.015f), true);
        }
    }

    /// <summary>
    /// The pairs won today, lying small at the right end of the head strip,
    /// laid from the right, with a caption to their left.
    /// </summary>
    private void Shelf(PairsBoard board, Rect2 head)
    {
        // Both cards of a pair share a face and number, so grouping on them gives one entry for
        // each pair won.
        var pairs = board.Cards.Where(card => card.Face != null)
            .GroupBy(card => (card.Face, card.No)).Select(pair => pair.Key).ToArray();
        float mark = head.Size.Y * 0.9f;
        var size = new Vector2(mark * 0.72f, mark);
        string caption = Words.T(pairs.Length == 0 ? "nothing won yet" : "won today");
        int type = Mathf.RoundToInt(H * 0.02f);
        float wordWidth = Look.Serif.GetStringSize(caption, fontSize: type).X;
        float end = head.End.X - head.Size.X * 0.04f;
        // The pairs are laid from the right edge leftwards, so the caption ends up to the left of
        // the last one placed.
        for (int i = pairs.Length - 1; i >= 0; i--)
        {
            end -= size.X;
            var (face, no) = pairs[i];
            var card = new CardSlot
            {
                Card = default, FaceDown = true,
                Wears = face is "joker" or "coins" ? null : face, WearsNo = no,
                Size = size,
                Position = new Vector2(end,
                    head.Position.Y + (head.Size.Y - mark) / 2),
                MouseFilter = MouseFilterEnum.Ignore, Shadow = false,
            };
            if (face is "joker" or "coins") card.AddChild(Mark(face, size));
            else BackPage.On(card, face, no);
            AddChild(card);
            end -= size.X * RowGap;
        }
        var words = new Label { Text = caption,
            Position = new Vector2(end - wordWidth - H * 0.012f, head.Position.Y + head.Size.Y / 2 - type * 0.8f),
            Size = new Vector2(wordWidth + 2, type * 1.6f),
            VerticalAlignment = VerticalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore,
            AutoTranslateMode = AutoTranslateModeEnum.Disabled };
        words.AddThemeFontOverride("font", Look.Serif);
        words.AddThemeFontSizeOverride("font_size", type);
        words.AddThemeColorOverride("font_color", Tiles.InkSoft);
        AddChild(words);
    }

    private void Sheet(PairsBoard board)
    {
        var foot = Foot;
        float h = H;
        AddChild(Kit.Sheet(foot, h));
        int type = Mathf.RoundToInt(h * 0.03f);
        var button = new Vector2(Mathf.Min(foot.Size.X * 0.4f, h * 0.42f), h * 0.07f);
        var middle = new Vector2(foot.Position.X + foot.Size.X / 2, foot.Position.Y + foot.Size.Y * 0.32f);
        switch (board.Standing)
        {
            case "locked":
                Line(Words.T("finish one online game to open today's board"), middle, type, Tiles.Ink, foot.Size.X * 0.9f);
                var play = Kit.Button("play online", button, Mathf.RoundToInt(h * 0.03f), Kit.Kind.Main);
                play.Position = new Vector2(middle.X - button.X / 2, foot.Position.Y + foot.Size.Y * 0.5f);
                play.Pressed += () => EmitSignal(SignalName.PlayOnline);
                AddChild(play);
                break;
            case "done":
                Line(Words.T("back tomorrow"), middle, type, Tiles.Ink, foot.Size.X * 0.9f);
                // The wire's own countdown is used first, and the board's minutes only when the
                // wire gives none.
                Line(Words.T("next board in {0}", Kiosk.Soon(_wire?.PairsMinutesLeft ?? board.Minutes)),
                    new Vector2(middle.X, foot.Position.Y + foot.Size.Y * 0.66f),
                    Mathf.RoundToInt(h * 0.027f), Tiles.InkSoft, foot.Size.X * 0.9f);
                break;
            default:
                // The buy offer takes the place of any refusal message, so a refusal is shown only
                // when buying is not possible.
                if (board.CanBuy)
                {
                    Line(Words.T("out of tries, with a pair still to win"), middle, type, Tiles.Ink, foot.Size.X * 0.9f);
                    var buy = Kit.Button(Words.T("three more tries · {0}", board.Price), button, Mathf.RoundToInt(h * 0.03f), Kit.Kind.Main);
                    buy.Position = new Vector2(middle.X - button.X / 2, foot.Position.Y + foot.Size.Y * 0.5f);
                    buy.Pressed += Buy;
                    AddChild(buy);
                }
                else
                {
                    string? trouble = _wire?.PairsTrouble;
                    if (trouble != null) Line(Words.T(Refused(trouble)), middle, type, Kit.Crimson, foot.Size.X * 0.9f);
                    else
                    {
                        Line(Words.T("turn two cards that hide the same back"), middle, type, Tiles.Ink, foot.Size.X * 0.9f);
                        Line(Words.T("the joker pairs with anything; a coin pair pays {0} coins", board.CoinPair),
                            new Vector2(middle.X, foot.Position.Y + foot.Size.Y * 0.66f),
                            Mathf.RoundToInt(h * 0.027f), Tiles.InkSoft, foot.Size.X * 0.9f);
                    }
                }
                break;
        }
    }

    /// <summary>What to say when the wire refused a turn or a purchase, by
    /// the reason it gave.</summary>
    private static string Refused(string why) => why switch
    {
        "locked" => "finish one online game to open today's board",
        "done" => "today's pairs are all won: back tomorrow",
        "tries" => "no try is left today",
        "matched" => "that card is matched already",
        "same" => "that card is turned already: turn another",
        "buy" => "tries are bought once a day, when they have run out",
        "coins" => "not enough coins",
        "guest" => "sign in first",
        _ => "that could not be done just now: try again in a moment",
    };

    private void Line(string text, Vector2 middle, int size, Color colour, float width = -1)
    {
        float w = width > 0 ? width : W - Safe * 2;
        var label = new Label { Text = text, Position = new Vector2(middle.X - w / 2, middle.Y - size * 0.8f), Size = new Vector2(w, size * 1.6f),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore, AutoTranslateMode = AutoTranslateModeEnum.Disabled };
        label.AddThemeFontOverride("font", Look.Serif);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", colour);
        AddChild(label);
    }

    /// <summary>The mark drawn on a joker or coin card in place of a back.</summary>
    private static Control Mark(string face, Vector2 size) => new Drawn
    {
        Size = size, MouseFilter = MouseFilterEnum.Ignore,
        Paint = (on, s) =>
        {
            var o = s / 2;
            float coin = s.X * 0.42f;
            if (face == "coins")
            {
                // The bag of coins tile, or a drawn coin if the tile is missing.
                var bag = Tiles.Bazaar("coins-3");
                if (bag != null)
                {
                    float wide = s.X * 0.7f;
                    float tall = wide * bag.GetHeight() / bag.GetWidth();
                    on.DrawTextureRect(bag, new Rect2(o - new Vector2(wide, tall) / 2, new Vector2(wide, tall)), false);
                    return;
                }
                Look.DrawCoin(on, o - new Vector2(coin / 2, coin / 2), coin);
                return;
            }
            // The joker's feather tile, or a drawn sun if the tile is missing.
            var drawn = Tiles.Pairs("feather");
            if (drawn != null)
            {
                float tall = s.Y * 0.72f;
                float wide = tall * drawn.GetWidth() / drawn.GetHeight();
                on.DrawTextureRect(drawn, new Rect2(o - new Vector2(wide, tall) / 2, new Vector2(wide, tall)), false);
                return;
            }
            Kit.DrawSun(on, o, coin);
        },
    };

    private void Turn(int slot)
    {
        // Taps and purchases are ignored while a turn is playing, so a second request cannot
        // overlap the animation.
        if (_busy || _wire == null) return;
        if (_sample != null) { _sample.Turn(slot); return; }
        _wire.TurnPairs(slot);
    }

    private void Buy()
    {
        if (_busy || _wire == null) return;
        if (_sample != null) { _sample.Buy(); return; }
        _wire.BuyPairs();
    }

    /// <summary>Plays out a turn the wire reported: the cards turned, and
    /// then the miss or the match and its prize.</summary>
    private void Play(IReadOnlyList<PairsCard> shown, bool matched, PairsPrize? prize)
    {
        // An empty turn leaves _busy unset, so the next turn or redraw goes ahead as normal.
        if (shown.Count == 0) return;
        _busy = true;
        Sound.Play("lift");
        var turned = new List<CardSlot>();
        foreach (var one in shown)
        {
            // Cards with no face or a slot outside 0 to 12 are skipped, because _cards holds only
            // thirteen slots.
            if (one.Face == null || one.Slot is < 0 or >= 13) continue;
            if (_cards[one.Slot] is not { } live) continue;
            // A card already showing its back joins the pair as it is; any
            // other is swapped for one that flips over.
            if (live.FaceDown) { turned.Add(live); continue; }
            var slot = new CardSlot
            {
                Card = live.Card, FaceDown = false,
                Wears = one.Face is ("joker" or "coins") ? null : one.Face, WearsNo = one.No,
                Size = live.Size, Position = CardAt(one.Slot), MouseFilter = MouseFilterEnum.Ignore,
                PivotOffset = live.Size / 2,
            };
            if (one.Face is "joker" or "coins")
            {
                var marked = Mark(one.Face, live.Size);
                marked.Visible = false;
                slot.AddChild(marked);
                GetTree().CreateTimer(0.2, true, false).Timeout += () =>
                {
                    if (GodotObject.IsInstanceValid(marked)) marked.Visible = true;
                };
            }
            AddChild(slot);
            // The old slot is freed and its place in _cards is taken by the new one, so later
            // steps work on the card that is showing.
            live.QueueFree();
            _cards[one.Slot] = slot;
            slot.Flip(0.4);
            turned.Add(slot);
        }
        if (shown.Count == 1)
        {
            var one = shown[0];
            // The card left open is remembered, so redraws keep it showing until its partner is
            // turned. A missing face is treated as coins.
            _open = (one.Slot, one.Face ?? "coins", one.No);
            // The first card of a pair stays open while the tray redraws
            // around it.
            GetTree().CreateTimer(0.45, true, false).Timeout += () =>
            {
                _busy = false;
                _drawn = -1;
            };
            return;
        }
        _open = null;
        if (!matched)
        {
            // On a miss the pair stays visible for 1.1 s, flips back over 0.4 s, and turns are
            // unblocked at 1.6 s.
            GetTree().CreateTimer(1.1, true, false).Timeout += () =>
            {
                Sound.Play("school-wrong");
                foreach (var slot in turned)
                    if (GodotObject.IsInstanceValid(slot)) slot.Flip(0.4, true);
            };
            GetTree().CreateTimer(1.6, true, false).Timeout += () =>
            {
                _busy = false;
                _drawn = -1;
            };
            return;
        }
        // On a match the cards meet at 0.5 s, the prize shows at 1.5 s, and turns are unblocked
        // 1.6 s after that.
        GetTree().CreateTimer(0.5, true, false).Timeout += () =>
        {
            Sound.Play("school-right");
            var middle = new Vector2(W / 2, Floor.Position.Y + Floor.Size.Y / 2);
            const float span = 1.35f;
            // The two cards of the pair meet in the middle of the floor,
            // grown.
            for (int j = 0; j < turned.Count; j++)
            {
                var slot = turned[j];
                if (!GodotObject.IsInstanceValid(slot)) continue;
                slot.ZIndex = 5;
                // The two cards sit on either side of the middle, 0.6 of a grown card width out; a
                // third card would go to the right side too.
                var target = middle + new Vector2((j == 0 ? -0.6f : 0.6f) * slot.Size.X * span - slot.Size.X / 2, -slot.Size.Y / 2);
                var togather = CreateTween().SetParallel();
                togather.TweenProperty(slot, "position", target, 0.45).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
                togather.TweenProperty(slot, "scale", new Vector2(span, span), 0.45).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);
            }
            AddChild(new Shower(prize?.Rarity) { Position = middle, ZIndex = 6 });
        };
        GetTree().CreateTimer(1.5, true, false).Timeout += () =>
        {
            // A back won opens its page over the tray.
            if (prize is { Back: { } back })
            {
                // When a back is won, the timer that unblocks turns is not set; _busy is cleared
                // by _Process once the page has been freed.
                _page = CardPage.OfBack(back, 100, prize.Value.No);
                AddChild(_page);
                return;
            }
            if (prize is { Coins: > 0 } paid)
            {
                Sound.Play("coin");
                string word = Words.T("{0} coins", paid.Coins);
                var label = new Label { Text = word, Position = new Vector2(W / 2 - H * 0.2f, Floor.Position.Y + Floor.Size.Y / 2 - H * 0.03f),
                    Size = new Vector2(H * 0.4f, H * 0.06f), HorizontalAlignment = HorizontalAlignment.Center,
                    MouseFilter = MouseFilterEnum.Ignore, AutoTranslateMode = AutoTranslateModeEnum.Disabled, ZIndex = 7 };
                label.AddThemeFontOverride("font", Look.Bold);
                label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.05f));
                label.AddThemeColorOverride("font_color", Look.GoldBright);
                AddChild(label);
                // The coins won glide up into the purse and fade as they
                // reach it.
                var mouth = Kit.PurseRect(H, W, Safe, Session.Purse, true);
                var home = CreateTween().SetParallel();
                home.TweenProperty(label, "position", mouth.Position, 0.9).SetDelay(0.5)
                    .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
                home.TweenProperty(label, "modulate", new Color(1, 1, 1, 0), 0.3).SetDelay(1.2);
            }
            GetTree().CreateTimer(1.6, true, false).Timeout += () =>
            {
                _busy = false;
                _drawn = -1;
            };
        };
    }

    /// A burst of bits thrown up from a matched pair that fall and fade:
    /// petals for a rare prize, gold flecks otherwise.
    private partial class Shower : Control
    {
        private readonly bool _petals;
        private double _t;
        private const double Length = 1.4;
        /// <summary>
        /// The constructors with no arguments exist so the engine can create these classes; they
        /// build the empty defaults.
        /// </summary>
        public Shower() : this(null) { }
        public Shower(string? rarity)
        {
            _petals = rarity is "rare" or "epic" or "legendary" or "limited";
            var rng = new RandomNumberGenerator();
            for (int i = 0; i < 26; i++)
            {
                float angle = rng.RandfRange(-Mathf.Pi, 0);
                float speed = rng.RandfRange(60, 180);
                _bits.Add((new Vector2(rng.RandfRange(-20, 20), rng.RandfRange(-10, 10)),
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed,
                    rng.RandfRange(6, 12), rng.RandfRange(-3, 3),
                    // Pinkish petals for a rare or better prize, gold flecks
                    // for anything else.
                    _petals ? new Color(rng.RandfRange(0.85f, 1), rng.RandfRange(0.45f, 0.7f), rng.RandfRange(0.55f, 0.75f))
                    : Look.GoldBright));
            }
            MouseFilter = MouseFilterEnum.Ignore;
        }
        private readonly List<(Vector2 From, Vector2 Drift, float Size, float Turn, Color Ink)> _bits = new();
        public override void _Process(double delta)
        {
            _t += delta;
            if (_t > Length) { QueueFree(); return; }
            QueueRedraw();
        }
        public override void _Draw()
        {
            float t = (float)_t;
            // The bits stay fully visible until 0.8 s, then fade to nothing by 1.4 s, when the
            // shower frees itself.
            float fade = Mathf.Clamp(1 - (t - 0.8f) / 0.6f, 0, 1);
            foreach (var (from, drift, size, turn, ink) in _bits)
            {
                // Each bit moves along its drift and falls with a pull of 320 px/s², since 160·t²
                // is half of that times t².
                var at = from + drift * t + new Vector2(0, 160 * t * t);
                var colour = ink with { A = fade };
                if (_petals)
                {
                    // A small turning rectangle for a petal.
                    DrawSetTransform(at, turn * t, Vector2.One);
                    DrawRect(new Rect2(-size / 2, -size / 3, size, size * 0.66f), colour);
                    DrawSetTransform(Vector2.Zero);
                }
                else
                {
                    DrawCircle(at, size / 2, colour, true, -1, true);
                }
            }
        }
    }

    /// <summary>Five stars for the streak, lit up to the days played in a
    /// row, joined by a gold bar between lit stars and by dots elsewhere.</summary>
    private partial class Stars : Control
    {
        private readonly int _lit;
        public Stars() : this(0) { }
        public Stars(int lit) => _lit = lit;
        public override void _Draw()
        {
            float step = Size.X / 5;
            float diameter = Mathf.Min(step * 0.72f, Size.Y * 0.95f);
            for (int i = 0; i < 4; i++)
            {
                var left = new Vector2(step * (i + 0.5f) + diameter * 0.5f, Size.Y / 2);
                var right = new Vector2(step * (i + 1.5f) - diameter * 0.5f, Size.Y / 2);
                // A bar joins two stars only when both of them are lit; every other gap is drawn
                // as dots.
                if (i + 1 < _lit)
                {
                    DrawLine(left, right, new Color(0.62f, 0.44f, 0.12f), Mathf.Max(3, diameter * 0.16f), true);
                    DrawLine(left, right, Look.GoldBright, Mathf.Max(2, diameter * 0.09f), true);
                    continue;
                }
                for (int j = 0, dots = 4; j < dots; j++)
                    DrawCircle(left.Lerp(right, (j + 0.5f) / dots), Mathf.Max(1.5f, diameter * 0.05f), new Color(Look.GoldBright, 0.45f), true, -1, true);
            }
            for (int i = 0; i < 5; i++)
            {
                var centre = new Vector2(step * (i + 0.5f), Size.Y / 2);
                if (i < _lit)
                {
                    DrawCircle(centre, diameter * 0.7f, new Color(1f, 0.85f, 0.4f, 0.16f), true, -1, true);
                    DrawColoredPolygon(Star(centre, diameter * 0.5f, diameter * 0.21f), new Color(0.62f, 0.44f, 0.12f));
                    DrawColoredPolygon(Star(centre - new Vector2(0, diameter * 0.03f), diameter * 0.46f, diameter * 0.19f), Look.GoldBright);
                    DrawCircle(centre - new Vector2(0, diameter * 0.03f), diameter * 0.1f, new Color(1f, 0.97f, 0.8f), true, -1, true);
                    continue;
                }
                DrawPolyline(Star(centre, diameter * 0.46f, diameter * 0.19f, closed: true), new Color(Look.GoldBright, 0.45f), Mathf.Max(1, diameter * 0.05f), true);
            }
        }
        private static Vector2[] Star(Vector2 centre, float outer, float inner, bool closed = false)
        {
            var points = new List<Vector2>();
            // Sixteen points that alternate outer and inner make an eight-pointed star, starting
            // from the top.
            for (int i = 0; i < 16; i++)
            {
                float angle = -Mathf.Pi / 2 + i * Mathf.Pi / 8;
                float radius = i % 2 == 0 ? outer : inner;
                points.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
            if (closed) points.Add(points[0]);
            return points.ToArray();
        }
    }
    private partial class Tap : Control
    {
        private bool _pressed;
        private readonly CardSlot _card;
        private Tween? _lift;
        public event Action? Tapped;
        public Tap() : this(null!) { }
        public Tap(CardSlot card)
        {
            _card = card;
            MouseEntered += () => Lift(-Size.Y * 0.05f, 1.03f);
            MouseExited += () => Lift(0, 1);
        }
        private void Lift(float up, float scale)
        {
            if (_card == null || !GodotObject.IsInstanceValid(_card)) return;
            _lift?.Kill();
            _lift = CreateTween().SetParallel();
            // The card is lifted from the tap's own position, which is the card's slot, so
            // repeated hovers cannot push the card further.
            _lift.TweenProperty(_card, "position", Position + new Vector2(0, up), 0.12).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
            _lift.TweenProperty(_card, "scale", new Vector2(scale, scale), 0.12).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        }
        public override void _GuiInput(InputEvent @event)
        {
            if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left } press) return;
            // The press is accepted, so it does not reach the screen behind.
            AcceptEvent();
            if (press.Pressed) { _pressed = true; return; }
            if (!_pressed) return;
            _pressed = false;
            // A tap counts only when the release is inside the card, so a press can be cancelled
            // by dragging off the card.
            if (new Rect2(Vector2.Zero, Size).HasPoint(press.Position)) Tapped?.Invoke();
        }
    }
}
