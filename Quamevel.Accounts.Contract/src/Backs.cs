/*
 * Checks back names and turns them into prefixed keys. Fine rejects null, empty or
 * over-nineteen-character names and accepts the shared name.
 */
namespace Quamevel.Accounts.Contract;

public static class Backs
{
    public const int Longest = 19;
    public const string Everybodys = "banner";
    public const string Prefix = "back.";

    public static bool Fine(string? back)
    {
        if (back is null or { Length: 0 or > Longest })
            return false;

        if (back == Everybodys)
            return true;

        // Exactly two non-empty lowercase parts are needed, so "red.stripe" passes while "red",
        // "a.b.c" and "red." fail.
        var parts = back.Split('.');

        return parts is [var collection and not "", var design and not ""] &&
               Plain(collection) &&
               Plain(design);
    }

    public static bool IsEverybodys(string back) =>
        back == Everybodys;

    public static string Good(string back) =>
        Prefix + back;

    static bool Plain(string part) =>
        part.All(letter =>
            letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}
