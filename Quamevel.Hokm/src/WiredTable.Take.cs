/*
 * Takes one incoming text line per call and updates this table and Session from it. The line is
 * first offered to the Pasur, Khabis and Shelem handlers and to TakeIn. If none of them claims it,
 * it is fed to _mirror, which keeps the game state. Then vote lines, account looks, a chain of
 * feature handlers and a switch on the first word each act on it. Most paths end by incrementing
 * Version, while paths that return early leave it unchanged. Between the catchup and caughtup
 * lines, sends, gestures and timers are held back, and moods and piles are buffered and replayed
 * at caughtup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
    /// <summary>
    /// The order of checks matters: several handlers claim the line and return, so a line claimed
    /// early never reaches _mirror, the feature chain or the switch below.
    /// </summary>
    private void Take(string line)
    {
        // When Session.Strayed is set, Session.Server is put back to Session.Home before the line
        // is handled.
        if (Session.Strayed) Session.Server = Session.Home;
        // Only a housed table lets the Pasur, Khabis and Shelem handlers claim the line; the ||
        // chain stops at the first one returning true, and the call ends there.
        if (Housed && (TakePasur(line) || TakeKhabis(line) || TakeShelem(line))) return;
        // TakeIn runs for housed and unhoused tables alike, and a line it claims is never fed to
        // the mirror.
        if (TakeIn(line)) return;
        // Every line reaching here updates the mirror before any check below; _mirrored is reset
        // to null whenever the mirror changes, here and after Promised and Late further down.
        _mirror.Take(line);
        _mirrored = null;

        if (Lines.IsVoteAsk(line, out int voteSeconds))
        {
            // The vote deadline is in seconds on the engine clock: milliseconds since start
            // divided by 1000 plus the offered seconds, so 120000 ms and a 30-second vote give
            // 150.0.
            _voteEnds = Time.GetTicksMsec() / 1000.0 + voteSeconds;
            // Neither the acknowledgement nor the automatic vote is sent during catch-up.
            if (!_catchingUp) _cord?.Tell("vote seen");
            // A launch argument "--vote" followed by exactly "yes" or "no" casts that vote; the
            // bounds check keeps si + 1 inside Said, so "--vote" as the last argument, or followed
            // by any other word, sends nothing.
            int si = Array.IndexOf(Launch.Said, "--vote");
            if (si >= 0 && si + 1 < Launch.Said.Length
                && (Launch.Said[si + 1] == "yes" || Launch.Said[si + 1] == "no")
                && !_catchingUp) _cord?.Tell(Lines.Vote(Launch.Said[si + 1] == "yes"));
            Version++;
        }
        else if (Lines.IsVoted(line, out Seat _, out bool _)) Version++;
        else if (Lines.IsVoteOver(line, out bool vb))
        {
            // Only a passed vote changes Status; a failed one just bumps Version.
            if (vb) Status = Words.T("this table plays naras and saras");
            Version++;
        }

        // A pending early request is cleared once the line settles it for this seat: an early-up
        // or early-mine line naming this seat, this seat's turn line, or a new deal. Nothing is
        // cleared while the mirror has no seat for this player.
        if (_earlyAsked is not null && _mirror.Me is Seat earlyMe
            && ((Lines.IsEarlyUp(line, out Seat earlyAw) && earlyAw == earlyMe)
                || (Lines.IsEarlyMine(line, out Seat earlyCaught, out _) && earlyCaught == earlyMe)
                || line == Lines.Turn(earlyMe) || line.StartsWith("dealt ", StringComparison.Ordinal)))
            _earlyAsked = null;
        // A pending run request is cleared by a run-led line, any refusal starting "no ", a new
        // deal or a turn line. Version is bumped here as well, so it changes even if the line
        // later returns early.
        if (_runAsked != null)
        {
            if (Lines.IsRunLed(line, out _, out _)
                || line.StartsWith("no ", StringComparison.Ordinal)
                || line.StartsWith("dealt ", StringComparison.Ordinal)
                || line.StartsWith("turn ", StringComparison.Ordinal))
            {
                _runAsked = null;
                Version++;
            }
        }

        // A line equal to ShuffleBroke after trimming ends handling here, after the mirror has
        // already seen it.
        if (line.Trim() == ShuffleBroke)
        {
            Version++;
            return;
        }

        string[] words = Lines.Words(line);
        // TakeVouch gets the full line and its words, on housed tables only and only when the line
        // has at least one word.
        if (Housed && words.Length > 0 && TakeVouch(line, words)) return;
        // A face line has exactly one word after "face". It is read only on a housed table, and
        // one arriving while _faceStale is set is dropped and clears the flag, so only that single
        // line is skipped.
        if (words is { Length: 2 } && words[0] == "face")
        {
            string said = words[1];
            if (!Housed) return;
            if (_faceStale) { _faceStale = false; return; }
            // For "-", TellFace is called when the session is signed in or already holds a face.
            // Any other word is adopted as the session's face, and _faceTold records
            // FaceArt.Chosen.
            if (said == "-")
            {
                if (Session.SignedIn || Session.Face.Length > 0) TellFace();
            }
            else
            {
                Session.FaceFromAccount(said);
                _faceTold = FaceArt.Chosen;
                Version++;
            }
            return;
        }
        // Each account look from here down (throne, card back, deck, number list, table dress) is
        // applied to Session or Backs only on a housed table, but the line is consumed either way.
        if (Lines.IsThrone(line, out string throne, out int tNo))
        {
            if (Housed) Session.ThroneFromAccount(throne, "curtain", tNo);
            return;
        }
        if (Lines.IsCardBack(line, out string back, out int bNo))
        {
            if (Housed) Session.BackFromAccount(back, "banner", bNo);
            return;
        }
        if (DeckLines.IsWear(line, out string deck))
        {
            if (Housed) Session.DeckFromAccount(deck);
            return;
        }
        if (CopyLines.IsNumbers(line, out string hadan, out IReadOnlyList<int> nos))
        {
            if (Housed) Backs.Hold(hadan, nos);
            return;
        }
        if (Lines.IsDress(line, out string table, out int tileNo, out int posNo))
        {
            if (Housed) Session.TableFromAccount(table, "tile", tileNo, posNo);
            return;
        }

        // An unhoused table may not send the words in HouseSays; such a line is logged as an error
        // and dropped before the feature handlers or the switch see it.
        if (!Housed && HouseSays.Contains(words[0]))
        {
            GD.PrintErr($"a table in the room said '{words[0]}', which is the house's to say: not listened to");
            return;
        }

        // The feature handlers run in this fixed order and only on a housed table; the first that
        // returns true ends the call without the final Version bump.
        if (Housed && TakeHandover(line)) return;
        if (Housed && TakeTalk(line)) return;
        if (Housed && TakeCup(line)) return;
        if (Housed && TakeMarket(line)) return;
        if (Housed && TakePatoq(line)) return;
        if (Housed && TakeLadder(line)) return;
        if (Housed && TakeFarr(line)) return;
        if (Housed && TakeFlourish(line)) return;
        if (Housed && TakeBackOffers(line)) return;
        if (Housed && TakeLimited(line)) return;
        if (Housed && TakePairs(line)) return;
        if (Housed && TakeTableOffers(line)) return;
        if (Housed && TakeThroneOffers(line)) return;
        if (Housed && TakeHonour(line)) return;
        if (Housed && TakePass(line)) return;
        if (Housed && TakeProfile(line)) return;
        if (Housed && TakeHelp(line)) return;
        if (Housed && TakeGuide(line)) return;
        // While a hand is being given back, a "hand" line marks it returned, and the line still
        // goes on to the switch.
        if (_givingBack && words[0] == "hand") HandGivenBack = true;

        // Any of these first words stops the turn clock and forgets whose turn it is before the
        // switch runs; a later "turn" line sets both again.
        bool dealt = words[0] is "play" or "hokm" or "call" or "over" or "game" or "hakem";
        if (dealt)
        {
            (_clockRunning, _turnOf) = (false, default(Seat?));
        }

        // Call-off, tea-ask and tea lines also get the words; whichever claims the line bumps
        // Version itself and returns, skipping the switch.
        if (TakeCallOff(line, words) || TakeTeaAsk(line, words) || TakeTea(line, words)) { Version++; return; }

        // Each case checks its own parser and breaks without side effects when the line doesn't
        // match. Cases that break reach the Version bump at the end, and cases that return skip
        // it.
        switch (words[0])
        {
            case "rooms":
                if (!Lines.IsRooms(line, out int[] rooms)) break;
                Rooms = rooms;
                Status = "pick a table";
                // With Auto or Wants set, a table is joined as soon as rooms are listed: Wants
                // with WantsRounds if set, else the first listed room with 0 rounds.
                if (Auto != null || Wants != null) SitAt(Wants ?? rooms[0], Wants == null ? 0 : WantsRounds);
                break;
            case "shortrooms":
                if (!Lines.IsShortRooms(line, out int gameNo, out int[] shorton)) break;
                // ShortRooms is replaced by a copy with this game's entry set, leaving other
                // games' entries as they were.
                ShortRooms = new Dictionary<int, int[]>(ShortRooms) { [gameNo] = shorton };
                break;
            case "shortqueues":
                if (!Lines.IsShortQueues(line, out int shortGame, out (int, int)[] heldQueues)) break;
                // The short queues are rebuilt: entries for other games are copied, all entries
                // for this game are dropped, and each reported size gets its holding clamped to
                // 0..3. For example (2, 5) stores 3 and (4, -1) stores 0, and a size the line no
                // longer lists disappears.
                Dictionary<(int, int), int> shortQueues = ShortQueues.Where(queue => queue.Key.Item2 != shortGame)
                    .ToDictionary(queue => queue.Key, queue => queue.Value);
                foreach ((int shortSize, int shortHolding) in heldQueues)
                    shortQueues[(shortSize, shortGame)] = Math.Clamp(shortHolding, 0, 3);
                ShortQueues = shortQueues;
                QueuesTold++;
                break;
            case "queues":
                if (!Lines.IsQueues(line, out (int, int)[] queued)) break;
                // Queues are keyed by the first item; when a key repeats the last pair wins, and
                // its count is clamped to 0..3.
                Queues = queued.GroupBy(queue => queue.Item1)
                    .ToDictionary(group => group.Key, group => Math.Clamp(group.Last().Item2, 0, 3));
                QueuesTold++;
                break;
            case "waiting":
                if (!Lines.IsWaiting(line, out int waitingTable, out int waitingWith)) break;
                // Four or more waiting shows "dealing", anything less the n-of-4 text. QueuedWith
                // is clamped to 1..4, so 0 stores 1 and 6 stores 4.
                Status = waitingWith >= 4 ? "dealing" : Words.T("{0} of 4 at the {1} table", waitingWith, waitingTable);
                QueuedWith = Math.Clamp(waitingWith, 1, 4);
                QueuesTold++;
                break;
            case "where":
                // The server address changes only when the named place differs from the current
                // one.
                if (Lines.IsWhere(line, out string whereAt) && whereAt != Session.Server) Session.Server = whereAt;
                break;
            case "clock":
                if (!Lines.IsClock(line, out int clockSeconds)) break;
                _turnSeconds = clockSeconds;
                break;
            case "purse":
                if (!Lines.IsPurse(line, out long purseStock)) break;
                // PurseHeard and Greeted are applied even when the amount is then ignored.
                PurseHeard = true;
                Greeted();
                if (_outHere) break;  // signed out before this came: the account's, not this device's
                // Signed in, the amount goes into both _purse and Session.Purse; signed out, both
                // are cleared to null.
                if (Session.SignedIn) { _purse = purseStock; Session.Purse = purseStock; ShopVersion++; }
                else { _purse = null; Session.Purse = null; ShopVersion++; }
                break;
            case "kiosk":
                // A kiosk line resets the shop: goods, chests, unwatched purchases and the daily
                // three are emptied before the free-chest counts are recorded. ShopHeard stays
                // false until a "stores" line arrives.
                if (!Lines.IsKiosk(line, out _, out _, out int goodsComing, out int chestComing)) break;
                _goods.Clear();
                _chests.Clear();
                _unwatched.Clear();
                Three = null;
                LimitedSaid();
                ShopHeard = false;
                ChestsWaiting = goodsComing;
                ChestMinutes = chestComing;
                Session.FreeChestsSaid(goodsComing, chestComing);
                // Coming and given chests are emptied here; later "coming" and "given" lines fill
                // them again.
                Session.FreeChestsComing = [];
                if (Session.GivenChests.Count > 0) Session.GivenChests = [];
                ShopOpen = true;
                ShopTrouble = null;
                ShopVersion++;
                break;
            case "given":
                if (!Lines.IsGiven(line, out (long, string)[] given)) break;
                // Each gift keeps its number, and its art is looked up among the chests currently
                // held in _chests.
                Session.GivenChests = given
                    .Select(gift => (gift.Item1, Kiosk.ArtOf(Kiosk.Laid(_chests), gift.Item2)))
                    .ToArray();
                ShopVersion++;
                break;
            case "coming":
                if (!Lines.IsComing(line, out string[] coming)) break;
                Session.FreeChestsComing = coming.Select(id => Kiosk.ArtOf(Kiosk.Laid(_chests), id)).ToArray();
                ShopVersion++;
                break;
            case "spilled":
                if (!Lines.IsSpilled(line, out string spilledOpens, out long spilledKopecks, out int chestsLeft,
                                    out string[] spilledIds))
                    break;
                // A spill drops the first coming chest. If the session has no minutes left and
                // fewer than 3 chests remain, the wait becomes 480 minutes: 0 minutes with 2 left
                // gives 480, while 0 minutes with 3 left stays 0.
                LastSpill = new Spilled(spilledOpens, spilledKopecks, spilledIds);
                ChestsWaiting = chestsLeft;
                Session.FreeChestsComing = Session.FreeChestsComing.Skip(1).ToArray();
                ChestMinutes = Session.FreeChestMinutes;
                if (ChestMinutes <= 0 && chestsLeft < 3) ChestMinutes = 480;
                Session.FreeChestsSaid(chestsLeft, ChestMinutes);
                _opening = null;
                ShopVersion++;
                break;
            case "threw":
                if (words.Length != 3) break;
                // A throw needs exactly three words and a readable seat in the third; it becomes a
                // gesture with no sender, queued only outside catch-up.
                if (ReadSeat(words[2]) is not Seat throwGot) break;
                if (!_catchingUp) _gestures.Enqueue(new Gesture(null, words[1], throwGot, null));
                break;
            case "said":
                if (words.Length != 3) break;
                if (ReadSeat(words[1]) is not Seat sayer) break;
                // Sayings from this player's own seat are not queued, and none are queued during
                // catch-up.
                if (!_catchingUp && sayer != Me) _gestures.Enqueue(new Gesture(sayer, null, null, words[2]));
                break;
            case "sayings":
                if (!SayLines.IsHeld(line, out IReadOnlyList<string> sayings)) break;
                _sayings = sayings;
                break;
            case "catchup":
                // Catch-up begins: the mood and pile buffers are emptied, the player counts as
                // seated and back at the table, and later cases check _catchingUp to hold back
                // sends and timers.
                _catchingUp = true;
                _moodsHeard.Clear();
                _pilesHeard.Clear();
                _sat = true;
                BackAtTable = true;
                Greeted();
                Status = "back to your table";
                break;
            case "caughtup":
                // At caughtup, _givingBack is raised; buffered moods are queued with Still set and
                // buffered piles are queued unchanged, in the order heard, and both buffers are
                // then cleared.
                _catchingUp = false;
                _givingBack = true;
                foreach (Mood heardMood in _moodsHeard)
                {
                    Mood still = heardMood;
                    still = still with { Still = true };
                    _moods.Enqueue(still);
                }
                foreach (Arranged heardPile in _pilesHeard) _arranged.Enqueue(heardPile);
                _moodsHeard.Clear();
                _pilesHeard.Clear();
                break;
            case "piled":
                // A full pile line is tried first, then a turn-only pile with zero left and zero
                // burned; either is buffered during catch-up or queued otherwise. Both return, so
                // pile lines never bump Version, and only an unmatched line breaks.
                if (Lines.IsPiled(line, out Seat pilee, out int talon, out int left, out int burned, out int first))
                {
                    if (_catchingUp) { _pilesHeard.Add(new Arranged(pilee, talon, left, burned, first, true, false)); return; }
                    _arranged.Enqueue(new Arranged(pilee, talon, left, burned, first, true, false));
                    return;
                }
                if (!Lines.IsPiledTurn(line, out Seat turnPilee, out int turnTalon, out int turnFirst)) break;
                if (_catchingUp) { _pilesHeard.Add(new Arranged(turnPilee, turnTalon, 0, 0, turnFirst, false, false)); return; }
                _arranged.Enqueue(new Arranged(turnPilee, turnTalon, 0, 0, turnFirst, false, false));
                return;
            case "shoved":
                if (!Lines.IsShoved(line, out Seat shovee, out int shoveTalon, out int shoveLeft, out int shoveBurned,
                                   out int shoveFirst))
                    break;
                // Shoves carry true in the last field and are dropped, not buffered, during
                // catch-up; once parsed, the case returns either way.
                if (!_catchingUp) _arranged.Enqueue(new Arranged(shovee, shoveTalon, shoveLeft, shoveBurned, shoveFirst, true, true));
                return;
            case "mood":
                if (!Lines.IsMood(line, out Seat moodSeat, out string moodSaid, out int moodNo))
                    break;
                // During catch-up, moods are buffered, to be queued with Still set at caughtup.
                if (_catchingUp) { _moodsHeard.Add(new Mood(moodSeat, moodSaid, moodNo, false)); break; }
                _moods.Enqueue(new Mood(moodSeat, moodSaid, moodNo, false));
                break;
            case "turn":
                if (words.Length != 2) break;
                if (ReadSeat(words[1]) is not Seat turnSeat) break;
                // The turn is recorded even during catch-up, but the clock runs only live.
                // _turnSince is pulled back by _waited seconds, so at 50.0 s with _waited at 4 the
                // turn counts from 46.0.
                _turnOf = turnSeat;
                _clockRunning = !_catchingUp;
                if (!_catchingUp) _turnSince = Time.GetTicksMsec() / 1000.0 - _waited;
                _answered = false;
                // Status reflects this player's own duty: a card to play, a hokm to name, or
                // otherwise empty.
                Status = WaitingOnMyCard ? "your turn"
                       : WaitingOnMyHokm ? "name the hokm"
                       : string.Empty;
                break;
            case "play":
                if (!_catchingUp) _playedAt = Time.GetTicksMsec() / 1000.0;
                break;
            case "shuffle":
                // Live only: the player asks for cuts, fetches sayings once if none are held, and
                // draws a fresh number. The number's fingerprint is sent as a commitment, and the
                // mirror is given the number itself.
                if (_catchingUp) break;
                _cord.Tell("cuts");
                if (_sayings == null) _cord.Tell("sayings");
                _number = Ritual.NewNumber();
                _cord.Tell(Lines.Commit(Ritual.Fingerprint(_number)));
                _mirror.Promised(_number);
                _mirrored = null;
                // The frame and away count at shuffle time are kept for the commit check below.
                _shuffledIn = _frame;
                _awayAtShuffle = _away;
                _justOver = null;
                Status = "shuffling";
                break;
            case "cutting":
                _cutSent = false;
                break;
            case "open":
                // The number drawn at shuffle is revealed on "open", only if one exists and not
                // during catch-up.
                if (_number != null && !_catchingUp) _cord.Tell(Lines.Reveal(_number));
                break;
            case "commit":
                // The mirror is told this player came in late only when all of these hold: the
                // line is live, the frame is the shuffle's, the away count at shuffle reached
                // Asleep, and the commit names this player's seat with its late flag set.
                if (!_catchingUp && _shuffledIn == _frame && _awayAtShuffle >= Asleep
                    && Lines.IsCommitted(line, out Seat committer, out _, out bool lateIn) && lateIn
                    && committer == _mirror.Me)
                {
                    _mirror.Late();
                    _mirrored = null;
                }
                break;
            case "squared":
                if (Lines.IsSquared(line, out Seat _) && !_catchingUp) _squared = true;
                break;
            // A ChairKeptWord line sets ChairKept and returns without bumping Version.
            case ChairKeptWord:
                ChairKept = true;
                return;
            case "box":
                if (!Lines.IsBox(line, out string boxId, out long boxKopeck, out long boxWat,
                                out long boxVotes, out string boxWord, out string boxOpens))
                    break;
                // Each box line adds one chest; a kiosk line clears them all.
                _chests.Add(new Boxed(boxId, boxOpens, boxKopeck, boxWat, boxVotes, boxWord));
                ShopVersion++;
                break;
            case "gifted":
                if (!Lines.IsGifted(line, out long theirs, out string opened, out long spendKopecks, out string[] ids))
                    break;
                LastSpill = new Spilled(opened, spendKopecks, ids);
                // The given chest whose number matches is removed, and LastSpill records what it
                // opened into.
                Session.GivenChests = Session.GivenChests.Where(gift => gift.Id != theirs).ToArray();
                _opening = null;
                ShopVersion++;
                break;
            case "stayed":
                if (!Lines.IsStayed(line)) break;
                Stayed = true;
                break;
            case "stores":
                if (!Lines.IsStores(line, out string[] stores)) break;
                Stores = stores;
                ShopHeard = true;
                // When face goods exist, owned faces the shelf did not have before, and that
                // FaceArt counts as world faces, are announced, but only once ShelfKnown is set.
                // OwnedFaces becomes the store's owned faces plus earlier faces the store doesn't
                // list, so a face listed as not owned is dropped.
                if (_goods.Any(good => good.Kind == "face"))
                {
                    string[] ownFaces = _goods.Where(good => good.Kind == "face" && good.Mine).Select(good => good.Id).ToArray();
                    if (Session.ShelfKnown)
                        foreach (string newFace in ownFaces.Except(Session.OwnedFaces).Where(face => FaceArt.IsWorld(face)))
                            Session.LookCame("face", newFace);
                    HashSet<string> shelved = _goods.Where(good => good.Kind == "face").Select(good => good.Id).ToHashSet();
                    Session.OwnedFaces = ownFaces.Concat(Session.OwnedFaces.Where(face => !shelved.Contains(face))).ToArray();
                }
                // ShelfKnown is set only after the check above, so the first store list after
                // sign-in announces no faces.
                if (Session.SignedIn && !Session.ShelfKnown) Session.ShelfKnown = true;
                ShopVersion++;
                break;
            case "bought":
                if (!Lines.IsBought(line, out string boughtId, out string boughtMark, out long boughtAt, out string[] boughtLimbs)) break;
                // A purchase started here clears _buying and is watched at once or kept as
                // _justBought. One not started here is added to _unwatched, unless it was already
                // watched or is already listed.
                if (_buying)
                {
                    _buying = false;
                    if (_watchWhenBought)
                    {
                        _watchWhenBought = false;
                        Watched(boughtId);
                    }
                    else _justBought = boughtId;
                }
                else if (!_watched.Contains(boughtId) && _unwatched.All(unwatched => unwatched.Reference != boughtId))
                    _unwatched.Add(new Unwatched(boughtId, boughtMark, boughtAt, boughtLimbs));
                ShopVersion++;
                break;
            case "got":
                if (!Lines.IsGot(line, out string gotId)) break;
                // Ownership is marked in every collection; Decks.Held takes no known flag. Each
                // good with the id is replaced by a copy with Mine set.
                LimitedSaid();
                Thrones.Held(gotId, true);
                Backs.Held(gotId, true);
                Tables.Held(gotId, true);
                Decks.Held(gotId);
                for (int goodAt = 0; goodAt < _goods.Count; goodAt++)
                {
                    Sold full = _goods[goodAt];
                    if (full.Id == gotId) { full = full with { Mine = true }; _goods[goodAt] = full; }
                }
                // An id counts as a face if a face good has it, or if FaceArt treats it as a world
                // face with art; && binds tighter than ||.
                bool isFace = _goods.Any(good => good.Kind == "face" && good.Id == gotId) || FaceArt.IsWorld(gotId) && FaceArt.Of(gotId) != null;
                if (isFace) Session.OwnFace(gotId, true);
                bool isFlourish = FlourishLines.Short(gotId) != null;
                if (isFlourish) Flourishes.Own(gotId);
                // LastGot is set only for a plain purchase, made outside a chest opening, that is
                // neither a face nor a flourish.
                if (_opening == null && !isFace && !isFlourish) LastGot = gotId;
                ShopVersion++;
                break;
            case "stock":
                if (!ThrowLines.IsStock(line, out string stockKind, out int stockCount)) break;
                Session.StockSaid(stockKind, stockCount);
                ShopVersion++;
                break;
            case "tray":
                if (ThrowLines.IsTray(line, out IReadOnlyList<string> tray)) Session.TrayFromAccount(tray);
                break;
            case "more":
                // A more line without a count is ignored.
                if (!ThrowLines.IsMore(line, out string moreKind, out long? moreCount) || moreCount is not long moreHas) break;
                _moreSaid = (moreKind, moreHas);
                break;
            case "more-":
                if (!ThrowLines.IsNoMore(line, out string noMore)) break;
                _moreTrouble = Plain(noMore);
                break;
            case "sale":
                if (!Lines.IsSale(line, out string id, out string kind, out long priceKopeck, out int priceWat,
                                 out bool mine, out string opens))
                    break;
                _goods.Add(new Sold(id, kind, opens, priceKopeck, priceWat, mine));
                // An owned sale item is marked held in thrones, backs and tables, with the current
                // ShelfKnown value passed along.
                if (mine)
                {
                    bool known = Session.ShelfKnown;
                    Thrones.Held(id, known);
                    Backs.Held(id, known);
                    Tables.Held(id, known);
                }
                ShopVersion++;
                break;
            case "held":
                if (!CopyLines.IsHeld(line, out IReadOnlyList<(string Id, int Of)> holds))
                    break;
                bool known2 = Session.ShelfKnown;
                foreach ((string thrown, int thrownNo) in holds)
                {
                    Thrones.Held(thrown, known2);
                    Backs.Held(thrown, known2);
                    Tables.Held(thrown, known2);
                    Decks.Held(thrown);
                    // A card-back number is applied only when the line gives one and the session
                    // has none for that back yet, so an existing number is kept.
                    if (thrownNo != 0 && Backs.Of(thrown) is { } thrownBack && Session.BackNo(thrownBack) == 0)
                        Session.SetBackNo(thrownBack, thrownNo);
                }
                ShopVersion++;
                break;
            case "season":
                if (!Lines.IsSeason(line, out string seasonEnd, out long seasonHours, out string seasonOwned, out string seasonEver)) break;
                SeasonNow.Said(seasonEnd, seasonHours, seasonOwned, seasonEver);
                ShopVersion++;
                break;
            case "three":
                if (!Lines.IsThree(line, out long threeCost, out int threeCount, out string[] standing, out bool[] threeReal, out long[] threeWorth)) break;
                // The daily three is stamped with the UTC time at which it was heard.
                Three = new DayThree(standing, threeCost, threeReal, threeCount, DateTime.UtcNow, threeWorth);
                BuyingThree = false;
                ShopVersion++;
                break;
            case "notice":
                if (!Lines.IsNotice(line, out long noticeAt, out string noticeText)) break;
                _noticeSaid = true;
                Newer.HearNotice(noticeAt, noticeText);
                break;
            case "notice-":
                if (Lines.IsNoticeOff(line)) Newer.HearNoNotice();
                break;
            case "update":
                if (!Lines.IsUpdate(line, out bool updateNeeded, out string updateAt)) break;
                _newerSaid = true;
                // An update that is needed also counts as a greeting.
                if (updateNeeded) Greeted();
                Newer.Hear(updateNeeded, updateAt);
                break;
            case "closing":
                if (!Lines.IsClosing(line, out int closingIn)) break;
                _closingSaid = true;
                Newer.HearClosing(true, closingIn);
                break;
            case "closing-":
                if (Lines.IsClosingOff(line)) Newer.HearClosing(false, 0);
                break;
            case "device":
                // An empty device request is answered with this device's description; a request
                // carrying fields sends nothing.
                if (Lines.IsDevice(line, out IReadOnlyDictionary<string, string> deviceAsked) && deviceAsked.Count == 0)
                    _cord?.Tell(Lines.Device(DeviceCard.About()));
                break;
            case "zone":
                if (!Lines.IsZone(line, out string zone)) break;
                // A named zone is adopted from the account. Without one, the saved clock is sent,
                // or else the device's own zone, and nothing is sent if neither is known.
                if (zone != null)
                {
                    Session.ClockFromAccount(zone);
                    break;
                }
                string savedClock = Session.Clock;
                string myClock = !string.IsNullOrEmpty(savedClock) ? savedClock : MyClock.Device();
                if (myClock != null) _cord?.Tell(Lines.Zone(myClock));
                break;
            case "sorting":
                if (Lines.IsSorting(line, out string sorting)) Session.SortingFromAccount(SortPrefs.Read(sorting));
                break;
            case "languages":
                if (!Lines.IsLanguageList(line, out (string, int, string)[] languages)) break;
                // Each list restarts the requests. Up to MostLanguages packs newer than the held
                // version are asked for, each from the held version, and the listed version is
                // remembered per code. With 2 allowed and three newer packs listed, only the first
                // two are asked for.
                _languagesAwaited = 0;
                _languagesAsked.Clear();
                foreach ((string langCode, int langVersion, _) in languages)
                {
                    if (Words.IsCode(langCode) && langVersion > Words.Held(langCode) && _languagesAsked.Count < MostLanguages)
                    {
                        _cord?.Tell(Lines.Language(langCode, Words.Held(langCode)));
                        _languagesAsked[langCode] = langVersion;
                        _languagesAwaited++;
                    }
                }
                break;
            case "language":
                // A pack is taken only if it was asked for; Remove both checks and forgets the
                // request, so a second copy is ignored. The awaited count drops even on a version
                // mismatch, but the pack is applied only when its version matches and it unpacks
                // and Words accepts it.
                if (!Lines.IsLanguage(line, out string packCode, out int packVersion, out string packed) || packed == null
                    || !_languagesAsked.Remove(packCode, out int packAsked))
                    break;
                if (_languagesAwaited > 0) _languagesAwaited--;
                if (packVersion != packAsked) break;
                string unpacked = Lines.Unpacked(packed);
                if (unpacked == null || !Words.Take(unpacked, packCode, packAsked)) break;
                GD.Print($"the {packCode} pack came from the server: version {packVersion}");
                break;
            case "newcomer":
                if (Lines.IsNewcomer(line)) _newcomerSaid = true;
                break;
            case "named":
                if (!Lines.IsNamed(line, out string newName, out int? namesLeft)) break;
                Session.Name = Lines.Spaced(newName);
                Session.NamesLeft = namesLeft;
                // Renaming ends only once a room list has arrived.
                if (Rooms.Count > 0) Renaming = false;
                break;
            case "sent":
                if (!Lines.IsSent(line, out string codeTo, out int codeDigits, out int codeMinutes)) break;
                _knocking = false;
                CodeWentTo = codeTo;
                CodeDigits = codeDigits;
                CodeMinutes = codeMinutes;
                DoorTrouble = null;
                Status = Words.T("a code went to {0}", codeTo);
                break;
            case "signed":
                if (!Lines.IsSigned(line, out string signedAs, out long signedPurse, out long brought)) break;
                // Sign-in takes the newcomer flag heard earlier and clears it, so one newcomer
                // line affects a single sign-in.
                _outHere = false;
                Newcomer = _newcomerSaid;
                _newcomerSaid = false;
                Session.PersonIs(signedAs, Newcomer);
                SignedInAs = signedAs;
                Session.SignedInAs = signedAs;
                Session.Email = signedAs;
                Brought = brought;
                _purse = signedPurse;
                Session.Purse = signedPurse;
                Session.StockForgotten();
                CodeWentTo = null;
                _knocked = null;
                DoorTrouble = null;
                Status = brought > 0 ? Words.T("signed in, bringing {0}", brought) : "signed in";
                break;
            case "out":
                if (!Lines.IsOut(line)) break;
                // Signing out clears the person, the purse, the boards, the cups of all four
                // boards and the stock. It also sets _outHere, so a purse line arriving after it
                // is ignored.
                Session.PersonIs(string.Empty, false);
                SignedInAs = null;
                Session.SignedInAs = string.Empty;
                Session.NamesLeft = null;
                Session.Name = Guest;
                _outHere = true;
                _purse = null;
                Session.Purse = null;
                Session.BoardsForgotten();
                foreach (string board in new[] { "hokm", "pasur", "khabis", "shelem" })
                    Session.CountCups(board, 0, 0);
                Session.StockForgotten();
                LeavingDoor = false;
                DoorTrouble = null;
                Status = "signed out";
                break;
            case "erasing":
                if (!Lines.IsErasing(line, out string eraseTo, out int eraseDigits, out int eraseMinutes)) break;
                AskingToGo = false;
                EraseAnswered = true;
                EraseWentTo = eraseTo;
                EraseDigits = eraseDigits;
                EraseMinutes = eraseMinutes;
                DoorTrouble = null;
                Status = eraseTo != null ? Words.T("a code went to {0}", eraseTo) : string.Empty;
                // An erase answer with no address while _onMyWord is set moves straight to proving
                // and sends the erase request with a null code.
                if (eraseTo == null && _onMyWord)
                {
                    _onMyWord = false;
                    ProvingToGo = true;
                    _cord?.Tell(Lines.EraseWith((string)null));
                }
                break;
            case "parting":
                if (!Lines.IsParting(line, out DateOnly partingOn)) break;
                PartingOn = partingOn;
                ProvingToGo = false;
                EraseAnswered = false;
                EraseWentTo = null;
                DoorTrouble = null;
                Session.ForgetThePerson(false);
                break;
            case "forgotten":
                if (!Lines.IsForgotten(line)) break;
                Forgotten = true;
                ProvingToGo = false;
                EraseAnswered = false;
                SignedInAs = null;
                _outHere = true;
                _purse = null;
                DoorTrouble = null;
                Session.ForgetThePerson(true);
                Status = string.Empty;
                break;
            case "reported":
                if (!Lines.IsReportedName(line, out Seat _)) break;
                _reporting = false;
                ReportSaid = "reported: the house will look at it";
                break;
            case "sitout":
                if (!Lines.IsSatOut(line, out Seat outSeat)) break;
                // Seats index the per-seat arrays by their integer value.
                _satOut[(int)outSeat] = true;
                // Another seat sitting out is announced only live.
                if (!_catchingUp && outSeat != _mirror.Me) Status = Words.T("{0} is sitting out, the table is playing for them", _mirror.Names[(int)outSeat]);
                break;
            case "sitin":
                if (!Lines.IsSatIn(line, out Seat inSeat)) break;
                _satOut[(int)inSeat] = false;
                break;
            case "gone":
                if (words.Length != 2 || ReadSeat(words[1]) is not Seat gone) break;
                _gone[(int)gone] = true;
                _glancing[(int)gone] = false;
                Status = Words.T("{0} dropped out, the table is playing for them", _mirror.Names[(int)gone]);
                break;
            case "back":
                if (words.Length != 2 || ReadSeat(words[1]) is not Seat backSeat) break;
                _gone[(int)backSeat] = false;
                // When this player's own seat comes back, giving back ends.
                if (backSeat == _mirror.Me) _givingBack = false;
                break;
            case "table":
                _named = true;
                _justOver = null;
                _earned.Clear();
                Status = string.Empty;
                // A new table clears earnings and sit-out marks; QueuesTold is bumped when the
                // player is queued somewhere.
                if (QueuedAt != null) QueuesTold++;
                Array.Clear(_satOut);
                break;
            case "dealt":
            case "hakem":
                _justOver = null;
                Status = string.Empty;
                // Only hakem empties the catch-up buffers; dealt only clears the last result and
                // Status.
                if (words[0] != "hakem") break;
                _moodsHeard.Clear();
                _pilesHeard.Clear();
                break;
            case "glanced":
                if (!Lines.IsGlanced(line, out Seat glancer, out bool glancing)) break;
                // Glances return early and never bump Version, and this player's own glance is
                // ignored.
                if (!_catchingUp && glancer != _mirror.Me) _glancing[(int)glancer] = glancing;
                return;
            case "trick":
                // A trick stops the clock and clears all glances. Live, it keeps the mirror's last
                // trick on show with a hold of 2.0 and notes the time.
                _clockRunning = false;
                Array.Clear(_glancing);
                if (_catchingUp) break;
                _held = _mirror.LastTrick;
                _hold = 2.0;
                _trickAt = Time.GetTicksMsec() / 1000.0;
                break;
            case "over":
                if (_mirror.LastHand is not HandResult lastHand) break;
                _justOver = lastHand;
                Status = HandLine(lastHand);
                break;
            case "seed":
                // Honest counts as failed unless it is exactly true, so null fails too. The first
                // failure text is kept in _caught and never overwritten. Note shows the current
                // failure, else the kept one, else the pass text, naming the host's chairs when
                // that count is above zero.
                if (_mirror.Honest != true && _caught == null)
                    _caught = $"ROUND {_mirror.HandsPlayed} DID NOT CHECK OUT: " + string.Join("; ", _mirror.Complaints);
                int coveredByHost = _mirror.CoveredByTheHost;
                Note = _mirror.Honest != true
                    ? "THIS ROUND DOES NOT CHECK OUT: " + string.Join("; ", _mirror.Complaints)
                    : _caught ?? (coveredByHost > 0
                        ? Words.T("the round checked out against its seed: the host made the number of {0} of the four chairs", coveredByHost)
                        : "the round checked out against its seed");
                GD.Print($"hand {_mirror.HandsPlayed}: {Status} - {Note}");
                break;
            case "game":
                _justOver = null;
                // When a game ends live with a trick still held and a winner known, the view waits
                // for a tap and the hold drops to 0.
                if (!_catchingUp && _held.Count > 0 && _mirror.Winner is not null) { _awaitingTap = true; _hold = 0; }
                Status = _mirror.Winner == Seats.TeamOf(Me) ? "we won" : "they won";
                break;
            case "no":
                // A refusal goes first to a pending report, then to this player's own move when it
                // is their turn and an answer was sent; Substring(3) skips the "no " prefix.
                if (words.Length > 1 && _reporting)
                {
                    _reporting = false;
                    ReportSaid = Plain(line.Substring(3));
                    break;
                }
                if (words.Length > 1 && _answered && _turnOf is Seat noTurn && noTurn == _mirror.Me)
                {
                    _answered = false;
                    Status = WaitingOnMyCard ? "your turn" : WaitingOnMyHokm ? "name the hokm" : Status;
                    GD.Print("the table said no to my move: " + line.Substring(3));
                    break;
                }
                if (words.Length <= 1) break;
                // Any other refusal with text resets every pending request below and is handed to
                // each feature that has one waiting.
                string refused = Plain(line.Substring(3));
                DoorTrouble = refused;
                _knocking = false;
                Renaming = false;
                LeavingDoor = false;
                AskingToGo = false;
                ProvingToGo = false;
                // _turnedAway holds only when seated but not yet named by a table line, and only
                // then does Status show the refusal.
                _turnedAway = _sat && !_named;
                Status = _turnedAway ? refused : string.Empty;
                ShopTrouble = refused;
                _opening = null;
                _buying = false;
                _watchWhenBought = false;
                BuyingThree = false;
                BuyingOffer = false;
                BackRefused();
                TableRefused();
                ThroneRefused();
                ShopVersion++;
                if (CupAsked != null)
                {
                    CupTrouble = refused;
                    CupAsked = null;
                    CupsVersion++;
                }
                if (PatoqAsked) Refused(refused);
                if (LadderAsking) LadderRefused(refused);
                HonourRefused(refused);
                PassRefused(refused);
                GuideRefused(refused);
                ProfileRefused(refused);
                break;
            default:
                break;
        }

        // Every case that breaks, unknown words included, ends with this single Version bump.
        Version++;
    }
}
