/*
 * Immutable, value-compared record carrying an email, a code, a fingerprint and a handle.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Showing(string Email, string Code, string Fingerprint, string Handle);
