namespace Quamevel.Accounts.Contract;

/// <summary>Make a chest knowingly: your admission on its terms, or your say-so that it carries no terms.</summary>
public sealed record ChestStocking(ChestWhole Chest, bool Knowingly, string By);

/// <summary>Add a good to the shelf.</summary>
public sealed record GoodStocking(Stocking Good, string By);
