/*
 * Immutable record carrying three long ids: account, Patoq and Whom.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqAsking(long AccountId,
	long Patoq,
	long Whom);
