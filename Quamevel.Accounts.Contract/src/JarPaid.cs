/*
 * A record carrying a reference, Winning entries, a JarLeft value and an AlreadyDone flag; the
 * array compares by reference.
 */
namespace Quamevel.Accounts.Contract;

public sealed record JarPaid(
    string Reference,
    Winning[] Paid,
    long JarLeft,
    bool AlreadyDone
);
