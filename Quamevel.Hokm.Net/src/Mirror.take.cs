/*
 * Mirror.Take writes one line the table sent into this chair's copy of the game: it splits the
 * line into words, switches on the first word and sets the matching state, from seat, names and
 * rules through the seed promises, the seating draw, the deal, tricks and scores, to tea, breaks,
 * call-offs and each seat's looks. When a case's guard fails to parse, matching goes on to the
 * later cases and ends in the default branch, which tries the catch-up end, seal, deck and
 * flourish lines before dropping the line. Named and Took move the phase and the turn.
 * CheckTheDraw compares a game built from a seed against the flips and pair gathered from earlier
 * "drew" and "drawn" lines, so those lines must already have been taken.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm.Net;

public sealed partial class Mirror
{
    /// <summary>One line the table told, written into this chair's copy of the game.</summary>
    public void Take(string line)
    {
        var words = Lines.Words(line);
        // A blank line, or one of only spaces, splits to no words and changes nothing.
        if (words.Length == 0) return;
        switch (words[0])
        {
            case "you" when words.Length == 2 && Lines.ReadSeat(words[1], out var me):
                Me = me;
                break;
            case "table" when words.Length == 5:
                // Words one to four are the four names in seat order, and the guard needs exactly
                // five words.
                for (int i = 0; i < 4; i++) Names[i] = words[i + 1];
                break;
            case "catchup" when Lines.IsCatchup(line, out _):
                _catchingUp = true;
                break;
            case "rule":
                // Each rule line is matched as a whole, and a later line for the same rule
                // overwrites the earlier value; a rule line matching none of these is dropped.
                if (line == Lines.NarasRule) NarasOffered = true;
                else if (line == Lines.MiddleRule) MiddleOffered = true;
                else if (line == Lines.PairsRule) PairsStand = true;
                else if (Lines.IsRoundsRule(line, out var rounds)) GameTo = rounds;
                else if (Lines.IsEarlyRule(line, out var cooldown)) { EarlyOffered = true; EarlyCooldown = cooldown; }
                break;
            case "vote":
                // A new ask clears every earlier vote; the result line sets the outcome and zeroes
                // the seconds.
                if (Lines.IsVoteAsk(line, out var seconds)) { VoteSeconds = seconds; Array.Clear(_votes); }
                else if (Lines.IsVoteOver(line, out var on)) { VotedOn = on; VoteSeconds = 0; }
                break;
            case "voted" when Lines.IsVoted(line, out var voter, out var yes):
                _votes[(int)voter] = yes;
                break;
            case "shuffle":
                Shuffled();
                break;
            case "commit" when Lines.IsCommitted(line, out var promiser, out var fingerprint, out var byTheHost):
                Promise(promiser, fingerprint, byTheHost);
                break;
            case "open":
                _promising = false;
                Opened();
                break;
            case "reveal" when words.Length == 3 && Lines.ReadSeat(words[1], out var opener):
                // Each seat's revealed number is kept as the raw word, one slot per seat.
                _numbers[(int)opener] = words[2];
                break;
            case "seed" when Lines.ReadSeed(line, out var seed):
                Check(seed);
                break;
            case "drew" when words.Length == 3 && Lines.ReadSeat(words[1], out var drawer) && Card.TryParse(words[2], out var flip):
                // Flips are appended in arrival order, and CheckTheDraw compares them as a
                // sequence, so that order has to match the seed's draw.
                _flips.Add(new CardPlay(drawer, flip));
                break;
            case "drawn" when words.Length == 3 && Lines.ReadSeat(words[1], out var drewHakem) && Lines.ReadSeat(words[2], out var drewMate):
                DrewHakem = drewHakem;
                DrewMate = drewMate;
                break;
            case "swap" when words.Length == 3 && Lines.ReadSeat(words[1], out var one) && Lines.ReadSeat(words[2], out var other):
                Swapped = (one, other);
                break;
            case "pack" when words.Length == 2 && Lines.ReadSeat(words[1], out var holder):
                PackHolder = holder;
                break;
            case "hakem" when words.Length == 2 && Lines.ReadSeat(words[1], out var hakem):
                NewHand(hakem);
                _unopened = true;
                break;
            case "cutting" when Lines.IsCutAsk(line, out var asked, out var milliseconds):
                // An ask names the seat to cut, with no cards yet, not cut by the table, and the
                // milliseconds it has.
                TahBor = (asked, null, false, milliseconds);
                break;
            case "cut" when Lines.IsCutMade(line, out var cutter, out var cards, out var byTable):
                // A made cut keeps the time left from the ask, or 0 if no ask was taken.
                TahBor = (cutter, cards, byTable, TahBor?.Left ?? 0);
                break;
            case "hand" when Lines.ReadCards(line, out var hand):
                // The told hand replaces the whole held hand rather than adding to it.
                _hand.Clear();
                _hand.AddRange(hand);
                // Only the cards dealt before any play are the hand the seed is checked against.
                if (_played.Count == 0) { _dealt.Clear(); _dealt.AddRange(hand); }
                break;
            case "dealt" when words.Length == 2 && int.TryParse(words[1], out var each):
                // Every seat's count of cards left is set to the same dealt number.
                Array.Fill(_left, each);
                break;
            case "turn" when words.Length == 2 && Lines.ReadSeat(words[1], out var turn):
                Turn = turn;
                break;
            case "hokm" when words.Length == 3 && Lines.ReadSeat(words[1], out var namer) && Lines.ReadSuit(words[2], out var suit):
                Trump = suit;
                Named(namer);
                break;
            case "call" when Lines.IsNoHokm(line, out var caller, out var call):
                Call = call;
                Named(caller);
                break;
            case "middle":
                if (Lines.IsMiddleTaken(line, out _)) MiddleLying = false;
                else if (Lines.IsMiddle(line, out var lying, out var middle)) { Middle = (lying, middle); MiddleLying = true; }
                break;
            case "early":
                if (Lines.IsEarlyUp(line, out var upper))
                {
                    _earlyDown[(int)upper] = false;
                    // Only this chair's own early card is cleared; for other seats just the down
                    // flag changes.
                    if (upper == Me) Early = null;
                }
                else if (Lines.IsEarlyMine(line, out var mine, out var early))
                {
                    _earlyDown[(int)mine] = true;
                    if (mine == Me) Early = early;
                }
                else if (Lines.IsEarlyDown(line, out var downer))
                {
                    _earlyDown[(int)downer] = true;
                    // Early cards inside a run set no cooldown.
                    if (downer == Me && RunBy is null) _earlyAgainAt = _taken.Count + 1 + EarlyCooldown;
                }
                break;
            case "run" when Lines.IsRunLed(line, out var leader, out var run):
                RunBy = leader;
                Run = run;
                // The run is stored with the number of cards played so far, so it can be placed in
                // the hand later.
                _runs.Add((_played.Count, leader, run));
                break;
            case "play" when words.Length == 3 && Lines.ReadSeat(words[1], out var player) && Card.TryParse(words[2], out var played):
                Played(player, played);
                // The turn moves on only while the trick holds fewer than four cards; after the
                // fourth play it stays put until the "trick" line, where Took hands it to the
                // winner.
                if (_trick.Count < 4) Turn = Seats.Next(player, _rules.Direction);
                break;
            case "trick" when words.Length == 2 && Lines.ReadSeat(words[1], out var winner):
                Took(winner);
                break;
            case "over" when Lines.IsOver(line, Hakem, out var result):
                _over = result;
                LastHand = result;
                HandsPlayed++;
                // The round is recorded with the Trump and Call current at this moment, so it has
                // to be taken before the next hand names new ones.
                _rounds.Add(new RoundPlayed(result, Trump, Call));
                Phase = DealPhase.Finished;
                EndRun();
                break;
            case "score" when Lines.IsScore(line, out var northSouth, out var eastWest):
                _score[(int)Team.NorthSouth] = northSouth;
                _score[(int)Team.EastWest] = eastWest;
                break;
            case "game" when words.Length == 2 && Lines.ReadTeam(words[1], out var team):
                Winner = team;
                break;
            case "back" when Lines.IsBack(line, out var back):
                if (back == Me) _cameBack = true;
                break;
            case "teas" when Lines.IsTeas(line, out var teaEach, out var nsTeas, out var ewTeas):
                TeaEach = teaEach;
                _teasLeft[(int)Team.NorthSouth] = nsTeas;
                _teasLeft[(int)Team.EastWest] = ewTeas;
                break;
            case "glasses" when Lines.IsGlasses(line, out var glasses):
                // At most four glasses are copied; a shorter list leaves the remaining seats'
                // glasses as they were.
                for (int i = 0; i < 4 && i < glasses.Length; i++) _glasses[i] = glasses[i];
                break;
            case "kettle" when Lines.IsKettle(line, out var kettler, out var kettleSeconds, out var notReplying):
                Kettle = (kettler, kettleSeconds, notReplying);
                Array.Clear(_teaAnswers);
                break;
            case "tea":
                if (Lines.IsTeaSaid(line, out var teaSeat, out var teaYes)) _teaAnswers[(int)teaSeat] = teaYes;
                else if (Lines.IsTeaAsked(line, out var teaAsker)) { Kettle = null; TeaAsked = teaAsker; }
                break;
            case "tea-":
                Kettle = null;
                break;
            case "break" when Lines.IsBreak(line, out var breakSeconds, out var breaker):
                // The asker's glass is used up when the break is taken.
                if (_glasses[(int)breaker] > 0) _glasses[(int)breaker]--;
                // The asker's team loses one tea, never going below zero.
                if (_teasLeft[(int)Seats.TeamOf(breaker)] > 0) _teasLeft[(int)Seats.TeamOf(breaker)]--;
                TeaAsked = null;
                Break = (breaker, breakSeconds);
                break;
            case "resume":
                Break = null;
                break;
            case "calling" when Lines.IsCalling(line, out var callAsker, out var callSeconds, out var notAnswering):
                Calling = (callAsker, callSeconds, notAnswering);
                Array.Clear(_callAnswers);
                break;
            case "calloff" when Lines.IsCallOffSaid(line, out var callSeat, out var callYes):
                _callAnswers[(int)callSeat] = callYes;
                break;
            case "calloff-":
                Calling = null;
                break;
            case "calledoff":
                Calling = null;
                CalledOff = true;
                break;
            case "face" when words.Length == 3 && Lines.ReadSeat(words[1], out var faced):
                // The no-face word is stored as an empty face.
                Faces[(int)faced] = words[2] == Lines.NoFace ? string.Empty : words[2];
                break;
            case "throne" when words.Length >= 3 && Lines.ReadSeat(words[1], out var throned):
                // The no-throne word clears both name and number; otherwise the line is parsed as
                // the seat would send it, and a line that fails to parse leaves the old values.
                if (words[2] == Lines.NoThrone) { Thrones[(int)throned] = string.Empty; ThroneNos[(int)throned] = 0; }
                else if (Lines.IsThrone(WithoutSeat(words), out var throne, out var throneNo)) { Thrones[(int)throned] = throne; ThroneNos[(int)throned] = throneNo; }
                break;
            case "cardback" when words.Length >= 3 && Lines.ReadSeat(words[1], out var backed):
                // A "-" clears the back and its number; an unparsable back leaves them unchanged.
                if (words[2] == "-") { Backs[(int)backed] = string.Empty; BackNos[(int)backed] = 0; }
                else if (Lines.IsCardBack(WithoutSeat(words), out var cardBack, out var backNo)) { Backs[(int)backed] = cardBack; BackNos[(int)backed] = backNo; }
                break;
            case "dress" when words.Length >= 3 && Lines.ReadSeat(words[1], out var dressed)
                              && Lines.IsDress(WithoutSeat(words), out var table, out var smoke, out var tableNo):
                Tables[(int)dressed] = table == Lines.NoTable ? string.Empty : table;
                Smokes[(int)dressed] = smoke;
                // A table number is kept only when a table is named, so the no-table word always
                // leaves 0.
                TableNos[(int)dressed] = Tables[(int)dressed].Length == 0 ? 0 : tableNo;
                break;
            default:
                // Lines whose case guard failed end here too, and are tried in this order; a line
                // matching none changes nothing.
                if (Lines.IsCaughtUp(line)) _catchingUp = false;
                else if (HonourLines.IsSealed(line, out var sealedSeat, out var seals)) Seals[(int)sealedSeat] = seals;
                else if (DeckLines.IsOf(line, out var decked, out var deck)) Decks[(int)decked] = deck;
                else if (FlourishLines.IsChair(line, out var wearer, out var worn)) Flourishes[(int)wearer] = worn;
                break;
        }
    }

    /// <summary>A line a seat would send about itself, from one the table told about that seat.</summary>
    private static string WithoutSeat(string[] words) => string.Join(' ', words.Where((_, at) => at != 1));

    /// <summary>The hokm or the call was named: the rest is dealt and the hakem leads.</summary>
    private void Named(Seat by)
    {
        // The namer is recorded, but the turn goes to the hakem, not to the namer.
        _namedBy = by;
        Phase = DealPhase.Playing;
        Turn = Hakem;
    }

    /// <summary>A trick was taken: the winner leads the next, and a run goes on only while its leader wins.</summary>
    private void Took(Seat winner)
    {
        // The trick is logged with the count of cards played so far, and its winner's team gains
        // one trick.
        _taken.Add((_played.Count, winner));
        _tricks[(int)Seats.TeamOf(winner)]++;
        // The last trick is copied out before the live trick is cleared, so it survives the Clear.
        LastTrick = _trick.ToArray();
        LastTrickWinner = winner;
        _trick.Clear();
        Turn = winner;
        // A run ends once someone other than its leader wins a trick, or once every card of the
        // run has been played; while the leader keeps winning with cards still unplayed, it goes
        // on.
        if (RunBy is { } by && (by != winner || Run.All(card => WasPlayed(card)))) EndRun();
    }

    /// <summary>The rules as the table said them, over the rules this chair was given.</summary>
    private HokmRules AsSaid() => _rules with
    {
        Naras = NarasOffered,
        PartnersMiddle = MiddleOffered,
        HandsToWinGame = GameTo,
        EarlyPlay = EarlyOffered,
        EarlyCooldown = EarlyOffered ? EarlyCooldown : _rules.EarlyCooldown,
        PairsStand = PairsStand,
    };

    /// <summary>The draw that seed makes has to be the draw the table said.</summary>
    private void CheckTheDraw(HokmGame game)
    {
        // A mismatch adds a complaint and does not stop the check; the flips must match in count,
        // order and value.
        if (!game.AceFlips.SequenceEqual(_flips)) _complaints.Add("the draw said is not the draw that seed makes");
        // When the seed's game draws no pair, only the flips are compared.
        if (game.Drawn is { } drawn && (drawn.Hakem != DrewHakem || drawn.Partner != DrewMate))
            _complaints.Add($"that seed draws {drawn.Hakem} and {drawn.Partner}, not what was said");
    }
}
