namespace Quamevel.Accounts.Contract;
///<summary>A machine we have met, known only by its fingerprint. <c>About</c> holds notes against it; <c>Told</c> is the last time it was reported.</summary>
public sealed record Device(string Fingerprint, DateTime FirstSeen, DateTime LastSeen, IReadOnlyDictionary<string, string>? About = null, DateTime? Told = null);
