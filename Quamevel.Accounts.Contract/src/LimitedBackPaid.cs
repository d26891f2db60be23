/*
 * Immutable record holding a string, an int, a long and an AlreadyDone flag.
 */
namespace Quamevel.Accounts.Contract;

public sealed record LimitedBackPaid(string Back, int No, long Purse, bool AlreadyDone);
