/*
 * Immutable record holding one string, one long and three int values.
 */
namespace Quamevel.Accounts.Contract;

public sealed record LimitedBackSeen(string Back, long Coins, int Left, int Edition, int No);
