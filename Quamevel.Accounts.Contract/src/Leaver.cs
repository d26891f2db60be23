namespace Quamevel.Accounts.Contract;

/// <summary>
/// An account has been removed
/// </summary>
/// <param name="AccountId">Account</param>
/// <param name="Handle">Handle known by</param>
/// <param name="Email">Email address</param>
/// <param name="Asked">Asked to leave on</param>
/// <param name="On">Time actually off</param>
/// <param name="By">Source of the request</param>
public sealed record Leaver(
    long AccountId, string Handle, string Email,
    DateTime Asked, DateTime On, string By);
