namespace Quamevel.Hokm.Net;

/// <summary>
/// How a seat takes waiting.
/// </summary>
public enum Temper
{
    /// <summary>The seat waits with its partner.</summary>
    Partner,

    /// <summary>The seat waits against the foes.</summary>
    Avenger,

    /// <summary>The seat waits patiently.</summary>
    Patient,
}
