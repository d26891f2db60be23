using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Quamevel.Cards;

/// <summary>The four suits.</summary>
public enum Suit
{
    /// <summary>clubs — گشنیز</summary>
    Clubs,

    /// <summary>diamonds — خشت</summary>
    Diamonds,

    /// <summary>hearts — دل</summary>
    Hearts,

    /// <summary>spades — پیک</summary>
    Spades,
}

/// <summary>
/// Ace high: within a suit the order is آس، شاه، بی‌بی، سرباز، ده، نه، هشت، هفت، شش، پنج، چهار، سه، دو;
/// a joker above that; bigger wins.
/// </summary>
public enum Rank
{
    /// <summary>دو — the bottom of the suit.</summary>
    Two = 2,
    /// <summary>سه</summary>
    Three,
    /// <summary>چهار</summary>
    Four,
    /// <summary>پنج</summary>
    Five,
    /// <summary>شش</summary>
    Six,
    /// <summary>هفت</summary>
    Seven,
    /// <summary>هشت</summary>
    Eight,
    /// <summary>نه</summary>
    Nine,
    /// <summary>ده</summary>
    Ten,
    /// <summary>سرباز</summary>
    Jack,
    /// <summary>بی‌بی</summary>
    Queen,
    /// <summary>شاه</summary>
    King,
    /// <summary>آس — the top of the suit.</summary>
    Ace,
    /// <summary>جوکر — above ace.</summary>
    Joker,
}

/// <summary>What a card is called aloud.</summary>
public static class CardNames
{
    /// <summary>
    /// The default arm only answers values outside the four declared suits, such as a cast integer.
    /// </summary>
    public static string Persian(Suit suit) => suit switch
    {
        Suit.Clubs => "گشنیز",
        Suit.Diamonds => "خشت",
        Suit.Hearts => "دل",
        Suit.Spades => "پیک",
        _ => "?",
    };

    public static string English(Suit suit) => suit switch
    {
        Suit.Clubs => "clubs",
        Suit.Diamonds => "diamonds",
        Suit.Hearts => "hearts",
        Suit.Spades => "spades",
        _ => "?",
    };

    /// <summary>
    /// These are the display glyphs. The one-letter text form lives in Card.SuitLetter.
    /// </summary>
    public static string Symbol(Suit suit) => suit switch
    {
        Suit.Clubs => "♣",
        Suit.Diamonds => "♦",
        Suit.Hearts => "♥",
        Suit.Spades => "♠",
        _ => "?",
    };

    /// <summary>
    /// The colour the eye tells apart at a glance: diamonds and hearts red, clubs and spades black. A joker's redness
    /// is its suit's (hearts or spades).
    /// </summary>
    public static bool IsRed(Suit suit) => suit is Suit.Diamonds or Suit.Hearts;

    /// <summary>
    /// Jokers take no suit word here; the Persian(Card) overload adds the colour instead.
    /// </summary>
    public static string Persian(Rank rank) => rank switch
    {
        Rank.Joker => "جوکر",
        Rank.Ace => "آس",
        Rank.King => "شاه",
        Rank.Queen => "بی‌بی",
        Rank.Jack => "سرباز",
        Rank.Ten => "ده",
        Rank.Nine => "نه",
        Rank.Eight => "هشت",
        Rank.Seven => "هفت",
        Rank.Six => "شش",
        Rank.Five => "پنج",
        Rank.Four => "چهار",
        Rank.Three => "سه",
        Rank.Two => "دو",
        _ => "?",
    };

    public static string Persian(Card card) => card.IsJoker
        ? (card.IsRedJoker ? "جوکر قرمز" : "جوکر سیاه")
        : Persian(card.Rank) + " " + Persian(card.Suit);

    /// <summary>
    /// This uses the short rank text rather than a word, so the ace of spades reads "A of spades"
    /// and the ten of clubs reads "10 of clubs".
    /// </summary>
    public static string English(Card card) => card.IsJoker
        ? (card.IsRedJoker ? "red joker" : "black joker")
        : Card.RankText(card.Rank) + " of " + English(card.Suit);
}
