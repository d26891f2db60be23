using System;
using System.Collections.Generic;

namespace Quamevel.Cards;

/// <summary>The randomness the game draws on.</summary>
public interface IRandomSource
{
    /// <summary>A number from 0 up to but not including <paramref name="maxExclusive"/>, at least one.</summary>
    int Next(int maxExclusive);
}

/// <summary>
/// Xorshift64*: Vigna's odd-constant mix over one nonzero word. The seed is the whole state, so a seed pins a
/// shuffle down exactly.
/// </summary>
public sealed class SeededRandom : IRandomSource
{
    private ulong _state;

    public SeededRandom(ulong seed)
    {
        Seed = seed;
        // An all-zero xorshift state would stay zero forever, so a zero seed is replaced. Seed
        // still reports the 0 the caller gave.
        _state = seed == 0UL ? 0x9E3779B97F4A7C15UL : seed;
    }

    public ulong Seed { get; }

    /// <summary>The next word of the stream: xorshift64 then the <code>0x2545F4914F6CDD1D</code> multiply.</summary>
    public ulong NextULong()
    {
        // The shifts 12, 25 and 27 with the final multiply make up the xorshift64* step. Changing
        // any of them changes every seeded shuffle.
        var x = _state;
        x ^= x >> 12;
        x ^= x << 25;
        x ^= x >> 27;
        _state = x;
        // The multiply changes only the returned word. The stored state is the plain xorshift
        // result.
        return x * 2685821657736338717UL;
    }

    public int Next(int maxExclusive)
    {
        if (maxExclusive <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxExclusive));
        }

        // The result lies in 0..maxExclusive-1, which Fisher–Yates relies on for its index.
        return (int)(NextULong() % (ulong)maxExclusive);
    }
}

/// <summary>
/// The table's agreed randomness behind a swappable source: holders keep the one container while the source
/// underneath can be replaced.
/// </summary>
public sealed class AgreedRandom : IRandomSource
{
    private IRandomSource _source;

    public AgreedRandom(IRandomSource source) => _source = source;

    /// <summary>
    /// Swapping the source affects every later draw through this object. Draws already made stay as
    /// they were.
    /// </summary>
    public void Use(IRandomSource source) => _source = source;

    public int Next(int maxExclusive) => _source.Next(maxExclusive);
}

/// <summary>The deck: fifty-two cards, or fifty-four when jokers play.</summary>
public static class Deck
{
    public const int Size = 52;
    public const int Jokers = 2;
    public const int SizeWithJokers = Size + Jokers;

    /// <summary>The fifty-two in suit-then-rank order C2..CA, D2..DA, H2..HA, S2..SA.</summary>
    public static Card[] Ordered() => Ordered(false);

    public static Card[] Ordered(bool jokers)
    {
        // The jokers are ordinals 52 and 53, so they come last in an ordered deck.
        var count = jokers ? SizeWithJokers : Size;
        var cards = new Card[count];
        for (var i = 0; i < count; i++)
        {
            cards[i] = Card.FromOrdinal(i);
        }

        return cards;
    }

    /// <summary>The ordered deck after <see cref="Shuffle(IList{Card}, IRandomSource)"/>, on the given source.</summary>
    public static Card[] Shuffled(IRandomSource random) => Shuffled(random, false);

    public static Card[] Shuffled(IRandomSource random, bool jokers)
    {
        // The same source state and joker flag always give the same order, because the ordered
        // deck is fixed.
        var cards = Ordered(jokers);
        Shuffle(cards, random);
        return cards;
    }

    /// <summary>
    /// Fisher–Yates: walk the deck from the end and swap each card with one chosen uniformly from those at or before
    /// it, itself included.
    /// </summary>
    public static void Shuffle(IList<Card> cards, IRandomSource random)
    {
        // The loop stops before index 0, because one card left has nowhere to go. An empty or
        // one-card list is left unchanged.
        for (var i = cards.Count - 1; i > 0; i--)
        {
            // The bound i + 1 lets a card stay in place. Using i would rule out leaving any card
            // where it is.
            var j = random.Next(i + 1);
            (cards[i], cards[j]) = (cards[j], cards[i]);
        }
    }
}
