using System.Globalization;
using System.Text;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Net;

/// <summary>
/// The Haft Khabis wire: one line is one event, its words split on spaces, the first word starting
/// with "k". A name is packed as base64, so it carries no space.
/// </summary>
public static class KhabisLines
{
    private const string Nothing = "-";

    public static string Chair(int chair) => $"kchair {chair}";

    /// <summary>The game's terms: how many play and how many hands win.</summary>
    public static string Game(KhabisRules rules) => $"kgame {rules.Players} {rules.HandsToWin}";

    /// <summary>The seating draw's flips, a chair and a card each.</summary>
    public static string Draw(KhabisDraw draw) => "kdraw " + string.Join(' ', draw.Flips.Select(flip => $"{flip.Chair} {flip.Card}"));

    /// <summary>Which chair sits at each seat.</summary>
    public static string Order(KhabisDraw draw) => "korder " + string.Join(' ', draw.Order);

    public static string Seat(int seat) => $"kseat {seat}";

    public static string Names(IEnumerable<string> names) => "knames " + string.Join(' ', names.Select(Pack));

    /// <summary>The fingerprints of a hand's numbers, sent before it is dealt.</summary>
    public static string Seal(int hand, IEnumerable<string> fingerprints) => $"kseal {hand} {string.Join(' ', fingerprints)}";

    /// <summary>Which hand, who dealt it and the card turned up.</summary>
    public static string Deal(int hand, int dealer, Card up) => $"kdeal {hand} {dealer} {up}";

    /// <summary>The khabises turned up and put back before the pile could start.</summary>
    public static string Returned(IReadOnlyList<Card> cards) => ("kret " + Cards(cards)).TrimEnd();

    public static string Hand(IReadOnlyList<Card> hand) => ("khand " + Cards(hand)).TrimEnd();

    /// <summary>Whose turn it is and the seconds on the clock.</summary>
    public static string Turn(int seat, int seconds) => $"kturn {seat} {seconds}";

    /// <summary>A card played, and the suit a jack named, if it named one.</summary>
    public static string Play(int seat, Card card, Suit? names) =>
        names is { } suit ? $"kplay {seat} {card} {Card.SuitLetter(suit)}" : $"kplay {seat} {card}";

    /// <summary>Who drew, how many, whether the pile went back into the stock, and whether the draw passed.</summary>
    public static string Drew(int seat, int count, bool reshuffled, bool passed) => $"kdrew {seat} {count} {Bit(reshuffled)} {Bit(passed)}";

    /// <summary>The cards drawn, told only to the chair that drew them.</summary>
    public static string Got(IReadOnlyList<Card> cards) => ("kgot " + Cards(cards)).TrimEnd();

    public static string Pass(int seat) => $"kpass {seat}";

    /// <summary>The seat that must say tak, and the seconds it has.</summary>
    public static string Owes(int seat, int seconds) => $"kowes {seat} {seconds}";

    /// <summary>A tak said.</summary>
    public static string Tak(int seat) => $"ktak {seat}";

    /// <summary>A missed tak fined: the seat, the cards it drew, whether the pile went back.</summary>
    public static string Fine(int seat, int count, bool reshuffled) => $"kfine {seat} {count} {Bit(reshuffled)}";

    /// <summary>A false press rebuked: the seat, the cards it drew, whether the pile went back.</summary>
    public static string False(int seat, int count, bool reshuffled) => $"kfalse {seat} {count} {Bit(reshuffled)}";

    /// <summary>A hand over: its number, its winner and the cards each seat was left holding.</summary>
    public static string Over(HandResult hand) => $"kover {hand.Number} {hand.Winner} {string.Join(' ', hand.CardsLeft)}".TrimEnd();

    public static string Open(int hand, IEnumerable<string> numbers) => $"kopen {hand} {string.Join(' ', numbers)}";

    /// <summary>The game's winner, then each seat's hands won.</summary>
    public static string End(int winner, IEnumerable<int> wins) => $"kend {winner} {string.Join(' ', wins)}".TrimEnd();

    public static string Gone(int seat) => $"kgone {seat}";
    public static string Back(int seat) => $"kback {seat}";
    public static string SatOut(int seat) => $"ksitout {seat}";
    public static string SatIn(int seat) => $"ksatin {seat}";
    public static string No(string reason) => "kno " + reason;

    /// <summary>A chair's move, as it sends it: a card (with the suit a jack names), a draw or a pass.</summary>
    public static string MoveLine(Move move) => move.Kind switch
    {
        MoveKind.Draw => "kmove draw",
        MoveKind.Pass => "kmove pass",
        _ => move.Names is { } suit ? $"kmove {move.Card} {Card.SuitLetter(suit)}" : $"kmove {move.Card}",
    };

    public static bool IsMove(string line, out Move move)
    {
        move = Move.Pass;
        switch (Words(line))
        {
            case ["kmove", "pass"]:
                return true;
            case ["kmove", "draw"]:
                move = Move.Draw;
                return true;
            case ["kmove", var word] when Card.TryParse(word, out var card):
                move = Move.Play(card);
                return true;
            case ["kmove", var word, var letter] when Card.TryParse(word, out var card) && TrySuit(letter, out var suit):
                move = Move.Play(card, suit);
                return true;
            default:
                return false;
        }
    }

    public static string Throw(int at, string thing) => $"kthrow {at} {thing}";

    public static bool IsThrow(string line, out int at, out string thing)
    {
        at = -1;
        thing = string.Empty;
        if (Words(line) is not ["kthrow", var who, var what] || !Int(who, out at) || !IsToken(what)) return false;
        thing = what;
        return true;
    }

    public static string Threw(int seat, int at, string thing) => $"kthrew {seat} {at} {thing}";

    public static bool IsThrew(string line, out int seat, out int at, out string thing)
    {
        seat = at = -1;
        thing = string.Empty;
        if (Words(line) is not ["kthrew", var who, var to, var what] || !Int(who, out seat) || !Int(to, out at) || !IsToken(what)) return false;
        thing = what;
        return true;
    }

    public static string Say(string token) => $"ksay {token}";

    public static bool IsSay(string line, out string token)
    {
        token = Words(line) is ["ksay", var word] && IsToken(word) ? word : string.Empty;
        return token.Length > 0;
    }

    public static string Said(int seat, string token) => $"ksaid {seat} {token}";

    public static bool IsSaid(string line, out int seat, out string token)
    {
        seat = -1;
        token = string.Empty;
        if (Words(line) is not ["ksaid", var who, var what] || !Int(who, out seat) || !IsToken(what)) return false;
        token = what;
        return true;
    }

    public static string Face(int seat, string face) => $"kface {seat} {face}";

    public static bool IsFace(string line, out int seat, out string face)
    {
        seat = -1;
        face = string.Empty;
        if (Words(line) is not ["kface", var who, var what] || !Int(who, out seat) || !IsFaceName(what)) return false;
        face = what;
        return true;
    }

    public static bool IsFaceName(string word) => IsToken(word);

    /// <summary>
    /// Dresses: <c>kdress seat throne back backno deck table smoke [throneno tableno]</c>. A missing
    /// name or number goes as "-".
    /// </summary>
    public static string Dress(int seat, KhabisDress dress) =>
        $"kdress {seat} {Told(dress.Throne)} {Told(dress.Back)} {Told(dress.BackNo)} {Told(dress.Deck)} {Told(dress.Table)} {Told(dress.Smoke)}"
        + (dress.ThroneNo is not null || dress.TableNo is not null ? $" {Told(dress.ThroneNo)} {Told(dress.TableNo)}" : "");

    public static bool IsDress(string line, out int seat, out KhabisDress dress)
    {
        seat = -1;
        dress = KhabisDress.Everybodys;
        var w = Words(line);
        if (w.Length is not (8 or 10) || w[0] != "kdress" || !Int(w[1], out seat)) return false;
        var wide = w.Length == 10;
        dress = new KhabisDress(Heard(w[2]), Heard(w[3]), HeardNo(w[4]), Heard(w[5]), Heard(w[6]), HeardNo(w[7]),
            wide ? HeardNo(w[8]) : null, wide ? HeardNo(w[9]) : null);
        return true;
    }

    private static string Told(string name) => string.IsNullOrWhiteSpace(name) || name.Contains(' ') ? Nothing : name;
    private static string Told(int? number) => number is { } n ? n.ToString(CultureInfo.InvariantCulture) : Nothing;
    private static string Heard(string word) => word == Nothing ? string.Empty : word;
    private static int? HeardNo(string word) => Int(word, out var n) ? n : null;

    // The house's lines: rooms, queues, the ladder, cups.
    public static string Sit(int entry, int players, int hands) => $"ksit {entry} {players} {hands}";

    public static bool IsRooms(string line, out int[] prices)
    {
        prices = [];
        var w = Words(line);
        if (w.Length < 1 || w[0] != "krooms") return false;
        prices = w.Skip(1).Select(word => Int(word, out var price) ? price : -1).Where(price => price >= 0).ToArray();
        return true;
    }

    /// <summary>Who waits at which table: <c>kqueues entry players hands many ...</c>.</summary>
    public static bool IsQueues(string line, out (int Entry, int Players, int Hands, int Many)[] queues)
    {
        queues = [];
        var w = Words(line);
        if (w.Length < 1 || w[0] != "kqueues") return false;
        var listed = new List<(int, int, int, int)>();
        for (var at = 1; at + 3 < w.Length; at += 4)
            if (Int(w[at], out var entry) && Int(w[at + 1], out var players) && Int(w[at + 2], out var hands) && Int(w[at + 3], out var many))
                listed.Add((entry, players, hands, many));
        queues = listed.ToArray();
        return true;
    }

    public static bool IsWaiting(string line, out int entry, out int players, out int hands, out int many)
    {
        entry = players = hands = many = 0;
        return Words(line) is ["kwaiting", var e, var p, var h, var m]
            && Int(e, out entry) && Int(p, out players) && Int(h, out hands) && Int(m, out many);
    }

    public static bool IsCup(string line, out long id)
    {
        id = 0;
        return Words(line) is ["kcup", var word] && long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
    }

    public static string Top(int past = 0) => $"ktop {past}";
    public static string Topped(int ranked, int rows) => $"ktopped {ranked} {rows}";
    public static string Row(int place, int farr, int games, int won, string name) => $"krow {place} {farr} {games} {won} {Pack(name)}";
    public static string Mine(int place, int farr, int games, int won) => $"kmine {place} {farr} {games} {won}";

    /// <summary>A line of the game itself, as a seat hears it.</summary>
    public static bool IsKhabis(string line) =>
        line.StartsWith('k') && Words(line)[0] is
            "kchair" or "kgame" or "kdraw" or "korder" or "kseat" or "knames" or "kdress" or "kface" or "kseal" or "kdeal"
            or "kret" or "khand" or "kturn" or "kplay" or "kdrew" or "kgot" or "kpass" or "kowes" or "ktak" or "kfine"
            or "kfalse" or "kover" or "kopen" or "kend" or "kgone" or "kback" or "ksitout" or "ksatin" or "kno"
            or "kthrew" or "ksaid" or "kfarr" or "kcatchup" or "kcaughtup";

    public static string[] Words(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    public static bool Int(string word, out int value) => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    public static bool TrySuit(string word, out Suit suit)
    {
        suit = default;
        if (word.Length != 1) return false;
        switch (char.ToUpperInvariant(word[0]))
        {
            case 'C': suit = Suit.Clubs; return true;
            case 'D': suit = Suit.Diamonds; return true;
            case 'H': suit = Suit.Hearts; return true;
            case 'S': suit = Suit.Spades; return true;
            default: return false;
        }
    }

    public static bool TryCards(IEnumerable<string> words, out Card[] cards)
    {
        var read = new List<Card>();
        foreach (var word in words)
        {
            if (!Card.TryParse(word, out var card))
            {
                cards = [];
                return false;
            }
            read.Add(card);
        }
        cards = read.ToArray();
        return true;
    }

    private static string Pack(string name) => Convert.ToBase64String(Encoding.UTF8.GetBytes(name));

    public static string Unpack(string word)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(word));
        }
        catch (FormatException)
        {
            // A word that is not base64 becomes an empty name rather than throwing out of the reader.
            return string.Empty;
        }
    }

    private static string Cards(IEnumerable<Card> cards) => string.Join(' ', cards);
    private static string Bit(bool on) => on ? "1" : "0";

    private static bool IsToken(string word) =>
        word.Length is > 0 and <= 24 && word.All(letter => letter is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
