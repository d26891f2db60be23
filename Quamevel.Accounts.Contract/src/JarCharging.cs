/*
 * A record carrying a coin count plus three strings: Why, By and Reference.
 */
namespace Quamevel.Accounts.Contract;

public sealed record JarCharging(
    long Coins,
    string Why,
    string By,
    string Reference
);
