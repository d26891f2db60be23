/*
 * Names an account id and a copy as one immutable request value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketPricing(long AccountId, long Copy);
