/*
 * Immutable records pairing accounts with a patoq, describing members, full and summary patoq
 * views, and a batch of account ids.
 */
using System;

namespace Quamevel.Accounts.Contract;

public sealed record PatoqRecoding(long AccountId, long Patoq);

public sealed record PatoqMember(long AccountId, string Handle, string Role, DateTime Joined);

/// <summary>
/// TalkLock, NightEnds and Emblem take their defaults when callers omit them.
/// </summary>
public sealed record PatoqSeen(long Id, string Name, string Code, string Clock, string Bot, bool BotTitles, DateTime Made,
    PatoqMember[] Members, bool TalkLock = false, int NightEnds = 6, string Emblem = "");

public sealed record PatoqLine(long Id, string Name, string Role, int Members, string Emblem = "");

public sealed record PatoqsAsking(long[] Accounts);
