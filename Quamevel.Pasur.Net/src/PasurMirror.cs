using Quamevel.Cards;
using Quamevel.Pasur.Core;

namespace Quamevel.Pasur.Net;

/// <summary>
/// What one seat knows of a Pasur table, rebuilt only from the lines the host says
/// (<see cref="PasurLines"/>); it deals nothing and decides nothing.
///
/// A seat is told its own hand and no one else's. From "pdeal" it lays the floor, from
/// "pplay" it moves the floor into the taker's packet, counts the surs and the hands, and
/// deals the next hands or counts the round when every hand is empty, as the game does.
/// </summary>
public sealed class PasurMirror
{
    public PasurRules Rules { get; private set; } = PasurRules.House;
    public int Me { get; private set; } = -1;

    /// <summary>The seat that deals the round in play.</summary>
    public int Dealer { get; private set; }

    /// <summary>Who opens the whole game: the seat after the first dealer.</summary>
    public int Opener => Rules.Next(_firstDealer);

    /// <summary>The draw for the opener, once "pdraw" has been heard.</summary>
    public PasurDraw Draw { get; private set; }

    public int Turn { get; private set; } = -1;

    /// <summary>The round in play, from its "pdeal".</summary>
    public int Round { get; private set; }

    /// <summary>Which of this round's deals is out, from 1.</summary>
    public int DealNumber { get; private set; }

    /// <summary>How many cards are still in the pack.</summary>
    public int Stock { get; private set; }

    /// <summary>true from the round's last card until the next deal is heard.</summary>
    public bool RoundOver { get; private set; }

    /// <summary>The seat that has won the game, or null while it runs on.</summary>
    public int? Winner { get; private set; }

    public IReadOnlyList<Card> Hand => _hand;

    /// <summary>The face-up ground, in the order the cards met it.</summary>
    public IReadOnlyList<Card> Floor => _floor;

    public IReadOnlyList<Card> Taken(int side) => _taken[side];
    public int Surs(int side) => _surs[side];
    public int Score(int side) => _score[side];

    /// <summary>The rounds counted, in order.</summary>
    public IReadOnlyList<RoundResult> Rounds => _rounds;

    /// <summary>The round just counted, until the next deal.</summary>
    public RoundResult? LastRound { get; private set; }

    /// <summary>The last move heard: who made it, the move, and whether it made a sur.</summary>
    public (int Seat, Move Move, bool Sur)? LastPlay { get; private set; }

    public string[] Names { get; private set; } = [];

    /// <summary>Which seats have no one at them, and which sit out.</summary>
    public bool[] Gone { get; private set; } = [];
    public bool[] SatOut { get; private set; } = [];

    /// <summary>What dress a seat wears. Everybody's until a "pdress" names another.</summary>
    public PasurDress DressOf(int seat) =>
        seat >= 0 && seat < _dress.Length ? _dress[seat] : PasurDress.Everybodys;

    /// <summary>What a seat's face is, or null while its portrait has not been heard.</summary>
    public string? FaceOf(int seat) =>
        seat >= 0 && seat < _faces.Length && _faces[seat].Length > 0 ? _faces[seat] : null;

    /// <summary>true once a seat and a deal have been heard.</summary>
    public bool Started => Me >= 0 && Round > 0;

    /// <summary>true between "pcatchup" and "pcaughtup".</summary>
    public bool CatchingUp { get; private set; }

    public bool MyTurn => Started && !RoundOver && Winner is null && Turn == Me;

    /// <summary>
    /// The first contradiction heard, or null: a round dealt with no seal before it, or a round
    /// whose numbers do not keep its seal or do not deal the floor and the hand heard.
    /// </summary>
    public string? Doubt { get; private set; }

    private readonly List<Card> _hand = new();
    private readonly List<Card> _floor = new();
    private readonly List<RoundResult> _rounds = new();
    private List<Card>[] _taken = [new(), new()];
    private int[] _surs = new int[2];
    private int[] _score = new int[2];
    private int[] _counts = [];
    private PasurDress[] _dress = [];
    private string[] _faces = [];
    private int _firstDealer;
    private int? _lastTaker;

    private string[]? _sealed;
    private int _sealedRound;
    private int _dealtBy;
    private Card[]? _dealtFloor;
    private Card[]? _dealtMine;
    private bool _dealtNext;

    private bool LastDeal => Stock == 0;

    /// <param name="line">A host line.</param>
    /// <returns>false on a line it does not know.</returns>
    public bool Take(string line)
    {
        var words = PasurLines.Words(line);
        if (words.Length == 0) return false;

        switch (words[0])
        {
            case "pcatchup":
                // A game behind the handshake: what was known is dropped and written back from
                // what follows.
                Reset();
                CatchingUp = true;
                return true;
            case PasurLines.CaughtUp:
                CatchingUp = false;
                return true;
            case "pgame" when words.Length == 4 && PasurLines.Int(words[1], out var players)
                    && PasurLines.Int(words[2], out var target) && PasurLines.Int(words[3], out var dealer):
                Rules = PasurRules.House with { Players = players, Target = target };
                Dealer = _firstDealer = dealer;
                _counts = new int[players];
                _dress = Enumerable.Repeat(PasurDress.Everybodys, players).ToArray();
                _faces = Enumerable.Repeat(string.Empty, players).ToArray();
                Gone = new bool[players];
                SatOut = new bool[players];
                return true;
            case "pdraw" when PasurLines.TryDraw(words[1..], Rules.Players, out var draw):
                Draw = draw;
                return true;
            case "pnames":
                Names = words.Skip(1).Select(PasurLines.Unpack).ToArray();
                return true;
            case "pseat" when words.Length == 2 && PasurLines.Int(words[1], out var seat):
                Me = seat;
                return true;
            case "pdress" when PasurLines.IsDress(line, out var dressed, out var dress)
                    && dressed >= 0 && dressed < _dress.Length:
                _dress[dressed] = dress;
                return true;
            case "pface" when PasurLines.IsFace(line, out var faced, out var face)
                    && faced >= 0 && faced < _faces.Length:
                _faces[faced] = face;
                return true;
            case "pseal" when words.Length >= 2 && PasurLines.Int(words[1], out var sealedRound):
                if (_sealed is not null && _sealedRound == sealedRound && !_sealed.SequenceEqual(words.Skip(2)))
                    Doubt ??= $"round {sealedRound} was sealed twice";
                _sealed = words.Skip(2).ToArray();
                _sealedRound = sealedRound;
                return true;
            case "pdeal" when words.Length >= 3 && PasurLines.Int(words[1], out var round)
                    && PasurLines.Int(words[2], out var by) && PasurLines.TryCards(words.Skip(3), out var floor):
                if (_sealed is null || _sealedRound != round)
                    Doubt ??= $"round {round} was dealt with no seal before it";
                Deal(round, by, floor);
                return true;
            case "pjack":
                // The jacks went back into the pack, which the stock count already holds.
                return true;
            case "phand" when PasurLines.TryCards(words.Skip(1), out var cards):
                // The first hand after a deal is kept as what this seat was dealt.
                if (_dealtNext)
                {
                    _dealtMine = cards;
                    _dealtNext = false;
                }
                _hand.Clear();
                _hand.AddRange(cards);
                if (Me >= 0 && Me < _counts.Length) _counts[Me] = cards.Length;
                return true;
            case "pturn" when words.Length == 3 && PasurLines.Int(words[1], out var turn):
                Turn = turn;
                return true;
            case "pplay" when PasurLines.IsPlay(line, out var player, out var move)
                    && player >= 0 && player < _counts.Length:
                Played(player, move);
                return true;
            case "pround" when words.Length == 4 && PasurLines.Int(words[2], out var us)
                    && PasurLines.Int(words[3], out var them):
                // The host's count stands over this seat's own.
                _score[0] = us;
                _score[1] = them;
                RoundOver = true;
                return true;
            case "popen" when words.Length >= 2 && PasurLines.Int(words[1], out var opened):
                CheckTheDeal(opened, words.Skip(2).ToArray());
                return true;
            case "pover" when words.Length == 4 && PasurLines.Int(words[1], out var winner)
                    && PasurLines.Int(words[2], out var ours) && PasurLines.Int(words[3], out var theirs):
                Winner = winner;
                _score[0] = ours;
                _score[1] = theirs;
                return true;
            case "pgone" when Seat(words, Gone.Length, out var gone):
                Gone[gone] = true;
                return true;
            case "pback" when Seat(words, Gone.Length, out var back):
                Gone[back] = false;
                return true;
            case "psitout" when Seat(words, SatOut.Length, out var sitting):
                SatOut[sitting] = true;
                return true;
            case "psatin" when Seat(words, SatOut.Length, out var sat):
                SatOut[sat] = false;
                return true;
            // Known, and nothing to keep.
            case "pno" or "pthrew" or "psaid" or "pworn":
                return true;
            default:
                return false;
        }
    }

    private static bool Seat(string[] words, int seats, out int seat)
    {
        seat = -1;
        return words.Length == 2 && PasurLines.Int(words[1], out seat) && seat >= 0 && seat < seats;
    }

    private void Reset()
    {
        _sealed = null;
        _sealedRound = 0;
        _dealtFloor = null;
        _dealtMine = null;
        _dealtNext = false;
        _hand.Clear();
        _floor.Clear();
        _rounds.Clear();
        _taken = [new(), new()];
        _surs = new int[2];
        _score = new int[2];
        _lastTaker = null;
        Me = -1;
        Round = 0;
        DealNumber = 0;
        Turn = -1;
        Winner = null;
        RoundOver = false;
        LastRound = null;
        LastPlay = null;
    }

    /// <summary>A new round: the floor laid, a hand out to every seat, the packets empty.</summary>
    private void Deal(int round, int dealer, Card[] floor)
    {
        _dealtBy = dealer;
        _dealtFloor = floor;
        _dealtMine = null;
        _dealtNext = true;
        Round = round;
        Dealer = dealer;
        DealNumber = 1;
        RoundOver = false;
        LastRound = null;
        LastPlay = null;
        _lastTaker = null;
        _hand.Clear();
        _floor.Clear();
        _floor.AddRange(floor);
        foreach (var pile in _taken) pile.Clear();
        Array.Clear(_surs);
        Array.Fill(_counts, Rules.HandSize);
        // The jacks met on the floor went back into the pack, so only the floor laid and the
        // hands are out of it.
        Stock = Deck.Size - Rules.HandSize * Rules.Players - floor.Length;
        Turn = Rules.Next(dealer);
    }

    /// <summary>A move heard: the floor, the packets and the hands change as the game changes them.</summary>
    private void Played(int seat, Move move)
    {
        // Decided before the floor changes.
        var sur = Takes.MakesSur(move, _floor, Rules, LastDeal);
        if (seat == Me) _hand.Remove(move.Card);
        _counts[seat] = Math.Max(0, _counts[seat] - 1);
        if (move.Lays)
        {
            _floor.Add(move.Card);
        }
        else
        {
            var side = Rules.SideOf(seat);
            foreach (var card in move.Taken) _floor.Remove(card);
            _taken[side].AddRange(move.Taken);
            _taken[side].Add(move.Card);
            if (sur) ++_surs[side];
            _lastTaker = seat;
        }
        LastPlay = (seat, move, sur);
        Turn = Rules.Next(seat);
        if (_counts.Any(count => count > 0)) return;
        if (Stock > 0)
        {
            // The next hands are out; this seat's own comes in its "phand".
            ++DealNumber;
            Array.Fill(_counts, Rules.HandSize);
            Stock -= Rules.HandSize * Rules.Players;
            Turn = Rules.Next(Dealer);
            return;
        }

        // The round's last card: the floor goes to the last taker, or the dealer's side, and the
        // round is counted.
        var leftover = _floor.ToArray();
        _taken[Rules.SideOf(_lastTaker ?? Dealer)].AddRange(leftover);
        _floor.Clear();
        var sides = Enumerable.Range(0, Rules.Sides)
            .Select(side => SideTally.Of(side, _taken[side], _surs[side], Rules))
            .ToArray();
        foreach (var side in sides) _score[side.Side] += side.Points;
        LastRound = new RoundResult(Round, Dealer, sides, _lastTaker, leftover);
        _rounds.Add(LastRound);
        RoundOver = true;
    }

    /// <summary>
    /// Checks a round's dealing against the seal sent before it: the numbers must keep the
    /// fingerprints, and the game they seed must lay the floor heard and deal this seat the hand
    /// it was given.
    /// </summary>
    private void CheckTheDeal(int round, string[] numbers)
    {
        if (_sealed is null || _sealedRound != round)
        {
            Doubt ??= $"round {round}'s numbers came with no seal for them";
            return;
        }
        if (numbers.Length != Rules.Players || _sealed.Length != Rules.Players
            || !numbers.Zip(_sealed).All(pair => Ritual.Keeps(pair.Second, pair.First)))
        {
            Doubt ??= $"round {round}'s numbers do not keep the fingerprints sealed before it";
            return;
        }
        PasurGame game;
        try { game = new PasurGame(Rules, new SeededRandom(Ritual.Seed(numbers)), _dealtBy); }
        catch (PasurRuleException)
        {
            Doubt ??= $"round {round} cannot be dealt again from what was said";
            return;
        }
        if (_dealtFloor is { } floor && !game.OpeningFloor.SequenceEqual(floor))
            Doubt ??= $"round {round} did not lay the floor its numbers lay";
        if (_dealtMine is { } mine && Me >= 0 && Me < Rules.Players && !game.Hand(Me).ToHashSet().SetEquals(mine))
            Doubt ??= $"round {round}: this seat was given cards its numbers do not deal it";
    }

    /// <summary>The table as this seat sees it.</summary>
    public SeatView View() => new(
        Me,
        Rules,
        _hand.ToArray(),
        _floor.ToArray(),
        _counts.ToArray(),
        _taken.Select(pile => (IReadOnlyList<Card>)pile.ToArray()).ToArray(),
        _surs.ToArray(),
        _score.ToArray(),
        Stock,
        Dealer,
        Turn,
        DealNumber,
        LastDeal,
        RoundOver);
}
