/*
 * Declares immutable message records that pair each cup request (keeping, freeing, prizing) with
 * its result, carrying cups, goods, number arrays and account ids.
 */
namespace Quamevel.Accounts.Contract;

/// <summary>
/// Record equality compares the Numbers array by reference, so equal contents don't make equal
/// records.
/// </summary>
public sealed record CupKeeping(string Cup, string Good, int[] Numbers);
public sealed record CupKeptSeen(string Cup, string Good, int[] Numbers, bool Kept, string Why);
public sealed record CupFreeing(string Cup);
public sealed record CupFreed(string Cup, int[] Numbers);
public sealed record CupPrizing(string Cup, CupWinner[] Winners);
public sealed record CupWinner(long AccountId, int No);
public sealed record CupPrized(string Cup, CupGiven[] Given);
public sealed record CupGiven(long AccountId, string Good, int No, string Outcome);
