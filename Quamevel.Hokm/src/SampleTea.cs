using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Core;
using Godot;

namespace Quamevel.Hokm;

// the tea break as sample mode shows it. the mode names what it shows: "drunk" has no glass left, "ask" has our own question waiting on the
// others, and "answer" has our partner asking us. any other mode leaves the glass free to tap. the next seat has always said yes
public sealed class SampleTea : ITeaAsking
{
    private readonly ITableSource _table;
    private readonly string _mode;
    // the countdown runs from when the sample was made
    private readonly double _since = Time.GetTicksMsec() / 1000.0;

    public SampleTea(ITableSource table, string mode) { _table = table; _mode = mode; }

    public Seat Me => _table.View.Me;
    public string NameOf(Seat seat) => _table.NameOf(seat);
    /// <summary>
    /// Every mode but "drunk" shows one glass, so the count under the glass never shows in sample
    /// mode.
    /// </summary>
    public int MyGlasses => _mode == "drunk" ? 0 : 1;
    public bool MayAskForTea => _mode is not ("ask" or "answer" or "drunk");
    public (Seat Asker, IReadOnlyList<Seat> Asked)? Kettle => _mode switch
    {
        "ask" => (Me, Seats.All.Where(seat => seat != Me).ToArray()),
        "answer" => (Seats.Partner(Me), Seats.All.Where(seat => seat != Seats.Partner(Me)).ToArray()),
        _ => null,
    };
    /// <summary>
    /// Any seat other than the next one stays unanswered, so the card shows a mix of waiting and
    /// yes.
    /// </summary>
    public bool? TeaAnswer(Seat seat) => seat == Seats.Next(Me, _table.View.Direction) ? true : null;
    public bool MayAnswerTea => _mode == "answer";
    /// <summary>
    /// Counts down from 15 and then holds at 0, because nothing in the sample ever closes the
    /// question.
    /// </summary>
    public double KettleLeft => Math.Max(0, 15 - (Time.GetTicksMsec() / 1000.0 - _since));

    /// <summary>
    /// Sample mode only shows; taps change nothing.
    /// </summary>
    public void AskForTea() { }
    public void AnswerTea(bool yes) { }
}
