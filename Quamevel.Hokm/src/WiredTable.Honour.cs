/*
 * Reads server lines for three areas (handing the game to another device, help tickets, and
 * honour: sashes, decree letters and earned badges), sends requests for them, and hands the
 * connection over to a Khabis table. Each Take method returns true when it has used a line and
 * false when another handler should try it. Multi-line replies start with a header that gives a
 * row count. Rows gather in a matching Coming field, and a Came method publishes them once that
 * count is reached. Help and Honour queue outgoing lines while _cord is null, and every change
 * bumps a Version counter so views can redraw.
 */
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

public sealed partial class WiredTable : ICallingOff, IHandingOver, ITableSource, ITeaAsking
{
	/// <summary>
	/// Returns false only when the line is not a handover line at all; any handover line, even one
	/// of an unmatched kind, counts as used.
	/// </summary>
	private bool TakeHandover(string line)
	{
		if (!HandoverLines.IsAny(line)) return false;
		if (HandoverLines.IsAsk(line, out var treeId, out var appWho, out var device))
		{
			// While catching up, old ask lines are used but neither stored nor played, so a replay
			// does not raise a fresh prompt.
			if (_catchingUp) return true;
			HandoverAsked = (treeId, appWho, device);
			HandoverVersion++;
			Sound.Play("tour-step");
			return true;
		}
		if (HandoverLines.IsFell(line, out treeId))
		{
			// A fell line clears the pending ask only when it names the same seat; a fell line for
			// another seat leaves it in place.
			if (HandoverAsked is { } ask && ask.Seat == treeId) { HandoverAsked = null; HandoverVersion++; }
			return true;
		}
		if (HandoverLines.IsMoved(line, out appWho, out device))
		{
			MovedTo = (appWho, device);
			HandoverAsked = null;
			HandoverVersion++;
			Status = Words.T("the game moved to your {0}", DeviceWords(appWho, device));
			Version++;
			return true;
		}
		if (HandoverLines.IsAsking(line, out var seconds, out var who, out device))
		{
			HandoverAsking = (who, device);
			HandoverOutcome = null;
			// The deadline is in seconds on the engine tick clock; for example, 120000 ms of ticks
			// and a 30 second window gives 150.0.
			_handoverEnds = Time.GetTicksMsec() / 1000.0 + seconds;
			Status = Words.T("asking your {0} to hand the game over", DeviceWords(who, device));
			Version++;
			return true;
		}
		// A handover line that is none of the known kinds is still used here, so no other handler
		// sees it.
		if (!HandoverLines.IsOutcome(line, out var outcome)) return true;
		HandoverAsking = null;
		HandoverOutcome = outcome;
		// Only "given" leaves DoorTrouble untouched; every other outcome is also shown as door
		// trouble below.
		if (outcome == "given") { Status = Words.T("the game is yours here"); Version++; return true; }
		// Any outcome string other than kept, blocked or busy takes the sign-out message.
		Status = outcome switch
		{
			"kept" => Words.T("the device at your table kept the game"),
			"blocked" => Words.T("the device at your table closed this game to other devices"),
			"busy" => Words.T("the device at your table was asked a moment ago: try again later"),
			_ => Words.T("the device at your table said that was not you, and this device was signed out")
		};
		DoorTrouble = Status;
		// Set only when seated but not named.
		_turnedAway = _sat && !_named;
		Version++;
		return true;
	}

	public bool HelpAsked => _helpAsking;
	public int HelpVersion { get; private set; }
	public string? HelpTrouble { get; private set; }
	public bool HelpsHeard { get; private set; }
	public HelpOpen? HelpShown { get; private set; }
	public long? HelpJustOpened { get; set; }
	public int SuggestVersion { get; private set; }

	public void FindHelp(string text) => Help(HelpLines.Find(Words.Code, text), busy: false);

	public void ForgetSuggestions() { Suggested.Clear(); SuggestVersion++; }

	/// <summary>
	/// Forgets the watched ticket before asking for the list.
	/// </summary>
	public void AskHelps() { _helpWatched = null; Help("helps", busy: false); }

	public void AskHelpUnread() => Help("help unread", busy: false);
	public void OpenHelp(string category, string text) => Help(HelpLines.Open(category, Words.Code, text));
	public void ReadHelp(long ticket)
	{
		// A page for a different ticket is dropped at once, so it is not shown while the requested
		// one loads.
		if (HelpShown?.Id != ticket) HelpShown = null;
		Help(HelpLines.Read(ticket));
	}

	public void WatchHelp(long ticket)
	{
		if (HelpShown?.Id != ticket) HelpShown = null;
		_helpWatched = ticket;
		Help(HelpLines.Watch(ticket));
	}
	public void LeaveHelp() { _helpWatched = null; Help(HelpLines.Watch(null), busy: false); }
	public void WriteHelp(long ticket, string text) => Help(HelpLines.Write(ticket, text));
	public void SolveHelp(long ticket) => Help(HelpLines.Solved(ticket));

	/// <summary>
	/// Sends the about line first, then the screenshot and log pieces. Every line uses busy: false,
	/// so none of them marks a request pending or clears HelpTrouble.
	/// </summary>
	public void SendWith(long ticket, byte[]? shot, byte[]? log)
	{
		Help(HelpLines.About(ticket, LastTable.App, LastTable.Device), busy: false);
		if (shot is not null)
			foreach (var piece in HelpLines.Pieces(ticket, "shot", shot)) Help(piece, busy: false);
		if (log is not null)
			foreach (var piece in HelpLines.Pieces(ticket, "log", log)) Help(piece, busy: false);
	}

	public void CloseHelp() { HelpShown = null; HelpVersion++; }

	/// <summary>
	/// A busy send clears the old trouble and marks a request pending, so the next "no" reply is
	/// taken as help trouble in TakeHelp. Without _cord, the line waits in _mustTalk.
	/// </summary>
	private void Help(string line, bool busy = true)
	{
		if (busy) { HelpTrouble = null; _helpAsking = true; }
		HelpVersion++;
		if (_cord is null) { _mustTalk.Add(line); return; }
		_cord.Tell(line);
	}

	private bool TakeHelp(string line)
	{
		var text = Lines.Words(line);
		// An empty line is left for other handlers.
		if (text.Length == 0) return false;
		switch (text[0]!)
		{
			// A "no" is claimed only while a help request is pending and it has more words;
			// Substring(3) drops the "no " prefix.
			case "no" when _helpAsking && text.Length > 1:
				_helpAsking = false;
				HelpTrouble = Plain(line.Substring(3));
				HelpVersion++;
				return true;
			case "helpfiled" when HelpLines.IsFiled(line, out _, out _):
				return true;
			// The header gives the expected number of suggestions; zero publishes an empty set at
			// once.
			case "helpfound" when HelpLines.IsFound(line, out var expected):
				_suggestComing = new(expected);
				_suggestExpected = expected;
				if (expected == 0) SuggestionsCame();
				return true;
			case "helpbookq" or "helpbooka"
				when _suggestComing is not null && HelpLines.IsBook(line, out var idOfBook, out var asking, out var text_):
			{
				// Question rows are added with an empty answer, and answer rows fill the latest
				// row with the same page. Completion is checked only after an answer, for example:
				// expected 2, q1 and a1 leave a count of 1, then q2 and a2 reach 2 and publish.
				if (asking)
					_suggestComing.Add(new(idOfBook, text_, ""));
				else
				{
					var i = _suggestComing.FindLastIndex(row => row.Page == idOfBook);
					if (i >= 0) { _suggestComing[i] = _suggestComing[i] with { Answer = text_ }; if (_suggestComing.Count >= _suggestExpected) SuggestionsCame(); }
				}
				return true;
			}
			case "helpunread" when HelpLines.IsUnread(line, out var unread):
				// Written only when the count changed.
				if (Session.HelpUnread != unread) Session.HelpUnread = unread;
				HelpVersion++; // redraw the bell
				return true;
			case "helps" when HelpLines.IsList(line, out var shown):
				_helpsComing = new(shown);
				_helpsExpected = shown;
				if (shown == 0) HelpsCame();
				return true;
			case "helpline"
				when _helpsComing is not null && HelpLines.IsLine(
					line, out var id, out var category, out var about, out var opened,
					out var due, out var last):
				_helpsComing.Add(new(id, category, about, opened, due, last));
				// The list is published once the rows reach the header count.
				if (_helpsComing.Count >= _helpsExpected) HelpsCame();
				return true;
			case "helpopened" when HelpLines.IsOpened(line, out var id):
				HelpJustOpened = id; HelpVersion++;
				return true;
			case "helppage" when HelpLines.IsPage(line, out var pageId, out var state, out var category, out var due, out var notes):
				// Starts a new page; its notes follow as helpmsg lines.
				_helpComing = new(pageId) { State = state, Category = category, Due = due };
				_helpNotesExpected = notes;
				if (notes == 0) HelpPageCame();
				return true;
			// A message is taken only while a page is being built and it belongs to that page;
			// anything else falls through to default and is not used.
			case "helpmsg"
				when _helpComing is not null && HelpLines.IsMessage(
					line,
					out var onId, out var by, out var body, out var at, out var pasted)
				&& onId == _helpComing.Id:
				_helpComing.Notes.Add(new(by, body, at, pasted));
				if (_helpComing.Notes.Count >= _helpNotesExpected) HelpPageCame();
				return true;

			default:
				return false;
		}
	}

	/// <summary>
	/// Replaces the shown suggestions with the gathered rows, or with none when nothing was being
	/// gathered.
	/// </summary>
	private void SuggestionsCame()
	{
		Suggested.Clear();
		Suggested.AddRange(_suggestComing ?? new System.Collections.Generic.List<HelpBookSaid>());
		_suggestComing = null;
		SuggestVersion++;
	}

	/// <summary>
	/// Publishing the list also ends the pending help request and marks the list as heard.
	/// </summary>
	private void HelpsCame()
	{
		Helps.Clear();
		Helps.AddRange(_helpsComing ?? new System.Collections.Generic.List<HelpSaid>());
		_helpsComing = null;
		HelpsHeard = true;
		_helpAsking = false;
		HelpVersion++;
	}

	private void HelpPageCame()
	{
		if (_helpComing is null) return;
		_helpComing.Loaded = true;
		HelpShown = _helpComing;
		_helpComing = null;
		// -1 marks that no page is expected.
		_helpNotesExpected = -1;
		_helpAsking = false;
		// The list agrees the moment a thread is looked at.
		var at = Helps.FindIndex(help => help.Id == HelpShown.Id);
		// Opening a page also clears its unread mark in the list.
		if (at >= 0) Helps[at] = Helps[at] with { State = HelpShown.State, Unread = false };
		HelpVersion++;
	}

	/// <summary>
	/// Returns null for someone whose sash has not arrived.
	/// </summary>
	public SashSaid? TheirSash(string whose) => _theirs.GetValueOrDefault(whose);

	/// <summary>Ask the server what another person has earned.</summary>
	public void AskSashOf(Seat seat) => Honour(HonourLines.SashOf(seat));
	public void AskSashOf(long account) => Honour(HonourLines.SashOf(account));

	/// <summary>The badges shelf and the seals shelf as the server kept them.</summary>
	public SashSaid? Sash { get; private set; }

	public LetterSaid? Decrees { get; private set; }

	/// <summary>The gold the server said was added to the purse; cleared by
	/// <see cref="DecreePaidSeen"/>.</summary>
	public long? DecreePaid { get; private set; }

	/// <summary>Badges earned at this table since the page was last read, in
	/// the order they came.</summary>
	public System.Collections.Generic.IReadOnlyList<(string Id, int Step)> EarnedAfterGame => _earned;

	public string? HonourTrouble { get; private set; }
	public int HonourVersion { get; private set; }

	public void AskSash() => Honour("sash");
	public void AskLetter() => Honour("letter");
	public void Wear(System.Collections.Generic.IReadOnlyList<string> badges) => Honour(HonourLines.Wear(badges));

	/// <summary>
	/// Copies the worn badges into Session, or an empty array when no sash is known, and takes the
	/// first seal as the chosen one.
	/// </summary>
	private void KeepWorn()
	{
		Session.SealsWorn = Sash?.Wears.Select(worn => (worn.Id, worn.Step))
			.ToArray() ?? System.Array.Empty<(string, int)>();
		Session.SealChosen = Sash?.Seals.FirstOrDefault();
	}

	/// <summary>
	/// Only records the ask locally in Session; no line is sent.
	/// </summary>
	public void AskBadgeChest(string badge, int step)
	{
		Session.BadgeChestsAsked =
			[.. Session.BadgeChestsAsked, (badge, step)];
		HonourVersion++;
	}

	public void OpenBadgeChest(string badge, int step)
	{
		if (_cord is null || _opening is not null) return; // one buy at a time
		ShopTrouble = null;
		LastSpill = null;
		LastGot = null;
		_opening = "badge";
		_badgeOpening = (badge, step);
		// Sent directly instead of through Honour, so HonourTrouble and _honourAsking stay as they
		// are, and nothing is queued when there is no connection.
		_cord.Tell(HonourLines.TakeChest(badge, step));
		ShopVersion++;
	}

	/// <summary>Ask the server to swap a slot; the server's <c>letter</c>
	/// leaves replace the shelf.</summary>
	public void SwapDecree(int slot) => Honour(HonourLines.Swap(slot));

	/// <summary>Take an empty slot for the given period.</summary>
	public void TakeDecree(string period, int slot) => Honour(HonourLines.Take(period, slot));

	/// <summary>Drop the gold celebration once the purse has shown it.</summary>
	public void DecreePaidSeen() => DecreePaid = null;

	/// <summary>
	/// Same shape as Help, but every honour request marks itself pending.
	/// </summary>
	private void Honour(string line)
	{
		HonourTrouble = null;
		_honourAsking = true;
		HonourVersion++;
		if (_cord is null) { _mustHonour.Add(line); return; }
		_cord.Tell(line);
	}

	/// <summary>
	/// Claims a "no" only while an honour request is pending; otherwise TakeHonour goes on to its
	/// later cases.
	/// </summary>
	private bool HonourRefused(string why)
	{
		if (!_honourAsking) return false;
		_honourAsking = false;
		HonourTrouble = why;
		HonourVersion++;
		return true;
	}

	private bool TakeHonour(string line)
	{
		switch (Lines.Words(line)[0]!)
		{
			// If no honour request is pending, a "no" can still reach the badge-chest case further
			// down.
			case "no" when line.Length > 3 && HonourRefused(Plain(line.Substring(3))):
				return true;
			case "sash" when HonourLines.IsSashHead(line, out var badges, out var chests, out var seals, out var mina):
				_sashComing = (badges, chests, seals, mina);
				_badgesComing = new(badges);
				_chestsComing = new(chests);
				// With no badges and no chests the sash is complete from the header alone.
				if (badges == 0 && chests == 0) SashCame();
				return true;
			case "sashof" when HonourLines.IsTheirSashHead(line, out var who, out var childCount, out var theirSeals, out var theirMina):
				_theirsComing = (who, childCount, theirSeals, theirMina);
				_theirBadges = new(childCount);
				if (childCount == 0) TheirsCame();
				return true;
			// This case comes first, so while someone else's sash is being gathered, badge rows go
			// to theirs before one's own.
			case "badge" when _theirBadges is not null && HonourLines.IsBadge(line, out var theirRow):
				_theirBadges.Add(theirRow);
				if (_theirBadges.Count == _theirsComing?.BadgeCount) TheirsCame();
				return true;
			// One's own sash completes only when both badge and chest counts match the header.
			case "badge" when _badgesComing is not null && HonourLines.IsBadge(line, out var row):
				_badgesComing.Add(row);
				if (_chestsComing?.Count == _sashComing?.Chests
					&& _badgesComing.Count == _sashComing?.Badges)
					SashCame();
				return true;
			case "sashchest" when _chestsComing is not null && HonourLines.IsWaiting(line, out var badge, out var step):
				_chestsComing.Add((badge, step));
				if (_chestsComing.Count == _sashComing?.Chests
					&& _badgesComing?.Count == _sashComing?.Badges)
					SashCame();
				return true;
			case "wearing" when HonourLines.IsWearing(line, out var wearing):
				// Seals are updated only on a sash already known, but Session is refreshed either
				// way.
				if (Sash is { } seen) Sash = seen with { Seals = wearing };
				KeepWorn();
				_honourAsking = false;
				HonourVersion++;
				return true;
			case "badgechest" when HonourLines.IsChest(line, out var chestId, out var gold, out var lost):
				LastSpill = new Spilled(chestId, gold, lost);
				_opening = null;
				ShopVersion++;
				// The record changed; ask for it again rather than keeping the old one.
				if (_badgeOpening is { } opened)
					Session.BadgeChestsAsked = Session.BadgeChestsAsked
						.Where(set => set != opened).ToArray();
				_badgeOpening = null;
				_honourAsking = false;
				AskSash();
				return true;
			// A refusal of a badge chest clears the buy and refreshes the sash, so the shelf
			// reflects the server's state.
			case var cmd when cmd == "no" && _opening == "badge" && line.Length > 3:
				_opening = null; ShopTrouble = Plain(line.Substring(3)); ShopVersion++;
				AskSash();
				return true;
			case "letter" when HonourLines.IsLetterHead(line, out var letterOn, out var period, out var count, out var decreeCount):
				_letterComing = (letterOn, period, count, decreeCount);
				_decreesComing = new(decreeCount);
				if (decreeCount == 0) LetterCame();
				return true;
			case "decree" when _decreesComing is not null && HonourLines.IsDecree(line, out var decree):
				_decreesComing.Add(decree);
				if (_decreesComing.Count == _letterComing?.Decrees) LetterCame();
				return true;
			case "decreed" when HonourLines.IsDecreed(line, out var what, out var slot, out var gold):
				// The paid gold stays until DecreePaidSeen; then the letter is asked for again.
				DecreePaid = gold;
				_honourAsking = false;
				AskLetter();
				return true;
			case "earned" when HonourLines.IsEarned(line, out var badge, out var step):
				// Earned badges pile up in _earned, and the letter is marked stale because the
				// decrees may have moved.
				_earned.Add((badge, step));
				PlayGames.Hold(badge, step);
				Session.LetterStale = true;
				Version++;
				HonourVersion++;
				return true;
			default:
				return false;
		}
	}

	private void SashCame()
	{
		if (_sashComing is not { } head) return;
		// One's own sash carries the chests still waiting beside its badges, seals and mina.
		Sash = new SashSaid(_badgesComing ?? new(), _chestsComing ?? new(), head.Seals, head.Mina);
		_sashComing = null;
		_badgesComing = null;
		_chestsComing = null;
		KeepWorn();
		_honourAsking = false;
		HonourVersion++;
	}

	/// <summary>
	/// Another person's sash is stored with an empty chest list and keyed by the header's who.
	/// </summary>
	private void TheirsCame()
	{
		if (_theirsComing is not { } head) return;
		_theirs[head.Who] = new SashSaid(_theirBadges ?? new(),
			System.Array.Empty<(string Id, int Step)>(), head.Seals, head.Mina);
		_theirsComing = null;
		_theirBadges = null;
		_honourAsking = false;
		HonourVersion++;
	}

	private void LetterCame()
	{
		if (_letterComing is not { } head) return;
		Decrees = new LetterSaid(head.On, head.Period, head.Count, _decreesComing ?? new());
		// Session keeps done and active decrees and treats the letter as fresh again.
		Session.DecreesDone = Decrees.Done;
		Session.DecreesActive = Decrees.Active;
		Session.LetterStale = false;
		_letterComing = null; _decreesComing = null;
		_honourAsking = false;
		HonourVersion++;
	}

	public (int Entry, int Players, int Hands)? KhabisQueuedAt { get; private set; }
	public int KhabisQueuedWith { get; private set; }

	/// <summary>
	/// Reported as seated only while the connection is still held.
	/// </summary>
	public bool KhabisSeated { get => _khabisSeated && _cord is not null; private set => _khabisSeated = value; }

	public bool KhabisBack { get; private set; }

	public int KhabisVersion { get; private set; }
	public (int Rank, int Of, int My, int Play)? KhabisMine { get; private set; }
	public int KhabisRanked { get; private set; }

	public void SitAtKhabis(int entry, int players, int hands)
	{
		// Does nothing without a connection or when already seated; the purse at sitting is kept
		// in Book.
		if (_cord is null || _sat) return;
		_sat = true;
		Book.PurseAtSit = Session.Purse;
		KhabisQueuedAt = (entry, players, hands);
		KhabisQueuedWith = 1;
		_cord.Tell(Quamevel.HaftKhabis.Net.KhabisLines.Sit(entry, players, hands));
		KhabisVersion++;
	}

	public void AskKhabisBoard()
	{
		// When there is no connection, the board request is remembered as owed instead of sent.
		_khabisBoardOwed = _cord is null; // ask once, where the line can be sent
		_cord?.Tell(Quamevel.HaftKhabis.Net.KhabisLines.Top(0));
	}
	public KhabisWired TakeKhabis()
	{
		// The fee is the first item of CalledTo when set, otherwise ForCup.
		long? fee = CalledTo is { } to ? to.Item1 : ForCup;
		// The connection and the Khabis lines heard so far pass to the new KhabisWired. Afterwards
		// this table holds no _cord, so later help and honour requests are queued, not sent.
		var wired = new KhabisWired(_cord, _khabisHeard.ToArray(), Launch.Said.Contains("--autoplay"),
			Counts, fee) { OfTheHouse = true, Cup = fee };
		_khabisHeard.Clear();
		_cord = null;
		_left = true;
		KhabisSeated = false;
		return wired;
	}
}
