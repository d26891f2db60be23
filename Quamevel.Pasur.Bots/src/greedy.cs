using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Cards;
using Quamevel.Pasur.Core;

namespace Quamevel.Pasur.Bots;

// How much cards and moves are worth to a side: the point counters, plus a small base per card.
public static class Worth
{
    // Worth of a card to the side that takes it: a small base, the points the rules give it, and
    // for clubs a share of the clubs points while neither side has won them yet. That share grows
    // as fewer clubs are still needed.
    public static double One(Card card, SeatView view, int side)
    {
        PasurRules rules = view.Rules;
        // The small base makes a card with no points still worth taking, so a bigger pile
        // outscores a smaller one with equal points.
        double value = 0.05;
        if (card == new Card(Suit.Diamonds, Rank.Ten)) value += rules.TenOfDiamondsPoints;
        if (card == new Card(Suit.Clubs, Rank.Two)) value += rules.TwoOfClubsPoints;
        if (card.Rank == Rank.Ace) value += rules.AcePoints;
        if (card.Rank == Rank.Jack) value += rules.JackPoints;
        if (card.Suit == Suit.Clubs)
        {
            int side_clubs = view.Taken[side].Count(c => c.Suit == Suit.Clubs);
            int other_clubs = view.Taken[1 - side].Count(c => c.Suit == Suit.Clubs);
            // The share counts only while neither side has reached ClubsNeeded; after that, clubs
            // give the base and any card points only.
            if (side_clubs < rules.ClubsNeeded && other_clubs < rules.ClubsNeeded)
            {
                // With ClubsNeeded 7 and sides holding 5 and 2 clubs, still_needed is min(2, 5) =
                // 2, so the share is ClubsPoints / 5. The +3 keeps the divisor at least 4 even
                // when one club is missing.
                int still_needed = Math.Min(rules.ClubsNeeded - side_clubs, rules.ClubsNeeded - other_clubs);
                value += (double)rules.ClubsPoints / (still_needed + 3);
            }
        }
        return value;
    }

    public static double Pile(IEnumerable<Card> cards, SeatView view, int side) =>
        cards.Sum(card => One(card, view, side));

    // What a move takes: its pile plus the card played, and the sur points when it makes one.
    // A card laid down takes nothing.
    public static double Gain(Move move, IReadOnlyList<Card> floor, SeatView view, int side)
    {
        // Laying a card down gains nothing now, so every take scores at least as high as a lay.
        if (move.Lays)
            return 0;
        double gain = Pile(move.Taken, view, side) + One(move.Card, view, side);
        // Sur is judged against the floor before the move, so the caller passes the floor the move
        // is played on.
        if (Takes.MakesSur(move, floor, view.Rules, view.LastDeal))
            gain += view.Rules.SurPoints;
        return gain;
    }

    // What a card is worth to keep in hand rather than play.
    public static double Keep(Card card) => card.Rank switch
    {
        Rank.Jack => 10,
        Rank.Ace => 4,
        _ when card == new Card(Suit.Diamonds, Rank.Ten) => 6,
        _ when card == new Card(Suit.Clubs, Rank.Two) => 5,
        _ when card.Suit == Suit.Clubs => 2,
        _ => 0,
    };

    // The floor once a move has landed: with the card laid down, or without the cards taken.
    public static IReadOnlyList<Card> FloorAfter(IReadOnlyList<Card> floor, Move move) =>
        move.Lays ? floor.Append(move.Card).ToArray()
                  : floor.Where(card => !move.Taken.Contains(card)).ToArray();
}

// The greedy one-ply brain: each legal move is scored by what it gains now; among equals, the
// card least worth keeping is played.
public sealed class GreedyBrain : IPasurBrain
{
    public string Name => "greedy";

    public Move Choose(SeatView view)
    {
        // Ties on gain go to the card with the lowest keeping worth, so jacks and aces are kept
        // while an equal take exists.
        return view.Moves
            .OrderByDescending(move => Worth.Gain(move, view.Floor, view, view.Side))
            .ThenBy(move => Worth.Keep(move.Card))
            .First();
    }
}

// The greedy play looking one reply ahead: the next player's hand is dealt from the unseen cards
// the given number of times, and each move is charged the average of the best take that hand
// could answer it with. When that player holds no cards on the last deal, a take also counts the
// floor it leaves behind. A small charge for the card's keeping worth breaks near ties.
public sealed class SamplerBrain : IPasurBrain
{
    private readonly IRandomSource _random;
    private readonly int _samples;

    public SamplerBrain(IRandomSource random, int samples = 40)
    {
        _random = random;
        _samples = samples;
    }

    public string Name => "sampler";

    public Move Choose(SeatView view)
    {
        IReadOnlyList<Move> moves = view.Moves;
        // With one legal move there is nothing to compare, so sampling is skipped.
        if (moves.Count == 1)
            return moves[0];

        // Replies are valued for the opponent's side, so the clubs share reflects how close that
        // side is.
        int opponent = view.Rules.Next(view.Seat);
        int hand = view.HandCounts[opponent];
        int side = view.Rules.SideOf(opponent);
        Card[] unseen = view.Unseen().ToArray();

        var hands = new List<Card[]>();
        // An empty hand gets no samples, so no reply is charged.
        if (hand > 0)
            for (int sample = 0; sample < _samples; sample++)
                hands.Add(Pick(unseen, Math.Min(hand, unseen.Length)));

        Move? best = null;
        // Starting at negative infinity makes the first move the best until one scores higher.
        double best_value = double.NegativeInfinity;
        foreach (Move move in moves)
        {
            double value = Worth.Gain(move, view.Floor, view, view.Side);
            IReadOnlyList<Card> after = Worth.FloorAfter(view.Floor, move);
            if (hands.Count > 0)
            {
                double replies = 0;
                foreach (Card[] their in hands)
                    replies += BestReply(their, after, view, side);
                // Averaging keeps the charge on the scale of a single reply, whatever the sample
                // count.
                value -= replies / hands.Count;
            }
            else if (view.LastDeal)
            {
                // Only a take makes this seat the last taker. The floor left behind is then
                // counted for this seat's side.
                int? last_taker = move.Lays ? null : view.Seat;
                if (last_taker.HasValue)
                    value += Worth.Pile(after, view, view.Side);
            }
            // The 0.01 factor keeps the keeping worth below the gap between different gains, so it
            // only breaks near ties.
            value -= Worth.Keep(move.Card) * 0.01;
            if (value > best_value)
            {
                best_value = value;
                best = move;
            }
        }
        return best!;
    }

    // What the hand's best take gains on the floor the move left.
    private double BestReply(Card[] hand, IReadOnlyList<Card> floor, SeatView view, int side)
    {
        // Starting at 0 with lays skipped means a hand that cannot take charges nothing.
        double best = 0;
        foreach (Move reply in Takes.Moves(hand, floor, view.Rules))
            if (!reply.Lays)
                best = Math.Max(best, Worth.Gain(reply, floor, view, side));
        return best;
    }

    // A uniform random selection of the given count, by a partial shuffle on a copy.
    private Card[] Pick(Card[] from, int count)
    {
        Card[] pool = (Card[])from.Clone();
        for (int i = 0; i < count; i++)
        {
            // j is drawn from i up to the end, so each of the first count slots gets a uniform
            // pick from the cards not yet chosen.
            int j = i + _random.Next(pool.Length - i);
            (pool[i], pool[j]) = (pool[j], pool[i]);
        }
        return pool[..count];
    }
}
