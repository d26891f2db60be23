/*
 * Immutable record; TalkLock defaults to false, NightEnds to 6 if omitted.
 */
namespace Quamevel.Accounts.Contract;

/// <summary>
/// Members is an array, so record equality compares it by reference.
/// </summary>
public sealed record PatoqShared(long Id,
	string Name,
	string Clock,
	string Bot,
	bool BotTitles,
	long[] Members,
	bool TalkLock = default,
	int NightEnds = 6);
