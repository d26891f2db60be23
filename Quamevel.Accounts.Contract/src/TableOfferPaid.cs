/*
 * Immutable record wrapping a TableOfferSeen with a purse amount and an already-done flag, where
 * equality compares the nested record by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record TableOfferPaid(
    TableOfferSeen Offer,
    long Purse,
    bool AlreadyDone);
