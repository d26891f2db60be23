namespace Quamevel.Accounts.Contract;

/// <summary>
/// An account's yes/no answer to a patoq's poll.
/// </summary>
public sealed record PatoqAnswering(long AccountId, long Patoq, bool Yes);
