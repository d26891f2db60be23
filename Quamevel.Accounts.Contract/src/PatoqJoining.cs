/*
 * Immutable record pairing an account id with a Code string, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqJoining(long AccountId, string Code);
