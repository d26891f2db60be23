namespace Quamevel.Accounts.Contract;

/// <summary>
/// The leave code was sent
/// </summary>
/// <param name="Email">The address was sent to</param>
/// <param name="Digits">The number of digits in the code</param>
/// <param name="Minutes">The time the code can be used for</param>
/// <param name="Guest">If the session is for a guest</param>
public sealed record LeaveSent(string Email, int Digits, int Minutes, bool Guest = false);
