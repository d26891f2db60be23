namespace Quamevel.Hokm.Net;

/// <summary>
/// One row of the player bar (<c>who</c>): where someone is, and how
/// they play.
/// </summary>
public readonly record struct WhoRow(
    long Account,
    int? Step,
    int Farr,
    int? Place,
    int Games,
    int Won,
    string Name);
