using System.Collections.Generic;
namespace Quamevel.Hokm
{
    /// <summary>One card back on the counter today: its place, rarity, price, whether it is bought, and the back.</summary>
    public readonly record struct BackOffer(
        int Place,
        string Rarity,
        long Coins,
        bool Bought,
        string Back
    );

    /// <summary>The card backs on the counter, open for a number of minutes from when they were told.</summary>
    public sealed record BackOffers(
        IReadOnlyList<BackOffer> Places,
        int Minutes,
        System.DateTime Said
    )
    {
        /// <summary>The whole minutes before the counter changes, never under nothing.</summary>
        public int MinutesLeft => System.Math.Max(0, Minutes - (int)(System.DateTime.UtcNow - Said).TotalMinutes);
    }

    /// <summary>One flourish on the counter today: its place, rarity, price, whether it is bought, and the flourish.</summary>
    public readonly record struct FlourishOffer(
        int Place,
        string Rarity,
        long Coins,
        bool Bought,
        string Flourish
    );

    /// <summary>The flourishes on the counter, open for a number of minutes from when they were told.</summary>
    public sealed record FlourishOffers(
        IReadOnlyList<FlourishOffer> Places,
        int Minutes,
        System.DateTime Said
    )
    {
        /// <summary>The whole minutes before the counter changes, never under nothing.</summary>
        public int MinutesLeft => System.Math.Max(0, Minutes - (int)(System.DateTime.UtcNow - Said).TotalMinutes);
    }
}
