namespace Quamevel.Accounts.Contract;

// A round of pairs began.
public sealed record PairsPlayed(long AccountId, string Game);
