/*
 * Immutable message with an account id and three strings, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BuyingChest(long AccountId, string Chest, string Store, string Token);
