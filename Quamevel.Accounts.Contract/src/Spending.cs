namespace Quamevel.Accounts.Contract;

/// <summary>
/// A player is about to make a purchase.
/// </summary>
public sealed record Spending(long AccountId, string Good, string? What = null);
