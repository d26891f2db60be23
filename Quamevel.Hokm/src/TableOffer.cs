namespace Quamevel.Hokm;

/// <summary>What one buy-shop column offers for a table, whatever the shop is selling this time.</summary>
public readonly record struct TableOffer(int Place, string Rarity, long Coins, bool Bought,
    string Table);
