/*
 * Record pairing an account and badge with a step; Worn stays null when omitted.
 */
namespace Quamevel.Accounts.Contract;

public sealed record SealSeen(long AccountId, string Badge, int Step, SealStep[] Worn = null);
