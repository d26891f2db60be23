/*
 * Plain records: email and push flags, a fingerprint, platform and token triple, and an account's
 * toggle for one channel.
 */
namespace Quamevel.Accounts.Contract;

public sealed record Channels(bool Email, bool Push);
public sealed record Pushing(string Fingerprint, string Platform, string Token);
public sealed record Choosing(long AccountId, string Channel, bool On);
