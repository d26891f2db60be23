/*
 * Only AccountId and Patoq are required; every other field is nullable and defaults to null.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqSetting(long AccountId, long Patoq, string? Name = null, string? Clock = null, string? Bot = null, bool? BotTitles = null, bool? TalkLock = null, int? NightEnds = null, string? Emblem = null);
