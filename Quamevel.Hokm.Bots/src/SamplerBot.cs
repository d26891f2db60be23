/*
 * Picks a card by sampling. Hidden hands are dealt at random to fit the seen cards and the voids
 * Recall infers. Each legal card is played first on every deal, the hand is finished by
 * CountingBot in all seats, and the scores are averaged. CountingBot's own pick stands unless
 * another card beats it by more than Margin and is not a wasteful trump on a trick the partner
 * holds. A seed taken from the view makes the deals repeatable.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Bots;

/// <summary>Chooses by sampling the hand rather than counting it.</summary>
public sealed class SamplerBot : IPlayerBrain
{
    /// <summary>
    /// Plays every seat in play-outs and supplies the baseline card that ChooseCard must beat.
    /// </summary>
    private readonly CountingBot _rollout = new();
    public int Samples { get; }
    /// <summary>
    /// Lead in average score another card needs over the baseline before it replaces it.
    /// </summary>
    public double Margin { get; init; } = 0.05;

    public SamplerBot(int samples = 64) => Samples = samples;

    public string Name => "سنجنده";

    public Suit ChooseTrump(SeatView view) => _rollout.ChooseTrump(view);
    public bool CallsMiddle(SeatView view) => MiddleCall.Weak(view);
    public Call ChooseCall(SeatView view) => NoHokmCall.Choose(view);

    public Card ChooseCard(SeatView view)
    {
        var legal = view.Legal;
        if (legal.Count == 0) throw new HokmRuleException($"{view.Me} has nothing it is allowed to play");
        if (legal.Count == 1) return legal[0];

        // The value of each card is estimated in its own upright frame.
        if (view.Call is Call.TakNaras or Call.Naras)
            return Calls.Upright(view.Call, ChooseCard(view.Upright()));

        var score = Weigh(view);
        var recall = new Recall(view);
        var best = _rollout.ChooseCard(view);
        // IndexOf gives -1 when the baseline card is not legal, and it is then treated as the
        // first card.
        var index = Math.Max(0, legal.ToList().IndexOf(best));
        var highest = score[index] + Margin;
        // highest stays fixed while index moves, so the best-scoring qualifier wins. With scores
        // 0.40, 0.50 and 0.48, the baseline first and Margin 0.05, the 0.50 card is chosen and the
        // 0.48 card is not.
        for (var i = 0; i < legal.Count; i++)
            if (score[i] > highest && !Wasteful(recall, legal[i]) && score[i] > score[index])
                index = i;
        return legal[index];
    }

    /// <summary>A trump played on a trick the partner is sure to take.</summary>
    private static bool Wasteful(Recall recall, Card card)
    {
        var view = recall.View;
        // Only a trump thrown on a side lead the seat cannot follow, while it still holds a
        // non-trump, is considered. It counts as wasteful when this seat plays last or Holds finds
        // no opponent able to beat the partner's card.
        if (view.Trick.Count == 0 || !view.PartnerIsWinning) return false;
        if (card.Suit != recall.Trump) return false;
        var led = view.LedSuit!.Value;
        if (led == recall.Trump || view.Hand.Any(held => held.Suit == led)) return false;
        if (view.Hand.All(held => held.Suit == recall.Trump)) return false;
        return view.Trick.Count == 3 || recall.Holds(view.WinningCard!.Value, led);
    }

    public double[] Weigh(SeatView view) => Weigh(view, null);

    /// <summary>
    /// The estimated value of each legal card, averaged over deals consistent with what
    /// has been seen. Each card is played first and the hand is played out with the
    /// counting bot in every seat. <paramref name="partner"/> is the hand the seat
    /// believes its partner holds.
    /// </summary>
    public double[] Weigh(SeatView view, IReadOnlyList<Card>? partner)
    {
        // The assumed partner hand goes through the same Calls.Upright mapping as the view, so
        // both share one frame.
        if (partner is not null && view.Call is Call.TakNaras or Call.Naras)
            partner = partner.Select(card => Calls.Upright(view.Call, card)).ToArray();
        view = view.Upright();
        var legal = view.Legal;
        var recall = new Recall(view);
        var random = new SeededRandom(Seed(view));
        var scores = new double[legal.Count];
        for (var sample = 0; sample < Samples; sample++)
        {
            // Every legal card is played out on the same guessed deal, so score differences come
            // from the card rather than the deal.
            var guessed = Guess(recall, random, partner);
            for (var i = 0; i < legal.Count; i++)
                scores[i] += PlayOut(view, guessed, legal[i]);
        }
        for (var i = 0; i < scores.Length; i++) scores[i] /= Samples;
        return scores;
    }

    /// <summary>
    /// The same seat at the same moment is always shown the same deals, so the results
    /// of a game under this brain can be reproduced.
    /// </summary>
    private static ulong Seed(SeatView view)
    {
        ulong seed = 1469598103934665603;
        // Each value is XORed in as value + 1, so a zero still changes the seed, and is then
        // multiplied by a fixed constant.
        static void Mix(int value, ref ulong seed) => seed = (seed ^ (ulong)(value + 1)) * 1099511628211;
        Mix((int)view.Me, ref seed);
        Mix((int)view.Hakem, ref seed);
        Mix((int)view.Trump.GetValueOrDefault(), ref seed);
        if (view.NoHokm) Mix(100 + (int)view.Call, ref seed);
        // Sorting makes the seed independent of the order in which the hand is listed.
        foreach (var card in view.Hand.OrderBy(card => card.Ordinal)) Mix(card.Ordinal, ref seed);
        // seat * 64 + ordinal gives each seat-and-card pair its own value, since ordinals stay
        // below 52.
        foreach (var play in view.Played) Mix((int)play.Seat * 64 + play.Card.Ordinal, ref seed);
        return seed;
    }

    // ---- sampling ---------------------------------------------------------------

    private static List<Card>[] Guess(Recall recall, IRandomSource random, IReadOnlyList<Card>? partner = null)
    {
        var view = recall.View;
        var unseen = new List<Card>();
        for (var ordinal = 0; ordinal < 52; ordinal++)
        {
            var card = Card.FromOrdinal(ordinal);
            if (recall.Unseen(card) && (partner is null || !partner.Contains(card))) unseen.Add(card);
        }
        // Deals that respect the known voids are tried first; when none turns up,
        // the voids are ignored.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            var hands = Try(recall, view, unseen, random, respectVoids: attempt < 30, partner);
            if (hands is not null) return hands;
        }
        // With voids ignored, some seat always has room while any room remains, so this call does
        // not return null.
        return Try(recall, view, unseen, random, respectVoids: false, partner)!;
    }

    private static List<Card>[]? Try(Recall recall, SeatView view, List<Card> unseen,
        IRandomSource random, bool respectVoids, IReadOnlyList<Card>? partner = null)
    {
        // Me, and the partner when a partner hand is given, keep their known cards and get no room
        // for more.
        var known = partner is null ? (Seat?)null : Seats.Partner(view.Me);
        var hands = new List<Card>[4];
        var room = new int[4];
        foreach (var seat in Seats.All)
        {
            hands[(int)seat] = seat == view.Me ? new List<Card>(view.Hand)
                : seat == known ? new List<Card>(partner!) : new List<Card>();
            room[(int)seat] = seat == view.Me || seat == known ? 0 : view.CardsLeft[(int)seat];
        }
        var shuffled = unseen.ToArray();
        for (var i = shuffled.Length - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (shuffled[i], shuffled[j]) = (shuffled[j], shuffled[i]);
        }

        var others = Seats.All.Where(seat => seat != view.Me).ToArray();
        // OrderBy is stable. Cards with the fewest seats allowed to take them come first, and ties
        // keep the shuffled order.
        var order = shuffled.OrderBy(card => others.Count(seat
            => !respectVoids || !recall.IsVoid(seat, card.Suit))).ToArray();
        var sum = new List<Seat>(3);
        foreach (var card in order)
        {
            // Once all room is filled, any cards left over stay undealt.
            if (room.Sum() == 0) break;
            sum.Clear();
            foreach (var seat in others)
                if (room[(int)seat] > 0 && (!respectVoids || !recall.IsVoid(seat, card.Suit))) sum.Add(seat);
            // A card that no seat with room may take makes this attempt fail.
            if (sum.Count == 0) return null;
            var total = sum.Sum(seat => room[(int)seat]);
            // A seat is picked in proportion to its room. With rooms 3 and 2 the total is 5; picks
            // 0 to 2 choose the first seat, 3 to 4 the second.
            var pick = random.Next(total);
            var chosen = sum[^1];
            foreach (var seat in sum)
            {
                if (pick < room[(int)seat]) { chosen = seat; break; }
                pick -= room[(int)seat];
            }
            hands[(int)chosen].Add(card);
            room[(int)chosen]--;
        }
        return hands;
    }

    // ---- the play-out -----------------------------------------------------------

    private double PlayOut(SeatView view, List<Card>[] guessed, Card first)
    {
        var trump = view.Trump;
        // Each hand is copied, because play removes cards and the same deal is reused for every
        // legal card.
        var hands = guessed.Select(hand => new List<Card>(hand)).ToArray();
        var played = new List<CardPlay>(view.Played);
        var trick = new List<CardPlay>(view.Trick);
        var won = new int[2];
        won[(int)Seats.TeamOf(view.Me)] = view.TricksUs;
        won[(int)Seats.Other(Seats.TeamOf(view.Me))] = view.TricksThem;
        var leader = view.Trick.Count == 0 ? view.Me : view.TrickLeader;
        var current = view.Me;
        // tricksLeft below counts all tricks of the hand. For example, 20 cards in hands, none on
        // the table and 8 taken give 5 + 8 = 13.
        var toWin = view.TricksToWinHand;
        // The hand ends when a team reaches the tricks it needs or the cards run out.
        var tricksLeft = (hands.Sum(hand => hand.Count) + trick.Count) / 4 + won[0] + won[1];

        var card = first;
        while (true)
        {
            hands[(int)current].Remove(card);
            trick.Add(new CardPlay(current, card));
            played.Add(new CardPlay(current, card));
            if (trick.Count == 4)
            {
                // The trick is judged under Call.Hokm with view.Trump, whatever view.Call is.
                var taker = TrickRules.Best(trick, trump, Call.Hokm).Seat;
                won[(int)Seats.TeamOf(taker)]++;
                trick.Clear();
                leader = taker;
                current = taker;
                // The taker leads next. Play stops once a team reaches toWin or every trick is
                // taken.
                if (won[0] >= toWin || won[1] >= toWin || won[0] + won[1] >= tricksLeft) break;
            }
            else current = Seats.Next(current, view.Direction);

            var to = SeatFor(view, current, trump, hands, trick, leader, won, played, toWin);
            // A forced card skips CountingBot.
            card = to.Legal.Count == 1 ? to.Legal[0] : _rollout.ChooseCard(to);
        }

        var mine = (int)Seats.TeamOf(view.Me);
        var theirs = 1 - mine;
        var we = won[mine] > won[theirs];
        var taken = we ? won[theirs] : won[mine];
        var hakem = (int)Seats.TeamOf(view.Hakem);
        // A loser that took at least one trick gives 1 point, as does any hand played without a
        // trump. A clean sweep under a hokm gives 2 against the hakem's opponents and 3 against
        // the hakem's team.
        var points = taken > 0 || view.NoHokm ? 1 : (we ? mine : theirs) == hakem ? 2 : 3;
        // Each trick of difference adds 0.01 as a tie-break. A 7–3 win gives 1.04. A 0–7 loss by
        // the hakem's team gives -3 - 0.07 = -3.07.
        return (we ? points : -points) + 0.01 * (won[mine] - won[theirs]);
    }

    /// <summary>
    /// Builds the view a seat has at this point of a play-out. It must follow the led suit when it
    /// can, otherwise any card is legal, and the cards left come from current hand sizes.
    /// </summary>
    private static SeatView SeatFor(SeatView view, Seat seat, Suit? trump,
        List<Card>[] hands, List<CardPlay> trick, Seat leader, int[] won, List<CardPlay> played, int toWin)
    {
        var hand = hands[(int)seat];
        IReadOnlyList<Card> legal = hand;
        if (trick.Count > 0)
        {
            var led = trick[0].Card.Suit;
            var follow = hand.Where(card => card.Suit == led).ToArray();
            if (follow.Length > 0) legal = follow;
        }
        var side = (int)Seats.TeamOf(seat);
        return new SeatView(seat, view.Hakem, trump, DealPhase.Playing, seat, hand.ToArray(),
            trick.ToArray(), leader, won[side], won[1 - side], played.ToArray(), legal.ToArray(),
            new[] { hands[0].Count, hands[1].Count, hands[2].Count, hands[3].Count },
            view.Direction, toWin, null, false, false, false, null, null, 0, null, null, null,
            view.Call, false);
    }
}
