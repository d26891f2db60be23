/*
 * Immutable message records for a jar payout and a single account's coin winnings.
 */
namespace Quamevel.Accounts.Contract;

public sealed record JarPaying(string Reference, long[] Winners);

public sealed record Winning(long AccountId, long Coins);
