/*
 * Rebuilds one chair's view of a Hokm hand and later checks whether the host ran it honestly.
 * View, Legal and the run helpers turn the mirrored state into a SeatView with the cards this
 * chair may play. Shuffled, Promise, Opened, NewHand and Played keep per-shuffle and per-hand
 * state in step as the table reports it. When a seed is revealed, Check compares each chair's
 * promised fingerprint with its opened number, rebuilds the deal from that seed and replays every
 * recorded play, collecting complaints and setting Honest. Wrong flags trouble at once, and those
 * troubles are carried into the complaints at the next Check.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

public sealed partial class Mirror
{
    /// <summary>What this chair can see, in the host's own terms.</summary>
    public SeatView View()
    {
        // With no chair yet, Me falls back to the default Seat, so the view is drawn from that
        // seat's team.
        Seat seat = Me.GetValueOrDefault();
        Team side = Seats.TeamOf(seat);
        // An empty trick reports the hakem as leader; otherwise the leader is whoever played the
        // trick's first card.
        Seat leader = _trick.Count > 0 ? _trick[0].Seat : Hakem;

        // Each list is copied with ToArray, so later changes to the mirror do not alter a view
        // already handed out.
        return new SeatView(
            Me: seat,
            Hakem: Hakem,
            Trump: Trump,
            Phase: Phase,
            Turn: Turn,
            Hand: _hand.ToArray(),
            Trick: _trick.ToArray(),
            TrickLeader: leader,
            TricksUs: _tricks[(int)side],
            TricksThem: _tricks[(int)Seats.Other(side)],
            Played: _played.ToArray(),
            Legal: Legal(),
            CardsLeft: _left.ToArray(),
            Direction: _rules.Direction,
            TricksToWinHand: _rules.TricksToWinHand,
            Middle: Middle is { } said ? said.Card : null,
            MiddleOffered: MiddleOffered && _rules.DealBatches.Count > 0 && _rules.DealBatches[0] > 2,
            MiddleLying: MiddleLying,
            EarlyOffered: EarlyOffered,
            Early: Early,
            EarlyDown: Seats.All.Where(seat => _earlyDown![(int)seat]).ToArray(),
            EarlyAgainAt: _earlyAgainAt,
            Runs: RunsOpen(),
            Run: Run,
            RunBy: RunBy,
            Call: Call,
            NarasOffered: NarasOffered);
    }

    /// <summary>
    /// Runs are offered only when this chair leads an empty trick on its own turn, with no run
    /// going, no early card and either a hokm named or a no-hokm call made.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<Card>> RunsOpen() =>
        Me is { } mine && Phase == DealPhase.Playing && Turn == mine && _trick.Count == 0
            && RunBy is null && Early is null && (Trump is not null || Call != Call.Hokm)
            ? Runs.Open(_hand, Trump, _played.Select(play => play.Card), Call)
            : Array.Empty<IReadOnlyList<Card>>();

    /// <summary>A later card of a run of our own that is still open, and nobody else's.</summary>
    public Card? MyRunNext => RunNext();

    /// <summary>
    /// Gives the first card of the current run still in hand, and only when this chair started the
    /// run and the trick is empty. Run keeps its order, so cards already played are skipped and the
    /// next one comes back.
    /// </summary>
    private Card? RunNext()
    {
        if (RunBy is not { } by || by != Me || _trick.Count > 0) return null;
        foreach (Card card in Run)
        {
            if (_hand.Contains(card)) return card;
        }

        return null;
    }

    /// <summary>
    /// Order matters: an early card forces that card, then a run's next card is forced, and only
    /// after that do the leading and following rules apply.
    /// </summary>
    private IReadOnlyList<Card> Legal()
    {
        if (Me is not { } mine || Phase != DealPhase.Playing || Turn != mine) return Array.Empty<Card>();
        if (Early is { } mark) return new[] { mark };
        if (RunNext() is { } card) return new[] { card };
        if (_trick.Count == 0) return _hand.ToArray();
        Suit led = _trick[0].Card.Suit;
        Card[] following = _hand.Where(card => card.Suit == led).ToArray();
        // Following suit is required only when the hand holds the led suit; with none of it, every
        // card in hand is legal.
        return following.Length > 0 ? following : _hand.ToArray();
    }

    /// <summary>A hand of the same table is still to come, so the cards with it are not dealt yet.</summary>
    private void Shuffled()
    {
        // Any hand still waiting for its seed is closed here and flagged before the new shuffle
        // starts.
        VoteSeconds = 0;
        Unchecked("a new hand was shuffled");
        // A finished hand resets the restart count. Otherwise each restart counts, so a fifth
        // restart of one hand makes _again 5, which is over MostAgain of 4 and is flagged.
        if (_handDone) { _again = 0; _coveredBefore = null; }
        else if (!_catchingUp && ++_again > MostAgain)
        {
            Wrong($"the shuffle was started again {_again} times in one hand");
        }
        _shuffles++;
        _promising = true;
        // Fingerprints and cover flags belong to a single shuffle, so a restart clears them and
        // each chair must promise again.
        Array.Clear(_fingerprints);
        Array.Clear(_covered);
        if (_handDone && !_catchingUp) _cameBack = false;
        _handDone = false;
    }

    /// <summary>The cards with it have been dealt, so the seats that waited have to have kept their numbers.</summary>
    private void Opened()
    {
        if (_catchingUp) return;
        // After a restart, at least one chair must be host-covered now that was not covered
        // before; otherwise the restart had no seat that explains it.
        if (_again > 0 && _coveredBefore is { } before
            && !Enumerable.Range(0, 4).Any(i => _covered[i] && !before[i]))
        {
            Wrong("the shuffle was started again and no chair it waited for was covered");
        }
        // The snapshot is the baseline the next restart of this hand is compared against.
        _coveredBefore = _covered.ToArray();
    }

    private void Unchecked(string when)
    {
        // Does nothing while catching up or when no hand is waiting to be opened; otherwise it
        // marks the hand done so the same hand is not flagged twice.
        if (_catchingUp || !_unopened) return;
        _unopened = false;
        _handDone = true;
        Wrong(when + " before the last hand was opened up: its seed was never said");
    }

    private void Wrong(string what)
    {
        // Every trouble is kept for the next Check, while complaints take each distinct text only
        // once.
        _troubles.Add(what);
        if (!_complaints.Contains(what)) _complaints.Add(what);
        Honest = false;
    }

    private void Promise(Seat seat, string fingerprint, bool byTheHost)
    {
        // A fingerprint is taken only while a shuffle is collecting promises and only once per
        // seat; a late or repeated one is noted and ignored.
        if (!_promising)
        {
            _troubles.Add($"a fingerprint was said for {seat} when nobody was promising");
            return;
        }
        if (_fingerprints[(int)seat] is not null)
        {
            _troubles.Add($"a second fingerprint was said for {seat} in the same shuffle");
            return;
        }
        _fingerprints[(int)seat] = fingerprint;
        _covered[(int)seat] = byTheHost;
    }

    private void NewHand(Seat hakem)
    {
        // The previous hakem and result are kept only when an earlier deal exists and it reached a
        // result; CheckTheHakem uses them.
        _previous = _deals == 0 || _over is not { } done ? null : (Hakem, done);
        _deals++;
        _over = null;
        _leftOver = null;
        _namedBy = null;
        _taken.Clear();
        _dealt.Clear();
        _hand.Clear();
        Array.Clear(_left);
        TahBor = null;
        _cutSaid = null;
        // The score at the deal is the base that PlayItAgain adds the hand's result to.
        _scoreAtDeal[0] = _score[0];
        _scoreAtDeal[1] = _score[1];
        Hakem = hakem;
        Turn = hakem;
        Trump = null;
        Call = Call.Hokm;
        Middle = null;
        MiddleLying = false;
        Early = null;
        Array.Clear(_earlyDown!);
        _earlyAgainAt = 0;
        EndRun();
        _runs.Clear();
        Phase = DealPhase.NamingTrump;
        Opening = false;
        LastTrick = Array.Empty<CardPlay>();
        LastTrickWinner = null;
        _trick.Clear();
        _played.Clear();
        _tricks[0]  = 0;
        _tricks[1] = 0;
        Array.Clear(_numbers);
    }

    private void EndRun()
    {
        RunBy = null;
        Run = Array.Empty<Card>();
    }

    private void Played(Seat who, Card card)
    {
        // Once the chair that cut the middle card plays a card, the middle is no longer shown as
        // lying.
        if (Middle is { } set && set.Cut == who) MiddleLying = false;
        if (_earlyDown![(int)who])
        {
            // If this chair came early with one card and the host played another for it, the
            // difference is kept for the next Check.
            if (Me == who && Early is { } mark && mark != card)
                _troubles.Add($"I came early with {mark} and the host played {card} for me");
        }
        _earlyDown[(int)who] = false;
        if (Me == who) Early = null;
        _trick.Add(new CardPlay(who, card));
        _played.Add(new CardPlay(who, card));
        // The count never goes below zero, which covers seats whose card count was never set.
        if (_left[(int)who] > 0) _left[(int)who]--;
        if (Me == who) _hand.Remove(card);
    }

    private void Check(ulong seed)
    {
        // Troubles from Wrong and Played replace the old complaints, so this check begins from
        // what went wrong since the last one.
        _complaints.Clear();
        _complaints.AddRange(_troubles);
        _troubles.Clear();

        bool checkable = true;
        for (int i = 0; i < 4; i++)
        {
            string? said = _fingerprints[i];
            string? opened = _numbers[i];
            // Every seat needs both a fingerprint and an opened number, and the fingerprint must
            // keep that number; otherwise the seed cannot be rebuilt.
            if (said is null || opened is null)
            {
                _complaints.Add($"{(Seat)i} never promised or never opened");
                checkable = false;
                continue;
            }
            if (!Ritual.Keeps(said, opened))
            {
                _complaints.Add($"{(Seat)i} opened a number that is not the one it promised");
                checkable = false;
            }
        }

        CheckMyNumber();

        if (checkable)
        {
            // Every number is known to be present here, because checkable would otherwise be
            // false.
            string[] opened = _numbers.Select(number => number!).ToArray();
            if (Ritual.Seed(opened) != seed) _complaints.Add("the seed is not the one those four numbers make");
            else CheckTheDeal(seed);
        }

        // The hand counts as opened whatever was found; Honest is true only when no complaint was
        // collected.
        _handDone = true;
        _unopened = false;
        Honest = _complaints.Count == 0;
    }

    /// <summary>
    /// One number this chair did itself is known with certainty - what it said in the first place -
    /// so a host that talked back in service of changing it is caught here even when every number
    /// in the hand still agrees.
    /// </summary>
    private void CheckMyNumber()
    {
        // Skipped when the chair came back or its promise was made for an earlier shuffle.
        if (_cameBack || _promise is not { } mine || mine.Shuffle != _shuffles) return;

        int i = (int)mine.By;
        bool covered = _covered[i];
        // A host-covered chair that came late is excused from the fingerprint test; every other
        // chair's kept fingerprint must match the number it promised.
        if (!(covered && _lateFor == _shuffles) && (_fingerprints[i] is not { } kept ||
                                                    !Ritual.Keeps(kept, mine.Number)))
        {
            _complaints.Add("the host did not keep the number I promised");
        }
        if (!covered && _numbers[i] is { } given && given != mine.Number)
        {
            _complaints.Add("the number said for my chair is not the one I sent");
        }
    }

    private void CheckTheDeal(ulong seed)
    {
        Deal dealt;
        // The first deal is replayed through a whole HokmGame, so the draw, hakem and cut come
        // from the seed as well. Later deals shuffle a fresh pack, cut it and deal from the
        // recorded hakem.
        if (_deals <= 1)
        {
            HokmGame game = new(AsSaid(), new SeededRandom(seed), null);
            CheckTheDraw(game);
            if (game.Hakem != Hakem)
            {
                _complaints.Add($"that seed makes {game.Hakem} the hakem, not {Hakem}");
                return;
            }
            if (!CheckTheCut(seed, game.Cut)) return;
            dealt = game.Deal;
        }
        else
        {
            CheckTheHakem();

            Card[] pack = Deck.Shuffled(new SeededRandom(seed));
            // The lambda replaces the captured pack with its cut form, and the new Deal then uses
            // that cut pack.
            if (!CheckTheCut(seed, cards => pack = Cutting.Cut(pack, cards))) return;

            dealt = new(AsSaid(), Hakem, pack);
        }

        // A no-hokm call is accepted only from the hakem and only at a table that offers such
        // rounds.
        if (Call != Call.Hokm && _namedBy == Hakem)
        {
            if (!NarasOffered)
            {
                _complaints.Add("a round with no hokm was called at a table that never said it plays them");
                return;
            }
            dealt.NameCall(Hakem, Call);
            CheckMyHand(dealt);
            PlayItAgain(dealt);
            return;
        }
        if (Trump is not { } named || _namedBy != Hakem)
        {
            _complaints.Add("the hakem never named a hokm");
            return;
        }
        if (Middle is { } witnessed)
        {
            // The partner's middle card must be the one the seed deals, and the hokm named must be
            // that card's suit.
            Card? card = dealt.MiddleOf(Seats.Partner(Hakem));
            if (card != witnessed.Card) _complaints.Add($"the partner's middle was {witnessed.Card}, and that seed dealt {dealt.MiddleOf(Seats.Partner(Hakem))} third");
            else if (witnessed.Card.Suit != named) _complaints.Add($"the partner's middle was {witnessed.Card}, and the hokm said was not its suit");
        }
        dealt.NameTrump(Hakem, named);
        CheckMyHand(dealt);
        PlayItAgain(dealt);
    }

    private bool CheckTheCut(ulong seed, Action<int> cut)
    {
        // Without a cut step there is nothing to check. A missing or disallowed cut stops the deal
        // check, while the other faults are recorded and checking goes on.
        if (TahBor is not { } waited) return true;
        if (waited.At is not { } cards) { _complaints.Add("the pack was held out to be cut and the cut was never said"); return false; }
        if (!Cutting.Allowed(cards)) { _complaints.Add($"a cut of {cards} cards is no cut"); return false; }

        if (waited.Said != Seats.Partner(Hakem)) _complaints.Add($"the pack was cut by {waited.Said}, who is not the hakem's partner");
        bool stepOn = waited.Left > 0;
        // When the chair let its time run out, a table cut must be 0. Otherwise the table's cut
        // must be the one the seed gives.
        if (waited.ByTheTable && stepOn && cards != 0) _complaints.Add("the table cut the pack for a chair that only let its time go");
        if (waited.ByTheTable && !stepOn && cards != Cutting.ByTheTable(seed)) _complaints.Add("the cut the table made is not the one that seed makes");
        if (!waited.ByTheTable && waited.Said == Me && _cutSaid is { } theSaid && theSaid != cards) _complaints.Add("the cut said for my chair is not the one I made");

        // A cut of 0 leaves the pack as shuffled.
        if (cards != 0) cut(cards);
        return true;
    }

    private void CheckMyHand(Deal dealt)
    {
        if (Me is not { } seat || _dealt.Count == 0) return;
        // Both hands are sorted by Ordinal, so only which cards were dealt matters, not the order
        // they came in.
        Card[] theirs = dealt.HandOf(seat).OrderBy(card => card.Ordinal).ToArray();
        Card[] said = _dealt.OrderBy(card => card.Ordinal).ToArray();
        if (!theirs.AsSpan().SequenceEqual(said)) _complaints.Add("the hand I was given is not the hand that seed deals me");
    }

    private void CheckTheHakem()
    {
        if (_previous is not { } before) return;
        // The hakem stays only when the rules allow it and the hakem's team won the last hand;
        // otherwise the seat moves to the next chair in the table's direction.
        Seat hakem = _rules.HakemKeepsWhileWinning && before.Result.Winner == Seats.TeamOf(before.Hakem)
            ? before.Hakem
            : Seats.Next(before.Hakem, _rules.Direction);
        if (Hakem != hakem) _complaints.Add($"{hakem} is the hakem after the last hand, not {Hakem}");
        if (PackHolder != before.Hakem) _complaints.Add($"the pack goes to {before.Hakem}, the last hakem, not {PackHolder}");
    }

    private void PlayItAgain(Deal dealt)
    {
        int wins = 0;
        for (int i = 0; i < _played.Count; i++)
        {
            (Seat seat, Card card) = _played[i];
            // Every recorded play is replayed in order. Runs recorded at play index i are led
            // before that play, and checking stops at the first fault.
            if (dealt.Phase != DealPhase.Playing) { _complaints.Add($"{seat} played {card} after the hand was over"); return; }
            foreach ((int, Seat By, Card[] Cards) run in _runs.Where(run => run.Item1 == i))
            {
                try { dealt.LeadRun(run.By, run.Cards); }
                catch (HokmRuleException) { _complaints.Add($"{run.By} led {string.Join(" ", run.Cards)} as a run, and it was not one"); return; }
            }
            if (seat != dealt.Turn) { _complaints.Add($"{seat} played {card} when it was {dealt.Turn}'s turn"); return; }
            if (!dealt.HandOf(seat).Contains(card)) { _complaints.Add($"{seat} played {card}, which that seed never dealt it or it had already played"); return; }
            if (!dealt.LegalMoves(seat).Contains(card)) { _complaints.Add($"{seat} played {card} and did not follow suit"); return; }
            int completed = dealt.CompletedTricks.Count;
            // Again sees the deal before the card is applied.
            Again?.Invoke(dealt, seat, card);
            dealt.Play(seat, card);
            if (dealt.CompletedTricks.Count != completed)
            {
                Seat won = dealt.CompletedTricks[^1].Winner(dealt.Trump, dealt.Call);
                // Each completed trick must match the next announced taking, in order, at the same
                // play count: with four seats the first trick ends at index 3, so its recorded
                // Trick is 4.
                if (wins >= _taken.Count || _taken[wins].Trick != i + 1 || _taken[wins].Winner != won)
                {
                    _complaints.Add($"trick {completed + 1} was {won}'s, and that is not what was said");
                    return;
                }
                wins++;
            }
        }
        // Any announced taking left unmatched means a trick was reported that no play finished.
        if (wins != _taken.Count) { _complaints.Add("a trick was said to be taken that nobody played"); return; }

        if (dealt.Result is not { } result) { _complaints.Add("the hand was said to be over before it was"); return; }
        _leftOver = Seats.All.Select(seat => dealt.HandOf(seat).ToArray()).ToArray();
        if (_over != result) _complaints.Add($"the hand came to {Lines.Over(result)}, and that is not what was said");
        else
        {
            int[] scored = { _scoreAtDeal[0], _scoreAtDeal[1] };
            // For example, 3 to 5 at the deal with team 0 winning 2 hands must give a score of 5
            // to 5.
            scored[(int)result.Winner] += result.Hands;
            if (_score[0] != scored[0] || _score[1] != scored[1])
                _complaints.Add($"the score is {scored[0]} to {scored[1]}, not {_score[0]} to {_score[1]}");
        }
    }

    /// <summary>
    /// Looks through every card played in the hand, not only the current trick.
    /// </summary>
    private bool WasPlayed(Card card) => _played.Any(play => play.Card == card);
}
