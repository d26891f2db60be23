/*
 * Immutable positional record holding a place, table, rarity, coin amount and bought flag, where
 * equality compares them field by field.
 */
namespace Quamevel.Accounts.Contract;

public sealed record TableOfferSeen(
    int Place,
    string Table,
    string Rarity,
    long Coins,
    bool Bought);
