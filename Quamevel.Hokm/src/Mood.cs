using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// A mood shown on a seat: its thing, its level, and whether it is held still.
/// </summary>
public readonly record struct Mood(Seat Seat, string Thing, int Level, bool Still = false)
{
    /// <summary>
    /// One array shared by every reader; its entries run in ascending order.
    /// </summary>
    public static readonly int[] At = { 3, 5, 7 };
}
