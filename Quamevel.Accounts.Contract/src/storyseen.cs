/*
 * Pairs an auction's long key with the story lines kept for it.
 */
namespace Quamevel.Accounts.Contract;

public sealed record StorySeen(long Auction, StoryLine[] Lines);
