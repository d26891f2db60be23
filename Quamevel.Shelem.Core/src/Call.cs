namespace Quamevel.Shelem.Core;

/// <summary>Which declaration turned the bidding into a hand.</summary>
public enum Call
{
    /// <summary>
    /// The declaration that ended the bidding; the names stand as the game's own terms.
    /// </summary>
    Hokm,

    Saras,

    Naras,

    TakNaras,
}
