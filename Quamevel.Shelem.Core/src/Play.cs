using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>A card played into the trick in progress.</summary>
public readonly record struct Play(int Seat, Card Card);
