/*
 * An immutable record of a chest, its coins and goods.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public readonly record struct Spilled(string Chest, long Coins, IReadOnlyList<string> Goods);
