using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>
/// Which straight runs can be opened beforehand. In the trump suit a run of two or more can be
/// shown, from the highest card of that run down. Outside the trump suit only a run of exactly
/// three cards can be shown.
/// </summary>
public static partial class Runs
{
    /// <summary>Length of a straight run that can be opened outside the trump suit.</summary>
    public const int PlainLength = 3;

    /// <summary>Shortest straight run that can be opened in the trump suit.</summary>
    public const int TrumpShortest = 2;

    /// <summary>
    /// Every straight run that can be opened: run from the top, one per suit at most.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Card>> Open(
        IReadOnlyList<Card> hand, Suit? trump, IEnumerable<Card> played, Call call = Call.Hokm)
    {
        // Materialised once because the played cards are read again for each of the suits.
        var gone = played.ToArray();
        // One candidate per suit, with empty runs dropped, so the result holds at most one run per
        // suit.
        return Enum.GetValues<Suit>()
            .Select(suit => Longest(hand, suit, trump, gone, call))
            .Where(run => run.Count > 0)
            .ToArray();
    }

    /// <summary>
    /// Whether <paramref name="cards"/> are a legal opening at this moment. Outside the trump
    /// suit the cards must be exactly the three-card run; in the trump suit any opening from the
    /// top of the run, at least two cards long and up to the whole straight, is accepted.
    /// </summary>
    public static bool Allowed(
        IReadOnlyList<Card> hand, Suit? trump, IEnumerable<Card> played, IReadOnlyList<Card> cards,
        Call call = Call.Hokm)
    {
        // Rejected before cards[0] is read, so an empty opening never throws.
        if (cards.Count == 0) return false;
        // The first card's suit picks the run; the other cards must match it through the sequence
        // comparison.
        var run = Longest(hand, cards[0].Suit, trump, played, call);

        // When trump is null no suit equals it, so every opening falls to the three-card rule.
        if (cards[0].Suit == trump)
            return cards.Count >= TrumpShortest && cards.Count <= run.Count && run.Take(cards.Count).SequenceEqual(cards);

        // The whole run must equal the cards, so a longer plain run cannot be opened at all.
        return cards.Count == 3 && run.SequenceEqual(cards);
    }

    /// <summary>
    /// The straight the hand holds in <paramref name="suit"/> from the highest card not yet
    /// played down, in the call's order; empty when it is too short to be opened.
    /// </summary>
    private static IReadOnlyList<Card> Longest(
        IReadOnlyList<Card> hand, Suit suit, Suit? trump, IEnumerable<Card> played, Call call)
    {
        var gone = played.ToHashSet();
        var run = new List<Card>();
        foreach (var rank in call.Down())
        {
            var card = new Card(suit, rank);
            if (gone.Contains(card)) continue;
            if (!hand.Contains(card)) break;
            run.Add(card);
        }
        return suit == trump ? run.Count >= TrumpShortest ? run : [ ]
            : run.Count == PlainLength ? run : [ ];
    }
}
