using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

/// <summary>
/// Queues the answers computer players owe to taunts: each answer waits a number of seconds and is
/// handed out by Due. Every use of the queue and the per-hand store is under one lock.
/// </summary>
public sealed class Tempers
{
    private const double AvengerFrom = 2.0, AvengerTo = 3.5;
    private const double PartnerFrom = 1.2, PartnerTo = 2.2;
    public const int Patience = 3;
    private const double VolleyAfter = 1.0, VolleyGap = 0.45;
    /// <summary>Most owed at once per bot, no matter which kind.</summary>
    public const int MostOwed = 6;

    private readonly string[] _kind;
    private readonly Random _dice;
    private readonly object _lock = new();
    /// <summary>
    /// Left is the seconds still to wait; Whose is the taunt name to throw back.
    /// </summary>
    private readonly List<(double Left, Seat Bot, string Whose, Seat Thrower)> _owed = new();
    private readonly Dictionary<(Seat Bot, Seat Thrower), List<string>> _held = new();
    /// <summary>
    /// Minus one so the first hand seen always counts as a new hand and clears what was held.
    /// </summary>
    private int _hand = -1;

    /// <summary>kind is what a partner throws asking, and is the whole of a Partner's repertoire.</summary>
    public Tempers(IEnumerable<string>? kind = null, Random? dice = null)
    {
        _kind = (kind ?? ThrowLines.All.Where(t => t.Family is ThrowLines.Family.Offering or ThrowLines.Family.Fall or ThrowLines.Family.Shower).Select(t => t.Name)).ToArray();
        if (_kind.Length == 0) throw new ArgumentException("a partner needs something kind to throw", nameof(kind));
        _dice = dice ?? new Random();
    }

    /// <summary>Which temper a bot is answerable with when it is the other one that threw.</summary>
    public static Temper? Of(Seat bot, Seat thrower) => bot == thrower ? null : (Temper?)(bot == Seats.Partner(thrower) ? Temper.Partner : ((int)bot == ((int)thrower + 1) % 4 ? Temper.Avenger : Temper.Patient));

    /// <summary>One of the other three bots has just thrown.</summary>
    public void Hit(Seat bot, Seat thrower, string thing, int hand)
    {
        var they = Of(bot, thrower);
        if (they is not { } temper) return;
        lock (_lock)
        {
            Forgive(hand);
            // The cap of six counts everything owed by this bot, whatever its temper.
            if (_owed.Count(owed => owed.Bot == bot) >= MostOwed) return;
            switch (temper)
            {
                case Temper.Avenger:
                    _owed.Add((Between(AvengerFrom, AvengerTo), bot, thing, thrower));
                    break;
                case Temper.Partner:
                    // A Partner does not echo the taunt; it throws a random kind one after 1.2 to
                    // 2.2 seconds.
                    _owed.Add((Between(PartnerFrom, PartnerTo), bot, _kind[_dice.Next(_kind.Length)], thrower));
                    break;
                case Temper.Patient:
                    if (!_held.TryGetValue((bot, thrower), out var seen)) _held[(bot, thrower)] = seen = new List<string>();
                    seen.Add(thing);
                    if (seen.Count < Patience) break;
                    // Three held taunts come back in the order taken, at 1.0, 1.45 and 1.9
                    // seconds. This can go past the cap of six, since the cap is checked only
                    // before holding.
                    for (var n = 0; n < seen.Count; n++) _owed.Add((VolleyAfter + n * VolleyGap, bot, seen[n], thrower));
                    seen.Clear();
                    break;
            }
        }
    }

    // What is spoken now, and what moved from waiting to being what
    // it will say. Drained here rather than by a timer.
    public List<(Seat Bot, string Whose, Seat Thrower)> Due(double seconds, int hand)
    {
        var due = new List<(Seat Bot, string Whose, Seat Thrower)>();
        lock (_lock)
        {
            Forgive(hand);
            // The index steps back after a removal so the next entry is not skipped.
            for (var at = 0; at < _owed.Count; at++)
            {
                var (left, bot, whose, thrower) = _owed[at];
                left -= seconds;
                if (left > 0) { _owed[at] = (left, bot, whose, thrower); continue; }
                due.Add((bot, whose, thrower));
                _owed.RemoveAt(at--);
            }
        }
        return due;
    }

    /// <summary>
    /// A new hand drops what Patient bots were holding, but answers already owed stay owed.
    /// </summary>
    private void Forgive(int hand)
    {
        if (hand == _hand) return;
        _hand = hand;
        _held.Clear();
    }

    private double Between(double from, double to) => from + _dice.NextDouble() * (to - from);
}
