/*
 * Immutable record with account id and Name; Clock defaults to null when omitted.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqMaking(long AccountId, string Name, string? Clock = null);
