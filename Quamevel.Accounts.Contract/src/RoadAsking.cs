namespace Quamevel.Accounts.Contract;

/// <summary>A player asked about their step of their road.</summary>
public sealed record RoadAsking(long AccountId, string Game, int Step);
