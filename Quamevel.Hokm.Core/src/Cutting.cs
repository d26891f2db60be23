namespace Quamevel.Hokm.Core;

using Quamevel.Cards;

/// Cutting the pack: cards from the bottom go on top. If none are moved,
/// the pack is dealt as it lies.
public static class Cutting
{
    public const int Fewest = 3;
    public const int Most = 20;
    public const int Knock = 0;

    /// Zero is “knock”. Between three and 20 is a cut.
    public static bool Allowed(int cards) => cards == Knock || cards is >= Fewest and <= Most;

    /// Take cards from the bottom and put them on top. The new top card is the
    /// cut card; with zero, the old bottom card is.
    public static Card[] Cut(IReadOnlyList<Card> pack, int cards)
    {
        if (!Allowed(cards))
            throw new HokmRuleException($"a cut of {cards} cards");
        // Each card moves down by the cut: with a 52-card pack and a cut of 3, result[0] is
        // pack[49], so the last three cards lead in their old order. A knock gives back a copy in
        // the same order.
        var result = new Card[pack.Count];
        for (var index = 0; index < pack.Count; index++)
            result[index] = pack[(index + pack.Count - cards) % pack.Count];
        return result;
    }

    /// Most of the time the table cuts; sometimes it knocks.
    /// Deterministic for a given seed.
    public static int ByTheTable(ulong seed)
        => Of(new SeededRandom(seed ^ 0x0074_6168_2D62_6F72UL));

    /// <summary>
    /// One time in five it knocks; otherwise the cut is uniform from 3 to 20, which is 18 choices.
    /// </summary>
    public static int Of(IRandomSource random)
        => random.Next(5) == 0 ? Knock : Fewest + random.Next(Most - Fewest + 1);
}
