using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

/// <summary>
/// One arrangement heard once: <paramref name="Keeper"/>&rsquo;s card at
/// <paramref name="Index"/> pushed along <paramref name="Across"/> and
/// <paramref name="Down"/>.
/// </summary>
public readonly record struct Arranged(
    Seat Keeper, int Index, int Across, int Down, int Turns, bool Placed = true,
    bool Carried = false);
