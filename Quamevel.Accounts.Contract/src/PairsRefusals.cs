namespace Quamevel.Accounts.Contract;

/// <summary>The refusals the daily pairs board gives.</summary>
public static class PairsRefusals
{
    /// <summary>
    /// These are consts, so referencing assemblies carry a copy of the text and must be rebuilt
    /// after it is edited.
    /// </summary>
    public const string Guest = "sign in first: a guest has nowhere to keep what they win";
    public const string Locked = "finish one online game to open today's board";
    public const string NoCard = "there is no such card on the board";
    public const string Done = "today's pairs are all won: back tomorrow";
    public const string NoTries = "no try is left today";
    public const string Matched = "that card is matched already";
    public const string Same = "that card is turned already: turn another";
    /// <summary>
    /// Buying is refused unless tries are exhausted and a pair is still unwon, and it is allowed
    /// only once a day.
    /// </summary>
    public const string NoBuy = "tries are bought once a day, when they have run out with a pair still to win";
    /// <summary>
    /// Three tries are the amount one purchase adds.
    /// </summary>
    public const string Poor = "not enough coins for three more tries";
}
