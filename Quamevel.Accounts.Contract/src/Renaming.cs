/*
 * Immutable record pairing a fingerprint string with a handle, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Renaming(string Fingerprint, string Handle);
