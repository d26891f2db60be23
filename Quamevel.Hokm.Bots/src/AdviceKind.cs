namespace Quamevel.Hokm.Bots;

/// <summary>
/// What the coach is saying about a played card.
/// </summary>
public enum AdviceKind
{
    /// <summary>That was the move.</summary>
    WellPlayed,

    /// <summary>They had the cards and played them.</summary>
    TheirCards,

    /// <summary>The trumps were still out - the trick would go to a cut.</summary>
    TooEarly,

    /// <summary>That winning card was already on the table.</summary>
    OnTheTable,

    /// <summary>Your partner had it won - trumping over them loses it.</summary>
    TrumpedPartner,

    /// <summary>They could not follow and still did not trump.</summary>
    DidNotTrump,
}
