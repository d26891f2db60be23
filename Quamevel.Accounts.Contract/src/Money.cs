using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;

/// <summary>coins staked on a table that was abandoned.</summary>
public sealed record Abandoning(string Table, long Entry, long[] Seats);

/// <summary>coins staked back after a declined start.</summary>
public sealed record Refunding(string Reference, long AccountId, long Entry);

/// <summary>coins back to an account after a refund.</summary>
public sealed record StakeBack(long AccountId, long Coins);

/// <summary>a cents purchase for verification.</summary>
public sealed record Buying(long AccountId, string Product, string Store, string Token);

/// <summary>the balance summaries of the books.</summary>
public sealed record Books(long Everything, long Made, bool Balances, long Held = 0);

/// <summary>one catalog row.</summary>
public sealed record OnSale(
    string Id,
    string Kind,
    string Name,
    long Coins,
    int Cents,
    string Pack,
    bool Mine,
    string Rarity = "common",
    Dictionary<string, string>? Names = null);
