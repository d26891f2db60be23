namespace Quamevel.Accounts.Contract;

/// <summary>A player was paid for their step of their road.</summary>
public sealed record RoadPaid(int Step, long Coins, long Purse, bool AlreadyDone);
