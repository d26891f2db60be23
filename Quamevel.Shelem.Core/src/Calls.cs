using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>The signature calls and their point heights.</summary>
public static class Calls
{
    /// <summary>The three "saras" no-trump calls, in declaration order.</summary>
    public static IReadOnlyList<Call> NoHokm { get; } = [Call.Saras, Call.Naras, Call.TakNaras];

    /// <summary>
    /// The height a call assigns a rank. Shelem orders by height rather
    /// than by value; the 2 is always the lowest.
    /// </summary>
    public static int Height(this Call call, Rank rank)
    {
        // The deuce is checked before the call, so it stays lowest under every call, even Naras,
        // which otherwise reverses the order.
        if (rank == Rank.Two) return 0;
        // For a rank valued r, Naras gives 16 - r (r = 3 gives 13). TakNaras keeps the ace at 14
        // and reverses the rest, 15 - r.
        return call switch
        {
            Call.Naras => 16 - (int)rank,
            Call.TakNaras => rank == Rank.Ace ? 14 : 15 - (int)rank,
            _ => (int)rank,
        };
    }

    /// <summary>Every rank the call names, highest first, the deuce left out.</summary>
    public static IReadOnlyList<Rank> Down(this Call call)
    {
        // Sorting by Height makes each call's order its own, and the deuce is dropped because it
        // never leads a run; the joker is no rank of a suit.
        return Enum
            .GetValues<Rank>()
            .Where(rank => rank != Rank.Two && rank != Rank.Joker)
            .OrderByDescending(rank => call.Height(rank))
            .ToArray();
    }
}
