/*
 * Wraps an array of words; record equality compares that array by reference, not contents.
 */
namespace Quamevel.Accounts.Contract;

public sealed record BannedWords(string[] Words);
