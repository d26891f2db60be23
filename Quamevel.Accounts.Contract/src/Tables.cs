/*
 * Checks table names as one to eighteen lowercase letters, digits or hyphens, recognises the
 * shared table, and builds prefixed keys.
 */
namespace Quamevel.Accounts.Contract;

public static class Tables
{
    public const int Longest = 18;
    public const string Everybodys = "tile";
    public const int MostSmoke = 100;
    public const string Prefix = "table.";

    public static bool Fine(string? table) =>
        table is { Length: > 0 and <= Longest } &&
        table.All(letter =>
            letter is >= 'a' and <= 'z' or >= '0' and <= '9' or '-');

    public static bool IsEverybodys(string table) =>
        table == Everybodys;

    /// <summary>
    /// For example, "tile" becomes "table.tile".
    /// </summary>
    public static string Good(string table) =>
        Prefix + table;
}
