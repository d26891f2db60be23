/*
 * Immutable record holding account id, Patoq and Member ids, and a Deputy flag.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqDeputing(long AccountId, long Patoq, long Member, bool Deputy);
