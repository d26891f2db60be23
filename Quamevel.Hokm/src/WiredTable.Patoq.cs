/*
 * Sends text lines to the host over `_cord`, or holds them in `_mustPatoq` / `_mustProfile` while
 * there is no cord, and folds the host's answers into the state the pages read. Many answers
 * arrive as a head line that gives a count, then that many rows. Collector fields gather the rows
 * and publish the whole result once the count is reached. Boards are the exception: they stay open
 * until a closing `night` line. Each visible change bumps `PatoqVersion`, `ProfileVersion` or
 * `PasurVersion`, so a page's timer can redraw once per change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Net;
using Quamevel.Pasur.Net;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking {
	/// <summary>
	/// Sent with `busy: false`, so any trouble the guest is reading stays on screen.
	/// </summary>
	public void SetRounds(int rounds) { Patoq(PatoqLines.Rounds(rounds), busy: false); }
	public string Started { get; private set; }
	public long? StartedFor { get; private set; }
	// the brain playing for this seat
	public IPlayerBrain PlaysForMe { get; set; }
	/// <summary>
	/// Set by a busy ask and cleared by a list, circle, lobby or closed-lobby answer, by `started`
	/// (which clears only the lobby flag), or by `Refused`.
	/// </summary>
	public bool PatoqAsked { get; private set; }
	public string PatoqTrouble { get; private set; }
	public bool LobbyAsked { get; private set; }
	/// <summary>
	/// Filled by `Took` only when a lobby or circle answer carries the code this seat last asked to
	/// join or sit with.
	/// </summary>
	public string CodeTaken { get; set; }
	public string PatoqNews { get; set; }
	// bumps on every change the host told, so the seat's timer draws it once
	public int PatoqVersion { get; private set; }

	public CircleCoinsSaid CircleCoins { get; private set; }
	public CircleCupsSaid CircleCups { get; private set; }

	/// <summary>
	/// A live view of `_patoqs`, which `ListCame` refills in place, so a held reference sees each
	/// new list.
	/// </summary>
	public IReadOnlyList<PatoqSaid> Patoqs { get { return _patoqs; } }
	// the seats' own figures, by account
	public IReadOnlyDictionary<long, string> Emblems { get { return _emblems; } }
	// the room's list came — an answer that names nothing is an answer too
	public bool PatoqsHeard { get; private set; }
	public CircleSaid Circle { get; private set; }
	public BoardSaid Board { get; private set; }
	public LobbySaid Lobby { get; private set; }

	public void AskPatoqs() { Patoq("patoqs", busy: false); }
	public void LookAt(long patoq) { Patoq(PatoqLines.Look(patoq), busy: false); }
	public void AskBoard(long patoq) { Patoq(PatoqLines.Board(patoq), busy: false); }
	public void AskCircleCoins(long patoq) { Patoq(PatoqLines.Coins(patoq), busy: false); }
	public void AskCircleCups(long patoq) { Patoq(PatoqLines.Cups(patoq), busy: false); }
	public void FoundPatoq(string name, string clock) { Patoq(PatoqLines.Found(clock, name), busy: true); }
	/// <summary>
	/// The code is kept so `Took` can recognise the circle or lobby that answers this ask.
	/// </summary>
	public void JoinPatoq(string code) { _codeAsked = code; Patoq(PatoqLines.Join(code), busy: true); }
	public void QuitPatoq(long patoq) { Patoq(PatoqLines.Quit(patoq), busy: true); }
	public void MakeDeputy(long patoq, long member, bool on) { Patoq(PatoqLines.Deputy(patoq, member, on), busy: true); }
	public void PutOut(long patoq, long member) { Patoq(PatoqLines.Expel(patoq, member), busy: true); }
	public void SetPatoq(long patoq, string what, string value) { Patoq(PatoqLines.Set(patoq, what, value), busy: true); }
	public void NewCode(long patoq) { Patoq(PatoqLines.Recode(patoq), busy: true); }
	/// <summary>
	/// `LobbyAsked` stays true until a `lobby`, `lobby-` or `started` line, or a refusal.
	/// </summary>
	public void HostTable(long patoq) { LobbyAsked = true; Patoq(PatoqLines.Host(patoq), busy: true); }
	public void SitAtTable(string code) { _codeAsked = code; LobbyAsked = true; Patoq(PatoqLines.Seat(code), busy: true); }
	/// <summary>
	/// Clears the lobby locally right away instead of waiting for the host, and resets rounds to 7,
	/// the same value the `lobby-` answer restores.
	/// </summary>
	public void GetUp() {
		Lobby = null;
		LobbyAsked = false;
		LobbyRounds = 7;
		Patoq("unseat", busy: false);
	}

	public void StartTable() { Patoq("start", busy: true); }
	// a tick so the page's own timer draws their words
	public void Remind() { PatoqVersion++; }

	/// <summary>
	/// The version is bumped even for background asks, so a page redraws on every outgoing line.
	/// </summary>
	private void Patoq(string line, bool busy = true) {
		// A background ask that only asks (`busy: false`) must not erase trouble the guest is reading.
		if (busy) {
			PatoqTrouble = null;
			PatoqAsked = true;
		}
		PatoqVersion++;
		if (_cord == null) { _mustPatoq.Add(line); return; }
		_cord.Tell(line);
	}
	/// <summary>
	/// Dropping `_codeAsked` here means a later circle or lobby with that code is not recorded as
	/// taken.
	/// </summary>
	private void Refused(string why) { PatoqTrouble = why; PatoqAsked = false; LobbyAsked = false; _codeAsked = null; PatoqVersion++; }
	private void Took(string code) {
		// Codes are compared ignoring case: an ask for "AbC" is matched by an answer carrying
		// "abc".
		if (_codeAsked == null || !code.Equals(_codeAsked, StringComparison.OrdinalIgnoreCase)) {
			return;
		}
		// The code is also cleared from the session's invite, so the same invite is not used
		// again.
		if (_codeAsked.Equals(Session.Invite, StringComparison.OrdinalIgnoreCase)) {
			Session.Invite = null;
		}
		CodeTaken = _codeAsked;
		_codeAsked = null;
	}

	/// <summary>
	/// Tries the shaped lines first (rooms, queues, waiting, cup), then `ptopped` / `prow` /
	/// `pmine` by first word, and finally keeps any other line `PasurLines.IsPasur` accepts.
	/// Returning false leaves the line for other handlers.
	/// </summary>
	private bool TakePasur(string line) {
		int[] rooms;
		if (PasurLines.IsRooms(line, out rooms)) {
			PasurRooms = rooms; PasurVersion++;
			// A board ask that was put off until the rooms were known goes out now.
			if (_pasurBoardOwed) { AskPasurBoard(); }
			return true;
		}
		(int seat, int partner)[] queues;
		if (PasurLines.IsQueues(line, out queues)) { PasurQueues = queues.ToDictionary(queue => queue.seat, queue => queue.partner); PasurVersion++; return true; }
		int waiting, withWhom;
		// The partner is updated only when the line is about the room this seat queued at. The
		// version is bumped either way.
		if (PasurLines.IsWaiting(line, out waiting, out withWhom)) { if (waiting == PasurQueuedAt) { PasurQueuedWith = withWhom; } PasurVersion++; return true; }
		long cup;
		if (PasurLines.IsCup(line, out cup)) { PasurCups.Add(cup); CountCups(); CupsVersion++; return true; }
		string[] taken = PasurLines.Words(line);
		if (taken.Length == 0) { return false; }
		switch (taken[0]) {
		case "ptopped": int waterHeight;
			// Clears the board so the `prow` lines that follow rebuild it from nothing.
			if (taken.Length >= 2 && PasurLines.Int(taken[1], out waterHeight)) { PasurBoard.Clear(); PasurRanked = waterHeight; PasurVersion++; return true; }
			break;
		case "prow": int seatNumber, within, taken2, last;
			// Needs six words. If any number fails to parse, control falls through to the
			// `IsPasur` check below.
			if (taken.Length >= 6 && PasurLines.Int(taken[1], out seatNumber) && PasurLines.Int(taken[2], out within) && PasurLines.Int(taken[3], out taken2) && PasurLines.Int(taken[4], out last)) {
				PasurBoard.Add((seatNumber, within, taken2, last, PasurLines.Unpack(taken[5]))); PasurVersion++; return true;
			}
			break;
		case "pmine": int mineSeat, mineTaken, mineHeld, mineLast;
			if (taken.Length >= 5 && PasurLines.Int(taken[1], out mineSeat) && PasurLines.Int(taken[2], out mineTaken) && PasurLines.Int(taken[3], out mineHeld) && PasurLines.Int(taken[4], out mineLast)) {
				PasurMine = (mineSeat, mineTaken, mineHeld, mineLast); PasurVersion++; return true;
			}
			break;
		}
		if (!PasurLines.IsPasur(line)) { return false; }
		// Only a `pcatchup` arriving as the very first heard line marks this as a return to a game
		// already running.
		if (_pasurHeard.Count == 0 && line.StartsWith("pcatchup ", StringComparison.Ordinal)) { PasurBack = true; }
		_pasurHeard.Add(line);
		PasurSeated = true; PasurVersion++;
		return true;
	}

	private bool TakePatoq(string line) {
		string word;
		// Dispatches on the first word. A line that fails its parser, or a row with no open
		// collection, returns false so other handlers can try it.
		switch (Lines.Words(line)[0]) {
			case "emblem":
				if (!PatoqLines.IsEmblem(line, out var account, out var kind)) { return false; }
				// The version is bumped only on a real change, so a repeated emblem causes no
				// redraw.
				if (!_emblems.TryGetValue(account, out word) || word != kind) {
					_emblems[account] = kind;
					PatoqVersion++;
				}
				return true;
			case "patoqs":
				if (PatoqLines.IsList(line, out var after)) {
					_patoqsComing = new(after);
					_patoqsExpected = after;
					// With a count of zero the list is published at once, so an empty room still
					// counts as heard.
					if (after == 0) { ListCame(); }
					return true;
				}
				return false;
			case "patoq":
				if (_patoqsComing == null || !PatoqLines.IsLine(line, out var id, out var title, out var number, out var clock)) { return false; }
				_patoqsComing.Add(new(id, title, number, clock));
				// With a head of 3, the third row publishes the list. A fourth row is then
				// refused, because `_patoqsComing` is null again.
				if (_patoqsComing.Count >= _patoqsExpected) { ListCame(); }
				return true;
			case "circle":
				if (!PatoqLines.IsCircle(line, out var circle, out var code, out var host, out var circleClock, out var evidence, out var total, out var circleTitle)) { return false; }
				// Built with no members; `CircleCame` swaps in the collected ones.
				_circleComing = new(circle, code, host, circleClock, evidence, circleTitle, Array.Empty<MemberSaid>());
				_membersComing = new(total);
				_membersExpected = total;
				if (total == 0) { CircleCame(); }
				return true;
			case "nightends":
				if (!PatoqLines.IsNightEnds(line, out var nightCircle, out var ends)) { return false; }
				NightEnds[nightCircle] = ends;
				return true;
			case "member":
				if (_membersComing == null || !PatoqLines.IsMember(line, out var member, out var role, out var name)) { return false; }
				_membersComing.Add(new(member, role, name));
				if (_membersComing.Count >= _membersExpected) { CircleCame(); }
				return true;
			case "board":
				// A board head has no row count: the board is completed by the `night` line, not
				// by counting.
				if (PatoqLines.IsBoardHead(line, out var stamp, out var rows, out var titles)) {
					_boardComing = (stamp, rows, titles); _rowsComing = new(rows); _titlesComing = new(titles);
					return true;
				}
				if (PatoqLines.IsCoinsHead(line, out var coins, out var coinRows)) {
					_circleCoinsComing = (coins, coinRows, new List<CircleCoinRow>(coinRows));
					// Publishes at once only when the head announces zero rows. Otherwise each
					// `coin-row` retries.
					CoinsCame(); // a summary with no rows still arrives
					return true;
				}
				if (PatoqLines.IsCupsHead(line, out var cups, out var cupRows)) {
					_circleCupsComing = (cups, cupRows, new List<CircleCupRow>(cupRows));
					CupsCame(); // a circle with no rounds behind it still arrives
					return true;
				}
				return false;
			case "coin-row":
				if (_circleCoinsComing is not {} coinsComing) { return false; }
				var coinRow = default(CircleCoinRow);
				if (!PatoqLines.IsCoinRow(line, out coinRow)) { return false; }
				// The pattern copies the value tuple, but `Rows` is the same list object, so this
				// add grows the field's pending list.
				coinsComing.Rows.Add(coinRow);
				CoinsCame();
				return true;
			case "cup-row":
				if (_circleCupsComing is not {} cupsComing) { return false; }
				var cupRow = default(CircleCupRow);
				if (!PatoqLines.IsCupRow(line, out cupRow)) { return false; }
				cupsComing.Rows.Add(cupRow);
				CupsCame();
				return true;
			case "row":
				var row = default(PatoqRow);
				if (_rowsComing == null || !PatoqLines.IsRow(line, out row)) { return false; }
				_rowsComing.Add(row);
				return true;
			case "title":
				if (_titlesComing == null || !PatoqLines.IsTitle(line, out var player, out var marks)) { return false; }
				_titlesComing.Add((player, marks));
				return true;
			case "night":
				if (_boardComing is not {} head) { return false; }
				if (!PatoqLines.IsNight(line, out var streak, out var wings, out var carpet, out var carry)) { return false; }
				// Missing rows or titles become empty lists, and a null streak leaves the board
				// without its night part.
				Board = new(head.Patoq, _rowsComing ?? [], _titlesComing ?? [], streak == null ? null : (streak, wings, carpet, carry));
				_boardComing = null;
				_rowsComing = null;
				_titlesComing = null;
				PatoqVersion++;
				return true;
			case "lobby":
				if (!PatoqLines.IsLobby(line, out var lobbyCode, out var patoq, out var players)) { return false; }
				Lobby = new(lobbyCode, patoq, players);
				PatoqAsked = false;
				LobbyAsked = false;
				// Confirms the joined code if this seat sat down by code.
				Took(lobbyCode);
				PatoqVersion++;
				return true;
			case "lobbyrounds":
				if (!PatoqLines.IsLobbyRounds(line, out var lobbyRounds)) { return false; }
				LobbyRounds = lobbyRounds;
				PatoqVersion++;
				return true;
			case "lobby-":
				if (!PatoqLines.IsLobbyGone(line)) { return false; }
				LobbyRounds = 7;
				// News is set only if a lobby was on show, so a guest who had no lobby open is
				// told nothing.
				if (Lobby != null) { PatoqNews = "the table closed: its host got up"; }
				Lobby = null;
				PatoqAsked = false;
				LobbyAsked = false;
				PatoqVersion++;
				return true;
			case "started":
				if (!PatoqLines.IsStarted(line, out var shel)) { return false; }
				Started = shel;
				// Read before `Lobby` is cleared three lines down; reversing that order would lose
				// the table's id.
				StartedFor = Lobby?.Patoq;
				if (PlaysForMe is {} brain) { Auto = brain; }
				Lobby = null;
				LobbyAsked = false;
				_sat = true;
				BackAtTable = true;
				Status = "your friends' table";
				PatoqVersion++;
				return true;
		}
		return false;
	}

	private void CoinsCame() {
		// A head announcing 2 rows returns here on the head (0 < 2) and on the first row (1 < 2),
		// then publishes on the second.
		if (_circleCoinsComing is not {} coins || coins.Rows.Count < coins.Circles) { return; }
		CircleCoins = new(coins.Patoq, coins.Rows);
		_circleCoinsComing = null;
		PatoqVersion++;
	}

	private void CupsCame() {
		if (_circleCupsComing is not {} cups || cups.Rows.Count < cups.Cups) { return; }
		CircleCups = new(cups.Patoq, cups.Rows);
		_circleCupsComing = null;
		PatoqVersion++;
	}
	/// <summary>
	/// Replaces the list in place and drops a shown circle that the new list no longer names.
	/// </summary>
	private void ListCame() {
		_patoqs.Clear();
		_patoqs.AddRange(_patoqsComing ?? []);
		_patoqsComing = null;
		PatoqsHeard = true;
		_circleAtTable = false;
		// a circle the list no longer names is gone
		if (Circle is {} shown && _patoqs.All(patoq => patoq.Id != shown.Id)) { Circle = null; }
		PatoqAsked = false;
		PatoqVersion++;
	}

	private void CircleCame() {
		if (_circleComing is null) { return; }
		// Attaches the collected members, or an empty list if none were collected.
		Circle = _circleComing with { Members = _membersComing ?? [] };
		Took(Circle.Code);
		_circleComing = null;
		_membersComing = null;
		PatoqAsked = false;
		// pull the list only for a circle it does not already hold
		if (_patoqs.All(patoq => patoq.Id != Circle.Id)) { AskPatoqs(); }
		PatoqVersion++;
	}
	public CardSaid CardOf(string whose) { return _cards.GetValueOrDefault(whose); }

	/// <summary>
	/// The key gets a game prefix only when the game is accepted and wrapping is on: game "x" and
	/// account 42 give "x 42"; otherwise the key is just "42".
	/// </summary>
	public CardSaid CardOf(string whose, string game) {
		return _cards.GetValueOrDefault(CardKey(whose, Wrapping(game)));
	}
	public CardSaid CardOf(long account, string game) { return CardOf(account.ToString(CultureInfo.InvariantCulture), game); }

	public string CardGameOf(string game) {
		return Wrapping(game);
	}

	/// <summary>
	/// Null means unwrapped. This happens when the game is not one `GameLines.IsGame` accepts, or
	/// after `CardsWrapNot` has turned wrapping off.
	/// </summary>
	private string Wrapping(string game) { return GameLines.IsGame(game) && !_cardsWrapNot ? game : null; }
	private static string CardKey(string whose, string game) { return game == null ? whose : game + " " + whose; }
	public CardSaid CardOf(Seat seat) { return CardOf(Lines.Word(seat)); }
	public CardSaid CardOf(long account) { return CardOf(account.ToString(CultureInfo.InvariantCulture)); }
	/// <summary>
	/// Null until `MyAccount` is set, which happens when the seat's own profile head arrives.
	/// </summary>
	public CardSaid MyCard { get { return MyAccount <= 0 ? null : CardOf(MyAccount); } }

	// a wrapped ask that draws no answer is asked again bare, and the cards stop wrapping
	private bool CardsWrapNot() {
		// Only an open ask that was wrapped can fall back. The stored bare line is resent, and
		// because `Wrapping` now returns null, the resend and every later ask go out unwrapped.
		if (!_profileAsking || _profileGame == null || _profileBare == null) { return false; }
		_cardsWrapNot = true;
		Profile(_profileBare);
		return true;
	}

	public void AskCard(Seat seat) { Profile(ProfileLines.Of(seat)); }
	public void AskCard(long account) { Profile(ProfileLines.Of(account)); }
	// a game's own card
	public void AskCard(long account, string game) { Profile(ProfileLines.Of(account), game); }
	/// <summary>
	/// `_mineAsked` lets the profile head that answers set `MyAccount`.
	/// </summary>
	public void AskMyCard(string game = null) { _mineAsked = true; Profile("profile me", game); }
	public IReadOnlyList<MottoRow> Mottos { get; private set; }
	public string ProfileTrouble { get; private set; }
	public int ProfileVersion { get; private set; }
	public void AskMottos() { Profile("mottos"); }
	public void WearMotto(string id) { _mineAsked = true; Profile(ProfileLines.Motto(id)); }
	public void ShowIn(int place, string kind, string name) { _mineAsked = true; Profile(ProfileLines.Show(place, kind, name)); }
	public void EmptyPlace(int place) { _mineAsked = true; Profile(ProfileLines.Hide(place)); }
	/// <summary>
	/// The bare line and game are kept so `CardsWrapNot` can resend. `_wrappedAsked` counts each
	/// wrapped ask.
	/// </summary>
	private void Profile(string line, string game = null) {
		game = Wrapping(game);
		ProfileTrouble = null;
		_profileAsking = true;
		_profileGame = game;
		_profileBare = line;
		ProfileVersion++;
		if (game != null) { _wrappedAsked++; }
		line = GameLines.Wrap(game, line);
		if (_cord == null) { _mustProfile.Add(line); } else { _cord.Tell(line); }
	}
	private bool TakeProfileIn(string game, string inner) {
		// A wrapped refusal is taken only if it matches the game of the open ask; "no busy"
		// becomes the trouble "busy".
		if (inner.StartsWith("no ", StringComparison.Ordinal)) {
			return _profileAsking && _profileGame == game && ProfileRefused(inner.Substring(3));
		}
		return TakeProfile(inner, game);
	}
	private bool ProfileRefused(string why) { if (!_profileAsking) { return false; } _profileAsking = false; ProfileTrouble = why; ProfileVersion++; return true; }
	private bool TakeProfile(string line) { return TakeProfile(line, null); }

	/// <summary>
	/// Each card is built in `_cardsComing` under its `CardKey`. Every detail line replaces the
	/// card with a copy carrying one more field, but only if the head for that key has arrived.
	/// `profiled` moves the finished card to `_cards`.
	/// </summary>
	private bool TakeProfile(string line, string game) {
		switch (Lines.Words(line)[0]) {
			case "profile":
				var head = default(ProfileHead);
				if (ProfileLines.IsHead(line, out head)) {
					_cardsComing[CardKey(head.Whose, game)] = new(head, null, null, null, null, null, null, null, null, null, null, null);
					// `MyAccount` is set only while the seat's own card is asked for, and only
					// when the head's `Whose` parses to a number equal to its account.
					if (_mineAsked && head.Account > 0 && long.TryParse(head.Whose, out var mine) && mine == head.Account) { MyAccount = mine; }
					return true;
				}
				break;
			case "standing":
				string account = null;
				var rank = default(ProfileRank);
				if (ProfileLines.IsStanding(line, out account, out rank) && _cardsComing.TryGetValue(CardKey(account, game), out var word)) {
					_cardsComing[CardKey(account, game)] = word with { Rank = rank };
					return true;
				}
				break;
			case "record":
				string earner = null;
				var record = default(ProfileRecord);
				if (ProfileLines.IsRecord(line, out earner, out record) && _cardsComing.TryGetValue(CardKey(earner, game), out var rule)) {
					_cardsComing[CardKey(earner, game)] = rule with { Record = record };
					return true;
				}
				break;
			case OwnWord:
				// Needs exactly three words. `NumberStyles.None` rejects signs, spaces and
				// separators in the count.
				if (Lines.Words(line) is { Length: 3 } shown && int.TryParse(shown[2], NumberStyles.None, CultureInfo.InvariantCulture, out var own)
					&& _cardsComing.TryGetValue(CardKey(shown[1], game), out var winner)) {
					_cardsComing[CardKey(shown[1], game)] = winner with { Own = own };
					return true;
				}
				break;
			case "beside":
				string about = null;
				var near = default(ProfileNear);
				if (ProfileLines.IsBeside(line, out about, out near) && _cardsComing.TryGetValue(CardKey(about, game), out var word2)) {
					_cardsComing[CardKey(about, game)] = word2 with { Beside = near };
					return true;
				}
				break;
			case "rival":
				string about2 = null;
				var near2 = default(ProfileNear);
				if (ProfileLines.IsRival(line, out about2, out near2) && _cardsComing.TryGetValue(CardKey(about2, game), out var word3)) {
					_cardsComing[CardKey(about2, game)] = word3 with { Rival = near2 };
					return true;
				}
				break;
			case "near-face":
				// The third word picks which face field is set, so exactly four words are
				// required.
				if (Lines.Words(line) is { Length: 4 } face && (face[2] == "beside" || face[2] == "rival")
					&& _cardsComing.TryGetValue(CardKey(face[1], game), out var faced)) {
					_cardsComing[CardKey(face[1], game)] = face[2] == "beside" ? faced with { BesideFace = face[3] } : faced with { RivalFace = face[3] };
					return true;
				}
				break;
			case "versus":
				string about3 = null;
				var who = default(ProfileVersus);
				if (ProfileLines.IsVersus(line, out about3, out who) && _cardsComing.TryGetValue(CardKey(about3, game), out var word4)) {
					_cardsComing[CardKey(about3, game)] = word4 with { Versus = who };
					return true;
				}
				break;
			case "mate":
				if (ProfileLines.IsMate(line, out var about4, out var acquaintance) && _cardsComing.TryGetValue(CardKey(about4, game), out var word5)) {
					_cardsComing[CardKey(about4, game)] = word5 with { Bond = acquaintance };
					return true;
				}
				break;
			case "circled":
				if (ProfileLines.IsCircled(line, out var seat, out var circle, out var money) && _cardsComing.TryGetValue(CardKey(seat, game), out var word6)) {
					// Repeated `circled` lines add up: each one rebuilds the array with one more
					// entry.
					_cardsComing[CardKey(seat, game)] = word6 with { Circled = (word6.Circled ?? Array.Empty<(long, string)>()).Append((circle, money)).ToArray() };
					return true;
				}
				break;
			case "shown":
				string close = null;
				var thing = default(ProfileShown);
				if (ProfileLines.IsShown(line, out close, out thing) && _cardsComing.TryGetValue(CardKey(close, game), out var word7)) {
					_cardsComing[CardKey(close, game)] = word7 with { Shown = (word7.Shown ?? Array.Empty<ProfileShown>()).Append(thing).ToArray() };
					return true;
				}
				break;
			case "profiled":
				if (ProfileLines.IsEnd(line, out var account2)) {
					// The ask ends even if no card was being collected under that key.
					if (_cardsComing.Remove(CardKey(account2, game), out var done)) { _cards[CardKey(account2, game)] = done; }
					_profileAsking = false;
					_mineAsked = false;
					ProfileVersion++;
					return true;
				}
				break;
			case "mottos":
				// the motto catalogue: the same card shape, a section of its own
				if (ProfileLines.IsMottosHead(line, out var size)) {
					_mottosComing = new(size);
					_mottosExpected = size;
					// Follows the same head-count pattern as the room list: a zero-size head
					// publishes the catalogue at once.
					if (size == 0) { MottosCame(); }
					return true;
				}
				break;
			case "saying":
				var saying = default(MottoRow);
				if (_mottosComing != null && ProfileLines.IsSaying(line, out saying)) {
					_mottosComing.Add(saying);
					if (_mottosComing.Count >= _mottosExpected) { MottosCame(); }
					return true;
				}
				break;
		}
		// Only unwrapped lines are passed on to `TakeBid`; a wrapped line nobody took returns
		// false.
		return game == null && TakeBid(line);
	}
}
