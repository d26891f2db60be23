/*
 * Immutable records for talk requests that down, mute or report, plus a feed that returns batches
 * of TalkEvent under a cursor.
 */
namespace Quamevel.Accounts.Contract;

public sealed record TalkDowning(long AccountId, long Message);

public sealed record TalkMuting(long AccountId, long Patoq, long Member, bool On);

public sealed record TalkReporting(long AccountId, long Message, string Why);

public sealed record TalkHere(
    string Server, long[] Door, long[] Tables, long[][] Locked);

/// <summary>
/// Only Cursor, Kind and To are non-nullable, so readers must expect any of the other fields to be
/// null on an event.
/// </summary>
public sealed record TalkEvent(
    long Cursor,
    string Kind,
    long[] To,
    long? Talk,
    MessageSeen? Message,
    long? Who,
    string? Handle,
    string? Where,
    string? Game,
    long? Patoq);

public sealed record TalkNews(long Cursor, bool Missed, TalkEvent[] Events);

/// <summary>One talk message as TalkLines.Message carries it; a downed message has no text.</summary>
public sealed record MessageSeen(long Talk, long Id, long From, DateTime When, bool Down, string Handle, string Text);
