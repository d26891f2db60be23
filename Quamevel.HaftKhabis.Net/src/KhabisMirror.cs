using Quamevel.Cards;
using Quamevel.HaftKhabis.Core;

namespace Quamevel.HaftKhabis.Net;

/// <summary>
/// What one chair knows of the table and the game being played, kept by
/// reading what it is told and dealing nothing.
///
/// A chair is told its own cards and no one else's. To play its seat it
/// keeps what it has heard: from "khand" its own cards, from "kdrew" and
/// "kgot" what was drawn, from "kplay" the counts and the top of the pile.
/// </summary>
public sealed class KhabisMirror
{
    public KhabisRules Rules { get; private set; } = KhabisRules.House;
    public int Me { get; private set; } = -1;
    public int MyChair { get; private set; } = -1;

    /// <summary>The chair that dealt the hand in play.</summary>
    public int Dealer { get; private set; }
    public int Starter => Rules.Next(Dealer, 1);
    public int Turn { get; private set; } = -1;
    public int Direction { get; private set; } = 1;

    /// <summary>What dress a chair wears. Everybody's until a "kdress" names another.</summary>
    public KhabisDress DressOf(int seat) =>
        seat >= 0 && seat < _dress.Length ? _dress[seat] : KhabisDress.Everybodys;

    private KhabisDress[] _dress = [];

    /// <summary>What a chair's face is, or null while its portrait has not been seen.</summary>
    public string? FaceOf(int seat) =>
        seat >= 0 && seat < _faces.Length && _faces[seat].Length > 0 ? _faces[seat] : null;

    private string[] _faces = [];

    /// <summary>The server's clock for the chair to move, as the last "kturn" gave it.</summary>
    public int Clock { get; private set; }

    /// <summary>The number of the hand in play, from its "kdeal".</summary>
    public int HandNumber { get; private set; }

    /// <summary>The card on the pile, the suit it stands for and the count owed on it.</summary>
    public PileTop Top { get; private set; }

    /// <summary>Cards from neither hand and not under the pile. Exact, since every deal and draw is said.</summary>
    public int Stock { get; private set; }

    /// <summary>
    /// The card this chair drew on its own turn, if it has drawn and has
    /// not answered yet. Set when <c>kgot</c> names exactly one card and
    /// this chair is the one that drew, cleared when a "kplay" or "kpass"
    /// comes past.
    /// </summary>
    public Card? Drawn { get; private set; }

    /// <summary>This chair's own cards.</summary>
    public IReadOnlyList<Card> Hand => _hand;

    /// <summary>The cards on the pile, the top one last.</summary>
    public IReadOnlyList<Card> Pile => _pile;

    /// <summary>How many cards a chair holds, or 0 for a chair the game does not have.</summary>
    public int Count(int seat) =>
        seat >= 0 && seat < _counts.Length ? _counts[seat] : 0;

    /// <summary>How many hands a chair has won, or 0 for a chair the game does not have.</summary>
    public int Wins(int seat) =>
        seat >= 0 && seat < _wins.Length ? _wins[seat] : 0;

    /// <summary>Chairs owing a draw.</summary>
    public IReadOnlyCollection<int> Owing => _owes;

    /// <summary>true from a "kfalse" against this chair until its next turn or the next deal.</summary>
    public bool TakBlocked { get; private set; }

    private readonly List<Card> _hand = new();
    private readonly List<Card> _pile = new();
    private readonly List<HandResult> _results = new();
    private int[] _counts = [];
    private int[] _wins = [];
    private bool[][] _lacks = [];

    /// <summary>Chairs owing a draw.</summary>
    private readonly HashSet<int> _owes = new();

    /// <summary>The shuffle's flips, in order, dealt by the server.</summary>
    public IReadOnlyList<(int Seat, Card Flip)> DrawFlips { get; private set; } = [];

    /// <summary>The seating order, as the last "korder" gave it.</summary>
    public IReadOnlyList<int> Order { get; private set; } = [];
    public string[] Names { get; private set; } = [];

    /// <summary>Which chairs have left the game, and which sit out.</summary>
    public bool[] Gone { get; private set; } = [];
    public bool[] SatOut { get; private set; } = [];
    public HandResult? LastHand { get; private set; }
    public IReadOnlyList<HandResult> Results => _results;

    /// <summary>true from a hand's "kover" until the next deal is heard.</summary>
    public bool HandOver { get; private set; }

    /// <summary>The chair that has won the game, or null while it runs on.</summary>
    public int? Winner { get; private set; }

    /// <summary>true once a seat and a game have been heard.</summary>
    public bool Started => Me >= 0 && HandNumber > 0;

    /// <summary>true between a handshake's "kcatchup" and its "kcaughtup".</summary>
    public bool CatchingUp { get; private set; }

    /// <summary>
    /// The first contradiction heard, or null. It is set, once, when a
    /// "kseal" does not keep the seal before it for the same hand, when a
    /// hand is dealt with no seal for it, or when a hand's numbers do not
    /// keep its seal or do not deal what was heard.
    /// </summary>
    public string? Doubt { get; private set; }

    /// <summary>The fingerprints sealed before a hand, and the hand they seal.</summary>
    private string[]? _sealed;
    private int _sealedHand;

    private int _handDealer;
    private Card? _dealtUp;
    private Card[]? _dealtMine;
    private bool _dealtNext;

    private void Reset()
    {
        _sealed = null;
        _sealedHand = 0;
        _dealtUp = null;
        _dealtMine = null;
        _dealtNext = false;
        _hand.Clear();
        _pile.Clear();
        _owes.Clear();
        _results.Clear();
        Me = -1;
        HandNumber = 0;
        Turn = -1;
        Winner = null;
        LastHand = null;
        HandOver = false;
        Drawn = null;
    }

    /// <param name="line">A server line.</param>
    /// <returns>false on a line it does not know.</returns>
    public bool Hear(string line)
    {
        var words = KhabisLines.Words(line);
        if (words.Length == 0) return false;

        // A stroke of play or refusal ends the wait for this chair's dealt cards.
        if (words[0] is "kplay" or "kdrew" or "kpass")
            _dealtNext = false;

        switch (words[0])
        {
            case "kcatchup":
                // A handshake with a game behind it: what was known is
                // dropped and the game is written back from here.
                Reset();
                // Until "kcaughtup", the bot player does not answer turns.
                CatchingUp = true;
                return true;
            case "kcaughtup":
                CatchingUp = false;
                return true;
            // A missing count or one that is not a number falls to the default and makes Hear
            // return false.
            case "kchair" when words.Length == 2 && KhabisLines.Int(words[1], out var chairs):
                // The seat the server published for this chair.
                MyChair = chairs;
                return true;
            case "kgame" when words.Length == 3
                    && KhabisLines.Int(words[1], out var n) && KhabisLines.Int(words[2], out var need):
                // The game's terms: how many play and how many hands win.
                Rules = KhabisRules.House with { Players = n, HandsToWin = need };
                // Every per-seat array is remade at this size, so any counts, wins, dresses, faces
                // and departures heard earlier are dropped.
                _counts = new int[n];
                _wins = new int[n];
                // Four flags per seat, one for each suit, indexed by the suit's numeric value.
                _lacks = Enumerable.Range(0, n).Select(_ => new bool[4]).ToArray();
                _dress = Enumerable.Repeat(KhabisDress.Everybodys, n).ToArray();
                _faces = Enumerable.Repeat(string.Empty, n).ToArray();
                Gone = new bool[n];
                SatOut = new bool[n];
                return true;

            case "kdraw":
                // The flips, a seat and a card each.
                DrawFlips = ParseDraws(words.Skip(1));
                return true;
            // The order is taken only when it names exactly one chair per seat of the game; a word
            // that is not a number becomes -1.
            case "korder" when words.Length - 1 == _counts.Length:
                // Which chairs sit in which order.
                Order = words.Skip(1).Select(word => KhabisLines.Int(word, out var chair) ? chair : -1).ToArray();
                return true;
            case "kseat" when words.Length == 2 && KhabisLines.Int(words[1], out var chair):
                Me = chair;
                return true;
            case "knames":
                // The players' names, in chair order, each packed into one word.
                Names = words.Skip(1).Select(KhabisLines.Unpack).ToArray();
                return true;
            case "kdress" when KhabisLines.IsDress(line, out var dressChair, out var dress)
                        && dressChair >= 0 && dressChair < _dress.Length:
                _dress[dressChair] = dress;
                return true;
            case "kface" when KhabisLines.IsFace(line, out var faceChair, out var face)
                        && faceChair >= 0 && faceChair < _faces.Length:
                _faces[faceChair] = face;
                return true;
            case "kseal" when words.Length >= 2 && KhabisLines.Int(words[1], out var sealedHand):
                // A hand's fingerprints, sent before it is dealt. A second,
                // different seal for the same hand is a contradiction.
                var differs = _sealed is not null
                    && _sealedHand == sealedHand
                    && !_sealed.SequenceEqual(words.Skip(2));
                if (differs)
                    Doubt ??= $"hand {sealedHand} was sealed twice";
                _sealed = words.Skip(2).ToArray();
                _sealedHand = sealedHand;
                return true;
            case "kdeal" when words.Length == 4
                    && KhabisLines.Int(words[1], out var handNumber)
                    && KhabisLines.Int(words[2], out var dealer)
                    && Card.TryParse(words[3], out var up):
                // Which hand, who dealt it and the card turned up. The deal
                // must have had a seal before it.
                var sealHeld = _sealed is not null && _sealedHand == handNumber;
                if (!sealHeld)
                    Doubt ??= $"hand {handNumber} was dealt with no seal before it";
                _handDealer = dealer;
                _dealtUp = up;
                _dealtMine = null;
                _dealtNext = true;

                HandNumber = handNumber;
                Dealer = dealer;
                HandOver = false;
                LastHand = null;
                Direction = 1;
                Drawn = null;
                _said = false;
                TakBlocked = false;
                _owes.Clear();
                _turnsInHand = 0;
                _pile.Clear();
                _pile.Add(up);
                Top = new PileTop(up, up.Suit, 0);
                for (var seat = 0; seat < _counts.Length; seat++)
                    _counts[seat] = Rules.HandSize;
                foreach (var lacks in _lacks)
                    Array.Clear(lacks);
                // With a 52-card deck, each seat's hand dealt and one card turned up; for example,
                // four players with a hand size of 7 leave 52 - 28 - 1 = 23 in the stock.
                Stock = 52 - Rules.HandSize * Rules.Players - 1;
                return true;

            case "kret":
                // Heard, not acted on.
                return true;
            case "khand":
                if (!KhabisLines.TryCards(words.Skip(1), out var cards))
                    return false;
                // The first cards after a deal are kept as what this chair was dealt.
                if (_dealtNext)
                {
                    _dealtMine = cards;
                    _dealtNext = false;
                }
                _hand.Clear();
                _hand.AddRange(cards);
                if (Me >= 0 && Me < _counts.Length)
                    _counts[Me] = cards.Length;
                return true;

            case "kturn" when words.Length == 3
                    && KhabisLines.Int(words[1], out var turnSeat)
                    && KhabisLines.Int(words[2], out var clock):
                // A turn coming to this chair from another's lifts its block.
                if (turnSeat == Me && Turn != Me)
                    TakBlocked = false;
                Turn = turnSeat;
                Clock = clock;
                return true;

            case "kplay" when words.Length is 3 or 4
                    && KhabisLines.Int(words[1], out var playedSeat)
                    && Card.TryParse(words[2], out var played):
                // The fourth word, when there is one, is the suit the card was named as.
                Suit? named = words.Length == 4 && KhabisLines.TrySuit(words[3], out var suit) ? suit : null;
                Played(playedSeat, played, named);
                return true;

            case "kdrew" when words.Length == 5
                    && KhabisLines.Int(words[1], out var drawer)
                    && KhabisLines.Int(words[2], out var taken):
                // Who drew, how many, whether the pile was shuffled back into
                // the stock, and whether the draw passed.
                _drewSeat = drawer;
                // Whether the draw was owed is read before the top is changed below, since the
                // top's owed count is zeroed afterwards.
                var wasOwed = Top.Owed > 0;
                _drewOwed = wasOwed;
                _drewPassed = words[4] == "1";
                if (words[3] == "1")
                    Reshuffle();
                Stock = Math.Max(0, Stock - taken);
                if (drawer >= 0 && drawer < _counts.Length)
                    _counts[drawer] += taken;
                // Taking what was owed stops the owing.
                if (wasOwed)
                {
                    Top = Top with { Owed = 0 };
                    if (drawer >= 0 && drawer < _lacks.Length)
                        Array.Clear(_lacks[drawer]);
                }
                else if (Rules.DrawOnlyWhenStuck && drawer >= 0 && drawer < _lacks.Length)
                {
                    // A seat that draws only when stuck lacks the suit on the pile.
                    _lacks[drawer][(int)Top.Suit] = true;
                }
                // Holding more than two cards again undoes an earlier declaration.
                if (drawer == Me && _counts[drawer] > 2)
                    _said = false;
                return true;

            case "kgot" when KhabisLines.TryCards(words.Skip(1), out var drew):
                // What the chair that drew came back with. A single card this
                // chair drew of its own accord is offered to be played.
                _hand.AddRange(drew);
                // A drawn card is offered only when this chair drew one card of its own accord:
                // not owed, not passed, and exactly one.
                Drawn = _drewSeat == Me && _drewOwed is false && !_drewPassed && drew.Length == 1
                    ? drew[0]
                    : null;
                // Resetting to -1 means a "kgot" with no "kdrew" before it is never taken as this
                // chair's own draw.
                _drewSeat = -1;
                return true;

            case "kpass":
                Drawn = null;
                return true;

            case "kowes" when words.Length == 3
                    && KhabisLines.Int(words[1], out var owed):
                _owes.Add(owed);
                return true;
            case "ktak" when words.Length == 2
                    && KhabisLines.Int(words[1], out var withdrew):
                // Said by this chair when it owed nothing, it is a declaration.
                if (!_owes.Remove(withdrew) && withdrew == Me)
                    _said = true;
                return true;

            case "kfine" or "kfalse" when words.Length == 4
                    && KhabisLines.Int(words[1], out var taker)
                    && KhabisLines.Int(words[2], out var count):
                if (words[3] == "1")
                    Reshuffle();
                Stock = Math.Max(0, Stock - count);
                if (taker >= 0 && taker < _counts.Length)
                    _counts[taker] += count;
                if (taker >= 0 && taker < _lacks.Length)
                    Array.Clear(_lacks[taker]);
                _owes.Remove(taker);
                // A "kfalse" against this chair blocks it until its next turn.
                if (words[0] == "kfalse" && taker == Me)
                    TakBlocked = true;
                if (taker == Me && _counts[taker] > 2)
                    _said = false;
                _drewSeat = -1;
                return true;

            case "kover" when words.Length >= 3
                    && KhabisLines.Int(words[1], out var overHand)
                    && KhabisLines.Int(words[2], out var winner):
                // The score follows, a number per word.
                var scores = words.Skip(3).Select(word => KhabisLines.Int(word, out var score) ? score : 0).ToArray();
                if (winner >= 0 && winner < _wins.Length)
                    _wins[winner]++;
                // The hand's dealer is taken from the last "kdeal", and turns are counted from
                // every play since that deal.
                LastHand = new HandResult(overHand, Dealer, winner, scores, _turnsInHand, 0);
                _results.Add(LastHand);
                HandOver = true;
                _owes.Clear();
                Drawn = null;
                return true;

            case "kopen" when words.Length >= 2 && KhabisLines.Int(words[1], out var openedHand):
                // A hand's numbers, checked against the seal sent before it.
                CheckTheDeal(openedHand, words.Skip(2).ToArray());
                return true;

            case "kend" when words.Length >= 2 && KhabisLines.Int(words[1], out var ending):
                Winner = ending;
                // The words after the winner are each chair's wins.
                for (var seat = 0; seat + 2 < words.Length && seat < _wins.Length; seat++)
                    if (KhabisLines.Int(words[seat + 2], out var won))
                        _wins[seat] = won;
                return true;

            case "kgone" when words.Length == 2 && KhabisLines.Int(words[1], out var left)
                    && left >= 0 && left < Gone.Length:
                Gone[left] = true;
                return true;
            case "kback" when words.Length == 2 && KhabisLines.Int(words[1], out var back)
                    && back >= 0 && back < Gone.Length:
                Gone[back] = false;
                return true;
            case "ksitout" when words.Length == 2 && KhabisLines.Int(words[1], out var out_)
                    && out_ >= 0 && out_ < SatOut.Length:
                SatOut[out_] = true;
                return true;
            case "ksatin" when words.Length == 2 && KhabisLines.Int(words[1], out var in_)
                    && in_ >= 0 && in_ < SatOut.Length:
                SatOut[in_] = false;
                return true;

            // Known, and nothing to keep.
            case "kno" or "kthrew" or "kfarr":
                return true;

            case "ksaid":
                return true;

            default:
                return false;
        }

        static IReadOnlyList<(int Seat, Card Flip)> ParseDraws(IEnumerable<string> words)
        {
            var list = new List<(int, Card)>();
            var w = words.ToArray();
            // Words are read in pairs of seat and card; an odd word at the end is dropped, and a
            // pair that does not parse is skipped.
            for (var i = 0; i + 1 < w.Length; i += 2)
                if (KhabisLines.Int(w[i], out var seat) && Card.TryParse(w[i + 1], out var flip))
                    list.Add((seat, flip));
            return list;
        }
    }

    private void Played(int seat, Card card, Suit? names)
    {
        _turnsInHand++;
        // Only this chair's own cards are known, so only its hand loses the card; other seats just
        // lose one from their count.
        if (seat == Me) _hand.Remove(card);
        if (seat >= 0 && seat < _counts.Length)
            _counts[seat] = Math.Max(0, _counts[seat] - 1);
        if (seat >= 0 && seat < _lacks.Length)
            _lacks[seat][(int)card.Suit] = false;
        _pile.Add(card);
        Drawn = null;

        // A seven adds the rules' draw to what is owed; a ten turns the direction. Neither applies
        // to the last card, which ends the hand, as the game has it.
        var last = seat >= 0 && seat < _counts.Length && _counts[seat] == 0;
        var owed = Top.Owed;
        if (card.Rank == Rank.Seven && Rules.SevenDraws > 0 && !last)
            owed += Rules.SevenDraws;
        // A named suit stands in for the card's own suit on the pile.
        Top = new PileTop(card, names ?? card.Suit, owed);

        if (card.Rank == Rank.Ten && Rules.TenReverses && !last)
            Direction = -Direction;
    }

    private void Reshuffle()
    {
        // A pile of one card, or none, has nothing under the top to give back.
        if (_pile.Count <= 1) return;
        // Every card under the top goes back to the stock and the top stays; for example, a pile
        // of 9 adds 8 to the stock and leaves 1 on the pile.
        Stock += _pile.Count - 1;
        var top = _pile[^1];
        _pile.Clear();
        _pile.Add(top);
    }

    /// <summary>
    /// The strokes this chair may make; empty when it is not this chair's
    /// turn or the hand or the game is over.
    /// </summary>
    public IReadOnlyList<Move> Legal() =>
        Me >= 0 && !HandOver && Winner is null && Turn == Me
            ? Quamevel.HaftKhabis.Core.Plays.Moves(_hand, Top, Drawn, Rules)
            : Array.Empty<Move>();

    /// <summary>
    /// Checks the dealing of a hand against the seal sent before it: the
    /// numbers must keep the fingerprints, and the game they seed must turn
    /// up the card heard and deal this chair the cards it was given.
    /// </summary>
    private void CheckTheDeal(int hand, string[] numbers)
    {
        if (_sealed is null || _sealedHand != hand)
        {
            Doubt ??= $"hand {hand}'s numbers came with no seal for them";
            return;
        }
        // The counts of numbers and fingerprints must both equal the number of players before they
        // are compared pair by pair.
        if (numbers.Length != Rules.Players || _sealed.Length != Rules.Players)
            Doubt ??= $"hand {hand}'s numbers do not keep the fingerprints sealed before it";
        else if (!numbers.Zip(_sealed).All(pair => Ritual.Keeps(pair.Second, pair.First)))
            Doubt ??= $"hand {hand}'s numbers do not keep the fingerprints sealed before it";
        else
        {
            KhabisGame game;
            // The game is dealt again from the revealed numbers by the dealer heard in the
            // "kdeal", so its turned-up card and this chair's cards can be compared with what was
            // heard.
            try { game = new KhabisGame(Rules, new SeededRandom(Ritual.Seed(numbers)), _handDealer); }
            catch (KhabisRuleException)
            {
                Doubt ??= $"hand {hand} cannot be dealt again from what was said";
                return;
            }

            if (_dealtUp is { } up && game.Top.Card != up)
                Doubt ??= $"hand {hand} did not start the pile on the card its numbers turn up";

            // The comparison is as sets, so the order of the cards in the hand does not matter.
            if (_dealtMine is { } mine && Me >= 0 && Me < Rules.Players
                && !game.Hand(Me).ToHashSet().SetEquals(mine))
                Doubt ??= $"hand {hand}: this chair was given cards its numbers do not deal it";
        }
    }

    /// <summary>The table as this chair sees it.</summary>
    public SeatView View() => new(
        Seat: Me,
        Rules: Rules,
        Hand: _hand.ToArray(),
        Top: Top,
        Drawn: Turn == Me ? Drawn : null,
        Pile: _pile.ToArray(),
        HandCounts: _counts.ToArray(),
        Stock: Stock,
        Dealer: Dealer,
        Turn: Turn,
        Direction: Direction,
        Wins: _wins.ToArray(),
        SaidTak: _said,
        OwesTak: _owes.ToArray(),
        Lacks: _lacks.Select(suits => suits.ToArray()).ToArray(),
        HandOver: HandOver,
        TakBlocked: TakBlocked);
    private bool _drewOwed, _drewPassed;

    private bool _said;

    private int _turnsInHand;

    private int _drewSeat = -1;
}
