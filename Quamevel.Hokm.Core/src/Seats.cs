using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>Seating arithmetic for a four-player game played with two partnerships.</summary>
public static class Seats
{
    public static readonly IReadOnlyList<Seat> All = new[] { Seat.South, Seat.East, Seat.North, Seat.West };

    /// <summary>
    /// Partner adds 2, so a seat and its partner have the same value mod 2 and share a team.
    /// </summary>
    public static Team TeamOf(this Seat seat) => (Team)((int)seat % 2);

    /// <summary>The partner: the player sitting opposite across the table.</summary>
    public static Seat Partner(this Seat seat) => (Seat)(((int)seat + 2) % 4);

    /// <summary>The player next around the table in the given direction of play.</summary>
    public static Seat Next(this Seat seat, TurnDirection direction) => (Seat)(((int)seat + (int)direction) % 4);

    /// <summary>
    /// Any value other than NorthSouth maps to NorthSouth.
    /// </summary>
    public static Team Other(this Team team) => team == Team.NorthSouth ? Team.EastWest : Team.NorthSouth;

    /// <summary>All four seats in order of play, starting at <paramref name="first"/>.</summary>
    public static Seat[] Around(Seat first, TurnDirection direction)
    {
        var order = new Seat[4];
        var seat = first;
        for (var i = 0; i < 4; i++) { order[i] = seat; seat = seat.Next(direction); }
        return order;
    }
}
