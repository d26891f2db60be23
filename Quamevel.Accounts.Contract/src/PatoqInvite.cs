/*
 * Immutable record of a name, member count and optional Emblem.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqInvite(string Name,
  int Members,
  string Emblem = "");
