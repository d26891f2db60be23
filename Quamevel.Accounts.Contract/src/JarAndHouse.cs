/*
 * A record pairing two long values, Jar and House, compared by value.
 */
namespace Quamevel.Accounts.Contract;

public sealed record JarAndHouse(
    long Jar,
    long House
);
