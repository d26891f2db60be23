/*
 * Immutable value-equality records describing a claim request and a claim result.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Claiming(long AccountId, string Game, string Period, int Slot);

public sealed record Claimed(long Coins, long Purse, bool AlreadyDone);
