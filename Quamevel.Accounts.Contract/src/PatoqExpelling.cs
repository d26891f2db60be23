/*
 * Immutable record carrying three long ids: account, Patoq and Member.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqExpelling(long AccountId,
	long Patoq,
	long Member);
