namespace Quamevel.Hokm.Net;

/// <summary>One circle's bid: the circle, its name and members, the bidder's
/// account and name, the time, and the circle's emblem.</summary>
public readonly record struct PatoqBid(
    long Patoq,
    string Name,
    int Members,
    long By,
    string ByName,
    long When,
    string Emblem = "");
