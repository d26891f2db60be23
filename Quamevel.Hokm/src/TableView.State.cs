/*
 * Holds the per-instance state of the TableView control and does no work of its own. It keeps
 * fixed four-element arrays, dictionaries and sets keyed by card, play or a team-and-number pair,
 * and integer or double markers that start at -1. The readonly collection fields keep one instance
 * for the control's lifetime while their contents can change; the other fields can be reassigned.
 */
using System;
using System.Collections.Generic;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

public partial class TableView : Control
{
    /// <summary>
    /// Each of the four early arrays has exactly four entries, so an index into them must be 0 to
    /// 3; the bool arrays start all false.
    /// </summary>
    private readonly CardSlot[] _earlySlots = new CardSlot[4];
    private readonly bool[] _earlyGoing = new bool[4];
    private readonly bool[] _earlyLanding = new bool[4];
    private readonly bool[] _earlyIntoTrick = new bool[4];
    /// <summary>
    /// Starts as a cached empty array rather than null, so a read before any assignment sees zero
    /// plays.
    /// </summary>
    private IReadOnlyList<CardPlay> _glanced = Array.Empty<CardPlay>();
    private int _guideRound = -1;
    private readonly Dictionary<Card, CardSlot> _runSlots = new();
    private readonly HashSet<Card> _runMoving = new();
    private readonly Dictionary<Card, (Vector2, float)> _runIntoTrick = new();
    private readonly Dictionary<Card, int> _runStood = new();
    private readonly Dictionary<Card, CardSlot> _runHome = new();
    private readonly Dictionary<CardPlay, ulong> _landsAt = new();
    private readonly HashSet<CardPlay> _straight = new();
    private string[] _args = Array.Empty<string>();
    private readonly Figure[] _seats = new Figure[4];
    private int _middleDeal = -1;
    private double _middleUntil = -1d;
    private int _middleSaid = -1;
    private readonly HashSet<Seat> _muted = new();
    private readonly SeatPlate[] _plates = new SeatPlate[4];
    private readonly TextureRect[] _dishes = new TextureRect[4];
    private readonly List<CardSlot> _hand = new();
    private readonly List<CardSlot> _theirs = new();
    private readonly List<CardSlot> _piles = new();
    /// <summary>
    /// Tuple keys compare by value, so two entries with the same team and tag share one slot.
    /// </summary>
    private readonly Dictionary<(Team Side, int Tag), (Vector2?, int)> _kept = new();
    private readonly Dictionary<(Team, int), Hourglass.Sand> _sand = new();
    private readonly Dictionary<(Team, int), (CardSlot Pile, Rect2 Area, int)> _pileOf = new();
    private readonly Dictionary<(Team, int), Vector2> _lain = new();
    private readonly List<(CardPlay Play, CardSlot Slot)> _onTable = new();
    private readonly HashSet<CardPlay> _veiled = new();
    private IReadOnlyList<CardPlay> _tableBefore = Array.Empty<CardPlay>();
    private IReadOnlyList<CardPlay> _announced = Array.Empty<CardPlay>();
    private int _handBefore = -1;
    private int _theirsBefore = -1;
    private readonly ReachSpot _cutSpot = new ReachSpot { Loose = true, Visible = false };
    /// <summary>
    /// Like the other int markers here, these start at -1, below any count of zero or more, so
    /// comparing them with such a count finds a difference.
    /// </summary>
    private int _drawn = -1;
    private int _flipsShown = -1;
    private int _dealtAt = -1;
    private string _dressed = "tile";
    private readonly List<(Seat seat, Card? card, double at, bool middle)> _launches = new();
    private readonly List<Card> _order = new();
    private readonly List<Card> _seenMine = new();
    private readonly int[] _shown = new int[4];
    /// <summary>
    /// Each array element gets its own new list, so the four entries never share contents.
    /// </summary>
    private readonly List<CardSlot>[] _fans = { new(), new(), new(), new() };
    private double _hokmAt = -1d;
    private int _roundPlanned = -1;
    private readonly Dictionary<Card, CardSlot> _handKept = new();
    private readonly List<CardSlot> _left = new();
    private readonly Dictionary<(Team, int), (Vector2?, int)> _keptLaid = new();
    private readonly List<Rect2> _barred = new();
    /// <summary>
    /// Starts at the largest ulong value, so any smaller time compares as earlier until a real
    /// value is stored.
    /// </summary>
    private ulong _barredAt = ulong.MaxValue;
    /// <summary>
    /// The array initializer builds a separate dictionary for each of the four entries.
    /// </summary>
    private readonly Dictionary<string, int>[] _moods = { new(), new(), new(), new() };
    private readonly IReadOnlyList<WornCard>[] _wornWarmed = new IReadOnlyList<WornCard>[4];
    private readonly int[] _wornCounted = new int[4];

    /// <summary>
    /// Static, so every TableView shares this one array of string and integer pairs.
    /// </summary>
    private static readonly (string, int)[] SampleEarned =
    {
        ("brave-two", 1),
        ("trick-taker", 2),
        ("spectator", 1),
    };
}
