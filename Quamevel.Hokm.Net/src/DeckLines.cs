/*
 * Writes and reads the deck lines: "deck d" for a seat's chosen deck and "deck N d" naming the
 * deck a given seat wears. The shared deck travels as "fereydun" or "-", and any name outside the
 * Fine rules is replaced when written.
 */
namespace Quamevel.Hokm.Net;

using Quamevel.Hokm.Core;

public static class DeckLines {
    public const string Word = "deck";
    public const string Everybodys = "fereydun";
    public const string None = "-";
    // the longest deck name a seat may wear
    public const int Longest = 19;

    /// <summary>
    /// Deck names are 1 to 19 lowercase ASCII letters, digits or hyphens; unlike goods names, dots
    /// are refused.
    /// </summary>
    public static bool Fine(string deck) => deck is { Length: > 0 and <= Longest }
        && deck.All(letter => letter is
            >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
    public static bool IsEverybodys(string deck)
        => deck.Length == 0 || deck == Everybodys || deck == None;

    public static string Wear(string deck)
        => $"{Word} " + (Fine(deck) ? deck : Everybodys);
    public static bool IsWear(string line, out string deck)
    {
        deck = string.Empty;
        var f = Lines.Words(line);
        if (f.Length != 2 || f[0] != Word || !Fine(f[1])) return false;
        deck = f[1];
        return true;
    }

    // "deck N d", with "-" where the seat wears no deck of its own
    public static string Of(Seat seat, string deck)
        => $"{Word} {Lines.Word(seat)} "
            + (IsEverybodys(deck) || !Fine(deck)
                ? None : deck);
    public static bool IsOf(string line, out Seat seat, out string deck)
    {
        seat = 0; deck = string.Empty;
        var f = Lines.Words(line);
        if (f.Length != 3 || f[0] != Word
                || !Lines.ReadSeat(f[1], out seat)) return false;
        // "-" is tested before Fine, and both it and "fereydun" read back as an empty deck, which
        // stands for the shared one.
        if (f[2] == None) return true;
        if (!Fine(f[2])) return false;
        deck = f[2] == Everybodys ? string.Empty : f[2];
        return true;
    }
}
