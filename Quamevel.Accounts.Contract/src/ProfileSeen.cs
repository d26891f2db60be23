/*
 * Groups one account's fields, with nullable handle, clock and motto, plus ShownSeen and SealStep
 * arrays.
 */
namespace Quamevel.Accounts.Contract;

public sealed record ProfileSeen(
    long AccountId,
    string? Handle,
    DateTime Opened,
    string? Clock,
    bool Bare,
    string? Motto,
    ShownSeen[] Shown,
    SealStep[] Seals);
