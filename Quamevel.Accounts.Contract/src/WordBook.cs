/*
 * Record equality compares the Live and Draft arrays by reference, not by their contents.
 */
namespace Quamevel.Accounts.Contract;

public sealed record WordBook(string[] Live, string[] Draft, int Version, DateTime? Published, string? PublishedBy);
