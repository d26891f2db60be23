using System;

namespace Quamevel.Cards;

/// <summary>
/// The timing of the deal and the pauses beside it, in seconds, kept in one place so every host uses the same values.
/// </summary>
public static class DealPace
{
    /// <summary>The pause before the first card of a round.</summary>
    public const double FirstStep = 0.2;

    /// <summary>Between a card leaving the hand and the next one going.</summary>
    public const double Step = 0.13;

    /// <summary>One card's flight.</summary>
    public const double Flight = 0.42;

    /// <summary>A beat after a seat has been dealt its round's cards.</summary>
    public const double SeatBeat = 0.2;

    /// <summary>And before the next round.</summary>
    public const double RoundBeat = 0.3;

    /// <summary>Before the seats that still have a call to make hear the table's.</summary>
    public const double CallBeat = 0.9;

    /// <summary>The dealer's own hop.</summary>
    public const float HopMine = 0.9f;

    /// <summary>An opponent's hop.</summary>
    public const float HopTheirs = 0.6f;

    /// <summary>Where into the hop the card turns right side up.</summary>
    public const double FlipFrom = 0.25;

    /// <summary>How long that card spends turning.</summary>
    public const double FlipFor = 0.7;

    /// <summary>Where into that flight the sound plays.</summary>
    public const double SoundAt = 0.8;

    /// <summary>Milliseconds, rounded half away from zero.</summary>
    public static int Ms(double seconds) => (int)Math.Round(seconds * 1000, MidpointRounding.AwayFromZero);
}
