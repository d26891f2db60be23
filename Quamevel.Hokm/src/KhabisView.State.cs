/*
 * Keeps the per-view state for a table whose arrays are sized for four seats. Card slots are
 * tracked in several places: the local hand keyed by card, one list per other seat, and a shared
 * pile. There are also plates, marks, suit buttons, shown win counts, a queue of deferred actions
 * with a wait value, and a bot instance. DrawRing reads the current place, and NotWaiting filters
 * slots against the waiting set.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.HaftKhabis.Bots;
using Quamevel.Hokm;

namespace Quamevel.Hokm;

public partial class KhabisView : Control
{
    private IReadOnlyList<string> _sayings = Phrases.Drawn();
    private readonly List<CardSlot> _owed = new();
    private readonly Drawn[] _winsPlaques = new Drawn[4];
    private readonly Queue<System.Action> _rehearsed = new();
    private readonly HardBrain _rehearser = new();
    private double _rehearseWait = 1d;
    private readonly Dictionary<Card, CardSlot> _mine = new();
    /// <summary>
    /// Builds a separate list for each index 0 to 3, so no two seats share one list.
    /// </summary>
    private readonly List<CardSlot>[] _theirs = Enumerable.Range(0, 4).Select(_ => new List<CardSlot>()).ToArray();
    private readonly List<CardSlot> _pile = new();
    private readonly SeatPlate[] _plates = new SeatPlate[4];
    private readonly Drawn[] _marks = new Drawn[4];
    private readonly List<Button> _suits = new();
    private int _shownDirection = 1;
    private readonly int[] _shownWins = new int[4];
    private string _place = "tile";
    /// <summary>
    /// NotWaiting rejects any slot in this set. Adding the same slot twice still leaves a single
    /// entry.
    /// </summary>
    private readonly HashSet<CardSlot> _waiting = new();

    private static readonly Vector2 NeedleHub = new(0.5f, 0.558f);
    private static readonly Rect2 PlaqueOfThree = new(0.05f, 0.31f, 0.9f, 0.38f);
    private static readonly Rect2 PlaqueOfFive = new(0f, 0.31f, 0.98f, 0.38f);
    private static readonly float[] SocketsOfThree = { 0.283f, 0.503f, 0.727f };
    private static readonly float[] SocketsOfFive = { 0.149f, 0.32f, 0.492f, 0.668f, 0.84f };
    private static readonly Rect2 WinSeal = new(0.15f, 0.02f, 0.68f, 0.66f);
    static readonly string[] Houses = { "Fereydun", "Tur", "Iraj", "Salm" };

    // The table's ring, drawn for the current place with its count of seats.
    private void DrawRing(CanvasItem canvas, Vector2 size)
    {
        var area = new Rect2(Vector2.Zero, size);
        // The seat count comes from the place string, so changing _place changes both the ring
        // drawn and its number of seats.
        int seats = Tables.NoOnTheTable(_place);
        Tables.DrawRing(canvas, _place, area, null, null, true, seats);
    }

    private bool NotWaiting(CardSlot slot) => !_waiting.Contains(slot);
}
