/*
 * Pairs an account id with a copy and a start value, all longs.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketListing(long AccountId, long Copy, long Start);
