/*
 * Sends a game's board, rank and road asks over the wire and builds the answers from the lines
 * that come back, raising Version whenever the screen should redraw. Take hands each line first to
 * the ladder reader and then to the farr reader. A "top" head opens a lead page whose "rung" rows
 * are closed by the following "rank" line. A "top-more" head opens a further page that closes once
 * its row count arrives and is then appended to the kept board. Road stops are gathered the same
 * way after a "road" head. Results are also handed to Session.
 */
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

// Reading a game's leaderboards, rank and road at the table.
public sealed class GameBoard
{
    /// <summary>
    /// Null when built through AtTable, so asks still change state and Version but send nothing,
    /// and AskMore returns early.
    /// </summary>
    private readonly WiredTable? _wire;

    // A lead page on its way: which board, how many rows come, how many are ranked in all.
    private (string Which, int Rows, int Ranked)? _ladderComing;
    /// <summary>
    /// Rows for whichever page is in flight, lead or further. While it is null, no "rung" line is
    /// taken.
    /// </summary>
    private List<LadderRow>? _rungsComing;

    // A further page on its way: which board, how long the kept board was, how many rows come.
    private (string Which, int AppliesTo, int More)? _moreComing;

    private int? _stopsComing;
    private List<RoadStop>? _stops;

    // Already on screen, not in flight any more.
    internal bool Asking;

    // Taken up already: no second ask until more is asked for again.
    private readonly Dictionary<string, int> _moreAsked = [];

    // The page itself is the whole board, so there is nothing further to reach for.
    private readonly HashSet<string> _ladderWhole = [];

    /// <summary>
    /// Keyed by the rank that LadderLines.RankOf finds in the board's name.
    /// </summary>
    private readonly Dictionary<int, LadderSaid> _rankBoards = [];

    internal GameBoard(WiredTable? wire, string? game)
    {
        _wire = wire;
        // Game stays null for any name that GameLines.IsGame does not accept.
        Game = GameLines.IsGame(game) ? game : null;
    }

    public static GameBoard AtTable(string? game) => new(null, game);

    public string? Game { get; }

    public bool Heard { get; private set; }

    public LadderSaid? World { get; private set; }

    public LadderSaid? AmongFriends { get; private set; }

    public LadderSaid? RankBoard(int rank) => _rankBoards.GetValueOrDefault(rank);

    public RankSaid? Rank { get; private set; }

    public RankSaid? RankAfterGame { get; private set; }

    // An ask refused, which the player should see either way.
    public string? Trouble { get; private set; }

    // Raised every time the screen should redraw: an answer came in, or an ask failed
    // on its own.
    public int Version { get; internal set; }

    public FarrSaid? Farr { get; private set; }

    public RoadSaid? Road { get; private set; }

    public Move? MovedAfterGame { get; private set; }

    public FarrSaid? FarrAfterGame { get; private set; }

    internal void Ask(string line)
    {
        Trouble = null;
        Asking = true;
        // Version is raised before sending, so the screen can show the pending ask even when there
        // is no wire.
        Version++;
        _wire?.TellBoard(GameLines.Wrap(Game, line));
    }

    public void AskTop(string which) => Ask(LadderLines.Top(which));

    public void AskRank() => Ask("rank");

    public void AskRoad() => Ask("road");

    public void Claim(int step) => Ask(FarrLines.Claim(step));

    public (int Step, long When)? Claimed { get; private set; }

    public void ClaimedSeen() => Claimed = null;

    public (int Chance, int Step)? Faded { get; private set; }

    public void FadedSeen() => Faded = null;

    // Whether the page is still a shorter board than the ranked count and not a whole one
    // already found.
    public bool HasMore(LadderSaid board) =>
        board.Rows.Count < board.Ranked && !_ladderWhole.Contains(board.Which);

    // Asks for the next page once per length of the board shown.
    public void AskMore(LadderSaid board)
    {
        // Unlike Ask, this leaves Asking, Trouble and Version untouched.
        if (_wire is not { CordOpen: true } || !HasMore(board)) return;
        // The default of -1 lets the first ask through. A board still showing 50 rows asks for the
        // page at offset 50 once, and later calls return until MoreHeard clears the entry.
        if (_moreAsked.GetValueOrDefault(board.Which, -1) == board.Rows.Count) return;

        _moreAsked[board.Which] = board.Rows.Count;

        _wire.TellBoard(GameLines.Wrap(Game, LadderLines.Top(board.Which, board.Rows.Count)));
    }

    internal void Refused(string why)
    {
        Asking = false;
        Trouble = why;
        Version++;
    }

    // The board already told, to keep growing under further pages.
    LadderSaid? Kept(string which) => which switch
    {
        "friends" => AmongFriends,
        _ when LadderLines.RankOf(which) is { } rank => RankBoard(rank),
        _ => World
    };

    // The page is whole: add it to the board already kept, or stop reaching for more.
    void MoreHeard()
    {
        // Only reached while a further page is pending, from the "top-more" head or its last rung.
        var (which, appliesTo, _) = _moreComing!.Value;
        List<LadderRow> pushed = _rungsComing ?? [];

        _moreComing = null;
        _rungsComing = null;
        _moreAsked.Remove(which);

        LadderSaid? kept = Kept(which);

        // The page is dropped if the kept board changed length meanwhile. For example, if it was
        // asked for at 50 rows but a fresh lead page of 20 rows replaced the board, 50 does not
        // equal 20.
        if (kept is null || kept.Rows.Count != appliesTo) return;

        if (pushed.Count == 0)
        {
            // An empty further page means nothing lies beyond, so HasMore stays false until a new
            // lead page clears this mark.
            _ladderWhole.Add(which);
            return;
        }

        // The copy keeps Ranked and the board's own rank and extends only the rows.
        LadderSaid grown = kept with { Rows = kept.Rows.Concat(pushed).ToList() };

        switch (which)
        {
            case "friends":
                AmongFriends = grown;
                break;
            case { } of when LadderLines.RankOf(of) is { } key:
                _rankBoards[key] = grown;
                break;
            default:
                World = grown;
                break;
        }

        // Version rises only when rows were added; the early returns leave the screen as it is.
        Version++;
    }

    internal bool Take(string line)
    {
        // Because of the short-circuit, TakeFarr sees a line only when the ladder reader did not
        // take it.
        bool taken = TakeLadder(line) || TakeFarr(line);

        if (taken) Heard = true;

        return taken;
    }

    bool TakeLadder(string line)
    {
        LadderRow row = default;

        switch (Lines.Words(line)[0])
        {
            case "top" when LadderLines.IsHead(line, out string which, out int appliesTo, out int ranks):
                _ladderComing = (which, appliesTo, ranks);
                // A new lead page cancels any further page in flight, so later rungs go to this
                // page.
                _moreComing = null;
                _rungsComing = new List<LadderRow>(appliesTo);
                return true;
            case "top-more" when LadderLines.IsMore(line, out string moreWhich, out int moreApplies, out int more):
                _ladderComing = null;
                _moreComing = (moreWhich, moreApplies, more);
                _rungsComing = new List<LadderRow>(more);
                // A further page with zero rows closes at once and marks the board whole.
                if (more == 0) MoreHeard();
                return true;
            case "rung" when _rungsComing is not null && LadderLines.IsRung(line, out row):
                _rungsComing.Add(row);
                // Only further pages close on count. Lead-page rungs keep gathering until the
                // "rank" line.
                if (_moreComing is { } pageWant && _rungsComing.Count >= pageWant.More) MoreHeard();
                return true;
            case "rank" when LadderLines.IsMine(line, out int? level, out int score, out int? place, out int? ranked):
                RankSaid said = new(level, score, place, ranked);
                if (_ladderComing is { } want)
                {
                    List<LadderRow> mine = _rungsComing ?? [];
                    // Rows already loaded beyond a shorter fresh page are kept. With 60 kept rows,
                    // a 20-row page and 100 ranked, rows 21 to 60 are appended again, giving 60.
                    // An empty fresh page replaces the board outright.
                    if (Kept(want.Which) is { } kept && mine.Count > 0
                        && mine.Count < want.Ranked && kept.Rows.Count > mine.Count)
                        mine.AddRange(kept.Rows.Skip(mine.Count));
                    // A fresh lead page makes earlier further-page marks stale, so both are reset.
                    _ladderWhole.Remove(want.Which);
                    _moreAsked.Remove(want.Which);
                    LadderSaid board = new(want.Which, mine, want.Ranked, said);
                    switch (want.Which)
                    {
                        case "friends":
                            AmongFriends = board;
                            break;
                        case { } of when LadderLines.RankOf(of) is { } key:
                            _rankBoards[key] = board;
                            // The place is stored only when the player's own level maps to this
                            // board's rank.
                            if (level is { } mineLevel && LadderLines.Of(mineLevel).Item1 == key)
                                Session.RankPlaceSaid(Game, key, place);
                            break;
                        default:
                            World = board;
                            Rank = said;
                            Session.KeepRank(Game, said);
                            break;
                    }
                    _ladderComing = null;
                    _rungsComing = null;
                }
                else
                {
                    // A rank line that arrives without a lead page and with no ask pending is
                    // taken as the rank after a game, and the table is told it moved.
                    if (!Asking)
                    {
                        RankAfterGame = said;
                        _wire?.TableMoved();
                    }
                    Rank = said;
                    Session.KeepRank(Game, said);
                }
                Asking = false;
                Version++;
                return true;
            default:
                return false;
        }
    }

    bool TakeFarr(string line)
    {
        Move moved = default;
        RoadStop stop = default;

        switch (Lines.Words(line)[0])
        {
            case "farr" when FarrLines.IsMine(line, out int step, out int points, out int toNext):
                Farr = new FarrSaid(step, points, toNext);
                Session.KeepFarr(Game, Farr);
                // The first farr line heard after a "moved" line becomes the farr after the game.
                if (MovedAfterGame is not null && FarrAfterGame is null)
                {
                    FarrAfterGame = Farr;
                    _wire?.TableMoved();
                }
                Version++;
                return true;
            case "moved" when FarrLines.IsMoved(line, ref moved):
                MovedAfterGame = moved;
                // This is cleared so the next farr line fills it again.
                FarrAfterGame = null;
                Asking = false;
                Version++;
                _wire?.TableMoved();
                return true;
            case "road" when FarrLines.IsRoadHead(line, out int stops):
                _stopsComing = stops;
                _stops = new List<RoadStop>(stops);
                // A road with zero stops lands at once.
                if (stops == 0) Landed();
                return true;
            case "stop" when _stops is not null && FarrLines.IsStop(line, ref stop):
                _stops.Add(stop);
                if (_stops.Count >= _stopsComing) Landed();
                return true;
            case "claimed" when FarrLines.IsClaimed(line, out int claimedStep, out long when):
                Claimed = (claimedStep, when);
                Asking = false;
                Version++;
                // The road is asked for again after a claim, which sets Asking once more and
                // raises Version a second time.
                AskRoad();
                return true;
            case "faded" when FarrLines.IsFaded(line, out int chance, out int fadedStep):
                Faded = (chance, fadedStep);
                Version++;
                return true;
            default:
                return false;
        }
    }

    // The road is whole: keep it in step order.
    void Landed()
    {
        // With no stops, Road keeps its earlier value, and that is what Session.KeepRoad receives.
        if (_stops is { Count: > 0 } stops)
            Road = new RoadSaid(stops.OrderBy(stop => stop.Step).ToArray());

        Session.KeepRoad(Game, Road);
        _stops = null;
        Asking = false;
        _stopsComing = null;
        Version++;
    }
}
