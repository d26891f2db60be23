using System;
using System.Collections.Generic;
using System.Linq;
using Quamevel.Hokm.Net;

namespace Quamevel.Hokm;

/// <summary>
/// What the letter says one person's decrees are at: this turn's day and this week's,
/// the swaps left, and every decree with its state.
/// </summary>
public sealed record LetterSaid(
    string Day,
    string Week,
    int Swaps,
    IReadOnlyList<DecreeRow> Decrees)
{
    /// <summary>How many are counted - the wall's "x/y".</summary>
    public int Done => Decrees.Count(decree => decree.State == "done");

    /// <summary>How many still ask something of the person being judged.</summary>
    public int Active => Decrees.Count(decree => decree.State != "paid" && (decree.State != "open" || !Stands(decree)));

    /// <summary>The day's orders, in order.</summary>
    public IEnumerable<DecreeRow> Today => Decrees.Where(decree => decree.Kind == "today").OrderBy(decree => decree.Slot);

    /// <summary>The week's orders, in order.</summary>
    public IEnumerable<DecreeRow> ThisWeek => Decrees.Where(decree => decree.Kind == "week").OrderBy(decree => decree.Slot);

    /// <summary>Whether a week decree stands behind the first one of the week.</summary>
    public bool Stands(DecreeRow decree) => decree.Kind == "week" && ThisWeek.Skip(1).Contains(decree);

    /// <summary>The decrees carried, waiting for the bench.</summary>
    public IEnumerable<DecreeRow> Left => Decrees.Where(decree => decree.Kind == "waiting");
}
