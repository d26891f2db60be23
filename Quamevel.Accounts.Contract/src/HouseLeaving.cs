namespace Quamevel.Accounts.Contract;

/// <summary>
/// An account has been removed
/// </summary>
/// <param name="AccountId">Account</param>
/// <param name="By">Source of the request</param>
/// <param name="Why">Reason why</param>
public sealed record HouseLeaving(long AccountId, string By, string Why);
