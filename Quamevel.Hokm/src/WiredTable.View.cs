using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Core;
using Quamevel.Cards;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>One table's connection and screen, kept the same while the app moves between them.</summary>
public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>The sign-in button turned into "we emailed a code" before the code arrived; back to the field after this.</summary>
    public bool Knocking => _knocking && Time.GetTicksMsec() - _knockedAt < KnockPatience;

    /// <summary>The address the code went to, if the house has sent it yet.</summary>
    public string? CodeWentTo { get; private set; }

    public int CodeDigits { get; private set; }

    /// <summary>Set when the house turns a name away; the card says it again.</summary>
    public string? DoorTrouble { get; private set; }
    public int CodeMinutes { get; private set; }

    /// <summary>What the house credited at our last purchase.</summary>
    public long Brought { get; private set; }

    /// <summary>
    /// Email the house a code. Works before the table is reached: the address alone is enough for
    /// the door to send one, so a fresh install can sign in with no bot behind it.
    /// </summary>
    public void Knock(string email)
    {
        DoorTrouble = null;
        CodeWentTo = null;
        _knocked = email.Trim();
        _knocking = true;
        _knockedAt = Time.GetTicksMsec();
        Status = "sending a code";
        Version++;
        // With no line yet, the knock is remembered and sent by SayAtTheDoor once the line opens.
        if (_cord is null) _mustKnock = true; else _cord.Tell(Lines.Door(_knocked));
    }

    /// <summary>Send what was typed; the house checks it before it believes anything else.</summary>
    public void ShowCode(string code)
    {
        // A code only makes sense after an address was knocked with, or restored by Await. Without
        // one it is dropped.
        if (_knocked is null) return;
        DoorTrouble = null;
        // The trimmed code is kept until the line opens. A later ShowCode before then replaces it.
        if (_cord is null) _mustShow = code.Trim();
        else _cord.Tell(Lines.Code(_knocked, code.Trim()));
        Status = "checking";
        Version++;
    }

    /// <summary>
    /// What the card needs to come back the way it was left: the address and what is still awaited.
    /// Kept apart from <see cref="Session"/>, whose account is removed again when the door closes.
    /// </summary>
    public Letter? Awaited => _knocked is null || CodeWentTo is null ? null
        : new Letter(_knocked, CodeWentTo, CodeDigits, CodeMinutes);

    /// <summary>Put the card back where it was left; the table's copy does not survive quitting.</summary>
    public void Await(Letter letter)
    {
        _knocked = letter.Address;
        CodeWentTo = letter.Shown;
        CodeDigits = letter.Digits;
        CodeMinutes = letter.Minutes;
        Version++;
    }

    public void StopKnocking()
    {
        _knocking = false;
        CodeWentTo = null;
        DoorTrouble = null;
        _knocked = null;
        Version++;
    }
    /// <summary>Tell the house to forget the account we are signed in to.</summary>
    public void SignOut()
    {
        DoorTrouble = null;
        // A card that is still knocking must go with the home behind it; left up
        // over the sign-in button it stands over nothing and outlives the account.
        LeavingDoor = true;
        Status = "signing out";
        Version++;
        if (_cord is null) _mustLeave = true; else _cord.Tell("out");
    }

    /// <summary>True while the new name is waiting for the house to take before it goes down.</summary>
    public bool Renaming { get; private set; }

    /// <summary>Ask for a new name. It goes down only when the house agrees to it.</summary>
    public void Rename(string name)
    {
        DoorTrouble = null;
        Renaming = true;
        Version++;
        if (_cord is null) _mustName = name; else _cord.Tell(Lines.Name(name));
    }

    /// <summary>True while the code has not gone out yet; erasing waits on the same asking the sign-in does.</summary>
    public bool AskingToGo { get; private set; }

    /// <summary>True once the house has emailed the address a code for the erasing.</summary>
    public bool EraseAnswered { get; private set; }

    /// <summary>True while the proof is checking; the card waits on it.</summary>
    public bool ProvingToGo { get; private set; }

    /// <summary>The day it will be gone for good; set only after the house has agreed.</summary>
    public DateOnly? PartingOn { get; private set; }

    /// <summary>True once the house has her gone; what the card shows needs no attention.</summary>
    public bool Forgotten { get; private set; }

    /// <summary>True when the house took her back instead; the card names the account again.</summary>
    public bool Stayed { get; private set; }

    /// <summary>True when this table already has a story and ours had to become it.</summary>
    public bool Newcomer { get; private set; }

    /// <summary>Where the letter went and for how long, once the house has sent it.</summary>
    public string? EraseWentTo { get; private set; }
    public int EraseDigits { get; private set; }
    public int EraseMinutes { get; private set; }

    /// <summary>Ask for her to be erased. The code goes out only if this table does the same thing.</summary>
    public void AskToErase(bool onMyWord)
    {
        DoorTrouble = null;
        AskingToGo = true;
        EraseAnswered = false;
        EraseWentTo = null;
        _onMyWord = onMyWord;
        Status = "asking the house";
        Version++;
        if (_cord is null) _mustErase = true; else _cord.Tell("erase");
    }

    /// <summary>Send the code back. The house is the one that decides it opens the door.</summary>
    public void ProveToErase(string code)
    {
        // The proof is sent only after the house has answered the erase request with a code.
        if (!EraseAnswered) return;
        DoorTrouble = null;
        ProvingToGo = true;
        if (_cord is null) _mustProve = code.Trim();
        else _cord.Tell(Lines.EraseWith(code.Trim()));
        Status = "checking";
        Version++;
    }

    /// <summary>
    /// What the card needs to come back the way it was left; kept for the same reason as the sign-in.
    /// </summary>
    public ErasingLetter? ErasingAwaited => !EraseAnswered || EraseWentTo is null ? null
        : new ErasingLetter(EraseWentTo, EraseDigits, EraseMinutes);

    /// <summary>Put the card back where it was left.</summary>
    public void AwaitErasing(ErasingLetter letter)
    {
        EraseAnswered = true;
        EraseWentTo = letter.Shown;
        EraseDigits = letter.Digits;
        EraseMinutes = letter.Minutes;
        Version++;
    }

    public void StopErasing()
    {
        AskingToGo = false;
        ProvingToGo = false;
        EraseAnswered = false;
        EraseWentTo = null;
        DoorTrouble = null;
        _onMyWord = false;
        _mustErase = false;
        _mustProve = null;
        Version++;
    }

    /// <summary>The days a box may show; empty until the house describes them.</summary>
    public IReadOnlyList<Sold> Goods => _goods;

    /// <summary>Today's watches, until today is turned.</summary>
    public DayThree? Three { get; private set; }

    /// <summary>True while a face is being paid for; used to throw the spinner off.</summary>
    public bool BuyingThree { get; private set; }

    /// <summary>Turn this day over, by naming the face to spend. Passing is what leaving the page is.</summary>
    public void BuyFace(string face)
    {
        // Buying waits for a live cord, refuses a second tap while one is paying, and needs
        // today's watches to be known.
        if (_cord is null || BuyingThree || Three is not { } three) return;
        var i = three.Faces.ToList().IndexOf(face);
        // A face that is not offered today, or is already ours, sends nothing.
        if (i < 0 || three.IsMine(i)) return;
        ShopTrouble = null;
        BuyingThree = true;
        _cord.Tell(Lines.BuyThree(face));
        ShopVersion++;
    }

    /// <summary>The boxes worth opening, sorted best first by the house.</summary>
    public IReadOnlyList<Boxed> Chests => _chests;

    /// <summary>Boxes already paid for, waiting to be opened.</summary>
    public int ChestsWaiting { get; private set; }

    /// <summary>Minutes until the next free box.</summary>
    public int ChestMinutes { get; private set; }

    /// <summary>True between OpenShop and its answer; the spinner shows then.</summary>
    public bool ShopOpen { get; private set; }

    /// <summary>Set when the last purchase was turned down; the card says why instead of carrying on.</summary>
    public string? ShopTrouble { get; private set; }

    /// <summary>What the last opened box held; the result card shows it and its Continue button spends it.</summary>
    public Spilled? LastSpill { get; private set; }

    /// <summary>What the bench bought, said plainly; not parsed back out of the trouble lines.</summary>
    public string? LastGot { get; private set; }

    /// <summary>True while the strip is paying out; the second tap is told off instead of starting again.</summary>
    public bool Opening => _opening is not null;
    /// <summary>Boxes the house still holds for this seat, oldest first.</summary>
    public IReadOnlyList<Unwatched> Unwatched => _unwatched;

    /// <summary>True once the house has answered for this seat; until then the shelf is looking, not looked at.</summary>
    public bool ShopHeard { get; private set; }

    /// <summary>True when a game has countries to sell; without one the chip stays out of the way.</summary>
    public bool MoneyOpen => Stores.Count > 0;

    /// <summary>Bumps whenever the shelf changes, so the card refreshes.</summary>
    public int ShopVersion { get; private set; }

    /// <summary>Ask for the shelf; the answer arrives as <see cref="Shop"/> lines.</summary>
    public void OpenShop()
    {
        ShopTrouble = null;
        if (_cord is null) { _mustShop = true; return; }
        // Money not yet heard about travels as a question; once the house has answered, it knows.
        _cord.Tell(Words.Code == "en" ? "shop" : Lines.ShopIn(Words.Code));
    }

    /// <summary>Buy a day. No confirmation here, as everywhere else: a coin sells little.</summary>
    public void BuyGood(string id)
    {
        if (_cord is null) return;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        _cord.Tell(Lines.Buy(id));
        ShopVersion++;
    }

    /// <summary>Open a box; the strip runs until the house answers with what it held.</summary>
    public void OpenChest(string id)
    {
        if (_cord is null || _opening is not null) return;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        // The first twelve hex digits of a fresh Guid tag this opening, so the answer can be
        // matched to it. While it is set, further opens and buys are refused.
        _opening = Guid.NewGuid().ToString("N")[..12];
        _cord.Tell(Lines.OpenChest(id, _opening));
        ShopVersion++;
    }

    /// <summary>Open a gift box; nothing to pay, so the same strip runs without a receipt.</summary>
    public void OpenGivenChest(long gift)
    {
        if (_cord is null || _opening is not null) return;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        // A gift box has no receipt to tag, so a fixed marker holds the strip busy instead.
        _opening = "given";
        _cord.Tell(Lines.OpenGiven(gift));
        ShopVersion++;
    }

    /// <summary>
    /// Pay for a box; the spin runs and coins come only when the store confirms. Today the
    /// receipt can only be the test's own word: no store is connected in this build.
    /// </summary>
    public bool BuyChest(string id, string store)
    {
        if (_cord is null || _opening is not null) return false;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        ShopVersion++;
        // When the id is not among the chests, FirstOrDefault yields the default Boxed, whose
        // Product is null, and the buy is refused.
        var product = _chests.FirstOrDefault(chest => chest.Id == id).Product;
        if (product is null) return false;
        // Only the "pretend" store goes through. Any other store name sets ShopTrouble and leaves
        // _opening unset, so the strip never starts.
        if (store != "pretend")
        {
            ShopTrouble = Words.T("paying through {0} is not in this build yet", store);
            return false;
        }
        // The same tag is sent as _opening and inside the pretend receipt, tying the purchase to
        // this spin.
        _opening = Guid.NewGuid().ToString("N")[..12];
        _buying = true;
        _justBought = null;
        _watchWhenBought = false;
        // The pretend receipt is "pretend:<product>:<tag>:<id>", for example
        // "pretend:gold10:3f9a0c1b2d4e:box7".
        _cord.Tell(Lines.BuyChest(id, store, $"pretend:{product}:{_opening}:{id}"));
        return true;
    }

    /// <summary>Mark a box watched, here and at the house, so it stops coming back.</summary>
    public void Watched(string reference)
    {
        _watched.Add(reference);
        _unwatched.RemoveAll(chest => chest.Reference == reference);
        ShopVersion++;
        _cord?.Tell(Lines.Watched(reference));
    }

    /// <summary>The box the last purchase paid for is watched as it spins.</summary>
    public void BoughtWatched()
    {
        // If the purchase already came back, its box is watched now. Otherwise, while still
        // buying, the watch is remembered for when the reference arrives.
        if (_justBought is { } reference) { _justBought = null; Watched(reference); }
        else if (_buying) _watchWhenBought = true;
    }

    /// <summary>Show a held box again, exactly as it was opened.</summary>
    public void Replay(Unwatched chest)
    {
        ShopTrouble = null;
        LastSpill = new Spilled(chest.Chest, chest.Coins, chest.Goods);
        ShopVersion++;
    }

    /// <summary>Pay for a product; a receipt the house rejects simply buys nothing.</summary>
    public void PayFor(string product, string store)
    {
        if (_cord is null) return;
        ShopTrouble = null;
        LastSpill = null;
        LastGot = null;
        // The test pays in its own words; a real store sends it what told it so.
        var receipt = store == "pretend" ? $"pretend:{product}:{Guid.NewGuid():N}" : string.Empty;
        _cord.Tell(Lines.Pay(product, store, receipt));
        ShopVersion++;
    }

    /// <summary>Drop the line without telling the server (used on app quit).</summary>
    public void Cut() => _cord?.Dispose();

    /// <summary>Leave this table for good: cut the line and go back. Only from a finished sitting.</summary>
    public void Leave()
    {
        // The line only needs closing after dialling when no cord was handed over yet and the dial
        // is still running. A finished dial either set _cord or failed.
        if (_cord is null && _joining is { IsCompleted: false })
        {
            // A line still dialling must be closed once it finishes; cutting it before its Task
            // completes would dispose it before TCP connect has a chance to finish (and strands
            // the handshake as "still reading" on the dispose path).
            _joining.ContinueWith(static joined =>
            {
                if (joined.IsCompletedSuccessfully)
                    joined.Result.Dispose();
                else
                    joined.Exception?.Handle(static _ => true);
            }, TaskScheduler.Default);
        }
        // _left is set before the cord is dropped, so anything reacting to the disposal already
        // sees the table as left.
        _left = true;
        _cord?.Dispose();
        _cord = null;
        Status = "left";
        Version++;
    }

    public void SampleQueue(int entry, int rounds = 0) { _sat = true; QueuedAt = entry; QueuedRounds = rounds; QueuedWith = 1; Version++; }

    /// <summary>Say which face-art concept this device paints, once the connection exists.</summary>
    private void TellFace()
    {
        // The mark moves with the choice, not once per connection; saying it again on every
        // reconnect was what arrived twice at the house.
        _faceTold = FaceArt.Chosen;
        // An empty face name sends nothing, but the mark still moves.
        if (_cord is not null && FaceArt.Mine is { Length: > 0 } face) _cord.Tell(Lines.Face(face));
    }

    public void SitAt(int entry, int rounds = 0)
    {
        // A seat is taken once per table. Later calls are ignored until _sat is cleared elsewhere.
        if (_cord is null || _sat) return;
        _sat = true;
        // The purse at the moment of sitting is the only fixed point a rematch
        // has to compare against; later matches sample it continuously.
        Book.PurseAtSit = Session.Purse;
        QueuedAt = entry; QueuedRounds = rounds; QueuedWith = 1;
        // Zero rounds means a full game; any other count asks for the short form at that entry.
        _cord.Tell(rounds == 0 ? Lines.Sit(entry) : Lines.SitShort(entry, rounds));
        Status = Words.T("waiting for a table at {0}", entry);
        Version++;
    }

    /// <summary>
    /// Built anew on each read, so the value reflects the mirror at the moment it is read.
    /// </summary>
    public SeatView View => Viewed();
    /// <summary>
    /// Our card is awaited only while nothing has been answered yet, the line is up, the game is
    /// unfinished, and both the server's turn and the mirror point at us during play.
    /// </summary>
    public bool WaitingOnMyCard => !_answered && !Dropped && _mirror.Me is not null
        && _mirror.Winner is null && _turnOf == _mirror.Me && _mirror.Phase == DealPhase.Playing && _mirror.Turn == _mirror.Me
        // A sun the house is asking about belongs to its window, not the play button.
        && _mirror.Early is null && _runAsked is null && _mirror.MyRunNext is null;
    public bool WaitingOnMyHokm => !_answered && !Dropped && _mirror.Me is not null
        && _mirror.Winner is null && _turnOf == _mirror.Me && _mirror.Phase == DealPhase.NamingTrump
        && _mirror.Hakem == _mirror.Me;
    /// <summary>True when our line broke in the middle of a sitting that has not moved elsewhere.</summary>
    public bool Dropped => _cord?.Broke is not null && _mirror.Me is not null
        && _mirror.Winner is null && !_mirror.CalledOff && MovedTo is null;
    /// <summary>
    /// Plays held back while the strip finishes win over the mirror's live trick, so the table does
    /// not jump ahead.
    /// </summary>
    public IReadOnlyList<CardPlay> OnTable => _held.Count > 0 ? _held : Mirrored().Trick;
    public string Status { get; private set; } = string.Empty;
    public IReadOnlyList<RoundPlayed> Rounds => _mirror.Rounds;
    public int ScoreUs => _mirror.Score(Seats.TeamOf(Me));
    public int GameTo => _mirror.GameTo;
    public int ScoreThem => _mirror.Score(Seats.Other(Seats.TeamOf(Me)));

    /// <summary>
    /// Names are read only after the house has sent them; before that every seat reads as unnamed.
    /// </summary>
    public string? NameOf(Seat seat) => _named ? _mirror.Names[(int)seat] : null;
    /// <summary>True when the house says this chair is a robot: the seat the four starts of a table deal out,
    /// and the name the house gives one a copy has come from, a bot is never a signed-in account. A seat the
    /// house just took back still counts: its record is this one's until it sits down again.</summary>
    public bool IsBot(Seat seat) => _gone[(int)seat]
        || (_named && _mirror.Names[(int)seat].StartsWith("bot", StringComparison.OrdinalIgnoreCase));

    public Profile? ProfileOf(Seat seat) => NameOf(seat) is { } name
        ? new Profile(name, IsBot(seat), null, FaceArt.Of(FaceOf(seat)))
        : null;

    public string FaceOf(Seat seat) => _mirror.Me == seat ? FaceArt.Mine : _mirror.Faces[(int)seat];

    public string ThroneOf(Seat seat) => _mirror.Thrones[(int)seat];

    public string BackOf(Seat seat) => _mirror.Backs[(int)seat];

    public string DeckOf(Seat seat) => _mirror.Decks[(int)seat];
    public int BackNoOf(Seat seat) => _mirror.BackNos[(int)seat];
    public int ThroneNoOf(Seat seat) => _mirror.ThroneNos[(int)seat];
    public string TableOf(Seat seat) => _mirror.Tables[(int)seat];
    public int TableNoOf(Seat seat) => _mirror.TableNos[(int)seat];
    /// <summary>The room this seat has dialled into, by name, or nothing off the bench.</summary>
    public string Place =>
        ForCoins && Tables.PlaceAt(QueuedAt,
                QueuedRounds == 0 ? Rooms
                    : ShortRooms.TryGetValue(QueuedRounds, out var mine) ? mine : [])
            is { } at
            ? at.Name : string.Empty;

    public int SmokeOf(Seat seat) => _mirror.Smokes[(int)seat];

    public IReadOnlyList<(string, int)> SealsOf(Seat seat) => _mirror.Seals[(int)seat];

    public IReadOnlyList<WornCard> FlourishesOf(Seat seat) => _mirror.Flourishes[(int)seat];
    /// <summary>The flips, if the beat was taken; nothing otherwise.</summary>
    public IReadOnlyList<CardPlay> Flips
    {
        get
        {
            if (!_drawTold && _mirror.DrewHakem is not null)
            {
                var me = Mirrored();
                // Flips are shown once anything of the hand has moved on: cards held, a cut asked,
                // a trick begun, or tricks or score counted. After that the flag stays set.
                var carried = me.Hand.Count > 0 || _mirror.TahBor is not null
                              || me.Trick.Count > 0 || me.TricksUs + me.TricksThem > 0;
                _drawTold = carried || ScoreUs + ScoreThem > 0;
            }
            return _drawTold ? _mirror.Flips : [];
        }
    }

    /// <summary>Two finger seats to trade in the offer the house has raised, if it has raised one.</summary>
    public (Seat, Seat)? Swapped => _mirror.Swapped;
    public Seat PackHolder => _mirror.PackHolder;

    /// <summary>The cut this seat is asked for, with what is left of it, if one is being asked.</summary>
    public (Seat, int?, double)? TahBor
        => _mirror.TahBor is (var seat, var answered, _, var left)
            ? (seat, answered, left / 1000d)
            : null;
    public void CutThePack(int? cards)
    {
        // A cut is sent at most once, only when its place is allowed, and only while the house is
        // asking this seat and no answer is recorded.
        if (cards is not { } place || !Cutting.Allowed(place) || _cutSent || _cord is null) return;
        if (_mirror.TahBor is not { Item2: null } asked || asked.Item1 != _mirror.Me) return;
        _cutSent = true;
        // The mirror records the cut before it is sent, so the cut shows at once.
        _mirror.CutSaid(place);
        _cord.Tell(Lines.Cut(place));
    }

    /// <summary>True while the very first hand is being explained; the card paints its beats slower.</summary>
    public bool Ceremonial { get; set; }

    /// <summary>The seat that took the last finished trick, if there is a last trick in the room.</summary>
    public Seat? LastTrickWinner => _mirror.LastTrickWinner;

    /// <summary>The last trick, kept after the next one takes the table.</summary>
    public IReadOnlyList<CardPlay> LastTaken => _mirror.LastTrick;

    /// <summary>Ask (or stop asking) to see what the seat to our right laughed at.</summary>
    public void Glance(bool open) => _cord?.Tell(Lines.Glance(open));
    public bool Glancing(Seat seat) => _glancing[(int)seat];

    /// <summary>The hand carrying the turn, or the one just over, until the next hand is dealt.</summary>
    public HandResult? HandJustOver => _justOver;

    /// <summary>True once the strip is held back: the cards have not been counted yet, so the reset waits for a tap.</summary>
    public bool AwaitingLastTap => _awaitingTap;

    /// <summary>Put the plays back as the tap stood when the strip got there; until then they are held here.</summary>
    public void CollectLast()
    {
        // Only a strip that is waiting for its tap may be collected.
        if (!_awaitingTap) return;
        _awaitingTap = false;
        _held = [];
        Version++;
    }

    public IReadOnlyList<Card>? LeftOf(Seat seat)
        => _justOver is null && !_awaitingTap ? null : _mirror.LeftOf(seat);

    /// <summary>
    /// The end card waits for the last tap, even when there is already a winner or the game was
    /// called off.
    /// </summary>
    public bool GameOver => (_mirror.Winner is not null || _mirror.CalledOff) && !_awaitingTap;
    public bool WeWon => _mirror.Winner == Seats.TeamOf(Me);
    /// <summary>
    /// With no seat yet this falls back to the enum's default seat; the scores read before sitting
    /// depend on it.
    /// </summary>
    private Seat Me => _mirror.Me ?? default;

    /// <summary>How much of this sitting's money is banked for the mirror. This sitting alone: the
    /// purse as it was when this seat opened its ear, continuous across rematches.</summary>
    public long? Purse => _purse;

    /// <summary>True once this sitting has named the seat's own purse; false on the opening line.</summary>
    public bool PurseHeard { get; private set; }

    /// <summary>Whether a dealt line may land now, or must wait for the table to catch up with it.</summary>
    private bool InItsTime(string line, double came, double now)
    {
        // While catching up, or before names are known, every line lands at once; pacing only
        // matters once the seats are on screen.
        if (_catchingUp || !_named) return true;
        var space = line.IndexOf(' ');
        var kind = space < 0 ? line : line[..space];
        if (_trickAt is { } uncleared && GoesOn.Contains(kind))
        {
            var seen = now - uncleared;
            // A trick still on the table blocks the lines that follow it until it has been seen
            // for at least TrickSeenAtLeast, and until its time on screen plus this line's wait
            // reaches 1.98 seconds. With 1.2 s seen and 0.5 s waited, the sum is 1.7, so the line
            // waits.
            if (seen < TrickSeenAtLeast || seen + (now - came) < 1.98)
                return false;
            _trickAt = null;
            // Once the trick clears, any pending hold drops to at most a millisecond, so the lines
            // that queued behind the trick do not wait out a second delay.
            if (_hold > 0) _hold = Math.Min(_hold, 0.001);
        }
        // A bot's card arriving too soon after the last play is held back, so the player sees
        // one card at a time; only this seat's own play is let through at once.
        if (kind == "play" && now - _playedAt < PlayGap)
        {
            var play = line.Split(' ');
            // Only a well-formed "play <seat> <card>" from our own seat skips the gap. A malformed
            // play line is held like a bot's.
            if (play.Length != 3 || ReadSeat(play[1]) != _mirror.Me) return false;
        }
        return true;
    }
    /// <summary>The hiccup this machine was asked for, as its period and length in seconds.</summary>
    private static (double Period, double Length)? ReadHiccup()
    {
        var i = System.Array.IndexOf(Launch.Said, "--hiccup");
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Needs two numbers after the flag and a positive period; a zero period would break the
        // modulo in Hiccuping.
        return i >= 0 && i + 2 < Launch.Said.Length
               && double.TryParse(Launch.Said[i + 1], System.Globalization.NumberStyles.Float, inv, out var period)
               && double.TryParse(Launch.Said[i + 2], System.Globalization.NumberStyles.Float, inv, out var length)
               && period > 0 ? (period, length) : null;
    }

    /// <summary>Whether this connection is inside a hiccup window.</summary>
    private bool Hiccuping(double now) => Hiccup is { } h && _named && now % h.Period is var inCycle && inCycle < h.Length;

    /// <summary>
    /// Say at the door, once the line is open, whatever this device still owes the house and
    /// whatever was asked for while there was no line yet.
    /// </summary>
    private void SayAtTheDoor()
    {
        if (_cord is null) return;
        // Settings are told only with a secret and a signed-in session. Queued requests below go
        // out regardless.
        var signed = _secret is not null && Session.SignedIn;
        if (signed && Session.SortingUntold)
            _cord.Tell(Lines.Sorting(Session.Sorting.ToString()));
        if (signed && Session.ClockUntold)
            _cord.Tell(Lines.Zone(Session.Clock));
        if (signed && Session.ThroneUntold)
            _cord.Tell(Lines.Throne(Thrones.Mine, Thrones.MyNo));
        if (signed && Session.BackUntold)
            _cord.Tell(Lines.CardBack(Backs.Mine, Backs.MyNo));
        // The wear opens with no deck named as worn; until it does, the house only knows this
        // device's theory. Tables also tell a deck each time its stock changes.
        if (signed && Session.DeckUntold)
            _cord.Tell(DeckLines.Wear(Decks.Worn));
        if (signed && Backs.HoldALimited) _cord.Tell("copies");
        if (signed && Session.TableUntold)
            _cord.Tell(Lines.Dress(Tables.Mine, Tables.MySmoke, Tables.MyNo));
        if (signed && Session.TrayUntold)
            _cord.Tell(ThrowLines.Tray(Session.Tray));
        // The face is told here only before a seat is assigned.
        if (signed && _mirror.Me is null)
        {
            _faceTold = FaceArt.Chosen;
            if (Session.FaceUntold)
            {
                _faceStale = true;
                TellFace();
            }
        }
        if (_secret is not null)
        {
            // Resent on every opening: an account that had none while signed out picks its own up here,
            // and a restored session must speak to the door in the same language its cards do.
            _cord.Tell("languages");
            _languagesAwaited = -1;
        }
        // Door requests go in the order they were asked: knock, then code, then out, erase, proof
        // and rename.
        if (_mustKnock && _knocked is not null) { _mustKnock = false; _cord.Tell(Lines.Door(_knocked)); }
        SayVouchesKept();
        // A queued code needs the address it goes with; without one it stays queued.
        if (_mustShow is { } typed && _knocked is not null)
        { _mustShow = null; _cord.Tell(Lines.Code(_knocked, typed)); }
        if (_mustLeave) { _mustLeave = false; _cord.Tell("out"); }
        if (_mustErase) { _mustErase = false; _cord.Tell("erase"); }
        if (_mustProve is { } proof) { _mustProve = null; _cord.Tell(Lines.EraseWith(proof)); }
        if (_mustName is { } name) { _mustName = null; _cord.Tell(Lines.Name(name)); }
        if (_mustShop) { _mustShop = false; _cord.Tell(Words.Code == "en" ? "shop" : Lines.ShopIn(Words.Code)); }
        SayPairs();
        if (_mustMarket) AskMarket();
        if (_mustCups) { _mustCups = false; AskCups(); }
        // The notify lines are cleared only at the end, after every other queue has been sent.
        foreach (var line in _mustNotify) _cord.Tell(line);
        foreach (var line in _mustPatoq) _cord.Tell(line);
        _mustPatoq.Clear();
        foreach (var line in _mustTalk) _cord.Tell(line);
        _mustTalk.Clear();
        // The help watched belongs to this account; every opening sends it again.
        if (_secret is not null && _helpWatched is { } watched)
            _cord.Tell(HelpLines.Watch(watched));
        foreach (var line in _mustLadder) _cord.Tell(line);
        _mustLadder.Clear();
        foreach (var line in _mustHonour) _cord.Tell(line);
        _mustHonour.Clear();
        SayPassWaiting();
        foreach (var line in _mustProfile) _cord.Tell(line);
        _mustProfile.Clear();
        foreach (var line in _mustGuide) _cord.Tell(line);
        _mustGuide.Clear();
        _mustNotify.Clear();
    }

}
