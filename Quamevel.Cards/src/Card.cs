using System;
using System.Globalization;

namespace Quamevel.Cards;

/// <summary>
/// One card: a suit and a rank. Jokers are Spades/Joker (black) and Hearts/Joker (red). The type is a plain value.
///
/// The text form is the rank (number, A, K, Q, J, 10 for ten) followed by one letter of suit (C, D, H, S);
/// jokers are JB and JR. Parsing also accepts T for ten.
/// </summary>
public readonly record struct Card(Suit Suit, Rank Rank) : IComparable<Card>
{
    /// <summary>The black joker.</summary>
    public static Card BlackJoker { get; } = new(Suit.Spades, Rank.Joker);

    /// <summary>The red joker.</summary>
    public static Card RedJoker { get; } = new(Suit.Hearts, Rank.Joker);

    public bool IsJoker => Rank == Rank.Joker;

    /// <summary>
    /// Only Diamonds and Hearts jokers count as red. A joker of any other suit counts as black, in
    /// Ordinal and in every text form.
    /// </summary>
    public bool IsRedJoker => IsJoker && CardNames.IsRed(Suit);

    /// <summary>0 for ♣2 up to 51 for ♠A, 52 for black joker, 53 for red: the sort order of <c>CompareTo</c>.</summary>
    public int Ordinal => IsJoker ? (IsRedJoker ? 53 : 52) : ((int)Suit * 13) + (int)Rank - 2;

    /// <summary>The card an ordered deck has at <paramref name="ordinal"/>.</summary>
    public static Card FromOrdinal(int ordinal)
    {
        // The range 0..53 covers the fifty-two cards plus the two jokers that Ordered(true) asks
        // for.
        if (ordinal is < 0 or > 53)
        {
            throw new ArgumentOutOfRangeException(nameof(ordinal));
        }

        // The split here inverts Ordinal. For example, 36 gives suit 36 / 13 = 2 (Hearts) and rank
        // 36 % 13 + 2 = 12 (Queen).
        return ordinal == 52 ? BlackJoker : ordinal == 53 ? RedJoker : new Card((Suit)(ordinal / 13), (Rank)((ordinal % 13) + 2));
    }

    /// <summary>
    /// Comparison goes by Ordinal alone, so a sort groups by suit first and puts both jokers last.
    /// It does not judge which card wins a trick.
    /// </summary>
    public int CompareTo(Card other) => Ordinal.CompareTo(other.Ordinal);

    /// <summary>Rank then suit letter: "10C" is ten of clubs, "JB" black joker, "AS" ace of spades.</summary>
    public override string ToString() => IsJoker
        ? (IsRedJoker ? "JR" : "JB")
        : $"{RankText(Rank)}{SuitLetter(Suit)}";

    /// <summary>
    /// The joker's star appears only in spoken English and never in ToString, because jokers print
    /// as JB or JR.
    /// </summary>
    public static string RankText(Rank rank) => rank switch
    {
        Rank.Ace => "A",
        Rank.King => "K",
        Rank.Queen => "Q",
        Rank.Jack => "J",
        Rank.Ten => "10",
        Rank.Joker => "★",
        _ => ((int)rank).ToString(CultureInfo.InvariantCulture),
    };

    public static char SuitLetter(Suit suit) => suit switch
    {
        Suit.Clubs => 'C',
        Suit.Diamonds => 'D',
        Suit.Hearts => 'H',
        Suit.Spades => 'S',
        _ => '?',
    };

    /// <summary>The card a text form names; <see cref="TryParse"/> refuses the rest.</summary>
    public static Card Parse(string text) =>
        TryParse(text, out var card) ? card : throw new FormatException($"not a card: '{text}'");

    public static bool TryParse(string text, out Card card)
    {
        card = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        text = text.Trim().ToUpperInvariant();
        // The joker forms must be checked before the suit letter is read, because a B or R suffix
        // would be refused.
        if (text == "JB")
        {
            card = BlackJoker;
            return true;
        }

        if (text == "JR")
        {
            card = RedJoker;
            return true;
        }

        // The input is non-blank after trimming, so it holds at least one character and indexing
        // from the end is safe.
        var letter = text[^1];
        var suit = letter switch
        {
            'C' => Suit.Clubs,
            'D' => Suit.Diamonds,
            'H' => Suit.Hearts,
            'S' => Suit.Spades,
            _ => (Suit?)null,
        };
        if (suit is null)
        {
            return false;
        }

        // If the text was a suit letter alone, this is the empty string, which matches no arm and
        // is refused.
        var rank = text[..^1] switch
        {
            "A" => Rank.Ace,
            "K" => Rank.King,
            "Q" => Rank.Queen,
            "J" => Rank.Jack,
            "T" or "10" => Rank.Ten,
            var number when int.TryParse(number, out var n) && n is >= 2 and <= 9 => (Rank)n,
            _ => (Rank?)null,
        };
        if (rank is null)
        {
            return false;
        }

        card = new Card(suit.Value, rank.Value);
        return true;
    }
}
