namespace Quamevel.Accounts.Contract;

/// <summary>A player asked to open a chest.</summary>
public sealed record Opening(long AccountId, string Chest, string What);
