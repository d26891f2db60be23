namespace Quamevel.Hokm;

/// <summary>
/// How each board in the Kiosk looks. The art is picked by the place a
/// board has in the order the boards are laid out: the first board shows
/// the first picture, and any board past the last picture shows the last.
/// </summary>
public static class Kiosk
{
    /// <summary>The pictures, in the order the boards are laid out.</summary>
    public static readonly string[] Art = { "tin", "box", "casket" };

    /// <summary>The order the wall lays them out in, first to last.</summary>
    public static Boxed[] Laid(System.Collections.Generic.IEnumerable<Boxed> chests) => System.Linq.Enumerable.ToArray(chests);

    /// <summary>The artwork for the board with the given id, by its place in the laid-out boards.</summary>
    public static string ArtOf(System.Collections.Generic.IReadOnlyList<Boxed> laid, string id)
    {
        for (var a = 0; a < laid.Count; a++)
            if (laid[a].Id == id)
                return Art[System.Math.Min(a, Art.Length - 1)];
        // First board's art for unknown ids:
        return Art[0];
    }

    /// <summary>
    /// Artwork and display name lookup keyed by reward id. Use this anywhere
    /// you need to show a specific human-readable label rather than the tier
    /// name, for example the congrats modal after a box win.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, (string Art, string Name)> Arts(
        System.Collections.Generic.IEnumerable<Boxed> chests)
    {
        Boxed[] laid = Laid(chests);
        var map = new System.Collections.Generic.Dictionary<string, (string Art, string Name)>();
        // If an id repeats, the later board's art and name replace the earlier one's.
        for (int i = 0; i < laid.Length; i++)
            map[laid[i].Id] = (Art[System.Math.Min(i, Art.Length - 1)], laid[i].Name);
        return map;
    }

    /// <summary>
    /// The board to open for free: the first unpaid one, else the first
    /// given one, else the first board; none when there are no boards.
    /// </summary>
    public static Boxed? Free(System.Collections.Generic.IEnumerable<Boxed> chests)
    {
        // The chests are read once into an array, so both passes below see the same boards.
        Boxed[] laid = Laid(chests);
        if (laid.Length == 0) return null;
        foreach (var c in laid) if (!c.ForMoney) return c; // unpaid, first
        foreach (var c in laid) if (c.Given) return c;     // needs a key, but it IS a gift
        return laid[0];
    }

    /// <summary>How long until the next board comes up, said in the words that fit.</summary>
    public static string Soon(int minutes)
    {
        // Below two days the wait is told in minutes or hours, so hours run up to 47; from 2880
        // minutes on it switches to days.
        if (minutes < 2880)
        {
            // Whole hours are cut down, not rounded: 90 minutes reads as "1 hour", and 2879 reads
            // as "47 hours".
            return minutes < 60
                ? Words.T(minutes == 1 ? "{0} minute" : "{0} minutes", minutes)
                : Words.T(minutes / 60 == 1 ? "{0} hour" : "{0} hours", minutes / 60);
        }
        // Days start at 2, so the plural wording always fits; 4319 minutes reads as "2 days".
        return Words.T("{0} days", minutes / 1440);
    }
}
