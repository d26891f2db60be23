using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>One bid - a number, or none.</summary>
public sealed record Spoke(int Seat, int? Bid, bool AuctionOver, bool AllPassed);

/// <summary>
/// One laid card - which seat, what was laid, the trump if one was named,
/// who took the trick if it closed, and the round's result if it ended.
/// </summary>
public sealed record Played(int Seat, Card Card, Suit? HokmNamed, int? TrickTakenBy, RoundResult? RoundOver);

/// <summary>
///     What a round came to - the bid, the trump, the points and tricks each
///     team took, the change to each team's score and the scores.
/// </summary>
public sealed record RoundResult(
    int Number,
    int Dealer,
    int Declarer,
    int Bid,
    Call Call,
    Suit? Trump,
    IReadOnlyList<Card> LaidDown,
    IReadOnlyList<int> Points,
    IReadOnlyList<int> Tricks,
    IReadOnlyList<int> Delta,
    IReadOnlyList<int> Scores)
{
    /// <summary>The declaring team.</summary>
    public int DeclarerTeam => ShelemRules.TeamOf(Declarer);

    /// <summary>The declaring team came out ahead - <c>Delta[DeclarerTeam] > 0</c>.</summary>
    public bool Made => Delta[DeclarerTeam] > 0;

    /// <summary>
    ///     The declaring team took all twelve tricks.
    /// </summary>
    public bool Sweep => Tricks[DeclarerTeam] == 12;
}
