namespace Quamevel.Hokm.Net;

/// <summary>
/// A card, the moment that goes with it, and its families.
/// </summary>
public sealed record WornCard(
    string Card,
    string Moment,
    System.Collections.Generic.IReadOnlyList<string> Families);
