/*
 * Wraps an array, so record equality compares array references, not the elements.
 */
namespace Quamevel.Accounts.Contract;

public sealed record LimitedBacksSeen(LimitedBackSeen[] Backs);
