namespace Quamevel.Accounts.Contract;

/// <summary>Coins and goods came out of a chest.</summary>
public sealed record Spilled(string Chest, long Coins, string[] Goods, int Waiting,
    long Purse, string Reference = "");
