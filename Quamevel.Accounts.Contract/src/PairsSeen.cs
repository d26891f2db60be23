namespace Quamevel.Accounts.Contract;

/// <summary>
/// One card of a Pairs board: which slot it sits in,
/// what face it carries, which pair that face belongs to (the same
/// <see cref="No"/> for both cards of a pairing), and whether it
/// has already been matched.
/// </summary>
public sealed record PairsCard(int Slot, string Face, int No, bool Matched);

/// <summary>
/// A Pairs board as last seen, for reading back later.
///
/// <see cref="Cards"/> is the board as of <see cref="Next"/>;
/// <see cref="Rest"/> holds further cards, or null.
/// </summary>
public sealed record PairsSeen(string Day, string Suit, int StreakDay, string Standing, int Tries, int TriesLeft, int ToWin, int Won, int Open, PairsCard[] Cards, bool CanBuy, long TriesPrice, long CoinPair, DateTime Next, PairsCard[]? Rest = null);
