namespace Quamevel.Accounts.Contract;

/// <summary>A player tried a magic feat.</summary>
public sealed record Feat(long AccountId, string Hand);
