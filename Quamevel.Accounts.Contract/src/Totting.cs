/*
 * Sealed positional records with no behaviour; record equality compares every field's value, so
 * two equal-valued instances count as equal.
 */
namespace Quamevel.Accounts.Contract;

/// <summary>
/// At is nullable, so a row may carry no time at all.
/// </summary>
public sealed record BehindRow(
    long AccountId,
    string Handle,
    int Sort,
    DateTime? At,
    long Amount,
    string What,
    string Reference,
    long OtherId,
    string OtherHandle);

public sealed record Granting(long AccountId, long Coins, string? Why, string By, string Reference);

public sealed record Granted(long AccountId, long Coins, long Purse, bool AlreadyDone);

public sealed record Ceiling(long Coins, long Granted);

public sealed record SettingCeiling(long Coins, string By);
