/*
 * Immutable requests to draft a word list and to publish, each carrying By.
 */
namespace Quamevel.Accounts.Contract;
public sealed record WordsDrafting(string[] Words, string By);
public sealed record WordsPublishing(string By);
