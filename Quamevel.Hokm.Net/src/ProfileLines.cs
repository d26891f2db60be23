using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// A player's profile and the mottos, on the wire (ADR-043). Every read
/// takes an account the server knows from the player's own connection —
/// never a name a client typed. A viewer is named by their seat where
/// they have one (<c>player</c>/<c>ally</c>), by their account where they
/// do not (<c>profile me</c>, a watcher, a friend dialog).
///
/// Numbers are decimal with no sign and no grouping: a signed or grouped
/// number is not one of ours, so a line that offers one fails as a whole.
/// A name is one word or nothing at all.
/// </summary>
public readonly record struct MottoRow(string Id, string? Badge, bool Open);

public static class ProfileLines
{
    public static readonly string[] Kinds = { "back", "table", "throne", "badge" };

    public static readonly string[] Bonds = { "none", "friend", "asked", "asking" };

    private static readonly Regex Slug = new("^[a-z][a-z0-9.-]{0,31}$", RegexOptions.Compiled);

    private static readonly Regex Month = new(@"^\d{4}-\d{2}$", RegexOptions.Compiled);

    private static readonly Regex Land = new("^[A-Z]{2}$", RegexOptions.Compiled);

    /// <summary>No number to show, and an empty dot or circle position.</summary>
    public const string None = "-";

    public const string Profile = "profile";

    /// <summary>How many media slots a profile holds.</summary>
    public const int Places = 6;

    /// <summary>Tournaments most-circled carry, most first.</summary>
    public const int MostCircled = 8;

    private const char And = '+';
    public const string Mine = "profile me";

    /// <summary>A player's profile by seat — ours to send, theirs to read.</summary>
    public static string Of(Seat seat) => $"{Profile} {Lines.Word(seat)}";

    /// <summary>A player's profile by account — a friend, a watcher, a dialog.</summary>
    public static string Of(long account) => $"{Profile} {Big(account)}";

    /// <summary>Asks the server for the player's own mottos.</summary>
    public const string Mottos = "mottos";

    /// <summary>The profile a line asks for, by seat.</summary>
    public static bool IsOfSeat(string line, out Seat seat)
    {
        var words = Lines.Words(line);
        if (words is { Length: 2 } && words[0] == Profile
            && Lines.ReadSeat(words[1], out seat))
        {
            return true;
        }

        seat = (Seat)0;

        return false;
    }

    /// <summary>The profile a line asks for, by account — a friend, a watcher.</summary>
    public static bool IsOfAccount(string line, out long account)
    {
        account = 0;
        var words = Lines.Words(line);
        if (words is { Length: 2 } && words[0] == Profile
            && Long(words[1], out account))
        {
            // Zero parses but names no account, so it is refused here after a successful parse.
            return account > 0;
        }

        return false;
    }

    /// <summary>The player's own profile, named by how much they know.</summary>
    public static bool IsMine(string line)
    {
        var words = Lines.Words(line);

        return words is { Length: 2 } && words[0] == Profile && words[1] == "me";
    }

    /// <summary>The player's own mottos.</summary>
    public static bool IsMottosAsked(string line)
    {
        var words = Lines.Words(line);

        return words is { Length: 1 } && words[0] == Mottos;
    }

    /// <summary>
    /// Sets the motto a profile shows; <see cref="None"/> clears it.
    /// </summary>
    public static string Motto(string? id) =>
        $"motto {(string.IsNullOrEmpty(id) ? None : id)}";

    /// <summary>The motto line, read back — with "-" when none.</summary>
    public static bool IsMotto(string line, out string? id)
    {
        id = null;
        // Exactly two words; a third word fails rather than being ignored.
        if (Lines.Words(line) is not [var verb, var word] || verb != "motto")
        {
            return false;
        }

        // "-" reads as a clear and leaves id null.
        if (word == None)
        {
            return true;
        }

        if (!IsSlug(word))
        {
            return false;
        }

        id = word;

        return true;
    }

    /// <summary>
    /// Asks for one media slot showing <paramref name="name"/>.
    /// </summary>
    public static string Show(int place, string kind, string name) =>
        $"show {Word(place)} {kind} {name}";

    /// <summary>Puts a slot back to its default.</summary>
    public static string Hide(int place) =>
        $"show {Word(place)} {None}";

    /// <summary>The media-slot line — either half of it (ADR-044).</summary>
    public static bool IsShow(string line, out int place, out string? kind, out string? name)
    {
        place = 0;
        kind = name = null;
        var words = Lines.Words(line);
        // The place is counted from 0, so the valid slots are 0 to 5 when Places is 6.
        if (words.Length is not (3 or 4)
            || words[0] != "show"
            || !Count(words[1], out place)
            || place >= Places)
        {
            return false;
        }

        if (words.Length == 3)
        {
            // The three-word form only clears a slot, and only with "-" as its last word.
            return words[2] == None;
        }

        if (Array.IndexOf(Kinds, words[2]) < 0 || !IsSlug(words[3]))
        {
            return false;
        }

        kind = words[2];
        name = words[3];

        return true;
    }

    /// <summary>True for a line whatever its shape — the connection parses once.</summary>
    public static bool IsAny(string line) =>
        IsOfAccount(line, out _)
        || IsMine(line)
        || IsMottosAsked(line)
        || IsMotto(line, out _)
        || IsShow(line, out _, out _, out _);

    /// <summary>
    /// A profile's head — one line.
    /// </summary>
    public static string Head(ProfileHead head)
    {
        var name = Lines.Handle(head.Name);
        // A since, country or motto that fails its pattern is sent as "-", so the head never
        // carries a value IsHead would refuse.
        var since = Month.IsMatch(head.Since ?? string.Empty) ? head.Since! : None;
        var country = Land.IsMatch(head.Country ?? string.Empty) ? head.Country! : None;
        var motto = IsSlug(head.Motto) ? head.Motto! : None;
        // A face with a space would split into two words and shift every field after it, so it is
        // sent as "-".
        var face = string.IsNullOrEmpty(head.Face) || head.Face.Contains(' ')
            ? None
            : head.Face!;

        return string.Join(
            ' ',
            Profile,
            head.Whose,
            Big(head.Account),
            name.Length == 0 ? None : name,
            since,
            country,
            motto,
            face);
    }

    /// <summary>The head, as the client reads it.</summary>
    public static bool IsHead(string line, out ProfileHead head)
    {
        head = default;
        // The head is exactly eight words; each field is one word, with "-" standing in for an
        // empty one.
        if (Lines.Words(line) is not
            [
                var verb, var whose, var account, var name,
                var since, var country, var motto, var face,
            ])
        {
            return false;
        }

        if (verb != Profile || !IsWhose(whose) || !Long(account, out var who))
        {
            return false;
        }

        if (since != None && !Month.IsMatch(since))
        {
            return false;
        }

        if (country != None && !Land.IsMatch(country))
        {
            return false;
        }

        if (motto != None && !IsSlug(motto))
        {
            return false;
        }

        head = new ProfileHead(
            whose,
            who,
            name == None ? string.Empty : Lines.Spaced(name),
            Blank(since),
            Blank(country),
            Blank(motto),
            Blank(face));

        return true;
    }

    /// <summary>The standing line — every figure, what the head does not carry.</summary>
    public static string Standing(string whose, ProfileRank rank)
    {
        // A null seal list is written as no seals, "-" in both places.
        var seals = rank.Seals ?? Array.Empty<(string, int)>();

        return string.Join(
            ' ',
            "standing",
            whose,
            Maybe(rank.Step),
            Word(rank.Farr),
            Maybe(rank.Place),
            Maybe(rank.Peak),
            seals.Length == 0 ? None : string.Join<string>(And, seals.Take(3).Select(seal => seal.Item1)),
            seals.Length == 0 ? None : string.Join<string>(And, seals.Take(3).Select(seal => Word(seal.Item2))));
    }

    /// <summary>The standing line, as the client reads it.</summary>
    public static bool IsStanding(string line, out string whose, out ProfileRank rank)
    {
        whose = string.Empty;
        rank = default;
        if (Lines.Words(line) is not
            [
                var verb, var who, var step, var farr, var place, var peak, var seal, var seat,
            ]
            || verb != "standing"
            || !IsWhose(who)
            || !ReadMaybe(step, out var height)
            || !Count(farr, out var force)
            || !ReadMaybe(place, out var high)
            || !ReadMaybe(peak, out var best)
            || (height.HasValue && height.Value >= LadderLines.Steps)
            || (best.HasValue && best.Value >= LadderLines.Steps)
            || (high.HasValue && high.Value == 0))
        {
            return false;
        }

        if (!ReadSeals(seal, seat, out var seals))
        {
            return false;
        }

        whose = who;
        rank = new ProfileRank(height, force, high, best, seals);

        return true;
    }

    /// <summary>The record line — every count, in a fixed order.</summary>
    public static string Record(string whose, ProfileRecord record) =>
        string.Join(
            ' ',
            "record",
            whose,
            Word(record.Games),
            Word(record.Won),
            Word(record.KotsGiven),
            Word(record.KotsTaken),
            Word(record.Hakem),
            Word(record.Held),
            Word(record.Run),
            Word(record.Best),
            Word(record.Cups),
            Word(record.CupsWon));

    /// <summary>The record line, as the client reads it.</summary>
    public static bool IsRecord(string line, out string whose, out ProfileRecord record)
    {
        whose = string.Empty;
        record = default;
        var words = Lines.Words(line);
        if (words.Length != 12 || words[0] != "record" || !IsWhose(words[1]))
        {
            return false;
        }

        // Ten counts follow the verb and the whose, in the order Record writes them; words[2 +
        // place] maps place 0 to games and place 9 to cups won.
        var counts = new int[10];
        for (var place = 0; place < counts.Length; place++)
        {
            if (!Count(words[2 + place], out counts[place]))
            {
                return false;
            }
        }

        // The counts must agree among themselves: won never exceeds games, held never exceeds
        // hakem, cups won never exceeds cups, and run never exceeds best. A line that breaks any
        // of these fails as a whole.
        if (counts[1] > counts[0]
            || counts[5] > counts[4]
            || counts[6] > counts[7]
            || counts[9] > counts[8])
        {
            return false;
        }

        whose = words[1];
        record = new ProfileRecord(
            counts[0],
            counts[1],
            counts[2],
            counts[3],
            counts[4],
            counts[5],
            counts[6],
            counts[7],
            counts[8],
            counts[9]);

        return true;
    }

    /// <summary>The partner line.</summary>
    public static string Beside(string whose, ProfileNear partner) =>
        Near("beside", whose, partner);

    /// <summary>The partner line.</summary>
    public static bool IsBeside(string line, out string whose, out ProfileNear partner) =>
        IsNear("beside", line, out whose, out partner);

    /// <summary>The rival line.</summary>
    public static string Rival(string whose, ProfileNear rival) =>
        Near("rival", whose, rival);

    /// <summary>The rival line.</summary>
    public static bool IsRival(string line, out string whose, out ProfileNear rival) =>
        IsNear("rival", line, out whose, out rival);

    /// <summary>The versus line, in the field order the row carries.</summary>
    public static string Versus(string whose, ProfileVersus versus) =>
        string.Join(
            ' ',
            "versus",
            whose,
            Word(versus.Together),
            Word(versus.TogetherWon),
            Word(versus.Against),
            Word(versus.Mine),
            Word(versus.Theirs),
            Big(versus.LastWhen),
            versus.LastPartners ? 1 : 0,
            versus.LastWon ? 1 : 0,
            Word(versus.LastMine),
            Word(versus.LastTheirs));

    /// <summary>The versus line, as the client reads it.</summary>
    public static bool IsVersus(string line, out string whose, out ProfileVersus versus)
    {
        whose = string.Empty;
        versus = default;
        var words = Lines.Words(line);
        if (words.Length != 12 || words[0] != "versus" || !IsWhose(words[1]))
        {
            return false;
        }

        // Won together is a share of games together and may not exceed it.
        if (!Count(words[2], out var games) || !Count(words[3], out var tied) || tied > games)
        {
            return false;
        }

        // Both our score and theirs come out of the matched count, so their sum may not exceed it.
        // With 10 matched, 6 and 5 fail.
        if (!Count(words[4], out var matched)
            || !Count(words[5], out var scores)
            || !Count(words[6], out var taken)
            || scores + taken > matched)
        {
            return false;
        }

        // The two flags are exactly "0" or "1"; any other digit, or a word, fails the line rather
        // than reading as true.
        if (!Long(words[7], out var when)
            || words[8] is not ("0" or "1")
            || words[9] is not ("0" or "1")
            || !Count(words[10], out var yourScore)
            || !Count(words[11], out var theirScore))
        {
            return false;
        }

        whose = words[1];
        versus = new ProfileVersus(
            games, tied, matched, scores, taken,
            when,
            words[8] == "1", words[9] == "1",
            yourScore, theirScore);

        return true;
    }

    /// <summary>The bond between the viewer and the player they look at.</summary>
    public static string Mate(string whose, string bond) =>
        $"mate {whose} {(Array.IndexOf(Bonds, bond) < 0 ? Bonds[0] : bond)}";

    /// <summary>The bond line.</summary>
    public static bool IsMate(string line, out string whose, out string bond)
    {
        whose = bond = string.Empty;
        if (Lines.Words(line) is not [var verb, var name, var shape]
            || verb != "mate"
            || !IsWhose(name)
            || Array.IndexOf(Bonds, shape) < 0)
        {
            return false;
        }

        whose = name;
        bond = shape;

        return true;
    }

    /// <summary>One tournament circled on a profile, with its name on one line.</summary>
    public static string Circled(string whose, long patoq, string name)
    {
        // Splitting on null breaks at any white space and drops empties, so tabs and newlines in a
        // name fold into single spaces and the line stays one line. The name is then cut to 64
        // characters.
        var one = string.Join(' ', (name ?? string.Empty).Split(null as char[], StringSplitOptions.RemoveEmptyEntries));

        // A blank name goes out as "-", and IsCircled turns "-" back into an empty name.
        return $"circled {whose} {Big(patoq)} {(one.Length == 0 ? None : one.Length > 64 ? one[..64] : one)}";
    }

    /// <summary>The circled line, as the client reads it.</summary>
    public static bool IsCircled(string line, out string whose, out long patoq, out string name)
    {
        whose = name = string.Empty;
        patoq = 0;
        // The split stops at four parts, so the tournament name keeps its inner spaces as one
        // trailing word. Every other reader splits on every space.
        var words = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words is not [_, var who, var id, var one] || words[0] != "circled" || !IsWhose(who) || !Long(id, out patoq) || patoq <= 0)
        {
            return false;
        }

        whose = who;
        name = one == None ? string.Empty : one;

        return true;
    }

    /// <summary>One media-slot row of a profile.</summary>
    public static string Shown(string whose, ProfileShown shown) =>
        $"shown {whose} {Word(shown.Place)} {shown.Kind} {shown.Name}";

    /// <summary>One media-slot row, as the client reads it.</summary>
    public static bool IsShown(string line, out string whose, out ProfileShown shown)
    {
        whose = string.Empty;
        shown = default;
        if (Lines.Words(line) is not [var verb, var who, var place, var kind, var name]
            || verb != "shown"
            || !IsWhose(who))
        {
            return false;
        }

        if (!Count(place, out var slot)
            || slot >= Places
            || Array.IndexOf(Kinds, kind) < 0
            || !IsSlug(name))
        {
            return false;
        }

        whose = who;
        shown = new ProfileShown(slot, kind, name);

        return true;
    }

    /// <summary>
    /// A whose is either a seat word or an account above zero; 0 fails.
    /// </summary>
    private static bool IsWhose(string word) =>
        Lines.ReadSeat(word, out _) || (Long(word, out var account) && account > 0);

    private static string Near(string verb, string whose, ProfileNear near)
    {
        var name = Lines.Handle(near.Name);

        return $"{verb} {whose} {Big(near.Account)} {(name.Length == 0 ? None : name)} {Word(near.Games)}";
    }

    private static bool IsNear(
        string verb,
        string line,
        out string whose,
        out ProfileNear near)
    {
        whose = string.Empty;
        near = default;
        var words = Lines.Words(line);
        if (words.Length != 5 || words[0] != verb || !IsWhose(words[1]))
        {
            return false;
        }

        // A partner or rival must have played at least one game with the player; zero together
        // fails the line.
        if (!Long(words[2], out var account)
            || account <= 0
            || !Count(words[4], out var together)
            || together == 0)
        {
            return false;
        }

        whose = words[1];
        near = new ProfileNear(
            account,
            words[3] == None ? string.Empty : Lines.Spaced(words[3]),
            together);

        return true;
    }

    /// <summary>The end of the profile.</summary>
    public static string End(string whose) => "profiled " + whose;

    /// <summary>The end of the profile.</summary>
    public static bool IsEnd(string line, out string whose)
    {
        whose = string.Empty;
        if (Lines.Words(line) is not [var verb, var name]
            || verb != "profiled"
            || !IsWhose(name))
        {
            return false;
        }

        whose = name;

        return true;
    }

    /// <summary>The mottos' head, with how many follow.</summary>
    public static string MottosHead(int many) => Mottos + " " + Word(many);

    /// <summary>The mottos' head, with how many follow.</summary>
    public static bool IsMottosHead(string line, out int many)
    {
        many = 0;

        return Lines.Words(line) is [var head, var count]
            && head == Mottos
            && Count(count, out many)
            && many <= 1000;
    }

    /// <summary>One motto — its id, its badge, whether it is open.</summary>
    public static string Saying(MottoRow motto) =>
        $"saying {motto.Id} {motto.Badge ?? None} {(motto.Open ? 1 : 0)}";

    /// <summary>One motto — its id, its badge, whether it is open.</summary>
    public static bool IsSaying(string line, out MottoRow motto)
    {
        motto = default;
        if (Lines.Words(line) is not [var verb, var id, var badge, var shown]
            || verb != "saying"
            || !IsSlug(id))
        {
            return false;
        }

        if (badge != None && !IsSlug(badge))
        {
            return false;
        }

        if (shown is not ("0" or "1"))
        {
            return false;
        }

        motto = new MottoRow(id, badge == None ? null : badge, shown == "1");

        return true;
    }

    /// <summary>
    /// Turns "-" into the empty string and passes every other word through.
    /// </summary>
    private static string Blank(string? word) => word == None ? string.Empty : word!;

    private static string Maybe(int? number) =>
        number is { } value ? Word(value) : None;

    private static bool ReadMaybe(string word, out int? number)
    {
        number = null;
        if (word == None)
        {
            return true;
        }

        if (!Count(word, out var value))
        {
            return false;
        }

        number = value;

        return true;
    }

    /// <summary>
    /// The seals a standing line carries, paired by position with the
    /// medals; a medal is 1 to 4, and there is one medal for each seal.
    /// </summary>
    private static bool ReadSeals(
        string ids,
        string medals,
        out (string Id, int Medal)[] seals)
    {
        seals = Array.Empty<(string, int)>();
        // With no seals the medals must be "-" too; a line with medals but no seals fails.
        if (ids == None)
        {
            return medals == None;
        }

        if (!HonourLines.IsSet(ids, out var codes))
        {
            return false;
        }

        // Medals are split without dropping empties, so "1++2" gives an empty token that fails
        // Count, and a missing or extra medal fails the length check.
        var tokens = medals.Split(And);
        if (tokens.Length != codes.Length)
        {
            return false;
        }

        var paired = new (string, int)[codes.Length];
        for (var place = 0; place < codes.Length; place++)
        {
            // A medal is 1 to 4 inclusive; 0 and 5 both fail.
            if (!Count(tokens[place], out var medal) || medal is < 1 or > 4)
            {
                return false;
            }

            paired[place] = (codes[place], medal);
        }

        seals = paired;

        return true;
    }

    /// <summary>
    /// Negatives are written as 0, because Count and Long refuse a sign and would fail the whole
    /// line.
    /// </summary>
    private static string Word(int number) =>
        Math.Max(0, number).ToString(CultureInfo.InvariantCulture);

    private static string Big(long number) =>
        Math.Max(0, number).ToString(CultureInfo.InvariantCulture);

    // No sign, no grouping — a signed number fails to parse, as everywhere else here.
    private static bool Count(string word, out int number) =>
        int.TryParse(
            word,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out number);

    /// <summary>
    /// Like Count: a sign or grouping fails the parse, and so does a number too large for a long.
    /// </summary>
    private static bool Long(string word, out long number) =>
        long.TryParse(
            word,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out number);

    /// <summary>
    /// A slug starts with a lowercase letter and runs at most 32 characters of lowercase letters,
    /// digits, dots and dashes. A null word is simply not a slug.
    /// </summary>
    public static bool IsSlug(string word) => word != null && Slug.IsMatch(word);
}

/// <summary>
/// The player's saved phrases and faces (ADR-044). Neither a seat nor a
/// game: any frame, any view, read or changed only by the player.
/// </summary>
public static class SayLines
{
    public const string Word = "sayings";

    /// <summary>
    /// Knowing and Word are the same verb.
    /// </summary>
    public const string Knowing = "sayings";

    /// <summary>How many phrases a draw holds.</summary>
    public const int PhrasesHeld = 8;

    /// <summary>How many faces a draw holds.</summary>
    public const int FacesHeld = 6;

    public const int MostKept = 2;

    /// <summary>
    /// The phrases a button may say.
    /// </summary>
    public static readonly IReadOnlyList<string> Phrases = new[]
    {
        "nice", "hurry", "again", "sorry", "tea",
        "gg", "quamevel-game", "quamevel-luck", "quamevel-one",
        "hello", "thanks", "bravo", "what-a-round",
        "oh-no", "good-luck", "well-fought", "close",
        "bad-luck", "easy", "thinking", "no-way",
        "goodbye", "welcome", "cheers", "moment",
        "kot-coming", "be-back", "pure-luck", "master", "yes",
        "ouch", "no-hard-feelings", "next-ours", "fun", "good-night",
    };

    /// <summary>The faces, in shelf order.</summary>
    public static readonly IReadOnlyList<string> Faces = new[]
    {
        "e-laugh", "e-clap", "e-cry", "e-fire", "e-love", "e-cool",
        "e-angry", "e-think", "e-shock", "e-thumb", "e-sleep", "e-party",
    };

    /// <summary>The earlier set of phrases.</summary>
    public static readonly IReadOnlyList<string> Old = new[]
    {
        "nice", "hurry", "again", "sorry", "tea", "gg", "quamevel-game", "quamevel-luck", "quamevel-one",
    };

    /// <summary>
    /// Ordinal comparison, so "Nice" is not "nice". Phrases and faces share one set, since a
    /// compose slot may hold either.
    /// </summary>
    private static readonly HashSet<string> Known =
        new(Phrases.Concat(Faces), StringComparer.Ordinal);

    /// <summary>Whether a compose slot may hold it.</summary>
    public static bool Knows(string word) => Known.Contains(word);

    /// <summary>The prefix a face carries on the wire.</summary>
    public const string FaceMark = "e-";

    /// <summary>Whether a word is a face.</summary>
    public static bool IsFace(string word) => word.StartsWith(FaceMark, StringComparison.Ordinal);

    /// <summary>
    /// Phrases and faces, each drawn from its own shelf, each kept in
    /// shelf order. The caller supplies the random source.
    /// </summary>
    public static IReadOnlyList<string> Draw(Random random) =>
        Some(Phrases, PhrasesHeld, random).Concat(Some(Faces, FacesHeld, random)).ToArray();

    // One partial shuffle, the places sorted afterwards.
    private static IEnumerable<string> Some(IReadOnlyList<string> from, int many, Random random)
    {
        var places = Enumerable.Range(0, from.Count).ToArray();
        // A partial Fisher–Yates: each step swaps a not-yet-chosen place into the front, so after
        // many steps the front holds a uniform pick without repeats. The second bound stops a
        // shelf shorter than many from running past its end; it then yields every word.
        for (var held = 0; held < many && held < places.Length; held++)
        {
            // Next(n) is exclusive, so swap ranges over held to the last place, and held itself
            // may stay put.
            var swap = held + random.Next(places.Length - held);
            (places[held], places[swap]) = (places[swap], places[held]);
        }

        // Sorting the drawn places puts the chosen words back in shelf order, so a draw never
        // shows its random order. With 12 faces and 6 held, places 0..5 of the array are the pick,
        // and their sorted indices index the shelf.
        return places.Take(many).OrderBy(place => place).Select(place => from[place]);
    }

    /// <summary>The saved set, in sync order, without the words that are no longer saveable.</summary>
    public static string Held(IEnumerable<string> words) =>
        $"{Word} {string.Join(',', words.Where(Knows).Distinct())}";

    /// <summary>The saved set, read back from the line.</summary>
    public static bool IsHeld(string line, out IReadOnlyList<string> words)
    {
        words = Array.Empty<string>();
        // The set is one word after the verb, so a saved word with a space would break the line;
        // none of the known words holds one.
        if (Lines.Words(line) is not [var verb, var value] || verb != Word)
        {
            return false;
        }

        // Empty entries from doubled commas are dropped, then unknown words and repeats, so a line
        // with no known words still reads, as an empty set.
        words = value.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(Knows)
            .Distinct()
            .ToArray();

        return true;
    }
}
