/*
 * Immutable record pairing an account id with a Patoq id, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqLeaving(long AccountId, long Patoq);
