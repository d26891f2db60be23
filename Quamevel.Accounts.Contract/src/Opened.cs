namespace Quamevel.Accounts.Contract;

/// <summary>A request to open a regular's account.</summary>
///
/// <param name="Email">Their email.</param>
/// <param name="Handle">Their handle.</param>
/// <param name="Fingerprint">Their fingerprint.</param>
/// <param name="Coins">Their coins.</param>
/// <param name="By">Who is opening it.</param>
public sealed record RegularOpening(
    string Email,
    string Handle,
    string Fingerprint,
    long   Coins,
    string By);

/// <summary>The outcome of opening a regular's account.</summary>
///
/// <param name="AccountId">The regular's account.</param>
/// <param name="Email">Their email.</param>
/// <param name="Handle">Their handle.</param>
/// <param name="Coins">Their coins.</param>
/// <param name="AlreadyDone">Whether the account was already open.</param>
public sealed record RegularOpened(
    long   AccountId,
    string Email,
    string Handle,
    long   Coins,
    bool   AlreadyDone);
