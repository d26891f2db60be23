/*
 * Holds the state of a Godot control that runs a list of steps over card slots: the hand, the
 * other seats, the trick, the widow and laid-down cards, plus four-entry and two-entry counters.
 * Each Step bundles optional callbacks for laying out, judging an Act into a Verdict, and
 * following up or handling a miss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Quamevel.Cards;
using Quamevel.Hokm.Core;

namespace Quamevel.Hokm;

public partial class ShelemSchoolView : Control
{
    private readonly SeatPlate[] _plates = new SeatPlate[4];
    private List<ShelemSchoolView.Step> _steps = new List<ShelemSchoolView.Step>();
    private readonly List<CardSlot> _hand = new List<CardSlot>();
    /// <summary>
    /// Range builds four separate lists, so no two entries share one list instance.
    /// </summary>
    private readonly List<CardSlot>[] _theirs = Enumerable.Range(0, 4).Select(_ => new List<CardSlot>()).ToArray();
    /// <summary>
    /// Each entry pairs an int with a played slot, and list order keeps the order of play.
    /// </summary>
    private readonly List<(int, CardSlot)> _trick = new List<(int, CardSlot)>();
    private readonly List<CardSlot> _widow = new List<CardSlot>();
    private readonly List<CardSlot> _laid = new List<CardSlot>();
    private readonly string[] _said = new string[4];
    private readonly int[] _points = new int[2];
    private readonly int[] _taken = new int[2];
    private readonly List<CardSlot> _spread = new List<CardSlot>();
    private readonly List<(Vector2, string)> _labels = new List<(Vector2, string)>();
    private readonly List<CardSlot> _kept = new List<CardSlot>();
    /// <summary>
    /// Being a set, adding the same slot twice leaves one entry.
    /// </summary>
    private readonly HashSet<CardSlot> _layingDown = new HashSet<CardSlot>();

    private static readonly Color OnTable = new Color("f0e5c9");

    private sealed class Step
    {
        public Action? Lay;
        public Func<ShelemSchoolView.Act, ShelemSchoolView.Verdict>? Judge;
        public Action? After;
        public Action? Missed;
        public bool Picks;
        public Func<Card, bool>? Can;
        public bool Bidding;
        public bool Laying;
        public int[]? Numbers;
        public bool Signed;
        public string[]? Plaques;
        public ShelemSchoolView.Act? Answer;
        public string Line = string.Empty;
        /// <summary>
        /// Unless a step sets them, Rests is 1.6 and Line is empty, not null.
        /// </summary>
        public double Rests = 1.6;
    }

    /// <summary>
    /// Card and Number default to null and 0, so an Act can carry only What.
    /// </summary>
    private readonly record struct Act(ShelemSchoolView.Doing What, Card? Card = null, int Number = 0);

    private readonly record struct Verdict(bool Right, bool Wait, string? Line = null)
    {
        /// <summary>
        /// Yes is the only preset with Right true; Hold and Ignore both set Wait and differ only in
        /// Line, null versus "-", while No sets neither flag and carries the given line.
        /// </summary>
        public static ShelemSchoolView.Verdict Yes => new ShelemSchoolView.Verdict(true, false, null);
        public static ShelemSchoolView.Verdict Hold => new ShelemSchoolView.Verdict(false, true, null);
        public static ShelemSchoolView.Verdict Ignore => new ShelemSchoolView.Verdict(false, true, "-");
        public static ShelemSchoolView.Verdict No(string line) => new ShelemSchoolView.Verdict(false, false, line);
    }
}
