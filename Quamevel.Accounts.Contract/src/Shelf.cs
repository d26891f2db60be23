namespace Quamevel.Accounts.Contract;

/// <summary>
/// What your shelf holds — every good, every chest you own, and the ladder.
/// </summary>
public sealed record ShelfWhole(
    Stocking[] Goods, ChestWhole[] Chests, Step[] Ladder, decimal CoinsACent);

/// <summary>One rung of the ladder: a product and its price in cents.</summary>
public sealed record Step(string Product, int Cents);

/// <summary>One good on the shelf: its id, kind, name, price in coins and in cents.</summary>
public sealed record Stocking(string Id, string Kind, string Name, long Coins, int Cents);
