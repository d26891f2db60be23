using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.HaftKhabis.Net;
using Quamevel.Pasur.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    private bool TakeKhabis(string line)
    {
        if (KhabisLines.IsRooms(line, out var rooms))
        {
            KhabisRooms = rooms;
            KhabisVersion++;
            if (_khabisBoardOwed)
            {
                AskKhabisBoard();
            }

            return true;
        }

        if (KhabisLines.IsQueues(line, out var queues))
        {
            KhabisQueues = queues.ToDictionary(
                queue => (queue.Item1, queue.Item2, queue.Item3),
                queue => queue.Item4);
            KhabisVersion++;
            return true;
        }

        if (KhabisLines.IsWaiting(line, out var room, out var seats, out var stake, out var waiting))
        {
            if (KhabisQueuedAt == (room, seats, stake))
            {
                KhabisQueuedWith = waiting;
            }

            KhabisVersion++;
            return true;
        }

        if (KhabisLines.IsCup(line, out var cup))
        {
            KhabisCups.Add(cup);
            CountCups();
            CupsVersion++;
            return true;
        }

        var words = KhabisLines.Words(line);
        if (words.Length == 0)
        {
            return false;
        }

        switch (words[0])
        {
            case "ktopped":
                if (words.Length >= 2 && KhabisLines.Int(words[1], out var ranked))
                {
                    KhabisBoard.Clear();
                    KhabisRanked = ranked;
                    KhabisVersion++;
                    return true;
                }

                break;
            case "krow":
                if (words.Length >= 6 &&
                    KhabisLines.Int(words[1], out var rowFirst) &&
                    KhabisLines.Int(words[2], out var rowSecond) &&
                    KhabisLines.Int(words[3], out var rowThird) &&
                    KhabisLines.Int(words[4], out var rowFourth))
                {
                    KhabisBoard.Add((rowFirst, rowSecond, rowThird, rowFourth, KhabisLines.Unpack(words[5])));
                    KhabisVersion++;
                    return true;
                }

                break;
            case "kmine":
                if (words.Length >= 5 &&
                    KhabisLines.Int(words[1], out var mineFirst) &&
                    KhabisLines.Int(words[2], out var mineSecond) &&
                    KhabisLines.Int(words[3], out var mineThird) &&
                    KhabisLines.Int(words[4], out var mineFourth))
                {
                    KhabisMine = (mineFirst, mineSecond, mineThird, mineFourth);
                    KhabisVersion++;
                    return true;
                }

                break;
        }

        if (!KhabisLines.IsKhabis(line))
        {
            return false;
        }

        // The heard list is still empty only on the first Khabis line, which is what tells a
        // rejoin from a new seat.
        if (_khabisHeard.Count == 0 && line.StartsWith("kcatchup ", StringComparison.Ordinal))
        {
            KhabisBack = true;
        }

        // Every Khabis line is kept in arrival order, including catch-up lines, so the game can
        // replay them once it takes over.
        _khabisHeard.Add(line);
        if (line == "kcaughtup")
        {
            _khabisCaughtUp = true;
        }

        // A rejoin is flagged only when the very first Khabis line heard is a catchup, so seating
        // then waits for the catch-up to finish and a hand line; a fresh game seats on the deal.
        if (KhabisBack
            ? _khabisCaughtUp && line.StartsWith("khand ", StringComparison.Ordinal)
            : line.StartsWith("kdeal ", StringComparison.Ordinal))
        {
            KhabisSeated = true;
        }

        KhabisVersion++;
        return true;
    }

    /// <summary>The Hokm ladder board, made the first time it is used.</summary>
    public GameBoard HokmBoard => _hokmBoard ??= new GameBoard(this, null);

    /// <summary>
    /// The ladder of one game: anything that is not a game gets the Hokm one,
    /// the others made the first time they are asked for.
    /// </summary>
    public GameBoard BoardOf(string game) =>
        !GameLines.IsGame(game)
        ? HokmBoard : _gameBoards.TryGetValue(game, out var board)
            ? board : _gameBoards[game] = new GameBoard(this, game);

    /// <summary>The world ladder this seat's wrap last heard.</summary>
    public LadderSaid? World => HokmBoard.World;

    /// <summary>The friends ladder this seat's wrap last heard.</summary>
    public LadderSaid? AmongFriends => HokmBoard.AmongFriends;

    /// <summary>A rank ladder this seat's wrap last heard.</summary>
    public LadderSaid? RankBoard(int rank) => HokmBoard.RankBoard(rank);

    /// <summary>This seat's rank as the wrap last said it.</summary>
    public RankSaid? Rank => HokmBoard.Rank;

    /// <summary>This seat's rank as said after its last game.</summary>
    public RankSaid? RankAfterGame => HokmBoard.RankAfterGame;

    /// <summary>Why the last ladder ask found no ladder: left as text.</summary>
    public string? LadderTrouble => HokmBoard.Trouble;

    public int LadderVersion { get => HokmBoard.Version; private set => HokmBoard.Version = value; }

    /// <summary>True while this seat's ladder ask is out.</summary>
    private bool LadderAsking { get => HokmBoard.Asking; set => HokmBoard.Asking = value; }

    /// <summary>Ask this seat's wrap for the world or the friends board.</summary>
    public void AskTop(string which) => HokmBoard.AskTop(which);

    /// <summary>Ask this seat's wrap where it stands among its rank.</summary>
    public void AskRank() => HokmBoard.AskRank();

    internal bool CordOpen => _cord is not null;

    internal void TellBoard(string line)
    {
        if (GameLines.IsIn(line, out _, out _))
        {
            // Once the wrap has refused, wrapped asks are dropped rather than counted, since the
            // count only matters while an answer is still possible.
            if (_wrapsNot)
            {
                return;
            }

            // Counted before the cord check, so an ask held back until a cord opens is still
            // matched against a later refusal.
            _wrappedAsked++;
        }

        if (_cord is null)
        {
            // Asks made without a cord wait in order until one opens.
            _mustLadder.Add(line);
            return;
        }

        _cord.Tell(line);
    }

    /// <summary>Called before the game lines see <paramref name="line"/>.</summary>
    private bool WrappedRefusedOld(string line)
    {
        // Only a refusal that matches an ask still counted as out is taken here, and never once
        // any wrapped answer has been heard, because the wrap has then shown it does answer.
        if (_wrapsHeard || _wrappedAsked <= 0 || line != WrapsNot)
        {
            return false;
        }

        // Each refusal pays off one outstanding ask, so two asks sent before the wrap answered
        // need two refusals before the count runs dry.
        _wrappedAsked--;
        // The cards side gets the refusal first; only when it does not claim it does this table
        // stop wrapping ladder asks.
        if (CardsWrapNot())
        {
            return true;
        }

        _wrapsNot = true;
        return true;
    }

    internal void TableMoved() => Version++;

    /// <summary>
    /// The wrap refused what was asked: a played report takes it first, else
    /// the Hokm board does.
    /// </summary>
    private void LadderRefused(string why)
    {
        if (PlayedReportRefused(why))
        {
            return;
        }

        HokmBoard.Refused(why);
    }

    /// <summary>Sends a ladder ask through the Hokm board.</summary>
    private void Ladder(string line) => HokmBoard.Ask(line);

    private bool TakeLadder(string line) => TakeTalar(line) || HokmBoard.Take(line);

    private bool TakeIn(string line)
    {
        if (WrappedRefusedOld(line))
        {
            return true;
        }

        if (!GameLines.IsIn(line, out var game, out var said))
        {
            return false;
        }

        // Before the table is housed, wrapped answers are swallowed so they never reach a board;
        // only the profile part is read, and only while sampling.
        if (!Housed)
        {
            if (_sample)
            {
                TakeProfileIn(game, said);
            }

            return true;
        }

        // From here on a plain refusal line is the board's own, not a sign that wrapping is
        // unsupported.
        _wrapsHeard = true;
        if (TakeProfileIn(game, said) || TakeBehindIn(game, said))
        {
            return true;
        }

        var board = BoardOf(game);
        // A "no " answer carries its reason after the four-character prefix, so "no busy" hands
        // "busy" to the board.
        if (said.StartsWith("no ", StringComparison.Ordinal))
        {
            board.Refused(said[3..]);
        }
        else
        {
            board.Take(said);
        }

        return true;
    }

    /// <summary>Limited backs in the shop: what is on sale and what this guest owns, if the last ask was heard.</summary>
    public IReadOnlyList<LimitedOffer>? Limited { get; private set; }

    /// <summary>The back being bought right now, until the wrap answers: bought or refused.</summary>
    public string? BuyingLimited { get; private set; }

    /// <summary>The limited back this guest last got, with its number.</summary>
    public (string Back, int No)? LastLimited { get; private set; }

    /// <summary>
    /// Buy a copy of this limited back, if copies are left and this guest has
    /// none: at most one buy is asked at a time.
    /// </summary>
    public void BuyLimited(LimitedOffer offer)
    {
        // The guest must have a cord and a secret, no buy may already be out, it must own no copy
        // yet, and at least one copy must be left.
        if (_cord is null || _secret is null || BuyingLimited is not null ||
            offer.Mine != 0 || offer.Left <= 0)
        {
            return;
        }

        // Earlier results are cleared first so the screen shows only the answer to this buy.
        ShopTrouble = null;
        LastGot = null;
        LastLimited = null;
        BuyingLimited = offer.Back;
        _cord.Tell(BackLines.LimitedBuy(offer.Back));
        ShopVersion++;
    }

    private bool TakeLimited(string line)
    {
        if (BackLines.IsLimitedOffers(line, out var offers))
        {
            // An empty offer list becomes null, so screens treat "nothing on sale" the same as
            // "not heard yet".
            Limited = offers.Count == 0 ? null : offers;
            foreach (var offer in offers)
            {
                // Copies already owned are unlocked without the copy flag, unlike a fresh buy, and
                // keep the number the list gives.
                if (offer.Mine != 0)
                {
                    Session.UnlockBack(offer.Back, fresh: false);
                    Session.SetBackNo(offer.Back, offer.Mine);
                }
            }

            // Any offer list ends a buy still waiting, even one that never got its own answer.
            BuyingLimited = null;
            ShopVersion++;
            return true;
        }

        if (BackLines.IsLimitedGot(line, out var back, out var no))
        {
            Session.UnlockBack(back, fresh: true);
            Session.SetBackNo(back, no);
            LastGot = null;
            LastLimited = (back, no);
            BuyingLimited = null;
            ShopVersion++;
            return true;
        }

        if (BackLines.IsLimitedNo(line, out var backNo, out var reason))
        {
            // Unknown reasons fall through to the not-on-sale text rather than showing the raw
            // word.
            var said = reason switch
            {
                "gone" => Words.T("every copy of it is gone"),
                "owned" => Words.T("you have one already"),
                "coins" => Words.T("not enough coins"),
                _ => Words.T("this back is not on sale"),
            };
            ShopTrouble = said;
            BuyingLimited = null;
            ShopVersion++;
            return true;
        }

        return false;
    }

    /// <summary>Forgets the limited back this guest last got.</summary>
    private void LimitedSaid() => LastLimited = null;

    /// <summary>The auctions on the market, by when they end.</summary>
    public IReadOnlyList<AuctionSaid>? Auctions { get; private set; }

    /// <summary>This guest's own numbered copies, as the market lists them.</summary>
    public IReadOnlyList<MarketWare>? Wares { get; private set; }

    /// <summary>This guest's market rank, as the auctions list says it.</summary>
    public int MarketRank { get; private set; }

    /// <summary>The news of the latest market deal.</summary>
    public string? MarketNews { get; private set; }

    /// <summary>True while a market ask is out.</summary>
    public bool MarketBusy { get; private set; }

    /// <summary>The market auction the story was last asked of, so a new one starts empty.</summary>
    public long StoryOf { get; private set; }

    /// <summary>The story lines said for the auction last asked, oldest first.</summary>
    public IReadOnlyList<MarketTale>? Story { get; private set; }

    /// <summary>Ask this guest's mine for the story around one market auction.</summary>
    public void AskStory(long auction)
    {
        // The story is cleared only when the auction changes, so asking again for the same one
        // keeps the lines already shown until the answer comes.
        if (StoryOf != auction)
        {
            Story = null;
        }

        StoryOf = auction;
        _cord?.Tell(MarketLines.Story(auction));
        ShopVersion++;
    }

    /// <summary>Ask this guest's mine for the market, and for this guest's wares if it has a secret.</summary>
    public void AskMarket()
    {
        // Without a cord the ask is only remembered, to be sent once one opens.
        if (_cord is null)
        {
            _mustMarket = true;
            return;
        }

        _mustMarket = false;
        _cord.Tell("market");
        // Wares are asked only with a secret, since they belong to the guest.
        if (_secret is not null)
        {
            _cord.Tell("wares");
        }
    }

    /// <summary>Put one of this guest's own numbered copies up for sale at a starting price of its own.</summary>
    public void Sell(long copy, long start) => Market(MarketLines.Sell(copy, start));

    /// <summary>Take one of this guest's own auctions down.</summary>
    public void Unsell(long auction) => Market(MarketLines.Unsell(auction));

    /// <summary>Bid on an auction in this guest's mine.</summary>
    public void Offer(long auction, long coins) => Market(MarketLines.Offer(auction, coins));

    private void Market(string line)
    {
        // One ask at a time, and none without a secret.
        if (_cord is null || _secret is null || MarketBusy)
        {
            return;
        }

        ShopTrouble = null;
        MarketNews = null;
        MarketBusy = true;
        _cord.Tell(line);
        ShopVersion++;
    }

    private void MarketRefused() => MarketBusy = false;

    private bool TakeMarket(string line)
    {
        if (MarketLines.IsAuctions(line, out var count, out var rank))
        {
            MarketRank = rank;
            // A list header starts a fresh list; the following auction lines fill it until the
            // count is met.
            _auctionsComing = new List<AuctionSaid>(count);
            _auctionsExpected = count;
            // A header counting zero ends the list at once, since no auction line will follow.
            if (count == 0)
            {
                EndAuctions();
            }

            return true;
        }

        // An auction heard outside a list updates the list in place.
        if (MarketLines.IsAuction(line, out var said))
        {
            if (_auctionsComing is not null)
            {
                _auctionsComing.Add(said);
                // At least the expected count closes the list, so one extra line cannot leave it
                // open.
                if (_auctionsComing.Count >= _auctionsExpected)
                {
                    EndAuctions();
                }
            }
            else
            {
                // With no list being gathered, the auction replaces the one with the same Id, or
                // joins the list if new, and the list is re-sorted by end.
                var have = (Auctions ?? []).ToList();
                var at = have.FindIndex(each => each.Id == said.Id);
                if (at < 0)
                {
                    have.Add(said);
                }
                else
                {
                    have[at] = said;
                }

                Auctions = have.OrderBy(each => each.Ends).ToArray();
                // A lone auction line is the answer to a market ask, so it frees the market for
                // the next one.
                MarketBusy = false;
                // A new auction of the guest's own means a copy left its wares, so the wares are
                // asked again.
                if (said.Mine == 's' && at < 0 && _cord is not null)
                {
                    _cord.Tell("wares");
                }

                ShopVersion++;
            }

            return true;
        }

        if (MarketLines.IsWares(line, out var wareCount))
        {
            _waresComing = new List<MarketWare>(wareCount);
            _waresExpected = wareCount;
            if (wareCount == 0)
            {
                EndWares();
            }

            return true;
        }

        // Ware lines are taken only while a wares list is being gathered; a stray one falls
        // through.
        if (_waresComing is not null &&
            MarketLines.IsWare(line, out var copy, out var good, out var no, out var marketAsk, out var marketOffer))
        {
            _waresComing.Add(new MarketWare(copy, good, no, marketAsk, marketOffer));
            if (_waresComing.Count >= _waresExpected)
            {
                EndWares();
            }

            return true;
        }

        if (MarketLines.IsTales(line, out var talesAuction, out var count2))
        {
            // The header's auction wins over the one asked, so the story shown always matches the
            // lines heard.
            StoryOf = talesAuction;
            _talesComing = new List<MarketTale>(count2);
            _talesExpected = count2;
            if (count2 == 0)
            {
                EndTales();
            }

            return true;
        }

        if (_talesComing is not null &&
            MarketLines.IsTale(line, out var taleAuction, out var at2, out var by2, out var said2, out var done2))
        {
            // Tale times come as Unix seconds and are kept in UTC.
            _talesComing.Add(new MarketTale(DateTimeOffset.FromUnixTimeSeconds(at2).UtcDateTime, by2, said2, done2));
            if (_talesComing.Count >= _talesExpected)
            {
                EndTales();
            }

            return true;
        }

        if (MarketLines.IsSold(line, out var soldAuction, out var soldGood, out var soldNo, out var soldFor))
        {
            return SheMarketed(soldAuction, Words.T("{0} is sold for {1}", Named(soldGood, soldNo), Words.Grouped(soldFor)), false);
        }

        if (MarketLines.IsGained(line, out var gainedAuction, out var gainedGood, out var gainedNo, out var gainedFor))
        {
            return SheMarketed(gainedAuction, Words.T("{0} is yours, for {1}", Named(gainedGood, gainedNo), Words.Grouped(gainedFor)), true);
        }

        if (MarketLines.IsOutbid(line, out var lostAuction, out var lostGood, out var lostNo, out var lostFor))
        {
            // An outbid names no auction to settle, so null is passed.
            return SheMarketed(null, Words.T("somebody bid {1} for {0}: your coins are back", Named(lostGood, lostNo), Words.Grouped(lostFor)), false);
        }

        if (MarketLines.IsUnsold(line, out var backAuction, out var backGood, out var backNo))
        {
            return SheMarketed(backAuction, Words.T("{0} is yours again", Named(backGood, backNo)), true);
        }

        return false;
    }

    /// <summary>A gathered auctions list is published, by when each ends, and frees the market.</summary>
    private void EndAuctions()
    {
        Auctions = _auctionsComing.OrderBy(each => each.Ends).ToArray();
        _auctionsComing = null;
        MarketBusy = false;
        ShopVersion++;
    }

    /// <summary>A gathered wares list is published.</summary>
    private void EndWares()
    {
        Wares = _waresComing.ToArray();
        _waresComing = null;
        ShopVersion++;
    }

    /// <summary>A gathered story is published for the auction it was told of.</summary>
    private void EndTales()
    {
        Story = _talesComing.ToArray();
        _talesComing = null;
        ShopVersion++;
    }

    /// <summary>
    /// A market deal touching this guest: its news is shown, a settled auction leaves the list,
    /// and a back that came to this guest changes the wares, so they are asked again.
    /// </summary>
    private bool SheMarketed(long? auction, string news, bool mine)
    {
        MarketNews = news;
        MarketBusy = false;
        if (auction is { } settled && Auctions is { } have)
            Auctions = have.Where(each => each.Id != settled).ToArray();
        if (mine) _cord?.Tell("wares");
        ShopVersion++;
        return true;
    }

    /// <summary>A market back's name for the news line: a numbered copy says which.</summary>
    internal static string Named(string good, int no) =>
        no <= 0 ? CupsView.PrizeName(good) : Words.T("{0} number {1}", CupsView.PrizeName(good), no);

    /// <summary>The pairs board this guest's mine last showed, if it asked.</summary>
    public PairsBoard? Pairs { get; private set; }

    /// <summary>When the current board was said, to run the clock in the words.</summary>
    public DateTime PairsSaid { get; private set; }

    /// <summary>The cards this guest's mine said it kept after a turn, and whose pick.</summary>
    public (string Who, IReadOnlyList<PairsCard> Cards)? PairsRest { get; private set; }

    /// <summary>Bumps when the pairs state changes, to repaint.</summary>
    public int PairsVersion { get; private set; }

    /// <summary>Turns heard since this table opened.</summary>
    public int PairsTurns { get; private set; }

    /// <summary>What this guest's mine said its last turn showed.</summary>
    public (IReadOnlyList<PairsCard> Shown, bool Caught, PairsPrize? Prize)? LastPairsTurn { get; private set; }

    /// <summary>Why the last pairs ask was refused, by what the wrap said.</summary>
    public string? PairsTrouble { get; private set; }

    /// <summary>True while an ask is out: disables the controls until it is heard.</summary>
    public bool PairsAsking { get; private set; }

    /// <summary>Minutes left on the pairs board, counted from when it was said.</summary>
    public int PairsMinutesLeft =>
        Pairs is { } board
            ? Math.Max(0, board.Minutes - (int)(DateTime.UtcNow - PairsSaid).TotalMinutes)
            : 0;

    /// <summary>Asks this guest's mine for the pairs board, or once a cord is open.</summary>
    public void LookPairs()
    {
        PairsTrouble = null;
        if (_cord is null)
        {
            _mustPairs = true;
            return;
        }

        _cord.Tell(PairsLines.Look());
    }

    /// <summary>Turns the card at one slot at this guest's mine.</summary>
    public void TurnPairs(int slot)
    {
        // One turn or buy at a time: the asking flag is cleared only by a board, turned, bought or
        // no line.
        if (_cord is null || PairsAsking)
        {
            return;
        }

        PairsTrouble = null;
        PairsAsking = true;
        _cord.Tell(PairsLines.Turn(slot));
        PairsVersion++;
    }

    /// <summary>Asks this guest's mine for a fresh layout.</summary>
    public void BuyPairs()
    {
        if (_cord is null || PairsAsking)
        {
            return;
        }

        PairsTrouble = null;
        PairsAsking = true;
        _cord.Tell(PairsLines.Buy());
        PairsVersion++;
    }

    private void SayPairs()
    {
        if (!_mustPairs || _cord is null)
        {
            return;
        }

        // The flag is cleared before sending so the look goes out once per opening.
        _mustPairs = false;
        _cord.Tell(PairsLines.Look());
    }

    private bool TakePairs(string line)
    {
        if (PairsLines.IsBoard(line, out var board))
        {
            Pairs = board;
            PairsSaid = DateTime.UtcNow;
            PairsAsking = false;
            PairsVersion++;
            return true;
        }

        if (PairsLines.IsRest(line, out var who, out var rest))
        {
            PairsRest = (who, rest);
            PairsVersion++;
            return true;
        }

        if (PairsLines.IsTurned(line, out var shown, out var caught, out var prize, out _))
        {
            // A prize back unlocks here, with its number if it has one.
            if (prize is { Back: { } prizeBack })
            {
                Session.UnlockBack(prizeBack, fresh: true);
                // A number of zero or less leaves the back without a number.
                if (prize.Value.No > 0)
                {
                    Session.SetBackNo(prizeBack, prize.Value.No);
                }
            }

            LastPairsTurn = (shown, caught, prize);
            PairsTurns++;
            PairsAsking = false;
            PairsVersion++;
            return true;
        }

        if (PairsLines.IsBought(line, out _, out _))
        {
            PairsAsking = false;
            PairsVersion++;
            return true;
        }

        if (PairsLines.IsNo(line, out var why))
        {
            PairsTrouble = why;
            PairsAsking = false;
            PairsVersion++;
            return true;
        }

        return false;
    }


    /// <summary>The Pass this host last reported to a signed account.</summary>
    public PassSaid? Pass { get; private set; }

    /// <summary>Good names as the mine says them.</summary>
    public static IReadOnlyDictionary<string, string> GoodNames => NamedGoods;

    /// <summary>Good rarities as the mine says them.</summary>
    public static IReadOnlyDictionary<string, string> GoodRarities => RareGoods;

    /// <summary>True once a Pass reading has been heard.</summary>
    public bool PassKnown { get; private set; }

    /// <summary>The lantern just taken: its step, whether upper, what it gave and the score.</summary>
    public (int Step, bool Upper, string Got, long Score)? LanternTaken { get; private set; }

    /// <summary>What the mine said after a game: flames, coins and lanterns waiting.</summary>
    public (int Flames, int Coins, int Waiting)? FlamesAfterGame { get; private set; }

    /// <summary>Why the last Pass ask was refused, in the mine's own words.</summary>
    public string? PassTrouble { get; private set; }

    /// <summary>Bumps when the Pass reading changes, so each open re-renders.</summary>
    public int PassVersion { get; private set; }

    /// <summary>Asks this account's mine where its Pass stands.</summary>
    public void AskPass() => SayPass("lanterns");

    /// <summary>Takes one of this account's own lanterns on the main road or the upper room.</summary>
    public void TakeLantern(int step, bool upper = false) => SayPass(PassLines.Take(step, upper));

    /// <summary>Forgets the lantern taken once it has been shown.</summary>
    public void LanternShown()
    {
        LanternTaken = null;
        PassVersion++;
    }

    private void SayPass(string line)
    {
        PassTrouble = null;
        _passAsking = true;
        PassVersion++;
        // Pass asks made without a cord queue up in order and go out once one opens.
        if (_cord is null)
        {
            _mustPass.Add(line);
        }
        else
        {
            _cord.Tell(line);
        }
    }

    private void SayPassWaiting()
    {
        if (_cord is null)
        {
            return;
        }

        foreach (var line in _mustPass)
        {
            _cord.Tell(line);
        }

        _mustPass.Clear();
    }

    private bool PassRefused(string why)
    {
        // A refusal is claimed only while a Pass ask is out, so other refusals reach other takers.
        if (!_passAsking)
        {
            return false;
        }

        _passAsking = false;
        PassTrouble = why;
        PassVersion++;
        return true;
    }

    private bool TakePass(string line)
    {
        if (PassLines.IsName(line, out var good, out var name))
        {
            NamedGoods[good] = name;
            return true;
        }

        if (PassLines.IsRare(line, out var rareGood, out var level))
        {
            RareGoods[rareGood] = level;
            return true;
        }

        if (PassLines.IsHead(line, out var head))
        {
            _passComing = head;
            // Step lines are gathered until their count equals the header's, and then the Pass is
            // built.
            _stepsComing = new List<PassLines.Step>(head.Steps);
            // A header with no steps completes at once, since no step line will follow.
            if (head.Steps == 0)
            {
                PassCame();
            }

            return true;
        }

        if (_stepsComing is not null && PassLines.IsStep(line, out var step))
        {
            _stepsComing.Add(step);
            // Exact equality is needed here; a step line beyond the count is still taken but never
            // rebuilds the Pass.
            if (_stepsComing.Count == _passComing?.Steps)
            {
                PassCame();
            }

            return true;
        }

        if (PassLines.IsTaken(line, out var takenStep, out var upper, out var got, out var score))
        {
            LanternTaken = (takenStep, upper, got, score);
            // Only the "good" gifts in what a lantern gave are added to the decks; other kinds are
            // left alone.
            foreach (var thing in PassLines.Things(got))
            {
                if (PassLines.ReadGift(thing, out var kind, out var id) && kind == "good")
                {
                    Decks.Held(id);
                }
            }

            PassVersion++;
            return true;
        }

        if (PassLines.IsFlames(line, out var flames, out var coins, out var waiting))
        {
            FlamesAfterGame = (flames, coins, waiting);
            Session.Flames = flames;
            Session.LanternsWaiting = waiting;
            Version++; // the page repaints
            PassVersion++;
            return true;
        }

        return false;
    }

    private void PassCame()
    {
        // Runs only while a header is pending, so a second call after completion does nothing.
        if (_passComing is not { } head)
        {
            return;
        }

        var steps = _stepsComing ?? [];
        // A season of "-" means no Pass is running, and every session value falls back to empty or
        // zero.
        Pass = head.Season == "-"
            ? null
            : new PassSaid(
                head.Season,
                head.Flames,
                head.Today,
                DateTimeOffset.FromUnixTimeSeconds(head.Ends).UtcDateTime,
                DateTimeOffset.FromUnixTimeSeconds(head.Closes).UtcDateTime,
                head.UpperOpen,
                steps);
        PassKnown = true;
        Session.PassSeason = Pass?.Season ?? string.Empty;
        Session.PassCloses = Pass?.Closes;
        Session.PassEnds = Pass?.Ends;
        Session.Flames = Pass?.Flames ?? 0;
        Session.LanternsWaiting = Pass?.Waiting ?? 0;
        // The gathering state is dropped so later stray step lines are ignored.
        _passComing = null;
        _stepsComing = null;
        _passAsking = false;
        PassVersion++;
        Version++; // the page needs to repaint for the new lantern count
    }

    /// <summary>The entry the mine's queue holds for this seat, or none.</summary>
    public int? PasurQueuedAt { get; private set; }

    /// <summary>How many sit at that entry, this seat included, as the mine says.</summary>
    public int PasurQueuedWith { get; private set; }

    /// <summary>True once the mine seats a Pasur game, while the cord is open.</summary>
    public bool PasurSeated { get => _pasurSeated && _cord is not null; private set => _pasurSeated = value; }

    /// <summary>True when this seat came back to a Pasur game under way.</summary>
    public bool PasurBack { get; private set; }

    /// <summary>Bumps when the queue or the game changes: the screen repaints.</summary>
    public int PasurVersion { get; private set; }

    /// <summary>This guest's own Pasur ladder reading.</summary>
    public (int Wins, int Games, int Level, int Tomans)? PasurMine { get; private set; }

    /// <summary>Where this guest stands on the wrap's ladder, when one has been heard.</summary>
    public int PasurRanked { get; private set; }

    /// <summary>Take this guest's seat at a Pasur entry of this mine.</summary>
    public void SitAtPasur(int entry)
    {
        // Only one seat per table: once sat, further sits are ignored even if the queue is left.
        if (_cord is null || _sat)
        {
            return;
        }

        _sat = true;
        // The purse is recorded at the moment of sitting for later comparison.
        Book.PurseAtSit = Session.Purse;
        PasurQueuedAt = entry;
        // The seat counts itself until the mine says how many wait.
        PasurQueuedWith = 1;
        _cord.Tell(PasurLines.Sit(entry));
        PasurVersion++;
    }

    /// <summary>Ask this wrap for its ladder, and wait for it if none is open.</summary>
    public void AskPasurBoard()
    {
        // With no cord the board is owed and asked later; with one it is asked now and nothing is
        // owed.
        _pasurBoardOwed = _cord is null;
        _cord?.Tell(PasurLines.Top(0));
    }

    /// <summary>Hands the cord and the Pasur lines heard so far to the Pasur game.</summary>
    public PasurWired TakePasur()
    {
        // The called cup is used when there is one, else the cup this table plays for.
        var called = CalledTo?.Item1 ?? ForCup;
        var host = new PasurWired(_cord!, _pasurHeard.ToArray(),
            Launch.Said.Contains("--autoplay"),
            Counts,
            called)
        {
            Cup = called,
        };
        // The game now owns the cord and the heard lines: this table drops both and counts as
        // left, so it sends nothing more.
        _pasurHeard.Clear();
        _cord = null;
        _left = true;
        // Cleared after the cord is gone, though the getter already reads false without a cord.
        PasurSeated = false;
        return host;
    }
}
