namespace Quamevel.Hokm.Transport;

/// <summary>
/// The caps a reader holds a wire to: the longest line, how many lines and how much text may wait
/// unread, and how many lines a second a peer may send, with a burst.
/// </summary>
public sealed record Limits(int LongestLine, int MostUnread, int MostUnreadText,
                            int LinesASecond = 0, int Burst = 0)
{
    /// <summary>A server's: lines up to 1MB, and no rate cap.</summary>
    public static readonly Limits FromTheHouse = new(1048576, 10000, 4194304);

    /// <summary>A player's: lines up to 64KB, and at most 20 lines a second with a burst of 40.</summary>
	public static readonly Limits FromAPlayer = new(65536, 1000, 262144, LinesASecond: 20, Burst: 40);
}
