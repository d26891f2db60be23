namespace Quamevel.Accounts.Contract;

/// <summary>
/// Leaving showing
/// </summary>
/// <param name="Fingerprint">Leaving will be removed based on this</param>
/// <param name="Email">Email address</param>
/// <param name="Code">Leaving code</param>
public sealed record LeaveShowing(string? Fingerprint = default, string? Email = default, string Code = "");
