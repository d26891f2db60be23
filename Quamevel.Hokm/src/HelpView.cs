/*
 * A support screen lets a signed-in player list their help questions, write a new one with a
 * category, and read and reply to one question. Beside the new question it shows suggested answers
 * that change as the player types. Private fields hold the view's state: _page is "list", "new" or
 * "ticket", alongside _ticket, _typed, _reply, _kind and _opened. Build throws away the children
 * and redraws the current page from that state. Data comes from the WiredTable in Wire, which
 * _Process polls each frame, rebuilding only when HelpVersion or SuggestVersion differ from what
 * was last drawn. The --support-sample launch flag swaps in the fixed Samples data instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

/// <summary>The player's questions to our company.</summary>
public partial class HelpView : Control
{
    /// <summary>Kind, then the player's own words for it.</summary>
    public static readonly (string word, string name)[] Kinds =
    {
        ("payment", "a payment"),
        ("account", "my account or signing in"),
        ("bug", "something went wrong in the game"),
        ("player", "another player"),
        ("idea", "an idea"),
        ("other", "something else"),
    };

    /// <summary>
    /// Seconds between list refreshes; _Process asks for the list again at this interval, but only
    /// while signed in and on the list page.
    /// </summary>
    private const double AskEvery = 20;

    [Signal] public delegate void ClosedEventHandler();
    [Signal] public delegate void SignInEventHandler();

    private WiredTable _wire;
    /// <summary>
    /// Setting the wire resets _drawn to -1 so the next _Process rebuilds against it. When signed
    /// in it also asks for the list and unread count at once, rather than waiting out the 20-second
    /// timer.
    /// </summary>
    public WiredTable Wire { get => _wire; set { _wire = value; _drawn = -1; if (_wire != null && Session.SignedIn) { _wire.AskHelps(); _wire.AskHelpUnread(); } } }
    private float W => Size.X;
    private float H => Size.Y;
    /// <summary>
    /// Safe margin from TableLayout, handed to the back button and the title so they stay clear of
    /// the screen edges.
    /// </summary>
    private float Safe => TableLayout.Of(this, false).Safe;

    /// <summary>
    /// HelpVersion that the current children were built from; -1 forces a rebuild on the next frame
    /// whenever the wire's version differs from it.
    /// </summary>
    private int _drawn = -1;
    private double _sinceAsked;
    private bool _sample;
    /// <summary>
    /// Id of the question on the ticket page; Shown uses the wire's open page only when its Id
    /// matches this.
    /// </summary>
    private long _ticket;

    /// <summary>Made-up questions and a picture, shown for --support-sample.</summary>
    private static class Samples
    {
        /// <summary>
        /// Built lazily on first use of Picture and then reused.
        /// </summary>
        private static Image _picture;
        public static Image Picture => _picture ??= Felt();

        private static Image Felt()
        {
            // A 480 by 270 gradient: red fixed at 0.06, green rising from 0.30 towards 0.42 left
            // to right, blue from 0.16 towards 0.24 top to bottom.
            var shot = Image.CreateEmpty(480, 270, false, Image.Format.Rgb8);
            for (int y = 0; y < 270; y++)
                for (int x = 0; x < 480; x++)
                    shot.SetPixel(x, y, new Color(0.06f, 0.30f + 0.12f * x / 480f, 0.16f + 0.08f * y / 270f, 1));
            return shot;
        }

        /// <summary>
        /// Fixed once, three hours before the class is first used; sample times are offsets from
        /// it, so At.AddHours(2) reads as one hour ago.
        /// </summary>
        private static readonly DateTime At = DateTime.UtcNow.AddHours(-3);

        public static readonly List<HelpSaid> Helps = new()
        {
            new HelpSaid(41, "waiting", "payment", true, At.AddHours(2), "صندوقچه\u200cی شاه را خریدم ولی به دستم نرسید."),
            new HelpSaid(38, "open", "bug", false, At.AddHours(-20), "وسط دست کارت\u200cها یخ زد و بعد یارم بات شده بود."),
            new HelpSaid(22, "closed", "idea", false, At.AddDays(-9), "یک میز برای چهار دوست بدون سکه باشد."),
        };

        /// <summary>
        /// The sample ticket page always shows this one page, whatever _ticket holds.
        /// </summary>
        public static readonly HelpOpen Page = Make();

        public static readonly List<HelpBookSaid> Suggested = new()
        {
            new HelpBookSaid(1, "صندوقچه\u200cای که خریدم نرسید", "اگر پرداخت در فروشگاه ثبت شده باشد، صندوقچه تا یک ساعت به حسابت می\u200cرسد. اگر بعد از یک ساعت نرسید، همین\u200cجا سؤال بفرست."),
            new HelpBookSaid(4, "پولم دو بار کم شد", "فروشگاه گاهی پرداخت را دو بار نشان می\u200cدهد و یکی را چند روز بعد پس می\u200cدهد."),
        };

        /// <summary>
        /// Id 41 matches the first sample in Helps and the ticket that --support-page opens.
        /// </summary>
        private static HelpOpen Make() => new(41)
        {
            State = "waiting",
            Category = "payment",
            Loaded = true,
            Notes =
            {
                new HelpNoteSaid(1, "player", At, "صندوقچه\u200cی شاه را خریدم ولی به دستم نرسید. پولش از کارتم کم شده."),
                new HelpNoteSaid(2, "bot", At.AddMinutes(1), "رسید خریدت را دیدم. پرداخت ثبت شده ولی صندوقچه هنوز به حسابت نرسیده. این را برای یکی از همکارانم فرستادم."),
                new HelpNoteSaid(3, "staff", At.AddHours(2), "سلام، صندوقچه به حسابت رسید. اگر باز هم مشکلی بود همین\u200cجا بنویس."),
            },
        };
    }

    /// <summary>
    /// Which page Build draws; anything other than "new" or "ticket" falls to the list.
    /// </summary>
    private string _page = "list";
    private string _typed = "";
    private string _reply = "";
    /// <summary>
    /// Whether the last table's picture goes with the next new question; it starts on and is set
    /// back on after each send.
    /// </summary>
    private bool _withShot = true;
    /// <summary>
    /// Chosen category word from Kinds, or null until a chip is pressed; Send refuses while it is
    /// null.
    /// </summary>
    private string _kind;
    /// <summary>
    /// Seconds since the new-question field last changed; TextChanged resets it to zero.
    /// </summary>
    private double _sinceTyped;
    /// <summary>
    /// Trimmed words last sent to FindHelp, so the same words are not looked up twice.
    /// </summary>
    private string _asked = "";
    private ScrollContainer _suggestBox;
    /// <summary>
    /// SuggestVersion the suggestion box was last drawn from.
    /// </summary>
    private int _drawnSuggest = -1;

    /// <summary>
    /// Every point counts as inside this control, and with MouseFilter Stop set in _Ready, clicks
    /// do not pass through to nodes beneath the view.
    /// </summary>
    public override bool _HasPoint(Vector2 point) => true;

    public override void _Ready()
    {
        Kit.Seat(this);
        // The back gesture runs the same Back as the on-screen back button.
        GoBack.On(this, () => { Back(); return true; });
        MouseFilter = MouseFilterEnum.Stop;
        // The page flags below take effect only together with --support-sample.
        _sample = Array.Exists(Launch.Said, w => w == "--support-sample");
        if (_sample && Array.Exists(Launch.Said, w => w == "--support-page")) { _page = "ticket"; _ticket = 41; }
        // _opened = 1 makes the first sample suggestion show already expanded.
        if (_sample && Array.Exists(Launch.Said, w => w == "--support-new")) { _page = "new"; _kind = "payment"; _typed = "صندوقچه\u200cی شاه را خریدم ولی به دستم نرسید."; _opened = 1; }
        Build();
    }

    public override void _Draw() => Kit.DrawGround(this, Size, "support");

    private Button Plate(string text, Vector2 size, int fontSize, Kit.Kind kind)
    {
        // Asks Look.Fits for a size that fits the translated text in the width left after 1.2
        // times the height.
        int fit = Look.Fits(Look.Bold, Words.T(text), fontSize, size.X - size.Y * 1.2f);
        // The plate is never shorter than 0.8 of Kit.Tall, even when a smaller size is asked for.
        Button plate = Kit.Button(text, new Vector2(size.X, Mathf.Max(size.Y, Kit.Tall(H) * 0.8f)), fit, kind);
        plate.MouseDefaultCursorShape = CursorShape.PointingHand;
        return plate;
    }

    public override void _ExitTree()
    {
        // Leaves the watched question only when on the ticket page, matching the WatchHelp done on
        // entering it.
        if (_page == "ticket") Wire?.LeaveHelp();
    }

    public override void _Process(double delta)
    {
        if (Wire == null) return;
        _sinceAsked += delta;
        // The timer resets even when nothing is asked, so leaving the list page does not trigger
        // an immediate refresh on return.
        if (_sinceAsked >= AskEvery) { _sinceAsked = 0; if (Session.SignedIn && _page == "list") Wire.AskHelps(); }
        // The wire sets this once a new question has been opened; clearing it first makes this
        // block run once per question.
        if (Wire.HelpJustOpened is long opened)
        {
            Wire.HelpJustOpened = null;
            // The picture is taken only while the toggle is on; the log tail goes either way.
            byte[] shot = _withShot ? LastTable.Jpeg() : null;
            Wire.SendWith(opened, shot, LastTable.LogTail());
            // The last table is forgotten only once its picture was handed to the wire, which
            // sends none too large for the house to take. With the picture off it stays for a
            // later question.
            if (shot != null) LastTable.Forget();
            // The new-question state is cleared and the view moves to the new question's ticket
            // page.
            _withShot = true;
            _page = "ticket";
            _ticket = opened;
            _typed = _reply = "";
            _kind = null;
            _asked = "";
            _opened = null;
            Wire.ForgetSuggestions();
            // Watching the new id lets the wire load its page. With _drawn at -1, the version
            // check below rebuilds in this same frame.
            Wire.WatchHelp(opened);
            _drawn = -1;
        }
        if (_page == "new")
        {
            // Each keystroke sets this back to zero, so lookups wait for a 0.8-second pause. For
            // example, after typing "card" and pausing, one FindHelp is sent; another pause with
            // the same trimmed words sends nothing, since _asked matches.
            _sinceTyped += delta;
            string words = _typed.Trim();
            // A question is looked up once it is long enough to mean something; what it anchored to is forgotten the moment the words change, so a book that answered the last question never names this one.
            if (_sinceTyped >= 0.8 && words != _asked && words.Length >= 4)
            {
                _asked = words;
                _opened = null;
                Wire.FindHelp(words);
            }
            // Suggestions redraw on their own version, without a full Build, so the field being
            // typed in is not rebuilt.
            if (Wire.SuggestVersion != _drawnSuggest) Suggestions();
        }
        // The whole page is rebuilt only when the wire's help data has changed since the last
        // build.
        if (Wire.HelpVersion == _drawn) return;
        _drawn = Wire.HelpVersion;
        Build();
    }

    /// <summary>
    /// Sample list under --support-sample, otherwise the wire's list, or an empty array when there
    /// is no wire or no list.
    /// </summary>
    private IReadOnlyList<HelpSaid> Helps => _sample ? Samples.Helps : (IReadOnlyList<HelpSaid>?)Wire?.Helps ?? Array.Empty<HelpSaid>();
    /// <summary>
    /// Null until the wire's open page is the one for _ticket, so a page left from another question
    /// is never drawn; Question then shows "asking support".
    /// </summary>
    private HelpOpen Shown => _sample ? Samples.Page : Wire?.HelpShown is {} page && page.Id == _ticket ? page : null;
    /// <summary>
    /// True while the wire has a help request out; send, reply and solve buttons are disabled
    /// meanwhile.
    /// </summary>
    private bool Busy => Wire?.HelpAsked ?? false;
    private string Trouble => Wire?.HelpTrouble;

    /// <summary>
    /// Reply field kept across rebuilds of the ticket page; null on every other page.
    /// </summary>
    private LineEdit _replyField;

    private void Build()
    {
        // The reply box survives a redraw on the ticket page, so what is typed in it keeps; everything else is rebuilt.
        LineEdit kept = _page == "ticket" && _replyField != null && GodotObject.IsInstanceValid(_replyField) ? _replyField : null;
        // QueueFree defers removal to the end of the frame, so old and new children briefly
        // coexist; the kept field is spared.
        foreach (var child in GetChildren())
            if (child != (Node)kept) child.QueueFree();
        _replyField = kept;
        // The back button's label names where it leads: out of support from the list, back to the
        // list from any other page.
        AddChild(Kit.Back(H, Safe, Back, _page == "list" ? "the door" : "my questions"));
        AddChild(Kit.Title("support", H, Safe));

        // Sheet width is 86% of the width, capped at 1.3 times the height. At 1920×1080 that is
        // min(1651, 1404) = 1404, so wide screens are bounded by height.
        float wide = Mathf.Min(W * 0.86f, H * 1.3f);
        Rect2 inside = new((W - wide) / 2, H * 0.15f, wide, H * 0.81f);
        AddChild(Kit.Sheet(inside, H));
        // Padding is 5% of the sheet width but at least 7.5% of the height; for 1404 wide and 1080
        // high, 70.2 loses to 81.
        float pad = Mathf.Max(wide * 0.05f, H * 0.075f);
        Rect2 body = new(inside.Position.X + pad, inside.Position.Y + inside.Size.Y * 0.05f, wide - pad * 2, inside.Size.Y * 0.9f);

        // Guests get only the sign-in prompt, except in sample mode, which draws the pages
        // regardless.
        if (!Session.SignedIn && !_sample) { Guest(body); return; }

        switch (_page)
        {
            case "new":
                NewQuestion(body);
                break;
            case "ticket":
                Question(body);
                break;
            default:
                List(body);
                break;
        }
    }

    private void Guest(Rect2 inside)
    {
        int size = Mathf.RoundToInt(H * 0.036f);
        AddChild(Look.Text("sign in to write to support", new Rect2(inside.Position.X, inside.Position.Y + inside.Size.Y * 0.25f, inside.Size.X, size * 3), size, Tiles.Ink, HorizontalAlignment.Center));
        Button hand = Plate("sign in", new Vector2(H * 0.28f, Kit.Tall(H)), Mathf.RoundToInt(H * 0.032f), Kit.Kind.Main);
        hand.Position = new Vector2(inside.Position.X + (inside.Size.X - hand.Size.X) / 2, inside.Position.Y + inside.Size.Y * 0.45f);
        // The view does not sign in itself; it signals its owner to.
        hand.Pressed += () => EmitSignal(SignalName.SignIn);
        AddChild(hand);
    }

    private void List(Rect2 inside)
    {
        int font = Mathf.RoundToInt(H * 0.032f);
        int small = Mathf.RoundToInt(H * 0.026f);
        var along = Words.Along();
        float half = inside.Size.X * 0.6f;
        // The heading takes the leading 60% of the width: the left side in LTR, the right side in
        // RTL.
        AddChild(Look.Text("Sorush and the house answer here", new Rect2(Words.Rtl ? inside.End.X - half : inside.Position.X, inside.Position.Y + H * 0.012f, half, font * 2.6f), font, Tiles.InkSoft, along));
        Button fresh = Plate("a new question", new Vector2(H * 0.3f, Kit.Tall(H) * 0.85f), Mathf.RoundToInt(H * 0.03f), Kit.Kind.Main);
        // The new-question button sits on the opposite side from the heading.
        fresh.Position = new Vector2(Words.Rtl ? inside.Position.X : inside.End.X - fresh.Size.X, inside.Position.Y);
        // Only the category and text are cleared; the wire is not called until Send.
        fresh.Pressed += () => { _page = "new"; _typed = ""; _kind = null; Build(); };
        AddChild(fresh);

        float top = inside.Position.Y + H * 0.1f;
        IReadOnlyList<HelpSaid> list = Helps;
        if (list.Count == 0)
        {
            // "asking support" until the wire has heard a list at least once; after that, an empty
            // list means there are no questions.
            string nothing = Wire != null && !Wire.HelpsHeard && !_sample ? "asking support" : "no questions yet";
            AddChild(Look.Text(nothing, new Rect2(inside.Position.X, top + H * 0.08f, inside.Size.X, font * 2.0f), font, Tiles.InkSoft, HorizontalAlignment.Center));
            return;
        }
        var scroll = new ScrollContainer { Position = new Vector2(inside.Position.X, top), Size = new Vector2(inside.Size.X, inside.End.Y - top), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.014f));
        box.CustomMinimumSize = new Vector2(inside.Size.X, 0);
        scroll.AddChild(box);
        AddChild(scroll);

        float rowH = H * 0.105f;
        // H is read from Size each time; copying it lets the card painter use the height from
        // build time.
        float h = H;
        foreach (HelpSaid help in list)
        {
            Button row = new() { CustomMinimumSize = new Vector2(inside.Size.X, rowH), Flat = true, FocusMode = FocusModeEnum.None };
            row.MouseDefaultCursorShape = CursorShape.PointingHand;
            // Copied so each row's handler opens its own question, not the loop variable.
            long id = help.Id;
            row.Pressed += () => Open(id);
            row.AddChild(new Drawn
            {
                Size = row.CustomMinimumSize,
                MouseFilter = MouseFilterEnum.Ignore,
                Paint = (on, s) =>
                {
                    Kit.DrawCard(on, new Rect2(Vector2.Zero, s).Grow(-2), h, help.Unread);
                    if (!help.Unread) return;
                    // The unread dot's radius is 10% of the row height, centred two radii in from
                    // the trailing edge.
                    float r = s.Y * 0.10f;
                    on.DrawCircle(new Vector2(Words.Rtl ? r * 2 : s.X - r * 2, s.Y / 2), r, Kit.Crimson, antialiased: true);
                },
            });
            float wide = inside.Size.X * 0.9f;
            // Text starts further in under RTL, keeping it off the side where the unread dot sits
            // there.
            float rowX = Words.Rtl ? inside.Size.X * 0.08f : inside.Size.X * 0.02f;
            row.AddChild(Look.Text(KindShown(help.Category) + Apart + StateShown(help.State, help.Unread), new Rect2(rowX, rowH * 0.1f, wide, small * 1.4f), small, Tiles.Cobalt, along, font: Look.Bold));
            var first = Look.Text(help.First, new Rect2(rowX, rowH * 0.45f, wide, font * 1.4f), font, Tiles.Ink, along);
            // The player's own first line shows on one line, clipped and never translated.
            first.AutowrapMode = TextServer.AutowrapMode.Off;
            first.ClipText = true;
            first.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            row.AddChild(first);
            box.AddChild(row);
        }
    }
    
    private void NewQuestion(Rect2 inside)
    {
        int font = Mathf.RoundToInt(H * 0.034f);
        var along = Words.Along();
        float y = inside.Position.Y;
        AddChild(Look.Text("what is it about?", new Rect2(inside.Position.X, y, inside.Size.X, font * 1.4f), font, Tiles.Cobalt, along, font: Look.Bold));
        y += font * 1.9f;
        // Three chips share a row, with the width less two gaps of 0.02 H.
        Vector2 chip = new((inside.Size.X - H * 0.04f) / 3, Kit.Tall(H) * 0.8f);
        float gap = H * 0.02f;
        for (int i = 0; i < Kinds.Length; i++)
        {
            (string word, string name) = Kinds[i];
            bool hand = _kind == word;
            Button plate = Plate(name, chip, Mathf.RoundToInt(H * 0.024f), hand ? Kit.Kind.Main : Kit.Kind.Plain);
            // A row is the block laid across: RTL walks right to left, so the first chip takes the right edge there instead of the left.
            int cell = i % 3;
            float placeX = Words.Rtl ? inside.End.X - chip.X - cell * (chip.X + gap) : inside.Position.X + cell * (chip.X + gap);
            // i / 3 picks the row; the six kinds make two rows, which is why y advances by two
            // rows below.
            plate.Position = new Vector2(placeX, y + i / 3 * (chip.Y + gap));
            plate.Pressed += () => { _kind = word; Build(); };
            AddChild(plate);
        }
        y += 2 * (chip.Y + gap) + H * 0.03f;
        AddChild(Look.Text("what happened?", new Rect2(inside.Position.X, y, inside.Size.X, font * 1.4f), font, Tiles.Cobalt, along, font: Look.Bold));
        y += font * 1.9f;
        // Placeholder translated here because the field takes the text as given.
        var typed = Kit.Field(Words.T("write what happened"), H, Mathf.RoundToInt(H * 0.03f), 2000);
        typed.Text = _typed;
        typed.Position = new Vector2(inside.Position.X, y);
        typed.Size = new Vector2(inside.Size.X, H * 0.08f);
        // Typing updates the state without a Build, so the field keeps its focus and caret.
        typed.TextChanged += text => { _typed = text; _sinceTyped = 0; };
        typed.TextSubmitted += _ => Send();
        AddChild(typed);
        y += typed.Size.Y + H * 0.03f;
        Button send = Plate("send", new Vector2(H * 0.22f, Kit.Tall(H) * 0.85f), Mathf.RoundToInt(H * 0.03f), Kit.Kind.Main);
        send.Position = new Vector2(Words.Rtl ? inside.Position.X : inside.End.X - send.Size.X, y);
        // Pressing is blocked until a category is chosen; empty text is caught in Send instead.
        send.Disabled = Busy || _kind == null;
        if (send.Disabled) send.Modulate = new Color(1, 1, 1, 0.55f);
        send.Pressed += Send;
        AddChild(send);
        // No picture area at all when there is no last table to show.
        Image shot = _sample ? Samples.Picture : LastTable.Picture;
        float boxWide = inside.Size.X - send.Size.X - H * 0.03f;
        if (shot != null)
        {
            int small = Mathf.RoundToInt(H * 0.022f);
            float depth = y + small * 1.8f;
            float high = inside.End.Y - depth - H * 0.02f;
            // The picture fills the height left below the field, but no wider than 42% of the
            // body. With 300 px of height and a 480×270 image, it would be 533 wide; a 400 cap
            // makes it 400×225.
            float wide = Mathf.Min(high * shot.GetWidth() / shot.GetHeight(), inside.Size.X * 0.42f);
            // Height is recomputed from the capped width so the aspect ratio holds.
            high = wide * shot.GetHeight() / shot.GetWidth();
            float edge = Words.Rtl ? inside.End.X - wide : inside.Position.X;
            // The error text beside the send button narrows by the picture's width plus a gap.
            boxWide -= wide + H * 0.03f;
            if (_withShot)
            {
                var has = new TextureRect { Texture = ImageTexture.CreateFromImage(shot), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspect, Position = new Vector2(edge, depth), Size = new Vector2(wide, high), MouseFilter = MouseFilterEnum.Ignore };
                AddChild(has);
                AddChild(new Drawn { Position = has.Position, Size = has.Size, MouseFilter = MouseFilterEnum.Ignore, Paint = (on, s) => on.DrawRect(new Rect2(Vector2.One, s - Vector2.One * 2), Tiles.InkSoft, false, 2) });
            }
            Button tick = Plate(_withShot ? "take the picture off" : "send the picture of my last table", new Vector2(Mathf.Max(wide, H * 0.36f), H * 0.06f), small, Kit.Kind.Plain);
            // With the picture on, the toggle sits inside its bottom edge; with it off, it takes
            // the picture's place at y.
            tick.Position = new Vector2(Words.Rtl ? inside.End.X - tick.Size.X : inside.Position.X, _withShot ? depth + high - tick.Size.Y - H * 0.01f : y);
            tick.Pressed += () => { _withShot = !_withShot; Build(); };
            AddChild(tick);
            if (_withShot) AddChild(Look.Text("your last table's picture goes too", new Rect2(edge, y, wide, small * 1.5f), small, Tiles.InkSoft, Words.Along()));
        }
        // The error text goes between the picture side and the send button.
        Troubled(new Rect2(Words.Rtl ? inside.Position.X + send.Size.X + H * 0.03f : inside.End.X - send.Size.X - H * 0.03f - boxWide, y, boxWide, send.Size.Y));
        float rightX = boxWide + send.Size.X;
        float sugTop = y + send.Size.Y + H * 0.02f;
        // Suggestions fill the space under the send button and the error text, down to the sheet's
        // bottom.
        _suggestBox = new ScrollContainer { Position = new Vector2(Words.Rtl ? inside.Position.X : inside.End.X - rightX, sugTop), Size = new Vector2(rightX, Mathf.Max(0, inside.End.Y - sugTop)), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        AddChild(_suggestBox);
        Suggestions();
    }

    private IReadOnlyList<HelpBookSaid> Suggested => _sample ? Samples.Suggested : (IReadOnlyList<HelpBookSaid>?)Wire?.Suggested ?? Array.Empty<HelpBookSaid>();

    /// <summary>Redraws just the suggestions under the question being typed: it does not rebuild the page, so the picture and the field stay as they are.</summary>
    private void Suggestions()
    {
        // Build frees the box when the page changes; the validity check covers a version change
        // arriving after that.
        if (_suggestBox == null || !GodotObject.IsInstanceValid(_suggestBox)) return;
        foreach (var child in _suggestBox.GetChildren()) child.QueueFree();
        // Recorded before drawing so _Process does not call this again until the wire's version
        // moves.
        _drawnSuggest = Wire?.SuggestVersion ?? 0;
        var list = Suggested;
        if (list.Count == 0) return;
        float wide = Mathf.Max(0f, _suggestBox.Size.X - H * 0.03f);
        int font = Mathf.RoundToInt(H * 0.024f);
        int small = Mathf.RoundToInt(H * 0.026f);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(wide, 0) };
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.008f));
        _suggestBox.AddChild(box);
        box.AddChild(Wrapped(Words.T("maybe one of these answers it"), font, Tiles.InkSoft, wide, Look.Serif));
        foreach (var answer in list)
        {
            // Only the suggestion whose page equals _opened is expanded.
            bool open = _opened == answer.Page;
            Button line = new() { Flat = true, FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(wide, 0) };
            line.MouseDefaultCursorShape = CursorShape.PointingHand;
            long page = answer.Page;
            // Pressing the open suggestion closes it; pressing another opens it and closes the
            // first, since _opened holds a single page.
            line.Pressed += () => { _opened = _opened == page ? null : page; Suggestions(); };
            string marked = (open ? "▾ " : "▸ ") + answer.Question;
            var label = Wrapped(marked, small, Tiles.Cobalt, wide, Look.Bold);
            label.MouseFilter = MouseFilterEnum.Ignore;
            line.AddChild(label);
            // Estimates wrapped lines from the unwrapped width, at least one. For example, 700 px
            // of text in a 300 px box gives 3 lines and a button 4.5 font sizes tall.
            int prints = Mathf.Max(1, Mathf.CeilToInt(Look.Bold.GetStringSize(marked, HorizontalAlignment.Left, -1, small).X / wide));
            line.CustomMinimumSize = new Vector2(wide, small * 1.5f * prints);
            box.AddChild(line);
            if (!open) continue;
            box.AddChild(Wrapped(answer.Answer, small, Tiles.Ink, wide, Look.Serif));
            Button that = Plate("that answers it", new Vector2(H * 0.28f, H * 0.06f), font, Kit.Kind.Plain);
            // The question is dropped unsent: suggestions are forgotten and the view returns to
            // the list with its fields cleared.
            that.Pressed += () => { Wire?.ForgetSuggestions(); _page = "list"; _typed = _asked = ""; _kind = null; _opened = null; Build(); };
            var row = new HBoxContainer();
            row.AddChild(that);
            box.AddChild(row);
        }
    }

    private static Label Wrapped(string text, int size, Color colour, float wide, Font font)
    {
        var label = new Label
        {
            Text = text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(wide, 0),
            AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled,
            TextDirection = Control.TextDirection.Auto,
            HorizontalAlignment = Words.Along(),
        };
        label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", colour);
        return label;
    }

    private void Question(Rect2 inside)
    {
        int font = Mathf.RoundToInt(H * 0.03f);
        int small = Mathf.RoundToInt(H * 0.024f);
        var along = Words.Along();
        HelpOpen open = Shown;
        if (open == null)
        {
            // Build kept the reply field for this page; with no page to reply to, it is removed.
            _replyField?.QueueFree();
            _replyField = null;
            AddChild(Look.Text("asking support", new Rect2(inside.Position.X, inside.Position.Y + H * 0.2f, inside.Size.X, font * 2), font, Tiles.InkSoft, HorizontalAlignment.Center));
            Troubled(new Rect2(inside.Position.X, inside.Position.Y + H * 0.3f, inside.Size.X, H * 0.1f));
            return;
        }
        string head = KindShown(open.Category) + Apart + StateShown(open.State, false);
        // A due time shows only while the question is open.
        if (open.State == "open" && open.Due is {} due) head += Apart + Words.T("the house answers by {0}", When(due));
        AddChild(Look.Text(head, new Rect2(inside.Position.X, inside.Position.Y, inside.Size.X, small * 1.5f), small, Tiles.Cobalt, along, font: Look.Bold));
        // The bottom 20% of the height is kept for the reply field, send and solve buttons.
        float bottom = H * 0.2f;
        float top = inside.Position.Y + small * 2.2f;
        var scroll = new ScrollContainer { Position = new Vector2(inside.Position.X, top), Size = new Vector2(inside.Size.X, inside.End.Y - bottom - top), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", Mathf.RoundToInt(H * 0.016f));
        box.CustomMinimumSize = new Vector2(inside.Size.X, 0);
        scroll.AddChild(box);
        AddChild(scroll);
        float max = inside.Size.X * 0.78f;
        foreach (HelpNoteSaid note in open.Notes)
        {
            bool player = note.Who == "player";
            var said = new Label { Text = note.Text, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(max - font, 0), AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled, TextDirection = Control.TextDirection.Auto };
            said.AddThemeFontOverride("font", Look.Serif);
            said.AddThemeFontSizeOverride("font_size", font);
            said.AddThemeColorOverride("font_color", player ? Kit.OnNavy : Tiles.Ink);
            var who = new Label { Text = Words.T(WhoShown(note.Who)) + Apart + When(note.At), AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled };
            who.AddThemeFontOverride("font", Look.Bold);
            who.AddThemeFontSizeOverride("font_size", small);
            who.AddThemeColorOverride("font_color", player ? Kit.OnNavy with { A = 0.75f } : Tiles.Cobalt);
            var column = new VBoxContainer();
            column.AddChild(who);
            column.AddChild(said);
            var frame = new PanelContainer { CustomMinimumSize = new Vector2(max, 0) };
            var style = new StyleBoxFlat { BgColor = player ? Kit.Navy : Kit.CardPaper, BorderColor = player ? Kit.Navy : Kit.Navy with { A = 0.3f }, AntiAliasing = true };
            style.SetBorderWidthAll(1);
            style.SetCornerRadiusAll(10);
            style.SetContentMarginAll(font * 0.5f);
            frame.AddThemeStyleboxOverride("panel", style);
            frame.AddChild(column);
            var hand = new HBoxContainer { CustomMinimumSize = new Vector2(inside.Size.X, 0) };
            // Spacers on either side push the player's notes to the far end of the row and the
            // others to the start.
            if (player) hand.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
            hand.AddChild(frame);
            if (!player) hand.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
            box.AddChild(hand);
        }
        // Deferred so the scroll bar's range is known after layout; it then jumps to the newest
        // note.
        Callable.From(() => scroll.ScrollVertical = (int)scroll.GetVScrollBar().MaxValue).CallDeferred();
        float fieldY = inside.End.Y - bottom + H * 0.02f;
        LineEdit field = _replyField;
        if (field == null)
        {
            field = Kit.Field("", H, font, 2000);
            field.TextChanged += text => _reply = text;
            field.TextSubmitted += _ => Reply();
            AddChild(field);
            _replyField = field;
        }
        else MoveChild(field, GetChildCount() - 1);
        field.PlaceholderText = Words.T(open.State == "closed" ? "write here to open it again" : "write here");
        // Assigned only when different, so a field already showing _reply is left untouched.
        if (field.Text != _reply) field.Text = _reply;
        field.Size = new Vector2(inside.Size.X * 0.74f, H * 0.075f);
        field.Position = new Vector2(Words.Rtl ? inside.End.X - field.Size.X : inside.Position.X, fieldY);
        Button send = Plate("send", new Vector2(inside.Size.X * 0.22f, H * 0.075f), Mathf.RoundToInt(H * 0.028f), Kit.Kind.Main);
        send.Position = new Vector2(Words.Rtl ? inside.Position.X : inside.End.X - send.Size.X, fieldY);
        send.Disabled = Busy;
        send.Pressed += Reply;
        AddChild(send);
        fieldY += H * 0.095f;
        if (open.State != "closed")
        {
            Button done = Plate("it is solved", new Vector2(H * 0.28f, H * 0.06f), Mathf.RoundToInt(H * 0.026f), Kit.Kind.Plain);
            done.Position = new Vector2(Words.Rtl ? inside.End.X - done.Size.X : inside.Position.X, fieldY);
            done.Disabled = Busy;
            // Solves the question this page was built for, by its captured Id.
            done.Pressed += () => Wire?.SolveHelp(open.Id);
            AddChild(done);
        }
        Troubled(new Rect2(inside.Position.X + H * 0.32f, fieldY, inside.Size.X - H * 0.32f, H * 0.07f));
    }
    
    private void Troubled(Rect2 where)
    {
        // Nothing is drawn while the wire reports no trouble.
        string wrong = Trouble;
        if (wrong == null) return;
        AddChild(Look.Text(wrong, where, Mathf.RoundToInt(H * 0.026f), Tiles.RedInk, Words.Along()));
    }
    
    private void Open(long id) {
        _page = "ticket";
        _ticket = id;
        _reply = "";
        // Shown stays null until the wire's page for this id arrives, so the first build shows
        // "asking support".
        Wire?.WatchHelp(id);
        Build();
    }
    
    private void Send()
    {
        // The category must be chosen and the text non-blank; nothing is sent while another
        // request is out.
        if (_kind == null || _typed.Trim().Length == 0 || Busy) return;
        Wire?.OpenHelp(_kind, _typed.Trim());
        // The box keeps its words until the ticket comes back open: a refused send should not cost the player what they wrote.
    }
    
    private void Reply()
    {
        // Blank replies and replies while busy are ignored.
        if (_reply.Trim().Length == 0 || Busy) return;
        Wire?.WriteHelp(_ticket, _reply.Trim());
        // The field empties on the next Build, which copies _reply into it.
        _reply = "";
    }
    
    private void Back()
    {
        // From the list, back closes the whole view; from any other page it returns to the list,
        // closes the open question on the wire and asks for a fresh list.
        if (_page == "list") { EmitSignal(SignalName.Closed); QueueFree(); }
        else { _page = "list"; _asked = ""; _opened = null; Wire?.ForgetSuggestions(); Wire?.CloseHelp(); Wire?.AskHelps(); Build(); }
    }

    private const double AskAfter = 0.8;
    private const int LeastTyped = 4;

    private long? _opened;

    /// <summary>
    /// Separator for joined labels; RTL uses an Arabic comma.
    /// </summary>
    private static string Apart => Words.Rtl ? "، " : "  ·  ";

    /// <summary>
    /// An unknown category finds the default tuple, whose name is null, and falls back to
    /// "something else".
    /// </summary>
    private static string KindShown(string word) => Words.T(Kinds.FirstOrDefault(kind => kind.word == word).name ?? "something else");

    /// <summary>
    /// "waiting" means the house has answered; unread adds a prompt to read it. "open" and any
    /// other state show as waiting for an answer.
    /// </summary>
    private static string StateShown(string state, bool unread) => Words.T(state switch
    {
        "closed" => "closed",
        "waiting" when !unread => "answered",
        "waiting" => "answered: read it",
        _ => "waiting for an answer",
    });

    /// <summary>
    /// Notes from "player" read as "you", from "bot" under the bot's name, and anything else as the
    /// house.
    /// </summary>
    private static string WhoShown(string who) => who switch { "player" => "you", "bot" => "Sorush", _ => "the house" };

    private static string When(DateTime utc) => MyClock.Stamp(utc);
}
