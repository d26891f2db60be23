using System;
using System.Collections.Generic;
using Godot;

namespace Quamevel.Hokm;

/// <summary>
/// A stand-in calling source for trying the widget without a match. In mode
/// <c>answer</c> your partner has asked and you and the next seat are asked;
/// in mode <c>flag</c> only the ask button shows; otherwise you have asked.
/// The next seat always says yes, and the clock counts down from thirty
/// seconds. Asking and answering do nothing.
/// </summary>
public sealed class SampleCalling : ICallingOff
{
    readonly ITableSource _table;
    readonly string _mode;
    /// <summary>
    /// The clock starts when the source is made, not when the overlay is shown.
    /// </summary>
    readonly double _since = Time.GetTicksMsec() / 1000.0;

    public SampleCalling(ITableSource table, string mode)
    {
        _table = table;
        _mode = mode;
    }

    bool Answering => _mode == "answer";
    public Core.Seat Me => _table.View.Me;
    public Core.TurnDirection Direction => _table.View.Direction;
    public string? NameOf(Core.Seat seat) => _table.NameOf(seat);
    public bool MayAskToCallOff => _mode == "flag";

    /// <summary>
    /// The flag mode has no call running, so only the ask button shows.
    /// </summary>
    public (Core.Seat asker, IReadOnlyList<Core.Seat> waiting)? Calling
        => _mode == "flag" ? null
        : Answering ? (Core.Seats.Partner(Me), new[] { Me, Core.Seats.Next(Me, Direction) })
        : (Me, new[] { Core.Seats.Partner(Me), Core.Seats.Next(Me, Direction) });

    /// <summary>
    /// Only the next seat ever answers, always yes; every other seat stays waiting.
    /// </summary>
    public bool? CallAnswer(Core.Seat seat)
        => seat == Core.Seats.Next(Me, Direction) ? true : null;

    public bool MayAnswerCall => Answering;
    /// <summary>
    /// The clock stops at zero and never goes negative, so the panel shows 0 after thirty seconds.
    /// </summary>
    public double CallLeft => Math.Max(0, 30 - (Time.GetTicksMsec() / 1000.0 - _since));
    public string? CallNews => null;
    /// <summary>
    /// The version never changes, so the overlay never shows a news line from this source.
    /// </summary>
    public int CallNewsVersion => 0;
    public void AskToCallOff() { }
    public void AnswerCall(bool yes) { }
}
