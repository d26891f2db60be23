/*
 * Immutable value holding a board's counters, prices and card lists, compared field by field.
 */
namespace Quamevel.Hokm.Net;

public readonly record struct PairsBoard(string Day, string Suit, int Streak,
    string Standing, int Tries, int Left, int ToWin, int Won, int Open, bool CanBuy,
    long Price, long CoinPair, int Minutes, IReadOnlyList<PairsCard> Cards)
{
    /// <summary>
    /// Outside the constructor, so it stays null unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<PairsCard> Rest { get; init; } = null!;
}
