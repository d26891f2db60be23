/*
 * Teaches the card game hokm on a full-screen table, one lesson at a time, with spoken lines and
 * cards the learner must tap or drag. Open adds one instance to the root window. _Ready builds the
 * layout, the four seat plates, the buttons, a drawing layer and the voice key, then starts a
 * lesson chosen by launch flags or by School.Next. Begin turns a lesson number into a list of Step
 * records and schedules NextStep after a banner delay. NextStep lays out the table for each step,
 * says its line, and at the end of the list records the lesson as finished and begins the next.
 * Each lesson builder shares local counters and slot arrays between its steps' Lay, Tap and Named
 * closures, and Tap answers with Keep, Wrong or Done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

/// <summary>«میز آموزش» — قاعده‌های حکم، گام‌به‌گام و با صدا.</summary>
public partial class SchoolView : Control
{
    /// <summary>بازشدن آموزش.</summary>
    public static void Open(Node from)
    {
        // The school attaches to the root window, not to the caller, so it covers the whole screen
        // whatever scene opened it.
        Window room = from.GetTree().Root;
        // An instance that is already queued for deletion, such as one fading out in Leave, does
        // not block a new one from opening.
        if (room.GetChildren().OfType<SchoolView>().Any(school => !school.IsQueuedForDeletion())) return;
        // The add is deferred to idle time, so it doesn't run while the tree is still busy with
        // the caller's own processing.
        room.CallDeferred(Node.MethodName.AddChild, new SchoolView());
    }

    /// <summary>میزچینی.</summary>
    private TableLayout _layout = null!;
    /// <summary>بستر جایگاه‌ها.</summary>
    private Control _board = null!;
    /// <summary>تختهٔ نقاشی روی میز.</summary>
    private Drawn _ink = null!;
    /// <summary>دکمه‌ی خروج.</summary>
    private Button _exit = null!;
    /// <summary>دکمه‌ی واژگان.</summary>
    private Button _wordsButton = null!;
    /// <summary>دکمه‌ی ازاول.</summary>
    private Button _again = null!;
    /// <summary>دکمه‌ی درس بعدی.</summary>
    private Button _skip = null!;
    /// <summary>دکمه‌ی صدای آموزش.</summary>
    private Button _key = null!;
    /// <summary>نام درس.</summary>
    private Label _title = null!;

    /// <summary>درس درحال تدریس.</summary>
    private int _lesson;
    /// <summary>شماره‌ی گام فعلی (صفر-پایه).</summary>
    private int _at;
    /// <summary>نقاشیِ افزوده روی میز.</summary>
    private Action<CanvasItem>? _extra;
    /// <summary>نوشته‌ی کنار میز.</summary>
    private string? _aside;
    /// <summary>تا چند پیکسل به چپ.</summary>
    private double _asideLeft;
    /// <summary>شمارشِ مکث.</summary>
    private double _pause;
    /// <summary>آنچه پس از مکث رخ می‌دهد.</summary>
    private Action? _afterPause;
    /// <summary>واژه‌نامه بازاست.</summary>
    private bool _wordsOpen;
    /// <summary>بیرون می‌رویم.</summary>
    private bool _leaving;
    /// <summary>زمانِ نمایشِ نامِ درس پیش از گام نخست.</summary>
    private double _banner;
    /// <summary>خالِ حکم.</summary>
    private Suit? _trump;
    /// <summary>دست‌های ما.</summary>
    private int _ours;
    /// <summary>دست‌های حریف.</summary>
    private int _theirs;
    /// <summary>دورهای بُرده‌ی ما.</summary>
    private int _roundsOurs;
    /// <summary>دورهای بُرده‌ی حریف.</summary>
    private int _roundsTheirs;

    /// <summary>کارتی که کشیده می‌شود.</summary>
    private CardSlot? _carried;
    /// <summary>جای گرفتنِ کارت.</summary>
    private Vector2 _grip;
    /// <summary>رسیدنِ کارت به جایش.</summary>
    private bool _carryDone;
    /// <summary>مکث پس از رسیدن.</summary>
    private double _carryWait;
    /// <summary>کارتی که نشانه رفته.</summary>
    private CardSlot? _pointed;
    /// <summary>جای همان کارت.</summary>
    private int _pointedPlace;
    /// <summary>آیا همان کارت هاله‌ی سبز گرفته.</summary>
    private bool _pointedGlowed;
    /// <summary>زمانِ نشانه‌رفتن.</summary>
    private ulong _pointedAt;

    /// <summary>نشانِ روشنِ حکم.</summary>
    private const string LitHokm = "hokm";
    /// <summary>نشانِ روشنِ حریف.</summary>
    private const string LitTheirs = "theirs";

    /// <summary>یافتنِ چیزی که نوشته‌ی کنار میز نامش را برده.</summary>
    private Func<string, object?>? _asideNamed;

    /// <summary>آنچه اکنون روشن است.</summary>
    private object? _shown;
    /// <summary>زمانِ روشن شدنش.</summary>
    private ulong _shownAt;
    /// <summary>آیا هنگامِ روشن شدن نوبت بود.</summary>
    private bool _shownWasTurn;

    /// <summary>شمارشِ بیکاری.</summary>
    private double _idle;

    /// <inheritdoc />
    public override void _Ready()
    {
        Kit.DressScrollbars();
        GoBack.On(this, () =>
        {
            // The back action closes the open word book first, and leaves the school only when the
            // book is already closed.
            if (_wordsOpen) _wordsOpen = false; else Leave();  // back: the word book first, then the table
            QueueRedraw();
            return true;
        });

        // The view fills the viewport, and the Stop filter keeps clicks from reaching the controls
        // beneath it.
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        MouseFilter = MouseFilterEnum.Stop;

        SetMeta(Reach.Anywhere, true);
        ZIndex = 50;

        // These settings are static on TableLayout, so they are set before the layout is taken on
        // the next line and they stay set after this view is gone.
        TableLayout.Tiles = Tiles.On;
        TableLayout.Cloth = true;
        TableLayout.People = false;
        TableLayout.Rooftop = false;
        TableLayout.Corners = false;
        TableLayout.Seated = false;

        _layout = TableLayout.Of(this, false);

        _board = new Control { MouseFilter = MouseFilterEnum.Ignore, Size = Size };
        AddChild(_board);

        string[] names = { "Iraj", "Tur", "Fereydun", "Salm" };
        string mace = Thrones.Worn("mace");
        // Place 0 is the learner, and the rest follow the Seats order. FaceKept gives the side
        // places 1 and 3 the full factor and the top and bottom places 0.9 of it, each times
        // Thrones.Fits(mace).
        for (int place = 0; place < 4; place++)
        {
            SeatPlate plate = new()
            {
                PlayerName = names[place], IsMe = place == 0, IsBot = false,
                OnTiles = TableLayout.Tiles, OnCloth = true,
                Avatar = School.KingFace(School.Kings[place]), Wears = names[place], Court = mace,
                FaceKept = (place is 1 or 3 ? 1f : .9f) * Thrones.Fits(mace),
            };
            _plates[place] = plate;
            plate.Position = _layout.Plate(place).Position;
            plate.Size = _layout.Plate(place).Size;
            _board.AddChild(plate);
            // Plates ignore the mouse, so taps on a seat are not swallowed by the plate.
            plate.MouseFilter = MouseFilterEnum.Ignore;
        }

        float round = _layout.RoundButton;
        _exit = Kit.Back(_layout.Height, _layout.Safe, Leave, "the door");
        AddChild(_exit);
        // The title sits just right of the exit button, with a gap of 2.5% of the table height, in
        // a box 30% of the width by 6% of the height, with a base font of 3.4% of the height.
        _title = Look.Text(string.Empty, new Rect2(_exit.Position.X + _exit.Size.X + _layout.Height * .025f,
            _exit.Position.Y, _layout.Width * .3f, _layout.Height * .06f), Mathf.RoundToInt(_layout.Height * .034f),
            OnTable, HorizontalAlignment.Left, VerticalAlignment.Top, Look.Bold);   // the lesson's title; sized per lesson in Begin
        _title.HorizontalAlignment = HorizontalAlignment.Left;
        AddChild(_title);

        _wordsButton = Enamel("words we use", Kit.Kind.Plain);
        Vector2 wordsSize = _wordsButton.Size;
        // This places the words button at the bottom right, inside the safe margin and lifted off
        // the edge by a fraction of the round button size.
        _wordsButton.Position = new Vector2(_layout.Width - _layout.Safe - wordsSize.X - round * .3f,
            _layout.Height - wordsSize.Y - round * .35f);
        _wordsButton.Pressed += () => { _wordsOpen = true; QueueRedraw(); };
        AddChild(_wordsButton);

        _again = Enamel("start over", Kit.Kind.Plain);
        // "Start over" sits under the exit button, one tenth of the table height below the title's
        // top.
        _again.Position = new Vector2(_exit.Position.X, _title.Position.Y + _layout.Height * .1f);
        _again.Pressed += Again;
        AddChild(_again);

        _skip = Enamel("next lesson", Kit.Kind.Main);
        _skip.Position = _again.Position + new Vector2(_again.Size.X + round * .25f, 0f);
        // If "next lesson" beside "start over" would reach the top plate, it drops below "start
        // over" instead of overlapping the plate.
        if (_skip.Position.X + _skip.Size.X > Seat(2).Position.X) _skip.Position = _again.Position + new Vector2(0f, _again.Size.Y + round * .2f);
        _skip.Pressed += Skip;
        AddChild(_skip);

        // The ink layer is added after the board and its plates, so what DrawOver paints shows
        // above the seats.
        _ink = new Drawn { MouseFilter = MouseFilterEnum.Ignore, Size = Size, Paint = (on, _) => DrawOver(on) };
        AddChild(_ink);

        Sound.Music(null);
        _key = SchoolVoice.Key();
        // Pressing the voice key runs the same Stirred call that NextStep makes on every step.
        _key.Pressed += Stirred;
        AddChild(_key);

        // The view starts fully transparent and tweens its modulate to white over 0.15 s.
        Modulate = new Color(1, 1, 1, 0);   // fade like the other small dialogs
        CreateTween().TweenProperty(this, "modulate", Colors.White, .15f);

        // Launch flags for local checking: --school N begins at lesson N, and then --step N walks N steps of it.
        // Ignored otherwise.
        string[] flags = Launch.Said;
        int school = Array.IndexOf(flags, "--school");
        // Only lessons 1 to 9 are taken from the flag, and a missing or non-numeric value falls
        // through to the usual choice below.
        if (school >= 0 && int.TryParse(flags.ElementAtOrDefault(school + 1), out int chosen) && chosen is >= 1 and <= 9)
        {
            Begin(chosen);
            int at = Array.IndexOf(flags, "--step");
            if (at >= 0 && int.TryParse(flags.ElementAtOrDefault(at + 1), out int steps))
            {
                // This zeroes the banner time and any pending pause, so the walked steps are not
                // held back.
                _banner = _pause = 0; _afterPause = null;   // no pausing
                // The loop calls NextStep steps + 1 times, because the first call moves from -1 to
                // step 0. For example, --step 2 ends on the third step. It stops early once the
                // lesson ends, because NextStep then begins the next lesson and _lesson changes.
                for (int again = 0; again <= steps && _lesson == chosen; again++) NextStep();
            }
        }
        else
        {
            // A zero or negative answer from School.Next falls back to lesson 1.
            int next = School.Next();
            Begin(next > 0 ? next : 1);
        }
    }

    /// <summary>دکمه‌ای به پهنای نوشته‌اش.</summary>
    private Button Enamel(string line, Kit.Kind kind)
    {
        // The font is 3% of the table height, and the width is the bold text's width plus 14% of
        // the height, never less than 20%. For a height of 1000 that gives a 30 px font and a
        // button 72 px tall, and a 100 px text makes it 240 px wide.
        float height = _layout.Height;
        int size = Mathf.RoundToInt(height * .03f);
        float width = Look.Bold.GetStringSize(Words.T(line), HorizontalAlignment.Left, -1, size).X;
        return Kit.Button(line, new Vector2(Mathf.Max(height * .2f, width + height * .14f), height * .072f), size, kind);
    }

    /// <summary>ازاول.</summary>
    private void Again()
    {
        // Lesson 9 is excluded because it hands over to the game table rather than teaching steps,
        // and nothing restarts while the view is fading out.
        if (_leaving || _lesson is < 1 or > 8) return;
        // Begin leaves _aside alone, and NextStep clears it only after the banner delay, so the
        // stale note is cleared here straight away.
        _aside = null;
        Begin(_lesson);
    }

    /// <summary>درس بعدی — پس از پایانِ درسِ فعلی.</summary>
    private void Skip()
    {
        if (_leaving || _lesson is < 1 or > 8) return;
        // Skipping works only past a lesson already recorded as finished. A lesson completed
        // normally carries into the next one by itself, so this matters when a finished lesson is
        // being repeated.
        if (!School.Done(_lesson)) return;
        _aside = null;
        Begin(_lesson + 1);
    }

    /// <summary>خروج.</summary>
    private void Leave()
    {
        if (_leaving) return;
        // Setting _leaving also blocks Again and Skip during the 0.12 s fade before QueueFree.
        _leaving = true;
        SchoolVoice.Hush();
        MusicPlayer.Begin(MusicPlayer.Place.Door);
        Tween fade = CreateTween();
        fade.TweenProperty(this, "modulate", new Color(1, 1, 1, 0), .12f);
        fade.TweenCallback(Callable.From(QueueFree));
    }

    /// <summary>آموزشِ درسی.</summary>
    /// <remarks>«<paramref name="after"/>» — درسِ تازه پس از پایانِ درسِ پیشین می‌آید و صدای آغاز دیرتر می‌نوازد.</remarks>
    private void Begin(int lesson, bool after = false)
    {
        _lesson = lesson;
        // Any line still being spoken from the old lesson is hushed before the new one starts.
        SchoolVoice.Hush();            // the old lesson's words go with it
        // After a finished lesson, the start sound waits 1.2 s so it does not run over the
        // "school-done" sound that NextStep has just played.
        Sound.Later("school-begin", after ? 1.2 : 0, 0f);
        Clear();
        _steps = new List<Step>();
        // _at starts at -1, so the first NextStep lands on step 0.
        _at = -1;

        // Lesson names are indexed from zero, so lesson n reads School.Lessons[n - 1].
        _title.Text = Words.N(lesson) + ".  " + Words.T(School.Lessons[lesson - 1]);
        // A long lesson title must stop short of the top plate.
        float titleWidth = _title.Size.X,
            room = Mathf.Min(titleWidth, _layout.Plate(2).Position.X - _title.Position.X - _layout.Height * .01f);
        // The room is the smaller of the title box's width and the distance from the title to the
        // top plate, less 1% of the height, and Look.Fits is given the base size of 3.4% of the
        // height and that room.
        _title.AddThemeFontSizeOverride("font_size",
            Look.Fits(Look.Bold, _title.Text, Mathf.RoundToInt(_layout.Height * .034f), room));

        _banner = 1.8;
        // Lesson 9 has no steps. After the banner it sets the session source to School.SmallGame,
        // switches to the table scene and frees this view.
        if (lesson == 9)
        {
            Later(() =>
            {
                Session.Source = School.SmallGame();
                GetTree().ChangeSceneToFile("res://scenes/Table.tscn");
                QueueFree();
            }, _banner);
            return;
        }

        // Lesson 8 and any number not listed fall through to Counting. Lessons 2 and 4 to 7 are
        // taught by their drills (SchoolView.Lessons.cs, SchoolView.Drills.cs), which check every answer.
        _steps = lesson switch
        {
            1 => ThePack(),
            2 => Ladder(),
            3 => TwoSides(),
            4 => Tricks(),
            5 => Following(),
            6 => MagicSuit(),
            7 => Choosing(),
            _ => Counting(),
        };
        // The first step only comes after the 1.8 s banner, during which the title alone is shown.
        Later(NextStep, _banner);
    }

    /// <summary>رفتن به گام بعدی.</summary>
    private void NextStep()
    {
        _aside = null;
        _at++;
        // Running past the last step finishes the lesson. Since Begin(lesson + 1) follows, lesson
        // 8 leads into 9 and so into the game table.
        if (_at >= _steps.Count)
        {
            School.Finish(_lesson);
            Sound.Play("school-done", 0f);
            Begin(_lesson + 1, after: true);   // carry straight into the next lesson
            return;
        }
        // Lay runs before Say, so a Lay that rewrites the step's Args changes the words that are
        // spoken. A step with no Lay only speaks over the table as it is.
        _steps[_at].Lay?.Invoke();
        SchoolVoice.Say(_steps[_at].Line, _steps[_at].Args);   // the words move with the table
        Stirred();
        QueueRedraw();
    }

    // =================================================================== درس‌ها

    /// <summary>درسِ یکم — دسته‌ی کارت و چهار خال.</summary>
    private List<Step> ThePack()
    {
        // Each lesson builder returns a fresh list, so Again, through Begin, also resets the
        // counters the closures share.
        List<Step> j = new();

        // The greeting comes only until the first lesson is done.
        if (!School.Done(1)) j.Add(new Step { Line = "{0}, my son, I'm going to teach you hokm. It's easier than it looks, and we'll go one small step at a time.", Args = new object[] { "Iraj" }, Lay = Clear });

        // The fifty-two cards in two rows of twenty-six, with a gap after each thirteen.
        j.Add(new Step { Line = "This is a pack of cards. There are fifty-two of them, and every card belongs to one of four families.", Lay = () =>
        {
            Clear();
            var pack = AllCards();
            // The index divided by 26 picks the row and the remainder picks the column. Column /
            // 13 is 0 for columns 0 to 12 and 1 for columns 13 to 25, so one extra gap splits each
            // row into two runs of thirteen.
            const int row = 26, end = 13;
            // The row spans 80% of the table width, or less if the space between the left and
            // right plates, minus 0.3 card, is narrower.
            float width = Mathf.Min(_layout.Width * .8f, _layout.Plate(1).Position.X - _layout.Plate(3).End.X - _layout.Card.X * .3f);
            // The step between card lefts leaves room for the one gap and the last card's width
            // across the 25 steps of a row.
            float gap = _layout.Card.X * .5f, step = (width - gap - _layout.Card.X) / (row - 1);
            // The shift is how far Under for this step's line reaches below the top row's y, or
            // zero, and it moves both rows down by that much.
            float shift = Mathf.Max(0, Under("This is a pack of cards. There are fifty-two of them, and every card belongs to one of four families.") - (_layout.TableCentre.Y - _layout.Card.Y * .95f));
            for (int at = 0; at < pack.Count; at++)
            {
                int line = at / row, column = at % row;
                float x = (_layout.Width - width) / 2 + column * step + column / end * gap;
                float y = _layout.TableCentre.Y - _layout.Card.Y * (line == 0 ? .95f : -.05f) + shift;
                // Each card's hop starts 0.012 s after the one before, so the pack ripples in over
                // about 0.6 s.
                Lay(pack[at], new Vector2(x, y)).Hop(.35f, at * .012f, .4f);
            }
        } });

        // The four aces in a row, laid face down and turned one by one.
        CardSlot[] aces = new CardSlot[4];
        // The aces array is filled when the step is laid out, so Named can lift the ace of
        // whichever suit word the voice is saying.
        j.Add(new Step { Line = "Hearts, diamonds, spades and clubs. Look at the little sign in the corner: that's how you tell a card's family. We call a family a suit.",
            Lay = () =>
            {
                Clear();
                for (int place = 0; place < 4; place++)
                {
                    CardSlot ace = Lay(new Card(Families[place], Rank.Ace),
                        InRow(place, 4, _layout.TableCentre.Y - _layout.Card.Y / 2, 1.25f));
                    ace.FaceDown = true;
                    // Each ace is laid face down and turned 0.18 s after the one before.
                    ace.Flip(.4f, true, .15f + place * .18f);
                    aces[place] = ace;
                }
            },
            Named = word =>
            {
                for (int place = 0; place < 4; place++)
                    if (string.Equals(word, Words.Suit(Families[place]), StringComparison.OrdinalIgnoreCase)) return aces[place];
                return null;
            } });

        // Sorting: three cards of each suit, shuffled, each one carried onto its suit's pile.
        List<Card> sorting = Shuffled(Families.SelectMany(suit => Shuffled(Ranks()).Take(3)
            .Select(rank => new Card(suit, rank))).ToList());
        int sorted = 0;
        CardSlot? current = null;
        j.Add(new Step { Line = "Put each card on its own family's pile.",
            Lay = () =>
            {
                Clear();
                for (int place = 0; place < 4; place++)
                {
                    Suit suit = Families[place];
                    Vector2 laid = InRow(place, 4, 0f, 1.6f) + new Vector2(_layout.Card.X / 2, _layout.TableCentre.Y - _layout.Card.Y * .55f);
                    float radius = _layout.Card.X * .5f;
                    _discs.Add((new Rect2(laid - new Vector2(radius, radius), radius * 2, radius * 2), place, (on, where) => PaintSuitDisc(on, where, suit)));
                }
                // Only the card at sorting[sorted] is ever on the table, and Carries lets only
                // that one be dragged.
                current = Lay(sorting[0], TheOne());
                current.Hop(.35f);
            },
            Carries = slot => slot == current,
            Tap = hit =>
            {
                // A drop that lands on no disc, or comes from a card other than the current one,
                // is ignored.
                if (hit.Disc < 0 || current == null || hit.Card != current) return Verdict.Keep;
                Card rightful = sorting[sorted];
                if (Families[hit.Disc] != rightful.Suit)
                {
                    // On a wrong pile, the disc flashes red, the card returns home, and
                    // _asideNamed links the spoken suit name to the right pile.
                    _red[hit.Disc] = .9;
                    Home(current);
                    Aside("Look at the corner again. This one is {0}.", Words.Suit(rightful.Suit));
                    string family = Words.Suit(rightful.Suit);
                    int own = Array.IndexOf(Families, rightful.Suit);
                    _asideNamed = word => Same(word, family) ? LitPile(own) : null;
                    return Verdict.Wrong;
                }
                _green.Add(hit.Disc);
                Sound.Play("school-right");
                Rect2 laid = _discs.First(disc => disc.disc == hit.Disc).space;
                // sorted / 4 is integer division, so every four cards lower the landing by 6 px.
                // Cards 0 to 3 get 0, 4 to 7 get 6 and 8 to 11 get 12.
                Vector2 landing = laid.GetCenter() - _layout.Card * .5f + new Vector2(0, _layout.Card.Y * .62f + sorted / 4 * 6);   // topped up, so the pile stays neat
                // Each sorted card lands with a random tilt of up to ±0.1.
                Fly(current, landing, ((float)_dice.NextDouble() - .5f) * .2f);
                sorted++;
                if (sorted >= sorting.Count) return Verdict.Done;
                current = Lay(sorting[sorted], TheOne());
                current.Hop(.35f, .1f);
                return Verdict.Keep;
            } });

        j.Add(new Step { Line = "Well done! Four suits, thirteen cards in each." });
        return j;
    }

    /// <summary>درسِ دوم — کدام بزرگتر است.</summary>
    private List<Step> WhichIsBigger()
    {
        // The whole lesson uses one random suit.
        Suit suit = Families[_dice.Next(4)];
        List<Step> j = new();
        // rungs holds the laid slots by rank, and both Named and Between read it.
        Dictionary<Rank, CardSlot> rungs = new();

        j.Add(new Step { Line = "In every suit the cards go up like stairs. The 2 is the smallest, then 3, then 4, all the way to 10.", Lay = () =>
        {
            Clear();
            rungs[Rank.Two] = Lay(new Card(suit, Rank.Two), Spot(3));
        }, Named = Named, Between = Between });
        j.Add(new Step { Line = "After the 10 come the picture cards: the jack, then the queen, then the king.", Lay = () => rungs[Rank.Jack] = Lay(new Card(suit, Rank.Jack), Spot(4)), Named = Named, Between = Between });
        j.Add(new Step { Line = "And above them all, the ace. It has only one sign on it, but it's the biggest card in its suit.", Lay = () =>
        {
            CardSlot ace = Lay(new Card(suit, Rank.Ace), Spot(5));
            ace.FaceDown = true;
            ace.Flip(.45f, true, .35f);
            rungs[Rank.Ace] = ace;
        }, Named = Named, Between = Between });

        // Pairs to compare: the ace against the king and the queen, and four more at random.
        List<(Rank first, Rank second)> pairs = new() { (Rank.Ace, Rank.King), (Rank.Ace, Rank.Queen) };
        // The two ace pairs are always asked, and four random pairs are added. Taking two from a
        // shuffled list gives two different ranks, so no pair ever ties.
        while (pairs.Count < 6)
        {
            Rank[] two = Shuffled(Ranks()).Take(2).ToArray();
            pairs.Add((two[0], two[1]));
        }
        pairs = Shuffled(pairs);
        int pair = 0;
        CardSlot[] shown = new CardSlot[2];
        j.Add(new Step { Line = "Which one is bigger? Tap it.", Lay = ShowPair, Tap = Pair });

        // Five in one suit, to be put in order.
        List<CardSlot> five = new();
        int placed = 0;
        j.Add(new Step { Line = "Now put these five in order, from the smallest to the biggest.",
            Lay = () =>
            {
                Clear();
                // The five are consecutive entries of Ranks() from the eighth on, all in the
                // lesson's suit, laid in shuffled order.
                Card[] mixed = Shuffled(Ranks().Skip(7).Take(5).Select(rank => new Card(suit, rank)).ToList()).ToArray();
                for (int index = 0; index < 5; index++)
                    five.Add(Lay(mixed[index], Spot(index)));
            },
            Tap = Five });

        j.Add(new Step { Line = "You know the order now. That's half of every card game there is." });
        return j;

        IReadOnlyList<CardSlot> Between(CardSlot first, CardSlot second)
        {
            // Between returns the laid rungs that lie strictly between the two ranks, in either
            // order of the arguments.
            Rank lesser = first.Card.Rank < second.Card.Rank ? first.Card.Rank : second.Card.Rank,
                greater = first.Card.Rank < second.Card.Rank ? second.Card.Rank : first.Card.Rank;
            return rungs.Where(rung => rung.Key > lesser && rung.Key < greater).Select(rung => rung.Value).ToList();
        }

        /// <summary>یافتنِ کارتی که گفتار نامش را برده.</summary>
        CardSlot? Named(string word)
        {
            // The loop casts 2 + rank to Rank, so ranks are read as numbered from 2. Those up to
            // 10 are matched by their number word and the rest by their rank word.
            for (int rank = 0; rank < 13; rank++)
                if (string.Equals(word, (2 + rank <= 10 ? Words.N(2 + rank) : Words.T(RankWord((Rank)(2 + rank)))), StringComparison.OrdinalIgnoreCase) && rungs.TryGetValue((Rank)(2 + rank), out CardSlot? rung)) return rung;
            return null;
        }

        /// <summary>چیدنِ دوتایی.</summary>
        void ShowPair()
        {
            Clear();
            (Rank first, Rank second) = pairs[pair];
            shown[0] = Lay(new Card(suit, first), Spot(2));
            shown[1] = Lay(new Card(suit, second), Spot(4));
        }

        /// <summary>پاسخ به لمسِ یکی از دوتایی.</summary>
        Verdict Pair(Hit hit)
        {
            if (hit.Card == null || !shown.Contains(hit.Card)) return Verdict.Keep;
            CardSlot other = shown[0] == hit.Card ? shown[1] : shown[0];
            // A wrong answer is any tap whose partner card ranks the same or higher.
            if (other.Card.Rank >= hit.Card.Card.Rank) { Aside("Look again. Which one plays after the other one?"); return Verdict.Wrong; }
            Sound.Play("school-right");
            // Clearing shown makes taps on the old pair return Keep during the 0.8 s before the
            // next pair is laid.
            Array.Clear(shown);
            pair++;
            if (pair >= pairs.Count) return Verdict.Done;
            Later(ShowPair, .8);
            return Verdict.Keep;
        }

        /// <summary>پاسخ به لمس در چیدنِ پنج‌تایی.</summary>
        Verdict Five(Hit hit)
        {
            // Only the smallest card not yet placed is accepted, and any other tap is ignored.
            if (hit.Card == null || placed >= five.Count || hit.Card != five.OrderBy(slot => slot.Card.Rank).ElementAt(placed)) return Verdict.Keep;
            Sound.Play("school-right");
            // Placed cards fly up 2.2 card heights into their own order, so the sorted row builds
            // above the mixed one.
            Fly(hit.Card, Spot(placed) + Vector2.Up * _layout.Card.Y * 2.2f, 0f);
            placed++;
            return placed == five.Count ? Verdict.Done : Verdict.Keep;
        }
    }

    /// <summary>درسِ سوم — دو سوی میز.</summary>
    private List<Step> TwoSides() => new()
    {
        new Step { Line = "Hokm is played by four. Your place is at the bottom of the table.", Lay = () => TurnTo(0) },
        new Step { Line = "I'm sitting across from you. I'm your partner: we play together, and whatever one of us wins belongs to both of us.", Lay = () => TurnTo(2) },
        new Step { Line = "Salm and Tur, the two at the sides, are a team too, and they play against us.", Lay = () => TurnTo(1, 3), Named = word => Same(word, Words.T("Salm")) ? 3 : Same(word, Words.T("Tur")) ? 1 : null },
        new Step { Line = "Which one is your partner? Tap them.", Lay = () => TurnTo(),
            Tap = hit =>
            {
                // Tapping a side seat shakes it and names that player, place 0 is ignored, and
                // only place 2 marks its plate as the turn and ends the step.
                if (hit.Place is 1 or 3) { Shake(hit.Place); Aside("That's {0}, and he plays against us. Your partner always sits across from you.", _plates[hit.Place].PlayerName); return Verdict.Wrong; }
                if (hit.Place != 2) return Verdict.Keep;
                _plates[2].IsTurn = true; _plates[2].QueueRedraw();
                return Verdict.Done;
            } },
    };

    /// <summary>درسِ چهارم — یک دست.</summary>
    private List<Step> ATrick()
    {
        List<Step> j = new();
        Suit suit = Families[_dice.Next(4)];
        // The four cards are of one suit with four different ranks, so the highest rank always
        // names a single winner.
        Card[] shown = Shuffled(Ranks()).Take(4).Select(rank => new Card(suit, rank)).ToArray();
        j.Add(new Step { Line = "Now we play. Each of us puts one card in the middle, one after the other.",
            Lay = () => Play(() => Clear(), shown[0], Seats.Bottom, 0 * .55f) });
        // Each Play runs its before action first, so the innermost Clear runs first. The cards
        // then fall from Bottom, Right, Top and Left at 0, 0.55, 1.1 and 1.65 s.
        j.Add(new Step { Line = "When all four cards are down, the biggest one takes all four. That's called a trick.",
            Lay = () => Play(() => Play(() => Play(() => Play(() => Clear(), shown[0], Seats.Bottom, 0 * .55f), shown[1], Seats.Right, 1 * .55f), shown[2], Seats.Top, 2 * .55f), shown[3], Seats.Left, 3 * .55f) });
        j.Add(new Step { Line = "The cards you're holding are your hand. The four in the middle are a trick.",
            Lay = () => { Clear(); LayHand(); } });

        CardSlot[] trick = new CardSlot[4];
        j.Add(new Step { Line = "Who takes this trick? Tap the winning card.",
            Lay = () =>
            {
                // The shuffle is stored back into shown, so trick[place] and shown[place] stay the
                // same card for the Tap check.
                Clear(); shown = Shuffled(shown).ToArray();
                for (int place = 0; place < 4; place++)
                    trick[place] = Lay(shown[place], _layout.TrickCard(place).Position);
            },
            Tap = hit =>
            {
                if (hit.Card == null) return Verdict.Keep;
                int tapped = Array.IndexOf(trick, hit.Card);
                if (tapped < 0) return Verdict.Keep;
                Rank wins = shown.Max(card => card.Rank);
                if (shown[tapped].Rank != wins)
                {
                    Shake(tapped);
                    int winner = Array.FindIndex(shown, card => card.Rank == wins);
                    // When the winner is the learner's own place 0, the note asks them to look
                    // again instead of naming a player.
                    Aside(winner == 0 ? "Look again — which card is the biggest?" : "{0}'s card is bigger, so {0} takes this one.", _plates[winner].PlayerName);
                    return Verdict.Wrong;
                }
                Sound.Play("school-right");
                return Verdict.Done;
            } });
        return j;
    }

    /// <summary>درسِ پنجم — به دنبال خال.</summary>
    private List<Step> FollowSuit()
    {
        List<Step> j = new();
        (Card led, List<Card> hand) example = Example();
        j.Add(new Step { Line = "Here's the most important rule. The first card of a trick says which suit we all play.",
            Lay = () => { Clear(); Play(() => { }, example.led, Seats.Left, 0f); } });
        j.Add(new Step { Line = "If you have that suit, you have to play it. The cards you're not allowed to play go pale.",
            Lay = () =>
            {
                Clear();
                Play(() => { }, example.led, Seats.Left, 0f);
                for (int at = 0; at < example.hand.Count; at++) Lay(example.hand[at], Spot(at));
            } });
        j.Add(new Step { Line = "A card from another suit never wins the trick, however big it is. There's only one exception, and we'll get to it soon.",
            Lay = () =>
            {
                Clear();
                Play(() => { }, example.led, Seats.Left, 0f);
                // The off-suit card shown is the first in the example hand not of the led suit,
                // which always exists because the hand holds cards of the other families.
                Play(() => { }, example.hand.First(card => card.Suit != example.led.Suit), Seats.Top, .55f);
            } });

        int round = 0;
        (Card led, List<Card> hand) now = default;
        List<CardSlot> hand = new();
        HashSet<CardSlot> found = new();
        CardSlot? led = null;
        j.Add(new Step { Line = "{0} were led. Tap every card you're allowed to play.",
            Lay = () =>
            {
                Clear();
                // The first round uses the example, and each later round deals a fresh one.
                now = round++ == 0 ? example : Example();
                // This sets the Args of the running step, which NextStep speaks right after Lay,
                // so the spoken suit matches the card just led.
                _steps[_at].Args = new object[] { Words.Suit(now.led.Suit) };
                hand.Clear();
                found.Clear();
                led = Play(() => { }, now.led, Seats.Left, 0f);
                for (int at = 0; at < now.hand.Count; at++) hand.Add(Lay(now.hand[at], Spot(at)));
            },
            Named = word => led != null && Same(word, Words.Suit(led.Card.Suit)) ? led : null,
            Tap = Follow });
        return j;

        /// <summary>کارتِ آغازِ دست و دستی که پنج کارت از خالِ آن دارد.</summary>
        (Card led, List<Card> hand) Example()
        {
            Suit suit = Families[_dice.Next(4)];
            List<Rank> ranks = Shuffled(Ranks());
            // The led card takes ranks[0] and the hand takes the next five ranks of that suit, so
            // the led card is never in the hand. Two cards of each other family join them: 5 + 3 ×
            // 2 = 11, the length of the Spot row.
            List<Card> cards = ranks.Skip(1).Take(5).Select(rank => new Card(suit, rank))
                .Concat(Families.Where(family => family != suit).SelectMany(family => Shuffled(Ranks()).Take(2).Select(rank => new Card(family, rank))))
                .ToList();
            return (new Card(suit, ranks[0]), Shuffled(cards));
        }

        /// <summary>پاسخ به لمسِ کارتی از دست.</summary>
        Verdict Follow(Hit hit)
        {
            if (hit.Card == null || led == null || !hand.Contains(hit.Card)) return Verdict.Keep;
            Suit ledSuit = led.Card.Suit;
            int matching = hand.Count(slot => slot.Card.Suit == ledSuit);
            // An off-suit tap is wrong only while a card of the led suit is still in the hand, so
            // with none of it, any card counts.
            if (hit.Card.Card.Suit != ledSuit && matching > 0)
            {
                Aside("You still have {0}, so you have to play {0}.", Words.Suit(ledSuit));
                return Verdict.Wrong;
            }
            // A second tap on a card already found is ignored and does not count twice.
            if (!found.Add(hit.Card)) return Verdict.Keep;
            Sound.Play("school-right");
            return found.Count >= matching ? Verdict.Done : Verdict.Keep;
        }
    }

    /// <summary>درسِ ششم — حکم.</summary>
    private List<Step> TheHokm()
    {
        List<Step> j = new();
        Suit trump = Families[_dice.Next(4)];
        // plain holds the other suits, and plain[0] is always the suit led in this lesson.
        Suit[] plain = Families.Where(family => family != trump).ToArray();
        j.Add(new Step { Line = "Now the exception. In every game one suit is the hokm. Think of it as the magic suit.",
            Named = SuitNamed, Lay = () =>
            {
                Clear();
                Lay(new Card(trump, Rank.Ace), TheOne()).Hop(.35f);
            } });
        j.Add(new Step { Line = "When you have none of the suit that was led, you can play a hokm. Even the smallest hokm beats every other card.",
            Named = SuitNamed, Lay = () =>
            {
                Clear();
                Play(() => { }, new Card(plain[0], Rank.Jack), Seats.Left, 0f);
                // The hand is the smallest trump beside the higher cards, Ranks() from the ninth
                // on, of the two remaining plain suits, laid right to left.
                Card[] cards = new[] { new Card(trump, Rank.Two) }.Concat(plain.Skip(1).SelectMany(family => Ranks().Skip(8).Select(rank => new Card(family, rank)))).ToArray();
                for (int at = 0; at < cards.Length; at++) Lay(cards[at], Spot(cards.Length - 1 - at));
            } });
        j.Add(new Step { Line = "If two people play a hokm, the bigger hokm wins.",
            Named = SuitNamed, Lay = () =>
            {
                Clear();
                Play(() => { }, new Card(plain[0], Rank.King), Seats.Left, 0f);
                Play(() => { }, new Card(trump, Rank.Two), Seats.Top, .55f);
                Play(() => { }, new Card(trump, Rank.Nine), Seats.Right, 1.1f);
            } });
        j.Add(new Step { Line = "But only when you have none. While you've got the suit that was led, you still have to play it.",
            Named = SuitNamed, Lay = () =>
            {
                Clear();
                Play(() => { }, new Card(plain[0], Rank.Jack), Seats.Left, 0f);
                Card[] cards = { new Card(trump, Rank.Ace), new Card(plain[0], Rank.Six) };
                for (int at = 0; at < cards.Length; at++) Lay(cards[at], Spot(cards.Length - 1 - at));
            } });

        int who = 0;
        CardSlot[] trick = new CardSlot[4];
        j.Add(new Step { Line = "{0} are the hokm. Who takes this trick?",
            Named = SuitNamed, Args = new object[] { Words.Suit(trump) },
            Lay = () =>
            {
                Clear();
                var seats = new[] { Seats.Left, Seats.Top, Seats.Right, Seats.Bottom };
                // who is 1, 2 or 3, so the card played from the Left seat is always plain. The
                // four ranks are distinct, and only one card is trump.
                who = 1 + _dice.Next(3);   // the led card is always a plain one
                Rank[] ranks = Shuffled(Ranks()).Take(4).ToArray();
                for (int at = 0; at < 4; at++)
                    trick[at] = Play(() => { }, new Card(at == who ? trump : plain[0], ranks[at]), seats[at], at * .55f);
            },
            Tap = hit =>
            {
                if (hit.Card == null || !trick.Contains(hit.Card)) return Verdict.Keep;
                // Only the single trump card is right, whatever the ranks of the plain cards.
                if (hit.Card != trick[who]) { Aside("Look again. Even the smallest hokm beats every other card."); return Verdict.Wrong; }
                Sound.Play("school-right");
                return Verdict.Done;
            } });

        List<CardSlot> table = new();
        List<CardSlot> mine = new();
        Suit ledNow = plain[0];
        j.Add(new Step { Line = "You've got no {0}. Take this trick.", Args = new object[] { Words.Suit(ledNow) },
            Named = word => Same(word, Words.Suit(ledNow)) ? table.FirstOrDefault() : Same(word, Words.Suit(trump)) ? mine.FirstOrDefault(slot => slot.Card.Suit == trump) : null,
            Lay = () =>
            {
                Clear();
                table.Clear();
                mine.Clear();
                table.Add(Play(() => { }, new Card(ledNow, Rank.King), Seats.Left, 0f));
                table.Add(Play(() => { }, new Card(ledNow, Rank.Six), Seats.Top, .55f));
                table.Add(Play(() => { }, new Card(ledNow, Rank.Jack), Seats.Right, 1.1f));
                Card[] cards = { new Card(trump, Rank.Two), new Card(plain[1], Rank.Ace), new Card(plain[2], Rank.Nine) };
                for (int at = 0; at < cards.Length; at++) mine.Add(Lay(cards[at], Spot(at)));
            },
            Tap = hit =>
            {
                if (hit.Card == null || !mine.Contains(hit.Card)) return Verdict.Keep;
                // Any trump in the hand takes the trick here, and there is just one, the 2.
                if (hit.Card.Card.Suit != trump) { Aside("Look again. Only a hokm takes this trick."); return Verdict.Wrong; }
                Sound.Play("school-right");
                return Verdict.Done;
            } });
        return j;

        // A trump name is answered with the LitHokm marker rather than a card slot.
        object? SuitNamed(string word) => Same(word, Words.Suit(trump)) ? LitHokm : null;
    }

    /// <summary>The seats by their place round the table, the learner's first, in the order they play.</summary>
    private static class Seats
    {
        /// <summary>
        /// The values run in playing order from the learner round the table, and ATrick plays its
        /// four cards in this order.
        /// </summary>
        public const int Bottom = 0, Right = 1, Top = 2, Left = 3;
    }

    /// <summary>Lays what comes before, then plays the card into the trick from that seat.</summary>
    private CardSlot Play(Action before, Card card, int place, float after)
    {
        // The before action runs first, so it can clear the table or play earlier cards before
        // this one. The after value is passed to Played as this card's delay.
        before();
        return Played(place, card, after);
    }

    /// <summary>Spot i of the row of cards a lesson lays across the middle of the table; the row
    /// is as long as the longest a lesson lays, a hand of eleven.</summary>
    private Vector2 Spot(int i) => InRow(i, 11, _layout.TableCentre.Y - _layout.Card.Y / 2f, 0.9f);

    /// <summary>Five cards of a shuffled pack laid as the learner's hand, in order.</summary>
    private List<CardSlot> LayHand() => Hand(Shuffled(AllCards()).Take(5).OrderBy(card => card.Ordinal).ToList());

    /// <summary>درسِ هفتم — حاکم و گزینشِ حکم.</summary>
    private List<Step> TheHakem()
    {
        List<Step> j = new()
        {
            new Step { Line = "Who decides which suit is the hokm? The Hakem.",
                Lay = () => TurnTo(2), Named = Hakem },
            new Step { Line = "The Hakem looks at their first five cards and makes the hokm the suit they have most of.",
                Named = Hakem, Lay = () => { Clear(); LayHand(); } },
        };

        List<Card> five = new();
        j.Add(new Step { Line = "This time you're the Hakem. Here are your five.",
            Named = Hakem,
            Lay = () =>
            {
                Clear();
                // Families[0] is dealt three cards and every other family two, and the first five
                // of that sequence are taken before shuffling. That is always three of Families[0]
                // and two of Families[1], so one suit is the clear majority.
                five = Shuffled(Families.SelectMany(family => Shuffled(Ranks()).Take(family == Families[0] ? 3 : 2).Select(rank => new Card(family, rank))).Take(5).ToList());
                for (int index = 0; index < 5; index++) Lay(five[index], Spot(index));
            } });
        j.Add(new Step { Line = "Which suit will you make the hokm?",
            Lay = () => TurnTo(0),
            Tap = Pick });
        j.Add(new Step { Line = "Good. Now the Hakem plays the first card of the game." });

        return j;

        // The word "Hakem" is answered with seat place 2, the partner's seat, which TurnTo(2)
        // lights in the first step.
        object? Hakem(string word) => Same(word, Words.T("Hakem")) ? 2 : null;

        /// <summary>پاسخ به گزینشِ خال.</summary>
        Verdict Pick(Hit hit)
        {
            // A tap before the five are laid is ignored.
            if (hit.Card == null || five.Count == 0) return Verdict.Keep;
            // MaxBy finds the suit with the most cards, and tapping any card of that suit picks
            // it.
            IGrouping<Suit, Card> most = five.GroupBy(card => card.Suit).MaxBy(group => group.Count())!;
            if (hit.Card.Card.Suit != most.Key)
            {
                Aside("You have more {0}. The hokm is the suit you have most of.", Words.Suit(most.Key));
                return Verdict.Wrong;
            }
            Sound.Play("school-right");
            return Verdict.Done;
        }
    }
}
