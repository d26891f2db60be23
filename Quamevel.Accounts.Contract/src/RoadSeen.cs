namespace Quamevel.Accounts.Contract;

/// <summary>A player got the table to build their roads.</summary>
public sealed record RoadSeen(long[] Coins, bool[] Taken);
