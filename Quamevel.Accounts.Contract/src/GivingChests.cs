using System;

namespace Quamevel.Accounts.Contract;


// a request to give chests to an account
public sealed record GivingChests(long AccountId, string Chest, int Many, string Why, string By, string Reference);

// one gift that is still waiting for an account
public sealed record GiftWaiting(long Id, string Chest, string By, string Why, DateTime When);


// sent when someone gives chests to accounts
public sealed record ChestsGiven(long AccountId, string Chest, int Many, GiftWaiting[] Waiting);

// a gift handed to an account
public sealed record GiftAtTheDoor(long Id, string Chest);

// when an account opens a waiting gift
public sealed record OpeningGiven(long AccountId, long Gift);

// a single result of opening a chest, so you know what you got
public sealed record Line(string Kind, string Rarity, int Percent, int HowMany, int? Tenths = null);
