namespace Quamevel.Accounts.Contract;

/// <summary>
/// An account has gone away
/// </summary>
/// <param name="N">Sequence number</param>
/// <param name="AccountId">Account</param>
/// <param name="What">How or why</param>
/// <param name="At">Which time on</param>
/// <param name="Devices">Devices of the account</param>
public sealed record Departed(long N, long AccountId, string What, DateTime At, string[] Devices);
