/*
 * Holds a list of priced throne offers and counts down their remaining whole minutes from the Said
 * time.
 */
using System.Collections.Generic;
namespace Quamevel.Hokm
{
    public readonly record struct ThroneOffer(
        int Place,
        string Rarity,
        long Coins,
        bool Bought,
        string Throne
    );

    public sealed record ThroneOffers(
        IReadOnlyList<ThroneOffer> Places,
        int Minutes,
        System.DateTime Said
    )
    {
        public int MinutesLeft
        {
            get
            {
                // Said must be UTC. The cast truncates, so with Minutes 30 and 12.7 elapsed this
                // gives 18, and Max holds it at zero once expired.
                var elapsed = (int)(System.DateTime.UtcNow - Said).TotalMinutes;
                return System.Math.Max(0, Minutes - elapsed);
            }
        }
    }
}
