using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>
/// Trick and hand rules. A trick is won by the strongest card played: any card of the trump suit
/// beats any card of another suit, and a higher card beats a lower one. A card that is neither
/// of the trump suit nor of the led suit cannot win.
/// </summary>
public static class TrickRules
{
    /// <summary>The strength of a card played in a given suit order; higher wins the trick.</summary>
    public static int Strength(Card card, Suit led, Suit? trump, Call call = Call.Hokm)
    {
        // Trump scores sit in a 200 band and led-suit scores in a 100 band, so any trump outranks
        // any led card as long as heights stay under 100. For example, a trump of height 2 scores
        // 202, beating a led card of height 14 at 114.
        if (trump is { } tk && card.Suit == tk) return 200 + Calls.Height(call, card.Rank);
        if (card.Suit == led) return 100 + Calls.Height(call, card.Rank);
        // An off-suit card never reaches 100, so it can never beat the first play, which is always
        // of the led suit.
        return Calls.Height(call, card.Rank);
    }

    /// <summary>True when a challenger card beats the card to beat, given the led and trump suits.</summary>
    public static bool Beats(Card challenger, Card holder, Suit led, Suit? trump, Call call = Call.Hokm)
        => Strength(challenger, led, trump, call) > Strength(holder, led, trump, call);

    /// <summary>
    /// The cards a player may play next: cards of the led suit if the player holds any, and any
    /// card at all when it leads the trick or has none of the led suit.
    /// </summary>
    public static IReadOnlyList<Card> Legal(IReadOnlyList<Card> hand, Suit? led)
    {
        // Each branch returns a new array, so callers cannot change the hand through the result.
        if (led is not { } suit) return hand.ToArray();
        var inSuit = hand.Where(card => card.Suit == suit).ToArray();
        return inSuit.Length > 0 ? inSuit : hand.ToArray();
    }

    /// <summary>The play that wins a trick of up to four plays; an empty trick is a rule violation.</summary>
    public static CardPlay Best(IReadOnlyList<CardPlay> plays, Suit? trump, Call call = Call.Hokm)
    {
        if (plays.Count == 0) throw new HokmRuleException("an empty trick has no best card");
        // The first play sets the led suit, whatever was actually legal to lead.
        var led = plays[0].Card.Suit;
        var best = plays[0];
        for (var i = 1; i < plays.Count; i++)
        {
            // Strictly greater means a tie keeps the earlier play.
            if (Beats(plays[i].Card, best.Card, led, trump, call)) best = plays[i];
        }

        return best;
    }
}
