namespace Quamevel.Shelem.Core;

/// <summary>
/// The stages of one hand, in the order a hand passes through them.
/// </summary>
public enum Phase
{
    /// <summary>The players are bidding.</summary>
    Bidding,

    /// <summary>The widow has been taken; the caller is burying cards.</summary>
    Laying,

    /// <summary>The tricks are being played.</summary>
    Playing,

    /// <summary>All what remains is the score and the next deal.</summary>
    RoundOver,
}
