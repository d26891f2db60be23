/*
 * Record of an account id, an entry value, a table and an optional game.
 */
namespace Quamevel.Accounts.Contract;

public sealed record SittingDown(
    long AccountId,
    long Entry,
    string Table,
    string? Game = default);
