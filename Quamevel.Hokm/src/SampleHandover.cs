using Quamevel.Accounts.Contract;
using System;

namespace Quamevel.Hokm;

/// <summary>
/// A core holding an ask the server made, for the frame to be tried with. Its answer entry forgets the ask, the way a
/// core does when the server's answer arrives, so a frame that dismisses on an answer or an ask of its own dismisses
/// here too, which a frame that only remembers "was asked" would stay open over.
/// </summary>
public sealed class SampleHandover : IHandingOver
{
    /// <summary>An ask already out, the make and model codes being the given space separated words.</summary>
    public SampleHandover(string said)
    {
        // At most two pieces: the first word is the make, and the rest, spaces kept, is the model.
        string[] parts = said.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // An empty input falls back to "phone" with an empty model; the seat is always 1.
        HandoverAsked = (1, parts.Length > 0 ? parts[0] : "phone", parts.Length > 1 ? parts[1] : string.Empty);
    }

    public (int Seat, string Account, string Player)? HandoverAsked { get; private set; }
    public int HandoverVersion { get; private set; }

    public void AnswerHandover(string answer)
    {
        // Any answer clears the ask and bumps the version, so a watching frame rebuilds and finds
        // nothing to show.
        HandoverAsked = null;
        HandoverVersion++;
    }
}
