using System;
using System.Globalization;
using System.Linq;

namespace Quamevel.Hokm.Net;

/// <summary>
/// The lines of the auction house (§19.6). Every reader checks its words
/// and their ranges, the same contract as <see cref="CupLines"/>.
/// </summary>
public static class MarketLines
{
    /// <summary>Client → server: show me the auctions (§19.6.2).</summary>
    public const string Asked = "market";

    /// <summary>Client → server: show me what I own (§19.6.5).</summary>
    public const string WaresAsked = "wares";

    /// <summary>The auction's seller is 's', its high bidder 'b', anyone
    /// else '-'.</summary>
    public const char Seller = 's';
    /// <summary>
    /// Any other character given as Mine is written out as Neither.
    /// </summary>
    public const char Bidder = 'b';
    public const char Neither = '-';

    /// <summary>At most this many rows ride one line — the floor only needs a
    /// screenful.</summary>
    public const int Most = 200;

    /// <summary>At most this many tales follow one story.</summary>
    public const int MostTales = 40;

    // ——— thin words ———

    private static string Word(long number) =>
        number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None admits digits only: no sign, no spaces, no thousands separators, so "-5",
    /// "+5" and " 5" all fail, and a value past long.MaxValue fails rather than wrapping.
    /// </summary>
    private static bool Number(string word, out long number) =>
        long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Same digits-only rule for int fields; "2147483648" fails because it overflows, not because
    /// of a range check.
    /// </summary>
    private static bool Small(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>True when <paramref name="line"/> is a request for the
    /// auctions.</summary>
    public static bool IsAsked(string line)
    {
        // Exactly one word, so "market now" is not a request.
        string[]? words = Lines.Words(line);
        return words is { Length: 1 } && words[0] == Asked;
    }

    /// <summary>True when <paramref name="line"/> is a request for what the
    /// player owns.</summary>
    public static bool IsWaresAsked(string line)
    {
        // Same one-word rule as IsAsked.
        string[]? words = Lines.Words(line);
        return words is { Length: 1 } && words[0] == WaresAsked;
    }

    // ——— the auctions ———

    /// <summary>The count of live auctions the floor answers with (the rows
    /// follow as their own lines), and the floor's rank.</summary>
    public static string Auctions(int count, int rank) =>
        $"auctions {Math.Clamp(count, 0, Most).ToString(CultureInfo.InvariantCulture)} " +
        Math.Clamp(rank, 0, 5).ToString(CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="line"/> is the floor's answer,
    /// telling the client how many row lines follow.</summary>
    public static bool IsAuctions(string line, out int count, out int rank)
    {
        // Both outs start at zero, so a rejected line never leaves stale values behind.
        count = rank = 0;
        string[]? words = Lines.Words(line);
        return words is { Length: 3 } && words[0] == "auctions" &&
               Small(words[1], out count) && count <= Most &&
               Small(words[2], out rank) && rank <= 5;
    }

    /// <summary>One auction on the floor: id, good, no, start, top, next,
    /// ceiling, ends, bids, mine, the seller's handle.</summary>
    public static string Auction(AuctionSaid said) =>
        string.Join(' ',
            "auction",
            Word(said.Id),
            CupLines.IsGood(said.Good) ? said.Good : "-",
            Word(Math.Max(0, said.No)),
            Word(said.Start),
            Word(said.Top),
            Word(said.Next),
            Word(said.Ceiling),
            Word(said.Ends),
            Word(said.Bids),
            said.Mine is Seller or Bidder ? said.Mine : Neither,
            Lines.Handle(said.Seller));

    /// <summary>True when <paramref name="line"/> is one auction on the floor,
    /// its fields range-checked.</summary>
    public static bool IsAuction(string line, out AuctionSaid said)
    {
        // The out value is filled before any check so a failed parse still hands back a
        // well-formed record, with Neither as the role.
        said = new(0, string.Empty, 0, 0, 0, 0, 0, 0, 0, Neither, string.Empty);
        string[]? words = Lines.Words(line);
        if (words is null ||
            words.Length < 12 || words[0] != "auction" ||
            !Number(words[1], out long id) || !CupLines.IsGood(words[2]) ||
            !Small(words[3], out int no) ||
            !Number(words[4], out long start) || !Number(words[5], out long top) ||
            !Number(words[6], out long next) || !Number(words[7], out long ceiling) ||
            !Number(words[8], out long ends) || !Small(words[9], out int bids) ||
            words[10].Length != 1 || words[10][0] is not (Neither or Seller or Bidder))
        {
            return false;
        }

        // The seller handle may hold spaces, so it is rebuilt from every word after the tenth;
        // that is why this reader demands at least 12 words rather than exactly 12, and why the
        // handle must stay the last field.
        said = new(id, words[2], no, start, top, next, ceiling, ends, bids,
            words[10][0], string.Join(' ', words.Skip(11)));
        return true;
    }

    // ——— what the player owns and offers ———

    /// <summary>The count of owned copies the floor answers with (the rows
    /// follow as their own lines).</summary>
    public static string Wares(int count) =>
        WaresAsked + " " + Math.Clamp(count, 0, Most).ToString(CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="line"/> is the floor's answer,
    /// telling the client how many row lines follow.</summary>
    public static bool IsWares(string line, out int count)
    {
        // Reset before parsing so a rejected line reports zero rows.
        count = 0;
        string[]? words = Lines.Words(line);
        // The writer clamps the count to Most, and anything above it is refused here.
        return words is { Length: 2 } && words[0] == WaresAsked &&
               Small(words[1], out count) && count <= Most;
    }

    /// <summary>One owned copy: copy, good, number, the standing floor, the
    /// launch ceiling (§20.6).</summary>
    public static string Ware(long copy, string good, int no,
        long floor, long ceiling) =>
        string.Join(' ', "ware", Word(copy), CupLines.IsGood(good) ? good : "-",
            Word(Math.Max(0, no)), Word(floor), Word(ceiling));

    /// <summary>True when <paramref name="line"/> is one owned copy, its
    /// fields range-checked.</summary>
    public static bool IsWare(string line, out long copy, out string good,
        out int no, out long floor, out long ceiling)
    {
        // All outs start at zero or empty so callers can ignore them on false.
        copy = floor = ceiling = 0;
        good = string.Empty;
        no = 0;
        string[]? words = Lines.Words(line);
        if (words is null ||
            words.Length != 6 || words[0] != "ware" ||
            !Number(words[1], out copy) || !CupLines.IsGood(words[2]) ||
            !Small(words[3], out no) || !Number(words[4], out floor) ||
            !Number(words[5], out ceiling))
        {
            return false;
        }

        // The good is copied out only after every word has passed, so a failed line leaves it
        // empty.
        good = words[2];
        // The words parsed, but the copy is still refused unless the floor is at least 1 and the
        // ceiling is not below it, e.g. floor 10 with ceiling 5 returns false.
        return floor >= 1 && ceiling >= floor;
    }

    /// <summary>Offer an owned copy at a starting price (§19.6.2).</summary>
    public static string Sell(long copy, long start) =>
        "sell " + Word(copy) + " " + Word(start);

    /// <summary>True when <paramref name="line"/> offers an owned copy.</summary>
    public static bool IsSell(string line, out long copy, out long start)
    {
        copy = start = 0;
        string[]? words = Lines.Words(line);
        return words is { Length: 3 } && words[0] == "sell" &&
               Number(words[1], out copy) && Number(words[2], out start) &&
               copy > 0 && start > 0;
    }

    /// <summary>Take a posted auction down — the floor decides.</summary>
    public static string Unsell(long auction) =>
        "unsell " + Word(auction);

    /// <summary>True when <paramref name="line"/> takes an auction down.</summary>
    public static bool IsUnsell(string line, out long auction)
    {
        auction = 0;
        string[]? words = Lines.Words(line);
        // Auction 0 parses as a number but is refused here.
        return words is { Length: 2 } && words[0] == "unsell" &&
               Number(words[1], out auction) && auction > 0;
    }

    /// <summary>Bid on an auction — coins for the new highest
    /// bid.</summary>
    public static string Offer(long auction, long coins) =>
        "offer " + Word(auction) + " " + Word(coins);

    /// <summary>True when <paramref name="line"/> bids on an
    /// auction.</summary>
    public static bool IsOffer(string line, out long auction, out long coins)
    {
        auction = coins = 0;
        string[]? words = Lines.Words(line);
        return words is { Length: 3 } && words[0] == "offer" &&
               Number(words[1], out auction) && Number(words[2], out coins) &&
               auction > 0 && coins > 0;
    }

    /// <summary>Ask for the story this copy has carried (§20.6).</summary>
    public static string Story(long auction) =>
        "story " + Word(auction);

    /// <summary>True when <paramref name="line"/> asks a copy's story.</summary>
    public static bool IsStory(string line, out long auction)
    {
        auction = 0;
        string[]? words = Lines.Words(line);
        // As with unsell, a zero auction is refused after parsing.
        return words is { Length: 2 } && words[0] == "story" &&
               Number(words[1], out auction) && auction > 0;
    }

    /// <summary>What the floor answers a story with: how many tale lines
    /// follow.</summary>
    public static string Tales(long auction, int count) =>
        "tales " + Word(auction) + " " +
        Math.Clamp(count, 0, MostTales).ToString(CultureInfo.InvariantCulture);

    /// <summary>True when <paramref name="line"/> is the floor's answer.</summary>
    public static bool IsTales(string line, out long auction, out int count)
    {
        // Defaults are set first so a rejected line reports no auction and no tales.
        auction = 0;
        count = 0;
        string[]? words = Lines.Words(line);
        return words is { Length: 3 } && words[0] == "tales" &&
               Number(words[1], out auction) && Small(words[2], out count) &&
               count <= MostTales;
    }

    /// <summary>Words outside the plain vocabulary (lowercase letters and
    /// digits, at most 24) become "-": one token, no splitting.</summary>
    private static string Plain(string word) =>
        string.IsNullOrEmpty(word) || word.Length > 24 ||
        !word.All(letter => (letter is >= 'a' and <= 'z') ||
                            (letter is >= '0' and <= '9'))
            ? Neither.ToString()
            : word;

    /// <summary>One tale of a copy: when, what happened, the detail, and the
    /// player who took part — empty when the tale is about no one (§20.6,
    /// §20.7).</summary>
    public static string Tale(long auction, long when, string what,
        string detail, string name) =>
        string.Join(' ', "tale", Word(auction), Word(Math.Max(0, when)),
            Plain(what), Plain(detail), Lines.Handle(name));

    /// <summary>True when <paramref name="line"/> is one tale, the detail and
    /// the vocabulary checked; the name is empty for a tale about no
    /// one.</summary>
    public static bool IsTale(string line, out long auction, out long when,
        out string what, out string detail, out string name)
    {
        // A rejected tale leaves every out at zero or empty.
        auction = when = 0;
        what = detail = name = string.Empty;
        string[]? words = Lines.Words(line);
        if (words is null ||
            words.Length < 5 || words[0] != "tale" ||
            !Number(words[1], out auction) || !Number(words[2], out when) ||
            Plain(words[3]) != words[3] || Plain(words[4]) != words[4])
        {
            return false;
        }

        what = words[3];
        detail = words[4];
        // The name takes every word after the detail, so a handle with spaces survives; with
        // exactly five words the name is empty, which is how a tale about no one arrives.
        name = string.Join(' ', words.Skip(5));
        return true;
    }

    // ——— the tape — what the floor did with the player's auctions (§19.6.2) —

    private static string News(string word, long id, string good, int no, long coins) =>
        string.Join(' ', word, Word(id), CupLines.IsGood(good) ? good : "-",
            Word(Math.Max(0, no)), Word(coins));

    /// <summary>
    /// The shared reader for sold, gained and outbid, which differ only in their leading word;
    /// exactly five words are required, so no handle may follow.
    /// </summary>
    private static bool IsNews(string word, string line, out long id, out string good,
        out int no, out long coins)
    {
        // Outs reset first so a failed parse gives zeros and an empty good.
        id = coins = 0;
        good = string.Empty;
        no = 0;
        string[]? words = Lines.Words(line);
        if (words is null ||
            words.Length != 5 || words[0] != word ||
            !Number(words[1], out id) || !CupLines.IsGood(words[2]) ||
            !Small(words[3], out no) || !Number(words[4], out coins))
        {
            return false;
        }

        // The good is copied only once every field has passed.
        good = words[2];
        return true;
    }

    /// <summary>Your copy was sold — what it fetched.</summary>
    public static string Sold(long id, string good, int no, long coins) =>
        News("sold", id, good, no, coins);

    /// <summary>True when <paramref name="line"/> is the floor's word of a
    /// sale.</summary>
    public static bool IsSold(string line, out long id, out string good,
        out int no, out long coins) => IsNews("sold", line, out id, out good, out no, out coins);

    /// <summary>An auction won — a copy owned.</summary>
    public static string Gained(long id, string good, int no, long coins) =>
        News("gained", id, good, no, coins);

    /// <summary>True when <paramref name="line"/> is the floor's word of a
    /// win.</summary>
    public static bool IsGained(string line, out long id, out string good,
        out int no, out long coins) => IsNews("gained", line, out id, out good, out no, out coins);

    /// <summary>Outbid — the new top is shown.</summary>
    public static string Outbid(long id, string good, int no, long coins) =>
        News("outbid", id, good, no, coins);

    /// <summary>True when <paramref name="line"/> is the floor's word of
    /// being outbid.</summary>
    public static bool IsOutbid(string line, out long id, out string good,
        out int no, out long coins) => IsNews("outbid", line, out id, out good, out no, out coins);

    /// <summary>Nobody bid — the copy is yours again.</summary>
    public static string Unsold(long id, string good, int no) =>
        string.Join(' ', "unsold", Word(id), CupLines.IsGood(good) ? good : "-",
            Word(Math.Max(0, no)));

    /// <summary>True when <paramref name="line"/> is the floor's word of an
    /// auction that closed bidless.</summary>
    public static bool IsUnsold(string line, out long id, out string good,
        out int no)
    {
        // Like the news lines but without a coin field, hence exactly four words.
        id = 0;
        good = string.Empty;
        no = 0;
        string[]? words = Lines.Words(line);
        if (words is null ||
            words.Length != 4 || words[0] != "unsold" ||
            !Number(words[1], out id) || !CupLines.IsGood(words[2]) ||
            !Small(words[3], out no))
        {
            return false;
        }

        // Set only on success, matching the other readers.
        good = words[2];
        return true;
    }
}
