/*
 * Builds and parses single-line text records, each a keyword followed by space-separated fields.
 * Every writer has a matching Is method that splits the line, checks the keyword, word count,
 * state word and numeric limits, and returns false on any mismatch, leaving its outputs at zero or
 * default. Numbers are written clamped to zero in invariant culture and read back with
 * NumberStyles.None, so what a writer emits stays readable. The record structs at the end carry
 * the parsed fields.
 */
using System.Globalization;

namespace Quamevel.Hokm.Net;

public static class LookLines {
  public const string Waiting = "waiting";
  public const string Playing = "playing";
  public const string Done = "done";
  /// <summary>
  /// Upper limit on the row count accepted by IsPastHead.
  /// </summary>
  public const int MostPast = 30;
  public static readonly string[] CupStates = ["soon", "open", "playing", "done", "off"];
  /// <summary>
  /// Upper limit on the row count accepted by IsDrawHead, so "draw 7 2 33" is rejected.
  /// </summary>
  public const int MostTables = 32;
  /// <summary>
  /// Written in place of an empty face or an empty cup name, so each field still takes exactly one
  /// word.
  /// </summary>
  public const string Nobody = "-";

  public static string Draw(long id) => "draw " + Word(id);

  public static bool IsDraw(string line, out long id) {
    id = 0;
    string[] words = Lines.Words(line);
    return words is { Length: 2 } && words[0] == "draw" && Number(words[1], out id);
  }

  public static string DrawHead(long id, int round, int rows) =>
    $"draw {Word(id)} {Word(round)} {Word(rows)}";

  public static bool IsDrawHead(string line, out long id, out int round, out int rows) {
    id = 0;
    round = rows = 0;
    string[] words = Lines.Words(line);
    return words is { Length: 4 }
        && words[0] == "draw"
        && Number(words[1], out id)
        && Count(words[2], out round)
        && Count(words[3], out rows)
        && rows <= MostTables;
  }

  public static string Bench(Bench bench) => string.Join(' ', "bench", Word(bench.Number), bench.State,
    Word(bench.A), Word(bench.B), Lines.Handle(bench.A1), Lines.Handle(bench.A2), Lines.Handle(bench.B1), Lines.Handle(bench.B2));

  public static bool IsBench(string line, out Bench bench) {
    bench = default;
    string[] words = Lines.Words(line);
    if (words is not { Length: 9 } || words[0] != "bench") return false;
    string state = words[2];
    // The state must be one of the three bench states. This is checked before any number is
    // parsed.
    if (state is not (Waiting or Playing or Done)) return false;
    if (!(Count(words[1], out int number) && number >= 1
          && Count(words[3], out int index)
          && Count(words[4], out int aside))) return false;
    bench = new Bench(number, state, index, aside, words[5], words[6], words[7], words[8]);
    return true;
  }

  public const string Past = "past";
  /// <summary>
  /// Upper limit on the row count accepted by IsBracketHead.
  /// </summary>
  public const int MostKnots = 63;

  public static bool IsPast(string line) {
    string[] words = Lines.Words(line);
    return words is { Length: 1 } && words[0] == Past;
  }

  public static string PastHead(int rows) => "past " + Word(rows);

  public static bool IsPastHead(string line, out int rows) {
    rows = 0;
    string[] words = Lines.Words(line);
    return words is { Length: 2 } && words[0] == Past
        && Count(words[1], out rows) && rows <= MostPast;
  }

  public static string PastCup(PastCup cup) => string.Join(' ', "pastcup", Word(cup.Id), Word(cup.Started),
    Word(cup.Entry), Word(cup.Played), Word(cup.Window), Lines.Handle(cup.First), Lines.Handle(cup.Second),
    Tidy(cup.Name));

  public static bool IsPastCup(string line, out PastCup cup) {
    cup = default;
    // Splitting into at most nine parts keeps the rest of the line, inner spaces included, in the
    // last word. For example, "pastcup 1 2 3 4 5 x y Spring Open" yields the name "Spring Open".
    string[] words = line.Split(' ', 9, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length != 9 || words[0] != "pastcup") return false;
    if (!Number(words[1], out long id) || !Number(words[2], out long started)
        || !Count(words[3], out int entry) || !Count(words[4], out int played)
        || !Count(words[5], out int window)) return false;
    string name = words[8].Trim();
    // A name made only of spaces is rejected after trimming.
    if (name.Length == 0) return false;
    cup = new PastCup(id, started, entry, played, window, words[6], words[7], name);
    return true;
  }

  public static string Bracket(long id) => "bracket " + Word(id);

  public static bool IsBracket(string line, out long id) {
    id = 0;
    string[] words = Lines.Words(line);
    return words is { Length: 2 } && words[0] == "bracket" && Number(words[1], out id);
  }

  public static string BracketHead(BracketHead head) => string.Join(' ', "bracket", Word(head.Id), head.State,
    Word(head.Rounds), Word(head.Round), Word(head.At), Word(head.Rows));

  public static bool IsBracketHead(string line, out BracketHead head) {
    head = default;
    string[] words = Lines.Words(line);
    if (words is not { Length: 7 } || words[0] != "bracket") return false;
    if (Array.IndexOf(CupStates, words[2]) < 0) return false;
    if (!Number(words[1], out long id) || !Count(words[3], out int rounds) || !Count(words[4], out int round)
        || !Number(words[5], out long at) || !Count(words[6], out int rows)) return false;
    // The round may equal but not exceed the round count. With rounds 3, round 4 fails, while
    // round 0 passes.
    if (rows > MostKnots || round > rounds) return false;
    head = new BracketHead(id, words[2], rounds, round, at, rows);
    return true;
  }

  public static string Knot(Knot knot) => string.Join(' ', "knot", Word(knot.Round), Word(knot.Number),
    knot.State, Word(knot.A), Word(knot.B), Chair(knot.A1), Chair(knot.A2), Chair(knot.B1), Chair(knot.B2));

  public static bool IsKnot(string line, out Knot knot) {
    knot = default;
    string[] words = Lines.Words(line);
    // Eighteen words are six leading fields plus four chairs of three words each: account, face
    // and name.
    if (words.Length != 18 || words[0] != "knot") return false;
    string state = words[3];
    if (state is not (Waiting or Playing or Done)) return false;
    if (!(Count(words[1], out int round) && round >= 1
          && Count(words[2], out int number) && number >= 1
          && Count(words[4], out int a)
          && Count(words[5], out int b))) return false;
    var chairs = new KnotChair[4];
    for (int i = 0; i < 4; i++) {
      // Chair i starts at word 6 + 3i, so the third chair (i = 2) reads words 12, 13 and 14.
      if (!Number(words[6 + i * 3], out long account)) return false;
      chairs[i] = new KnotChair(account, words[7 + i * 3], words[8 + i * 3]);
    }
    knot = new Knot(round, number, state, a, b, chairs[0], chairs[1], chairs[2], chairs[3]);
    return true;
  }

  /// <summary>
  /// An empty face is written as Nobody, so each chair always occupies exactly three words and
  /// IsKnot's fixed offsets line up.
  /// </summary>
  private static string Chair(KnotChair chair) => string.Join(' ',
    Word(chair.Account),
    chair.Face.Length == 0 ? Nobody : Lines.Tidy(chair.Face, 24),
    Lines.Handle(chair.Name));

  private static string Tidy(string name) {
    // Splitting on null splits on any whitespace and drops empty entries, so runs of spaces, tabs
    // or newlines collapse to single spaces. A null or blank name becomes Nobody.
    string words = string.Join(' ', (name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    return words.Length == 0 ? Nobody : words;
  }

  /// <summary>
  /// Negative values are written as "0", for example -5 becomes "0". The int overloads reach this
  /// through implicit widening.
  /// </summary>
  private static string Word(long number) => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);

  /// <summary>
  /// NumberStyles.None allows digits only, with no sign, whitespace or separators.
  /// </summary>
  private static bool Number(string word, out long number) =>
    long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);

  private static bool Count(string word, out int number) =>
    int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}

public readonly record struct Bench(int Number, string State, int A, int B, string A1, string A2, string B1, string B2);

public readonly record struct BracketHead(long Id, string State, int Rounds, int Round, long At, int Rows);

public readonly record struct KnotChair(long Account, string Face, string Name) {
  /// <summary>
  /// Faces read by IsKnot keep the literal Nobody word that Chair wrote for an empty face, so this
  /// treats both an empty face and Nobody as no face.
  /// </summary>
  public bool HasFace => Face.Length > 0 && Face != LookLines.Nobody;
}
