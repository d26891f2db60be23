/*
 * Holds one boolean, Stayed, as an immutable record compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record CalledOff(bool Stayed);
