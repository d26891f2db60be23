using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>Trick order and the rule on playing to a trick.</summary>
public static class Tricks
{
    /// <summary>The suit a card deals to a trick, the joker taking the trump's.</summary>
    public static Suit? SuitOf(Card card, Suit? trump) => card.IsJoker ? trump : card.Suit;

    /// <summary>Whether a card deals to the trump suit at all.</summary>
    public static bool IsTrump(Card card, Suit? trump) => trump is { } suit && SuitOf(card, suit) == suit;

    /// <summary>
    /// The suit a trick is led in, a played joker dealing as the trump.
    /// </summary>
    public static Suit? Led(IReadOnlyList<Play> trick, Suit? trump)
    {
        // A joker played with no trump has no suit, so the lead falls to the first suited card
        // after it.
        foreach (Play play in trick)
        {
            if (SuitOf(play.Card, trump) is { } suit) return suit;
        }

        // Null only when no play has a suit, so every card is then free to follow.
        return null;
    }

    /// <summary>The height of a joker, the red one the higher.</summary>
    public static int JokerHeight(Card card) => card.IsRedJoker ? 16 : 15;

    /// <summary>The strength of a card under the call, a joker without a trump counting 0.</summary>
    public static int Strength(Card card, Suit? led, Suit? trump, Call call)
    {
        // Trump cards score in the 200 band, led-suit cards in the 100 band and the rest at bare
        // height. Heights stay at 16 or below, so the bands never overlap.
        if (card.IsJoker) return trump is null ? 0 : 200 + JokerHeight(card);
        if (card.Suit == trump) return 200 + call.Height(card.Rank);
        if (led is { } suit && card.Suit == suit) return 100 + call.Height(card.Rank);
        return call.Height(card.Rank);
    }

    /// <summary>The cards a hand may play to a trick.</summary>
    public static IReadOnlyList<Card> Legal(
        IReadOnlyList<Card> hand,
        IReadOnlyList<Play> trick,
        Suit? trump,
        Call call)
    {
        if (trick.Count == 0)
        {
            // Without a trump a joker may lead only when the hand holds
            // nothing else.
            if (trump is not null) return [.. hand];

            Card[] plain = [.. hand.Where(card => !card.IsJoker)];
            return plain.Length > 0 ? plain : [.. hand];
        }

        if (Led(trick, trump) is not { } led) return [.. hand];

        // SuitOf is used so that, with a trump, jokers must follow a trump lead and never count as
        // a led plain suit.
        Card[] follow = [.. hand.Where(card => SuitOf(card, trump) == led)];
        return follow.Length > 0 ? follow : [.. hand];
    }

    /// <summary>The winning play of a trick under the call and the trump.</summary>
    public static Play Best(IReadOnlyList<Play> plays, Suit? trump, Call call)
    {
        if (plays.Count == 0) throw new ShelemRuleException("an empty trick has no best card");

        Suit? led = Led(plays, trump);
        // Ties keep the earlier play because of the strict comparison below, so two suitless
        // jokers go to whichever came first.
        Play winner = plays[0];
        for (int i = 1; i < plays.Count; i++)
        {
            if (Strength(plays[i].Card, led, trump, call) > Strength(winner.Card, led, trump, call))
                winner = plays[i];
        }

        return winner;
    }
}
