/*
 * Immutable game settings with defaults shared through House; Validate throws PasurRuleException
 * for settings that the derived deal count cannot use.
 */
using Quamevel.Cards;
using System;

namespace Quamevel.Pasur.Core;

/// <summary>
/// The game's tuning.
/// </summary>
public sealed record PasurRules
{
    public static PasurRules House { get; } = new();

    public int Players { get; init; } = 2;

    public int HandSize { get; init; } = 4;

    public int Eleven { get; init; } = 11;

    public int Target { get; init; } = 62;

    /// <summary>What a sweep is worth.</summary>
    public int SurPoints { get; init; } = 5;

    public bool JackMakesSur { get; init; } = true;

    public bool SurInLastDeal { get; init; }

    public bool MustTake { get; init; }

    public int ClubsNeeded { get; init; } = 7;

    public int ClubsPoints { get; init; } = 7;

    public int TenOfDiamondsPoints { get; init; } = 3;

    public int TwoOfClubsPoints { get; init; } = 2;

    public int AcePoints { get; init; } = 1;

    public int JackPoints { get; init; } = 1;

    public int Sides => 2;

    public void Validate()
    {
        if (Players is not (2 or 4))
        {
            throw new PasurRuleException($"a table of {Players}");
        }

        // HandSize < 1 is tested first, so the modulo never divides by zero. The pack less one
        // hand must split into whole deals: hands of 4 with 2 players give 48 % 8 = 0, which
        // passes, while hands of 5 give 47 % 10 = 7, which throws.
        if (HandSize < 1 || (52 - HandSize) % (HandSize * Players) != 0)
        {
            throw new PasurRuleException($"hands of {HandSize} do not deal a pack out evenly to {Players}");
        }

        if (Target < 1)
        {
            throw new PasurRuleException($"a game to {Target}");
        }
    }

    /// <summary>
    /// The division is exact only for rules that pass Validate. The defaults give 48 / 8 = 6 deals.
    /// </summary>
    public int DealsPerRound => (52 - HandSize) / (HandSize * Players);

    /// <summary>Seats alternate sides around the table.</summary>
    public int SideOf(int seat) => seat % 2;

    /// <summary>
    /// Wraps to seat 0 after the last seat, so seat 3 of 4 passes to seat 0.
    /// </summary>
    public int Next(int seat) => (seat + 1) % Players;
}

public sealed class PasurRuleException(string message) : InvalidOperationException(message)
{
}
