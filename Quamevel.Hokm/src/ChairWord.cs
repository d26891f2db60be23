using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Quamevel.Hokm;

/// <summary>
/// The word a player says with their name when they sit at a table on this machine or the
/// network: made from their own secret and the table's address, so the same player dialling the
/// same table says the same word again after a dropped line, and a keeper learns nothing of the
/// secret itself.
/// </summary>
public static class ChairWord
{
    /// <summary>The word for this secret at this table's address.</summary>
    public static string Of(string secret, IPEndPoint where)
    {
        using var mac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty));
        var made = mac.ComputeHash(Encoding.UTF8.GetBytes(where.ToString()));
        return Convert.ToHexString(made, 0, 16).ToLowerInvariant();
    }

    /// <summary>Whether a returning player's word opens the chair that was taken with <paramref name="token"/>.</summary>
    public static bool Opens(string? token, string word)
    {
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(word)) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(word));
    }
}
