namespace Quamevel.Accounts.Contract;

/// <summary>
/// When an account is due to leave
/// </summary>
/// <param name="AccountId">Account</param>
/// <param name="On">Time of leaving or null to cancel</param>
/// <param name="Forgotten">Fully forgotten</param>
public sealed record LeavingOn(long AccountId, DateTime? On, bool Forgotten);
