namespace Quamevel.Hokm;

/// <summary>One product's line in the shop.</summary>
public readonly record struct Sold(string Id, string Kind, string Name, long Coins, int Cents, bool Mine)
{
    /// <summary>Sold for coins.</summary>
    public bool ForCoins => Coins > 0 && Kind != "bundle";

    /// <summary>Sold for money.</summary>
    public bool ForMoney => Cents > 0;

    /// <summary>
    /// Already the player's; throwables can be bought over and over, so owning one
    /// does not count.
    /// </summary>
    public bool Kept => Mine && Kind != "throwables";

    /// <summary>What it costs, as the shop shows it.</summary>
    public string Price
    {
        get
        {
            // An owned item shows as the player's own before any price.
            if (Kept) return Words.T("yours");
            if (!ForMoney) return ForCoins ? Words.N(Coins) : Words.T("not for sale");
            // Cents shown as dollars: 1999 cents shows as $19.99.
            return $"${Cents / 100f:0.00}";
        }
    }
}
