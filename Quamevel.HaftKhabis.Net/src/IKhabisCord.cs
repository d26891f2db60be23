namespace Quamevel.HaftKhabis.Net;

/// <summary>What a chair needs of a relay, and no more.</summary>
public interface IKhabisCord
{
    /// <summary>
    /// What the relay hears from the table, or null when the window passes
    /// first.
    /// </summary>
    Task<KhabisSaid?> Hear(TimeSpan within);

    /// <summary>Sends a line to one chair.</summary>
    void Tell(int chair, string line);

    /// <summary>Sends a line to every chair the relay holds.</summary>
    void TellAll(string line);

    /// <summary>That the chair has said it is giving up its cards.</summary>
    bool Gone(int chair);

    /// <summary>That the chair has come back.</summary>
    int Returns(int chair);
}
