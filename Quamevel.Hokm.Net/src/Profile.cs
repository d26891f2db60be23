namespace Quamevel.Hokm.Net;

/// <summary>
/// One account's standing. Missing numbers are <c>null</c>; <c>Seals</c> pairs each
/// cup kind with how many times the account took it.
/// </summary>
public readonly record struct ProfileRank(int? Step, int Farr, int? Place, int? Peak, (string Kind, int Count)[] Seals);

/// <summary>The plain career arithmetic of one account.</summary>
public readonly record struct ProfileRecord(
    int Games, int Won,
    int KotsGiven, int KotsTaken,
    int Hakem, int Held, int Run,
    int Best, int Cups, int CupsWon);

/// <summary>A player near this one on the ladder.</summary>
public readonly record struct ProfileNear(long Account, string Name, int Games);

/// <summary>Career versus one name, signed by who sat with whom: <c>Together</c> beside them, <c>Against</c> across.</summary>
public readonly record struct ProfileVersus(
    int Together, int TogetherWon, int Against, int Mine, int Theirs,
    long LastWhen, bool LastPartners, bool LastWon, int LastMine, int LastTheirs);

/// <summary>A shown entry: its place, its kind and its name.</summary>
public readonly record struct ProfileShown(int Place, string Kind, string Name);
