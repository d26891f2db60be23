/*
 * Sealed positional records that hold plain data; each compares by value and exposes init-only
 * properties.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Handed(long AccountId, string Asker, string Holder, string Answer, string Table);

public sealed record HandoverKept(bool Kept);

public sealed record SigningOutOthers(long AccountId, string Keep);

public sealed record SignedOutOthers(int Devices);

/// <summary>
/// Card defaults to null when a letter is built without one.
/// </summary>
public sealed record LetterIn(string Language, string Subject, string Text, Card? Card = null);

/// <summary>
/// Callers may leave out After and Many, which then take 0 and 25.
/// </summary>
public sealed record Heralding(string Reference, string[] Channels, LetterIn[] Letters,
	long After = 0, int Many = 25);

public sealed record HeraldSent(int Letters, int Pushes, int Already, long Next, bool More);

public sealed record HearingSeen(int Addresses);
