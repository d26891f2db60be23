namespace Quamevel.Hokm.Net;

/// <summary>
/// One summary on a past-games screen, with the players who sat at the
/// table carried in the value.
/// </summary>
public readonly record struct PastGame(
    long Id,
    long When,
    string Kind,
    int Entry,
    bool Won,
    int Mine,
    int Theirs,
    int KotsGiven,
    int KotsTaken,
    int? Farr,
    Sitter Partner,
    Sitter Left,
    Sitter Right);

/// <summary>One player who sat at a past game: the account and the name shown.</summary>
public readonly record struct Sitter(long Account, string Name);
