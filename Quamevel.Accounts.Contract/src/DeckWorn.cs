/*
 * Record pairing a fingerprint with the name of a deck.
 */
namespace Quamevel.Accounts.Contract;

public sealed record DeckWorn(
    string Fingerprint,
    string Deck);
