namespace Quamevel.Accounts.Contract;

/// <summary>
/// What one try of chest-opening says back, every field listed.
/// </summary>
public sealed record ChestTried(string[] Problems, string[] Warnings, WeekSaid Free, EachSaid[] Bought, ChestWhole Chest);

/// <summary>
/// What stocking the basket into the chest says: the chest and any warnings.
/// </summary>
public sealed record ChestStocked(ChestWhole Chest, string[] Warnings);
