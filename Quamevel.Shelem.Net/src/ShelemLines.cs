/*
 * Builds and reads the space-separated text lines of the Shelem protocol. Each line opens with a
 * head word starting with "sh", followed by numbers, card texts, call words or packed names. Most
 * messages come as a pair: a builder that returns the line and an Is… reader. The reader splits
 * the line with Words, checks the head and word count, parses numbers with the invariant culture,
 * range-checks fields, and fills its out values. Readers return false on any mismatch and leave
 * fixed defaults in their outs. The class holds no state, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

/// <summary>
/// The Shelem wire. "sh" in front keeps these lines apart from others, so a reader can tell them by the first word.
/// </summary>
public static class ShelemLines
{
    // The same words the clients send, spelled once so a message cannot drift away from the line that answers it.
    private const string JokersSaid = "jokers";

    /// <summary>
    /// Pile tracks run from 0 to 12: ReadTurn turns away any index of 13 or more.
    /// </summary>
    public const int MostPiles = 13;

    private const string Nothing = "-";

    /// <summary>
    /// The request that IsCupsKnowing matches. It starts with "cu", so IsShelem never counts it as
    /// a Shelem line.
    /// </summary>
    public const string CupsKnowing = "cups shelem";

    public static string Chair(int chair) =>
        $"shchair {chair}";

    /// <summary>
    /// With GameTo 1000 and jokers on, this gives "shgame 1000 jokers". Without jokers the line
    /// stops after the number.
    /// </summary>
    public static string Game(ShelemRules rules) =>
        $"shgame {rules.GameTo}{JokersWord(rules.Jokers)}";

    /// <summary>
    /// The leading space makes the line one word longer only when jokers is on. IsSit, IsWaiting
    /// and IsCupTo tell the two forms apart by that count.
    /// </summary>
    private static string JokersWord(bool jokers) => jokers ? " " + JokersSaid : "";

    /// <summary>
    /// Each flip adds two words, the seat and then the card's text, so a reader takes the words in
    /// pairs.
    /// </summary>
    public static string Draw(ShelemDrawing draw) =>
        "shdraw " + string.Join(' ', draw.Flips.Select(flip => $"{flip.Seat} {flip.Card}"));

    public static string Order(IEnumerable<int> order) =>
        "shorder " + string.Join(' ', order);

    public static string Seat(int seat) =>
        $"shseat {seat}";

    /// <summary>
    /// Each name is packed, so a name with spaces still takes exactly one word.
    /// </summary>
    public static string Names(IEnumerable<string> names) =>
        "shnames " + string.Join(' ', names.Select(Pack));

    /// <summary>The tops' fingerprints, sent when the deal is given out: from here the deal cannot change.</summary>
    public static string Seal(int deal, IEnumerable<string> fingerprints) =>
        $"shseal {deal} {string.Join(' ', fingerprints)}";

    public const string Redeal = "shredeal";

    public const string CaughtUp = "shcaughtup";

    public const string SitIn = "shsitin";

    /// <summary>
    /// Two words. IsEarly refuses "back" as a card word, so this line never reads as an early card.
    /// </summary>
    public const string EarlyBack = "shearly back";

    public static string Deal(int deal, int dealer, int round) =>
        $"shdeal {deal} {dealer} {round}";

    /// <summary>
    /// TrimEnd drops the space Cards leaves when the hand is empty, giving a bare "shhand".
    /// </summary>
    public static string Hand(IEnumerable<Card> hand) =>
        ("shhand " + Cards(hand)).TrimEnd();

    public static string Turn(int seat, int seconds) =>
        $"shturn {seat} {seconds}";

    public static string Bid(int seat, int amount) =>
        $"shbid {seat} {amount}";

    public static string Pass(int seat) =>
        $"shpass {seat}";

    public static string Won(int seat) =>
        $"shwon {seat}";

    public static string Widow(IEnumerable<Card> cards) =>
        "shwidow " + Cards(cards);

    public static string LaidDown(IEnumerable<Card> cards) =>
        "shlaiddown " + Cards(cards);

    /// <summary>
    /// CallWord writes the word that TryCall reads back.
    /// </summary>
    public static string Laid(int seat, Call call) =>
        $"shlaid {seat} {CallWord(call)}";

    public static string Play(int seat, Card card) =>
        $"shplay {seat} {card}";

    /// <summary>The numbers opened for a deal, one word each.</summary>
    public static string Open(int deal, IEnumerable<string> numbers) =>
        $"shopen {deal} {string.Join(' ', numbers)}";

    public static string End(int side, IEnumerable<int> scores) =>
        $"shend {side} {string.Join(' ', scores)}";

    /// <summary>A seat no longer at its table.</summary>
    public static string Gone(int seat) =>
        $"shgone {seat}";

    /// <summary>A seat at this table again.</summary>
    public static string Back(int seat) =>
        $"shback {seat}";

    /// <summary>The reason this cannot go on</summary>
    public static string No(string reason) =>
        "shno " + reason;

    /// <summary>One finished round for every player: who went, the trump it went to, what was kept, the points it awarded, the tricks, the round's score and the running one.</summary>
    public static string Over(RoundResult round) =>
        $"shover {round.Number} {round.Dealer} {round.Declarer} {round.Bid} {CallWord(round.Call)} {(round.Trump is { } trump ? Card.SuitLetter(trump).ToString() : "-")} {Cards(round.LaidDown)} {string.Join(' ', round.Points)} {string.Join(' ', round.Tricks)} {string.Join(' ', round.Delta)} {string.Join(' ', round.Scores)}";

    /// <summary>
    /// The layout is seven fixed words (head, number, dealer, declarer, bid, call, trump), then the
    /// kept cards, then eight numbers. That makes 15 plus the card count. A 19-word line holds four
    /// cards at w[7..10] and numbers at w[11..18]. A 21-word line holds six cards at w[7..12] and
    /// numbers at w[13..20].
    /// </summary>
    public static bool IsOver(string line, out RoundResult round)
    {
        // On every false return, round stays null.
        round = null;
        var w = Words(line);
        // Only four or six kept cards give these two lengths, so any other card count is turned
        // away here.
        if (w.Length is not 19 and not 21 || w[0] != "shover")
        {
            return false;
        }

        // The words in the middle hold the kept cards; the call and the trump come before them, numbers around them.
        var cards = w.Length - 15;
        // TryCards reads exactly the card words from index 7. One word that is not a card fails
        // the whole line.
        if (!Int(w[1], out var number) || !Int(w[2], out var dealer) || !Int(w[3], out var declarer)
            || !Int(w[4], out var bid) || !TryCall(w[5], out var call) || !TryCards(w.Skip(7).Take(cards), out var laid))
        {
            return false;
        }

        var trump = default(Suit?);
        // "-" is what Over writes when there is no trump. Any other word must be a single suit
        // letter, and case does not matter.
        if (w[6] != "-")
        {
            if (!TrySuit(w[6], out var asked))
            {
                return false;
            }

            trump = asked;
        }

        // The eight trailing numbers are read as four pairs.
        var numbers = new int[8];
        for (var at = 0; at < numbers.Length; at++)
        {
            if (!Int(w[7 + cards + at], out numbers[at]))
            {
                return false;
            }
        }

        // The pairs go to RoundResult in the same order Over writes its four lists.
        round = new RoundResult(number, dealer, declarer, bid, call, trump, laid,
            numbers[..2], numbers[2..4], numbers[4..6], numbers[6..8]);
        return true;
    }

    /// <summary>One move, in its own line: a card, a bid, a pass.</summary>
    public static string MoveLine(ShelemMove move) => move.Kind switch
    {
        WordKind.Bid => $"shmove bid {move.Amount}",
        WordKind.Pass => "shmove pass",
        WordKind.Lay => "shmove lay " + Cards(move.Cards) + " " + CallWord(move.Call),
        _ => $"shmove {move.Card}",
    };

    /// <summary>
    /// Checks run in order: pass, bid, lay, then a bare card.
    /// </summary>
    public static bool IsMove(string line, out ShelemMove move)
    {
        // A false return still leaves Pass in move, so callers must look at the bool and not the
        // move.
        move = ShelemMove.Pass;
        var w = Words(line);
        if (w.Length < 2 || w[0] != "shmove")
        {
            return false;
        }

        // Exactly two words. "shmove pass extra" does not match.
        if (w is [_, "pass"])
        {
            return true;
        }

        // A bid needs exactly three words. "shmove bid x" fails here, and no later check takes a
        // three-word line, so it ends false.
        if (w is [_, "bid", { } amount] && Int(amount, out var value))
        {
            move = ShelemMove.Bid(value);
            return true;
        }

        // The cards laid down, then what they meant
        if (w.Length is 7 or 9 && w[1] == "lay" && TryCards(w.Skip(2).Take(w.Length - 3), out var four) && TryCall(w[^1], out var call))
        {
            // Seven words give four cards and nine give six. The head, "lay" and the trailing call
            // word are the other three.
            move = ShelemMove.Lay(four, call);
            return true;
        }

        // Any other two-word line is tried as a card. "pass" has already been taken above.
        if (w.Length == 2 && Card.TryParse(w[1], out var card))
        {
            move = ShelemMove.Play(card);
            return true;
        }

        return false;
    }

    public static string Catchup(int many) => $"shcatchup {many}";

    public static string SatOut(int seat) => $"shsitout {seat}";

    public static string SatIn(int seat) => $"shsatin {seat}";

    /// <summary>Something passing at a table</summary>
    public static bool Passing(string line) =>
        line.StartsWith("shthrew ", StringComparison.Ordinal) || line.StartsWith("shsaid ", StringComparison.Ordinal) || line.StartsWith("shsquared ", StringComparison.Ordinal);

    /// <summary>
    /// IsEarly reads this back.
    /// </summary>
    public static string Early(Card card) => $"shearly {card}";

    public static bool IsEarly(string line, out Card card)
    {
        card = default;
        // Exactly two words, and the second must not be "back", which keeps EarlyBack's line out.
        return Words(line) is ["shearly", { } word] && word != "back" && Card.TryParse(word, out card);
    }

    public static string Run(IEnumerable<Card> cards) => "shrun " + Cards(cards);

    /// <summary>
    /// At least one card is needed. A single bad card word fails the line and leaves cards empty.
    /// </summary>
    public static bool IsRun(string line, out Card[] cards)
    {
        cards = [];
        var words = Words(line);
        return words.Length >= 2 && words[0] == "shrun" && TryCards(words.Skip(1), out cards);
    }

    /// <summary>
    /// Written with the invariant culture, so the number reads back the same on any machine.
    /// </summary>
    public static string EarlyRule(int cooldown) => "shearlyrule " + cooldown.ToString(CultureInfo.InvariantCulture);

    public static bool IsEarlyRule(string line, out int cooldown)
    {
        cooldown = 0;
        // A negative cooldown is refused even if it parses.
        return Words(line) is ["shearlyrule", { } word] && Int(word, out cooldown) && cooldown >= 0;
    }

    /// <summary>
    /// Three "shcame" lines share a head: "shcame 2" (down), "shcame 2 QH" (a card) and "shcame 2
    /// back" (up). Their readers tell them apart by word count and the word "back".
    /// </summary>
    public static string EarlyDown(int seat) => $"shcame {seat}";

    public static bool IsEarlyDown(string line, out int seat)
    {
        seat = -1;
        // Seats run from 0 to 3 in this reader and every other seat-checking reader here.
        return Words(line) is ["shcame", { } word] && Int(word, out seat) && seat is >= 0 and < 4;
    }

    public static string EarlyMine(int seat, Card card) => $"shcame {seat} {card}";

    public static bool IsEarlyMine(string line, out int seat, out Card card)
    {
        seat = -1;
        card = default;
        // "back" is refused as a card word so that EarlyUp's line is not read as a card.
        return Words(line) is ["shcame", { } who, { } word] && word != "back"
            && Int(who, out seat) && seat is >= 0 and < 4 && Card.TryParse(word, out card);
    }

    public static string EarlyUp(int seat) => $"shcame {seat} back";

    public static bool IsEarlyUp(string line, out int seat)
    {
        seat = -1;
        return Words(line) is ["shcame", { } who, "back"] && Int(who, out seat) && seat is >= 0 and < 4;
    }

    public static string RunLed(int seat, IEnumerable<Card> cards) => $"shran {seat} {Cards(cards)}";

    public static bool IsRunLed(string line, out int seat, out Card[] cards)
    {
        seat = -1;
        cards = [];
        var w = Words(line);
        // At least one card is needed after the seat. Any bad card word fails the whole line.
        return w.Length >= 3 && w[0] == "shran" && Int(w[1], out seat) && seat is >= 0 and < 4
            && TryCards(w.Skip(2), out cards);
    }

    public static string Squared(int seat) => $"shsquared {seat}";

    public static bool IsSquared(string line, out int seat)
    {
        seat = -1;
        return Words(line) is ["shsquared", { } word] && Int(word, out seat) && seat is >= 0 and < 4;
    }

    public const string Square = "shsquare";

    /// <summary>
    /// TrimEnd turns an empty price list into a bare "shrooms".
    /// </summary>
    public static string Rooms(IEnumerable<int> prices) =>
        ("shrooms " + string.Join(' ', prices)).TrimEnd();

    public static string Sit(int entry, int gameTo, bool jokers = false) => $"shsit {entry} {gameTo}{JokersWord(jokers)}";

    /// <summary>
    /// Each queue adds three words: entry, length, count.
    /// </summary>
    public static string Queues(IEnumerable<(int Entry, int GameTo, int Many)> queues) =>
        ("shqueues " + string.Join(' ', queues.Select(q => $"{q.Entry} {q.GameTo} {q.Many}"))).TrimEnd();

    /// <summary>The wanters for a joker match, kept apart from the plain ones by the one word</summary>
    public static string JokerQueues(IEnumerable<(int Entry, int GameTo, int Many)> queues) =>
        ("shqueuesj " + string.Join(' ', queues.Select(q => $"{q.Entry} {q.GameTo} {q.Many}"))).TrimEnd();

    public static string Waiting(int entry, int gameTo, int many, bool jokers = false) => $"shwaiting {entry} {gameTo} {many}{JokersWord(jokers)}";

    /// <summary>
    /// Without jokers the line has three words; with the word "jokers" at the end it has four. A
    /// four-word line ending in anything else is refused.
    /// </summary>
    public static bool IsSit(string line, out int entry, out int gameTo, out bool jokers)
    {
        entry = gameTo = 0;
        jokers = false;
        var w = Words(line);
        if (w.Length == 4 && w[3] == JokersSaid)
        {
            jokers = true;
        }
        else if (w.Length != 3)
        {
            return false;
        }

        // Entry must be non-negative. The length must be one of ShelemRules.Lengths.
        return w[0] == "shsit" && Int(w[1], out entry) && entry >= 0
            && Int(w[2], out gameTo) && ShelemRules.Lengths.Contains(gameTo);
    }

    /// <summary>
    /// Only the head is required. A bare "shrooms" returns true with no prices.
    /// </summary>
    public static bool IsRooms(string line, out int[] prices)
    {
        prices = [];
        var w = Words(line);
        if (w.Length < 1 || w[0] != "shrooms")
        {
            return false;
        }

        // Bad words are dropped, not fatal. "shrooms 10 x -5 20" gives [10, 20].
        prices = w.Skip(1).Select(word => Int(word, out var value) ? value : -1).Where(price => price >= 0).ToArray();
        return true;
    }

    public static bool IsQueues(string line, out (int Entry, int GameTo, int Many)[] queues) =>
        IsQueues(line, "shqueues", out queues);

    public static bool IsJokerQueues(string line, out (int Entry, int GameTo, int Many)[] queues) =>
        IsQueues(line, "shqueuesj", out queues);

    /// <summary>
    /// Words are read in threes after the head. A triple with any non-number is skipped, and one or
    /// two leftover words at the end are ignored.
    /// </summary>
    private static bool IsQueues(string line, string word, out (int Entry, int GameTo, int Many)[] queues)
    {
        queues = [];
        var w = Words(line);
        if (w.Length < 1 || w[0] != word)
        {
            return false;
        }

        var out_ = new List<(int, int, int)>();
        // For "shqueues 10 500 3 20 1000", the pass at 1 reads (10, 500, 3). At 4 the test 6 < 6
        // fails, so the trailing pair is dropped.
        for (var at = 1; at + 2 < w.Length; at += 3)
        {
            if (Int(w[at], out var entry) && Int(w[at + 1], out var gameTo) && Int(w[at + 2], out var many))
            {
                out_.Add((entry, gameTo, many));
            }
        }

        queues = out_.ToArray();
        return true;
    }

    /// <summary>
    /// The word counts and jokers word work as in IsSit. None of the three numbers is range-checked
    /// here.
    /// </summary>
    public static bool IsWaiting(string line, out int entry, out int gameTo, out int many, out bool jokers)
    {
        many = gameTo = entry = 0;
        jokers = false;
        var w = Words(line);
        if (w.Length == 5 && w[4] == JokersSaid)
        {
            jokers = true;
        }
        else if (w.Length != 4)
        {
            return false;
        }

        return w[0] == "shwaiting" && Int(w[1], out entry) && Int(w[2], out gameTo) && Int(w[3], out many);
    }

    /// <summary>The players of the best games</summary>
    public static string Top(int past = 0) => $"shtop {past}";

    /// <summary>The players that are ranked, and the rows of that page</summary>
    public static string Topped(int ranked, int rows) => $"shtopped {ranked} {rows}";

    /// <summary>One player of the page; the name travels packed</summary>
    public static string Row(int place, int farr, int games, int won, string name) =>
        $"shrow {place} {farr} {games} {won} {Pack(name)}";

    /// <summary>The speaker's own place</summary>
    public static string Mine(int place, int farr, int games, int won) => $"shmine {place} {farr} {games} {won}";

    /// <summary>What a closed game came to and what it is worth now</summary>
    public static string Farr(int before, int after) => $"shfarr {before} {after}";

    public static bool IsTop(string line, out int past)
    {
        past = 0;
        // A negative page offset is refused.
        return Words(line) is ["shtop", { } word] && Int(word, out past) && past >= 0;
    }

    public static string Throw(int at, string thing) => $"shthrow {at} {thing}";

    /// <summary>
    /// The target number is not range-checked. Only the thing must be a token.
    /// </summary>
    public static bool IsThrow(string line, out int at, out string thing)
    {
        at = -1;
        thing = string.Empty;
        if (Words(line) is not ["shthrow", { } who, { } what] || !Int(who, out at) || !IsToken(what))
        {
            return false;
        }

        thing = what;
        return true;
    }

    public static string Threw(int seat, int at, string thing) => $"shthrew {seat} {at} {thing}";

    // Words said over the table
    public static string Say(string token) => $"shsay {token}";

    /// <summary>
    /// A failed match leaves token empty. IsToken never accepts an empty word, so length zero means
    /// false.
    /// </summary>
    public static bool IsSay(string line, out string token)
    {
        token = Words(line) is ["shsay", { } who] && IsToken(who) ? who : string.Empty;
        return token.Length > 0;
    }

    public static string Said(int seat, string token) => $"shsaid {seat} {token}";

    /// <summary>
    /// Seat and target both must parse, but neither is range-checked here.
    /// </summary>
    public static bool IsThrew(string line, out int seat, out int at, out string thing)
    {
        seat = at = -1;
        thing = string.Empty;
        if (Words(line) is not ["shthrew", { } who, { } to, { } what] || !Int(who, out seat) || !Int(to, out at) || !IsToken(what))
        {
            return false;
        }

        thing = what;
        return true;
    }

    /// <summary>
    /// The seat only has to parse. The token must pass IsToken.
    /// </summary>
    public static bool IsSaid(string line, out int seat, out string token)
    {
        seat = -1;
        token = string.Empty;
        if (Words(line) is not ["shsaid", { } who, { } what] || !Int(who, out seat) || !IsToken(what))
        {
            return false;
        }

        token = what;
        return true;
    }

    /// <summary>Up for this, in order. An empty list takes it back off.</summary>
    public static string Lift(IEnumerable<int> at) =>
        ("shlift " + string.Join(' ', at)).TrimEnd();

    /// <summary>
    /// A bare "shlift" passes with an empty array, which is how a lift is taken back.
    /// </summary>
    public static bool IsLift(string line, out int[] at)
    {
        var w = Words(line);
        at = [];
        return w.Length >= 1 && w[0] == "shlift" && ReadPlaces(w, 1, out at);
    }

    /// <summary>
    /// Everything worth putting up for this hand, in the order it was hit on: hand sorted as the cards are
    /// shown, indexes against that sort.
    /// </summary>
    public static IEnumerable<string> Picking(IReadOnlyList<Card> hand, IReadOnlyList<Card> four)
    {
        // The hand is sorted with Card's own ordering, so indexes match the order the cards are
        // shown in.
        var shown = hand.OrderBy(card => card).ToList();
        var at = new List<int>();
        foreach (var card in four)
        {
            // A card in four that is not in the hand is skipped and adds no line.
            var place = shown.IndexOf(card);
            if (place < 0)
            {
                continue;
            }

            at.Add(place);
            // Each step yields the list so far. If four holds the cards at sorted places 2 and 0,
            // the lines are "shlift 2" and then "shlift 2 0".
            yield return Lift(at);
        }
    }

    /// <summary>
    /// TrimEnd gives "shlifted 1" when there are no places.
    /// </summary>
    public static string Lifted(int seat, IEnumerable<int> at) =>
        $"shlifted {seat} {string.Join(' ', at)}".TrimEnd();

    public static bool IsLifted(string line, out int seat, out int[] at)
    {
        var w = Words(line);
        at = [];
        seat = -1;
        return w.Length >= 2 && w[0] == "shlifted" && Int(w[1], out seat) && seat is >= 0 and < 4
            && ReadPlaces(w, 2, out at);
    }

    // At most six places, each inside the hand and none twice
    private static bool ReadPlaces(string[] words, int from, out int[] at)
    {
        // Places run from 0 to 17. "shlift 3 3" fails on the repeat, and seven places fail on the
        // count. Zero places succeed with an empty array.
        at = [];
        if (words.Length - from > 6)
        {
            return false;
        }

        var out_ = new int[words.Length - from];
        for (var n = from; n < words.Length; n++)
        {
            if (!Int(words[n], out out_[n - from]) || out_[n - from] is < 0 or >= 18)
            {
                return false;
            }
        }

        // Distinct shrinks the count only when some place appears twice.
        if (out_.Distinct().Count() != out_.Length)
        {
            return false;
        }

        at = out_;
        return true;
    }

    // The pile as it was dropped: the track it went on, where across the screen it came down,
    // how far down it came, and the turns it was left at.
    public static string Pile(int index, int across, int down, int turns) =>
        $"shpile {index} {Thousandths(across)} {Thousandths(down)} {Quarters(turns)}";

    /// <summary>
    /// "shpile" carries two forms told apart by count: five words is a drop, and three words is a
    /// turn read by IsPileTurn.
    /// </summary>
    public static bool IsPile(string line, out int index, out int across, out int down, out int turns)
    {
        var w = Words(line);
        index = across = down = turns = 0;
        return w.Length == 5 && w[0] == "shpile" && ReadPile(w, 1, out index, out across, out down, out turns);
    }

    // A pile already started that is being turned: the track it sat on and the turns it was left at
    public static string PileTurn(int index, int turns) => $"shpile {index} {Quarters(turns)}";

    public static bool IsPileTurn(string line, out int index, out int turns)
    {
        var w = Words(line);
        index = turns = 0;
        // Index must be 0 to 12 and turns 0 to 3.
        return w.Length == 3 && w[0] == "shpile" && ReadTurn(w, 1, out index, out turns);
    }

    // The same pile, from a seat
    public static string Piled(int seat, int index, int across, int down, int turns) =>
        $"shpiled {seat} {index} {Thousandths(across)} {Thousandths(down)} {Quarters(turns)}";

    public static bool IsPiled(string line, out int seat, out int index, out int across, out int down, out int turns)
    {
        var w = Words(line);
        index = across = down = turns = seat = 0;
        // Six words: the seat, then the same four fields IsPile reads.
        return w.Length == 6 && w[0] == "shpiled" && ReadSeat(w[1], out seat)
            && ReadPile(w, 2, out index, out across, out down, out turns);
    }

    // A turned pile, from a seat
    public static string PiledTurn(int seat, int index, int turns) =>
        $"shpiled {seat} {index} {Quarters(turns)}";

    public static bool IsPiledTurn(string line, out int seat, out int index, out int turns)
    {
        var w = Words(line);
        index = turns = seat = 0;
        // Four words: the seat, index and turns.
        return w.Length == 4 && w[0] == "shpiled" && ReadSeat(w[1], out seat) && ReadTurn(w, 2, out index, out turns);
    }

    // A pile pushed along: where it ends up, in thousandths of the screen, and its turns in quarters.
    public static string Shove(int index, int across, int down, int turns) =>
        $"shshove {index} {Thousandths(across)} {Thousandths(down)} {Quarters(turns)}";

    public static bool IsShove(string line, out int index, out int across, out int down, out int turns)
    {
        var w = Words(line);
        index = across = down = turns = 0;
        // Same fields and limits as IsPile, under its own head.
        return w.Length == 5 && w[0] == "shshove" && ReadPile(w, 1, out index, out across, out down, out turns);
    }

    public static string Shoved(int seat, int index, int across, int down, int turns) =>
        $"shshoved {seat} {index} {Thousandths(across)} {Thousandths(down)} {Quarters(turns)}";

    public static bool IsShoved(string line, out int seat, out int index, out int across, out int down, out int turns)
    {
        var w = Words(line);
        index = across = down = turns = seat = 0;
        return w.Length == 6 && w[0] == "shshoved" && ReadSeat(w[1], out seat)
            && ReadPile(w, 2, out index, out across, out down, out turns);
    }

    /// <summary>
    /// The value is clamped to 0 to 1000, so 1200 is sent as 1000 and -5 as 0. ReadPile accepts
    /// exactly that range.
    /// </summary>
    private static int Thousandths(int share) => Math.Clamp(share, 0, 1000);

    /// <summary>
    /// The value wraps into 0 to 3 even when negative. For -1, C# gives -1 % 4 = -1, then +4 = 3,
    /// then % 4 = 3. For 5 the result is 1.
    /// </summary>
    private static int Quarters(int turns) => ((turns % 4) + 4) % 4;

    private static bool ReadSeat(string word, out int seat) => Int(word, out seat) && seat is >= 0 and < 4;

    // Track, across, down, turns, in that order
    private static bool ReadPile(string[] words, int from, out int index, out int across, out int down, out int turns)
    {
        across = down = 0;
        // Index and turns sit three words apart on the line. Putting them in a two-word array lets
        // ReadTurn read them as a pair. Callers check the length first, so from + 3 is always in
        // range.
        return ReadTurn(new[] { words[from], words[from + 3] }, 0, out index, out turns)
            && Int(words[from + 1], out across) && across is >= 0 and <= 1000
            && Int(words[from + 2], out down) && down is >= 0 and <= 1000;
    }

    private static bool ReadTurn(string[] words, int from, out int index, out int turns)
    {
        turns = 0;
        // The index must be below MostPiles, and turns must already be wrapped into 0 to 3.
        return Int(words[from], out index) && index is >= 0 and < MostPiles
            && Int(words[from + 1], out turns) && turns is >= 0 and <= 3;
    }

    // A token sent as a word. Nothing here knows what any of them mean, only what form they are in:
    // short, lower-case letters, digits and dashes
    private static bool IsToken(string word) =>
        word.Length is > 0 and <= 24 && word.All(letter => letter is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');

    /// <summary>
    /// The face is written as given. Only IsFace checks its form.
    /// </summary>
    public static string Face(int seat, string face) => $"shface {seat} {face}";

    /// <summary>The face a seat shows</summary>
    public static bool IsFace(string line, out int seat, out string face)
    {
        seat = -1;
        face = string.Empty;
        // The seat only has to parse. The face name must pass IsToken.
        if (Words(line) is not ["shface", { } who, { } what] || !Int(who, out seat) || !IsFaceName(what))
        {
            return false;
        }

        face = what;
        return true;
    }

    /// <summary>
    /// A face name: short, and in the same form as every token.
    /// </summary>
    public static bool IsFaceName(string word) => IsToken(word);


    /// <summary>
    /// TrimEnd leaves "shworn 2" when there are no words.
    /// </summary>
    public static string Worn(int seat, IEnumerable<string> words) =>
        ("shworn " + seat.ToString(CultureInfo.InvariantCulture) + " " + string.Join(' ', words)).TrimEnd();

    /// <summary>Worn marks: <c>shworn seat n1 n2 ...</c>.</summary>
    public static bool IsWorn(string line, out int seat, out string[] words)
    {
        var w = Words(line);
        words = [];
        seat = -1;
        // The head and a seat that parses are all that is required.
        if (w.Length < 2 || w[0] != "shworn" || !Int(w[1], out seat))
        {
            return false;
        }

        // Every word after the seat is returned as is, possibly none.
        words = w[2..];
        return true;
    }

    /// <summary>
    /// Dresses: <c>shdress seat throne back backno deck table smoke [throneno tableno]</c>. Names here are
    /// one word each, and a missing one is <c>-</c>.
    /// </summary>
    public static string Dress(int seat, ShelemDress dress) =>
        $"shdress {seat} {Told(dress.Throne)} {Told(dress.Back)} {Told(dress.BackNo)} {Told(dress.Deck)} {Told(dress.Table)} {Told(dress.Smoke)}"
        + (dress.ThroneNo is not null || dress.TableNo is not null
            ? $" {Told(dress.ThroneNo)} {Told(dress.TableNo)}"
            : "");

    /// <summary>
    /// After the seat, the reader never fails. Names and numbers that do not parse just become
    /// empty or null.
    /// </summary>
    public static bool IsDress(string line, out int seat, out ShelemDress dress)
    {
        seat = -1;
        // On failure, dress falls back to ShelemDress.Everybodys.
        dress = ShelemDress.Everybodys;
        var w = Words(line);
        if (w.Length is not (8 or 10) || w[0] != "shdress" || !Int(w[1], out seat))
        {
            return false;
        }

        var throne = Heard(w[2]);
        var back = Heard(w[3]);
        var backNo = HeardNo(w[4]);
        var deck = Heard(w[5]);
        var table = Heard(w[6]);
        var smoke = HeardNo(w[7]);
        // The last two numbers appear only in the ten-word form. Dress writes both, with "-" for
        // the missing one, as soon as either is set.
        var throneNo = w.Length == 10 ? HeardNo(w[8]) : null;
        var tableNo = w.Length == 10 ? HeardNo(w[9]) : null;
        dress = new ShelemDress(throne, back, backNo, deck, table, smoke, throneNo, tableNo);
        return true;
    }

    /// <summary>
    /// A blank name, or one with a space, would shift every later word, so it is sent as "-".
    /// </summary>
    private static string Told(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Contains(' ') ? "-" : name;

    /// <summary>
    /// A missing number is written as "-". HeardNo reads "-" back as null because it does not
    /// parse.
    /// </summary>
    private static string Told(int? number) => number is { } n ? n.ToString(CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// "-" comes back as an empty string, not null.
    /// </summary>
    private static string Heard(string word) => word == "-" ? "" : word;

    private static int? HeardNo(string word) => Int(word, out var n) ? n : null;

    // The request for the list of finished games: "cups shelem"
    public static bool IsCupsKnowing(string line)
    {
        // Exactly the two words. Extra spaces between them still match, because Words drops empty
        // entries.
        var w = Words(line);
        return w is ["cups", "shelem"];
    }

    public static string Cup(long id) => "shcup " + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>The same count as a live one would be told it, from the end of a finished game's record rather than a running one's</summary>
    public static string CupTo(long id, int gameTo, int finalTo, bool jokers = false) =>
        $"shcupto {id.ToString(CultureInfo.InvariantCulture)} {gameTo.ToString(CultureInfo.InvariantCulture)} "
        + $"{finalTo.ToString(CultureInfo.InvariantCulture)}{JokersWord(jokers)}";

    /// <summary>
    /// The jokers word works as in IsSit, with four words plain or five with jokers. The id is read
    /// as a long, and the two counts are not range-checked.
    /// </summary>
    public static bool IsCupTo(string line, out long id, out int gameTo, out int finalTo, out bool jokers)
    {
        id = 0;
        gameTo = finalTo = 0;
        jokers = false;
        var w = Words(line);
        if (w.Length == 5 && w[4] == JokersSaid)
        {
            jokers = true;
        }
        else if (w.Length != 4)
        {
            return false;
        }

        return w[0] == "shcupto"
            && long.TryParse(w[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
            && Int(w[2], out gameTo) && Int(w[3], out finalTo);
    }

    /// <summary>A look at one game: "shcup <id>"</summary>
    public static bool IsCup(string line, out long id)
    {
        id = 0;
        // Exactly two words, with an id that parses as a long.
        return Words(line) is [var head, { } identity] && head == "shcup"
            && long.TryParse(identity, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
    }

    /// <summary>Anything spoken in the Shelem dialect</summary>
    public static bool IsShelem(string line) =>
        line.StartsWith("sh", StringComparison.Ordinal) && Words(line)[0] is
            "shchair" or "shgame" or "shdraw" or "shorder" or "shseat" or "shnames" or "shface" or "shseal" or "shdeal" or "shhand" or "shturn" or "shbid" or "shpass" or "shredeal"
            or "shwon" or "shwidow" or "shlaiddown" or "shlaid" or "shplay" or "shover" or "shopen" or "shend" or "shgone" or "shback" or "shno"
            or "shmove" or "shcatchup" or "shcaughtup" or "shsitout" or "shsitin" or "shsatin"
            or "shrooms" or "shsit" or "shqueues" or "shqueuesj" or "shwaiting" or "shtop" or "shtopped" or "shrow" or "shmine" or "shfarr"
            or "shthrow" or "shthrew" or "shsay" or "shsaid" or "shdress" or "shworn" or "shcup" or "shcupto" or "shlift" or "shlifted"
            or "shpile" or "shpiled" or "shshove" or "shshoved" or "shearly" or "shrun" or "shsquare" or "shearlyrule" or "shcame" or "shran" or "shsquared";

    /// <summary>
    /// Splits on the space character only. Runs of spaces collapse and an empty line gives an empty
    /// array. IsShelem reads [0] only after its StartsWith check, so the array is never empty
    /// there.
    /// </summary>
    public static string[] Words(string line) =>
        line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// NumberStyles.Integer allows a leading sign and surrounding white space. A value outside
    /// int's range returns false.
    /// </summary>
    public static bool Int(string word, out int value) =>
        int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Each card is written with its ToString. No cards gives an empty string.
    /// </summary>
    public static string Cards(IEnumerable<Card> cards) =>
        string.Join(' ', cards);

    // What a lay means travels as a word
    public static string CallWord(Call call) => call switch
    {
        Call.Saras => "saras",
        Call.Naras => "naras",
        Call.TakNaras => "tak",
        _ => "hokm",
    };

    /// <summary>
    /// Unknown words also set Hokm, so only the bool tells "hokm" apart from a bad word.
    /// </summary>
    public static bool TryCall(string word, out Call call)
    {
        call = word switch { "saras" => Call.Saras, "naras" => Call.Naras, "tak" => Call.TakNaras, _ => Call.Hokm };
        return word is "hokm" or "saras" or "naras" or "tak";
    }

    /// <summary>
    /// Only one letter is accepted, in either case: "h" and "H" both mean Hearts.
    /// </summary>
    public static bool TrySuit(string word, out Suit suit)
    {
        suit = default;
        if (word.Length != 1)
        {
            return false;
        }

        switch (char.ToUpperInvariant(word[0]))
        {
            case 'C': suit = Suit.Clubs; return true;
            case 'D': suit = Suit.Diamonds; return true;
            case 'H': suit = Suit.Hearts; return true;
            case 'S': suit = Suit.Spades; return true;
            default: return false;
        }
    }

    /// <summary>
    /// All or nothing: the first bad word empties cards and fails. No words at all succeed with an
    /// empty array.
    /// </summary>
    public static bool TryCards(IEnumerable<string> words, out Card[] cards)
    {
        var out_ = new List<Card>();
        foreach (var word in words)
        {
            if (!Card.TryParse(word, out var card))
            {
                cards = [];
                return false;
            }

            out_.Add(card);
        }

        cards = out_.ToArray();
        return true;
    }

    // A name may hold spaces, and every message's words are whitespace-split, so the name travels packed
    public static string Pack(string name) => Convert.ToBase64String(Encoding.UTF8.GetBytes(name));

    /// <summary>
    /// The reverse of Pack.
    /// </summary>
    public static string Unpack(string word)
    {
        try
        {
            // Bytes that are not valid UTF-8 do not throw. Encoding.UTF8 substitutes replacement
            // characters.
            return Encoding.UTF8.GetString(Convert.FromBase64String(word));
        }
        catch (FormatException)
        {
            // A word that is not valid Base64 comes back as an empty name.
            return string.Empty;
        }
    }
}
