using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// What the sash says one person has earned: every badge with how far along they are,
/// what is owed where a step's reward is still waiting, the seals, and the score.
/// </summary>
public sealed record SashSaid(
    IReadOnlyList<BadgeRow> Badges,
    IReadOnlyList<(string, int)> Waiting,
    IReadOnlyList<string> Seals,
    long Aces)
{
    /// <summary>How many badges show any progress - the wall reads "3/19".</summary>
    public int Reached => Badges.Count(badge => badge.Step > 0);

    /// <summary>The reward a step's dialog is still waiting on, or null if none is.</summary>
    public int? ChestOn(string badge) =>
        Waiting.Where(waiting => waiting.Item1 == badge)
            .Select(waiting => (int?)waiting.Item2).FirstOrDefault();

    /// <summary>
    /// What may be taken: the chest carried for that badge, or null when there is none
    /// or it is not among the ones asked about.
    /// </summary>
    public int? ChestToTake(string badge, IReadOnlyList<(string, int)> asked)
    {
        // Only a chest that is both carried for this badge and among the asked pairs counts; a
        // carried chest nobody asked about is not offered.
        var chest = ChestOn(badge);
        return chest is not null && asked.Contains((badge, (int)chest)) ? chest : null;
    }

    /// <summary>How many seals show in the worn row at most.</summary>
    private const int WornRow = 3;

    /// <summary>
    /// The badges worn on the sash: the sealed ones reached if there are any, else the
    /// single highest reached.
    /// </summary>
    public IReadOnlyList<BadgeRow> Wears
    {
        get
        {
            // A seal naming no badge yields the default row, whose null Id is dropped here, as are
            // sealed badges not yet reached; at most three are kept, in seal order.
            var seals = Seals.Select(seal => Badges.FirstOrDefault(badge => badge.Id == seal))
                .Where(badge => badge.Id != null && badge.Step > 0).Take(WornRow).ToArray();
            if (seals.Length > 0)
            {
                return seals;
            }
            // With no worn seal, the highest step wins, ties going to the badge whose last step
            // threshold is largest.
            return Badges.Where(badge => badge.Step > 0).OrderByDescending(badge => badge.Step)
                .ThenByDescending(badge => badge.Steps[^1]).Take(1).ToArray();
        }
    }

    /// <summary>The first worn badge, if anything is worn.</summary>
    public BadgeRow? Worn => Wears is { Count: > 0 } wears ? wears[0] : null;

    /// <summary>Whether the badge with this id is worn.</summary>
    public bool IsWorn(string badge) => Wears.Any(worn => worn.Id == badge);
}
