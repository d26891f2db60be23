/*
 * Holds a reference string plus a chest, its coins and goods.
 */
using System.Collections.Generic;

namespace Quamevel.Hokm;

public readonly record struct Unwatched(string Reference, string Chest, long Coins, IReadOnlyList<string> Goods);
