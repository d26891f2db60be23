/*
 * Record naming a table, an entry value, and seat and winner arrays.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Settling(
    string Table,
    long Entry,
    long[] Seats,
    long[] Winners);
