/*
 * Turns the pairs game's board and messages into single lines of space-separated words, and parses
 * those lines back. Each message kind has a writer and a matching Is reader that returns false on
 * a malformed line. Writers clamp numbers and swap unknown suits, standings, rarities and refusal
 * reasons for a fixed default. Card faces always pass through the shared Said, Back and Card
 * helpers, so a board, a rest list and a turn spell a card the same way. Word splitting, back
 * numbers and back-name checks come from Lines and BackLines.
 */
using System.Globalization;

namespace Quamevel.Hokm.Net;

/// <summary>
/// The lines of the pairs game. <see cref="Rest"/> says which cards are still free;
/// <see cref="Turned"/> says which two a turn showed and what the prize was.
/// A back is written as its name, or as <c>name#no</c> when its number says which copy.
/// </summary>
public static class PairsLines
{
    /// <summary>
    /// Board size: the slot bound and the number of card words. A board line is 14 header words
    /// plus these 13, so 27 in all.
    /// </summary>
    public const int Cards = 13;
    public const string Joker = "joker";
    public const string Coins = "coins";

    /// <summary>
    /// Written for a face-down card and for a turn with no prize.
    /// </summary>
    public const string Hidden = "-";

    public const string Hearts = "hearts";
    public const string Clubs = "clubs";
    public const string Diamonds = "diamonds";
    public const string Spades = "spades";

    public const string Locked = "locked";
    public const string Ready = "ready";
    public const string Playing = "playing";
    public const string Done = "done";

    /// <summary>
    /// A null face becomes Hidden, and joker and coins stay as they are. Any other face goes
    /// through Back and falls back to Hidden when Back rejects the name.
    /// </summary>
    private static string Said(PairsCard card) => card.Face is null
        ? Hidden
        : card.Face == Joker || card.Face == Coins ? card.Face
        : Back(card.Face, card.No) ?? Hidden;

    private static string Back(string back, int no)
    {
        // BackLines.Short is tried first. If it gives nothing, the name is kept only when
        // BackLines.Fine accepts it; otherwise the result is null and callers write Hidden.
        var named = BackLines.Short(back) ?? (BackLines.Fine(back) ? back : null);
        // Only numbers from 1 to 999 are appended after '#'. A number of 0 or 1000 gives the bare
        // name.
        return named is null ? null : no >= 1 && no <= 999 ? $"{named}#{no}" : named;
    }

    /// <summary>
    /// Reverses Said. Joker and coins carry number 0. A word with '#' needs a nonzero Lines.BackNo
    /// after it and a Fine name before it. A bare Fine name gets 0. Anything else yields null,
    /// which makes the calling reader fail.
    /// </summary>
    private static (string Back, int No)? Card(string word)
        => word == Joker || word == Coins ? (word, 0)
        : word.IndexOf('#') is var dot && dot >= 0
            ? (Lines.BackNo(word[(dot + 1)..]) is var no && no != 0 && BackLines.Fine(word[..dot]) ? (word[..dot], no) : null)
            : BackLines.Fine(word) ? (word, 0) : null;

    /// <summary>
    /// An unknown suit becomes Hearts instead of failing. The same fallback is used when reading,
    /// so an odd suit word is still accepted.
    /// </summary>
    private static string Suit(string said) => said is Hearts or Clubs or Diamonds or Spades ? said : Hearts;

    /// <summary>
    /// An unknown standing becomes Locked, both when writing and when reading.
    /// </summary>
    private static string Standing(string said) =>
        said == Locked || said == Ready || said == Playing || said == Done
            ? said : Locked;

    /// <summary>
    /// Needs exactly ten characters in the invariant yyyy-MM-dd form.
    /// </summary>
    private static bool Day(string word) =>
        word.Length == 10 && DateOnly.TryParseExact(word, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    /// <summary><c>pairs</c>, <c>day</c>, <c>suit</c>, <c>streak</c>, <c>standing</c>, <c>tries</c>, <c>left</c>, <c>toWin</c>, <c>won</c>, <c>open</c>, <c>buy</c>, <c>price</c>, <c>coins</c>, <c>minutes</c>, then thirteen cards.</summary>
    public static string Board(PairsBoard board)
    {
        // Words come from list position, not from each card's Slot. A list of two cards writes
        // slots 2 through 12 as Hidden, and cards past the thirteenth are dropped.
        IEnumerable<string> cards = Enumerable.Range(0, Cards)
            .Select(slot => slot < board.Cards.Count ? Said(board.Cards[slot]) : Hidden);
        // Streak is clamped to 1..9, open to -1..12, and the other counts to at least 0. Day is
        // written as given, without the check that IsBoard applies.
        return
            $"pairs {board.Day} {Suit(board.Suit)} {Math.Clamp(board.Streak, 1, 9)} {Standing(board.Standing)} {Math.Max(0, board.Tries)} {Math.Max(0, board.Left)} {Math.Max(0, board.ToWin)} {Math.Max(0, board.Won)} {Math.Clamp(board.Open, -1, Cards - 1)} {(board.CanBuy ? '1' : '0')} {Math.Max(0L, board.Price)} {Math.Max(0L, board.CoinPair)} {Math.Max(0, board.Minutes)} {string.Join(' ', cards)}";
    }

    public static bool IsBoard(string line, out PairsBoard board)
    {
        board = default!;
        var w = Lines.Words(line);
        // 27 words: fourteen header words, then thirteen cards.
        if (w.Length != 27 || w[0] != "pairs" || !Day(w[1])) return false;
        // NumberStyles.None rejects signs, so a negative count fails to parse. Streak must be at
        // least 1, but values above 9 are accepted here.
        if (!int.TryParse(w[3], NumberStyles.None, CultureInfo.InvariantCulture, out var streak) || streak < 1) return false;
        if (!int.TryParse(w[5], NumberStyles.None, CultureInfo.InvariantCulture, out var tries)) return false;
        if (!int.TryParse(w[6], NumberStyles.None, CultureInfo.InvariantCulture, out var left)) return false;
        if (!int.TryParse(w[7], NumberStyles.None, CultureInfo.InvariantCulture, out var toWin)) return false;
        if (!int.TryParse(w[8], NumberStyles.None, CultureInfo.InvariantCulture, out var won)) return false;
        // Open is the only field that allows a sign, so that -1 parses.
        if (!(int.TryParse(w[9], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var open) && open is >= -1 and < Cards)) return false;
        if (w[10] != "0" && w[10] != "1") return false;
        if (!long.TryParse(w[11], NumberStyles.None, CultureInfo.InvariantCulture, out var price)) return false;
        if (!long.TryParse(w[12], NumberStyles.None, CultureInfo.InvariantCulture, out var coin)) return false;
        // Index 13 is the minutes word; it happens to equal Cards.
        if (!int.TryParse(w[Cards], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)) return false;

        var cards = new PairsCard[Cards];
        for (var slot = 0; slot < Cards; slot++)
        {
            // Card words start at index 14, and each card's slot comes from its position.
            var word = w[14 + slot];
            if (word == Hidden) { cards[slot] = new(slot, null, 0); continue; }
            if (Card(word) is not var (face, no)) return false;
            cards[slot] = new(slot, face, no);
        }
        // Suit and standing are normalised rather than rejected.
        board = new(w[1], Suit(w[2]), streak, Standing(w[4]), tries, left, toWin, won, open, w[10] == "1", price, coin, minutes, cards);
        return true;
    }

    /// <summary><c>pairs-rest</c>, <c>day</c>, then each card still free as <c>slot:said</c>.</summary>
    public static string Rest(string day, IEnumerable<PairsCard> cards) =>
        "pairs-rest " + day + " " + string.Join(' ', cards
            .Where(card => card.Face is not null && card.Slot is >= 0 and < Cards && Said(card) != Hidden)
            .Take(Cards).Select(card => $"{card.Slot}:{Said(card)}"));

    public static bool IsRest(string line, out string day, out IReadOnlyList<PairsCard> cards)
    {
        day = string.Empty;
        cards = Array.Empty<PairsCard>();
        var w = Lines.Words(line);
        // 3 to 15 words means one to thirteen slot:said entries.
        if (w.Length is < 3 or > 15 || w[0] != "pairs-rest" || !Day(w[1])) return false;
        var rest = new List<PairsCard>();
        foreach (var one in w.Skip(2))
        {
            var parts = one.Split(':', 2);
            // With no sign allowed a slot cannot be negative, and it must also be below 13.
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var slot) || slot >= Cards) return false;
            // A repeated slot rejects the whole line.
            if (Card(parts[1]) is not var (face, no) || rest.Any(x => x.Slot == slot)) return false;
            rest.Add(new(slot, face, no));
        }
        day = w[1];
        cards = rest;
        return true;
    }

    /// <summary><c>pairs-look</c>.</summary>
    public static string Look() => "pairs-look";

    public static bool IsLook(string line)
    {
        var w = Lines.Words(line);
        return w is { Length: 1 } && w[0] == "pairs-look";
    }

    /// <summary><c>pairs-turn</c> and which card.</summary>
    public static string Turn(int slot) => $"pairs-turn {Math.Clamp(slot, 0, Cards - 1)}";

    public static bool IsTurn(string line, out int slot)
    {
        slot = default;
        var w = Lines.Words(line);
        // Exactly two words, with the slot from 0 to 12.
        return w is { Length: 2 } && w[0] == "pairs-turn"
            && int.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out slot)
            && slot is >= 0 and < Cards;
    }

    /// <summary>
    /// No prize gives Hidden. A null Back means a coin prize with a non-negative amount. A rarity
    /// outside the five known words is written as common, and a back that Back rejects gives
    /// Hidden.
    /// </summary>
    private static string Prize(PairsPrize? prize) =>
        prize is not { } one ? Hidden
        : one.Back is null ? $"{Coins}:{Math.Max(0L, one.Coins)}"
        : Back(one.Back, one.No) is { } back
            ? "back:" + back + ":" + (one.Rarity == "common" || one.Rarity == "rare" || one.Rarity == "epic" || one.Rarity == "legendary" || one.Rarity == "limited" ? one.Rarity : "common")
            : Hidden;

    /// <summary>
    /// <c>pairs-turned</c> then the two cards as <c>slot:said</c>, whether they
    /// matched (<c>y</c>/<c>n</c>), the prize as <c>back:id#no:rarity</c>,
    /// <c>coins:n</c> or <c>-</c>, and the purse this plays for.
    /// </summary>
    public static string Turned(IEnumerable<PairsCard> shown, bool matched, PairsPrize? prize, long purse)
    {
        // At most two cards are written. An out-of-range slot is clamped, so -4 becomes 0 and 20
        // becomes 12.
        var cards = shown.Take(2).Select(card => $"{Math.Clamp(card.Slot, 0, Cards - 1)}:{(card.Face is null ? Hidden : Said(card))}");
        return $"pairs-turned {string.Join(' ', cards)} {(matched ? 'y' : 'n')} {Prize(prize)} {Math.Max(0L, purse)}";
    }

    public static bool IsTurned(string line, out IReadOnlyList<PairsCard> shown, out bool matched, out PairsPrize? prize, out long purse)
    {
        shown = Array.Empty<PairsCard>();
        matched = false;
        prize = null;
        purse = 0;
        var w = Lines.Words(line);
        // Five or six words: the tag, one or two cards, the match flag, the prize and the purse,
        // as in "pairs-turned 3:joker 7:- n - 40".
        if (w.Length is < 5 or > 6 || w[0] != "pairs-turned") return false;

        var turned = new List<PairsCard>();
        // Takes the words after the tag except the last three, so one or two cards.
        foreach (var one in w.Skip(1).Take(w.Length - 4))
        {
            var parts = one.Split(':', 2);
            if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var slot) || slot >= Cards) return false;
            // Hidden is accepted as a face here, matching what Turned writes for a null face.
            if (parts[1] == Hidden) { turned.Add(new(slot, null, 0)); continue; }
            if (Card(parts[1]) is not var (face, no)) return false;
            turned.Add(new(slot, face, no));
        }
        if (w[^3] is not ("y" or "n")) return false;
        // Purse is parsed before the prize, so a bad prize later returns false with purse already
        // set.
        if (!long.TryParse(w[^1], NumberStyles.None, CultureInfo.InvariantCulture, out purse)) return false;
        switch (w[^2])
        {
            case Hidden: break;
            default:
                // Split has no limit, so an extra colon changes the part count and fails the
                // checks below.
                var parts = w[^2].Split(':');
                // A coin prize has no back and no rarity. A back prize keeps its rarity word
                // unchecked and may not be joker or coins.
                if (parts[0] == Coins && parts.Length == 2 && long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var coins))
                    prize = new(null, 0, coins, null);
                else if (parts[0] == "back" && parts.Length == 3 && Card(parts[1]) is var (back, no) && back != Joker && back != Coins)
                    prize = new(back, no, 0, parts[2]);
                else return false;
                break;
        }
        shown = turned;
        matched = w[^3] == "y";
        return true;
    }

    /// <summary><c>pairs-buy</c>.</summary>
    public static string Buy() => "pairs-buy";

    public static bool IsBuy(string line)
    {
        var w = Lines.Words(line);
        return w is { Length: 1 } && w[0] == "pairs-buy";
    }

    /// <summary><c>pairs-bought</c> and the new purse.</summary>
    public static string Bought(long purse, bool alreadyDone) =>
        $"pairs-bought {Math.Max(0L, purse)} {(alreadyDone ? 'y' : 'n')}";

    public static bool IsBought(string line, out long purse, out bool alreadyDone)
    {
        purse = 0;
        alreadyDone = false;
        var w = Lines.Words(line);
        // Exactly three words, with a y or n flag last.
        if (w.Length != 3 || w[0] != "pairs-bought" || w[2] is not ("y" or "n")) return false;
        if (!long.TryParse(w[1], NumberStyles.None, CultureInfo.InvariantCulture, out purse)) return false;
        alreadyDone = w[2] == "y";
        return true;
    }

    /// <summary>
    /// Why the server did not serve a pairs request. One word a page can show in a line.
    /// </summary>
    public static class Refused
    {
        public const string Guest = "guest";
        public const string Locked = "locked";
        public const string Card = "card";
        public const string Done = "done";
        public const string Tries = "tries";
        public const string Matched = "matched";
        public const string Same = "same";
        public const string Buy = "buy";
        public const string Coins = "coins";
        public const string Unknown = "unknown";

        /// <summary>
        /// Any word outside the nine known reasons becomes Unknown, whether No is writing it or
        /// IsNo is reading it.
        /// </summary>
        internal static string Read(string said) =>
            said is Guest or Locked or Card or Done or Tries or Matched or Same or Buy or Coins ? said : Unknown;
    }

    /// <summary><c>pairs-no</c> and which.</summary>
    public static string No(string why) => "pairs-no " + Refused.Read(why);

    public static bool IsNo(string line, out string why)
    {
        why = Refused.Unknown;
        var w = Lines.Words(line);
        // Any second word is accepted, and an unknown one is reported as Unknown.
        if (w.Length != 2 || w[0] != "pairs-no") return false;
        why = Refused.Read(w[1]);
        return true;
    }
}

/// <summary>One card of the board: where, what's on it, and its number.</summary>
public readonly record struct PairsCard(int Slot, string? Face, int No);

/// <summary>
/// What a pairs turn won: a back by its id, its number and its rarity, or coins.
/// </summary>
public readonly record struct PairsPrize(string? Back, int No, long Coins, string? Rarity);
