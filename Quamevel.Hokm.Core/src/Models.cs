using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>What one hand took.</summary>
public readonly record struct HandResult(Team Winner, Seat Hakem, int WinnerTricks, int LoserTricks,
    bool Kot, bool ShahKot, int Hands)
{
    /// <summary>The losing team, which took the rest of the tricks.</summary>
    public Team Loser => Seats.Other(Winner);
}

/// <summary>One hand, finished: how it went and what was named for it.</summary>
/// <param name="Call">
/// What was played for this hand: a hokm, or one of the calls played without a trump.
/// </param>
public readonly record struct RoundPlayed(HandResult Result, Suit? Trump, Call Call);
