namespace Quamevel.Accounts.Contract;

/// <summary>
/// An account has shown no reason to be removed
/// </summary>
/// <param name="AccountId">Account</param>
/// <param name="By">Source of the request</param>
public sealed record HouseStaying(long AccountId, string By);
