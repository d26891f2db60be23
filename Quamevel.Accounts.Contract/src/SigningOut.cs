/*
 * Immutable record with the same fingerprint-and-handle shape as Renaming, but a distinct type.
 */
namespace Quamevel.Accounts.Contract;

public sealed record SigningOut(string Fingerprint, string Handle);
