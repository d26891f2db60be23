/*
 * Immutable positional records hold a kiosk snapshot: goods for sale, chests on the counter, owned
 * entries, a coin balance and a set of optional sections.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// Every parameter from Unshown onward defaults to null, so callers may leave it out, and readers
/// must null-check each one before use.
/// </summary>
public sealed record Kiosk(
    OnSale[] Goods,
    OnTheCounter[] Chests,
    string[] Owned,
    long Coins,
    int Waiting,
    DateTime? NextChest,
    string[] Stores,
    Spilled[]? Unshown = null,
    DaysThreeSeen? Three = null,
    OffersSeen? Offers = null,
    WornSaid[]? Worn = null,
    Dictionary<string, int>? Stock = null,
    BackOffersSeen? BackOffers = null,
    TableOffersSeen? TableOffers = null,
    string[]? Coming = null,
    GiftAtTheDoor[]? Given = null,
    SeasonSeen? Season = null);

public sealed record DaysThreeSeen(
    string[] Faces,
    long Coins,
    bool Bought,
    DateTime Next,
    string[]? Mine = null,
    long[]? Prices = null);
