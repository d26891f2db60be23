/*
 * Pairs an id and name with a Joined timestamp in one value-equal record.
 */
namespace Quamevel.Accounts.Contract;

public sealed record CircleOf(long Id, string Name, DateTime Joined);
