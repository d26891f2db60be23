using System;
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>
/// Offered table places, open for a number of minutes from when they were announced
/// </summary>
public sealed record TableOffers(IReadOnlyList<TableOffer> Places, int Minutes, DateTime Said)
{
    /// <summary>
    /// The number of whole minutes before the offer expires
    /// </summary>
    public int MinutesLeft => Math.Max(0, Minutes - (int)(DateTime.UtcNow - Said).TotalMinutes);
}
