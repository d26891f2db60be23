using System;


namespace Quamevel.Accounts.Contract;


/// The whole operator view of one account, every device and the
/// rest, for the control pane.
public sealed record Whole(
    long AccountId,
    string Handle,
    string Email,
    long Coins,
    DateTime Opened,
    DateTime LastSeen,
    /// What this was soldered into, if a fold took it.
    long? FoldedInto,
    /// What is left of this handle, if it was ever foldable.
    int? NamesLeft,
    bool IsHouse,
    Device[] Devices,
    Suspension Suspended,
    Channels? Channels = null,
    long Owes = 0,
    DateTime? Leaving = null,
    DateTime? ErasedOn = null,
    DateTime? Erased = null,
    bool Reviewer = false,
    bool Regular = false,
    /// Their clock, their face, who has carried this account: the
    /// staff archive, never on a subscription answer someone else
    /// reads.
    string Clock = null,
    string Face = null,
    Handover[] Handovers = null);


/// Hold one account, to a date.
public sealed record Suspending(
    long AccountId, DateTime? Until, string Why, string By);


/// Do it early.
public sealed record Lifting(long AccountId, string By);


/// Put a house's own name back, and set it against every channel in
/// its name.
public sealed record HouseRenaming(
    long AccountId, string Handle, string By);
