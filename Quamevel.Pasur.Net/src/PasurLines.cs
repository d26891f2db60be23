/*
 * Builds and reads the one-line text events of a Pasur game, where each event starts with a
 * keyword followed by space-separated words. The builders return strings, and each parser splits a
 * line with Words, checks the keyword and the word count, and reads numbers with the invariant
 * culture. On a mismatch a parser returns false and leaves its out values at their defaults.
 * IsPasur sorts incoming lines by their first word. Nothing is stored between calls.
 */
using System.Globalization;
using System.Text;
using Quamevel.Cards;
using Quamevel.Pasur.Core;
namespace Quamevel.Pasur.Net;
/// <summary>The line format of the game: one line is one event, its words split on spaces. A name
/// is packed as base64, so it carries no space.</summary>
public static class PasurLines
{
    /// <summary>
    /// CaughtUp and SitIn are matched as whole first words in IsPasur, while CupsKnowing is a
    /// two-word line that IsCupsKnowing recognises.
    /// </summary>
    public const string CaughtUp = "pcaughtup";
    public const string SitIn = "psitin";
    public const string CupsKnowing = "cups pasur";
    /// <summary>
    /// Marks an absent or unusable slot in a dress line, so every slot still takes exactly one word
    /// and the word positions stay fixed for IsDress.
    /// </summary>
    private const string Nothing = "-";
    public static string Seat(int seat) => $"pseat {seat}";
    public static string Game(PasurRules rules, int dealer) => $"pgame {rules.Players} {rules.Target} {dealer}";
    /// <summary>
    /// Each flip becomes two words, the seat and then the card, so two flips give "pdraw 0 c1 1
    /// c2". TryDraw reads these words back in the same pairs.
    /// </summary>
    public static string Draw(PasurDraw draw) => "pdraw " + string.Join(' ', draw.Flips.Select(flip => $"{flip.Seat} {flip.Card}"));
    /// <summary>
    /// Each name is packed first, so a name that contains spaces still counts as a single word.
    /// </summary>
    public static string Names(IEnumerable<string> names) => "pnames " + string.Join(' ', names.Select(Pack));
    public static string Seal(int round, IEnumerable<string> fingerprints) => $"pseal {round} {string.Join(' ', fingerprints)}";
    /// <summary>
    /// TrimEnd drops the space left behind when the floor is empty, so round 3 with dealer 1
    /// becomes "pdeal 3 1" rather than "pdeal 3 1 ".
    /// </summary>
    public static string Deal(int round, int dealer, IEnumerable<Card> floor) => $"pdeal {round} {dealer} {Cards(floor)}".TrimEnd();
    public static string Jacks(IEnumerable<Card> returned) => ("pjack " + Cards(returned)).TrimEnd();
    public static string Hand(IEnumerable<Card> hand) => ("phand " + Cards(hand)).TrimEnd();
    /// <summary>Whose turn it is and the seconds on the clock.</summary>
    public static string Turn(int seat, int seconds) => $"pturn {seat} {seconds}";
    /// <summary>A player's throw and the cards they won with.</summary>
    public static string Play(int seat, Move move) => $"pplay {seat} {move.Card} {Cards(move.Taken)}".TrimEnd();
    /// <summary>
    /// Same layout as Play without the seat; IsTake reads it back.
    /// </summary>
    public static string Take(Move move) => $"ptake {move.Card} {Cards(move.Taken)}".TrimEnd();
    public static string Round(int round, int us, int them) => $"pround {round} {us} {them}";
    public static string Open(int round, IEnumerable<string> numbers) => $"popen {round} {string.Join(' ', numbers)}";
    public static string Over(int winner, int us, int them) => $"pover {winner} {us} {them}";
    public static string Gone(int seat) => $"pgone {seat}";
    public static string Back(int seat) => $"pback {seat}";
    public static string No(string reason) => "pno " + reason;
    public static string Catchup(int many) => $"pcatchup {many}";
    public static string SatOut(int seat) => $"psitout {seat}";
    public static string SatIn(int seat) => $"psatin {seat}";
    /// <summary>
    /// The trailing space in each prefix means a bare "pthrew" or "psaid" with no words after it
    /// does not match.
    /// </summary>
    public static bool Passing(string line) => line.StartsWith("pthrew ", StringComparison.Ordinal) || line.StartsWith("psaid ", StringComparison.Ordinal);

    public static string Rooms(IEnumerable<int> prices) => ("prooms " + string.Join(' ', prices)).TrimEnd();
    public static string Sit(int entry) => $"psit {entry}";
    public static string Queues(IEnumerable<(int Entry, int Many)> queues) => ("pqueues " + string.Join(' ', queues.Select(queue => $"{queue.Entry} {queue.Many}"))).TrimEnd();
    public static string Waiting(int entry, int many) => $"pwaiting {entry} {many}";
    /// <summary>
    /// Needs exactly two words and a non-negative entry, so "psit -1" and "psit 2 x" both fail.
    /// </summary>
    public static bool IsSit(string line, out int entry)
    {
        entry = 0;
        var words = Words(line);
        return words.Length == 2 && words[0] == "psit" && Int(words[1], out entry) && entry >= 0;
    }
    /// <summary>
    /// Any line whose first word is prooms succeeds, and words that are not integers are dropped
    /// instead of failing the line, so "prooms 5 x 10" gives [5, 10].
    /// </summary>
    public static bool IsRooms(string line, out int[] prices)
    {
        prices = [];
        var words = Words(line);
        if (words.Length < 1 || words[0] != "prooms") return false;
        var listed = new List<int>();
        foreach (var word in words.Skip(1)) if (Int(word, out var price)) listed.Add(price);
        prices = listed.ToArray();
        return true;
    }
    /// <summary>
    /// Reads entry/count pairs. A leftover odd word is ignored because the loop needs at + 1 inside
    /// the array, and a pair with a non-number is skipped.
    /// </summary>
    public static bool IsQueues(string line, out (int Entry, int Many)[] queues)
    {
        queues = [];
        var words = Words(line);
        if (words.Length < 1 || words[0] != "pqueues") return false;
        var listed = new List<(int, int)>();
        for (var at = 1; at + 1 < words.Length; at += 2)
            if (Int(words[at], out var entry) && Int(words[at + 1], out var many)) listed.Add((entry, many));
        queues = listed.ToArray();
        return true;
    }
    public static bool IsWaiting(string line, out int entry, out int many)
    {
        entry = many = 0;
        var words = Words(line);
        return words.Length == 3 && words[0] == "pwaiting" && Int(words[1], out entry) && Int(words[2], out many);
    }
    public static string Top(int past = 0) => $"ptop {past}";
    public static string Topped(int ranked, int rows) => $"ptopped {ranked} {rows}";
    public static string Row(int place, int farr, int games, int won, string name) => $"prow {place} {farr} {games} {won} {Pack(name)}";
    public static string Mine(int place, int farr, int games, int won) => $"pmine {place} {farr} {games} {won}";
    public static string Farr(int before, int after) => $"pfarr {before} {after}";
    public static string Throw(string thing) => "pthrow " + thing;
    public static bool IsThrow(string line, out string thing)
    {
        // Needs exactly two words with the second a valid token; on failure the token is empty,
        // and that emptiness is what the return value tests.
        thing = Words(line) is ["pthrow", var word] && IsToken(word) ? word : string.Empty;
        return thing.Length > 0;
    }
    public static string Threw(int seat, string thing) => "pthrew " + seat.ToString(CultureInfo.InvariantCulture) + " " + thing;
    public static bool IsThrew(string line, out int seat, out string thing)
    {
        seat = -1;
        thing = string.Empty;
        // The list pattern requires exactly three words, and the seat may be any integer,
        // including a negative one.
        if (Words(line) is not [ "pthrew", var who, var said ] || !Int(who, out seat) || !IsToken(said)) return false;
        thing = said;
        return true;
    }
    public static string Say(string token) => "psay " + token;
    public static bool IsSay(string line, out string token)
    {
        token = Words(line) is ["psay", var word] && IsToken(word) ? word : string.Empty;
        return token.Length > 0;
    }
    public static string Said(int seat, string token) => "psaid " + seat.ToString(CultureInfo.InvariantCulture) + " " + token;
    public static bool IsSaid(string line, out int seat, out string token)
    {
        seat = -1;
        token = string.Empty;
        if (Words(line) is not [ "psaid", var who, var said ] || !Int(who, out seat) || !IsToken(said)) return false;
        token = said;
        return true;
    }
    /// <summary>
    /// Accepts 1 to 24 characters drawn only from ASCII lowercase letters, digits and hyphens, so
    /// "Wave" and "a_b" are rejected.
    /// </summary>
    private static bool IsToken(string word)
        => word.Length > 0 && word.Length <= 24 && word.All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    public static bool IsCupsKnowing(string line) => Words(line) is ["cups", "pasur"];
    public static string Cup(long id) => "pcup " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsCup(string line, out long id)
    {
        id = 0;
        // NumberStyles.None allows digits only, so a sign, whitespace or any value beyond
        // long.MaxValue makes the parse fail.
        return Words(line) is ["pcup", var word] && long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }
    public static bool IsTop(string line, out int past)
    {
        past = 0;
        var words = Words(line);
        // A bare "ptop" succeeds with past 0, "ptop x" fails, and words after the second are
        // ignored.
        return words.Length >= 1 && words[0] == "ptop" && (words.Length == 1 || Int(words[1], out past));
    }
    public static bool IsPasur(string line)
    {
        // A line that starts with 'p' has a non-space first character, so Words yields at least
        // one word and the [0] below cannot go out of range. Keywords not in the list, such as
        // psay, pthrow, psit, prooms or ptop, return false.
        if (line.Length <= 1 || line[0] != 'p') return false;
        return Words(line)[0] switch
        {
            "pseat" or "pgame" or "pdraw" or "pnames" or "pseal" or "pdeal" or "pjack" or "phand" or "pturn"
                or "pplay" or "ptake" or "pround" or "popen" or "pover" or "pgone" or "pback" or "pno"
                or "pthrew" or "psaid" or "pworn" or "pcatchup" or CaughtUp or "psitout" or SitIn
                or "psatin" or "pdress" or "pface" or "pfarr" => true,
            _ => false,
        };
    }
    public static string Face(int seat, string face) => "pface " + seat.ToString(CultureInfo.InvariantCulture) + " " + face;
    public static bool IsFace(string line, out int seat, out string face)
    {
        var words = Words(line);
        face = string.Empty;
        seat = -1;
        if (words.Length != 3 || words[0] != "pface" || !Int(words[1], out seat) || !IsFaceName(words[2])) return false;
        face = words[2];
        return true;
    }
    /// <summary>
    /// Uses the same character and length rule as IsToken.
    /// </summary>
    public static bool IsFaceName(string word)
        => word.Length > 0 && word.Length <= 24 && word.All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    public static string Dress(int seat, PasurDress dress)
    {
        // Eight words go out: the keyword, the seat and six slots. Text slots go through
        // Said(string), which turns a blank name or one with a space into "-", and number slots
        // become invariant digits or "-".
        var line = string.Join(' ', "pdress", seat.ToString(CultureInfo.InvariantCulture), Said(dress.Throne), Said(dress.Back), Said(dress.BackNo), Said(dress.Deck), Said(dress.Table), Said(dress.Smoke));
        // Both optional numbers are added when either one is set, giving ten words with fixed
        // positions; ThroneNo 3 with no TableNo writes "... 3 -".
        return dress.ThroneNo.HasValue || dress.TableNo.HasValue ? $"{line} {Said(dress.ThroneNo)} {Said(dress.TableNo)}" : line;
    }
    public static bool IsDress(string line, out int seat, out PasurDress dress)
    {
        var words = Words(line);
        dress = default!;
        seat = -1;
        // Only the count, the keyword and the seat are checked. In the slots, "-" becomes an empty
        // string, and a non-number in a number slot becomes null.
        if (words.Length is not (8 or 10) || words[0] != "pdress" || !Int(words[1], out seat)) return false;
        var wide = words.Length == 10;
        dress = new PasurDress(Heard(words[2]), Heard(words[3]), HeardNo(words[4]), Heard(words[5]), Heard(words[6]), HeardNo(words[7]),
            wide ? HeardNo(words[8]) : null, wide ? HeardNo(words[9]) : null);
        return true;
    }
    private static string Said(string name) => string.IsNullOrWhiteSpace(name) || name.Contains(' ') ? Nothing : name;
    private static string Said(int? number) => number.HasValue ? number.Value.ToString(CultureInfo.InvariantCulture) : Nothing;
    private static string Heard(string word) => word == Nothing ? string.Empty : word;
    private static int? HeardNo(string word) => Int(word, out var number) ? number : null;
    /// <summary>
    /// With no words, TrimEnd removes the space after the seat.
    /// </summary>
    public static string Worn(int seat, IEnumerable<string> words) => ("pworn " + seat.ToString(CultureInfo.InvariantCulture) + " " + string.Join(' ', words)).TrimEnd();
    public static bool IsWorn(string line, out int seat, out string[] words)
    {
        var all = Words(line);
        words = [];
        seat = -1;
        if (all.Length < 2 || all[0] != "pworn" || !Int(all[1], out seat)) return false;
        // Everything after the seat; the array is empty for "pworn 2".
        words = all[2..];
        return true;
    }
    public static bool IsTake(string line, out Move move)
    {
        // On failure, the move is left as Move.Lay(default).
        move = Move.Lay(default);
        var words = Words(line);
        if (words.Length < 2 || words[0] != "ptake" || !Card.TryParse(words[1], out var card)) return false;
        // A single unreadable taken card rejects the whole line.
        if (!TryCards(words.Skip(2), out var taken)) return false;
        move = new Move(card, taken);
        return true;
    }
    public static bool IsPlay(string line, out int seat, out Move move)
    {
        seat = -1;
        move = Move.Lay(default);
        var words = Words(line);
        if (words.Length < 3 || words[0] != "pplay" || !Int(words[1], out seat) || !Card.TryParse(words[2], out var card)) return false;
        if (!TryCards(words.Skip(3), out var taken)) return false;
        move = new Move(card, taken);
        return true;
    }
    /// <summary>
    /// RemoveEmptyEntries collapses repeated spaces, so "a  b" gives two words and an all-space
    /// line gives none.
    /// </summary>
    public static string[] Words(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    /// <summary>
    /// NumberStyles.Integer allows a sign and surrounding whitespace, so negative values parse and
    /// range checks are left to each caller.
    /// </summary>
    public static bool Int(string word, out int value) => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    public static string Cards(IEnumerable<Card> cards) => string.Join(' ', cards);
    /// <summary>
    /// Expects only the seat/card pairs, with no keyword. The count must be non-zero and even, each
    /// seat must lie in [0, players), and the last card must be an ace. With players 2, a seat of 2
    /// fails, and so does an odd trailing word.
    /// </summary>
    public static bool TryDraw(IReadOnlyList<string> words, int players, out PasurDraw draw)
    {
        draw = new PasurDraw(Array.Empty<(int, Card)>());
        if (words.Count == 0 || words.Count % 2 != 0) return false;
        var flips = new List<(int, Card)>();
        for (var at = 0; at < words.Count; at += 2)
        {
            if (!Int(words[at], out var seat) || seat < 0 || seat >= players || !Card.TryParse(words[at + 1], out var card)) return false;
            flips.Add((seat, card));
        }
        if (flips[^1].Item2.Rank != Rank.Ace) return false;
        draw = new PasurDraw(flips);
        return true;
    }
    /// <summary>
    /// All or nothing: any bad word gives an empty array and false, while empty input gives an
    /// empty array and true.
    /// </summary>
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
    /// <summary>
    /// UTF-8 bytes are turned into base64, whose alphabet has letters, digits, '+', '/' and '=' but
    /// never a space.
    /// </summary>
    public static string Pack(string name) => Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
    /// <summary>
    /// Malformed base64 gives an empty string instead of throwing. Bytes that are valid base64 but
    /// not valid UTF-8 decode with replacement characters.
    /// </summary>
    public static string Unpack(string word)
    {
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(word));
        }
        catch (FormatException)
        {
            return string.Empty;
        }
    }
}
