/*
 * Opens the side screens reached from the doors (pairs, the pasur board, patoq circles), each as a
 * child view kept in a field that its Closed or SignIn handler clears. Each view is given _online
 * as its wire unless a sample flag was passed at launch, and the *HungUp methods hand a fresh wire
 * to a view that is still open. Invite and friend codes arrive from launch arguments, from files
 * polled once a second, from the clipboard and from a referrer file. Every one of them goes
 * through Brought, which keeps only the first source. The sample price list runs on a table that
 * is fed lines by hand.
 */
using Godot;
using Quamevel.Accounts.Contract;
using Quamevel.HaftKhabis.Bots;
using Quamevel.HaftKhabis.Core;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using Quamevel.Pasur.Bots;
using Quamevel.Pasur.Core;
using Quamevel.Pasur.Net;
using Quamevel.Shelem.Core;
using Quamevel.Shelem.Net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Quamevel.Hokm;

public partial class DoorView : Control
{
    /// <summary>
    /// A crescent: the outer disc's arc, closed by an arc of a
    /// second circle set off toward the upper right.
    /// </summary>
    private static void DrawMoonMark(CanvasItem on, Vector2 at,
                                    float size, Color colour)
    {
        float radius = size*.4f,
              gap = radius*.36f,
              cusp = radius*LetterShare;  // the inner circle's radius
        var focus = at + new Vector2(gap, -radius*.22f);
        // Distance between the two centres: sqrt(.36² + .22²) ≈ .422 of the radius, so with size
        // 100 the radius is 40, the offset is (14.4, -8.8) and the distance is about 16.9.
        float letter = at.DistanceTo(focus);
        // Godot's y grows downward, so the negative y offset puts the inner circle up and to the
        // right, and outer is the bearing along which it lies.
        float outer = (focus - at).Angle();
        // Half-angles to where the two circles meet, seen from the
        // disc's centre and from the inner circle's centre.
        float onDisc = Mathf.Acos((radius*radius + letter*letter
                                   - cusp*cusp) / (2*radius*letter)),
              onLetter = Mathf.Acos((cusp*cusp + letter*letter
                                     - radius*radius) / (2*cusp*letter));

        // The first loop makes 49 points, sweeping every angle except the 2·onDisc wedge that
        // faces the inner circle. The second makes 47 points, leaving out both ends because they
        // coincide with the outer arc's ends.
        var points = new List<Vector2>();
        // Across the outside, from one meeting point round to the other,
        for (int i = 0; i <= 48; i++)
            points.Add(at + Vector2.Right.Rotated(
                outer + onDisc + (Mathf.Tau - 2*onDisc)*i/48)*radius);
        // then back along the inner circle.
        for (int i = 1; i < 48; i++)
            points.Add(focus + Vector2.Right.Rotated(
                outer + Mathf.Pi + onLetter - 2*onLetter*i/48)*cusp);

        on.DrawColoredPolygon(points.ToArray(), colour);
        // A shared point either way, so the outline closes.
        points.Add(points[0]);
        // Antialiased outline, 3% of size wide but never under one pixel.
        on.DrawPolyline(points.ToArray(), colour,
                        Mathf.Max(1f, size*.03f), true);
    }

    private void ShowThePairs()
    {
        // The sample flag skips both the sign-in check and the connection.
        var sample = Launch.Said.Contains("--pairs-sample");
        if (!Session.SignedIn && !sample)
        {
            SignInAtTheDoor();
            return;
        }
        // Set before Connect, so a failed connect still counts as having left the doors.
        _backToDoors = true;
        if (!sample && !Connect(quiet: false))
            return;
        _pairs = new PairsView { Size = Size };
        if (!sample) _pairs.Wire = _online;
        _pairs.Closed += () =>
        {
            _pairs = null;
            Show(Panel.Doors);
        };
        _pairs.SignIn += () => { _pairs = null; SignInAtTheDoor(); };
        _pairs.Purse += ShowTheKiosk;
        _pairs.PlayOnline += () =>
        {
            // Leaving for online play frees the view itself; Closed only drops the field.
            _pairs?.QueueFree();
            _pairs = null;
            PlayOnline();
        };
        AddChild(_pairs);
    }

    private void PairsHungUp()
    {
        // Does nothing once the pairs view is gone; otherwise it reconnects, then asks again for
        // the pairs list.
        if (_pairs is null || !Connect(quiet: false)) return;
        _pairs.Wire = _online;
        _online!.LookPairs();
    }

    private void AddPairsButton(float left, float top, float high)
    {
        var sample = Launch.Said.Contains("--pairs-sample");
        // In sample mode the sample pairs are laid out before the mark first reads them.
        if (sample) PairsSample.Lay();
        var btn = Kit.Round(high, true);
        btn.Position = new Vector2(left, top);
        btn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        btn.Pressed += ShowThePairs;
        // The mark gets getters, not values, so it reads the current pairs and version whenever it
        // asks. With no connection the version reads 0.
        btn.AddChild(new PairsMark(
            () => sample ? PairsSample.Last : _online?.Pairs,
            () => sample ? PairsSample.Version : _online?.PairsVersion ?? 0,
            Session.SignedIn || sample)
        {
            Size = new Vector2(high, high),
            MouseFilter = MouseFilterEnum.Ignore,
        });
        AddChild(btn);
    }

    // Sits at the room asked for once the pasur rooms are known.
    private void SitAtPasurWhenOffered()
    {
        // Waits until a room is pending and the room list is non-empty.
        if (_pasurSitAt is not int room || _online?.PasurRooms is not { Length: > 0 }) return;
        // Cleared before sitting, so one request seats the player once.
        _pasurSitAt = null;
        _online.SitAtPasur(room);
        // Redraws the online panel only while it is showing pasur prices.
        if (_pricesPasur && _panel == Panel.Online) Show(Panel.Online);
    }

    private void ShowPasurBoard()
    {
        _backToDoors = true;
        if (!Launch.Said.Contains("--ladder-sample") && !Connect(quiet: false))
            return;
        OpenThePasurBoard();
    }

    // No connect of its own; the caller has made it.
    private void OpenThePasurBoard()
    {
        _pasurHall = new LadderView { Size = Size, Pasur = true };
        if (!Launch.Said.Contains("--ladder-sample")) _pasurHall.Wire = _online;
        _pasurHall.Closed += () =>
        {
            _pasurHall = null;
            Show(Panel.Doors);
        };
        _pasurHall.SignIn += ()
            => { _pasurHall = null; SignInAtTheDoor(); };
        AddChild(_pasurHall);
    }

    // The board's wire, renewed on a hall that may have outlived
    // its old one.
    private void PasurHallHungUp()
    {
        if (_pasurHall is null || !Connect(quiet: false)) return;
        _pasurHall.Wire = _online;
    }

    // The wire goes with the player to the pasur table.
    private void ToThePasurTable()
    {
        // The connection is parked in PasurView.Next for the next scene; dropping _online here
        // keeps this view from using it afterwards.
        PasurView.Next = _online!.TakePasur();
        _online = null;
        _pasurHall = null;
        // Listening is cancelled before the scene changes.
        _listening.Cancel();
        GetTree().ChangeSceneToFile("res://scenes/Pasur.tscn");
    }

    private void ShowThePatoqs()
    {
        _backToDoors = true;
        var sample = Launch.Said.Contains("--patoq-sample");
        if (!sample && !Connect(quiet: false))
            return;
        _patoq = new PatoqView { Size = Size };
        if (!sample) _patoq.Wire = _online;
        _patoq.Closed += () =>
        {
            _patoq = null;
            Show(Panel.Doors);
        };
        _patoq.SignIn += () =>
        {
            _patoq = null;
            SignInAtTheDoor();
        };
        AddChild(_patoq);
        GuideOnAPage("circle");
    }

    // An invite code given on the command line.
    private void TakeInvite(string[] args)
    {
        // The code must follow the flag: with ["--invite", "AB12"], at is 0 and the code is
        // "AB12". A trailing flag with nothing after it is ignored.
        var at = Array.IndexOf(args, "--invite");
        if (_inviteTaken || at < 0 || at + 1 >= args.Length)
            return;
        _inviteTaken = true;
        var code = args[at + 1];
        // Handled 0.3 s later, not at once.
        GetTree().CreateTimer(0.3).Timeout += () => Invited(code);
    }

    // A friend code, taken the way the invite is.
    private void TakeFriend(string[] args)
    {
        var at = Array.IndexOf(args, "--friend");
        if (_friendTaken || at < 0 || at + 1 >= args.Length)
            return;
        _friendTaken = true;
        var code = args[at + 1];
        GetTree().CreateTimer(0.3).Timeout += () => Befriended(code);
    }

    // Once a second, looks for codes left in files while we run,
    // and deals with them whatever screen we are on.
    private void WatchForInvites(double delta)
    {
        // Accumulates frame time. Once it reaches a second, the counter goes back to zero rather
        // than keeping the overshoot.
        _sinceInviteLook += delta;
        if (_sinceInviteLook < 1.0) return;
        _sinceInviteLook = 0;
        TakeReferrer();
        // Each file is read and deleted before its code is acted on, so one file yields one code.
        // RemoveAbsolute needs the globalized path.
        if (Godot.FileAccess.FileExists(FriendFile))
        {
            var read = Godot.FileAccess.GetFileAsString(FriendFile)
                       .Trim();
            var got = Godot.ProjectSettings.GlobalizePath(FriendFile);
            Godot.DirAccess.RemoveAbsolute(got);
            Befriended(read);
        }
        if (!Godot.FileAccess.FileExists(InviteFile))
            return;
        var code = Godot.FileAccess.GetFileAsString(InviteFile).Trim();
        var global = Godot.ProjectSettings.GlobalizePath(InviteFile);
        Godot.DirAccess.RemoveAbsolute(global);
        Invited(code);
    }

    private void Invited(string code)
    {
        // "ab-12cd:xy9" gives letters "AB12CD" and from "XY9". Split always yields a first part,
        // even for an empty code.
        var parts = code.Split(':');
        var letters = new string(parts[0].Where(char.IsLetterOrDigit).ToArray())
                        .ToUpperInvariant();
        var from = parts.Length > 1
            ? new string(parts[1].Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant()
            : null;
        // Only the code's length is checked, 4 to 12 characters; the from part is not checked.
        if (letters.Length is < 4 or > 12)
            return;
        Session.Invite = letters;
        Brought(letters, "link", from);
        // Before the player is known, the code is only stored.
        if (!Session.Known) return;
        // Opens the patoq screen only if no patoq, cups or shop view is up; otherwise it nudges an
        // open patoq's wire.
        if (_patoq is null && _cups is null && _shop is null)
            ShowThePatoqs();
        else _patoq?.Wire?.Remind();
    }

    // Only the first thing that brought the player is kept: a
    // link, the clipboard or a referrer.
    private static void Brought(string code, string how, string? from)
    {
        // Nothing is recorded once a pending invite exists or the player already has an inviter.
        if (Session.PendingInvite is not null || Session.InvitedBy.Length > 0)
            return;
        Session.PendingInvite = (code, how, from);
    }

    private static void LookForAnInviteOnce()
    {
        // The flag lives on Session, so the clipboard is read at most once per session.
        if (Session.InviteLooked) return;
        Session.InviteLooked = true;
        if (Quamevel.Hokm.Net.InviteLines.FromClipboard(
            Godot.DisplayServer.ClipboardGet()) is { } hit)
            Brought(hit.Code, "clipboard", hit.From);
    }

    // A missing referrer file is nothing to do.
    private static void TakeReferrer()
    {
        if (!Godot.FileAccess.FileExists(ReferrerFile)) return;
        var words = Godot.FileAccess.GetFileAsString(ReferrerFile);
        // Deleted before parsing, so content that does not parse is discarded too. The text is
        // percent-decoded before it is parsed.
        Godot.DirAccess.RemoveAbsolute(
            Godot.ProjectSettings.GlobalizePath(ReferrerFile));
        if (Quamevel.Hokm.Net.InviteLines.FromClipboard(
            System.Uri.UnescapeDataString(words)) is { } hit)
            Brought(hit.Code, "play", hit.From);
    }

    private void Befriended(string code)
    {
        var letters = new string(code.Where(char.IsLetterOrDigit).ToArray())
                          .ToUpperInvariant();
        if (letters.Length is < 4 or > 12) return;
        // Recorded as a link with no sender, before the friend code is set.
        Brought(letters, "link", null);
        Session.FriendInvite = letters;
        if (!Session.Known) return;
        // Same rule as Invited above.
        if (_patoq is null && _cups is null && _shop is null)
            ShowThePatoqs();
        else _patoq?.Wire?.Remind();
    }

    private void PatoqHungUp()
    {
        if (_patoq is null || !Connect(quiet: false)) return;
        _patoq.Wire = _online;
    }

    /// <summary>
    /// The sample purse is used when the sample price list is up, or in the sandbox with
    /// --prices-purse; otherwise the session's own purse.
    /// </summary>
    private long? PricesPurseNow =>
        _pricesSample || (Launch.Sandbox
                          && Launch.Said.Contains("--prices-purse"))
            ? SamplePurse : Session.Purse;

    private static long SamplePurse
    {
        get
        {
            // "--prices-purse 500" gives 500; the flag without a parsable number after it falls
            // back to 24 380.
            var at = Array.IndexOf(Launch.Said, "--prices-purse");
            return at >= 0 && at + 1 < Launch.Said.Length
                   && long.TryParse(Launch.Said[at + 1], out var hand)
                ? hand : 24_380;
        }
    }

    // The price list, sample mode: a table that never connects,
    // fed the room and queue lines by hand.
    private void ShowPricesSample()
    {
        // Whatever was held is let go before the fake table takes its place.
        LetGo();
        _pricesSample = true;
        // The source is never completed, so the cord task never finishes.
        var fake = new WiredTable(
            new TaskCompletionSource<Cord>().Task, "sample",
            HokmRules.Standard, null);
        fake.Overhear(Lines.Rooms([50, 100, 250, 500, 1_000,
                                   2_000, 5_000, 10_000]));
        // Queues fill over the first seconds.
        fake.Overhear(Lines.Queues([(100, 1), (1_000, 2), (5_000, 3)]));
        fake.Overhear(Lines.ShortRooms(3, [50, 100, 250, 500, 1_000,
                                           2_000, 5_000, 10_000]));
        fake.Overhear(Lines.ShortRooms(5, [50, 100, 250, 500, 1_000,
                                           2_000, 5_000, 10_000]));
        fake.Overhear(Lines.ShortQueues(3, [(250, 2)]));
        // The panels read rooms and queues from _online, so the fake takes its place.
        _online = fake;
        _chosenPrice = null;
        // --prices-short N shows the list for games of N rounds.
        var said = Array.IndexOf(Launch.Said, "--prices-short");
        // "--prices-short 3" gives 3; a missing or unparsable value gives 0.
        _chosenRounds = said >= 0 && said + 1 < Launch.Said.Length
            && int.TryParse(Launch.Said[said + 1], out var short_)
                ? short_ : 0;
        Show(Panel.Online);
        // The ReferenceEquals check drops the update if _online has since been replaced.
        GetTree().CreateTimer(1.0).Timeout += () =>
        {
            if (ReferenceEquals(_online, fake))
                fake.Overhear(Lines.Queues([(100, 1), (1_000, 3), (5_000, 3)]));
        };
        // --queue-sample: we join the 1 000 queue and others follow.
        if (!Launch.Said.Contains("--queue-sample")) return;
        fake.SampleQueue(1_000, 0);
        fake.Overhear(Lines.Waiting(1_000, 2));
        // Shown again so the panel reflects the joined queue.
        Show(Panel.Online);
        // Timers fire at 1.5 s and 2.5 s with 3 and then 4 waiting. Each closure gets its own copy
        // in many, so neither sees a later value of more.
        for (int more = 3; more <= 4; more++)
        {
            var many = more;
            GetTree().CreateTimer(more - 1.5).Timeout += () =>
            {
                if (ReferenceEquals(_online, fake))
                    fake.Overhear(Lines.Waiting(1_000, many));
            };
        }
    }
}
