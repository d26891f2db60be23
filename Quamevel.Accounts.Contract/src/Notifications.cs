/*
 * Immutable records for plain and spoken notification requests, unsubscribing by ticket, and
 * per-channel delivery results.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Unsubscribing(string Ticket, bool On = false);

public sealed record Notifying(long AccountId, string Subject, string Text, string Reference, string[] Channels);

public sealed record SpokenNotifying(long AccountId, string Title, string Text, 
    string BodyKey, string Reference);

public sealed record SpokenNotified(bool Delivered);

public sealed record Unsent(string Channel, string Why);

/// <summary>
/// Skipped may be null as well as empty.
/// </summary>
public sealed record Notified(string[] Sent, Unsent[]? Skipped);
