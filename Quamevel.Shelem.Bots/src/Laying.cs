using Quamevel.Cards;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Bots;

/// <summary>
/// What a bot picks from the widow: the cards to lay down, and the call for the round.
/// </summary>
public sealed record Laying(IReadOnlyList<Card> Cards, Call Call);
