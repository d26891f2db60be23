/*
 * Immutable positional record holding an email, code, open flag and by value, where two instances
 * are equal when every field matches.
 */
namespace Quamevel.Accounts.Contract;

public sealed record ReviewerPutting(
    string Email,
    string Code,
    bool Open,
    string By);
