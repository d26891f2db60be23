/*
 * Declares the per-instance state of this Godot control: id lists and maps, three step buttons,
 * counters, and a small Step record whose fields are mostly optional.
 */
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Bots;
using Quamevel.Hokm.Core;
using Quamevel.Hokm.Net;
using System.Collections.Generic;

namespace Quamevel.Hokm;

public partial class CupsView : Control
{
    private List<long> _order = new();

    private readonly Button[] _stepTaps = new Button[3];
    /// <summary>
    /// Starts at -1, which can never be an array index.
    /// </summary>
    private int _drawn = -1;
    private readonly Dictionary<long, CircleState> _circles = new();
    private double _sinceStartAsk = 99;
    private readonly List<Control> _ticking = new();

    public CupsView()
    {
    }

    /// <summary>
    /// Callers must give only Big and Small; the other three fields can be left out.
    /// </summary>
    private readonly record struct Step(string Big, string Small, Thing Thing = Thing.Coins, int Heap = 3, string Good = "");
}
