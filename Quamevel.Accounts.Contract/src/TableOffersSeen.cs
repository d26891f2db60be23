/*
 * Immutable record holding a TableOfferSeen array and a DateTime, where equality compares the
 * array by reference, so separate arrays with equal elements leave instances unequal.
 */
using System;

namespace Quamevel.Accounts.Contract;

public sealed record TableOffersSeen(
    TableOfferSeen[] Places,
    DateTime Next);
