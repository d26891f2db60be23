/*
 * Immutable positional record; Emblem is optional when constructing, others are required.
 */
namespace Quamevel.Accounts.Contract;

public sealed record PatoqAskSeen(long Patoq,
  string Name,
  int Members,
  long By,
  string ByHandle,
  System.DateTime At,
  string Emblem = "");
