/*
 * Immutable positional record holding an email, open flag and by value, where equality compares
 * each field.
 */
namespace Quamevel.Accounts.Contract;

public sealed record ReviewerSwitching(
    string Email,
    bool Open,
    string By);
