using System.Globalization;
using System.Text.RegularExpressions;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// One-line codecs for the honour messages: the sash and its head, another holder's head, badge rows, waiting chests, what is worn, the chest, the letter, decrees and seals. Each reader matches its leading words and its word count, and a period, id or badge list that fails is a dropped line, not a default.
/// </summary>
public static class HonourLines
{
    /// <summary>
    /// Ids are lower-case only, so a badge id cannot hold a space or a plus, and a badge list
    /// always stays one word.
    /// </summary>
    private static readonly Regex Slug = new("^[a-z][a-z0-9.-]{0,31}$", RegexOptions.Compiled);
    /// <summary>
    /// Only the shape is checked here, not the date, so `d:2026-13-40' still passes as a period.
    /// </summary>
    private static readonly Regex Period = new(@"^[dw]:\d{4}-\d{2}-\d{2}$", RegexOptions.Compiled);

    private const char And = '+';                       // the join of a row's worn badges (and of a list of badge ids)
    public const string None = "-";                     // a badge list with nothing in it
    /// <summary>
    /// Both the writer and the reader hold to this cap: Set and Steps drop anything past the third
    /// entry, and IsSet refuses a list with a fourth.
    /// </summary>
    public const int Worn = 3;                          // the badges one seal wears at once
    public const string Sash = "sash";
    public const string Letter = "letter";

    public static readonly string[] States = { "open", "done", "paid" };
    public static readonly string[] Kinds = { "today", "week", "waiting" };
    /// <summary>
    /// This is the shared empty seal list, for callers that have no worn badges to pass.
    /// </summary>
    public static readonly IReadOnlyList<(string Badge, int Step)> Bare = Array.Empty<(string, int)>();

    /// <summary>A badge id: a lower-case letter, then up to 31 lower-case letters, digits, dots or dashes.</summary>
    public static bool IsBadgeId(string word) => word != null && Slug.IsMatch(word);

    /// <summary>A decree's period - the letter the interval takes, a colon, one zero-filled day: `d:2026-05-16', `w:2026-05-11'.</summary>
    public static bool IsPeriod(string word) => word != null && Period.IsMatch(word);

    /// <summary>The badge list a wear, a badge chest and a seal share: the worn badges joined by a plus in the order worn, or a dash alone where nothing is worn. At most three are written.</summary>
    public static string Set(IReadOnlyList<string> badges) => badges is { Count: > 0 } ? string.Join(And, badges.Take(Worn)) : None;

    /// <summary>Reads a badge list back to its badges: a dash, or the badges a plus joins - at most three, every one a clean distinct id.</summary>
    public static bool IsSet(string word, out string[] badges)
    {
        badges = Array.Empty<string>();
        // A lone dash means an empty list and reads as success. An empty word does not: it splits
        // into one empty part, which fails the id check.
        if (word == None) return true;
        var parts = word.Split(And);
        // A repeated badge is refused here, so a list that reads back never wears the same badge
        // twice.
        if (parts.Length > Worn || !Array.TrueForAll(parts, IsBadgeId) || parts.Distinct().Count() != parts.Length) return false;
        badges = parts;
        return true;
    }

    /// <summary>A client's bare ask for its own sash.</summary>
    public static bool IsSashAsked(string line) => Lines.Words(line) is [Sash];

    /// <summary>A client's ask for the sash of a seat or of an account.</summary>
    public static string SashOf(Seat seat) => $"{Sash} {Lines.Word(seat)}";
    /// <summary>
    /// An account of zero or less is written as `sash 0', and IsSashOfAccount refuses that line
    /// because it wants an account above zero.
    /// </summary>
    public static string SashOf(long account) => $"{Sash} {Big(account)}";
    public static bool IsSashOfSeat(string line, out Seat seat)
    {
        seat = default;
        return Lines.Words(line) is [Sash, var who] && Lines.ReadSeat(who, out seat);
    }
    public static bool IsSashOfAccount(string line, out long account)
    {
        account = 0;
        // NumberStyles.None refuses a sign, so only the `> 0' check is left to turn away a zero
        // account.
        return Lines.Words(line) is [Sash, var who] && Long(who, out account) && account > 0;
    }

    /// <summary>A client's pick of the badges it wears: `wear BADGES'.</summary>
    public static string Wear(IReadOnlyList<string> badges) => $"wear {Set(badges)}";
    public static bool IsWear(string line, out string[] badges)
    {
        badges = Array.Empty<string>();
        return Lines.Words(line) is ["wear", var set] && IsSet(set, out badges);
    }

    /// <summary>A client's taking of a waiting chest: `badge chest BADGE STEP', STEP one to four.</summary>
    public static string TakeChest(string badge, int step) => $"badge chest {badge} {Word(step)}";
    public static bool IsTakeChest(string line, out string badge, out int step)
    {
        badge = string.Empty; step = 0;
        var words = Lines.Words(line);
        // A step must be one to four, so zero is refused here even though Word writes it.
        if (words is not ["badge", "chest", var one, var spot] || !IsBadgeId(one) || !Count(spot, out step) || step is < 1 or > 4) return false;
        badge = one;
        return true;
    }

    /// <summary>A client's bare ask for the letter.</summary>
    public static bool IsLetterAsked(string line) => Lines.Words(line) is [Letter];

    /// <summary>A client's swap of one decree slot: `decree swap SLOT', SLOT below eight.</summary>
    public static string Swap(int slot) => $"decree swap {Word(slot)}";
    public static bool IsSwap(string line, out int slot)
    {
        slot = 0;
        // A slot has no lower check because NumberStyles.None can never give a negative number, so
        // slots run from zero through seven.
        return Lines.Words(line) is ["decree", "swap", var spot] && Count(spot, out slot) && slot < 8;
    }

    /// <summary>A client's taking of one decree slot's reward: `decree take PERIOD SLOT', SLOT below eight.</summary>
    public static string Take(string period, int slot) => $"decree take {period} {Word(slot)}";
    public static bool IsTake(string line, out string period, out int slot)
    {
        period = string.Empty; slot = 0;
        var words = Lines.Words(line);
        if (words is not ["decree", "take", var one, var spot] || !IsPeriod(one) || !Count(spot, out slot) || slot >= 8) return false;
        period = one;
        return true;
    }

    /// <summary>A client's ask for its own head - the holder's sash, how many badges and chests are waiting, the seals it wears (a dash where none) and its Aces.</summary>
    public static string SashHead(int badges, int waiting, IReadOnlyList<string> seals, long aces) => $"{Sash} {Word(badges)} {Word(waiting)} {Set(seals)} {Big(aces)}";
    public static bool IsSashHead(string line, out int badges, out int waiting, out string[] seals, out long aces)
    {
        badges = waiting = 0; seals = Array.Empty<string>(); aces = 0;
        var words = Lines.Words(line);
        // The five-word pattern already fixes the word count, so the Length test only states it
        // again.
        if (words is not ({Length: 5} and [Sash, var have, var idle, var worn, var coin])) return false;
        // IsSet runs last, so on failure some out values may already be filled; callers should
        // look only at the return value.
        return Count(have, out badges) && Count(idle, out waiting) && Long(coin, out aces) && IsSet(worn, out seals);
    }

    /// <summary>One badge row - its id, its group, its current spot (a zero-based step, or the cap once it holds), its value now, whether it holds the cap, and its whole ladder.</summary>
    public static string Badge(BadgeRow row) => string.Join(' ', "badge", row.Id, row.Group, Word(row.Step), Big(row.Value), row.Capped ? "1" : "0", string.Join(' ', row.Steps.Select(Big)));
    public static bool IsBadge(string line, out BadgeRow row)
    {
        row = default;
        var words = Lines.Words(line);
        // Ten words means the six fixed ones plus exactly four ladder values.
        if (words is not ({ Length: 10 } and ["badge", var id, var group, var spot, var value, var capped, .. var ladder])) return false;
        // A step can be zero to four, because four is the cap once the badge holds it.
        if (!IsBadgeId(id) || !IsBadgeId(group) || !Count(spot, out var step) || step > 4 || !Long(value, out var worth)) return false;
        if (capped is not ("0" or "1")) return false;
        var steps = new long[4];
        for (var one = 0; one < 4; one++) if (!Long(ladder[one], out steps[one])) return false;
        row = new BadgeRow(id, group, step, worth, capped == "1", steps);
        return true;
    }

    /// <summary>Another holder's head - the holder by seat or by account number - with its badge count, the seals it wears and its Aces.</summary>
    public static string TheirSashHead(string whose, int badges, IReadOnlyList<string> seals, long aces) => $"sashof {whose} {Word(badges)} {Set(seals)} {Big(aces)}";
    public static bool IsTheirSashHead(string line, out string whose, out int badges, out string[] seals, out long aces)
    {
        whose = string.Empty; badges = 0; seals = Array.Empty<string>(); aces = 0;
        var words = Lines.Words(line);
        if (words is not ({Length: 5} and ["sashof", var who, var have, var worn, var coin])) return false;
        // The holder is kept as its raw word, which may be a seat or a number. A seat word is
        // tried first, so a word that reads both ways counts as a seat.
        if (!Lines.ReadSeat(who, out _) && !Long(who, out _)) return false;
        if (!Count(have, out badges) || !Long(coin, out aces) || !IsSet(worn, out seals)) return false;
        whose = who;
        return true;
    }

    /// <summary>A badge chest a seat can take now, named by its id and the step the taking arrives - `sashchest BADGE STEP', STEP one to four.</summary>
    public static string Waiting(string badge, int step) => $"sashchest {badge} {Word(step)}";
    public static bool IsWaiting(string line, out string badge, out int step)
    {
        badge = string.Empty; step = 0;
        var words = Lines.Words(line);
        if (words is not ({Length: 3} and ["sashchest", var one, var spot])) return false;
        if (!IsBadgeId(one) || !Count(spot, out step) || step is < 1 or > 4) return false;
        badge = one;
        return true;
    }

    /// <summary>The badges the seat now wears: `wearing BADGES' - the badge list's own codec under its reserved word; a dash where none.</summary>
    public static string Wearing(IReadOnlyList<string> badges) => $"wearing {Set(badges)}";
    public static bool IsWearing(string line, out string[] badges)
    {
        badges = Array.Empty<string>();
        var words = Lines.Words(line);
        return words is ["wearing", var set] && IsSet(set, out badges);
    }

    /// <summary>The seat's badge chest, carrying the banked coins ahead of the whole goods list under a descriptive reserved word.</summary>
    public static string Chest(string chest, long coins, IEnumerable<string> goods) => string.Join(' ', new[] { "badgechest", Lines.Tidy(chest, 24), Big(coins) }.Concat(goods.Select(good => Lines.Tidy(good, 48))));
    public static bool IsChest(string line, out string chest, out long coins, out string[] goods)
    {
        chest = string.Empty; coins = 0; goods = Array.Empty<string>();
        var words = Lines.Words(line);
        // The tag and the goods get no checks here beyond splitting into words; only the banked
        // coins must parse.
        if (words is not ({ Length: >= 3 } and ["badgechest", var tag, var bank, .. var held]) || !Long(bank, out coins)) return false;
        // `held[..]' copies the slice, so the array returned never shares storage with the word
        // list.
        chest = tag; goods = held[..];
        return true;
    }

    /// <summary>The letter head: the current day and week periods, the swaps and the decrees.</summary>
    public static string LetterHead(string day, string week, int swaps, int decrees) => $"{Letter} {day} {week} {Word(swaps)} {Word(decrees)}";
    public static bool IsLetterHead(string line, out string day, out string week, out int swaps, out int decrees)
    {
        day = week = string.Empty; swaps = decrees = 0;
        var words = Lines.Words(line);
        if (words is not ({Length: 5} and [Letter, var one, var two, var had, var taken])) return false;
        if (!IsPeriod(one) || !IsPeriod(two)) return false;
        if (!Count(had, out swaps) || !Count(taken, out decrees)) return false;
        day = one; week = two;
        return true;
    }

    /// <summary>Whether a line is any of the honour asks a client sends.</summary>
    public static bool IsAny(string line)
    {
        // IsAny counts a sash ask by account, but a sash ask by seat is not among the checks here.
        if (IsSashAsked(line) || IsSashOfAccount(line, out _) || IsLetterAsked(line)) return true;
        var words = Lines.Words(line);
        // Here the wear, chest and decree asks are matched on their leading words alone, so a
        // badly formed one still counts as an honour ask.
        return words is ["wear", ..] or ["badge", "chest", ..] or ["decree", ..];
    }

    /// <summary>One decree row - its period, its zero-based slot, its id, its counter, the target, the progress, the coins, its state and its kind.</summary>
    public static string Decree(DecreeRow row) => string.Join(' ', "decree", row.Period, Word(row.Slot), row.Id, row.Counter, Big(row.Target), Big(row.Progress), Big(row.Coins), row.State, row.Kind);
    public static bool IsDecree(string line, out DecreeRow row)
    {
        row = default;
        var words = Lines.Words(line);
        // This is a list pattern with no slice, so it matches only a line of exactly ten words.
        if (words is not (["decree", var period, var spot, var id, var counter, var owes, var has, var coin, var state, var kind])) return false;
        // The id and the counter must both pass the badge-id shape.
        if (!IsPeriod(period) || !Count(spot, out var slot) || !IsBadgeId(id) || !IsBadgeId(counter)) return false;
        if (!Long(owes, out var target) || !Long(has, out var progress) || !Long(coin, out var coins)) return false;
        // A state or kind is kept only if it appears word for word in States or Kinds.
        if (Array.IndexOf(States, state) < 0 || Array.IndexOf(Kinds, kind) < 0) return false;
        row = new DecreeRow(period, slot, id, counter, target, progress, coins, state, kind);
        return true;
    }

    /// <summary>A decree slot's reward paid out - its period, the slot's zero-based number and the coins.</summary>
    public static string Decreed(string period, int slot, long coins) => $"decreed {period} {Word(slot)} {Big(coins)}";
    public static bool IsDecreed(string line, out string period, out int slot, out long coins)
    {
        period = string.Empty; slot = 0; coins = 0;
        var words = Lines.Words(line);
        if (words is not ({ Length: 4 } and ["decreed", var one, var spot, var bank]) || !IsPeriod(one) || !Count(spot, out slot) || !Long(bank, out coins)) return false;
        period = one;
        return true;
    }

    /// <summary>A badge step earned - the badge by its id and the step reached, one to four.</summary>
    public static string Earned(string badge, int step) => $"earned {badge} {Word(step)}";
    public static bool IsEarned(string line, out string badge, out int step)
    {
        badge = string.Empty; step = 0;
        var words = Lines.Words(line);
        if (words is not ({ Length: 3 } and ["earned", var one, var spot]) || !IsBadgeId(one) || !Count(spot, out step) || step is < 1 or > 4) return false;
        badge = one;
        return true;
    }

    /// <summary>The seals now worn - `seal BADGES STEPS' - the worn badges and their steps, paired by position.</summary>
    public static string Seal(IReadOnlyList<(string Badge, int Step)> worn) => $"seal {Set(worn.Select(one => one.Badge).ToArray())} {Steps(worn)}";
    public static bool IsSeal(string line, out (string Badge, int Step)[] worn)
    {
        worn = Array.Empty<(string, int)>();
        var words = Lines.Words(line);
        // An empty seal is refused here, because ReadWorn turns down a dash and the line must name
        // at least one badge.
        return words is ({Length: 3} and ["seal", var ids, var at]) && ReadWorn(ids, at, out worn) && worn.Length != 0;
    }

    /// <summary>One seat's seals - `seal SEAT BADGES STEPS' - or a dash and a zero where the seat wears none.</summary>
    public static string Sealed(Seat seat, IReadOnlyList<(string Badge, int Step)> worn) => worn.Count == 0 ? $"seal {Lines.Word(seat)} {None} 0" : $"seal {Lines.Word(seat)} {Set(worn.Select(one => one.Badge).ToArray())} {Steps(worn)}";
    public static bool IsSealed(string line, out Seat seat, out (string Badge, int Step)[] worn)
    {
        seat = default; worn = Array.Empty<(string, int)>();
        var words = Lines.Words(line);
        if (words is not ({ Length: 4 } and ["seal", var who, var ids, var at]) || !Lines.ReadSeat(who, out seat)) return false;
        // With a dash, the steps word must be exactly `0'; any other word refuses the line.
        return ids == None ? at == "0" : ReadWorn(ids, at, out worn) && worn.Length != 0;
    }

    /// <summary>
    /// This takes the same first three entries as Set, so the ids and the steps stay paired by
    /// position.
    /// </summary>
    private static string Steps(IReadOnlyList<(string Badge, int Step)> worn) => string.Join(And, worn.Take(Worn).Select(one => Word(one.Step)));

    /// <summary>Reported ids with their steps, pairing by position; a step outside one through four, an id that is no badge or a repeated one, or a steps list of a different length, is a dropped line.</summary>
    private static bool ReadWorn(string ids, string at, out (string Badge, int Step)[] worn)
    {
        worn = Array.Empty<(string, int)>();
        // A dash is refused here on purpose; each caller handles the empty form itself.
        if (ids == None || !IsSet(ids, out var badges)) return false;
        var steps = at.Split(And);
        if (steps.Length != badges.Length) return false;
        var built = new (string, int)[badges.Length];
        for (var one = 0; one < badges.Length; one++)
        {
            if (!Count(steps[one], out var spot) || spot is < 1 or > 4) return false;
            built[one] = (badges[one], spot);
        }
        worn = built;
        return true;
    }

    /// <summary>
    /// A negative number is written as 0, because NumberStyles.None on the reading side cannot
    /// parse a minus sign.
    /// </summary>
    private static string Word(int number) => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);
    private static string Big(long number) => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);
    private static bool Count(string word, out int number) => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    private static bool Long(string word, out long number) => long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}
