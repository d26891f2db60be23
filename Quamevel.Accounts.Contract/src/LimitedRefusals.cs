namespace Quamevel.Accounts.Contract;

/// <summary>The refusals the limited-back shop gives before any coin moves.</summary>
public static class LimitedRefusals
{
    /// <summary>
    /// These are consts, so their text is compiled into any referencing assembly, which must be
    /// rebuilt when a message changes.
    /// </summary>
    public const string Gone = "every copy of that back has been given: none is left";
    public const string Owned = "you hold a copy of that back already";
    public const string NotLimited = "that is not a numbered back on sale";
    /// <summary>The wallet stands below the price.</summary>
    public const string Poor = "not enough coins for that back";
    /// <summary>
    /// Guest and Poor share names with PairsRefusals but hold different text.
    /// </summary>
    public const string Guest = "sign in first: a guest has nowhere to keep what they buy";
}
