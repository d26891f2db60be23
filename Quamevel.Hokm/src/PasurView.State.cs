/*
 * Holds the view's state: card-to-slot maps and lists for the player's hand, the opponent, the
 * floor and the pack, plus two-element arrays indexed by seat for piles, sur marks, tallies and
 * plates. It also holds seal colours and small helpers for drawing the tile, building cards and
 * checking the waiting set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Quamevel.Hokm;

public partial class PasurView : Control
{
    private int[] _bookSurs = new int[2];

    private IReadOnlyList<string> _sayings = Phrases.Drawn();

    private string _place = "tile";

    private string _hintedFor = string.Empty;

    /// <summary>
    /// Keyed by card, so each card maps to at most one slot here.
    /// </summary>
    private readonly Dictionary<Quamevel.Cards.Card, CardSlot> _mine = [];
    private readonly List<CardSlot> _theirs = [];
    private readonly Dictionary<Quamevel.Cards.Card, CardSlot> _floor = [];
    /// <summary>
    /// Each two-element array is indexed by seat, 0 or 1; both seats start with an empty list.
    /// </summary>
    private readonly List<CardSlot>[] _surMarks = [[], []];
    private readonly List<CardSlot> _packCards = [];
    private readonly Drawn[] _piles = new Drawn[2];
    private readonly List<CardSlot>[] _pileCards = [[], []];
    private readonly Hourglass.Sand[] _pileSand = new Hourglass.Sand[2];
    private readonly Drawn[] _tallies = new Drawn[2];
    private readonly List<Quamevel.Cards.Card>[] _shownTaken = [[], []];
    private readonly int[] _shownSurs = new int[2];
    private readonly SeatPlate[] _plates = new SeatPlate[2];
    private readonly string[] _facesOn = new string[2];
    private readonly HashSet<Quamevel.Cards.Card> _picked = [];

    static readonly Color SealDark = new(0.42f, 0.27f, 0.06f);
    static readonly Color SealGold = new(0.86f, 0.65f, 0.20f);
    static readonly Color SealLight = new(0.98f, 0.87f, 0.52f);
    static readonly Color SealInk = new(0.45f, 0.08f, 0.06f);
    /// <summary>
    /// Draws the ring over the whole area from the origin to size.
    /// </summary>
    private void DrawTile(CanvasItem canvas, Vector2 size) => Tables.DrawRing(canvas, _place, new Rect2(Vector2.Zero, size), existing: Tables.NoOnTheTable(_place));
    private readonly HashSet<CardSlot> _waiting = [];

    /// <summary>
    /// Builds one card per rank in the given suit, in rank order; with no ranks the result is an
    /// empty array.
    /// </summary>
    internal static Quamevel.Cards.Card[] Suited(Quamevel.Cards.Suit suit, params Quamevel.Cards.Rank[] ranks) => ranks.Select(rank => new Quamevel.Cards.Card(suit, rank)).ToArray();
    /// <summary>
    /// A null slot counts as not waiting, so callers need no separate null check.
    /// </summary>
    private bool NotWaiting(CardSlot slot) => slot is null || !_waiting.Contains(slot);
}
