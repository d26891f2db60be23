using Godot;
using Quamevel.Cards;
using Quamevel.Shelem.Core;
using System.Collections.Generic;

namespace Quamevel.Hokm;

/// <summary>A gesture made from a shelem seat: the seat, where it points, what it is, and its token.</summary>
public sealed record ShelemGesture(int Seat, int At, string Thing, string Token);

/// <summary>A shelem table, alone or over the wire: who sits where, what the rules are, and the play.</summary>
public interface IShelemTable
{
    ShelemRules Rules { get; }
    int Me { get; }
    bool Autoplay { get; }
    /// <summary>
    /// Default reads the rules each time, so it follows whatever Rules currently returns.
    /// </summary>
    int GameTo { get => Rules.GameTo; }
    /// <summary>
    /// Team is derived from this client's own seat, never from the seat whose turn it is.
    /// </summary>
    int MyTeam { get => ShelemRules.TeamOf(Me); }
    /// <summary>
    /// Null until View names a declarer.
    /// </summary>
    int? Hakem => View.Declarer;
    int ChairOf(int seat);
    string NameOf(int seat);
    string FaceOf(int seat);
    IReadOnlyList<Net.WornCard> FlourishesOf(int seat);
    bool IsBot(int seat);

    /// <summary>The cards put out longside, each with the seat that did it.</summary>
    IReadOnlyList<(int Seat, Card Card)> Flips { get; }

    SeatView View { get; }
    int? Winner { get; }
    bool Pending { get; }
    bool TryNext(out ShelemEvent happened);
    void Update(double seconds);
    void Say(int? amount);
    void Lay(IReadOnlyList<Card> cards, Quamevel.Shelem.Core.Call call);
    void Play(Card card);
    void PlayEarly(Card card) { }
    void TakeBackEarly() { }

    /// <summary>Lead more than one card at once.</summary>
    void LeadRun(IReadOnlyList<Card> cards) { }

    void Square() { }

    /// <summary>
    /// Default reports nothing taken, for tables that never square.
    /// </summary>
    bool TryTakeSquared() => false;
    void NextRound();
    bool InSchool => false;
    bool Online => false;
    bool Answered => false;
    bool DealWaiting => false;
    (double Clock, double Budget)? TurnClock => null;
    void Clocks(double seconds) { }

    /// <summary>Play again with a fresh deal if the wire allows it.</summary>
    IShelemTable? Again() => null;

    void Leave() { }
}

/// <summary>Where a shelem paper belongs: its keeper, its place, and how it is turned.</summary>
public readonly record struct ShelemArranged(int Keeper, int Index, int Across, int Down, int Turns, bool Placed = true, bool Carried = false)
{
    /// <summary>
    /// Redeclared as init properties so "with" copies can change single fields.
    /// </summary>
    public int Keeper { get; init; } = Keeper;
    public int Index { get; init; } = Index;
    public int Across { get; init; } = Across;
    public int Down { get; init; } = Down;
    public int Turns { get; init; } = Turns;

    public bool Placed { get; init; } = Placed;

    public bool Carried { get; init; } = Carried;
}
