using System;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// One member of a circle: the account, its role and when it joined.
/// </summary>
public sealed record CircleMemberSeen(long AccountId, string Role, DateTime Joined);

/// <summary>
/// What a read shows of a circle: plain data, an id, a name, whether it is closed, and the
/// members.
/// </summary>
public sealed record CircleSeen(long Id, string Name, bool Closed, CircleMemberSeen[] Members);
