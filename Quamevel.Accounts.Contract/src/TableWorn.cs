/*
 * Record pairing a fingerprint with a table, an optional smoke value and a number.
 */
namespace Quamevel.Accounts.Contract;

public sealed record TableWorn(
    string Fingerprint,
    string Table,
    int? Smoke = default,
    int No = default);
