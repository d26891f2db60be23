using System;

namespace Quamevel.Accounts.Contract;

/// <summary>A regular as somebody sees them.</summary>
///
/// <param name="AccountId">The regular's account.</param>
/// <param name="Email">Their email.</param>
/// <param name="Handle">Their handle.</param>
/// <param name="Coins">Their coins.</param>
/// <param name="Coded">Whether they are coded.</param>
/// <param name="Since">Since when they are a regular.</param>
/// <param name="By">Who is seeing this.</param>
/// <param name="LastSeen">When they were last seen, if ever.</param>
public sealed record RegularSeen(
    long    AccountId,
    string  Email,
    string  Handle,
    long    Coins,
    bool    Coded,
    DateTime Since,
    string  By,
    DateTime? LastSeen);
