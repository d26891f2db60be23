namespace Quamevel.Accounts.Contract;

/// <summary>What the owner's markets are for and what they take.</summary>
public sealed record MarketRules(int Cut, int Most, int NumberedTimes, int BoughtTimes, int Floor, string By = null, int Rank = 2);
