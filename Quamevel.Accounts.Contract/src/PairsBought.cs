namespace Quamevel.Accounts.Contract;

// The board for today and the purse. AlreadyDone is true when today's board was bought earlier.
public sealed record PairsBought(PairsSeen Board, long Purse, bool AlreadyDone);
