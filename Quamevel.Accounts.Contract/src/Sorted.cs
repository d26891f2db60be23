/*
 * Defines records that pair a fingerprint with one chosen value, plus checks for faces and
 * thrones: each accepts only 1 to 24 characters of lowercase ASCII letters, digits or hyphens, and
 * rejects null.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Sorted(string Fingerprint, string Word);
public sealed record Faced(string Fingerprint, string Face);

public static class Faces
{
    public const int Longest = 24;

    public static bool Fine(string? face) => face is not null && face.Length > 0 && face.Length <= Longest
        && face.All(static letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');
}

public sealed record Clocked(string Fingerprint, string Zone);

public sealed record Enthroned(string Fingerprint, string Throne);

public static class Thrones
{
    public const int Longest = 24;
    public const string Everybodys = "curtain";

    public static bool Fine(string? set) => set is not null && set.Length > 0 && set.Length <= Longest
        && set.All(static letter => letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    public static bool IsEverybodys(string set) => set == Everybodys;

    /// <summary>
    /// Only adds the prefix, so "gold" becomes "throne.gold"; it does not call Fine first.
    /// </summary>
    public static string Good(string set) => "throne." + set;
}
