namespace Quamevel.Hokm;

/// <summary>
/// A cup's prize: a text, a low and high amount, and an optional full set of four.
/// </summary>
public sealed record CupPrized(
    string Good,
    int Low,
    int High,
    int Least,
    int[]? All = null,
    string[]? Next = null)
{
    /// <summary>
    /// Every number on it: All when it holds four, else Low and High.
    /// </summary>
    public int[] Numbers => All is { Length: 4 } all ? all : [Low, High];

    /// <summary>Whether All holds the full four.</summary>
    public bool Table => All is { Length: 4 };
}

public sealed record CupTicketed(long For, int Count);
