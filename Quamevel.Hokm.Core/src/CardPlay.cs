using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>One play on the table: who played, and which card.</summary>
public readonly record struct CardPlay(Seat Seat, Card Card);
