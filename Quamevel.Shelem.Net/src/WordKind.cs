/*
 * Lists four kinds of table move: bidding, passing, laying and playing.
 */
using Quamevel.Cards;
using Quamevel.Shelem.Bots;
using Quamevel.Shelem.Core;

namespace Quamevel.Shelem.Net;

public enum WordKind
{
    Bid,
    Pass,
    Lay,
    Play,
}
