/*
 * A record carrying a coin count, Jar and House values, and an AlreadyDone flag.
 */
namespace Quamevel.Accounts.Contract;

public sealed record JarCharged(
    long Coins,
    long Jar,
    long House,
    bool AlreadyDone
);
