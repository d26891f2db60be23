/*
 * Bundles the market rules with every read auction as one value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketWhole(MarketRules Rules, AuctionRead[] Auctions);
