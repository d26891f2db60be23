using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Hosts a table.
/// </summary>
public sealed partial class Host
{
    // The brain for a seat at a table that is only being read.
    private sealed class NoBrain : IPlayerBrain
    {
        /// <summary>
        /// Only the trump and card choices throw; CallsMiddle answers false, so asking it never
        /// fails.
        /// </summary>
        public string Name => "nobody";
        public Cards.Suit ChooseTrump(SeatView view) => throw new System.InvalidOperationException("nobody plays at a table that is only being read");
        public Cards.Card ChooseCard(SeatView view) => throw new System.InvalidOperationException("nobody plays at a table that is only being read");
        public bool CallsMiddle(SeatView view) => false;
    }
}
