namespace Quamevel.Hokm.Bots;

/// <summary>
/// The bots a seat can be given, named for the role they play so a caller asks for one
/// by what it does and not by its type.
/// </summary>
public static class Brains
{
    /// <summary>The simple bot.</summary>
    public static IPlayerBrain Road() => new SimpleBot();

    /// <summary>
    /// A stand-in for a seat: a sampling bot with 64 samples.
    /// </summary>
    public static IPlayerBrain StandIn() => new SamplerBot(64);

    /// <summary>
    /// The bot that counts the cards played.
    /// </summary>
    public static IPlayerBrain Table() => new CountingBot();

    /// <summary>
    /// The strongest bot offered, which counts the cards played.
    /// </summary>
    public static IPlayerBrain Star() => new CountingBot();

    /// <summary>
    /// A sampling bot with 24 samples, used to judge hands.
    /// </summary>
    public static SamplerBot Judge() => new SamplerBot(24);
}
