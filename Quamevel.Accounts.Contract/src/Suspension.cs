/*
 * Immutable suspension entry with value equality; Until may be null, Since may not.
 */
namespace Quamevel.Accounts.Contract;
public sealed record Suspension(DateTime? Until, string Why, string By, DateTime Since);
