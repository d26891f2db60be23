/*
 * Immutable records: a guest-account count, a sweep request, and the swept-account count.
 */
namespace Quamevel.Accounts.Contract;
public sealed record EmptyGuests(int Accounts);
public sealed record GuestsSweeping(string By);
public sealed record GuestsSwept(int Accounts);
