/*
 * Immutable record holding coin amounts, Odds arrays, pledges and a name dictionary, where every
 * parameter after Holds has a default.
 */
using System.Collections.Generic;

namespace Quamevel.Accounts.Contract;
/// <summary>
/// Record equality compares the arrays and the dictionary by reference, not by contents.
/// </summary>
public sealed record OnTheCounter(
    string Id, string Name, long Coins, long Least, long Most, Odds[] Holds,
    int FreePercent = 0, int Within = 0, int Cents = 0, string Product = "",
    long GivenLeast = 0, long GivenMost = 0, Odds[]? GivenHolds = null,
    int FreeTenths = 0, Pledge[]? Promises = null,
    Dictionary<string, string>? Names = null,
    int Rest = 0, int OneIn = 0, bool Held = false);
