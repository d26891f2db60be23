namespace Quamevel.Accounts.Contract;

/// <summary>
/// What a person's profile shows of someone else's account; never the email.
/// </summary>
public sealed record PersonSeen(long Id, string Handle, bool Signed, string? Clock = null,
    bool Leaving = false, string? Held = null, long? FoldedInto = null, bool House = false);
