using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;
using Godot;

namespace Quamevel.Hokm;

/// A gesture made by the seat at Seat.
public sealed record KhabisGesture(int Seat, int At, string Thing, string? Token);
