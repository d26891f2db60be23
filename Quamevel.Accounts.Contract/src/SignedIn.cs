/*
 * Immutable record of an account's state, where only the first six values must be given.
 */
using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;
/// <summary>
/// Omitted optional values default to null, zero or false, so Stock is null rather than empty;
/// record equality compares Stock by reference.
/// </summary>
public sealed record SignedIn(long AccountId, string Handle, long Coins, string Email,
    long Brought, bool Opened, int? NamesLeft = default, string Sorting = null, string Throne = null,
    Dictionary<string, int> Stock = null, string Tray = null, string Back = null, bool Stayed = false,
    bool Reviewer = false, string Table = null, int? Smoke = default, string Clock = null, int BackNo = 0, bool Newcomer = false,
    int TableNo = 0, string Face = null, string Deck = null);
