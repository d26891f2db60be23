namespace Quamevel.Accounts.Contract;

using System;
using System.Collections.Generic;

/// <summary>One season in full, with its names per key.</summary>
public sealed record SeasonWhole(string Id, string Game, DateTime Starts, DateTime Ends, string Pack, string Name,
    Dictionary<string, string> Names, string Door, string Pass, bool On, bool ClosedForEver, bool Open = false, bool Locked = false);

/// <summary>A season to store, and who stored it.</summary>
public sealed record SeasonPutting(SeasonWhole Season, string By);
