namespace Quamevel.Shelem.Net;

/// <summary>The connection to one Shelem table, from a program that is
/// playing it.</summary>
public interface IShelemCord
{
    /// <summary>The next thing heard, or nothing when the time ran out.</summary>
    Task<ShelemSaid?> Hear(TimeSpan within);
    /// <summary>Say a line to one seat.</summary>
    void Tell(int chair, string line);
    /// <summary>Say a line to every seat.</summary>
    void TellAll(string line);
    /// <summary>Whether a seat has closed the connection for good.</summary>
    bool Gone(int chair);
    /// <summary>
    /// The meaning of the returned number is not stated here.
    /// </summary>
    int Returns(int chair);
}
