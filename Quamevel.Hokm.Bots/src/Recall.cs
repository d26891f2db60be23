/*
 * Keeps one seat's memory of the hand: which cards are played, which it holds, how many of each
 * suit are unseen, and which seats showed a void by not following. Its queries combine these to
 * judge whether an opponent still to play could beat a card.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Bots;

public sealed class Recall
{
    /// <summary>
    /// Indexed by card ordinal. Ordinal / 13 serves as the suit index, so each suit fills a block
    /// of 13.
    /// </summary>
    private readonly bool[] _gone = new bool[52];
    private readonly bool[] _mine = new bool[52];
    /// <summary>
    /// [seat, suit] is set once that seat fails to follow a lead of that suit.
    /// </summary>
    private readonly bool[,] _void = new bool[4, 4];
    private readonly int[] _unseenOf = new int[4];

    public Recall(SeatView view)
    {
        View = view;
        foreach (var card in view.Hand) _mine[card.Ordinal] = true;
        foreach (var play in view.Played) _gone[play.Card.Ordinal] = true;
        for (var i = 0; i < 52; i++)
            if (!_gone[i] && !_mine[i]) _unseenOf[i / 13]++;
        var played = view.Played;
        // Played is read in groups of four, and each group's first card sets the led suit.
        // Math.Min keeps a partly played last group in range.
        for (var i = 0; i < played.Count; i += 4)
        {
            var led = played[i].Card.Suit;
            for (var j = i + 1; j < Math.Min(i + 4, played.Count); j++)
                if (played[j].Card.Suit != led)
                    _void[(int)played[j].Seat, (int)led] = true;
        }
    }

    public SeatView View { get; }
    public Suit? Trump => View.NoHokm ? null : View.Trump ?? throw new HokmRuleException("no hokm has been named");

    public bool Gone(Card card) => _gone[card.Ordinal];
    public bool Unseen(Card card) => !_gone[card.Ordinal] && !_mine[card.Ordinal];
    public bool IsVoid(Seat seat, Suit suit) => _void[(int)seat, (int)suit];
    public int UnseenOf(Suit suit) => _unseenOf[(int)suit];

    /// <summary>
    /// Counts unseen cards after this one in its suit's block. For example, ordinal 15 scans 16 to
    /// 25.
    /// </summary>
    public int UnseenAbove(Card card)
    {
        var count = 0;
        for (var i = card.Ordinal + 1; i < ((int)card.Suit + 1) * 13; i++)
            if (!_gone[i] && !_mine[i]) count++;
        return count;
    }

    public bool IsBoss(Card card) => UnseenAbove(card) == 0;

    public bool MayHold(Seat seat, Suit suit)
        => !IsVoid(seat, suit) && View.CardsLeft[(int)seat] > 0 && UnseenOf(suit) > 0;

    public bool MayTrump(Seat seat, Suit led)
        => Trump is { } trump && led != trump && IsVoid(seat, led) && MayHold(seat, trump);

    /// <summary>
    /// Returns the seats after Me that still act. With one card already on the trick, i runs over 2
    /// and 3, giving two seats.
    /// </summary>
    public IReadOnlyList<Seat> StillToPlay()
    {
        var result = new List<Seat>();
        var seat = Seats.Next(View.Me, View.Direction);
        for (var i = View.Trick.Count + 1; i < 4; i++)
        {
            result.Add(seat);
            seat = Seats.Next(seat, View.Direction);
        }
        return result;
    }

    public IEnumerable<Seat> OpponentsToCome()
        => StillToPlay().Where(seat => Seats.TeamOf(seat) != Seats.TeamOf(View.Me));

    /// <summary>
    /// False as soon as an opponent still to act may beat the card. For a trump, that is an
    /// opponent that may hold trump, or may ruff a side lead, while a higher trump is unseen.
    /// Otherwise, a higher unseen card it may hold, or any chance to ruff, is enough.
    /// </summary>
    public bool Holds(Card card, Suit led)
    {
        var trump = Trump;
        foreach (var seat in OpponentsToCome())
        {
            if (trump is { } t && card.Suit == t)
            {
                var ABid = led == t ? MayHold(seat, t) : MayTrump(seat, led);
                if (UnseenAbove(card) > 0 && ABid) return false;
            }
            else
            {
                if (UnseenAbove(card) > 0 && MayHold(seat, card.Suit)) return false;
                if (MayTrump(seat, led)) return false;
            }
        }
        return true;
    }
}
