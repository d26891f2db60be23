namespace Quamevel.Accounts.Contract;

/// <summary>A request to put one motto for a game.</summary>
///
/// <param name="Game">The game whose mottoes they are.</param>
/// <param name="Motto">The motto.</param>
public sealed record MottoPutting(string Game, MottoSeen Motto);
