/*
 * Lays out and animates the Pasur table view. Positions for hand, opponent, floor and pack cards,
 * capture piles, tallies, plates and buttons are computed from the screen size (W, H) and the
 * layout mode, which is either TableLayout.Corners or the other arrangement. DealIn creates slots
 * for newly dealt cards, either after the shuffle ceremony or directly, and keeps _busy set until
 * they land. Settle then places everything again from the game's current state. The dictionaries
 * _mine and _floor and the list _theirs tie game cards to their visible slots and are shared by
 * dealing, layout and tap handling. OnTapped turns taps into lifting, capturing or picking floor
 * cards, and only acts while MyTurn holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.HaftKhabis.Bots;
using Quamevel.Hokm.Net;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Shelem.Bots;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    /// <summary>
    /// Builds a score sheet from fixed sample figures (totals 41 and 29, two hand-built capture
    /// piles) but with the live game's names, target and side. It fills _top and frees itself when
    /// its Next event fires.
    /// </summary>
    private void SampleSheet()
    {
        var round = new RoundResult(3, 0, new[]
        {
            new SideTally(0, 30, 8, true, true, false, 2, 1, 1, 18),
            new SideTally(1, 22, 5, false, false, true, 2, 3, 0, 7), }, 0, Array.Empty<Card>());
        // Makes one card of the given suit per listed rank, in the order listed.
        Card[] Bun(Suit suit, params Rank[] ranks) => ranks.Select(rank => new Card(suit, rank)).ToArray();
        Card[][] piles =
        {
            Bun(Suit.Spades, Rank.Three, Rank.Five, Rank.Six, Rank.Eight, Rank.Nine, Rank.Queen, Rank.King, Rank.Ace)
                .Concat(Bun(Suit.Clubs, Rank.Ten, Rank.Four, Rank.Ace))
                .Concat(Bun(Suit.Hearts, Rank.Jack, Rank.Seven))
                .ToArray(),
            Bun(Suit.Spades, Rank.Two, Rank.Four, Rank.Seven, Rank.Ten, Rank.Jack).Concat(Bun(Suit.Hearts, Rank.Ace))
                .Concat(Bun(Suit.Diamonds, Rank.Ace, Rank.Jack))
                .Concat(Bun(Suit.Clubs, Rank.Jack))
                .ToArray(),
        };
        var sheet = new PasurSheet
        {
            Round = round, Totals = new[] { 41, 29 }, Piles = piles,
            Names = new[] { Game.NameOf(0), Game.NameOf(1) },
            Target = Game.Rules.Target, MySide = Game.Rules.SideOf(Game.Me),
            HouseDeals = Launch.Said.Contains("--pasur-sheet-house"),
        };
        sheet.SetAnchorsPreset(LayoutPreset.FullRect);
        sheet.Next += sheet.QueueFree;
        _top.AddChild(sheet);
    }

    private Rect2 PlateRect(int seat)
    {
        var rect = _layout.Plate(seat == Game.Me ? 0 : 2);
        if (seat == Game.Me || TableLayout.Corners) return rect;
        // Opponent plates in the non-corner layout rise by up to 6% of H but stop 0.8% of H below
        // the top edge. With H = 1000 and the plate at y = 40, lift = min(60, 32) = 32, so the
        // plate ends at y = 8.
        var lift = Mathf.Min(H * 0.06f, rect.Position.Y - H * 0.008f);
        return new Rect2(rect.Position - new Vector2(0, lift), rect.Size);
    }

    private Vector2 HandHome(int i, int count) => _layout.MyCard(i, count).Position;
    private float HandAngle(int i, int count) => _layout.MyCardAngle(i, count);

    /// <summary>
    /// The opponent always uses layout seat 2, and the corner layout moves their cards 6% of H
    /// lower.
    /// </summary>
    private Vector2 TheirHome(int i, int count)
        => _layout.TheirCard(2, i, count).Position + (TableLayout.Corners ? new Vector2(0, H * 0.06f) : Vector2.Zero);
    private float TheirAngle(int i, int count) => _layout.TheirCardAngle(2, i, count);

    /// <summary>
    /// Centres the floor in rows of up to 6, 14 or more cards (1, 2 or 3 rows), with each row
    /// spaced at 110% of a scaled card. The last row holds the remainder and is centred on its own.
    /// The out scale shrinks cards when a full row would exceed 56% of W.
    /// </summary>
    private Vector2 FloorHome(int i, int count, out float scale)
    {
        // An empty floor is treated as one card so that perRow is never zero in the divisions
        // below.
        count = Math.Max(1, count);
        // For example, 9 cards give rows = 2 and perRow = ceil(4.5) = 5, so the second row holds 9
        // − 5 = 4 cards, offset by half a cell from the first.
        var rows = count <= 6 ? 1 : count <= 14 ? 2 : 3;
        var perRow = Mathf.CeilToInt(count / (float)rows);
        var width = W * 0.56f;
        scale = Mathf.Min(1f, width / (perRow * FloorSize.X * 1.1f));
        var cell = FloorSize * scale;
        var row = i / perRow;
        var column = i % perRow;
        var inRow = row == rows - 1 ? count - perRow * (rows - 1) : perRow;
        var centre = Tiles.On ? RingRect.GetCenter() : new Vector2(W * 0.48f, H * 0.47f);
        // The unscaled half size is subtracted because NewCard sets each slot's pivot at its
        // centre, so scaling happens about the point computed here.
        var x = centre.X + (column - (inRow - 1) / 2f) * cell.X * 1.1f - FloorSize.X / 2f;
        var y = centre.Y + (row - (rows - 1) / 2f) * cell.Y * 1.08f - FloorSize.Y / 2f;
        return new Vector2(x, y);
    }

    private Vector2 PackHome => TableLayout.Corners
        ? _layout.Plate(3).GetCenter() - PackSize / 2f + new Vector2(0, H * 0.03f)
        : new Vector2(_layout.Safe + W * 0.07f, H * 0.42f);

    private void ShowPack()
    {
        // The pack stays hidden during the opening ceremony and while the ceremony's stack is
        // flying onto it, even if stock remains.
        var show = _stock > 0 && !_opening && !_packComing;
        _pack.Position = PackHome;
        _pack.Visible = show;
        // Slots are added or removed from the end until there is exactly one per card left in
        // stock.
        while (_packCards.Count < _stock)
        {
            // Only the bottom card casts a shadow, so a tall stack is not darkened once per card.
            var card = new CardSlot { Size = PackSize, FaceDown = true, Thick = PackRise, MouseFilter = MouseFilterEnum.Ignore, Shadow = _packCards.Count == 0 };
            _pack.AddChild(card);
            _packCards.Add(card);
        }
        while (_packCards.Count > _stock)
        {
            _packCards[_packCards.Count - 1].QueueFree();
            _packCards.RemoveAt(_packCards.Count - 1);
        }
        for (var i = 0; i < _packCards.Count; i++)
        {
            _packCards[i].Size = PackSize;
            _packCards[i].Thick = PackRise;
            // Each card sits PackRise higher than the one below it, which makes the stack's height
            // follow the stock.
            _packCards[i].Position = new Vector2(0, -i * PackRise);
        }
        _packCount.Text = show ? Words.N(_stock) : string.Empty;
        _packCount.Position = PackTop + new Vector2(-PackSize.X * 0.25f, -H * 0.065f);
        _packCount.Size = new Vector2(PackSize.X * 1.5f, H * 0.055f);
    }

    /// <summary>
    /// Keeps each card's rise at least 0.9 pixels so a small pack still shows its thickness.
    /// </summary>
    private float PackRise => Mathf.Max(0.9f, PackSize.Y * 0.0065f);
    // Where the top card lies.
    private Vector2 PackTop => PackHome - new Vector2(0, Mathf.Max(0, _stock - 1) * PackRise);
    private Vector2 PackSize => _layout.Card * 0.9f;

    /// <summary>
    /// Capture pile for a side. In the corner layout it sits right of my plate or left of the
    /// opponent's, with a gap widened by ThroneWider. Otherwise it sits at the right edge, high for
    /// the opponent and low for me.
    /// </summary>
    private Rect2 PileRect(int side)
    {
        var mine = side == Game.Rules.SideOf(Game.Me);
        var size = TableLayout.Corners ? PileSize * new Vector2(1.3f, 1.2f) : new Vector2(H * 0.26f, H * 0.27f);
        if (TableLayout.Corners)
        {
            var plate = _layout.Plate(mine ? 0 : 2);
            var gap = plate.Size.X * ThroneWider + H * 0.02f;
            var x = mine ? plate.End.X + gap : plate.Position.X - gap - PileSize.X;
            var y = plate.Position.Y + plate.Size.Y * (mine ? 0.4f : 0.22f) - PileSize.Y / 2f;
            // When my counts would not fit between the pile and the hand, the pile moves further
            // right and drops to the plate's bottom edge. TallyRect then puts the counts above it.
            if (mine && !CountsBeside(x))
            {
                x += SurReach + H * 0.01f;
                y = plate.End.Y - PileSize.Y;
            }
            // The rect starts 8% of its size up and left of (x, y), and PileCard adds that back,
            // so the pile's card lands exactly at (x, y).
            return new Rect2(new Vector2(x, y) - size * 0.08f, size);
        }
        return new Rect2(new Vector2(W - _layout.Safe - W * 0.03f - size.X, mine ? H * 0.56f : H * 0.2f), size);
    }
    /// <summary>
    /// Places the count panel beside a side's pile card and vertically centred on it. Mine goes
    /// right of the pile, or above it when CountsBeside fails. The opponent's goes left of the
    /// pile, or just below the exit button if it would overlap that button.
    /// </summary>
    private Rect2 TallyRect(int side)
    {
        var mine = side == Game.Rules.SideOf(Game.Me);
        var size = new Vector2(H * 0.2f, H * 0.13f);
        var pile = PileCard(side);
        var y = pile.Y + PileSize.Y / 2f - size.Y / 2f;
        if (mine)
        {
            if (!CountsBeside(pile.X)) return new Rect2(new Vector2(pile.X, pile.Y - 6f - H * 0.012f - size.Y), size);
            return new Rect2(new Vector2(pile.X + PileSize.X + TallyGap, y), size);
        }
        var beside = new Rect2(new Vector2(pile.X - TallyGap - size.X, y), size);
        var away = _layout.ExitButton;
        if (!beside.Intersects(away)) return beside;
        return beside with { Position = new Vector2(beside.Position.X, away.End.Y + H * 0.01f) };
    }
    private float TallyGap => SurReach + H * 0.01f;
    /// <summary>
    /// Half of how much a card's height exceeds its width, which is the extra sideways room a
    /// quarter-turned sur mark needs.
    /// </summary>
    private float SurReach => (PileSize.Y - PileSize.X) / 2f;

    /// <summary>
    /// True when pile card, gap, widest count label and a 1.5% of H margin all end at or left of
    /// the hand's leftmost edge.
    /// </summary>
    private bool CountsBeside(float pileX) => pileX + PileSize.X + TallyGap + TallyWidth + H * 0.015f <= HandReach;
    private float HandReach
    {
        get
        {
            var count = Game.Rules.HandSize;
            var face = _layout.MyCard(0, count);
            var angle = _layout.MyCardAngle(0, count);
            var half = face.Size / 2f;
            // Left edge of the first hand card's rotated bounding box, measured at the full hand
            // size so it does not change as cards are played. The half-extent of a rectangle
            // turned by the given angle is half.X·|cos| + half.Y·|sin|.
            return face.GetCenter().X - (half.X * Mathf.Abs(Mathf.Cos(angle)) + half.Y * Mathf.Abs(Mathf.Sin(angle)));
        }
    }
    private int TallyLetters => Mathf.RoundToInt(H * 0.03f);
    /// <summary>
    /// Measures the widest count label at its largest possible numbers (52 cards, 13 clubs, 13
    /// surs) in bold at TallyLetters size, plus 5 pixels, so the panel never needs to grow
    /// mid-round.
    /// </summary>
    private float TallyWidth => new[] { Words.T("Cards {0}", 52), Words.T("Clubs {0}", 13), Words.T("Surs {0}", 13) }
        .Max(text => Look.Bold.GetStringSize(text, HorizontalAlignment.Left, -1, TallyLetters, TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X) + 5f;
    private Vector2 PileCard(int side)
    {
        var rect = PileRect(side);
        return rect.Position + new Vector2(rect.Size.X * 0.08f, rect.Size.Y * 0.08f);
    }

    /// <summary>
    /// Central layout pass. It moves every card slot to its home over the given number of seconds,
    /// then sizes the pack, piles, tallies, sur marks, plates, ring, score, buttons and hint star
    /// from the current game state. With floorToo false, floor slots are left where they are.
    /// </summary>
    private void Settle(double seconds, bool floorToo = true)
    {
        // Positions are counted among cards that are not waiting, so a waiting card takes no place
        // in the spread.
        var mine = Game.MyHand.Where(card => NotWaiting(_mine.GetValueOrDefault(card))).ToList();
        for (var i = 0; i < mine.Count; i++)
        {
            if (!_mine.TryGetValue(mine[i], out var slot)) continue;
            var seal = Flourishes.Family(Game.FlourishesOf(Game.Me), mine[i], _takes);
            if (slot.Seal != seal) { slot.Seal = seal; slot.Repaint(); }
            // The hand position is raised by HandLift, which depends on whether this card is the
            // lifted one and whether it is my turn.
            var home = HandHome(i, mine.Count) - new Vector2(0, HandLift.Of(slot, _lifted == mine[i], MyTurn));
            slot.Home = home;
            slot.HomeAngle = HandAngle(i, mine.Count);
            if (!slot.Landing) slot.Scale = Vector2.One;                // a landing card keeps its pop to the end
            // A card being dragged keeps its home up to date but is not pulled away from the
            // pointer.
            if (!slot.Dragging) Put(slot, home, slot.HomeAngle, seconds);
        }
        var theirs = _theirs.Where(NotWaiting).ToList();
        for (var i = 0; i < theirs.Count; i++) Put(theirs[i], TheirHome(i, theirs.Count), TheirAngle(i, theirs.Count), seconds);
        var floor = floorToo ? Game.Floor.Where(card => NotWaiting(_floor.GetValueOrDefault(card))).ToList() : new List<Card>();
        for (var i = 0; i < floor.Count; i++)
        {
            if (!_floor.TryGetValue(floor[i], out var slot)) continue;
            var home = FloorHome(i, floor.Count, out var scale);
            // Floor cards picked for the current capture stand 12% of a floor card higher.
            if (_picked.Contains(floor[i])) home.Y -= FloorSize.Y * 0.12f;
            slot.Home = home;
            slot.ZIndex = 0;
            Put(slot, home, 0f, seconds);
            // The scale tween gets at least 0.01 seconds, so Settle(0) still applies the scale
            // without a zero-length tween.
            if (!slot.Landing) slot.CreateTween().TweenProperty(slot, "scale", new Vector2(scale, scale), Math.Max(seconds, 0.01));
        }
        ShowPack();
        for (var side = 0; side < 2; side++)
        {
            var rect = PileRect(side);
            _piles[side].Position = rect.Position;
            _piles[side].Size = rect.Size;
            LayPile(side);
            // Outside the corner layout, the tally is a 13% of H band directly under its pile.
            var tally = TableLayout.Corners ? TallyRect(side) : new Rect2(rect.Position + new Vector2(0, rect.Size.Y), rect.Size.X, H * 0.13f);
            _tallies[side].Position = tally.Position;
            _tallies[side].Size = tally.Size;
            _tallies[side].QueueRedraw();
            for (var i = 0; i < _surMarks[side].Count; i++)
            {
                var mark = _surMarks[side][i];
                // Sur marks go on the pile card, turned a quarter turn, each one 12% of a pile
                // card lower than the last.
                mark.Position = PileCard(side) + new Vector2(0, i * PileSize.Y * 0.12f);
                mark.Rotation = Mathf.Pi / 2f;
            }
        }
        Wear();
        for (var s = 0; s < 2; s++)
        {
            var plate = _plates[s];
            var rect = PlateRect(s);
            plate.Size = rect.Size;
            plate.Position = rect.Position;
            // The avatar is replaced only when the seat's face changes and art exists for it,
            // which avoids repainting on every Settle.
            if (Game.FaceOf(s) is { } foot && foot != _facesOn[s] && FaceArt.Of(foot) is { } art) { _facesOn[s] = foot; plate.Avatar = art; }
            plate.IsTurn = !_busy && !Game.RoundOver && !Game.Winner.HasValue && Game.Turn == s;
            // Once seats are housed, the hakem mark goes to the seat after the dealer.
            plate.IsHakem = _housed && Game.Rules.Next(Game.Dealer) == s;
            plate.Wears = _housed ? s == Game.Opener ? "Fereydun" : "Tur" : null;
            plate.QueueRedraw();
        }
        if (_ring != null)
        {
            _ring.Position = RingRect.Position;
            _ring.Size = RingRect.Size;
            _ring.QueueRedraw();
        }
        var scoreRect = TableLayout.Corners
            ? _layout.HokmPlate
            : new Rect2(_layout.Safe + H * 0.14f, H * 0.03f, H * 0.42f * 3, H * 0.11f);
        _score.Position = scoreRect.Position;
        _score.Size = scoreRect.Size;
        Board();
        var exitRect = TableLayout.Corners
            ? _layout.ExitButton
            : new Rect2(_layout.Safe + H * 0.03f, H * 0.03f, H * 0.085f, H * 0.085f);
        _exit.Position = exitRect.Position;
        _exit.Size = exitRect.Size;
        _rules.Position = _layout.ViewButton.Position;
        _rules.Size = _layout.ViewButton.Size;
        _sum.Position = new Vector2(W * 0.3f, HandHome(0, 1).Y - H * 0.075f - 34f);
        _sum.Size = new Vector2(W * 0.4f, H * 0.05f);
        Light();
        PlaceStar();
        SettleGestures();
    }

    // The star over the one card the game solves — school boards only, and only on a turn of my own.
    private void PlaceStar()
    {
        // The star exists only in school, is made lazily on first use, and then is shown or hidden
        // on each Settle.
        if (!Game.InSchool) return;
        _star ??= MakeStar();
        // This key changes whenever a round, deal, hand size or floor size changes, so a new
        // decision brings a new hint.
        var key = $"{Game.RoundNumber}:{Game.DealNumber}:{Game.MyHand.Count}:{Game.Floor.Count}";
        if (!MyTurn) { _star.Visible = false; return; }
        if (key != _hintedFor) { _hintedFor = key; _hinted = Game.Hint(); }   // one call per decision
        if (_hinted is not { } card || !_mine.TryGetValue(card, out var slot)) { _star.Visible = false; return; }
        _star.Visible = true;
        // Centres the star horizontally over the slot's home and raises it by 90% of its height,
        // so it sits just above the card.
        _star.Position = slot.Home + new Vector2(CardSize.X / 2f - _star.Size.X / 2f, -_star.Size.Y * 0.9f);
    }

    private Drawn MakeStar()
    {
        var size = new Vector2(H * 0.05f, H * 0.05f);
        var star = new Drawn { Size = size, MouseFilter = MouseFilterEnum.Ignore };
        star.Paint = (on, s) =>
        {
            var points = new Vector2[10];
            for (var i = 0; i < 10; i++)
            {
                // Ten points, 36° apart and starting straight up, alternate between outer radius
                // 0.5·size and inner radius 0.22·size to draw a five-pointed star.
                var angle = -Mathf.Pi / 2f + i * Mathf.Pi / 5f;
                var radius = (i % 2 == 0 ? 0.5f : 0.22f) * s.X;
                points[i] = s / 2f + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }
            on.DrawColoredPolygon(points, Look.GoldBright);
        };
        _top.AddChild(star);
        return star;
    }

    private void Shake(CardSlot slot)
    {
        var at = slot.Home;
        var tween = CreateTween();
        // Sequential tweens of 0.05 s each jiggle left, right, smaller left and back to home. The
        // whole shake takes 0.2 s and ends exactly at Home.
        tween.TweenProperty(slot, "position", at + new Vector2(-6, 0), 0.05);
        tween.TweenProperty(slot, "position", at + new Vector2(6, 0), 0.05);
        tween.TweenProperty(slot, "position", at + new Vector2(-4, 0), 0.05);
        tween.TweenProperty(slot, "position", at, 0.05);
    }

    // A card takes the way there from where it is standing — see CardSlot.
    private static void Put(CardSlot slot, Vector2 to, float angle, double seconds) => slot.MoveTo(to, angle, seconds);

    /// <summary>A face dealt to the table wears the seal of my flourish, as my hand's cards do in Settle.</summary>
    private void WearSeal(CardSlot slot)
    {
        slot.Seal = Flourishes.Family(Game.FlourishesOf(Game.Me), slot.Card, _takes);
        slot.Repaint();
    }

    /// <summary>
    /// Creates a slot pivoted at its centre and adds it under _cards. My cards get tap, throw and
    /// pick-up handlers. Face-up cards of others are floor cards and only get taps. Face-down slots
    /// ignore the mouse and get no handlers.
    /// </summary>
    private CardSlot NewCard(Card card, Vector2 size, bool faceDown, bool mine)
    {
        var slot = new CardSlot
        {
            Card = card,
            Size = size,
            PivotOffset = size / 2f,
            FaceDown = faceDown,
            MouseFilter = faceDown ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop,
        };
        if (mine)
        {
            slot.Tapped += OnTapped;
            slot.Thrown += OnThrown;
            slot.PickedUp += OnPickedUp;
        }
        else if (!faceDown)
        {
            slot.OnTheFloor = true;
            slot.Tapped += OnTapped;
        }
        _cards.AddChild(slot);
        return slot;
    }

}
public partial class PasurView
{
    private void DealIn(bool fresh, bool caughtUp = false, bool washed = false)
    {
        // The avatar draw runs only on the very first round of a freshly shown table; any other
        // path marks the seats as housed at once, unless an opening is already running, which
        // houses them at its end.
        var drawn = fresh && Tiles.On && !_opening && !washed && !caughtUp && Game.RoundNumber == 1 && Game.Draw is not null && !_housed;
        if (!drawn && !_opening) _housed = true;
        // With tiles on, a fresh deal first plays the shuffle ceremony and returns; the ceremony's
        // callback (or, with no draw to reveal, its end) re-enters with caughtUp and washed false,
        // while _opening is still set, so this branch does not run again.
        if (fresh && Tiles.On && !_opening && !washed && !caughtUp)
        {
            _opening = true;
            _busy = true;                                               // while the shuffle is away, so that nothing is taken at its table
            foreach (var card in _floor.Values.Concat(_mine.Values).Concat(_theirs)) card.QueueFree();
            _floor.Clear();
            _mine.Clear();
            _waiting.Clear();
            _theirs.Clear();
            // With the maps emptied, this lays out piles, plates and buttons at once. Setting
            // stock to zero and calling ShowPack then removes every pack card while the ceremony
            // plays.
            Settle(0);
            _stock = 0;
            ShowPack();
            // Each draw flip is mapped to layout seat 0 for me or 2 for the opponent, the same
            // seats the plates use.
            var flips = drawn ? Game.Draw.Flips.Select(f => (f.Seat == Game.Me ? 0 : 2, f.Card)).ToArray() : Array.Empty<(int Seat, Card Card)>();
            var lines = _ceremony.Play(_layout, Game.Dealer == Game.Me ? 0 : 2, flips, new Ceremony.Words("the cards are being shuffled", string.Empty, string.Empty, "dealing", 0, _ => { }, () => DealIn(fresh, false, false)));
            // The timer is made to run while the tree is paused, so the board is never left busy
            // if the game is paused mid-ceremony. With no draw the ceremony never calls Revealed,
            // so the cards are dealt here, before _opening is cleared. The ceremony's stack then flies
            // onto the view's pack, which stays hidden (_packComing) until it lands.
            GetTree().CreateTimer(lines.Total + 0.15, true).Timeout += () => { _busy = false; if (flips.Length == 0) DealIn(fresh, false, false); _packComing = true; _ceremony.PutAway(PackHome, PackSize, 0.55, () => { _packComing = false; ShowPack(); }); _opening = false; _housed = true; Settle(0); };
            return;
        }

        if (fresh)
        {
            foreach (var card in _floor.Values.Concat(_mine.Values).Concat(_theirs)) card.QueueFree();
            _floor.Clear();
            _mine.Clear();
            _waiting.Clear();
            _theirs.Clear();
            // Sur marks are cleared only on a direct fresh deal, not when the ceremony path
            // starts.
            foreach (var marks in _surMarks) { foreach (var mark in marks) mark.QueueFree(); marks.Clear(); }
            Sound.Play("shuffle");
            ShowPile(0);
            ShowPile(1);
        }
        var off = 0.0;
        // A washed deal keeps the pack count it already shows; every other deal, fresh or topping
        // up the hands, reads the stock from the game.
        if (!washed) { _stock = Game.Stock; ShowPack(); }
        // Tick is used only when adding cards to a hand already in play, or on a washed deal, and
        // not on a new round's first deal.
        var counting = !fresh || washed;
        var last = 0.0;
        var mine = Game.MyHand;
        var newest = mine.Where(card => !_mine.ContainsKey(card)).ToList();

        void Deal(CardSlot slot, Vector2 home, float angle, bool flourish, bool final)
        {
            if (caughtUp) { slot.Position = home; return; }   // arrived with the board, not dealt to it
            // Every dealt card starts at the screen centre.
            slot.Position = new Vector2(W / 2f - slot.Size.X / 2f, H / 2f - slot.Size.Y / 2f);
            if (flourish) WearSeal(slot);
            last = off;
            // The move is given off seconds, which grows by 0.42 per card, so cards arrive one
            // after another and the first card arrives at once.
            Put(slot, home, angle, off);
            if (counting) CardSlot.Tick(final, off, 0.42);
            off += 0.42;
        }

        for (var i = 0; i < mine.Count; i++)
        {
            // Cards already shown are skipped, so topping up a hand deals only the new ones. The
            // final flag marks the last new card.
            if (_mine.ContainsKey(mine[i])) continue;

            var slot = NewCard(mine[i], CardSize, false, true);
            _mine[mine[i]] = slot;
            Deal(slot, HandHome(i, mine.Count), HandAngle(i, mine.Count), true, mine[i] == newest.LastOrDefault());
        }
        var theirCount = Game.TheirCount;
        // Opponent backs are only ever added here, up to the game's count, and never removed.
        while (_theirs.Count < theirCount)
        {
            var index = _theirs.Count;
            var slot = NewCard(default, BackSize, true, false);
            _theirs.Add(slot);
            Deal(slot, TheirHome(index, theirCount), TheirAngle(index, theirCount), false, _theirs.Count == theirCount);
        }
        // The floor is dealt only on a fresh deal, after both hands, which keeps the stagger
        // running from the hands.
        if (fresh)
        {
            var floor = Game.Floor;
            for (var i = 0; i < floor.Count; i++)
            {
                var slot = NewCard(floor[i], FloorSize, false, false);
                _floor[floor[i]] = slot;
                var home = FloorHome(i, floor.Count, out var scale);
                Deal(slot, home, 0f, true, i == floor.Count - 1);
            }
        }
        _busy = true;
        // _busy lasts until the last card's move ends plus 0.1 s. For example, 12 dealt cards give
        // last = 11 × 0.42 = 4.62 s and a timer of 5.14 s, while a caught-up board waits only 0.05
        // s. The timer runs even when the tree is paused.
        GetTree().CreateTimer(caughtUp ? 0.05 : last + 0.42 + 0.1, true).Timeout += () => { _busy = false; Settle(0); };
    }

    /// <summary>
    /// Taps only count when nothing is animating, no move has been sent or is pending, the round
    /// and game are still open, it is my seat's turn and autoplay is off.
    /// </summary>
    private bool MyTurn => !_busy && !_sent && !Game.Pending && !Game.RoundOver && !Game.Winner.HasValue && Game.Turn == Game.Me && !Game.Autoplay;

    private void OnTapped(int ordinal)
    {
        if (!MyTurn) return;
        var card = Card.FromOrdinal(ordinal);
        if (_mine.ContainsKey(card))
        {
            // A second tap on the lifted card plays it. With exactly one capture it takes that,
            // with none it lays the card, and with several it shakes the card so the player picks
            // floor cards first.
            if (_lifted == card)
            {
                var options = Takes.Options(card, Game.Floor, Game.Rules.Eleven);
                if (options.Count == 1) Act(new Pasur.Core.Move(card, options[0]));
                else if (options.Count == 0) LayLifted();
                else Shake(_mine[card]);
            }
            else Lift(card);
            return;
        }
        if (!_floor.ContainsKey(card) || _lifted is not { } carrier) return;
        // A floor card the lifted card cannot reach names the nearest one it can instead.
        if (!Lit(carrier).Contains(card)) { if (NearestLit(carrier, Drawn(_floor[card]).GetCenter()) is { } near) card = near; else return; }
        // Tapping an already picked floor card unpicks it, because HashSet.Add returns false for a
        // card already present.
        if (!_picked.Add(card)) _picked.Remove(card);
        Choose(carrier);
    }
}
