/*
 * Immutable records bundling counters, badges, decrees and per-game honour numbers into one set.
 */
namespace Quamevel.Accounts.Contract;

public sealed record HonourNumbers(string Game, string GoldChest, string TurquoiseChest, int Daily, int Swaps);

public sealed record HonoursSet(string[] Counters, BadgeSeen[] Badges, DecreeSeen[] Decrees, HonourNumbers Numbers);
