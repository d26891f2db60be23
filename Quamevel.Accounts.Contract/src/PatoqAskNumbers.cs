namespace Quamevel.Accounts.Contract;

/// <summary>
/// An ask's numbers, carried out with it: the day it reads, the waiting days and the quiet
/// days in between.
/// </summary>
public sealed record PatoqAskNumbers(int ADay, int WaitDays, int QuietDays);
