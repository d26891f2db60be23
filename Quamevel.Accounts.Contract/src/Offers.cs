namespace Quamevel.Accounts.Contract;

using System;

/// <summary>One offer at a place: its flourish, rarity, price in coins and whether it was bought.</summary>
public sealed record OfferSeen(int Place, string Flourish, string Rarity, long Coins, bool Bought);

/// <summary>The offers seen at each place, and when they next change.</summary>
public sealed record OffersSeen(OfferSeen[] Places, DateTime Next);

/// <summary>A request by an account to buy the offer at a place.</summary>
public sealed record BuyingOffer(long AccountId, string Game, int Place, string Seen);

/// <summary>The outcome of a purchase: the offer, the purse, and whether it was already done.</summary>
public sealed record OfferPaid(OfferSeen Offer, long Purse, bool AlreadyDone);
