/*
 * Builds and parses the space-separated text lines of a stepped reward track: a request word, a
 * header for the season, one line per step with a lower and an upper reward and their states, a
 * take command and its confirmation, and lines giving a good's display name, its rarity and a
 * flame balance. Most builders clamp negative numbers to zero and replace an invalid gift or
 * season with "-", and each Is parser splits the line with Lines.Words and rejects any line whose
 * word count, keyword or field formats differ. Gifts are comma-joined "kind:what" things checked
 * by ReadGift, and Cards and Goods expand a card-family good into single-card goods. The class is
 * static and keeps no state.
 */
namespace Quamevel.Hokm.Net;

using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;

public static partial class PassLines
{
    public const string Ask = "lanterns";
    /// <summary>
    /// NoSeason and NoGift share the placeholder "-", and Things returns an empty list for it.
    /// </summary>
    public const string StepWord = "lantern", TakenWord = "lantern-taken", FlamesWord = "flames", NoSeason = "-", NoGift = "-";
    public const string Upper = "upper", Lower = "lower";
    /// <summary>
    /// MostSteps bounds step numbers in take and step lines and the step count in the header;
    /// MostThings caps how many things one gift may hold.
    /// </summary>
    public const int MostSteps = 40, MostThings = 6;
    public const string NameWord = "lantern-name", RareWord = "lantern-rare";
    public const int LongestName = 48;
    public const string GoodGift = "good", CoinsGift = "coins", ChestGift = "chest";
    /// <summary>
    /// Cards reads rank tokens against this table, where "10" is the only two-character rank.
    /// </summary>
    private static readonly string[] Ranks = ["2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K", "A"];
    private static readonly string[] SuitLetters = ["C", "D", "H", "S"];

    public enum Stands { Far, Open, Taken, Locked }

    public readonly record struct Step(int No, int Flames, string LowerGift, Stands Lower, string UpperGift, Stands Upper);

    public readonly record struct Head(string Season, int Flames, int Today, long Ends, long Closes, bool UpperOpen, int Steps);

    public static bool IsAsk(string line) => line.Trim() == Ask;

    /// <summary>
    /// The lower reward is the default and is written with no suffix, though IsTake also accepts an
    /// explicit "lower".
    /// </summary>
    public static string Take(int step, bool upper = false) => upper ? $"{StepWord} take {step} {Upper}" : $"{StepWord} take {step}";

    public static bool IsTake(string line, out int step) => IsTake(line, out step, out _);

    public static bool IsTake(string line, out int step, out bool upper)
    {
        step = 0;
        upper = false;
        var words = Lines.Words(line);
        // NumberStyles.None admits digits only, so "+5" and "-1" fail, and the step must fall
        // within 1..MostSteps.
        if (words.Length is not (3 or 4) || words[0] != StepWord || words[1] != "take" || !Number(words[2], out step) || step is < 1 or > MostSteps)
            return false;
        if (words.Length == 4)
        {
            if (words[3] == Upper)
                upper = true;
            else if (words[3] != Lower)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Example: Head("spring-1", -3, 2, 100, 200, true, 55) is written as "lanterns spring-1 0 2
    /// 100 200 open 40".
    /// </summary>
    public static string Said(Head head) => $"{Ask} {(Season(head.Season) ? head.Season : NoSeason)} {Math.Max(0, head.Flames)} {Math.Max(0, head.Today)} {Math.Max(0, head.Ends)} {Math.Max(0, head.Closes)} {(head.UpperOpen ? "open" : "locked")} {Math.Clamp(head.Steps, 0, MostSteps)}";

    public static string None => Said(new Head(NoSeason, 0, 0, 0, 0, false, 0));

    public static bool IsHead(string line, out Head head)
    {
        head = default;
        var words = Lines.Words(line);
        // Needs exactly 8 words, a season of "-" or a valid id, and "open" or "locked". Steps
        // cannot be negative because digits-only parsing rejects a sign.
        if (words.Length != 8 || words[0] != Ask || (words[1] != NoSeason && !Season(words[1])) || !Number(words[2], out var flames) || !Number(words[3], out var today) || !Long(words[4], out var ends) || !Long(words[5], out var closes) || words[6] is not ("open" or "locked") || !Number(words[7], out var steps) || steps > MostSteps)
            return false;
        head = new Head(words[1], flames, today, ends, closes, words[6] == "open", steps);
        return true;
    }

    /// <summary>
    /// Tidy turns an invalid gift into "-", and a Stands value outside the enum is written as
    /// "far".
    /// </summary>
    public static string Said(Step step) => $"{StepWord} {step.No} {step.Flames} {Tidy(step.LowerGift)} {Word(step.Lower)} {Tidy(step.UpperGift)} {Word(step.Upper)}";

    public static bool IsStep(string line, out Step step)
    {
        step = default;
        var words = Lines.Words(line);
        if (words.Length != 7 || words[0] != StepWord || !Number(words[1], out var number) || number is < 1 or > MostSteps || !Number(words[2], out var flames) || !IsGift(words[3]) || Read(words[4]) is not Stands lower || !IsGift(words[5]) || Read(words[6]) is not Stands upper)
            return false;
        step = new Step(number, flames, words[3], lower, words[5], upper);
        return true;
    }

    /// <summary>
    /// Coins are clamped to zero and the step is written as given.
    /// </summary>
    public static string Taken(int step, bool upper, string gift, long coins) => $"{TakenWord} {step} {(upper ? Upper : Lower)} {Tidy(gift)} {Math.Max(0, coins)}";

    public static bool IsTaken(string line, out int step, out bool upper, out string gift, out long coins)
    {
        step = 0;
        upper = false;
        gift = NoGift;
        coins = 0;
        var words = Lines.Words(line);
        // The step must parse as a non-negative int, and the gift may be "-".
        if (words.Length != 5 || words[0] != TakenWord || !Number(words[1], out step) || words[2] is not (Upper or Lower) || !IsGift(words[3]) || !Long(words[4], out coins))
            return false;
        upper = words[2] == Upper;
        gift = words[3];
        return true;
    }

    public static string Name(string good, string name)
    {
        // A null separator array splits on whitespace, and control characters are stripped from
        // each word, so "  Red\tFox  " becomes "Red Fox".
        var clean = string.Join(' ', (name ?? string.Empty).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Select(word => new string(word.Where(letter => !char.IsControl(letter)).ToArray())));
        // Trailing spaces left by the cut are trimmed, and an empty result falls back to the good
        // itself as the name.
        if (clean.Length > LongestName)
            clean = clean[..LongestName].TrimEnd();
        return $"{NameWord} {good} {(clean.Length == 0 ? good : clean)}";
    }

    public static bool IsName(string line, out string good, out string name)
    {
        name = good = string.Empty;
        var words = Lines.Words(line);
        // Prefixing "good:" checks the good with ReadGift's rules: 1 to LongestName letters,
        // digits or the marks - . @ *.
        if (words.Length < 3 || words[0] != NameWord || !ReadGift("good:" + words[1], out _, out _))
            return false;
        good = words[1];
        // Words after the good are rejoined with single spaces and cut at LongestName without
        // trimming.
        name = string.Join(' ', words.Skip(2));
        if (name.Length > LongestName)
            name = name[..LongestName];
        return true;
    }

    /// <summary>
    /// An invalid rarity is sent as "common".
    /// </summary>
    public static string Rare(string good, string rarity) => $"{RareWord} {good} {(IsRarity(rarity) ? rarity : "common")}";

    public static bool IsRare(string line, out string good, out string rarity)
    {
        rarity = good = string.Empty;
        var words = Lines.Words(line);
        if (words.Length != 3 || words[0] != RareWord || !ReadGift("good:" + words[1], out _, out _) || !IsRarity(words[2]))
            return false;
        good = words[1];
        rarity = words[2];
        return true;
    }

    /// <summary>
    /// A rarity is 1 to 16 ASCII lowercase letters.
    /// </summary>
    private static bool IsRarity(string word) => word.Length is > 0 and <= 16 && word.All(char.IsAsciiLetterLower);

    public static string Flames(int flames, int gained, int waiting) => $"{FlamesWord} {Math.Max(0, flames)} {Math.Max(0, gained)} {Math.Max(0, waiting)}";

    public static bool IsFlames(string line, out int flames, out int gained, out int waiting)
    {
        flames = gained = waiting = 0;
        var words = Lines.Words(line);
        return words.Length == 4 && words[0] == FlamesWord && Number(words[1], out flames) && Number(words[2], out gained) && Number(words[3], out waiting);
    }

    public static string Gift(string kind, string what) => kind + ":" + what;

    /// <summary>
    /// A gift is "-" or at most 300 characters forming 1 to MostThings valid things. Empty entries
    /// are dropped, so "coins:50,,good:hat" counts as two things.
    /// </summary>
    public static bool IsGift(string word) => word == NoGift || (word.Length <= 300 && Things(word) is { Count: > 0 and <= MostThings } things && things.All(thing => ReadGift(thing, out _, out _)));

    public static IReadOnlyList<string> Things(string gift) => gift == NoGift ? [] : gift.Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// One thing of a gift, "kind:what": a good by its name, a chest by its name, or a number of
    /// coins above zero.
    /// </summary>
    public static bool ReadGift(string thing, out string kind, out string what)
    {
        // A missing or leading colon leaves kind empty and fails. Only the first colon splits, so
        // in "good:a:b" what is "a:b", which fails the character check.
        var colon = thing.IndexOf(':');
        kind = colon > 0 ? thing[..colon] : string.Empty;
        what = colon > 0 ? thing[(colon + 1)..] : string.Empty;
        return kind switch
        {
            CoinsGift => Long(what, out var coins) && coins > 0,
            GoodGift or ChestGift => what.Length is > 0 and <= LongestName
                && what.All(letter => letter is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '.' or '@' or '*'),
            _ => false,
        };
    }

    public static (string Family, IReadOnlyList<string> Ranks, IReadOnlyList<string> Cards)? Cards(string what)
    {
        var at = what.IndexOf('@');
        // The name must start with "flourish." and have at least one character between that prefix
        // and the first '@'.
        if (at <= "flourish.".Length || !what.StartsWith("flourish.", StringComparison.Ordinal))
            return null;
        var family = what[..at];
        if (!family["flourish.".Length..].All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.'))
            return null;
        var value = what[(at + 1)..];
        // A single card such as "flourish.x@10H" gives rank "10" and suit "H" and returns an empty
        // rank list with that one card.
        if (value.Length >= 2 && Ranks.Contains(value[..^1]) && SuitLetters.Contains(value[^1..]))
            return (family, [], [value]);
        // Otherwise the value must be one or more ranks followed by '*'. A bare "*" is rejected by
        // the length check.
        if (!value.EndsWith('*') || value.Length < 2)
            return null;
        List<string> ranks = [];
        var text = value[..^1];
        for (var at2 = 0; at2 < text.Length;)
        {
            // "10" is tried before single characters, so "10" is not read as "1" then "0". A lone
            // "1", or a repeated rank, returns null.
            var rank = text[at2..].StartsWith("10", StringComparison.Ordinal) ? "10" : text[at2].ToString();
            if (!Ranks.Contains(rank) || ranks.Contains(rank))
                return null;
            ranks.Add(rank);
            at2 += rank.Length;
        }
        // Cards are ordered by rank as written, then by suit C, D, H, S: "AK*" gives AC, AD, AH,
        // AS, KC, KD, KH, KS.
        return (family, ranks, ranks.SelectMany(rank => SuitLetters, (rank, suit) => rank + suit).ToArray());
    }

    /// <summary>
    /// Example: "flourish.x@K*" expands to "flourish.x@KC", "flourish.x@KD", "flourish.x@KH" and
    /// "flourish.x@KS". Any other name is returned alone.
    /// </summary>
    public static IReadOnlyList<string> Goods(string what) => Cards(what) is { } cards ? cards.Cards.Select(card => cards.Family + "@" + card).ToArray() : [what];

    private static string Tidy(string gift) => IsGift(gift) ? gift : NoGift;
    private static string Word(Stands stands) => stands switch { Stands.Open => "open", Stands.Taken => "taken", Stands.Locked => "locked", _ => "far" };
    private static Stands? Read(string word) => word switch { "far" => Stands.Far, "open" => Stands.Open, "taken" => Stands.Taken, "locked" => Stands.Locked, _ => null };
    /// <summary>
    /// Season ids are 1 to 24 characters of lowercase letters, digits or hyphens.
    /// </summary>
    private static bool Season(string? id) => id is { Length: > 0 and <= 24 } && id.All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    /// <summary>
    /// Number and Long use digits-only parsing with the invariant culture.
    /// </summary>
    private static bool Number(string word, out int value) => int.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
    private static bool Long(string word, out long value) => long.TryParse(word, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
}
