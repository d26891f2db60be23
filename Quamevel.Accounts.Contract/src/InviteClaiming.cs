/*
 * Immutable invite-claim record; From defaults to null when callers omit it.
 */
namespace Quamevel.Accounts.Contract;

public sealed record InviteClaiming(long AccountId, string Code, string How, string? From = null);
