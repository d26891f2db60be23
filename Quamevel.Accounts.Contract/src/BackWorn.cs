/*
 * Record carrying a fingerprint, a back name and a number defaulting to zero.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BackWorn(
    string Fingerprint,
    string Back,
    int No = default);
