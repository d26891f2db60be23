using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// What one seat reads at its table when a cup match ends: the server's round, took and
/// champion lines folded into the cup they name and the label the Game screen shows.
/// </summary>
public sealed class CupTableEnd
{
    /// <summary>Whether the cup is still ahead for this seat: it won its round.</summary>
    public bool Onward { get; private set; }

    /// <summary>The label the table shows, or null while no line has taught one.</summary>
    public string? Said { get; private set; }

    /// <summary>The cup the lines name.</summary>
    public long? Cup { get; private set; }

    /// <summary>
    /// Fixed when the table is built; only the place a took line brings is turned by it.
    /// </summary>
    private readonly bool finalOfFour;

    public CupTableEnd(long? cup, bool finalOfFour = false)
    {
        Cup = cup;
        this.finalOfFour = finalOfFour;
    }

    /// <summary>
    /// A pushed line: a won round moves the seat on, a lost round knocks it out, a took line
    /// settles the seat's place (in a final of four a third place reads as second), and a
    /// champions line names the cup. Anything else teaches nothing.
    /// </summary>
    public bool Hear(string line)
    {
        // The checks run in this order and the first match wins, so a line is read as one kind
        // only.
        if (Lines.IsThrough(line, out long cup, out int round))
        {
            Cup = cup;
            Onward = true;
            // ??= keeps the first label taught; a later round line leaves it as it is.
            Said ??= Words.T("you won round {0}: on to the next", round);
            return true;
        }

        if (Lines.IsKnocked(line, out cup, out round))
        {
            Cup = cup;
            Onward = false;
            Said ??= Words.T("you went out in round {0}", round);
            return true;
        }

        if (CupLines.IsTook(line, out cup, out int place, out long amount, out int extra))
        {
            Cup = cup;
            // Only a third place is read as second, and only in a final of four; every other place
            // passes through as it came.
            place = finalOfFour && place == 3 ? 2 : place;
            // A took line overwrites any earlier label, but when TookLine gives null the label
            // already shown stays.
            Said = WiredTable.TookLine(place, amount, extra) ?? Said;
            return true;
        }

        // Only names the cup; the label and Onward are left as they are.
        if (Lines.IsChampions(line, out cup, out string _, out string _, out long _))
        {
            Cup = cup;
            return true;
        }

        return false;
    }
}
