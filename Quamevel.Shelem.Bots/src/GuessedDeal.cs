using System.Collections.Generic;
using Quamevel.Cards;

namespace Quamevel.Shelem.Bots
{
    /// <summary>
    ///     A guessed layout of the cards: every seat's hand and the laid-down cards.
    /// </summary>
    public sealed record GuessedDeal(
        IReadOnlyList<IReadOnlyList<Card>> Hands,
        IReadOnlyList<Card> LaidDown);
}
