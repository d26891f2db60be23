using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>Matching the trump in plain runs.</summary>
public static partial class Runs
{
    /// <summary>The shortest plain run a bid can match.</summary>
    public const int PlainLength = 3;

    /// <summary>The shortest trump run a bid can match.</summary>
    public const int TrumpShortest = 2;

    /// <summary>The trump cards from a call's highest rank down, the jokers first.</summary>
    public static IEnumerable<Card> TrumpDown(Suit trump, Call call, bool jokers)
    {
        if (jokers)
        {
            yield return Card.RedJoker;
            yield return Card.BlackJoker;
        }

        foreach (Rank rank in call.Down())
            yield return new Card(trump, rank);
    }

    /// <summary>
    /// The suit's run in the hand: from the call's highest card not gone down, the cards the hand
    /// holds, unbroken. A trump run counts from two cards, a plain run only at exactly three;
    /// other runs are none.
    /// </summary>
    public static IReadOnlyList<Card> Longest(
        IReadOnlyList<Card> hand,
        Suit suit,
        Suit? trump,
        IEnumerable<Card> gone,
        Call call,
        bool jokers = false)
    {
        var out_ = new HashSet<Card>(gone);
        IEnumerable<Card> down = suit == trump
            ? TrumpDown(suit, call, jokers)
            : call.Down().Select(rank => new Card(suit, rank));
        Card[] run = [.. down.Where(card => !out_.Contains(card)).TakeWhile(hand.Contains)];
        if (suit == trump) return run.Length >= TrumpShortest ? run : [];
        return run.Length == PlainLength ? run : [];
    }

    /// <summary>The runs that can be matched with the cards not gone.</summary>
    public static IReadOnlyList<IReadOnlyList<Card>> Open(
        IReadOnlyList<Card> hand,
        Suit? trump,
        IEnumerable<Card> gone,
        Call call,
        bool jokers = false)
    {
        // Gone is materialized once because each suit below reads it again.
        Card[] known = [.. gone];
        return [..
            Enum.GetValues<Suit>()
                .Select(suit => Longest(hand, suit, trump, known, call, jokers))
                .Where(run => run.Count > 0)];
    }

    /// <summary>Whether the cards form a run the bid may match.</summary>
    public static bool Allowed(
        IReadOnlyList<Card> hand,
        Suit? trump,
        IEnumerable<Card> gone,
        IReadOnlyList<Card> cards,
        Call call,
        bool jokers = false)
    {
        // The run's suit comes from its first card. A joker with no trump has none, so such a run
        // is refused.
        if (cards.Count == 0 || Tricks.SuitOf(cards[0], trump) is not { } suit) return false;

        IReadOnlyList<Card> longest = Longest(hand, suit, trump, gone, call, jokers);
        // A trump bid may match any leading prefix of at least two cards of the longest run. A
        // plain bid must be exactly three cards, equal to that whole run.
        return suit == trump
            ? cards.Count >= 2 && cards.Count <= longest.Count
                && longest.Take(cards.Count).SequenceEqual(cards)
            : cards.Count == PlainLength && longest.SequenceEqual(cards);
    }
}
