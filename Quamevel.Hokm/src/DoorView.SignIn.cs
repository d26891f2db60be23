using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.Hokm.Transport;
using System.Linq;
using System.Threading.Tasks;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    void ToARoomPasurTable(Cord cord, string[] heard)
    {
        PasurView.Next = new PasurWired(cord, heard, Launch.Said.Contains("--autoplay"), false);
        // Listening stops before the scene change, so this screen no longer reads the network once
        // the table scene has the cord.
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
    }

    static bool _shelemChosen => Chosen.Key == "shelem";

    void JoinAShelemTable(System.Net.IPEndPoint where)
    {
        _shelemJoinHeard.Clear();
        _shelemJoining = ShelemRoom.Sit(where, Session.Name);
        Trouble("sat down: waiting for the keeper to deal");
    }

    void KeepAShelemTable()
    {
        _shelemRoom = ShelemRoom.Open(Session.Name, _lanAllowed, _shelemRoomTo, _shelemRoomJokers, 7787);
    }

    /// <summary>
    /// The host's choices, with jokers or without and a game to 200 or to 505, one button each on the
    /// line just above the given point.
    /// </summary>
    void AddShelemRoomChoices(Vector2 over)
    {
        Vector2 size = new(H * 0.13f, H * 0.055f);
        float gap = H * 0.01f;
        int face = Mathf.RoundToInt(H * 0.022f);
        int[] pointings = { 200, 505 };
        var jokers = Kit.Button("with jokers", size, face, _shelemRoomJokers ? Kit.Kind.Main : Kit.Kind.Plain);
        // The jokers button sits left of the pointing buttons, one slot further out than the
        // first; with two pointings it is three widths plus gaps left of the given point.
        jokers.Position = new Vector2(over.X - (pointings.Length + 1) * (size.X + gap), over.Y - size.Y - gap);
        // The whole room panel is rebuilt, so the highlighted button always matches the current
        // choice.
        jokers.Pressed += () => { _shelemRoomJokers = !_shelemRoomJokers; Session.ShelemJokers = _shelemRoomJokers; Sound.Play("tap"); Show(Panel.Room); };
        AddChild(jokers);
        for (int spot = 0; spot < pointings.Length; spot++)
        {
            // Copied into a local so each button's handler keeps its own value instead of the loop
            // variable.
            int one = pointings[spot];
            var choice = Kit.Button(Words.T("to {0}", Words.N(one)), size, face,
                one == _shelemRoomTo ? Kit.Kind.Main : Kit.Kind.Plain);
            // spot 0 goes two slots left of the given point and spot 1 one slot left, so the last
            // pointing ends one gap short of it.
            choice.Position = new Vector2(over.X - (pointings.Length - spot) * (size.X + gap), over.Y - size.Y - gap);
            choice.Pressed += () => { _shelemRoomTo = one; Sound.Play("tap"); Show(Panel.Room); };
            AddChild(choice);
        }
    }

    void TickShelemRoom()
    {
        ShelemRoom room = _shelemRoom;
        if (room != null)
        {
            var here = room.Here;
            // Chairs and the count are redrawn only when the number of players changes, not on
            // every tick.
            if (here.Count != _hereShown)
            {
                _hereShown = here.Count;
                foreach (var chair in _chairs) chair.QueueRedraw();
                if (_roomCount != null)
                    _roomCount.Text = here.Count >= 4 ? "everyone is here" : Words.T("{0} of 4 here  ·  bots take the empty chairs", here.Count);
            }
            if (room.Trouble is { } trouble) Trouble(trouble);
            // Once the room has started and the keeper's own cord is ready, the keeper drops into
            // the joiner's path, and the next tick reads its own cord the way a joiner would.
            if (room.Started && room.Mine.IsCompletedSuccessfully)
            {
                // _shelemRoom is cleared first, so the early return above no longer runs and the
                // joining path takes over.
                _shelemRoom = null;
                _shelemJoinHeard.Clear();
                _shelemJoining = room.Mine;
            }
            // While a room is kept, the joining path is never looked at.
            return;
        }
        Task<Cord> joining = _shelemJoining;
        if (joining is null) return;
        if (joining.IsFaulted || joining.IsCanceled)
        {
            _shelemJoining = null;
            Trouble("the table did not answer: check the connection and try again");
            return;
        }
        if (!joining.IsCompletedSuccessfully) return;
        Cord cord = joining.Result;
        // Everything the keeper said before the deal is kept in _shelemJoinHeard and handed to the
        // table along with the deal, so the table starts from the whole exchange.
        while (cord.TryTake(out string line))
        {
            // A line starting "no " is a refusal; the words after those three characters are shown
            // as they came.
            if (line.StartsWith("no ", System.StringComparison.Ordinal))
            {
                _shelemJoining = null;
                cord.Dispose();
                Trouble(line[3..]);
                return;
            }
            _shelemJoinHeard.Add(line);
            // The deal is the last line this screen reads; the cord then passes to ShelemWired, so
            // later lines stay on it for the table to read.
            if (line.StartsWith("shdeal ", System.StringComparison.Ordinal))
            {
                _shelemJoining = null;
                ShelemView.Next = new ShelemWired(cord, _shelemJoinHeard.ToArray(), Launch.Said.Contains("--autoplay"), false);
                _listening.Cancel();
                GetTree().ChangeSceneToFile("res://scenes/Shelem.tscn");
                return;
            }
        }
        // Checked only after the queue is drained, so lines that arrived before the keeper left
        // are still read.
        if (cord.Broke is not null)   // the keeper went away before the deal arrived
        {
            _shelemJoining = null;
            Trouble("the table did not answer: check the connection and try again");
        }
    }

    void CloseShelemRoom()
    {
        _shelemRoom?.Close();
        _shelemRoom = null;
        // A join still under way is not waited for: its cord is disposed whenever the connection
        // opens, and nothing is done if it fails or is cancelled.
        _shelemJoining?.ContinueWith(joined => joined.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _shelemJoining = null;
    }

    /// <summary>
    /// The sheet the sign-in screens are written on, centred and kept inside the safe edges.
    /// </summary>
    Rect2 SignInSheet()
    {
        // The sheet is never wider than 1.2 times the height, and never runs past the safe edges
        // with their margin on either side.
        float width = Mathf.Min(W - 2 * (Safe + H * 0.045f), H * 1.2f);
        return new Rect2((W - width) / 2, H * 0.17f, width, H * 0.72f);
    }

    (Control sheet, Rect2 inside) KitCard(string title)
    {
        AddChild(Kit.Ground(Size, "me"));
        AddChild(Kit.Back(H, Safe, () => { LetGo(); Show(Panel.Doors); }, "the door"));
        AddChild(Kit.Title(title, H, Safe, W - 2 * Safe - H * 0.5f));
        Rect2 place = SignInSheet();
        var sheet = Kit.Sheet(place, H);
        AddChild(sheet);
        float side = H * 0.12f, over = H * 0.07f;
        // The inner rectangle is in the sheet's own coordinates, inset by side and over from every
        // edge.
        return (sheet, new Rect2(side, over, place.Size.X - 2 * side, place.Size.Y - 2 * over));
    }

    /// <summary>What the last attempt came back with, or where it stands, in the room's words.</summary>
    void KitTrouble(Control sheet, Rect2 inside)
    {
        string wrong = _online?.DoorTrouble;
        // While choosing, the status line is left empty instead of showing the connection's
        // status.
        string standing = _online == null ? "not connected" : _online.Choosing ? "" : _online.Status;
        int face = Mathf.RoundToInt(H * 0.026f);
        Rect2 site = new(inside.Position.X, inside.End.Y - H * 0.07f, inside.Size.X, H * 0.07f);
        // A trouble message outranks the status and is drawn in red ink.
        _trouble = Look.Text(Words.T(wrong ?? standing), site, face,
            wrong == null ? Tiles.InkSoft : Tiles.RedInk);
        Look.Fit(_trouble, Look.Serif, face, site.Size.X);
        sheet.AddChild(_trouble);
        _trouble.CustomMinimumSize = new Vector2(site.Size.X, 0);
        _trouble.Size = site.Size;
    }

    /// <summary>A field on the sheet, font set before it enters the tree the way the lobby's are.</summary>
    LineEdit KitField(Control sheet, string placeholder, Rect2 where, int maxLength, LineEdit.VirtualKeyboardTypeEnum keys)
    {
        LineEdit box = Kit.Field(placeholder, H, Mathf.RoundToInt(H * 0.036f), maxLength, keys);
        box.Position = where.Position;
        box.Size = where.Size;
        sheet.AddChild(box);
        return box;
    }

    static void Put(Control sheet, Button button, Rect2 inside, float from, float top)
    {
        button.Position = new Vector2(Kit.Along(inside, from, button.Size.X), top);
        sheet.AddChild(button);
    }

    void BuildTileSignIn()
    {
        (int asked, bool chosen)? errand = _online?.ErrandAsks;
        // The errand screen takes priority over the held and address screens, but only once its
        // word has been seen.
        if (errand is { } errandAsking && _errandWord != null)
        {
            // The errand's word has been looked at: what it is asking goes up now.
            BuildErrandCode(errandAsking.asked);
            return;
        }
        (string Place, string Reason, string Jurisdiction)? holds = _online?.VouchHeld;
        if (holds is not null)
        {
            BuildHeld();
            return;
        }
        bool asking = _online?.ClaimAfterSignIn != null;
        string asked = _online?.CodeWentTo;
        // With no address asked for yet the address screen is built; otherwise the code screen is
        // built.
        var (sheet, inside) = KitCard(asked == null ? (_backToDoors ? "sign in" : "sign in to play online") : "the code");
        float top = inside.Position.Y;
        if (asked == null)
        {
            Kit.Prose(sheet,
                asking ? "sign in with your address, and Apple will be connected to your account."
                       : (_backToDoors ? "your purse follows you, not this phone. give an address and we post you six digits. there is no password here and never will be."
                       : "online tables are played for coins, and coins belong to a person, not a phone. give an address and we post you six digits. there is no password here and never will be."),
                new Rect2(inside.Position.X, top, inside.Size.X, H * PassPlaqueHigh), H);
            var box = KitField(sheet, "you@example.com", new Rect2(inside.Position.X, top + H * 0.16f, inside.Size.X, H * 0.085f), 254,
                LineEdit.VirtualKeyboardTypeEnum.EmailAddress);
            // What was typed earlier survives a rebuild; only when nothing was typed does the
            // saved email fill the box.
            box.Text = _typedAddress ?? Session.Email;
            box.TextChanged += text => _typedAddress = text;
            box.GrabFocus();
            box.CaretColumn = box.Text.Length;
            var send = Kit.Fitting("post me a code", H, H * SunEdge, Kit.Kind.Main);
            send.Pressed += () => Knock(box.Text);
            box.TextSubmitted += text => Knock(text);
            Put(sheet, send, inside, 0, top + H * 0.29f);
            HoldTheSend(send);

            if (Vouching.Any && !asking)
            {
                VouchButtons(sheet, inside, top + H * 0.40f);
            }
            else if (!asking)
            {
                Kit.Prose(sheet,
                    "whatever we know about your address, the answer to this is the same, so nobody can find out who has an account here by asking.",
                    new Rect2(inside.Position.X, top + H * 0.40f, inside.Size.X, H * 0.10f), H, 0.8f);
            }
        }
        else
        {
            int minutes = _online!.CodeMinutes;
            Kit.Prose(sheet, minutes == 1
                ? Words.T("{0} digits went to {1}. they are good once, for a minute.", _online.CodeDigits, asked)
                : Words.T("{0} digits went to {1}. they are good once, for {2} minutes.", _online.CodeDigits, asked, minutes),
                new Rect2(inside.Position.X, top, inside.Size.X, H * PassPlaqueHigh), H);
            float count = H * 0.34f;
            // The placeholder shows one zero per digit, and at least one even if the digit count
            // is zero.
            var digits = KitField(sheet, new string('0', Mathf.Max(1, _online.CodeDigits)),
                new Rect2(Kit.Along(inside, 0, count), top + H * 0.16f, count, H * 0.09f), _online.CodeDigits,
                LineEdit.VirtualKeyboardTypeEnum.Number);
            digits.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.045f));
            digits.Alignment = HorizontalAlignment.Center;
            digits.Text = _typedDigits;
            digits.TextChanged += text => _typedDigits = text;
            digits.GrabFocus();
            digits.CaretColumn = digits.Text.Length;
            _codeBox = digits;
            var go = Kit.Fitting("that is me", H, H * 0.24f, Kit.Kind.Main);
            go.Pressed += () => ShowCode(digits.Text);
            digits.TextSubmitted += text => ShowCode(text);
            Put(sheet, go, inside, count + H * 0.04f, top + H * 0.17f);
            var paste = Kit.Fitting("paste", H, H * 0.16f, Kit.Kind.Plain);
            paste.Pressed += () => { if (!PasteTheCode() && _trouble != null) _trouble.Text = Words.T("no code is copied yet"); };
            Put(sheet, paste, inside, count + H * 0.04f + go.Size.X + H * 0.03f, top + H * 0.17f);
            var again = Kit.Fitting("a different address", H, H * 0.24f, Kit.Kind.Plain);
            again.Pressed += () => { _online?.StopKnocking(); _typedDigits = string.Empty; Show(Panel.SignIn); };
            Put(sheet, again, inside, 0, top + H * 0.29f);
            var resend = Kit.Fitting("send it again", H, H * 0.34f, Kit.Kind.Plain);
            // Resend always goes to the session's email, not to the box, which is not on this
            // screen.
            resend.Pressed += () => Knock(Session.Email);
            Put(sheet, resend, inside, 0, top + H * 0.395f);
            _again = resend;
            // -1 can never equal AgainIn, so the first WatchTheAgain always paints the button.
            _againSaid = -1;
            WatchTheAgain();
        }
        var cancel = Kit.Fitting("not now", H, H * 0.18f, Kit.Kind.Plain);
        // Cancel goes back to the door when the screen was opened from the door or nobody is
        // signed in.
        cancel.Pressed += () => { _online?.VouchForget(); Show((_backToDoors || !Session.SignedIn) ? Panel.Doors : Panel.Online); };
        Put(sheet, cancel, inside, inside.Size.X - cancel.Size.X, top + H * 0.29f);
        KitTrouble(sheet, inside);
    }

    /// <summary>
    /// Seconds left before a resend is allowed, never below zero; with AgainAfter 30 and 12.4 s
    /// gone, 30 - 12 gives 18.
    /// </summary>
    int AgainIn => Mathf.Max(0, AgainAfter - (int)((Time.GetTicksMsec() - _codeAsked) / 1000));

    /// <summary>
    /// Whether a code is being asked for right now and the line has not hung up.
    /// </summary>
    bool KnockOut => _online is { Knocking: true, HungUp: false };

    /// <summary>
    /// Arms "post me a code" for the screen that has just been built: it stays tappable while nothing is
    /// being asked.
    /// </summary>
    void HoldTheSend(Button send)
    {
        _send = send;
        _sendHeld = null;
        WatchTheSend();
    }

    /// <summary>
    /// Only repaints when the answer changes.
    /// </summary>
    void WatchTheSend()
    {
        // The button may already be freed by a rebuild; the check stops a freed object being
        // touched.
        if (_send == null || !GodotObject.IsInstanceValid(_send)) return;
        bool out_ = KnockOut;
        // _sendHeld starts null, so the first call after HoldTheSend always paints.
        if (out_ == _sendHeld) return;
        _sendHeld = out_;
        _send.Disabled = out_;
        _send.Text = Words.T(out_ ? "sending a code" : "post me a code");
    }

    void WatchTheAgain()
    {
        if (_again == null || !GodotObject.IsInstanceValid(_again)) return;
        int rest = AgainIn;
        if (rest == _againSaid) return;   // only repaint when the number changes
        _againSaid = rest;
        _again.Disabled = rest > 0;
        _again.Text = rest > 0 ? Words.T("send it again ({0})", Words.N(rest)) : Words.T("send it again");
    }

    /// <summary>
    /// Coming back from the mail: a moment later, if the code field is still empty, the clipboard is
    /// read once and a copied code is put in it.
    /// </summary>
    void BackFromTheMail() => _codeLookIn = 0.3;   // a beat for the app's focus to settle before the board is read

    void LookForTheCode(double delta)
    {
        if (_codeLookIn < 0) return;
        _codeLookIn -= delta;
        // The clipboard is read once, on the frame the countdown drops below zero; a negative
        // value means no countdown is running.
        if (_codeLookIn >= 0) return;
        // An empty box is required, so a code typed in the meantime is not overwritten.
        if (_codeBox != null && GodotObject.IsInstanceValid(_codeBox) && _codeBox.Text.Length == 0)
            PasteTheCode();
    }

    /// <summary>
    /// "paste": reads the clipboard and puts the numbered code found on it in the box.
    /// </summary>
    /// <returns>True when a code is now in the box.</returns>
    bool PasteTheCode()
    {
        // A box queued for deletion belongs to a screen being torn down, so nothing is written to
        // it.
        if (_codeBox == null || !GodotObject.IsInstanceValid(_codeBox) || _codeBox.IsQueuedForDeletion()) return false;
        if (_online == null) return false;
        string clip = CodeIn(DisplayServer.ClipboardGet(), _online.CodeDigits);
        if (clip == null) return false;
        _codeBox.Text = clip;
        _codeBox.CaretColumn = clip.Length;
        _typedDigits = clip;
        return true;
    }

    /// <summary>
    /// The one run of exactly the code's number of digits in the copied text, or nothing when there are
    /// several or none, or the text is too long to be a copied code.
    /// </summary>
    internal static string CodeIn(string clip, int digits)
    {
        // Text longer than 400 characters, a digit count below 1, or an empty or null clip gives
        // null at once, before any scanning.
        if (digits < 1 || string.IsNullOrEmpty(clip) || clip.Length > 400) return null;
        string found = null;
        // Both loops move i forward on every path, so the scan always ends.
        int i = 0;
        while (i < clip.Length)
        {
            if (!char.IsAsciiDigit(clip[i])) { i++; continue; }
            int start = i;
            while (i < clip.Length && char.IsAsciiDigit(clip[i])) i++;
            // A run of the wrong length is skipped whole, so with 6 digits "1234567" is passed
            // over and never cut down to six.
            if (i - start != digits) continue;
            // A second run of the right length makes the answer ambiguous, so nothing is returned;
            // "123456 and 654321" gives null.
            if (found != null) return null;
            found = clip[start..i];
        }
        return found;
    }

    void BuildTileErase()
    {
        bool guest = !Session.SignedIn;
        // The order decides the screen: a shut account first, then a forgotten device, then a
        // pending code, and the question last.
        if (_online?.PartingOn is { } going)
        {
            KitGone(going);
            return;
        }
        if (_online is { Forgotten: true })
        {
            KitGone(null);
            return;
        }
        if (_online?.ErasingAwaited is { } letter)
        {
            KitDigits(letter);
            return;
        }
        KitAsking(guest);
    }

    void KitAsking(bool guest)
    {
        var (sheet, inside) = KitCard(guest ? "forget this device" : "delete my account");
        float top = inside.Position.Y;
        float side = inside.Position.X, across = inside.Size.X;
        if (guest)
        {
            Kit.Prose(sheet, "this device is a guest: it has no address and no purse. forgetting it erases its name and what it has played, at once, and nothing brings them back.",
                new Rect2(side, top, across, H * 0.2f), H);
        }
        else
        {
            top = Kit.Stack(sheet, "your name, your address, your friends and what you wrote to them, your badges and everything you own here will be erased, and the coins in your purse go with them. nothing brings them back.", side, top, across, H, 1f, Tiles.Ink);
            top = Kit.Stack(sheet, "it is done in thirty days. sign in again before then and everything is as you left it.", side, top, across, H);
            Kit.Stack(sheet, "to be sure it is you, we post six digits to your address.", side, top, across, H);
        }
        // The button is disabled while either the request or the proof is still under way, so it
        // cannot be sent twice.
        bool knocking = _online is { AskingToGo: true } or { ProvingToGo: true };
        var go = Kit.Fitting(guest ? "forget this device" : "post me a code", H, H * SunEdge, Kit.Kind.Danger);
        go.Disabled = knocking;
        go.Pressed += () =>
        {
            // Checked again on press, because state may have changed after the screen was built.
            if (!StillErasing()) return;
            _online.AskToErase(guest);
            Show(Panel.Erase);
        };
        Put(sheet, go, inside, 0, top + H * 0.38f);
        KitNotNow(sheet, inside, top + H * 0.38f);
        KitTrouble(sheet, inside);
    }

    void KitDigits(WiredTable.ErasingLetter letter)
    {
        var (sheet, inside) = KitCard("the code");
        float top = inside.Position.Y;
        Kit.Prose(sheet, letter.Minutes == 1
            ? Words.T("{0} digits went to {1}. they are good once, for a minute.", letter.Digits, letter.Shown)
            : Words.T("{0} digits went to {1}. they are good once, for {2} minutes.", letter.Digits, letter.Shown, letter.Minutes),
            new Rect2(inside.Position.X, top, inside.Size.X, H * 0.09f), H);
        Kit.Prose(sheet, "typing them shuts your account now, and erases it in thirty days.",
            new Rect2(inside.Position.X, top + H * 0.09f, inside.Size.X, H * 0.06f), H, 1f, Tiles.Ink);
        float count = H * 0.34f;
        var digits = KitField(sheet, new string('0', Mathf.Max(1, letter.Digits)),
            new Rect2(Kit.Along(inside, 0, count), top + H * 0.19f, count, H * 0.09f), letter.Digits, LineEdit.VirtualKeyboardTypeEnum.Number);
        digits.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.045f));
        digits.Alignment = HorizontalAlignment.Center;
        digits.Text = _typedDigits;
        digits.TextChanged += text => _typedDigits = text;
        digits.GrabFocus();
        digits.CaretColumn = digits.Text.Length;
        var go = Kit.Fitting("delete my account", H, H * 0.28f, Kit.Kind.Danger);
        go.Disabled = _online is { ProvingToGo: true };
        go.Pressed += () => Prove(digits.Text);
        digits.TextSubmitted += Prove;
        Put(sheet, go, inside, count + H * 0.04f, top + H * 0.20f);
        KitNotNow(sheet, inside, top + H * 0.33f);
        KitTrouble(sheet, inside);
    }

    void KitGone(System.DateOnly? on)
    {
        var (sheet, inside) = KitCard(on is null ? "this device is forgotten" : "your account is shut");
        float top = inside.Position.Y;
        Kit.Prose(sheet, on is { } date
            ? Words.T("it will be erased on {0}. sign in again before then and it stays. a letter has gone to your address saying the same.", Said(date))
            : "whoever plays on it next is somebody new.",
            new Rect2(inside.Position.X, top, inside.Size.X, H * 0.2f), H);
        var home = Kit.Fitting("the door", H, H * 0.24f, Kit.Kind.Main);
        home.Pressed += GoHome;
        Put(sheet, home, inside, 0, top + H * 0.33f);
    }

    void KitNotNow(Control sheet, Rect2 inside, float top)
    {
        var cancel = Kit.Fitting("not now", H, H * 0.18f, Kit.Kind.Plain);
        cancel.Pressed += BackToTheGear;
        Put(sheet, cancel, inside, inside.Size.X - cancel.Size.X, top);
    }

    /// <summary>
    /// Set while the door is being laid a step at a time through LayStep, which clears it once the last
    /// step is laid.
    /// </summary>
    public bool InSteps { get; set; }

    /// <summary>
    /// The door sets itself up whenever it enters the tree: laid beside the splash (which has set
    /// <see cref="InSteps"/> and then drives <see cref="LayStep"/>), or opened as the scene when
    /// another screen goes back to res://scenes/Door.tscn, when it is laid whole at once.
    /// </summary>
    public override void _Ready()
    {
        var args = Launch.Said;
        GoBack.On(this, StepBack);
        GoBack.Rehearse(this);
        NoticeBar.Ensure(this);
        Newer.HeraldOpens = ShowTheCupOf;
        // What the screen that sent the player back here had to say goes on the door line, once.
        _tableSaid = Session.DoorSays;
        Session.DoorSays = null;
        _eraseDigitsFrom = After(args, "--erase-digits");
        _signInDigitsFrom = After(args, "--sign-in-digits");
        MusicPlayer.Begin(MusicPlayer.Place.Door);
        Show(Panel.Doors);
        StartTheGuide(args);
        RehearseTheNewer();
        TakeInvite(args);
        TakeFriend(args);
        LookForAnInviteOnce();
        RoomFromFlags(args);
        RoomFromTheCommandLine();
        if (!_schoolShown && args.Contains("--school")) { _schoolShown = true; SchoolView.Open(this); }
        GiftFromTheCommandLine();
        if (args.Contains("--prices-sample")) ShowPricesSample();
        if (args.Contains("--sash-sample")) ShowTheSash();
        // A cup's end or a circle's table sends the player back to that page, not the bare door.
        if (Session.CupsOpen is { } cup) { Session.CupsOpen = null; ShowTheCupOf(cup); }
        else if (Session.BackToCircle != null) ShowThePatoqs();
        AskThePurse();
        // "--host", "--join" or "--online" walks on to the table Keeper.Start puts down, once a run.
        if (!_walkedThrough && (args.Contains("--host") || args.Contains("--join") || args.Contains("--online")))
            _walkedThrough = _straightThrough = true;
        // "--alone" deals a game against the bots once the splash has lifted the door, once a run.
        if (!_aloneShown && args.Contains("--alone")) { _aloneShown = true; SplashScreen.WhenLifted(() => Callable.From(PlayAlone).CallDeferred()); }
        // A player the door does not know yet is asked, once a run, whether they know cards at all.
        else if (!Session.Known && !_eveningAsked) { _eveningAsked = true; GetTree().CreateTimer(1.0).Timeout += FirstEvening; }
    }

    static bool _eveningAsked;

    /// <summary>The launch argument after <paramref name="flag"/>, or null.</summary>
    static string? After(string[] args, string flag)
    {
        int at = Array.IndexOf(args, flag);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    void BuildTileDoor()
    {
        _laying = RaiseTheDoor().GetEnumerator();
        // When laid in steps, the enumerator is left for LayStep to drive; otherwise it is run to
        // the end at once.
        if (InSteps) return;          // the steps are laid one at a time through LayStep
        while (_laying.MoveNext()) { }
        _laying = null;
    }

    /// <summary>
    /// One step of the laying. True while there is more to lay; once it is done the stamp is brought
    /// to the top.
    /// </summary>
    public bool LayStep()
    {
        // A null enumerator counts as done, so LayStep also ends cleanly when nothing is being
        // laid.
        if (_laying?.MoveNext() == true) return true;
        _laying = null;
        InSteps = false;
        // The stamp goes over whatever was laid after it.
        if (_stamp != null && GodotObject.IsInstanceValid(_stamp)) MoveChild(_stamp, -1);
        return false;
    }

    void OpenTheSchool()
    {
        LetGo();
        SchoolView.Open(this);
    }

    void OpenThePasurSchool()
    {
        LetGo();
        _listening.Cancel();
        // Once every Pasur lesson is done, a game against the school bot is played instead of a
        // lesson.
        if (PasurSchool.Next() == PasurSchool.Lessons.Length)
        {
            PasurView.Next = PasurSolo.School();
            GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
            return;
        }
        GetTree().ChangeSceneToFile("res://scenes/PasurSchool.tscn");
    }

    void OpenTheKhabisSchool()
    {
        LetGo();
        _listening.Cancel();
        if (KhabisSchool.Next() != KhabisSchool.Lessons.Length)
        {
            GetTree().ChangeSceneToFile("res://scenes/KhabisSchool.tscn");
            return;
        }
        // Every lesson has been taught, so a tap here plays a hand.
        KhabisSchool.PlayTheHand(GetTree());
    }

    void OpenTheShelemSchool()
    {
        LetGo();
        _listening.Cancel();
        // 9 is compared directly here, where the other schools compare with their lesson list's
        // length.
        if (ShelemSchool.Next() == 9)
        {
            ShelemSchool.PlayTheRound(GetTree());
            return;
        }
        GetTree().ChangeSceneToFile("res://scenes/ShelemSchool.tscn");
    }

    void PlayPasurAlone()
    {
        AddChild(new Choice("Pasur against the bot", "how hard should it play?",
            ("easy", () => DealPasur(PasurSolo.Level.Easy)),
            ("hard", () => DealPasur(PasurSolo.Level.Hard)))
        { Kinds = new Kit.Kind[] { Kit.Kind.Plain, Kit.Kind.Main } });
    }

    void PlayKhabisAlone()
    {
        AddChild(new Choice("Haft khabis against the bots", "how many at the table, you among them?",
            ("two", () => AskKhabisLevel(2)),
            ("three", () => AskKhabisLevel(3)),
            ("four", () => AskKhabisLevel(4)))
        { Kinds = new Kit.Kind[] { Kit.Kind.Plain, Kit.Kind.Plain, Kit.Kind.Main } });
    }

    void PlayShelemAlone()
    {
        AddChild(new Choice("Shelem against the bots", "how hard should they play?",
            ("easy", () => AskShelemLength(ShelemSolo.Level.Easy)),
            ("hard", () => AskShelemLength(ShelemSolo.Level.Hard)))
        { Kinds = new Kit.Kind[] { Kit.Kind.Plain, Kit.Kind.Main } });
    }

    void PlayAlone()
    {
        // With no saved game, a new one starts without asking.
        if (Session.SoloGame.Length == 0) { PlayHokmAlone(); return; }
        AddChild(new Choice("A game against the bots is waiting",
            "carry on where you left it, or deal a new game and let that one go",
            ("carry on", PlayHokmAlone),
            ("new game", () => { Session.SoloGame = ""; PlayHokmAlone(); }))
        { Kinds = new Kit.Kind[] { Kit.Kind.Main, Kit.Kind.Danger } });
    }

    /// <summary>
    /// A count painted inside a round badge that sits on the upper right corner of a plaque.
    /// </summary>
    static Drawn Badge(Vector2 plaque, int count, Color rim, Color face, Color ink) => new()
    {
        Size = new Vector2(plaque.Y * 0.62f, plaque.Y * 0.62f),
        Position = new Vector2(plaque.X - plaque.Y * .62f * LetterShare, -plaque.Y * 0.62f * 0.2f),
        MouseFilter = MouseFilterEnum.Ignore,
        Paint = (on, s) =>
        {
            Vector2 at = s / 2;
            on.DrawCircle(at, s.X / 2, rim);
            // The inner disc leaves a rim at least 1.5 pixels wide, even on small badges.
            on.DrawCircle(at, s.X / 2 - Mathf.Max(1.5f, s.X * Edge), face);
            int size = Mathf.RoundToInt(s.Y * 0.62f);
            // The text is centred across the full badge width; the baseline is lowered by 36% of
            // the font size to roughly centre it vertically.
            on.DrawString(Look.Bold, new Vector2(0, at.Y + size * 0.36f), Words.N(count),
                HorizontalAlignment.Center, s.X, size, ink);
        },
    };
}
