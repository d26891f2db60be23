namespace Quamevel.Accounts.Contract;

// The numbers of pairs.
public sealed record PairsNumbers(long CoinPair, long TriesPrice, int LimitedOneIn, int LimitedFromDay);
