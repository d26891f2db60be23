using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>The thirteen ranks of the pack.</summary>
public static class Thirteen
{
    /// <summary>The thirteen ranks, in the order of their values.</summary>
    public static IReadOnlyList<Rank> Ranks { get; } =
        Enum.GetValues<Rank>().Where(rank => rank != Rank.Joker).ToArray();
}
