/*
 * Immutable record of a kind, percent and count; rarity defaults to common.
 */
namespace Quamevel.Accounts.Contract;
public sealed record Odds(string Kind, int Percent, int HowMany, string Rarity = "common", int Tenths = 0);
