/*
 * Builds and runs parts of the game's front screen: the cups page, the account-erasing panel, the
 * lantern buttons for each game's ways in, and the drawn title, motto and fanned-card mark. The
 * erase flow runs EraseAtTheDoor, then Connect, then Show(Panel.Erase), whose BuildErase picks
 * Gone, Digits or Asking from the state of the live connection in _online. The buttons on that
 * panel go through StillErasing, which can re-dial and carry an awaited code over to the new
 * connection. The cups page opens through ShowTheCupOf, which stores the wanted cup in
 * CupsView.Ask for ShowTheCups to read back, and CupsHungUp lends a fresh connection to a page
 * already open. GameWays picks the set of ways from the door's chosen game, and Niche turns any
 * way without an action into a dimmed, disabled button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.HaftKhabis.Core;
using Quamevel.HaftKhabis.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;
using Quamevel.Pasur.Bots;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;
using Quamevel.Shelem.Bots;

namespace Quamevel.Hokm;

// The door of the game: ways in, the open room and the little pages above it.
public partial class DoorView : Control
{
    /// <summary>
    /// Created lazily by CupWire only when the launch arguments hold "--cups-sample", then reused
    /// for the rest of this view's life.
    /// </summary>
    private WiredTable? _cupSample;
    private CupsView? _cups;
    public const string PrivacyAt = "https://cardhouse.example/privacy";
    public const string DiscordAt = "https://cardhouse.example/discord/";
    /// <summary>
    /// A file path whose trimmed contents TypeFromTheFile sends as the erase code; it is set to
    /// null once a non-empty code is read, so the code goes out at most once.
    /// </summary>
    private string? _eraseDigitsFrom;
    const float DoorWide = 1672f, DoorHigh = 941f;

    /// <summary>
    /// With the sample flag this is the built-in sample wire; otherwise it is the live connection,
    /// which may be null when nothing is connected.
    /// </summary>
    WiredTable? CupWire => Launch.Said.Contains("--cups-sample")
        ? _cupSample ??= new CupsView().SampleWire()
        : _online;

    private Drawn? _title;
    private CupBoard? _board;
    private Drawn? _motto;
    private Rect2? _fanHome;
    const float Edge = 0.08f;

    private GiftSpot? _gift;
    private ChestOpening? _giftOpening;
    private bool _giftAsked;
    private (string badge, int grows)? _badgeAsked;
    private (long play, string word)? _givenAsked;
    private double _giftWaited;
    private Rect2 _purseRect;
    private string? _giftTrouble;
    private static bool _giftShown;
    const double GuidePause = 1.2;
    private double _guideSince;
    private bool _guideGameTold;
    private HelpView? _help;
    private string? _signInDigitsFrom;
    private string? _typedInvite;
    private int _inviteSeen;
    private string? _inviteSampleNo;
    private LadderView? _ladder;
    private DoorPass? _pass;
    const float PassPlaqueHigh = 0.14f;
    private DoorLetter? _letter;
    const float LetterShare = 0.95f;
    private static int _newerSeen;
    private Choice? _newerCard;
    private bool _updatedLooked;
    private PairsView? _pairs;
    private LadderView? _pasurHall;
    private int? _pasurSitAt;
    private PatoqView? _patoq;
    public const string InviteFile = "user://invite.txt";
    private double _sinceInviteLook;
    private static bool _inviteTaken;
    private static bool _friendTaken;
    public const string FriendFile = "user://friend.txt";
    public const string ReferrerFile = "user://referrer.txt";
    const int TakenInAHundred = 10;
    const int FitsTimes = 20;

    private Control? _stage;
    private Drawn? _pricedTable;
    private Label? _waitingWords;
    private Label? _lookingWords;
    private bool _closingSeen;
    private Vector2? _swipeFrom;
    private bool _pricesSample;
    const double SlideSeconds = 0.35;
    const ulong SunTurnMs = 4000UL;
    const float SunShare = 0.23f, SunEdge = 0.30f;
    private bool _pricesKhabis;
    private (int rank, int wagers, int rounds)? _khabisSitAt;
    private LadderView? _khabisHall;
    private bool _pricesPasur;
    private bool _pricesShelem;
    private (int wagers, int rounds, bool jokers)? _shelemSitAt;
    private bool _shelemJokers;
    private LadderView? _shelemHall;

    private Hall? _hall;
    Control? _roomMiddle;
    Label? _roomCount;
    VBoxContainer? _tileTables;
    KhabisRoom? _khabisRoom;
    Task<Cord>? _khabisJoining;
    PasurRoom? _pasurRoom;
    Task<Cord>? _pasurJoining;
    bool _joinFirstHeard;
    ShelemRoom? _shelemRoom;
    Task<Cord>? _shelemJoining;
    const int AgainAfter = 62;
    ulong _codeAsked;
    Button? _again;
    Button? _send;
    bool? _sendHeld;
    LineEdit? _codeBox;
    IEnumerator<bool>? _laying;
    Label? _stamp;
    // One introduction a process, not one a visit: closing the window
    // and opening it again must not read the same page out again.
    private static bool _schoolShown;

    private bool _purseOnly;
    private bool _quietTalk;
    public const string PushFile = "user://push.txt";
    public const string PushTrouble = "user://push-error.txt";
    private static string? _pushSaidThisRun;
    private double _purseWaited;

    private static bool _houseShown;
    private static bool _aloneShown;
    private static bool _roomShown;
    private VBoxContainer? _tables;
    private LineEdit? _code;
    private string? _typedAddress;   // what was walked into, kept through redraws
    private CheckBox? _lan;
    private Label? _trouble;
    private Button? _sit;
    private volatile bool _fresh;
    private bool _straightThrough;
    private static bool _walkedThrough;
    private WiredTable? _online;
    private ShopView? _shop;
    private int _pricesAsked;
    private int? _chosenPrice;
    private int _chosenRounds;
    private int _seen;
    private double _seatedFor;
    private const double SeatedShown = 1;
    private string? _queueTrouble;
    private bool _backToDoors;
    private Panel _panel;
    private bool _seating;
    private float _lift;
    private bool _renaming;
    const int DoorLineSize = 18;
    private string? _refused;
    private string? _tableSaid;
    private MyCardsView? _myCards;
    private bool _signingOut;
    const double Silent = 5;
    // What every refused trip at the door is asked to say. Never a word a
    // "works" check could mistake for one that did.
    const string NotJustNow = "that could not be done just now: try again in a moment";
    const double ErrandLooks = 3;
    /// <summary>
    /// Computed in ulong: 10 × 60 × 1000 = 600,000, which is ten minutes if counted in milliseconds
    /// like SunTurnMs.
    /// </summary>
    const ulong ErrandLasts = 10UL * 60UL * 1000UL;
    private bool _vouchTie;
    private string? _sheetNonce;
    private string? _errandProvider;
    private string? _errandWord;
    private ulong _errandUntil;
    private double _errandLookIn;
    const int ErrandCodeTries = 5;
    private bool _heldShown;
    private (int rank, bool easier)? _askedShown;
    private bool _vouchPressed;

    private MyPage? _mine;
    private bool _chairKept;

    private Control? _looks;

    private SashView? _sash;

    void ShowTheCupOf(long cup)
    {
        // An open cups or shop page blocks a second cups page; the request is dropped rather than
        // queued, and CupsView.Ask keeps its old value.
        if (_cups != null || _shop != null) return;
        // CupsView.Ask is a static handoff: ShowTheCups reads it back on the next line it runs.
        CupsView.Ask = cup;
        ShowTheCups();
    }

    void ShowTheCups()
    {
        // Set before connecting, so it stays set even when Connect fails and the page never opens.
        _backToDoors = true;
        var sample = Launch.Said.Contains("--cups-sample");
        // A sample run never connects; otherwise a failed Connect abandons opening the page.
        if (!sample && !Connect(quiet: false)) return;
        var cup = CupsView.Ask;
        var wire = cup != null ? CupWire : null;
        // When a specific cup was asked and the wire has heard its cups, the game follows which
        // list holds that cup; otherwise the door's chosen game decides. For example, a cup found
        // only in PasurCups gives Pasur true and the other two false, even while the door shows
        // another game.
        var pasur = cup != null && wire is { CupsHeard: true }
            ? wire.PasurCups.Contains(cup.Value) : _pasurChosen;
        var khabis = cup != null && wire is { CupsHeard: true }
            ? wire.KhabisCups.Contains(cup.Value) : _khabisChosen;
        var shelem = cup != null && wire is { CupsHeard: true }
            ? wire.ShelemCups.Contains(cup.Value) : _shelemChosen;
        _cups = new CupsView
            { Size = Size, Pasur = pasur, Khabis = khabis, Shelem = shelem };
        // A built-in sample never takes the connection it was lent.
        if (!sample) _cups.Wire = _online;
        // Clearing _cups on close is what lets the guard in ShowTheCupOf open a page again later.
        _cups.Closed += () => { _cups = null; Show(Panel.Doors); };
        _cups.SignIn += () => { _cups = null; SignInAtTheDoor(); };
        _cups.Purse += ShowTheKiosk;
        AddChild(_cups);
        GuideOnAPage("cup");
    }

    void TellCupMail(bool on)
    {
        _backToDoors = true;
        if (!Connect(quiet: false)) return;
        // The email setting is sent only over a connection Connect has just confirmed; on failure
        // nothing is sent.
        _online.Notify("email", on);
    }

    // Connect saw no connection and re-dialled: the new one's wire is not
    // the lent one. CupsView understands being shown again.
    void CupsHungUp()
    {
        // Nothing is re-dialled unless a cups page is open; with one open, it is handed the
        // connection Connect leaves in _online.
        if (_cups == null || !Connect(quiet: false)) return;
        _cups.Wire = _online;
    }

    void EraseAtTheDoor()
    {
        // When erasing is handled on the site, the in-app erase panel is never built.
        if (EraseOnTheSite()) return;
        LetGo();
        _backToDoors = true;
        // Without a connection the erase panel is not shown, though _backToDoors is already set.
        if (!Connect(quiet: false)) return;
        Show(Panel.Erase);
    }

    void BuildErase()
    {
        Title(40, 26f);
        var panel = PanelBox(new Vector2(560f, 430f), 160f);
        // Checks run in order: a parting date wins over Forgotten, Forgotten wins over awaited
        // digits, and with none of these the ask screen is built. An account shut with a date gets
        // Gone with that day; a forgotten guest gets Gone with null.
        if (_online?.PartingOn is DateOnly on) { Gone(panel, on); return; }
        if (_online is { Forgotten: true }) { Gone(panel, null); return; }
        if (_online?.ErasingAwaited is { } letter) Digits(panel, letter);
        else Asking(panel);
    }

    // The row says what is happening and the ask buttons stand until
    // there is an answer.
    void Asking(Control panel)
    {
        var guest = !Session.SignedIn;
        panel.AddChild(Look.Text(guest ? "forget this device" : "delete my account",
            new Rect2(30f, 26f, 500f, 34f), 26,
            Look.GoldBright));
        if (guest)
            Paragraph(panel, "this device is a guest: it has no address and no purse. "
                + "forgetting it erases its name and what it has played, at once, "
                + "and nothing brings them back.",
                new Rect2(30f, 70f, 500f, 100f), 15);
        else
        {
            Paragraph(panel, "your name, your address, your friends and what you wrote to "
                + "them, your badges and everything you own here will be erased, and the "
                + "coins in your purse go with them. nothing brings them back.",
                new Rect2(30f, 70f, 500f, 92f), 15);
            Paragraph(panel, "it is done in thirty days. sign in again before "
                + "then and everything is as you left it.",
                new Rect2(30f, 168f, 500f, 50f), 15);
            Paragraph(panel, "to be sure it is you, we post six digits to your address.",
                new Rect2(30f, 222f, 500f, 30f), 15);
        }
        // While either request is in flight the ask button is disabled, so it cannot send twice.
        var busy = _online is { AskingToGo: true } or { ProvingToGo: true };
        var ask = Look.Ivory(guest ? "forget this device" : "post me a code", FitsTimes);
        ask.Position = new Vector2(30f, 276f);
        ask.Size = new Vector2(guest ? 280f : 220f, 50f);
        ask.Disabled = busy;
        ask.Pressed += () =>
        {
            // StillErasing may re-dial; if that fails the press does nothing more.
            if (!StillErasing()) return;
            _online!.AskToErase(guest);
            // Showing the panel again rebuilds it, so the busy state or the awaited digits appear
            // at once.
            Show(Panel.Erase);
        };
        panel.AddChild(ask);
        NotNow(panel, new Vector2(390f, 279f));
        Trouble(panel);
    }

    // The service with digits owed says where they went and waits for them.
    void Digits(Control panel, WiredTable.ErasingLetter letter)
    {
        panel.AddChild(Look.Text("the code",
            new Rect2(30f, 26f, 500f, 34f), 26,
            Look.GoldBright));
        // Minutes == 1 picks the singular sentence; six digits good for ten minutes take the third
        // template with 6, the shown address and 10.
        Paragraph(panel, letter.Minutes == 1
            ? Words.T("{0} digits went to {1}. they are good once, for a minute.", letter.Digits, letter.Shown)
            : Words.T("{0} digits went to {1}. they are good once, for {2} minutes.", letter.Digits, letter.Shown, letter.Minutes),
            new Rect2(30f, 70f, 500f, 50f), 15);
        Paragraph(panel, "typing them shuts your account now, and erases it in thirty days.",
            new Rect2(30f, 122f, 500f, 50f), 15);
        // The placeholder is a row of zeros as long as the code, and never shorter than one zero,
        // even when Digits is zero.
        var digits = Look.Field(new string('0', Math.Max(1, letter.Digits)), 30,
            letter.Digits, false, LineEdit.VirtualKeyboardTypeEnum.Number);
        digits.Size = new Vector2(240f, 58f);
        digits.Position = new Vector2(30f, 190f);
        digits.Alignment = HorizontalAlignment.Center;
        // _typedDigits outlives the rebuilds that Show triggers, so typed digits are restored and
        // TextChanged keeps the copy current.
        digits.Text = _typedDigits;
        digits.TextChanged += t => _typedDigits = t;
        panel.AddChild(digits);
        digits.GrabFocus();
        // Restoring the text leaves the caret elsewhere, so it is moved to the end for typing to
        // continue.
        digits.CaretColumn = digits.Text.Length;
        var send = Look.Ivory("delete my account", FitsTimes);
        send.Position = new Vector2(292f, 192f);
        send.Size = new Vector2(238f, 54f);
        send.Disabled = _online is { ProvingToGo: true };
        // The button and the Enter key both go through Prove, which ignores a blank code.
        send.Pressed += () => Prove(digits.Text);
        digits.TextSubmitted += _ => Prove(digits.Text);
        panel.AddChild(send);
        NotNow(panel, new Vector2(390f, 279f));
        Trouble(panel);
    }

    // Shut: the day said, and what can still be done about it.
    void Gone(Control panel, DateOnly? on)
    {
        panel.AddChild(Look.Text(on == null ? "this device is forgotten" : "your account is shut",
            new Rect2(30f, 26f, 500f, 34f), 26,
            Look.GoldBright));
        // A date means an account that is shut but can still be kept by signing in; null means a
        // forgotten guest device.
        Paragraph(panel, on is { } day
            ? Words.T("it will be erased on {0}. sign in again before then and it stays. a letter has gone to your address saying the same.", Said(day))
            : "whoever plays on it next is somebody new.",
            new Rect2(30f, 70f, 500f, 100f), 15);
        var back = Look.Ivory("the door", FitsTimes);
        back.Position = new Vector2(30f, 276f);
        back.Size = new Vector2(180f, 50f);
        back.Pressed += GoHome;
        panel.AddChild(back);
    }

    // Digits left in a file are sent once and only once.
    void TypeFromTheFile()
    {
        // Sends only on the erase panel, only while digits are awaited, no proof is in flight and
        // there is no door trouble.
        if (_eraseDigitsFrom == null || _panel != Panel.Erase) return;
        if (_online is not { ErasingAwaited: not null, ProvingToGo: false,
                           DoorTrouble: null }) return;
        // A missing file, a read error or an empty file returns without clearing the path, so a
        // later call tries the file again.
        if (!File.Exists(_eraseDigitsFrom)) return;
        string? code;
        try { code = File.ReadAllText(_eraseDigitsFrom).Trim(); }
        catch (IOException) { return; }
        if (code is not { Length: > 0 }) return;
        // Cleared before Prove, so the same code is not read and sent again even when proving
        // fails.
        _eraseDigitsFrom = null;
        Prove(code);
    }

    static string Said(DateOnly day) => MyClock.Day(day, true);

    void Prove(string code)
    {
        // A blank code is ignored before any re-dial is attempted.
        if (string.IsNullOrWhiteSpace(code) || !StillErasing()) return;
        _online!.ProveToErase(code);
    }

    void NotNow(Control panel, Vector2 where)
    {
        var back = Look.Ghost("not now", DoorLineSize, false);
        back.Position = where;
        back.Size = new Vector2(140f, 44f);
        back.Pressed += BackToTheGear;
        panel.AddChild(back);
    }

    void BackToTheGear()
    {
        // Cancels the pending erasing and empties the typed digits, so the next visit starts
        // clean.
        _online?.StopErasing();
        _typedDigits = string.Empty;
        LetGo();
        // Without Tiles.On the way back is the settings panel; with it, the doors with the
        // settings page shown on top.
        if (!Tiles.On) { Show(Panel.Settings); return; }
        Show(Panel.Doors);
        ShowMyPage("settings");
    }

    // The line that says what is happening, left where this screen lays it.
    void Trouble(Control panel)
    {
        var trouble = _online?.DoorTrouble;
        // Door trouble wins over status; the status is an empty string while the connection is
        // choosing, and "not connected" when there is no connection.
        var status = _online == null ? "not connected"
            : _online.Choosing ? string.Empty : _online.Status;
        // Trouble text is drawn in a warning colour, plain status in the dim bone colour.
        _trouble = Fitted(panel, trouble ?? status,
            new Rect2(30f, 346f, 500f, 60f),
            15, trouble == null ? Look.BoneDim : new Color("e8a33d"));
    }

    bool StillErasing()
    {
        // On a missing or hung-up connection it keeps the awaited letter, lets go, re-dials and
        // hands the letter to the new connection, so a code already posted can still be typed. It
        // returns false only when re-dialling fails.
        if (_online is not { HungUp: false })
        {
            var awaiting = _online?.ErasingAwaited;
            LetGo();
            if (!Connect(quiet: false)) return false;
            _backToDoors = true;
            if (awaiting != null) _online.AwaitErasing(awaiting);
        }
        return true;
    }

    // The game's ways in, and at a desk a way out.
    (string Word, string Art, Action? Open)[] WaysOf()
    {
        var ways = GameWays();
        // The Exit way is appended only at a desk, as the last entry.
        if (!FullScreen.AtADesk) return ways;
        return [.. ways, ("Exit", "exit", () => GetTree().Quit())];
    }

    (string Word, string Art, Action? Open)[] GameWays()
    {
        var signedIn = Session.SignedIn;
        // Pasur is checked first, then khabis by its key, then shelem, and anything else gets the
        // default set. Online play and the leaderboard are null when signed out, which Niche turns
        // into dimmed buttons.
        if (_pasurChosen)
            return
            [
                ("Play online", "online", signedIn ? PlayPasurOnline : (Action?)null),
                ("In this room", "room", () => { LetGo(); Show(Panel.Room); }),
                ("Alone", "alone", PlayPasurAlone),
                ("The school", "school", OpenThePasurSchool),
                ("Leaderboard", "ladder", signedIn ? ShowPasurBoard : (Action?)null),
            ];
        if (Chosen.Key == "khabis")
            return
            [
                ("Play online", "online", signedIn ? PlayKhabisOnline : (Action?)null),
                ("In this room", "room", () => { LetGo(); Show(Panel.Room); }),
                ("Alone", "alone", PlayKhabisAlone),
                ("The school", "school", OpenTheKhabisSchool),
                ("Leaderboard", "ladder", signedIn ? ShowKhabisBoard : (Action?)null),
            ];
        if (_shelemChosen)
            return
            [
                ("Play online", "online", signedIn ? PlayShelemOnline : (Action?)null),
                ("In this room", "room", () => { LetGo(); Show(Panel.Room); }),
                ("Alone", "alone", PlayShelemAlone),
                ("The school", "school", OpenTheShelemSchool),
                ("Leaderboard", "ladder", signedIn ? ShowShelemBoard : (Action?)null),
            ];
        return
        [
            ("Play online", "online", signedIn ? PlayOnline : (Action?)null),
            ("In this room", "room", () => { LetGo(); Show(Panel.Room); }),
            ("Alone", "alone", PlayAlone),
            ("The school", "school", OpenTheSchool),
            ("Leaderboard", "ladder", signedIn ? ShowTheLadder : (Action?)null),
        ];
    }

    // A way that is not open stays dim, under the pointer too.
    static void Quiet(Button button)
    {
        // The dim modulate is set again on pointer enter and exit, so the look holds while the
        // pointer moves over the button.
        Pointer.Still(button);
        button.Disabled = true;
        button.Modulate = new Color(1f, 1f, 1f, 0.55f);
        button.MouseEntered += () => button.Modulate = new Color(1f, 1f, 1f, 0.55f);
        button.MouseExited += () => button.Modulate = new Color(1f, 1f, 1f, 0.55f);
    }

    static void DrawTheTitle(CanvasItem on, Vector2 box)
    {
        // The picture path is built from the chosen game's key; if no picture loads, the game's
        // word is drawn instead.
        var picture = DoorPicture("res://assets/skins/fereydun/title-" + Chosen.Key + ".png");
        if (picture == null)
        {
            // The fallback text is at most 60% of the box height and fitted to its width, with the
            // baseline at 70% of the height.
            var size = Look.Fits(Look.Bold, Words.T(Chosen.Word), Mathf.RoundToInt(box.Y * 0.6f), box.X);
            on.DrawString(Look.Bold, new Vector2(0f, box.Y * 0.7f), Words.T(Chosen.Word),
                HorizontalAlignment.Center, box.X, size, Tiles.Cream);
            return;
        }
        // Taking the smaller ratio keeps the aspect: a 400×100 box and an 800×100 picture give
        // scale 0.5, drawn at 400×50 with a 25 px top offset.
        var scale = Mathf.Min(box.X / picture.GetWidth(), box.Y / picture.GetHeight());
        var drawn = picture.GetSize() * scale;
        on.DrawTextureRect(picture, new Rect2((box - drawn) / 2f, drawn), false);
    }

    void SayTheMotto()
    {
        var motto = _motto;
        // The motto node may already be freed, so it is checked before use.
        if (motto == null || !IsInstanceValid(motto)) return;
        motto.QueueRedraw();
        // Made transparent, then tweened back to white over 0.25 seconds, so the new motto fades
        // in.
        motto.Modulate = Colors.Transparent;
        motto.CreateTween().TweenProperty(motto, "modulate", Colors.White, 0.25);
    }

    // One line when it fits, two when it does not.
    void DrawTheMotto(CanvasItem on, Vector2 box, int most)
    {
        var motto = Words.T(Chosen.Motto);
        var size = Look.Fits(Look.Bold, motto, most, box.X);
        var ascent = Look.Bold.GetAscent(size);
        var descent = Look.Bold.GetDescent(size);
        // Measured at the fitted size; if it is wider than the box, it is drawn as at most two
        // centred lines instead.
        if (Look.Bold.GetStringSize(motto, HorizontalAlignment.Left, -1f, size).X <= box.X)
        {
            // A baseline at (height + ascent − descent) / 2 centres the glyphs vertically in the
            // box.
            on.DrawString(Look.Bold, new Vector2(0f, (box.Y + ascent - descent) / 2f), motto,
                HorizontalAlignment.Center, box.X, size, Tiles.Cream);
            return;
        }
        on.DrawMultilineString(Look.Bold, new Vector2(0f, box.Y / 2f - descent), motto,
            HorizontalAlignment.Center, box.X, size, 2, Tiles.Cream);
    }

    // A lantern in its niche: the picture, its word along the bottom, and
    // quiet when it opens nothing.
    static Button Niche(string word, string art, Vector2 size, Vector2 at, Action? open,
        out Button button)
    {
        var picture = DoorPicture("res://assets/door/lantern/" + art + ".png");
        var said = Words.T(word);
        button = Bare(size, (on, box) =>
        {
            if (picture != null)
                on.DrawTextureRect(picture, new Rect2(Vector2.Zero, box), false);
            // The word is at most 10% of the niche height and fits within 78% of its width; its
            // baseline centres the text on 88.5% of the height.
            var fits = Look.Fits(Look.Bold, said, Mathf.RoundToInt(box.Y * 0.1f), box.X * 0.78f);
            var y = box.Y * 0.885f + (Look.Bold.GetAscent(fits) - Look.Bold.GetDescent(fits)) / 2f;
            on.DrawString(Look.Bold, new Vector2(0f, y), said, HorizontalAlignment.Center,
                box.X, fits, Kit.EnamelNavy);
        });
        button.Position = at;
        // No action means a quiet, disabled button; otherwise the action is wired to Pressed.
        if (open == null) Quiet(button);
        else button.Pressed += open;
        return button;
    }

    /// <summary>
    /// An unset or unknown Session.DoorGame falls back to the first entry in Games.
    /// </summary>
    static DoorGame Chosen =>
        Games.FirstOrDefault(game => game.Key == Session.DoorGame) ?? Games[0];

    static bool _pasurChosen => Chosen.Key == "pasur";

    static string CupsGame => Chosen.Key;

    static void Choose(string key) => Session.DoorGame = key;

    // The four fanned cards every carrier needs.
    internal static void DrawFourCards(CanvasItem on, Vector2 mark, float size, Color ink)
    {
        // With offset i − 1.5 the four cards lean −24°, −8°, 8° and 24°, sit at x ±0.24 and ±0.08
        // of size, and drop 0.075·size for the outer pair and 0.025·size for the inner pair,
        // forming an arc.
        for (var i = 0; i < 4; i++)
        {
            var card = new Vector2(size * 0.36f, size * 0.52f);
            var lean = Mathf.DegToRad((i - 1.5f) * 16);
            var at = mark + new Vector2((i - 1.5f) * size * 0.16f, Mathf.Abs(i - 1.5f) * size * 0.05f);
            on.DrawSetTransform(at, lean);
            var rect = new Rect2(-card / 2, card);
            on.DrawRect(rect, Kit.CardPaper);
            on.DrawRect(rect, ink, false, Mathf.Max(1f, size * 0.02f), true);
            // The inner panel is shrunk by 18% of the card width on each side, alternating gold
            // and cobalt.
            on.DrawRect(rect.Grow(-card.X * 0.18f), i % 2 == 0 ? Tiles.Gold : Tiles.Cobalt);
        }
        // The transform is reset so later drawing on the same canvas item is not shifted or
        // rotated.
        on.DrawSetTransform(Vector2.Zero);
    }
}
