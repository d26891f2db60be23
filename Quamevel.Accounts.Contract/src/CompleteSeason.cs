/*
 * Immutable records carry definitions and assigned entries: LetterSeen groups AskedSeen entries
 * into a today array, one week entry and a waiting array with a swap count, and Swapping names an
 * account, game and slot.
 */
using System;

namespace Quamevel.Accounts.Contract;

/// <summary>
/// Standing defaults to null when omitted, so it stays unset rather than false.
/// </summary>
public sealed record DecreeSeen(string Id,
                                string Counter,
                                long Target,
                                long Coins,
                                bool Weekly,
                                bool On,
                                bool? Standing = null);

public sealed record AskedSeen(string Period,
                               int Slot,
                               string Decree,
                               string Counter,
                               long Target,
                               long Coins,
                               long Progress,
                               bool Done,
                               bool Paid);

/// <summary>
/// Record equality compares these arrays by reference, so two letters with equal contents in
/// separate arrays are not equal. Weeks stays null when omitted.
/// </summary>
public sealed record LetterSeen(AskedSeen[] Today,
                                AskedSeen Week,
                                AskedSeen[] Waiting,
                                int SwapsLeft,
                                string Day,
                                string WeekOf,
                                AskedSeen[] Weeks = null);

public sealed record Swapping(long AccountId, string Game, int Slot);
