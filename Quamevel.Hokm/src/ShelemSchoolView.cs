/*
 * Runs a Godot screen for Shelem lessons. On ready it sets the table layout flags and stacks three
 * layers: cloth, cards, and a top layer holding the buttons, seat plates, score plate, sign, ink
 * overlay and voice key. It then picks a lesson and can fast-forward to a given step. Begin loads
 * a lesson's steps, ShowStep lays out and voices the current one, and Advance and Next move
 * through steps and lessons. Settle is the one place that positions every card and plate from the
 * shared lists and marks which cards are playable.
 */
using System;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Shelem.Core;
using Call = Quamevel.Hokm.Core.Call;

namespace Quamevel.Hokm;

/// <summary>
/// صحنهٔ درسِ شلم. هر درس دستی را می‌چیند و استاد گام به گام آن را می‌گوید.
/// </summary>
public partial class ShelemSchoolView : Control
{
    #region Tables of A Hand Spoken
    /// <summary>
    /// Hands are written as space-separated card codes; Deal splits on spaces and parses each token
    /// with Card.Parse. The name gives the token count, and the two joker hands start with JR.
    /// </summary>
    private const string Twelve = "AS 10D 5C KH 9S 7D QC 3H 2S JD 6C 4H";
    private const string Hearts = "AH KH 9H 6H 3H QS 7D 2C JD 8S 4C 5D";
    private const string BeforeTheWidow = "AS KS 9S 6S 3S QH 7D 2C JD 8H 4C 5D";
    private const string Sixteen = "AS KS 9S 6S 3S QH 7D 2C JD 8H 4C 5D 10H 6H KC 2D";
    private const string JokerTwelve = "JR AS 10D 5C KH 9S 7D QC 3H 2S JD 6C";
    private const string Eighteen = "JR AS KS 9S 6S 3S QH 7D 2C JD 8H 4C 5D 10H 6H KC 2D 8C";
    #endregion

    #region Our Things
    private TableLayout _layout;
    private Control _cards;
    private Control _top;
    private Drawn _ink;
    private Button _key;
    private Drawn _ring;
    /// <summary>
    /// One-based lesson number; lesson 10 switches Rules to the joker rules.
    /// </summary>
    private int _lesson;
    /// <summary>
    /// Index into _steps; once it reaches the step count there is no current step.
    /// </summary>
    private int _at;
    private Control _row;
    private Button _exit, _again, _skip;
    private Label _title;
    private Button _lay;
    /// <summary>
    /// Seat that gets the hakem mark on its plate, or null for none.
    /// </summary>
    private int? _crown;
    private HokmPlate _score;
    private Drawn _sign;
    private int _bid;
    private Suit? _hokm;
    private Call _round;
    private string _sum;
    private (int Bid, int Us, int Them)? _board;
    private int _asking;
    private int _lowest;
    /// <summary>
    /// Seat whose plate is highlighted, unless the lesson is resting.
    /// </summary>
    private int _turn;
    /// <summary>
    /// The hand card drawn raised by a fifth of a card height.
    /// </summary>
    private CardSlot _lifted;
    private string _aside;
    private double _asideLeft;
    /// <summary>
    /// While true, turn highlights and card play are off and "start over" is ignored.
    /// </summary>
    private bool _resting;
    /// <summary>
    /// Set to 1.8 by Begin and zeroed when jumping straight to a step.
    /// </summary>
    private double _banner;
    private int _demo;

    /// <summary>
    /// Lesson asked for by whoever opens this scene; _Ready reads it and resets it to 0.
    /// </summary>
    public static int Opening { get; set; }
    #endregion

    #region Lay Out
    private float W => Size.X;
    private float H => Size.Y;
    private Vector2 CardSize => _layout.Card;
    private Vector2 Middle => _layout.TableCentre;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // These static flags are set before the layout is computed, and Dress reads Tiles.On right
        // after.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.People = false;
        TableLayout.Rooftop = false;
        TableLayout.Corners = false;
        TableLayout.Seated = false;
        TableLayout.FromChair = false;
        _layout = TableLayout.Of(this, false);

        Dress();
        _cards = Layer();
        _top = Layer();
        _top.ZIndex = 30;
        // The ink overlay repaints through DrawOver whenever it is queued for redraw.
        _ink = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Paint = (on, _) => DrawOver(on) };
        _ink.SetAnchorsPreset(LayoutPreset.FullRect);
        _top.AddChild(_ink);
        _key = ShelemVoice.Of.Key();
        _top.AddChild(_key);
        Furnish();
        // Later children draw on top, so the ink and then the key are moved behind everything
        // Furnish added; this leaves the key topmost.
        _top.MoveChild(_ink, -1);
        _top.MoveChild(_key, -1);

        var opening = Opening;
        var at = Array.IndexOf(Launch.Said, "--shelem-school");
        // A "--shelem-school N" launch argument overrides Opening when N parses as an integer.
        if (at >= 0 && at + 1 < Launch.Said.Length && int.TryParse(Launch.Said[at + 1], out var chosen)) opening = chosen;
        // Reset so a later visit does not reuse this choice.
        Opening = 0;
        // Opening 9 means the full round; the scene change is deferred until after _Ready returns,
        // and the rest of the setup is skipped.
        if (opening == 9) { Callable.From(() => ShelemSchool.PlayTheRound(GetTree())).CallDeferred(); return; }
        var next = ShelemSchool.Next();
        // Openings 1 to 8 and 10 are used as given. Otherwise the next unfinished lesson is used,
        // kept if it is 10 and capped at 8. For example, opening 0 with Next() returning 9 starts
        // lesson 8.
        Begin(opening >= 1 && (opening <= 8 || opening == 10) ? opening : next == 10 ? next : Math.Min(next, 8));
        var to = Array.IndexOf(Launch.Said, "--step");
        // "--step N" replays each earlier step: it shows the step, runs its Answer if that is an
        // Act, and invokes After, so the table matches having played them. For example, N = 3
        // replays indices 0 and 1 and then shows index 2.
        if (to >= 0 && to + 1 < Launch.Said.Length && int.TryParse(Launch.Said[to + 1], out var step) && step >= 1 && step <= _steps.Count)
        {
            for (var i = 0; i < step - 1; i++) { _at = i; ShowStep(); if (_steps[i].Answer is Act why) Do(why); _steps[i].After?.Invoke(); }
            _at = step - 1; _banner = 0;
            ShowStep();
        }
        // On resize the layout is rebuilt and everything is placed again.
        Resized += () => { _layout = TableLayout.Of(this, false); LayOut(); };
        GoBack.On(this, () => { Leave(); return true; });
        Shot.Take(this, Launch.Said);
        Sound.Wake();
        Sound.Music(null);
        // The voice is silenced when this view leaves the tree.
        TreeExiting += ShelemVoice.Hush;
    }

    /// <summary>
    /// Layers fill the view and let clicks through; each one is added last, so it draws over
    /// earlier ones.
    /// </summary>
    private Control Layer() { var on = new Control { MouseFilter = MouseFilterEnum.Ignore }; on.SetAnchorsPreset(LayoutPreset.FullRect); AddChild(on); return on; }

    /// <summary>فرشِ میز، مثل خود میز. هر درس همین را به روی خود می‌گیرد.</summary>
    private void Dress()
    {
        // Without tiles nothing is added and _ring stays null; _Draw paints plain cloth instead.
        if (!Tiles.On) return;
        var to = Layer();
        var table = Tables.Worn("turquoise", "");
        var fellows = Tables.Ground(table);
        if (fellows != null) to.AddChild(new TextureRect { Texture = fellows, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore, AnchorRight = 1, AnchorBottom = 1 });
        var veil = Tables.Veil(table);
        if (veil is Color tone) { var wash = new ColorRect { Color = tone, MouseFilter = MouseFilterEnum.Ignore }; wash.SetAnchorsPreset(LayoutPreset.FullRect); to.AddChild(wash); }
        _ring = new Drawn { MouseFilter = MouseFilterEnum.Ignore };
        // The ring is drawn into whatever size LayOut gives _ring.
        _ring.Paint = (canvas, size) => Tables.DrawRing(canvas, table, new Rect2(Vector2.Zero, size), null, null, true, 0);
        to.AddChild(_ring);
    }

    public override void _Draw()
    {
        if (Tiles.On) return;
        Look.DrawCloth(this, Size);
        Look.DrawVignette(this, Size);
    }

    private void Furnish()
    {
        _exit = Kit.Back(H, _layout.Safe, Leave, "the door");
        _top.AddChild(_exit);
        // The title sits just right of the exit button, on the same top edge.
        _title = Look.Text("", new Rect2(_exit.Position.X + _exit.Size.X + H * 0.025f, _exit.Position.Y, W * 0.3f, H * 0.06f), Mathf.RoundToInt(H * 0.034f), OnTable, HorizontalAlignment.Left, VerticalAlignment.Top, Look.Bold);
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        _top.AddChild(_title);

        _again = Enamel("start over", Kit.Kind.Plain);
        // Ignored while resting; otherwise the current lesson restarts from its first step.
        _again.Pressed += () => { if (!_resting) Begin(_lesson); };
        _top.AddChild(_again);
        _skip = Enamel("next lesson", Kit.Kind.Main);
        // Passes false, so skipping does not record the lesson as finished.
        _skip.Pressed += () => Next(false);
        _top.AddChild(_skip);

        var kings = School.Kings;
        // Index 0 is the learner's own seat (IsMe), and the names follow seat order.
        var names = new[] { "Iraj", "Tur", "Fereydun", "Salm" };
        var court = Thrones.Worn("mace");
        for (var i = 0; i < 4; i++)
        {
            var plate = new SeatPlate
            {
                Seat = (Seat)i,
                IsMe = i == 0,
                PlayerName = names[i],
                OnTiles = TableLayout.Tiles,
                OnCloth = TableLayout.Cloth,
                MouseFilter = MouseFilterEnum.Ignore,
                Avatar = School.KingFace(kings[i]),
                Wears = names[i],
                Court = court,
                FaceKept = (i == 1 || i == 3 ? 1.0f : 0.9f) * Thrones.Fits(court),
                SaidLetters = _layout.SaidSize,
                PivotOffset = Vector2.Zero
            };
            _plates[i] = plate;
            _top.AddChild(plate);
        }

        _score = new HokmPlate { OnTiles = TableLayout.Tiles, WeAreRed = true };
        _top.AddChild(_score);

        _sign = new Drawn
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Paint = DrawSign
        };
        _top.AddChild(_sign);

        _row = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _top.AddChild(_row);

        LayOut();
    }

    private Button Enamel(string line, Kit.Kind kind)
    {
        var size = Mathf.RoundToInt(H * 0.03f);
        var width = Look.Bold.GetStringSize(Words.T(line), alignment: HorizontalAlignment.Left, fontSize: size).X;
        // The width is the larger of 0.2H and the text width plus 0.14H. For example, with H =
        // 1000 and text 100 wide, max(200, 240) gives 240.
        return Kit.Button(line, new Vector2(Mathf.Max(H * 0.2f, width + H * 0.14f), H * 0.072f), size, kind);
    }

    private void LayOut()
    {
        if (_ring != null)
        {
            _ring.Position = _layout.TableCentre - _layout.TableAxes;
            _ring.Size = _layout.TableAxes * 2;
            _ring.QueueRedraw();
        }

        var safe = _layout.RoundButton;
        _again.Position = new Vector2(_exit.Position.X, _title.Position.Y + H * 0.1f);
        _skip.Position = _again.Position + new Vector2(_again.Size.X + safe * 0.25f, 0);
        // If "next lesson" would reach the top seat's plate, it drops below "start over" instead.
        if (_skip.Position.X + _skip.Size.X > _layout.Plate(2).Position.X)
            _skip.Position = _again.Position + new Vector2(0, _again.Size.Y + safe * 0.2f);

        var pt = H * 0.46f;
        // The score plate is 0.46H wide and keeps a 1400 by 292 aspect.
        _score.Size = new Vector2(pt, pt * 292f / 1400f);
        _score.Position = new Vector2(_exit.Position.X, _again.Position.Y + _again.Size.Y + H * 0.012f);
        
        // Zero seconds places everything at once, without gliding.
        Settle(0);
        _ink.QueueRedraw();
    }

    /// <summary>پشتِ هر نفری که حریف است، یک‌دست و با رفتاری یکسان.</summary>
    private Vector2 BackSize(int place) => _layout.TheirCard(place, 0, 1).Size;

    /// <summary>
    /// Side seats 1 and 3 are pushed down by 0.07H; seats 0 and 2 use the layout plate as is.
    /// </summary>
    private Rect2 Seat(int place) { var on = _layout.Plate(place); return place is 1 or 3 ? new Rect2(on.Position + new Vector2(0, H * 0.07f), on.Size) : on; }

    /// <summary>
    /// Opponent backs overlap so that each one shows a fifth of a card width; the fan width is one
    /// back plus that step per extra card. Seat 1 fans to the left of its plate, seat 2 is centred
    /// under it, and seat 3 fans to the right. For example, a back 50 wide with 4 cards gives a
    /// step of 10 and a width of 80.
    /// </summary>
    private Vector2 TheirHome(int place, int i, int count)
    {
        var back = BackSize(place);
        var seat = Seat(place);
        var step = back.X * 0.2f;
        var width = back.X + step * (count - 1);
        return place switch
        {
            1 => new Vector2(seat.Position.X - H * 0.02f - width + i * step, seat.GetCenter().Y - back.Y / 2),
            2 => new Vector2(seat.GetCenter().X - width / 2 + i * step, seat.End.Y + H * 0.005f),
            _ => new Vector2(seat.End.X + H * 0.02f + i * step, seat.GetCenter().Y - back.Y / 2)
        };
    }

    private ShelemRules Rules => _lesson == 10 ? ShelemRules.WithJokers : ShelemRules.House;
    /// <summary>
    /// Widow cards shrink to 0.68 of a card when the widow holds more than four, otherwise 0.8.
    /// </summary>
    private Vector2 WidowCard => CardSize * (Rules.WidowSize > 4 ? 0.68f : 0.8f);
    /// <summary>
    /// The widow row is centred on the table. Slot i is offset by (i − size/2) card widths times
    /// 1.08, plus a small nudge; with 4 cards the offsets run −2, −1, 0 and 1.
    /// </summary>
    private Vector2 WidowHome(int i) => Middle + new Vector2((i - Rules.WidowSize / 2f) * WidowCard.X * 1.08f + WidowCard.X * 0.04f, -WidowCard.Y / 2);
    /// <summary>
    /// Each laid card is aimed at the slot just after the last kept card, whatever its index.
    /// </summary>
    private Vector2 LaidHome(int i) => KeptHome(_kept.Count);

    /// <summary>همه به جایگاهِ خود می‌روند و تاج و امتیاز نشان داده می‌شود.</summary>
    private void Settle(double seconds)
    {
        for (var i = 0; i < _hand.Count; i++)
        {
            var slot = _hand[i];
            var where = _layout.MyCard(i, _hand.Count).Position;
            // The lifted card and cards being laid down sit a fifth of a card height higher.
            if (slot == _lifted || _layingDown.Contains(slot)) where.Y -= CardSize.Y * 0.2f;
            slot.Home = where;
            slot.HomeAngle = _layout.MyCardAngle(i, _hand.Count);
            // ZIndex follows hand order, so each card overlaps the one before it.
            slot.ZIndex = i;
            // A card being dragged still gets its home updated but is not pulled back.
            if (!slot.Dragging) Glide(slot, where, seconds, slot.HomeAngle);
        }
        // Moving every hand card to the end of its parent keeps the hand drawn above other cards
        // in the same layer.
        foreach (var card in _hand) card.GetParent().MoveChild(card, -1);
        for (var place = 1; place < 4; place++)
        {
            var theirs = _theirs[place];
            // Backs still landing are left to finish their own motion.
            for (var i = 0; i < theirs.Count; i++) if (!theirs[i].Landing) Glide(theirs[i], TheirHome(place, i, theirs.Count), seconds);
        }
        for (var i = 0; i < _widow.Count; i++) Glide(_widow[i], WidowHome(i), seconds);
        for (var i = 0; i < _laid.Count; i++) Glide(_laid[i], LaidHome(i), seconds);
        // Kept cards snap into place without gliding.
        for (var i = 0; i < _kept.Count; i++) _kept[i].Position = KeptHome(i);
        for (var place = 0; place < 4; place++)
        {
            var plate = _plates[place];
            var seat = Seat(place);
            plate.Position = seat.Position;
            plate.Size = seat.Size;
            plate.IsTurn = place == _turn && !_resting;
            plate.IsHakem = _crown == place;
            plate.QueueRedraw();
        }
        _score.Score = (_points[0], _points[1], _taken[0], _taken[1]);
        _score.Trump = _hokm;
        _score.Round = _round;
        _score.QueueRedraw();
        var em = Mathf.Max(18f, H * 0.04f);
        // The sign shows only once a bid exists. Its width is the SignLine text at 0.58 em plus
        // 1.4 em of padding, and em is never under 18.
        _sign.Visible = _bid > 0;
        _sign.Size = new Vector2(Look.Bold.GetStringSize(SignLine, alignment: HorizontalAlignment.Left, fontSize: Mathf.RoundToInt(em * 0.58f)).X + em * 1.4f, em);
        _sign.Position = new Vector2(_score.Position.X + _score.Size.X + H * 0.012f, _score.Position.Y + (_score.Size.Y - em) / 2);
        _sign.QueueRedraw();
        var step = Current;
        var interactive = step?.Judge != null && !_resting;
        foreach (var card in _hand)
        {
            // A card is playable only when the step has a Judge, the lesson is not resting, the
            // step is neither bidding nor asking for Numbers, and Can accepts the card; a null Can
            // accepts every card.
            card.Playable = interactive && !step.Bidding && step.Numbers == null && (step.Can?.Invoke(card.Card) ?? true);
            card.Lifted = card == _lifted;
            card.Repaint();
        }
        _ink.QueueRedraw();
    }

    private static void Glide(CardSlot slot, Vector2 to, double seconds, float angle = 0)
    {
        // Zero or negative seconds stops any glide and snaps position and rotation at once.
        if (seconds <= 0) { slot.Settle(); slot.Position = to; slot.Rotation = angle; return; }
        slot.GlideTo(to, angle, seconds, true);
    }
    #endregion

    #region The Lesson
    private Step Current => _at < _steps.Count ? _steps[_at] : null;

    private void Begin(int lesson, bool after = false)
    {
        _lesson = lesson;
        _steps = Lesson(lesson);
        _at = 0;
        // Each new lesson resets the banner timer, the trump, the round call, the bid, the scores,
        // the taken counts and the hakem mark.
        _banner = 1.8;
        _hokm = null;
        _round = Core.Call.Hokm;
        _bid = 0;
        Array.Clear(_points);
        Array.Clear(_taken);
        _crown = null;
        // Lesson numbers are one-based, so the title is taken from index lesson − 1.
        _title.Text = Words.N(lesson) + ".  " + Words.T(ShelemSchool.Lessons[lesson - 1]);
        var room = Mathf.Min(_title.Size.X, _layout.Plate(2).Position.X - _title.Position.X - H * 0.01f);
        // The title font is shrunk until the text fits before the top seat's plate.
        _title.AddThemeFontSizeOverride("font_size", Look.Fits(Look.Bold, _title.Text, Mathf.RoundToInt(H * 0.034f), room));
        // The start sound waits 1.2 seconds after a finished lesson, so it does not clash with the
        // completion sound.
        Sound.Later("school-begin", after ? 1.2 : 0);
        ShowStep();
    }

    /// <summary>هر کارتی را بار دیگر بچیند و استاد را دوباره به سخن برد.</summary>
    private void ShowStep()
    {
        _aside = null;
        _resting = false;
        _demo++;
        ClearSpread();
        // Won marks left from an earlier showing are cleared from the trick cards.
        foreach (var (_, card) in _trick) { card.Won = false; card.Repaint(); }
        var step = Current;
        if (step != null)
        {
            // The lift is dropped before Lay runs, so a step starts with no raised card.
            _lifted = null;
            step.Lay?.Invoke();
            ShelemVoice.Say(step.Line);
            LayRow(step);
        }
        // Cards glide over 0.25 seconds into the places the step set up.
        Settle(0.25);
    }

    private void Advance()
    {
        _at++;
        // Passing the last step finishes the lesson.
        if (_at >= _steps.Count) { Next(true); return; }
        ShowStep();
    }

    private void Next(bool finish)
    {
        if (finish)
        {
            ShelemSchool.Finish(_lesson);
            Sound.Play("school-done");
        }
        // Lesson 10 goes back to the door, and lessons 8 and above go on to the full round.
        // Otherwise the next lesson begins; for example, finishing lesson 3 starts lesson 4 with
        // its start sound delayed.
        if (_lesson == 10) { Leave(); return; }
        if (_lesson >= 8) { ShelemSchool.PlayTheRound(GetTree()); return; } // بعد از درس‌های کار، بازی می‌شود
        Begin(_lesson + 1, finish);
    }

    private void Leave() => GetTree().ChangeSceneToFile("res://scenes/Door.tscn");
    #endregion

    #region A Hand on the Table
    private static Card C(string text) => Card.Parse(text);

    // دست پخش می‌شود
    private void Deal(string hand, int backs = 0)
    {
        // Deal starts from an empty table.
        Clear();
        foreach (var text in hand.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            _hand.Add(NewCard(C(text), CardSize, true));
        for (var place = 1; place < 4; place++)
            for (var i = 0; i < backs; i++) _theirs[place].Add(Back(place));
        // Settle(0) sets each card's home first; each card then starts 0.04H lower and transparent
        // and tweens up into place while fading in.
        Settle(0);
        foreach (var card in _hand.Concat(_theirs.SelectMany(fan => fan)))
        {
            var to = card.Position; card.Position = to + new Vector2(0, H * 0.04f);
            card.Modulate = new Color(1, 1, 1, 0);
            var tween = card.CreateTween();
            tween.TweenProperty(card, "modulate:a", 1f, 0.2);
            tween.Parallel().TweenProperty(card, "position", to, 0.25)
                 .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        }
        Sound.Play("deal");
    }

    private void Clear()
    {
        ClearSpread();
        // Every card node in every pile is freed before the lists are emptied, so no node outlives
        // its list.
        foreach (var card in _hand.Concat(_theirs.SelectMany(fan => fan)).Concat(_trick.Select(one => one.Item2))
                                  .Concat(_widow).Concat(_laid).Concat(_kept))
            card.QueueFree();
        _kept.Clear();
        _hand.Clear();
        foreach (var fan in _theirs) fan.Clear();
        _trick.Clear();
        _widow.Clear();
        _laid.Clear();
        _layingDown.Clear();
        _lifted = null;
        _sum = null;
        _board = null;
        // The turn goes back to seat 0 and the recorded calls are cleared.
        _turn = 0;
        Array.Clear(_said);
    }

    private CardSlot NewCard(Card card, Vector2 size, bool mine, bool faceDown = false)
    {
        var slot = new CardSlot
        {
            Card = card,
            Size = size,
            PivotOffset = size / 2,
            FaceDown = faceDown,
            MouseFilter = mine ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore
        };
        // Only the learner's cards stop the mouse and get tap and throw handlers.
        if (mine)
        {
            slot.Tapped += _ => OnTapped(slot);
            slot.Thrown += (_, carry, velocity) => OnThrown(slot, carry, velocity);
        }
        _cards.AddChild(slot);
        return slot;
    }

    /// <summary>
    /// An opponent back is a face-down default card sized for that seat.
    /// </summary>
    private CardSlot Back(int place) => NewCard(default, BackSize(place), false, true);
    /// <summary>کف نخورده.</summary>
    private string LaidForMe => Rules.WidowSize <= 4 ? "10H 2C 7D 2D" : "10H 2C 7D 2D 4C 8C";
    #endregion
}
