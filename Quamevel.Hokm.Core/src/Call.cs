namespace Quamevel.Hokm.Core;

/// <summary>What the declaring team committed to when it named a trump.</summary>
public enum Call
{
    /// <summary>
    /// TrickRules uses Hokm as its default call.
    /// </summary>
    Hokm,
    Saras,
    Naras,
    TakNaras,
}
