/*
 * Request naming an account, a game and a slot to turn.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PairsTurning(long AccountId, string Game, int Slot);
