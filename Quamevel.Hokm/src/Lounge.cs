/*
 * Declares two immutable records, one for a mate entry and one for a chat entry.
 */
using System;
using Godot;
using Quamevel.Accounts.Contract;

namespace Quamevel.Hokm;

public sealed record MateSaid(long AccountId, string Handle, string Where, string Game, DateTime When);

/// <summary>
/// When and Last are nullable, so a chat entry may carry neither.
/// </summary>
public sealed record ChatSaid(long Talk, bool Pair, long Other, string Name,
                              int Unread, DateTime? When, string? Last);
