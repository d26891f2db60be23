using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;

// One owned badge: its id, the group it sits in, the steps of its ladder,
// whether that ladder is capped, the current value and the step already owned.
public sealed record WornSeen(string Id, string Group, long[] Steps, bool Capped, long Value, int Step);

// A sash: the owned badges, the steps still waiting, the seal, the records
// keyed by name and, optionally, several seals.
public sealed record SashSeen(
    WornSeen[] Badges,
    StepSeen[] Waiting,
    string Seal,
    Dictionary<string, long> Records,
    string[]? Seals = null);

// Take one step of a badge's ladder for an account in a game.
public sealed record StepTaking(long AccountId, string Game, string Badge, int Step);

// Wear a badge for an account in a game; Badges optionally names several.
public sealed record BadgeWearing(long AccountId, string Game, string Badge, string[]? Badges = null);

// The answer to wearing a badge: one seal and, optionally, several.
public sealed record Wore(string Seal, string[]? Seals = null);

// Asks a game's seals for a set of accounts.
public sealed record SealsAsking(string Game, long[] Accounts);

// One badge's step reading.
public sealed record SealStep(string Badge, int Step);
