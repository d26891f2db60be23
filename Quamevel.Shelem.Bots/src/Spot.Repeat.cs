using System.Collections.Generic;
using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots
{
    /// <summary>
    ///     The state of the current trick that the Habit decides by.
    /// </summary>
    public record Spot(
        ShelemRules Rules,
        int Seat,
        int Declarer,
        Call Call,
        Suit? Trump,
        IReadOnlyList<Play> Trick);
}
