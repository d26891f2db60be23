using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using Quamevel.Hokm.Transport;

namespace Quamevel.Hokm;

/// <summary>
/// A local sample of the pairs game, with no table behind it. Thirteen tiles (six kinds twice and a joker) are
/// shuffled with a fixed seed; clicking a tile turns it, and two turned tiles that match (or a tile and the joker)
/// are won. A miss costs one of the turns left; when none are left, more can be bought once.<br/><br/>

/// The word after <c>--pairs-sample</c> on launch picks the starting standing: <c>locked</c>, <c>done</c>,
/// <c>playing</c>, <c>buy</c> (playing with no turns left), or <c>ready</c> otherwise.
/// </summary>
public sealed class PairsSample
{
    public WiredTable Wire { get; }

    public PairsSample()
    {
        // The wire is built on a cord task that never completes, so nothing is sent; the sample
        // only feeds it what a table would have said.
        Wire = new WiredTable(new TaskCompletionSource<Cord>().Task, "sample", HokmRules.Standard);
        // Tops the purse up to 1840 only when it is missing or under 500, so one extra-turn
        // purchase can always be paid for.
        if ((Session.Purse ?? 0) < 500) Session.Purse = 1840;
        var sent = Launch.Said.SkipWhile(w => w != "--pairs-sample").Skip(1).FirstOrDefault() ?? "";
        _streak = sent == "locked" ? 1 : 3;
        _left = sent == "buy" ? 0 : 5;
        _won = sent == "done" ? 2 : sent is "playing" or "buy" ? 1 : 0;
        _bought = false;
        _standing = sent switch { "locked" => "locked", "done" => "done", "playing" or "buy" => "playing", _ => "ready" };

        _hidden = (string[])[
            "japan.koi", "carpet.heris", "andalus.lions", "china.pearl", "limited.shamseh#23", "coins",
        ];
        _hidden = _hidden.Concat(_hidden).Append("joker").ToArray();
        var shuffler = new RandomNumberGenerator { Seed = 7 };
        // Fisher–Yates shuffle with a fixed seed of 7, so every launch deals the same order and
        // the printed layout stays valid.
        for (var i = _hidden.Length - 1; i > 0; i--)
        {
            var j = shuffler.RandiRange(0, i);
            (_hidden[i], _hidden[j]) = (_hidden[j], _hidden[i]);
        }
        // Standings that begin with a win show the koi pair as already matched; "done" also shows
        // the coins pair, making two wins.
        if (_won > 0)
            foreach (var slot in Enumerable.Range(0, 13).Where(slot => _hidden[slot] == "japan.koi").ToArray()) _matched[slot] = true;

        if (_won > 1)
            foreach (var slot in Enumerable.Range(0, 13).Where(slot => _hidden[slot] == "coins").ToArray()) _matched[slot] = true;

        Say();
        GD.Print("pairs sample: " + string.Join(' ', _hidden));
    }

    /// <summary>The board last told, and a count that goes up each time one is told.</summary>
    public static PairsBoard? Last { get; private set; }
    public static int Version { get; private set; }

    private static PairsSample? _current;
    public static PairsSample Current => _current ??= new PairsSample();

    public static void Lay() => _ = Current;   // the scene's own — this one materialises itself when questioned.

    private readonly string[] _hidden;
    private readonly bool[] _matched = new bool[13];
    private int _open = -1, _left, _won;
    private bool _bought;
    private int _streak;
    private string _standing;

    /// <summary>Reads a dealt tile: the kind, and the ordinal after a '#', else 0.</summary>
    private static (string Kind, int Ordinal) Read(string card)
    {
        var hash = card.IndexOf('#');
        // "limited.shamseh#23" reads as ("limited.shamseh", 23); a tile with no '#' reads with
        // ordinal 0. A non-numeric ordinal would throw.
        return hash < 0 ? (card, 0) : (card[..hash], int.Parse(card[(hash + 1)..]));
    }

    /// <summary>Tells the board; once the session is done, also tells the tiles that were never matched.</summary>
    private void Say()
    {
        Wire.Overhear(Board());
        if (_standing != "done") return;
        Wire.Overhear(PairsLines.Rest("2026-10-12",
            Enumerable.Range(0, 13).Where(slot => !_matched[slot]).Select(slot => new PairsCard(slot, Read(_hidden[slot]).Kind, Read(_hidden[slot]).Ordinal))));
    }

    private string Board()
    {
        var cards = Enumerable.Range(0, 13).Select(slot => _matched[slot]
            ? new PairsCard(slot, Read(_hidden[slot]).Kind, Read(_hidden[slot]).Ordinal)
            : new PairsCard(slot, null, 0)).ToArray();
        // Streak 1–2 needs one match, 3–4 needs two, 5 or more needs three; the sample's streak of
        // 3 gives a goal of 2.
        var goal = _streak < 3 ? 1 : _streak < 5 ? 2 : 3;
        // Buying is offered only when turns are out, none were bought yet and the goal is unmet.
        var bought = _left == 0 && !_bought && _won < goal;
        // Building the board is also where the session ends, so every change must go through Say
        // for "done" to be reached.
        if (_won >= goal || (_left == 0 && _bought)) _standing = "done";
        Last = new PairsBoard("2026-10-12", "clubs", _streak, _standing, _streak + 2, _left, goal, _won, _open, bought, 500, 500, 700, cards);
        Version++;
        return PairsLines.Board(Last.Value);
    }

    public void Turn(int slot)
    {
        // Ignores clicks on a won tile, on the tile already open, or once turns are out or the
        // session is locked or done.
        if (_standing is "locked" or "done" || _left == 0 || _matched[slot] || _open == slot) return;
        _standing = "playing";
        var (kind, ordinal) = Read(_hidden[slot]);
        if (_open < 0)
        {
            _open = slot;
            Wire.Overhear(PairsLines.Turned([new PairsCard(slot, kind, ordinal)], false, null, Session.Purse.GetValueOrDefault()));
            Say();
            return;
        }
        var (other, otherOrdinal) = Read(_hidden[_open]);
        // Matching compares the whole dealt string, ordinal included, while a joker on either side
        // matches anything.
        var matched = _hidden[_open] == _hidden[slot] || kind == "joker" || other == "joker";
        PairsPrize? prize = null;
        if (matched)
        {
            _matched[_open] = _matched[slot] = true;
            _won++;
            // With a joker, the prize is the other tile; if the first tile was the joker, the
            // second tile's kind wins.
            var (winner, winnerOrdinal) = kind == "joker" ? (other, otherOrdinal) : (kind, ordinal);
            if (winner == "coins")
            {
                Session.Purse = Session.Purse.GetValueOrDefault() + 500;
                prize = new(null, 0, 500, null);
            }
            else prize = new(winner, winnerOrdinal, 0, winner.StartsWith("limited.", StringComparison.Ordinal) ? "limited" : winner == "japan.koi" ? "rare" : "common");
        }
        else _left--;
        Wire.Overhear(PairsLines.Turned([new(_open, other, otherOrdinal), new(slot, kind, ordinal)], matched, prize, Session.Purse.GetValueOrDefault()));
        // Reset after the turned message so that message can still report the first tile's slot.
        _open = -1;
        Say();
    }

    public void Buy()
    {
        // A single purchase per session, and only when no turns remain.
        if (_left > 0 || _bought) return;
        _bought = true;
        _left = 3;
        // The purse is clamped at 0 rather than going negative.
        Session.Purse = Math.Max(0, Session.Purse.GetValueOrDefault() - 500);
        Wire.Overhear(PairsLines.Bought(Session.Purse.GetValueOrDefault(), false));
        Say();
    }

    PairsCard Shown(int slot)
        => _matched[slot] ? new PairsCard(slot, Read(_hidden[slot]).Kind, Read(_hidden[slot]).Ordinal) : new(slot, null, 0);
}
