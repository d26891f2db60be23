using System;
using System.Collections.Generic;
using Godot;
using Quamevel.Cards;

namespace Quamevel.Hokm;

public partial class SchoolView : Control
{
    /// <summary>
    /// Indexed by seat 0 to 3; TurnTo writes IsTurn on all four, so every entry must be set before
    /// it is first called.
    /// </summary>
    private readonly SeatPlate[] _plates = new SeatPlate[4];
    private readonly List<CardSlot> _cards = new();
    private readonly List<Control> _laid = new();
    private readonly Random _dice = new();
    private List<Step> _steps = new();

    /// <summary>Every disc drawn on the table: where it sits, whose seat it belongs to and how it is painted.</summary>
    private readonly List<(Rect2 space, int disc, Action<CanvasItem, Rect2> paint)> _discs = new();
    private readonly List<ReachSpot> _reachDiscs = new();
    private readonly HashSet<CardSlot> _glowing = new();
    /// <summary>
    /// One entry per seat, matching the four plates.
    /// </summary>
    private readonly double[] _shaking = new double[4];
    private readonly HashSet<int> _green = new();
    private readonly Dictionary<int, double> _red = new();
    private readonly HashSet<CardSlot> _swept = new();
    private readonly List<CardSlot> _shownCards = new();
    private double _idleFor = 7;

    private static readonly Suit[] Families = [Suit.Hearts, Suit.Diamonds, Suit.Spades, Suit.Clubs];
    private static readonly Color OnTable = new("f0e5c9");

    /// <summary>Back closes the word list when it is open, otherwise it leaves the lesson.</summary>
    private bool BackPressed()
    {
        // Back is always reported as handled, so leaving happens only when the word list is
        // already closed.
        if (_wordsOpen)
        {
            _wordsOpen = false;
        }
        else
        {
            Leave();
        }

        // Redraw on both branches, since closing the word list changes what is painted even when
        // the lesson stays.
        QueueRedraw();
        return true;
    }

    private void OpenWords()
    {
        _wordsOpen = true;
        QueueRedraw();
    }

    private void InkDraw(CanvasItem on, Vector2 at)
    {
        DrawOver(on);
    }

    /// <summary>Marks the given seats as the ones to act, leaving what lies on the table.</summary>
    private void TurnTo(params int[] places)
    {
        // A seat still pointed at is let go first, so it cannot later restore an old turn mark.
        Unshow();
        for (int place = 0; place < 4; place++)
        {
            // Seats missing from the list are switched off; calling with no seats leaves nobody to
            // act.
            _plates[place].IsTurn = Array.IndexOf(places, place) >= 0;
            _plates[place].QueueRedraw();
        }
    }

    /// <summary>Where a tap landed: on a card, a seat, or a disc.</summary>
    private readonly record struct Hit(CardSlot Card, int Place, int Disc);

    /// <summary>One step of a lesson: what it lays out, what it says and what it waits for.</summary>
    private sealed class Step
    {
        public Action Lay;
        public Func<Hit, Verdict> Tap;
        public Func<CardSlot, bool> Carries;
        public Func<string, object> Named;
        public Func<CardSlot, CardSlot, IReadOnlyList<CardSlot>> Between;
        public string Line = string.Empty;
        public object[] Args = Array.Empty<object>();
    }
}
