/*
 * Immutable message pairing an account id with a string reference.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Watched(long AccountId, string Reference);
