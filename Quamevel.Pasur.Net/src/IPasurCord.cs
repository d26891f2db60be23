namespace Quamevel.Pasur.Net;

/// <summary>The host's line to the seats of one Pasur table.</summary>
public interface IPasurCord
{
    /// <summary>The next line a seat said, or null when the time ran out first.</summary>
    Task<PasurSaid?> Hear(TimeSpan within);

    /// <summary>Says a line to one seat.</summary>
    void Tell(int seat, string line);

    /// <summary>Says a line to every seat.</summary>
    void TellAll(string line);

    /// <summary>Whether a seat has no one at it any more.</summary>
    bool Gone(int seat);

    /// <summary>How many times a seat has come back; a change means it is back again.</summary>
    int Returns(int seat);
}
