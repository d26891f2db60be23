/*
 * Runs one client's side of a networked Hokm table frame by frame and turns the player's actions
 * into lines sent over a wire. Update first waits on a join task, retrying every few seconds on
 * failure, and once a connection exists it sends the player's chosen looks and a hello. After that
 * it pulls incoming lines into a timestamped queue, hands them to Take in order, lets an automatic
 * player act when Auto is set, and marks the table gone when the wire breaks. The action methods
 * check local state, send one line, and bump Version or CupsVersion so screens repaint. Viewed
 * lays answers not yet confirmed over the cached mirror view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>
    /// Called each frame with the seconds elapsed since the last one. Everything after the join
    /// block needs _cord, so the early returns keep it from running until the join task has
    /// completed successfully.
    /// </summary>
    public void Update(double seconds)
    {
        if (_cord is null)
        {
            // Once the table has been left, a null wire means idle: no retry and no status change.
            if (_left) return;
            if (_joining.IsFaulted)
            {
                // GetBaseException unwraps the aggregate to the real cause. Handle with a
                // predicate that accepts every inner exception returns without throwing.
                var failure = _joining.Exception?.GetBaseException();
                _joining.Exception?.Handle(_ => true);
                var reason = failure?.Message ?? "could not join";
                // A failure is logged only when its message changes, so retries that fail the same
                // way every three seconds print once.
                if (reason != _failedWith)
                {
                    _failedWith = reason;
                    GD.PrintErr($"could not join: {failure?.GetType().Name}: {reason}");
                }
                // A wire exception's own message is shown as it is; any other failure shows a
                // translated NoAnswer or NoTable, chosen by Housed.
                var status = failure is HokmWireException ? reason : Words.T(Housed ? NoAnswer : NoTable);
                // The versions are bumped only when the status or the unreached flag actually
                // changes, so screens repaint once rather than every frame.
                if (Status != status || !Unreached)
                {
                    Status = status;
                    Unreached = true;
                    Version++;
                    ShopVersion++;
                    CupsVersion++;
                    PatoqVersion++;
                    HonourVersion++;
                }
                if (DialAgain != null)
                {
                    // The retry timer sums the frame seconds. At 3 or more it resets and replaces
                    // _joining with a new attempt, which the next frames then watch; at 60 frames
                    // a second that is about 180 frames between attempts.
                    _sinceFailed += seconds;
                    if (_sinceFailed >= 3)
                    {
                        _sinceFailed = 0;
                        _joining = DialAgain();
                    }
                }
                return;
            }
            // Still pending: nothing more to do this frame.
            if (!_joining.IsCompletedSuccessfully) return;

            _cord = _joining.Result;
            _failedWith = null;
            // Clearing Unreached bumps the same shop, cups and patoq versions so screens that
            // showed the failure repaint.
            if (Unreached)
            {
                Unreached = false;
                ShopVersion++;
                CupsVersion++;
                PatoqVersion++;
            }
            // Without a secret, each chosen look (face, throne, card back, deck, table dress, worn
            // flourishes) is sent only when it differs from the value compared here. All of them
            // go out before the hello.
            if (_secret == null && Session.Face.Length > 0)
                _cord.Tell(Lines.Face(Session.Face));
            if (_secret == null && Thrones.Mine != "curtain")
                _cord.Tell(Lines.Throne(Thrones.Mine, Thrones.MyNo));
            if (_secret == null && Backs.Mine != "banner")
                _cord.Tell(Lines.CardBack(Backs.Mine, Backs.MyNo));
            if (_secret == null && Decks.Mine.Length > 0)
                _cord.Tell(DeckLines.Wear(Decks.Mine));
            if (_secret == null && Tables.Dressed)
                _cord.Tell(Lines.Dress(Tables.Mine, Tables.MySmoke, Tables.MyNo));
            if (_secret == null)
            {
                foreach (var flourish in FlourishLines.Mine(Flourishes.MyWorn))
                    _cord.Tell(flourish);
            }
            // These flags are reset for each new wire, so Greeted and the notice handling start
            // fresh after a reconnect.
            _noticeSaid = false;
            _closingSaid = false;
            _newerSaid = false;
            _greeted = false;

            // With a secret, the hello carries the name, the secret, Stamp.Number and HelloTail;
            // without one, it carries the name and the word from Word if that is non-empty.
            string hello;
            if (_secret == null)
            {
                var word = Word?.Invoke();
                hello = !string.IsNullOrEmpty(word) ? Lines.Hello(_name, word) : Lines.Hello(_name);
            }
            else
            {
                hello = Lines.Hello(_name, _secret, Stamp.Number) + HelloTail();
            }
            _cord.Tell(hello);
            if (!DialledToComeBack)
                SayAtTheDoor();
            Status = "waiting for the table to fill";
            Version++;
        }

        // Re-sends the face when FaceArt.Chosen has changed since it was last told. This happens
        // only after one has been told (_faceTold is 0 or more), before naming, and while no seat
        // is known.
        if (_faceTold >= 0 && _faceTold != FaceArt.Chosen && !_named && !_mirror.Me.HasValue)
            TellFace();

        var now = DateTime.UtcNow;
        // _away is the gap since the previous frame. It is zero on the first frame because
        // _lastTook still holds its default.
        _away = _lastTook == default ? TimeSpan.Zero : now - _lastTook;
        _lastTook = now;
        _frame++;

        var clock = Time.GetTicksMsec() / 1000d;
        // While Hiccuping, nothing is read from the wire and lines wait in _cord. With LineAFrame
        // set, at most one line is taken per frame; otherwise lines are taken until TryTake fails.
        // Each line is stamped with the clock at which it was taken.
        if (!Hiccuping(clock))
        {
            string taken = null;
            do
            {
                if (!_cord.TryTake(out taken)) break;
                _heard.Enqueue((taken, clock));
            } while (!LineAFrame);
        }

        // Handles queued lines in arrival order. Blank lines are dropped, and when InItsTime
        // refuses the head line, it and every line behind it wait for a later frame, so order is
        // kept. _waited records how long the handled line sat in the queue.
        while (_heard.TryPeek(out var next))
        {
            var (said, at) = next;
            if (string.IsNullOrWhiteSpace(said))
            {
                _heard.Dequeue();
                continue;
            }
            if (!InItsTime(said, at, clock)) break;
            _heard.Dequeue();
            _waited = clock - at;
            Frames.Heard(said);
            // A line that Take throws on is logged and dropped, and the loop goes on to the next
            // one, so a single bad line does not stall the queue.
            try
            {
                Take(said);
            }
            catch (Exception e)
            {
                GD.PrintErr($"a line the table could not read, left out: {said} ({e.Message})");
                Version++;
            }
            // With HoldAtTable set and the player named, at most one line is handled per frame.
            if (HoldAtTable && _named) break;
        }

        // _hold counts down in real seconds; when it reaches zero or below, the held plays are
        // cleared. For example, 0.5 clears after about 30 frames at 60 a second.
        if (_hold > 0)
        {
            _hold -= seconds;
            if (_hold <= 0)
            {
                _held = Array.Empty<CardPlay>();
                Version++;
            }
        }

        // The automatic player cuts once, when TahBor names this seat and carries no cut yet;
        // _cutSent stops a repeat.
        if (Auto != null && !_cutSent && _mirror.TahBor is { } tahBor
            && !tahBor.Item2.HasValue && _mirror.Me == tahBor.Item1)
            CutThePack(Cutting.Of(AutoCuts));

        // The automatic player acts at most every 0.7 s while it is this seat's turn. The timer
        // resets whenever nothing is awaited, so the first act comes 0.7 s into a turn. It tries a
        // naras call first (when allowed and the chooser returns a non-default call), then middle,
        // then a trump; during card play it plays a card.
        if (Auto != null && (WaitingOnMyCard || WaitingOnMyHokm))
        {
            _think -= seconds;
            if (_think <= 0)
            {
                _think = 0.7;
                Call call = default;
                if (WaitingOnMyHokm && View.CanCallNaras && (call = Auto.ChooseCall(View)) != default)
                    CallNoHokm(call);
                else if (WaitingOnMyHokm && View.CanCallMiddle && Auto.CallsMiddle(View))
                    CallMiddle();
                else if (WaitingOnMyHokm)
                    NameHokm(Auto.ChooseTrump(View));
                else
                    Play(Auto.ChooseCard(View));
            }
        }
        else
        {
            _think = 0.7;
        }

        // A broken wire shows GoneLine only while no winner, call-off, refusal or move has
        // happened and it is not already shown. When Dropped, the clock stops and Update returns
        // at once.
        if (_cord.Broke != null && !_mirror.Winner.HasValue && !_mirror.CalledOff && !_turnedAway
            && !MovedTo.HasValue && Status != GoneLine)
        {
            Status = GoneLine;
            if (Dropped)
            {
                _clockRunning = false;
                Version++;
                return;
            }
            if (_secret == null)
                Version++;
        }
    }

    /// <summary>
    /// ComingBack is shown only for a house table where this seat is known.
    /// </summary>
    private string GoneLine => OfTheHouse && _mirror.Me.HasValue ? ComingBack : TableGone;

    /// <summary>
    /// Runs once per wire and only for a house table. It tells Newer of a notice or closing not
    /// heard since connecting, and lets the player in when the purse was heard, they are back at
    /// the table, or catching up is under way.
    /// </summary>
    private void Greeted()
    {
        if (_greeted || !OfTheHouse) return;
        _greeted = true;
        if (!_noticeSaid)
            Newer.HearNoNotice();
        if (!_closingSaid)
            Newer.HearClosing(false, 0);
        if (PurseHeard || BackAtTable || _catchingUp)
            Newer.LetIn(_newerSaid);
    }

    /// <summary>
    /// A card that is not this seat's to play, or not in the current legal list, is ignored without
    /// a message. _answered marks that a reply has gone out.
    /// </summary>
    public void Play(Card card)
    {
        if (!WaitingOnMyCard || _cord is null) return;
        if (!Mirrored().Legal.Contains(card)) return;
        _cord.Tell(Lines.Play(card));
        _answered = true;
        Version++;
    }

    public void NameHokm(Suit suit)
    {
        if (!WaitingOnMyHokm || _cord is null) return;
        _cord.Tell(Lines.Hokm(suit));
        _answered = true;
        Version++;
    }

    /// <summary>
    /// A default call counts as no call and is ignored.
    /// </summary>
    public void CallNoHokm(Call call)
    {
        if (!WaitingOnMyHokm || !View.CanCallNaras || call == default || _cord is null) return;
        _cord.Tell(Lines.Call(call));
        _answered = true;
        Version++;
    }

    /// <summary>
    /// The naras vote while it is open: the seconds left on it, each chair's answer, and whether
    /// this chair has answered.
    /// </summary>
    public VoteState Vote => _mirror.VoteSeconds > 0
        ? new VoteState(Math.Max(0, _voteEnds - Time.GetTicksMsec() / 1000d), _mirror.Votes,
            _mirror.Me is { } me && _mirror.Votes[(int)me] is not null, false, _mirror.VoteSeconds)
        : null;

    /// <summary>
    /// Votes only while a vote is open and this chair has not answered; Vote is null when
    /// VoteSeconds is zero, so the pattern fails then.
    /// </summary>
    public void CastVote(bool yes)
    {
        if (_cord is null || Vote is not { Answered: false }) return;
        _cord.Tell(Lines.Vote(yes));
        Version++;
    }

    public void CallMiddle()
    {
        if (!WaitingOnMyHokm || !View.CanCallMiddle || _cord is null) return;
        _cord.Tell("middle");
        _answered = true;
        Version++;
    }

    /// <summary>
    /// Unlike the turn answers, this sets no _answered and bumps no version.
    /// </summary>
    public void TakeMiddle()
    {
        if (!View.CanTakeMiddle || _cord is null) return;
        _cord.Tell("middle take");
    }

    /// <summary>
    /// Records _earlyAsked so Viewed can show the early card before the table confirms it.
    /// </summary>
    public void PlayEarly(Card card)
    {
        var view = View;
        if (_cord is null || !view.CanPlayEarly || !view.EarlyLegal.Contains(card)) return;
        _cord.Tell(Lines.Early(card));
        _earlyAsked = card;
        Version++;
    }

    /// <summary>
    /// Clearing the asked card lets Viewed fall back to the mirror alone.
    /// </summary>
    public void TakeBackEarly()
    {
        if (_cord is null || !View.Early.HasValue) return;
        _cord.Tell("early back");
        _earlyAsked = null;
    }

    /// <summary>
    /// Only allowed when the mirror offers at least one run. The copy is kept so Viewed can compare
    /// it by reference.
    /// </summary>
    public void LeadRun(IReadOnlyList<Card> cards)
    {
        if (!WaitingOnMyCard || _cord is null || Mirrored().Runs is not { Count: > 0 }) return;
        _cord.Tell(Lines.Run(cards));
        _runAsked = cards.ToArray();
        _answered = true;
        Version++;
    }

    // The mirror as it is, with the answers not yet heard back laid on top.
    private SeatView Viewed()
    {
        // The cached view is reused while the mirror reference, the asked run reference and the
        // asked early card are all unchanged; any change rebuilds it.
        var mirrored = Mirrored();
        if (_viewed != null && ReferenceEquals(_viewedOf, mirrored)
            && ReferenceEquals(_viewedRun, _runAsked) && _viewedEarly == _earlyAsked)
            return _viewed;

        var view = mirrored;
        // A pending run is shown only until the mirror reports who ran. Runs is emptied so no
        // further run is offered meanwhile.
        if (_runAsked != null && !view.RunBy.HasValue)
            view = view with
            {
                Run = _runAsked,
                RunBy = view.Me,
                Runs = Array.Empty<IReadOnlyList<Card>>(),
            };
        // The pending early card adds this seat to EarlyDown, and Distinct keeps the seat from
        // being listed twice.
        if (_earlyAsked is { } early && !view.Early.HasValue)
            view = view with
            {
                Early = early,
                EarlyDown = (view.EarlyDown ?? Array.Empty<Core.Seat>()).Append(view.Me).Distinct().ToArray(),
            };

        _viewed = view;
        _viewedOf = mirrored;
        _viewedRun = _runAsked;
        _viewedEarly = _earlyAsked;
        return view;
    }

    /// <summary>
    /// Builds the mirror view once and reuses it until _mirrored is cleared.
    /// </summary>
    private SeatView Mirrored() => _mirrored ??= _mirror.View();

    public IReadOnlyList<CupSaid> Cups => _cups;

    /// <summary>The cups of one game.</summary>
    public IReadOnlyList<CupSaid> CupsOf(bool pasur,
        bool khabis = false, bool shelem = false) =>
        _cups.Where(cup =>
            PasurCups.Contains(cup.Id) == pasur &&
            KhabisCups.Contains(cup.Id) == khabis &&
            ShelemCups.Contains(cup.Id) == shelem).ToArray();

    /// <summary>
    /// A cup counts toward a game only when its membership in all three sets matches. A cup in no
    /// set counts as hokm, while one in both PasurCups and KhabisCups matches none of the four
    /// calls and is counted nowhere.
    /// </summary>
    private void CountCups()
    {
        CountCups("hokm", CupsOf(false));
        CountCups("pasur", CupsOf(true));
        CountCups("khabis", CupsOf(false, khabis: true));
        CountCups("shelem", CupsOf(false, shelem: true));
    }

    /// <summary>Whether the cups have been asked for and have come —
    /// so a screen can finish waiting, and say so when none are there.</summary>
    public bool CupsHeard { get; private set; }

    /// <summary>Changes when the cups are heard and again when a cup is
    /// joined or left, so the screen repaints without waiting.</summary>
    public int CupsVersion { get; private set; }

    /// <summary>The one cup the person has asked to enter they are
    /// still asking about, so the screen can say so.</summary>
    public long? CupAsked { get; private set; }

    /// <summary>Why the room refused the last ask, so a screen can say
    /// that rather than go on saying it is still asking.</summary>
    public string CupTrouble { get; private set; }

    public string CupNews { get; private set; }

    public long? JarFree { get; private set; }

    public void RestTable(long id)
    {
        _cord?.Tell(NightLines.Rest(id));
    }

    public (long Id, int Tables)? NightWaits { get; private set; }

    /// <summary>Their night of a cup of seven, as the door wrote it;
    /// nothing for one not heard.</summary>
    public NightTable NightScores(long id) =>
        _nightTables.GetValueOrDefault(id);

    public void AskScores(long id)
    {
        _cord?.Tell(NightLines.Scores(id));
    }

    /// <summary>
    /// Only one cup ask may be outstanding: a set CupAsked blocks this, entering and leaving until
    /// it is cleared.
    /// </summary>
    public void NextTable(long id)
    {
        if (_cord is null || CupAsked is not null) return;
        CupTrouble = null;
        CupAsked = id;
        _cord.Tell(NightLines.Next(id));
        CupsVersion++;
    }

    /// <summary>The draw of a cup a sitting goes round, once the door has
    /// named it; nothing until then.</summary>
    public RoundDraw DrawOf(long id) => _draws.GetValueOrDefault(id);

    public void AskDraw(long id)
    {
        _cord?.Tell(LookLines.Draw(id));
    }

    /// <summary>The bracket of a cup going round, once the door has named it;
    /// nothing until then.</summary>
    public Bracket BracketOf(long id) => _brackets.GetValueOrDefault(id);

    public void AskBracket(long id)
    {
        _cord?.Tell(LookLines.Bracket(id));
    }

    /// <summary>The cups this name has played that ended, or null until
    /// the room has said.</summary>
    public IReadOnlyList<PastCup> Past => _past;

    /// <summary>Whether the room has answered the asking.</summary>
    public bool PastHeard { get; private set; }

    public void AskPast()
    {
        _cord?.Tell("past");
    }

    /// <summary>The last cup's settlement as this name saw it. Null until a door speaks.</summary>
    public string CupTicket { get; private set; }

    /// <summary>Null until a door speaks.</summary>
    public string CupWon { get; private set; }

    /// <summary>What the settlement left this name with — "3rd: 40 coins
    /// and 12 farr". Null until a door speaks.</summary>
    public string CupTook { get; private set; }

    /// <summary>
    /// Builds the settlement wording from place and prize. Place 3 with 40 coins and 12 farr gives
    /// "you went out in the semi-final and take 40 coins and 12 farr. the coins come when the final
    /// is over"; place 5 with nothing gives null.
    /// </summary>
    internal static string TookLine(int place, long coins, int farr)
    {
        var farrs = coins > 0 && farr > 0
            ? Words.T("{0} coins and {1}", coins, Words.T("{0} farr", farr))
            : coins > 0 ? Words.T("{0} coins", coins)
            : farr > 0 ? Words.T("{0} farr", farr)
            : null;
        return place switch
        {
            1 when farrs is null => Words.T("you are a champion of the tournament"),
            1 => Words.T("you are a champion of the tournament: {0}", farrs),
            2 when farrs is null => Words.T("you lost the final"),
            2 => Words.T("you lost the final and take {0}", farrs),
            3 when farrs is null => Words.T("you went out in the semi-final"),
            3 when coins > 0 => Words.T(
                "you went out in the semi-final and take {0}. the coins come when the final is over", farrs),
            3 => Words.T("you went out in the semi-final and take {0}", farrs),
            _ when farrs is null => null,
            _ => Words.T("you are out of the tournament and take {0}", farrs),
        };
    }

    public (long Id, int No)? CalledTo { get; private set; }

    public (long Id, int Minutes)? CupSoon { get; private set; }

    public (long Id, int No)? CupWaits { get; private set; }

    public void AskCups()
    {
        // The wire may not be open yet, and a question sent through it
        // would go nowhere and look like no answer.
        if (_cord is null)
        {
            // The asking is remembered in _mustCups for when the wire opens.
            _mustCups = true;
            return;
        }
        // One question is sent for each kind of cup, so four answers follow.
        _cord.Tell("cups night");
        _cord.Tell("cups pasur");
        _cord.Tell("cups khabis");
        _cord.Tell("cups shelem");
    }

    /// <summary>
    /// The entering line is picked by what is already known of the cup, checked in order: night,
    /// prize, naras, stays, and otherwise a plain Enter.
    /// </summary>
    public void EnterCup(long id)
    {
        if (_cord is null || CupAsked is not null) return;
        CupTrouble = null;
        CupAsked = id;
        _cord.Tell(_cupNight.ContainsKey(id)
            ? NightLines.EnterKnowing(id)
            : _cupPrize.ContainsKey(id)
            ? CupLines.EnterKnowingPrize(id)
            : _cupNaras.Contains(id)
            ? CupLines.EnterKnowingNaras(id)
            : _cupStays.Contains(id)
            ? CupLines.EnterKnowing(id) : Lines.Enter(id));
        CupsVersion++;
    }

    public void LeaveCup(long id)
    {
        if (_cord is null || CupAsked is not null) return;
        CupTrouble = null;
        CupAsked = id;
        _cord.Tell(Lines.Leave(id));
        CupsVersion++;
    }

    /// <summary>
    /// Ask the door to tell them on a channel, or not.
    /// </summary>
    public void Notify(string channel, bool on)
    {
        // The wire may not be open yet, and a line sent through it
        // would go nowhere; it is kept until the wire opens.
        if (_cord is null)
        {
            // Kept in _mustNotify in the order asked.
            _mustNotify.Add(Lines.Notify(channel, on));
            return;
        }
        _cord.Tell(Lines.Notify(channel, on));
    }

    /// <summary>
    /// Sends the time zone only with an open wire, a secret, a signed-in session and a clock not
    /// yet told.
    /// </summary>
    public void TellClock()
    {
        if (_cord != null && _secret != null && Session.SignedIn && Session.ClockUntold)
            _cord.Tell(Lines.Zone(Session.Clock));
    }
}
