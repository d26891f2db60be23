namespace Quamevel.Accounts.Contract;

/// <summary>
/// The answer's receipt: the patoq as the person now sees it, and its asks.
/// </summary>
public sealed record PatoqAnswered(PatoqSeen Joined, PatoqAskSeen[] Asks);
