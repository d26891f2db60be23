using System;
using System.Collections.Generic;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// A seat's level figures: the current one, the peak, and the idle count.
/// </summary>
public sealed record FarrSaid(int Farr, int Peak, int Idle);

/// <summary>
/// What the last game moved a seat's farr: by how much in all, the win or loss it was made of,
/// the kots in it, the room's weight in hundredths, and whether the seat left the table.
/// </summary>
public readonly record struct Move(int By, int Result, int Kots, int Room, bool Left);

/// <summary>
/// One stop of a road: its place on the road, the farr it begins at, the coins it gives and
/// where its gift stands.
/// </summary>
public readonly record struct RoadStop(int Step, int Begins, int Gift = 0, Gift State = default);

/// <summary>
/// The stops of a road: which stop a count stands at, the next one, and how far along it is.
/// </summary>
public sealed record RoadSaid(IReadOnlyList<RoadStop> Stops)
{
    /// <summary>The stop the count stands at.</summary>
    public RoadStop On(int farr)
    {
        // Stops is assumed non-empty and ordered by Begins; a count below every start stays on the
        // first stop.
        var at = Stops[0];
        foreach (var stop in Stops)
        {
            if (farr >= stop.Begins)
            {
                at = stop;
            }
        }

        return at;
    }

    /// <summary>
    /// The stop after the given one, or <see langword="null"/> at the road's end.
    /// </summary>
    public RoadStop? After(RoadStop stop) =>
        stop.Step + 1 < Stops.Count ? Stops[stop.Step + 1] : null;

    /// <summary>How far across the current stop's span the count stands, from 0 to 1.</summary>
    public float Along(int farr)
    {
        var at = On(farr);
        // At the last stop, or when the next stop begins no later, the span is counted as fully
        // crossed.
        return After(at) is { } after && after.Begins > at.Begins
            ? Math.Clamp((farr - at.Begins) / (float)(after.Begins - at.Begins), 0, 1)
            : 1;
    }
}
