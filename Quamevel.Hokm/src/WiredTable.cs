using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    // Calling the game off: the vote this seat asked for, and the one it answered.
    private bool _callAsking;
    private bool _callAnswered;
    private double _callEnds;
    private Seat? _saidNo;

    // What went before, on its way in.
    private int? _playedComing;
    private List<PastGame> _played;
    private bool _reportingPlayed;
    private bool _guideAsking;
    private double _handoverEnds;

    private List<HelpSaid> _helpsComing;
    private int _helpsExpected;
    private HelpOpen _helpComing;
    private bool _helpAsking;
    private List<HelpBookSaid> _suggestComing;
    private int _suggestExpected;
    private long? _helpWatched;
    private (int Badges, int Chests, string[] Seals, long Mina)? _sashComing;
    private List<BadgeRow> _badgesComing;
    private List<(string, int)> _chestsComing;
    private (string On, string Period, int Count, int Decrees)? _letterComing;
    private List<DecreeRow> _decreesComing;
    private (string Who, int BadgeCount, string[] Seals, long Mina)? _theirsComing;
    private List<BadgeRow> _theirBadges;
    private bool _honourAsking;
    private (string, int)? _badgeOpening;
    private bool _khabisCaughtUp;
    private bool _khabisSeated;
    private bool _khabisBoardOwed;
    private GameBoard _hokmBoard;

    private const string WrapsNot = "no say sit and what the table costs";

    private int _wrappedAsked;
    private bool _wrapsHeard;
    private bool _wrapsNot;

    // The bazaar's bids, and the player's own bid.
    private List<AuctionSaid> _auctionsComing;
    private int _auctionsExpected;

    // The wares the host has under the counter today.
    private List<MarketWare> _waresComing;
    private int _waresExpected;
    private bool _mustMarket;

    // The bazaar's gossip, which the player has not walked into yet.
    private List<MarketTale> _talesComing;
    private int _talesExpected;
    private bool _mustPairs;

    private PassLines.Head? _passComing;
    private List<PassLines.Step> _stepsComing;
    private bool _passAsking;
    private bool _pasurSeated;
    private bool _pasurBoardOwed;

    private List<PatoqSaid> _patoqsComing;
    private int _patoqsExpected;

    private CircleSaid _circleComing;

    private List<MemberSaid> _membersComing;
    private int _membersExpected;

    private (long Patoq, int Rows, int Titles)? _boardComing;
    private List<PatoqRow> _rowsComing;
    private List<(string, string[])> _titlesComing;
    private (long Patoq, int Circles, List<CircleCoinRow> Rows)? _circleCoinsComing;
    private (long Patoq, int Cups, List<CircleCupRow> Rows)? _circleCupsComing;
    private string _codeAsked;
    private List<MottoRow> _mottosComing;
    private int _mottosExpected;
    private bool _profileAsking;
    private bool _mineAsked;
    private string _profileGame;
    private string _profileBare;
    private bool _cardsWrapNot;
    private List<PatoqBid> _bidsComing;
    private int _bidsExpected;
    private bool _circleAtTable;
    private bool _shelemCaughtUp;
    private bool _shelemSeated;
    private bool _shelemBoardOwed;

    private Task<Cord> _joining;
    private readonly Mirror _mirror;
    private int _languagesAwaited = 1;
    private const int MostLanguages = 40;

    private readonly string _name;
    private readonly string _secret;
    private Cord _cord;
    private string _number;
    private double _hold;
    private bool _answered;
    private bool _sat;
    private bool _named;
    private HandResult? _justOver;
    private long? _purse;

    // The table, by what the host says.
    private long _frame;
    private DateTime _lastTook = DateTime.UtcNow;
    private TimeSpan _away = TimeSpan.Zero;
    private TimeSpan _awayAtShuffle = TimeSpan.Zero;
    private bool _left;
    private string _caught;
    private Seat? _turnOf;
    private bool _outHere;

    public const double DialAgainAfter = 3d;
    private double _sinceFailed;
    public const string NoAnswer =
        "the house did not answer: check the connection and try again";
    public const string NoTable =
        "the table did not answer: check the connection and try again";
    private string _failedWith;
    private bool _sample;
    private (string, long)? _moreSaid;
    private string _moreTrouble;
    private const string DoorWord = "door";
    private const string OwnWord = "own";
    private const string ManyWord = "many";
    private const string ChairKeptWord = "kept";
    private bool _catchingUp;
    private bool _givingBack;

    public const string Guest = "Guest";
    private bool _knocking;
    private ulong _knockedAt;
    private const ulong KnockPatience = 20000;
    private string _knocked;
    private string _mustShow;
    private bool _mustKnock;
    private bool _mustLeave;
    private string _mustName;
    private bool _newcomerSaid;
    private bool _mustErase;
    private string _mustProve;
    private bool _onMyWord;
    private bool _mustShop;
    private string _opening;
    private bool _buying;
    private string _justBought;
    private bool _watchWhenBought;
    private bool _faceStale;
    private bool _drawTold;
    private bool _cutSent;
    private bool _awaitingTap;
    private double _waited;
    private double? _trickAt;
    private const double PlayGap = 0.4;
    private const double TrickSeenAtLeast = 1.2;
    public const string ComingBack =
        "the connection went: coming back to your table. a stand-in plays your cards meanwhile";
    private const string TableGone = "the table has gone";
    private bool _noticeSaid;
    private bool _closingSaid;
    private bool _newerSaid;
    private bool _greeted;
    private const string ShuffleBroke = "no the shuffle broke, again from the top";
    private bool _turnedAway;
    private double _voteEnds;
    private Card? _earlyAsked;
    private Card[] _runAsked;
    private SeatView _mirrored;
    private SeatView _viewed;
    private SeatView _viewedOf;
    private IReadOnlyList<Card> _viewedRun;
    private Card? _viewedEarly;

    private List<CupSaid> _cupsComing;
    private int _cupsExpected;
    private bool _mustCups;
    private bool _jarFreeHeard;
    private (long, int, DateTime, List<NightRow>)? _nightComing;
    private (long, int, int, List<Bench>)? _drawComing;
    private (BracketHead, List<Knot>)? _bracketComing;
    private (int, List<PastCup>)? _pastComing;

    /// <summary>The cup's sayings, asked for once when the table opens.</summary>
    private IReadOnlyList<string> _sayings;

    private bool _reporting;
    private double _turnSince;
    private bool _clockRunning;
    private bool _squared;
    private double _teaEnds;
    private bool _teaAsking;
    private bool _glassesSaid;
    private (string Window, int Next, int Of, Dictionary<string, TalarRow> Into)? _leadsComing;
    private (string Window, string Board, int Next, int Of, List<TalarRow> Into)? _talarComing;
    private const double HereEvery = 20d;
    private (string Code, bool Hidden, long Unreads, int Friends, int Asks, int AskHers, int Blocked)? _friendsComing;
    private List<(string, MateSaid)> _matesComing;
    private List<ChatSaid> _chatsComing;
    private int _chatsExpected;
    private List<NoteSaid> _notesComing;
    private bool _talkAsking;
    private double _sinceHere;
    private bool _invitesHeard;
    private List<(bool, long, DateTime, string)> _invitesComing;
    private int _invitesExpected;
    private bool _claiming;
    private bool _befriending;
    private string _pushGiven;
    private bool _teaAnswered;
    private double _kettleEnds;
    private Seat? _kettleOf;
    private Seat? _teaNo;

    /// <summary>The card backs on offer today, told when the counter asks.</summary>
    public BackOffers BackOffers { get; private set; }

    /// <summary>A card back is being bought, so the pay-again waits for the bazaar's answer.</summary>
    public bool BuyingBack { get; private set; }

    /// <summary>Buy the card back the player has chosen.</summary>
    public void BuyBack(BackOffer offer)
    {
        // A buy already in flight, or an offer already owned, is ignored, so a double tap never
        // sends two buys; BuyingBack clears only when fresh offers arrive or the buy is refused.
        if (_cord == null || _secret == null || BuyingBack || offer.Bought) return;
        ShopTrouble = null;
        BuyingBack = true;
        _cord.Tell(BackLines.Buy(offer.Place, offer.Back));
        ShopVersion++;
    }

    /// <summary>Wear a card back, and tell the host when there is a line to tell it on.</summary>
    public void WearBack(string back)
    {
        Backs.Choose(back);
        if (_cord != null && _secret != null)
            _cord.Tell(Lines.CardBack(Backs.Mine, Backs.MyNo));
        ShopVersion++;
    }

    /// <summary>Wear a deck, and tell the host when there is a line to tell it on.</summary>
    public void WearDeck(string deck)
    {
        Decks.Choose(deck, line =>
        {
            if (_cord != null && _secret != null) _cord.Tell(line);
        });
        ShopVersion++;
    }

    private bool TakeBackOffers(string line)
    {
        if (!BackLines.IsOffers(line, out var level, out var places)) return false;
        // An empty list of places leaves no offers at all rather than an empty set, so the counter
        // can tell "nothing today" from "not asked yet".
        BackOffers = places.Count == 0 ? null : new BackOffers(places.Select(place => new BackOffer(place.Item1, place.Item2, place.Item3, place.Item4, BackLines.Long(place.Item5))).ToArray(), level, DateTime.UtcNow);
        // Fresh offers are the bazaar's answer to a buy, so the pending flag drops here as well as
        // on refusal.
        BuyingBack = false;
        ShopVersion++;
        return true;
    }

    private void BackRefused()
    {
        // A refused card-back buy also clears the limit on buying and hands on to the market's own
        // refusal, so both counters stop waiting.
        BuyingBack = false;
        BuyingLimited = null;
        MarketRefused();
    }

    Seat ICallingOff.Me => Me;

    TurnDirection ICallingOff.Direction => View.Direction;

    /// <summary>Whether the game has been called off.</summary>
    public bool CalledOff => _mirror.CalledOff;

    /// <summary>Whether this seat may ask the table to call the game off: once a hand, and not while a vote runs.</summary>
    public bool MayAskToCallOff =>
        Started != null
        && _mirror.Me.HasValue
        && !_mirror.Winner.HasValue && !_mirror.CalledOff && !_catchingUp
        && !_mirror.Calling.HasValue && !_callAsking && View.Hand.Count > 0
        && _callAskedInHand != _mirror.HandsPlayed;

    /// <summary>The vote that runs: who asked, and who is asked.</summary>
    public (Seat asker, IReadOnlyList<Seat> waiting)? Calling =>
        _mirror.Calling is { } calling ? (calling.Item1, calling.Item3) : null;

    public bool? CallAnswer(Seat seat) => _mirror.CallAnswer(seat);

    /// <summary>Whether this seat is asked and has not answered yet.</summary>
    public bool MayAnswerCall =>
        !_callAnswered
        && _mirror.Calling is { } calling
        && _mirror.Me is Seat me
        && calling.Item3.Contains(me)
        && !_mirror.CallAnswer(me).HasValue;

    /// <summary>Seconds left on the vote, locally estimated.</summary>
    public double CallLeft =>
        Math.Max(0, _callEnds - Time.GetTicksMsec() / 1000d);

    /// <summary>What the vote came to, for the table to say once.</summary>
    public string CallNews { get; private set; }

    public int CallNewsVersion { get; private set; }

    public void AskToCallOff()
    {
        if (!MayAskToCallOff) return;
        // The hand is recorded before telling the host, so a second tap in the same hand is
        // refused even before any answer comes back.
        _callAsking = true;
        _callAskedInHand = _mirror.HandsPlayed;
        _cord?.Tell("calloff");
    }

    public void AnswerCall(bool yes)
    {
        if (!MayAnswerCall) return;
        _callAnswered = true;
        _cord?.Tell(Lines.CallOffAnswer(yes));
        Version++;
    }

    private void CallNewsIs(string words)
    {
        CallNews = words;
        CallNewsVersion++;
    }

    private bool TakeCallOff(string line, string[] words)
    {
        switch (words[0])
        {
            // A refusal only belongs to this vote when this seat is asking and the line has words
            // after "no"; the text from the fourth character on skips "no " and becomes the news.
            case "no" when _callAsking && words.Length > 1:
                _callAsking = false;
                CallNewsIs(Plain(line.Substring(3)));
                return true;
            // A new vote resets this seat's answer and who said no, so one vote's state never
            // leaks into the next.
            case "calling" when Lines.IsCalling(line, out _, out var seconds, out _):
                _callAsking = false;
                _callAnswered = false;
                _saidNo = null;
                _callEnds = Time.GetTicksMsec() / 1000d + seconds;
                return true;
            case "calloff" when Lines.IsCallOffSaid(line, out var seat, out var yes):
                // Only a no is kept, and a later no overwrites an earlier one, so the news names
                // the last seat that refused.
                if (!yes) _saidNo = seat;
                return true;
            case "calloff-":
                // With nobody recorded as refusing, the vote is taken to have timed out; a seat
                // with no known name is shown as empty text rather than null.
                CallNewsIs(_saidNo is Seat no
                    ? Words.T("{0} said no: the game goes on", new object[] { NameOf(no) ?? string.Empty })
                    : Words.T("nobody answered in time: the game goes on"));
                _saidNo = null;
                return true;
            case "calledoff":
                Status = "the game is called off";
                return true;
        }
        return false;
    }

    /// <summary>What is showing now: this game behind, or down the roads roped this season.</summary>
    public FarrSaid Farr => HokmBoard.Farr;

    /// <summary>The roads down: every road's head, and its foot once in.</summary>
    public RoadSaid Road => HokmBoard.Road;

    /// <summary>What went before, once: every game this seat has played here, oldest first.</summary>
    public IReadOnlyList<PastGame> Behind { get; private set; }

    /// <summary>How the last game was played, once so: the step below the ladder's verdict.</summary>
    public Move? MovedAfterGame => HokmBoard.MovedAfterGame;

    /// <summary>What the step read off the game, in the road's own words.</summary>
    public FarrSaid FarrAfterGame => HokmBoard.FarrAfterGame;

    /// <summary>A step the road offered to be claimed, named once so no step is claimed twice.</summary>
    public (int Step, long Board)? Claimed => HokmBoard.Claimed;

    /// <summary>A step the road taking back, or refusing, once: the decree and how it was played.</summary>
    public (int Step, int Move)? Faded => HokmBoard.Faded;

    /// <summary>The latest question about a player, once each time the host answers.</summary>
    public WhoRow? Who { get; private set; }

    /// <summary>The last report's outcome, once so it is said once each time the host says it.</summary>
    public string PlayedReportSaid { get; private set; }

    public void AskWho(long account)
    {
        Who = null;
        Ladder(FarrLines.Who(account));
    }

    /// <summary>
    /// Ask the host to run an anti-cheat check on another player.
    /// </summary>
    public void ReportPlayed(long account)
    {
        _reportingPlayed = true;
        PlayedReportSaid = null;
        Ladder(FarrLines.ReportPlayed(account));
    }

    /// <summary>A refusal answers the open question, so banner.</summary>
    private bool PlayedReportRefused(string why)
    {
        // A refusal counts only while a report is outstanding; otherwise it belongs to another
        // question and is left for other handlers.
        if (!_reportingPlayed) return false;
        _reportingPlayed = false;
        LadderAsking = false;
        PlayedReportSaid = why;
        LadderVersion++;
        return true;
    }

    /// <summary>Ask for the board: one stone per game played at this table this season.</summary>
    public void AskRoad() => HokmBoard.AskRoad();

    /// <summary>Ask what went before: one line per game, oldest first, then <c>played</c>.</summary>
    public void AskHistory() => Ladder("history");

    /// <summary>Ask the host for the step the road offers: honoured once, it is settled.</summary>
    public void Claim(int step) => HokmBoard.Claim(step);

    /// <summary>The answer to a claim was matched, which stops the road offering it again.</summary>
    public void ClaimedSeen() => HokmBoard.ClaimedSeen();

    /// <summary>The fading of a step was matched, which stops the road offering it again.</summary>
    public void FadedSeen() => HokmBoard.FadedSeen();

    private bool TakeFarr(string line)
    {
        var word = Lines.Words(line)[0];
        switch (word)
            {
            case "whois" when FarrLines.IsWhoIs(line, out var player):
                Who = player;
                LadderAsking = false;
                LadderVersion++;
                return true;
            case "reported" when FarrLines.IsReportedPlayed(line, out _):
                _reportingPlayed = false;
                LadderAsking = false;
                PlayedReportSaid = "reported: the house will look at it";
                LadderVersion++;
                return true;
            case "history" when FarrLines.IsHistoryHead(line, out var n):
                // A head with zero games finishes at once, because no "played" line will follow to
                // close the list.
                _playedComing = n;
                _played = new List<PastGame>(n);
                if (n == 0) Remembered();
                return true;
            // "played" lines are ignored unless a head has started a list, so stray lines cannot
            // build a list on their own.
            case "played" when _played != null && FarrLines.IsPlayed(line, out var past):
                _played.Add(past);
                // Greater-or-equal closes the list even if the host sends more lines than it
                // announced; extras after closing are dropped because the list is null.
                if (_played.Count >= _playedComing) Remembered();
                return true;
            case "playedto" when FarrLines.IsPlayedTo(line, out var to, out var gameTo):
                LadderView.GameTo[to] = gameTo;
                return true;
        }
        return false;
    }

    /// <summary>The list is told once the house has told all of it.</summary>
    private void Remembered()
    {
        // Finishing with no list yields an empty array, so Behind is never null once told.
        Behind = _played?.ToArray() ?? Array.Empty<PastGame>();
        _played = null;
        _playedComing = null;
        LadderAsking = false;
        LadderVersion++;
    }

    /// <summary>The offers today of a bundle with none chosen, told when the counter asks.</summary>
    public FlourishOffers Offers { get; private set; }

    /// <summary>A purchase is going, so the pay-again waits for the bazaar's answer.</summary>
    public bool BuyingOffer { get; private set; }

    /// <summary>Buy the offer the player has chosen: the pay is asked before it is given.</summary>
    public void BuyOffer(FlourishOffer offer)
    {
        // The same guard as for card backs: no connection, no secret, a buy in flight or an owned
        // offer sends nothing.
        if (_cord == null || _secret == null || BuyingOffer || offer.Bought) return;
        ShopTrouble = null;
        BuyingOffer = true;
        _cord.Tell(FlourishLines.OfferBuy(offer.Place, offer.Flourish));
        ShopVersion++;
    }

    /// <summary>Wear a tweak that has been bought: one tweak to a card.</summary>
    public void Wear(Card card, string choice)
    {
        Flourishes.Choose(card, choice);
        // Offline, the choice is kept and marked untold, so it is sent as differences once the
        // host next says what is worn.
        if (_cord != null && _secret != null)
            _cord.Tell(FlourishLines.Wear(card.ToString(), choice));
        else
            Flourishes.Untold = true;
        ShopVersion++;
    }

    private bool TakeFlourish(string line)
    {
        var word = Lines.Words(line)[0];
        switch (word)
        {
            case "owned-flourishes" when FlourishLines.IsOwned(line, out var owned):
                Flourishes.Owned = owned.Select(FlourishLines.Long).OfType<string>().ToArray();
                ShopVersion++;
                return true;
            case "offers" when FlourishLines.IsOffers(line, out var level, out var places):
                Offers = places.Count == 0 ? null : new FlourishOffers(places.Select(place => new FlourishOffer(place.Item1, place.Item2, place.Item3, place.Item4, FlourishLines.Long(place.Item5))).ToArray(), level, DateTime.UtcNow);
                BuyingOffer = false;
                ShopVersion++;
                return true;
            case "worn" when FlourishLines.IsWorn(line, out var worn):
                // When choices were made offline, the host's worn list is not taken; instead each
                // local difference is told, so local choices win over the host's record.
                if (Flourishes.Untold && _cord != null)
                {
                    Flourishes.Untold = false;
                    foreach (var tell in Flourishes.Differences(worn)) _cord.Tell(tell);
                }
                else
                    Flourishes.MyWorn = worn;
                ShopVersion++;
                return true;
        }
        return false;
    }

    /// <summary>What went before in another game, once it has come in.</summary>
    public IReadOnlyList<GameBehind> BehindAt(string game) => _behindAt.GetValueOrDefault(game);

    /// <summary>Ask what went before in a game; this table's own game asks the ladder.</summary>
    public void AskHistory(string game)
    {
        var card = CardGameOf(game);
        // A game with no card-game name is this table's own game, which goes through the ladder
        // instead.
        if (card == null)
        {
            AskHistory();
            return;
        }
        _behindAsked.Add(card);
        TellBoard(GameLines.Wrap(card, "history"));
    }

    private bool TakeBehindIn(string game, string inner)
    {
        if (FarrLines.IsHistoryHead(inner, out var count))
        {
            // A head is taken only for a game this seat asked about; otherwise the line is left
            // for other handlers.
            if (!_behindAsked.Contains(game)) return false;
            _behindComing[game] = (new List<GameBehind>(count), count);
            // A count of zero completes at once, since no row will follow.
            if (count == 0) BehindCame(game);
            return true;
        }
        if (!_behindComing.TryGetValue(game, out var coming) || !GameBehind.IsLine(inner, out var behind)) return false;
        coming.Item1.Add(behind);
        // As with own history, reaching the announced count closes the list; rows for a game with
        // no open list are not taken.
        if (coming.Item1.Count >= coming.Item2) BehindCame(game);
        return true;
    }

    private void BehindCame(string game)
    {
        // Only a list still coming is stored, so a second close for the same game does nothing but
        // bump the version.
        if (_behindComing.Remove(game, out var came)) _behindAt[game] = came.Item1;
        LadderVersion++;
    }

    /// <summary>Whether the guide's answer is in.</summary>
    public bool GuideKnown { get; private set; }

    /// <summary>Whether the guide's switch is still owed to the host.</summary>
    public bool GuideSwitchOwed { get; private set; }

    /// <summary>The gift the guide came back with, held until the player takes it.</summary>
    public GuideGift GuideGiven { get; private set; }

    /// <summary>A gift is being taken, and the host has not answered yet.</summary>
    public bool GuideTaking { get; private set; }

    /// <summary>Bump, for the guide's tab.</summary>
    public int GuideVersion { get; private set; }

    public void GuideGivenSeen() => GuideGiven = null;

    /// <summary>Take what the chest poured: the chest, the coins and the goods.</summary>
    public void SpillGuide(GuideGift given)
    {
        ShopTrouble = null;
        LastSpill = new Spilled(given.Chest, given.Coins, given.Goods);
        ShopVersion++;
    }

    /// <summary>Tell the host the happenings by key: the player's own report, not a question.</summary>
    public void TellGuideMet(IEnumerable<string> keys) =>
        SayGuide(GuideLines.Saw(keys));

    /// <summary>Say whether the guide talks: a choice of the player's, not a question.</summary>
    public void TellGuideQuiet(bool quiet)
    {
        GuideSwitchOwed = false;
        SayGuide(GuideLines.Quiet(quiet));
    }

    public void TellGuideGame() => SayGuide("guide game");

    /// <summary>Take the gift the guide read off the account: the host pays it if it still can.</summary>
    public void TakeGuideGift(string gift)
    {
        GuideTaking = true;
        SayGuide(GuideLines.Take(gift));
    }

    private void SayGuide(string line)
    {
        _guideAsking = true;
        // Without a connection the line is queued, not dropped; the asking flag is set either way
        // so a refusal can be matched.
        if (_cord == null) _mustGuide.Add(line);
        else _cord.Tell(line);
    }

    /// <summary>A refusal on a guide line: set the guide back to waiting, with the cause.</summary>
    private void GuideRefused(string why)
    {
        // A refusal with no guide line outstanding is not the guide's and changes nothing.
        if (!_guideAsking) return;
        _guideAsking = false;
        GuideTaking = false;
        GuideWaiting = Array.Empty<string>();
        GD.Print("the guide was refused: " + why);
        GuideVersion++;
    }

    private bool TakeGuide(string line)
    {
        switch (Lines.Words(line)[0])
        {
            case "guide" when GuideLines.IsStands(line, out var asking, out var met, out var waiting, out var taken):
                GuideKnown = true;
                _guideAsking = false;
                GuideMet = met;
                GuideWaiting = waiting;
                GuideTaken = taken;
                // The switch is owed when the guide's state, as Guide.Heard reads it from what was
                // asked and met, still needs the player's choice; telling quiet clears it.
                GuideSwitchOwed = Guide.Heard(asking, met);
                GuideVersion++;
                return true;
            case "guided" when GuideLines.IsGiven(line, out var chest, out var coins, out var purse, out var goods):
                GuideTaking = false;
                GuideGiven = new GuideGift(chest, coins, purse, goods);
                GuideVersion++;
                return true;
        }
        return false;
    }

    public (int Seat, string Account, string Player)? HandoverAsked { get; private set; }
    public int HandoverVersion { get; private set; }
    public (string Here, string Took)? MovedTo { get; private set; }

    /// <summary>A handover this seat has asked for and not been answered on.</summary>
    public (string Account, string Player)? HandoverAsking { get; private set; }

    /// <summary>Seconds left on an outstanding handover request, locally estimated.</summary>
    public double HandoverLeft =>
        Math.Max(0, _handoverEnds - Time.GetTicksMsec() / 1000d);

    public string HandoverOutcome { get; private set; }

    /// <summary>The player's answer to the handover that was asked: give it, keep it, say no, or block the person.</summary>
    public void AnswerHandover(string answer)
    {
        if (HandoverAsked is not { } asked) return;
        // Only answers listed in HandoverLines.Answers are sent; any other word is ignored. Among
        // listed answers, one not matched below goes out as "not me".
        if (Array.IndexOf(HandoverLines.Answers, answer) < 0) return;
        _cord?.Tell(answer switch
        {
            "give" => HandoverLines.Give(asked.Seat),
            "keep" => HandoverLines.Keep(asked.Seat),
            "block" => HandoverLines.Block(asked.Seat),
            _ => HandoverLines.NotMe(asked.Seat),
        });
        // The ask is cleared even without a connection, so the question is not shown again.
        HandoverAsked = null;
        HandoverVersion++;
        Version++;
    }

    /// <summary>
    /// Withdraw the handover request this seat asked for, giving up the seat.
    /// </summary>
    public void CancelHandover()
    {
        if (HandoverAsking is null) return;
        // The local request is dropped whether or not the cancel reached the host.
        _cord?.Tell("handover cancel");
        HandoverAsking = null;
        Version++;
    }

    /// <summary>
    /// The reason a handover was asked for, built from the device's kind.
    /// <see cref="HandoverLines.Kind"/> declares the nouns in English; each
    /// caller localises. Empty or whitespace falls back to the kind alone.
    /// </summary>
    public static string DeviceWords(string kind, string device)
    {
        var kindLine = Words.T(HandoverLines.Kind(kind));
        // The device name is added only when it has visible text, so a blank name never leaves a
        // trailing space.
        if (!string.IsNullOrWhiteSpace(device)) return kindLine + " " + device;
        return kindLine;
    }
}
