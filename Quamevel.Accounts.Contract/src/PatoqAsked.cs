/*
 * Immutable record holding one flag, Taken, with value-based equality.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqAsked(bool Taken);
