/*
 * Immutable sealed record carrying a By string, two long values and two int values.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PairsNumbersPutting(string By, long CoinPair, long TriesPrice, int LimitedOneIn, int LimitedFromDay);
