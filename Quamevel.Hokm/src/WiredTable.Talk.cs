using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>One of the four in English, or none.</summary>
    private static Quamevel.Hokm.Core.Seat? ReadSeat(string word) => word switch
    {
        "south" => Quamevel.Hokm.Core.Seat.South,
        "east" => Quamevel.Hokm.Core.Seat.East,
        "north" => Quamevel.Hokm.Core.Seat.North,
        "west" => Quamevel.Hokm.Core.Seat.West,
        _ => null,
    };

    private string HandLine(Quamevel.Hokm.Core.HandResult result)
    {
        var we = result.Winner == Quamevel.Hokm.Core.Seats.TeamOf(Me) ? "we take the round" : "they take the round";
        if (result.ShahKot) return Words.T(we + ": kot on the hakem, worth 3");
        if (result.Kot) return Words.T(we + ": kot, worth 2");
        return Words.T(we + " {0} to {1}", result.WinnerTricks, result.LoserTricks);
    }

    // ---- the board --------------------------------------------------------------------

    /// <summary>This window's leaders, or none yet.</summary>
    public TalarLeaders Talar(string window) => _talarLeaders.GetValueOrDefault(window);

    /// <summary>One window's board beside myself, or none yet.</summary>
    public TalarBoard Talar(string window, string board) => _talarBoards.GetValueOrDefault((window, board));

    /// <summary>Asks for a window's leaders. The answer comes back as talar lines.</summary>
    public void AskTalar(string window) => Ladder(TalarLines.Ask(window));

    /// <summary>Asks for one window's board beside myself.</summary>
    public void AskTalar(string window, string board) => Ladder(TalarLines.AskBoard(window, board));

    /// <summary>Takes a Talar line if this is one. Returns whether it was one.</summary>
    private bool TakeTalar(string line)
    {
        var words = Lines.Words(line);
        switch (words[0])
        {
            case "talar":
                if (TalarLines.IsLeaders(line, out var window, out var next, out var of))
                {
                    // A leaders header opens a batch keyed by seat; a repeated talar-lead for the
                    // same seat overwrites rather than adds, so the batch closes only once Of
                    // distinct seats have come.
                    _leadsComing = (window, next, of, new Dictionary<string, Quamevel.Hokm.Net.TalarRow>());
                    // With zero leaders no talar-lead line follows, so the batch is closed here or
                    // it would stay open and LadderAsking would never clear.
                    if (of == 0) LeadersSaid();
                    return true;
                }
                if (TalarLines.IsHead(line, out var window2, out var board1, out var rank1, out _, out var total))
                {
                    // Rows gather until the talar-mine line, which closes the board; a new head
                    // before that drops the rows gathered so far.
                    _talarComing = (window2, board1, rank1, total, new List<Quamevel.Hokm.Net.TalarRow>());
                    return true;
                }
                return false;
            case "talar-lead":
                // A talar-lead with no header before it is not taken, so it falls through to the
                // other line readers.
                if (_leadsComing is { } coming && TalarLines.IsLead(line, out var seat, out var lead))
                {
                    coming.Into[seat] = lead;
                    // Using >= rather than == still closes the batch if more leads come than the
                    // header announced.
                    if (coming.Into.Count >= coming.Of) LeadersSaid();
                    return true;
                }
                return false;
            case "talar-row":
                if (_talarComing is { } rows && TalarLines.IsRow(line, out var row))
                {
                    rows.Into.Add(row);
                    return true;
                }
                return false;
            case "talar-mine":
                if (_talarComing is { } board && TalarLines.IsMine(line, out _, out var rank, out var points, out var handFive))
                {
                    // The board is stored under its window and board pair, so a later answer for
                    // the same pair replaces the earlier one.
                    _talarBoards[(board.Window, board.Board)] = new TalarBoard(
                        board.Window, board.Board, board.Next, board.Into, board.Of, rank, points, handFive);
                    _talarComing = null;
                    LadderAsking = false;
                    LadderVersion++;
                    return true;
                }
                return false;
            default:
                return false;
        }
    }

    private void LeadersSaid()
    {
        // Called both from the header and from the last lead; the guard makes a second call do
        // nothing.
        if (_leadsComing is not { } coming) return;
        _talarLeaders[coming.Window] = new TalarLeaders(coming.Window, coming.Next, coming.Into);
        _leadsComing = null;
        LadderAsking = false;
        LadderVersion++;
    }

    // ---- the talks -------------------------------------------------------------------

    /// <summary>Whether a talk is still waiting for its answer.</summary>
    public bool TalkAsked => _talkAsking;

    /// <summary>My account, once the first list has come.</summary>
    public long MyAccount { get; private set; }

    /// <summary>What the names count asks me, and the house keeps to itself.</summary>
    public bool Hidden { get; private set; }

    /// <summary>Whether the three lists have come.</summary>
    public bool FriendsHeard { get; private set; }

    /// <summary>Whether the chats have come.</summary>
    public bool ChatsHeard { get; private set; }

    /// <summary>The chat shown in the Talk desk, once its page has come.</summary>
    public ChatOpen Open { get; private set; }

    /// <summary>Whether I can be found by my code.</summary>
    public bool Listening { get; private set; }

    /// <summary>Why one did not happen, for the desk to say.</summary>
    public string TalkTrouble { get; set; }

    /// <summary>What one happened, for the toast: a request answered, an account there.</summary>
    public string TalkNews { get; set; }

    /// <summary>Bumped when the desk should ask again.</summary>
    public int TalkVersion { get; private set; }

    /// <summary>
    /// The badge's count: what the chats say unread, what people ask, and the invites
    /// still to be held.
    /// </summary>
    public int TalkUnread
    {
        // The invite part counts only the lines whose Kind is true. For example, 2 unread in one
        // chat, 1 in another, 1 ask in and 3 true invite lines make a badge of 7.
        get => Chats.Sum(chat => chat.Unread) + AsksIn.Count
            + InviteLinesSaid.Count(line => line.Kind);
    }

    /// <summary>My invites, the spare and the held, once their lists have come.</summary>
    public (int Spare, int Held) InviteCounts { get; private set; }

    /// <summary>Whether they have come before.</summary>
    public bool InvitesHeard { get; private set; }

    /// <summary>Asks for the invites again.</summary>
    public void AskInvites() => Talk("invites", busy: false);

    /// <summary>What a gift code would not be for, for the palour to say.</summary>
    public string InviteRefused { get; private set; }

    public bool Claiming => _claiming;

    /// <summary>Takes the code by the key it was lent on.</summary>
    public void ClaimInvite(string code, string how, string from)
    {
        _claiming = true;
        InviteRefused = null;
        Talk(InviteLines.Claim(code, how, from), busy: false);
    }

    /// <summary>
    /// Opens one chest and asks for the lists again, for the spares and the credit.
    /// </summary>
    public void TakeInviteChest(long invite)
    {
        // Only one chest is opened at a time; a second tap is ignored until invitechest or a no
        // line clears _opening.
        if (_opening != null) return;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        _opening = "invite";
        Talk(InviteLines.Take(invite), busy: false);
        ShopVersion++;
    }

    /// <summary>My friends and the people between us, once each has come.</summary>
    public void AskFriends() => Talk("friends", busy: false);

    /// <summary>My chats, newest first.</summary>
    public void AskChats() => Talk("talks", busy: false);

    /// <summary>Asks a patoq by the code one of them shared.</summary>
    public void AddFriend(string code) => Talk(TalkLines.ByCode(code));

    /// <summary>The patoq at my elbow. Waits, since they speak for themselves.</summary>
    public void AskBySeat(Quamevel.Hokm.Core.Seat seat)
    {
        _befriending = true;
        Talk(TalkLines.BySeat(seat));
    }
    public bool CanBefriend(Quamevel.Hokm.Core.Seat seat) => CanReport(seat);

    /// <summary>
    /// This shows only after the ask has been answered: the trouble if there was one, or else the
    /// waiting text.
    /// </summary>
    public string BefriendSaid => _befriending && !_talkAsking ? TalkTrouble ?? "asked: waiting for their answer" : null;

    /// <summary>Accepts, declines, cancels, asks back, or blocks: fr · fi · fo · bl.</summary>
    public void FriendDeed(string deed, long account) => Talk(TalkLines.Deed(deed, account));

    /// <summary>Whether the names count finds me.</summary>
    public void HideMe(bool hidden) => Talk(TalkLines.Hide(hidden));

    /// <summary>Gives me a new code, which ends the one shared already.</summary>
    public void NewFriendCode() => Talk("friend newcode");

    /// <summary>Opens a chat for the photo card at my elbow, newest notes.</summary>
    public void OpenChat(bool pair, long other)
    {
        Open = new ChatOpen(pair, other);
        // -1 marks that no page is being gathered, so msg lines go through Came until the page
        // header sets a count.
        _notesExpected = -1;
        Talk(TalkLines.Open(pair, other, null), busy: false);
    }

    /// <summary>Asks back in time for the notes not said.</summary>
    public void OlderChat()
    {
        // Paging back needs a loaded page that is not yet whole and has a note to start from; the
        // oldest note, by id order, is the anchor.
        if (Open is not { Loaded: true, Whole: false, Notes.Count: > 0 } chat) return;
        Talk(TalkLines.Open(chat.Pair, chat.Other, chat.Notes[0].Id), busy: false);
    }

    public void CloseChat() { Open = null; TalkVersion++; }

    /// <summary>An empty note is no request.</summary>
    public void WriteChat(string text)
    {
        // A text that is only whitespace sends nothing and leaves TalkTrouble and the asking state
        // untouched.
        if (Open is not { } chat || text.Trim().Length == 0) return;
        Talk(TalkLines.Write(chat.Pair, chat.Other, text));
    }

    /// <summary>Opening a chat clears its count, and says what it covers.</summary>
    public void ReadChat()
    {
        if (Open is not { Loaded: true, Talk: > 0 } chat) return;
        // The read mark names the newest note from someone else; a page holding only my own notes
        // clears the count locally but sends nothing.
        var my = chat.Notes.LastOrDefault(note => note.From != MyAccount);
        var i = Chats.FindIndex(each => each.Talk == chat.Talk);
        if (i >= 0 && Chats[i].Unread > 0) { Chats[i] = Chats[i] with { Unread = 0 }; Counted(); }
        if (my != null) Talk(TalkLines.Read(chat.Talk, my.Id), busy: false);
    }

    /// <summary>Takes a note of mine down for everybody.</summary>
    public void TakeDown(long message) => Talk(TalkLines.Down(message));

    /// <summary>Keeps one of mine away, which also asks its tribe.</summary>
    public void MuteMember(long patoq, long account, bool on) => Talk(TalkLines.Mute(patoq, account, on));

    /// <summary>Reports a note by its number, and why at most.</summary>
    public void ReportNote(long message, string why)
    {
        Talk(TalkLines.Report(message, why), busy: false);
        TalkNews = "reported: the house will look at it";
    }

    /// <summary>Hands the push token over, now or when the socket has come.</summary>
    public void SayPushToken(string token)
    {
        _pushGiven = token;
        // The token is kept in _pushGiven so that the pushed reply can be matched to it, even when
        // the socket comes later.
        if (_cord == null) _mustTalk.Add(Lines.Push("fcm", token));
        else _cord.Tell(Lines.Push("fcm", token));
    }

    /// <summary>Whether the reply says it is here.</summary>
    public void ListenForTalk(bool on)
    {
        Listening = on;
        // Resetting the timer makes the first here come a full HereEvery after listening starts.
        _sinceHere = 0;
        Talk(TalkLines.Listen(on), busy: false);
    }

    /// <summary>Says I am here again, while listening.</summary>
    public void TalkTick(double seconds)
    {
        if (!Listening) return;
        _sinceHere += seconds;
        if (_sinceHere < HereEvery) return;
        // The timer goes back to zero rather than carrying the excess, so one long frame sends
        // only one here.
        _sinceHere = 0;
        Talk("here", busy: false);
    }

    private void Talk(string line, bool busy = true)
    {
        // Only busy requests set _talkAsking; the list and page asks use busy: false so they never
        // show as a talk waiting or clear the desk's trouble.
        if (busy) { TalkTrouble = null; _talkAsking = true; }
        TalkVersion++;
        // Spoken before the socket is there, the answer would come for a question asked
        // nowhere. It keeps until the account is here, as the sign-in tells keep.
        if (_cord == null) { _mustTalk.Add(line); return; }
        _cord.Tell(line);
    }

    /// <summary>Takes a talk, invite or friend line if this is one. Returns whether it was one.</summary>
    private bool TakeTalk(string line)
    {
        var words = Lines.Words(line);
        if (words.Length == 0) return false;
        switch (words[0])
        {
            case "game":
                // The dealing names all four, and the companion talks to the living ones.
                if (_secret == null || !_named) return false;
                // The names come from _mirror indexed by seat; names starting with "bot", in any
                // case, are left out.
                Session.LastTable = Quamevel.Hokm.Core.Seats.All.Where(seat => seat != Me)
                    .Select(seat => (seat, Name: _mirror.Names[(int)seat]))
                    .Where(pair => !pair.Name.StartsWith("bot", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Returns false on purpose, so the game line still reaches the table's own reader.
                return false;
            case "pushed":
                if (Lines.IsPushed(line, out var by) && by == "fcm" && _pushGiven is { } token)
                {
                    Session.PushSaid = token;
                    return true;
                }
                return false;
            case "no":
                // The order matters: a no line is first given to a chest being opened, then to a
                // busy talk, then to an invite claim, and only the first one waiting takes it.
                // Substring(3) drops "no" and its space.
                if (_opening == "invite" && words.Length > 1)
                { _opening = null; ShopTrouble = Plain(line.Substring(3)); TalkTrouble = ShopTrouble; ShopVersion++; TalkVersion++; return true; }
                if (_talkAsking && words.Length > 1)
                {
                    _talkAsking = false;
                    TalkTrouble = Plain(line.Substring(3));
                    TalkVersion++;
                    return true;
                }
                if (_claiming && words.Length > 1)
                { _claiming = false; Session.PendingInvite = null; InviteRefused = Plain(line.Substring(3)); TalkVersion++; return true; }
                return false;
            case "invited":
                if (!InviteLines.IsInvited(line, out var invitedBy)) return false;
                _claiming = false;
                Session.PendingInvite = null;
                Session.InvitedBy = invitedBy;
                TalkVersion++;
                return true;
            case "invites":
                if (!InviteLines.IsList(line, out var spare, out var held, out var inviteLines)) return false;
                // Only when the held count rises after an earlier list is the letter asked for;
                // the first list ever never triggers it.
                if (_invitesHeard && held > InviteCounts.Held && Decrees != null) AskLetter();
                _invitesHeard = true;
                InviteCounts = (spare, held);
                Session.InviteEarned = held;
                _invitesComing = new List<(bool, long, DateTime, string)>(inviteLines);
                _invitesExpected = inviteLines;
                // A list with zero lines announces no inviteline to follow, so it is closed at
                // once.
                if (inviteLines == 0) InvitesCame();
                return true;
            case "inviteline":
                if (_invitesComing == null
                    || !InviteLines.IsLine(line, out var kind, out var inviteId, out var made, out var raw))
                    return false;
                _invitesComing.Add((kind, inviteId, made, raw));
                if (_invitesComing.Count >= _invitesExpected) InvitesCame();
                return true;
            case "invitechest":
                if (!InviteLines.IsChest(line, out var spillKind, out var spillCredit, out var spillItems)) return false;
                LastSpill = new Spilled(spillKind, spillCredit, spillItems);
                _opening = null;
                ShopVersion++;
                AskInvites();
                return true;
            case "friendlist":
                if (!TalkLines.IsFriendList(line, out var code, out var hidden, out var unreads,
                        out var friends, out var asks, out var asked, out var blocked))
                    return false;
                _friendsComing = (code, hidden, unreads, friends, asks, asked, blocked);
                _matesComing = new List<(string, MateSaid)>();
                // The friend list closes when friends, asks in, asks out and blocked together have
                // come. With 2, 1, 0 and 1, the fourth friendline closes it; with all zero it
                // closes here.
                if (friends + asks + asked + blocked == 0) FriendsCame();
                return true;
            case "friendline":
                if (_matesComing == null
                    || !TalkLines.IsFriendLine(line, out var which, out var account, out var where,
                        out var game, out var sat, out var mateHandle))
                    return false;
                _matesComing.Add((which, new MateSaid(account, mateHandle, where, game, sat)));
                if (_friendsComing is { } count && _matesComing.Count
                    >= count.Friends + count.Asks + count.AskHers + count.Blocked)
                    FriendsCame();
                return true;
            case "talks":
                if (!TalkLines.IsTalkList(line, out var have)) return false;
                _chatsComing = new(have);
                _chatsExpected = have;
                if (have == 0) ChatsCame();
                return true;
            case "talkline":
                if (_chatsComing == null
                    || !TalkLines.IsTalkLine(line, out var talk, out var pair, out var other,
                        out var unread, out var when, out var handle, out var text))
                    return false;
                _chatsComing.Add(new ChatSaid(talk, pair, other, handle, unread, when,
                    Emblem.Note(text, null) ?? text));
                if (_chatsComing.Count >= _chatsExpected) ChatsCame();
                return true;
            case "page":
                if (!TalkLines.IsPage(line, out var opened, out var onPair, out var atOther,
                        out var muted, out var notes))
                    return false;
                // A page for a chat that is no longer open is still taken, so it is not passed on
                // to other readers, but it is dropped.
                // Its msg lines are gathered and dropped with it, so they are not read as live notes.
                if (Open is not { } open || open.Pair != onPair || open.Other != atOther)
                {
                    _notesComing = notes > 0 ? new List<NoteSaid>(notes) : null;
                    _notesExpected = notes > 0 ? notes : -1;
                    _notesStale = notes > 0;
                    return true;
                }
                _notesStale = false;
                open.Talk = opened;
                open.Muted = muted;
                _notesComing = new List<NoteSaid>(notes);
                _notesExpected = notes;
                if (notes == 0) PageCame();
                return true;
            case "msg":
                if (!TalkLines.IsMessage(line, out var talk2, out var id, out var from,
                        out var at, out var down, out var fromHandle, out var text2))
                    return false;
                var note = new NoteSaid(id, talk2, from, at, down, fromHandle, text2);
                // While a page is being gathered, msg lines count toward it; after it closes they
                // are live notes.
                if (_notesComing != null && _notesExpected >= 0) { _notesComing.Add(note); if (_notesComing.Count >= _notesExpected) PageCame(); }
                else Came(note);
                return true;
            case "down":
                if (!TalkLines.IsTakenDown(line, out var talk3, out var id3)) return false;
                if (Open is { } box && box.Talk == talk3)
                {
                    var i = box.Notes.FindIndex(each => each.Id == id3);
                    // A taken-down note keeps its place and id, but loses its text.
                    if (i >= 0) box.Notes[i] = box.Notes[i] with { Down = true, Text = string.Empty };
                }
                TalkVersion++;
                return true;
            case "talkread":
                if (!TalkLines.IsWasRead(line, out var readTalk)) return false;
                var at2 = Chats.FindIndex(each => each.Talk == readTalk);
                if (at2 >= 0) Chats[at2] = Chats[at2] with { Unread = 0 };
                // Counted runs even for an unknown chat, so the badge and the desk still refresh.
                Counted();
                return true;
            case "asked":
                if (!TalkLines.IsAsked(line, out var patoq, out var handle2)) return false;
                // An ask from an account already listed is not added twice, but the toast still
                // shows.
                if (AsksIn.All(mate => mate.AccountId != patoq))
                    AsksIn.Insert(0, new MateSaid(patoq, handle2, "away", "-", DateTime.UtcNow));
                TalkNews = Words.T("{0} asked to be your friend", handle2);
                Counted();
                return true;
            case "around":
                if (!TalkLines.IsAround(line, out var account4, out var where4, out var game4)) return false;
                var i2 = Friends.FindIndex(mate => mate.AccountId == account4);
                if (i2 >= 0) Friends[i2] = Friends[i2] with { Where = where4, Game = game4 };
                TalkVersion++;
                return true;
            case "talkpatoq":
                if (!TalkLines.IsPatoqChanged(line, out var all))
                    return false;
                // Only a group chat that is open with the changed id is reopened, which reloads
                // its page from the newest notes.
                if (Open is { Pair: false, Other: var pairwith } && pairwith == all)
                    OpenChat(pair: false, other: all);
                return true;
            case "talklock":
                if (!TalkLines.IsPatoqLock(line, out var who, out var on)) return false;
                TalkLocks[who] = on;
                TalkVersion++;
                return true;
            case "talkstale":
                if (!TalkLines.IsStale(line)) return false;
                AskFriends();
                AskChats();
                if (Open is { } stale) OpenChat(stale.Pair, stale.Other);
                return true;
            default:
                return false;
        }
    }

    private void FriendsCame()
    {
        // The third field, named unreads, is the one taken as my account.
        if (_friendsComing is not (var code, var hidden, var unreads, _, _, _, _)) return;
        MyAccount = unreads;
        FriendCode = code;
        Hidden = hidden;
        // The four lists are rebuilt from scratch; any tag other than friend, askin or askout goes
        // to Blocked.
        foreach (var list in new List<MateSaid>[] { Friends, AsksIn, AsksOut, Blocked }) list.Clear();
        foreach (var (which, mate) in _matesComing ?? new())
        {
            var list = which == "friend" ? Friends : which == "askin" ? AsksIn : which == "askout" ? AsksOut : Blocked;
            list.Add(mate);
        }
        _friendsComing = null;
        _matesComing = null;
        FriendsHeard = true;
        _talkAsking = false;
        Counted();
    }

    private void InvitesCame()
    {
        InviteLinesSaid.Clear();
        foreach (var (kind, id, made, raw) in _invitesComing ?? new List<(bool, long, DateTime, string)>())
            InviteLinesSaid.Add((kind, id, made, raw));
        _invitesComing = null;
        InvitesHeard = true;
        Counted();
    }

    private void ChatsCame()
    {
        Chats.Clear();
        Chats.AddRange(_chatsComing ?? new List<ChatSaid>());
        _chatsComing = null;
        ChatsHeard = true;
        Counted();
    }

    /// <summary>Whether the page being gathered belongs to a chat no longer open.</summary>
    private bool _notesStale;

    /// <summary>The page, merged so a younger reply that came first is not lost.</summary>
    private void PageCame()
    {
        if (!_notesStale && Open is { } open && _notesComing is { } notes)
        {
            // An empty page that arrives after the chat is already loaded means that nothing older
            // is left.
            if (open.Loaded && notes.Count == 0) open.Whole = true;
            // Merging by id keeps notes from Came that arrived before the page. A duplicate id
            // takes the page's copy, and the list is kept in ascending id order, so Notes[0] is
            // the oldest.
            var merged = open.Notes.ToDictionary(note => note.Id);
            foreach (var note in notes) merged[note.Id] = note;
            open.Notes.Clear();
            open.Notes.AddRange(merged.Values.OrderBy(note => note.Id));
            open.Loaded = true;
        }
        _notesComing = null;
        _notesExpected = -1;
        _notesStale = false;
        TalkVersion++;
    }

    /// <summary>
    /// A note that came in while the chat is being read, at the end and counted.
    /// </summary>
    private void Came(NoteSaid note)
    {
        if (note.From == MyAccount) _talkAsking = false;
        // A pair chat opened before its talk id is known takes the id from the first note that
        // comes.
        if (Open is { } open && (open.Talk == note.Talk || open.Talk == 0 && open.Pair)
            && open.Notes.All(each => each.Id != note.Id))
        {
            if (open.Talk == 0) open.Talk = note.Talk;
            open.Notes.Add(note);
        }
        var i = Chats.FindIndex(chat => chat.Talk == note.Talk);
        // A chat not heard yet is asked for in full, for its partner and its count.
        if (i < 0) { AskChats(); return; }
        // Notes from me, or for the chat being read, leave the unread count as it was; the chat
        // moves to the top either way.
        var reading = Open is { Loaded: true } shown && shown.Talk == note.Talk;
        var chat = Chats[i];
        Chats.RemoveAt(i);
        Chats.Insert(0, chat with
        {
            When = note.At,
            Last = Emblem.Note(note.Text, note.Handle) ?? note.Text,
            Unread = note.From == MyAccount || reading ? chat.Unread : chat.Unread + 1,
        });
        Counted();
    }

    /// <summary>Once the lists are here the badge may be spoken for.</summary>
    private void Counted()
    {
        // The session badge and Version change only once some list has been heard and the count
        // differs, so an early zero is never pushed.
        if (Session.TalkUnread != TalkUnread && (FriendsHeard || ChatsHeard || InvitesHeard))
        { Session.TalkUnread = TalkUnread; Version++; }
        TalkVersion++;
    }

    // ---- third-card offer --------------------------------------------------------------

    Quamevel.Hokm.Core.Seat ITeaAsking.Me => Me;

    public (Quamevel.Hokm.Core.Seat Asker, IReadOnlyList<Quamevel.Hokm.Core.Seat> Asked)? Kettle =>
        _mirror.Kettle is (var asker, _, var mine) ? (asker, mine) : null;

    public bool? TeaAnswer(Quamevel.Hokm.Core.Seat seat) => _mirror.TeaAnswer(seat);

    /// <summary>
    /// A seat answers only once: either a local answer or the server's answer closes it, and only
    /// seats listed in the offer may answer.
    /// </summary>
    public bool MayAnswerTea => !_teaAnswered && _mirror.Kettle is (_, _, var am)
        && _mirror.Me is { } me && am.Contains(me) && _mirror.TeaAnswer(me) == null;

    /// <summary>Seconds until the offer with Yes answers No.</summary>
    public double KettleLeft => Math.Max(0, _kettleEnds - Godot.Time.GetTicksMsec() / 1000d);

    public void AnswerTea(bool yes)
    {
        if (!MayAnswerTea) return;
        _teaAnswered = true;
        // With no socket the answer is lost but still marked as given, so the offer cannot be
        // answered again.
        _cord?.Tell(Lines.TeaAnswer(yes));
        Version++;
    }
}
