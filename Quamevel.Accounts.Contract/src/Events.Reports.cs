/*
 * Immutable positional records carrying account report data, keyed by an email or a long account
 * id; System is imported for DateTime.
 */
using System;

namespace Quamevel.Accounts.Contract;

public sealed record RegularDressed(string Email, string[] Owned);

public sealed record RegularCoding(string Email, string Code, string By);

public sealed record ReportingName(long Reporter, long Reported);

public sealed record NameReported(long AccountId, string Name, bool AlreadyReported);

/// <summary>
/// Regular defaults to false, so callers may pass only the first six values.
/// </summary>
public sealed record NameReport(long AccountId, string Handle, string Reported, int Reporters, DateTime First, DateTime Last, bool Regular = default);

public sealed record ReportsClearing(long AccountId, string By);

public sealed record ReportsCleared(long AccountId, int Cleared);

/// <summary>
/// AccountId is nullable, so an instance can be built without an account.
/// </summary>
public sealed record ReviewerSeen(string Email, bool Open, DateTime Since, string By, long? AccountId);
