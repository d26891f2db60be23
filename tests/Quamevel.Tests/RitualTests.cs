/*
 * Checks the sealed-number steps for four seats: each seat draws a number and seals it with a
 * fingerprint, and each reveal must match its seal. The revealed numbers combine into one seed
 * that always gives the same shuffled deck.
 */
using Quamevel.Cards;
using Xunit;

namespace Quamevel.Tests;

public class RitualTests
{
    [Fact]
    public void FourSealedNumbersRevealedAgreeOnOneSeedAndDeck()
    {
        var numbers = Enumerable.Range(0, 4).Select(_ => Ritual.NewNumber()).ToArray();
        var seals = numbers.Select(Ritual.Fingerprint).ToArray();

        Assert.All(Enumerable.Range(0, 4), seat => Assert.True(Ritual.Keeps(seals[seat], numbers[seat])));
        var seed = Ritual.Seed(numbers);
        // Seed is called again on a copied array, so the result depends only on the numbers
        // themselves.
        Assert.Equal(seed, Ritual.Seed(numbers.ToArray()));
        var one = Deck.Shuffled(new SeededRandom(seed));
        var other = Deck.Shuffled(new SeededRandom(Ritual.Seed(numbers)));
        Assert.Equal(one, other);
        Assert.Equal(Deck.Size, one.Distinct().Count());
    }

    [Fact]
    public void ARevealThatDoesNotMatchItsSealIsRefused()
    {
        var seal = Ritual.Fingerprint(Ritual.NewNumber());
        Assert.False(Ritual.Keeps(seal, Ritual.NewNumber()));
        // A single number is not enough for Seed, which throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Ritual.Seed([Ritual.NewNumber()]));
    }
}
