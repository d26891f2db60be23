using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

/// <summary>A chair held by this program, driven by one of its brains
/// but spoken to the table as if it were any other chair sitting there.
/// A seat holds one brain, the same one at every decision.</summary>
public sealed class ShelemBotPlayer
{
    public ShelemMirror Mirror { get; } = new();

    public ShelemBotPlayer(IShelemBrain brain) => _brain = brain;

    /// <summary>The command to send for one heard line, null when it
    /// is not this chair's move to make.</summary>
    public string? Hear(string line)
    {
        // The mirror hears every line first; only a "shturn" line can call for a move.
        if (!Mirror.Hear(line) || !line.StartsWith("shturn ", StringComparison.Ordinal))
        {
            return null;
        }
        var mirror = Mirror;
        // No move is made by a chair that is not seated, once the game has a winner, or while
        // catching up on old lines.
        if (mirror.Turn != mirror.Me || mirror.Me < 0 || mirror.Winner is not null || mirror.CatchingUp)
        {
            return null;
        }
        var view = mirror.View();
        return mirror.Phase switch
        {
            Core.Phase.Bidding => ShelemLines.MoveLine(_brain.Bids(view) is { } bid ? ShelemMove.Bid(bid) : ShelemMove.Pass),
            Core.Phase.Laying => ShelemLines.MoveLine(Lay(_brain.Lays(view))),
            Core.Phase.Playing when view.Early is null && view.RunNext is null
                => ShelemLines.MoveLine(ShelemMove.Play(_brain.Plays(view))),
            _ => null,
        };
    }

    private static ShelemMove Lay(Laying laying) => ShelemMove.Lay(laying.Cards, laying.Call);

    private readonly IShelemBrain _brain;
}
