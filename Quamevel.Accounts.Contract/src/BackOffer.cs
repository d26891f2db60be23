/*
 * Immutable records for back offers: places listed with a Next time, a request buying one place,
 * and the paid result.
 */
using System;

namespace Quamevel.Accounts.Contract;
public sealed record BackOfferSeen(
    int Place, string Back, string Rarity, long Coins, bool Bought);
public sealed record BackOffersSeen(BackOfferSeen[] Places, DateTime Next);
public sealed record BuyingBackOffer(
    long AccountId, string Game, int Place, string Seen);
public sealed record BackOfferPaid(
    BackOfferSeen Offer, long Purse, bool AlreadyDone);
