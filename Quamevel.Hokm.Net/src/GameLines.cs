namespace Quamevel.Hokm.Net;

/// The one envelope every per-game datagram wears: `in <game> <line>`.
///
/// Hokm's own datagrams travel unwrapped; the other games' lines travel in the envelope.
public static class GameLines
{
    /// The one envelope every per-game datagram wears: `in <game> <line>`.
    public const string In = "in";

    /// The games that answer on the wire.
    public static readonly string[] Games = { "pasur", "khabis", "shelem" };

    /// Is this the word of a game whose datagrams travel in the envelope.
    public static bool IsGame(string word) => word is not null && System.Array.IndexOf(Games, word) >= 0;

    /// The envelope a line for a game travels in: `in <game> <line>`.
    /// Hokm's own lines travel unwrapped, so for any other word the line is sent as it is.
    public static string Wrap(string game, string line) => IsGame(game) ? $"{In} {game} {line}" : line;

    /// Is this an enveloped line, the game it is for, and the line inside.
    public static bool IsIn(string line, out string game, out string inner)
    {
        game = inner = string.Empty;
        // The envelope word must be followed by a space; a bare `in` or `inside` is not an
        // envelope.
        if (string.IsNullOrEmpty(line) || !line.StartsWith("in ", System.StringComparison.Ordinal)) return false;
        // Extra spaces between the envelope, the game and the inner line are skipped, but the
        // inner line keeps its own spacing.
        var rest = line[(In.Length + 1)..].TrimStart(' ');
        var space = rest.IndexOf(' ');
        if (space <= 0) return false;
        var world = rest[..space];
        var to = rest[(space + 1)..].TrimStart(' ');
        // An unknown game or an empty inner line refuses the whole envelope rather than passing it
        // on.
        if (!IsGame(world) || to.Length == 0) return false;
        game = world;
        inner = to;
        return true;
    }
}
