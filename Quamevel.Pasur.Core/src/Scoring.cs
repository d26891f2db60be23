/*
 * Turns one side's captured cards into a round score: Of counts clubs, aces and jacks, checks for
 * the ten of diamonds and the two of clubs, and weights each by its PasurRules value; RoundResult
 * groups those tallies for each round.
 */
using Quamevel.Cards;
namespace Quamevel.Pasur.Core;

public sealed record SideTally(int Side, int Cards, int Clubs, bool MostClubs, bool TenOfDiamonds,
    bool TwoOfClubs, int Aces, int Jacks, int Surs, int Points)
{
    public static SideTally Of(int side, IReadOnlyCollection<Card> taken, int surs, PasurRules rules)
    {
        var cards = taken.Count(card => card.Suit == Suit.Clubs);
        // The clubs award depends only on this side reaching ClubsNeeded, not on how many clubs
        // other sides hold.
        var mostClubs = cards >= rules.ClubsNeeded;
        var tenOfDiamonds = taken.Contains(new Card(Suit.Diamonds, Rank.Ten));
        var twoOfClubs = taken.Contains(new Card(Suit.Clubs, Rank.Two));
        var aces = taken.Count(card => card.Rank == Rank.Ace);
        var jacks = taken.Count(card => card.Rank == Rank.Jack);
        var points = (mostClubs ? rules.ClubsPoints : 0) + (tenOfDiamonds ? rules.TenOfDiamondsPoints : 0)
                   + (twoOfClubs ? rules.TwoOfClubsPoints : 0) + aces * rules.AcePoints + jacks * rules.JackPoints
                   + surs * rules.SurPoints;
        return new SideTally(side, taken.Count, cards, mostClubs, tenOfDiamonds, twoOfClubs, aces, jacks, surs, points);
    }
}

public sealed record RoundResult(int Number, int Dealer, IReadOnlyList<SideTally> Sides, int? LastTaker,
    IReadOnlyList<Card> Swept);
