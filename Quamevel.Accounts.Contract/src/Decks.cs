/*
 * Checks deck names as one to nineteen lowercase letters, digits or hyphens, recognises the shared
 * deck, and builds prefixed keys.
 */
namespace Quamevel.Accounts.Contract;

public static class Decks
{
    public const int Longest = 19;
    public const string Everybodys = "fereydun";
    public const string Prefix = "deck.";

    /// <summary>
    /// Unlike backs, dots are rejected here.
    /// </summary>
    public static bool Fine(string? deck) =>
        deck is { Length: > 0 and <= Longest } &&
        deck.All(letter =>
            letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    public static bool IsEverybodys(string deck) =>
        deck == Everybodys;

    public static string Good(string deck) =>
        Prefix + deck;
}
