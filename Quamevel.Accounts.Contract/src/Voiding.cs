using System;

namespace Quamevel.Accounts.Contract;

/// <summary>One ask to unsell: the store, the reference, why, and by whom.</summary>
public sealed record Voiding(string Store, string Id, string Why, string By);

/// <summary>What one unselling says back, every field listed.</summary>
public sealed record VoidSaid(string Reference, long AccountId, long CoinsBack, long Owed, string[] GoodsBack, string Why, string By, DateTime When, int Voids, bool AlreadyDone);
