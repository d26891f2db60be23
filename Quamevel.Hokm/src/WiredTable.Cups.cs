/*
 * Reads the lobby's tournament lines and keeps the client's view of its cups up to date. TakeCup
 * switches on a line's first word. The heads cups, draw, bracket, past and scores each open a
 * buffer, and the following cup, bench, knot, pastcup and ranked lines fill it until it holds the
 * count the head named; the matching Came step then stores it. Side lines about a single cup, such
 * as names, prizes, jar, tickets and night, go into stores keyed by id, and Repay runs Paying
 * again so that cups already listed take them up; a fresh list is paid from the same stores. Most
 * changes bump CupsVersion, and some also bump Version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm
{
    public sealed partial class WiredTable
    {

        /// <summary>
        /// Takes one tournament line from the lobby: false when the line
        /// is none of these.
        /// </summary>
        private bool TakeCup(string line)
        {
            // One said, with all that has been heard of it beside the
            // list: its night, its jar, its names, its prize, its
            // tickets, its Shelem tables and its shares.
            CupSaid Paying(CupSaid said)
            {
                // Each flag is read from the set with the matching name, whatever the local is
                // called: _cupStays ends in Stays, _cupFills in Fills and _cupNaras in Naras. All
                // three are read once, before said is replaced.
                bool reduced = _cupStays.Contains(said.Id);
                bool gives = _cupFills.Contains(said.Id);
                bool stays = _cupNaras.Contains(said.Id);
                // Fields read with GetValueOrDefault are written on every paying, so a cup whose
                // id has no entry gets the default here, such as a zero Night or FromJar, even if
                // it carried a value before.
                said = said with
                {
                    Night = _cupNight.GetValueOrDefault(said.Id), Jar = _cupJars.Contains(said.Id),
                    FromJar = _cupFromJar.GetValueOrDefault(said.Id)
                };
                // Prize is built only when a prize line was heard for this id, so prizeall and
                // prizenext rows alone leave it null. The stored CupPrized is copied by with, so
                // the store keeps null for All and Next, and each paying fills them afresh.
                said = said with
                {
                    Hands = _cupHands.GetValueOrDefault(said.Id),
                    Names = _cupNames.GetValueOrDefault(said.Id),
                    Prize = _cupPrize.TryGetValue(said.Id, out var prized) ? prized with
                    {
                        All = _cupPrizeAll.GetValueOrDefault(said.Id), Next = _cupPrizeNext.GetValueOrDefault(said.Id)
                    } : null,
                    Tickets = _cupTickets.GetValueOrDefault(said.Id),
                    Ticket = _cupTicket.Contains(said.Id)
                };
                // The Shelem counts and, below, the five prize shares are written only when their
                // store has the id. Otherwise said keeps what it already carried: the
                // constructor's fixed values for a fresh cup line, or the values from its last
                // paying on a Repay.
                if (_shelemCupTo.TryGetValue(said.Id, out var tied))
                {
                    said = said with
                        { TablesTo = tied.Item1, FinalTo = tied.Item2, Jokers = tied.Item3 };
                }

                // Stays, Fills and Naras are set on both branches, so only the shares depend on a
                // prizes line having come.
                return _cupPrizes.TryGetValue(said.Id, out var prizes)
                    ? said with
                    {
                        Split = prizes.Item1, Champion = prizes.Item2, RunnerUp = prizes.Item3,
                        Semi = prizes.Item4, Farr = prizes.Item5, Stays = reduced, Fills = gives,
                        Naras = stays
                    }
                    : said with { Stays = reduced, Fills = gives, Naras = stays };
            }

            // The words of tournaments from their creators, the
            // soonest to start spoken at the corner of the lobby.
            void Herald()
            {
                // Only listed cups that have herald words compete, and the earliest Starts wins. A
                // cup starting in ten minutes is told before one starting in an hour.
                var newest = _cups.Where(c => _cupHeralds.ContainsKey(c.Id))
                    .OrderBy(c => c.Starts).FirstOrDefault();
                if (newest == null)
                {
                    // If heralds are stored but none of their cups is listed, nothing is told and
                    // the current herald stays. The empty call is made only when no herald is
                    // stored at all.
                    if (_cupHeralds.Count == 0) Newer.HearNoHerald();
                    return;
                }

                var words = _cupHeralds[newest.Id];
                // The text falls back from the reader's language code to English, then to the
                // dictionary's first value. A herald entry is only ever created with one language
                // set, so First always has a value to take.
                string said = words.TryGetValue(Words.Code, out var ours) ? ours
                    : words.TryGetValue("en", out var en) ? en : words.Values.First();
                var winning = newest.Prize;
                // The prize is appended only when it is a table prize or has a next range, and it
                // has a good to name. The first and last of Numbers are shown, so numbers 3, 4 and
                // 5 read as No. 3 to No. 5.
                if (winning != null && (winning.Table || winning.Next != null) && winning.Good.Length > 0)
                {
                    // The prize named beside its numbers.
                    said += " · " + Words.T("{0} No. {1} to No. {2}",
                        CupsView.PrizeName(winning.Good),
                        winning.Numbers[0],
                        winning.Numbers[^1]);
                }
                Newer.HearHerald(newest.Id, said);
            }

            // The draw, every bench in.
            void DrawCame()
            {
                // With no draw open, for example after it has already been stored, this does
                // nothing.
                if (_drawComing is not { } coming) return;
                // Keyed by the head's first value, so a later draw with the same key replaces the
                // earlier one.
                _draws[coming.Item1] = new RoundDraw(coming.Item2, coming.Item4);
                // Closing the pending draw makes later bench lines fail their guard and fall
                // through to false.
                _drawComing = null;
                CupsVersion++;
            }

            // A bracket, every knot in.
            void BracketCame()
            {
                if (_bracketComing is not { } coming) return;
                // Stored under the board's Id, replacing any earlier bracket for it.
                _brackets[coming.Item1.Id] = new Bracket(coming.Item1, coming.Item2);
                _bracketComing = null;
                CupsVersion++;
            }

            // The cups they have run, every one in.
            void PastCame()
            {
                if (_pastComing is not { } coming) return;
                // The past list is one whole that replaces the previous list, and PastHeard
                // records that an answer came even when it was empty.
                _past = coming.Item2;
                _pastComing = null;
                PastHeard = true;
                CupsVersion++;
            }

            // The scores, every row in, with the time they stand at.
            void ScoresCame()
            {
                if (_nightComing is not { } coming) return;
                // Stored under the head's first value, with the rows and the head's time, already
                // turned to UTC.
                _nightTables[coming.Item1] = new NightTable(coming.Item4, coming.Item3);
                _nightComing = null;
                CupsVersion++;
            }

            // The list, as many as it named, every cup paid.
            void CupsCame()
            {
                // The old list is dropped whole, so a cup missing from the new list is gone. Every
                // arriving cup is paid with all side information stored so far, including lines
                // heard before this list.
                _cups.Clear();
                // CupsCame is reached only right after _cupsComing has been set or filled, which
                // is why it is taken as non-null here.
                _cups.AddRange(_cupsComing!.Select(Paying));
                _cupsComing = null;
                // A herald of a cup gone is no longer live.
                foreach (var gone in _cupHeralds.Keys
                             .Where(id => !_cups.Any(c =>
                                 c.Id == id && c.State is "soon" or "open")).ToArray())
                {
                    // The ids were copied with ToArray, so entries can be removed from the
                    // dictionary while it is walked. A cup that is listed but neither soon nor
                    // open loses its herald too.
                    _cupHeralds.Remove(gone);
                }
                // Herald runs after the pruning, so it chooses only among live cups.
                Herald();
                CupsHeard = true;
                CountCups();
                CupsVersion++;
            }

            // One cup's mark, plays counted, the ask leaves its ears.
            void Mark(long id, bool mine, int delta)
            {
                // Every entry with the id changes, not only the first. Entered is clamped at zero,
                // so a leave seen when Entered is 0 keeps it at 0 rather than -1.
                for (var i = 0; i < _cups.Count; i++)
                {
                    if (_cups[i].Id == id) _cups[i] =
                        _cups[i] with
                            { Mine = mine, Entered = Math.Max(0, _cups[i].Entered + delta) };
                }
                // Entering or leaving answers any pending ask, so the asked cup and its trouble
                // text are cleared.
                CupAsked = null;
                CupTrouble = null;
                CountCups();
                CupsVersion++;
            }

            // Every cup of this id paid again.
            void Repay(long id)
            {
                // Repay touches only cups already in the list. A side line for an id not yet
                // listed waits in its store until a list pays that cup.
                for (var i = 0; i < _cups.Count; i++)
                {
                    if (_cups[i].Id == id) _cups[i] = Paying(_cups[i]);
                }
            }

            // Only the first word picks the case. A failed guard falls to the next case with the
            // same word or to default, and the line then counts as not taken.
            switch (Lines.Words(line)[0])
            {
                case "cups" when Lines.IsCupList(line, out var count):
                    // A new head restarts collection; cups from an unfinished earlier list are
                    // discarded with the old buffer.
                    _cupsComing = new List<CupSaid>(count);
                    _cupsExpected = count;
                    // The from-jar and ticket marks are cleared here and rebuilt only from lines
                    // that follow this head.
                    _cupFromJar.Clear();
                    // JarFree survives only if a jarfree line came since the previous head. The
                    // flag is then reset, so the next head clears JarFree unless another jarfree
                    // arrives in between.
                    if (!_jarFreeHeard) JarFree = null;
                    _jarFreeHeard = false;
                    _cupTicket.Clear();
                    CupRest.Doubt();
                    // An empty list is completed at once, since no cup line will come to finish
                    // it.
                    if (count == 0) CupsCame();
                    return true;
                case "left" when Lines.IsLeft(line, out var leftCup, out var leftTable):
                    // Leaving unmarks the cup and takes one from its count, and the line's table
                    // value goes to SetPurse.
                    Mark(leftCup, false, -1);
                    SetPurse(leftTable);
                    return true;
                case "took" when CupLines.IsTook(line, out _, out var tookGot, out var tookHave, out var tookStand):
                    // TookLine may give null, and then the earlier news stays.
                    CupTook = TookLine(tookGot, tookHave, tookStand);
                    if (CupTook != null) CupNews = CupTook;
                    CupsVersion++;
                    Version++;
                    return true;
                case "draw" when LookLines.IsDrawHead(line, out var had, out var all, out var benches):
                    // The tuple holds the key, the draw's other value, the bench count, and a
                    // buffer sized to that count.
                    _drawComing = (had, all, benches, new List<Bench>(benches));
                    if (benches == 0) DrawCame();
                    return true;
                case "bench" when _drawComing is { } drawing && LookLines.IsBench(line, out var bench):
                    drawing.Item4.Add(bench);
                    // The draw closes once the buffer holds as many benches as the head named. A
                    // bench line with no open draw is not taken.
                    if (drawing.Item4.Count >= drawing.Item3) DrawCame();
                    return true;
                case "bracket" when LookLines.IsBracketHead(line, out var board):
                    // A bracket head with zero rows is stored at once, since no knot line will
                    // come to close it.
                    _bracketComing = (board, new List<Knot>(board.Rows));
                    if (board.Rows == 0) BracketCame();
                    return true;
                case "knot" when _bracketComing is { } knotting && LookLines.IsKnot(line, out var knot):
                    knotting.Item2.Add(knot);
                    // The knot count is the board's Rows, read from the head held in the tuple.
                    if (knotting.Item2.Count >= knotting.Item1.Rows) BracketCame();
                    return true;
                case "past" when LookLines.IsPastHead(line, out var pastRows):
                    _pastComing = (pastRows, new List<PastCup>(pastRows));
                    // An empty past list completes at once and still marks PastHeard.
                    if (pastRows == 0) PastCame();
                    return true;
                case "pastcup" when _pastComing is { } pasting && LookLines.IsPastCup(line, out var pastCup):
                    pasting.Item2.Add(pastCup);
                    if (pasting.Item2.Count >= pasting.Item1) PastCame();
                    return true;
                // Cup lines are taken only while a list is open. Times arrive as Unix seconds and
                // are kept as UTC, and every field not read from the line starts at a fixed value
                // until CupsCame pays the cup.
                case "cup" when _cupsComing != null && Lines.IsCup(
                    line,
                    out var soonId,
                    out var soonSaid,
                    out var soonGame,
                    out var soonStarts,
                    out var soonEnds,
                    out var soonHands,
                    out var soonWinning,
                    out var simpleOnly,
                    out var soonExtra):
                    _cupsComing.Add(new CupSaid(
                        soonId, soonSaid, soonGame,
                        DateTimeOffset.FromUnixTimeSeconds(soonStarts).UtcDateTime,
                        DateTimeOffset.FromUnixTimeSeconds(soonEnds).UtcDateTime,
                        soonHands, soonWinning, simpleOnly, soonExtra,
                        "all", 45, 0, 0, 0, false, false, false, 0,
                        null, null, 200, 200, null, false, 0, false, 0L, false));
                    // The list closes by count, not by an end line, so a short list stays open
                    // until a new head replaces it.
                    if (_cupsComing.Count >= _cupsExpected) CupsCame();
                    return true;
                // A cup a card in your jar of free plays covers.
                case "jar" when CupLines.IsJar(line, out var jared):
                    // Being a set, a repeated jar line adds nothing. The cup is repaid at once so
                    // the flag shows.
                    _cupJars.Add(jared);
                    Repay(jared);
                    CupsVersion++;
                    return true;
                case "won" when CupLines.IsWon(line, out _, out var wonPrize, out var wonNumber):
                    // The prize name and number become both CupWon and the general news.
                    CupWon = Words.T("number {0} of {1} is yours", wonNumber, CupsView.PrizeName(wonPrize));
                    CupNews = CupWon;
                    CupsVersion++;
                    Version++;
                    return true;
                case "entered" when Lines.IsEntered(line, out var enteredCup, out var enteredTable):
                    Mark(enteredCup, true, 1);
                    SetPurse(enteredTable);
                    return true;
                // A cup that cost nothing because of a card in your jar.
                case "fromjar" when CupLines.IsFromJar(line, out var taken, out var free):
                    // The latest value for a cup wins, and the store is emptied at each list head.
                    _cupFromJar[taken] = free;
                    Repay(taken);
                    CupsVersion++;
                    return true;
                case "jarfree" when CupLines.IsJarFree(line, out var jarFree):
                    JarFree = jarFree;
                    _jarFreeHeard = true;
                    CupsVersion++;
                    return true;
                // A cup named in one language, beside its other names.
                case "cupname" when CupLines.IsNamed(line, out var namedCup, out var lang, out var named):
                    // A new dictionary is built from the old one plus this language instead of
                    // changing the old one, so a cup already paid keeps the names it holds until
                    // Repay hands it the new dictionary.
                    _cupNames[namedCup] = new Dictionary<string, string>(
                        _cupNames.GetValueOrDefault(namedCup) ?? new Dictionary<string, string>())
                    {
                        [lang] = named
                    };
                    Repay(namedCup);
                    CupsVersion++;
                    return true;
                case "tickets" when CupLines.IsTickets(line, out var ticketsCup, out var ticketsTo, out var ticketsCount):
                    // A later tickets line for the same cup replaces the earlier one.
                    _cupTickets[ticketsCup] = new CupTicketed(ticketsTo, ticketsCount);
                    Repay(ticketsCup);
                    CupsVersion++;
                    return true;
                case "knocked" when Lines.IsKnocked(line, out var knockedCup, out var knockedRound):
                    // Being knocked out ends any rest kept for that cup.
                    CupNews = Words.T("your pair went out in round {0}", knockedRound);
                    CupRest.End(knockedCup);
                    CupsVersion++;
                    return true;
                case "cupsoon" when CupLines.IsSoon(line, out var soonCup, out var soonMinutes):
                    // Only the latest warning is kept; a new cupsoon line replaces the cup and
                    // minutes.
                    CupSoon = (soonCup, soonMinutes);
                    Version++;
                    return true;
                case "through" when Lines.IsThrough(line, out _, out var throughRound):
                    CupNews = Words.T("your pair won round {0}: on to the next", throughRound);
                    Sound.Play("tour-step", 0f);
                    CupsVersion++;
                    return true;
                case "cuprest" when CupLines.IsRest(
                    line, out var restCup, out var restHad, out var restNow, out var lasting):
                    CupRest.Hear(restCup, restHad, restNow, lasting);
                    // Both counters are bumped after CupRest takes the figures.
                    CupsVersion++;
                    Version++;
                    return true;
                // The shares of a cup's prize money.
                case "prizes" when CupLines.IsPrizes(
                    line, out var prizesId, out var prizesSplit, out var champion, out var runnerUp,
                    out var semi, out var farr):
                    _cupPrizes[prizesId] = (prizesSplit, champion, runnerUp, semi, farr);
                    // The five shares reach the cup only through Paying, which writes them when
                    // this store has the id.
                    Repay(prizesId);
                    CupsVersion++;
                    return true;
                // What your pair took at the end of the night.
                case "placed" when NightLines.IsPlaced(
                    line, out var placedCup, out var placedAnd, out var placedTimes,
                    out var placedPlay, out _):
                    CupNews = placedPlay > 0
                        ? Words.T(
                            "the night is over: you finished {0} of {1} and take {2}",
                            placedAnd, placedTimes,
                            Words.T("{0} coins", placedPlay))
                        : Words.T(
                            "the night is over: you finished {0} of {1}",
                            placedAnd, placedTimes);
                    // A placed line ends any night wait and asks again for the cup's scores. When
                    // placedPlay is 0, the coins clause is left out of the news.
                    NightWaits = null;
                    AskScores(placedCup);
                    CupsVersion++;
                    return true;
                // A ticket of your own, told once.
                case "ticket" when CupLines.IsTicket(line, out var ticketCup):
                    // Every ticket line marks the cup, but the news is written only the first time
                    // for an id, as nothing in this file empties _cupTicketSaid.
                    _cupTicket.Add(ticketCup);
                    Repay(ticketCup);
                    if (_cupTicketSaid.Add(ticketCup))
                    {
                        var ticketTo = _cups.FirstOrDefault(c => c.Id == ticketCup)?.Shown
                                       ?? Words.T("another tournament");
                        CupNews = Words.T("a ticket to {0} is yours", ticketTo);
                        // While a took line is showing, the ticket news is also kept in CupTicket
                        // and Version is bumped.
                        if (CupTook != null)
                        {
                            CupTicket = CupNews;
                            Version++;
                        }
                    }
                    CupsVersion++;
                    return true;
                // One's words of a tournament, in their language.
                case "herald" when CupLines.IsHerald(line, out var heraldCup, out var heraldLang, out var heraldSaid):
                    _cupHeralds[heraldCup] = new Dictionary<string, string>(
                        _cupHeralds.GetValueOrDefault(heraldCup) ?? new Dictionary<string, string>())
                    {
                        [heraldLang] = heraldSaid
                    };
                    // Herald runs at once and bumps no counter. Words for a cup not yet listed are
                    // stored and wait for a list that includes it.
                    Herald();
                    return true;
                case "window" when NightLines.IsNight(line, out var nightCup, out var through):
                    // Each window line replaces the cup's night value before the cup is repaid.
                    _cupNight[nightCup] = through;
                    Repay(nightCup);
                    CupsVersion++;
                    return true;
                case "scored" when NightLines.IsScored(
                    line, out var scoredTo, out var took, out var have, out var stand, out var there):
                    CupTook = Words.T(
                        "this game gave you {0}: you have {1} and stand {2} of {3}",
                        Words.T("{0} points", took), have, stand, there);
                    CupNews = CupTook;
                    AskScores(scoredTo);
                    CupsVersion++;
                    Version++;
                    return true;
                // The ranked rows of a night, the head first.
                case "scores" when NightLines.IsScoresHead(line, out var herd, out var rows, out var stamp):
                    // The head's stamp is turned from Unix seconds into UTC and kept beside the
                    // rows.
                    _nightComing = (herd, rows, DateTimeOffset.FromUnixTimeSeconds(stamp).UtcDateTime,
                        new List<NightRow>(rows));
                    if (rows == 0) ScoresCame();
                    return true;
                case "ranked" when _nightComing is { } ranking && NightLines.IsScore(line, out var scored):
                    ranking.Item4.Add(scored);
                    // Ranked lines close the table once the count from the head's second value is
                    // reached.
                    if (ranking.Item4.Count >= ranking.Item2) ScoresCame();
                    return true;
                // Called to a table of another game's cup.
                case "called" when Lines.IsCalled(line, out var elsewhere, out var elsewhereRound) &&
                                   (PasurCups.Contains(elsewhere) ||
                                    KhabisCups.Contains(elsewhere) ||
                                    ShelemCups.Contains(elsewhere)):
                    CalledTo = (elsewhere, elsewhereRound);
                    // A call to another game's cup ends its rest and clears the took news. Unlike
                    // the case below, it leaves NightWaits, _sat and BackAtTable alone.
                    CupRest.End(elsewhere);
                    CupTook = null;
                    // The starting sound plays only for round 1 or lower.
                    if (elsewhereRound <= 1) Sound.Play("tour-start", 0f);
                    Status = "your tournament table";
                    CupsVersion++;
                    return true;
                // Reached when the line is a call whose cup is in none of the three other games'
                // sets, or when those sets were never checked because the first guard failed.
                case "called" when Lines.IsCalled(line, out var calledCup, out var calledRound):
                    CalledTo = (calledCup, calledRound);
                    CupRest.End(calledCup);
                    NightWaits = null;
                    CupTook = null;
                    if (calledRound <= 1) Sound.Play("tour-start", 0f);
                    // _sat and BackAtTable are set together for a call to this game's own cup.
                    _sat = true;
                    BackAtTable = true;
                    Status = "your tournament table";
                    CupsVersion++;
                    return true;
                case "naras" when CupLines.IsNaras(line, out var narasCup):
                    // Naras, stays and fills are sets, so repeats change nothing. Each is only
                    // ever added to here and reaches the cup through Repay.
                    _cupNaras.Add(narasCup);
                    Repay(narasCup);
                    CupsVersion++;
                    return true;
                case "stays" when CupLines.IsStays(line, out var staysCup):
                    _cupStays.Add(staysCup);
                    Repay(staysCup);
                    CupsVersion++;
                    return true;
                case "fills" when CupLines.IsFills(line, out var fillsCup):
                    _cupFills.Add(fillsCup);
                    Repay(fillsCup);
                    CupsVersion++;
                    return true;
                case "plays" when CupLines.IsPlays(line, out var playsCup, out var hands):
                    // The hands count replaces any earlier one and reaches the cup as Hands on the
                    // next paying.
                    _cupHands[playsCup] = hands;
                    Repay(playsCup);
                    CupsVersion++;
                    return true;
                case "prize" when CupLines.IsPrize(
                    line, out var wonId, out var wonPlay,
                    out var youngest, out var oldest, out var span):
                    _cupPrize[wonId] = new CupPrized(wonPlay, youngest, oldest, span, null, null);
                    // A prize line makes a CupPrized with All and Next empty. Paying fills them
                    // from the prizeall and prizenext stores, so those lines may come before or
                    // after this one.
                    Repay(wonId);
                    CupsVersion++;
                    return true;
                case "prizeall" when CupLines.IsPrizeAll(line, out var allId, out var allRows):
                    _cupPrizeAll[allId] = allRows;
                    Repay(allId);
                    CupsVersion++;
                    return true;
                case "prizenext" when CupLines.IsPrizeNext(line, out var nextId, out var nextRows):
                    _cupPrizeNext[nextId] = nextRows;
                    Repay(nextId);
                    CupsVersion++;
                    return true;
                case "waits" when NightLines.IsWaits(line, out var wanted, out var minutes):
                    if (CupAsked == wanted) CupAsked = null;
                    // A positive wait records the cup and minutes. Zero or less clears the wait
                    // only if it belongs to the same cup, so a zero for cup 7 leaves a wait on cup
                    // 9 in place.
                    if (minutes > 0)
                    {
                        NightWaits = (wanted, minutes);
                    }
                    else if (NightWaits is { } held && held.Item1 == wanted)
                    {
                        NightWaits = null;
                    }
                    CupsVersion++;
                    return true;
                case "cupwaits" when CupLines.IsWaits(line, out var waitsCup, out var waitsRound):
                    // The called cup and round are kept with a starting sound, and only Version is
                    // bumped.
                    CupWaits = (waitsCup, waitsRound);
                    Sound.Play("tour-start", 0f);
                    Version++;
                    return true;
                case "champions" when Lines.IsChampions(
                    line, out var crownedCup, out var first, out var partner, out var each):
                    CupNews = first == partner
                        ? Words.T("{0} won it and takes {1}", first, each)
                        : Words.T("{0} and {1} won it, {2} each", first, partner, each);
                    // When first equals partner, one player holds the title and the news uses the
                    // single form. The crown sound plays only when the session's own name is among
                    // the winners.
                    CupRest.End(crownedCup);
                    if (first == Session.Name || partner == Session.Name) Sound.Play("tour-crown", 0f);
                    CupsVersion++;
                    return true;
                default:
                    return false;
            }
        }
    }
}
