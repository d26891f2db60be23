namespace Quamevel.Accounts.Contract;

/// <summary>
/// A request for several people by their ids.
/// </summary>
public sealed record PeopleAsking(long[] Ids);
