/*
 * Holds the table settings for a game of sevens, eights, tens, aces and jacks. Validate rejects
 * settings that cannot be played by throwing KhabisRuleException. IsKhabis reports which ranks
 * carry an effect under these settings, and Next walks the seats in either direction.
 */
using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Core;

public sealed record KhabisRules
{
    /// <summary>
    /// A single default instance; init-only properties keep it fixed, and variants can be built
    /// from it with a with expression.
    /// </summary>
    public static KhabisRules House { get; } = new();

    public int Players { get; init; } = 2;
    public int HandSize { get; init; } = 7;
    public int HandsToWin { get; init; } = 3;

    public int SevenDraws { get; init; } = 2;
    public bool SevensStack { get; init; } = true;

    public bool SevenDrawEndsTurn { get; init; } = true;
    public bool EightPlaysAgain { get; init; } = true;
    public bool TenReverses { get; init; } = true;
    public bool AceSkips { get; init; } = true;
    public bool JackIsWild { get; init; } = true;
    public bool DrawOnlyWhenStuck { get; init; } = false;
    public bool PlayTheDrawnCard { get; init; } = true;

    public int TakPenalty { get; init; } = 2;
    public int FalseTakDraws { get; init; } = 1;

    public bool PlainUpCard { get; init; } = true;
    public bool WinnerStarts { get; init; } = true;

    public void Validate()
    {
        if (Players is < 2 or > 4) throw new KhabisRuleException($"a table of {Players}");
        // For example, 4 players with hands of 12 make 48 and are rejected, while hands of 11 make
        // 44 and pass.
        if (HandSize < 1 || HandSize * Players >= 48) throw new KhabisRuleException($"hands of {HandSize} at a table of {Players}");
        if (HandsToWin < 1) throw new KhabisRuleException($"a game to {HandsToWin} hands");
        if (SevenDraws < 0 || TakPenalty < 0) throw new KhabisRuleException("a draw below nothing");
    }

    /// <summary>
    /// A seven counts only while SevenDraws is positive; every other listed rank follows its own
    /// flag, and unlisted ranks never count.
    /// </summary>
    public bool IsKhabis(Rank rank) => rank switch
    {
        Rank.Seven => SevenDraws > 0,
        Rank.Eight => EightPlaysAgain,
        Rank.Ten => TenReverses,
        Rank.Ace => AceSkips,
        Rank.Jack => JackIsWild,
        _ => false,
    };

    /// <summary>
    /// The second modulo keeps the seat in 0..Players-1 when moving backwards: seat 0, direction
    /// -1, 3 players gives -1 % 3 = -1, then (-1 + 3) % 3 = 2.
    /// </summary>
    public int Next(int seat, int direction) => ((seat + direction) % Players + Players) % Players;
}

public sealed class KhabisRuleException : InvalidOperationException
{
    public KhabisRuleException(string message) : base(message) { }
}
