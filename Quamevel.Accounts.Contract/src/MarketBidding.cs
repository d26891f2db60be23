/*
 * Bundles an account id, an auction and a coin amount as immutable longs.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketBidding(long AccountId, long Auction, long Coins);
