/*
 * Carries an account's id, handle and coin balance, with optional profile fields that default to
 * null, or to zero for BackNo and TableNo.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Purse(
    long AccountId, string Handle, long Coins, string? Email = null,
    int? NamesLeft = null, string? Sorting = null, string? Throne = null, Dictionary<string, int>? Stock = null,
    string? Tray = null, string? Back = null, string? Table = null,
    int? Smoke = null, string? Clock = null, int BackNo = 0, int TableNo = 0, string? Face = null, string? Deck = null);
