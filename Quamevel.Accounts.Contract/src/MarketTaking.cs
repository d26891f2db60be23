/*
 * Joins an account id with an auction; the positional constructor sets both once.
 */
namespace Quamevel.Accounts.Contract;

public sealed record MarketTaking(long AccountId, long Auction);
