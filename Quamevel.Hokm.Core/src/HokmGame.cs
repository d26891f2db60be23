namespace Quamevel.Hokm.Core;

using Quamevel.Cards;

/// One whole game: the draw, the deals and their hands. After each hand the
/// hakem takes the pack, and the hakem's seat moves on unless the hakem's
/// side won and the table lets it keep the seat.
public sealed class HokmGame
{
    private readonly IRandomSource _random;
    private Card[] _pack;
    private readonly List<HandResult> _hands = new();
    private readonly List<RoundPlayed> _rounds = new();
    private readonly int[] _score = new int[2];

    public HokmGame(HokmRules rules, IRandomSource random, Seat? packHolder = null)
    {
        rules.Validate();
        Rules = rules;
        _random = random;
        // Unless given, the pack holder is picked at random; the draw starts
        // with the next player.
        PackHolder = packHolder ?? (Seat)_random.Next(4);
        switch (Rules.FirstHakem)
        {
            case FirstHakemRule.South:
                Hakem = Seat.South;
                break;
            case FirstHakemRule.Random:
                Hakem = (Seat)_random.Next(4);
                break;
            default:
                // Only the draw fills Drawn. For South or Random it stays null, and AceFlips is
                // then empty.
                Drawn = Draw.Open(Rules, _random, Seats.Next(PackHolder, Rules.Direction));
                Hakem = Drawn.Value.Hakem;
                break;
        }

        // The uncut pack is kept in _pack so that a later Cut reorders this same shuffle rather
        // than a new one.
        Deal = new Deal(Rules, Hakem, _pack = Deck.Shuffled(_random));
        CutBy = null;
    }

    public HokmRules Rules { get; private set; }
    public Seat Hakem { get; private set; }
    public Seat PackHolder { get; private set; }
    public Deal Deal { get; private set; }

    public IReadOnlyList<HandResult> Hands => _hands;
    public IReadOnlyList<RoundPlayed> Rounds => _rounds;
    /// Null when the first hakem was not settled by the draw.
    public Drawing? Drawn { get; }
    public IReadOnlyList<CardPlay> AceFlips => Drawn?.Flips ?? Array.Empty<CardPlay>();
    public int Score(Team team) => _score[(int)team];
    public Team? Winner { get; private set; }
    public int HandNumber => _hands.Count + 1;
    public SeatView ViewFor(Seat seat) => Deal.ViewFor(seat);
    public void NameTrump(Seat seat, Suit suit) => Deal.NameTrump(seat, suit);

    /// <summary>
    /// This may only be called before any hand is recorded and while the first hokm is still
    /// unnamed. Rules is replaced, so every later Deal is built with Naras on.
    /// </summary>
    public void TurnNarasOn()
    {
        if (_hands.Count > 0 || Deal.Phase != DealPhase.NamingTrump)
            throw new HokmRuleException("naras and saras are voted in before the first hokm is named");
        Rules = Rules with { Naras = true };
        Deal.OfferNaras();
    }

    /// How many cards the pack was cut by; zero for a knock.
    /// Null until a cut has been taken or refused.
    public int? CutBy { get; private set; }

    /// <summary>Move the bottom cards to the top before the hokm is named.
    /// Zero is “knock”: the pack is dealt as it lies.
    /// Only once per hand.</summary>
    public void Cut(int cards)
    {
        if (!Rules.TahBor)
            throw new HokmRuleException("this table does not cut the pack");
        // Cutting rebuilds the Deal from _pack, so it has to happen before anything in the hand
        // depends on the old Deal.
        if (Winner is not null || Deal.Phase != DealPhase.NamingTrump)
            throw new HokmRuleException("the pack is cut before the hokm is named");
        if (CutBy is not null)
            throw new HokmRuleException("the pack has been cut already");
        if (!Cutting.Allowed(cards))
            throw new HokmRuleException($"a cut of {cards} cards");
        CutBy = cards;
        // A knock records CutBy but keeps the current Deal, since the pack stays as it lies.
        if (cards != Cutting.Knock)
            Deal = new Deal(Rules, Hakem, Cutting.Cut(_pack, cards));
    }

    public void NameCall(Seat seat, Call call) => Deal.NameCall(seat, call);
    public Card CallMiddle(Seat seat) => Deal.CallMiddle(seat);
    public bool TakeMiddle(Seat seat) => Deal.TakeMiddle(seat);
    public void PlayEarly(Seat seat, Card card) => Deal.PlayEarly(seat, card);
    public bool TakeBackEarly(Seat seat) => Deal.TakeBackEarly(seat);
    public void LeadRun(Seat seat, IReadOnlyList<Card> cards) => Deal.LeadRun(seat, cards);

    public void Play(Seat seat, Card card)
    {
        Deal.Play(seat, card);
        if (Deal.Phase == DealPhase.Finished)
            Record(Deal.Result!.Value);
    }

    /// The hakem takes the pack; the hakem's seat moves to the next player
    /// unless the hakem's side won the hand and the table lets it keep the seat.
    public void NextDeal()
    {
        if (Winner is not null)
            throw new HokmRuleException("the game is over");
        if (Deal.Phase != DealPhase.Finished)
            throw new HokmRuleException("the hand is not over yet");

        var result = Deal.Result!.Value;
        // Whoever was hakem holds the pack for the next deal, whether or not the seat moves.
        PackHolder = Hakem;
        var keeps = Rules.HakemKeepsWhileWinning && result.Winner == Seats.TeamOf(Hakem);
        if (!keeps)
            Hakem = Seats.Next(Hakem, Rules.Direction);
        // Every new hand gets a fresh shuffle, and CutBy is reset so this hand's pack can be cut
        // once.
        Deal = new Deal(Rules, Hakem, _pack = Deck.Shuffled(_random));
        CutBy = null;
    }

    private void Record(HandResult result)
    {
        _hands.Add(result);
        _rounds.Add(new RoundPlayed(result, Deal.Trump, Deal.Call));
        // A hand can be worth more than one point, as with a kot, so the score can pass
        // HandsToWinGame in one step. The first side to reach it wins.
        _score[(int)result.Winner] += result.Hands;
        if (_score[(int)result.Winner] >= Rules.HandsToWinGame)
            Winner = result.Winner;
    }
}
