/*
 * Identifies an entry by kind and id; No defaults to zero when omitted.
 */
namespace Quamevel.Accounts.Contract;

public sealed record ShownSeen(string Kind, string Id, int No = 0);
