/*
 * A request record carries an account, a game and optional faces, and a result record carries
 * faces, coins, purse and a done flag.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BuyingThree(long AccountId, string Game, string[]? Faces = null);

public sealed record ThreePaid(
    string[] Faces,
    long Coins,
    long Purse,
    bool AlreadyDone);
