/*
 * Prize data that PairsTurned carries in its nullable Prize, or leaves null.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PairsPrize(string What, string Back, int No, long Coins, string Rarity);
