/*
 * Builds and reads every line of the text protocol. Each message has a writer that joins a verb
 * and its fields with single spaces. Most messages also have an Is or Read method that splits a
 * line with Words, checks the verb and the word count, parses each field into out values, and
 * returns false on any mismatch. Names, faces and other picked text pass through Tidy, Handle,
 * Plain or About before writing, so they cannot add or split words; free text that may hold spaces
 * is put last and read back with a limited Split. Larger json travels through Packed and Unpacked
 * as gzip in base64.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>The spoken words of the protocol: parsing from strings and writing to strings.</summary>
public static class Lines
{
    /// <summary>
    /// The no-break space stands in for ordinary whitespace inside names and device values. Words
    /// splits only on ' ', so a name holding this character still reads as one field; Spaced turns
    /// it back into a plain space for display.
    /// </summary>
    public const char NameSpace = '\u00A0';
    /// <summary>
    /// Handle looks at no more than this many text elements of a name, and an element it skips
    /// still uses up one of them.
    /// </summary>
    public const int NamePlaces = 16;
    /// <summary>
    /// The most UTF-16 chars Handle keeps in a name; it is also Plain's default cap and the cap
    /// Sale, Box, Season and Cup give their trailing names.
    /// </summary>
    public const int NameChars = 64;
    /// <summary>
    /// Unpiled keeps this many combining marks in a single text element and drops any after them.
    /// </summary>
    private const int MarksPerPlace = 3;
    /// <summary>
    /// A text element longer than this many chars is left out of a name by Handle altogether, not
    /// cut short.
    /// </summary>
    private const int PlaceChars = 16;
    public const string NarasRule = "rule naras";
    public const string VoteSeen = "vote seen";
    public const string CallMiddle = "middle";
    public const string TakeMiddle = "middle take";
    public const string EarlyBack = "early back";
    public const string Square = "square";
    public const int FullTurn = 4;
    public const string SitIn = "sitin";
    public const string Tea = "tea";
    public const string TeaFell = "tea-";
    public const string Resume = "resume";
    public const string Ready = "ready";
    public const string CallOff = "calloff";
    public const string CallOffFell = "calloff-";
    public const string CalledOff = "calledoff";
    /// <summary>
    /// Written as the last word of teas and teatime lines; IsEnds accepts it along with "asker" and
    /// "all".
    /// </summary>
    public const string NobodyEnds = "never";
    /// <summary>
    /// A back number of zero means none: BackNoSaid writes nothing for it, and BackNo returns it
    /// for a word it cannot read.
    /// </summary>
    public const int NoBackNo = 0;
    /// <summary>
    /// Back numbers run from 1 to this value on both sides; BackNoSaid writes nothing outside that
    /// range and BackNo reads anything outside it as 0.
    /// </summary>
    public const int MostBackNo = 999;
    public const string Bye = "bye";
    public const string Out = "out";
    public const string Erase = "erase";
    /// <summary>
    /// The "-" word that marks an absent value in the erasing, erase, named, season and update
    /// lines; the readers turn it back into null or empty.
    /// </summary>
    public const string NoAddress = "-";
    public const string Forgotten = "forgotten";
    public const string Stayed = "stayed";
    public const string Newcomer = "newcomer";
    public const string NoZone = "-";
    /// <summary>
    /// ReadsAsZone rejects any zone longer than this before looking at its parts.
    /// </summary>
    public const int LongestZone = 64;
    /// <summary>
    /// Caps the pairs on a device line, and is the Tidy length for set, back, table, face and chest
    /// names.
    /// </summary>
    public const int MostAbout = 24;
    /// <summary>
    /// Caps a device value's length in About, and is the Tidy length for goods, products and chests
    /// in the shop lines.
    /// </summary>
    public const int LongestAbout = 48;
    /// <summary>
    /// Caps device pair names and erase or sign-in codes, and is the upper bound on a shop ask's
    /// language word.
    /// </summary>
    public const int LongestAboutName = 12;
    public const string NoFace = "-";
    public const string NoThrone = "-";
    public const string NoTable = "-";
    public const string Shuffle = "shuffle";
    public const string Open = "open";
    public const string KnowsCut = "cuts";
    public const string MiddleRule = "rule middle";
    public const string PairsRule = "rule pairs";
    public const int WholeGame = 7;
    /// <summary>
    /// IsCatchup rejects a missed-change count above this.
    /// </summary>
    public const int MostCaughtUp = 100000;
    public const string CaughtUp = "caughtup";
    public const string Shop = "shop";
    /// <summary>
    /// The Tidy cap for a box's holds word; a Box line is written with no overall length limit.
    /// </summary>
    public const int HoldsChars = 4000;
    /// <summary>
    /// The whole line that IsSeason accepts as "no season running"; it must match exactly, with one
    /// space and nothing after.
    /// </summary>
    public const string NoSeason = "season -";
    public const string NoticeOff = "notice-";
    public const string TooOld = "this game is too old to play here: get the new one at quamevel.games";
    public const string ClosingOff = "closing-";
    public const string Cups = "cups";
    public const string WebKeyAsk = "webkey";
    public const string LanguagesAsked = "languages";
    /// <summary>
    /// 2,097,152 bytes is 2 MiB. Unpacked returns null once the decompressed bytes would pass it.
    /// </summary>
    public const int LargestPack = 2097152;
    /// <summary>
    /// Pile, shove and piled writers clamp across and down to 0 through this value and the readers
    /// reject anything above it; IsCupList uses it as the most cups one list can announce.
    /// </summary>
    public const int MostListed = 1000;

    /// <summary>
    /// Short accepts only a round count in this list, so shortrooms, sit and shortqueues lines with
    /// any other length fail to read.
    /// </summary>
    public static readonly IReadOnlyList<int> ShortGames = new[] { 3, 5 };
    /// <summary>
    /// IsHouse accepts a wss host that equals one of these entries or ends in a dot followed by one
    /// of them.
    /// </summary>
    public static readonly string[] Ours = { "quamevel.games", "goudgames.com" };
    /// <summary>
    /// IsNewerAt matches https hosts against these entries the same way IsHouse matches against
    /// Ours.
    /// </summary>
    public static readonly string[] NewerAt = { "quamevel.games", "goudgames.com", "play.google.com", "store.steampowered.com" };
    /// <summary>
    /// IsCup accepts only a state word from this array; the Cup writer writes whatever state it is
    /// handed.
    /// </summary>
    private static readonly string[] CupStates = { "soon", "open", "playing", "done", "off" };

    /// <summary>
    /// A seat outside the four named ones is written as "?", which ReadSeat never accepts, so a
    /// line carrying it fails on the reading side.
    /// </summary>
    public static string Word(Seat seat)
    {
        return seat switch
        {
            Seat.South => "south",
            Seat.East => "east",
            Seat.North => "north",
            Seat.West => "west",
            _ => "?",
        };
    }

    public static bool ReadSeat(string word, out Seat seat)
    {
        // Matching is exact and ordinal, so "South" or "SOUTH" is not a seat.
        switch (word)
        {
            case "south": seat = Seat.South; return true;
            case "east": seat = Seat.East; return true;
            case "north": seat = Seat.North; return true;
            case "west": seat = Seat.West; return true;
            // On failure the seat is set to South so the out value is always assigned; callers
            // must go by the returned bool, not the seat.
            default: seat = Seat.South; return false;
        }
    }

    /// <summary>
    /// Writing delegates to Names.English, while ReadSuit below accepts only four lower-case
    /// English words.
    /// </summary>
    public static string Word(Suit suit) => Names.English(suit);

    public static bool ReadSuit(string word, out Suit suit)
    {
        switch (word)
        {
            case "clubs": suit = Suit.Clubs; return true;
            case "diamonds": suit = Suit.Diamonds; return true;
            case "hearts": suit = Suit.Hearts; return true;
            case "spades": suit = Suit.Spades; return true;
            // An unknown word leaves Spades with false, the same pattern ReadSeat uses with South.
            default: suit = Suit.Spades; return false;
        }
    }

    /// <summary>
    /// Any team other than NorthSouth is written "ew", so the writer has no failure word of its
    /// own.
    /// </summary>
    public static string Word(Team team) => team == Team.NorthSouth ? "ns" : "ew";

    public static bool ReadTeam(string word, out Team team)
    {
        switch (word)
        {
            case "ns": team = Team.NorthSouth; return true;
            case "ew": team = Team.EastWest; return true;
            // A failed read leaves NorthSouth; only "ns" and "ew" succeed.
            default: team = Team.NorthSouth; return false;
        }
    }

    /// <summary>Tidies a picked name for the word it is given as.</summary>
    /// <remarks>
    /// A name is one token in the wire format, so any whitespace and control
    /// characters are taken out.
    /// </remarks>
    public static string Tidy(string name, int most = 16)
    {
        // The buffer holds the smaller of the name's length and most, so the result never passes
        // most chars. Skipped whitespace does not fill a slot: Tidy("a b c", 2) places 'a', skips
        // the space, places 'b' and stops with "ab".
        var place = new char[Math.Min(name.Length, most)];
        int placed = 0;
        foreach (char letter in name)
        {
            // Stops as soon as the buffer is full, so later characters are never looked at.
            if (placed == place.Length)
                break;
            // Removing whitespace instead of replacing it joins the pieces, so "ann lee" becomes
            // "annlee"; Handle is the variant that keeps a visible gap.
            if (char.IsWhiteSpace(letter) || char.IsControl(letter))
                continue;
            place[placed++] = letter;
        }
        // A name with nothing left, including an empty string or most of 0, comes back as
        // "player", so Tidy never returns an empty word.
        return placed == 0 ? "player" : new string(place, 0, placed);
    }

    /// <summary>
    /// Makes a typed display name the right shape for the wire and everywhere else it
    /// is shown.
    /// </summary>
    /// <remarks>
    /// Control characters are removed, whitespace becomes <see cref="NameSpace"/> so a
    /// name stays one field, consecutive spaces collapse to one, text is trimmed, at most
    /// <see cref="NameChars"/> characters remain, and at most <see cref="NamePlaces"/>
    /// visible name places are looked at.  Text with none remaining becomes <c>player</c>.
    /// </remarks>
    public static string Handle(string? name)
    {
        // Whitespace is gathered first and the text elements are cut afterwards, because a cut
        // taken before collapsing could split a run of spaces.
        var shown = new StringBuilder();
        // Null is treated as empty text and ends as "player".
        foreach (char letter in name ?? string.Empty)
        {
            if (char.IsWhiteSpace(letter))
            {
                // A leading run of whitespace is dropped because the builder is still empty, and
                // every later run becomes one NameSpace. U+00A0 is itself whitespace, so "  Ann \t
                // Lee " builds "Ann", one NameSpace, "Lee", one NameSpace.
                if (shown.Length > 0 && shown[shown.Length - 1] != NameSpace) shown.Append(NameSpace);
                continue;
            }
            // Control characters are removed outright, after the whitespace test so that tabs and
            // newlines are first turned into a gap.
            if (char.IsControl(letter)) continue;
            shown.Append(letter);
        }
        // Removes the NameSpace a trailing run of whitespace left, so the example above becomes
        // "Ann", NameSpace, "Lee".
        var trimmed = shown.ToString().Trim(NameSpace);
        // Text elements keep a base letter together with its combining marks and both halves of a
        // surrogate pair, so a cut never splits one visible character.
        var elements = StringInfo.GetTextElementEnumerator(trimmed);
        var built = new StringBuilder();
        // The counter advances even when an element is skipped, so at most 16 elements are
        // examined, whatever is kept.
        for (int places = 0; places < NamePlaces && elements.MoveNext(); places++)
        {
            // Unpiled trims stacked combining marks before the length tests, so an element that
            // shrinks to 16 chars or fewer is still kept.
            string place = Unpiled((string)elements.Current);
            // An element still longer than 16 chars is dropped, and the loop moves on to the next
            // one.
            if (place.Length > PlaceChars) continue;
            // Stops at the first element that would pass 64 chars rather than skipping it, so no
            // later, shorter element is added after a gap.
            if (built.Length + place.Length > NameChars) break;
            built.Append(place);
        }
        // Trimmed again because the 16-element or 64-char cut can end just after a NameSpace,
        // leaving a trailing gap.
        var kept = built.ToString().Trim(NameSpace);
        // A name that was all whitespace, all control characters or all over-long elements becomes
        // "player", matching Tidy.
        return kept.Length == 0 ? "player" : kept;
    }

    /// <summary>A place with at most three combining marks kept; any further marks are dropped.</summary>
    private static string Unpiled(string place)
    {
        // The capacity is the input length, since Unpiled can only remove characters.
        var kept = new StringBuilder(place.Length);
        int marks = 0;
        foreach (char letter in place)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(letter);
            // The && means ++marks runs only for nonspacing, spacing-combining and enclosing
            // marks, so base letters are never counted. An 'e' followed by five marks keeps the
            // 'e' and the first three marks.
            if ((category == System.Globalization.UnicodeCategory.NonSpacingMark || category == System.Globalization.UnicodeCategory.SpacingCombiningMark
                || category == System.Globalization.UnicodeCategory.EnclosingMark) && ++marks > MarksPerPlace)
                continue;
            kept.Append(letter);
        }
        return kept.ToString();
    }

    /// <summary>The whole name, written as the eye sees it: a space where a space was.</summary>
    public static string Spaced(string name) => name.Replace(NameSpace, ' ');

    /// <summary>
    /// The name is always shaped by Handle, so the second word of a hello is one field of at most
    /// 64 chars.
    /// </summary>
    public static string Hello(string name) => "hello " + Handle(name);

    /// <summary>
    /// The secret goes through Tidy with its default cap of 16 chars, and an empty secret is sent
    /// as "player".
    /// </summary>
    public static string Hello(string name, string secret) => "hello " + Handle(name) + " " + Tidy(secret);

    /// <summary>
    /// A build of zero or below falls back to the three-word form, so a fourth word is only ever a
    /// positive number.
    /// </summary>
    public static string Hello(string name, string secret, int build) =>
        build > 0
            ? $"hello {Handle(name)} {Tidy(secret)} {build.ToString(CultureInfo.InvariantCulture)}"
            : Hello(name, secret);
    /// <summary>
    /// The hash is written as given; IsCommit checks its shape with Ritual.LooksLikeHash on the
    /// reading side.
    /// </summary>
    public static string Commit(string hash) => "commit " + hash;
    /// <summary>
    /// The number is written as given; IsReveal checks it with Ritual.LooksLikeNumber.
    /// </summary>
    public static string Reveal(string number) => "reveal " + number;

    /// <summary>
    /// A two-word "hokm &lt;suit&gt;" line; the three-word form that names a seat is the other Hokm
    /// overload, and IsHokm reads only this one.
    /// </summary>
    public static string Hokm(Suit suit) => "hokm " + Word(suit);

    /// <summary>
    /// Word(Call) throws for Call.Hokm, so this writer is only for saras, naras and tak.
    /// </summary>
    public static string Call(Call call) => "call " + Word(call);

    public static bool IsCall(string line, out Call call)
    {
        // Hokm doubles as "no call read", matching what ReadCall returns on failure.
        call = Core.Call.Hokm;
        var words = Words(line);
        // Exactly two words, which keeps this apart from the three-word seat form that IsNoHokm
        // reads.
        return words is { Length: 2 } && words[0] == "call" && ReadCall(words[1], out call);
    }

    public static string Word(Call call)
    {
        // A hokm has no word here, so asking for one throws instead of writing a line no reader
        // accepts.
        return call switch
        {
            Core.Call.Saras => "saras",
            Core.Call.Naras => "naras",
            Core.Call.TakNaras => "tak",
            _ => throw new ArgumentOutOfRangeException(nameof(call), "a hokm is said by its suit"),
        };
    }

    public static bool ReadCall(string word, out Call call)
    {
        call = word switch
        {
            "saras" => Core.Call.Saras,
            "naras" => Core.Call.Naras,
            "tak" => Core.Call.TakNaras,
            _ => Core.Call.Hokm,
        };
        // Hokm is the failure value, so a word that is not a call reads as false.
        return call != Core.Call.Hokm;
    }

    /// <summary>
    /// Puts the seat between the verb and the call word, making three words; IsCall requires two,
    /// so the two shapes cannot be mistaken for each other.
    /// </summary>
    public static string NoHokm(Seat seat, Call call) => "call " + Word(seat) + " " + Word(call);

    public static bool IsNoHokm(string line, out Seat seat, out Call call)
    {
        seat = Seat.South;
        call = Core.Call.Hokm;
        var words = Words(line);
        // Checks run left to right, so a bad seat word stops the read before ReadCall is tried and
        // call stays Hokm.
        return words is { Length: 3 }
            && words[0] == "call"
            && ReadSeat(words[1], out seat)
            && ReadCall(words[2], out call);
    }

    /// <summary>
    /// Invariant culture keeps the number as plain ASCII digits whatever the machine's culture.
    /// </summary>
    public static string VoteAsk(int seconds) => "vote naras " + seconds.ToString(CultureInfo.InvariantCulture);

    public static bool IsVoteAsk(string line, out int seconds)
    {
        seconds = 0;
        var words = Words(line);
        // NumberStyles.None accepts only digits, with no sign, so "-5" and "+5" fail and the
        // seconds are never negative.
        return words is { Length: 3 } && words[0] == "vote" && words[1] == "naras"
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds);
    }

    public static string Vote(bool yes) => "vote " + (yes ? "yes" : "no");

    public static bool IsVote(string line, out bool yes)
    {
        yes = false;
        var words = Words(line);
        // Both the verb and the answer word are checked before yes is set, so a failed read leaves
        // yes false.
        if (words is not { Length: 2 } || words[0] != "vote" || words[1] is not ("yes" or "no"))
            return false;
        yes = words[1] == "yes";
        return true;
    }

    public static string Voted(Seat seat, bool yes) => "voted " + Word(seat) + " " + (yes ? "yes" : "no");

    public static bool IsVoted(string line, out Seat seat, out bool yes)
    {
        seat = Seat.South;
        yes = false;
        var words = Words(line);
        // Only "yes" and "no" are accepted as the third word; anything else, such as "maybe",
        // fails before the seat is read.
        if (words is not { Length: 3 } || words[0] != "voted" || words[2] is not ("yes" or "no"))
            return false;
        if (!ReadSeat(words[1], out seat)) return false;
        yes = words[2] == "yes";
        return true;
    }

    public static string VoteOver(bool on) => "vote over " + (on ? "on" : "off");

    public static bool IsVoteOver(string line, out bool on)
    {
        on = false;
        var words = Words(line);
        // The verb and the second word are both checked, so "vote over on" is not taken for the
        // "vote naras <seconds>" ask.
        if (words is not { Length: 3 } || words[0] != "vote" || words[1] != "over" || words[2] is not ("on" or "off"))
            return false;
        on = words[2] == "on";
        return true;
    }

    /// <summary>
    /// The card is written through its own string form, and IsPlay reads it back with
    /// Card.TryParse.
    /// </summary>
    public static string Play(Card card) => $"play {card}";

    public static string Early(Card card) => $"early {card}";

    public static bool IsEarly(string line, out Card card)
    {
        card = default;
        var words = Words(line);
        // Two words only, the same length as "early <seat>"; the two shapes differ in whether the
        // second word reads as a card or as a seat.
        return words is { Length: 2 } && words[0] == "early" && Card.TryParse(words[1], out card);
    }

    public static string Run(IEnumerable<Card> cards) => "run " + string.Join(" ", cards);

    public static bool IsRun(string line, out Card[] cards)
    {
        cards = Array.Empty<Card>();
        var words = Words(line);
        // At least one card must follow the verb, so a bare "run" does not read.
        if (words.Length < 2 || words[0] != "run") return false;
        return ReadCardWords(words, 1, out cards);
    }

    /// <summary>Reads one plainly written card per word from <paramref name="from"/> on.</summary>
    private static bool ReadCardWords(string[] words, int from, out Card[] cards)
    {
        // The array has one slot per word after from, and each slot is filled in place by
        // Card.TryParse.
        cards = new Card[words.Length - from];
        for (int at = from; at < words.Length; at++)
            if (!Card.TryParse(words[at], out cards[at - from])) return false;
        return true;
    }

    public static string Throw(string thing, Seat at) => "throw " + thing + " " + Word(at);

    public static string Say(string phrase) => "say " + phrase;

    /// <summary>Writes a pile line: its index, how far across and down it sits, and its turn in quarters.</summary>
    /// <remarks>Across and down are kept to 0-<see cref="MostListed"/>; the turn is put right to 0-3.</remarks>
    public static string Pile(int index, int across, int down, int turns) =>
        $"pile {index} {Math.Clamp(across, 0, MostListed)} {Math.Clamp(down, 0, MostListed)} {Quarters(turns)}";

    /// <summary>Reads a pile line: <i>index</i> <i>across</i> <i>down</i> and a turn.</summary>
    public static bool IsPile(string line, out int index, out int across, out int down, out int turns)
    {
        // Five words: verb, index, across, down and turn. A three-word "pile" line is the
        // turn-only form that IsPileTurn reads.
        var words = Words(line);
        // Nothing assigns every out value and returns false in one call, so each early exit stays
        // a single statement.
        if (words.Length != 5 || words[0] != "pile") return Nothing(out index, out across, out down, out turns);
        return ReadPile(words, 1, out index, out across, out down, out turns);
    }

    /// <summary>Writes a pile turn: its index and the quarters it is turned through.</summary>
    public static string PileTurn(int index, int turns) =>
        $"pile {index} {Quarters(turns)}";

    /// <summary>Reads a pile turn: an index and the quarters it is turned through.</summary>
    public static bool IsPileTurn(string line, out int index, out int turns)
    {
        index = 0;
        turns = 0;
        var words = Words(line);
        // Shares the "pile" verb with IsPile; only the word count, three here against five there,
        // tells the two apart.
        return words.Length == 3 && words[0] == "pile" && ReadTurn(words, 1, out index, out turns);
    }

    /// <summary>Writes a shove line: its index, how far across and down, and its turn in quarters.</summary>
    /// <remarks>The same ranges as <see cref="Pile"/>.</remarks>
    public static string Shove(int index, int across, int down, int turns) =>
        $"shove {index} {Math.Clamp(across, 0, MostListed)} {Math.Clamp(down, 0, MostListed)} {Quarters(turns)}";

    /// <summary>Reads a shove line: <i>index</i> <i>across</i> <i>down</i> and a turn.</summary>
    public static bool IsShove(string line, out int index, out int across, out int down, out int turns)
    {
        var words = Words(line);
        // The same five-word shape as IsPile under the verb "shove", read by the same ReadPile
        // helper.
        if (words.Length != 5 || words[0] != "shove") return Nothing(out index, out across, out down, out turns);
        return ReadPile(words, 1, out index, out across, out down, out turns);
    }

    /// <summary>Tells a shove to everyone: the keeper, the index, how far across and down, and the turn.</summary>
    public static string Shoved(Seat keeper, int index, int across, int down, int turns) =>
        $"shoved {Word(keeper)} {index} {Math.Clamp(across, 0, MostListed)} {Math.Clamp(down, 0, MostListed)} {Quarters(turns)}";

    /// <summary>Reads a shoved line: the keeper, the index, how far across and down, and the turn.</summary>
    public static bool IsShoved(string line, out Seat keeper, out int index, out int across, out int down, out int turns)
    {
        keeper = Seat.South;
        var words = Words(line);
        // The keeper's seat is the second word, so ReadPile starts at word two; a bad seat fails
        // before any number is read.
        if (words.Length != 6 || words[0] != "shoved" || !ReadSeat(words[1], out keeper)) return Nothing(out index, out across, out down, out turns);
        return ReadPile(words, 2, out index, out across, out down, out turns);
    }

    /// <summary>Tells every table that a hand is square, and who squared it.</summary>
    public static string Squared(Seat by) => "squared " + Word(by);

    /// <summary>Reads the notice a hand is square, and who squared it.</summary>
    public static bool IsSquared(string line, out Seat by)
    {
        by = Seat.South;
        var words = Words(line);
        // Exactly two words, so "squared" alone or with extra words is rejected.
        return words.Length == 2 && words[0] == "squared" && ReadSeat(words[1], out by);
    }

    /// <summary>Tells the host whether this player is looking at the game: <c>glance on</c> or <c>glance off</c>.</summary>
    public static string Glance(bool open) => open ? "glance on" : "glance off";

    public static bool IsGlance(string line, out bool open)
    {
        var words = Words(line);
        // open is worked out from the second word before the verb is checked, so its value means
        // something only when the method returns true.
        open = words is { Length: 2 } && words[1] == "on";
        // Only "on" and "off" pass, so "glance maybe" is rejected even though open would already
        // be false.
        return words is { Length: 2 } && words[0] == "glance" && words[1] is ("on" or "off");
    }

    /// <summary>Tells every other table that a seat is looking, or has stopped: <c>glanced south on</c>.</summary>
    public static string Glanced(Seat by, bool open) => "glanced " + Word(by) + " " + (open ? "on" : "off");

    public static bool IsGlanced(string line, out Seat by, out bool open)
    {
        by = Seat.South;
        var words = Words(line);
        open = words is { Length: 3 } && words[2] == "on";
        // The seat is read last, after the cheaper word checks have passed.
        return words is { Length: 3 } && words[0] == "glanced" && words[2] is ("on" or "off") && ReadSeat(words[1], out by);
    }

    /// <summary>Tells a pile to everyone: who keeps it, its index, where it sits, and its turn.</summary>
    public static string Piled(Seat keeper, int index, int across, int down, int turns) =>
        $"piled {Word(keeper)} {index} {Math.Clamp(across, 0, MostListed)} {Math.Clamp(down, 0, MostListed)} {Quarters(turns)}";

    /// <summary>Reads a piled line: who keeps it, its index, where it sits, and its turn.</summary>
    public static bool IsPiled(string line, out Seat keeper, out int index, out int across, out int down, out int turns)
    {
        keeper = Seat.South;
        var words = Words(line);
        // Six words, keeper second, matching the Piled writer; the four-word turn-only form is
        // IsPiledTurn's.
        if (words.Length != 6 || words[0] != "piled" || !ReadSeat(words[1], out keeper)) return Nothing(out index, out across, out down, out turns);
        return ReadPile(words, 2, out index, out across, out down, out turns);
    }

    /// <summary>Tells everyone only the quarters a kept pile is turned through.</summary>
    public static string PiledTurn(Seat keeper, int index, int turns) =>
        $"piled {Word(keeper)} {index} {Quarters(turns)}";

    /// <summary>Reads a piled turn: who keeps it, its index, and the quarters.</summary>
    public static bool IsPiledTurn(string line, out Seat keeper, out int index, out int turns)
    {
        keeper = Seat.South;
        index = 0;
        turns = 0;
        var words = Words(line);
        // Four words tell the turn-only form apart from the six-word full piled line.
        return words.Length == 4 && words[0] == "piled" && ReadSeat(words[1], out keeper) && ReadTurn(words, 2, out index, out turns);
    }

    /// <summary>Reads a pile: its index, how far it sits across and down, and how many quarter turns it is through.</summary>
    private static bool ReadPile(string[] words, int from, out int index, out int across, out int down, out int turns)
    {
        // The non-short-circuit & makes all four parses run, so every out value is definitely
        // assigned even when an early one fails, as the language requires for out parameters.
        bool read = int.TryParse(words[from], NumberStyles.None, CultureInfo.InvariantCulture, out index)
            & int.TryParse(words[from + 1], NumberStyles.None, CultureInfo.InvariantCulture, out across)
            & int.TryParse(words[from + 2], NumberStyles.None, CultureInfo.InvariantCulture, out down)
            & ReadQuarters(words[from + 3], out turns);
        // The index must be 0 to 12 and across and down at most MostListed; NumberStyles.None has
        // already ruled out negatives. "pile 12 1000 0 3" reads, "pile 13 0 0 0" does not.
        return read && index < 13 && across <= MostListed && down <= MostListed;
    }

    /// <summary>Reads a pile turn: its index and how many quarter turns it is through.</summary>
    private static bool ReadTurn(string[] words, int from, out int index, out int turns) =>
        int.TryParse(words[from], NumberStyles.None, CultureInfo.InvariantCulture, out index)
        & ReadQuarters(words[from + 1], out turns)
        && index < 13;

    /// <summary>A turn in quarters as part of a line: put right first, so every writer agrees.</summary>
    private static int Quarters(int turns) => ((turns % 4) + 4) % 4;

    /// <summary>Reads a turn in quarters: a single digit from 0 to 3.</summary>
    private static bool ReadQuarters(string word, out int turns)
    {
        // Accepts exactly one char from '0' to '3', so "4", "03" and "-1" fail. Writers pass turns
        // through Quarters first, so a turn of -1 goes out as 3 and 5 as 1, and ReadQuarters
        // always accepts what they write.
        turns = word.Length == 1 && word[0] is >= '0' and <= '3' ? word[0] - '0' : 0;
        return word.Length == 1 && word[0] is >= '0' and <= '3';
    }

    /// <summary>Fails a read, leaving nothing of it behind.</summary>
    private static bool Nothing(out int index, out int across, out int down, out int turns)
    {
        // Every out value becomes 0, so a failed pile read leaves nothing half-parsed behind.
        index = across = down = 0;
        turns = 0;
        return false;
    }

    public static string Clock(int seconds) => $"clock {seconds}";

    public static bool IsClock(string line, out int seconds)
    {
        seconds = 0;
        var words = Words(line);
        // Zero seconds is refused along with negatives, so a clock that reads always counts at
        // least one second.
        return words.Length == 2 && words[0] == "clock"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds > 0;
    }

    /// <summary>
    /// The writer uses the literal "sitout", while IsSatIn below compares against the SitIn
    /// constant.
    /// </summary>
    public static string SatOut(Seat seat) => "sitout " + Word(seat);

    public static bool IsSatOut(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "sitout" && ReadSeat(words[1], out seat);
    }

    public static string SatIn(Seat seat) => "sitin " + Word(seat);

    public static bool IsSatIn(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // The sit-in reader uses the SitIn constant, so it stays in step with the SatIn writer's
        // literal only while both say "sitin".
        return words is { Length: 2 } && words[0] == SitIn && ReadSeat(words[1], out seat);
    }

    public static bool IsTea(string line)
    {
        var words = Words(line);
        // A bare one-word "tea"; the two- and three-word "tea" lines are answers, asks and reports
        // read by the other tea readers.
        return words is { Length: 1 } && words[0] == Tea;
    }

    public static string TeaAnswer(bool yes) => "tea " + (yes ? "yes" : "no");

    public static bool IsTeaAnswer(string line, out bool yes)
    {
        yes = false;
        string word = "";
        var words = Words(line);
        // Two words ending in yes or no; the two-word "tea <seat>" line fails here on the second
        // word and is read by IsTeaAsked.
        if (words is not { Length: 2 } || words[0] != Tea || words[1] is not ("yes" or "no")) return false;
        word = words[1];
        yes = word == "yes";
        return true;
    }

    public static string Kettle(Seat asker, int seconds, IEnumerable<Seat> waiting) =>
        string.Join(' ', new[] { "kettle", Word(asker), seconds.ToString(CultureInfo.InvariantCulture) }.Concat(waiting.Select(Word)));

    public static bool IsKettle(string line, out Seat asker, out int seconds, out Seat[] waiting)
    {
        asker = Seat.South;
        seconds = 0;
        waiting = Array.Empty<Seat>();

        var words = Words(line);
        // Four to six words means one to three waiting seats; a kettle line with nobody waiting
        // has three words and does not read here.
        if (words.Length < 4 || words.Length > 6 || words[0] != "kettle") return false;
        if (!ReadSeat(words[1], out asker)) return false;
        if (!int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) return false;

        // One slot for each word after the seconds, filled in place by ReadSeat.
        var holdouts = new Seat[words.Length - 3];
        for (int at = 0; at < holdouts.Length; at++)
            if (!ReadSeat(words[at + 3], out holdouts[at])) return false;
        waiting = holdouts;
        return true;
    }

    public static string TeaSaid(Seat seat, bool yes) => "tea " + Word(seat) + " " + (yes ? "yes" : "no");

    public static bool IsTeaSaid(string line, out Seat seat, out bool yes)
    {
        seat = Seat.South;
        yes = false;
        var words = Words(line);
        // Three words, with the seat in the middle; the answer word is checked before the seat is
        // parsed.
        if (words is not { Length: 3 } || words[0] != Tea || words[2] is not ("yes" or "no")) return false;
        if (!ReadSeat(words[1], out seat)) return false;
        yes = words[2] == "yes";
        return true;
    }

    public static bool IsTeaFell(string line)
    {
        var words = Words(line);
        // Compared with the TeaFell constant, "tea-", a single word that cannot be taken for a
        // bare "tea".
        return words is { Length: 1 } && words[0] == TeaFell;
    }

    public static string TeaAsked(Seat seat) => "tea " + Word(seat);

    public static bool IsTeaAsked(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // Two words with a seat second; "tea yes" fails here because ReadSeat rejects "yes".
        return words is { Length: 2 } && words[0] == Tea && ReadSeat(words[1], out seat);
    }

    /// <summary>The glasses left, one per seat from south round.</summary>
    public static string Glasses(IReadOnlyList<int> left) =>
        $"glasses {left[0]} {left[1]} {left[2]} {left[3]}";

    /// <summary>Reads the glasses left: four numbers, one per seat.</summary>
    public static bool IsGlasses(string line, out int[] left)
    {
        left = new int[4];
        var words = Words(line);
        // The verb and exactly four numbers are needed; any other count fails before parsing.
        if (words is not { Length: 5 } || words[0] != "glasses") return false;
        // The four words are paired with seats in the order south, east, north, west, and each
        // count is stored at the index of its seat's enum value.
        var caught = new[] { (Seat.South, words[1]), (Seat.East, words[2]), (Seat.North, words[3]), (Seat.West, words[4]) };
        foreach (var (id, word) in caught)
            if (!int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out left[(int)id])) return false;
        return true;
    }

    /// <summary>
    /// The fifth word is always NobodyEnds, so this writer never writes the "asker" or "all"
    /// endings that IsTeas also accepts.
    /// </summary>
    public static string Teas(int each, int northSouth, int eastWest) => $"teas {each} {northSouth} {eastWest} {NobodyEnds}";

    public static bool IsTeas(string line, out int each, out int northSouth, out int eastWest)
    {
        eastWest = northSouth = each = 0;
        var words = Words(line);
        if (words is not { Length: 5 } || words[0] != "teas") return false;
        // The parses short-circuit, so after a failure the later counts stay 0.
        return int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out each)
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out northSouth)
            && int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out eastWest)
            && IsEnds(words[4]);
    }

    /// <summary>
    /// Seconds come before the seat here, the reverse of the kettle and calling lines.
    /// </summary>
    public static string Break(int seconds, Seat asker) => $"break {seconds} {Word(asker)}";

    public static bool IsBreak(string line, out int seconds, out Seat asker)
    {
        seconds = 0;
        asker = Seat.South;
        var words = Words(line);
        // Three words: verb, seconds, seat. Zero seconds is accepted, unlike the clock, teatime
        // and teawait readers.
        return words is { Length: 3 } && words[0] == "break"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && ReadSeat(words[2], out asker);
    }

    public static bool IsResume(string line)
    {
        var words = Words(line);
        return words is { Length: 1 } && words[0] == Resume;
    }

    public static bool IsReady(string line)
    {
        var words = Words(line);
        return words is { Length: 1 } && words[0] == Ready;
    }

    public static bool IsCallOff(string line)
    {
        var words = Words(line);
        // Only a bare one-word "calloff" matches; the two- and three-word calloff lines are
        // answers and reports.
        return words is { Length: 1 } && words[0] == CallOff;
    }

    public static string CallOffAnswer(bool yes) => "calloff " + (yes ? "yes" : "no");

    public static bool IsCallOffAnswer(string line, out bool yes)
    {
        yes = false;
        string word = "";
        var words = Words(line);
        // Two words ending in yes or no, the same shape as IsTeaAnswer under the calloff verb.
        if (words is not { Length: 2 } || words[0] != CallOff || words[1] is not ("yes" or "no")) return false;
        word = words[1];
        yes = word == "yes";
        return true;
    }

    public static string Calling(Seat asker, int seconds, IEnumerable<Seat> waiting) =>
        string.Join(' ', new[] { "calling", Word(asker), seconds.ToString(CultureInfo.InvariantCulture) }.Concat(waiting.Select(Word)));

    public static bool IsCalling(string line, out Seat asker, out int seconds, out Seat[] waiting)
    {
        asker = Seat.South;
        seconds = 0;
        waiting = Array.Empty<Seat>();

        var words = Words(line);
        // Again one to three waiting seats; a calling line with none would have three words and
        // fail.
        if (words.Length < 4 || words.Length > 6 || words[0] != "calling") return false;
        if (!ReadSeat(words[1], out asker)) return false;
        if (!int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)) return false;

        var holdouts = new Seat[words.Length - 3];
        for (int at = 0; at < holdouts.Length; at++)
            if (!ReadSeat(words[at + 3], out holdouts[at])) return false;
        waiting = holdouts;
        return true;
    }

    public static string CallOffSaid(Seat seat, bool yes) => "calloff " + Word(seat) + " " + (yes ? "yes" : "no");

    public static bool IsCallOffSaid(string line, out Seat seat, out bool yes)
    {
        seat = Seat.South;
        yes = false;
        var words = Words(line);
        // Three words with the seat second, read by the same steps as IsTeaSaid.
        if (words is not { Length: 3 } || words[0] != CallOff || words[2] is not ("yes" or "no")) return false;
        if (!ReadSeat(words[1], out seat)) return false;
        yes = words[2] == "yes";
        return true;
    }

    public static bool IsCallOffFell(string line)
    {
        var words = Words(line);
        // "calloff-" is one word, so it never matches the bare "calloff" ask.
        return words is { Length: 1 } && words[0] == CallOffFell;
    }

    public static bool IsCalledOff(string line)
    {
        var words = Words(line);
        // "calledoff" is a separate one-word verb, not a calloff line with extra words.
        return words is { Length: 1 } && words[0] == CalledOff;
    }

    /// <summary>
    /// The last word is always NobodyEnds, the same as in the Teas writer.
    /// </summary>
    public static string Teatime(int each, int seconds) => $"teatime {each} {seconds} {NobodyEnds}";

    public static bool IsTeatime(string line, out int each, out int seconds)
    {
        each = seconds = 0;
        var words = Words(line);
        return words is { Length: 4 } && words[0] == "teatime"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out each)
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds > 0 && IsEnds(words[3]);
    }

    public static string TeaWait(int seconds) => $"teawait {seconds}";

    public static bool IsTeaWait(string line, out int seconds)
    {
        seconds = 0;
        var words = Words(line);
        // Like IsClock, a waiting time must be at least one second.
        return words is { Length: 2 } && words[0] == "teawait"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
            && seconds > 0;
    }

    /// <summary>Who ends a tea: nobody, the one who asked, or everybody.</summary>
    private static bool IsEnds(string word) => word is NobodyEnds or "asker" or "all";

    /// <summary>Offers the card set every table faces with.</summary>
    /// <param name="set">The card set's name, tidied the way any picked name is.</param>
    /// <param name="no">
    /// Which back of that set: <c>0</c> writes no number; <c>1</c>-<see cref="MostBackNo"/> names one.
    /// </param>
    public static string Throne(string set, int no = 0) =>
        "throne " + Tidy(set, MostAbout) + BackNoSaid(no);

    /// <summary>
    /// Discards the back number for callers that want only the set name.
    /// </summary>
    public static bool IsThrone(string line, out string set) => IsThrone(line, out set, out _);

    /// <summary>Reads a throne line's card set name and, when given, its back number.</summary>
    /// <remarks>A line whose second word names a seat is not this shape.</remarks>
    public static bool IsThrone(string line, out string set, out int no)
    {
        set = string.Empty;
        no = 0;
        var words = Words(line);
        // Two or three words: verb, set, and an optional back number.
        if (words.Length is < 2 or > 3 || words[0] != "throne") return false;
        // A three-word line whose second word is a seat is the seat form written by Throne(Seat,
        // ...), so it is refused here.
        if (words.Length == 3 && ReadSeat(words[1], out _)) return false;
        set = words[1];
        // A third word that is not a number from 1 to 999 still lets the line read, with no left
        // at 0.
        if (words.Length == 3) no = BackNo(words[2]);
        return true;
    }

    /// <summary>Tells a table which card back it dealt its hand from.</summary>
    /// <param name="back">The back's name.</param>
    /// <param name="no">The back's number, <c>1</c>-<see cref="MostBackNo"/>; <c>0</c> writes no number at all.</param>
    public static string CardBack(string back, int no = 0) =>
        "cardback " + Tidy(back, MostAbout) + BackNoSaid(no);

    /// <summary>
    /// The same shape as IsThrone under the cardback verb, here discarding the number.
    /// </summary>
    public static bool IsCardBack(string line, out string back) => IsCardBack(line, out back, out _);

    /// <summary>Reads a cardback line: the back's name, and its number when given.</summary>
    public static bool IsCardBack(string line, out string back, out int no)
    {
        back = string.Empty;
        no = 0;
        var words = Words(line);
        if (words.Length is < 2 or > 3 || words[0] != "cardback") return false;
        // A second word naming a seat marks the per-seat cardback form, which this reader does not
        // take.
        if (words.Length == 3 && ReadSeat(words[1], out _)) return false;
        back = words[1];
        // An unreadable number word leaves no at 0 while the line still reads.
        if (words.Length == 3) no = BackNo(words[2]);
        return true;
    }

    /// <summary>Reads a back's number out of a throne or cardback line's last word.</summary>
    /// <remarks><c>0</c> when the word is no number from 1 to <see cref="MostBackNo"/>.</remarks>
    public static int BackNo(string word) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out int no) && no is >= 1 and <= MostBackNo ? no : 0;

    /// <summary>
    /// A number outside 1 to 999 writes nothing, so CardBack("oak", 1000) and CardBack("oak", 0)
    /// give the same line.
    /// </summary>
    private static string BackNoSaid(int no) => no is >= 1 and <= MostBackNo ? $" {no}" : string.Empty;

    /// <summary>Chooses the table's dress: its name, its smoke, and its number.</summary>
    public static string Dress(string table, int smoke = -1, int no = 0) =>
        "dress " + Tidy(table, MostAbout) + TableLines.Said(smoke) + TableLines.NoSaid(no);

    /// <summary>
    /// Reads a dress line: its name, the smoke word after the name (<c>-1</c> when none is there), and a
    /// trailing number (<c>0</c> when none is there).
    /// </summary>
    public static bool IsDress(string line, out string table) => IsDress(line, out table, out _, out _);

    /// <summary>
    /// Keeps the smoke and drops the number, for callers that need only the first two.
    /// </summary>
    public static bool IsDress(string line, out string table, out int smoke) => IsDress(line, out table, out smoke, out _);

    public static bool IsDress(string line, out string table, out int smoke, out int no)
    {
        table = string.Empty;
        smoke = -1;
        no = 0;
        var words = Words(line);
        // Two to four words: verb, table, then an optional smoke word and an optional number.
        if (words.Length is < 2 or > 4 || words[0] != "dress") return false;
        // A seat in second place marks the per-seat dress form, so it is refused here.
        if (words.Length >= 3 && ReadSeat(words[1], out _)) return false;
        int last = words.Length;
        // When TableLines.IsNo accepts the last word it is taken as the number and peeled off
        // before the smoke word is looked at.
        if (last > 2 && TableLines.IsNo(words[last - 1]))
        {
            // A last word that IsNo accepts but TableLines.No turns into 0 fails the whole read.
            if ((no = TableLines.No(words[last - 1])) == 0) return false;
            last--;
        }
        // Once any number is removed, at most verb, table and smoke may remain.
        if (last > 3) return false;
        // With three words left the third must be a smoke word that TableLines.Smoke reads as
        // something other than -1; the table name is set only after that passes.
        if (last == 3 && (smoke = TableLines.Smoke(words[2])) == -1) return false;
        table = words[1];
        return true;
    }

    /// <summary>Chooses the table's face.</summary>
    public static string Face(string face) => "face " + Tidy(face, MostAbout);

    public static bool IsFace(string line, out string face)
    {
        face = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "face") return false;
        // The face word is taken as written; only the writer runs it through Tidy.
        face = words[1];
        return true;
    }

    public static bool IsOut(string line)
    {
        var words = Words(line);
        // A bare one-word "out"; Out also serves as the not-entered word in cup lines.
        return words is { Length: 1 } && words[0] == Out;
    }

    public static bool IsErase(string line)
    {
        var words = Words(line);
        // A bare one-word "erase"; the two-word "erase <code>" line is IsEraseWith's.
        return words is { Length: 1 } && words[0] == Erase;
    }

    /// <summary>Tells a signing-in player an erase code was sent: where it was shown, its length, and how long the player has.</summary>
    /// <remarks>An empty <paramref name="shown"/> is written as <c>-</c>.</remarks>
    public static string Erasing(string? shown, int digits, int minutes) =>
        $"erasing {(string.IsNullOrEmpty(shown) ? NoAddress : Tidy(shown, 254))} {digits} {minutes}";

    /// <summary>Reads an erasing notice; <c>-</c> reads as no address shown.</summary>
    public static bool IsErasing(string line, out string? shown, out int digits, out int minutes)
    {
        shown = null;
        digits = minutes = 0;
        var words = Words(line);
        // Exactly four words: verb, shown, digits and minutes.
        if (words.Length != 4 || words[0] != "erasing") return false;
        if (!int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out digits)
            || !int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out minutes)) return false;
        // "-" comes back as null, so callers see no address instead of a dash.
        shown = words[1] == NoAddress ? null : words[1];
        return true;
    }

    /// <summary>Asks to erase with a code, <c>-</c> when there is none.</summary>
    public static string EraseWith(string code) =>
        $"erase {(string.IsNullOrWhiteSpace(code) ? NoAddress : Tidy(code, LongestAboutName))}";

    /// <summary>Reads an erase line's code (<c>-</c> for none).</summary>
    public static bool IsEraseWith(string line, out string code)
    {
        code = string.Empty;
        var words = Words(line);
        if (words.Length != 2 || words[0] != Erase) return false;
        // "-" comes back as the empty string.
        code = words[1] == NoAddress ? string.Empty : words[1];
        return true;
    }

    /// <summary>Names a parting day.</summary>
    public static string Parting(DateOnly on) =>
        "parting " + on.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Reads a parting day.</summary>
    public static bool IsParting(string line, out DateOnly on)
    {
        on = default;
        var words = Words(line);
        // TryParseExact with the same format accepts only that exact shape, and fails on an
        // impossible day such as month 13.
        return words is { Length: 2 } && words[0] == "parting"
            && DateOnly.TryParseExact(words[1], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out on);
    }

    public static bool IsForgotten(string line)
    {
        var words = Words(line);
        // Matches a bare one-word line only.
        return words is { Length: 1 } && words[0] == Forgotten;
    }

    public static bool IsStayed(string line)
    {
        var words = Words(line);
        return words is { Length: 1 } && words[0] == Stayed;
    }

    public static bool IsNewcomer(string line)
    {
        var words = Words(line);
        return words is { Length: 1 } && words[0] == Newcomer;
    }

    /// <summary>Writes the room entries as one line.</summary>
    public static string Rooms(IEnumerable<int> entries) => "rooms " + string.Join(' ', entries);

    /// <summary>Reads a rooms line: every entry after the <c>rooms</c> verb, as whole numbers.</summary>
    public static bool IsRooms(string line, out int[] entries)
    {
        entries = Array.Empty<int>();
        var words = Words(line);
        // At least one entry is needed, so a bare "rooms" does not read.
        if (words.Length < 2 || words[0] != "rooms") return false;
        var read = new int[words.Length - 1];
        for (int at = 1; at < words.Length; at++)
        {
            // NumberStyles.Integer allows a sign, so negative entries read here, unlike the
            // digits-only shortrooms reader.
            if (!int.TryParse(words[at], NumberStyles.Integer, CultureInfo.InvariantCulture, out int entry)) return false;
            read[at - 1] = entry;
        }
        // entries is replaced only once every word has parsed, so a failure leaves the empty
        // array.
        entries = read;
        return true;
    }

    /// <summary>Writes the room entries for one short game length.</summary>
    public static string ShortRooms(int rounds, IEnumerable<int> entries) =>
        $"shortrooms {rounds} " + string.Join(' ', entries);

    /// <summary>Reads one short game length's room entries.</summary>
    public static bool IsShortRooms(string line, out int rounds, out int[] entries)
    {
        rounds = 0;
        entries = Array.Empty<int>();
        var words = Words(line);
        // A length outside ShortGames fails, so "shortrooms 4 ..." does not read.
        if (words.Length < 2 || words[0] != "shortrooms" || !Short(words[1], out rounds)) return false;
        // An empty list is allowed: "shortrooms 3" reads with no entries.
        var read = new int[words.Length - 2];
        for (int at = 2; at < words.Length; at++)
            if (!int.TryParse(words[at], NumberStyles.None, CultureInfo.InvariantCulture, out read[at - 2])) return false;
        entries = read;
        return true;
    }

    /// <summary>Takes an entry in a short game of <paramref name="rounds"/>.</summary>
    public static string SitShort(int entry, int rounds) => $"sit {entry} {rounds}";

    /// <summary>Reads a short sit: the entry and the game length.</summary>
    public static bool IsSitShort(string line, out int entry, out int rounds)
    {
        entry = rounds = 0;
        var words = Words(line);
        // Both numbers are digits only, and the round count must pass Short.
        return words.Length == 3 && words[0] == "sit"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out entry)
            && Short(words[2], out rounds);
    }

    /// <summary>Writes one short game length's queues, as number and people pairs.</summary>
    public static string ShortQueues(int rounds, IEnumerable<(int Number, int People)> queues) =>
        $"shortqueues {rounds}" + string.Concat(queues.Select(queue => $" {queue.Number} {queue.People}"));

    /// <summary>Reads one short game length's queue rows.</summary>
    public static bool IsShortQueues(string line, out int rounds, out (int Number, int People)[] queues)
    {
        rounds = 0;
        queues = Array.Empty<(int, int)>();
        var words = Words(line);
        // The total must be even, the verb and round count plus pairs: "shortqueues 5 1 4 2 0" has
        // six words and reads as rounds 5 with queues (1,4) and (2,0).
        if (words.Length < 2 || words[0] != "shortqueues" || words.Length % 2 != 0 || !Short(words[1], out rounds)) return false;
        // The number of pairs is the words after the first two, halved.
        var read = new (int, int)[(words.Length - 2) / 2];
        for (int at = 0; at < read.Length; at++)
        {
            if (!int.TryParse(words[2 + at * 2], NumberStyles.None, CultureInfo.InvariantCulture, out int number)
                || !int.TryParse(words[3 + at * 2], NumberStyles.None, CultureInfo.InvariantCulture, out int people)) return false;
            read[at] = (number, people);
        }
        queues = read;
        return true;
    }

    /// <summary>True only for an exact supported short-game count.</summary>
    private static bool Short(string word, out int rounds) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out rounds) &&
        ShortGames.Contains(rounds);
    /// <summary>
    /// The full-length sit has two words; a short sit adds the round count as a third.
    /// </summary>
    public static string Sit(int entry) => $"sit {entry}";

    public static bool IsSit(string line, out int entry)
    {
        entry = 0;
        var words = Words(line);
        // Digits only, so a negative entry fails.
        return words is { Length: 2 } && words[0] == "sit"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out entry);
    }

    /// <summary>
    /// Coins are a long, for balances beyond the int range.
    /// </summary>
    public static string Purse(long coins) => $"purse {coins}";

    public static bool IsPurse(string line, out long coins)
    {
        coins = 0;
        var words = Words(line);
        // NumberStyles.Integer lets a signed balance read.
        return words is { Length: 2 } && words[0] == "purse"
            && long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins);
    }

    public static string Waiting(int entry, int many) => $"waiting {entry} {many}";

    public static bool IsWaiting(string line, out int entry, out int many)
    {
        entry = many = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == "waiting"
            && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out entry)
            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out many);
    }

    /// <summary>Writes every queue as its number and how many sit in it.</summary>
    public static string Queues(IEnumerable<(int Number, int People)> queues) =>
        "queues " + string.Join(' ', queues.Select(queue => $"{queue.Number} {queue.People}"));

    /// <summary>Reads a queues line into its numbers and its counts, paired in order.</summary>
    public static bool IsQueues(string line, out (int Number, int People)[] queues)
    {
        queues = Array.Empty<(int, int)>();
        var words = Words(line);
        // An even count means a half pair and fails; a bare "queues" reads as an empty list.
        if (words.Length == 0 || words[0] != "queues" || words.Length % 2 != 1) return false;
        var read = new (int, int)[(words.Length - 1) / 2];
        for (int at = 0; at < read.Length; at++)
        {
            if (!int.TryParse(words[1 + at * 2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                || !int.TryParse(words[2 + at * 2], NumberStyles.None, CultureInfo.InvariantCulture, out int people))
                return false;
            read[at] = (number, people);
        }
        queues = read;
        return true;
    }

    /// <summary>
    /// Tidy removes all whitespace and caps the address at 254 chars, so it is always one word.
    /// </summary>
    public static string Door(string email) => "door " + Tidy(email, 254);

    public static bool IsDoor(string line, out string email)
    {
        email = string.Empty;
        var words = Words(line);
        // The address is taken as written, with no check of its form.
        if (words is not { Length: 2 } || words[0] != "door") return false;
        email = words[1];
        return true;
    }

    /// <summary>
    /// The shown value is written as given, so it has to be one word for IsSent's four-word shape
    /// to hold.
    /// </summary>
    public static string Sent(string shown, int digits, int minutes) => $"sent {shown} {digits} {minutes}";

    public static bool IsSent(string line, out string shown, out int digits, out int minutes)
    {
        shown = string.Empty;
        digits = minutes = 0;
        var words = Words(line);
        // Exactly four words; the shown value may be any word.
        if (words is not { Length: 4 } || words[0] != "sent") return false;
        shown = words[1];
        return int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out digits)
            && int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes);
    }

    /// <summary>
    /// The email is capped at 254 chars and the code at 12, each made one word by Tidy.
    /// </summary>
    public static string Code(string email, string code) => "code " + Tidy(email, 254) + " " + Tidy(code, LongestAboutName);

    public static bool IsCode(string line, out string email, out string code)
    {
        email = string.Empty;
        code = string.Empty;
        var words = Words(line);
        if (words is not { Length: 3 } || words[0] != "code") return false;
        email = words[1];
        code = words[2];
        return true;
    }

    public static string Signed(string address, long coins, long brought) =>
        $"signed {address} {coins} {brought}";

    /// <summary>
    /// The name passes through Handle, so it is one field.
    /// </summary>
    public static string Name(string name) => "name " + Handle(name);

    public static bool IsName(string line, out string name)
    {
        name = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "name") return false;
        // The name read back is run through Handle again, so a name typed straight onto the wire
        // gets the same shape as one this side wrote.
        name = Handle(words[1]);
        return true;
    }

    /// <summary>Tells a name and how many it has left, <c>-</c> when that is not known.</summary>
    public static string Named(string name, int? left) =>
        $"named {left?.ToString(CultureInfo.InvariantCulture) ?? NoAddress} {Handle(name)}";

    /// <summary>Reads a named line: the name, and how many it has left when that is given.</summary>
    public static bool IsNamed(string line, out string name, out int? left)
    {
        name = string.Empty;
        left = null;
        var words = Words(line);
        if (words.Length != 3 || words[0] != "named") return false;
        // The name is taken as written here, with no Handle pass, unlike IsName.
        name = words[2];
        if (words[1] == NoAddress) return true;
        // A count must be a non-negative integer; a sign is allowed by the style, but any negative
        // value fails.
        if (!int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int held)
            || held < 0) return false;
        left = held;
        return true;
    }

    /// <summary>Sends a sorting word.</summary>
    public static string Sorting(string word) => "sorting " + word;

    /// <summary>Reads a sorting line: one word of lower-case letters, digits, hyphens and dots, at most 32 long.</summary>
    public static bool IsSorting(string line, out string word)
    {
        word = string.Empty;
        var words = Words(line);
        // The word is refused past 32 chars before any of its letters are checked.
        if (words.Length != 2 || words[0] != "sorting" || words[1].Length > 32) return false;
        // Only ASCII a to z, digits, '-' and '.' are allowed, so upper case or an underscore
        // fails.
        if (!words[1].All(letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.')) return false;
        word = words[1];
        return true;
    }

    /// <summary>Tells the time zone this device is in, or <c>-</c> when it does not read as one.</summary>
    public static string Zone(string? zone) => "zone " + (ReadsAsZone(zone) ? zone : NoZone);

    /// <summary>Reads a zone line: one word that reads as a time zone, or <c>-</c> for none.</summary>
    public static bool IsZone(string line, out string? zone)
    {
        zone = null;
        var words = Words(line);
        if (words.Length != 2 || words[0] != "zone") return false;
        // "-" reads with a true result and a null zone.
        if (words[1] == NoZone) return true;
        if (!ReadsAsZone(words[1])) return false;
        zone = words[1];
        return true;
    }

    /// <summary><c>UTC</c>, or two or three slash-separated parts: letters first, then letters, digits, plus, minus and underscores.</summary>
    public static bool ReadsAsZone(string? zone)
    {
        // Null, empty and anything over 64 chars are refused first.
        if (zone is not { Length: > 0 and <= LongestZone }) return false;
        // "UTC" is the only one-part zone accepted.
        if (zone == "UTC") return true;
        var parts = zone.Split('/');
        // Two or three parts: "America/Argentina/Buenos_Aires" has three, "Etc/GMT+3" has two, and
        // a bare "GMT" has one and fails.
        if (parts.Length is not (2 or 3)) return false;
        // The first part must be ASCII letters only, so a digit or '_' there fails.
        if (parts[0].Length == 0 || !parts[0].All(char.IsAsciiLetter)) return false;
        // Each later part must be non-empty, so "Europe/" fails; it may hold letters, digits, '+',
        // '-' and '_'.
        return parts.Skip(1).All(part => part.Length > 0
            && part.All(letter => char.IsAsciiLetterOrDigit(letter) || letter is '+' or '-' or '_'));
    }

    /// <summary>
    /// The bare device line carries no pairs.
    /// </summary>
    public static string Device() => "device";

    /// <summary>Tells what this device is, as name:value pairs.</summary>
    public static string Device(IEnumerable<KeyValuePair<string, string>> about)
    {
        var line = new StringBuilder("device");
        int kept = 0;
        foreach (var (name, part) in about)
        {
            // Stops after 24 pairs, however many are offered.
            if (kept == MostAbout) break;
            // A pair is left out when its name is not 1 to 12 lower-case letters or its value is
            // empty once About has cleaned it.
            if (!ReadsAsAboutName(name) || About(part) is not { Length: > 0 } word) continue;
            // The 2 covers the space and the colon. A pair that would take the line past 512 chars
            // is skipped, not the end of the loop, so a shorter pair after it can still fit.
            if (line.Length + 2 + name.Length + word.Length > 512) continue;
            line.Append(' ').Append(name).Append(':').Append(word);
            kept++;
        }
        return line.ToString();
    }

    /// <summary>Reads the device's pairs: every well-formed pair, each value cut to <see cref="LongestAbout"/> and its spaces made readable.</summary>
    public static bool IsDevice(string line, out IReadOnlyDictionary<string, string> about)
    {
        // Ordinal comparison, so keys match byte for byte with no culture rules.
        var read = new Dictionary<string, string>(StringComparer.Ordinal);
        about = read;
        var words = Words(line);
        // Once the verb matches the read always succeeds; malformed pairs are only dropped.
        if (words.Length == 0 || words[0] != "device") return false;
        foreach (string pair in words.Skip(1))
        {
            // At most 24 distinct names are kept, checked before each pair.
            if (read.Count == MostAbout) break;
            int colon = pair.IndexOf(':');
            // colon <= 0 refuses a word with no colon, at -1, and one with an empty name, at 0.
            // The value starts after the first colon, so later colons stay in the value.
            if (colon <= 0 || !ReadsAsAboutName(pair[..colon])) continue;
            if (About(pair[(colon + 1)..]) is { Length: > 0 } word)
                read[pair[..colon]] = word.Replace(NameSpace, ' ');
        }
        return true;
    }

    /// <summary>One word of one to twelve lower-case letters.</summary>
    private static bool ReadsAsAboutName(string name) =>
        name is { Length: > 0 and <= LongestAboutName } && name.All(letter => letter is >= 'a' and <= 'z');

    /// <summary>A value as the device line holds one: control and surrogate characters out, spaces kept as <see cref="NameSpace"/>.</summary>
    /// <remarks>Spaces become <see cref="NameSpace"/> because the line is read back word by word.</remarks>
    private static string About(string? what)
    {
        // Null becomes empty, which callers treat as "no value".
        if (what is null) return string.Empty;
        var kept = new StringBuilder();
        // Trim also removes leading and trailing U+00A0, since it counts as whitespace.
        var text = what.Trim();
        // The loop ends once 48 chars are kept, so long inputs are cut off, not scanned to the
        // end.
        for (int at = 0; at < text.Length && kept.Length < LongestAbout; at++)
        {
            char letter = text[at];
            // Dropping both surrogate halves removes every character outside the Basic
            // Multilingual Plane, so a value can never end with half a pair.
            if (char.IsControl(letter) || char.IsSurrogate(letter)) continue;
            if (char.IsWhiteSpace(letter) || letter == NameSpace)
            {
                // Runs of whitespace or NameSpace become one NameSpace, so "a  b" is kept as "a",
                // NameSpace, "b".
                if (kept.Length > 0 && kept[kept.Length - 1] != NameSpace) kept.Append(NameSpace);
                continue;
            }
            kept.Append(letter);
        }
        // A NameSpace added just before the 48-char cut is removed here.
        return kept.ToString().TrimEnd(NameSpace);
    }

    /// <summary>Reads a signed line: the address, the coins, and what was brought.</summary>
    public static bool IsSigned(string line, out string address, out long coins, out long brought)
    {
        address = string.Empty;
        coins = 0L;
        brought = 0L;
        var words = Words(line);
        // Exactly four words; the address is the second word and is not checked.
        if (words is not { Length: 4 } || words[0] != "signed") return false;
        address = words[1];
        // Coins and brought both allow a sign and fit a long.
        return long.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)
            && long.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out brought);
    }

    public static string Report(Seat seat) => "report " + Word(seat);

    public static bool IsReport(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // Two words with a seat, the same shape as the other single-seat notices.
        return words is { Length: 2 } && words[0] == "report" && ReadSeat(words[1], out seat);
    }

    public static string ReportedName(Seat seat) => "reported " + Word(seat);

    public static bool IsReportedName(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // The verb "reported" keeps this apart from "report", which takes the same seat word.
        return words is { Length: 2 } && words[0] == "reported" && ReadSeat(words[1], out seat);
    }

    public static string You(Seat seat) => "you " + Word(seat);

    /// <summary>
    /// The names are joined as given, so a name holding an ordinary space would become two words;
    /// Handle's output uses NameSpace and stays one.
    /// </summary>
    public static string Table(IReadOnlyList<string> names) => "table " + string.Join(' ', names);

    /// <summary>Tells a seat's face; an empty face is written as <c>-</c>.</summary>
    public static string Face(Seat seat, string face) =>
        "face " + Word(seat) + " " + face switch { "" => NoFace, _ => Tidy(face, MostAbout) };

    /// <summary>Tells a seat's card set, with its back number when given; an empty set is written as <c>-</c>.</summary>
    public static string Throne(Seat seat, string set, int no = 0) =>
        set.Length == 0 ? "throne " + Word(seat) + " " + NoThrone
            : "throne " + Word(seat) + " " + Tidy(set, MostAbout) + BackNoSaid(no);

    public static string CardBack(Seat seat, string back, int no = 0) =>
        back.Length == 0 ? "cardback " + Word(seat) + " -"
            : "cardback " + Word(seat) + " " + Tidy(back, MostAbout) + BackNoSaid(no);

    public static string Dress(Seat seat, string table, int smoke = -1, int no = 0) =>
        string.IsNullOrEmpty(table) || table == "tile"
            ? "dress " + Word(seat) + " " + NoTable + TableLines.Said(smoke)
            : "dress " + Word(seat) + " " + Tidy(table, MostAbout) + TableLines.Said(smoke) + TableLines.NoSaid(no);

    public static string Committed(Seat seat, string hash, bool byTheHost) =>
        $"commit {Word(seat)} {hash} {(byTheHost ? "host" : "seat")}";

    public static bool IsCommitted(string line, out Seat seat, out string hash, out bool byTheHost)
    {
        seat = Seat.South;
        hash = string.Empty;
        byTheHost = false;

        var words = Words(line);
        // The last word must be "host" or "seat", which sets byTheHost.
        if (words is not { Length: 4 } || words[0] != "commit" || words[3] is not ("host" or "seat"))
            return false;
        if (!ReadSeat(words[1], out seat)) return false;

        // The hash is not checked for shape here, unlike IsCommit's Ritual.LooksLikeHash test.
        hash = words[2];
        byTheHost = words[3] == "host";
        return true;
    }

    /// <summary>
    /// A three-word "reveal" line naming the seat; IsReveal reads only the two-word form.
    /// </summary>
    public static string Opened(Seat seat, string number) => "reveal " + Word(seat) + " " + number;

    /// <summary>
    /// Written as 16 lower-case hex digits, zero-padded: a seed of 255 goes out as "seed
    /// 00000000000000ff".
    /// </summary>
    public static string Seed(ulong seed) => "seed " + seed.ToString("x16", CultureInfo.InvariantCulture);

    public static string Drew(Seat seat, Card card) => $"drew {Word(seat)} {card}";

    /// <summary>
    /// The hakem seat comes first, then the mate.
    /// </summary>
    public static string Drawn(Seat hakem, Seat mate) => "drawn " + Word(hakem) + " " + Word(mate);

    public static string Swap(Seat one, Seat other) => "swap " + Word(one) + " " + Word(other);

    public static string Pack(Seat seat) => "pack " + Word(seat);

    /// <summary>
    /// Milliseconds are written in invariant digits.
    /// </summary>
    public static string CutAsk(Seat seat, int milliseconds) => "cutting " + Word(seat) + " " + milliseconds.ToString(CultureInfo.InvariantCulture);

    public static bool IsCutAsk(string line, out Seat seat, out int milliseconds)
    {
        seat = Seat.South;
        milliseconds = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == "cutting"
            && ReadSeat(words[1], out seat)
            && words[2].Length <= 6
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out milliseconds);
    }

    public static string Cut(int cards) => "cut " + cards.ToString(CultureInfo.InvariantCulture);

    public static bool IsCut(string line, out int cards)
    {
        cards = 0;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "cut"
            && words[1].Length <= 2
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out cards);
    }

    public static string CutMade(Seat seat, int cards, bool byTheHost) =>
        $"cut {Word(seat)} {cards.ToString(CultureInfo.InvariantCulture)} {(byTheHost ? "host" : "seat")}";

    public static bool IsCutMade(string line, out Seat seat, out int cards, out bool byTheHost)
    {
        seat = Seat.South;
        cards = 0;
        byTheHost = false;
        var words = Words(line);
        if (words is not { Length: 4 } || words[0] != "cut" || words[3] is not ("host" or "seat"))
            return false;
        if (!ReadSeat(words[1], out seat)) return false;
        // The card count is held to two digits here too, so the two cut readers accept the same
        // range.
        if (words[2].Length > 2 || !int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out cards)) return false;
        byTheHost = words[3] == "host";
        return true;
    }

    public static string Hakem(Seat seat) => "hakem " + Word(seat);

    /// <summary>
    /// A bare "hand" with no cards is written when the list is empty, and ReadCards reads it back
    /// as an empty array.
    /// </summary>
    public static string Hand(IReadOnlyList<Card> cards) => "hand " + string.Join(' ', cards);

    /// <summary>
    /// The count is written with the current culture's default integer formatting.
    /// </summary>
    public static string Dealt(int each) => $"dealt {each}";

    public static string Turn(Seat seat) => "turn " + Word(seat);

    /// <summary>
    /// Three words: "hokm &lt;seat&gt; &lt;suit&gt;", the announced form.
    /// </summary>
    public static string Hokm(Seat seat, Suit suit) => "hokm " + Word(seat) + " " + Word(suit);

    public static string Middle(Seat holder, Card card) => $"middle {Word(holder)} {card}";

    public static bool IsMiddle(string line, out Seat holder, out Card card)
    {
        holder = Seat.South;
        card = default;
        var words = Words(line);
        // Compares the verb with CallMiddle; "middle taken south" fails here because "taken" is
        // not a seat, and IsMiddleTaken reads it.
        return words is { Length: 3 } && words[0] == CallMiddle
            && ReadSeat(words[1], out holder)
            && Card.TryParse(words[2], out card);
    }

    public static string MiddleTaken(Seat holder) => "middle taken " + Word(holder);

    public static bool IsMiddleTaken(string line, out Seat holder)
    {
        holder = Seat.South;
        var words = Words(line);
        // Uses the same CallMiddle verb with "taken" as the second word.
        return words is { Length: 3 } && words[0] == CallMiddle && words[1] == "taken"
            && ReadSeat(words[2], out holder);
    }

    public static string RoundsRule(int rounds) => "rule rounds " + rounds.ToString(CultureInfo.InvariantCulture);

    public static bool IsRoundsRule(string line, out int rounds)
    {
        rounds = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == "rule" && words[1] == "rounds"
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out rounds)
            && rounds > 0;
    }

    public static string EarlyRule(int cooldown) => "rule early " + cooldown.ToString(CultureInfo.InvariantCulture);

    public static bool IsEarlyRule(string line, out int cooldown)
    {
        cooldown = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == "rule" && words[1] == "early"
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out cooldown);
    }

    /// <summary>Tells that a seat has a card down early; <see cref="EarlyMine"/> names the card too.</summary>
    public static string EarlyDown(Seat seat) => "early " + Word(seat);

    public static bool IsEarlyDown(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // Two words with a seat, the same length as "early <card>"; what the second word parses as
        // tells them apart.
        return words is { Length: 2 } && words[0] == "early" && ReadSeat(words[1], out seat);
    }

    /// <summary>Tells a seat's early card.</summary>
    public static string EarlyMine(Seat seat, Card card) => $"early {Word(seat)} {card}";

    public static bool IsEarlyMine(string line, out Seat seat, out Card card)
    {
        seat = Seat.South;
        card = default;
        var words = Words(line);
        // Three words, seat then card; "early <seat> back" shares this length and is read by
        // IsEarlyUp.
        return words is { Length: 3 } && words[0] == "early" && ReadSeat(words[1], out seat)
            && Card.TryParse(words[2], out card);
    }

    /// <summary>Tells that a seat has taken its early card back: <c>early south back</c>.</summary>
    public static string EarlyUp(Seat seat) => "early " + Word(seat) + " back";

    public static bool IsEarlyUp(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        // The literal "back" third word is checked before the seat is parsed.
        return words is { Length: 3 } && words[0] == "early" && words[2] == "back" && ReadSeat(words[1], out seat);
    }

    /// <summary>
    /// The seat follows the verb, then each card.
    /// </summary>
    public static string RunLed(Seat seat, IEnumerable<Card> cards) => "run " + Word(seat) + " " + string.Join(" ", cards);

    public static bool IsRunLed(string line, out Seat seat, out Card[] cards)
    {
        seat = Seat.South;
        cards = Array.Empty<Card>();
        var words = Words(line);
        // At least one card must follow the seat; each card word is read by ReadCardWords from the
        // third word on.
        return words.Length >= 3 && words[0] == "run" && ReadSeat(words[1], out seat) && ReadCardWords(words, 2, out cards);
    }

    public static string Play(Seat seat, Card card) => $"play {Word(seat)} {card}";

    public static string Trick(Seat seat) => "trick " + Word(seat);

    public static string Over(HandResult result) =>
        $"over {Word(result.Winner)} {result.WinnerTricks} {result.LoserTricks} {(result.ShahKot ? "shahkot" : result.Kot ? "kot" : "plain")} {result.Hands}";

    public static bool IsOver(string line, Seat hakem, out HandResult result)
    {
        result = default;
        var words = Words(line);
        // Six words, with the fifth one of "plain", "kot" or "shahkot".
        if (words is not { Length: 6 } || words[0] != "over" || words[4] is not ("plain" or "kot" or "shahkot")) return false;
        if (!ReadTeam(words[1], out var team)) return false;
        if (!int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out int its)) return false;
        if (!int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out int others)) return false;
        if (!int.TryParse(words[5], NumberStyles.None, CultureInfo.InvariantCulture, out int hands)) return false;
        // The hakem comes from the caller and is not on the line. "kot" sets only the Kot flag,
        // while "shahkot" sets both Kot and ShahKot.
        result = new HandResult(team, hakem, its, others, words[4] != "plain", words[4] == "shahkot", hands);
        return true;
    }

    public static string Score(int northSouth, int eastWest) => $"score {northSouth} {eastWest}";

    public static bool IsScore(string line, out int northSouth, out int eastWest)
    {
        northSouth = eastWest = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == "score"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out northSouth)
            && int.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out eastWest);
    }

    public static string GameOver(Team team) => "game " + Word(team);

    public static string Gone(Seat seat) => "gone " + Word(seat);

    public static string Back(Seat seat) => "back " + Word(seat);

    /// <summary>
    /// The thing is written as given, so it has to be one word for IsThrow's three-word shape.
    /// </summary>
    public static string Threw(string thing, Seat at) => "threw " + thing + " " + Word(at);

    public static string Mood(Seat seat, string thing, int level) => $"mood {Word(seat)} {thing} {level}";

    public static bool IsMood(string line, out Seat seat, out string thing, out int level)
    {
        seat = Seat.South;
        thing = string.Empty;
        level = 0;
        var words = Words(line);
        if (words is not { Length: 4 } || words[0] != "mood") return false;
        if (!ReadSeat(words[1], out seat)) return false;
        // The level must be 1, 2 or 3.
        if (!int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out level) || level is < 1 or > 3) return false;
        // The thing is capped at 16 chars, and any whitespace left in it is removed.
        thing = Tidy(words[2], 16);
        return thing.Length > 0;
    }

    public static string Said(Seat from, string phrase) => "said " + Word(from) + " " + phrase;

    /// <summary>
    /// The reason is free text written as given, after the verb "no".
    /// </summary>
    public static string No(string why) => "no " + why;

    /// <summary>Tells a returning player how many changes it missed.</summary>
    public static string Catchup(int many) => $"catchup {many}";

    public static bool IsCatchup(string line, out int many)
    {
        many = 0;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "catchup"
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out many) && many <= MostCaughtUp;
    }

    public static bool IsCaughtUp(string line)
    {
        var words = Words(line);
        // A bare one-word line only.
        return words is { Length: 1 } && words[0] == CaughtUp;
    }

    public static bool IsBack(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "back" && ReadSeat(words[1], out seat);
    }

    public static bool IsGone(string line, out Seat seat)
    {
        seat = Seat.South;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "gone" && ReadSeat(words[1], out seat);
    }

    /// <summary>Reads a bare shop ask.</summary>
    public static bool IsShop(string line)
    {
        var words = Words(line);
        // A bare one-word shop ask; the overload below also reads the form that names a language.
        return words is { Length: 1 } && words[0] == Shop;
    }

    /// <summary>Asks what the shop is selling, in the named language.</summary>
    public static string ShopIn(string language) => "shop " + Tidy(language, LongestAboutName);

    /// <summary>Reads a shop ask: bare, or with a language of 2 to 12 characters.</summary>
    public static bool IsShop(string line, out string? language)
    {
        language = null;
        var words = Words(line);
        switch (words)
        {
            // List patterns match the whole word array, so a bare "shop" is the only one-word
            // match.
            case [Shop]:
                return true;
            // The language word must be 2 to 12 chars; anything else falls through to false.
            case [Shop, var name] when name.Length is >= 2 and <= LongestAboutName:
                language = name;
                return true;
        }
        return false;
    }

    /// <summary>Asks to buy one good.</summary>
    public static string Buy(string good) => "buy " + Tidy(good, LongestAbout);

    public static bool IsBuy(string line, out string good)
    {
        good = string.Empty;
        var words = Words(line);
        // The good is taken as written; the writer capped it at 48 chars with Tidy.
        if (words is not { Length: 2 } || words[0] != "buy") return false;
        good = words[1];
        return true;
    }

    /// <summary>Asks to open a chest, naming what for.</summary>
    public static string OpenChest(string chest, string what) =>
        "chest " + Tidy(chest, MostAbout) + " " + Tidy(what, 40);

    public static bool IsOpenChest(string line, out string chest, out string what)
    {
        chest = string.Empty;
        what = string.Empty;
        var words = Words(line);
        // Two or three words; with no third word the reason comes back empty.
        if (words.Length is not (2 or 3) || words[0] != "chest") return false;
        chest = words[1];
        what = words.Length == 3 ? words[2] : string.Empty;
        return true;
    }

    /// <summary>Tells where the shop stands: how many goods, chests and waiting gifts, and for how many minutes.</summary>
    public static string Kiosk(int goods, int chests, int waiting, int minutes) =>
        $"kiosk {goods} {chests} {waiting} {minutes}";

    public static bool IsKiosk(string line, out int goods, out int chests, out int waiting, out int minutes)
    {
        goods = chests = waiting = minutes = 0;
        var words = Words(line);
        // Each count allows a sign.
        return words.Length == 5 && words[0] == "kiosk"
            && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out goods)
            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out chests)
            && int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out waiting)
            && int.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes);
    }

    /// <summary>Tells one good on sale: its id, kind, price in coins and cents, whether it is owned, and its name.</summary>
    public static string Sale(string id, string kind, long coins, int cents, bool mine, string name) =>
        $"sale {id} {kind} {coins} {cents} {(mine ? "mine" : "no")} {Plain(name, NameChars)}";

    /// <summary>Reads a sale: id, kind, coins, cents, whether it is owned, and the name.</summary>
    public static bool IsSale(string line, out string id, out string kind,
        out long coins, out int cents, out bool mine, out string name)
    {
        kind = id = name = string.Empty;
        coins = 0;
        cents = 0;
        mine = false;
        // Splitting into at most seven pieces leaves the whole rest of the line, spaces included,
        // in the seventh, so a name like "gold rim" survives.
        var words = line.Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 7 || words[0] != "sale")
            return false;
        if (!long.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins))
            return false;
        if (!int.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out cents))
            return false;
        id = words[1];
        kind = words[2];
        // Only the exact word "mine" counts as owned; any other fifth word reads as not owned.
        mine = words[5] == "mine";
        name = words[6];
        return true;
    }

    /// <summary>Tells one chest: its id, price, least and most, what it holds (<c>-</c> for nothing), and its name.</summary>
    public static string Box(string id, long coins, long least, long most, string holds, string name) =>
        $"box {id} {coins} {least} {most} {(string.IsNullOrWhiteSpace(holds) ? "-" : Tidy(holds, HoldsChars))} {Plain(name, NameChars)}";

    /// <summary>Reads a chest's numbers and what it holds (empty when written as <c>-</c>).</summary>
    public static bool IsBox(string line, out string id, out long coins,
        out long least, out long most, out string holds, out string name)
    {
        name = holds = id = string.Empty;
        coins = least = most = 0;
        // As with IsSale, a limit of seven pieces keeps the name's spaces in the last piece.
        var words = line.Split(' ', 7, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 7 || words[0] != "box")
            return false;
        if (!long.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins))
            return false;
        if (!long.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out least))
            return false;
        if (!long.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out most))
            return false;

        id = words[1];
        // "-" comes back as an empty holds.
        holds = words[5] == "-" ? string.Empty : words[5];
        name = words[6];
        return true;
    }
    /// <summary>Tells the season this server is running: its id, when it ends, its door address (<c>-</c> for none) and its name.</summary>
    public static string Season(string id, long ends, string? door, string? name) =>
        $"season {Tidy(id, 32)} {ends.ToString(CultureInfo.InvariantCulture)} " +
        $"{(string.IsNullOrWhiteSpace(door) ? NoAddress : Tidy(door, 64))} {Plain(name!, NameChars)}";

    /// <summary>Reads a season's id, ends, door and name; <see cref="NoSeason"/> alone is the season-over answer (every value empty).</summary>
    public static bool IsSeason(string line, out string id, out long ends, out string door, out string name)
    {
        id = name = string.Empty;
        door = string.Empty;
        ends = 0;
        // Compared with the whole line, so "season -" with trailing text is not the season-over
        // answer.
        if (line == NoSeason) return true;
        // A limit of five pieces keeps a name with spaces in the last piece.
        var words = line.Split(' ', 5, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 5 || words[0] != "season") return false;
        // The end must be a positive number, so 0 and below fail.
        if (!long.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out ends) || ends <= 0) return false;

        id = words[1];
        // "-" reads as no door.
        door = words[3] == NoAddress ? string.Empty : words[3];
        name = words[4];
        return true;
    }

    /// <summary>Hands a store's payment token to the server, with the product it is for.</summary>
    public static string Pay(string product, string store, string token) =>
        $"pay {Tidy(product, LongestAbout)} {Tidy(store, 16)} {Tidy(token, 120)}";

    public static bool IsPay(string line, out string product, out string store, out string token)
    {
        product = store = token = string.Empty;
        var words = Words(line);
        // Exactly four words; the fields are taken as written.
        if (words is not { Length: 4 } || words[0] != "pay") return false;

        product = words[1];
        store = words[2];
        token = words[3];
        return true;
    }

    /// <summary>Tells a player where to pay.</summary>
    public static string Stores(IEnumerable<string> stores) => ("stores " + string.Join(' ', stores)).TrimEnd();

    public static bool IsStores(string line, out string[] stores)
    {
        stores = Array.Empty<string>();
        var words = Words(line);
        // A bare "stores" reads as an empty list.
        if (words.Length < 1 || words[0] != "stores") return false;

        stores = words[1..];
        return true;
    }

    /// <summary>Tells a player which chests to offer now.</summary>
    public static string Coming(IEnumerable<string> chests) =>
        ("coming " + string.Join(' ', chests.Select(chest => Tidy(chest, LongestAbout)))).TrimEnd();

    public static bool IsComing(string line, out string[] chests)
    {
        chests = Array.Empty<string>();
        var words = Words(line);
        // Everything after the verb is returned as written.
        if (words.Length < 1 || words[0] != "coming") return false;

        chests = words[1..];
        return true;
    }

    /// <summary>Tells the gifts waiting: one pair per gift, its number and its chest.</summary>
    public static string Given(IEnumerable<(long Gift, string Chest)> waiting) =>
        ("given " + string.Join(' ', waiting.Select(gift => gift.Gift.ToString(CultureInfo.InvariantCulture)
            + " " + Tidy(gift.Chest, LongestAbout)))).TrimEnd();

    public static bool IsGiven(string line, out (long Gift, string Chest)[] waiting)
    {
        waiting = Array.Empty<(long, string)>();
        var words = Words(line);
        // An odd count means the verb plus whole pairs; an even count fails.
        if (words.Length < 1 || words[0] != "given" || words.Length % 2 != 1) return false;
        var gifts = new (long, string)[(words.Length - 1) / 2];
        for (int at = 0; at < gifts.Length; at++)
        {
            // Gift numbers are digits only, so a negative gift fails the whole list.
            if (!long.TryParse(words[1 + at * 2], NumberStyles.None, CultureInfo.InvariantCulture, out long gift))
                return false;
            gifts[at] = (gift, words[2 + at * 2]);
        }
        waiting = gifts;
        return true;
    }

    /// <summary>Asks to open a waiting gift; its answer is <see cref="Gifted"/>.</summary>
    public static string OpenGiven(long gift) =>
        "chest-given " + gift.ToString(CultureInfo.InvariantCulture);

    public static bool IsOpenGiven(string line, out long gift)
    {
        gift = 0L;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "chest-given"
            && long.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out gift);
    }

    /// <summary>Tells what a gift gave when it opened: its number, its chest, the coins, and each good that came.</summary>
    public static string Gifted(long gift, string chest, long coins, IEnumerable<string> goods) =>
        string.Join(' ', new[] { "gifted", gift.ToString(CultureInfo.InvariantCulture), Tidy(chest, MostAbout),
            coins.ToString(CultureInfo.InvariantCulture) }
            .Concat(goods.Select(good => Tidy(good, LongestAbout))));

    public static bool IsGifted(string line, out long gift, out string chest, out long coins, out string[] goods)
    {
        gift = 0L;
        chest = string.Empty;
        coins = 0L;
        goods = Array.Empty<string>();
        var words = Words(line);
        // At least the verb, gift, chest and coins must be there; any goods follow.
        if (words.Length < 4 || words[0] != "gifted") return false;
        if (!long.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out gift)) return false;
        // Unlike the gift number, the coin count may be signed.
        if (!long.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)) return false;
        chest = words[2];
        goods = words[4..];
        return true;
    }

    /// <summary>Tells a player a good was got.</summary>
    public static string Got(string good) => "got " + Tidy(good, LongestAbout);

    public static bool IsGot(string line, out string good)
    {
        good = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "got") return false;

        good = words[1];
        return true;
    }

    /// <summary>Tells a player a chest opened: the chest, its coins, how many are waiting, and the goods.</summary>
    public static string Spilled(string chest, long coins, int waiting, IEnumerable<string> goods)
    {
        // Goods and chest are written as given, not run through Tidy; an empty goods list adds no
        // trailing space.
        var copies = string.Join(' ', goods);
        return $"spilled {chest} {coins} {waiting}" + (copies.Length == 0 ? string.Empty : " " + copies);
    }

    public static bool IsSpilled(string line, out string chest, out long coins,
        out int waiting, out string[] goods)
    {
        chest = string.Empty;
        coins = 0L;
        waiting = 0;
        goods = Array.Empty<string>();
        var words = Words(line);
        if (words.Length < 4 || words[0] != "spilled") return false;

        // Coins allow a sign, and so does the waiting count.
        if (!long.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)) return false;
        if (!int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out waiting)) return false;

        chest = words[1];
        goods = words[4..];
        return true;
    }

    /// <summary>Asks to open a chest with its store's own payment token.</summary>
    public static string BuyChest(string chest, string store, string token) =>
        $"chest-buy {Tidy(chest, MostAbout)} {Tidy(store, 16)} {Tidy(token, 120)}";

    public static bool IsBuyChest(string line, out string chest, out string store, out string token)
    {
        chest = store = token = string.Empty;
        var words = Words(line);
        if (words is not { Length: 4 } || words[0] != "chest-buy") return false;

        chest = words[1];
        store = words[2];
        token = words[3];
        return true;
    }

    public static string Bought(string reference, string chest, long coins,
        IEnumerable<string> goods)
    {
        var drawn = string.Join(' ', goods);
        // The reference is capped at 80 chars and the chest at 24; the goods are joined as given.
        return $"bought {Tidy(reference, 80)} {Tidy(chest, MostAbout)} {coins}"
            + (drawn.Length == 0 ? string.Empty : " " + drawn);
    }

    public static bool IsBought(string line, out string reference, out string chest, out long coins, out string[] goods)
    {
        reference = chest = string.Empty;
        coins = 0L;
        goods = Array.Empty<string>();
        var words = Words(line);
        // At least four words; goods beyond the coins are optional.
        if (words.Length < 4 || words[0] != "bought") return false;
        if (!long.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins)) return false;

        reference = words[1];
        chest = words[2];
        goods = words[4..];
        return true;
    }
    /// <summary>Tells a watched reference.</summary>
    public static string Watched(string reference) =>
        "watched " + Tidy(reference, 80);

    public static bool IsWatched(string line, out string reference)
    {
        reference = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "watched") return false;
        reference = words[1];
        return true;
    }

    /// <summary>Tells the three-face offer: its price, a mark per face, valid minutes, and the faces.</summary>
    /// <remarks>Marks: <c>y</c> owned, <c>r</c> at the dearer price, <c>o</c> at the common price; a dearer price is written after a slash.</remarks>
    public static string Three(long coins, int minutes, IReadOnlyList<string> faces,
        IEnumerable<string> mine, IReadOnlyList<long>? prices = null)
    {
        // Ownership is looked up by exact, ordinal name.
        var owned = mine.ToHashSet(StringComparer.Ordinal);
        long dearer = 0L;
        var marks = new char[faces.Count];
        for (int at = 0; at < faces.Count; at++)
        {
            // A face is marked dearer only when a price list covers it, its price differs from
            // coins, and it is not already owned.
            bool cost = prices != null && at < prices.Count && prices[at] != coins && !owned.Contains(faces[at]);
            // Owned wins over dearer, so an owned face is always 'y'.
            marks[at] = owned.Contains(faces[at]) ? 'y' : cost ? 'r' : 'o';
            // Only one dearer price is carried; when several faces differ, the last of them sets
            // the price written.
            if (cost) dearer = prices![at];
        }
        // With coins 45, faces a, b, c, a owned and prices 45, 95, 45, the marks are "yro" and the
        // price is "45/95", giving "three 45/95 yro <minutes> a b c".
        string cents = dearer > 0 ? $"{coins}/{dearer}" : coins.ToString(CultureInfo.InvariantCulture);
        return $"three {cents} {new string(marks)} {minutes} " + string.Join(' ', faces.Select(face => Tidy(face, MostAbout)));
    }

    /// <summary>Reads a three-face offer; the price reads as <c>"45"</c> or <c>"45/95"</c>.</summary>
    public static bool IsThree(string line, out long coins, out int minutes, out string[] faces, out bool[] mine)
        => IsThree(line, out coins, out minutes, out faces, out mine, out _);

    /// <summary>As before, and <paramref name="prices"/> each face's price in face order: the dearer price for mark <c>r</c>, the common price otherwise.</summary>
    public static bool IsThree(string line, out long coins, out int minutes, out string[] faces, out bool[] mine, out long[] prices)
    {
        coins = 0;
        minutes = 0;
        faces = Array.Empty<string>();
        mine = Array.Empty<bool>();
        prices = Array.Empty<long>();

        var words = Words(line);
        // Five to seven words, so one to three faces.
        if (words.Length is < 5 or > 7 || words[0] != "three") return false;

        var cents = words[1].Split('/');
        long dearer = 0L;
        // At most one slash; "45/95/120" fails.
        if (cents.Length > 2) return false;
        if (!long.TryParse(cents[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins) || coins < 0) return false;
        if (cents.Length == 2 && (!long.TryParse(cents[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out dearer) || dearer < 0)) return false;
        if (!int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)) return false;

        string mark = words[2];
        // One mark per face, each of 'o', 'r' or 'y'.
        if (mark.Length != words.Length - 4
            || mark.Any(letter => letter is not ('o' or 'r' or 'y'))) return false;
        // A dearer price must appear exactly when some face is marked 'r', in either direction.
        if (mark.Contains('r') != (cents.Length == 2)) return false;

        faces = words[4..];
        mine = mark.Select(letter => letter == 'y').ToArray();
        long common = coins;
        // Faces marked 'r' take the dearer price, and every other face, owned ones included, takes
        // the common price.
        prices = mark.Select(letter => letter == 'r' ? dearer : common).ToArray();
        return true;
    }

    /// <summary>Asks to buy a face from the three-face offer.</summary>
    public static string BuyThree(string face) => "three-buy " + Tidy(face, MostAbout);

    public static bool IsBuyThree(string line, out string[] faces)
    {
        faces = Array.Empty<string>();
        var words = Words(line);
        // One to four words, so zero to three faces; "three-buy" alone reads as an empty list.
        if (words.Length is < 1 or > 4 || words[0] != "three-buy") return false;

        faces = words[1..];
        return true;
    }

    /// <summary>Sends a notice with its id.</summary>
    public static string Notice(long id, string text) => $"notice {id} {Plain(text, 300)}";

    /// <summary>Reads a notice's id and text.</summary>
    public static bool IsNotice(string line, out long id, out string text)
    {
        id = 0;
        text = string.Empty;
        // A limit of three pieces keeps the whole text in the last piece.
        var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 3 || words[0] != "notice") return false;
        if (!long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;

        text = words[2];
        return true;
    }

    public static bool IsNoticeOff(string line)
    {
        var words = Words(line);
        // "notice-" is one word, so it cannot be taken for a notice line.
        return words is { Length: 1 } && words[0] == NoticeOff;
    }

    /// <summary>Tells where the server is.</summary>
    public static string Where(string address) => "where " + address.Trim();

    public static bool IsWhere(string line, out string address)
    {
        address = string.Empty;
        var words = Words(line);
        // The address must pass IsHouse, so only wss addresses on the listed hosts read.
        if (words is not { Length: 2 } || words[0] != "where" || !IsHouse(words[1])) return false;

        address = words[1];
        return true;
    }

    /// <summary>Whether a server address has an acceptable shape.</summary>
    /// <remarks>
    /// A WebSocket URL (<c>wss://host</c> or <c>ws://host:port</c>), or else a host and port.
    /// </remarks>
    public static bool IsAddress(string address)
    {
        // Blank, over 200 chars, or holding any whitespace is refused first.
        if (string.IsNullOrWhiteSpace(address) || address.Length > 200 || address.Any(char.IsWhiteSpace))
            return false;

        if (address.StartsWith("wss://", StringComparison.Ordinal) || address.StartsWith("ws://", StringComparison.Ordinal))
            return Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.Host.Length > 0;

        int colon = address.LastIndexOf(':');
        // Otherwise the text after the last colon is the port, which must be 1 to 65535 in plain
        // digits: "host:443" passes, while "host:0" and ":443" fail.
        return colon > 0 && int.TryParse(address[(colon + 1)..], NumberStyles.None,
            CultureInfo.InvariantCulture, out int port) && port is > 0 and < 65536;
    }

    /// <summary>Whether a server address is a <c>wss://</c> address on one of <see cref="Ours"/>.</summary>
    public static bool IsHouse(string address)
    {
        // Only wss addresses that already pass IsAddress go on.
        if (!IsAddress(address) || !address.StartsWith("wss://", StringComparison.Ordinal)) return false;
        // An address with user info before the host is refused.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0) return false;

        // IdnHost gives the ASCII form of an international host, and a trailing dot is removed, so
        // "QUAMEVEL.games." and its punycode form compare equal to the listed name.
        string host = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
        // Matching is on an exact host or a subdomain after a dot, so "shop.quamevel.games" passes
        // and "xquamevel.games" does not.
        return Ours.Any(ours => host == ours || host.EndsWith("." + ours, StringComparison.Ordinal));
    }

    /// <summary>Whether an address is an <c>https://</c> page on one of <see cref="NewerAt"/>, where a newer client is offered.</summary>
    public static bool IsNewerAt(string? address)
    {
        if (string.IsNullOrWhiteSpace(address) || address.Length > 200 || address.Any(char.IsWhiteSpace)) return false;
        if (!address.StartsWith("https://", StringComparison.Ordinal)) return false;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
            || !uri.IsDefaultPort) return false;
        // As in IsHouse, the ASCII form of the host is lower-cased and a trailing dot is dropped
        // before matching.
        string host = uri.IdnHost.ToLowerInvariant().TrimEnd('.');
        return NewerAt.Any(place => host == place || host.EndsWith("." + place, StringComparison.Ordinal));
    }

    /// <summary>Tells a client it must or should update, and the page to get a newer one at.</summary>
    /// <remarks>The address is checked with <see cref="IsNewerAt"/> on both sides; <c>-</c> when there is none.</remarks>
    public static string Update(bool must, string? address) =>
        "update " + (must ? "must" : "should") + " " + (IsNewerAt(address) ? address!.Trim() : NoAddress);

    public static bool IsUpdate(string? line, out bool must, out string? address)
    {
        must = false;
        address = null;
        var words = Words(line!);
        if (words is not { Length: 3 } || words[0] != "update" || words[1] is not ("must" or "should")) return false;
        // A third word that is neither "-" nor a page IsNewerAt accepts fails the whole line.
        if (words[2] != NoAddress && !IsNewerAt(words[2])) return false;
        must = words[1] == "must";
        // "-" reads as a null address.
        address = words[2] == NoAddress ? null : words[2];
        return true;
    }

    /// <summary>Tells that the server closes in a number of minutes.</summary>
    public static string Closing(int minutes) => $"closing {minutes}";

    public static bool IsClosing(string line, out int minutes)
    {
        minutes = 0;
        var words = Words(line);
        return words is { Length: 2 } && words[0] == "closing"
            && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)
            && minutes >= 0;
    }

    public static bool IsClosingOff(string line)
    {
        var words = Words(line);
        // "closing-" is one word, so it never matches the two-word closing line.
        return words is { Length: 1 } && words[0] == ClosingOff;
    }

    public static bool IsCups(string line)
    {
        var words = Words(line);
        // A bare "cups" is the ask; "cups <count>" is the list's header, read by IsCupList.
        return words is { Length: 1 } && words[0] == Cups;
    }

    /// <summary>Starts one cup list.</summary>
    public static string CupList(int many) => $"cups {many}";

    public static bool IsCupList(string line, out int many)
    {
        many = 0;
        var words = Words(line);
        return words.Length == 2 && words[0] == Cups
            && int.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out many)
            && many <= MostListed;
    }

    /// <summary>Describes one cup: id, entry, cap, opening and start times, how many entered, state, whether this player is in, and its name.</summary>
    public static string Cup(long id, int entry, int cap, long opens, long starts,
                             int entered, string state, bool mine, string name) =>
        $"cup {id} {entry} {cap} {opens} {starts} {entered} {state} {(mine ? "in" : Out)} {Plain(name, NameChars)}";

    /// <summary>Reads one cup line.</summary>
    public static bool IsCup(string line, out long id, out int entry, out int cap,
                             out long opens, out long starts, out int entered, out string state,
                             out bool mine, out string name)
    {
        starts = opens = id = 0L;
        entered = cap = entry = 0;
        state = name = string.Empty;
        mine = false;

        // A limit of ten pieces keeps the whole name, spaces included, in the tenth.
        var words = line.Split(' ', 10, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 10 || words[0] != "cup") return false;
        if (!long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
        if (!int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out entry)) return false;
        if (!int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out cap)) return false;
        if (!long.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out opens)) return false;
        if (!long.TryParse(words[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out starts)) return false;
        if (!int.TryParse(words[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out entered)) return false;
        // The state must be one of CupStates.
        if (Array.IndexOf(CupStates, words[7]) < 0) return false;
        // The ninth word must be "in" or "out"; anything else fails.
        if (words[8] is not ("in" or Out)) return false;

        state = words[7];
        mine = words[8] == "in";
        name = words[9];
        return true;
    }

    /// <summary>Asks to enter a cup.</summary>
    public static string Enter(long id) => $"enter {id}";

    /// <summary>
    /// One digits-only number after the verb, so a negative cup id fails.
    /// </summary>
    public static bool IsEnter(string line, out long id) => IsOneNumber(line, "enter", out id);

    /// <summary>Asks to leave a cup.</summary>
    public static string Leave(long id) => $"leave {id}";

    public static bool IsLeave(string line, out long id) => IsOneNumber(line, "leave", out id);

    /// <summary>Tells a cup was entered, and the coins.</summary>
    public static string Entered(long id, long coins) => $"entered {id} {coins}";

    /// <summary>
    /// Both numbers allow a sign, through IsTwoNumbers.
    /// </summary>
    public static bool IsEntered(string line, out long id, out long coins) => IsTwoNumbers(line, "entered", out id, out coins);

    /// <summary>Tells a cup was left, and the coins.</summary>
    public static string Left(long id, long coins) => $"left {id} {coins}";

    public static bool IsLeft(string line, out long id, out long coins) => IsTwoNumbers(line, "left", out id, out coins);

    /// <summary>Tells a cup's round is called.</summary>
    public static string Called(long id, int round) => $"called {id} {round}";

    /// <summary>
    /// A signed id and a signed round number, through IsNumberAndRound.
    /// </summary>
    public static bool IsCalled(string line, out long id, out int round) => IsNumberAndRound(line, "called", out id, out round);

    /// <summary>Tells a cup went through a round.</summary>
    public static string Through(long id, int round) => $"through {id} {round}";

    public static bool IsThrough(string line, out long id, out int round) => IsNumberAndRound(line, "through", out id, out round);

    /// <summary>Tells a cup was knocked out in a round.</summary>
    public static string Knocked(long id, int round) => $"knocked {id} {round}";

    public static bool IsKnocked(string line, out long id, out int round) => IsNumberAndRound(line, "knocked", out id, out round);

    /// <summary>Tells a cup's winning pair and what each gets.</summary>
    public static string Champions(long id, string one, string other, long each) =>
        $"champions {id} {Handle(one)} {Handle(other)} {each}";

    public static bool IsChampions(string line, out long id, out string one,
                                   out string other, out long each)
    {
        id = each = 0L;
        one = other = string.Empty;
        var words = Words(line);
        if (words is not { Length: 5 } || words[0] != "champions") return false;
        if (!long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) return false;
        // The prize allows a sign; the names are taken as written, with no second Handle pass.
        if (!long.TryParse(words[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out each)) return false;
        one = words[2];
        other = words[3];
        return true;
    }

    /// <summary>
    /// The platform is capped at 16 chars and the token at 2016, each made one word by Tidy.
    /// </summary>
    public static string Push(string platform, string token) => "push " + Tidy(platform, 16) + " " + Tidy(token, 2016);

    public static string Pushed(string platform) => "pushed " + Tidy(platform, 16);

    public static bool IsPushed(string line, out string platform)
    {
        platform = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "pushed") return false;
        platform = words[1];
        return true;
    }

    /// <summary>Sends a web key, or asks for one when there is none.</summary>
    public static string WebKey(string key) => string.IsNullOrEmpty(key) ? WebKeyAsk : "webkey " + Tidy(key, 128);

    public static bool IsWebKey(string line, out string key)
    {
        key = string.Empty;
        var words = Words(line);
        switch (words)
        {
            // A bare "webkey" is the ask, with key left empty.
            case [WebKeyAsk]:
                return true;
            // Any second word is the key; a third word fails.
            case [WebKeyAsk, var given]:
                key = given;
                return true;
        }
        return false;
    }

    public static bool IsPush(string line, out string platform, out string token)
    {
        platform = token = string.Empty;
        var words = Words(line);
        // Exactly three words; both fields are taken as written.
        if (words is not { Length: 3 } || words[0] != "push") return false;
        platform = words[1];
        token = words[2];
        return true;
    }

    /// <summary>Switches one notice channel on or off.</summary>
    public static string Notify(string channel, bool on) => "notify " + Tidy(channel, 16) + " " + (on ? "on" : "off");

    public static bool IsNotify(string line, out string channel, out bool on)
    {
        channel = string.Empty;
        on = false;
        var words = Words(line);
        // The state word is checked before the channel is taken.
        if (words is not { Length: 3 } || words[0] != "notify" || words[2] is not ("on" or "off")) return false;
        channel = words[1];
        on = words[2] == "on";
        return true;
    }

    /// <summary>Asks for a language's card names by its name and version, optionally with a pack.</summary>
    public static string Language(string language, int version) =>
        $"language {Tidy(language, 8)} {version}";

    /// <summary>
    /// The pack is written as given, after the version.
    /// </summary>
    public static string Language(string language, int version, string pack) =>
        $"language {Tidy(language, 8)} {version} {pack}";

    public static bool IsLanguage(string line, out string language, out int version, out string? pack)
    {
        language = string.Empty;
        version = 0;
        pack = null;
        var words = Words(line);
        if (words.Length is < 3 or > 4 || words[0] != "language"
            || !int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out version) || version < 0) return false;
        language = words[1];
        // A fourth word is the pack; without one, pack stays null.
        if (words.Length == 4) pack = words[3];
        return true;
    }

    /// <summary>
    /// The whole line is trimmed and compared, so only "languages" with nothing after it counts as
    /// the ask.
    /// </summary>
    public static bool IsLanguagesAsked(string line) => line.Trim() == LanguagesAsked;

    /// <summary>Writes the available language packs, each as language, version and base64 json.</summary>
    public static string LanguageList(IEnumerable<(string Language, int Version, string Json)> languages) =>
        ("languages " + string.Join(' ', languages.Select(language =>
            $"{Tidy(language.Language, 8)} {language.Version} {Convert.ToBase64String(Encoding.UTF8.GetBytes(language.Json))}"))).TrimEnd();

    /// <summary>Reads each pack's language, version and json.</summary>
    public static bool IsLanguageList(string line, out (string Language, int Version, string Json)[] languages)
    {
        languages = Array.Empty<(string, int, string)>();
        var words = Words(line);
        // After the verb the word count must divide by 3; a bare "languages" reads as an empty
        // list.
        if (words.Length < 1 || words[0] != LanguagesAsked || (words.Length - 1) % 3 != 0) return false;

        var read = new List<(string, int, string)>();
        for (int at = 1; at < words.Length; at += 3)
        {
            // A version must be non-negative.
            if (!int.TryParse(words[at + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) || version < 0) return false;
            // Invalid base64 throws FormatException, which is caught so the whole read returns
            // false.
            try { read.Add((words[at], version, Encoding.UTF8.GetString(Convert.FromBase64String(words[at + 2])))); }
            catch (FormatException) { return false; }
        }
        languages = read.ToArray();
        return true;
    }

    /// <summary>Gzips a json text and writes it as base64.</summary>
    public static string Packed(string json)
    {
        // The gzip stream must be disposed before the bytes are read, because disposing writes the
        // gzip trailer; the inner block closes it first.
        using var memory = new MemoryStream();
        using (var zip = new GZipStream(memory, CompressionLevel.Optimal))
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            zip.Write(bytes, 0, bytes.Length);
        }
        // MemoryStream.ToArray still works after the stream is closed, so the bytes are read once
        // the gzip stream has closed it.
        return Convert.ToBase64String(memory.ToArray());
    }

    /// <summary>Reads a packed text back; <c>null</c> when it is malformed or longer than <see cref="LargestPack"/>.</summary>
    public static string? Unpacked(string pack)
    {
        try
        {
            // Bad base64 or data that is not gzip throws, and the catch turns that into null.
            using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(pack)), CompressionMode.Decompress);
            using var memory = new MemoryStream();
            // Reads 16 KiB at a time.
            var buffer = new byte[16384];
            int got;
            while ((got = zip.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The limit is checked before each write, so the result never passes LargestPack;
                // one byte over gives null, not a cut-off text.
                if (memory.Length + got > LargestPack) return null;
                memory.Write(buffer, 0, got);
            }
            // GetBuffer avoids a copy, and only the first memory.Length bytes are decoded.
            return Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsOneNumber(string line, string verb, out long id)
    {
        id = 0L;
        var words = Words(line);

        // The number is digits only, so negative ids fail.
        return words is { Length: 2 } && words[0] == verb
            && long.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }

    private static bool IsTwoNumbers(string line, string verb, out long id, out long coins)
    {
        id = coins = 0L;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == verb
            && long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
            && long.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out coins);
    }

    private static bool IsNumberAndRound(string line, string verb, out long id, out int round)
    {
        id = 0L;
        round = 0;
        var words = Words(line);
        return words is { Length: 3 } && words[0] == verb
            && long.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out round);
    }

    /// <summary>Tidies a picked text for one place: leading whitespace dropped, runs of whitespace made one space, <c>-</c> when nothing remains.</summary>
    internal static string Plain(string name, int most = NameChars)
    {
        // The buffer caps the result at most chars.
        var place = new char[Math.Min(name.Length, most)];
        int placed = 0;
        bool pending = false;
        foreach (char letter in name)
        {
            if (placed == place.Length) break;
            if (char.IsWhiteSpace(letter))
            {
                // Whitespace before the first kept letter is dropped, and every later run only
                // sets pending once.
                if (pending || placed == 0) continue;
                pending = true;
            }
            else
            {
                // One space is written only when another letter follows, so trailing whitespace
                // never appears: "  a   b  " becomes "a b".
                if (pending) place[placed++] = ' ';
                pending = false;
                // Checked again after the space, since the space may have filled the last slot.
                if (placed == place.Length) break;
                place[placed++] = letter;
            }
        }
        // Text with nothing kept becomes "-".
        return placed == 0 ? "-" : new string(place, 0, placed);
    }

    /// <summary>All words in a line, for reading.</summary>
    public static string[] Words(string line)
        => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    public static string Verb(string line)
    {
        // Everything before the first space is the verb; a line with no space is all verb.
        int space = line.IndexOf(' ');

        return space < 0 ? line : line[..space];
    }

    /// <summary>
    /// Drops the secret, for callers that need only the name.
    /// </summary>
    public static bool IsHello(string line, out string name)
        => IsHello(line, out name, out _);

    public static bool IsHello(string line, out string name, out string? secret)
    {
        name = string.Empty;
        secret = null;

        var words = Words(line);
        // At least the verb and a name must be there.
        if (words.Length < 2 || words[0] != "hello")
            return false;

        // The name is run through Handle again, so a hand-typed name gets the same shape as one
        // the writer sent.
        name = Handle(words[1]);
        if (words.Length > 2)
            secret = words[2];
        return true;
    }

    /// <summary>Reads a hello's name, its secret if one was given, and its build number when the joiner reports one.</summary>
    /// <value>Zero when the fourth word is absent or no whole number of at most nine digits.</value>
    public static bool IsHello(string line, out string name, out string? secret, out int build)
    {
        build = 0;
        if (!IsHello(line, out name, out secret)) return false;

        var words = Words(line);
        // At most nine digits keeps the parse within int, since 999999999 is below int.MaxValue; a
        // longer or non-digit fourth word leaves build at 0 while the hello still reads.
        if (words.Length > 3 && words[3].Length <= 9
            && int.TryParse(words[3], NumberStyles.None, CultureInfo.InvariantCulture, out int tick))
            build = tick;
        return true;
    }

    public static bool IsCommit(string line, out string hash)
    {
        hash = string.Empty;

        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "commit")
            return false;

        // The hash must pass Ritual.LooksLikeHash before it is handed back.
        if (!Ritual.LooksLikeHash(words[1]))
            return false;

        hash = words[1];
        return true;
    }

    public static bool IsReveal(string line, out string number)
    {
        number = string.Empty;

        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "reveal")
            return false;

        // The number must pass Ritual.LooksLikeNumber.
        if (!Ritual.LooksLikeNumber(words[1]))
            return false;

        number = words[1];
        return true;
    }

    public static bool IsHokm(string line, out Suit suit)
    {
        var words = Words(line);
        // Only the two-word "hokm <suit>" form reads; the three-word announced form fails here.
        if (words is { Length: 2 } && words[0] == "hokm")
            return ReadSuit(words[1], out suit);

        // On failure suit is Spades, matching ReadSuit's failure value.
        suit = Suit.Spades;
        return false;
    }

    public static bool IsPlay(string line, out Card card)
    {
        card = default;
        var words = Words(line);

        // Two words; the three-word "play <seat> <card>" form fails here.
        return words is { Length: 2 } && words[0] == "play" && Card.TryParse(words[1], out card);
    }

    public static bool IsThrow(string line, out string thing, out Seat at)
    {
        thing = string.Empty;
        at = Seat.South;
        var words = Words(line);
        if (words is not { Length: 3 } || words[0] != "throw") return false;
        if (!ReadSeat(words[2], out at)) return false;

        // The thing is capped at 16 chars and any whitespace in it removed.
        thing = Tidy(words[1], 16);
        return true;
    }

    public static bool IsSay(string line, out string phrase)
    {
        phrase = string.Empty;
        var words = Words(line);
        if (words is not { Length: 2 } || words[0] != "say") return false;

        // The phrase is one word, cleaned the same way as a thrown thing.
        phrase = Tidy(words[1], 16);
        return true;
    }
    
    public static bool ReadCards(string line, out Card[] cards)
    {
        cards = Array.Empty<Card>();
        var words = Words(line);
        // A bare "hand" reads as an empty hand.
        if (words.Length < 1 || words[0] != "hand")
            return false;

        var all = new Card[words.Length - 1];
        for (int at = 1; at < words.Length; at++)
        {
            // One unreadable card fails the whole hand, and cards stays the empty array.
            if (!Card.TryParse(words[at], out var card))
                return false;

            all[at - 1] = card;
        }

        cards = all;
        return true;
    }

    public static bool ReadSeed(string line, out ulong seed)
    {
        seed = 0UL;
        var words = Words(line);

        return words is { Length: 2 } && words[0] == "seed"
            && ulong.TryParse(words[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out seed);
    }
}
