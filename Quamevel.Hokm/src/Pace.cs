namespace Quamevel.Hokm;

/// <summary>
/// How long a turn is worth waiting on, how long things are shown, and how long a bot
/// takes to think.
/// </summary>
public static class Pace
{
    /// <summary>
    /// How long a hand takes to name or to play, in seconds.
    /// </summary>
    public const double TurnSeconds = 30;

    /// <summary>
    /// The host&rsquo;s <c>OverShown</c> span, in seconds.
    /// </summary>
    public static readonly double OverShown = Net.Host.OverShown.TotalSeconds;

    /// <summary>
    /// How many missed turns before a body sits out.
    /// </summary>
    public const int SitOutAfter = 2;

    /// <summary>
    /// How long the sit-out is shown, in seconds.
    /// </summary>
    public const double SitOutSeconds = 2;

    /// <summary>
    /// How long a table shows the winning trick before the next, in seconds.
    /// </summary>
    public const double TrickShown = 2;

    /// <summary>
    /// How long a bot takes to decide, uniform over [1.5, 2.5) seconds.
    /// </summary>
    /// <remarks>
    /// Shared across every bot, not a Random per body.
    /// </remarks>
    public static double BotThinks() => 1.5 + Dice.NextDouble();

    /// <summary>
    /// Static field initializers run before BotThinks is first called, so Dice is never null there.
    /// A single System.Random serves every bot. Random is not thread-safe, so BotThinks should be
    /// called only from one thread, such as Godot's main loop.
    /// </summary>
    private static readonly System.Random Dice = new();
}
