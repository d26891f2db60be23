namespace Quamevel.Accounts.Contract;

/// <summary>The season as the player sees it.</summary>
public sealed record SeasonNow(SeasonSeen Season);
