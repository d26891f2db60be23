/*
 * Immutable positional record holding an account id, game, place and seen value, where two
 * instances are equal when all four values match.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BuyingTableOffer(
    long AccountId,
    string Game,
    int Place,
    string Seen);
