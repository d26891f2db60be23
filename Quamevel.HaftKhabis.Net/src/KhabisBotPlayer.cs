using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;

namespace Quamevel.HaftKhabis.Net;

/// <summary>
/// A chair the host puts in when nobody comes to the table.
///
/// It keeps a <see cref="KhabisMirror"/> of what it has been told, and
/// when the line says it is its turn it sends the move its brain chooses
/// from what its mirror believes.
/// </summary>
public sealed class KhabisBotPlayer
{
    public KhabisMirror Mirror { get; } = new();
    private readonly IKhabisBrain _brain;

    public KhabisBotPlayer(IKhabisBrain brain) => _brain = brain;

    /// <param name="line">A server line.</param>
    /// <returns>
    /// The line to send back, or null when the line was not for this chair
    /// to answer.
    /// </returns>
    public string? Hear(string line)
    {
        // A line the mirror does not know is never answered.
        if (!Mirror.Hear(line))
            return null;

        var words = KhabisLines.Words(line);
        if (words.Length == 0)
            return null;

        var m = Mirror;
        var ours = m.Me >= 0 && m.Turn == m.Me && !m.HandOver && m.Winner is null && !m.CatchingUp;

        // Told it owes a draw, this chair answers "ktak" when its brain says so.
        if (words[0] == "kowes" && words.Length >= 2 && KhabisLines.Int(words[1], out var owed) && owed == m.Me)
            return _brain.SaysTak(m.View()) ? "ktak" : null;
        if (!ours)
            return null;

        if (words[0] == "kturn")
        {
            var alternatives = m.Legal();
            // With no legal move, nothing is sent, and the brain is never asked to choose.
            return alternatives.Count == 0 ? null : KhabisLines.MoveLine(_brain.Choose(m.View()));
        }

        return null;
    }
}
