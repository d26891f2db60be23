using Quamevel.Cards;

using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// What is on the table at a card play, as a seat sees it.
/// </summary>
public readonly record struct Spot(
    ShelemRules Rules,
    int Seat,
    int Declarer,
    Call Call,
    Suit? Trump,
    IReadOnlyList<Play> Trick);
