/*
 * Immutable positional records carrying guide events keyed by account and game, and reward
 * settings built from nested coin-and-chest pairs; they hold data only.
 */
namespace Quamevel.Accounts.Contract;

/// <summary>
/// Record equality compares the Keys array by reference, so two instances with equal key contents
/// differ unless they share one array.
/// </summary>
public sealed record GuideSaw(
    long AccountId,
    string Game,
    string[] Keys);

public sealed record GuideDid(
    long AccountId,
    string Game,
    string Gift);

public sealed record GuideQuiet(
    long AccountId,
    string Game,
    bool Quiet);

public sealed record GuideTaking(
    long AccountId,
    string Game,
    string Gift);

/// <summary>
/// Goods is an array, so it is also compared by reference in equality.
/// </summary>
public sealed record GuideTaken(
    string Gift,
    string Chest,
    long Coins,
    string[] Goods,
    long Purse,
    string Reference,
    GuideSeen Guide);

public sealed record GuideGiftSet(
    long Coins,
    string Chest);

public sealed record GuideSet(
    string Game,
    GuideGiftSet FirstGame,
    GuideGiftSet Signed,
    GuideGiftSet Online,
    GuideGiftSet Decree,
    string Keepsake);
