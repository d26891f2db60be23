/*
 * Declares three immutable records with value equality; two of them derive a property from their
 * own fields.
 */
namespace Quamevel.Hokm.Net;

public readonly record struct Knot(int Round, int Number, string State, int A, int B, KnotChair A1, KnotChair A2, KnotChair B1, KnotChair B2)
{
	/// <summary>
	/// Halves Number, rounding up: 5 gives 3 and 4 gives 2.
	/// </summary>
	public int Feeds => (Number + 1) / 2;
}

public readonly record struct PastCup(long Id, long Started, int Entry, int Played, int Window, string First, string Second, string Name)
{
	/// <summary>
	/// True only for a positive Window; zero or a negative value gives false.
	/// </summary>
	public bool IsNight => Window > 0;
}

public sealed record AuctionSaid(long Id, string Good, int No, long Start, long Top, long Next, long Ceiling, long Ends, int Bids, char Mine, string Seller);
