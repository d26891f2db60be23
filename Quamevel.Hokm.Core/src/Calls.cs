using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>
/// Readings of the order of the ranks. A call changes which of the thirteen beats which.
/// </summary>
public static class Calls
{
    /// <summary>
    /// Where <paramref name="rank"/> stands under <paramref name="call"/>. In naras the order is
    /// turned over; in tak-naras it is turned over but the ace stays on top; otherwise it is kept.
    /// </summary>
    public static int Height(this Call call, Rank rank) => call switch
    {
        Call.Naras => 16 - (int)rank,
        Call.TakNaras => rank == Rank.Ace ? (int)Rank.Ace : 15 - (int)rank,
        _ => (int)rank
    };

    /// <summary>The rank that stands in <paramref name="rank"/>'s place under the call.</summary>
    public static Rank Upright(this Call call, Rank rank) => (Rank)call.Height(rank);

    /// <summary>The card that stands in <paramref name="card"/>'s place under the call.</summary>
    public static Card Upright(this Call call, Card card) => new(card.Suit, call.Upright(card.Rank));

    /// <summary>The thirteen ranks from the strongest to the weakest under the call.</summary>
    public static IReadOnlyList<Rank> Down(this Call call) =>
        Thirteen.Ranks.OrderByDescending(rank => call.Height(rank)).ToArray();

    /// <summary>The calls that are played without a trump.</summary>
    public static IReadOnlyList<Call> NoHokm { get; } = [ Call.Saras, Call.Naras, Call.TakNaras ];
}
