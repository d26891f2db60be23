namespace Quamevel.Accounts.Contract;

// The cards turned so far, how the pair went, the prize if it matched, the purse now, and the board.
public sealed record PairsTurned(PairsCard[] Shown, bool Matched, PairsPrize? Prize, long Purse, PairsSeen Board);
