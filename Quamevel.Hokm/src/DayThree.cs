using System;
using System.Collections.Generic;
using System.Linq;

namespace Quamevel.Hokm;

/// <summary>
/// One timed offer of slots. Prices may be shorter than Faces or null; a slot past its end costs
/// Coins. Minutes count from Said, the time the server said it.
/// </summary>
public readonly record struct DayThree(IReadOnlyList<string> Faces, long Coins, IReadOnlyList<bool> Mine, int Minutes, DateTime Said, IReadOnlyList<long> Prices = null)
{
	// What each slot costs. With no price of its own, a slot is at the one
	// cost of the offer.
	public long PriceOf(int place) =>
		Prices == null || place < 0 || place >= Prices.Count ? Coins : Prices[place];

	// True when the slots not yet owned do not all cost the same. An own
	// slot does not count.
	public bool Mixed { get { for (var i = 0; i < Faces.Count; i++) if (!IsMine(i) && PriceOf(i) != Coins) return true; return false; } }

	// The minutes still left since the server said, never below zero.
	public int MinutesLeft => Math.Max(0, Minutes - (int)(DateTime.UtcNow - Said).TotalMinutes);

	/// <summary>
	/// A slot past the end of Mine is not owned, so a short list leaves the rest for sale.
	/// </summary>
	public bool IsMine(int at) => at < Mine.Count && Mine[at];
}
