/*
 * Checks words of one to thirty-two lowercase letters, digits, hyphens or dots; null and empty
 * fail.
 */
namespace Quamevel.Accounts.Contract;

public static class Sortings
{
    public const int Longest = 32;

    public static bool Fine(string? word) =>
        word is { Length: > 0 and <= Longest } &&
        word.All(letter =>
            letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '.');
}
