/*
 * LAYS OUT AND DRESSES THE SHELEM TABLE SCREEN. FURNISH BUILDS THE BUTTONS, SEAT PLATES, MARKS,
 * SCORE PLATE, SIGN AND STATUS LINE. SETTLE THEN PUTS EVERY CARD AND CONTROL WHERE THE SHOWN STATE
 * SAYS THEY BELONG. WEAR APPLIES ONE SEAT'S CHOSEN BACKS, DECK, COURT, TABLE AND SMOKE. DEALIN
 * CLEARS THE LAST DEAL, WEARS THE HAKEM'S CHOICES IF NONE ARE WORN YET, AND ANIMATES THE DEAL CARD
 * BY CARD, CHECKING AWAY AFTER EVERY WAIT SO A FREED VIEW STOPS. THE SEAT-BASED POSITION HELPERS
 * ALL GO THROUGH PLACE, WHICH MAPS A SEAT TO A CHAIR ON SCREEN.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Net;
using Quamevel.Hokm;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>THE SCREEN OF A SHELEM TABLE. IT READS A SeatView, AND NO MORE.</summary>
public partial class ShelemView : Control
{
    /// <summary>THE TABLE WEARS ITS SEAT'S CHOICES.</summary>
    void Wear(int seat)
    {
        // REMEMBERED SO DEALIN KNOWS A SEAT'S CHOICES ARE ALREADY WORN AND DOES NOT WEAR THE
        // HAKEM'S OVER THEM.
        _wornBy = seat;

        Quamevel.Shelem.Net.ShelemDress dress = DressOf(seat);
        // A MISSING BACK NUMBER FALLS BACK TO 0. THE SAME HOLDS FOR THE THRONE AND TABLE NUMBERS
        // BELOW.
        Backs.Dress(Backs.Worn(dress.Back), Backs.WornNo(dress.Back, dress.BackNo ?? 0));
        // ONLY A WIRED TABLE PASSES THE SEAT'S DECK. EVERY OTHER TABLE DEALS NULL.
        CardArt.Deal(_table is ShelemWired w ? dress.Deck : null);
        WearCourt(Thrones.Worn(dress.Throne), Thrones.WornNo(dress.Throne, dress.ThroneNo ?? 0));
        if (Tiles.On)
        {
            string theirTable = Tables.Worn(dress.Table, PricePlace);
            int their = Tables.WornNo(dress.Table, dress.TableNo ?? 0, PricePlace);
            // A DIFFERENT TABLE IS LAID WHOLE. THE SAME TABLE WITH ANOTHER NUMBER IS ONLY
            // REDRESSED, AND THE SCORE AND RING REDRAW SO THEY PICK UP THE NEW DRESS.
            if (theirTable != _place) LayTable(theirTable, their);
            else if (their != Tables.OnTheTableNo)
            {
                Tables.Dress(theirTable, their);
                _score?.QueueRedraw();
                _ring?.QueueRedraw();
            }
        }
        // SMOKE LAST: IT SAMPLES THE ROOM WE HAVE JUST WORN.
        _glass?.Lay(_place, Tables.Drawn(_place, dress.Smoke ?? -1));
    }

    void WearCourt(string court, int no)
    {
        // NULL PLATES ARE SKIPPED. A PLATE REDRAWS ONLY WHEN ITS NUMBER CHANGES, AND A NEW COURT
        // ALSO RESETS FACEKEPT FROM THRONES.FITS.
        foreach (SeatPlate p in _plates)
        {
            if (p is null) continue;
            if (p.CourtNo != no) { p.CourtNo = no; p.QueueRedraw(); }
            if (p.Court != court) { p.Court = court; p.FaceKept = Thrones.Fits(court); }
        }
    }

    void Furnish()
    {
        // ONE ROW OVER THE TABLE: EXIT, THE HOUSE RULES' BOOK, THE ROUNDS.
        _exit = Tiles.RoundPiece("button", H * 0.085f, Tiles.DrawExit);
        _exit.Pressed += WayOut;
        _top.AddChild(_exit);

        _rules = Tiles.RoundPiece("button", H * 0.085f, RulesSheet.DrawMark);
        _rules.Pressed += OpenRules;
        _top.AddChild(_rules);

        _roundsButton = Tiles.RoundPiece("button", H * 0.085f, ShelemRounds.DrawMark);
        _roundsButton.TooltipText = Words.T("rounds");
        _roundsButton.Pressed += OpenRounds;
        _top.AddChild(_roundsButton);

        string court = Thrones.Worn(string.Empty);

        // SEAT PLATES, EACH WITH ITS MARK.
        for (int i = 0; i < 4; i++)
        {
            string seatName = _table.NameOf(i);
            SeatPlate plate = new SeatPlate
            {
                Seat = (Seat)Place(i),
                IsMe = i == _table.Me,
                IsBot = _table.IsBot(i),
                PlayerName = seatName,
                OnTiles = TableLayout.Tiles,
                OnCloth = TableLayout.Cloth,
                MouseFilter = MouseFilterEnum.Ignore,
                // THE FOUR CORNERS' NAMES ARE WORDS: NEVER TURNED.
                Upright = TableLayout.Corners,
                PlaqueGrown = TableLayout.Corners ? 1.35f : 1f,
                Court = court,
                FaceKept = Thrones.Fits(court),
                SaidLetters = _layout.SaidSize,
                SaysOnTop = true
            };
            // A C# FOR LOOP HAS ONE SHARED I. WITHOUT THIS COPY EVERY SAIDAT LAMBDA WOULD SEE I
            // AFTER THE LOOP, 4.
            int sits = i;
            if (TableLayout.Corners) plate.SaidAt = size => _layout.Said(Place(sits), size);
            // THE SEAT'S OWN FACE FIRST. FAILING THAT, ON TILES A HUMAN SEAT GETS A PORTRAIT
            // PICKED BY NAME. A BOT GETS NONE.
            plate.Avatar = FaceArt.Of(_table.FaceOf(i))
                ?? (Tiles.On && !_table.IsBot(i)
                    ? FaceArt.Of(Tiles.PortraitFor(seatName)) : null);
            _plates[i] = plate;
            _ground.AddChild(plate);

            Drawn mark = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
            // THE SAME PER-ITERATION COPY AS SITS, SO EACH MARK PAINTS ITS OWN SEAT.
            int marked = i;
            mark.Paint = (on, size) => DrawMark(on, size, marked);
            _marks[i] = mark;
            _top.AddChild(mark);
        }

        _ceremony = new Ceremony(_cards);
        // THE SCORE PLATE AND THE SIGN START HIDDEN. SETTLE SIZES THEM AND SHOWS THEM.
        _score = new HokmPlate { OnTiles = TableLayout.Tiles, Visible = false };
        _top.AddChild(_score);
        _sign = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _sign.Paint = DrawSign;
        _top.AddChild(_sign);

        // THE TAP ON THE BOARD: TELL ME THE STORY AGAIN. A BUTTON THE
        // PLATE'S SIZE - SO IT MEASURES WHATEVER THE PLATE MEASURES.
        _boardTap = new Button
        {
            FocusMode = FocusModeEnum.None,
            MouseDefaultCursorShape = CursorShape.PointingHand
        };
        // EMPTY STYLEBOXES IN EVERY STATE LEAVE THE BUTTON INVISIBLE BUT STILL CLICKABLE.
        foreach (string state in new[] { "normal", "hover", "pressed", "disabled", "focus" })
            _boardTap.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        // _TOLD IS ONLY ASSIGNED BELOW. THE LAMBDA READS THE FIELD AT PRESS TIME, SO THIS ORDER
        // HOLDS.
        _boardTap.Pressed += () => _told.Toggle();
        _top.AddChild(_boardTap);

        // GIVEN GETTERS, NOT VALUES, SO IT READS THE CALL, LAYOUT AND TRUMP AS THEY STAND WHEN IT
        // IS SHOWN.
        _told = new NarasToldView(() => RoundOf(_shownCall), () => _layout, () => _shownTrump)
        {
            ZIndex = 43   // ABOVE EVERYTHING: THIS IS READ, THE REST WAIT.
        };
        AddChild(_told);

        // THE RECT IS A PLACEHOLDER. SETTLE SETS THE REAL SIZE, POSITION, FONT SIZE AND TEXT.
        _status = Look.Text(string.Empty, new Rect2(0, 0, 10, 10), Mathf.RoundToInt(H * 0.034f),
            Tiles.Cream, HorizontalAlignment.Center, VerticalAlignment.Top, Look.Bold);
        _status.AddThemeColorOverride("font_outline_color", new Color(0.10f, 0.06f, 0.03f, 0.85f));
        _status.AddThemeConstantOverride("outline_size", Mathf.RoundToInt(H * 0.008f));
        _top.AddChild(_status);

        // WORDS: own controls, DRAWN ON TOP - they sit over the hand.
        _word = new Control { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _top.AddChild(_word);

        _calls = new Control { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _top.AddChild(_calls);
    }

    /// <summary>SEAT -> CHAIR. ONCE SEATED, ME AT THE BOTTOM; BEFORE THAT
    /// THE TABLE SAYS THE CHAIR.</summary>
    int Place(int seat) => _seated ? ((seat - _table.Me) % 4 + 4) % 4 : _table.ChairOf(seat);

    /// <summary>THE CARDS OF MY HAND AS THEY ARE SHOWN: IN ARRIVAL ORDER, OR
    /// SORTED.</summary>
    List<Quamevel.Cards.Card> MyShown
    {
        get
        {
            // WHILE DEALING, CARDS SHOW IN THE ORDER THEY LANDED, AND ONLY THOSE THAT ALREADY HAVE
            // A SLOT.
            if (_dealingOut) return _arrived.Where(_mine.ContainsKey).ToList();
            List<Quamevel.Cards.Card> mine = V.Hand.Where(card => _mine.ContainsKey(card)).ToList();
            // UNSORTED, CARDS FOLLOW ARRIVAL ORDER. A CARD MISSING FROM _ARRIVED SORTS LAST, AND
            // ORDERBY IS STABLE, SO SEVERAL SUCH CARDS KEEP THEIR V.HAND ORDER.
            return _handSorted
                ? Sorted(mine)
                : mine.OrderBy(card => { int i = _arrived.IndexOf(card); return i < 0 ? int.MaxValue : i; }).ToList();
        }
    }

    /// <summary>SPADES, HEARTS, DIAMONDS, CLUBS.</summary>
    static int SuitOrder(Suit suit) => suit switch
    {
        Suit.Spades => 0,
        Suit.Hearts => 1,
        Suit.Diamonds => 2,
        _ => 3
    };

    /// <summary>
    /// THE SIZE OF ONE CARD IN A ONE-CARD FAN AT THAT SEAT'S CHAIR.
    /// </summary>
    Vector2 BackSize(int seat) => _layout.TheirCard(Place(seat), 0, 1).Size;

    /// <summary>WHERE ONE OF THEIR CARDS REACHES.</summary>
    Vector2 TheirHome(int seat, int i, int count) =>
        _layout.TheirCard(Place(seat), i, count).Position
            + (TableLayout.Corners && Place(seat) >= 2 ? new Vector2(0, H * 0.06f) : Vector2.Zero);

    /// <summary>
    /// A WIDOW OF MORE THAN FOUR CARDS IS DRAWN SMALLER, AT 0.68 OF A CARD INSTEAD OF 0.8.
    /// </summary>
    Vector2 WidowCard => CardSize * (_table.Rules.WidowSize > 4 ? 0.68f : 0.8f);

    /// <summary>
    /// CENTRED ON MIDDLE. WITH A WIDOW OF 4 AND WIDTH W, CARD 0 STARTS AT -2.12W AND CARD 3 ENDS AT
    /// +2.12W. THE -Y/2 CENTRES THE ROW VERTICALLY.
    /// </summary>
    Vector2 WidowHome(int i) =>
        Middle + new Vector2((i - _table.Rules.WidowSize / 2f) * WidowCard.X * 1.08f + WidowCard.X * 0.04f, -WidowCard.Y / 2f);

    /// <summary>WHERE ONE OF THE LAID DOWN CARDS BELONGS: ON TOP OF THE
    /// DECLARER'S TEAM'S TRICK PILE - OR MY TEAM'S, WHILE NO DECLARER IS SHOWN.</summary>
    Vector2 LaidHome(int i)
    {
        // THE SPOT IS THE NEXT ONE ON TOP OF THE PILE: INDEX COUNT OF COUNT + 1.
        int side = _shownDeclarer is int declarer ? Quamevel.Shelem.Core.ShelemRules.TeamOf(declarer) : _table.MyTeam,
            count = _piles[side].Count;
        return _layout.TrickPile(PileCorner(side), count, count + 1).Position;
    }

    /// <summary>
    /// MY CARDS FLY TO SLOT 5 OF A 12-CARD HAND. ANOTHER SEAT'S FLY TO ITS FIRST CARD, AND AN EMPTY
    /// FAN STILL COUNTS AS ONE.
    /// </summary>
    Vector2 HomeOf(int seat) => seat == _table.Me
        ? _layout.MyCard(5, 12).Position
        : TheirHome(seat, 0, Math.Max(1, _theirs[seat].Count));

    /// <summary>LAY EVERYTHING WHERE IT BELONGS RIGHT NOW.</summary>
    void Settle(double seconds)
    {
        MarkPiles();
        // IN PLAY, A LIFTED CARD THAT IS NO LONGER LEGAL DROPS. ON MY TURN THAT MEANS V.LEGAL,
        // OTHERWISE V.EARLYLEGAL.
        if (_lifted is Quamevel.Cards.Card held && V.Phase == Quamevel.Shelem.Core.Phase.Playing)
            if (!(V.Turn == _table.Me ? V.Legal : V.EarlyLegal).Contains(held))
                _lifted = null;
        List<Quamevel.Cards.Card> shown = MyShown;
        for (int i = 0; i < shown.Count; i++)
        {
            CardSlot slot = _mine[shown[i]];
            Rect2 home = _layout.MyCard(i, shown.Count);
            Vector2 at = home.Position;

            // MOVING EACH CARD TO THE END OF _CARDS AS IT IS PLACED LAYS THE HAND LEFT TO RIGHT IN
            // STACK ORDER.
            _cards.MoveChild(slot, -1);
            // HANDLIFT DECIDES THE RISE FROM TWO THINGS: WHETHER THE CARD IS CHOSEN (LIFTED,
            // PICKED TO LAY DOWN, OR PICKED FOR A RUN), AND WHETHER IT IS PLAYABLE.
            at.Y -= HandLift.Of(slot,
                _lifted == shown[i] || _layingDown.Contains(shown[i]) || RunPicked(shown[i]), Playable(shown[i]));
            slot.Home = at;
            slot.HomeAngle = _layout.MyCardAngle(i, shown.Count);
            slot.ZIndex = i;
            string seal = Flourishes.Family(_table.FlourishesOf(_table.Me), shown[i], TrickNumber);
            // A SLOT REPAINTS ONLY WHEN ITS SEAL ACTUALLY CHANGES.
            if (slot.Seal != seal) { slot.Seal = seal; slot.Repaint(); }
            // A CARD UNDER THE FINGER GETS A NEW HOME BUT IS NOT MOVED, SO THE DRAG IS NOT FOUGHT.
            if (!slot.Dragging) Put(slot, at, slot.HomeAngle, seconds);
        }

        // STACK ORDER: MY HAND OVER THE REST OF THE TABLE.
        foreach (Quamevel.Cards.Card card in shown) _cards.MoveChild(_mine[card], -1);

        // THEIR HANDS: THE CARDS THEY LIFT LEAN TOWARD THE MIDDLE.
        for (int seat = 0; seat < 4; seat++)
        {
            if (seat == _table.Me) continue;
            List<CardSlot> fan = _theirs[seat];
            // ONLY THE SEAT NAMED IN _THEYLIFT LEANS CARDS. EACH CARD AT A LISTED INDEX MOVES HALF
            // ITS HEIGHT FROM ITS HOME TOWARD MIDDLE, MEASURED FROM THE CARD'S CENTRE.
            if (_theyLift is (int who, int[] which) && who == seat)
            {
                for (int i = 0; i < fan.Count; i++)
                {
                    Vector2 home = TheirHome(seat, i, fan.Count);
                    if (which.Contains(i))
                    {
                        Vector2 up = home; Vector2 toward = Middle - (home + fan[i].Size / 2f);
                        home = up + toward.Normalized() * fan[i].Size.Y * 0.5f;
                    }
                    Put(fan[i], home, _layout.TheirCardAngle(Place(seat), i, fan.Count), seconds);
                }
            }
            else for (int i = 0; i < fan.Count; i++)
                Put(fan[i], TheirHome(seat, i, fan.Count), _layout.TheirCardAngle(Place(seat), i, fan.Count), seconds);
        }

        // MY HAND IS ALREADY LAID OUT HERE, SO THE INDICES SENT MATCH THE ORDER SHOWN.
        SayMyFour(shown);

        for (int s = 0; s < 4; s++)
        {
            SeatPlate plate = _plates[s];
            int chair = Place(s);
            Rect2 at = _layout.Plate(chair);
            // WHILE RESEATING, PLATES KEEP THEIR CURRENT RECTS, AND THEIR MARKS ARE HIDDEN BELOW.
            if (!_reseating) { plate.Size = at.Size; plate.Position = at.Position; }
            // NO TURN GLOWS WHILE BUSY OR ONCE THE ROUND IS OVER.
            plate.IsTurn = !_busy && V.Phase != Quamevel.Shelem.Core.Phase.RoundOver && V.Turn is { } turn && turn == s;
            plate.Seat = (Seat)chair;
            plate.IsHakem = _hakem == s;
            plate.Wears = _seated ? Houses[s] : null;
            // ONLY MY PLATE WEARS SEALS, AND NOT IN SCHOOL.
            plate.Seals = s != _table.Me || _table.InSchool ? System.Array.Empty<(string, int)>() : Session.SealsWorn;
            plate.QueueRedraw();
            Drawn mark = _marks[s];
            Vector2 markSize = new Vector2(H * 0.15f, H * 0.065f);
            mark.Size = markSize;
            // EACH MARK SITS OUTSIDE ITS PLATE: ABOVE IT IN CHAIR 0, BELOW IT IN CHAIR 2, LEFT IN
            // CHAIR 1, RIGHT IN CHAIR 3.
            mark.Position = chair switch
            {
                0 => new Vector2(at.GetCenter().X - markSize.X / 2f, at.Position.Y - markSize.Y - H * 0.135f),
                2 => new Vector2(at.GetCenter().X - markSize.X / 2f, at.Position.Y + at.Size.Y + H * 0.02f),
                1 => new Vector2(at.Position.X - H * 0.02f - markSize.X, at.GetCenter().Y - markSize.Y / 2f),
                _ => new Vector2(at.End.X + H * 0.02f, at.GetCenter().Y - markSize.Y / 2f)
            };
            mark.Visible = !_reseating && _seated;
            mark.QueueRedraw();
        }

        // THE THINKING RING AND THE NARAS' COVER SIT ON THE CENTER
        // TABLE - THE SAME RECT THE RING DRAWS IN.
        if (_ring is not null) { _ring.Position = _layout.RingRect.Position; _ring.Size = _layout.RingRect.Size; _ring.QueueRedraw(); }
        if (_glass is not null) { _glass.Position = _layout.RingRect.Position; _glass.Size = _layout.RingRect.Size; }

        for (int i = 0; i < _widow.Count; i++) Put(_widow[i], WidowHome(i), 0, seconds);
        for (int i = 0; i < _laid.Count; i++) Put(_laid[i], LaidHome(i), 0, seconds);

        // EXIT IN ITS USUAL CORNER.
        Rect2 exitAt = TableLayout.Corners ? _layout.ExitButton
            : new Rect2(_layout.Safe + H * 0.03f, H * 0.03f, H * 0.085f, H * 0.085f);
        _exit.Position = exitAt.Position; _exit.Size = exitAt.Size;
        _rules.Position = _layout.ViewButton.Position; _rules.Size = _layout.ViewButton.Size;
        Rect2 flag = _layout.ExitButton;
        Vector2 nextTo = _layout.FlagAt;
        // IF THE FLAG SPOT IS LEVEL WITH THE EXIT BUTTON, THE ROUNDS BUTTON GOES THERE. OTHERWISE
        // IT STACKS JUST UNDER THE EXIT BUTTON.
        _roundsButton.Position = Mathf.IsEqualApprox(nextTo.Y, flag.Position.Y)
            ? nextTo : flag.Position + new Vector2(0, flag.Size.Y + H * 0.015f);
        _roundsButton.Size = flag.Size;

        Rect2 scoreAt = TableLayout.Corners ? _layout.HokmPlate
            : new Rect2(_layout.Safe + H * 0.14f, H * 0.03f, H * 0.42f * 3, H * 0.11f);
        _score.Position = scoreAt.Position;
        _score.Size = scoreAt.Size;
        // THE TAP TARGET IS SIZED TO THE SCORE PLATE, SO TAPPING THE BOARD OPENS THE TOLD VIEW.
        _boardTap.Position = scoreAt.Position;
        _boardTap.Size = scoreAt.Size;
        _score.Visible = true;
        int us = _table.MyTeam;
        // THE SCORE IS GIVEN AS MY TEAM FIRST: SCORES, THEN TRICKS.
        _score.Score = (_shownScores[us], _shownScores[1 - us], _shownTricks[us], _shownTricks[1 - us]);
        // NULL UNTIL SEATED, SO NO TEAM COLOUR IS CLAIMED BEFORE THE SEATS ARE KNOWN.
        _score.WeAreRed = _seated ? us == 0 : null;
        _score.Trump = _shownTrump;
        _score.Round = RoundOf(_shownCall);
        _score.QueueRedraw();
        // THE SIGN IS AT LEAST 18 PX TALL. ITS WIDTH IS THE MEASURED SIGNLINE TEXT PLUS 1.4
        // HEIGHTS OF PADDING, AND IT HANGS BELOW THE SCORE PLATE AND ITS HANGS.
        float signH = Mathf.Max(18f, H * 0.04f);
        float signW = Look.Bold.GetStringSize(SignLine, HorizontalAlignment.Center, -1,
            Mathf.RoundToInt(signH * 0.58f)).X + signH * 1.4f;
        _sign.Size = new Vector2(signW, signH);
        _sign.Position = new Vector2(scoreAt.GetCenter().X - signW / 2f, scoreAt.End.Y + _score.Hangs + signH * 0.12f);
        _sign.Visible = true;
        _sign.QueueRedraw();
        Vector2 tellSize = new Vector2(H * 1.2f, H * 0.05f);
        _status.Size = tellSize;
        // CENTRED ACROSS THE VIEW, ABOVE THE TOP OF MY HAND.
        _status.Position = new Vector2((Size.X - tellSize.X) / 2f, _layout.MyCard(0, 1).Position.Y - 34 - tellSize.Y - H * 0.135f);
        _status.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.034f));
        _status.Text = StatusLine();

        // AND WHERE EVERY CARD SITS RIGHT NOW.
        SettlePiles(seconds);

        // GESTURES, WORDS AND LIGHT COME LAST, SO THEY SEE THE POSITIONS AND STATE JUST SET.
        SettleGestures();
        LayWord();
        Light();
    }

    static void Put(CardSlot slot, Vector2 to, float angle, double seconds) => slot.MoveTo(to, angle, seconds);

    /// <summary>TELLS THE TABLE WHICH OF MY CARDS I HAVE PICKED TO LAY DOWN.</summary>
    void SayMyFour(List<Quamevel.Cards.Card> hand)
    {
        // ONLY A WIRED TABLE HEARS IT, AND ONLY WHILE I AM LAYING DOWN.
        if (_table is not ShelemWired wired || !MyLaying) return;
        // INDICES INTO THE HAND AS SHOWN, NOT CARDS. PICKS AT 0, 3 AND 7 BECOME "0 3 7", AND ONLY
        // A CHANGED STRING IS SENT. CLEAR FORGETS IT, SO THE NEXT DEAL SENDS AGAIN.
        var picked = hand.Select((c, i) => (c, i)).Where(p => _layingDown.Contains(p.c)).Select(p => p.i).ToArray();
        string said = string.Join(' ', picked);
        if (said == _liftSaid) return;
        _liftSaid = said;
        wired.Lift(picked);
    }

    string StatusLine()
    {
        // THE FIRST MATCH WINS: BIDDING, THEN LAYING DOWN OR CALLING, THEN NAMING THE HOKM WITH
        // THE FIRST CARD. OTHERWISE NOTHING.
        if (_busy || _table.Pending) return string.Empty;   // THE GLASS SAYS IT
        if (MyWord) return Words.T("your word");
        if (MyLaying) return _calling ? Words.T("make your call") : Words.T(_table.Rules.WidowSize > 4
            ? "pick six to lay down" : "pick four to lay down");
        if (MyTurn && _shownCall == Quamevel.Shelem.Core.Call.Hokm && _shownTrump is null)
            return Words.T("your first card names the hokm");
        return string.Empty;
    }

    void Light()
    {
        // SETS EACH OF MY SLOTS' PLAYABLE FLAG FROM THE SAME TEST HANDLIFT USES.
        foreach ((Quamevel.Cards.Card card, CardSlot slot) in _mine)
            slot.Playable = Playable(card);
    }

    /// <summary>
    /// WHILE LAYING DOWN, EVERY CARD IS PLAYABLE UNLESS I AM CALLING. OTHERWISE A CARD IS PLAYABLE
    /// ONLY ON MY TURN AND ONLY IF LEGAL.
    /// </summary>
    bool Playable(Quamevel.Cards.Card card) => MyLaying
        ? !_calling
        : MyTurn && V.Legal.Contains(card);

    /// <summary>
    /// TRUE ONCE THIS VIEW IS FREED OR OUT OF THE TREE. THE ASYNC WORK CHECKS IT AFTER EVERY AWAIT.
    /// </summary>
    bool Away => !GodotObject.IsInstanceValid(this) || !IsInsideTree();

    /// <summary>
    /// THE TIMER RUNS EVEN WHILE THE TREE IS PAUSED, AND IT FOLLOWS THE ENGINE TIME SCALE.
    /// </summary>
    SignalAwaiter Seconds(double seconds) =>
        ToSignal(GetTree().CreateTimer(seconds, processAlways: true, processInPhysics: false, ignoreTimeScale: false), SceneTreeTimer.SignalName.Timeout);

    CardSlot NewCard(Quamevel.Cards.Card card, Vector2 size, bool faceDown, bool mine)
    {
        // THE CENTRED PIVOT MAKES ROTATION TURN ABOUT THE CARD'S MIDDLE. ONLY MY CARDS CATCH THE
        // MOUSE AND GET THE TAP, THROW AND PICK-UP HANDLERS.
        CardSlot slot = new CardSlot
        {
            Card = card,
            Size = size,
            PivotOffset = size / 2f,
            FaceDown = faceDown,
            MouseFilter = mine ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore
        };
        if (mine)
        {
            slot.Tapped += OnTapped;
            slot.Thrown += OnThrown;
            slot.PickedUp += OnPickedUp;
        }
        _cards.AddChild(slot);
        return slot;
    }

    void Shake(CardSlot slot)
    {
        // A WIGGLE OF -6, +6, -4 PX AND BACK HOME, FOUR STEPS OF 0.05 S, 0.2 S IN ALL.
        Vector2 home = slot.Home;
        Tween t = CreateTween();
        t.TweenProperty(slot, "position", home + new Vector2(-6, 0), 0.05d);
        t.TweenProperty(slot, "position", home + new Vector2(6, 0), 0.05d);
        t.TweenProperty(slot, "position", home + new Vector2(-4, 0), 0.05d);
        t.TweenProperty(slot, "position", home, 0.05d);
    }

    /// <summary>TEARDOWN: FREES THE TABLE'S CARDS AND FORGETS WHAT THE
    /// LAST DEAL SHOWED.</summary>
    void Clear()
    {
        FlourishGathered();
        // EVERY SLOT IN EVERY LIST IS FREED BEFORE THE LISTS ARE EMPTIED, SO NONE IS LEFT ON
        // SCREEN.
        foreach (CardSlot slot in _mine.Values.Concat(_theirs.SelectMany(fan => fan))
            .Concat(_widow).Concat(_laid).Concat(_trick)) slot.QueueFree();
        ForgetTheThrow(); ForgetTheEarly(); ForgetTheRun(); _runPicking = false; _runSent = null;
        _mine.Clear(); foreach (List<CardSlot> fan in _theirs) fan.Clear(); _widow.Clear(); _laid.Clear(); _trick.Clear();
        ClearPiles();
        _layingDown.Clear();
        _theyLift = null; _liftSaid = null;
        _lifted = null;
        _calling = false; _calls.Visible = false;
        // SHOWN SCORES ARE NOT CLEARED HERE. DEALIN COPIES THEM FROM V.SCORES.
        Array.Clear(_said);
        Array.Clear(_shownTricks);
        _taken.Clear();
        _shownDeclarer = null; _shownCall = null; _shownTrump = null;
    }

    async void DealIn(bool caughtUp = false)
    {
        _busy = true;
        Clear();
        for (int t = 0; t < 2; t++) _shownScores[t] = V.Scores[t];
        Settle(0);
        // A CAUGHT-UP TABLE IS LAID AS IT STANDS, WITH NO DEAL ANIMATION.
        if (caughtUp) { LayAsItStands(); return; }

        bool first = !_seated;
        if (Tiles.On) await Wash(first);
        else
        {
            _seated = true;
            Sound.Play("shuffle");
            await Seconds(0.35);
        }
        if (Away) return;

        if (_wornBy is null)
        {
            // IN SCHOOL THE TABLE'S HAKEM IS TAKEN AS IS, EVEN NULL. ELSEWHERE A MISSING HAKEM
            // BECOMES THE SEAT AFTER THE DEALER. THE DEALER WEARS WHEN THERE IS STILL NO HAKEM.
            _hakem = _table.InSchool ? _table.Hakem : _table.Hakem ?? Quamevel.Shelem.Core.ShelemRules.Next(V.Dealer);
            Wear(_hakem ?? V.Dealer);
            Settle(0);
        }

        _dealingOut = true;
        _handSorted = false;
        _arrived.Clear();
        IReadOnlyList<Quamevel.Cards.Card> hand = V.Hand;
        // DEALING STARTS AT THE SEAT AFTER THE DEALER. NEXT WALKS V.HAND IN ORDER FOR MY OWN
        // CARDS.
        int seat = Quamevel.Shelem.Core.ShelemRules.Next(V.Dealer), next = 0;
        for (int i = 0; i < 48; i++)
        {
            bool mine = seat == _table.Me;
            CardSlot slot;
            if (mine)
            {
                slot = NewCard(hand[next], CardSize, false, true);
                _mine[hand[next]] = slot;
                _arrived.Add(hand[next++]);
            }
            else
            {
                slot = NewCard(default, BackSize(seat), true, false);
                _theirs[seat].Add(slot);
            }
            OffThePack(slot, mine);
            // FOUR CARDS GO TO A SEAT BEFORE THE DEAL MOVES ON, SINCE I = 3, 7 ... END A SEAT.
            // EVERY 16 CARDS ENDS A PASS ROUND ALL FOUR. 48 CARDS MAKE THREE PASSES, 12 CARDS
            // EACH.
            bool chairDone = i % 4 == 3, shift = i % 16 == 15;
            await Seconds(DealFlight.After(chairDone, shift));
            if (Away) return;
            // THE SEAT ADVANCES ONLY AFTER THE WAIT, SO THE FOURTH CARD STILL LANDS AT THE SAME
            // SEAT.
            if (chairDone) seat = Quamevel.Shelem.Core.ShelemRules.Next(seat);
        }
        for (int i = 0; i < _table.Rules.WidowSize; i++)
        {
            CardSlot slot = NewCard(default, WidowCard, true, false);
            _widow.Add(slot);
            OffThePack(slot, false);
            await Seconds(0.13d);
            if (Away) return;
        }

        await Seconds(0.42d);
        if (Away) return;
        _ceremony.Clear();
        _dealingOut = false;

        // UNDER AN AUTOPLAYER THE HAND IS SORTED TOO.
        _handSorted = Session.Sorting.AfterDeal || _table.Autoplay;

        _busy = false;
        Sound.Play("tap");
        _asking = V.NextBid;
        // A SHORT SETTLE ANIMATES THE HAND FROM ARRIVAL ORDER INTO ITS FINAL ORDER.
        Settle(0.2d);
    }
}
