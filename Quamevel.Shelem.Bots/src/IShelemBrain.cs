using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots
{
    /// <summary>
    ///     Plays one seat of a hand. A brain only ever looks at that seat's <see cref="SeatView"/>, so the same brain
    /// can sit in for any of the four seats.
    /// </summary>
    public interface IShelemBrain
    {
        /// <summary>The name the roster knows the brain by.</summary>
        string Name { get; }

        /// <summary>The seat's bid.</summary>
        int? Bids(SeatView view);

        /// <summary>The cards to lay away.</summary>
        Laying Lays(SeatView view);

        /// <summary>The card to play to this trick.</summary>
        Card Plays(SeatView view);
    }
}
