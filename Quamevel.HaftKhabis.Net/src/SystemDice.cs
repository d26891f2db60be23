using System.Security.Cryptography;
using Quamevel.Cards;

namespace Quamevel.HaftKhabis.Net;

/// <summary>
/// A draw's own dice: <see cref="RandomNumberGenerator.GetInt32(int)"/> answers with an
/// unbiased number below a bound from the system's cryptographic random number generator.
/// </summary>
internal sealed class SystemDice : IRandomSource
{
	/// <summary>
	/// Used only for the seating draw; the deals draw from the sealed seed instead.
	/// </summary>
	public int Next(int maxExclusive) => RandomNumberGenerator.GetInt32(maxExclusive);
}
