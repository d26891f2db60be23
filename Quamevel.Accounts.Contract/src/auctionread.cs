/*
 * Carries a seen auction alongside its seller and top bidder strings.
 */
namespace Quamevel.Accounts.Contract;

public sealed record AuctionRead(AuctionSeen Auction, string Seller, string TopBidder);
