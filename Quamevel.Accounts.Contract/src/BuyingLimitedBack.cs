/*
 * Immutable message with an account id and two strings, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BuyingLimitedBack(long AccountId, string Game, string Back);
