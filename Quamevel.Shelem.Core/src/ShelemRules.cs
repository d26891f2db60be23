using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>The numbers and switches that define the deal.</summary>
public sealed record ShelemRules
{
    /// <summary>
    /// Seat numbers run from 0 to 3, so every seat helper wraps with a modulus of Seats.
    /// </summary>
    public const int Seats = 4;
    public const int HandSize = 12;
    public const int MostWidow = 6;
    public const int MostHeld = 18;
    public const int Tricks = 12;

    /// <summary>Cards in the widow: six with the jokers, four without.</summary>
    public int WidowSize => Jokers ? 6 : 4;

    /// <summary>Cards in the pack that deals this hand, with or without the jokers.</summary>
    public int PackSize => Jokers ? 54 : 52;

    /// <summary>The rule set for a hand played with or without the jokers.</summary>
    public static ShelemRules HouseOf(bool jokers) => jokers ? WithJokers : House;

    /// <summary>A team wins at this score.</summary>
    public int GameTo { get; init; } = 505;

    /// <summary>The lowest bid a hand opens at.</summary>
    public int MinBid { get; init; } = 100;

    /// <summary>Whether the two jokers are in the pack.</summary>
    public bool Jokers { get; init; }

    /// <summary>A red joker's worth.</summary>
    public int RedJokerPoints { get; init; } = 20;

    /// <summary>A black joker's worth.</summary>
    public int BlackJokerPoints { get; init; } = 15;

    /// <summary>The number one raises a bid by.</summary>
    public int BidStep { get; init; } = 5;

    /// <summary>An ace's worth.</summary>
    public int AcePoints { get; init; } = 10;

    /// <summary>A ten's worth.</summary>
    public int TenPoints { get; init; } = 10;

    /// <summary>A five's worth.</summary>
    public int FivePoints { get; init; } = 5;

    /// <summary>A trick's worth.</summary>
    public int TrickPoints { get; init; } = 5;

    /// <summary>What a sweep pays.</summary>
    public int SweepPays { get; init; } = 330;

    /// <summary>Whether a failed bid doubles the bidding side's loss.</summary>
    public bool FailDoubles { get; init; } = true;

    /// <summary>Whether what was won past the bid counts.</summary>
    public bool OvertricksCount { get; init; } = true;

    /// <summary>Whether no-trump calls are offered.</summary>
    public bool NoHokmCalls { get; init; } = true;

    /// <summary>Whether the play may start before the widow is laid.</summary>
    public bool EarlyPlay { get; init; } = true;

    /// <summary>Seconds shown before an early-played hand goes on.</summary>
    public int EarlyCooldown { get; init; } = 3;

    /// <summary>Everything that is at stake in one hand — what a shelem could win.</summary>
    public int AllPoints
    {
        // Thirteen tricks are counted, one more than Tricks; with the defaults and no jokers this
        // is 5*13 + 4*(10+10+5) = 165, and with jokers 165 + 20 + 15 = 200.
        get => TrickPoints * 13 + 4 * (AcePoints + TenPoints + FivePoints)
            + (Jokers ? RedJokerPoints + BlackJokerPoints : 0);
    }

    /// <summary>The highest bid: all the points, rounded down to a bid step.</summary>
    public int MaxBid { get => AllPoints - (AllPoints % BidStep); }

    /// <summary>
    /// Throws when a number cannot be played: a step under one, a first bid off the steps
    /// or out of reach, a game under one, or a negative cooldown.
    /// </summary>
    public void Validate()
    {
        // This runs first because every later check takes a remainder by BidStep, and a zero step
        // would divide by zero.
        if (BidStep < 1)
            throw new ShelemRuleException(
                $"bids in steps of {BidStep}");

        // With the defaults and no jokers MaxBid is 165, so a MinBid of 100 passes; a MinBid of
        // 170 would throw.
        if (MinBid < BidStep || MinBid > MaxBid)
            throw new ShelemRuleException(
                $"a first bid of {MinBid}");

        // MinBid must sit on a step, or IsBid would turn down the opening bid itself.
        if (MinBid % BidStep != 0)
            throw new ShelemRuleException(
                $"a first bid of {MinBid} in steps of {BidStep}");

        // EarlyCooldown may be zero, but a negative wait is refused.
        if (GameTo < 1)
            throw new ShelemRuleException(
                $"a game to {GameTo}");

        if (EarlyCooldown < 0)
            throw new ShelemRuleException(
                $"a cooldown of {EarlyCooldown}");
    }

    /// <summary>
    /// Whether a number is a bid at all — between the starting mark and <see cref="MaxBid"/>,
    /// and on a bid step.
    /// </summary>
    public bool IsBid(int amount) =>
        amount >= MinBid && amount <= MaxBid && amount % BidStep == 0;

    /// <summary>What a card counts for when its trick is taken.</summary>
    public int Worth(Cards.Card card) => card.Rank switch
    {
        Rank.Joker => card.IsRedJoker ? RedJokerPoints : BlackJokerPoints,
        Rank.Ace => AcePoints,
        Rank.Ten => TenPoints,
        Rank.Five => FivePoints,
        _ => 0,
    };

    /// <summary>
    /// An empty sequence is worth zero.
    /// </summary>
    public int Worth(IEnumerable<Cards.Card> cards) => cards.Sum(Worth);

    /// <summary>The seat that plays after this one.</summary>
    public static int Next(int seat) => (seat + 1) % Seats;

    /// <summary>The seat that played before this one.</summary>
    public static int Before(int seat) => (seat + Seats - 1) % Seats;

    /// <summary>Seats one and three are one team, seats two and four the other.</summary>
    public static int TeamOf(int seat) => seat % 2;

    /// <summary>The other seat on a seat's team.</summary>
    public static int Partner(int seat) => (seat + 2) % Seats;

    /// <summary>The rule set the program plays: no jokers, the widow of four.</summary>
    public static ShelemRules House { get; } = new();

    /// <summary>The same deal with the jokers in the pack and the widow taken up to six.</summary>
    public static ShelemRules WithJokers { get; } = new() { Jokers = true, MinBid = 120 };

    /// <summary>The game lengths to choose from.</summary>
    public static IReadOnlyList<int> Lengths { get; } = new[] { 200, 505 };
}

/// <summary>A rule set that cannot be played.</summary>
[SuppressMessage("Design", "CA1032",
    Justification = "The standard exception constructors are not here to be used.")]
public sealed class ShelemRuleException : InvalidOperationException
{
    /// <summary>
    /// Only the message constructor is offered, so every rule failure carries the number that broke
    /// it.
    /// </summary>
    public ShelemRuleException(string message) : base(message) { }
}
