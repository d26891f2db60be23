namespace Quamevel.Hokm;

/// <summary>Everything leaving the hand once per hand.</summary>
public sealed record GuideGift(
    string Gift,
    string Chest,
    long Coins,
    System.Collections.Generic.IReadOnlyList<string> Goods);
