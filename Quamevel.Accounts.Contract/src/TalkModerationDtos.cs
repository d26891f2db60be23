namespace Quamevel.Accounts.Contract;

/// <summary>
/// Who reported the message, when, and why.
/// </summary>
public sealed record TalkReportSeen(long Id, MessageSeen Message, string Kind, long? Patoq,
    long By, string ByHandle, string Why, System.DateTime At);

/// <summary>
/// One report plus the messages around it.
/// </summary>
public sealed record TalkReportContext(TalkReportSeen Report, MessageSeen[] Around);

/// <summary>
/// A moderator closing a report.
/// </summary>
public sealed record TalkReportClosing(long Report, string By, bool Down);

/// <summary>
/// Keep an account away from talk for a number of days, with the moderator's handle and the reason.
/// </summary>
public sealed record TalkStopping(long AccountId, int Days, string By, string Why);

/// <summary>
/// The caps talk holds.
/// </summary>
public sealed record TalkNumbers(int MostFriends, int LongestMessage, int PerMinute,
    int PerDay, int AsksADay, int KeptDays, int AskDays);

/// <summary>
/// What this account has seen of the guidebook.
/// </summary>
public sealed record GuideSeen(bool Quiet, string[] Seen, string[] Waiting, string[] Taken);
