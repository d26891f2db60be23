using System;

namespace Quamevel.Accounts.Contract;

/// <summary>A wearing step: a player dresses their game character.</summary>
/// <param name="AccountId">The account whose character dresses.</param>
/// <param name="Card">The character card id being worn.</param>
/// <param name="Choice">The design chosen for this card.</param>
public sealed record WearingSaid(long AccountId, string Card, string Choice);

/// <summary>A character is worn: the old look is handed over as data.</summary>
/// <param name="Card">The character card id worn.</param>
/// <param name="Moment">When the look turned over.</param>
/// <param name="Designs">The looks worn beneath.</param>
public sealed record WornSaid(string Card, string Moment, string[] Designs);

/// <summary>The whole wearing of character cards as it stands.</summary>
/// <param name="AccountId">The account whose character dresses.</param>
/// <param name="Worn">The character cards worn.</param>
public sealed record WornWhole(long AccountId, WornSaid[] Worn);

/// <summary>An announcement of the offers a game makes.</summary>
/// <param name="Game">The game being offered.</param>
/// <param name="Places">The marketplace catalogue-listings.</param>
/// <param name="Prices">The prices by currency.</param>
public sealed record OfferRulesSet(string Game, string[] Places, System.Collections.Generic.Dictionary<string, long> Prices);

/// <summary>A determined listing of game offers.</summary>
/// <param name="Game">The game whose offer is listed.</param>
/// <param name="Places">The marketplace catalogue-listings the offer stands under.</param>
/// <param name="Prices">The determined set of prices.</param>
/// <param name="By">Who set these offers running.</param>
public sealed record OfferRulesPutting(string Game, string[] Places, System.Collections.Generic.Dictionary<string, long> Prices, string By);

/// <summary>A fellow player seen in a game again.</summary>
/// <param name="AccountId">The fellow player's account.</param>
/// <param name="Handle">The mate's handle.</param>
/// <param name="Since">When the mate was seen.</param>
/// <param name="Where">Where the mate was seen.</param>
/// <param name="Game">The game where the mate was seen.</param>
public sealed record FriendSeen(long AccountId, string Handle, DateTime Since, string Where, string Game);

/// <summary>A player has been set up; other players read it into their party lists.</summary>
/// <param name="AccountId">The player's account id.</param>
/// <param name="Handle">The player's public handle.</param>
/// <param name="At">When they were set up.</param>
public sealed record FriendOther(long AccountId, string Handle, DateTime At);
