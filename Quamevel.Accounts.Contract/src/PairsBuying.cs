namespace Quamevel.Accounts.Contract;

// Buy the pairs board for today.
public sealed record PairsBuying(long AccountId, string Game);
