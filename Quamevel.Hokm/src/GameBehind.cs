/*
 * Turns a finished game into one line of space-separated words and reads such a line back. Line
 * writes thirteen fixed words, then two words per sitter with the partner first. IsLine checks
 * each word by its position and rejects any line whose word count does not match the sitter counts
 * the line itself declares.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

// One game already played, as a single wire line.
public sealed record GameBehind(
    long Id,
    long When,
    string Kind,
    int Entry,
    int To,
    bool Won,
    int Mine,
    int Theirs,
    int Rounds,
    int? Farr,
    Sitter? Partner,
    IReadOnlyList<Sitter> Against)
{
    public const string Word = "behind";

    public static string Line(GameBehind game)
    {
        // The partner becomes an array of zero or one, so its count word is 0 or 1, which are the
        // only values IsLine accepts.
        Sitter[] partner = game.Partner is { } sitting ? new[] { sitting } : Array.Empty<Sitter>();

        List<string> words =
        [
            Word,
            game.Id.ToString(CultureInfo.InvariantCulture),
            game.When.ToString(CultureInfo.InvariantCulture),
            game.Kind,
            Said(game.Entry),
            Said(game.To),
            game.Won ? "1" : "0",
            Said(game.Mine),
            Said(game.Theirs),
            Said(game.Rounds),
            game.Farr is { } farr ? farr.ToString(CultureInfo.InvariantCulture) : "-",
            Said(partner.Length),
            Said(game.Against.Count),
        ];

        foreach (Sitter sitter in partner.Concat(game.Against))
        {
            // A blank name is written as "-" so each sitter always takes exactly two words, which
            // the positional reading depends on.
            string handle = string.IsNullOrWhiteSpace(sitter.Name) ? string.Empty : Lines.Handle(sitter.Name);
            words.Add(sitter.Account.ToString(CultureInfo.InvariantCulture));
            words.Add(handle.Length == 0 ? "-" : handle);
        }

        return string.Join(' ', words);
    }

    public static bool IsLine(string line, out GameBehind? game)
    {
        game = null;
        string[] words = Lines.Words(line);

        if (words.Length < 13 || words[0] != Word) return false;

        // NumberStyles.None refuses signs and surrounding spaces, so the id and the time must be
        // plain digits.
        if (!long.TryParse(words[1], NumberStyles.None, CultureInfo.InvariantCulture, out long id)) return false;
        if (!long.TryParse(words[2], NumberStyles.None, CultureInfo.InvariantCulture, out long when)) return false;

        if (words[3] is not ("coin" or "cup")) return false;

        if (!Read(words[4], out int entry) || !Read(words[5], out int to) || words[6] is not ("0" or "1")) return false;

        if (!Read(words[7], out int mine) || !Read(words[8], out int theirs) || !Read(words[9], out int rounds)) return false;

        int? farr = null;
        if (words[10] != "-")
        {
            // Only farr may carry a sign, which matches Line, since Line writes farr without
            // clamping it.
            if (!int.TryParse(words[10], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int value)) return false;
            farr = value;
        }

        if (!Read(words[11], out int partners) || !Read(words[12], out int against) || partners > 1) return false;

        // With no partner and two opponents, this must be 13 + 2 * 2 = 17 words.
        if (words.Length != 13 + 2 * (partners + against)) return false;

        Sitter[] sitters = new Sitter[partners + against];
        for (int i = 0; i < sitters.Length; i++)
        {
            if (!long.TryParse(words[13 + 2 * i], NumberStyles.None, CultureInfo.InvariantCulture, out long account)) return false;
            string handle = words[14 + 2 * i];
            sitters[i] = new Sitter(account, handle == "-" ? string.Empty : Lines.Spaced(handle));
        }

        // Sitters are read back partner first, so skipping the partner count leaves only the
        // opponents.
        game = new GameBehind(id, when, words[3], entry, to, words[6] == "1", mine, theirs, rounds, farr,
            partners == 1 ? sitters[0] : null,
            sitters.Skip(partners).ToArray());
        return true;
    }

    /// <summary>
    /// Negatives are written as 0, so -3 becomes "0". This lets Read, which allows no sign, take
    /// every count back.
    /// </summary>
    private static string Said(int number) => Math.Max(0, number).ToString(CultureInfo.InvariantCulture);

    private static bool Read(string word, out int number) =>
        int.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out number);
}
