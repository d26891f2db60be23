/*
 * Immutable account snapshot with value equality; Face defaults to null when omitted.
 */
namespace Quamevel.Accounts.Contract;
public sealed record Found(long AccountId, string Handle, string Email, long Coins, DateTime Opened, DateTime LastSeen, bool Suspended, string? Face = null);
