/*
 * Immutable records describing invites between accounts: a single invite's view, a summary with
 * counts and invite lists, and small request and response shapes for earning, taking and links.
 */
using System;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// Earned is nullable, so an invite can carry no earning time.
/// </summary>
public sealed record InviteSeen(
    long Id,
    long Inviter,
    string InviterHandle,
    long Invited,
    string InvitedHandle,
    string How,
    DateTime At,
    DateTime? Earned,
    bool InviterTook,
    bool InvitedTook);

public sealed record InvitesSeen(
    int Came,
    int Earned,
    InviteSeen[] OnTheWay,
    InviteSeen[] Waiting,
    InviteSeen BroughtMe);

/// <summary>
/// Callers may omit Game and get the default shown.
/// </summary>
public sealed record InviteEarning(long AccountId, int Step, string Game = "hokm");
public sealed record InviteEarned(bool Earned);
public sealed record InviteTaking(long AccountId, long Invite);
public sealed record InviteLinks(string PlayUrl, string ApkUrl, string SteamUrl = "");
