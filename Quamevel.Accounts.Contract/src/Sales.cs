/*
 * Immutable records carrying sales results: per-day totals by store and product, lists of accounts
 * with amounts, and per-day arrays of numbers keyed by name.
 */
using System;
using System.Collections.Generic;


namespace Quamevel.Accounts.Contract;

public sealed record SaleSummed (DateOnly Day, string Store, string Product, int Sold, long Cents, int Back, long CentsBack);
public sealed record SalesSums (SaleSummed[] Sums);
public sealed record TopSeen (long AccountId, string Handle, bool Regular, long Amount);
public sealed record TopsSeen (TopSeen[] Won, TopSeen[] Lost, TopSeen[] Spent, TopSeen[] Bought);
/// <summary>
/// Record equality compares the Sums dictionary by reference, and its contents stay mutable.
/// </summary>
public sealed record Gathered (DateOnly Day, Dictionary<string, long[]> Sums);
public sealed record Gathering (Gathered[] Days);
public sealed record Behind (BehindRow[] Rows, bool More);
