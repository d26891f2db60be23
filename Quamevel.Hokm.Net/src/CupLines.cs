/*
 * Builds and parses the space-separated text lines of the cup protocol: prize splits, payouts, jar
 * coins, tickets, goods prizes, heralds, cup names, match lengths, reminders, and round waits and
 * rests. Writers join a verb, an invariant-culture id and the fields, and some clamp values that a
 * reader would refuse. Each Is reader first assigns default outputs, then returns false unless the
 * word count, verb and every field check out. Every number is parsed with NumberStyles.None, so
 * only plain digits pass.
 */
namespace Quamevel.Hokm.Net;

using System.Globalization;

public static class CupLines {
    public const string All = "all";
    public const string Final = "final";
    public const string Semi = "semi";
    /// <summary>
    /// These are place codes; Took clamps a place to 0 through 3 and IsTook refuses anything above
    /// 3, which matches this range.
    /// </summary>
    public const int Champion = 1;
    public const int RunnerUp = 2;
    public const int LostSemi = 3;
    public const int Earlier = 0;
    public static readonly string[] Splits = [All, Final, Semi];
    /// <summary>
    /// Because this is an interpolated constant it reads "cups all", the one line IsCupsKnowing
    /// accepts.
    /// </summary>
    public const string CupsKnowing = $"cups {All}";
    public const int HeraldLength = 200;
    public const int FinalTable = 4;
    public const int NextShown = 3;
    /// <summary>
    /// These are the only ticket counts IsTickets accepts.
    /// </summary>
    public static readonly int[] TicketCounts = [2, 4, 8];
    public const string ForTheCup = "cup";

    /// <summary>
    /// Any split outside Splits, null included, falls back to All.
    /// </summary>
    public static string Split(string said) => Array.IndexOf(Splits, said) < 0 ? All : said;

    public static string Prizes(
        long id, string split, int champion, int runnerUp, int semi, int farr)
        => string.Join(' ', "prizes", id.ToString(CultureInfo.InvariantCulture),
            Split(split), Word(champion), Word(runnerUp), Word(semi), Word(farr));
    public static bool IsPrizes(string line, out long id, out string split,
        out int champion, out int runnerUp, out int semi, out int farr)
    {
        // Every out parameter must be assigned on the false paths too, so defaults are set before
        // any check.
        id = 0; split = All; farr = semi = runnerUp = champion = 0;
        var f = Lines.Words(line);
        if (f.Length != 7 || f[0] != "prizes") return false;
        if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out id))
            return false;
        if (Array.IndexOf(Splits, f[2]) < 0) return false;
        if (!(Count(f[3], out champion) && Count(f[4], out runnerUp)
                && Count(f[5], out semi) && Count(f[6], out farr)))
            return false;
        // Each of the three percentages must be at most 100 on its own; farr has no upper bound
        // here.
        if (champion > 100 || runnerUp > 100 || semi > 100) return false;
        split = f[2];
        return true;
    }

    /// <summary>
    /// Place is clamped to 0 through 3 and negative coins are written as 0, so these two fields
    /// stay within what IsTook accepts.
    /// </summary>
    public static string Took(
        long id, int place, long coins, int farr)
        => string.Join(' ', "took", id.ToString(CultureInfo.InvariantCulture),
            Word(Math.Clamp(place, 0, 3)), Math.Max(0L, coins)
                .ToString(CultureInfo.InvariantCulture), Word(farr));
    public static bool IsTook(string line, out long id, out int place,
        out long coins, out int farr)
    {
        id = coins = 0; place = farr = 0;
        var f = Lines.Words(line);
        return f.Length == 5 && f[0] == "took"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && Count(f[2], out place) && place <= 3
            && long.TryParse(f[3], NumberStyles.None,
                CultureInfo.InvariantCulture, out coins)
            && Count(f[4], out farr);
    }

    public static string Stays(long id)
        => "stays " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsStays(string line, out long id)
    {
        id = 0;
        // The list pattern demands exactly two words with "stays" first; the id must then be plain
        // digits.
        return Lines.Words(line) is ["stays", var word]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }
    public static string EnterKnowing(long id)
        => "enter " + id.ToString(CultureInfo.InvariantCulture) + " stays";
    /// <summary>
    /// This has the same shape as IsStays, but with the verb first and the marker last: "enter N
    /// stays".
    /// </summary>
    public static bool IsEnterKnowing(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["enter", var word, "stays"]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }
    public static string Naras(long id)
        => "naras " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsNaras(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["naras", var word]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }
    public static string EnterKnowingNaras(long id)
        => "enter " + id.ToString(CultureInfo.InvariantCulture) + " naras";
    public static bool IsEnterKnowingNaras(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["enter", var word, "naras"]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }
    public static bool IsCupsKnowing(string line)
    {
        var f = Lines.Words(line);
        // Only the exact pair "cups" "all" matches, with f tested for null before its length is
        // read.
        return f != null && f.Length == 2 && f[0] == "cups" && f[1] == All;
    }
    public static string Fills(long id)
        => "fills " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsFills(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["fills", var word]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }

    public static string Jar(long id)
        => "jar " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsJar(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["jar", var word]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }
    public static string FromJar(long id, long coins)
        => "fromjar " + id.ToString(CultureInfo.InvariantCulture)
            + " " + coins.ToString(CultureInfo.InvariantCulture);
    public static bool IsFromJar(string line, out long id, out long coins)
    {
        id = coins = 0;
        var f = Lines.Words(line);
        // A fromjar line must carry a positive number of coins, so "0" parses but is refused.
        return f != null && f.Length == 3 && f[0] == "fromjar"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && long.TryParse(f[2], NumberStyles.None,
                CultureInfo.InvariantCulture, out coins)
            && coins > 0;
    }
    public static string JarFree(long coins)
        => "jarfree " + coins.ToString(CultureInfo.InvariantCulture);
    public static bool IsJarFree(string line, out long coins)
    {
        coins = 0;
        var f = Lines.Words(line);
        // Unlike fromjar, zero coins are accepted here.
        return f != null && f.Length == 2 && f[0] == "jarfree"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out coins);
    }

    // "tickets N I C": count two, four or eight
    public static string Tickets(long id, long target, int count)
        => string.Join(' ', "tickets", id.ToString(CultureInfo.InvariantCulture),
            target.ToString(CultureInfo.InvariantCulture), Word(count));
    public static bool IsTickets(string line, out long id, out long target,
        out int count)
    {
        id = target = 0; count = 0;
        var f = Lines.Words(line);
        // The target must differ from the id, and the count must be one of TicketCounts; a count
        // of 3, for example, parses but fails.
        return f != null && f.Length == 4 && f[0] == "tickets"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && long.TryParse(f[2], NumberStyles.None,
                CultureInfo.InvariantCulture, out target) && target != id
            && Count(f[3], out count)
            && Array.IndexOf(TicketCounts, count) >= 0;
    }
    public static string Ticket(long id)
        => "ticket " + id.ToString(CultureInfo.InvariantCulture);
    public static bool IsTicket(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["ticket", var word]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }

    /// <summary>
    /// Goods names are 1 to 48 characters of lowercase ASCII letters, digits, hyphens or dots; a
    /// null string fails the property pattern.
    /// </summary>
    public static bool IsGood(string good) => good is { Length: > 0 and <= 48 }
        && good.All(letter => letter is
            >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.');

    /// <summary>
    /// Min and Max put a reversed range in order, so low 9 and high 4 are written as 4 9; an
    /// invalid good is written as "-".
    /// </summary>
    public static string Prize(long id, string good, int low, int high,
        int least)
        => string.Join(' ', "prize", id.ToString(CultureInfo.InvariantCulture),
            IsGood(good) ? good : "-", Word(Math.Min(low, high)),
            Word(Math.Max(low, high)), Word(least));
    public static bool IsPrize(string line, out long id, out string good,
        out int low, out int high, out int least)
    {
        id = 0; good = string.Empty; least = high = low = 0;
        var f = Lines.Words(line);
        if (f.Length != 6 || f[0] != "prize") return false;
        if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out id))
            return false;
        if (!IsGood(f[2]) || !Count(f[3], out low) || !Count(f[4], out high)
                || !Count(f[5], out least))
            return false;
        // The range must start at 1 or more and rise strictly: 2 5 passes, while 5 5 and 0 3 fail.
        if (low < 1 || high <= low) return false;
        good = f[2];
        return true;
    }

    /// <summary>
    /// The numbers are sorted ascending, the order IsPrizeAll checks for.
    /// </summary>
    public static string PrizeAll(long id, IReadOnlyList<int> numbers)
        => string.Join(' ', new[] { "prizeall", id.ToString(CultureInfo.InvariantCulture) }
            .Concat(numbers.Order().Select(Word)));
    public static bool IsPrizeAll(string line, out long id, out int[] numbers)
    {
        id = 0; numbers = [];
        var f = Lines.Words(line);
        if (f.Length != 6 || f[0] != "prizeall") return false;
        if (!long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)) return false;
        // Exactly four numbers are read, each at least 1 and strictly above the one before: 3 7 9
        // 12 passes, and 3 7 7 12 fails on the repeat.
        var four = new int[4];
        for (var t = 0; t < 4; t++)
            if (!Count(f[2 + t], out four[t]) || four[t] < 1 ||
                    (t > 0 && four[t] <= four[t - 1])) return false;
        numbers = four;
        return true;
    }

    /// <summary>
    /// Goods that IsGood refuses are dropped, and at most NextShown of those left are kept.
    /// </summary>
    public static string PrizeNext(
            long id, IReadOnlyList<string> goods)
        => string.Join(' ', new[] { "prizenext", id.ToString(CultureInfo.InvariantCulture) }
            .Concat(goods.Where(IsGood).Take(NextShown)));
    public static bool IsPrizeNext(string line, out long id, out string[] goods)
    {
        id = 0; goods = [];
        var f = Lines.Words(line);
        // Three to five words means one to three goods after the verb and id, which matches the
        // NextShown cap of three.
        if (f.Length is < 3 or > 5 || f[0] != "prizenext") return false;
        if (!long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)) return false;
        if (!f.Skip(2).All(IsGood)) return false;
        goods = [.. f.Skip(2)];
        return true;
    }

    public static string Won(long id, string good, int number)
        => string.Join(' ', "won", id.ToString(CultureInfo.InvariantCulture),
            IsGood(good) ? good : "-", Word(number));
    public static bool IsWon(string line, out long id, out string good, out int number)
    {
        id = 0; good = string.Empty; number = 0;
        var f = Lines.Words(line);
        if (f.Length != 4 || f[0] != "won") return false;
        if (!long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out id))
            return false;
        // The number must be at least 1, so a won line for 0 is refused.
        if (!IsGood(f[2]) || !Count(f[3], out number) || number < 1) return false;
        good = f[2];
        return true;
    }

    /// <summary>
    /// The text goes last so it can hold spaces; language and text pass through Lines.Tidy and
    /// Lines.Plain with 8 and HeraldLength as their limits.
    /// </summary>
    public static string Herald(long id, string language, string text)
        => $"herald {id.ToString(CultureInfo.InvariantCulture)} "
            + $"{Lines.Tidy(language, 8)} {Lines.Plain(text, HeraldLength)}";
    public static bool IsHerald(string line, out long id, out string language,
            out string text)
    {
        id = 0; language = text = string.Empty;
        // Splitting into at most four pieces keeps the text, inner spaces included, together as
        // the fourth piece.
        var f = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 4 || f[0] != "herald") return false;
        if (!long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)) return false;
        // Language and text are taken as they stand; the limits given to Tidy and Plain are
        // applied only by the writer.
        language = f[2];
        text = f[3];
        return true;
    }
    public static string EnterKnowingPrize(long id)
        => "enter " + id.ToString(CultureInfo.InvariantCulture) + " prize";
    public static bool IsEnterKnowingPrize(string line, out long id)
    {
        id = 0;
        return Lines.Words(line) is ["enter", var word, "prize"]
            && long.TryParse(word, NumberStyles.None,
                CultureInfo.InvariantCulture, out id);
    }

    /// <summary>
    /// Zero counts as a length here, but IsPlays also demands hands above 0, so only 3, 5 or 7 pass
    /// there.
    /// </summary>
    public static bool IsLength(int hands)
        => hands == 0 || Array.IndexOf(Lengths, hands) >= 0;

    // "cupname N xx name"
    public static string Named(long id, string language, string name)
        => $"cupname {id.ToString(CultureInfo.InvariantCulture)} "
            + $"{Lines.Tidy(language, 8)} {Lines.Plain(name, 64)}";
    public static bool IsNamed(string line, out long id, out string language,
            out string name)
    {
        id = 0; language = name = string.Empty;
        // This is the same four-piece split as IsHerald, so a cup name may contain spaces.
        var f = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 4 || f[0] != "cupname") return false;
        if (!long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)) return false;
        language = f[2];
        name = f[3];
        return true;
    }

    public static string Plays(long id, int hands)
        => "plays " + id.ToString(CultureInfo.InvariantCulture) + " "
            + Word(hands);
    public static bool IsPlays(string line, out long id, out int hands)
    {
        id = 0; hands = 0;
        var f = Lines.Words(line);
        return f != null && f.Length == 3 && f[0] == "plays"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && Count(f[2], out hands) && hands > 0 && IsLength(hands);
    }

    public static string Soon(long id, int minutes)
        => "cupsoon " + id.ToString(CultureInfo.InvariantCulture) + " "
            + Word(minutes);
    public static bool IsSoon(string line, out long id, out int minutes)
    {
        id = 0; minutes = 0;
        var f = Lines.Words(line);
        // Any non-negative minute count is accepted, zero included.
        return f != null && f.Length == 3 && f[0] == "cupsoon"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && Count(f[2], out minutes);
    }

    // "remind N on|off" and "reminded N on|off"
    public static string Remind(long id, bool on)
        => "remind " + id.ToString(CultureInfo.InvariantCulture) + " "
            + (on ? "on" : "off");
    public static bool IsRemind(string line, out long id, out bool on)
        => OnOff(line, "remind", out id, out on);
    public static string Reminded(long id, bool on)
        => "reminded " + id.ToString(CultureInfo.InvariantCulture) + " "
            + (on ? "on" : "off");
    public static bool IsReminded(string line, out long id, out bool on)
        => OnOff(line, "reminded", out id, out on);
    /// <summary>
    /// on is set before the id is parsed, so a false return can still leave on true; the id must
    /// also be above 0.
    /// </summary>
    private static bool OnOff(string line, string verb, out long id,
        out bool on)
    {
        id = 0; on = false;
        var f = Lines.Words(line);
        // "on" and "off" are compared exactly, so "On" or "1" fails.
        if (f == null || f.Length != 3 || f[0] != verb
                || f[2] is not ("on" or "off")) return false;
        on = f[2] == "on";
        return long.TryParse(f[1], NumberStyles.None,
            CultureInfo.InvariantCulture, out id) && id > 0;
    }

    public static string Waits(long id, int round)
        => "cupwaits " + id.ToString(CultureInfo.InvariantCulture) + " "
            + Word(round);
    public static bool IsWaits(string line, out long id, out int round)
    {
        id = 0; round = 0;
        var f = Lines.Words(line);
        // Round must be at least 1.
        return f != null && f.Length == 3 && f[0] == "cupwaits"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && Count(f[2], out round) && round > 0;
    }

    public static string Rest(long id, int round, int tables,
        int seconds)
        => $"cuprest {id.ToString(CultureInfo.InvariantCulture)} {Word(round)} "
            + $"{Word(tables)} {Word(seconds)}";
    public static bool IsRest(string line, out long id, out int round,
        out int tables, out int seconds)
    {
        id = 0; seconds = tables = round = 0;
        var f = Lines.Words(line);
        // A rest is only read for round 2 or later; tables and seconds may be 0.
        return f != null && f.Length == 5 && f[0] == "cuprest"
            && long.TryParse(f[1], NumberStyles.None,
                CultureInfo.InvariantCulture, out id)
            && Count(f[2], out round) && round > 1
            && Count(f[3], out tables)
            && Count(f[4], out seconds);
    }

    // a client names why it wants the cup after its knock and a seat
    // number: "hello N xx cup"
    public static bool IsForTheCup(string hello)
        => Lines.Words(hello).Skip(3).Contains(ForTheCup);

    /// <summary>
    /// Negatives are written as 0, so no writer that uses Word emits a sign that the digit-only
    /// readers would refuse.
    /// </summary>
    private static string Word(int number)
        => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// With NumberStyles.None only plain digits parse: no sign, spaces or separators, and values
    /// above int.MaxValue fail.
    /// </summary>
    private static bool Count(string word, out int number)
        => int.TryParse(word, NumberStyles.None,
            CultureInfo.InvariantCulture, out number);
    /// <summary>
    /// These are the match lengths in hands that IsLength and IsPlays accept.
    /// </summary>
    public static readonly int[] Lengths = [3, 5, 7];

}
