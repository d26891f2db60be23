/*
 * Positional records, which the language gives value equality and init-only properties, define the
 * data shapes for friend operations and carry no logic of their own.
 */
namespace Quamevel.Accounts.Contract;

/// <summary>
/// Record equality compares these arrays by reference, so two instances holding equal contents in
/// separate arrays are not equal.
/// </summary>
public sealed record FriendsSeen(string Code, bool Hidden, FriendSeen[] Friends, FriendOther[] AsksIn, FriendOther[] AsksOut, FriendOther[] Blocked);

public sealed record FriendAdding(long AccountId, string Code);
public sealed record FriendAsking(long AccountId, long Other);
public sealed record FriendAsked(bool Friends);
public sealed record FriendAnswering(long AccountId, long Other, bool Yes);
public sealed record FriendDropping(long AccountId, long Other);
public sealed record FriendBlocking(long AccountId, long Other, bool On);
public sealed record FriendHiding(long AccountId, bool On);
public sealed record FriendRecoding(long AccountId);
