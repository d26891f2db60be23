/*
 * Declares sealed positional records that carry tally counts, reached badge steps and badge
 * settings as plain data, with no behavior of their own.
 */
namespace Quamevel.Accounts.Contract;

using System;
using System.Collections.Generic;

public sealed record GuidePutting(string Game, GuideGiftSet FirstGame, GuideGiftSet Signed,
    GuideGiftSet Online, GuideGiftSet Decree, string Keepsake, string By);

/// <summary>
/// Partner and Others default to null when omitted, and record equality compares Counts and Others
/// by reference, not by contents.
/// </summary>
public sealed record TallyReport(long AccountId, string Game, string Reference, Dictionary<string, long> Counts, long? Partner = null, long[] Others = null);

public sealed record StepSeen(string Badge, int Step, DateTime At, bool Took);

public sealed record Tallied(StepSeen[] Reached, FlamesSeen Flames = null);

public sealed record BadgeSeen(string Id, string Group, string Counter, long[] Steps, bool Capped, bool On, int Order);
