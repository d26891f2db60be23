/*
 * Immutable records pairing a game with one badge or one decree.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BadgePutting(string Game, BadgeSeen Badge);

public sealed record DecreePutting(string Game, DecreeSeen Decree);
