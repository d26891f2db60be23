namespace Quamevel.Hokm.Net;

/// <summary>The state of a gift.</summary>
public enum Gift
{
    /// <summary>
    /// The gift states.
    /// </summary>
    None,

    Far,

    Open,

    Taken,
}
