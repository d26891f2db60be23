namespace Quamevel.Hokm.Core;

/// Everything that differs from one table to the next lives here,
/// and nowhere else.
public sealed record HokmRules
{
    /// Tricks the hakem's side needs to win the hand; seven by default.
    public int TricksToWinHand { get; init; } = 7;

    /// Hands a side needs to win the game; the running score only ever increases.
    public int HandsToWinGame { get; init; } = 7;

    /// A seat's whole deal, in batches (5+4+4).
    public IReadOnlyList<int> DealBatches { get; init; } = new[] { 5, 4, 4 };

    /// What a kot and a shah kot are worth, in hands.
    public int KotHands { get; init; } = 2;
    /// <summary>
    /// These values are added straight into the game score in place of a single hand.
    /// </summary>
    public int ShahKotHands { get; init; } = 3;

    /// Whether play goes on for the kot once the hand is won.
    public bool PlayOnForKot { get; init; }

    /// The hakem keeps the seat while the hakem's side wins the hand,
    /// instead of it rotating.
    public bool HakemKeepsWhileWinning { get; init; } = true;

    /// At the draw, whoever draws the first ace is the hakem, and the
    /// partner is the seat across.
    public bool PairsStand { get; init; }

    /// A player who has not put a card yet may take the card in the middle when
    /// there is one there.
    public bool PartnersMiddle { get; init; } = true;

    /// <summary>
    /// A fixed position that is not set per table. It is paired with the check below that the first
    /// batch holds more than two cards.
    /// </summary>
    public const int MiddleAt = 2;

    /// A middle card is offered only when the first batch holds more than two cards.
    public bool MiddleOffered => PartnersMiddle && DealBatches.Count > 0 && DealBatches[0] > 2;

    /// A seat may put a card early, subject to a cooldown in tricks per seat.
    public bool EarlyPlay { get; init; } = true;
    public int EarlyCooldown { get; init; } = 3;

    /// Whether naras and saras have been voted in.
    public bool Naras { get; init; }

    /// Whether the pack is cut before the hokm is named. Nothing cuts unless
    /// this is on.
    public bool TahBor { get; init; } = true;

    /// Which way the deal and the turn go.
    public TurnDirection Direction { get; init; } = TurnDirection.CounterClockwise;

    /// How the first hakem is settled: by the draw, by lot, or fixed at south.
    public FirstHakemRule FirstHakem { get; init; } = FirstHakemRule.FirstAce;

    public int CardsPerSeat => DealBatches.Sum();

    public void Validate()
    {
        if (DealBatches.Count == 0)
            throw new HokmRuleException("a deal with no cards in it");
        foreach (var batch in DealBatches)
            if (batch <= 0)
                throw new HokmRuleException("a batch of no cards");
        // Thirteen cards a seat, as in 5+4+4, uses the whole pack. More than that cannot be dealt.
        if (CardsPerSeat * 4 > 52)
            throw new HokmRuleException(
                $"the deal gives out {CardsPerSeat * 4} cards, more than the pack's 52");

        if (TricksToWinHand < 1 || TricksToWinHand > CardsPerSeat)
            throw new HokmRuleException(
                $"{TricksToWinHand} tricks cannot be won out of {CardsPerSeat}");

        // With an even deal, a side that needs more than half the tricks can
        // leave the hand undecided at half each.
        if (CardsPerSeat % 2 == 0 && TricksToWinHand * 2 > CardsPerSeat)
            throw new HokmRuleException(
                $"{TricksToWinHand} tricks out of {CardsPerSeat} can end {CardsPerSeat / 2} all");

        // Playing on for the kot is not allowed when one trick takes the hand.
        if (PlayOnForKot && TricksToWinHand == 1)
            throw new HokmRuleException("playing on for a kot when one trick takes the hand can end one all");

        if (HandsToWinGame < 1)
            throw new HokmRuleException("a game nobody can win");
        if (EarlyCooldown < 0)
            throw new HokmRuleException("a cooldown of fewer than no tricks");
    }

    /// <summary>
    /// One shared instance with the default values. Changes are made through `with`, which makes a
    /// copy.
    /// </summary>
    public static HokmRules Standard { get; } = new();
}
