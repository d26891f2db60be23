using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Quamevel.Cards;

/// <summary>
/// The fairness ritual: every seat draws a secret number, shows only its SHA-256 fingerprint, and when all have
/// arrived all show the numbers; everyone checks each number against the fingerprint its seat showed first, and the
/// accepted numbers together decide the table's seed.
///
/// <see cref="NewNumber"/> draws from the OS; the host carries each seat's numbers to the others and calls
/// <see cref="Keeps"/> on them.
/// </summary>
public static class Ritual
{
    /// <summary>How many random bytes a seat's secret number holds.</summary>
    public const int NumberBytes = 16;

    /// <summary>A fresh secret number, lowercase hex, drawn from the OS's CSPRNG (<see cref="RandomNumberGenerator.GetBytes(int)"/>).</summary>
    public static string NewNumber() => Hex(RandomNumberGenerator.GetBytes(NumberBytes));

    /// <summary>A number's fingerprint: SHA-256 of its ASCII bytes, lowercase hex.</summary>
    public static string Fingerprint(string number) => Hex(SHA256.HashData(Encoding.ASCII.GetBytes(number)));

    /// <summary>Does the number a seat revealed hash to the fingerprint it showed first? A false answer is the game's to refuse.</summary>
    public static bool Keeps(string fingerprint, string number) =>
        LooksLikeNumber(number) && LooksLikeHash(fingerprint) &&
        fingerprint.Equals(Fingerprint(number), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The table's seed: the first 64 bits, big-endian, of the SHA-256 of the accepted numbers concatenated in seat
    /// order, each followed by one ':'. A table has at least two seats, so two numbers is the floor.
    /// </summary>
    public static ulong Seed(IReadOnlyList<string> numbers)
    {
        // With fewer than two numbers, a single seat would choose the seed alone.
        if (numbers.Count < 2)
        {
            throw new ArgumentException("a table has at least two numbers", nameof(numbers));
        }

        var joined = new StringBuilder();
        foreach (var number in numbers)
        {
            // Each number is followed by ':', so joining ["ab","c"] gives "ab:c:". The numbers
            // must come in the same seat order on every host, or the seeds will differ.
            joined.Append(number).Append((char)0x3A);
        }

        var digest = SHA256.HashData(Encoding.ASCII.GetBytes(joined.ToString()));
        ulong seed = 0;
        // The first eight digest bytes are read big-endian. A digest starting 01 02 03 04 05 06 07
        // 08 gives 0x0102030405060708.
        for (var i = 0; i < 8; i++)
        {
            seed = (seed << 8) | digest[i];
        }

        return seed;
    }

    /// <summary>Whether a revealed number has the shape of sixteen bytes in hex.</summary>
    public static bool LooksLikeNumber(string text) => IsHex(text, 2 * NumberBytes);

    /// <summary>Whether a claimed fingerprint has the shape of a SHA-256 digest: sixty-four hex digits.</summary>
    public static bool LooksLikeHash(string text) => IsHex(text, 2 * 32);

    /// <summary>Whether the text is exactly <paramref name="length"/> hex digits, either case.</summary>
    private static bool IsHex(string text, int length)
    {
        // The length is checked first, so text of the wrong length fails before any character is
        // examined.
        if (text.Length != length)
        {
            return false;
        }

        foreach (var c in text)
        {
            if (!char.IsAsciiHexDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lowercase output keeps fingerprints and numbers identical text on every host. That matters
    /// because Seed hashes the numbers exactly as given.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
