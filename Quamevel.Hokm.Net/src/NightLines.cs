using System.Globalization;

namespace Quamevel.Hokm.Net;

/// <summary>
/// The lines a long-running table's scoring record crosses the wire in, kept as
/// plain, cultureless text.
/// </summary>
public static class NightLines
{
    /// <summary>The shortest standing window a table will hold, in minutes.</summary>
    public const int ShortestWindow = 30;

    /// <summary>The longest standing window a table will hold, in minutes.</summary>
    public const int LongestWindow = 240;

    /// <summary>The line <see cref="IsCupsKnowing"/> recognises.</summary>
    public const string CupsKnowing = "cups night";

    /// <summary>The most rows the head of a standing may announce.</summary>
    public const int MostRows = 256;

    /// <summary>Whether a line asks the console to say what this build knows.</summary>
    public static bool IsCupsKnowing(string line)
    {
        var word = Lines.Words(line);
        // The line must be exactly the two words of CupsKnowing; any other word count is refused.
        return word is { Length: 2 } && word[0] == "cups" && word[1] == "night";
    }

    /// <summary>
    /// The opening line for a table's long-running scoring record: <c>window
    /// &lt;id&gt; &lt;minutes&gt;</c>.
    /// </summary>
    public static string Night(long id, int minutes) => "window " + Word(id) + " " + Word(minutes);

    /// <summary>
    /// Reads back a line written by <see cref="Night(long,int)"/>, and says nothing
    /// for a window shorter than the shortest one a table will run or longer than
    /// the longest one it will hold.
    /// </summary>
    public static bool IsNight(string line, out long id, out int minutes)
    {
        // The out values are set to zero first so they are defined when a line is refused.
        id = 0;
        minutes = 0;
        var word = Lines.Words(line);
        // A window outside ShortestWindow to LongestWindow minutes, 30 to 240, is refused even
        // when it parses.
        return word is { Length: 3 } && word[0] == "window"
            && Number(word[1], out id) && Count(word[2], out minutes)
            && minutes is >= ShortestWindow and <= LongestWindow;
    }

    /// <summary>Opens a table for entry to its long-running scoring record from now on.</summary>
    public static string EnterKnowing(long id) => "enter " + Word(id) + " night";

    /// <summary>Reads back a line written by <see cref="EnterKnowing"/>.</summary>
    public static bool IsEnterKnowing(string line, out long id)
    {
        id = 0;
        var word = Lines.Words(line);
        return word is { Length: 3 } && word[0] == "enter"
            && word[2] == "night" && Number(word[1], out id);
    }

    /// <summary>Asks for the next long-running scoring record to open after the named one.</summary>
    public static string Next(long id) => "next " + Word(id);

    /// <summary>Reads back a line written by <see cref="Next"/>.</summary>
    public static bool IsNext(string line, out long id)
    {
        id = 0;
        var word = Lines.Words(line);
        return word is { Length: 2 } && word[0] == "next" && Number(word[1], out id);
    }

    /// <summary>Closes a table to its long-running scoring record but not to its standing one.</summary>
    public static string Rest(long id) => "rest " + Word(id);

    /// <summary>Reads back a line written by <see cref="Rest"/>.</summary>
    public static bool IsRest(string line, out long id)
    {
        id = 0;
        var word = Lines.Words(line);
        return word is { Length: 2 } && word[0] == "rest" && Number(word[1], out id);
    }

    /// <summary>
    /// <c>waits &lt;id&gt; &lt;many&gt;</c>: how many players stand entered to a
    /// table's long-running record, zero when none do.
    /// </summary>
    public static string Waits(long id, int many) => "waits " + Word(id) + " " + Word(many);

    /// <summary>Reads back a line written by <see cref="Waits"/>.</summary>
    public static bool IsWaits(string line, out long id, out int many)
    {
        id = 0;
        many = 0;
        var word = Lines.Words(line);
        return word is { Length: 3 } && word[0] == "waits"
            && Number(word[1], out id) && Count(word[2], out many);
    }

    /// <summary>
    /// <c>scored &lt;id&gt; &lt;points&gt; &lt;total&gt; &lt;place&gt;
    /// &lt;of&gt;</c>: the points a player just scored, their total, and the
    /// place they now stand at out of how many.
    /// </summary>
    public static string Scored(long id, int points, int total, int place, int of)
        => string.Join(' ', [
            "scored", Word(id), Signed(points), Signed(total),
            Word(place), Word(of)]);

    /// <summary>Reads back a line written by <see cref="Scored"/>.</summary>
    public static bool IsScored(string line, out long id, out int points,
        out int total, out int place, out int of)
    {
        id = 0;
        // All out values start at zero, and a refused line leaves any that parsed before the
        // failure holding what they read.
        points = total = place = of = 0;
        var word = Lines.Words(line);
        // The place must fall between one and of, so a line whose count is zero is refused.
        return word is { Length: 6 } && word[0] == "scored"
            && Number(word[1], out id) && Whole(word[2], out points)
            && Whole(word[3], out total) && Count(word[4], out place)
            && Count(word[5], out of) && place >= 1 && place <= of;
    }

    /// <summary>
    /// Asks for a table's long-running scoring record as it stands: a head that
    /// says how many rows follow and through which event they carry, then the
    /// rows themselves, ordered by place.
    /// </summary>
    public static string Scores(long id) => "scores " + Word(id);

    /// <summary>Reads back a line written by <see cref="Scores"/>.</summary>
    public static bool IsScores(string line, out long id)
    {
        id = 0;
        var word = Lines.Words(line);
        return word is { Length: 2 } && word[0] == "scores" && Number(word[1], out id);
    }

    /// <summary>
    /// The head of <paramref name="id"/>'s standing: how many rows a console will
    /// read after it, and through which closed event those rows carry.
    /// </summary>
    public static string ScoresHead(long id, int rows, long closes)
        => "scores " + Word(id) + " " + Word(rows) + " " + Word(closes);

    /// <summary>
    /// Reads back a head written by <see cref="ScoresHead(long,int,long)"/>, and
    /// says nothing for one that claims more rows than <see cref="MostRows"/> or a negative count.
    /// </summary>
    public static bool IsScoresHead(string line, out long id, out int rows, out long closes)
    {
        // Both long outputs start at zero so that a refused head leaves no stale value behind.
        id = closes = 0;
        rows = 0;
        var word = Lines.Words(line);
        // The row count is capped at MostRows so a head cannot make a console wait for more lines
        // than a standing may hold.
        return word is { Length: 4 } && word[0] == "scores"
            && Number(word[1], out id) && Count(word[2], out rows) && rows <= MostRows
            && Number(word[3], out closes);
    }

    /// <summary>
    /// One row of a standing: <c>ranked &lt;place&gt; &lt;points&gt; &lt;games&gt;
    /// &lt;won&gt; &lt;difference&gt; &lt;account&gt; &lt;handle&gt;</c>.
    /// </summary>
    public static string Score(NightRow row)
        => string.Join(' ', [
            "ranked", Word(row.Place), Signed(row.Points), Word(row.Games),
            Word(row.Won), Signed(row.Difference), Word(row.Account),
            Lines.Handle(row.Handle)]);

    /// <summary>
    /// Reads back one row of a standing as it was written by <see cref="Score"/>,
    /// and says nothing for a row that is off in any way - a beginning that is not
    /// <c>ranked</c>, an empty handle, a place below one, more won than played,
    /// or a number that will not parse.
    /// </summary>
    public static bool IsScore(string line, out NightRow row)
    {
        row = default;
        var word = Lines.Words(line);
        // The handle is the last of eight words, so a handle that held a space would make the
        // count wrong and the row would be refused.
        if (word.Length != 8 || word[0] != "ranked" || word[7].Length == 0)
            return false;
        // A place below one or more games won than played is refused along with any number that
        // fails to parse.
        if (!Count(word[1], out var place) || place < 1
            || !Whole(word[2], out var points)
            || !Count(word[3], out var games)
            || !Count(word[4], out var won)
            || won > games
            || !Whole(word[5], out var diff)
            || !Number(word[6], out var account))
            return false;
        // The row is built only once every field has parsed, so on failure the caller keeps
        // default.
        row = new NightRow(place, points, games, won, diff, account, word[7]);
        return true;
    }

    /// <summary>
    /// <c>placed &lt;id&gt; &lt;place&gt; &lt;of&gt; &lt;coins&gt;
    /// &lt;farr&gt;</c>: where a player stood when a tally was taken and what
    /// came of it - the coins it brought them, never below zero, and their share.
    /// </summary>
    public static string Placed(long id, int place, int of, long coins, int farr)
        => string.Join(' ', [
            "placed", Word(id), Word(place), Word(of),
            Word(Math.Max(0, coins)), Word(farr)]);

    /// <summary>Reads back a line written by <see cref="Placed"/>.</summary>
    public static bool IsPlaced(string line, out long id, out int place, out int of,
        out long coins, out int farr)
    {
        id = coins = 0;
        place = of = farr = 0;
        var word = Lines.Words(line);
        // As in IsScored, the place must lie within one to of; coins are read unsigned, because
        // Placed writes them no lower than zero.
        return word is { Length: 6 } && word[0] == "placed"
            && Number(word[1], out id) && Count(word[2], out place)
            && Count(word[3], out of) && place >= 1 && place <= of
            && Number(word[4], out coins) && Count(word[5], out farr);
    }

    /// <summary>
    /// Negative numbers are written as zero, so any id, count or coin amount below zero always
    /// reads back as zero and never fails to parse.
    /// </summary>
    private static string Word(long number)
        => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Points, totals and differences can go below zero, so they keep their sign here rather than
    /// passing through Word.
    /// </summary>
    private static string Signed(int number)
        => number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and separators, so only bare digits parse; this
    /// matches what Word writes.
    /// </summary>
    private static bool Number(string word, out long number)
        => long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    private static bool Count(string word, out int number)
        => int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

    /// <summary>
    /// Only a leading sign is allowed, which reads back what Signed writes, minus included.
    /// </summary>
    private static bool Whole(string word, out int number)
        => int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
            out number);
}

/// <summary>
/// One player's place in a long-running scoring record as a console keeps them,
/// ordered by place and written one row to a line by
/// <see cref="NightLines.Score"/>.
/// </summary>
/// <param name="Place">The standing, counted from one.</param>
/// <param name="Points">The points the record is standing on.</param>
/// <param name="Games">The closed events the record holds for the player.</param>
/// <param name="Won">How many of those they won.</param>
/// <param name="Difference">Won minus lost across those events.</param>
/// <param name="Account">Their permanent account.</param>
/// <param name="Handle">What they go by.</param>
public readonly record struct NightRow(int Place, int Points, int Games, int Won,
    int Difference, long Account, string Handle);

/// <summary>
/// The points and prize shares of a long-running scoring record.
/// </summary>
public static class NightPay
{
    /// <summary>The fewest standings a prize is cut in.</summary>
    public const int Fewest = 8;

    /// <summary>The most standings a prize is cut in.</summary>
    public const int Most = 256;

    /// <summary>The share the first place takes once a record holds thirty-two players or more.</summary>
    public const int LastEntry = 30;

    /// <summary>The deepest table a record plays.</summary>
    public const int LastTable = 5;

    /// <summary>
    /// The points a closed league event adds to a player's standing: three for a
    /// win, one for each kot given and two for each shah kot given, less the
    /// same for each one taken.
    /// </summary>
    public static int Points(bool won, int kotsGiven, int shahKotsGiven,
        int kotsTaken, int shahKotsTaken)
        => (won ? 3 : 0) + kotsGiven + 2 * shahKotsGiven
            - kotsTaken - 2 * shahKotsTaken;

    /// <summary>
    /// The shares a prize is cut into for the places from the first down: three
    /// for fewer than sixteen players, five for fewer than thirty-two, and ten
    /// from there on.
    /// </summary>
    public static IReadOnlyList<int> Shares(int players)
        => players < 16 ? [45, 27, 18]
        : players < 32 ? [36, 22, 14, 10, 8]
        : [30, 18, 12, 8, 6, 4, 4, 4, 2, 2];

    /// <summary>
    /// Someone's share of <paramref name="pool"/> at the <paramref name="place"/>
    /// they reached among <paramref name="players"/>, falling off evenly from the
    /// first place to the last; nothing for an empty pool or a place outside the
    /// standing.
    /// </summary>
    public static int Farr(int pool, int players, int place)
    {
        if (pool <= 0 || players <= 0 || place < 1 || place > players)
            return 0;
        // The divisor is the sum of place weights 1..players, each place weighted players - place
        // + 1; with 4 players the sum is 10, so a pool of 100 pays 40, 30, 20 and 10.
        var sum = (long)players * (players + 1) / 2;
        // The multiply is done in long so a large pool times a weight cannot overflow int; integer
        // division rounds each share down, so the shares can sum to less than the pool.
        return (int)((long)pool * (players - place + 1) / sum);
    }

    /// <summary>
    /// The average of the shares of <paramref name="level"/> places from
    /// <paramref name="place"/> on, as <see cref="Farr(int,int,int)"/> pays them;
    /// at a level of one or less, the place's own share.
    /// </summary>
    public static int Farr(int pool, int players, int place, int level)
    {
        // A level of one or less, zero or negative included, pays the single place, so the loop
        // below never divides by zero.
        if (level <= 1) return Farr(pool, players, place);
        long sum = 0;
        // Places past the standing earn nothing from Farr but still count in the level, so a run
        // that reaches beyond the last place averages lower.
        for (var n = place; n < place + level; n++)
            sum += Farr(pool, players, n);
        return (int)(sum / level);
    }
}

/// <summary>
/// The run that opens a long-running table's scoring record: the four players'
/// fingerprints, the numbers they let be chosen for them, which of them is the
/// host, and the seed drawn from those numbers.
/// </summary>
/// <param name="Fingerprints">The fingerprint of each of the four accounts.</param>
/// <param name="Numbers">The number each account has let be chosen for it.</param>
/// <param name="ByTheHost">Whether each player is the table's host.</param>
/// <param name="Seed">The seed the four numbers were taken as.</param>
public sealed record Opening(IReadOnlyList<string> Fingerprints,
    IReadOnlyList<string> Numbers, IReadOnlyList<bool> ByTheHost, ulong Seed)
{
    /// <summary>
    /// The run <c>window</c> opens a table for, with its seed taken from the
    /// numbers given.
    /// </summary>
    public static Opening From(IReadOnlyList<string> fingerprints,
        IReadOnlyList<string> numbers, IReadOnlyList<bool> byTheHost)
        => new(fingerprints, numbers, byTheHost, Cards.Ritual.Seed(numbers));

    /// <summary>Whether <see cref="Numbers"/> is one the system would have chosen.</summary>
    public bool Kept()
    {
        // Exactly four players are checked, so a shorter list throws and a longer one has its
        // extra entries ignored.
        for (var n = 0; n < 4; n++)
            if (!Cards.Ritual.Keeps(Fingerprints[n], Numbers[n])) return false;
        return true;
    }

    /// <summary>The run as it crosses the wire: the four fingerprints, the four numbers, the host marks, then the seed.</summary>
    public string Written() => string.Join(' ',
        [.. Fingerprints, .. Numbers,
            string.Concat(ByTheHost.Select(by => by ? '1' : '0')),
            Seed.ToString("x16", CultureInfo.InvariantCulture)]);

    /// <summary>
    /// Reads back a run written by <see cref="Written"/>, saying nothing for one
    /// whose numbers the system would not have chosen or whose seed is not the
    /// draw they built.
    /// </summary>
    public static bool Read(string written, out Opening? opening)
    {
        opening = null;
        // Runs of spaces are folded, so extra spacing between fields still reads.
        var field = written.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Four fingerprints, four numbers, one four-character host mark and one seed; any other
        // count is refused before the fields are indexed.
        if (field.Length != 4 + 4 + 1 + 1
            || field[8].Length != 4
            || field[8].Any(mark => mark is not ('0' or '1'))
            || !field.Take(4).All(Cards.Ritual.LooksLikeHash)
            || !field.Skip(4).Take(4).All(Cards.Ritual.LooksLikeNumber))
            return false;
        // HexNumber takes digits without a 0x prefix or sign, matching the x16 form Written gives
        // the seed.
        if (!ulong.TryParse(field[9], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out var seed)) return false;
        var chosen = new Opening(
            field.Take(4).ToArray(),
            field.Skip(4).Take(4).ToArray(),
            field[8].Select(mark => mark == '1').ToArray(),
            seed);
        // The seed is drawn again from the numbers and must match the one written, and every
        // number must be one the system would have kept for its fingerprint.
        if (!chosen.Kept() || Cards.Ritual.Seed(chosen.Numbers) != seed) return false;
        opening = chosen;
        return true;
    }
}
