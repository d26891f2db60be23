using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
namespace Quamevel.Hokm.Bots;

/// Tells a human what they could have played better: the mistakes in their
/// own tricks that the rules below can spot.
public static class Coach
{
    /// The least gap, in the judge's weights, for a mistake to be reported.
    public const double Clear = 0.2;

    /// Looks through the player's finished tricks for mistakes. Without a judge
    /// the first one found is returned. With a judge, the one it weighs as
    /// costing the most is returned, provided the cost is at least `clear`.
    /// With no mistake, or no trump yet, a general remark is returned instead,
    /// chosen by whether we lead in tricks.
    public static Advice Review(SeatView view, SamplerBot? judge = null, double clear = Clear)
    {
        // A lead in tricks picks one general remark and a tie or deficit picks the other. Both
        // fallbacks carry -1 as the trick index, since no trick is named.
        bool defending = view.TricksUs > view.TricksThem;
        var kind = defending ? AdviceKind.WellPlayed : AdviceKind.TheirCards;
        if (view.Trump is not Suit trump) return new Advice(kind, null, null, null, -1);

        Seat me = view.Me;
        var tricks = new List<CardPlay[]>();
        // Only complete groups of four are taken as tricks. A trick still being played is left
        // out, and this assumes each group of four holds one play per seat.
        for (int offset = 0; offset + 4 <= view.Played.Count; offset += 4)
            tricks.Add(view.Played.Skip(offset).Take(4).ToArray());
        // What the player held at the start of every trick. It is rebuilt from
        // the hand now, going backwards and adding back the card they played
        // in each trick.
        var holding = new List<Card>[tricks.Count];
        var hand = new List<Card>(view.Hand);
        for (int t = tricks.Count - 1; t >= 0; t--)
        {
            // Walking backwards keeps each holding a superset of the later ones. For example, with
            // 3 cards left after 10 tricks, holding[9] has 4 cards and holding[0] has 13.
            hand.Add(tricks[t].First(play => play.Seat == me).Card);
            holding[t] = new List<Card>(hand);
        }
        IEnumerable<Advice> candidates = TooHigh(tricks, holding, me, trump)
            .Concat(TrumpedPartner(tricks, holding, me, trump))
            .Concat(DidNotTrump(tricks, holding, me, trump));
        var fallback = new Advice(kind, null, null, null, -1);

        if (judge is null)
        {
            foreach (var mistake in candidates) return mistake;
            return fallback;
        }

        // The judge weighs the legal cards at the moment of the mistake. The
        // gap is how far the played card falls behind the best of them.
        Advice? best = null; double bestGap = clear;
        var weights = new Dictionary<int, double[]>();
        foreach (var mistake in candidates)
        {
            var ahead = Then(view, tricks, holding, mistake.Trick);
            // Several mistakes can point at the same trick, so the judge's weights are cached per
            // trick index and the judge runs once for each trick.
            if (!weights.TryGetValue(mistake.Trick, out var weighed))
                weights[mistake.Trick] = weighed = judge.Weigh(ahead);
            var mine = tricks[mistake.Trick].First(play => play.Seat == me).Card;
            // The weights are expected to line up with the order of `ahead.Legal`. That list is
            // built by `Legal` from the rebuilt holding, and the played card is always in it.
            var index = ahead.Legal.ToList().IndexOf(mine);
            // The gap is measured against the best legal card, so it is never negative. Only a gap
            // at least as large as the best one so far, starting from `clear`, replaces the
            // current choice, so on a tie the later mistake wins.
            double gap = weighed.Max() - weighed[index];
            if (gap < bestGap) continue;
            bestGap = gap;
            best = mistake;
        }
        return best ?? fallback;
    }

    /// The player's seat at trick `t`, just before they played. It holds the
    /// cards played so far, the tricks won and lost, the hand, the legal cards
    /// and how many cards every seat still holds.
    static SeatView Then(SeatView view, List<CardPlay[]> tricks, List<Card>[] holding, int t)
    {
        Seat me = view.Me; Suit trump = view.Trump!.Value;
        var trick = tricks[t];
        int at = Array.FindIndex(trick, play => play.Seat == me);
        var before = tricks.Take(t).SelectMany(done => done).Concat(trick.Take(at)).ToArray();

        int won = 0, lost = 0;
        foreach (var earlier in tricks.Take(t))
            if (Seats.TeamOf(TrickRules.Best(earlier, trump).Seat) == Seats.TeamOf(me)) won++; else lost++;
        // Every trick took one card from each seat, so the size of the first holding is the deal
        // size, and each other seat's count is that size less its plays so far.
        int dealt = holding[0].Count;
        var sizes = Seats.All.Select(seat => seat == me ? holding[t].Count : dealt - before.Count(play => play.Seat == seat)).ToArray();

        return new SeatView(me, view.Hakem, trump, DealPhase.Playing, me, holding[t].ToArray(),
            trick.Take(at).ToArray(), trick[0].Seat, won, lost, before,
            Legal(holding[t], trick, at).ToArray(), sizes, view.Direction, view.TricksToWinHand);
    }

    /// The legal set the player had the moment they played this card: no
    /// requirement when they led, the led suit when they could follow.
    static List<Card> Legal(List<Card> hand, CardPlay[] trick, int at)
    {
        if (at == 0) return hand;
        Suit led = trick[0].Card.Suit;
        var match = hand.Where(card => card.Suit == led).ToList();
        return match.Count > 0 ? match : hand;
    }

    // A high card, jack or better and not trump, lost to a higher card of the
    // same suit in a trick the opponents took. It is reported when the higher
    // card was already on the table and a lower card of the suit would have
    // done. It is also reported when the higher card came after and the player
    // had another choice.
    static IEnumerable<Advice> TooHigh(List<CardPlay[]> tricks, List<Card>[] holding, Seat me, Suit trump)
    {
        for (int t = 0; t < tricks.Count; t++)
        {
            var trick = tricks[t];
            int at = Array.FindIndex(trick, play => play.Seat == me);
            Card mine = trick[at].Card;
            if (mine.Suit == trump || mine.Rank < Rank.Jack) continue;
            if (at > 0 && trick[0].Card.Suit != mine.Suit) continue;
            if (Seats.TeamOf(TrickRules.Best(trick, trump).Seat) == Seats.TeamOf(me)) continue;
            int beat = Array.FindIndex(trick, play => play.Seat != me
                && play.Card.Suit == mine.Suit && play.Card.Rank > mine.Rank);
            if (beat < 0) continue;
            int j = beat + 1;
            // This keeps the highest card of the suit that an opponent or the partner played, so
            // the advice names the card that actually beat ours. Any seat but ours counts here,
            // and trumps are ignored by the suit check.
            while (j < 4) { if (trick[j].Seat != me && trick[j].Card.Suit == mine.Suit && trick[j].Card.Rank > trick[beat].Card.Rank) beat = j; j++; }

            var legal = Legal(holding[t], trick, at);
            bool coverable = legal.Any(card => card.Suit == mine.Suit && card.Rank < mine.Rank);
            if (beat < at)
                { if (coverable) yield return new Advice(AdviceKind.OnTheTable, mine, trick[beat].Card, mine.Suit, t); }
            else if (at == 0 ? legal.Count > 1 : coverable)
                yield return new Advice(AdviceKind.TooEarly, mine, trick[beat].Card, mine.Suit, t);
        }
    }

    /// Trumping a trick the partner was already winning, when the player could
    /// have played something other than trump.
    static IEnumerable<Advice> TrumpedPartner(List<CardPlay[]> tricks, List<Card>[] holding, Seat me, Suit trump)
    {
        for (int t = 0; t < tricks.Count; t++)
        {
            var trick = tricks[t];
            int at = Array.FindIndex(trick, play => play.Seat == me);
            Suit led = trick[0].Card.Suit;
            // Trumping is only judged when we were not the leader and trump was not led. A trump
            // lead puts trump on trump, which is not this mistake.
            if (at <= 0 || trick[at].Card.Suit != trump || led == trump) continue;
            var before = TrickRules.Best(trick[..at], trump);
            if (before.Seat != Seats.Partner(me)) continue;
            if (Legal(holding[t], trick, at).All(card => card.Suit == trump)) continue;
            if (at < 3)
            {
                // Before the last seat this only counts when the partner's card
                // was sure to hold. That needs the partner's card to be the top
                // of the led suit still out, and no later seat to be known void
                // in that suit.
                bool sure = before.Card.Suit == led
                    && !Higher(before.Card, tricks, t, at, holding[t]).Any()
                    && !trick[(at + 1)..].Any(play => ShownVoid(tricks, t, play.Seat, led));
                if (!sure) continue;
            }
            yield return new Advice(AdviceKind.TrumpedPartner, trick[at].Card, before.Card, trump, t);
        }
    }

    /// Discarding off the led suit when the opponents took the trick and a
    /// trump in hand would have beaten it.
    static IEnumerable<Advice> DidNotTrump(List<CardPlay[]> tricks, List<Card>[] holding, Seat me, Suit trump)
    {
        for (int t = 0; t < tricks.Count; t++)
        {
            var trick = tricks[t];
            int at = Array.FindIndex(trick, play => play.Seat == me);
            // The leader cannot fail to trump, and a card in the led suit means we could follow,
            // so we had no discard to make.
            if (at == 0) continue;
            Card mine = trick[at].Card;
            Suit led = trick[0].Card.Suit;
            if (led == trump || mine.Suit == led) continue;
            if (mine.Suit == trump) continue;
            var before = TrickRules.Best(trick[..at], trump);
            // If the partner was ahead when we played, holding back trump was reasonable even when
            // the opponents won later. That case is left to `TrumpedPartner`'s reasoning.
            if (before.Seat == Seats.Partner(me)) continue;
            var final = TrickRules.Best(trick, trump);
            if (Seats.TeamOf(final.Seat) == Seats.TeamOf(me)) continue;
            Card[] would = holding[t].Where(card =>
                card.Suit == trump && TrickRules.Beats(card, final.Card, led, trump)).ToArray();
            if (would.Length == 0) continue;
            // The lowest trump that still beats the winning card is suggested. `Min` relies on how
            // `Card` orders, and every card here is trump, so the rank decides.
            yield return new Advice(AdviceKind.DidNotTrump, mine, would.Min(), led, t);
        }
    }

    /// Every rank above `card` still out there: not played, not among the
    /// cards we hold, so somewhere among the other three seats.
    static IEnumerable<Card> Higher(Card card, List<CardPlay[]> tricks, int t, int at, List<Card> mine)
    {
        var gone = new HashSet<Card>(tricks.Take(t).SelectMany(trick => trick).Select(play => play.Card));
        foreach (var play in tricks[t].Take(at)) gone.Add(play.Card);
        for (Rank rank = card.Rank + 1; rank <= Rank.Ace; rank++)
        {
            var higher = new Card(card.Suit, rank);
            if (!gone.Contains(higher) && !mine.Contains(higher)) yield return higher;
        }
    }

    /// Whether `seat` has already shown a void in `suit`, by answering an
    /// earlier lead of it with another card.
    static bool ShownVoid(List<CardPlay[]> tricks, int before, Seat seat, Suit suit)
        => tricks.Take(before).Any(trick => trick[0].Card.Suit == suit
            && trick.Any(play => play.Seat == seat && play.Card.Suit != suit));
}
