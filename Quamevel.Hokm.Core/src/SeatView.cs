using Quamevel.Cards;

namespace Quamevel.Hokm.Core;

/// <summary>
/// One player's view of the hand: their own cards and legal plays, together
/// with the trump, the trick, the play so far and the scores.
/// </summary>
public sealed record SeatView(
    Seat Me,
    Seat Hakem,
    Suit? Trump,
    DealPhase Phase,
    Seat Turn,
    IReadOnlyList<Card> Hand,
    IReadOnlyList<CardPlay> Trick,
    Seat TrickLeader,
    int TricksUs,
    int TricksThem,
    IReadOnlyList<CardPlay> Played,
    IReadOnlyList<Card> Legal,
    IReadOnlyList<int> CardsLeft,
    TurnDirection Direction,
    int TricksToWinHand,
    Card? Middle = null,
    bool MiddleOffered = false,
    bool MiddleLying = false,
    bool EarlyOffered = false,
    Card? Early = null,
    IReadOnlyList<Seat>? EarlyDown = null,
    int EarlyAgainAt = 0,
    IReadOnlyList<IReadOnlyList<Card>>? Runs = null,
    IReadOnlyList<Card>? Run = null,
    Seat? RunBy = null,
    Call Call = Call.Hokm,
    bool NarasOffered = false)
{
    /// <summary>
    /// An early play needs an open trick this seat has not joined, no early card already down, and
    /// either the cooldown spent or a run in progress; the hakem's partner is barred while the
    /// middle card lies.
    /// </summary>
    public bool CanPlayEarly =>
        EarlyOffered
        && Phase == DealPhase.Playing
        && Turn != Me
        && Trick.Count > 0
        && Trick.All(play => play.Seat != Me)
        && Early is null
        && (TricksUs + TricksThem >= EarlyAgainAt || RunBy is not null)
        && !(MiddleLying && Me == Seats.Partner(Hakem));

    public bool CanLeadRun => Runs?.Count > 0;

    /// <summary>
    /// Cards of the current run not yet seen in Played; empty when there is no run.
    /// </summary>
    public IReadOnlyList<Card> RunLeft =>
        Run is { Count: > 0 } left
            ? left.Where(card => Played.All(play => play.Card != card)).ToArray()
            : Array.Empty<Card>();

    public IReadOnlyList<Card> EarlyLegal =>
        CanPlayEarly ? TrickRules.Legal(Hand, LedSuit) : Array.Empty<Card>();

    public bool IsEarly(Seat seat) => EarlyDown?.Contains(seat) == true;

    /// <summary>
    /// Counts tricks still to go before another early play; e.g. EarlyAgainAt 5 after 3 tricks
    /// gives 2, and never drops below 0.
    /// </summary>
    public int EarlyCooldownLeft => Math.Max(0, EarlyAgainAt - (TricksUs + TricksThem));

    /// <summary>
    /// This seat's partner at the table.
    /// </summary>
    public Seat Partner => Seats.Partner(Me);
    public bool IsMyTurn => Turn == Me;
    public bool AmHakem => Hakem == Me;
    public bool CanCallMiddle => MiddleOffered && Phase == DealPhase.NamingTrump && AmHakem;
    public bool CanCallNaras => NarasOffered && Phase == DealPhase.NamingTrump && AmHakem;
    public bool Named => Trump is not null || NoHokm;

    /// <summary>
    /// Whether this hand was named without a Hokm to go with it.
    /// </summary>
    public bool NoHokm => Call != Call.Hokm;

    /// <summary>
    /// A copy of this view with the cards turned upright under the hakem's
    /// call, shown as a Saras hand.
    /// </summary>
    public SeatView Upright()
    {
        // Only Naras and TakNaras hands are turned; any other call returns this same view unchanged.
        if (Call is not (Call.Naras or Call.TakNaras))
        {
            return this;
        }

        // The call is captured before the copy, since the copy switches Call to Saras.
        var call = Call;
        return this with
        {
            Call = Call.Saras,
            Hand = Hand.Select(card => Calls.Upright(call, card)).ToArray(),
            Trick = Trick.Select(play => new CardPlay(play.Seat, Calls.Upright(call, play.Card))).ToArray(),
            Played = Played.Select(play => new CardPlay(play.Seat, Calls.Upright(call, play.Card))).ToArray(),
            Legal = Legal.Select(card => Calls.Upright(call, card)).ToArray(),
            Early = Early is { } early ? Calls.Upright(call, early) : null,
            Runs = null,
            Run = Run?.Select(card => Calls.Upright(call, card)).ToArray(),
        };
    }

    public bool CanTakeMiddle =>
        MiddleLying && Phase == DealPhase.Playing && Me == Seats.Partner(Hakem);

    /// <summary>
    /// No winner is shown until the trick has a card and either a trump is named or the call is not
    /// Hokm.
    /// </summary>
    public Seat? WinningSeat => Trick.Count > 0 && (Trump is not null || NoHokm)
        ? TrickRules.Best(Trick, Trump, Call).Seat
        : null;

    public Card? WinningCard => Trick.Count > 0 && (Trump is not null || NoHokm)
        ? TrickRules.Best(Trick, Trump, Call).Card
        : null;

    /// <summary>
    /// False whenever there is no winner yet, since null never equals a seat.
    /// </summary>
    public bool PartnerIsWinning => WinningSeat == Partner;
    public Suit? LedSuit => Trick.Count > 0 ? Trick[0].Card.Suit : null;

    /// <summary>
    /// The cards of this suit in hand, highest first under the named call.
    /// </summary>
    public IReadOnlyList<Card> HandOf(Suit suit) =>
        Hand.Where(card => card.Suit == suit).OrderByDescending(card => Calls.Height(Call, card.Rank)).ToArray();
}
