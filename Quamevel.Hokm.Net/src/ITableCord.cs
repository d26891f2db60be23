using System.Threading.Tasks;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// One table's lifeline to the clients of its seats.
/// </summary>
public interface ITableCord
{
    /// <summary>One named utterance, or null when none arrives within the time.</summary>
    Task<Said?> Hear(System.TimeSpan within);

    /// <summary>Sends an informational line to the seat's client.</summary>
    void Tell(Seat seat, string line);

    /// <summary>Sends an informational line to every client.</summary>
    void TellAll(string line);

    /// <summary>Whether the seat has left the game.</summary>
    bool Gone(Seat seat);

    /// <summary>
    /// How the seat's client has come back after being disconnected.
    /// </summary>
    int Returns(Seat seat);

    /// <summary>
    /// Switches which end of the wire answers for the two seats.
    /// </summary>
    void Swap(Seat one, Seat other);
}
