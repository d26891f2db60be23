using Quamevel.Cards;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// <summary>What a sign that was kept is worth on the friends button. Pure, so the
    /// ladder and a test agree on which sign a number earns.</summary>
    public static int InviteMetal(int earned)
    {
        // Counts how many thresholds in InviteSteps the number meets, so the result runs from 0 to
        // InviteSteps.Length. This holds only while the steps rise; a negative count earns 0.
        int metal = 0;
        foreach (int step in InviteSteps)
            if (earned >= step) metal++;
        return metal;
    }

    private void StartTheGuide(string[] args)
    {
        Guide.OldHand();
        Guide.Visit();
        DoorView.StandAtTheDoor();
        _guideSince = 0;
        Guide.Quieted += this.GuideQuieted;
        this.TreeExiting += () => Guide.Quieted -= this.GuideQuieted;
        // The key is the argument after the flag. A flag given last, with nothing after it, is
        // ignored, and so is a missing flag.
        int at = Array.IndexOf(args, "--sorush");
        if (at < 0 || at + 1 >= args.Length)
            return;
        string key = args[at + 1];
        // An optional number after the key names who the line is about.
        object with = at + 2 < args.Length && long.TryParse(args[at + 2], out long given) ? given : Session.Name;
        // Deferred so the ribbon is stood and the guide visited before the line is said. Forget
        // runs first so a line already met is still said on demand.
        this.GetTree().CreateTimer(0.4).Timeout += () =>
        {
            Guide.Forget();
            string line = Guide.Line(key);
            if (line == null)
                return;
            bool gift = Array.IndexOf(Guide.Gifts, key) >= 0;
            // Only a line with a {0} placeholder takes the argument, so a key without one never
            // gets a stray value formatted into it.
            line = line.Contains("{0}") ? Words.T(line, with) : Words.T(line);
            // The sign-in line offers "sign in" and gift lines offer nothing. Every other line
            // offers "no more hints".
            SorushRibbon.Say(this, line, key == "signin" ? "sign in" : gift ? null : "no more hints", null, 600);
        };
    }

    /// <summary>One posture for showing the guide at the door, every time it arrives
    /// there — from new, and back across from the table where <see cref="LetGo"/>
    /// let him go.</summary>
    private static void StandAtTheDoor()
    {
        // The ribbon's place depends on whether the tiles are on. In either case the door always
        // sets Lasts to 14, against 9 on a page of its own.
        if (Tiles.On)
            SorushRibbon.Stand(0.26f, 0.86f, true);
        else
            SorushRibbon.Stand(0, 1, false);
        Guide.Lasts = 14;
    }

    /// <summary>He finished what he was holding, so the account hears about it now.</summary>
    private void GuideQuieted()
    {
        if (!Session.SignedIn) return;
        // Only tells the account when the wire already knows the guide's state. Otherwise
        // WithTheHouse reports the switch once that state arrives.
        if (_online is { GuideKnown: true } wire) wire.TellGuideQuiet(true);
    }

    /// <summary>
    /// Keeps the guide with the player through the door.
    /// </summary>
    private void GuideAtTheDoor(double delta)
    {
        if (_panel != DoorView.Panel.Doors || Covered || !Session.Known)
            return;
        // A sitting this visit already gave for the door key shows that one
        // line. Without this, a restart would announce it and then give the
        // family for the same key straight after it.
        if (Launch.Said.Contains("--sorush"))
            return;
        // Another page holds the guide the moment it opens, so returning to
        // the door from there would give him a second family under it.
        if (GetTree().Root.GetChildren().Any(static over => over is Choice or SchoolView))
        {
            // The pause is reset rather than kept running, so the guide waits the full GuidePause
            // again once the covering page closes.
            _guideSince = 0;
            return;
        }

        _guideSince += delta;
        // Nothing is said until the player has stood at the door for GuidePause seconds without a
        // covering page.
        if (_guideSince < DoorView.GuidePause) return;

        DoorView.StandAtTheDoor();

        // The account takes priority: a gift given, being taken or waiting holds the door, and no
        // local hint is said in its place.
        if (Session.SignedIn && _online is { GuideKnown: true } known && this.WithTheHouse(known))
            return;
        if (!Guide.Free)
            return;
        // When signed in but the guide's state is not yet known, this allows up to 6 seconds for
        // it to arrive. After that, local hints go ahead anyway.
        if (Session.SignedIn && _online is { GuideKnown: false } && _guideSince < 6)
            return;
        // Each Say returns whether it spoke, so the first line that speaks ends this frame's turn.
        // The order of these lines is the order of priority.
        if (Guide.Say(this, "welcome", Session.Name))
            return;
        if (Guide.Say(this, "again"))
            return;
        // What is here depends on whether there is an account on this device:
        // somebody still to be brought in, or somebody there to keep.
        if (!Session.SignedIn)
        {
            if (Session.PlayedAlone)
                Guide.Say(this, "signin", "sign in", this.SignInAtTheDoor);
        }
        else
        {
            if (_online?.Decrees != null && Guide.Say(this, "letter")) return;
            // A step the player can take for themselves is worth saying
            // before one that waits on them.
            RoadSaid road = _online?.Road;
            // Only a stop in the Open state prompts the "step" hint.
            if (road != null && road.Stops.Any(static stop => stop.State == Net.Gift.Open))
                Guide.Say(this, "step");
        }
    }


    /// <summary>
    /// Does anything to bring the guide and the house together, and reports whether the
    /// visit is settled — true when the player is owed a sitting or waiting on the house,
    /// so the door holds and the hint is not taken in his place.
    /// </summary>
    private bool WithTheHouse(WiredTable wire)
    {
        // What the door knows about him, said again only when it has changed.
        if (_guideToldAt != wire.GuideVersion)
        {
            // Stamping the version first means a second call with the same version sends nothing,
            // even if one of the tells below fails.
            _guideToldAt = wire.GuideVersion;
            if (wire.GuideSwitchOwed) wire.TellGuideQuiet(!Guide.On);
            // Sends only the keys met on this device that the account lacks, so a key is never
            // sent twice.
            string[] elsewhere = Guide.AllMet.Except(wire.GuideMet).ToArray();
            if (elsewhere.Length > 0) wire.TellGuideMet(elsewhere);
            // Sends the game report once per run, and only when the account neither waits on nor
            // has already taken it.
            if (!_guideGameTold && Session.PlayedAlone
                && !wire.GuideWaiting.Contains("game") && !wire.GuideTaken.Contains("game"))
            {
                _guideGameTold = true;
                wire.TellGuideGame();
            }
        }
        GuideGift given = wire.GuideGiven;
        // The gift is marked as seen before it is said, so the next frame does not say it a second
        // time.
        if (given != null) { wire.GuideGivenSeen(); this.SayTheGift(wire, given); return true; }
        if (wire.GuideTaking) return true;
        if (!Guide.Free) return false;
        // Takes the first waiting gift in the order of Guide.Gifts, not in the order the account
        // lists them.
        string gift = Guide.Gifts.FirstOrDefault(wire.GuideWaiting.Contains);
        if (gift == null) return false;
        // Returns true after starting the take, so the door holds until GuideTaking clears or
        // GuideGiven arrives.
        wire.TakeGuideGift(gift);
        return true;
    }

    private void SayTheGift(WiredTable wire, GuideGift given)
    {
        // A keepsake is said without coins or a button. A gift with a chest offers "open it", and
        // any other gift shows only its coins.
        if (given.Gift == "keepsake")
            Guide.SayGift(this, given.Gift, null, null);
        else if (given.Chest.Length > 0)
            Guide.SayGift(this, given.Gift, "open it",
                () => this.OpenGuideChest(wire, given),
                given.Coins);
        else
            Guide.SayGift(this, given.Gift, null, null, given.Coins);
    }

    /// <summary>Pours the guide's chest out, the way the kiosk does for a purchase.</summary>
    private void OpenGuideChest(WiredTable wire, GuideGift given)
    {
        // Guards against a second opening over the first, and against opening while the door is
        // covered.
        if (_giftOpening != null || Covered) return;
        Dictionary<string, (string Picture, string Opening)> arts = Kiosk.Arts(wire.Chests);
        // A chest missing from the kiosk's arts falls back on the first kiosk picture instead of
        // failing.
        string scene = arts.TryGetValue(given.Chest, out (string Picture, string Opening) art) ? art.Picture : Kiosk.Art[0];
        // The pour starts from the gift ribbon's chest while that node is still alive. If it is
        // not, it starts from a rectangle near the bottom left, scaled by H.
        Rect2 from = _gift != null && GodotObject.IsInstanceValid(_gift)
            ? _gift.ChestRect
            : new Rect2(Safe + H * 0.030f, H * 0.715f, H * 0.09f, H * 0.085f);
        // The starting purse is the current purse less the gift's coins, so the count climbs up to
        // the total. For example, a purse of 500 with 120 gift coins starts at 380.
        _giftOpening = new ChestOpening(wire, scene, arts,
            Session.Purse.GetValueOrDefault() - given.Coins, _purseRect, from) { Size = Size };
        _giftOpening.Done += () => { _giftOpening = null; if (_panel == DoorView.Panel.Doors && !Covered) Show(DoorView.Panel.Doors);
            // The "item" line follows only a chest that held goods.
            if (given.Goods.Count > 0) this.AfterAChest(); };
        AddChild(_giftOpening);
        // Spilling comes after the view is added, so the opening is on screen before the wire is
        // told.
        wire.SpillGuide(given);
    }

    private void AfterAChest()
    {
        DoorView.StandAtTheDoor();
        Guide.Visit();
        Guide.Say(this, "item");
    }

    /// <summary>Stands him at a page of its own and has him say the given line.</summary>
    private void GuideOnAPage(string key)
    {
        SorushRibbon.Stand(0, 1, false);
        Guide.Lasts = 9;
        Guide.Visit();
        Guide.Say(this, key);
    }

    /// <summary>Opens the help screen. Signed out, it can carry on to sign-in from there.</summary>
    private void ShowSupport()
    {
        _backToDoors = true;
        bool sampled = Launch.Said.Contains("--support-sample");
        // A signed-in player must connect first, and a failed connection leaves the help closed.
        // The sample and a signed-out player skip this.
        if (!sampled && Session.SignedIn && !this.Connect(false, false))
            return;
        _help = new HelpView { Size = Size };
        if (!sampled && Session.SignedIn) _help.Wire = _online;
        _help.Closed += () => { _help = null; Show(DoorView.Panel.Doors); };
        _help.SignIn += () => { _help?.QueueFree(); _help = null; this.SignInAtTheDoor(); };
        AddChild(_help);
    }

    /// <summary>Shows the friends button, wearing the highest sign this account has kept so far.</summary>
    private void AddInviteButton(float left, float top, float high)
    {
        int at = Array.IndexOf(Launch.Said, "--invites-earned");
        // The launch argument overrides the account's count, so each sign can be seen without an
        // account. An unparsable value falls back on the account.
        int earned = at >= 0 && at + 1 < Launch.Said.Length && int.TryParse(Launch.Said[at + 1], out int given)
            ? given : Session.InviteEarned;
        bool signed = Session.SignedIn;
        // A signed-out player always gets metal 0. InviteMetals and InviteDisc must hold an entry
        // for every value from 0 to InviteSteps.Length.
        int metal = signed ? DoorView.InviteMetal(earned) : 0;
        Godot.Color colour = DoorView.InviteMetals[metal];
        Texture2D painted = Tiles.Kit($"invite-{metal}");
        var button = Kit.Round(high, true, (on, s) =>
        {
            // A painted tile, when present, replaces every drawn ring. It is scaled so its height
            // is the button size divided by InviteDisc for that metal.
            if (painted != null) { float e = s.Y / DoorView.InviteDisc[metal]; Godot.Vector2 x = new(e * painted.GetWidth() / painted.GetHeight(), e); on.DrawTextureRect(painted, new Rect2(s / 2 - x / 2, x), false, Night.Painted); return; }
            if (metal > 0) on.DrawArc(s / 2, s.X * 0.46f, 0, Mathf.Tau, 48, colour, Godot.Mathf.Max(2f, s.X * 0.06f));
            // A second, fainter outer ring appears only at the top metal, once every step has been
            // earned.
            if (metal == DoorView.InviteSteps.Length) on.DrawArc(s / 2, s.X * 0.54f, 0, Mathf.Tau, 48, new Godot.Color(colour, 0.45f), Godot.Mathf.Max(2f, s.X * 0.05f));
            DoorView.DrawFriends(on, s / 2, s.X * 0.5f, colour);
        });
        button.Position = new Godot.Vector2(left, top);
        if (signed)
        {
            button.MouseDefaultCursorShape = CursorShape.PointingHand;
            button.Pressed += this.ShowTheFriends;
        }
        else
        {
            // Shown but not needed: there is no account to invite from yet.
            // Kept as a button rather than hidden, because hiding it would
            // tell somebody in a card game that invites are not part of this
            // game, which they are.
            button.Disabled = true;
            button.Modulate = new Godot.Color(1, 1, 1, 0.55f);
            // The same dim alpha is set again on hover and exit, so hovering never makes the
            // disabled button look live.
            button.MouseEntered += () => button.Modulate = new Godot.Color(1, 1, 1, 0.55f);
            button.MouseExited += () => button.Modulate = new Godot.Color(1, 1, 1, 0.55f);
        }
        AddChild(button);
    }

    /// <summary>Two figures and a plus, drawn in the button's own colour, read from the shape
    /// alone — the line is there when a player cannot tell a colour.</summary>
    private static void DrawFriends(CanvasItem on, Vector2 at, float size, Godot.Color colour)
    {
        // half and u are equal, so edge is 4% of size. For example, size 40 gives u 20 and edge
        // 1.6.
        float half = size / 2, u = size / 2, edge = half * 0.08f;
        Godot.Color dim = new(colour, 0.6f);
        Vector2 behind = at + new Vector2(u * 0.34f, -edge);
        on.DrawCircle(behind + new Vector2(0, -u * DoorView.SunEdge), u * 0.2f, dim);
        on.DrawArc(behind + new Vector2(0, u * 0.42f), u * 0.36f, Mathf.Pi, Mathf.Tau, 24, dim, u * 0.2f);
        Vector2 first = at + new Vector2(-u * 0.2f, u * 0.02f);
        on.DrawCircle(first + new Vector2(0, -u * DoorView.SunEdge), u * 0.26f, colour);
        on.DrawArc(first + new Vector2(0, u * 0.5f), u * 0.42f, Mathf.Pi, Mathf.Tau, 24, colour, u * 0.24f);
        Vector2 sign = at + new Vector2(u * 0.52f, -u * 0.52f);
        float arm = u * 0.17f, width = Godot.Mathf.Max(1.5f, u * 0.09f);
        on.DrawLine(sign - new Vector2(arm, 0), sign + new Vector2(arm, 0), colour, width);
        on.DrawLine(sign - new Vector2(0, arm), sign + new Vector2(0, arm), colour, width);
    }

    /// <summary>Opens the browser with the friends shown first.</summary>
    private void ShowTheFriends()
    {
        PatoqView.FriendsFirst = true;
        ShowThePatoqs();
    }

    /// <summary>
    /// Types the code a sign-in started somewhere that had no keyboard of its own, read
    /// back whole from a file.
    /// </summary>
    private void TypeTheSignInCode()
    {
        // Runs only while the sign-in panel waits for a code the wire has sent somewhere.
        if (_signInDigitsFrom == null || _panel != DoorView.Panel.SignIn || _online?.CodeWentTo is null) return;
        if (!File.Exists(_signInDigitsFrom))
            return;
        string typed;
        // A file still being written, or one that is locked, is retried on a later call. It is not
        // dropped.
        try { typed = File.ReadAllText(_signInDigitsFrom).Trim(); }
        catch (IOException) { return; }
        if (typed.Length == 0) return;
        // The source is cleared before the code is shown, so the same file is typed only once.
        _signInDigitsFrom = null;
        this.ShowCode(typed);
    }

    /// <summary>
    /// Whether a signed-in player is new to the house.
    /// </summary>
    private bool AsksForACode()
        => Session.SignedIn && _online is { Newcomer: true };

    /// <summary>Gets past the question with no code and opens the rest of it.</summary>
    private void PastTheInvite()
    {
        _typedInvite = null;
        // Returns to the door when the invite question came from there, otherwise goes on to
        // sign-in.
        Show(_backToDoors ? Panel.Doors : Panel.SignIn);
        Guide.Meet("signin");
        Guide.Visit();
        _guideSince = 0;
    }

    /// <summary>Takes a typed code. Empty text is treated the same as having none present,
    /// so pressing the button with the box left blank does nothing rather than sending an
    /// empty string to the house for it to refuse.</summary>
    private void SayTheCode(string code)
    {
        // A claim already in flight blocks a second press, just as blank text does.
        if (string.IsNullOrWhiteSpace(code) || _online is { Claiming: true }) return;
        if (!this.Connect(false, false)) return;
        _online.ClaimInvite(code.Trim(), "typed", null);
        // Recording the talk version here means WatchTheInvitePage redraws only on replies that
        // come after this claim.
        _inviteSeen = _online.TalkVersion;
        Show(Panel.Invite);
    }

    private void WatchTheInvitePage()
    {
        if (_panel != DoorView.Panel.Invite || _online == null) return;
        // Rebuilds the page only when the wire's talk version moves, not every frame.
        if (_inviteSeen == _online.TalkVersion) return;
        _inviteSeen = _online.TalkVersion;
        Show(DoorView.Panel.Invite);
    }

    private void BuildTileInvite()
    {
        string inviter = Session.InvitedBy;
        var (page, column) = this.KitCard("an invite code");
        float left = column.Position.X, at = column.Position.Y, width = column.Size.X;
        // A player who already came with a code only sees whose code it was, with no box.
        if (inviter.Length > 0)
        {
            Kit.Prose(page, Words.T("you came with {0}'s code", inviter),
                new Rect2(left, at, width, H * 0.06f), H, 1.15f, Tiles.Ink).AutoTranslateMode = AutoTranslateModeEnum.Disabled;
            Kit.Stack(page, "when you reach Footman 2, a king's chest waits for you and one for your friend.",
                left, at + H * DoorView.Edge, width, H, 1f);
            var after = Kit.Fitting("go on", H, H * 0.24f, Kit.Kind.Main);
            after.Pressed += this.PastTheInvite;
            Put(page, after, column, 0, at + H * 0.29f);
            return;
        }
        Kit.Prose(page, "did a friend bring you to the game? write their code here. when you reach Footman 2, you get a king's chest and so does your friend.",
            new Rect2(left, at, width, H * DoorView.PassPlaqueHigh), H, 1f);
        float field = H * 0.42f;
        var box = this.KitField(page, "K7QM3R",
            new Rect2(Kit.Along(column, 0, field), at + H * 0.16f, field, H * 0.09f), 12, LineEdit.VirtualKeyboardTypeEnum.Default);
        box.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(H * 0.045f));
        box.Alignment = HorizontalAlignment.Center;
        // Fills the box from the typed text first, then from an invite still pending, and
        // otherwise leaves it empty.
        box.Text = _typedInvite ?? Session.PendingInvite?.Code ?? string.Empty;
        box.TextChanged += (text) => _typedInvite = text;
        box.GrabFocus(); box.CaretColumn = box.Text.Length;
        bool busy = _online is { Claiming: true };
        var have = Kit.Fitting("that is my code", H, H * 0.28f, Kit.Kind.Main);
        have.Disabled = busy;
        have.Pressed += () => SayTheCode(box.Text);
        box.TextSubmitted += (text) => SayTheCode(text);
        Put(page, have, column, field + H * 0.04f, at + H * 0.17f);
        var none = Kit.Fitting("I have no code", H, H * 0.24f, Kit.Kind.Plain);
        none.Pressed += this.PastTheInvite;
        Put(page, none, column, column.Size.X - none.Size.X, at + H * 0.29f);
        string said = _inviteSampleNo ?? _online?.InviteRefused;
        // The note strip appears only for a refusal or a claim in progress. A refusal is shown in
        // red ink.
        if (said == null && !busy) return;
        int size = Mathf.RoundToInt(H * 0.03f);
        Rect2 strip = new(Kit.Along(column, 0, width - none.Size.X - H * 0.03f), at + H * 0.29f, width - none.Size.X - H * 0.03f, none.Size.Y);
        var note = Look.Text(Words.T(said ?? "asking the house"), strip, size,
            said == null ? Tiles.InkSoft : Tiles.RedInk, HorizontalAlignment.Left, VerticalAlignment.Center);
        Look.Fit(note, Look.Serif, size, strip.Size.X);
        page.AddChild(note);
        note.CustomMinimumSize = new Godot.Vector2(strip.Size.X, 0);
        note.Size = strip.Size;
    }

    /// <summary>The board game of the open door, if it is one.</summary>
    private static string BoardGame => Quamevel.Hokm.Net.GameLines.IsGame(DoorView.Chosen.Key) ? DoorView.Chosen.Key : null;

    /// <summary>Opens whatever board game belongs to the open door, or falls back on the ladder for any other game.</summary>
    private void ShowBoardOf(string game)
    {
        switch (game)
        {
            case "pasur":   this.ShowPasurBoard(); return;
            case "khabis":  this.ShowKhabisBoard(); return;
            case "shelem":  this.ShowShelemBoard(); return;
            default:        this.ShowTheLadder(); return;
        }
    }

    /// <summary>Opens the ladder, watching an account for as long as it stays open.</summary>
    private void ShowTheLadder()
    {
        _backToDoors = true;
        bool sampled = Launch.Said.Contains("--ladder-sample");
        if (!sampled && !this.Connect(false, false)) return;
        _ladder = new LadderView { Size = Size };
        if (!sampled) _ladder.Wire = _online;
        _ladder.Closed += () => { _ladder = null; Show(DoorView.Panel.Doors); };
        _ladder.SignIn += () => { _ladder = null; this.SignInAtTheDoor(); };
        AddChild(_ladder);
    }

    /// <summary>The ladder went quiet while still open — reconnect and give it the
    /// fresh wire.</summary>
    private void LadderHungUp()
    {
        if (_ladder == null || !this.Connect(false, false)) return;
        _ladder.Wire = _online;
    }

    /// <summary>Whether the door should carry the Season Pass lantern right now: not when
    /// signed out, when no season has been heard of, or when the season has closed.</summary>
    private static bool LanternShown
    {
        get
        {
            if (Launch.Said.Contains("--pass-sample")) return true;
            if (!Session.SignedIn || Session.PassSeason.Length == 0) return false;
            // A season with no known closing time hides the lantern, and so does a closing time
            // already past.
            return Session.PassCloses is { } closes && DateTime.UtcNow < closes;
        }
    }

    /// <summary>Opens the Season Pass lantern.</summary>
    private void ShowThePass()
    {
        if (_pass != null || Covered) return;
        _backToDoors = true;
        bool sampled = Launch.Said.Contains("--pass-sample");
        if (!sampled && !this.Connect(false, false)) return;
        _pass = new DoorPass { Size = Size, Sampled = sampled };
        _pass.Wire = sampled ? null : _online;
        _pass.Closed += () => { _pass = null; Show(DoorView.Panel.Doors); };
        AddChild(_pass);
        // Hushes the guide so the ribbon does not talk over the pass.
        SorushRibbon.Hush();
    }

    /// <summary>The pass went quiet while open — reconnect and hand it the fresh wire.</summary>
    private void PassHungUp()
    {
        // A sampled pass has no wire to restore.
        if (_pass == null || _pass.Sampled || !this.Connect(false, false)) return;
        _pass.Wire = _online;
    }

    /// <summary>Whether the Decrees lantern has anything to show at the table. The sample
    /// arguments keep the picture from needing a real account; a signed-out player has no
    /// say yet, so the lantern is not shown at all.</summary>
    private static bool LetterShown
        => Session.SignedIn
        || Launch.Said.Contains("--letter-sample")
        || Launch.Said.Contains("--decrees-done")
        || Launch.Said.Contains("--decrees-active");

    /// <summary>Opens the Decrees lantern.</summary>
    private void ShowTheLetter()
    {
        if (_letter != null || Covered) return;
        _backToDoors = true;
        bool sampled = Launch.Said.Contains("--letter-sample");
        if (!sampled && !this.Connect(false, false)) return;
        _letter = new DoorLetter { Size = Size };
        _letter.Wire = sampled ? DoorLetter.Sample() : _online;
        _letter.Closed += () => { _letter = null; Show(DoorView.Panel.Doors); };
        AddChild(_letter);
    }

    /// <summary>The lantern went quiet while open — reconnect and hand over the fresh
    /// wire.</summary>
    private void LetterHungUp()
    {
        if (_letter == null || _letter.Sampled || !this.Connect(false, false)) return;
        _letter.Wire = _online;
    }

    /// <summary>Notices a newer build while the player is still at the door.</summary>
    private void WatchForANewer()
    {
        // Reacts only once to each new word from Newer.
        if (_newerSeen == Newer.Said)
            return;
        _newerSeen = Newer.Said;
        if (Newer.Must)
        {
            // When an update is required, the guide is let go and any panel other than the door
            // gives way to the door before the card appears.
            this.LetGo();
            if (_panel != Panel.Doors) Show(Panel.Doors);
            this.AskToGetTheNewer(must: true);
        }
        else if (!SiteUpdate.On && !StoreUpdate.On && Newer.ShowTheShould())
            this.AskToGetTheNewer(must: false);
    }

    /// <summary>Watches the site and store updates and puts up the install card when a
    /// downloaded build is ready.</summary>
    private void WatchTheSiteUpdate(double delta)
    {
        SiteUpdate.Watch(delta);
        StoreUpdate.Watch(delta);
        this.SayItWasUpdated();
        if (_panel != Panel.Doors) return;
        // Another card from the same family is still up, so a second one is not stacked on it.
        if (_newerCard != null && GodotObject.IsInstanceValid(_newerCard) && !_newerCard.IsQueuedForDeletion())
            return;
        StoreUpdate.AtTheDoor();
        if (!SiteUpdate.ShowTheCard()) return;
        _newerCard = new Choice("A newer Hokm is ready",
            "it is on this phone already and takes a moment to put in. your name and your purse stay as they are",
            ("install it", SiteUpdate.Press), ("later", SiteUpdate.Later)) { ZIndex = 90 };
        AddChild(_newerCard);
    }

    /// <summary>The changes page in the player's language.</summary>
    private static string ChangesAt => Words.Code == "fa" ? "https://cardroom.example/fa/hokm/changes/" : "https://cardroom.example/hokm/changes/";

    /// <summary>Said once, at the door, when the build the box is running is not the one it
    /// last ran — which is what an update feels like from inside the app, since the page a
    /// player reloads is the same one as ever.</summary>
    private void SayItWasUpdated()
    {
        if (_updatedLooked || _panel != Panel.Doors) return;
        if (_newerCard != null && GodotObject.IsInstanceValid(_newerCard) && !_newerCard.IsQueuedForDeletion()) return;
        _updatedLooked = true;
        int now = Stamp.Number, seen = Session.BuildSeen;
        bool rehearsed = Launch.Said.Contains("--updated");
        // A build number of zero or less, or one unchanged since last run, says nothing unless
        // rehearsed.
        if (now <= 0 || (now == seen && !rehearsed)) return;
        // The build is recorded before the checks below, so a first run or a downgrade is stamped
        // quietly and never announced later.
        Session.BuildSeen = now;
        if (seen <= 0 || now < seen) { if (!rehearsed) return; }
        string what = Words.T("this is version {0} now. your name and your purse are as they were",
            Stamp.Version.Length > 0 ? Stamp.Version : Stamp.Build);
        _newerCard = new Choice("Hokm was brought up to date", what,
            ("what is new", () => Godot.OS.ShellOpen(ChangesAt)), ("close", () => { })) { ZIndex = 90 };
        AddChild(_newerCard);
    }

    /// <summary>Tells the update watchers the player is leaving the door.</summary>
    private void LeaveForANewer()
    {
        if (_panel != Panel.Doors) return;
        SiteUpdate.Leaving();
        StoreUpdate.Leaving();
    }

    /// <summary>Asks for the newer build when this one is shut out, and says whether it was.</summary>
    private bool ShutToThisBuild()
    {
        if (!Newer.Must) return false;
        this.AskToGetTheNewer(must: true);
        return true;
    }

    /// <summary>Offers the newer build as a choice.</summary>
    private void AskToGetTheNewer(bool must)
    {
        // Only one of these cards shows at a time. A required notice arriving while an optional
        // card is up leaves that card in place.
        if (_newerCard != null && GodotObject.IsInstanceValid(_newerCard) && !_newerCard.IsQueuedForDeletion())
            return;
        _newerCard = new Choice("A newer Hokm is out",
            must ? "this one cannot play online any more. alone, in this room and the school are as they were"
                 : "this one plays on for now",
            ("get the new one", Newer.Get),
            (must ? "not now" : "later", () => { }))
        { ZIndex = 90 };
        AddChild(_newerCard);
    }

    /// <summary>Opens account deletion on the site when this build can no longer play online.</summary>
    private bool EraseOnTheSite()
    {
        if (!Newer.Must) return false;
        Godot.OS.ShellOpen("https://cardroom.example/delete-account");
        return true;
    }

    /// <summary>Rehearsals of the update notices, from the launch arguments.</summary>
    private void RehearseTheNewer()
    {
        var args = Launch.Said;
        int at = Array.IndexOf(args, "--newer");
        if (at >= 0 && at + 1 < args.Length)
            this.GetTree().CreateTimer(2).Timeout += () => Newer.Hear(args[at + 1] == "must", Newer.At);
        int seen = Array.IndexOf(args, "--notice");
        if (seen >= 0 && seen + 1 < args.Length)
            this.GetTree().CreateTimer(1).Timeout += () => Newer.HearNotice(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), args[seen + 1]);
        int closing = Array.IndexOf(args, "--closing");
        if (closing >= 0)
        {
            // A missing or unparsable minute count becomes 0.
            int mins = closing + 1 < args.Length && int.TryParse(args[closing + 1], out int asked) ? asked : 0;
            this.GetTree().CreateTimer(1).Timeout += () => Newer.HearClosing(true, mins);
        }
    }

    private void AddNightButton(float left, float top, float high)
    {
        var button = Kit.Round(high, true, DoorView.DrawNightButton);
        button.Position = new Godot.Vector2(left, top);
        button.MouseDefaultCursorShape = CursorShape.PointingHand;
        button.Pressed += this.FlipNight;
        AddChild(button);
    }

    /// <summary>
    /// Draws the named round tile.
    /// Returns whether the tile was there for it, so an absent one falls back on a drawn
    /// mark instead of a hole where the act would have been.
    /// </summary>
    private static bool LayRound(CanvasItem on, Godot.Vector2 s, string name)
    {
        Texture2D tile = Tiles.Kit(name);
        if (tile == null) return false;
        // Scaled so the tile's height is the button's height divided by 0.975, slightly larger
        // than the button, with its aspect ratio kept.
        float size = s.Y / 0.975f;
        Godot.Vector2 box = new(size * tile.GetWidth() / tile.GetHeight(), size);
        on.DrawTextureRect(tile, new Rect2(s / 2 - box / 2, box), false, Night.Painted);
        return true;
    }

    /// <summary>The night button: the sun while the door is dark, the moon while it is light.</summary>
    private static void DrawNightButton(CanvasItem on, Godot.Vector2 s)
    {
        if (LayRound(on, s, Night.On ? "round-sun" : "round-moon")) return;
        if (Night.On) DrawSunMark(on, s / 2, s.X, Kit.OnNavy);
        else DrawMoonMark(on, s / 2, s.X, Kit.OnNavy);
    }

    private static void DrawSunMark(CanvasItem on, Vector2 at, float size, Godot.Color colour)
    {
        on.DrawCircle(at, size * 0.2f, colour);
        float width = Mathf.Max(2, size * 0.07f);
        for (int r = 0; r < 8; r++)
        {
            // Eight rays placed 45 degrees apart, each running from 31% to 45% of size away from
            // the centre.
            var u = Godot.Vector2.Right.Rotated(Mathf.Tau * r / 8);
            on.DrawLine(at + u * size * 0.31f, at + u * size * 0.45f, colour, width);
        }
    }
}
