namespace Quamevel.HaftKhabis.Net;

/// <summary>How a chair's room is dressed: the throne, the card back, the deck and the table it brings.</summary>
public readonly record struct KhabisDress(
    string Throne,
    string Back,
    int? BackNo,
    string Deck,
    string Table,
    int? Smoke,
    int? ThroneNo = null,
    int? TableNo = null)
{
    /// <summary>Whether this is the room everybody gets, with nothing of the chair's own.</summary>
    public bool IsEverybodys => this == Everybodys;

    /// <summary>The room everybody gets: no names, no numbers.</summary>
    public static readonly KhabisDress Everybodys = new(string.Empty, string.Empty, null, string.Empty, string.Empty, null);
}
