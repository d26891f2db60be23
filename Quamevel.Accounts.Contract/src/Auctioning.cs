using System;

namespace Quamevel.Accounts.Contract;

/// <summary>One lot as the market sees it.</summary>
public sealed record AuctionSeen(long Id, long Copy, string Good, int No, long Seller, long Start, long Ceiling, long Next, DateTime Opened, DateTime Ends, string State, long TopBidder, long Top, int Bids);

/// <summary>What a bid answers: the lot and why.</summary>
public sealed record MarketSaid(AuctionSeen Auction, string Why);

/// <summary>The open lots.</summary>
public sealed record AuctionsSeen(AuctionSeen[] Auctions);
