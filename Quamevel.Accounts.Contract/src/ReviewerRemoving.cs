/*
 * Immutable positional record pairing an email with a by value, where equality compares both
 * strings.
 */
namespace Quamevel.Accounts.Contract;

public sealed record ReviewerRemoving(
    string Email,
    string By);
