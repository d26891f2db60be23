using Quamevel.Cards;

namespace Quamevel.Shelem.Core;

/// <summary>The game as one player sees it — public facts plus their own hand.</summary>
public sealed partial record SeatView(
    int Seat, ShelemRules Rules, IReadOnlyList<Card> Hand,
    Phase Phase, int Dealer, int Turn, int Round,
    IReadOnlyList<int?> Bids, IReadOnlyList<bool> Passed,
    int? HighBidder, int HighBid, int NextBid,
    int? Declarer, Call Call, Suit? Trump, IReadOnlyList<Play> Trick,
    IReadOnlyList<Card> Played, IReadOnlyList<Card> LaidDown,
    IReadOnlyList<int> HandCounts, IReadOnlyList<int> TricksWon,
    IReadOnlyList<int> Points, IReadOnlyList<int> Scores,
    IReadOnlyList<IReadOnlyList<bool>> Lacks)
{
    /// <summary>It is this seat's turn to act.</summary>
    public bool MyTurn => Turn == Seat && Phase != Phase.RoundOver;
    /// <summary>This seat's team: 0 or 1.</summary>
    public int Team => ShelemRules.TeamOf(Seat);
    /// <summary>The led suit of the current trick, or null.</summary>
    public Suit? Led => Tricks.Led(Trick, Trump);
    /// <summary>The cards this seat may legally play right now.</summary>
    public IReadOnlyList<Card> Legal =>
        MyTurn && Phase == Phase.Playing ? Early is { } a ? [a] : RunNext is { } r ? [r] : Tricks.Legal(Hand, Trick, Trump, Call) : [];

    /// <summary>
    /// Set at init rather than taken from the primary constructor, so it defaults to false unless
    /// the builder supplies it.
    /// </summary>
    public bool EarlyOffered { get; init; }
    /// <summary>
    /// When set and it is this seat's turn in play, Legal offers only this card, ahead of any run
    /// card or the normal trick rules.
    /// </summary>
    public Card? Early { get; init; }
    public IReadOnlyList<int> EarlyDown { get; init; } = [];
    /// <summary>
    /// A count of tricks taken over all seats, compared with TricksTaken; with 8 tricks taken and a
    /// value of 10, the cooldown has 2 left.
    /// </summary>
    public int EarlyAgainAt { get; init; }
    public IReadOnlyList<IReadOnlyList<Card>> Runs { get; init; } = [];
    /// <summary>
    /// Kept in run order; RunLeft drops played cards but keeps the order, so RunNext is always the
    /// earliest unplayed one.
    /// </summary>
    public IReadOnlyList<Card> Run { get; init; } = [];
    /// <summary>
    /// Run cards are forced only when this equals Seat and the trick is empty, so a run card is
    /// always a lead.
    /// </summary>
    public int? RunBy { get; init; }

    /// <summary>The number of tricks taken so far, over all seats.</summary>
    public int TricksTaken => TricksWon.Sum();
    /// <summary>
    /// Whether this seat may set a card down early now: the table plays early, a trick is led and
    /// has not come to the seat, no card of its own is down, and its cooldown is over or a run is on.
    /// </summary>
    public bool CanPlayEarly =>
        EarlyOffered && Phase == Phase.Playing && Turn != Seat && Trick.Count > 0
        && Trick.All(play => play.Seat != Seat) && Early is null
        && (EarlyCooldownLeft == 0 || RunBy is not null);
    /// <summary>The cards this seat may play early, or none when it cannot.</summary>
    public IReadOnlyList<Card> EarlyLegal => CanPlayEarly ? Tricks.Legal(Hand, Trick, Trump, Call) : [];
    /// <summary>Whether the given seat is listed in <see cref="EarlyDown"/>.</summary>
    public bool IsEarly(int seat) => EarlyDown.Contains(seat);
    /// <summary>Tricks still to be taken before <see cref="EarlyAgainAt"/> is reached, never below zero.</summary>
    public int EarlyCooldownLeft => Math.Max(0, EarlyAgainAt - TricksTaken);

    /// <summary>There is at least one run on offer to lead.</summary>
    public bool CanLeadRun => Runs.Count > 0;
    /// <summary>The cards of the seat's run not played yet, in run order.</summary>
    public IReadOnlyList<Card> RunLeft => [.. Run.Where(card => !Played.Contains(card))];
    /// <summary>The run card this seat must lead now, if there is one.</summary>
    public Card? RunNext =>
        RunBy == Seat && Phase == Phase.Playing && Trick.Count == 0 && RunLeft is [{ } next, ..] ? next : null;
    /// <summary>A hokm call with no trump named yet awaits one.</summary>
    public bool HokmToName => Call == Call.Hokm && Trump is null;

    /// <summary>Cards this seat cannot see: not in hand, not played and not laid down.</summary>
    public IReadOnlyList<Card> Unseen()
    {
        // Hand, Played and LaidDown may overlap; the set lets each card count once.
        var seen = new HashSet<Card>(Hand);
        seen.UnionWith(Played);
        seen.UnionWith(LaidDown);
        // Deck order is kept, so the result is stable across calls and follows Rules.Jokers.
        return [.. Deck.Ordered(Rules.Jokers).Where(card => !seen.Contains(card))];
    }
}
