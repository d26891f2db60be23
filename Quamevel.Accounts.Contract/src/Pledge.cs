/*
 * Immutable record pairing an int with a string, with value equality.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Pledge(int Within, string AtLeast);
